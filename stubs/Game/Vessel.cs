// Stand-in for the game's Vessel (and its staging): parts, crew, position and flight state over its body, fly-by-wire.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void FlightInputCallback(FlightCtrlState st);

// Something the player can target: a vessel or a body.
public interface ITargetable
{
    Transform GetTransform();
    Vessel GetVessel();
}

// A vessel's GameObject sits at its root part's pose and holds every part's transform as a child, so moving
// or turning it carries the whole craft.
public class Vessel : MonoBehaviour, ITargetable
{
    public enum Situations
    {
        LANDED = 1,
        SPLASHED = 2,
        PRELAUNCH = 4,
        FLYING = 8,
        SUB_ORBITAL = 16,
        ORBITING = 32
    }

    public enum State
    {
        ACTIVE,
        DEAD
    }

    public string vesselName = "Vessel";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public bool loaded = true;
    public bool packed;
    public bool isEVA;
    public bool Landed;
    public bool Splashed;
    public Situations situation = Situations.FLYING;
    public State state = State.ACTIVE;
    public int currentStage;
    public ITargetable targetObject;
    public ActionGroupList ActionGroups = new ActionGroupList();
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public FlightInputCallback OnFlyByWire;
    // The crew of an unloaded vessel, which has no parts to seat them.
    public List<ProtoCrewMember> unloadedCrew = new List<ProtoCrewMember>();

    public Vector3d srf_velocity;
    public double altitude;
    public double latitude;
    public double longitude;
    public double srfSpeed;
    public double mach;
    public double speedOfSound;
    public double atmDensity;
    public double atmosphericTemperature;
    public double geeForce;

    private List<ProtoCrewMember> crew;
    private Vector3d lastVelocity;
    private bool velocitySeen;

    public bool LandedOrSplashed => Landed || Splashed;

    // ---- Making vessels.

    // A loaded vessel of the root part and every part below it, taken out of the vessel they were in (if any).
    public static Vessel Create(string name, Part root, Vessel from = null)
    {
        Vessel v = new GameObject(name).AddComponent<Vessel>();
        v.vesselName = name;
        v.transform.SetPositionAndRotation(root.transform.position, root.transform.rotation);
        v.rootPart = root;
        List<Part> tree = new List<Part>();
        Collect(root, tree);
        int stage = 0;
        foreach (Part p in tree)
        {
            if (p.vessel != null) p.vessel.parts.Remove(p);
            p.vessel = v;
            p.transform.SetParent(v.transform, true);
            if (p.rb == null) p.rb = p.gameObject.AddComponent<Rigidbody>();
            v.parts.Add(p);
            stage = Math.Max(stage, p.inverseStage + 1);
        }
        if (from != null)
        {
            from.crew = null;
            v.mainBody = from.mainBody;
            v.srf_velocity = from.srf_velocity;
            v.loaded = from.loaded;
            v.packed = from.packed;
            v.Landed = from.Landed;
            v.Splashed = from.Splashed;
            v.situation = from.situation;
            v.currentStage = from.currentStage;
        }
        else
        {
            v.mainBody = FlightGlobals.currentMainBody;
            v.currentStage = stage;
        }
        FlightGlobals.AddVessel(v);
        v.UpdateFlightState();
        return v;
    }

    // A vessel out of physics range: no parts, its crew aboard, placed by latitude, longitude and altitude.
    public static Vessel CreateUnloaded(string name, CelestialBody body, double latitude, double longitude, double altitude, bool landed, IEnumerable<ProtoCrewMember> crew)
    {
        Vessel v = new GameObject(name).AddComponent<Vessel>();
        v.unloadedCrew.AddRange(crew);
        v.vesselName = name;
        v.mainBody = body;
        v.loaded = false;
        v.Landed = landed;
        v.situation = landed ? Situations.LANDED : Situations.FLYING;
        v.latitude = latitude;
        v.longitude = longitude;
        v.altitude = altitude;
        v.transform.position = body.GetWorldSurfacePosition(latitude, longitude, altitude);
        FlightGlobals.AddVessel(v);
        v.UpdateFlightState();
        return v;
    }

    private static void Collect(Part p, List<Part> into)
    {
        into.Add(p);
        foreach (Part child in p.children) Collect(child, into);
    }

    public string GetDisplayName() => vesselName;
    public Transform GetTransform() => transform;
    public Vessel GetVessel() => this;

    // ---- Where it is.

    public Transform ReferenceTransform => rootPart != null ? rootPart.transform : transform;

    public Vector3d GetWorldPos3D()
    {
        return loaded || mainBody == null ? (Vector3d)transform.position : mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
    }

    // The centre of mass of the parts, dry mass and resources.
    public Vector3d CoMD
    {
        get
        {
            Vector3d sum = Vector3d.zero;
            double total = 0d;
            foreach (Part p in parts)
            {
                if (p == null) continue;
                double m = p.mass + p.ResourceMass;
                sum += (Vector3d)p.transform.position * m;
                total += m;
            }
            return total > 0d ? sum * (1d / total) : GetWorldPos3D();
        }
    }

    public void SetPosition(Vector3d position)
    {
        transform.position = position;
        if (!loaded && mainBody != null)
        {
            latitude = mainBody.GetLatitude(position);
            longitude = mainBody.GetLongitude(position);
            altitude = mainBody.GetAltitude(position);
        }
    }

    public void SetRotation(Quaternion rotation)
    {
        transform.rotation = rotation;
    }

    // ---- Crew.

    public List<ProtoCrewMember> GetVesselCrew()
    {
        if (crew == null)
        {
            crew = new List<ProtoCrewMember>();
            if (loaded)
            {
                foreach (Part p in parts)
                    if (p != null) crew.AddRange(p.protoModuleCrew);
            }
            else
            {
                crew.AddRange(unloadedCrew);
            }
        }
        return new List<ProtoCrewMember>(crew);
    }

    public void CrewListSetDirty()
    {
        crew = null;
    }

    // Kills everyone aboard, taking each out of their seat.
    public void MurderCrew()
    {
        foreach (Part p in parts.ToArray())
            foreach (ProtoCrewMember c in p.protoModuleCrew.ToArray())
            {
                p.RemoveCrewmember(c);
                c.Die();
            }
        foreach (ProtoCrewMember c in unloadedCrew) c.Die();
        unloadedCrew.Clear();
        CrewListSetDirty();
    }

    // The vessel is gone: every part dies with whoever is aboard.
    public void Die()
    {
        if (state == State.DEAD) return;
        state = State.DEAD;
        foreach (Part p in parts.ToArray()) p.MarkDead();
        foreach (ProtoCrewMember c in unloadedCrew) c.Die();
        FlightGlobals.RemoveVessel(this);
        Destroy(gameObject);
    }

    public void OnDestroy()
    {
        FlightGlobals.RemoveVessel(this);
    }

    // ---- Staging.

    // Fires the next stage: every part whose inverseStage is the new current stage is activated.
    public void ActivateNextStage()
    {
        if (currentStage <= 0) return;
        currentStage--;
        foreach (Part p in parts.ToArray())
            if (p != null && p.State != PartStates.DEAD && p.inverseStage == currentStage) p.activate();
    }

    // ---- Each physics frame.

    public void FixedUpdate()
    {
        if (state == State.DEAD) return;
        if (loaded)
        {
            // The player's input first, then whatever flies the vessel by wire.
            if (this == FlightGlobals.ActiveVessel) ctrlState.CopyFrom(FlightInputHandler.state);
            if (OnFlyByWire != null) OnFlyByWire(ctrlState);
            if (!LandedOrSplashed) SetPosition((Vector3d)transform.position + srf_velocity * TimeWarp.fixedDeltaTime);
        }
        UpdateFlightState();
    }

    // Height, position over the body, air and load factor, from where the vessel is and how it moves.
    public void UpdateFlightState()
    {
        if (mainBody == null) return;
        if (loaded)
        {
            Vector3d at = CoMD;
            altitude = mainBody.GetAltitude(at);
            latitude = mainBody.GetLatitude(at);
            longitude = mainBody.GetLongitude(at);
        }
        srfSpeed = srf_velocity.magnitude;
        atmDensity = mainBody.GetDensity(altitude);
        atmosphericTemperature = mainBody.GetTemperature(altitude);
        speedOfSound = mainBody.GetSpeedOfSound(altitude);
        mach = speedOfSound > 0d ? srfSpeed / speedOfSound : 0d;

        // The load felt: the acceleration over the last step less gravity.
        float dt = TimeWarp.fixedDeltaTime;
        Vector3d acceleration = velocitySeen && dt > 0f ? (srf_velocity - lastVelocity) * (1d / dt) : Vector3d.zero;
        geeForce = (acceleration - FlightGlobals.getGeeForceAtPosition(GetWorldPos3D(), mainBody)).magnitude / 9.80665;
        lastVelocity = srf_velocity;
        velocitySeen = true;

        if (Landed) { if (situation != Situations.PRELAUNCH) situation = Situations.LANDED; }
        else if (Splashed) situation = Situations.SPLASHED;
        else situation = mainBody.atmosphere && altitude < mainBody.atmosphereDepth ? Situations.FLYING : Situations.SUB_ORBITAL;
    }
}

// Stand-in for the game's FlightGlobals: the bodies, the vessels, the active vessel and gravity.
using System.Collections.Generic;
using UnityEngine;

public static class FlightGlobals
{
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel { get; private set; }

    private static CelestialBody home;

    public static List<Vessel> VesselsLoaded => Vessels.FindAll(v => v != null && v.loaded);

    public static CelestialBody currentMainBody => ActiveVessel != null && ActiveVessel.mainBody != null ? ActiveVessel.mainBody : home;

    // Makes the Sun (index 0) and Kerbin (index 1) once, and returns Kerbin. Kerbin's point at latitude 0,
    // longitude 0 and sea level is the world origin, where world +y is up, +z north and +x east; the Sun
    // stands 45° above that point's eastern horizon.
    public static CelestialBody CreateBodies()
    {
        if (home != null) return home;
        Bodies.Clear();
        CelestialBody sun = NewBody("Sun", 261600000d, 1.1723328e18, false);
        CelestialBody kerbin = NewBody("Kerbin", 600000d, 3.5316e12, true);
        kerbin.atmosphereDepth = 70000d;
        kerbin.ocean = true;
        // Turns the body's local axes x (latitude 0, longitude 0), y (north pole), z (longitude 90) to world y, z, x.
        kerbin.transform.rotation = new Quaternion(0.5f, 0.5f, 0.5f, 0.5f);
        kerbin.position = new Vector3d(0d, -kerbin.Radius, 0d);
        sun.position = kerbin.position + new Vector3d(1d, 1d, 0d).normalized * 13599840256d;
        new Sun(sun);
        home = kerbin;
        Physics.GroundHit = (origin, direction, maxDistance) => currentMainBody.GroundDistance(origin, direction, maxDistance);
        return kerbin;
    }

    private static CelestialBody NewBody(string name, double radius, double gravParameter, bool atmosphere)
    {
        GameObject go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        CelestialBody body = go.AddComponent<CelestialBody>();
        body.bodyName = name;
        body.Radius = radius;
        body.gravParameter = gravParameter;
        body.atmosphere = atmosphere;
        body.flightGlobalsIndex = Bodies.Count;
        Bodies.Add(body);
        return body;
    }

    public static void AddVessel(Vessel vessel)
    {
        if (!Vessels.Contains(vessel)) Vessels.Add(vessel);
    }

    public static void RemoveVessel(Vessel vessel)
    {
        Vessels.Remove(vessel);
        if (ReferenceEquals(ActiveVessel, vessel)) ActiveVessel = null;
    }

    public static void ForceSetActiveVessel(Vessel vessel)
    {
        ActiveVessel = vessel;
    }

    public static Part FindPartByID(uint id)
    {
        foreach (Vessel v in Vessels)
            if (v != null)
                foreach (Part p in v.parts)
                    if (p != null && p.flightID == id) return p;
        return null;
    }

    // Gravity's acceleration at a point, from the current main body.
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        return getGeeForceAtPosition(pos, currentMainBody);
    }

    public static Vector3d getGeeForceAtPosition(Vector3d pos, CelestialBody body)
    {
        return body != null ? body.GetGravity(pos) : Vector3d.zero;
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace ProjectEeloo
{
    /// Holds the missile on its launcher, tilted to the launch elevation, until staged.
    /// On release it guides the missile along the rail, then blows itself up once the
    /// missile is clear.
    public sealed class ModuleEelooLaunchPad : PartModule, IStageSeparator
    {
        const int GroundMask = 1 << 15;
        const float GroundRayM = 200f;
        const float EditorRefreshSeconds = 0.25f;

        [KSPField(isPersistant = true)] public bool released;
        [KSPField(isPersistant = true)] public uint missileId;

        const float SelfDestructBang = 0.5f;
        double sinceRelease;
        bool guiding;
        Part launched;
        Vector3 railAxis, startOffset;
        double railSeconds, clearTravel;
        Transform rail, stand, tower, foot;
        FixedJoint anchor;
        float editorTimer;

        [KSPField] public string railTransform = "Rail";
        [KSPField] public string standTransform = "Stand";
        [KSPField] public string towerTransform = "Tower";
        [KSPField] public string footTransform = "Foot";
        [KSPField] public string railColliderTransform = "RailCollider";

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Launch elevation", guiUnits = "°"),
         UI_FloatRange(minValue = 15f, maxValue = 90f, stepIncrement = 5f, scene = UI_Scene.All)]
        public float launchElevation = 45f;

        /// How far the missile must be clear before the launcher blows up; zero or less never does.
        [KSPField] public float selfDestructDistance = 60f;

        [KSPField(isPersistant = true)] public float towerLength = 4f;
        /// Where the stand sat, put back on load.
        [KSPField(isPersistant = true)]
        public Vector3 standAt = new Vector3(0f, -0.6f, 0f);
        /// Where the rail sat and how it was turned, put back on load.
        [KSPField(isPersistant = true)]
        public Vector3 railAt = Vector3.zero;
        [KSPField(isPersistant = true)]
        public Quaternion railTurn = Quaternion.identity;

        readonly EelooFloorLift floorLift = new EelooFloorLift();
        readonly List<Collider> colliders = new List<Collider>();

        public ModuleEelooLaunchPad()
        {
        }

        public override string GetInfo()
        {
            return "Ground launcher for Project Eeloo. Attach it under the missile's "
                 + "belly; the craft tilts to the launch elevation set here. It holds "
                 + "the missile still until staged, then blows itself up once the "
                 + "missile is clear.";
        }

        /// Puts the saved stand, rail and tower back.
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            FindTransforms();

            if (stand != null) stand.localPosition = standAt;
            if (rail != null)
            {
                rail.localPosition = railAt;
                rail.localRotation = railTurn;
            }

            SetTower((float)EelooLaunchGeometry.LoadedTowerLength(towerLength));
        }

        /// Lines the rail up along the missile and sets the stand beside it, saving both.
        void MountOnMissile()
        {
            Part m = Missile;
            if (m == null || !IsMissile(m) || rail == null || stand == null) return;

            Vector3 axis = m.transform.up;
            Vector3 forward = m.transform.forward;
            Vector3 at = m.transform.position;
            EelooVec toPad = ToVec(part.transform.position - at);
            Vector3 side = ToVector3(EelooLaunchGeometry.CradleSide(ToVec(axis), ToVec(forward), toPad));

            rail.position = at + ToVector3(EelooLaunchGeometry.CradleOrigin(ToVec(axis), ToVec(forward), toPad));
            // The rail faces down the missile axis with its up pointing away from the stand side.
            rail.rotation = Quaternion.LookRotation(axis, -side);
            // The stand sits 0.6 m from the rail on the side facing the launcher.
            stand.position = rail.position + side * 0.6f;

            // Stored as local values so OnLoad can restore them.
            railAt = rail.localPosition;
            railTurn = rail.localRotation;
            standAt = stand.localPosition;
        }

        /// The model transforms, looked up by name.
        void FindTransforms()
        {
            rail = part.FindModelTransform(railTransform);
            stand = part.FindModelTransform(standTransform);
            tower = part.FindModelTransform(towerTransform);
            foot = part.FindModelTransform(footTransform);
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            FindTransforms();

            if (HighLogic.LoadedSceneIsEditor)
            {
                Fields["launchElevation"].uiControlEditor.onFieldChanged = delegate(BaseField field, System.Object oldValue) { TiltCraft(); };
                GameEvents.onEditorPartEvent.Add(OnEditorPartEvent);
            }
            else if (HighLogic.LoadedSceneIsFlight)
            {
                BaseField elevationField = Fields["launchElevation"];
                elevationField.uiControlFlight.onFieldChanged = delegate(BaseField field, System.Object oldValue) { TiltOnPad(); };
                // The elevation can no longer be changed once the missile has been released.
                elevationField.guiActive = !released;

                // The rail's own colliders are off in flight.
                Transform slot = part.FindModelTransform(railColliderTransform);
                if (slot != null)
                    foreach (Collider c in slot.GetComponents<Collider>()) c.enabled = false;

                // Set before the first physics frame; FixedUpdate sets it again when it makes the
                // joint.
                if (!released) part.PermanentGroundContact = true;
            }

            SetTower(towerLength);
        }

        void OnDestroy()
        {
            GameEvents.onEditorPartEvent.Remove(OnEditorPartEvent);
            if (anchor != null) Destroy(anchor);
        }

        /// Re-tilts the craft when the launcher or a part on it is dropped in the editor.
        void OnEditorPartEvent(ConstructionEventType type, Part p)
        {
            if (p == part || p.parent == part)
                if (type == ConstructionEventType.PartDropped) TiltCraft();
        }

        /// The missile: the launcher's parent, or else a child carrying a reactor.
        Part Missile
        {
            get
            {
                if (part.parent != null) return part.parent;
                // Null when no child carries a reactor.
                return part.children.Find(IsMissile);
            }
        }

        static readonly System.Predicate<Part> IsMissile = delegate(Part p) { return p.FindModuleImplementing<ModuleEelooReactor>() != null; };

        [KSPEvent(guiActiveEditor = true, guiName = "Tilt craft to launch elevation")]
        public void TiltCraftEvent() { TiltCraft(); }

        /// The turn that brings the missile from where it points now to the launch elevation.
        Quaternion ElevationTurn(Part missile, Vector3 up)
        {
            Vector3 axis = missile.transform.up;
            Vector3 side = ToVector3(EelooLaunchGeometry.CradleSide(ToVec(axis), ToVec(missile.transform.forward),
                ToVec(part.transform.position - missile.transform.position)));

            EelooVec heading = EelooLaunchGeometry.Heading(ToVec(axis), ToVec(side), ToVec(up));

            EelooVec d, a;
            EelooLaunchGeometry.TargetAxes(launchElevation, heading, ToVec(up), out d, out a);

            // Undoes the missile's current frame (forward side, up axis), then applies the target
            // one, so the axis goes to d and the side to a.
            return Quaternion.LookRotation(ToVector3(a), ToVector3(d)) * Quaternion.Inverse(Quaternion.LookRotation(side, axis));
        }

        /// Re-aims the landed craft when the elevation is changed on the pad.
        void TiltOnPad()
        {
            Part m = Missile;
            // Only a landed or prelaunch, unpacked craft is turned; anything else is left alone.
            if (!HighLogic.LoadedSceneIsFlight || released || vessel == null || vessel.packed
                || m == null || (!vessel.Landed && vessel.situation != Vessel.Situations.PRELAUNCH))
                return;

            try
            {
                Vector3 up = Up();
                Vector3 pivot = m.transform.position;
                Quaternion turn = ElevationTurn(m, up);

                // The world joint would pin the launcher where it was; FixedUpdate makes a new one
                // at the new pose.
                if (anchor != null) { Object.DestroyImmediate(anchor); anchor = null; }
                vessel.SetRotation(turn * vessel.transform.rotation);
                // The pivot was taken before the turn; this shift keeps the missile where it
                // stood.
                vessel.SetPosition((Vector3d)vessel.transform.position + (Vector3d)(pivot - m.transform.position));

                // Sit the craft back down on the ground after the turn.
                Physics.SyncTransforms();
                float shift = (float)EelooLaunchGeometry.GroundFitShiftM(
                    LowestAboveGround(up, m.transform.position));
                if (shift != 0f)
                {
                    vessel.SetPosition((Vector3d)vessel.transform.position + (Vector3d)(up * shift));
                    Physics.SyncTransforms();
                }
            }
            catch (System.Exception e)
            {
                // A failure part way through can leave the craft turned but not refitted to the
                // ground.
                Debug.LogWarning("[ProjectPluto] Could not re-aim the launcher: " + e.Message);
            }
        }

        /// How far above the pivot the ground ray starts.
        const float RayStartAboveM = 50f;

        /// How far the lowest collider point on the craft, launchers and clamps aside, sits
        /// above the ground, measured along `up`.
        float LowestAboveGround(Vector3 up, Vector3 pivot)
        {
            RaycastHit hit;
            // The ray starts RayStartAboveM above the pivot and reaches 200 m past it, so ground is
            // found even if the pivot has sunk up to 50 m below it; no hit gives NaN.
            if (!Physics.Raycast(pivot + up * RayStartAboveM, -up, out hit, RayStartAboveM + GroundRayM, GroundMask))
                return float.NaN;
            // Ground height relative to the pivot along up. A hit at 52 m gives -2, meaning the
            // ground is 2 m below the pivot.
            float ground = RayStartAboveM - hit.distance;

            float lowest = float.PositiveInfinity;
            foreach (Part p in vessel.parts)
            {
                // Launchers and clamps already reach the ground, so they would always count as
                // lowest.
                if (p == null || p.FindModuleImplementing<ModuleEelooLaunchPad>() != null
                              || p.FindModuleImplementing<LaunchClamp>() != null) continue;
                p.GetComponentsInChildren<Collider>(false, colliders);
                foreach (Collider c in colliders)
                {
                    // Colliders of child parts turn up here too; each counts only with its own part.
                    if (!c.enabled || c.isTrigger || c.GetComponentInParent<Part>() != p) continue;
                    Bounds b = c.bounds;
                    // The bounds are world axis-aligned, but up may not be a world axis, so all
                    // eight corners are projected onto up.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3(
                            (i & 1) == 0 ? b.min.x : b.max.x,
                            (i & 2) == 0 ? b.min.y : b.max.y,
                            (i & 4) == 0 ? b.min.z : b.max.z);
                        lowest = Mathf.Min(lowest, Vector3.Dot(corner - pivot, up));
                    }
                }
            }
            // NaN when no collider counted; otherwise height above ground, where a negative value
            // means the craft sits in it.
            return float.IsInfinity(lowest) ? float.NaN : lowest - ground;
        }

        /// Turns the editor craft about the missile to the launch elevation.
        void TiltCraft()
        {
            Part missile = Missile, root = EditorLogic.RootPart;
            if (missile == null || root == null) return;

            Quaternion turn = ElevationTurn(missile, Vector3.up);
            Vector3 pivot = missile.transform.position;
            root.transform.position = pivot + turn * (root.transform.position - pivot);
            root.transform.rotation = turn * root.transform.rotation;

            floorLift.Reset();
            editorTimer = 0f;

            // The move above does not mark the ship changed.
            if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        public int GetStageIndex(int fallback)
        {
            // Always the part's own stage; the fallback is not used.
            return part.inverseStage;
        }

        public override bool IsStageable() { return !released; }

        public override void OnActive()
        {
            // Staging outside flight does not release.
            if (!HighLogic.LoadedSceneIsFlight) return;
            Release();
        }

        [KSPAction("Release missile")]
        public void ReleaseAction(KSPActionParam param) { Release(); }

        public void Release()
        {
            if (released) return;
            released = true;
            Fields["launchElevation"].guiActive = false;

            Part missile = Missile;
            // Zero means no missile; Launched only looks a part up when this is non-zero, for
            // example after a reload.
            missileId = missile != null ? missile.flightID : 0u;
            launched = missile;
            sinceRelease = 0f;

            StartRail(missile);

            EelooAudio.Play(part, EelooAudio.Cue.LauncherRelease);

            if (part.parent != null) part.decouple(0f);
            else
            {
                // Walks backwards in case decoupling removes the child from this list.
                for (int i = part.children.Count - 1; i >= 0; i--) part.children[i].decouple(0f);
            }

            part.stackIcon.SetIconColor(XKCDColors.SlateGrey);
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null)
            {
                return;
            }

            if (vessel.packed)
            {
                // A packed vessel is moved on rails, so the world joint is dropped; it is rebuilt
                // once the vessel unpacks.
                if (anchor != null) Destroy(anchor);
                return;
            }

            if (anchor == null && part.Rigidbody != null)
            {
                // The tower is fitted to the pose being pinned before the joint is made.
                MeasureTower();
                // With no connected body the joint ties the launcher to the world; infinite limits
                // mean it never breaks.
                anchor = gameObject.AddComponent<FixedJoint>();
                anchor.breakForce = float.PositiveInfinity;
                anchor.breakTorque = float.PositiveInfinity;
                part.PermanentGroundContact = true;
            }

            if (released)
            {
                GuideMissile();
                CheckSelfDestruct();
            }
        }

        void StartRail(Part missile)
        {
            guiding = missile != null && IsMissile(missile) && rail != null;
            if (!guiding) return;
            railAxis = missile.transform.up;
            startOffset = missile.transform.position - part.transform.position;
            railSeconds = 0d;
            // The distance left along the axis from the missile to the rail origin sets how far it
            // must go to be clear.
            clearTravel = EelooRailGuide.ClearTravelM(Vector3.Dot(rail.position - missile.transform.position, railAxis));
        }

        Part Launched()
        {
            if (launched == null && missileId != 0) launched = FlightGlobals.FindPartByID(missileId);
            return launched;
        }

        /// Gives the staged missile the rail's support along its axis until it has cleared the rail.
        void GuideMissile()
        {
            if (!guiding) return;

            Part m = Launched();
            if (m == null || m.State == PartStates.DEAD || m.vessel == null)
            {
                guiding = false;
                return;
            }

            // The rail clock keeps running while packed, even though no force is applied then.
            railSeconds += TimeWarp.fixedDeltaTime;
            if (m.vessel.packed) return;

            // Travel along the axis fixed at release, measured from the launcher and less the
            // starting offset.
            double travel = Vector3.Dot(m.transform.position - part.transform.position - startOffset, railAxis);
            if (!EelooRailGuide.Holds(railSeconds, travel, clearTravel))
            {
                guiding = false;
                return;
            }

            Vector3 gravity = FlightGlobals.getGeeForceAtPosition(m.transform.position);
            Vector3 push = ToVector3(EelooRailGuide.Support(ToVec(gravity), ToVec(railAxis)));
            foreach (Part p in m.vessel.parts)
                if (p.rb != null) p.rb.AddForce(push, ForceMode.Acceleration);
        }

        /// Blows the launcher once the staged missile is clear of it.
        void CheckSelfDestruct()
        {
            // With no distance set, sinceRelease is never advanced either.
            if (selfDestructDistance <= 0f) return;

            sinceRelease += TimeWarp.fixedDeltaTime;
            Part m = Launched();
            bool launchedAlive = m != null && m.State != PartStates.DEAD;
            // A dead or missing missile counts as distance zero; the rule decides what that means.
            double dist = launchedAlive ? (m.transform.position - part.transform.position).magnitude : 0d;

            if (!EelooPadRule.SelfDestructs(sinceRelease, launchedAlive, dist, selfDestructDistance)) return;

            // Hand the camera to the missile when the launcher was the active vessel.
            if (launchedAlive && vessel == FlightGlobals.ActiveVessel && m.vessel != null && m.vessel != vessel)
                FlightGlobals.ForceSetActiveVessel(m.vessel);

            part.explosionPotential = SelfDestructBang;
            part.explode();
        }

        /// Sets the tower to reach the ground below the stand.
        void MeasureTower()
        {
            if (stand == null) return;
            MountOnMissile();
            OrientStand(Up());

            RaycastHit hit;
            if (Physics.Raycast(stand.position, -Up(), out hit, GroundRayM, GroundMask))
                SetTower((float)EelooLaunchGeometry.FlightTowerLength(hit.distance));
        }

        public void LateUpdate()
        {
            // Before release the rail and stand follow the missile every frame, in the editor as
            // well as in flight.
            if (!released) MountOnMissile();
            if (stand == null) return;

            if (HighLogic.LoadedSceneIsFlight)
            {
                if (!released && vessel != null && !vessel.packed)
                    OrientStand(Up());
                return;
            }

            if (HighLogic.LoadedSceneIsEditor)
            {
                OrientStand(Vector3.up);

                editorTimer -= Time.deltaTime;
                // The collider sweep runs at most every EditorRefreshSeconds rather than every
                // frame.
                if (editorTimer <= 0f)
                {
                    editorTimer = EditorRefreshSeconds;
                    FitTowerInEditor();
                }
            }
        }

        /// Sizes the tower from the lowest point of the ship in the editor.
        void FitTowerInEditor()
        {
            ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
            if (ship == null || !ship.Contains(part)) return;

            float lowest = float.PositiveInfinity;

            foreach (Part p in ship.parts)
            {
                if (p == null || p.FindModuleImplementing<ModuleEelooLaunchPad>() != null) continue;
                p.GetComponentsInChildren<Collider>(false, colliders);
                foreach (Collider c in colliders)
                {
                    if (!c.enabled || c.isTrigger) continue;
                    Part cp = c.GetComponentInParent<Part>();
                    bool gantry = cp != null
                        && (cp.FindModuleImplementing<ModuleEelooLaunchPad>() != null || cp.FindModuleImplementing<LaunchClamp>() != null);
                    // Colliders from child parts turn up here too, so the gantry check uses each
                    // collider's own part.
                    lowest = (float)EelooLaunchGeometry.LowestPoint(lowest, c.bounds.min.y, gantry);
                }
            }

            if (float.IsInfinity(lowest)) return;

            SetTower((float)EelooLaunchGeometry.EditorTowerLength(stand.position.y, lowest));

            LiftOffFloor();
        }

        /// Raises the craft off the editor floor when the tower's foot would sink into it,
        /// but not while the mouse is held or a part is being carried.
        void LiftOffFloor()
        {
            Part root = EditorLogic.RootPart, sel = EditorLogic.SelectedPart;
            // Skipped while the mouse is held or a part outside the ship is carried, so placement
            // is not nudged mid-drag.
            if (root == null || Input.GetMouseButton(0)
                || (sel != null && !EditorLogic.fetch.ship.Contains(sel))) return;

            // Passes the height of the tower's bottom less 0.4 m; only a positive rise moves the
            // craft.
            float rise = (float)floorLift.Update(stand.position.y - towerLength - EelooLaunchGeometry.FootThicknessM);
            if (rise <= 0f) return;

            root.transform.position += Vector3.up * rise;
            Physics.SyncTransforms();
        }

        /// Aims the stand along the missile's axis laid on the ground.
        void OrientStand(Vector3 worldUp)
        {
            Part m = Missile;
            Vector3 ground = Vector3.ProjectOnPlane(
                m != null ? m.transform.up : part.transform.forward, worldUp);
            // At 90° elevation the missile axis is parallel to up and projects to zero, so fall
            // back to the part's forward, then its right.
            if (ground.sqrMagnitude < 1e-6f) ground = Vector3.ProjectOnPlane(part.transform.forward, worldUp);
            if (ground.sqrMagnitude < 1e-6f) ground = Vector3.ProjectOnPlane(part.transform.right, worldUp);

            stand.rotation = Quaternion.LookRotation(ground, worldUp);
        }

        void SetTower(float length)
        {
            towerLength = length;
            // The foot is moved to the tower's end so the two stay together at any length.
            if (tower != null) tower.localScale = new Vector3(1f, length, 1f);
            if (foot != null) foot.localPosition = new Vector3(0f, -length, 0f);
        }

        /// Local up: away from the centre of the body below.
        Vector3 Up()
        {
            // World axes in flight do not follow local vertical, so up is taken from the body's
            // centre.
            return (Vector3)((Vector3d)part.transform.position - vessel.mainBody.position).normalized;
        }

        static EelooVec ToVec(Vector3 v)
        {
            return new EelooVec(v.x, v.y, v.z);
        }

        static Vector3 ToVector3(EelooVec v)
        {
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }
    }
}

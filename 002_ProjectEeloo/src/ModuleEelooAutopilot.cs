using System;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace ProjectEeloo
{
    // The missile's autopilot, with two profiles.
    // A TAKE-OFF PROFILE flies the missile off the launcher once the boost engine has ignited: wings level, climb to the
    // cruise height, then cruise at the set Mach. Default on, and it only ever runs once.
    // A RUN PROFILE flies the bombing run once you choose Commence. It shares the PIDs and the fly-by-wire hook with the
    // take-off, holds only one of them at a time, and a run commenced during the take-off takes over from it.
    public sealed class ModuleEelooAutopilot : PartModule
    {
        [KSPField(isPersistant = true)] public bool runActive;            // a run was flying when the game was saved
        [KSPField(isPersistant = true)] public bool runOwnsAutoRelease;   // we switched the interval release on
        [KSPField(isPersistant = true)] public bool sasWasOn;             // SAS state to restore on a detach
        [KSPField(isPersistant = true)] public bool takeoffDone;          // the take-off has happened; never armed twice
        [KSPField(isPersistant = true)] public bool takeoffActive;        // the take-off was flying when the game was saved

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Take-off autopilot",
            groupName = "plutoAutopilot", groupDisplayName = "Autopilot"),
         UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.All)]
        public bool takeoffAutopilot = true;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Cruise height", guiUnits = " m",
            groupName = "plutoAutopilot", groupDisplayName = "Autopilot"),
         UI_FloatRange(minValue = 300f, maxValue = 5000f, stepIncrement = 100f, scene = UI_Scene.All)]
        public float cruiseHeight = 1000f;

        [KSPField(isPersistant = true, guiActive = true, guiName = "Run height", guiUnits = " m",
            groupName = "plutoAutopilot", groupDisplayName = "Autopilot"),
         UI_FloatRange(minValue = 100f, maxValue = 500f, stepIncrement = 10f, scene = UI_Scene.All)]
        public float runHeight = 150f;

        [KSPField(isPersistant = true, guiActive = true, guiName = "Cruise and run speed (Mach)", guiFormat = "F1",
            groupName = "plutoAutopilot", groupDisplayName = "Autopilot"),
         UI_FloatRange(minValue = 2f, maxValue = 4f, stepIncrement = 0.1f, scene = UI_Scene.All)]
        public float runMach = 3f;

        [KSPField(guiActive = true, guiName = "Autopilot", groupName = "plutoAutopilot", groupDisplayName = "Autopilot")]
        public string status = "Manual control";

        // Signs applied to the pitch and roll commands, settable from the part config.
        [KSPField] public float pitchSign = 1f;
        [KSPField] public float rollSign = 1f;

        EelooRunController run;
        readonly EelooTossTrigger toss = new EelooTossTrigger();
        readonly EelooTargetWatch targetWatch = new EelooTargetWatch();
        Tuple<double, double> waypointKey;
        EelooPid pitchPid, rollPid, throttlePid;
        ModuleEelooWarheads warheads;
        ModuleEelooReactor reactor;
        ModuleEelooBoosters boosters;
        EelooTakeoffController takeoff;   // null unless the take-off is in charge
        EelooTakeoffPhase shownTakeoffPhase;
        bool attached;
        Vessel subscribed;     // the vessel the fly-by-wire hook is attached to
        /// <summary>
        /// Above zero only after a completed run, while the hook is still attached.
        /// </summary>
        float levelOffLeft;    // seconds of level control left after Complete
        /// <summary>
        /// -1 means no throttle has been commanded since Attach.
        /// </summary>
        float ownThrottle = -1f;

        const float ManualThreshold = 0.05f;
        const float LevelOffSeconds = 2f;

        // The impact prediction and the terrain lookahead refresh every fifth
        // frame and are held between; the steering runs every frame.
        const int PredictEveryFrames = 5;
        const int LookaheadEveryFrames = 5;
        const double PredictRangeM = 20e3;  // no prediction while the target is farther ahead than this
        int frame;
        double[] samples;
        double desiredAsl;
        double groundAsl;     // terrain at the missile's own ground track, for the crash criterion

        static void Post(string text)
        {
            if (!string.IsNullOrEmpty(text)) ScreenMessages.PostScreenMessage(text, 4, ScreenMessageStyle.UPPER_CENTER);
        }

        public override string GetInfo()
        {
            return "Take-off autopilot (on by default): flies off the launcher, climbs to the cruise height and cruises there until you move the controls.\n" +
                   "Bombing-run autopilot. Manual control until you choose Commence bombing run; then it dives to " +
                   $"{EelooConstants.RunHeightM:0} m, follows the terrain at Mach {EelooConstants.RunMach:0} toward the " +
                   $"selected target and releases the warheads. Any control input aborts the run.";
        }

        public override void OnStart(PartModule.StartState state)
        {
            base.OnStart(state);
            warheads = part.FindModuleImplementing<ModuleEelooWarheads>();
            reactor = part.FindModuleImplementing<ModuleEelooReactor>();
            boosters = part.FindModuleImplementing<ModuleEelooBoosters>();
            // A take-off cannot survive a reload: end it and hand control back.
            if (HighLogic.LoadedSceneIsFlight && takeoffActive)
            {
                if (sasWasOn && vessel != null) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                takeoffActive = false;
                takeoffDone = true;
                Post("Take-off autopilot ended by reload: manual control.");
            }
            // A run cannot survive a reload either: its state died with the scene. End it the way Abort does.
            if (HighLogic.LoadedSceneIsFlight && runActive)
            {
                // Only an interval release that the run switched on is switched off again.
                if (runOwnsAutoRelease && warheads != null) warheads.autoRelease = false;
                if (sasWasOn && vessel != null) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                runActive = runOwnsAutoRelease = false;
                Post("Bombing run ended by reload: manual control.");
            }
            RefreshControls();
        }

        public void OnDestroy() { Detach(); }

        [KSPEvent(guiActive = true, guiName = "Commence bombing run", groupName = "plutoAutopilot", groupDisplayName = "Autopilot")]
        public void CommenceRun()
        {
            // Refused while a run or its level-off holds the controls. During the take-off it is
            // allowed.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || (attached && takeoff == null)) return;
            if (reactor == null || !reactor.IsRunning)
            {
                Post("Bombing run needs the reactor running.");
                return;
            }
            // Every Commence builds a fresh controller, which carries the current run height.
            run = new EelooRunController(runHeight);
            if (!run.TryEngage(vessel.altitude, vessel.mainBody.atmosphereDepth, warheads != null ? warheads.warheadsLeft : 0))
            {
                Post(run.Message);
                return;
            }
            // With release on target, a target that lies on another body refuses the run.
            if (warheads != null && warheads.releaseOnTarget && !FindTarget(vessel.mainBody).Has && HasTargetElsewhere(vessel.mainBody))
            {
                Post("Bombing run not started: the target is not on this planet.");
                return;
            }
            // A run commenced during the take-off takes the controls over from it.
            if (takeoff != null) Detach();
            toss.Reset();
            targetWatch.Reset();
            runOwnsAutoRelease = false;
            levelOffLeft = 0f;
            Attach();
            runActive = true;
            Post(run.Message);
            if (warheads != null && warheads.releaseOnTarget && warheads.autoRelease)
            {
                // Over a target the toss decides the release, not the interval release.
                if (FindTarget(vessel.mainBody).Has)
                {
                    // runOwnsAutoRelease stays false, so this switch-off is never undone when the
                    // run ends.
                    warheads.autoRelease = false;
                    Post("Auto-release switched off: this run throws one warhead at the target.");
                }
            }
            RefreshControls();
        }

        [KSPEvent(guiActive = true, guiName = "Abort bombing run", groupName = "plutoAutopilot", groupDisplayName = "Autopilot")]
        public void AbortRun()
        {
            // Abort does nothing during the take-off or when no run exists.
            if (!attached || takeoff != null || run == null) return;
            // During the level-off the run is already Done, so a second abort only hands the
            // controls back early.
            if (levelOffLeft > 0f) { Detach(); return; }   // second abort ends the level-off early
            run.Abort("Bombing run aborted.");
            Finish();
        }

        [KSPAction("Commence bombing run")]
        public void CommenceAction(KSPActionParam param) => CommenceRun();

        [KSPAction("Abort bombing run")]
        public void AbortAction(KSPActionParam param) => AbortRun();

        void Attach()
        {
            // PIDs are rebuilt on every Attach, so integrator state never carries over between
            // profiles. The throttle output stays within 0 to 1.
            pitchPid = new EelooPid(0.06, 0.02, 0.02, -1, 1);
            rollPid = new EelooPid(0.03, 0.005, 0.01, -1, 1);
            throttlePid = new EelooPid(2.0, 0.4, 0, 0, 1);
            frame = 0;
            ownThrottle = -1f;
            samples = new double[21];
            // SAS is read before it is switched off, so Detach can restore it.
            sasWasOn = vessel.ActionGroups[KSPActionGroup.SAS];
            vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
            vessel.OnFlyByWire += Fly;
            subscribed = vessel;
            attached = true;
        }

        // Arms the take-off once the boost engine has ignited and the missile is off the launcher.
        public void FixedUpdate()
        {
            if (takeoff != null && !takeoffAutopilot)
            {
                takeoff.End("Take-off autopilot switched off: manual control.");
                EndTakeoff();
                return;
            }
            // attached blocks arming while a run or its level-off holds the controls. takeoffDone
            // makes this fire once per part, even across reloads.
            if (!takeoffAutopilot || takeoffDone || attached || !HighLogic.LoadedSceneIsFlight || vessel == null ||
                vessel.packed || boosters == null || !boosters.BoostEngineIgnited || !MissileIsFree())
                return;
            // takeoffDone and takeoffActive are set before Attach. takeoffActive is what ends the
            // take-off on a reload.
            takeoffDone = true;
            takeoffActive = true;
            takeoff = new EelooTakeoffController(cruiseHeight);
            takeoff.Start();
            shownTakeoffPhase = takeoff.Phase;
            Attach();
            Post(takeoff.Message);
            RefreshControls();
        }

        // Free once the missile is its vessel's root and no launch pad hangs below it.
        bool MissileIsFree()
        {
            // While the missile is not the root, it is still attached to something else.
            if (vessel.rootPart != part) return false;
            foreach (var child in part.children)
                if (child.FindModuleImplementing<ModuleEelooLaunchPad>() != null) return false;
            return true;
        }

        /// <summary>
        /// Only the active vessel can count as manual. Input is measured as the offset from trim,
        /// so a trimmed stick does not abort.
        /// </summary>
        bool IsManual(FlightCtrlState s) =>
            vessel == FlightGlobals.ActiveVessel &&
            (Mathf.Abs(s.pitch - s.pitchTrim) > ManualThreshold ||
             Mathf.Abs(s.yaw - s.yawTrim) > ManualThreshold ||
             Mathf.Abs(s.roll - s.rollTrim) > ManualThreshold);

        // The take-off profile's fly-by-wire: wings level, a climb command toward the
        // cruise height, and on arrival a cruise at the set Mach.
        void FlyTakeoff(FlightCtrlState s)
        {
            // The part now sits on another vessel, while the hook still runs on the old one.
            if (vessel != subscribed)
            {
                takeoff.End("Take-off autopilot off: missile changed vessel.");
                EndTakeoff();
                return;
            }
            float dt = TimeWarp.fixedDeltaTime;
            var body = vessel.mainBody;
            Vector3d center = vessel.CoMD;
            Vector3d up = (center - body.position).normalized;
            Vector3d surfaceVel = vessel.srf_velocity;
            // The horizontal track the lookahead is laid along: the direction of travel,
            // or the nose projected onto the surface while the missile is still too slow.
            Vector3d horizontalVel = Vector3d.Exclude(up, surfaceVel);
            // Above 1 m/s of horizontal speed the track follows the velocity. Below that, the nose
            // is projected onto the horizontal plane.
            Vector3d track = horizontalVel.sqrMagnitude > 1.0 ? horizontalVel.normalized
                : (Vector3d)Vector3.ProjectOnPlane(vessel.transform.up, (Vector3)up).normalized;
            if (frame++ % LookaheadEveryFrames == 0)
            {
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = TerrainAsl(body, center + track * (i * EelooConstants.LookaheadStepM));
                desiredAsl = EelooTerrainLookahead.DesiredAltitudeAsl(
                    samples, takeoff.CruiseHeight,
                    EelooConstants.LookaheadStepM,
                    EelooConstants.LookaheadClimbDeg);
            }
            bool boostersSpent = boosters == null || boosters.boostersJettisoned;
            bool reactorPowered = reactor != null && reactor.Model.IsPowered;
            bool inAir = vessel.altitude < body.atmosphereDepth;
            takeoff.Update(dt, vessel.altitude, desiredAsl, vessel.srfSpeed, IsManual(s), boostersSpent, reactorPowered, inAir);

            if (!takeoff.Flying)
            {
                EndTakeoff();
                return;
            }
            if (takeoff.Steering)
                FlyTo(s, takeoff.TargetFlightPathDeg, null, up, surfaceVel, track, dt);
            // The throttle is full until the Cruise phase, then a PID holds the set Mach.
            SetThrottle(s, takeoff.Phase == EelooTakeoffPhase.Cruise
                ? (float)throttlePid.Update(runMach - vessel.mach, dt) : 1f);
            if (takeoff.Phase != shownTakeoffPhase)
            {
                shownTakeoffPhase = takeoff.Phase;
                if (takeoff.Phase == EelooTakeoffPhase.Cruise) Post(takeoff.Message);
            }
            status = takeoff.Phase == EelooTakeoffPhase.ClearRail ? "Take-off: leaving the launcher"
                : takeoff.Phase == EelooTakeoffPhase.Climb ? "Take-off: climbing" : "Cruising";
        }

        void EndTakeoff()
        {
            // The message must be read before Detach, because Detach clears takeoff.
            Post(takeoff.Message);
            Detach();
        }

        // The hook that replaces the flight input: flight path tracking plus
        // roll toward the target. Any manual input, a stopped reactor, or leaving the
        // atmosphere is an abort.
        void Fly(FlightCtrlState s)
        {
            if (vessel == null) return;
            // Take-off and run share this hook, and only one of them holds it, so the take-off is
            // dispatched first.
            if (takeoff != null) { FlyTakeoff(s); return; }
            if (run == null) return;
            if (vessel != subscribed)
            {
                run.Abort("Bombing run aborted: missile changed vessel.");
                Finish();
                return;
            }

            bool manual = IsManual(s);
            float dt = TimeWarp.fixedDeltaTime;
            Vessel v = vessel;
            CelestialBody body = v.mainBody;
            Vector3d center = v.CoMD;
            Vector3d up = (center - body.position).normalized;
            Vector3d surfaceVel = v.srf_velocity;
            Vector3d horizontalVel = Vector3d.Exclude(up, surfaceVel);
            Vector3d track = horizontalVel.sqrMagnitude > 1.0 ? horizontalVel.normalized : (Vector3d)Vector3.ProjectOnPlane(v.transform.up, (Vector3)up).normalized;

            // The level-off owns the controls: it holds the missile level at the last
            // throttle until it runs out.
            if (levelOffLeft > 0f)
            {
                // Pilot input during the level-off hands the controls back without posting a
                // message.
                if (manual) { Detach(); return; }   // hands off at once: the missile is yours back
                FlyTo(s, 0.0, null, up, surfaceVel, track, dt);   // level, not merely non-diving
                // ownThrottle is -1 until a throttle has been set since Attach. In that case the
                // throttle is left alone.
                if (ownThrottle >= 0f) s.mainThrottle = ownThrottle; // hold the speed while levelling
                levelOffLeft -= dt;
                if (levelOffLeft <= 0f) Detach();
                return;
            }

            // Look-ahead: terrain samples along the ground track ahead, refreshed
            // every few frames and held between; the steering still runs every frame.
            if (frame++ % LookaheadEveryFrames == 0)
            {
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = TerrainAsl(body, center + track * (i * EelooConstants.LookaheadStepM));
                desiredAsl = EelooTerrainLookahead.DesiredAltitudeAsl(samples, runHeight, EelooConstants.LookaheadStepM, EelooConstants.LookaheadClimbDeg);
                // The first sample is at zero distance, so it is the ground under the missile. It
                // is held between refreshes like the rest.
                groundAsl = samples[0];
            }
            // The crash criterion measures the missile over the ground under it.
            double agl = vessel.altitude - groundAsl;
            bool inAir = vessel.altitude < body.atmosphereDepth;
            run.Update(dt, agl, desiredAsl, vessel.altitude, vessel.srfSpeed, manual, reactor != null && reactor.IsRunning, inAir, warheads != null ? warheads.warheadsLeft : 0);
            if (!run.Active)
            {
                Finish();
                return;
            }

            RunTarget runTarget = FindTarget(body);
            EelooTargetChange targetChange = targetWatch.Update(runTarget.Key);
            if (targetChange == EelooTargetChange.Changed)
                toss.Reset();   // a new target starts the toss afresh
            else if (targetChange == EelooTargetChange.Lost &&
                warheads != null && warheads.releaseOnTarget)
            {
                run.Abort("Bombing run aborted: target lost.");
                Finish();
                return;
            }
            double? headingErrorDeg = EelooRunController.HeadingToTarget(runTarget.Has,
                runTarget.Has ? SignedAngle(track, Vector3d.Exclude(up, runTarget.Position - center).normalized, up) : 0.0);

            FlyTo(s, run.TargetFlightPathDeg, headingErrorDeg, up, surfaceVel, track, dt);
            SetThrottle(s, (float)throttlePid.Update(runMach - v.mach, dt));
            if (run.Phase == EelooRunPhase.Follow && warheads != null)
                Release(body, runTarget, track, center);
            // Release can end the run, either by aborting or by reporting the last throw, so
            // run.Active is checked again.
            if (!run.Active) { Finish(); return; }

            status = run.Phase == EelooRunPhase.Dive ? "Diving" : "Following terrain";
        }

        struct RunTarget
        {
            public bool Has;           // a targeted object, or a waypoint on this body
            public Vector3d Position;  // world space
            public object Key;         // identity for the target watch
            public bool Reachable;     // the toss can hit it
        }

        // Steering toward a wanted flight path angle, optionally with a wanted
        // bank toward the target; yaw stays neutral.
        void FlyTo(FlightCtrlState s, double flightPathDeg, double? headingErrorDeg, Vector3d up, Vector3d velocity, Vector3d track, float dt)
        {
            // The 1 m/s floor keeps the division finite at standstill. The clamp keeps Asin in its
            // domain against rounding.
            double speed = Math.Max(velocity.magnitude, 1.0);
            double measuredDeg = Math.Asin(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(velocity, up) / speed))) * 180.0 / Math.PI;
            // Pitch tracks the wanted flight path angle.
            double pitchCmd = pitchPid.Update(flightPathDeg - measuredDeg, dt);

            // Above 6 g the pitch command scales back.
            if (vessel.geeForce > EelooConstants.MaxG)
                pitchCmd *= EelooConstants.MaxG / vessel.geeForce;

            // Roll: toward the target's bearing when there is one, else wings level.
            double desiredRollDeg = headingErrorDeg.HasValue ? EelooRunController.WantedBankDeg(headingErrorDeg.Value) : 0.0;
            Vector3d vesselNose = (Vector3d)vessel.ReferenceTransform.up;
            // The missile's top is taken as the reference transform's -forward.
            Vector3d vesselTop = -(Vector3d)vessel.ReferenceTransform.forward;
            // The bank is measured about the nose, between world up and the missile's top,
            // and only read while world up is not along the nose.
            Vector3d upAcrossNose = Vector3d.Exclude(vesselNose, up);
            double rollDeg = EelooRunController.BankReadable(upAcrossNose.sqrMagnitude)
                ? SignedAngle(upAcrossNose.normalized, Vector3d.Exclude(vesselNose, vesselTop).normalized, vesselNose)
                : 0.0;
            // The pitch authority scales with the bank.
            pitchCmd *= EelooRunController.PitchScaleForBank(rollDeg);

            s.pitch = pitchSign * (float)pitchCmd;
            s.roll = rollSign * (float)rollPid.Update(EelooRunController.RollError(desiredRollDeg, rollDeg), dt);
            s.yaw = 0f;
        }

        /// <summary>
        /// The last throttle is remembered for the level-off and for handing over to the manual
        /// throttle on Detach.
        /// </summary>
        void SetThrottle(FlightCtrlState s, float throttle) => s.mainThrottle = ownThrottle = throttle;

        void Release(CelestialBody body, RunTarget target, Vector3d track, Vector3d position)
        {
            if (warheads.releaseOnTarget && target.Has)
            {
                // Over a target the toss decides the release, so the interval release is switched off.
                if (warheads.autoRelease) { warheads.autoRelease = runOwnsAutoRelease = false; }
                if (!target.Reachable) return;
                double along = Vector3d.Dot(target.Position - position, track);
                // The impact prediction runs only every fifth frame, and only once the target is
                // no more than 20 km ahead along the track.
                if (frame % PredictEveryFrames != 0 || along > PredictRangeM) return;
                EelooVec impact = warheads.PredictImpactBodyRelative();
                EelooVec tgt = EelooFallingObject.ToLocalPoint(body, target.Position);
                EelooVec trk = EelooFallingObject.ToLocalVector(body, track);
                // tup is the unit direction from the body centre to the target. The max(…, 1)
                // guard avoids dividing by a zero length.
                EelooVec tup = tgt * (1.0 / Math.Max(tgt.Length, 1.0));
                if (!toss.ShouldRelease(impact, tgt, trk, tup)) return;
                // A refused release means the missile would be inside the blast: the run aborts.
                if (warheads.ReleaseWarhead(true)) run.NotifyReleasedOnTarget();
                else
                {
                    run.Abort("Release held: too slow or low, the missile would be inside the blast. Run aborted.");
                    Finish();
                }
                return;
            }
            // Without a target the warheads go by the interval release.
            if (!runOwnsAutoRelease && !warheads.autoRelease) { runOwnsAutoRelease = true; warheads.autoRelease = true; }
        }

        // Whether the vessel's target or the active waypoint lies on another body.
        bool HasTargetElsewhere(CelestialBody body)
        {
            var t = vessel.targetObject;
            // A celestial body as target always counts as elsewhere.
            if (t is CelestialBody) return true;
            if (t != null && t.GetVessel() != null && t.GetVessel().mainBody != body) return true;
            NavWaypoint wp = NavWaypoint.fetch;
            return wp != null && wp.IsActive && wp.Body != body;
        }

        // The vessel's target first, then an active waypoint on this body.
        RunTarget FindTarget(CelestialBody body)
        {
            var t = vessel.targetObject;
            // A celestial body is never a run target.
            if (t != null && t.GetTransform() != null && !(t is CelestialBody))
            {
                if (t.GetVessel() == null || t.GetVessel().mainBody == body)
                {
                    Vector3d pos = t.GetTransform().position;
                    Vessel targetVessel = t.GetVessel();
                    // A target with no vessel is always treated as reachable. A vessel target
                    // depends on whether it is landed and on its height above the terrain.
                    bool reachable = targetVessel == null || EelooTossTrigger.CanBeHit(targetVessel.LandedOrSplashed, body.GetAltitude(pos) - TerrainAsl(body, pos));
                    return new RunTarget { Has = true, Position = pos, Key = t, Reachable = reachable };
                }
            }
            NavWaypoint wp = NavWaypoint.fetch;
            if (wp != null && wp.IsActive && wp.Body == body)
            {
                // The same key object is returned while the waypoint stays put. A moved waypoint
                // gets a new key, which the target watch sees as a change.
                if (waypointKey == null || waypointKey.Item1 != wp.Latitude || waypointKey.Item2 != wp.Longitude)
                    waypointKey = Tuple.Create(wp.Latitude, wp.Longitude);
                return new RunTarget { Has = true, Position = body.GetWorldSurfacePosition(wp.Latitude, wp.Longitude, wp.Height + wp.Altitude), Key = waypointKey, Reachable = true };
            }
            return new RunTarget { Has = false };
        }

        static double TerrainAsl(CelestialBody body, Vector3d world)
        {
            double lat = body.GetLatitude(world), lon = body.GetLongitude(world);
            double terrain = body.TerrainAltitude(lat, lon, true); // above sea level
            // On bodies with an ocean, terrain below sea level is clamped to zero, so the sea
            // surface counts as the ground.
            return body.ocean ? Math.Max(0.0, terrain) : terrain;
        }

        static double SignedAngle(Vector3d a, Vector3d b, Vector3d axis) => EelooVec.SignedAngle(ToVec(a), ToVec(b), ToVec(axis));
        static EelooVec ToVec(Vector3d v) => new EelooVec(v.x, v.y, v.z);

        // A completed run holds the missile level for 2 s before handing back;
        // any other end hands back at once.
        void Finish()
        {
            // The message is read first and the phase checked before Detach, whose effects end the
            // run's hold on the controls.
            Post(run.Message);
            if (warheads != null && runOwnsAutoRelease) warheads.autoRelease = false;
            runOwnsAutoRelease = false;
            bool completed = run.Phase == EelooRunPhase.Done;
            // A completed run keeps the hook attached: Fly keeps running the level-off branch
            // until levelOffLeft reaches zero, and that branch calls Detach.
            if (completed) levelOffLeft = LevelOffSeconds; else Detach();
            status = completed ? "Complete" : "Aborted";
            RefreshControls();
        }

        void Detach()
        {
            // Safe to call repeatedly: OnDestroy, aborts and the end of the level-off may all
            // reach it.
            if (!attached) return;
            attached = false;
            runActive = false;
            takeoffActive = false;      // the take-off ends wherever its path ends
            takeoff = null;
            levelOffLeft = 0f;
            if (subscribed != null)
            {
                subscribed.OnFlyByWire -= Fly;
                // Restore SAS as it was before the autopilot took over.
                if (sasWasOn && subscribed == vessel) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                // Leave the manual throttle where the autopilot left it.
                if (ownThrottle >= 0f && subscribed == vessel && vessel == FlightGlobals.ActiveVessel)
                    FlightInputHandler.state.mainThrottle = ownThrottle;
                subscribed = null;
            }
            status = "Manual control";
            RefreshControls();
        }

        // Commence shows unless a run holds the controls; Abort shows only then.
        void RefreshControls()
        {
            // During the take-off Commence stays shown and Abort hidden, since a run may take over
            // from the take-off.
            Events[nameof(CommenceRun)].active = !attached || takeoff != null;
            Events[nameof(AbortRun)].active = attached && takeoff == null;
        }
    }
}

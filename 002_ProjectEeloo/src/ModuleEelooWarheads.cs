/*
 * Manages a part's stock of warheads and launches them as falling objects. A release by the UI
 * event, the action group or the auto-release timer in FixedUpdate works out the hatch position
 * and toss velocity in the body frame, then predicts the impact. If the missile would still be
 * inside the blast, an auto release is refused and a manual one only warns. Each warhead's
 * per-step callback runs a fuse and detonates at ground level. The remaining count sets the part's
 * mass reduction and which controls show, and a crash of the part itself spawns one blast at its
 * position.
 */
using System;
using UnityEngine;

namespace ProjectEeloo
{
    // Carries the missile's warheads and releases them from the hatch, by hand or
    // on a timer. Each released warhead falls under the same simulation as the
    // missile and detonates on impact.
    public sealed class ModuleEelooWarheads : PartModule, IPartMassModifier
    {
        [KSPField(isPersistant = true, guiActive = true, guiName = "Auto-release", groupName = "plutoWarheads", groupDisplayName = "Warheads"), UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.All)]
        public bool autoRelease = false;

        [KSPField(isPersistant = true, guiActive = true, guiName = "Release on target (bombing run)", groupName = "plutoWarheads", groupDisplayName = "Warheads"), UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.All)]
        public bool releaseOnTarget = false;

        /// <summary>
        /// Delay before auto-release tries again after refusing an unsafe release; much shorter
        /// than the interval so the release follows soon after conditions allow it.
        /// </summary>
        private const double SafetyRetrySeconds = 1.0;

        /// <summary>
        /// Model transform used as the release point; if the model has none by this name, the
        /// part's own transform is used.
        /// </summary>
        [KSPField]
        public string hatchTransform = "warheadHatch";

        [KSPField(isPersistant = true, guiActive = true, guiName = "Release interval", guiUnits = " s", groupName = "plutoWarheads", groupDisplayName = "Warheads"), UI_FloatRange(minValue = 2f, maxValue = 120f, stepIncrement = 1f, scene = UI_Scene.All)]
        public float autoReleaseSeconds = 60f;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Warheads left", groupName = "plutoWarheads", groupDisplayName = "Warheads")]
        public int warheadsLeft = EelooConstants.WarheadCount;

        /// <summary>
        /// -1 means no release is scheduled; FixedUpdate sets it to the current time when
        /// auto-release turns on, then to one interval after each release. Being persistent, a
        /// reload resumes the same schedule.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double nextAutoReleaseUT = -1;

        private Transform hatch;
        /// <summary>
        /// Auto-release value from the previous physics step; an off-to-on change between steps
        /// schedules an immediate release.
        /// </summary>
        private bool lastAutoRelease;
        /// <summary>
        /// Limits the holding message to one post per unsafe spell; cleared after the next
        /// successful auto release.
        /// </summary>
        private bool holdingWarned;
        /// <summary>
        /// Set once the crash blast is spawned and passed back to EelooCrash.Detonates on any later
        /// death notice for this part.
        /// </summary>
        private bool crashDetonated;
        /// <summary>
        /// Drag per metre at sea-level density, scaled linearly by the actual density in DragPerM.
        /// </summary>
        private const double SeaLevelDragPerM = 7e-5;
        private const double SeaLevelDensity = 1.225;
        /// <summary>
        /// Set through CaughtInBlast and handed to the crash rule when the part dies.
        /// </summary>
        private bool caughtInBlast;

        public override string GetInfo()
        {
            // The text shows the constant default radius, while detonations in flight use the
            // current EelooSettings.DamageRadius.
            return string.Format("{0} thermonuclear warheads, {1:0.#} t each ", EelooConstants.WarheadCount, EelooConstants.WarheadMassT) +
                "(historical sources give 14 to 26).\n" +
                string.Format("Each is tossed from the top hatches and detonates on impact (1 Mt effect, {0:0} m damage radius by default).\n", EelooConstants.DamageRadiusM) +
                "However the missile is destroyed in flight, it goes off as one blast of the same size.";
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            hatch = part.FindModelTransform(hatchTransform);
            // Starting from the saved value keeps a loaded auto-release setting from counting as a
            // fresh toggle and releasing immediately. A setting with no schedule yet (switched on
            // in the editor or while packed) counts as the toggle.
            lastAutoRelease = autoRelease && nextAutoReleaseUT >= 0;

            // Only ever pulls the pending release earlier: at now 1000 with the next release at
            // 1060, lowering the slider to 30 moves it to 1030, while raising it leaves 1060 in
            // place until the following release.
            Fields["autoReleaseSeconds"].uiControlFlight.onFieldChanged = (field, old) =>
            {
                double now = Planetarium.GetUniversalTime();
                if (nextAutoReleaseUT > now + autoReleaseSeconds) nextAutoReleaseUT = now + autoReleaseSeconds;
            };

            // Death notices are subscribed only in flight; OnDestroy removes the handler.
            if (HighLogic.LoadedSceneIsFlight) GameEvents.onPartWillDie.Add(OnPartWillDie);
            RefreshControls();
        }

        public void OnDestroy() { GameEvents.onPartWillDie.Remove(OnPartWillDie); }

        public void CaughtInBlast() { caughtInBlast = true; }

        private void OnPartWillDie(Part dying)
        {
            // Acts only for this part's own death, in flight, and when the crash rule agrees given
            // packing, the no-crash-damage cheat, an earlier crash blast and a blast hit.
            if (dying != part || !HighLogic.LoadedSceneIsFlight ||
                !EelooCrash.Detonates(vessel != null && vessel.packed, CheatOptions.NoCrashDamage, crashDetonated, caughtInBlast))
                return;

            CelestialBody body = vessel != null ? vessel.mainBody : FlightGlobals.currentMainBody;
            // Without a body there is no frame for the falling object, so it returns before
            // marking the crash as detonated.
            if (body == null) return;
            crashDetonated = true;

            // The watched vessel is about to be lost; keep the camera where it is.
            if (vessel != null && EelooCameraZoom.WatchedVessel() == vessel) EelooCameraZoom.Preserve();

            GameObject blastObj = new GameObject("Eeloo crash");
            blastObj.transform.position = part.transform.position;
            // Zero velocity: the object starts where the part died, and its callback detonates
            // there on its first update.
            EelooFallingObject obj = EelooFallingObject.Attach(blastObj, body, blastObj.transform.position, Vector3.zero);
            obj.CustomUpdate = delegate(EelooFallingObject o, double height)
            {
                EelooBlast.Detonate(o.WorldPosition, o.Body, (float)EelooSettings.DamageRadius);
                return true;
            };
        }

        /// <summary>
        /// Releasing and the auto-release timer both require this, so nothing happens in the editor
        /// or while the vessel is packed.
        /// </summary>
        public bool InFlight => HighLogic.LoadedSceneIsFlight && vessel != null && !vessel.packed;

        public void FixedUpdate()
        {
            if (!InFlight) return;

            double now = Planetarium.GetUniversalTime();

            // Turning auto-release on makes the first warhead go on this same step rather than
            // after a full interval.
            if (autoRelease && !lastAutoRelease) nextAutoReleaseUT = now;
            lastAutoRelease = autoRelease;

            // With the interval at 60 s and a release at 500, the next is due at 560; an unsafe
            // attempt at 560 retries at 561, 562 and so on until one succeeds.
            if (autoRelease && warheadsLeft > 0 && nextAutoReleaseUT >= 0 && now >= nextAutoReleaseUT)
            {
                if (ReleaseWarhead(true))
                {
                    nextAutoReleaseUT = now + autoReleaseSeconds;
                    holdingWarned = false;
                }
                else
                {
                    nextAutoReleaseUT = now + SafetyRetrySeconds;
                    if (!holdingWarned) ScreenMessages.PostScreenMessage("Auto-release holding: too slow or low — the missile would be inside the blast.", 5f, ScreenMessageStyle.UPPER_LEFT);
                    holdingWarned = true;
                }
            }
        }

        [KSPEvent(guiActive = true, guiName = "Release warhead", groupName = "plutoWarheads", groupDisplayName = "Warheads")]
        public void ReleaseWarheadEvent() { ReleaseWarhead(false); }

        [KSPAction("Release warhead")]
        public void ReleaseAction(KSPActionParam param) { ReleaseWarhead(false); }

        [KSPAction("Toggle auto-release")]
        public void ToggleAutoReleaseAction(KSPActionParam param) { autoRelease = !autoRelease; }

        /// <summary>
        /// With onlyIfSafe the call refuses an endangering release; without it, the call warns and
        /// releases anyway. Returns true only when a warhead actually left.
        /// </summary>
        public bool ReleaseWarhead(bool onlyIfSafe = false)
        {
            if (!InFlight || warheadsLeft <= 0) return false;

            CelestialBody body = vessel.mainBody;
            ReleaseState(body, out Vector3 origin, out EelooVec position, out EelooVec velocity);
            bool endangers = InsideBlast(body, position, velocity);

            if (endangers && onlyIfSafe) return false;
            if (endangers) ScreenMessages.PostScreenMessage("Warning: too slow or low — the missile will be inside this warhead's blast.", 5f, ScreenMessageStyle.UPPER_LEFT);

            // The body-frame velocity (the toss already applied) is turned into the render frame.
            Vector3 renderVelocity = body.transform.TransformDirection(new Vector3((float)velocity.X, (float)velocity.Y, (float)velocity.Z));

            GameObject bomb = CreateBombVisual(origin);
            EelooFallingObject obj = EelooFallingObject.Attach(bomb, body, origin, renderVelocity);
            // Drag follows the air density at the release.
            obj.DragPerM = DragPerM(vessel.atmDensity);
            EelooWarheadFuse fuse = new EelooWarheadFuse();
            obj.CustomUpdate = delegate(EelooFallingObject o, double height)
            {
                // Until the fuse reports firing, returning false keeps the object falling.
                if (!fuse.Update(TimeWarp.fixedDeltaTime, height)) return false;

                Vector3 target = o.WorldPosition;
                // Below ground, the blast point is pushed out along the radial direction by the
                // depth, so a height of -3 moves it 3 m away from the body centre.
                if (height < 0) target += (target - (Vector3)o.Body.position).normalized * (float)(-height);
                EelooBlast.Detonate(target, o.Body, (float)EelooSettings.DamageRadius);
                return true;
            };

            // Decrementing first lets UpdateMass and RefreshControls see the new count.
            warheadsLeft--;
            EelooAudio.Play(part, EelooAudio.Cue.WarheadRelease);
            part.UpdateMass();
            GameEvents.onVesselWasModified.Fire(vessel);
            RefreshControls();

            ScreenMessages.PostScreenMessage($"Warhead released ({warheadsLeft} left).", 3f, ScreenMessageStyle.UPPER_LEFT);
            return true;
        }

        // Predicts where a warhead released now would land, relative to the body.
        public EelooVec PredictImpactBodyRelative()
        {
            // Uses the same release position and toss velocity as a real release, so the
            // prediction matches what ReleaseWarhead would launch; the fall time is discarded.
            CelestialBody body = vessel.mainBody;
            ReleaseState(body, out _, out EelooVec localPos, out EelooVec localVel);
            return Predict(body, localPos, localVel, out _);
        }

        private EelooVec Predict(CelestialBody body, EelooVec position, EelooVec localVelocity, out double fallTime)
        {
            // Gravity is taken at the release point and drag from the vessel's current air
            // density; the height callback lets the prediction find ground contact.
            return EelooBallistics.PredictImpact(position, localVelocity,
                EelooFallingObject.Gravity(body, position), DragPerM(vessel.atmDensity),
                p => EelooFallingObject.HeightAboveGround(body, p), out fallTime, 0.5, 60.0);
        }

        private void ReleaseState(CelestialBody body, out Vector3 origin, out EelooVec position, out EelooVec velocity)
        {
            origin = hatch != null ? hatch.position : part.transform.position;
            position = EelooFallingObject.ToLocalPoint(body, origin);
            // Radial unit vector from the body centre; the Math.Max floor only avoids dividing by
            // a length under one metre.
            EelooVec up = position * (1.0 / Math.Max(position.Length, 1.0));
            velocity = EelooBallistics.TossVelocity(EelooFallingObject.ToLocalVector(body, vessel.srf_velocity), up);
        }

        private bool InsideBlast(CelestialBody body, EelooVec position, EelooVec tossVelocity)
        {
            // The impact point and fall time feed the check of whether the missile, moving at its
            // current surface velocity, is inside the damage radius when the warhead lands; the
            // BlastsDestroy setting then decides whether that counts as danger.
            EelooVec impact = Predict(body, position, tossVelocity, out double fallTime);
            EelooVec missileVelocity = EelooFallingObject.ToLocalVector(body, vessel.srf_velocity);
            return EelooBlastRule.EndangersMissile(EelooSettings.BlastsDestroy,
                EelooBallistics.MissileInsideBlast(position, missileVelocity, impact, fallTime, EelooSettings.DamageRadius));
        }

        /// <summary>
        /// At half sea-level density (0.6125) this gives 3.5e-5 per metre; a negative density is
        /// clamped to zero drag.
        /// </summary>
        private static double DragPerM(double density) { return SeaLevelDragPerM * Math.Max(0.0, density) / SeaLevelDensity; }

        private GameObject CreateBombVisual(Vector3 position)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = "Eeloo warhead";
            Collider collider = go.GetComponent<Collider>();
            // The primitive's collider is removed so the visual cannot collide with anything;
            // motion comes only from the falling-object simulation.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            go.transform.position = position;
            go.transform.rotation = part.transform.rotation;
            go.transform.localScale = new Vector3(0.5f, 0.9f, 0.5f);
            Renderer model = part.FindModelComponent<Renderer>();
            Renderer render = go.GetComponent<Renderer>();
            // Borrows the material of the first renderer found on the part so the warhead matches
            // the missile's look.
            if (model != null && render != null) render.sharedMaterial = model.sharedMaterial;
            return go;
        }

        private void RefreshControls()
        {
            // Once the last warhead is gone, the manual release and the auto-release controls are
            // hidden.
            Events["ReleaseWarheadEvent"].active = warheadsLeft > 0;
            Fields["autoRelease"].guiActive = warheadsLeft > 0;
            Fields["autoReleaseSeconds"].guiActive = warheadsLeft > 0;
        }

        /// <summary>
        /// Negative extra mass equal to the released warheads: with three released, the part is
        /// three warhead masses lighter.
        /// </summary>
        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) { return -(float)((EelooConstants.WarheadCount - warheadsLeft) * EelooConstants.WarheadMassT); }

        public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.FIXED; }
    }
}

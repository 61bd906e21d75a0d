using System;
using UnityEngine;

namespace ProjectEeloo
{
    // The reactor and its ramjet: an unshielded 600 MW reactor that starts with the boosters,
    // heats the air the inlet captures for thrust and relies on that air for cooling.
    //
    //   * The reactor starts when the boosters ignite (or when they are gone) and stays powered
    //     until it is scrammed or breached.
    //   * The inlet unstarts at high Mach and restarts once the vessel slows down; while it is
    //     unstarted there is neither thrust nor cooling.
    //   * Thrust is the ideal ramjet's, scaled by thrustMultiplier, and rewritten into the engine
    //     module every fixed frame.
    //   * A restart after a scram is only possible below 800 °C.
    //   * When the part dies with the reactor running, the reactor breaches and leaves a radiation
    //     hazard at the crash site for ten minutes.
    //   * While powered it doses kerbals nearby with radiation.
    public sealed class ModuleEelooReactor : PartModule
    {
        /// <summary>
        /// Config value that holds the serialised reactor model.
        /// </summary>
        private const string SaveKey = "reactorSave";
        /// <summary>
        /// Doses are handed out in batches at this interval rather than every fixed frame.
        /// </summary>
        private const double RadiationIntervalSeconds = 0.1;

        /// <summary>
        /// Indexed by (int)state, so the state values must stay contiguous from zero.
        /// </summary>
        private static readonly string[] StateNames = Enum.GetNames(typeof(EelooReactorState));
        /// <summary>
        /// Shader property IDs are looked up once and shared by all instances.
        /// </summary>
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        private static readonly int EmissiveTextureId = Shader.PropertyToID("_Emissive");

        // Name of the transform carrying the nozzle's glow.
        private const string NozzleGlowTransform = "NozzleGlow";

        // Time constant, in seconds, with which the nozzle glow follows the exhaust temperature.
        private const float GlowTimeConstant = 3f;

        // Universal gas constant, for the specific gas constant from the body's atmosphere.
        private const double IdealGasConstant = 8.314462618;

        // The emissive disc's material instance, destroyed with the module.
        private Material nozzleGlow;
        // The ramjet's vacuum Isp from its atmosphere curve, used to keep its fuel flow in line
        // with the thrust rating written every fixed frame.
        private float ramjetIsp;

        // The last colour written to the nozzle glow: small changes are skipped.
        private Color lastGlow = Color.clear;

        // The temperature the nozzle glow currently shows.
        private float glowTempC = 20f;

        // Throttled readout refresh, after the reactor update that wrote it.
        private double readoutTimer;
        /// <summary>
        /// Starts at a value that matches no state, so the first fixed frame always refreshes the
        /// readout.
        /// </summary>
        private EelooReactorState shownState = (EelooReactorState)(-1);

        // Time since the last radiation dose was handed out.
        private double radiationTimer;

        // Exhaust trail recorded behind the ramjet while it makes thrust.
        private EelooExhaustTrail trail;

        /// <summary>
        /// Stays null when no engine on the part has ramjetEngineID; every use checks for that.
        /// </summary>
        private ModuleEnginesFX ramjet;
        private ModuleEelooBoosters boosters;

        [KSPField]
        public string ramjetEngineID = "Ramjet";

        /// <summary>
        /// Electric charge per second, produced while powered: the request at the end of
        /// FixedUpdate is negative, which adds charge.
        /// </summary>
        [KSPField]
        public float electricRate = 5f;

        // Multiplier on the ideal ramjet thrust.
        [KSPField]
        public float thrustMultiplier = 1.5f;

        // The part effect driven by the ramjet's level.
        [KSPField]
        public string ramjetEffectName = "ramjetRunning";

        // The Waterfall plume module and its controller, driven by the ramjet's level.
        [KSPField]
        public string plumeModuleID = "plutoRamjetFX";

        [KSPField]
        public string plumeController = "throttle";
        /// <summary>
        /// Cleared after the link gives up or fails, so the warning is logged once and the plume is
        /// not pushed again.
        /// </summary>
        private EelooPlumeLink plume;

        // The last level sent to the part effect.
        private float ramjetLevel;

        private readonly EelooInlet inlet = new EelooInlet();

        // The reactor's and the ramjet's state this fixed frame, for the readout.
        private float powerMW;
        private float coreTempC;
        private float thrustKN;
        private float exhaustTempC;
        /// <summary>
        /// The cooling fraction from the intake, kept for the readout.
        /// </summary>
        private float airflow;

        // True while the inlet is unstarted; persistent so the inlet resumes in that state.
        [KSPField(isPersistant = true)]
        public bool inletUnstarted;

        [KSPField(guiActive = true, guiName = "Reactor", groupName = "plutoReactor", groupDisplayName = "Reactor and engine")]
        public string stateText = "Cold";

        [KSPField(guiActive = true, guiName = "Ramjet", groupName = "plutoReactor", groupDisplayName = "Reactor and engine")]
        public string ramjetText = "Off";

        /// <summary>
        /// Replaced wholesale by OnLoad when a saved model exists.
        /// </summary>
        public EelooReactorModel Model { get; private set; } = new EelooReactorModel();

        public bool IsRunning
        {
            get { return Model.State == EelooReactorState.Running; }
        }

        /// <summary>
        /// These figures are fixed; they do not follow the model or the config fields.
        /// </summary>
        public override string GetInfo()
        {
            return String.Format("Unshielded nuclear reactor, {0:0} MW (Tory design power).\n", EelooConstants.ReactorMaxMW)
                + String.Format("Warms up in {0:0} s from booster ignition.\n", EelooConstants.WarmupSeconds)
                + "Heats rammed air for thrust (ideal ramjet: no fuel, no thrust at rest,\nstops near Mach 4.8 at sea level, where ram heating reaches core temperature).\nNeeds that air for cooling; SCRAMs if it overheats.\nDoses kerbals nearby with radiation.";
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // Without a saved value the fresh Cold model is kept.
            if (node.HasValue(SaveKey))
            {
                Model = EelooReactorModel.Load(node.GetValue(SaveKey));
            }
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            node.SetValue(SaveKey, Model.Save(), true);
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            boosters = part.FindModuleImplementing<ModuleEelooBoosters>();
            // The inlet resumes started unless it was saved unstarted.
            inlet.Restore(!inletUnstarted);
            // If several engines share the ID, the last one found is used.
            foreach (ModuleEnginesFX engine in part.FindModulesImplementing<ModuleEnginesFX>())
            {
                if (engine.engineID == ramjetEngineID)
                {
                    ramjet = engine;
                }
            }

            Transform glowTransform = part.FindModelTransform(NozzleGlowTransform);
            Renderer glowRenderer = glowTransform != null ? glowTransform.GetComponent<Renderer>() : null;
            if (glowRenderer != null)
            {
                // Accessing .material gives this renderer its own material instance, which
                // OnDestroy destroys.
                nozzleGlow = glowRenderer.material;
                if (nozzleGlow.HasProperty(EmissiveTextureId))
                {
                    // A white emissive texture leaves the glow to the emissive colour alone.
                    nozzleGlow.SetTexture(EmissiveTextureId, Texture2D.whiteTexture);
                }
                nozzleGlow.SetColor(EmissiveColorId, Color.black);
            }

            if (ramjet != null)
            {
                // Isp at zero pressure, the vacuum value.
                ramjetIsp = ramjet.atmosphereCurve.Evaluate(0f);
            }

            if (HighLogic.LoadedSceneIsFlight)
            {
                GameEvents.onPartWillDie.Add(OnPartWillDie);
                plume = EelooWaterfall.Find(part, plumeModuleID, plumeController);
                // Zeroes the engine's rating until the first fixed frame computes real thrust.
                ApplyThrust(0d);
                RefreshControls();
            }
        }

        public void OnDestroy()
        {
            if (trail != null) trail.Release();
            if (nozzleGlow != null)
            {
                Destroy(nozzleGlow);
            }
            GameEvents.onPartWillDie.Remove(OnPartWillDie);
        }

        /// <summary>
        /// Starts the reactor and ignites the ramjet unless it is already ignited.
        /// </summary>
        public void OnBoostersGone()
        {
            Model.Start();
            if (ramjet != null && !ramjet.EngineIgnited)
            {
                ramjet.Activate();
            }
            RefreshControls();
        }

        /// <summary>
        /// Order matters: the intake gives the cooling the model update needs, and the thrust is
        /// heated only after the update so it uses this frame's power.
        /// </summary>
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null)
            {
                return;
            }

            if (vessel.packed)
            {
                // On rails the engine is idle and the core only cools.
                SetRamjetLevel(0f);
                Model.CoolOnRails(TimeWarp.fixedDeltaTime);
                coreTempC = (float)Model.CoreTempC;
                // A powered core keeps its last readout while on rails.
                if (!Model.IsPowered)
                {
                    stateText = EelooReadout.Reactor(StateNames[(int)Model.State], false, 0d, coreTempC);
                }
                return;
            }

            // Only a Cold core starts on booster ignition; a scrammed or breached one does not.
            if (Model.State == EelooReactorState.Cold && boosters != null && boosters.BoostEngineIgnited)
            {
                Model.Start();
                RefreshControls();
            }

            double dt = TimeWarp.fixedDeltaTime;
            switch (inlet.Update(dt, vessel.mach))
            {
                case EelooInlet.Change.Unstarted:
                    EelooAudio.Play(part, EelooAudio.Cue.InletUnstart);
                    ScreenMessages.PostScreenMessage(String.Format("Inlet unstart above Mach {0:0.0}: thrust and cooling lost. ", EelooConstants.UnstartMach)
                        + String.Format("Slow below Mach {0:0.0} to restart.", EelooConstants.RestartMach), 6f, ScreenMessageStyle.UPPER_LEFT);
                    break;
                case EelooInlet.Change.Restarted:
                    ScreenMessages.PostScreenMessage("Inlet restarted.", 3f, ScreenMessageStyle.UPPER_LEFT);
                    break;
            }
            // Persisted so a reload resumes the inlet in the same state.
            inletUnstarted = !inlet.Started;

            double capture = EelooConstants.IntakeAreaM2 * inlet.CaptureFactor;
            CelestialBody body = vessel.mainBody;
            // Bodies without an adiabatic index above 1 or a positive molar mass get air's values.
            // Kerbin-like air at 0.0289644 kg/mol gives 8.314462618 / 0.0289644 ≈ 287.06 J/(kg·K).
            double gamma = body.atmosphereAdiabaticIndex > 1d ? body.atmosphereAdiabaticIndex : EelooRamjet.Gamma;
            double gasConstant = body.atmosphereMolarMass > 0d ? IdealGasConstant / body.atmosphereMolarMass : EelooRamjet.GasConstant;
            EelooRamjet.Result intake = EelooRamjet.Intake(vessel.atmDensity, vessel.srfSpeed, vessel.atmosphericTemperature, capture, gamma, gasConstant);
            double cooling = intake.CoolingFraction;

            double demand = EelooReactorModel.Demand(Model.State, boosters != null && !boosters.boostersJettisoned, vessel.ctrlState.mainThrottle, cooling);
            // The state before the update, to detect transitions.
            EelooReactorState before = Model.State;
            Model.Update(dt, demand, cooling);
            // Only an automatic scram during the update lands here; a manual scram goes through
            // Scram().
            if (before == EelooReactorState.Running && Model.State == EelooReactorState.Scrammed)
            {
                ScreenMessages.PostScreenMessage("Reactor SCRAM: core overheated (not enough cooling air).", 5f, ScreenMessageStyle.UPPER_LEFT);
                EelooAudio.Play(part, EelooAudio.Cue.ScramAlarm);
            }
            if (before != Model.State)
            {
                RefreshControls();
            }

            EelooRamjet.Heat(ref intake, Model.PowerMW * 1e6);
            // A negative multiplier is clamped to zero thrust.
            double thrustN = intake.ThrustN * Math.Max(0f, thrustMultiplier);
            ApplyThrust(thrustN);

            // Readout, sound level and trail follow thrust only while the engine is ignited and
            // not flamed out; the rating is written either way.
            bool lit = ramjet != null && ramjet.EngineIgnited && !ramjet.flameout;
            thrustKN = lit ? (float)(thrustN / 1000d) : 0f;
            // The sound level takes the unmultiplied thrust.
            SetRamjetLevel(lit ? (float)EelooSoundModel.RamjetLevel(intake.ThrustN, 1d) : 0f);
            RecordTrail(lit ? intake.ThrustN : 0d);

            double structureHeatKW = EelooReactorModel.StructureHeatKW(Model.PowerMW, Model.CoreTempC);
            // A breached core no longer heats the part.
            if (structureHeatKW > 0d && Model.State != EelooReactorState.Breached)
            {
                // AddThermalFlux takes kilowatts.
                part.AddThermalFlux(structureHeatKW);
            }
            exhaustTempC = (float)(intake.ExitTempK - 273.15);

            if (Model.IsPowered)
            {
                part.RequestResource(PartResourceLibrary.ElectricityHashcode, -electricRate * dt);
                // The accumulated time is passed with the dose, so the total does not depend on
                // the interval: at a 0.02 s step, five frames make one 0.1 s dose.
                radiationTimer += dt;
                if (radiationTimer >= RadiationIntervalSeconds)
                {
                    EelooRadiationScenario scenario = EelooRadiationScenario.Instance;
                    if (scenario != null)
                    {
                        scenario.IrradiateFrom(vessel.mainBody, part.transform.position, Model.PowerMW, radiationTimer, vessel);
                    }
                    // Reset even without a scenario, so no time piles up for a later dose.
                    radiationTimer = 0d;
                }
            }

            powerMW = (float)Model.PowerMW;
            coreTempC = (float)Model.CoreTempC;
            airflow = (float)cooling;

            // The readout refreshes every 0.25 s, or at once when the state changes.
            readoutTimer -= dt;
            if (readoutTimer <= 0d || Model.State != shownState)
            {
                readoutTimer = 0.25;
                shownState = Model.State;
                stateText = EelooReadout.Reactor(StateNames[(int)shownState], Model.IsPowered, powerMW, coreTempC);
                ramjetText = EelooReadout.Ramjet(Model.IsPowered, thrustKN, exhaustTempC, airflow, inlet.Started);
            }
        }

        public void Update()
        {
            if (nozzleGlow == null || !HighLogic.LoadedSceneIsFlight)
            {
                return;
            }
            // Below 0.1 finalThrust the nozzle eases back to 20 °C.
            bool burning = ramjet != null && ramjet.EngineIgnited && ramjet.finalThrust > 0.1f;
            float target = burning ? exhaustTempC : 20f;
            // Frame-rate-independent easing: after 3 s the glow has covered 1 − e⁻¹ ≈ 63 % of the
            // gap.
            glowTempC += (target - glowTempC) * (1f - Mathf.Exp(-Time.deltaTime / GlowTimeConstant));

            double r, g, b;
            EelooGlow.ColorForTemp(glowTempC, out r, out g, out b);
            Color glow = new Color((float)r, (float)g, (float)b, 1f);
            // Writes are skipped while red and green together move less than 0.004.
            if (Mathf.Abs(glow.r - lastGlow.r) + Mathf.Abs(glow.g - lastGlow.g) < 0.004f)
            {
                return;
            }
            lastGlow = glow;
            nozzleGlow.SetColor(EmissiveColorId, glow);
        }

        private void RecordTrail(double thrustN)
        {
            if (!Model.IsPowered || thrustN <= 0d || ramjet == null || ramjet.thrustTransforms.Count == 0)
            {
                return;
            }
            double now = Planetarium.GetUniversalTime();
            // A new trail after a change of body or a pause of more than three seconds.
            if (trail == null || trail.Body != vessel.mainBody || now - trail.LastRecord > EelooExhaustTrail.GapSeconds)
            {
                if (trail != null) trail.Release();
                trail = EelooExhaustTrail.Create(vessel.mainBody, vessel);
            }
            // Points are taken at the first thrust transform.
            trail.Record(ramjet.thrustTransforms[0].position, Model.PowerMW, now);
        }

        private void SetRamjetLevel(float level)
        {
            if (plume != null)
            {
                EelooPlumeLink.Outcome outcome = plume.Push(level);
                if (outcome == EelooPlumeLink.Outcome.GaveUp || outcome == EelooPlumeLink.Outcome.Failed)
                {
                    Debug.LogWarning(String.Format("[ProjectPluto] Waterfall plume '{0}' controller ", plumeModuleID)
                        + String.Format("'{0}' ", plumeController)
                        + (outcome == EelooPlumeLink.Outcome.Failed ? String.Format("failed: {0}", plume.Error.Message) : "never appeared (needs linkedTo = custom)")
                        + "; the plume will not follow thrust.");
                    plume = null;
                }
            }
            // An empty effect name disables the part effect; an unchanged level is not resent.
            if (level == ramjetLevel || string.IsNullOrEmpty(ramjetEffectName))
            {
                return;
            }
            ramjetLevel = level;
            part.Effect(ramjetEffectName, level, -1);
        }

        /// <summary>
        /// Writes this frame's thrust into the engine as its rating, with fuel flow matched so that
        /// thrust = flow × Isp × g. At 100 kN and 1000 s Isp: 100 / (1000 × 9.80665) ≈ 0.0102.
        /// </summary>
        private void ApplyThrust(double thrustN)
        {
            if (ramjet == null)
            {
                return;
            }
            // An unignited engine counts as zero throttle.
            double throttle = ramjet.EngineIgnited ? ramjet.currentThrottle : 0f;
            float ratingKN = (float)EelooRamjet.EngineRatingKN(thrustN, throttle);
            // The limiter is pinned at 100 % so it does not scale the rating a second time.
            ramjet.thrustPercentage = 100f;
            ramjet.maxThrust = ratingKN;
            // Zero Isp gives zero flow instead of a division by zero.
            ramjet.maxFuelFlow = ramjetIsp > 0f ? ratingKN / (ramjetIsp * ramjet.g) : 0f;
        }

        [KSPEvent(guiActive = true, guiName = "SCRAM reactor", groupName = "plutoReactor", groupDisplayName = "Reactor and engine")]
        public void Scram()
        {
            // The alarm sounds only for a powered core; Model.Scram is called in any state.
            if (Model.IsPowered)
            {
                EelooAudio.Play(part, EelooAudio.Cue.ScramAlarm);
            }
            Model.Scram();
            RefreshControls();
        }

        [KSPEvent(guiActive = true, guiName = "Restart reactor", groupName = "plutoReactor", groupDisplayName = "Reactor and engine")]
        public void Restart()
        {
            if (Model.State != EelooReactorState.Scrammed)
            {
                return;
            }
            // A restart needs the core below 800 °C; the core stays scrammed otherwise.
            if (Model.CoreTempC >= EelooConstants.RestartTempC)
            {
                ScreenMessages.PostScreenMessage(String.Format("Core too hot to restart ({0:0} °C; below {1:0} °C needed).", Model.CoreTempC, EelooConstants.RestartTempC), 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            Model.Restart();
            RefreshControls();
        }

        [KSPAction("SCRAM reactor")]
        public void ScramAction(KSPActionParam param) { Scram(); }

        [KSPAction("Restart reactor")]
        public void RestartAction(KSPActionParam param) { Restart(); }

        // Keep the scram/restart buttons sensible for the current state.
        private void RefreshControls()
        {
            Events["Scram"].active = Model.IsPowered; // a scram on a cold/scrammed/breached core is meaningless
            Events["Restart"].active = Model.State == EelooReactorState.Scrammed;
        }

        public void TriggerBreach()
        {
            // A breach happens once, and only with the reactor delivering power.
            if (breachHandled || vessel == null)
            {
                return;
            }
            // Set before the power check, so a part that dies unpowered cannot breach later.
            breachHandled = true;

            if (Model.PowerFraction <= 0)
            {
                return;
            }
            // The position is taken before the explosion.
            Vector3 where = part.transform.position;
            CelestialBody body = vessel.mainBody;
            Model.Breach();
            FXMonger.Explode(part, where, 0.6f);
            EelooRadiationScenario scenario = EelooRadiationScenario.Instance;
            if (scenario != null)
            {
                // The hazard lasts ten minutes from the breach.
                scenario.AddBreach(body, where, Planetarium.GetUniversalTime() + EelooConstants.BreachSeconds);
            }
            ScreenMessages.PostScreenMessage("Eeloo reactor breached: radiation hazard at the crash site.", 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Not persisted; it starts false whenever the module is created.
        /// </summary>
        private bool breachHandled;

        private void OnPartWillDie(Part dying)
        {
            // The event fires for every dying part; only this part, in flight and off rails,
            // breaches.
            if (dying == part && HighLogic.LoadedSceneIsFlight && vessel != null && !vessel.packed)
            {
                TriggerBreach();
            }
        }
    }
}

/*
 * Runs a part's built-in solid boosters and jettisons them, either when the boost engine runs dry
 * or on command. In flight, FixedUpdate watches the engine whose ID matches boostEngineID.
 * Jettison hides the booster transforms and spawns falling copies with no colliders. It also shuts
 * the engine down, empties SolidFuel, switches the drag cube from Boosted to Clean, lowers the
 * part mass through GetModuleMass, and tells the reactor module. boostersJettisoned is persisted,
 * so OnStart can restore the hidden state without spawning debris. When BDA is installed, the
 * module also polls for a weapon manager, remembers its team, may attach one, sets that team two
 * frames later, and OnSave stores the current team.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProjectEeloo
{
    public sealed class ModuleEelooBoosters : PartModule, IPartMassModifier, IMultipleDragCube
    {
		#region Fields

		/// <summary>
		/// These names must match the part's drag cubes; SetDragCube, GetDragCubeNames and
		/// AssumeDragCubePosition all key on them.
		/// </summary>
		private const string BoostedCube = "Boosted";
		private const string CleanCube = "Clean";

		/// <summary>
		/// Persisted so a reload goes through ApplyJettisonedState rather than reactivating the
		/// boosters; it also decides the negative mass in GetModuleMass.
		/// </summary>
		[KSPField(isPersistant = true)]
		public bool boostersJettisoned;

		/// <summary>Seconds between BDA module checks.</summary>
		private const float BdaCheckSeconds = 1f;

		private PartModule weaponManager;
		/// <summary>
		/// Once true, FixedUpdate no longer calls TryWeaponManager.
		/// </summary>
		private bool weaponManagerTried;
		/// <summary>
		/// Set by ApplyTeam; OnSave writes the team back only after this is true.
		/// </summary>
		private bool teamApplied;
		/// <summary>
		/// Starts at 0, so the first BDA lookup happens on the first unpacked flight FixedUpdate.
		/// </summary>
		private float bdaCheckTimer;
        private ModuleEnginesFX boostEngine;
        private PartResource solidFuel;

        [KSPField]
        public string boostEngineID = "Boost";

        [KSPField]
        public string boosterTransforms = "Booster1,Booster2,Booster3";

        [KSPField]
        public float boosterDryMass = 3f;

        /// <summary>Lateral push applied to each booster on jettison, in m/s.</summary>
        [KSPField]
        public float debrisPush = 8f;

        /// <summary>Seconds before a jettisoned booster is removed.</summary>
        [KSPField]
        public float debrisLifetime = 60f;

		/// <summary>Default BDA team, used when no team was remembered.</summary>
		[KSPField]
		public string bdaTeam = "B";

		/// <summary>Team remembered from the last seen weapon manager, replayed after jettison.</summary>
		[KSPField(isPersistant = true)]
		public string bdaChosenTeam = string.Empty;

		/// <summary>
		/// Filled by FindParts in listed order; names with no matching transform are skipped.
		/// </summary>
		private readonly List<Transform> boosters = new List<Transform>();

		#endregion

		#region Overrides

		/// <summary>
		/// Reads false after jettison even if the engine module still reports ignition.
		/// </summary>
		public bool BoostEngineIgnited => boostEngine != null && boostEngine.EngineIgnited && !boostersJettisoned;

		public override string GetInfo()
        {
            return $"Three integrated solid boosters ({boosterDryMass:0.#} t empty).\n" +
                   "They detach by themselves when their fuel runs out.";
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Must run first: the booster loops and the engine reference below depend on it.
            FindParts();

            if (boostersJettisoned)
            {
                ApplyJettisonedState();
            }
            else
            {
                foreach (var booster in boosters)
                {
                    booster.gameObject.SetActive(true);
                }
                SetDragCube(BoostedCube);
            }
        }

        private void SetDragCube(string active)
        {
            // Returns without change while drag cubes are missing or fewer than two exist.
            if (part.DragCubes == null || part.DragCubes.Cubes.Count < 2) return;

            // Weights are exclusive; a name other than the two constants leaves both at 0.
            part.DragCubes.SetCubeWeight(BoostedCube, active == BoostedCube ? 1f : 0f);
            part.DragCubes.SetCubeWeight(CleanCube, active == CleanCube ? 1f : 0f);

            part.DragCubes.ForceUpdate(true, true, false);
        }

        private void FindParts()
        {
            boosters.Clear();
            // Each entry is trimmed, so "Booster1, Booster2" finds both transforms.
            foreach (var name in boosterTransforms.Split(','))
            {
                Transform found = part.FindModelTransform(name.Trim());
                if (found != null) boosters.Add(found);
            }

            boostEngine = null;
            // If several engines share the ID, the last match wins; with none, boostEngine stays
            // null and FixedUpdate skips the fuel watch.
            foreach (var engine in part.FindModulesImplementing<ModuleEnginesFX>())
            {
                if (engine.engineID == boostEngineID)
                {
                    boostEngine = engine;
                }
            }
        }

        /// <summary>
        /// Watches the booster engine and jettisons the boosters when their fuel is gone.
        /// </summary>
        public void FixedUpdate()
        {
			if (!HighLogic.LoadedSceneIsFlight) return;
            if (vessel == null || vessel.packed) return;
			// Runs before the jettisoned check, so the team can still be learned after the
			// boosters are gone.
			if (!weaponManagerTried) TryWeaponManager();
			if (boostersJettisoned || boostEngine == null) return;

            if (boostEngine.EngineIgnited)
            {
                // The 0.01 threshold catches leftover fuel that never quite reaches zero; flameout
                // covers a stop with fuel left.
                if (boostEngine.flameout || SolidFuelLeft() <= 0.01)
                {
                    Jettison(true);
                }
            }
        }

		private void TryWeaponManager()
		{
			if (!EelooBda.Installed)
			{
				weaponManagerTried = true;
				return;
			}

			// Counts down in fixed physics time; with BdaCheckSeconds at 1, the manager lookup
			// runs about once per game second.
			bdaCheckTimer -= TimeWarp.fixedDeltaTime;
			if (bdaCheckTimer > 0)
			{
				return;
			}
			bdaCheckTimer = BdaCheckSeconds;

			PartModule manager = EelooBda.ManagerOn(vessel);
			if (manager != null) bdaChosenTeam = EelooBdaLink.Remember(bdaChosenTeam, EelooBda.TeamOf(manager));

			if (!EelooBdaLink.ShouldAttach(
				bdaInstalled: true,
				boostersLit: BoostEngineIgnited,
				boostersGone: boostersJettisoned,
				vesselHasManager: manager != null,
				alreadyTried: weaponManagerTried))
			{
				return;
			}

			// Marked before Attach, so a null result is not retried.
			weaponManagerTried = true;
			weaponManager = EelooBda.Attach(part);
			if (weaponManager != null)
			{
				StartCoroutine(ApplyTeam());
			}
		}

		/// <summary>Waits two frames so BDA's OnStart has run, then sets the team.</summary>
		private System.Collections.IEnumerator ApplyTeam()
		{
			// Two yields span two frames before the team is set.
			yield return null;
			yield return null;

			if (weaponManager != null)
			{
				teamApplied = EelooBda.SetTeam(weaponManager, EelooBdaLink.Team(bdaChosenTeam, bdaTeam));
			}
		}

		public override void OnSave(ConfigNode node)
		{
			base.OnSave(node);
			if (!teamApplied || weaponManager == null) return;

			string team = EelooBda.TeamOf(weaponManager);
			if (string.IsNullOrEmpty(team)) return;

			bdaChosenTeam = team;
			// base.OnSave has already written the older field value; this overwrites it with the
			// manager's current team.
			node.SetValue("bdaChosenTeam", team, true);
		}

        private double SolidFuelLeft()
        {
            if (solidFuel == null)
            {
                // Cached after the first lookup. A part without SolidFuel yields 0, which is at or
                // below 0.01, so an ignited boost engine jettisons at once.
                solidFuel = part.Resources["SolidFuel"];
            }
            return solidFuel != null ? solidFuel.amount : 0;
        }

		#endregion

		#region Jettison

		[KSPEvent(guiActive = true, guiName = "Jettison boosters", groupName = "plutoReactor", groupDisplayName = "Reactor and engine")]
        public void JettisonBoosters()
        {
            if (HighLogic.LoadedSceneIsFlight && !boostersJettisoned)
            {
                Jettison(true);
            }
        }

        [KSPAction("Jettison boosters")]
        public void JettisonAction(KSPActionParam param)
        {
            JettisonBoosters();
        }

        private void Jettison(bool spawnDebris)
        {
            // Set first so BoostEngineIgnited and FixedUpdate stop treating the boosters as live
            // straight away.
            boostersJettisoned = true;

            if (spawnDebris && vessel != null)
            {
                SpawnDebris();
                // Must run before ApplyJettisonedState deactivates the boosters, or their
                // world-space smoke would vanish with them.
                KeepSmoke();
				EelooAudio.Play(part, EelooAudio.Cue.BoosterJettison);
			}

            if (boostEngine != null)
            {
                // Shutdown is allowed only for this call, then locked again.
                boostEngine.allowShutdown = true;
                boostEngine.Shutdown();
                boostEngine.allowShutdown = false;
            }

            PartResource fuel = part.Resources["SolidFuel"];
            // Emptied so a reload carries no leftover fuel.
            if (fuel != null) fuel.amount = 0;

            ApplyJettisonedState();

            GameEvents.onVesselWasModified.Fire(vessel);
            GameEvents.onVesselPartCountChanged.Fire(vessel);

            // The reactor on the same part, if any, is told last, after mass, drag and vessel
            // events are updated.
            ModuleEelooReactor reactor = part.FindModuleImplementing<ModuleEelooReactor>();
            reactor?.OnBoostersGone();
        }

        /// <summary>
        /// Moves non-local-space smoke emitters onto the part, so they stay
        /// active when the boosters are hidden.
        /// </summary>
        private void KeepSmoke()
        {
            foreach (var booster in boosters)
            {
                foreach (var emitter in booster.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (emitter.main.simulationSpace != ParticleSystemSimulationSpace.Local)
                    {
                        emitter.transform.SetParent(part.transform, true);
                    }
                }
            }
        }

        private void ApplyJettisonedState()
        {
            foreach (var booster in boosters)
            {
                booster.gameObject.SetActive(false);
            }

            if (boostEngine != null)
            {
                boostEngine.Events["Activate"].active = false;
                boostEngine.Events["Shutdown"].active = false;
                // Together with the hidden events, this keeps the spent engine from being staged
                // or relit.
                boostEngine.stagingEnabled = false;
                boostEngine.allowRestart = false;
            }

            // Hides the manual jettison button once the boosters are gone.
            Events["JettisonBoosters"].active = false;

            SetDragCube(CleanCube);

            // Makes the part pick up the negative mass from GetModuleMass.
            part.UpdateMass();
        }

        /// <summary>
        /// Spawns each booster as a non-physical wreck that drifts outward and
        /// falls with gravity, then cleans itself up.
        /// </summary>
        private void SpawnDebris()
        {
            CelestialBody body = vessel.mainBody;
            // Debris inherits the vessel's surface velocity, so it leaves at the vessel's speed
            // plus the push.
            Vector3 parentVelocity = vessel.srf_velocity;

            foreach (var original in boosters)
            {
                // The originals are still active here, so each copy starts visible where its
                // booster sits.
                GameObject wreck = Object.Instantiate(original.gameObject, original.position, original.rotation);

				foreach (var collider in wreck.GetComponentsInChildren<Collider>(true))
				{
					// Removed so the wrecks cannot strike the vessel.
					collider.enabled = false;
					Object.Destroy(collider);
				}

				// Plume and smoke is hung in the model as empties, not on the part
				// prefab, so it is worth looking for by name.
				foreach (var emitter in wreck.GetComponentsInChildren<Transform>(true))
				{
					// The wreck root is skipped so the copy itself survives.
					if (emitter != wreck.transform && emitter.name == "boostThrust")
					{
						Object.Destroy(emitter.gameObject);
					}
				}
				foreach (var emitter in wreck.GetComponentsInChildren<KSPParticleEmitter>(true))
				{
					Object.Destroy(emitter.gameObject);
				}
				foreach (var ps in wreck.GetComponentsInChildren<ParticleSystem>(true))
				{
					Object.Destroy(ps.gameObject);
				}

				wreck.SetActive(true);

				// Outward along the radial direction, back from the part.
				Vector3 outward = Vector3.ProjectOnPlane(
					original.position - part.transform.position,
					part.transform.up).normalized;

                // With debrisPush 8, this gives 8 m/s outward plus 4 m/s back along the part's up
                // axis.
                Vector3 push = outward * debrisPush - part.transform.up * (debrisPush * 0.5f);

                var falling = EelooFallingObject.Attach(wreck, body, original.position, parentVelocity + push);
                falling.DragPerM = 0.0002;
                falling.MaxLifetime = debrisLifetime;
            }
        }

		#endregion

		#region IPartMassModifier, IMultipleDragCube

		public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            // With boosterDryMass 3, a jettisoned part reports -3 t relative to its configured
            // mass.
            return boostersJettisoned ? -boosterDryMass : 0f;
        }

        public ModifierChangeWhen GetModuleMassChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        public string[] GetDragCubeNames()
        {
            return new[] { BoostedCube, CleanCube };
        }

        public void AssumeDragCubePosition(string name)
        {
            // Drag cube rendering can call this before OnStart has filled the list.
            if (boosters.Count == 0) FindParts();

            bool boosted = name == BoostedCube;
            foreach (var booster in boosters)
            {
                booster.gameObject.SetActive(boosted);
            }
        }

        public bool UsesProceduralDragCubes() { return false; }
        public bool IsMultipleCubesActive => true;

		#endregion
	}
}

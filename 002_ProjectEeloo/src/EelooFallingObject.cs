using System;
using System.Collections.Generic;
using UnityEngine;
namespace ProjectEeloo
{
    /// <summary>
    /// A falling fragment, shell or exhaust particle, moving around its
    /// parent body.
    ///
    /// It integrates its own ballistic path in the body's frame and places
    /// its GameObject from it every physics step and every frame, so it
    /// follows the body without a Rigidbody.
    /// </summary>
    public sealed class EelooFallingObject : MonoBehaviour
    {
        public CelestialBody Body { get; private set; }

        // Body-frame state.
        public EelooVec LocalPosition;
        public EelooVec LocalVelocity;
        private Quaternion localRotation;

        /// <summary>
        /// Called every physics step with the height above ground. Returning
        /// true destroys the object; when set, it replaces the default ground
        /// and lifetime checks.
        /// </summary>
        public Func<EelooFallingObject, double, bool> CustomUpdate;

        /// <summary>Drag coefficient per metre, passed to the ballistic step.</summary>
        public double DragPerM;

        /// <summary>
        /// Used only when CustomUpdate is null.
        /// </summary>
        public double MaxLifetime = 60.0;
        public double Age { get; private set; }

        /// <summary>Build the falling state on a GameObject.</summary>
        public static EelooFallingObject Attach (GameObject go, CelestialBody body,
                                                 Vector3 worldPosition, Vector3 surfaceVelocity)
        {
            EelooFallingObject falling = go.AddComponent<EelooFallingObject> ();
            falling.Body              = body;
            falling.LocalPosition     = ToLocalPoint (body, worldPosition);
            falling.LocalVelocity     = ToLocalVector (body, surfaceVelocity);
            // Rotation is kept relative to the body so the object turns with it. PlaceTransform
            // composes it back.
            falling.localRotation     = Quaternion.Inverse (body.transform.rotation) * go.transform.rotation;
            return falling;
        }

        /// <summary>World position → the body's local frame.</summary>
        public static EelooVec ToLocalPoint (CelestialBody body, Vector3 world)
        {
            Vector3d local = body.transform.InverseTransformPoint (world);
            return new EelooVec (local.x, local.y, local.z);
        }

        /// <summary>World vector → the body's local frame.</summary>
        public static EelooVec ToLocalVector (CelestialBody body, Vector3 world)
        {
            // Direction only: the body's position does not enter, so a velocity stays a velocity.
            Vector3 local = body.transform.InverseTransformDirection (world);
            return new EelooVec (local.x, local.y, local.z);
        }

        /// <summary>…and back.</summary>
        public static Vector3 ToWorldPoint (CelestialBody body, EelooVec local)
        {
            return body.transform.TransformPoint (new Vector3 ((float)local.X,
                                                               (float)local.Y, (float)local.Z));
        }
        public Vector3 WorldPosition { get { return ToWorldPoint (Body, LocalPosition); } }

        /// <summary>Minus grav . r̂ / |r|², in the body's frame.</summary>
        public static EelooVec Gravity (CelestialBody body, EelooVec local)
        {
            // Radius clamped to 1 m so a point at the centre does not divide by zero. Example: μ =
            // 3.5e12 at 600,000 m gives 3.5e12 / 3.6e11 ≈ 9.7 m/s² toward the centre.
            double radius = Math.Max (local.Length, 1.0);
            return local * (-body.gravParameter / (radius * radius * radius));
        }

        /// <summary>Altitude above terrain or sea level, whichever is higher.</summary>
        public static double HeightAboveGround (CelestialBody body, EelooVec local)
        {
            Vector3 world = ToWorldPoint (body, local);
            double altitude       = body.GetAltitude ((Vector3d)world);
            double groundAltitude = body.TerrainAltitude (body.GetLatitude ((Vector3d)world, false),
                                                          body.GetLongitude ((Vector3d)world, false), true);
            // On a body with an ocean, the water surface counts as ground. Example: terrain at
            // −200 m becomes 0, so an altitude of 50 m is a height of 50 m.
            if (body.ocean)
                groundAltitude = Math.Max (groundAltitude, 0.0);
            return altitude - groundAltitude;
        }

        // Delegates for the ballistic step, built once.
        private Func<EelooVec, EelooVec> gravity;
        private Func<EelooVec, double> groundHeight;

        void FixedUpdate ()
        {
            if (Body == null || !HighLogic.LoadedSceneIsFlight) {
                Destroy (gameObject);
                return;
            }
            double dt = TimeWarp.fixedDeltaTime;
            Age += dt;

            // Built on the first step rather than in Attach, and kept, so no closures are
            // allocated each step.
            if (gravity == null) {
                gravity      = p => Gravity (Body, p);
                groundHeight = p => HeightAboveGround (Body, p);
            }
            // Moves position and velocity in place and returns the height above ground after the
            // step.
            double height = EelooBallistics.Fall (ref LocalPosition, ref LocalVelocity,
                                                  gravity, DragPerM, dt, groundHeight);
            PlaceTransform ();

            if (CustomUpdate != null) {
                // The custom check replaces the ground and lifetime tests, hence the return.
                if (CustomUpdate (this, height))
                    Destroy (gameObject);
                return;
            }

            if (height <= 0.0 || Age >= MaxLifetime)
                Destroy (gameObject);
        }

        /// <summary>
        /// Put the transform where the path is again at the end of the frame,
        /// after the body may have moved.
        /// </summary>
        void LateUpdate ()
        {
            if (Body == null)
                return;
            // The body may move between physics steps, so the world position is recomputed from
            // the body-frame state.
            PlaceTransform ();
        }

        void PlaceTransform ()
        {
            transform.position = WorldPosition;
            transform.rotation = Body.transform.rotation * localRotation;
        }
    }

    /// <summary>
    /// Radiation doses of kerbals.
    ///
    /// Doses are kept per kerbal and saved with the game. Crossing a
    /// threshold posts a message; a lethal dose kills the kerbal. Lingering
    /// point sources (breaches) are saved too and keep dosing crewed parts
    /// nearby until they expire.
    /// </summary>
    [KSPScenario (ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public sealed class EelooRadiationScenario : ScenarioModule
    {
        const double BreachIntervalSeconds = 0.1;

        double breachTimer;
        /// <summary>
        /// The largest single step dose on the active vessel since the last ApplyDeaths.
        /// </summary>
        double activeStepSv;
        /// <summary>
        /// Keyed by kerbal name, which is also what is saved.
        /// </summary>
        readonly Dictionary<string, double> doses = new Dictionary<string, double> ();
        readonly List<Breach> breaches = new List<Breach> ();
        /// <summary>
        /// Filled by DosePart and emptied by ApplyDeaths.
        /// </summary>
        readonly List<KeyValuePair<Vessel, ProtoCrewMember>> dying = new List<KeyValuePair<Vessel, ProtoCrewMember>> ();

        public static EelooRadiationScenario Instance { get; private set; }

        public override void OnAwake ()
        {
            base.OnAwake ();
            Instance = this;
        }

        public void OnDestroy ()
        {
            // Only the current instance clears the reference, so a newer scenario keeps it.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>The dose a kerbal has absorbed so far, in Sv.</summary>
        public double DoseOf (string kerbalName)
        {
            double dose;
            return doses.TryGetValue (kerbalName, out dose) ? dose : 0.0;
        }

        /// <summary>
        /// Another point source, dosing crew near it until it expires.
        /// </summary>
        public void AddBreach (CelestialBody body, Vector3 worldPosition, double expiresUT)
        {
            // Kept as body index and surface coordinates, so the breach stays put on the turning
            // body and can be saved.
            breaches.Add (new Breach
            {
                BodyIndex  = body.flightGlobalsIndex,
                Latitude   = body.GetLatitude ((Vector3d)worldPosition, false),
                Longitude  = body.GetLongitude ((Vector3d)worldPosition, false),
                Altitude   = body.GetAltitude ((Vector3d)worldPosition),
                ExpiresUT  = expiresUT,
            });
        }

        /// <summary>Dose every crewed part of the loaded vessels around the body from a point source.</summary>
        public void IrradiateFrom (CelestialBody body, Vector3 worldPosition, double powerMW,
                                   double dt, Vessel source)
        {
            if (powerMW <= 0.0 || dt <= 0.0)
                return;
            dying.Clear ();
            foreach (Vessel v in FlightGlobals.VesselsLoaded) {
                if (v == null || v == source || v.mainBody != body)
                    continue;
                foreach (Part p in v.parts) {
                    if (p.protoModuleCrew == null || p.protoModuleCrew.Count == 0)
                        continue;

                    double distance = (p.transform.position - worldPosition).magnitude;
                    // Every crewed part on the body is dosed however far away it is. Distance only
                    // enters through DoseRate.
                    DosePart (v, p, EelooRadiation.DoseRate (powerMW, distance) * dt);
                }
            }
            ApplyDeaths ();
        }

        /// <summary>
        /// Add a dose to everyone in <paramref name="p"/>. Those who reach a
        /// lethal dose are removed at <see cref="ApplyDeaths"/>.
        /// </summary>
        public void DosePart (Vessel v, Part p, double sv)
        {
            // The largest step dose on the active vessel, for the audio.
            if (sv > activeStepSv && v == FlightGlobals.ActiveVessel)
                activeStepSv = sv;

            foreach (ProtoCrewMember kerbal in p.protoModuleCrew) {
                // True only when this dose crosses the lethal threshold.
                if (AddDose (kerbal, sv))
                    dying.Add (new KeyValuePair<Vessel, ProtoCrewMember> (v, kerbal));
            }
        }

        public void ApplyDeaths ()
        {
            // Each report covers the steps since the previous call, then starts over from zero.
            EelooAudio.ReportActiveDose (activeStepSv);
            activeStepSv = 0.0;

            for (int i = 0; i < dying.Count; i++) {
                // The dose entry is dropped at death, so a respawned kerbal starts again from
                // zero.
                doses.Remove (dying [i].Value.name);
                Kill (dying [i].Key, dying [i].Value);
            }
            dying.Clear ();
        }

        bool AddDose (ProtoCrewMember kerbal, double sv)
        {
            // Dead kerbals and non-positive doses are ignored, so nobody is queued to die twice.
            if (sv <= 0.0 || kerbal.rosterStatus == ProtoCrewMember.RosterStatus.Dead)
                return false;

            double before = DoseOf (kerbal.name);
            double now = before + sv;
            doses [kerbal.name] = now;

            // At most one message per step, for whichever threshold Crossed reports.
            switch (EelooRadiation.Crossed (before, now)) {
                case EelooRadiation.Threshold.Warn1:
                    Message (string.Format ("{0} has absorbed {1:0.00} Sv of radiation.", kerbal.name, now));
                    break;
                case EelooRadiation.Threshold.Warn2:
                    Message (string.Format ("{0} has radiation sickness ({1:0.0} Sv).", kerbal.name, now));
                    break;
                case EelooRadiation.Threshold.Lethal:
                    Message (string.Format ("{0} received a lethal radiation dose ({1:0.0} Sv).", kerbal.name, now));
                    // The dose stays recorded until ApplyDeaths removes it.
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Remove a lethally irradiated kerbal. A kerbal on EVA, or seated in
        /// a part that is itself a kerbal, is exploded; otherwise the kerbal
        /// is taken out of the seat and dies, and may respawn if the game
        /// allows it.
        /// </summary>
        static void Kill (Vessel v, ProtoCrewMember kerbal)
        {
            // On EVA the vessel is the kerbal, so its root part is exploded.
            if (v.isEVA) {
                Part suited = v.rootPart;
                if (suited == null)
                    return;
                suited.explode ();
                return;
            }

            // Leave IVA first when the vessel is the active one.
            if (CameraManager.Instance != null
                && CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA
                && v == FlightGlobals.ActiveVessel) {
                CameraManager.Instance.SetCameraFlight ();
            }

            // Without a seat reference, the parts are searched. If several match, the last one
            // wins.
            Part seat = kerbal.seat != null ? kerbal.seat.part : null;
            if (seat == null) {
                foreach (Part p in v.parts) {
                    if (p.protoModuleCrew.Contains (kerbal))
                        seat = p;
                }
            }
            // A seat that is itself a kerbal part is exploded instead of emptied.
            if (seat != null && seat.FindModuleImplementing<KerbalEVA> () != null) {
                seat.explode ();
                return;
            }

            // Taken out of the seat before Die. Without a seat the respawn time is zero.
            if (seat != null)
                seat.RemoveCrewmember (kerbal);
            kerbal.Die ();

            RespawnIfSet (kerbal, seat != null ? seat.crewRespawnTime : 0.0);

            // Marks the crew list dirty and fires the event, so other parts of the game see the
            // change.
            v.CrewListSetDirty ();
            GameEvents.onVesselCrewWasModified.Fire (v);
        }

        /// <summary>
        /// Start the respawn period when the game lets missing crews respawn
        /// and a period applies for the part's respawn time.
        /// </summary>
        internal static void RespawnIfSet (ProtoCrewMember kerbal, double partRespawnTime)
        {
            Game game = HighLogic.CurrentGame;
            double? period = EelooRadiation.RespawnPeriod (partRespawnTime);
            // Needs a game, the difficulty option on, and a period for this part.
            if (game != null && game.Parameters.Difficulty.MissingCrewsRespawn && period.HasValue)
                kerbal.StartRespawnPeriod (period.Value);
        }

        static void Message (string text)
        {
            ScreenMessages.PostScreenMessage (text, 5f, ScreenMessageStyle.UPPER_CENTER);
        }

        public void FixedUpdate ()
        {
            if (!HighLogic.LoadedSceneIsFlight || breaches.Count == 0)
                return;

            breachTimer += TimeWarp.fixedDeltaTime;
            if (breachTimer < BreachIntervalSeconds)
                return;

            double step = breachTimer;
            breachTimer = 0.0;
            double now = Planetarium.GetUniversalTime ();
            // Walked backwards so RemoveAt does not skip an entry.
            for (int i = breaches.Count - 1; i >= 0; i--) {
                Breach b = breaches [i];
                double dt = EelooRadiation.ExposureSeconds (now, step, b.ExpiresUT);
                // An expiring breach is dropped from the list but still gives this step's dose
                // below.
                if (b.ExpiresUT <= now)
                    breaches.RemoveAt (i);
                // A bad body index from a save is skipped but kept until it expires.
                if (dt <= 0.0 || b.BodyIndex < 0 || b.BodyIndex >= FlightGlobals.Bodies.Count)
                    continue;

                CelestialBody body = FlightGlobals.Bodies [b.BodyIndex];
                Vector3 position = (Vector3)body.GetWorldSurfacePosition (b.Latitude, b.Longitude, b.Altitude);
                // Breaches use a fixed 60 MW and have no source vessel to exclude.
                IrradiateFrom (body, position, 60.0, dt, null);
            }
        }

        public override void OnSave (ConfigNode node)
        {
            base.OnSave (node);
            foreach (KeyValuePair<string, double> kv in doses) {
                ConfigNode entry = node.AddNode ("KERBAL");
                entry.AddValue ("name", kv.Key);
                // "R" with the invariant culture round-trips the value and always writes a decimal
                // point, whatever the locale.
                entry.AddValue ("dose", kv.Value.ToString ("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            foreach (Breach b in breaches) {
                ConfigNode entry = node.AddNode ("BREACH");
                entry.AddValue ("body", b.BodyIndex);
                entry.AddValue ("lat", b.Latitude.ToString ("R", System.Globalization.CultureInfo.InvariantCulture));
                entry.AddValue ("lon", b.Longitude.ToString ("R", System.Globalization.CultureInfo.InvariantCulture));
                entry.AddValue ("alt", b.Altitude.ToString ("R", System.Globalization.CultureInfo.InvariantCulture));
                entry.AddValue ("expires", b.ExpiresUT.ToString ("R", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public override void OnLoad (ConfigNode node)
        {
            base.OnLoad (node);
            doses.Clear ();
            // Cleared so a load replaces the state rather than adding to it.
            breaches.Clear ();
            foreach (ConfigNode entry in node.GetNodes ("KERBAL")) {
                string name = entry.GetValue ("name");
                double dose;
                // Entries with no name or a dose that will not parse are dropped.
                if (!string.IsNullOrEmpty (name) && Parse (entry, "dose", out dose))
                    doses [name] = dose;
            }
            foreach (ConfigNode entry in node.GetNodes ("BREACH")) {
                Breach b = new Breach ();
                // A breach is dropped if any one of its fields fails to parse.
                if (int.TryParse (entry.GetValue ("body"), out b.BodyIndex)
                    && Parse (entry, "lat", out b.Latitude) && Parse (entry, "lon", out b.Longitude)
                    && Parse (entry, "alt", out b.Altitude) && Parse (entry, "expires", out b.ExpiresUT)) {
                    breaches.Add (b);
                }
            }
        }

        static bool Parse (ConfigNode n, string key, out double value)
        {
            // A missing key gives null, which fails the parse.
            return double.TryParse (n.GetValue (key), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        sealed class Breach
        {
            public int BodyIndex;
            public double Latitude;
            public double Longitude;
            public double Altitude;
            public double ExpiresUT;
        }
    }

    /// <summary>
    /// The plugin's settings in the stock game settings window: whether a
    /// blast destroys craft, and how far.
    /// </summary>
    public sealed class EelooSettings : GameParameters.CustomParameterNode
    {
        [GameParameters.CustomParameterUI ("Blasts destroy craft",
            toolTip = "On: an Eeloo nuclear blast permanently destroys craft and kerbals within its damage radius, including craft too far away to be loaded. Off: the blast is only looks and sound.")]
        public bool blastsDestroy = true;

        /// <summary>
        /// The slider runs from 500 to 5000 m in steps of 250 m.
        /// </summary>
        [GameParameters.CustomIntParameterUI ("Damage radius (m)", minValue = 500, maxValue = 5000, stepSize = 250,
            toolTip = "How far from a blast craft are destroyed. Beyond about 2 km, bombing runs at the default height and speed are held because the missile would be caught too.")]
        public int damageRadiusM = 1500;

        public override string Title
        { get { return "Warheads"; } }

        public override string Section
        { get { return "Project Eeloo"; } }

        public override string DisplaySection
        { get { return "Project Eeloo"; } }

        public override int SectionOrder
        { get { return 1; } }

        public override GameParameters.GameMode GameMode
        { get { return GameParameters.GameMode.ANY; } }

        public override bool HasPresets
        { get { return false; } }

        static EelooSettings Current
        { get { return HighLogic.CurrentGame != null ? HighLogic.CurrentGame.Parameters.CustomParams<EelooSettings> () : null; } }

        /// <summary>Whether a blast destroys; true without a game.</summary>
        public static bool BlastsDestroy
        {
            get
            {
                EelooSettings s = Current;
                // Without a game, the defaults match the field defaults.
                return s == null ? true : s.blastsDestroy;
            }
        }

        /// <summary>The damage radius in metres.</summary>
        public static double DamageRadius
        {
            get
            {
                EelooSettings s = Current;
                // The setting goes through EelooBlastRule.Radius, with 1500 used when there is no
                // game.
                return EelooBlastRule.Radius (s == null ? EelooConstants.DamageRadiusM : s.damageRadiusM);
            }
        }
    }
}

// The host that plays the game's part for Project Eeloo: loading, the game and its settings, scenes, frames, parts, vessels, saves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using static System.FormattableString;

namespace Host
{
    // A player's mistake: the command answers with one line and the host goes on.
    public class HostError : Exception
    {
        public HostError(string message) : base(message) { }
    }

    // The game's universal clock and physics bookkeeping, first in every physics step.
    public class HostClock : MonoBehaviour
    {
        void FixedUpdate()
        {
            Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + TimeWarp.fixedDeltaTime);
            // The forces of the last step stay readable until the next one starts.
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
                foreach (Part p in v.parts)
                    if (p != null && p.rb != null) p.rb.forces.Clear();
        }
    }

    public partial class EelooHost
    {
        /// <summary>
        /// Every launched vessel takes this fixed name, unlike the game, where the vessel takes the
        /// ship name set in the editor.
        /// </summary>
        public const string ShipName = "Untitled Space Craft";
        // The first part's place in the editor, above the floor at y = 0.
        static readonly Vector3 EditorSpawn = new Vector3(0f, 15f, 0f);
        static readonly Dictionary<string, string> ModAssemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BDArmory", "BDArmory" }, { "Waterfall", "Waterfall" }, { "Clouds", "Atmosphere" }
        };
        // The game's stock sounds and shaders the mod looks up.
        static readonly string[] StockClips =
        {
            "Squad/Sounds/sound_decoupler_fire", "Squad/Sounds/sound_explosion_debris1",
            "Squad/Sounds/sound_explosion_large", "Squad/Sounds/sound_explosion_low"
        };
        static readonly string[] GameShaders = { "KSP/Particles/Alpha Blended", "KSP/Particles/Additive", "KSP/Unlit" };
        // The game's own parts that the host places as other vessels: a crew cabin and a kerbal on EVA.
        const string StockParts = @"
PART
{
    name = crewCabin
    title = Crew Cabin
    mass = 2
}
PART
{
    name = kerbalEVA
    title = Kerbal
    mass = 0.09
    MODULE
    {
        name = KerbalEVA
    }
}";

        public readonly List<string> ModList = new List<string>();
        public readonly CelestialBody Kerbin;
        // The game's saved state of each scenario between scenes, by type name.
        Dictionary<string, ConfigNode> scenarioNodes = new Dictionary<string, ConfigNode>();
        readonly Dictionary<string, ConfigNode> saves = new Dictionary<string, ConfigNode>();
        readonly HashSet<Type> startedOnce = new HashSet<Type>();
        GameObject scenarioRunner;

        public EelooHost(IEnumerable<string> mods = null, string repoRoot = null)
        {
            StandInLoop.Reset();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ForceSetActiveVessel(null);
            AssemblyLoader.loadedAssemblies.Clear();
            GameDatabase.Instance.configs.Clear();
            Planetarium.SetUniversalTime(0d);
            HighLogic.LoadedScene = GameScenes.MAINMENU;
            CheatOptions.NoCrashDamage = false;
            GameSettings.SHIP_VOLUME = 1f;
            Mouse.HoveredPart = null;
            EditorLogic.SelectedPart = null;
            NavWaypoint.fetch.IsActive = false;
            FlightInputHandler.state.CopyFrom(new FlightCtrlState());
            Kerbin = FlightGlobals.CreateBodies();
            Kerbin.terrainHeight = 0d;
            GameObject clock = new GameObject("HostClock");
            UnityEngine.Object.DontDestroyOnLoad(clock);
            clock.AddComponent<HostClock>();

            string root = repoRoot ?? FindRepoRoot();
            GameDatabase.Instance.LoadGameData(Path.Combine(root, "002_ProjectEeloo", "GameData"), Path.Combine(root, "001_ProjectEelooClouds", "GameData"));
            foreach (ConfigNode part in ConfigNode.Parse(StockParts).nodes)
                GameDatabase.Instance.configs.Add(new GameDatabase.UrlConfig { config = part });
            foreach (string url in StockClips)
                GameDatabase.Instance.AddAudioClip(url, AudioClip.Create(url.Substring(url.LastIndexOf('/') + 1), 4410, 1, 44100, false));
            foreach (string shader in GameShaders) Shader.Register(shader, "_MainTex", "_TintColor", "_Color");

            foreach (string name in new[] { "Assembly-CSharp", "ProjectEeloo", "ProjectEelooClouds" })
                AssemblyLoader.Add(Assembly.Load(name));
            foreach (string mod in mods ?? Enumerable.Empty<string>())
            {
                if (!ModAssemblies.TryGetValue(mod.Trim(), out string assembly))
                {
                    Out("[host] no such mod: " + mod + " (BDArmory, Waterfall, Clouds)");
                    continue;
                }
                AssemblyLoader.Add(Assembly.Load(assembly));
                // The plume mod's noise texture, which the shock wave asks the database for.
                if (assembly == "Waterfall") GameDatabase.Instance.AddTexture("Waterfall/FX/fx-noise-1", new Texture2D(64, 64, TextureFormat.RGBA32, false));
            }
            Out("[host] assemblies: " + string.Join(", ", AssemblyLoader.loadedAssemblies.Select(a => a.name)));
            Out(Invariant($"[host] GameData: {GameDatabase.Instance.configs.Count} nodes, parts: ") + string.Join(", ", PartNames()));

            // What the mod manager does with each plug-in's tag list.
            foreach (Type type in LoadedTypes())
            {
                MethodInfo m = type.GetMethod("ModuleManagerAddToModList", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (m != null && m.Invoke(null, null) is IEnumerable<string> tags) ModList.AddRange(tags);
            }
            foreach (string tag in ModList) Out("[modlist] " + tag);
            if (ModList.Count == 0) Out("[modlist] none");

            // The editor marks the ship changed (unsaved) when told it was modified.
            GameEvents.onEditorShipModified.Add(ShipModified);
            HighLogic.CurrentGame = new Game();
            foreach (Type page in SettingsPages()) HighLogic.CurrentGame.Parameters.CustomParams(page);
            SwitchScene(GameScenes.SPACECENTER);
        }

        // The folder holding ProjectEeloo.slnx, above the host's own folder or the current one.
        static string FindRepoRoot()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "ProjectEeloo.slnx"))) return d.FullName;
            throw new DirectoryNotFoundException("ProjectEeloo.slnx not found above " + AppContext.BaseDirectory);
        }

        static void Out(string line) { Console.Out.WriteLine(line); }

        static void ShipModified(ShipConstruct ship) => Out("[host] ship changed: " + ship.parts.Count + " parts");

        static IEnumerable<Type> LoadedTypes()
        {
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
            {
                Type[] types;
                try { types = a.assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type t in types)
                    if (t != null) yield return t;
            }
        }

        static IEnumerable<Type> SettingsPages() =>
            LoadedTypes().Where(t => !t.IsAbstract && typeof(GameParameters.CustomParameterNode).IsAssignableFrom(t));

        static IEnumerable<string> PartNames() => GameDatabase.Instance.GetConfigNodes("PART").Select(n => n.GetValue("name"));

        // ---- Scenes.

        // Leaves the scene in play (its scenarios saved into the game, its objects ended) and starts another.
        void SwitchScene(GameScenes scene, ConfigNode game = null)
        {
            GameEvents.onGameSceneLoadRequested.Fire(scene);
            SaveScenarios();
            Time.timeScale = 1f;
            StandInLoop.LoadScene();
            if (game != null) ApplyGame(game);
            HighLogic.LoadedScene = scene;
            new UIPartActionController();
            if (scene == GameScenes.EDITOR) new GameObject("EditorLogic").AddComponent<EditorLogic>();
            if (scene == GameScenes.FLIGHT)
            {
                GameObject cam = new GameObject("FlightCamera") { tag = "MainCamera" };
                cam.AddComponent<Camera>();
                cam.AddComponent<FlightCamera>();
                new GameObject("CameraManager").AddComponent<CameraManager>();
            }

            scenarioRunner = new GameObject("ScenarioRunner");
            var scenarios = new List<string>();
            foreach (Type t in LoadedTypes())
            {
                KSPScenario s = t.GetCustomAttribute<KSPScenario>();
                // Only scenarios flagged AddToAllGames are created here, unlike the game, which
                // also adds scenarios flagged for new or existing games of the current game mode.
                if (s == null || !typeof(ScenarioModule).IsAssignableFrom(t) || !s.RunsIn(scene)
                    || (s.createOptions & ScenarioCreationOptions.AddToAllGames) == 0) continue;
                ScenarioModule module = (ScenarioModule)scenarioRunner.AddComponent(t);
                module.Load(scenarioNodes.TryGetValue(t.Name, out ConfigNode node) ? node : new ConfigNode("SCENARIO"));
                scenarios.Add(t.Name);
            }
            var addons = new List<string>();
            foreach (Type t in LoadedTypes())
            {
                KSPAddon a = t.GetCustomAttribute<KSPAddon>();
                if (a == null || !typeof(MonoBehaviour).IsAssignableFrom(t) || !a.StartsIn(scene)) continue;
                // The once flag holds only for the life of this host object, since a new EelooHost
                // starts with an empty set, unlike the game, where a once addon starts a single
                // time for the whole run of the program.
                if (a.once && !startedOnce.Add(t)) continue;
                new GameObject(t.Name).AddComponent(t);
                addons.Add(t.Name);
            }
            Out("[host] scene " + scene + ": addons " + string.Join(", ", addons) + "; scenarios " + string.Join(", ", scenarios));
        }

        void SaveScenarios()
        {
            if (scenarioRunner == null) return;
            foreach (ScenarioModule s in scenarioRunner.GetComponents<ScenarioModule>())
            {
                ConfigNode node = new ConfigNode("SCENARIO");
                s.Save(node);
                scenarioNodes[s.GetType().Name] = node;
            }
        }

        // ---- Frames.

        public void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++) StandInLoop.RunFrame();
        }

        public void RunSeconds(double seconds) => RunFrames((int)Math.Round(seconds / StandInLoop.FrameSeconds));

        // ---- Parts.

        static ConfigNode PartConfig(string name)
        {
            ConfigNode found = GameDatabase.Instance.GetConfigNodes("PART").FirstOrDefault(n => n.GetValue("name") == name);
            if (found == null) throw new HostError("no part named " + name + " (parts: " + string.Join(", ", PartNames()) + ")");
            return found;
        }

        // A part from its config, with a drag cube for each pose of a module that has several.
        static Part MakePart(ConfigNode config)
        {
            Part p = Part.Create(config);
            foreach (IMultipleDragCube m in p.FindModulesImplementing<IMultipleDragCube>())
            {
                string[] names = m.GetDragCubeNames();
                foreach (string name in names) p.DragCubes.Cubes.Add(new DragCube(name));
                if (names.Length == 0) continue;
                m.AssumeDragCubePosition(names[0]);
                p.DragCubes.SetCubeWeight(names[0], 1f);
                p.DragCubes.ForceUpdate(true, true, false);
            }
            return p;
        }

        // An attach node's position in its part ("node_stack_bottom = x, y, z, ..."), zero when the config has none.
        static Vector3 NodePosition(Part p, string node)
        {
            double[] n = Numbers(p.partInfo.partConfig.GetValue(node));
            return n.Length >= 3 ? new Vector3((float)n[0], (float)n[1], (float)n[2]) : Vector3.zero;
        }

        static double[] Numbers(string text)
        {
            if (text == null) return new double[0];
            return text.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }

        // A part as the game writes it into a craft or a save: config name, tree, pose, stage, crew, modules, resources.
        static ConfigNode SavePart(Part p, List<Part> all, bool withId)
        {
            ConfigNode n = new ConfigNode("PART");
            n.AddValue("name", p.partInfo.name);
            if (withId) n.AddValue("uid", p.flightID);
            n.AddValue("parent", p.parent != null ? all.IndexOf(p.parent) : -1);
            n.AddValue("pos", p.transform.position);
            n.AddValue("rot", p.transform.rotation);
            n.AddValue("istg", p.inverseStage);
            foreach (ProtoCrewMember c in p.protoModuleCrew) n.AddValue("crew", c.name);
            foreach (PartModule m in p.Modules) m.Save(n.AddNode("MODULE"));
            foreach (PartResource r in p.Resources)
            {
                ConfigNode rn = n.AddNode("RESOURCE");
                rn.AddValue("name", r.resourceName);
                rn.AddValue("amount", r.amount);
            }
            return n;
        }

        // The parts back from their nodes, placed by where(saved position) and turned by turn; modules loaded, not started.
        List<Part> LoadParts(ConfigNode[] nodes, Func<Vector3, Vector3> where, Quaternion turn)
        {
            var parts = new List<Part>();
            foreach (ConfigNode n in nodes)
            {
                Part p = MakePart(PartConfig(n.GetValue("name")));
                if (uint.TryParse(n.GetValue("uid"), out uint uid)) p.flightID = uid;
                int.TryParse(n.GetValue("istg"), out p.inverseStage);
                Vector3 pos = Vector3.zero;
                Quaternion rot = Quaternion.identity;
                n.TryGetValue("pos", ref pos);
                n.TryGetValue("rot", ref rot);
                p.transform.SetPositionAndRotation(where(pos), turn * rot);
                int parent = int.Parse(n.GetValue("parent") ?? "-1", CultureInfo.InvariantCulture);
                if (parent >= 0 && parent < parts.Count)
                {
                    p.parent = parts[parent];
                    p.parent.children.Add(p);
                }
                foreach (string name in n.GetValues("crew")) p.AddCrewmember(Kerbal(name));
                // The k-th saved module of a name goes to the k-th module of that name.
                var seen = new Dictionary<string, int>();
                foreach (ConfigNode mn in n.GetNodes("MODULE"))
                {
                    string name = mn.GetValue("name");
                    seen.TryGetValue(name, out int k);
                    seen[name] = k + 1;
                    PartModule m = p.Modules.Where(x => x.moduleName == name).ElementAtOrDefault(k);
                    if (m != null) m.Load(mn);
                }
                foreach (ConfigNode rn in n.GetNodes("RESOURCE"))
                {
                    PartResource r = p.Resources[rn.GetValue("name")];
                    if (r != null) rn.TryGetValue("amount", ref r.amount);
                }
                p.UpdateMass();
                parts.Add(p);
            }
            return parts;
        }

        static PartModule.StartState StartStateOf(Vessel v)
        {
            switch (v.situation)
            {
                case Vessel.Situations.PRELAUNCH: return PartModule.StartState.PreLaunch;
                case Vessel.Situations.LANDED: return PartModule.StartState.Landed;
                case Vessel.Situations.SPLASHED: return PartModule.StartState.Splashed;
                case Vessel.Situations.SUB_ORBITAL: return PartModule.StartState.SubOrbital;
                case Vessel.Situations.ORBITING: return PartModule.StartState.Orbital;
                default: return PartModule.StartState.Flying;
            }
        }

        static void StartVessel(Vessel v)
        {
            v.UpdateFlightState();
            foreach (Part p in v.parts.ToArray()) p.StartModules(StartStateOf(v));
        }

        static void SetActive(Vessel v)
        {
            FlightGlobals.ForceSetActiveVessel(v);
            if (FlightCamera.fetch != null && v != null) FlightCamera.fetch.SetTarget(v);
        }

        // ---- Launch: the editor's ship rebuilt in flight as one active vessel.

        public void Launch(Vessel.Situations situation, double altitude, double speed)
        {
            List<Part> ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship.parts.Where(p => p != null).ToList() : null;
            if (ship == null || ship.Count == 0) throw new HostError("launch needs a ship in the editor (scene editor, add ...)");
            ConfigNode[] nodes = ship.Select(p => SavePart(p, ship, false)).ToArray();
            Vector3 rootAt = ship[0].transform.position;
            // On the ground the ship's lowest point sits on the launch site.
            float lowest = ship[0].GetComponentsInChildren<Collider>(false).Where(c => c.enabled)
                .Select(c => c.bounds.min.y).DefaultIfEmpty(rootAt.y).Min();

            SwitchScene(GameScenes.FLIGHT);
            bool flying = situation == Vessel.Situations.FLYING;
            Vector3d up = Kerbin.GetSurfaceNVector(0d, 0d);
            Vector3d dir = flying ? Direction(90d, 0d, up) : up;
            // In the air the craft flies wings level: its belly (forward) toward the ground.
            Quaternion turn = flying ? Quaternion.LookRotation(-up, dir) : Quaternion.FromToRotation(Vector3.up, dir);
            // The ship is placed at latitude 0 and longitude 0 on Kerbin, unlike the game, which
            // puts a launched ship on the launch site it was sent to.
            Vector3 centre = Kerbin.GetWorldSurfacePosition(0d, 0d, flying ? altitude : Kerbin.TerrainAltitude(0d, 0d));
            Vector3 pivot = flying ? rootAt : new Vector3(rootAt.x, lowest, rootAt.z);
            List<Part> parts = LoadParts(nodes, pos => centre + turn * (pos - pivot), turn);

            Vessel v = Vessel.Create(ShipName, parts[0]);
            v.Landed = !flying;
            v.situation = situation;
            v.srf_velocity = flying ? dir * speed : Vector3d.zero;
            SetActive(v);
            StartVessel(v);
            Out(Invariant($"[host] launched {v.vesselName}: {v.situation}, {v.parts.Count} parts, altitude {v.altitude:0.0} m"));
        }

        // ---- The surface frame at a point: up, north, east; a direction from heading and flight-path pitch.

        Vector3d Up(Vector3d at) => (at - Kerbin.position).normalized;

        Vector3d North(Vector3d up) => Vector3d.Exclude(up, Kerbin.GetSurfaceNVector(90d, 0d)).normalized;

        Vector3d Direction(double heading, double pitch, Vector3d up)
        {
            double h = heading * Math.PI / 180d, p = pitch * Math.PI / 180d;
            Vector3d north = North(up), east = Vector3d.Cross(up, north);
            return (north * Math.Cos(h) + east * Math.Sin(h)) * Math.Cos(p) + up * Math.Sin(p);
        }

        void HeadingPitch(Vector3d dir, Vector3d up, out double heading, out double pitch)
        {
            Vector3d north = North(up), east = Vector3d.Cross(up, north);
            heading = (Math.Atan2(Vector3d.Dot(dir, east), Vector3d.Dot(dir, north)) * 180d / Math.PI + 360d) % 360d;
            pitch = Math.Asin(Math.Max(-1d, Math.Min(1d, Vector3d.Dot(dir.normalized, up)))) * 180d / Math.PI;
        }

        // Where the vessel is heading: along its velocity, or its nose when still.
        static Vector3d Heading(Vessel v) => v.srf_velocity.magnitude > 1e-6 ? v.srf_velocity.normalized : (Vector3d)v.ReferenceTransform.up;

        // ---- Other vessels: a plain crewed part (or a kerbal on EVA), near or far, loaded or not.

        public Vessel Spawn(string name, string[] crew, bool eva, double? altitude, double distance, double bearing, bool unloaded, bool packed)
        {
            Vessel from = FlightGlobals.ActiveVessel;
            double lat0 = from != null ? from.latitude : 0d, lon0 = from != null ? from.longitude : 0d;
            double d = distance / Kerbin.Radius, b = bearing * Math.PI / 180d;
            double la1 = lat0 * Math.PI / 180d, lo1 = lon0 * Math.PI / 180d;
            double la2 = Math.Asin(Math.Sin(la1) * Math.Cos(d) + Math.Cos(la1) * Math.Sin(d) * Math.Cos(b));
            double lo2 = lo1 + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(la1), Math.Cos(d) - Math.Sin(la1) * Math.Sin(la2));
            double lat = la2 * 180d / Math.PI, lon = lo2 * 180d / Math.PI;
            bool landed = altitude == null;
            double alt = altitude ?? Kerbin.TerrainAltitude(lat, lon);

            Vessel v;
            if (unloaded)
            {
                v = Vessel.CreateUnloaded(name, Kerbin, lat, lon, alt, landed, crew.Select(Kerbal));
                v.isEVA = eva;
            }
            else
            {
                Part p = MakePart(PartConfig(eva ? "kerbalEVA" : "crewCabin"));
                Vector3d at = Kerbin.GetWorldSurfacePosition(lat, lon, alt);
                p.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.up, Up(at)));
                foreach (string k in crew) p.AddCrewmember(Kerbal(k));
                v = Vessel.Create(name, p);
                v.isEVA = eva;
                v.Landed = landed;
                v.situation = landed ? Vessel.Situations.LANDED : Vessel.Situations.FLYING;
                StartVessel(v);
            }
            v.packed = packed;
            v.UpdateFlightState();
            return v;
        }

        // ---- Quick-save and load: the settings, the scenarios, the time and the flight's vessels.

        public void Save(string name)
        {
            if (!HighLogic.LoadedSceneIsFlight) throw new HostError("save works in flight");
            SaveScenarios();
            ConfigNode game = new ConfigNode("GAME");
            game.AddValue("UT", Planetarium.GetUniversalTime());
            HighLogic.CurrentGame.Parameters.Save(game.AddNode("PARAMETERS"));
            foreach (KeyValuePair<string, ConfigNode> s in scenarioNodes) game.AddNode(s.Value);
            foreach (ProtoCrewMember k in roster.Values)
            {
                ConfigNode kn = game.AddNode("KERBAL");
                kn.AddValue("name", k.name);
                kn.AddValue("status", k.rosterStatus);
                kn.AddValue("back", k.UTaR);
            }
            ConfigNode flight = game.AddNode("FLIGHTSTATE");
            List<Vessel> vessels = FlightGlobals.Vessels.Where(v => v != null && v.state != Vessel.State.DEAD).ToList();
            flight.AddValue("active", vessels.IndexOf(FlightGlobals.ActiveVessel));
            foreach (Vessel v in vessels)
            {
                ConfigNode vn = flight.AddNode("VESSEL");
                vn.AddValue("name", v.vesselName);
                vn.AddValue("loaded", v.loaded);
                vn.AddValue("packed", v.packed);
                vn.AddValue("landed", v.Landed);
                vn.AddValue("splashed", v.Splashed);
                vn.AddValue("eva", v.isEVA);
                vn.AddValue("sit", v.situation);
                vn.AddValue("stage", v.currentStage);
                vn.AddValue("lat", v.latitude);
                vn.AddValue("lon", v.longitude);
                vn.AddValue("alt", v.altitude);
                vn.AddValue("vel", v.srf_velocity);
                vn.AddValue("sas", v.ActionGroups[KSPActionGroup.SAS]);
                if (v.targetObject != null) vn.AddValue("target", v.targetObject.GetVessel().vesselName);
                foreach (ProtoCrewMember c in v.unloadedCrew) vn.AddValue("crew", c.name);
                List<Part> parts = v.parts.Where(p => p != null).ToList();
                foreach (Part p in parts) vn.AddNode(SavePart(p, parts, true));
            }
            // Saves live only in this host's dictionary, by name, and are lost with it, unlike the
            // game, which writes a quick-save to a file in the save's folder.
            saves[name] = game;
            Out("[host] saved " + name + Invariant($": {vessels.Count} vessels, UT {Planetarium.GetUniversalTime():0.00}"));
        }

        public void Load(string name)
        {
            if (!saves.TryGetValue(name, out ConfigNode game)) throw new HostError("no save named " + name);
            SwitchScene(GameScenes.FLIGHT, game);
            roster.Clear();
            foreach (ConfigNode kn in game.GetNodes("KERBAL"))
            {
                ProtoCrewMember k = Kerbal(kn.GetValue("name"));
                k.rosterStatus = (ProtoCrewMember.RosterStatus)Enum.Parse(typeof(ProtoCrewMember.RosterStatus), kn.GetValue("status"));
                kn.TryGetValue("back", ref k.UTaR);
            }
            ConfigNode flight = game.GetNode("FLIGHTSTATE");
            var vessels = new List<Vessel>();
            foreach (ConfigNode vn in flight.GetNodes("VESSEL"))
            {
                bool loaded = true, landed = false, splashed = false, packed = false, eva = false, sas = false;
                double lat = 0, lon = 0, alt = 0;
                vn.TryGetValue("loaded", ref loaded);
                vn.TryGetValue("landed", ref landed);
                vn.TryGetValue("splashed", ref splashed);
                vn.TryGetValue("packed", ref packed);
                vn.TryGetValue("eva", ref eva);
                vn.TryGetValue("sas", ref sas);
                vn.TryGetValue("lat", ref lat);
                vn.TryGetValue("lon", ref lon);
                vn.TryGetValue("alt", ref alt);
                Vessel v;
                if (!loaded) v = Vessel.CreateUnloaded(vn.GetValue("name"), Kerbin, lat, lon, alt, landed, vn.GetValues("crew").Select(Kerbal));
                else v = Vessel.Create(vn.GetValue("name"), LoadParts(vn.GetNodes("PART"), pos => pos, Quaternion.identity)[0]);
                v.Landed = landed;
                v.Splashed = splashed;
                v.packed = packed;
                v.isEVA = eva;
                v.situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), vn.GetValue("sit"));
                int.TryParse(vn.GetValue("stage"), out v.currentStage);
                vn.TryGetValue("vel", ref v.srf_velocity);
                v.ActionGroups.SetGroup(KSPActionGroup.SAS, sas);
                vessels.Add(v);
            }
            int active = int.Parse(flight.GetValue("active"), CultureInfo.InvariantCulture);
            SetActive(active >= 0 && active < vessels.Count ? vessels[active] : null);
            for (int i = 0; i < vessels.Count; i++)
            {
                string target = flight.GetNodes("VESSEL")[i].GetValue("target");
                if (target != null) vessels[i].targetObject = vessels.FirstOrDefault(o => o.vesselName == target);
                if (vessels[i].loaded) StartVessel(vessels[i]);
                else vessels[i].UpdateFlightState();
            }
            Out("[host] loaded " + name + Invariant($": {vessels.Count} vessels, UT {Planetarium.GetUniversalTime():0.00}"));
        }

        // The saved game's settings, scenarios and time, put in place before the scene starts.
        void ApplyGame(ConfigNode game)
        {
            double ut = 0;
            game.TryGetValue("UT", ref ut);
            Planetarium.SetUniversalTime(ut);
            HighLogic.CurrentGame.Parameters.Load(game.GetNode("PARAMETERS"));
            scenarioNodes = game.GetNodes("SCENARIO").ToDictionary(n => n.GetValue("name"));
        }
    }
}

// The host that plays the game's part for Project Eeloo: the player's commands, one per line, and what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using static System.FormattableString;

namespace Host
{
    public partial class EelooHost
    {
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "missile", "projectPlutoSLAM" }, { "launcher", "projectPlutoLaunchPad" }
        };
        static readonly Vector3 MouseAt = new Vector3(400f, 300f, 0f);

        sealed class Command
        {
            public string Usage;
            public Action<string[]> Run;
        }

        Dictionary<string, Command> commands;
        // Every kerbal the host has seated, by name, with their roster status.
        readonly Dictionary<string, ProtoCrewMember> roster = new Dictionary<string, ProtoCrewMember>();

        Dictionary<string, Command> Commands => commands ?? (commands = new Dictionary<string, Command>
        {
            { "help", C("help", w => { foreach (Command c in commands.Values) Out("  " + c.Usage); }) },
            { "scene", C("scene editor|flight|spacecenter", Scene) },
            { "add", C("add <part> [under <partRef>]   (editor; the first part is the root; a part with a surface node goes on the belly)", Add) },
            { "drop", C("drop <partRef>   (editor: the part is dropped)", w => { EditorEvent(ConstructionEventType.PartDropped, Arg(w, 1)); Out("[host] dropped " + w[1]); }) },
            { "hold", C("hold on|off   (editor: the left mouse button held)", w => { Input.SetMouse(0, Bool(Arg(w, 1)), MouseAt); Out("[host] mouse " + (Bool(w[1]) ? "held" : "released")); }) },
            { "launch", C("launch [landed | flying <altitude m> <speed m/s>]   (default: on the launch site, PRELAUNCH)", LaunchCommand) },
            { "stage", C("stage", Stage) },
            { "event", C("event <partRef> <guiName or method>   (press a part window button)", PressEvent) },
            { "action", C("action <partRef> <guiName or method>   (fire an action)", FireAction) },
            { "field", C("field <partRef> <field> <value>   (change a field through its control)", ChangeField) },
            { "set", C("set <key>=<value> ...   keys: altitude speed heading pitch lat lon landed packed throttle stickpitch stickroll stickyaw sas", Set) },
            { "spawn", C("spawn <name> crew=<Kerbal1,Kerbal2> [eva] [landed|altitude=<m>] [distance=<m>] [bearing=<deg>] [unloaded] [packed]", SpawnCommand) },
            { "switch", C("switch <vessel name>   (make it the active vessel)", w => { SetActive(FlightGlobals.Vessels.FirstOrDefault(v => v != null && v.loaded && v.vesselName.Equals(Rest(w, 1), StringComparison.OrdinalIgnoreCase)) ?? throw new HostError("no loaded vessel named " + Rest(w, 1))); Out("[host] active vessel " + FlightGlobals.ActiveVessel.vesselName); }) },
            { "target", C("target <vessel name>|none", Target) },
            { "waypoint", C("waypoint <lat> <lon> [<height m>] [<body>] | waypoint off", Waypoint) },
            { "kill", C("kill <partRef>   (the part explodes)", w => { Part p = FindPart(Arg(w, 1)); Out("[host] " + Ref(p) + " explodes"); p.explode(); }) },
            { "pause", C("pause on|off", Pause) },
            { "camera", C("camera flight|iva|map | camera distance <m>   (zoom the flight camera)", CameraMode) },
            { "save", C("save [name]   (quick-save the flight)", w => Save(w.Length > 1 ? w[1] : "quicksave")) },
            { "load", C("load [name]   (load a quick-save)", w => Load(w.Length > 1 ? w[1] : "quicksave")) },
            { "setting", C("setting <name> <value>   (a settings page field, MissingCrewsRespawn, NoCrashDamage, terrain, SHIP_VOLUME)", Setting) },
            { "rightclick", C("rightclick <partRef> <seconds> [<dragPixels>]", RightClick) },
            { "run", C("run <seconds>", w => RunSeconds(Number(Arg(w, 1)))) },
            { "show", C("show parts|pose|windows|vessel|vessels|objects|sounds|info|settings", Show) },
        });

        static Command C(string usage, Action<string[]> run) => new Command { Usage = usage, Run = run };

        // One command line: echoed, run, and any mistake answered with one line.
        public void Execute(string line)
        {
            string text = (line ?? "").Trim();
            if (text.Length == 0 || text.StartsWith("#")) return;
            Out("> " + text);
            string[] w = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (!Commands.TryGetValue(w[0].ToLowerInvariant(), out Command command))
            {
                Out("error: unknown command '" + w[0] + "' (try help)");
                return;
            }
            try
            {
                command.Run(w);
            }
            catch (HostError e)
            {
                Out("error: " + e.Message);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Out("error: " + e.Message + " (usage: " + command.Usage + ")");
            }
            catch (Exception e)
            {
                // As the game does with a fault in a mod's handler: logged, and play goes on.
                Out("[exception] " + e.GetType().Name + ": " + e.Message + " at " + (e.StackTrace ?? "").Split('\n')[0].Trim());
            }
        }

        // ---- Arguments.

        static string Arg(string[] w, int i)
        {
            if (i >= w.Length) throw new HostError("missing argument");
            return w[i];
        }

        static string Rest(string[] w, int from) => string.Join(" ", w.Skip(from));

        static double Number(string s)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) throw new HostError("not a number: " + s);
            return d;
        }

        static bool Bool(string s)
        {
            switch (s.ToLowerInvariant())
            {
                case "on": case "true": case "yes": case "1": return true;
                case "off": case "false": case "no": case "0": return false;
                default: throw new HostError("not on/off: " + s);
            }
        }

        static void RequireScene(GameScenes scene)
        {
            if (HighLogic.LoadedScene != scene) throw new HostError("that works in the " + scene + " scene (now " + HighLogic.LoadedScene + ")");
        }

        static Vessel Active()
        {
            RequireScene(GameScenes.FLIGHT);
            return FlightGlobals.ActiveVessel ?? throw new HostError("no active vessel");
        }

        ProtoCrewMember Kerbal(string name)
        {
            if (!roster.TryGetValue(name, out ProtoCrewMember k)) roster[name] = k = new ProtoCrewMember(name);
            return k;
        }

        // ---- Parts by reference: a part name or alias, with #n for the n-th of that name.

        static bool Alive(Part p) => p != null && p.State != PartStates.DEAD;

        static List<Part> SceneParts()
        {
            if (HighLogic.LoadedSceneIsEditor)
                return EditorLogic.fetch != null ? EditorLogic.fetch.ship.parts.Where(Alive).ToList() : new List<Part>();
            Vessel active = FlightGlobals.ActiveVessel;
            return FlightGlobals.Vessels.Where(v => v != null && v.loaded).OrderBy(v => v == active ? 0 : 1)
                .SelectMany(v => v.parts.Where(Alive)).ToList();
        }

        static string Ref(Part p)
        {
            List<Part> same = SceneParts().Where(o => o.partInfo.name == p.partInfo.name).ToList();
            return p.partInfo.name + "#" + (same.IndexOf(p) + 1);
        }

        static Part FindPart(string reference)
        {
            string[] bits = reference.Split('#');
            string name = Aliases.TryGetValue(bits[0], out string full) ? full : bits[0];
            int n = bits.Length > 1 ? (int)Number(bits[1]) : 1;
            List<Part> same = SceneParts().Where(p => string.Equals(p.partInfo.name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (n < 1 || n > same.Count) throw new HostError("no part " + reference + " in this scene (" + string.Join(", ", SceneParts().Select(Ref)) + ")");
            return same[n - 1];
        }

        // ---- Scenes, editor, launch, staging.

        void Scene(string[] w)
        {
            switch (Arg(w, 1).ToLowerInvariant())
            {
                case "editor": SwitchScene(GameScenes.EDITOR); break;
                case "flight": SwitchScene(GameScenes.FLIGHT); break;
                case "spacecenter": SwitchScene(GameScenes.SPACECENTER); break;
                default: throw new HostError("scene editor|flight|spacecenter");
            }
        }

        void Add(string[] w)
        {
            RequireScene(GameScenes.EDITOR);
            string name = Aliases.TryGetValue(Arg(w, 1), out string full) ? full : w[1];
            List<Part> ship = EditorLogic.fetch.ship.parts;
            Part parent = w.Length > 3 && w[2] == "under" ? FindPart(w[3]) : ship.FirstOrDefault(Alive);
            Part p = MakePart(PartConfig(name));
            p.StartModules(PartModule.StartState.Editor);
            if (parent == null) p.transform.position = EditorSpawn;
            else
            {
                // The new part's top node meets the parent's bottom node; a part with a surface node sits
                // on the parent's belly (its forward side), halfway along it.
                p.transform.SetParent(parent.transform, false);
                p.transform.localPosition = p.partInfo.partConfig.HasValue("node_attach")
                    ? Vector3.forward * Belly(parent) - NodePosition(p, "node_attach")
                    : NodePosition(parent, "node_stack_bottom") - NodePosition(p, "node_stack_top");
                p.parent = parent;
                parent.children.Add(p);
            }
            ship.Add(p);
            Out("[host] added " + Ref(p) + (parent != null ? " under " + Ref(parent) : " as root"));
            EditorEvent(ConstructionEventType.PartAttached, Ref(p));
            GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        // How far the part's own model reaches along its forward, from its colliders.
        static float Belly(Part p) => p.transform.Find("model").GetComponentsInChildren<Collider>(false)
            .Select(c => p.transform.InverseTransformPoint(c.bounds.center).z + c.bounds.extents.z).DefaultIfEmpty(0f).Max();

        void EditorEvent(ConstructionEventType type, string reference)
        {
            RequireScene(GameScenes.EDITOR);
            GameEvents.onEditorPartEvent.Fire(type, FindPart(reference));
        }

        void LaunchCommand(string[] w)
        {
            RequireScene(GameScenes.EDITOR);
            string how = w.Length > 1 ? w[1].ToLowerInvariant() : "prelaunch";
            if (how == "prelaunch") Launch(Vessel.Situations.PRELAUNCH, 0d, 0d);
            else if (how == "landed") Launch(Vessel.Situations.LANDED, 0d, 0d);
            else if (how == "flying") Launch(Vessel.Situations.FLYING, Number(Arg(w, 2)), Number(Arg(w, 3)));
            else throw new HostError("launch [landed | flying <altitude m> <speed m/s>]");
        }

        void Stage(string[] w)
        {
            Vessel v = Active();
            // Staging with no stage left is answered here with an error line and leaves the count
            // alone; in the game, pressing the staging key at that point simply does nothing.
            if (v.currentStage <= 0) throw new HostError("no stage left");
            v.ActivateNextStage();
            Out("[host] stage " + v.currentStage + " activated");
        }

        // ---- A part's buttons, actions and fields.

        void PressEvent(string[] w)
        {
            Part p = FindPart(Arg(w, 1));
            string name = Rest(w, 2);
            bool editor = HighLogic.LoadedSceneIsEditor;
            foreach (PartModule m in p.Modules)
                foreach (BaseEvent e in m.Events)
                {
                    if (!Named(e.name, e.guiName, name)) continue;
                    if (!e.active || !(editor ? e.guiActiveEditor : e.guiActive) || !m.isEnabled)
                        throw new HostError("'" + e.guiName + "' is not shown on " + Ref(p) + " now");
                    Out("[host] " + Ref(p) + ": " + e.guiName);
                    e.Invoke();
                    return;
                }
            throw new HostError("no button '" + name + "' on " + Ref(p));
        }

        void FireAction(string[] w)
        {
            Part p = FindPart(Arg(w, 1));
            string name = Rest(w, 2);
            foreach (PartModule m in p.Modules)
                foreach (BaseAction a in m.Actions)
                {
                    if (!Named(a.name, a.guiName, name)) continue;
                    Out("[host] " + Ref(p) + ": action " + a.guiName);
                    a.Invoke(new KSPActionParam());
                    return;
                }
            throw new HostError("no action '" + name + "' on " + Ref(p));
        }

        static bool Named(string name, string guiName, string wanted) =>
            string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(guiName, wanted, StringComparison.OrdinalIgnoreCase);

        void ChangeField(string[] w)
        {
            Part p = FindPart(Arg(w, 1));
            string name = Arg(w, 2), value = Rest(w, 3);
            bool editor = HighLogic.LoadedSceneIsEditor;
            foreach (PartModule m in p.Modules)
            {
                BaseField f = m.Fields.FirstOrDefault(x => Named(x.name, x.guiName, name));
                if (f == null) continue;
                UI_Control control = editor ? f.uiControlEditor : f.uiControlFlight;
                if (!(editor ? f.guiActiveEditor : f.guiActive) || control is UI_Label)
                    throw new HostError("'" + f.guiName + "' has no control on " + Ref(p) + " now");
                object old = f.GetValue(m);
                if (!f.Read(value, m)) throw new HostError("'" + value + "' does not fit " + f.guiName);
                // A slider cannot leave its range.
                if (control is UI_FloatRange range && f.GetValue(m) is float x)
                    f.SetValue(Mathf.Clamp(x, range.minValue, range.maxValue), m);
                Out("[host] " + Ref(p) + ": " + f.guiName + " " + ConfigValue(old) + " -> " + f.GuiString(m));
                control.onFieldChanged?.Invoke(f, old);
                return;
            }
            throw new HostError("no field '" + name + "' on " + Ref(p));
        }

        static string ConfigValue(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value + "";

        // ---- The active vessel's state and controls.

        void Set(string[] w)
        {
            Vessel v = Active();
            if (w.Length < 2) throw new HostError("set <key>=<value> ...");
            v.UpdateFlightState();
            Vector3d dir = Heading(v);
            HeadingPitch(dir, Up(v.CoMD), out double heading, out double pitch);
            double lat = v.latitude, lon = v.longitude, alt = v.altitude, speed = v.srf_velocity.magnitude;
            bool moved = false, turned = false;
            FlightCtrlState input = FlightInputHandler.state;
            foreach (string pair in w.Skip(1))
            {
                string[] kv = pair.Split('=');
                if (kv.Length != 2) throw new HostError("set <key>=<value> ...");
                string value = kv[1];
                switch (kv[0].ToLowerInvariant())
                {
                    case "altitude": alt = Number(value); moved = true; break;
                    case "lat": lat = Number(value); moved = true; break;
                    case "lon": lon = Number(value); moved = true; break;
                    case "speed": speed = Number(value); break;
                    case "heading": heading = Number(value); turned = true; break;
                    case "pitch": pitch = Number(value); turned = true; break;
                    case "landed": v.Landed = Bool(value); if (!v.Landed) v.situation = Vessel.Situations.FLYING; break;
                    case "packed": v.packed = Bool(value); break;
                    case "throttle": input.mainThrottle = v.ctrlState.mainThrottle = (float)Number(value); break;
                    case "stickpitch": input.pitch = v.ctrlState.pitch = (float)Number(value); break;
                    case "stickroll": input.roll = v.ctrlState.roll = (float)Number(value); break;
                    case "stickyaw": input.yaw = v.ctrlState.yaw = (float)Number(value); break;
                    case "sas": v.ActionGroups.SetGroup(KSPActionGroup.SAS, Bool(value)); break;
                    default: throw new HostError("no key " + kv[0] + " (altitude speed heading pitch lat lon landed packed throttle stickpitch stickroll stickyaw sas)");
                }
            }
            if (moved)
            {
                // The vessel keeps its attitude to the ground where it goes.
                Vector3d target = Kerbin.GetWorldSurfacePosition(lat, lon, alt);
                Quaternion turn = Quaternion.FromToRotation(Up(v.CoMD), Up(target));
                v.SetRotation(turn * v.transform.rotation);
                v.SetPosition((Vector3d)v.transform.position + (target - v.CoMD));
                dir = (Vector3d)(turn * (Vector3)dir);
            }
            if (turned)
            {
                Vector3d to = Direction(heading, pitch, Up(v.CoMD));
                v.SetRotation(Quaternion.FromToRotation(v.ReferenceTransform.up, to) * v.transform.rotation);
                // Wings level: the belly (the reference transform's forward) turned to face the ground.
                Vector3d belly = -Vector3d.Exclude(to, Up(v.CoMD));
                if (belly.sqrMagnitude > 1e-9) v.SetRotation(Quaternion.LookRotation(belly, to) * Quaternion.Inverse(v.ReferenceTransform.rotation) * v.transform.rotation);
                dir = to;
            }
            v.srf_velocity = dir * speed;
            v.UpdateFlightState();
            ShowVessel(v);
        }

        // ---- Other vessels, targets and the waypoint.

        void SpawnCommand(string[] w)
        {
            RequireScene(GameScenes.FLIGHT);
            string name = Arg(w, 1);
            string[] crew = new string[0];
            bool eva = false, unloaded = false, packed = false;
            double? altitude = null;
            double distance = 100d, bearing = 0d;
            foreach (string word in w.Skip(2))
            {
                string[] kv = word.Split('=');
                switch (kv[0].ToLowerInvariant())
                {
                    case "crew": crew = Arg(kv, 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); break;
                    case "eva": eva = true; break;
                    case "landed": altitude = null; break;
                    case "altitude": altitude = Number(Arg(kv, 1)); break;
                    case "distance": distance = Number(Arg(kv, 1)); break;
                    case "bearing": bearing = Number(Arg(kv, 1)); break;
                    case "unloaded": unloaded = true; break;
                    case "packed": packed = true; break;
                    default: throw new HostError("spawn does not know " + word);
                }
            }
            Vessel v = Spawn(name, crew, eva, altitude, distance, bearing, unloaded, packed);
            Out(Invariant($"[host] spawned {v.vesselName}: {(v.loaded ? "loaded" : "unloaded")}, {v.situation}, altitude {v.altitude:0.0} m, crew ") + string.Join(", ", crew));
        }

        void Target(string[] w)
        {
            Vessel v = Active();
            string name = Rest(w, 1);
            if (name.Equals("none", StringComparison.OrdinalIgnoreCase)) v.targetObject = null;
            else v.targetObject = FlightGlobals.Vessels.FirstOrDefault(o => o != null && o != v && o.vesselName.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new HostError("no other vessel named " + name);
            Out("[host] target " + (v.targetObject != null ? v.targetObject.GetVessel().vesselName : "none"));
        }

        void Waypoint(string[] w)
        {
            NavWaypoint wp = NavWaypoint.fetch;
            if (Arg(w, 1).Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                wp.IsActive = false;
                Out("[host] waypoint off");
                return;
            }
            wp.Body = w.Length > 4 ? FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName.Equals(w[4], StringComparison.OrdinalIgnoreCase)) ?? throw new HostError("no body " + w[4]) : Kerbin;
            wp.Latitude = Number(w[1]);
            wp.Longitude = Number(Arg(w, 2));
            wp.Altitude = wp.Body.TerrainAltitude(wp.Latitude, wp.Longitude);
            wp.Height = w.Length > 3 ? Number(w[3]) : 0d;
            wp.IsActive = true;
            Out(Invariant($"[host] waypoint at {wp.Latitude:0.####}, {wp.Longitude:0.####}, {wp.Height:0} m above the ground of {wp.Body.bodyName}"));
        }

        // ---- Pause, camera, settings, mouse.

        void Pause(string[] w)
        {
            bool on = Bool(Arg(w, 1));
            // Asking for the pause state the game is already in gives an error here, and the pause
            // itself is only the zero time scale plus the pause or unpause event; the game's own
            // pause opens its pause menu as well.
            if (on == (Time.timeScale == 0f)) throw new HostError(on ? "already paused" : "not paused");
            Time.timeScale = on ? 0f : 1f;
            if (on) GameEvents.onGamePause.Fire();
            else GameEvents.onGameUnpause.Fire();
            Out("[host] " + (on ? "paused" : "unpaused"));
        }

        void CameraMode(string[] w)
        {
            if (CameraManager.Instance == null) throw new HostError("the camera modes are in flight");
            switch (Arg(w, 1).ToLowerInvariant())
            {
                case "flight": CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.Flight); break;
                case "iva": CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.IVA); break;
                case "map": CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.Map); break;
                case "distance": FlightCamera.fetch.Distance = (float)Number(Arg(w, 2)); break;
                default: throw new HostError("camera flight|iva|map | camera distance <m>");
            }
            Out("[host] camera " + CameraManager.Instance.currentCameraMode + Invariant($", {FlightCamera.fetch.Distance:0} m from its target"));
        }

        void Setting(string[] w)
        {
            string name = Arg(w, 1), value = Arg(w, 2);
            switch (name.ToLowerInvariant())
            {
                case "missingcrewsrespawn": HighLogic.CurrentGame.Parameters.Difficulty.MissingCrewsRespawn = Bool(value); break;
                case "nocrashdamage": CheatOptions.NoCrashDamage = Bool(value); break;
                case "terrain": Kerbin.terrainHeight = Number(value); break;
                case "ship_volume": GameSettings.SHIP_VOLUME = (float)Number(value); break;
                default:
                    var page = SettingsPages().Select(t => HighLogic.CurrentGame.Parameters.CustomParams(t))
                        .SelectMany(pg => pg.Options().Select(f => new { pg, f })).FirstOrDefault(x => x.f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new HostError("no setting " + name);
                    object v = page.f.FieldType == typeof(bool) ? Bool(value) : Convert.ChangeType(Number(value), page.f.FieldType, CultureInfo.InvariantCulture);
                    // The page's slider keeps to its range.
                    var ui = page.f.GetCustomAttribute<GameParameters.CustomIntParameterUI>();
                    if (ui != null && ((int)v < ui.minValue || (int)v > ui.maxValue))
                        throw new HostError(Invariant($"{page.f.Name} goes from {ui.minValue} to {ui.maxValue}"));
                    page.f.SetValue(page.pg, v);
                    break;
            }
            Out("[host] setting " + name + " = " + value);
        }

        // A right-click on the part: pressed, held for the time, released (moved by the drag), then a frame more.
        void RightClick(string[] w)
        {
            Part p = FindPart(Arg(w, 1));
            double seconds = Number(Arg(w, 2));
            float drag = w.Length > 3 ? (float)Number(w[3]) : 0f;
            Mouse.HoveredPart = p;
            Input.SetMouse(1, true, MouseAt);
            RunSeconds(seconds);
            Input.SetMouse(1, false, MouseAt + new Vector3(drag, 0f, 0f));
            RunFrames(2);
            Mouse.HoveredPart = null;
        }

        // ---- What the game shows.

        void Show(string[] w)
        {
            bool editor = HighLogic.LoadedSceneIsEditor;
            switch (Arg(w, 1).ToLowerInvariant())
            {
                case "parts":
                    foreach (Part p in SceneParts())
                    {
                        Out(Ref(p) + (p.vessel != null ? " on " + p.vessel.vesselName : ""));
                        // The part's mass, heat, resources, drag cube weights and the emissive colour of each glowing renderer.
                        Out(Invariant($"  mass {p.mass:0.###} t, temperature {p.temperature:0.0} K") + string.Concat(p.Resources.Select(r => Invariant($", {r.resourceName} {r.amount:0.##}/{r.maxAmount:0.##}")))
                            + string.Concat(p.DragCubes.Cubes.Select(c => Invariant($", drag cube {c.Name} {c.Weight:0.##}")))
                            + string.Concat(p.GetComponentsInChildren<Renderer>(false).Where(r => r.sharedMaterial != null && r.sharedMaterial.GetColor("_EmissiveColor").a > 0f)
                            .Select(r => { Color c = r.sharedMaterial.GetColor("_EmissiveColor"); return Invariant($", {r.name} glow {c.r:0.000} {c.g:0.000} {c.b:0.000}"); })));
                        foreach (PartModule m in p.Modules.Where(m => m.isEnabled))
                        {
                            var lines = m.Fields.Where(f => editor ? f.guiActiveEditor : f.guiActive)
                                .Select(f => "    " + f.guiName + ": " + f.GuiString(m) + Group(f.group))
                                .Concat(m.Events.Where(e => e.active && (editor ? e.guiActiveEditor : e.guiActive))
                                .Select(e => "    [" + e.guiName + "]" + Group(e.group))).ToList();
                            if (lines.Count == 0) continue;
                            Out("  " + m.moduleName);
                            lines.ForEach(Out);
                        }
                    }
                    break;
                case "pose":
                    // Heights above the editor floor (y = 0) or the ground; the elevation of each part's axis.
                    foreach (Part p in SceneParts())
                    {
                        Vector3 up = editor ? Vector3.up : (Vector3)Up(p.transform.position);
                        // Ground contact, a joint to the world, and the push the last physics step gave.
                        Joint joint = p.GetComponent<Joint>();
                        Vector3 push = p.rb != null ? p.rb.Acceleration(TimeWarp.fixedDeltaTime) : Vector3.zero;
                        Out(Ref(p) + Invariant($": height {Height(p.transform.position):0.00} m, axis elevation {Elevation(p.transform.up, up):0.0}°")
                            + (p.PermanentGroundContact ? ", ground contact" : "") + (joint != null && joint.connectedBody == null ? ", pinned to the world" : "")
                            + (push != Vector3.zero ? Invariant($", pushed {push.magnitude:0.00} m/s² at {Elevation(push, up):0.0}°") : "")
                            + (!p.stackIcon.iconColor.Equals(Color.white) ? ", stage icon greyed" : ""));
                        foreach (Transform t in p.transform.Find("model").GetComponentsInChildren<Transform>(false).Skip(1))
                            Out(Invariant($"  {t.name}: height {Height(t.position):0.00} m, scale {t.localScale.x:0.##} x {t.localScale.y:0.##} x {t.localScale.z:0.##}"));
                    }
                    break;
                case "windows":
                    var open = UIPartActionController.Instance.Windows.Where(x => Alive(x.part)).ToList();
                    if (open.Count == 0) Out("no part windows open");
                    foreach (UIPartActionWindow x in open) Out("window " + Ref(x.part));
                    break;
                case "vessel": ShowVessel(Active()); break;
                case "vessels":
                    Vessel active = FlightGlobals.ActiveVessel;
                    foreach (Vessel v in FlightGlobals.Vessels.Where(v => v != null))
                    {
                        double far = active != null ? (v.GetWorldPos3D() - active.GetWorldPos3D()).magnitude : 0d;
                        Out(Invariant($"{v.vesselName}{(v == active ? " (active)" : "")}: {(v.loaded ? "loaded" : "unloaded")}{(v.packed ? " packed" : "")}{(v.isEVA ? " EVA" : "")}, {v.situation}, {v.state}, altitude {v.altitude:0.0} m, {far:0} m away, {v.parts.Count} parts, crew ")
                            + string.Join(", ", v.GetVesselCrew().Select(k => k.name)));
                    }
                    foreach (ProtoCrewMember k in roster.Values)
                        Out("kerbal " + k.name + ": " + k.rosterStatus + (double.IsNaN(k.UTaR) ? "" : Invariant($", back at UT {k.UTaR:0}")));
                    break;
                case "objects":
                    foreach (GameObject go in StandInLoop.LiveObjects().Where(g => g.transform.parent == null))
                        Out(go.name + (go.activeSelf ? "" : " (inactive)") + " [" + string.Join(", ", go.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name)) + "]"
                            + (go.transform.childCount > 0 ? " +" + go.transform.childCount + " children" : ""));
                    // Each line drawn, from its first point (0) to its last (1): how many points, its width and colour.
                    foreach (LineRenderer l in StandInLoop.LiveObjects().SelectMany(g => g.GetComponents<LineRenderer>()).Where(l => l.enabled && l.positionCount > 0))
                        Out(Invariant($"line {l.name}: {l.positionCount} points, width {l.widthCurve.Evaluate(0f) * l.widthMultiplier:0.0} to {l.widthCurve.Evaluate(1f) * l.widthMultiplier:0.0} m, colour {l.colorGradient.Evaluate(0f)} to {l.colorGradient.Evaluate(1f)}"));
                    break;
                case "sounds":
                    foreach (AudioSource.Played s in AudioSource.played)
                        Out(Invariant($"sound {s.clip.name} from {s.sourceName}: volume {s.volume:0.000}, pitch {s.pitch:0.00}, pan {s.panStereo:0.00}, blend {s.spatialBlend:0.0}")
                            + (s.cutoff.HasValue ? Invariant($", cutoff {s.cutoff.Value:0} Hz") : "") + (s.oneShot ? ", one shot" : "") + Invariant($", at {s.time:0.00} s"));
                    if (AudioSource.played.Count == 0) Out("no sounds");
                    AudioSource.played.Clear();
                    break;
                case "info":
                    foreach (Part p in SceneParts())
                    {
                        Out(Ref(p) + ": " + p.partInfo.title);
                        foreach (AvailablePart.ModuleInfo mi in p.partInfo.moduleInfos)
                            Out("  " + mi.moduleName + ": " + mi.info.Replace("\n", "\n      "));
                    }
                    break;
                case "settings":
                    foreach (Type t in SettingsPages())
                    {
                        GameParameters.CustomParameterNode page = HighLogic.CurrentGame.Parameters.CustomParams(t);
                        Out(page.DisplaySection + " / " + page.Title + ":");
                        foreach (FieldInfo f in page.Options())
                            Out("  " + f.Name + " = " + ConfigValue(f.GetValue(page)) + "   (" + f.GetCustomAttribute<GameParameters.CustomParameterUI>().title + ")");
                    }
                    Out("MissingCrewsRespawn = " + HighLogic.CurrentGame.Parameters.Difficulty.MissingCrewsRespawn);
                    Out("NoCrashDamage = " + CheatOptions.NoCrashDamage);
                    Out(Invariant($"terrain = {Kerbin.terrainHeight} m"));
                    Out(Invariant($"SHIP_VOLUME = {GameSettings.SHIP_VOLUME}"));
                    break;
                default: throw new HostError("show parts|pose|windows|vessel|vessels|objects|sounds|info|settings");
            }
        }

        static double Elevation(Vector3 v, Vector3 up) => Math.Asin(Mathf.Clamp(Vector3.Dot(v.normalized, up), -1f, 1f)) * 180d / Math.PI;

        double Height(Vector3 at) => HighLogic.LoadedSceneIsEditor ? at.y
            : Kerbin.GetAltitude(at) - Kerbin.TerrainAltitude(Kerbin.GetLatitude(at), Kerbin.GetLongitude(at));

        static string Group(BasePAWGroup g) => g != null && !string.IsNullOrEmpty(g.displayName) ? "   {" + g.displayName + "}" : "";

        void ShowVessel(Vessel v)
        {
            HeadingPitch(Heading(v), Up(v.CoMD), out double heading, out double pitch);
            FlightCtrlState c = v.ctrlState;
            Out(Invariant($"vessel {v.vesselName}: {v.situation}{(v.Landed ? " landed" : "")}{(v.packed ? " packed" : "")}, altitude {v.altitude:0.0} m, speed {v.srfSpeed:0.0} m/s, mach {v.mach:0.00}, heading {heading:0.0}, pitch {pitch:0.0}, lat {v.latitude:0.0000}, lon {v.longitude:0.0000}"));
            Out(Invariant($"controls: throttle {c.mainThrottle:0.00}, pitch {c.pitch:0.00}, roll {c.roll:0.00}, yaw {c.yaw:0.00}, SAS {(v.ActionGroups[KSPActionGroup.SAS] ? "on" : "off")}; stage {v.currentStage}, {v.parts.Count} parts, target {(v.targetObject != null ? v.targetObject.GetVessel().vesselName : "none")}, UT {Planetarium.GetUniversalTime():0.00}, camera {CameraManager.Instance?.currentCameraMode}"));
        }
    }
}

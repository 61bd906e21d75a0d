// Stand-in for the game's scene, game, settings, scenario and add-on plumbing (HighLogic, Game, GameParameters, ScenarioModule, KSPAddon, ScreenMessages, ...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public enum GameScenes
{
    MAINMENU,
    SPACECENTER,
    EDITOR,
    FLIGHT,
    TRACKSTATION,
}

// The scene and game in play; the host sets both.
public static class HighLogic
{
    public static Game CurrentGame;
    public static GameScenes LoadedScene = GameScenes.MAINMENU;

    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
}

public class Game
{
    public GameParameters Parameters = new GameParameters();
}

public class GameParameters
{
    public enum GameMode { ANY }

    public class DifficultyParams
    {
        public bool MissingCrewsRespawn = true;
    }

    public DifficultyParams Difficulty = new DifficultyParams();

    readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();
    // Pages read from a save before the game first used them, by type name.
    readonly Dictionary<string, ConfigNode> saved = new Dictionary<string, ConfigNode>();

    public T CustomParams<T>() where T : CustomParameterNode
    {
        return (T)CustomParams(typeof(T));
    }

    // The game's instance of a settings page, made with its field defaults on first use.
    public CustomParameterNode CustomParams(Type type)
    {
        CustomParameterNode node;
        if (!custom.TryGetValue(type, out node))
        {
            node = (CustomParameterNode)Activator.CreateInstance(type);
            custom[type] = node;
            ConfigNode page;
            if (saved.TryGetValue(type.FullName, out page)) node.Load(page);
        }
        return node;
    }

    // Written into a save as the game does: the difficulty, then one node per page that is in use.
    public void Save(ConfigNode node)
    {
        node.AddNode("Difficulty").AddValue("MissingCrewsRespawn", Difficulty.MissingCrewsRespawn);
        foreach (KeyValuePair<Type, CustomParameterNode> page in custom)
            page.Value.Save(node.AddNode(page.Key.FullName));
    }

    public void Load(ConfigNode node)
    {
        foreach (ConfigNode difficulty in node.GetNodes("Difficulty"))
            difficulty.TryGetValue("MissingCrewsRespawn", ref Difficulty.MissingCrewsRespawn);
        foreach (ConfigNode page in node.GetNodes())
            if (page.name != "Difficulty") saved[page.name] = page;
        foreach (KeyValuePair<Type, CustomParameterNode> page in custom)
            if (saved.ContainsKey(page.Key.FullName)) page.Value.Load(saved[page.Key.FullName]);
    }

    // A settings page shown in the game's settings window; its fields with a
    // CustomParameterUI (or CustomIntParameterUI) attribute are the options.
    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string Section { get; }
        public virtual string DisplaySection { get { return Section; } }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }

        public IEnumerable<FieldInfo> Options()
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (field.IsDefined(typeof(CustomParameterUI), true))
                    yield return field;
        }

        public void Save(ConfigNode node)
        {
            foreach (FieldInfo field in Options())
                node.AddValue(field.Name, Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture));
        }

        public void Load(ConfigNode node)
        {
            foreach (FieldInfo field in Options())
            {
                string value = node.GetValue(field.Name);
                if (value != null)
                    field.SetValue(this, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomParameterUI : Attribute
    {
        public string title;
        public string toolTip;

        public CustomParameterUI(string title) { this.title = title; }
    }

    // An integer option shown as a slider from minValue to maxValue in steps of stepSize.
    [AttributeUsage(AttributeTargets.Field)]
    public class CustomIntParameterUI : CustomParameterUI
    {
        public int minValue;
        public int maxValue;
        public int stepSize = 1;

        public CustomIntParameterUI(string title) : base(title) { }
    }
}

// A game-wide module kept with the save: the host creates it as a component,
// then calls Load with its saved node (or an empty one) and Save when saving.
public class ScenarioModule : MonoBehaviour
{
    protected void Awake() { OnAwake(); }

    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }

    public void Load(ConfigNode node) { OnLoad(node); }

    public void Save(ConfigNode node)
    {
        if (!node.HasValue("name")) node.AddValue("name", GetType().Name);
        OnSave(node);
    }
}

[Flags]
public enum ScenarioCreationOptions
{
    None = 0,
    AddToAllGames = 1,
}

// Marks a ScenarioModule for the host: which games get it and in which scenes it runs.
[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;

    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions;
        this.tgtScenes = tgtScenes;
    }

    public bool RunsIn(GameScenes scene) { return Array.IndexOf(tgtScenes, scene) >= 0; }
}

// Marks a MonoBehaviour the host creates when a scene it names starts.
[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Flight, AllGameScenes }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }

    public bool StartsIn(GameScenes scene)
    {
        return startup == Startup.AllGameScenes || scene == GameScenes.FLIGHT;
    }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER }

public static class ScreenMessages
{
    // One line per message on whatever Console.Out is at the time.
    public static void PostScreenMessage(string text, float duration, ScreenMessageStyle style)
    {
        Console.Out.WriteLine("[screen] " + text);
    }
}

// The universal clock; the host moves it on each fixed step.
public static class Planetarium
{
    static double universalTime;

    public static double GetUniversalTime() { return universalTime; }
    public static void SetUniversalTime(double ut) { universalTime = ut; }
}

public static class TimeWarp
{
    // The physics step is Unity's fixed step.
    public static float fixedDeltaTime { get { return Time.fixedDeltaTime; } }
}

public static class CheatOptions
{
    public static bool NoCrashDamage;
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
}

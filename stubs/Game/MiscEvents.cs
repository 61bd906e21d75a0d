// Stand-in for the game's GameEvents: named events with real subscriber lists.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>(T data);
public delegate void Callback<T1, T2>(T1 data1, T2 data2);

// The subscriber list shared by the three event shapes. Fire walks a copy, so a
// handler may add or remove handlers; a handler that throws is logged and the
// rest still run, as in the game.
public abstract class EventBase<TDelegate> where TDelegate : class
{
    readonly List<TDelegate> handlers = new List<TDelegate>();

    protected EventBase(string name) { this.name = name; }

    readonly string name;

    public void Add(TDelegate handler)
    {
        if (!handlers.Contains(handler)) handlers.Add(handler);
    }

    public void Remove(TDelegate handler)
    {
        handlers.Remove(handler);
    }

    protected void Each(Action<TDelegate> call)
    {
        foreach (TDelegate handler in handlers.ToArray())
        {
            try { call(handler); }
            catch (Exception e) { Debug.LogWarning("[GameEvents] " + name + " handler failed: " + e); }
        }
    }
}

public sealed class EventVoid : EventBase<Callback>
{
    public EventVoid(string name) : base(name) { }
    public void Fire() { Each(h => h()); }
}

public sealed class EventData<T> : EventBase<Callback<T>>
{
    public EventData(string name) : base(name) { }
    public void Fire(T data) { Each(h => h(data)); }
}

public sealed class EventData<T1, T2> : EventBase<Callback<T1, T2>>
{
    public EventData(string name) : base(name) { }
    public void Fire(T1 data1, T2 data2) { Each(h => h(data1, data2)); }
}

/// <summary>
/// This stub has only these nine events, while the game's GameEvents holds many more, so a
/// subscription to any other event will not build against it.
/// </summary>
public static class GameEvents
{
    public static readonly EventData<ConstructionEventType, Part> onEditorPartEvent = new EventData<ConstructionEventType, Part>("onEditorPartEvent");
    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
    public static readonly EventVoid onGamePause = new EventVoid("onGamePause");
    public static readonly EventVoid onGameUnpause = new EventVoid("onGameUnpause");
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static readonly EventData<Part> onPartWillDie = new EventData<Part>("onPartWillDie");
    public static readonly EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>("onVesselCrewWasModified");
    public static readonly EventData<Vessel> onVesselPartCountChanged = new EventData<Vessel>("onVesselPartCountChanged");
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");
}

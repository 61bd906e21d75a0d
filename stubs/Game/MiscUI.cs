// Stand-in for the game's input and interface plumbing: mouse, part windows, waypoint, flight controls, editor and stage icons.
using System.Collections.Generic;
using UnityEngine;

public static class Mouse
{
    // The part under the mouse pointer; the host sets it.
    public static Part HoveredPart;
}

// The part action (right-click) windows that are open; the host shows Windows.
public class UIPartActionController
{
    public static UIPartActionController Instance { get; private set; }

    public readonly List<UIPartActionWindow> Windows = new List<UIPartActionWindow>();

    public UIPartActionController() { Instance = this; }

    // The open window of the part, or null. Windows of destroyed parts are closed first.
    public UIPartActionWindow GetItem(Part part, bool includeSymmetryCounterparts)
    {
        Windows.RemoveAll(w => w.part == null || w.part.State == PartStates.DEAD);
        return Windows.Find(w => w.part == part);
    }

    public void SpawnPartActionWindow(Part part)
    {
        if (GetItem(part, false) == null) Windows.Add(new UIPartActionWindow(part));
    }
}

public class UIPartActionWindow
{
    public readonly Part part;

    public UIPartActionWindow(Part part) { this.part = part; }
}

// The navigation waypoint; the host sets and activates it.
public class NavWaypoint
{
    public static NavWaypoint fetch { get; } = new NavWaypoint();

    public bool IsActive;
    public CelestialBody Body;
    public double Latitude;
    public double Longitude;
    // Altitude of the ground under the waypoint, Height above it.
    public double Altitude;
    public double Height;
}

// The control inputs of a vessel for one frame.
public class FlightCtrlState
{
    public float pitch, roll, yaw;
    public float pitchTrim, rollTrim, yawTrim;
    public float mainThrottle;

    public void CopyFrom(FlightCtrlState other)
    {
        pitch = other.pitch;
        roll = other.roll;
        yaw = other.yaw;
        pitchTrim = other.pitchTrim;
        rollTrim = other.rollTrim;
        yawTrim = other.yawTrim;
        mainThrottle = other.mainThrottle;
    }
}

public static class FlightInputHandler
{
    // The player's controls; the host copies them into the active vessel each frame.
    public static readonly FlightCtrlState state = new FlightCtrlState();
}

public enum ConstructionEventType { PartAttached, PartDropped }

// The craft being built in the editor. The host adds the root part first.
public class ShipConstruct
{
    public List<Part> parts = new List<Part>();

    public bool Contains(Part part) { return parts.Contains(part); }
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; private set; }

    // The part the player is carrying, null when none; the host sets it.
    public static Part SelectedPart;

    public ShipConstruct ship = new ShipConstruct();

    public static Part RootPart
    {
        get { return fetch != null && fetch.ship.parts.Count > 0 ? fetch.ship.parts[0] : null; }
    }

    void Awake() { fetch = this; }

    void OnDestroy()
    {
        if (fetch == this) fetch = null;
    }
}

public static class XKCDColors
{
    public static readonly Color SlateGrey = new Color(0x59 / 255f, 0x65 / 255f, 0x6d / 255f);
}

namespace KSP.UI.Screens
{
    // A part's icon in the staging list; it remembers its colour.
    public class StackIcon
    {
        public Color iconColor = Color.white;

        public void SetIconColor(Color color) { iconColor = color; }
    }
}

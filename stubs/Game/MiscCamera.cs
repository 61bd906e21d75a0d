// Stand-in for the game's camera plumbing: CameraManager, FlightCamera, MapView, Sun and Krakensbane.
using UnityEngine;

// Which view the player is in; the host switches it with SetCameraMode.
public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, IVA, Internal }

    public static CameraManager Instance { get; private set; }

    public CameraMode currentCameraMode = CameraMode.Flight;

    void Awake() { Instance = this; }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void SetCameraMode(CameraMode mode) { currentCameraMode = mode; }

    public void SetCameraFlight() { SetCameraMode(CameraMode.Flight); }
}

public static class MapView
{
    public static bool MapIsEnabled
    {
        get { return CameraManager.Instance != null && CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.Map; }
    }
}

// The flight scene's camera: it sits Distance metres behind its target along
// its own forward axis. When the watched vessel or part is destroyed it falls
// back to the active vessel and its distance is pulled inside the on-destroy
// limits, as the game's camera does.
public class FlightCamera : MonoBehaviour
{
    public enum TargetMode { None, Vessel, Part, Transform }

    public static FlightCamera fetch { get; private set; }

    public Camera mainCamera;
    public Camera[] cameras;

    public float Distance = 50f;
    public float minDistOnDestroy = 50f;
    public float maxDistOnDestroy = 400f;

    public TargetMode targetMode = TargetMode.None;
    public Vessel vesselTarget;
    public Part partTarget;

    void Awake()
    {
        fetch = this;
        mainCamera = GetComponent<Camera>();
        if (mainCamera == null) mainCamera = gameObject.AddComponent<Camera>();
        cameras = GetComponentsInChildren<Camera>(true);
    }

    void OnDestroy()
    {
        if (fetch == this) fetch = null;
    }

    public void SetTarget(Vessel vessel)
    {
        targetMode = TargetMode.Vessel;
        vesselTarget = vessel;
        partTarget = null;
    }

    void LateUpdate()
    {
        Transform target = TargetTransform();
        if (target == null && targetMode != TargetMode.None)
        {
            // The target is gone: back to the active vessel, inside the on-destroy limits.
            Distance = Mathf.Clamp(Distance, minDistOnDestroy, maxDistOnDestroy);
            Vessel active = FlightGlobals.ActiveVessel;
            if (active != null && active.state != Vessel.State.DEAD) SetTarget(active);
            else targetMode = TargetMode.None;
            target = TargetTransform();
        }
        if (target != null)
            transform.position = target.position - transform.forward * Distance;
    }

    Transform TargetTransform()
    {
        switch (targetMode)
        {
            case TargetMode.Vessel:
                return vesselTarget != null && vesselTarget.state != Vessel.State.DEAD ? vesselTarget.transform : null;
            case TargetMode.Part:
                return partTarget != null && partTarget.State != PartStates.DEAD ? partTarget.transform : null;
            default:
                return null;
        }
    }
}

// The star that lights the system; the host makes one for its sun body.
public class Sun
{
    public static Sun Instance { get; private set; }

    public CelestialBody sun;

    public Sun(CelestialBody sun)
    {
        this.sun = sun;
        Instance = this;
    }
}

// The game's moving reference frame. The host moves vessels in a fixed frame,
// so the frame moves only at the velocity the host sets here.
public static class Krakensbane
{
    public static Vector3d FrameVelocity;

    public static Vector3d GetFrameVelocity() { return FrameVelocity; }
}

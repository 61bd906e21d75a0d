/*
 * Widens the flight camera's on-destroy distance limits so that its current distance fits, then
 * restores them once a short window of unscaled time has passed. Preserve adds the component only
 * when the distance lies outside the limits; a later call on an existing component refreshes the
 * limits and the timer. OnDestroy restores each limit only if it still holds the value written
 * here. WatchedVessel separately reports which vessel the flight camera follows.
 */
using UnityEngine;

namespace ProjectEeloo
{
    // Widens the flight camera's on-destroy distance limits for a short while so that the
    // current distance lies inside them, then puts back the limits it replaced.
    public sealed class EelooCameraZoom : MonoBehaviour
    {
        private const float RetargetWindow = 1.25f;
        private FlightCamera flightCamera;
        /// <summary>
        /// original* hold the limits to restore; applied* hold what this component last wrote, so
        /// later code can detect outside changes.
        /// </summary>
        private float originalMin, originalMax, appliedMin, appliedMax, until;

        // What the flight camera is aimed at right now, or null outside the flight scene.
        internal static Vessel WatchedVessel()
        {
            CameraManager manager = CameraManager.Instance;
            FlightCamera camera = FlightCamera.fetch;
            if (manager == null || manager.currentCameraMode != CameraManager.CameraMode.Flight || camera == null)
                return null;
            // Transform targets have no vessel. Part or Vessel mode with a null target, and any
            // other mode, fall back to the active vessel.
            if (camera.targetMode == FlightCamera.TargetMode.Part && camera.partTarget != null)
                return camera.partTarget.vessel;
            if (camera.targetMode == FlightCamera.TargetMode.Vessel && camera.vesselTarget != null)
                return camera.vesselTarget;
            if (camera.targetMode == FlightCamera.TargetMode.Transform)
                return null;
            return FlightGlobals.ActiveVessel;
        }

        // Keeps the camera's current distance inside its on-destroy limits for a short while.
        internal static void Preserve()
        {
            FlightCamera camera = FlightCamera.fetch;
            if (camera == null)
                return;
            float distance = camera.Distance;
            EelooCameraZoom zoom = camera.GetComponent<EelooCameraZoom>();
            if (zoom == null)
            {
                // When no component exists and the distance already fits, nothing is added.
                if (distance >= camera.minDistOnDestroy && distance <= camera.maxDistOnDestroy)
                    return;
                zoom = camera.gameObject.AddComponent<EelooCameraZoom>();
            }
            zoom.Extend(camera, distance);
        }

        private void Extend(FlightCamera camera, float distance)
        {
            if (flightCamera == null)
            {
                flightCamera = camera;
                originalMin = camera.minDistOnDestroy;
                originalMax = camera.maxDistOnDestroy;
            }
            else
            {
                // On a repeat call, a limit that no longer matches the applied value was changed
                // elsewhere, so that new value becomes the one to restore.
                if (camera.minDistOnDestroy != appliedMin)
                    originalMin = camera.minDistOnDestroy;
                if (camera.maxDistOnDestroy != appliedMax)
                    originalMax = camera.maxDistOnDestroy;
            }
            // The limits only ever widen: for example, 10..200 with a distance of 250 becomes
            // 10..250.
            appliedMin = Mathf.Min(camera.minDistOnDestroy, distance);
            appliedMax = Mathf.Max(camera.maxDistOnDestroy, distance);
            camera.minDistOnDestroy = appliedMin;
            camera.maxDistOnDestroy = appliedMax;
            // Unscaled time keeps the window running while game time is paused or slowed.
            until = Time.unscaledTime + RetargetWindow;
        }

        private void Update()
        {
            if (Time.unscaledTime >= until)
                Destroy(this);
        }

        private void OnDestroy()
        {
            if (flightCamera == null)
                return;
            // A limit that other code changed after Extend is left alone.
            if (flightCamera.minDistOnDestroy == appliedMin)
                flightCamera.minDistOnDestroy = originalMin;
            if (flightCamera.maxDistOnDestroy == appliedMax)
                flightCamera.maxDistOnDestroy = originalMax;
        }
    }
}

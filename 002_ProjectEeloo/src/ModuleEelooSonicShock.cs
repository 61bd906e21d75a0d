using UnityEngine;

namespace ProjectEeloo
{
    // A vapour cone around the part near the sound barrier, plus a shock wave and a sonic boom
    // when the barrier is crossed. Visual and audio only.
    public sealed class ModuleEelooSonicShock : PartModule
    {
        /// <summary>
        /// Radius of the part's body that the vapour shells wrap.
        /// </summary>
        [KSPField]
        public float bodyRadius = 0.85f;

        // Two cloud pieces: the first by the nose, the second at the tail.
        [KSPField]
        public float frontStation = 4.8f;

        [KSPField]
        public float frontRadius = 6.5f;

        /// <summary>
        /// Negative stations lie behind the part origin along its up axis.
        /// </summary>
        [KSPField]
        public float rearStation = -7f;

        [KSPField]
        public float rearRadius = 4.5f;

        // Depth of the vapour cloud; 0 turns the cloud off.
        [KSPField]
        public float vapourDepth = 0.9f;

        // Refraction strength of the shock wave.
        [KSPField]
        public float refractionStrength = 0.25f;

        // Whether the vapour and the wave use their texture.
        [KSPField]
        public bool vapourTexture = true;
        /// <summary>
        /// Spawns the wave and the boom on the fixed frame its Update returns true.
        /// </summary>
        private readonly EelooMachCrossing crossing = new EelooMachCrossing();
        private EelooVapourShell front;
        private EelooVapourShell rear;

        /// <summary>
        /// True while the shells are shown, so HideCloud touches them only once per hide.
        /// </summary>
        private bool showing;

        public override string GetInfo()
        {
            return "Vapour cone, shock wave and sonic boom when it breaks the sound barrier (no damage).";
        }

        private bool Flying => HighLogic.LoadedSceneIsFlight && vessel != null && !vessel.packed;

        public void FixedUpdate()
        {
            if (!Flying)
            {
                // Reloads and scene changes find an armed trigger.
                crossing.Reset();
                return;
            }

            if (!crossing.Update(vessel.mach, vessel.atmDensity, TimeWarp.fixedDeltaTime))
            {
                return;
            }

            // The wave and the boom both start at the front station.
            Vector3 station = Station(frontStation);
            EelooShockWave.Spawn(vessel.mainBody, station, FlightDirection(), vessel.speedOfSound, refractionStrength, vapourTexture);
            EelooAudio.SonicBoom(station, vessel.mainBody);
        }

        public void LateUpdate()
        {
            // Only in flight and not in the map view.
            double strength = Flying && vapourDepth > 0f && !MapView.MapIsEnabled
                ? EelooShockLook.VapourStrength(vessel.mach, vessel.atmDensity)
                : 0d;

            Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // Faint vapour, no camera, or a camera out of range hides both shells.
            if (strength <= 0.002 || camera == null
                || EelooShockLook.VapourVisibleFrom(Vector3.Distance(camera.transform.position, part.transform.position)) == false)
            {
                HideCloud();
                return;
            }

            // Both shells are created together on the first frame the cloud is visible.
            if (front == null)
            {
                front = EelooVapourShell.Create("Eeloo vapour cone", vapourTexture);
                rear = EelooVapourShell.Create("Eeloo tail vapour", vapourTexture);
            }
            if (front == null || rear == null)
            {
                return; // the shells could not be created - stay quiet rather than throw every frame
            }

            showing = true;
            double halfAngle = EelooShockLook.ConeHalfAngleDeg(vessel.mach);
            double light = EelooVapourShell.LightAt(vessel.mainBody, part.transform.position);
            Quaternion facing = Quaternion.FromToRotation(Vector3.up, FlightDirection()); // local +Y -> flight path

            Draw(front, frontStation, frontRadius, halfAngle, vapourDepth * strength, light, facing, camera);
            // The tail piece is drawn with less depth.
            Draw(rear, rearStation, rearRadius, halfAngle, 0.7 * vapourDepth * strength, light, facing, camera);
        }

        private void Draw(EelooVapourShell shell, float station, float radius, double halfAngle, double depth, double light, Quaternion facing, Camera camera)
        {
            shell.Transform.position = Station(station);
            shell.Transform.rotation = facing;
            shell.Draw(bodyRadius, radius, halfAngle, depth, light, Time.time, camera.transform.position);
        }

        /// <summary>
        /// Offset along the part's up axis: frontStation 4.8 is 4.8 units ahead of the part origin.
        /// </summary>
        private Vector3 Station(float ahead) => part.transform.position + part.transform.up * ahead;

        private Vector3 FlightDirection()
        {
            Vector3 velocity = vessel.srf_velocity;
            // At 1 m/s or less the velocity direction is unreliable, so the part's up axis is
            // used.
            return velocity.sqrMagnitude > 1f ? velocity.normalized : part.transform.up;
        }

        private void HideCloud()
        {
            if (showing == false)
            {
                return;
            }
            if (front != null) front.Hide();
            if (rear != null) rear.Hide();
            showing = false;
        }

        /// <summary>
        /// Hides the shells when the module is disabled.
        /// </summary>
        public void OnDisable() => HideCloud();

        /// <summary>
        /// The shells outlive nothing: they are released with the module.
        /// </summary>
        public void OnDestroy()
        {
            if (front != null) front.Release();
            if (rear != null) rear.Release();
        }
    }
}

using UnityEngine;

namespace ProjectEeloo
{
    // A detonation: the cloud and flash, the boom, and what the blast
    // destroys.
    //
    // Quality scales the effect's particle counts; it drops once the camera
    // is over 20 km away, where the fireball is a few pixels.
    public static class EelooBlast
    {
        /// <summary>
        /// Multiplies the effect's particle counts. Beyond FarCameraM the lower value is used: a
        /// camera 25 km out gets 0.2.
        /// </summary>
        public const float Quality = 0.35f;
        public const float FarQuality = 0.2f;

        // Beyond this the camera cannot resolve the extra particles, so the
        // detail drops.
        private const float FarCameraM = 20000f;

        // The scale of the detonation effect.
        public static float SizeScale => 0.1f;

        // A detonation's one API: the cloud, the boom and what the blast
        // destroys have one place to change.
        public static void Detonate(Vector3 center, CelestialBody body, float damageRadius)
        {
            if (body == null) return;
            bool destroys = EelooSettings.BlastsDestroy;
            Vessel focus = EelooCameraZoom.WatchedVessel();
            bool focusHit = false;
            // Hits are only collected here and destroyed later, so no part list is changed while
            // it is being walked.
            var loadedHits = new System.Collections.Generic.List<Part>();
            // A packed vessel that is hit is destroyed whole.
            var loadedGone = new System.Collections.Generic.List<Vessel>();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.mainBody != body) continue;
                foreach (Part p in v.parts)
                    if (p != null
                        && EelooBlastRule.Reaches(destroys,
                            (p.transform.position - center).magnitude, damageRadius))
                    {
                        // Noted before anything is destroyed so the camera can be preserved first.
                        focusHit |= v == focus;
                        // The break stops the scan of that vessel's parts, so none of its parts go
                        // into loadedHits.
                        if (v.packed) { loadedGone.Add(v); break; }
                        loadedHits.Add(p);
                    }
            }
            // Unloaded vessels are no longer simulated, so a strike is
            // decided by distance.
            var distantGone = new System.Collections.Generic.List<Vessel>();
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null || v.loaded) continue;
                bool sameBody = v.mainBody == body;
                // NaN when the vessel is at another body, since its distance has no meaning there.
                double gap = sameBody ? (Position(v) - (Vector3d)center).magnitude : double.NaN;
                if (EelooBlastRule.DestroysUnloaded(destroys, v.loaded, sameBody,
                    v.state == Vessel.State.DEAD, gap, damageRadius))
                    distantGone.Add(v);
            }
            if (focusHit) EelooCameraZoom.Preserve();
            // The particle count also shrinks with the share given by the smoke bursts already
            // running.
            float quality = QualityFor(center)
                * (float)EelooBlastRule.SmokeShare(EelooDetonationEffect.SmokingBursts);
            // The cloud and sound start before anything is destroyed.
            EelooDetonationEffect.Spawn(center, body, SizeScale, (float)EelooConstants.CloudTopM, quality);
            EelooAudio.Blast(center, body);
            foreach (Part part in loadedHits)
            {
                // Skips parts already dead, for example from an earlier explosion in this loop.
                if (part == null || part.State == PartStates.DEAD) continue;
                ModuleEelooReactor reactor = part.FindModuleImplementing<ModuleEelooReactor>();
                if (reactor != null)
                {
                    // The reactor and warheads react before the part explodes.
                    reactor.TriggerBreach();
                }
                ModuleEelooWarheads warheads = part.FindModuleImplementing<ModuleEelooWarheads>();
                if (warheads != null)
                {
                    warheads.CaughtInBlast();
                }
                part.explode();
            }
            foreach (Vessel v in loadedGone)
                if (v != null && v.state != Vessel.State.DEAD) Destroy(v);
            var deaths = new System.Collections.Generic.List<string>();
            foreach (Vessel v in distantGone)
            {
                // The name is read before the vessel is destroyed.
                if (v == null || v.state == Vessel.State.DEAD) continue;
                deaths.Add(v.GetDisplayName());
                Destroy(v);
            }
            if (deaths.Count > 0)
                ScreenMessages.PostScreenMessage("Blast destroyed: "
                    + string.Join(", ", deaths.ToArray()), 8f, ScreenMessageStyle.UPPER_LEFT);
        }

        static Vector3d Position(Vessel v)
        {
            // Landed or splashed vessels are placed from latitude, longitude and altitude on the
            // body.
            return v.LandedOrSplashed
                ? v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude)
                : v.GetWorldPos3D();
        }

        // Destroyed where it is, crew and all; lost crew respawn if the
        // setting asks for it.
        static void Destroy(Vessel v)
        {
            // Copied before Die, so the crew are still known for respawning after the vessel is
            // gone.
            var crew = new System.Collections.Generic.List<ProtoCrewMember>(v.GetVesselCrew());
            // The respawn time comes from the root part only when the vessel is loaded; otherwise
            // it is 0.
            double respawn = v.loaded && v.rootPart != null ? v.rootPart.crewRespawnTime : 0;
            if (v.loaded && crew.Count > 0) v.MurderCrew();  // records each fatality
            v.Die();
            foreach (ProtoCrewMember c in crew)
                EelooRadiationScenario.RespawnIfSet(c, respawn);
        }

        // The detail for the camera's distance; no camera, the default.
        static float QualityFor(Vector3 center)
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null) return Quality;
            float distance = (cam.transform.position - center).magnitude;
            return distance > FarCameraM ? FarQuality : Quality;
        }
    }
}

using System;
using UnityEngine;

namespace ProjectEeloo
{
    // A detonation as one event that add-ons can subscribe to. A handler that
    // throws is logged and the others still run.

    public sealed class EelooBlastInfo
    {
        public CelestialBody Body;
        public double Latitude, Longitude, Altitude;
        public double GroundAltitude;
        public float Airburst, CloudTop;              // metres
        public float CapRadiusStart, CapRadiusEnd;
        public float CloudTopStart;
        public float HandoverAge;
        public bool MushroomReplaced;
    }

    public static class EelooBlastEvents
    {
        /// <summary>
        /// Every handler gets the same object, so a change made by one is seen by those after it.
        /// </summary>
        public static event Action<EelooBlastInfo> Detonated;

        internal static void Raise(EelooBlastInfo blast)
        {
            // Copied once, so subscribing or unsubscribing during the raise does not change who is
            // called this time.
            Action<EelooBlastInfo> handler = Detonated;
            if (handler == null) return;
            // Each handler is called on its own so that one throwing does not stop the rest.
            foreach (Delegate d in handler.GetInvocationList())
            {
                try { ((Action<EelooBlastInfo>)d)(blast); }
                catch (Exception e)
                {
                    Debug.LogWarning("[ProjectPluto] An add-on failed on detonation: " + e);
                }
            }
        }
    }
}

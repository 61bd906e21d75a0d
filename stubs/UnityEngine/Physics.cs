// Stand-in for Unity's Physics, Collider, Rigidbody and Joint (UnityEngine): no simulation; bounds, remembered forces, ground raycasts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        // The collider's own box in its transform's space.
        internal virtual Vector3 LocalSize => Vector3.one;

        // The world axis-aligned box around the collider; empty while it is disabled or inactive, as in Unity.
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                Transform t = transform;
                Vector3 half = LocalSize * 0.5f;
                Bounds b = new Bounds(t.TransformPoint(center - half), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(center + new Vector3(
                        (i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z)));
                return b;
            }
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        internal override Vector3 LocalSize => size;
    }

    public partial class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override Vector3 LocalSize => Vector3.one * (radius * 2f);
    }

    public partial class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        // The capsule's axis: 0 = x, 1 = y, 2 = z.
        public int direction = 1;

        internal override Vector3 LocalSize
        {
            get
            {
                Vector3 s = Vector3.one * (radius * 2f);
                s[direction] = Math.Max(height, radius * 2f);
                return s;
            }
        }
    }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public partial class Rigidbody : Component
    {
        public float mass = 1f;

        // Every force given since the host last cleared the list, with its mode.
        public List<KeyValuePair<Vector3, ForceMode>> forces = new List<KeyValuePair<Vector3, ForceMode>>();

        internal override void ResetCopy() { forces = new List<KeyValuePair<Vector3, ForceMode>>(); }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            forces.Add(new KeyValuePair<Vector3, ForceMode>(force, mode));
        }

        // The acceleration the remembered forces give over one physics step of dt seconds.
        public Vector3 Acceleration(float dt)
        {
            Vector3 sum = Vector3.zero;
            foreach (var f in forces)
            {
                switch (f.Value)
                {
                    case ForceMode.Force: sum += f.Key / mass; break;
                    case ForceMode.Acceleration: sum += f.Key; break;
                    case ForceMode.Impulse: sum += f.Key / (mass * dt); break;
                    case ForceMode.VelocityChange: sum += f.Key / dt; break;
                }
            }
            return sum;
        }
    }

    public partial class Joint : Component
    {
        public float breakForce = float.PositiveInfinity;
        public float breakTorque = float.PositiveInfinity;
        public Rigidbody connectedBody;
    }

    public partial class FixedJoint : Joint { }

    public partial struct RaycastHit
    {
        public float distance;
    }

    public static partial class Physics
    {
        // The layer of the ground of the planet.
        public const int GroundLayer = 15;

        // Set by the game stand-in: (origin, unit direction, maximum distance) gives the distance
        // along the ray to the planet's ground, or a negative number when the ray misses it.
        public static Func<Vector3, Vector3, float, float> GroundHit;

        // Only the ground (layer 15) is hit; nothing else has physics here.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            if ((layerMask & (1 << GroundLayer)) == 0 || GroundHit == null || dir == Vector3.zero) return false;
            float d = GroundHit(origin, dir, maxDistance);
            if (d < 0f || d > maxDistance) return false;
            hitInfo.distance = d;
            return true;
        }

        // There is no physics scene to bring up to date: transforms are read directly.
        public static void SyncTransforms() { }
    }
}

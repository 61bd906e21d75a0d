// Stand-in for Unity's Rect, Bounds, Plane and GeometryUtility (UnityEngine): plain geometry.
using System;

namespace UnityEngine
{
    public partial struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public partial struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public partial struct Plane
    {
        Vector3 m_Normal;
        float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(m_Normal, point) + m_Distance;
    }

    public static partial class GeometryUtility
    {
        // Planes in Unity's order (left, right, bottom, top, near, far), normals pointing into the view.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            // Planes come from fieldOfView, aspect and the clip distances as a perspective view.
            // Unity derives them from the camera's projection and world-to-camera matrices, so an
            // orthographic camera gets other planes here.
            Transform t = camera.transform;
            Vector3 eye = t.position, forward = t.forward, right = t.right, up = t.up;
            float halfV = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float halfH = (float)Math.Atan(Math.Tan(halfV) * camera.aspect);
            float cv = (float)Math.Cos(halfV), sv = (float)Math.Sin(halfV);
            float ch = (float)Math.Cos(halfH), sh = (float)Math.Sin(halfH);
            planes[0] = new Plane(right * ch + forward * sh, eye);
            planes[1] = new Plane(-right * ch + forward * sh, eye);
            planes[2] = new Plane(up * cv + forward * sv, eye);
            planes[3] = new Plane(-up * cv + forward * sv, eye);
            planes[4] = new Plane(forward, eye + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, eye + forward * camera.farClipPlane);
        }
    }
}

// Stand-in for the game's Vector3d: a double-precision 3-vector, convertible to and from Unity's Vector3.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero => new Vector3d(0d, 0d, 0d);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);

    // The unit vector, or zero for a vector too short to have a direction.
    public Vector3d normalized
    {
        get
        {
            double m = magnitude;
            return m > 1e-15 ? this * (1d / m) : zero;
        }
    }

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3d Cross(Vector3d a, Vector3d b) =>
        new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3d Project(Vector3d vector, Vector3d onNormal)
    {
        double sq = onNormal.sqrMagnitude;
        return sq > 1e-30 ? onNormal * (Dot(vector, onNormal) / sq) : zero;
    }

    // What is left of `from` once its part along `excludeThis` is taken away.
    public static Vector3d Exclude(Vector3d excludeThis, Vector3d from) => from - Project(from, excludeThis);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(Vector3d a, float d) => a * (double)d;

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

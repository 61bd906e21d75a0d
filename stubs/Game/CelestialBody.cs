// Stand-in for the game's CelestialBody: a sphere with flat terrain, an ocean and a simple atmosphere.
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour, ITargetable
{
    public string bodyName;
    public int flightGlobalsIndex;
    public double Radius;
    public double gravParameter;
    public bool ocean;
    // The flat terrain's height above sea level, in metres; the host may set it.
    public double terrainHeight;

    public bool atmosphere;
    public double atmosphereDepth;
    public double atmosphereAdiabaticIndex = 1.4;
    public double atmosphereMolarMass = 0.0289644;
    // Density falls off exponentially with this scale height; temperature drops at the lapse rate down to a floor.
    public double seaLevelDensity = 1.225;
    public double densityScaleHeight = 5600d;
    public double seaLevelTemperature = 288.15;
    public double temperatureLapseRate = 0.0065;
    public double minimumTemperature = 216.65;

    private Vector3d centre;

    // The body's centre in world space; setting it moves the body's transform too.
    public Vector3d position
    {
        get { return centre; }
        set
        {
            centre = value;
            transform.position = value;
        }
    }

    public Transform GetTransform() => transform;
    public Vessel GetVessel() => null;

    // ---- Surface coordinates. Latitude is measured from the body's local x-z plane toward +y,
    // longitude around +y from +x toward +z.

    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Math.PI / 180d, lo = lon * Math.PI / 180d;
        return Rotate(transform.rotation, new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo)));
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        return centre + GetSurfaceNVector(lat, lon) * (Radius + alt);
    }

    public double GetAltitude(Vector3d worldPos)
    {
        return (worldPos - centre).magnitude - Radius;
    }

    public double GetLatitude(Vector3d worldPos, bool worldToLocal = false)
    {
        Vector3d local = ToLocal(worldPos);
        double r = local.magnitude;
        return r > 0d ? Math.Asin(Math.Max(-1d, Math.Min(1d, local.y / r))) * 180d / Math.PI : 0d;
    }

    public double GetLongitude(Vector3d worldPos, bool worldToLocal = false)
    {
        Vector3d local = ToLocal(worldPos);
        return Math.Atan2(local.z, local.x) * 180d / Math.PI;
    }

    // Height of the ground above sea level; with an ocean and no negatives asked for, the sea counts as ground.
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        return !allowNegative && ocean ? Math.Max(0d, terrainHeight) : terrainHeight;
    }

    private Vector3d ToLocal(Vector3d worldPos)
    {
        Quaternion r = transform.rotation;
        return Rotate(new Quaternion(-r.x, -r.y, -r.z, r.w), worldPos - centre);
    }

    // Rotates in double precision, so points on the surface keep their metre-level accuracy.
    private static Vector3d Rotate(Quaternion q, Vector3d v)
    {
        double norm = Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z + (double)q.w * q.w);
        Vector3d u = new Vector3d(q.x / norm, q.y / norm, q.z / norm);
        double w = q.w / norm;
        return u * (2d * Vector3d.Dot(u, v)) + v * (w * w - Vector3d.Dot(u, u)) + Vector3d.Cross(u, v) * (2d * w);
    }

    // ---- Air.

    public double GetDensity(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0d;
        return seaLevelDensity * Math.Exp(-altitude / densityScaleHeight);
    }

    public double GetTemperature(double altitude)
    {
        if (!atmosphere) return 0d;
        return Math.Max(minimumTemperature, seaLevelTemperature - temperatureLapseRate * Math.Min(altitude, atmosphereDepth));
    }

    // Zero where there is no air to carry sound.
    public double GetSpeedOfSound(double altitude)
    {
        if (GetDensity(altitude) <= 0d) return 0d;
        return Math.Sqrt(atmosphereAdiabaticIndex * 8.314462618 / atmosphereMolarMass * GetTemperature(altitude));
    }

    public Vector3d GetGravity(Vector3d worldPos)
    {
        Vector3d r = worldPos - centre;
        double d2 = r.sqrMagnitude;
        return d2 > 0d ? r.normalized * (-gravParameter / d2) : Vector3d.zero;
    }

    // Distance along a ray to the ground (the sphere at terrain height, or sea level over an ocean), or -1 when it misses.
    public float GroundDistance(Vector3 origin, Vector3 direction, float maxDistance)
    {
        double r = Radius + TerrainAltitude(0d, 0d);
        Vector3d o = (Vector3d)origin - centre;
        Vector3d d = ((Vector3d)direction).normalized;
        double c = o.sqrMagnitude - r * r;
        // A ray that starts inside the ground does not hit it, as with the game's terrain.
        if (c < 0d) return -1f;
        double b = Vector3d.Dot(o, d);
        double disc = b * b - c;
        if (b > 0d || disc < 0d) return -1f;
        double t = -b - Math.Sqrt(disc);
        return t <= maxDistance ? (float)t : -1f;
    }
}

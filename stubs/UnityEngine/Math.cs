// Stand-in for Unity's math value types (vectors, Quaternion, Matrix4x4, Mathf, Color, Rect,
// Bounds, Ray), written for this project because the Unity engine cannot run here.
// Unity's conventions hold: left-handed, Y up, Z forward, angles in degrees.
using System;
using System.Globalization;

namespace UnityEngine;

/// <summary>
/// Vector2 has no == or != operator in this stub, unlike Unity, where == compares two vectors
/// approximately, as Vector3's == does here.
/// </summary>
public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) => (this.x, this.y) = (x, y);

    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
    public static Vector2 up => new(0f, 1f);
    public static Vector2 right => new(1f, 0f);
    public float sqrMagnitude => x * x + y * y;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
    public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector2 ClampMagnitude(Vector2 v, float maxLength) => v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public Vector3(float x, float y) => (this.x, this.y, z) = (x, y, 0f);

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 left => new(-1f, 0f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal) =>
        Dot(planeNormal, planeNormal) < Mathf.Epsilon ? v : v - planeNormal * (Dot(v, planeNormal) / Dot(planeNormal, planeNormal));

    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        Vector3 toTarget = target - current;
        float distance = toTarget.magnitude;
        return distance == 0f || (maxDistanceDelta >= 0f && distance <= maxDistanceDelta) ? target : current + toTarget / distance * maxDistanceDelta;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    // Unity compares vectors approximately: equal when they differ by less than 1e-5.
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
}

public struct Vector4
{
    public float x, y, z, w;

    public Vector4(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

    public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0f);
}

/// <summary>
/// Quaternion has no == or != operator in this stub, unlike Unity, where == counts two rotations as
/// equal when their dot product is within a small tolerance of one.
/// </summary>
public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>
    /// eulerAngles can only be read in this stub, unlike Unity, whose setter replaces the rotation
    /// with the one built from the given angles.
    /// </summary>
    public Vector3 eulerAngles
    {
        get
        {
            // Reads back the matrix of qY * qX * qZ; doubles keep pitch accurate near +-90.
            double m02 = 2.0 * (x * z + w * y), m22 = 1.0 - 2.0 * (x * x + y * y), m12 = 2.0 * (y * z - w * x);
            double m10 = 2.0 * (x * y + w * z), m11 = 1.0 - 2.0 * (x * x + z * z);
            double cosPitch = Math.Sqrt(m10 * m10 + m11 * m11);
            double pitch = Math.Atan2(-m12, cosPitch), yaw, roll = 0.0;
            if (cosPitch > 1e-6)
            {
                yaw = Math.Atan2(m02, m22);
                roll = Math.Atan2(m10, m11);
            }
            else
            {
                // Straight up or down, yaw and roll turn about the same axis, so roll is zero.
                yaw = Math.Atan2(-2.0 * (x * z - w * y), 1.0 - 2.0 * (y * y + z * z));
            }
            return new Vector3(Wrap(pitch), Wrap(yaw), Wrap(roll));
        }
    }

    private static float Wrap(double radians)
    {
        float degrees = (float)(radians * (180.0 / Math.PI)) % 360f;
        degrees = degrees < 0f ? degrees + 360f : degrees;
        return degrees >= 360f ? 0f : degrees;
    }

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 unit = axis.normalized;
        float half = angle * Mathf.Deg2Rad * 0.5f, sin = MathF.Sin(half);
        return unit == Vector3.zero ? identity : new Quaternion(unit.x * sin, unit.y * sin, unit.z * sin, MathF.Cos(half));
    }

    // Unity rotates about Z first, then X, then Y.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion Inverse(Quaternion q) => Scaled(new Quaternion(-q.x, -q.y, -q.z, q.w), 1f / Dot(q, q));
    public static Quaternion Normalize(Quaternion q) => Dot(q, q) < Mathf.Epsilon ? identity : Scaled(q, 1f / MathF.Sqrt(Dot(q, q)));
    private static Quaternion Scaled(Quaternion q, float s) => new(q.x * s, q.y * s, q.z * s, q.w * s);

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 zAxis = forward.normalized;
        Vector3 xAxis = Vector3.Cross(upwards, zAxis).normalized;
        if (zAxis == Vector3.zero)
        {
            return identity;
        }
        // With up parallel to forward no roll follows from it; take the shortest turn instead.
        return xAxis == Vector3.zero ? FromToRotation(Vector3.forward, zAxis) : FromAxes(xAxis, Vector3.Cross(zAxis, xAxis), zAxis);
    }

    // The rotation whose matrix has these orthonormal columns. System.Numerics multiplies row
    // vectors, so each axis goes in as a row; its quaternions follow the same (x, y, z, w) math.
    private static Quaternion FromAxes(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
    {
        var q = System.Numerics.Quaternion.CreateFromRotationMatrix(new System.Numerics.Matrix4x4(
            xAxis.x, xAxis.y, xAxis.z, 0f, yAxis.x, yAxis.y, yAxis.z, 0f, zAxis.x, zAxis.y, zAxis.z, 0f, 0f, 0f, 0f, 1f));
        return Normalize(new Quaternion(q.X, q.Y, q.Z, q.W));
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 from = fromDirection.normalized, to = toDirection.normalized;
        float dot = Vector3.Dot(from, to);
        if (dot < -0.999999f)
        {
            // Opposite directions: a half turn about any axis perpendicular to from.
            Vector3 axis = Vector3.Cross(Vector3.right, from);
            return AngleAxis(180f, axis.sqrMagnitude > 1e-6f ? axis : Vector3.Cross(Vector3.up, from));
        }
        Vector3 cross = Vector3.Cross(from, to);
        return Normalize(new Quaternion(cross.x, cross.y, cross.z, 1f + dot));
    }

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float dot = Dot(from, to), cosine = MathF.Min(MathF.Abs(dot), 1f);
        if (cosine > 0.999999f)
        {
            return to;
        }
        // Slerp by the share of the angle allowed; q and -q are the same rotation, and the one
        // on from's side gives the shorter arc.
        float theta = MathF.Acos(cosine), t = MathF.Min(1f, maxDegreesDelta / (theta * 2f * Mathf.Rad2Deg));
        Quaternion end = dot < 0f ? Scaled(to, -1f) : to;
        float weightFrom = 1f - t, weightTo = t;
        if (cosine < 0.9995f)
        {
            float sin = MathF.Sin(theta);
            weightFrom = MathF.Sin((1f - t) * theta) / sin;
            weightTo = MathF.Sin(t * theta) / sin;
        }
        return Normalize(new Quaternion(from.x * weightFrom + end.x * weightTo, from.y * weightFrom + end.y * weightTo,
            from.z * weightFrom + end.z * weightTo, from.w * weightFrom + end.w * weightTo));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Vector3 axis = new(q.x, q.y, q.z), twice = 2f * Vector3.Cross(axis, v);
        return v + q.w * twice + Vector3.Cross(axis, twice);
    }
}

// Column vectors as in Unity: mRC is row R, column C, and MultiplyPoint3x4 computes M * (p, 1).
public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

    public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
    {
        (m00, m10, m20, m30) = (column0.x, column0.y, column0.z, column0.w);
        (m01, m11, m21, m31) = (column1.x, column1.y, column1.z, column1.w);
        (m02, m12, m22, m32) = (column2.x, column2.y, column2.z, column2.w);
        (m03, m13, m23, m33) = (column3.x, column3.y, column3.z, column3.w);
    }

    public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    // System.Numerics Mij holds row i-1, column j-1; product and inverse are plain matrix
    // algebra, so its row-vector habit does not matter.
    private System.Numerics.Matrix4x4 ToNumerics() => new(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);

    private static Matrix4x4 FromNumerics(System.Numerics.Matrix4x4 n) => new(new Vector4(n.M11, n.M21, n.M31, n.M41),
        new Vector4(n.M12, n.M22, n.M32, n.M42), new Vector4(n.M13, n.M23, n.M33, n.M43), new Vector4(n.M14, n.M24, n.M34, n.M44));

    // Unity gives the zero matrix for a singular one.
    public Matrix4x4 inverse => System.Numerics.Matrix4x4.Invert(ToNumerics(), out var result) ? FromNumerics(result) : default;

    public Vector3 MultiplyPoint3x4(Vector3 point) => MultiplyVector(point) + new Vector3(m03, m13, m23);
    public Vector3 MultiplyVector(Vector3 v) => new(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);

    public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        Vector4 position4 = position;
        position4.w = 1f;
        return new Matrix4x4(rotation * Vector3.right * scale.x, rotation * Vector3.up * scale.y, rotation * Vector3.forward * scale.z, position4);
    }

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => FromNumerics(a.ToNumerics() * b.ToNumerics());
}

public static class Mathf
{
    public const float PI = MathF.PI;
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public static readonly float Epsilon = float.Epsilon;

    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static float MoveTowards(float current, float target, float maxDelta) =>
        MathF.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), Epsilon * 8f);

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }

    public static float DeltaAngle(float current, float target)
    {
        float delta = Repeat(target - current, 360f);
        return delta > 180f ? delta - 360f : delta;
    }

    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Tan(float f) => MathF.Tan(f);
    public static float Asin(float f) => MathF.Asin(f);
    public static float Atan(float f) => MathF.Atan(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Exp(float power) => MathF.Exp(power);
    // Unity's Sign counts zero as positive.
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
}

/// <summary>
/// Color has no == or != operator in this stub, unlike Unity, where == compares the four channels
/// approximately, as vectors do.
/// </summary>
public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    public Color(float r, float g, float b) : this(r, g, b, 1f)
    {
    }

    public static Color black => new(0f, 0f, 0f);
    public static Color white => new(1f, 1f, 1f);
    public static Color clear => new(0f, 0f, 0f, 0f);
    public static Color yellow => new(1f, 0.92156863f, 0.015686275f);
    public static Color cyan => new(0f, 1f, 1f);
    public static Color gray => new(0.5f, 0.5f, 0.5f);

    public override bool Equals(object other) => other is Color c && r.Equals(c.r) && g.Equals(c.g) && b.Equals(c.b) && a.Equals(c.a);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

    private static byte ToByte(float channel) => (byte)MathF.Round(Mathf.Clamp01(channel) * 255f);
    public static implicit operator Color32(Color c) => new(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
    {
    }

    public Vector2 center => new(x + width * 0.5f, y + height * 0.5f);
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;

    public bool Contains(Vector3 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

    public override bool Equals(object other) => other is Rect o && x.Equals(o.x) && y.Equals(o.y) && width.Equals(o.width) && height.Equals(o.height);
    public override int GetHashCode() => HashCode.Combine(x, y, width, height);
}

public struct Ray
{
    public Ray(Vector3 origin, Vector3 direction) => (this.origin, this.direction) = (origin, direction.normalized);

    /// <summary>
    /// origin and direction can only be read in this stub, unlike Unity, where both can be set and
    /// setting direction stores it normalized.
    /// </summary>
    public Vector3 origin { get; }
    public Vector3 direction { get; }
}

public struct Bounds
{
    /// <summary>
    /// center and extents can only be read in this stub, and size, min and max are computed only,
    /// unlike Unity, where all of these can be set on an existing Bounds.
    /// </summary>
    public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);

    public Vector3 center { get; }
    public Vector3 extents { get; }
    public Vector3 size => extents * 2f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public float SqrDistance(Vector3 point) => (Vector3.Min(Vector3.Max(point, min), max) - point).sqrMagnitude;
    public bool Contains(Vector3 point) => Inside(min, point) && Inside(point, max);
    private static bool Inside(Vector3 low, Vector3 high) => low.x <= high.x && low.y <= high.y && low.z <= high.z;

    // Slab test; a ray starting inside the box reports distance 0.
    public bool IntersectRay(Ray ray, out float distance)
    {
        distance = 0f;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        Vector3 low = min, high = max, origin = ray.origin, direction = ray.direction;
        (float o, float d, float lo, float hi)[] slabs =
        {
            (origin.x, direction.x, low.x, high.x), (origin.y, direction.y, low.y, high.y), (origin.z, direction.z, low.z, high.z),
        };
        foreach (var (o, d, lo, hi) in slabs)
        {
            if (MathF.Abs(d) < 1e-8f)
            {
                if (o < lo || o > hi)
                {
                    return false;
                }
                continue;
            }
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            near = MathF.Max(near, MathF.Min(t1, t2));
            far = MathF.Min(far, MathF.Max(t1, t2));
        }
        if (near > far || far < 0f)
        {
            return false;
        }
        distance = MathF.Max(near, 0f);
        return true;
    }
}

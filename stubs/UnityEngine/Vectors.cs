// Stand-in for the engine's vector, quaternion and matrix types, with the engine's meanings:
// degrees, Euler order Z then X then Y, approximate == on vectors, left-handed +Z forward.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>A 2D vector.</summary>
    public struct Vector2 : IEquatable<Vector2>
    {
        /// <summary>Components.</summary>
        public float x, y;

        /// <summary>Makes a vector.</summary>
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        /// <summary>(0, 0).</summary>
        public static Vector2 zero => new Vector2(0, 0);
        /// <summary>(1, 1).</summary>
        public static Vector2 one => new Vector2(1, 1);

        /// <summary>Length.</summary>
        public float magnitude => MathF.Sqrt(x * x + y * y);
        /// <summary>Squared length.</summary>
        public float sqrMagnitude => x * x + y * y;

        /// <summary>Unit vector, or zero when too short.</summary>
        public Vector2 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        /// <summary>Distance between two points.</summary>
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        /// <summary>Dot product.</summary>
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>True when the squared distance is below 1e-10, as in the engine.</summary>
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);

        /// <inheritdoc/>
        public bool Equals(Vector2 o) => x.Equals(o.x) && y.Equals(o.y);
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(x, y);
        /// <inheritdoc/>
        public override string ToString() => ToString("F2");
        /// <summary>"(x, y)" with the given number format.</summary>
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>A 3D vector; +Y is up and +Z forward.</summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        /// <summary>Components.</summary>
        public float x, y, z;

        /// <summary>Makes a vector.</summary>
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        /// <summary>Makes a vector with z = 0.</summary>
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3 zero => new Vector3(0, 0, 0);
        /// <summary>(1, 1, 1).</summary>
        public static Vector3 one => new Vector3(1, 1, 1);
        /// <summary>(0, 1, 0).</summary>
        public static Vector3 up => new Vector3(0, 1, 0);
        /// <summary>(0, -1, 0).</summary>
        public static Vector3 down => new Vector3(0, -1, 0);
        /// <summary>(0, 0, 1).</summary>
        public static Vector3 forward => new Vector3(0, 0, 1);
        /// <summary>(0, 0, -1).</summary>
        public static Vector3 back => new Vector3(0, 0, -1);
        /// <summary>(1, 0, 0).</summary>
        public static Vector3 right => new Vector3(1, 0, 0);
        /// <summary>(-1, 0, 0).</summary>
        public static Vector3 left => new Vector3(-1, 0, 0);
        /// <summary>All components +infinity.</summary>
        public static Vector3 positiveInfinity => new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        /// <summary>All components -infinity.</summary>
        public static Vector3 negativeInfinity => new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

        /// <summary>Length.</summary>
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        /// <summary>Squared length.</summary>
        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>Unit vector, or zero when the length is 1e-5 or less.</summary>
        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        /// <summary>Makes this a unit vector (zero when too short).</summary>
        public void Normalize() => this = normalized;

        /// <summary>Distance between two points.</summary>
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>Dot product.</summary>
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        /// <summary>Cross product.</summary>
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        /// <summary>Lerp with t clamped to 0..1.</summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
        /// <summary>Component-wise max.</summary>
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        /// <summary>Component-wise min.</summary>
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        /// <summary>Component-wise product.</summary>
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>True when the squared distance is below 1e-10, as in the engine.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <inheritdoc/>
        public bool Equals(Vector3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        /// <inheritdoc/>
        public override string ToString() => ToString("F2");
        /// <summary>"(x, y, z)" with the given number format.</summary>
        public string ToString(string format)
        {
            var c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }

    /// <summary>A 4D vector.</summary>
    public struct Vector4 : IEquatable<Vector4>
    {
        /// <summary>Components.</summary>
        public float x, y, z, w;

        /// <summary>Makes a vector.</summary>
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>Component-wise product.</summary>
        public static Vector4 Scale(Vector4 a, Vector4 b) => new Vector4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);

        public static Vector4 operator *(Vector4 a, float d) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);
        public static Vector4 operator -(Vector4 a, Vector4 b) => new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        /// <summary>True when the squared distance is below 1e-10, as in the engine.</summary>
        public static bool operator ==(Vector4 a, Vector4 b)
        {
            var d = a - b;
            return d.x * d.x + d.y * d.y + d.z * d.z + d.w * d.w < 9.99999944E-11f;
        }
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        /// <inheritdoc/>
        public bool Equals(Vector4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Vector4 v && Equals(v);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        /// <inheritdoc/>
        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F2", c) + ", " + y.ToString("F2", c) + ", " + z.ToString("F2", c) + ", " + w.ToString("F2", c) + ")";
        }
    }

    /// <summary>A rotation.</summary>
    public struct Quaternion : IEquatable<Quaternion>
    {
        /// <summary>Components.</summary>
        public float x, y, z, w;

        /// <summary>Makes a quaternion.</summary>
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>No rotation.</summary>
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Rotation of angle degrees about an axis.</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        /// <summary>Rotation by z degrees about Z, then x about X, then y about Y.</summary>
        public static Quaternion Euler(float x, float y, float z)
            => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        /// <summary>See Euler(x, y, z).</summary>
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        /// <summary>The inverse rotation.</summary>
        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n > 0 ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
        }

        /// <summary>Dot product.</summary>
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        /// <summary>Angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
            return d > 0.999999f ? 0f : MathF.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        /// <summary>The shortest rotation turning one direction into another.</summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized;
            to = to.normalized;
            float d = Vector3.Dot(from, to);
            if (d >= 1f - 1e-6f) return identity;
            if (d <= -1f + 1e-6f)
            {
                var axis = Vector3.Cross(Vector3.right, from);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, from);
                return AngleAxis(180f, axis);
            }
            var c = Vector3.Cross(from, to);
            var q = new Quaternion(c.x, c.y, c.z, 1f + d);
            return Normalize(q);
        }

        /// <summary>Rotation whose +Z points along forward with +Y as near upwards as it can be.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            // A zero forward gives identity silently here, while Unity also logs "Look rotation
            // viewing vector is zero" to the console.
            if (f == Vector3.zero) return identity;
            var r = Vector3.Cross(upwards, f).normalized;
            if (r == Vector3.zero) return FromToRotation(Vector3.forward, f);
            var u = Vector3.Cross(f, r);
            // Rotation matrix columns are r, u, f.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float t = m00 + m11 + m22;
            Quaternion q;
            if (t > 0)
            {
                float s = MathF.Sqrt(t + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalize(q);
        }

        /// <summary>See LookRotation(forward, up).</summary>
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        static Quaternion Normalize(Quaternion q)
        {
            float n = MathF.Sqrt(Dot(q, q));
            return n > 0 ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : identity;
        }

        /// <summary>Composes rotations: b is applied first, then a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>Rotates a vector.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2, xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }

        /// <summary>True when the rotations are the same to within the engine's dot-product tolerance.</summary>
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        /// <inheritdoc/>
        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        /// <inheritdoc/>
        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F5", c) + ", " + y.ToString("F5", c) + ", " + z.ToString("F5", c) + ", " + w.ToString("F5", c) + ")";
        }
    }

    /// <summary>A 4x4 matrix; mRC is row R, column C; points are column vectors.</summary>
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        /// <summary>Elements.</summary>
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        /// <summary>The identity matrix.</summary>
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        /// <summary>Translation, then rotation, then scale, as one matrix (scale applied first to points).</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        /// <summary>A rotation matrix.</summary>
        public static Matrix4x4 Rotate(Quaternion q)
        {
            var x = q * Vector3.right;
            var y = q * Vector3.up;
            var z = q * Vector3.forward;
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z,
                m01 = y.x, m11 = y.y, m21 = y.z,
                m02 = z.x, m12 = z.y, m22 = z.z,
                m33 = 1,
            };
        }

        /// <summary>A scale matrix.</summary>
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1 };

        /// <summary>A translation matrix.</summary>
        public static Matrix4x4 Translate(Vector3 v) => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1, m03 = v.x, m13 = v.y, m23 = v.z };

        /// <summary>Transforms a point by the upper 3x4 part.</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>Transforms a point, dividing by w.</summary>
        public Vector3 MultiplyPoint(Vector3 p)
        {
            var v = MultiplyPoint3x4(p);
            float w = 1f / (m30 * p.x + m31 * p.y + m32 * p.z + m33);
            return new Vector3(v.x * w, v.y * w, v.z * w);
        }

        /// <summary>Transforms a direction (no translation).</summary>
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        /// <summary>The inverse matrix (zero when singular).</summary>
        public Matrix4x4 inverse
        {
            get
            {
                var n = new System.Numerics.Matrix4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
                if (!System.Numerics.Matrix4x4.Invert(n, out var i)) return new Matrix4x4();
                return new Matrix4x4
                {
                    m00 = i.M11, m01 = i.M12, m02 = i.M13, m03 = i.M14,
                    m10 = i.M21, m11 = i.M22, m12 = i.M23, m13 = i.M24,
                    m20 = i.M31, m21 = i.M32, m22 = i.M33, m23 = i.M34,
                    m30 = i.M41, m31 = i.M42, m32 = i.M43, m33 = i.M44,
                };
            }
        }

        /// <summary>Element access by row and column.</summary>
        public float this[int row, int column]
        {
            // This indexer only reads here, while Unity's also sets. A row or column outside 0..3
            // falls to the last row or column here. Unity instead forms the flat index row +
            // column * 4 and throws IndexOutOfRangeException only when that index is outside
            // 0..15. For example, row 5 and column 0 give m30 here but m11 in Unity.
            get => row switch
            {
                0 => column switch { 0 => m00, 1 => m01, 2 => m02, _ => m03 },
                1 => column switch { 0 => m10, 1 => m11, 2 => m12, _ => m13 },
                2 => column switch { 0 => m20, 1 => m21, 2 => m22, _ => m23 },
                _ => column switch { 0 => m30, 1 => m31, 2 => m32, _ => m33 },
            };
        }

        /// <summary>Matrix product: b is applied first, then a.</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            r.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20 + a.m03 * b.m30;
            r.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21 + a.m03 * b.m31;
            r.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22 + a.m03 * b.m32;
            r.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03 * b.m33;
            r.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20 + a.m13 * b.m30;
            r.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21 + a.m13 * b.m31;
            r.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22 + a.m13 * b.m32;
            r.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13 * b.m33;
            r.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20 + a.m23 * b.m30;
            r.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21 + a.m23 * b.m31;
            r.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22 + a.m23 * b.m32;
            r.m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23 * b.m33;
            r.m30 = a.m30 * b.m00 + a.m31 * b.m10 + a.m32 * b.m20 + a.m33 * b.m30;
            r.m31 = a.m30 * b.m01 + a.m31 * b.m11 + a.m32 * b.m21 + a.m33 * b.m31;
            r.m32 = a.m30 * b.m02 + a.m31 * b.m12 + a.m32 * b.m22 + a.m33 * b.m32;
            r.m33 = a.m30 * b.m03 + a.m31 * b.m13 + a.m32 * b.m23 + a.m33 * b.m33;
            return r;
        }

        /// <summary>Transforms a 4D vector.</summary>
        public static Vector4 operator *(Matrix4x4 a, Vector4 v) => new Vector4(
            a.m00 * v.x + a.m01 * v.y + a.m02 * v.z + a.m03 * v.w,
            a.m10 * v.x + a.m11 * v.y + a.m12 * v.z + a.m13 * v.w,
            a.m20 * v.x + a.m21 * v.y + a.m22 * v.z + a.m23 * v.w,
            a.m30 * v.x + a.m31 * v.y + a.m32 * v.z + a.m33 * v.w);

        /// <summary>Column-by-column approximate equality, as in the engine.</summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) =>
            new Vector4(a.m00, a.m10, a.m20, a.m30) == new Vector4(b.m00, b.m10, b.m20, b.m30) &&
            new Vector4(a.m01, a.m11, a.m21, a.m31) == new Vector4(b.m01, b.m11, b.m21, b.m31) &&
            new Vector4(a.m02, a.m12, a.m22, a.m32) == new Vector4(b.m02, b.m12, b.m22, b.m32) &&
            new Vector4(a.m03, a.m13, a.m23, a.m33) == new Vector4(b.m03, b.m13, b.m23, b.m33);
        /// <summary>
        /// Both Equals overloads below also use this approximate column test here, while Unity's
        /// Equals compares every element exactly.
        /// </summary>
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);

        /// <inheritdoc/>
        public bool Equals(Matrix4x4 o) => this == o;
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Matrix4x4 m && this == m;
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(m00, m11, m22, m03, m13, m23);
    }
}

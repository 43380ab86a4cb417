// Stand-in for the engine's maths helpers (Mathf, Random) and small value types (Color, Color32,
// Rect, Bounds, Plane), with the engine's meanings.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>Float maths with the engine's definitions.</summary>
    public struct Mathf
    {
        /// <summary>Pi.</summary>
        public const float PI = MathF.PI;
        /// <summary>Degrees to radians.</summary>
        public const float Deg2Rad = MathF.PI / 180f;
        /// <summary>Radians to degrees.</summary>
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Exp(float p) => MathF.Exp(p);
        public static float Log(float f) => MathF.Log(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        /// <summary>Rounds half to even, as the engine does.</summary>
        public static float Round(float f) => MathF.Round(f);
        /// <summary>Rounds half to even, as the engine does.</summary>
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        /// <summary>1 for zero and above, else -1.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        /// <summary>Largest of the values (0 for none).</summary>
        public static float Max(params float[] v)
        {
            if (v.Length == 0) return 0;
            float m = v[0];
            for (int i = 1; i < v.Length; i++) if (v[i] > m) m = v[i];
            return m;
        }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        /// <summary>Lerp with t clamped to 0..1.</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>Where v lies between a and b, clamped to 0..1 (0 when a equals b).</summary>
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        /// <summary>Hermite interpolation between from and to.</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        /// <summary>Wraps t into 0..length.</summary>
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        /// <summary>Shortest signed difference between two angles in degrees.</summary>
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }
        /// <summary>Lerp between angles in degrees, the short way round.</summary>
        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);
        /// <summary>Moves c towards t by at most d.</summary>
        public static float MoveTowards(float c, float t, float d) => MathF.Abs(t - c) <= d ? t : c + Sign(t - c) * d;
        /// <summary>MoveTowards for angles in degrees.</summary>
        public static float MoveTowardsAngle(float c, float t, float d)
        {
            float delta = DeltaAngle(c, t);
            if (-d < delta && delta < d) return t;
            return MoveTowards(c, c + delta, d);
        }

        static readonly byte[] Perm = MakePerm();

        static byte[] MakePerm()
        {
            var p = new byte[512];
            var r = new System.Random(0);
            var a = new byte[256];
            for (int i = 0; i < 256; i++) a[i] = (byte)i;
            for (int i = 255; i > 0; i--) { int j = r.Next(i + 1); (a[i], a[j]) = (a[j], a[i]); }
            for (int i = 0; i < 512; i++) p[i] = a[i & 255];
            return p;
        }

        static float Grad(int h, float x, float y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);

        /// <summary>Smooth 2D gradient noise, roughly 0..1 around 0.5.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)MathF.Floor(x) & 255, yi = (int)MathF.Floor(y) & 255;
            float xf = x - MathF.Floor(x), yf = y - MathF.Floor(y);
            float u = xf * xf * xf * (xf * (xf * 6 - 15) + 10), v = yf * yf * yf * (yf * (yf * 6 - 15) + 10);
            int aa = Perm[Perm[xi] + yi], ab = Perm[Perm[xi] + yi + 1], ba = Perm[Perm[xi + 1] + yi], bb = Perm[Perm[xi + 1] + yi + 1];
            float x1 = Grad(aa, xf, yf) + (Grad(ba, xf - 1, yf) - Grad(aa, xf, yf)) * u;
            float x2 = Grad(ab, xf, yf - 1) + (Grad(bb, xf - 1, yf - 1) - Grad(ab, xf, yf - 1)) * u;
            return Clamp01((x1 + (x2 - x1) * v) * 0.5f + 0.5f);
        }
    }

    /// <summary>The engine's shared random generator.</summary>
    public static class Random
    {
        static System.Random _r = new System.Random();

        /// <summary>Reseeds the generator.</summary>
        public static void InitState(int seed) => _r = new System.Random(seed);

        /// <summary>A float in 0..1 inclusive.</summary>
        public static float value => (float)_r.NextDouble();

        /// <summary>A float between min and max inclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int from min up to but not including max (min when they are equal).</summary>
        public static int Range(int minInclusive, int maxExclusive)
            => minInclusive < maxExclusive ? _r.Next(minInclusive, maxExclusive) : minInclusive > maxExclusive ? _r.Next(maxExclusive + 1, minInclusive + 1) : minInclusive;
    }

    /// <summary>A colour with float channels.</summary>
    public struct Color : IEquatable<Color>
    {
        /// <summary>Channels.</summary>
        public float r, g, b, a;

        /// <summary>An opaque colour.</summary>
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        /// <summary>A colour with alpha.</summary>
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1);
        public static Color gray => grey;
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color yellow => new Color(1, 0.92156863f, 0.015686275f, 1);
        public static Color clear => new Color(0, 0, 0, 0);

        /// <summary>Lerp with t clamped to 0..1.</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static bool operator ==(Color a, Color b) => (Vector4)a == (Vector4)b;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        /// <inheritdoc/>
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Color c && Equals(c);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <inheritdoc/>
        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return "RGBA(" + r.ToString("F3", c) + ", " + g.ToString("F3", c) + ", " + b.ToString("F3", c) + ", " + a.ToString("F3", c) + ")";
        }
    }

    /// <summary>A colour with byte channels.</summary>
    public struct Color32
    {
        /// <summary>Channels.</summary>
        public byte r, g, b, a;

        /// <summary>Makes a colour.</summary>
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        static byte ToByte(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    }

    /// <summary>A rectangle; y grows downwards in GUI space.</summary>
    public struct Rect : IEquatable<Rect>
    {
        /// <summary>Left, top, width and height.</summary>
        public float x, y, width, height;

        /// <summary>Makes a rectangle.</summary>
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        /// <summary>Left edge.</summary>
        public float xMin { get => x; set { width += x - value; x = value; } }
        /// <summary>Top edge.</summary>
        public float yMin { get => y; set { height += y - value; y = value; } }
        /// <summary>Right edge.</summary>
        public float xMax { get => x + width; set => width = value - x; }
        /// <summary>Bottom edge.</summary>
        public float yMax { get => y + height; set => height = value - y; }
        /// <summary>The centre.</summary>
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        /// <summary>True when the point is inside (right and bottom edges excluded).</summary>
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;

        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        /// <inheritdoc/>
        public bool Equals(Rect o) => this == o;
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Rect r && this == r;
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        /// <inheritdoc/>
        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return "(x:" + x.ToString("F2", c) + ", y:" + y.ToString("F2", c) + ", width:" + width.ToString("F2", c) + ", height:" + height.ToString("F2", c) + ")";
        }
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        /// <summary>Centre and half-size.</summary>
        public Vector3 center { get; set; }
        /// <summary>Half the size.</summary>
        public Vector3 extents { get; set; }

        /// <summary>A box from its centre and full size.</summary>
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        /// <summary>Full size.</summary>
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        /// <summary>Smallest corner.</summary>
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        /// <summary>Largest corner.</summary>
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }

        /// <summary>Sets the box from its corners.</summary>
        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        /// <summary>Grows the box to take in a point.</summary>
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));

        /// <summary>Grows the box to take in another box.</summary>
        public void Encapsulate(Bounds b)
        {
            Encapsulate(b.center - b.extents);
            Encapsulate(b.center + b.extents);
        }

        /// <summary>Squared distance from the box to a point (0 inside).</summary>
        public float SqrDistance(Vector3 p)
        {
            var lo = min;
            var hi = max;
            float dx = MathF.Max(0, MathF.Max(lo.x - p.x, p.x - hi.x));
            float dy = MathF.Max(0, MathF.Max(lo.y - p.y, p.y - hi.y));
            float dz = MathF.Max(0, MathF.Max(lo.z - p.z, p.z - hi.z));
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>True when the point is inside.</summary>
        public bool Contains(Vector3 p) => SqrDistance(p) == 0;

        /// <inheritdoc/>
        public override string ToString() => "Center: " + center + ", Extents: " + extents;
    }

    /// <summary>A plane: points p with Dot(normal, p) + distance = 0.</summary>
    public struct Plane
    {
        /// <summary>Unit normal.</summary>
        public Vector3 normal { get; set; }
        /// <summary>Signed distance of the origin.</summary>
        public float distance { get; set; }

        /// <summary>A plane from a normal and distance.</summary>
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }

        /// <summary>A plane from a normal and a point on it.</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }

        /// <summary>Signed distance of a point.</summary>
        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(normal, p) + distance;
    }
}

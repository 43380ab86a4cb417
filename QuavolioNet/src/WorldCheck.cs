using System;
using System.Text;
using Quavolio;
using Quavolio.Net;

namespace Quavolio.Net;

/// <summary>
/// A fingerprint of everything the world is built from. Run the client and the server
/// with the same seed and these must print the same - if a table depends on the machine
/// the numbers differ. Floating point is the trap, so every float is hashed by its exact
/// bits, in a deterministic order.
/// </summary>
public static class WorldCheck
{
    /// <summary>A hash of every table, one part per table.</summary>
    public static string Of(Terrain land,
        Rock[] rocks, Tree[] trees, Building[] buildings, (float X, float Z, float Y, float Yaw)[] walls,
        Moorland.Placed? moor, Farmland.Placed? farm, Place[]? places = null)
    {
        var sb = new StringBuilder();
        // Prints "name count:hash" with eight hex digits, so a length mismatch shows even when the
        // hash is unclear.
        void Part(string name, int count, uint sum) => sb.Append($"{name} {count}:{sum:x8} ");

        // Each part restarts from Start, so drift in one table shows only in its own part.
        uint h = Start;
        // Order-sensitive: both sides must walk each table in the same order.
        foreach (float f in land.Heights) h = Add(h, f);
        Part("heights", land.Heights.Length, h);

        h = Start;
        int rp = 0;
        foreach (var course in land.Rivers)
            foreach (var p in course) { h = Add(h, p.X); h = Add(h, p.Z); h = Add(h, p.Surface); rp++; }
        Part("rivers", rp, h);

        h = Start;
        int rn = 0;
        foreach (var drive in land.Roads)
            foreach (var n in drive) { h = Add(h, n.X); h = Add(h, n.Z); h = Add(h, n.Y); rn++; }
        Part("roads", rn, h);

        h = Start;
        foreach (var r in rocks) { h = Add(h, r.X); h = Add(h, r.Z); h = Add(h, r.Yaw); }
        Part("rocks", rocks.Length, h);

        h = Start;
        foreach (var t in trees) { h = Add(h, t.X); h = Add(h, t.Z); h = Add(h, t.Scale); }
        Part("trees", trees.Length, h);

        h = Start;
        foreach (var b in buildings) { h = Add(h, b.X); h = Add(h, b.Z); h = Add(h, b.Yaw); }
        Part("buildings", buildings.Length, h);

        // The places, when given.
        if (places != null)
        {
            h = Start;
            foreach (var p in places) { h = Add(h, p.X); h = Add(h, p.Z); h = Add(h, p.Y); h = Add(h, p.Yaw); }
            Part("places", places.Length, h);
        }

        h = Start;
        foreach (var w in walls) { h = Add(h, w.X); h = Add(h, w.Z); h = Add(h, w.Y); h = Add(h, w.Yaw); }
        Part("village walls", walls.Length, h);

        // The moor and the farmland, when given.
        if (moor != null)
        {
            h = Start;
            foreach (var w in moor.Walls) { h = Add(h, w.X); h = Add(h, w.Z); h = Add(h, w.Yaw); }
            Part("field walls", moor.Walls.Length, h);
            h = Start;
            foreach (var s in moor.Scatter) { h = Add(h, s.X); h = Add(h, s.Z); }
            Part("scatter", moor.Scatter.Length, h);
        }
        if (farm != null)
        {
            h = Start;
            foreach (var f in farm.Fences) { h = Add(h, f.X); h = Add(h, f.Z); h = Add(h, f.Yaw); }
            Part("fences", farm.Fences.Length, h);
            h = Start;
            foreach (var b in farm.Bales) { h = Add(h, b.X); h = Add(h, b.Z); }
            Part("bales", farm.Bales.Length, h);
            h = Start;
            foreach (var s in farm.Stands) { h = Add(h, s.X); h = Add(h, s.Z); }
            Part("stands", farm.Stands.Length, h);
            h = Start;
            foreach (var t in farm.Trees) { h = Add(h, t.X); h = Add(h, t.Z); }
            Part("field trees", farm.Trees.Length, h);
        }
        // Drops the space after the last part.
        return sb.ToString().TrimEnd();
    }

    /// <summary>A single number per primitive - the fast half of the same question.</summary>
    public static string Maths()
    {
        // One hash per primitive, so a mismatch points at the operation.
        uint a = Start, b = Start, c = Start, d = Start, e = Start, f = Start, g = Start, q = Start;
        const int N = 200_000;
        for (int i = 0; i < N; i++)
        {
            // Fixed inputs: x runs from 0.011 to about 74,000, and y from 1000 down to about 380.
            float x = i * 0.37f + 0.011f, y = 1000f - i * 0.0031f;
            float m = x * y;
            a = Add(a, m);
            b = Add(b, x * y + x * 0.3f - y / 7f);
            c = Add(c, MathF.Sqrt(x * x + y * y));
            d = Add(d, MathF.Sin(x) * MathF.Cos(y));
            e = Add(e, Noise.Perlin(x * 0.013f, y * 0.007f, 5));
            f = Add(f, Noise.Fbm(x / 70, y / 70, 17, 3, 0.5f, 2.03f));
            g = Add(g, Noise.Smoothstep(0.2f, 0.9f, x * 1e-5f));
            // t stays within 0 to about 0.74.
            float t = x * 1e-5f;
            q = Add(q, x + (y - x) * t);
        }
        return $"mul {a:x8} mix {b:x8} root {c:x8} sin {d:x8} perlin {e:x8} fbm {f:x8} step {g:x8} lerp {q:x8}";
    }

    /// <summary>Hash a float by its exact bits.</summary>
    private static uint Add(uint h, float v)
    {
        // Negative zero is written as zero.
        uint bits = (uint)BitConverter.ToInt32(BitConverter.GetBytes(v), 0);
        // +0 and -0 are equal as floats but differ in bits, so they are folded to hash alike. NaNs
        // are not folded, so differing NaN bits still show.
        if (bits == 0x80000000u) bits = 0;
        // The FNV-1a step on the whole 32-bit word rather than each byte; the multiply wraps
        // modulo 2^32.
        return (h ^ bits) * 16777619u;
    }

    private const uint Start = 2166136261u;       // FNV-1a, 32-bit
}

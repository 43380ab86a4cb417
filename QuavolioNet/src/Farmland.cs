using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavolio.Net;

/// <summary>
/// World facts for the lowland around the farms -- derived from what is already in the world
/// (terrain, buildings, trees, moor scatter), so both sides build it identically from the seed:
/// fences along the wood's edge, paddocks by the barns, hay bales, stands at the wood's edge
/// and lone field trees.
/// </summary>
public static class Farmland
{
    /// <summary>The wood's own resolution.</summary>
    const int WoodDim = 512;

    /// <summary>A fence's own scale -- one section.</summary>
    public const float FenceSection = 3f;

    public const float FenceHeight = 1.15f;

    public const float FenceThickness = 0.15f;

    const float Tau = 6.2831855f;

    const float WoodCell = 16f;

    const float EdgeLevel = 0.8f;

    public static Placed Place(Terrain land, Building[] buildings, Tree[] trees,
        Moorland.Placed moor)
    {
        // Every step below reads and takes ground through this context. The order of the steps
        // decides which feature wins contested ground, so reordering them changes the world both
        // sides build.
        var c = new Context(land, buildings, trees, moor);

        // ---- FIELD EDGE FENCING: the wood's own boundary contours (taken). ----
        var edges = WoodEdges(c);
        var fences = new List<(float, float, float, float)>();
        EdgeFences(c, edges, fences);

        // ---- PADDOCKS: railed pens beside the barns, with one gate. ----
        Paddocks(c, fences);

        // ---- HAY: rows of bales along the barns and loose groups in the
        // meadow near the farms (taken). ----
        var bales = new List<HayBale>();
        Bales(c, bales);

        // ---- TREE STANDS: ladders and platforms at the wood's own edge,
        // facing out of the wood. ----
        var stands = new List<Stand>();
        Stands(c, edges, stands);

        // ---- FIELD TREES: lone trees in the open fields, away from the wood. ----
        var fieldTrees = new List<FieldTree>();
        FieldTrees(c, fieldTrees);

        var placed = new Placed
        {
            Fences = fences.ToArray(),
            Bales = bales.ToArray(),
            Stands = stands.ToArray(),
            Trees = fieldTrees.ToArray()
        };
        // Find returns -1 until the stand grid is built.
        placed.Index();
        return placed;
    }

    /// <summary>
    /// Where THE WOOD'S OWN EDGE runs -- the contours of the same forest the trees are
    /// scattered from. Marching squares over the smoothed density grid at the edge level,
    /// each crossing interpolated between the centres of the two cells that straddle it,
    /// linked into polylines and smoothed.
    /// </summary>
    static List<List<(float x, float z)>> WoodEdges(Context c)
    {
        var n = WoodDim;
        var w = c.Wood;
        var links = new Dictionary<int, (int, int)>();
        var at = new Dictionary<int, (float, float)>();
        (float, float) Node(int i, int j) => ((i + 0.5f) * WoodCell, (j + 0.5f) * WoodCell);
        // Each grid node owns two cell sides, the one along X (even id) and the one along Z (odd
        // id). A side is keyed by its lower-index end, so the two squares that share a side
        // produce the same id, and their segments join there.
        int Side(int bx, int by, bool alongZ) => (by * n + bx) * 2 + (alongZ ? 1 : 0);

        int Cross(int i0, int j0, int i1, int j1, bool alongZ)
        {
            var id = Side(i0, j0, alongZ);
            if (!at.ContainsKey(id))
            {
                var c0 = w[j0 * n + i0];
                var c1 = w[j1 * n + i1];
                // Cross is only called where one end is above EdgeLevel and the other is not, so
                // c0 and c1 differ and the division is finite. For example, c0 0.5 and c1 1.1 give
                // t 0.5, halfway between the two cell centres.
                var t = Math.Clamp((EdgeLevel - c0) / (c1 - c0), 0f, 1f);
                var a = Node(i0, j0);
                var b = Node(i1, j1);
                at[id] = (a.Item1 + (b.Item1 - a.Item1) * t, a.Item2 + (b.Item2 - a.Item2) * t);
            }
            return id;
        }

        void Link(int a, int b)
        {
            // A crossing lies on at most two squares, so it gets at most two neighbours. The first
            // link fills Item1 and leaves -1 to mark an open end; the second link fills Item2.
            links[a] = links.TryGetValue(a, out var l) ? (l.Item1, b) : (b, -1);
            links[b] = links.TryGetValue(b, out var m) ? (m.Item1, a) : (a, -1);
        }

        for (var j = 0; j < n - 1; j++)
            for (var i = 0; i < n - 1; i++)
            {
                var A = w[j * n + i] > EdgeLevel;
                var B = w[j * n + i + 1] > EdgeLevel;
                var C = w[(j + 1) * n + i] > EdgeLevel;
                var D = w[(j + 1) * n + i + 1] > EdgeLevel;
                var hits = new List<int>(4);
                if (A != B) hits.Add(Cross(i, j, i + 1, j, false));
                if (B != D) hits.Add(Cross(i + 1, j, i + 1, j + 1, true));
                if (C != D) hits.Add(Cross(i, j + 1, i + 1, j + 1, false));
                if (A != C) hits.Add(Cross(i, j, i, j + 1, true));
                // Hits are collected in the order bottom, right, top, left. A saddle with all four
                // sides crossed is always paired bottom-right and top-left, whatever the centre
                // value.
                if (hits.Count == 2) Link(hits[0], hits[1]);
                else if (hits.Count == 4) { Link(hits[0], hits[1]); Link(hits[2], hits[3]); }
            }

        var edges = new List<List<(float, float)>>();
        var used = new HashSet<int>();
        foreach (var start in links.Keys)
        {
            if (used.Contains(start)) continue;
            var p = -1;
            var q = start;
            // Walk back to an open end (next is -1) or, on a closed loop, to the node before
            // start, so the line below can be collected from one end in a single pass.
            while (true)
            {
                var (a, b) = links[q];
                var next = a != p ? a : b;
                if (next < 0 || next == start) break;
                p = q;
                q = next;
            }
            var line = new List<(float, float)>();
            p = -1;
            var first = q;
            // used.Add fails on a revisit. That ends a closed loop after one lap and keeps each
            // crossing in only one line.
            while (q >= 0 && used.Add(q))
            {
                line.Add(at[q]);
                var (a, b) = links[q];
                var next = a != p ? a : b;
                p = q;
                q = next;
            }
            // Repeats the first point so a closed contour ends where it started.
            if (q == first && line.Count > 2) line.Add(at[first]);
            if (line.Count >= 2) edges.Add(Smooth(line));
        }
        return edges;
    }

    static List<(float, float)> Smooth(List<(float, float)> p)
    {
        // One pass of corner cutting. Each span yields points at a quarter and three quarters of
        // its length, and the ends are kept, so n points become 2n; 3 points give 6.
        if (p.Count < 3) return p;
        var o = new List<(float, float)> { p[0] };
        for (var i = 0; i + 1 < p.Count; i++)
        {
            o.Add((p[i].Item1 * 0.75f + p[i + 1].Item1 * 0.25f,
                   p[i].Item2 * 0.75f + p[i + 1].Item2 * 0.25f));
            o.Add((p[i].Item1 * 0.25f + p[i + 1].Item1 * 0.75f,
                   p[i].Item2 * 0.25f + p[i + 1].Item2 * 0.75f));
        }
        o.Add(p[p.Count - 1]);
        return o;
    }

    static float Length(List<(float, float)> line)
    {
        var L = 0f;
        for (var i = 0; i + 1 < line.Count; i++)
            L += Dist(line[i].Item1, line[i].Item2, line[i + 1].Item1, line[i + 1].Item2);
        return L;
    }

    static float Dist(float x0, float z0, float x1, float z1) =>
        MathF.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));

    /// <summary>Every <paramref name="step"/> m along a polyline with its own direction per span.</summary>
    static IEnumerable<(float x, float z, float dx, float dz)> Along(List<(float, float)> line, float step)
    {
        var acc = 0f;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var sl = Dist(line[i].Item1, line[i].Item2, line[i + 1].Item1, line[i + 1].Item2);
            // Skips spans too short to divide by.
            if (sl < 1e-4f) continue;
            var dx = (line[i + 1].Item1 - line[i].Item1) / sl;
            var dz = (line[i + 1].Item2 - line[i].Item2) / sl;
            var t = acc;
            while (t < sl)
            {
                yield return (line[i].Item1 + dx * t, line[i].Item2 + dz * t, dx, dz);
                t += step;
            }
            // Carries the leftover distance into the next span, so samples stay step apart along
            // the whole length. A 4 m span at step 3 gives samples at 0 and 3 m, and the next span
            // starts 2 m in.
            acc = t - sl;
        }
    }

    /// <summary>
    /// Matches the rotation in Local and Covers: with this yaw, a solid's L axis runs along (cos
    /// yaw, -sin yaw), which is along the segment.
    /// </summary>
    static float FenceYaw(float dx, float dz) => MathF.Atan2(-dz, dx);

    /// <summary>Local pen coordinates around a building to world coordinates.</summary>
    static (float, float) Local(float cs, float sn, float ox, float oz, float lx, float lz) =>
        (ox + lx * cs + lz * sn, oz - lx * sn + lz * cs);

    /// <summary>A fence on the segment only if the ground under it is plain enough to walk --
    /// measured along the fence, endpoints included, at its own section scale.</summary>
    static bool TryFence(Context c, float x0, float z0, float x1, float z1,
        out (float, float, float, float) f)
    {
        var yaw = FenceYaw(x1 - x0, z1 - z0);
        // f must be assigned before any early return. Its height is the ground at the midpoint.
        f = ((x0 + x1) / 2f, (z0 + z1) / 2f,
            c.Land.Height((x0 + x1) / 2f, (z0 + z1) / 2f), yaw);
        if (MathF.Abs(c.Land.Height(x0, z0) - c.Land.Height(x1, z1)) > 1.2f) return false;

        // Twelve sample points, with t running from 0 to 1 inclusive.
        const int n = 11;
        for (var i = 0; i <= n; i++)
        {
            var t = i / (float)n;
            if (!c.Free(x0 + (x1 - x0) * t, z0 + (z1 - z0) * t, 0.25f, roadGap: 1f, slope: 0.6f))
                return false;
        }
        return true;
    }

    /// <summary>Mark a fence section's ground as taken.</summary>
    static void TakeFence(Context c, (float, float, float, float) f) =>
        c.Take(new Solid { X = f.Item1, Z = f.Item2, Yaw = f.Item4, L = FenceSection, W = FenceThickness });

    // ---- FIELD EDGE FENCING: the fences follow the wood's own edge near the
    // farms, in runs of at least four sections, broken by gaps at random
    // intervals and wherever the ground refuses a section. ----
    static void EdgeFences(Context c, List<List<(float, float)>> edges,
        List<(float, float, float, float)> fences)
    {
        var serial = 0;
        foreach (var edge in edges)
        {
            if (Length(edge) < 300f) continue;
            var path = new List<(float, float)>();
            // Samples every 3 m, the fence's own section length, so each consecutive pair of
            // samples is one section. The pair is shorter where the edge bends.
            foreach (var (x, z, _, _) in Along(edge, 3f)) path.Add((x, z));
            // Gaps come over the WHOLE edge: a wall without gaps is not a field
            // fence, it is a perimeter.
            var pending = new List<(float, float, float, float)>();
            // Sections are taken only here, after the whole run has been tested. A taken section
            // covers the start point of the next one, so taking each section at once would refuse
            // its neighbour. Runs under four sections are dropped and never taken.
            void Flush()
            {
                if (pending.Count >= 4)
                    foreach (var f in pending) { fences.Add(f); TakeFence(c, f); }
                pending.Clear();
            }

            var runN = 0;
            var gapEvery = 0;
            for (var i = 0; i + 1 < path.Count; i++)
            {
                var (x0, z0) = path[i];
                var (x1, z1) = path[i + 1];
                var mx = (x0 + x1) / 2f;
                var mz = (z0 + z1) / 2f;

                // Only near the farms, and only where the field noise allows.
                if (c.FarmDistance(mx, mz) >= 1100f ||
                    Noise.Fbm(mx / 350f, mz / 350f, c.S + 901, 2, 0.5f, 2.03f) <= -0.08f)
                {
                    Flush();
                    continue;
                }
                if (runN == 0) gapEvery = 10 + (int)(Noise.Random01(serial, i, c.S + 902) * 18f);
                // Reaching gapEvery skips one section, which becomes the gap. serial then moves
                // on, so the next run rolls a new gap length. gapEvery is 10 plus up to 18
                // sections.
                if (++runN >= gapEvery) { runN = 0; serial++; Flush(); continue; }
                if (TryFence(c, x0, z0, x1, z1, out var f)) pending.Add(f);
                else { Flush(); runN = 0; }
            }
            Flush();
        }
    }

    // ---- PADDOCKS: a railed pen beside most barns outside the towns, on one of
    // the barn's four sides, on ground that is even, free and clear of every
    // other building. The rails are taken; the enclosed ground stays open. ----
    static void Paddocks(Context c, List<(float, float, float, float)> fences)
    {
        // Barns within 70 m of a town get no paddock.
        var towns = TestLayout.Towns(c.Land.Seed);
        for (var n = 0; n < c.Buildings.Length; n++)
        {
            var b = c.Buildings[n];
            if (b.Kind != BuildingKind.Barn) continue;
            var inTown = false;
            foreach (var p in towns)
                if (Dist(b.X, b.Z, p.Item1, p.Item2) < 70f) inTown = true;
            if (inTown) continue;
            if (Noise.Random01(n, 0, c.S + 911) > 0.8f) continue;
            // Pen sides in sections: half gives 6 to 10 along the barn's X and side gives 5 to 8
            // along its Z, so the pen is 18 to 30 m by 15 to 24 m.
            var half = 6 + (int)(Noise.Random01(n, 1, c.S + 911) * 5f);
            var side = 5 + (int)(Noise.Random01(n, 2, c.S + 911) * 4f);
            var length = half * 3f;
            var depth = side * 3f;
            var cs = MathF.Cos(b.Yaw);
            var sn = MathF.Sin(b.Yaw);
            var first = (int)(Noise.Random01(n, 3, c.S + 911) * 4f);
            // The four sides are tried in turn, starting from a keyed side. The first one that
            // passes is built, and the break skips the rest.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var pick = (first + attempt) % 4;
                var local = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }[pick];
                // The pen's centre in the barn's local frame, on the chosen side, with 4 m between
                // the barn wall and the pen. Only one of cx and cz is non-zero.
                var cx = local.Item1 * (b.Size.Item1 / 2f + 4f + length / 2f);
                var cz = local.Item2 * (b.Size.Item2 / 2f + 4f + depth / 2f);
                var corners = new[]
                {
                    (cx - length / 2f, cz - depth / 2f), (cx + length / 2f, cz - depth / 2f),
                    (cx + length / 2f, cz + depth / 2f), (cx - length / 2f, cz + depth / 2f)
                };
                var min = float.MaxValue;
                var max = float.MinValue;
                foreach (var (lx, lz) in corners)
                {
                    var (wx, wz) = Local(cs, sn, b.X, b.Z, lx, lz);
                    var h = c.Land.Height(wx, wz);
                    min = Math.Min(min, h);
                    max = Math.Max(max, h);
                }
                var (gx, gz) = Local(cs, sn, b.X, b.Z, cx, cz);
                if (max - min > 4f || !c.Free(gx, gz, 1f, roadGap: 2f, slope: 0.45f)) continue;
                // Clear of every other building.
                var clear = true;
                for (var k = 0; k < c.Buildings.Length && clear; k++)
                {
                    if (k == n) continue;
                    var o = c.Buildings[k];
                    var dx = o.X - b.X;
                    var dz = o.Z - b.Z;
                    // Inverse of Local: this puts the other building's centre in this barn's
                    // frame. The other building is treated as a square of its larger size plus 2
                    // m.
                    var lx = dx * cs - dz * sn;
                    var lz = dx * sn + dz * cs;
                    var reach = Math.Max(o.Size.Item1, o.Size.Item2) / 2f + 2f;
                    if (Math.Abs(lx - cx) < length / 2f + reach && Math.Abs(lz - cz) < depth / 2f + reach)
                        clear = false;
                }
                if (!clear) continue;
                // The gate is in the side that faces the barn.
                var gate = (local.Item1, local.Item2) switch
                {
                    (-1, 0) => 1, (1, 0) => 3, (0, -1) => 2, _ => 0
                };
                // Rails three metres apart; the gate is the one rail left out half-way
                // along the gate side.
                var passed = new List<(float, float, float, float)>();
                var refused = 0;
                var rails = 0;
                for (var k = 0; k < 4; k++)
                {
                    var (ax, az) = corners[k];
                    var (bx, bz) = corners[(k + 1) % 4];
                    // Rails divide each side evenly, so they are close to 3 m but not exactly. An
                    // 18 m side gives 6 rails, and the gate replaces rail 3.
                    var count = (int)MathF.Round(Dist(ax, az, bx, bz) / 3f);
                    for (var i = 0; i < count; i++)
                    {
                        if (k == gate && i == count / 2) continue;
                        rails++;
                        var (x0, z0) = Local(cs, sn, b.X, b.Z,
                            ax + (bx - ax) * i / count, az + (bz - az) * i / count);
                        var (x1, z1) = Local(cs, sn, b.X, b.Z,
                            ax + (bx - ax) * (i + 1) / count, az + (bz - az) * (i + 1) / count);
                        // Rails are tested here but not taken, so rails of the same pen never
                        // refuse each other. A pen that fails therefore leaves no ground taken for
                        // the next side to trip on.
                        if (TryFence(c, x0, z0, x1, z1, out var f)) passed.Add(f);
                        else refused++;
                    }
                }
                // A paddock with more than a tenth of its rails refused is not built.
                if (refused > rails / 10) continue;
                // A rail is taken only where a neighbouring rail took, so no orphan
                // rail stands alone.
                foreach (var f in passed)
                {
                    // Neighbouring rail centres sit about 3 m apart, or about 2.1 m across a
                    // corner, so 3.5 m finds a neighbour on the same side or round the corner.
                    var kept = passed.Any(o => !o.Equals(f) &&
                        Dist(f.Item1, f.Item2, o.Item1, o.Item2) < 3.5f);
                    if (!kept) continue;
                    fences.Add(f);
                    TakeFence(c, f);
                }
                break;
            }
        }
    }

    /// <summary>A bale where the ground is free; it is taken. It is tried as a circle of its half
    /// length, 0.6 m, so a partner 1.6 or 1.75 m off and the next bale of a row 1.7 m on can rest
    /// against it.</summary>
    static bool TryBale(Context c, float x, float z, float yaw, List<HayBale> bales)
    {
        if (!c.Free(x, z, 0.6f, roadGap: 2f, slope: 0.3f)) return false;
        bales.Add(new HayBale { X = x, Z = z, Y = c.Land.Height(x, z), Yaw = yaw });
        c.Take(new Solid { X = x, Z = z, Yaw = yaw, L = 1.2f, W = 1.5f });
        return true;
    }

    // ---- HAY: rolled bales in a row along one long side of many barns, and
    // small loose groups in the meadow near the farms. Bales are taken. ----
    static void Bales(Context c, List<HayBale> bales)
    {
        // A row of bales just outside one long side of the barn.
        for (var n = 0; n < c.Buildings.Length; n++)
        {
            var b = c.Buildings[n];
            if (b.Kind != BuildingKind.Barn || Noise.Random01(n, 0, c.S + 921) > 0.65f) continue;
            var cs = MathF.Cos(b.Yaw);
            var sn = MathF.Sin(b.Yaw);
            var count = 2 + (int)(Noise.Random01(n, 1, c.S + 921) * 5f);
            // A keyed roll picks one of the two walls across the barn's Z.
            var zoff = (Noise.Random01(n, 2, c.S + 921) < 0.5f ? -1 : 1) *
                (b.Size.Item2 / 2f + 1.6f);
            // Centres the row on the barn: 3 bales sit at -1.7, 0 and 1.7 m along the barn's X.
            var start = -(count - 1) * 0.85f;
            for (var i = 0; i < count; i++)
            {
                var xoff = start + i * 1.7f;
                TryBale(c, b.X + xoff * cs + zoff * sn, b.Z - xoff * sn + zoff * cs,
                    b.Yaw + MathF.PI / 2f + (Noise.Random01(n, 10 + i, c.S + 921) - 0.5f) * 0.3f, bales);
            }
        }

        // 85 cells of 96 m cover 8160 m, inside the 8192 m square that all these grids span.
        const int Grid = 85;
        for (var gz = 0; gz < Grid; gz++)
            for (var gx = 0; gx < Grid; gx++)
            {
                // One keyed roll per 96 m cell says whether a group is tried there;
                // the group stands only where the ground is meadow.
                if (Noise.Random01(gx, gz, c.S + 931) > 0.3f) continue;
                var bx = (gx + 0.2f + 0.6f * Noise.Random01(gx, gz, c.S + 932)) * 96f;
                var bz = (gz + 0.2f + 0.6f * Noise.Random01(gx, gz, c.S + 933)) * 96f;
                if (c.WoodAt(bx, bz) > 0.05f) continue;                 // inside/near the wood
                if (c.FarmDistance(bx, bz) > 1000f) continue;           // cut near the farms
                if (!Meadow(c, bx, bz)) continue;
                var group = 3 + (int)(Noise.Random01(gx, gz, c.S + 935) * 6f);
                for (var i = 0; i < group; i++)
                {
                    // Keyed by gx*31+i, so each bale in a group (at most 8) gets its own roll.
                    var ang = Noise.Random01(gx * 31 + i, gz, c.S + 936) * Tau;
                    // The 0.7 power pushes bales toward the outer part of the 22 m circle.
                    var dist = 22f * MathF.Pow(Noise.Random01(gx * 31 + i, gz, c.S + 937), 0.7f);
                    var x = bx + MathF.Cos(ang) * dist;
                    var z = bz + MathF.Sin(ang) * dist;
                    if (c.WoodAt(x, z) > 0.1f || !Meadow(c, x, z)) continue;
                    var yaw = Noise.Random01(gx * 31 + i, gz, c.S + 938) * Tau;
                    if (!TryBale(c, x, z, yaw, bales)) continue;
                    // A bale often rests beside another.
                    var split = Noise.Random01(gx * 31 + i, gz, c.S + 939);
                    // Below 0.12 the partner sits 1.6 m along the bale's own axis; from 0.12 to
                    // 0.25 it sits 1.75 m across it. Its yaw is turned by up to about 0.1 rad
                    // either way.
                    if (split < 0.25f)
                    {
                        var side = split < 0.12f ? 1.6f : 1.75f;
                        var sideYaw = split < 0.12f ? yaw : yaw + MathF.PI / 2f;
                        TryBale(c, x + MathF.Cos(sideYaw) * side, z - MathF.Sin(sideYaw) * side,
                            yaw + (split - 0.12f) * 0.8f, bales);
                    }
                }
            }
    }

    /// <summary>
    /// Meadow at one point: flat and low enough to stand a bale, and grassy enough.
    /// </summary>
    static bool Meadow(Context c, float x, float z)
    {
        if (c.Land.Slope(x, z) > 0.25f || c.Land.Height(x, z) > 160f) return false;
        var cover = c.Land.Cover;
        // Without a cover map, every flat, low point counts as meadow. Bracken counts half, so
        // grass 0.2 with bracken 0.3 just reaches 0.35.
        return cover == null || cover.Amount(CoverKind.Grass, x, z) +
            0.5f * cover.Amount(CoverKind.Bracken, x, z) >= 0.35f;
    }

    // ---- TREE STANDS: every 45 m along each long wood edge, a keyed roll may
    // put a stand 3 m out of the wood, facing away from it, where the wood is
    // dense 30 m behind, the ground fits and no other stand is within 260 m.
    // Its solids and ladder foot are taken. ----
    static void Stands(Context c, List<List<(float x, float z)>> edges, List<Stand> stands)
    {
        // The centres of the stands already placed -- 260 m of each keeps the
        // lines from crowding.
        var grid = new Dictionary<(int, int), List<(float x, float z)>>();
        // The search radius equals the cell size, so any stand within 260 m lies in the point's
        // cell or one of its eight neighbours.
        bool Room(float x, float z)
        {
            var bx = (int)(x / 260f);
            var bz = (int)(z / 260f);
            for (var j = -1; j <= 1; j++)
                for (var i = -1; i <= 1; i++)
                    if (grid.TryGetValue((bx + i, bz + j), out var l))
                        foreach (var (px, pz) in l)
                            if (Dist(x, z, px, pz) < 260f) return false;
            return true;
        }

        var serial = 0;
        foreach (var edge in edges)
        {
            // serial counts every edge, skipped or not, so each edge's rolls depend only on its
            // place in the list.
            serial++;
            if (Length(edge) < 500f) continue;
            var probe = 0;
            var walk = Along(edge, 45f).ToList();
            foreach (var (px, pz, _, _) in walk)
            {
                probe++;
                if (Noise.Random01(serial, probe, c.S + 941) > 0.4f || !Room(px, pz)) continue;
                // The wood's gradient across the edge.
                var gx = c.WoodAt(px + 8f, pz) - c.WoodAt(px - 8f, pz);
                var gz = c.WoodAt(px, pz + 8f) - c.WoodAt(px, pz - 8f);
                var gl = MathF.Sqrt(gx * gx + gz * gz);
                if (gl < 1e-3f) continue;
                var sx = -gx / gl; // out of the wood
                var sz = -gz / gl;
                var stand = new Stand { X = px + sx * 3f, Z = pz + sz * 3f,
                    Yaw = MathF.Atan2(sx, sz) };
                // Wood holds mean tree counts per 16 m cell, so this asks for at least two trees
                // per cell on average, 30 m inside.
                if (c.WoodAt(px - sx * 30f, pz - sz * 30f) < 2f) continue;
                if (!Fits(c, ref stand)) continue;
                stands.Add(stand);
                var solids = new List<Solid>();
                stand.AddSolids(solids);
                foreach (var s in solids) c.Take(s);
                var (fx, fz) = stand.Foot;
                // Keeps the ladder foot clear, so nothing placed later lands on it.
                c.Take(fx, fz, 0.5f);
                (grid.TryGetValue((((int)(stand.X / 260f), (int)(stand.Z / 260f))), out var l)
                    ? l : (grid[((int)(stand.X / 260f), (int)(stand.Z / 260f))] = new())).Add((stand.X, stand.Z));
            }
        }
    }

    /// <summary>
    /// A stand on the ground under it: the ladder line level and free, the platform
    /// footprint free and not far above or below it, and no obstacle at its centre.
    /// The stand's Y is the lowest ground along the ladder line.
    /// </summary>
    static bool Fits(Context c, ref Stand s)
    {
        var floor = float.MaxValue;
        var high = float.MinValue;
        // Along the ladder's treads, three points across.
        for (var t = -1; t < 23; t++)
        {
            var tz = t < 0 ? -5.97f : Stand.TreadZ(t);
            for (var sx = -0.4f; sx <= 0.41f; sx += 0.4f)
            {
                var (x, z) = s.ToWorld(sx, tz);
                var y = c.Land.Height(x, z);
                floor = MathF.Min(floor, y);
                high = MathF.Max(high, y);
                if (!c.Free(x, z, 0.45f, roadGap: 4f, slope: 0.5f)) return false;
            }
        }
        // The whole ladder line must sit within 0.25 m of level.
        if (high - floor > 0.25f) return false;
        var minY = float.MaxValue;
        var maxY = float.MinValue;
        // A 5 by 5 grid at 0.7 m spacing over the platform's ±1.4 m footprint.
        for (var by = -1.4f; by <= 1.41f; by += 0.7f)
            for (var bx = -1.4f; bx <= 1.41f; bx += 0.7f)
            {
                var (x, z) = s.ToWorld(bx, by);
                var y = c.Land.Height(x, z);
                minY = MathF.Min(minY, y);
                maxY = MathF.Max(maxY, y);
                if (!c.Free(x, z, 0.4f, roadGap: 4f, slope: 0.5f)) return false;
            }
        // Platform ground may rise at most 1.2 m above the ladder's lowest ground, or drop at most
        // 0.6 m below it.
        if (maxY - floor > 1.2f || minY < floor - 0.6f) return false;
        if (c.Land.Obstacles.Hit(s.X, s.Z, 2.5f)) return false;
        // Y is written only when the stand fits.
        s.Y = floor;
        return true;
    }

    // ---- FIELD TREES: a keyed scan of 128 m cells; a tree stands at moderate
    // height, well away from the wood, on free ground, 90 m from any other
    // field tree and 30 m from any building. Its trunk is taken. ----
    const int TreeDim = 64;

    static void FieldTrees(Context c, List<FieldTree> trees)
    {
        var treeSpots = new List<(float, float)>();
        for (var j = 0; j < TreeDim; j++)
            for (var i = 0; i < TreeDim; i++)
            {
                // Cells are scanned row by row and each accepted tree joins treeSpots, so where two
                // trees would be under 90 m apart, the earlier cell wins.
                if (Noise.Random01(i, j, c.S + 951) > 0.16f) continue;
                var x = (i + Noise.Random01(i, j, c.S + 952)) * 128f;
                var z = (j + Noise.Random01(i, j, c.S + 953)) * 128f;
                var h = c.Land.Height(x, z);
                if (h < 8f || h > 200f) continue;
                // None within 40 m of the wood in any direction.
                var clearOfWood = true;
                // Eight probes on a 40 m ring, one every 45 degrees.
                for (var k = 0; k < 8 && clearOfWood; k++)
                {
                    var a = k * Tau / 8f;
                    if (c.WoodAt(x + MathF.Cos(a) * 40f, z + MathF.Sin(a) * 40f) > 0.15f) clearOfWood = false;
                }
                if (!clearOfWood) continue;
                if (c.WoodAt(x, z) > 0.02f || !c.Free(x, z, 3f, roadGap: 10f, slope: 0.35f)) continue;
                var free = true;
                foreach (var (px, pz) in treeSpots)
                    if (Dist(x, z, px, pz) < 90f) { free = false; break; }
                foreach (var b in c.Buildings)
                    if (Dist(x, z, b.X, b.Z) < 30f) { free = false; break; }
                if (!free) continue;
                var tree = new FieldTree
                {
                    X = x,
                    Z = z,
                    Y = h,
                    Yaw = Noise.Random01(i, j, c.S + 954) * Tau,
                    Scale = 0.8f + 0.5f * Noise.Random01(i, j, c.S + 955)
                };
                trees.Add(tree);
                treeSpots.Add((x, z));
                c.Take(x, z, tree.TrunkRadius + 0.5f);
            }
    }

    /// <summary>
    /// Everything the farmland lays down, with a stand index for the ladder and deck
    /// queries and the solids the mover collides with.
    /// </summary>
    public sealed class Placed
    {
        /// <summary>Fence sections: centre, ground height, yaw.</summary>
        public (float X, float Z, float Y, float Yaw)[] Fences;

        public HayBale[] Bales;

        public Stand[] Stands;

        public FieldTree[] Trees;

        const float StandCell = 64f;

        List<int>[] StandGrid;

        internal void Index()
        {
            StandGrid = new List<int>[StandDim * StandDim];
            for (var i = 0; i < Stands.Length; i++)
            {
                // Stands outside the grid are clamped into its border cells, the same clamp Find
                // uses.
                var gx = Math.Clamp((int)(Stands[i].X / StandCell), 0, StandDim - 1);
                var gz = Math.Clamp((int)(Stands[i].Z / StandCell), 0, StandDim - 1);
                var idx = gz * StandDim + gx;
                (StandGrid[idx] ?? (StandGrid[idx] = new List<int>())).Add(i);
            }
        }

        /// <summary>The stand grid: 128*128 cells of 64 m; a lookup searches the
        /// point's cell and its neighbours.</summary>
        const int StandDim = 128;

        /// <summary>
        /// Returns the first stand in cell order that holds the point, not the nearest one.
        /// </summary>
        int Find(float x, float z, float y, bool deck)
        {
            if (StandGrid == null) return -1;
            var gx = Math.Clamp((int)(x / StandCell), 0, StandDim - 1);
            var gz = Math.Clamp((int)(z / StandCell), 0, StandDim - 1);
            for (var j = Math.Max(0, gz - 1); j <= Math.Min(StandDim - 1, gz + 1); j++)
                for (var i = Math.Max(0, gx - 1); i <= Math.Min(StandDim - 1, gx + 1); i++)
                {
                    var cell = StandGrid[j * StandDim + i];
                    if (cell == null) continue;
                    foreach (var s in cell)
                        if (deck ? Stands[s].OnDeck(x, z, y) : Stands[s].OnLadder(x, z, y))
                            return s;
                }
            return -1;
        }

        /// <summary>The stand whose platform holds the point, else -1.</summary>
        public int DeckAt(float x, float z, float y) => Find(x, z, y, true);

        /// <summary>The stand whose ladder holds the point, else -1.</summary>
        public int LadderAt(float x, float z, float y) => Find(x, z, y, false);

        public bool OnLadder(float x, float z, float y) => LadderAt(x, z, y) >= 0;

        /// <summary>
        /// The next point a walker heads for when going to or from a stand's deck: on a
        /// ladder, the top when the target is that deck, a side step below the deck,
        /// else the foot; on a deck that is not the target, the top and then the foot;
        /// toward another deck, its foot and then its top.
        /// </summary>
        public bool Route(float x, float z, float y, float tx, float tz, float ty,
            out float rx, out float rz)
        {
            rx = rz = 0f;
            if (StandGrid == null || Stands.Length == 0) return false;
            var to = DeckAt(tx, tz, ty);
            var from = LadderAt(x, z, y);
            if (from >= 0)
            {
                var s = Stands[from];
                // Bound for this deck: head for the ladder's top. Otherwise, below 1.2 m above the
                // stand's base, step 1.6 m off toward the side the target lies on, level with the
                // current point on the ladder. Higher up, head for the foot.
                if (to == from) (rx, rz) = s.Top;
                else if (y < s.Y + 1.2f)
                {
                    // Step off sideways, toward the target's side of the stand.
                    var zAlong = s.ToLocal(x, z).Item2;
                    var targetX = s.ToLocal(tx, tz).Item1;
                    (rx, rz) = s.ToWorld(targetX >= 0f ? 1.6f : -1.6f, zAlong);
                }
                else (rx, rz) = s.Foot;
                return true;
            }
            var fromDeck = DeckAt(x, z, y);
            if (fromDeck >= 0 && fromDeck != to)
            {
                var s = Stands[fromDeck];
                // Leaving a deck that is not the target: go to the ladder's top first, and once
                // within 0.35 m of it, to the foot.
                if (!Near(x, z, s.Top, 0.35f)) (rx, rz) = s.Top;
                else (rx, rz) = s.Foot;
                return true;
            }
            if (to >= 0 && fromDeck != to)
            {
                var s = Stands[to];
                // Bound for a deck from the ground: go to the foot first, then the top.
                if (!s.AtFoot(x, z)) (rx, rz) = s.Foot;
                else (rx, rz) = s.Top;
                return true;
            }
            // No stand is involved, and rx and rz stay 0.
            return false;
        }

        static bool Near(float x, float z, (float X, float Z) p, float r) =>
            (x - p.X) * (x - p.X) + (z - p.Z) * (z - p.Z) < r * r;

        /// <summary>Rails, bale blocks and stand tops: what the mover collides with.</summary>
        public List<Solid> Solids()
        {
            var solids = new List<Solid>();
            // Rails reach from 0.3 m below the centre ground height to FenceHeight above it.
            foreach (var (x, z, y, yaw) in Fences)
                solids.Add(new Solid
                {
                    X = x, Z = z, Yaw = yaw, L = FenceSection, W = FenceThickness,
                    Y0 = y - 0.3f, Y1 = y + FenceHeight
                });
            foreach (var b in Bales)
                solids.Add(new Solid
                {
                    X = b.X, Z = b.Z, Yaw = b.Yaw, L = 1.2f, W = 1.5f,
                    Y0 = b.Y - 0.1f, Y1 = b.Y + 1.5f
                });
            foreach (var s in Stands) s.AddSolids(solids);
            return solids;
        }
    }

    /// <summary>
    /// The placement state: the land, the farm positions, the smoothed wood density, and
    /// 8 m grids of moor bushes and of the ground the farmland itself has taken.
    /// </summary>
    sealed class Context
    {
        public readonly Terrain Land;
        public readonly uint S;
        public readonly Building[] Buildings;
        public readonly (float X, float Z)[] Farms;
        public readonly float[] Wood;
        const int Dim = 1024;
        readonly List<(float, float, float)>[] _bushes;
        readonly List<Solid>[] _mine;
        readonly List<(float, float)>[] _barnGrid;
        const float Cell = 8f;

        public Context(Terrain land, Building[] buildings, Tree[] trees, Moorland.Placed moor)
        {
            Land = land;
            S = (uint)land.Seed;
            Buildings = buildings;
            var list = new List<(float, float)>();
            list.AddRange(TestLayout.Settlements(land.Seed));
            list.AddRange(TestLayout.Towns(land.Seed));
            // Farms are the settlements, the towns and every barn, and FarmDistance measures to
            // the nearest of these.
            foreach (var b in buildings)
                if (b.Kind == BuildingKind.Barn) list.Add((b.X, b.Z));
            Farms = list.ToArray();

            var density = new float[WoodDim * WoodDim];
            foreach (var t in trees)
            {
                // Tree kinds from 5 up add nothing to the wood.
                if ((byte)t.Kind >= 5) continue;
                density[Math.Clamp((int)(t.Z / WoodCell), 0, WoodDim - 1) * WoodDim +
                    Math.Clamp((int)(t.X / WoodCell), 0, WoodDim - 1)]++;
            }
            Wood = new float[WoodDim * WoodDim];
            // A 3 by 3 box blur. At the border, the clamp counts edge cells more than once.
            for (var j = 0; j < WoodDim; j++)
                for (var i = 0; i < WoodDim; i++)
                {
                    var sum = 0f;
                    for (var a = -1; a <= 1; a++)
                        for (var b = -1; b <= 1; b++)
                            sum += density[Math.Clamp(j + a, 0, WoodDim - 1) * WoodDim +
                                Math.Clamp(i + b, 0, WoodDim - 1)];
                    Wood[j * WoodDim + i] = sum / 9f;
                }

            _bushes = new List<(float, float, float)>[Dim * Dim];
            foreach (var s in moor.Scatter)
            {
                if (s.IsLog) continue;
                var idx = Small(s.Z) * Dim + Small(s.X);
                (_bushes[idx] ?? (_bushes[idx] = new())).Add((s.X, s.Z, s.Radius));
            }
            _mine = new List<Solid>[Dim * Dim];
            _barnGrid = new List<(float, float)>[Dim * Dim];
        }

        static int Small(float v) => Math.Clamp((int)(v / Cell), 0, Dim - 1);

        public float WoodAt(float x, float z)
        {
            // Values sit at cell centres, hence the half-cell shift. For example, x = 24 gives fx
            // 1, the centre of cell 1, with tx 0. Beyond the outer centres, the clamp holds the
            // border value.
            var fx = x / WoodCell - 0.5f;
            var fz = z / WoodCell - 0.5f;
            var i = Math.Clamp((int)MathF.Floor(fx), 0, WoodDim - 2);
            var j = Math.Clamp((int)MathF.Floor(fz), 0, WoodDim - 2);
            var tx = Math.Clamp(fx - i, 0f, 1f);
            var tz = Math.Clamp(fz - j, 0f, 1f);
            var a = Wood[j * WoodDim + i];
            var b = Wood[j * WoodDim + i + 1];
            var c = Wood[(j + 1) * WoodDim + i];
            var d = Wood[(j + 1) * WoodDim + i + 1];
            return (a * (1 - tx) + b * tx) * (1 - tz) + (c * (1 - tx) + d * tx) * tz;
        }

        public float FarmDistance(float x, float z)
        {
            var best = float.MaxValue;
            foreach (var (fx, fz) in Farms) best = MathF.Min(best, Farmland.Dist(x, z, fx, fz));
            return best;
        }

        public bool Free(float x, float z, float r, float roadGap = 2f, float slope = 0.45f)
        {
            // The world is 8192 m across, and a 20 m rim is never free.
            if (x < 20f || z < 20f || x > 8172f || z > 8172f) return false;
            if (!Land.IsDry(x, z, 1.5f) || Land.Height(x, z) < 4f || Land.Slope(x, z) > slope) return false;
            // Clearance is measured from the road: 2.6 m plus roadGap plus the radius itself.
            if (Land.RoadDistance(x, z) < 2.6f + roadGap + r) return false;
            if (Land.Obstacles.Hit(x, z, r) || Land.Obstacles.InsideBuilding(x, z, 0f)) return false;
            var bx = Small(x);
            var bz = Small(z);
            // Neighbouring 8 m cells are searched too, since Take lists a solid in every cell its
            // reach touches.
            for (var j = Math.Max(0, bz - 1); j <= Math.Min(Dim - 1, bz + 1); j++)
                for (var i = Math.Max(0, bx - 1); i <= Math.Min(Dim - 1, bx + 1); i++)
                {
                    var b = _bushes[j * Dim + i];
                    if (b != null)
                        foreach (var (cx, cz, cr) in b)
                            if (Farmland.Dist(x, z, cx, cz) < r + cr) return false;
                    var m = _mine[j * Dim + i];
                    if (m != null)
                        foreach (var s in m)
                            if (Covers(in s, x, z, r + 0.3f)) return false;
                }
            return true;
        }

        /// <summary>Mark ground a farmland solid covers, so nothing else lands on it.</summary>
        public void Take(Solid s)
        {
            // Half the diagonal plus 1 m, so every cell the rotated rectangle can touch holds it.
            // A fence section of 3 by 0.15 m reaches about 2.5 m.
            var reach = MathF.Sqrt(s.L * s.L + s.W * s.W) / 2f + 1f;
            for (var j = Small(s.Z - reach); j <= Small(s.Z + reach); j++)
                for (var i = Small(s.X - reach); i <= Small(s.X + reach); i++)
                    (_mine[j * Dim + i] ?? (_mine[j * Dim + i] = new())).Add(s);
        }

        public void Take(float x, float z, float r) =>
            Take(new Solid { X = x, Z = z, L = r * 2, W = r * 2 });

        static bool Covers(in Solid s, float x, float z, float r)
        {
            var c = MathF.Cos(s.Yaw);
            var sn = MathF.Sin(s.Yaw);
            var dx = x - s.X;
            var dz = z - s.Z;
            var lx = dx * c - dz * sn;
            var lz = dx * sn + dz * c;
            // A box test in the solid's own frame, grown by r on every side, so corners count as
            // square.
            return MathF.Abs(lx) < s.L / 2f + r && MathF.Abs(lz) < s.W / 2f + r;
        }
    }
}

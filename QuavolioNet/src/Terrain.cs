using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Quavolio.Net;

/// <summary>
/// The island: corner heights of 2048 × 2048 cells of 4 m over the 8192 m map, the sea at 0 m,
/// the rivers that drain it, the lakes where they pool, the roads between the towns and the
/// bridges that carry them over water. All of that comes from the seed alone; WorldFile then
/// dresses it in a fixed order (flattening, collision, ground cover) and saves it.
///
/// <para>Client and server must raise the same bits, and WorldCheck hashes them, so the
/// generator uses only the shared Noise, plain arithmetic and square roots, and every parallel
/// loop writes cells of its own.</para>
/// </summary>
public sealed class Terrain
{
    /// <summary>A point on a river's centre line; a course runs from source to mouth, a point every 8 m.</summary>
    public struct RiverPoint
    {
        public float X, Z;
        /// <summary>The height of the water.</summary>
        public float Surface;
        /// <summary>Centre line to bank.</summary>
        public float HalfWidth;
        /// <summary>The point lies under standing water: the sea or a lake.</summary>
        public bool Under;
    }

    /// <summary>A point on a road's centre line, every 6 m; Y is the ground, or the deck on a bridge.</summary>
    public struct RoadPoint
    {
        public float X, Y, Z;
    }

    /// <summary>
    /// One deck span, a road segment over water, from end 0 to end 1. Spans of one crossing come
    /// one after another and share Bridge.
    /// </summary>
    public struct BridgeSpan
    {
        public float X0, Y0, Z0, X1, Y1, Z1;
        public int Bridge;
    }

    // 2048 cells of 4 m span the map, so there is one more corner than cells a side.
    const int Dim = 2049, N = Dim * Dim;
    const float Spacing = 4f, Size = 8192f;
    // Query grids for rivers and roads: 256 cells of 32 m.
    const int LineDim = 256;
    const float LineCell = 32f;
    // Distances are exact within these reaches of a centre line, and read as Far beyond.
    const float RiverReach = 48f, RoadReach = 100f, Far = 10000f;
    // The lake-shore grid: 16 m cells, reaching 64 m from the water.
    const int ShoreDim = 513, ShoreSteps = 4;
    const float ShoreCell = 16f;

    /// <summary>The seed everything here was raised from.</summary>
    public int Seed { get; }

    /// <summary>Corner heights in metres, row-major in z: corner (gx, gz) at [gz * 2049 + gx], 4 m apart.</summary>
    public float[] Heights { get; private set; }

    /// <summary>River courses, source to mouth; a longer river comes before those that join it.</summary>
    public List<RiverPoint[]> Rivers { get; private set; } = new();

    /// <summary>Per river: the river it flows into (-1 none) and the point of that river where it joins.</summary>
    public (int Into, int Point)[] RiverJoins { get; private set; } = Array.Empty<(int, int)>();

    /// <summary>The water level of each lake, by lake index.</summary>
    public List<float> Lakes { get; private set; } = new();

    /// <summary>The largest lake: a point under its water, its rough radius and its level.</summary>
    public (float X, float Z, float Radius, float Level) Reservoir { get; private set; }

    /// <summary>Road centre lines; every road starts and ends at a town centre.</summary>
    public List<RoadPoint[]> Roads { get; private set; } = new();

    /// <summary>Per road, per segment k (point k to k + 1): whether a bridge carries it.</summary>
    public List<bool[]> BridgeSegments { get; private set; } = new();

    /// <summary>Every bridge span, crossing by crossing.</summary>
    public List<BridgeSpan> Bridges { get; private set; } = new();

    /// <summary>How many crossings the spans make.</summary>
    public int BridgeCount { get; private set; }

    /// <summary>The baked ground cover; null until LayCover or UseCover.</summary>
    public GroundCover Cover { get; private set; }

    /// <summary>The shared collision world; null until PlaceRocks.</summary>
    public Obstacles Obstacles { get; private set; }

    // The lake whose water covers each corner, -1 for none.
    short[] _lake;
    int _reservoir = -1;
    // The nearest lake within 64 m of each 16 m shore cell, -1 for none.
    short[] _shore;
    // Segments near each 32 m cell, as line << 16 | segment.
    List<int>[] _riverCells, _roadCells;
    // Each crossing's span range and its box, so OnBridge looks at few spans.
    List<(int First, int Last, float X0, float Z0, float X1, float Z1)> _crossings;

    // The eight neighbours of a corner; the opposite of d is (d + 4) & 7.
    static readonly int[] DX = { 1, 1, 0, -1, -1, -1, 0, 1 }, DZ = { 0, 1, 1, 1, 0, -1, -1, -1 };
    // Eight points on a unit ring, for the margins of IsDry.
    static readonly float[] RingX = { 1, 0.70710677f, 0, -0.70710677f, -1, -0.70710677f, 0, 0.70710677f },
                            RingZ = { 0, 0.70710677f, 1, 0.70710677f, 0, -0.70710677f, -1, -0.70710677f };

    /// <summary>
    /// Raises the island, floods it to find where water runs and pools, cuts the river channels,
    /// and lays the roads between the towns. Cover and Obstacles stay null.
    /// </summary>
    public Terrain(int seed)
    {
        Seed = seed;
        uint s = (uint)seed;
        var towns = TestLayout.Towns(seed);
        var settlements = TestLayout.Settlements(seed);
        // Each town and settlement sits on gentler ground, never in the sea. It is eased toward
        // the highest of its middle and a ring round it, so the flat drains and never holds a lake.
        var flats = new List<(float X, float Z, float Y, float Inner, float Outer, float Keep)>();
        void Flat(float x, float z, float inner, float outer, float keep)
        {
            float y = MathF.Max(Raw(x, z, s), 14f);
            for (int k = 0; k < 8; k++) y = MathF.Max(y, Raw(x + RingX[k] * inner, z + RingZ[k] * inner, s));
            flats.Add((x, z, y, inner, outer, keep));
        }
        foreach (var (x, z) in towns) Flat(x, z, 150f, 450f, 0.2f);
        foreach (var (x, z) in settlements) Flat(x, z, 60f, 220f, 0.35f);

        var h = Heights = new float[N];
        Parallel.For(0, Dim, row =>
        {
            float z = row * Spacing;
            for (int col = 0; col < Dim; col++)
            {
                float x = col * Spacing, y = Raw(x, z, s);
                foreach (var f in flats)
                {
                    float dx = x - f.X, dz = z - f.Z;
                    if (dx * dx + dz * dz >= f.Outer * f.Outer) continue;
                    float w = Noise.Smoothstep(f.Outer, f.Inner, MathF.Sqrt(dx * dx + dz * dz)) * (1f - f.Keep);
                    y += (f.Y - y) * w;
                }
                h[row * Dim + col] = y;
            }
        });

        var fill = new float[N];
        var down = new byte[N];
        var order = new int[N];
        Flood(h, fill, down, order);
        FindLakes(h, fill);
        TraceRivers(h, fill, down, order);
        Index();
        LayRoads(towns);
        IndexRoads();
    }

    /// <summary>The ground before towns are eased in: an island of hills and ridges, the sea floor at -30 m.</summary>
    static float Raw(float x, float z, uint s)
    {
        float dx = x - Size / 2, dz = z - Size / 2;
        // The coast is a ragged circle most of the way to the map's edge.
        float r = MathF.Sqrt(dx * dx + dz * dz) / (Size / 2) + 0.12f * Noise.Fbm(x / 1500f, z / 1500f, s + 11, 3);
        float island = Noise.Smoothstep(0.95f, 0.7f, r);
        // The land rises toward the middle, so most water finds its way to the sea.
        float dome = Math.Clamp(1f - r, 0f, 1f);
        float broad = Noise.Fbm(x / 2400f, z / 2400f, s + 12, 3) * 0.5f + 0.5f;
        float ridge = 1f - MathF.Abs(Noise.Fbm(x / 1100f, z / 1100f, s + 13, 3));
        float land = 10f + 330f * dome * (0.45f + 0.8f * broad) + 70f * ridge * ridge * ridge * broad
                   + 16f * (0.3f + broad) * Noise.Fbm(x / 420f, z / 420f, s + 14, 4)
                   + 3f * Noise.Fbm(x / 60f, z / 60f, s + 15, 2);
        return MathF.Min(-30f + (land + 30f) * island, 420f);
    }

    /// <summary>
    /// Priority-flood from the map's edge: fill is the lowest level water could stand at each
    /// corner, down the way it drains (255 at the edge), and order the corners as they were
    /// reached, so every corner comes after the one it drains to.
    /// </summary>
    static void Flood(float[] h, float[] fill, byte[] down, int[] order)
    {
        var seen = new bool[N];
        var heap = new PriorityQueue<int, long>();
        // Corners that sink below the water reaching them take its level and need no sorting.
        var pit = new Queue<int>();
        int counter = 0;
        // Fill is never negative, so its bits sort as the float does; the counter breaks ties
        // in the order corners were met.
        void Push(int i, float f)
        {
            fill[i] = f; seen[i] = true;
            heap.Enqueue(i, ((long)BitConverter.SingleToInt32Bits(f) << 32) | (uint)counter++);
        }
        for (int k = 0; k < Dim; k++)
            foreach (int i in new[] { k, (Dim - 1) * Dim + k, k * Dim, k * Dim + Dim - 1 })
                if (!seen[i]) { down[i] = 255; Push(i, MathF.Max(h[i], 0f)); }
        int n = 0;
        while (true)
        {
            int c;
            if (pit.Count > 0) c = pit.Dequeue();
            else if (!heap.TryDequeue(out c, out _)) break;
            order[n++] = c;
            int cx = c % Dim, cz = c / Dim;
            for (int d = 0; d < 8; d++)
            {
                int x = cx + DX[d], z = cz + DZ[d];
                if ((uint)x >= Dim || (uint)z >= Dim) continue;
                int v = z * Dim + x;
                if (seen[v]) continue;
                down[v] = (byte)((d + 4) & 7);
                if (h[v] <= fill[c]) { fill[v] = fill[c]; seen[v] = true; pit.Enqueue(v); }
                else Push(v, h[v]);
            }
        }
    }

    static int Below(int c, byte d) => c + DX[d] + DZ[d] * Dim;

    static bool IsSea(float[] h, float[] fill, int i) => fill[i] == 0f && h[i] < 0f;

    /// <summary>
    /// A lake is a run of corners under still water, deep and wide enough to count; shallower
    /// hollows are left dry and the rivers cut through them.
    /// </summary>
    void FindLakes(float[] h, float[] fill)
    {
        _lake = new short[N];
        Array.Fill(_lake, (short)-1);
        var seen = new bool[N];
        var cells = new List<int>();
        int best = 0;
        for (int i = 0; i < N; i++)
        {
            if (seen[i] || !(fill[i] > h[i] + 0.01f) || IsSea(h, fill, i)) continue;
            cells.Clear();
            cells.Add(i); seen[i] = true;
            float level = 0f, depth = 0f;
            int deepest = i;
            for (int k = 0; k < cells.Count; k++)
            {
                int c = cells[k];
                level = MathF.Max(level, fill[c]);
                if (fill[c] - h[c] > depth) { depth = fill[c] - h[c]; deepest = c; }
                int cx = c % Dim, cz = c / Dim;
                for (int d = 0; d < 8; d += 2)
                {
                    int x = cx + DX[d], z = cz + DZ[d];
                    if ((uint)x >= Dim || (uint)z >= Dim) continue;
                    int v = z * Dim + x;
                    if (seen[v] || !(fill[v] > h[v] + 0.01f) || IsSea(h, fill, v)) continue;
                    seen[v] = true; cells.Add(v);
                }
            }
            if (cells.Count < 400 || depth < 1.5f || Lakes.Count >= short.MaxValue) continue;
            foreach (int c in cells) _lake[c] = (short)Lakes.Count;
            if (cells.Count > best)
            {
                best = cells.Count;
                _reservoir = Lakes.Count;
                Reservoir = (deepest % Dim * Spacing, deepest / Dim * Spacing,
                             MathF.Sqrt(cells.Count * Spacing * Spacing / MathF.PI), level);
            }
            Lakes.Add(level);
        }
    }

    /// <summary>
    /// Rivers start where the land draining to a corner passes about 0.6 km² and follow the
    /// flood's drainage to the sea, through any lakes on the way. The longest go first; a later
    /// river ends where it meets one already traced. Channels are then cut under them.
    /// </summary>
    void TraceRivers(float[] h, float[] fill, byte[] down, int[] order)
    {
        const int Source = 40000;
        // Corners draining through each corner, counted from the top of the order down.
        var area = new int[N];
        for (int k = N - 1; k >= 0; k--)
        {
            int c = order[k];
            area[c]++;
            if (down[c] != 255) area[Below(c, down[c])] += area[c];
        }
        // A source has enough area and no inflow that has enough.
        var fed = new bool[N];
        for (int c = 0; c < N; c++)
            if (area[c] >= Source && down[c] != 255) fed[Below(c, down[c])] = true;
        var heads = new List<(int Cell, int Length)>();
        for (int c = 0; c < N; c++)
        {
            if (area[c] < Source || fed[c] || IsSea(h, fill, c)) continue;
            int len = 0;
            for (int i = c; down[i] != 255 && !IsSea(h, fill, i); i = Below(i, down[i])) len++;
            heads.Add((c, len));
        }
        heads.Sort((a, b) => a.Length != b.Length ? b.Length.CompareTo(a.Length) : a.Cell.CompareTo(b.Cell));

        var claim = new int[N];
        var joins = new List<(int Into, int Point)>();
        var path = new List<int>();
        var ends = new List<int>();
        foreach (var (head, _) in heads)
        {
            path.Clear();
            int into = -1, sea = 0;
            for (int c = head; ; c = Below(c, down[c]))
            {
                path.Add(c);
                if (claim[c] != 0) { into = claim[c] - 1; break; }
                // A few corners into the sea, so the mouth runs out under the water.
                if (IsSea(h, fill, c) && ++sea > 6) break;
                if (down[c] == 255) break;
            }
            if (path.Count < 40) continue;
            int ri = Rivers.Count;
            for (int k = 0; k < path.Count - (into >= 0 ? 1 : 0); k++) claim[path[k]] = ri + 1;

            // Smoothed over seven corners, the ends kept where they are, then one point every 8 m.
            var line = new List<(float X, float Z)>();
            for (int k = 0; k < path.Count; k++)
            {
                int w = Math.Min(3, Math.Min(k, path.Count - 1 - k));
                float sx = 0, sz = 0;
                for (int j = k - w; j <= k + w; j++) { sx += path[j] % Dim; sz += path[j] / Dim; }
                line.Add((sx / (2 * w + 1) * Spacing, sz / (2 * w + 1) * Spacing));
            }
            line = Resample(line, 8f);

            var course = new RiverPoint[line.Count];
            float surface = float.MaxValue;
            for (int k = 0; k < course.Length; k++)
            {
                var (x, z) = line[k];
                int c = Corner(x, z);
                // The width grows with the square root of the land drained.
                int drained = area[path[Math.Min(path.Count - 1, k * (path.Count - 1) / Math.Max(1, course.Length - 1))]];
                float half = MathF.Min(1.2f + 1.1f * MathF.Sqrt(drained * Spacing * Spacing / 1e6f), 9f);
                bool under = IsSea(h, fill, c) || _lake[c] >= 0;
                // Still water sets the surface; running water never climbs.
                surface = under ? (_lake[c] >= 0 ? Lakes[_lake[c]] : 0f) : MathF.Min(surface, Height(x, z) - 0.35f);
                course[k] = new RiverPoint { X = x, Z = z, Surface = surface, HalfWidth = half, Under = under };
            }
            // Water reaching a lake or the sea stands at least at its level upstream too.
            for (int k = course.Length - 2; k >= 0; k--) course[k].Surface = MathF.Max(course[k].Surface, course[k + 1].Surface);
            Rivers.Add(course);
            ends.Add(path[^1]);
            joins.Add((into, 0));
        }
        // Each join is the point of the river met that lies nearest the corner where they met.
        RiverJoins = joins.ToArray();
        for (int r = 0; r < RiverJoins.Length; r++)
        {
            if (RiverJoins[r].Into < 0) { RiverJoins[r] = (-1, -1); continue; }
            var into = Rivers[RiverJoins[r].Into];
            float ex = ends[r] % Dim * Spacing, ez = ends[r] / Dim * Spacing, bestD = float.MaxValue;
            int point = 0;
            for (int k = 0; k < into.Length; k++)
            {
                float d = (into[k].X - ex) * (into[k].X - ex) + (into[k].Z - ez) * (into[k].Z - ez);
                if (d < bestD) { bestD = d; point = k; }
            }
            RiverJoins[r] = (RiverJoins[r].Into, point);
        }

        // The channel: a bed below the surface within the half width, banks rising beyond it.
        // Only lowering, so where channels overlap the order does not matter.
        foreach (var course in Rivers)
            for (int k = 0; k + 1 < course.Length; k++)
            {
                RiverPoint a = course[k], b = course[k + 1];
                if (a.Under && b.Under) continue;
                Stamp(a.X, a.Z, b.X, b.Z, MathF.Max(a.HalfWidth, b.HalfWidth) + 6f, (d, t) =>
                {
                    float half = a.HalfWidth + (b.HalfWidth - a.HalfWidth) * t;
                    float top = a.Surface + (b.Surface - a.Surface) * t;
                    float depth = 0.5f + 0.15f * half;
                    return d < half ? top - depth * (1f - d * d / (half * half)) : top + (d - half) * 0.6f;
                }, (i, y) => { if (y < h[i]) h[i] = y; });
            }
    }

    /// <summary>
    /// Calls set(corner, value(distance, t)) for each corner within reach of the segment, where
    /// t is how far along the segment the nearest point lies.
    /// </summary>
    static void Stamp(float x0, float z0, float x1, float z1, float reach,
                      Func<float, float, float> value, Action<int, float> set)
    {
        int c0 = Math.Max(0, (int)((MathF.Min(x0, x1) - reach) / Spacing)), c1 = Math.Min(Dim - 1, (int)((MathF.Max(x0, x1) + reach) / Spacing) + 1);
        int r0 = Math.Max(0, (int)((MathF.Min(z0, z1) - reach) / Spacing)), r1 = Math.Min(Dim - 1, (int)((MathF.Max(z0, z1) + reach) / Spacing) + 1);
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                float d = Along(c * Spacing, r * Spacing, x0, z0, x1, z1, out float t);
                if (d < reach) set(r * Dim + c, value(d, t));
            }
    }

    /// <summary>Distance from a point to a segment, and how far along it (0 to 1) the nearest point lies.</summary>
    static float Along(float x, float z, float x0, float z0, float x1, float z1, out float t)
    {
        float dx = x1 - x0, dz = z1 - z0, len = dx * dx + dz * dz;
        t = len > 0f ? Math.Clamp(((x - x0) * dx + (z - z0) * dz) / len, 0f, 1f) : 0f;
        float ex = x0 + dx * t - x, ez = z0 + dz * t - z;
        return MathF.Sqrt(ex * ex + ez * ez);
    }

    /// <summary>Points every step metres along a line, its first and last points kept.</summary>
    static List<(float X, float Z)> Resample(List<(float X, float Z)> line, float step)
    {
        var outp = new List<(float X, float Z)> { line[0] };
        float left = step;
        for (int k = 0; k + 1 < line.Count; k++)
        {
            var (ax, az) = line[k];
            var (bx, bz) = line[k + 1];
            float len = MathF.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az)), at = 0f;
            while (len - at >= left)
            {
                at += left; left = step;
                outp.Add((ax + (bx - ax) * at / len, az + (bz - az) * at / len));
            }
            left -= len - at;
        }
        // The last point ends the line; a stub shorter than half a step is folded into it.
        if (left < step / 2 || outp.Count == 1) outp.Add(line[^1]); else outp[^1] = line[^1];
        return outp;
    }

    /// <summary>The corner nearest a point, held to the map.</summary>
    static int Corner(float x, float z)
        => Math.Clamp((int)(z / Spacing + 0.5f), 0, Dim - 1) * Dim + Math.Clamp((int)(x / Spacing + 0.5f), 0, Dim - 1);

    /// <summary>
    /// The towns are joined by a spanning tree of roads, shortest links first. Each road is the
    /// cheapest way over a 32 m grid, where climbing costs and water costs more, rounded off and
    /// cut into 6 m segments. Segments over water, and one either side, are bridged.
    /// </summary>
    void LayRoads((float X, float Z)[] towns)
    {
        const int G = LineDim + 1;
        var cost = new float[G * G];
        var ground = new float[G * G];
        for (int i = 0; i < G * G; i++)
        {
            float x = i % G * LineCell, z = i / G * LineCell;
            ground[i] = Height(x, z);
            var p = default(RiverPoint);
            cost[i] = !IsLand(x, z) ? (ground[i] < 0f && LakeAt(x, z) < 0 ? 40f : 12f)
                    : RiverDistance(x, z, ref p) < p.HalfWidth + 8f ? 6f : 0f;
        }

        // Prim's tree over straight distance; ties go to the lower index.
        var joined = new bool[towns.Length];
        var links = new List<(int A, int B)>();
        if (towns.Length > 0) joined[0] = true;
        for (int n = 1; n < towns.Length; n++)
        {
            float best = float.MaxValue;
            (int, int) link = (0, 0);
            for (int a = 0; a < towns.Length; a++)
                for (int b = 0; b < towns.Length; b++)
                {
                    if (!joined[a] || joined[b]) continue;
                    float d = Dist(towns[a].X, towns[a].Z, towns[b].X, towns[b].Z);
                    if (d < best) { best = d; link = (a, b); }
                }
            joined[link.Item2] = true;
            links.Add(link);
        }

        var dist = new double[G * G];
        var from = new int[G * G];
        var heap = new PriorityQueue<int, double>();
        foreach (var (a, b) in links)
        {
            int Node((float X, float Z) t) => Math.Clamp((int)(t.Z / LineCell + 0.5f), 0, G - 1) * G + Math.Clamp((int)(t.X / LineCell + 0.5f), 0, G - 1);
            int start = Node(towns[a]), goal = Node(towns[b]);
            Array.Fill(dist, double.MaxValue);
            dist[start] = 0; from[start] = -1;
            heap.Clear();
            heap.Enqueue(start, 0);
            while (heap.TryDequeue(out int u, out double du))
            {
                if (u == goal) break;
                if (du > dist[u]) continue;
                int ux = u % G, uz = u / G;
                for (int d = 0; d < 8; d++)
                {
                    int x = ux + DX[d], z = uz + DZ[d];
                    if ((uint)x >= G || (uint)z >= G) continue;
                    int v = z * G + x;
                    float len = (d & 1) == 0 ? LineCell : LineCell * 1.4142135f;
                    float rise = (ground[v] - ground[u]) / len;
                    double next = du + len * (1f + 30f * rise * rise + cost[v]);
                    if (next >= dist[v]) continue;
                    dist[v] = next; from[v] = u;
                    heap.Enqueue(v, next);
                }
            }
            var line = new List<(float X, float Z)> { towns[b] };
            for (int v = from[goal]; v >= 0 && v != start; v = from[v]) line.Add((v % G * LineCell, v / G * LineCell));
            line.Add(towns[a]);
            line.Reverse();
            // Three rounds of corner cutting turn the grid's steps into curves.
            for (int round = 0; round < 3; round++)
            {
                var cut = new List<(float X, float Z)> { line[0] };
                for (int k = 0; k + 1 < line.Count; k++)
                {
                    var (px, pz) = line[k];
                    var (qx, qz) = line[k + 1];
                    cut.Add((px * 0.75f + qx * 0.25f, pz * 0.75f + qz * 0.25f));
                    cut.Add((px * 0.25f + qx * 0.75f, pz * 0.25f + qz * 0.75f));
                }
                cut.Add(line[^1]);
                line = cut;
            }
            line = Resample(line, 6f);
            AddRoad(line);
        }
    }

    /// <summary>A road on the ground, bridged where it crosses water.</summary>
    void AddRoad(List<(float X, float Z)> line)
    {
        int m = line.Count;
        var road = new RoadPoint[m];
        for (int k = 0; k < m; k++) road[k] = new RoadPoint { X = line[k].X, Y = Height(line[k].X, line[k].Z), Z = line[k].Z };
        bool Wet(float x, float z) => !IsLand(x, z) || InRiver(x, z, 1f);
        var wet = new bool[Math.Max(0, m - 1)];
        for (int k = 0; k + 1 < m; k++)
            wet[k] = Wet(road[k].X, road[k].Z) || Wet(road[k + 1].X, road[k + 1].Z)
                || Wet((road[k].X + road[k + 1].X) / 2, (road[k].Z + road[k + 1].Z) / 2);
        var bridge = new bool[wet.Length];
        for (int k = 0; k < wet.Length; k++)
            bridge[k] = wet[k] || k > 0 && wet[k - 1] || k + 1 < wet.Length && wet[k + 1];
        for (int a = 0; a < bridge.Length; a++)
        {
            if (!bridge[a]) continue;
            int b = a;
            while (b < bridge.Length && bridge[b]) b++;
            // Points a to b carry the deck: it rises 0.3 m a span from either bank, no more than
            // a step, and levels out 1.5 m over the highest water below it.
            float water = float.MinValue;
            for (int k = a; k <= b; k++) water = MathF.Max(water, WaterLevel(road[k].X, road[k].Z));
            float top = MathF.Max(MathF.Max(road[a].Y, road[b].Y), water + 1.5f);
            for (int k = a + 1; k < b; k++)
                road[k].Y = MathF.Max(road[k].Y, MathF.Min(top, MathF.Min(road[a].Y + 0.3f * (k - a), road[b].Y + 0.3f * (b - k))));
            for (int k = a; k < b; k++)
                Bridges.Add(new BridgeSpan
                {
                    X0 = road[k].X, Y0 = road[k].Y, Z0 = road[k].Z,
                    X1 = road[k + 1].X, Y1 = road[k + 1].Y, Z1 = road[k + 1].Z, Bridge = BridgeCount,
                });
            BridgeCount++;
            a = b;
        }
        Roads.Add(road);
        BridgeSegments.Add(bridge);
    }

    /// <summary>The height of the water at a point: a lake's level, the sea's 0 m, a river's surface, or float.MinValue.</summary>
    float WaterLevel(float x, float z)
    {
        int lake = LakeAt(x, z);
        if (lake >= 0 && Height(x, z) < Lakes[lake]) return Lakes[lake];
        if (Height(x, z) <= 0f) return 0f;
        var p = default(RiverPoint);
        return RiverDistance(x, z, ref p) < p.HalfWidth + 1f ? p.Surface : float.MinValue;
    }

    static float Dist(float ax, float az, float bx, float bz) => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

    /// <summary>Files a segment in every 32 m cell within reach of it.</summary>
    static void File(List<int>[] grid, float x0, float z0, float x1, float z1, float reach, int id)
    {
        int c0 = Math.Max(0, (int)((MathF.Min(x0, x1) - reach) / LineCell)), c1 = Math.Min(LineDim - 1, (int)((MathF.Max(x0, x1) + reach) / LineCell));
        int r0 = Math.Max(0, (int)((MathF.Min(z0, z1) - reach) / LineCell)), r1 = Math.Min(LineDim - 1, (int)((MathF.Max(z0, z1) + reach) / LineCell));
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
                (grid[r * LineDim + c] ??= new List<int>()).Add(id);
    }

    static List<int> CellOf(List<int>[] grid, float x, float z)
        => grid[Math.Clamp((int)(z / LineCell), 0, LineDim - 1) * LineDim + Math.Clamp((int)(x / LineCell), 0, LineDim - 1)];

    /// <summary>The river and lake-shore lookups, made from the courses and the lake grid.</summary>
    void Index()
    {
        // Stretches wholly under a lake or the sea are left out: there the water is the lake's.
        _riverCells = new List<int>[LineDim * LineDim];
        for (int r = 0; r < Rivers.Count; r++)
            for (int k = 0; k + 1 < Rivers[r].Length; k++)
            {
                RiverPoint a = Rivers[r][k], b = Rivers[r][k + 1];
                if (!(a.Under && b.Under)) File(_riverCells, a.X, a.Z, b.X, b.Z, RiverReach, r << 16 | k);
            }

        // Each 16 m cell takes the lake of its corners, then the lakes spread a cell a step.
        _shore = new short[ShoreDim * ShoreDim];
        Array.Fill(_shore, (short)-1);
        var wave = new List<int>();
        for (int gz = 0; gz < Dim; gz++)
            for (int gx = 0; gx < Dim; gx++)
            {
                int lake = _lake[gz * Dim + gx], i = gz / 4 * ShoreDim + gx / 4;
                if (lake >= 0 && _shore[i] < 0) { _shore[i] = (short)lake; wave.Add(i); }
            }
        for (int step = 0; step < ShoreSteps; step++)
        {
            var next = new List<int>();
            foreach (int i in wave)
                for (int d = 0; d < 8; d++)
                {
                    int x = i % ShoreDim + DX[d], z = i / ShoreDim + DZ[d];
                    if ((uint)x >= ShoreDim || (uint)z >= ShoreDim || _shore[z * ShoreDim + x] >= 0) continue;
                    _shore[z * ShoreDim + x] = _shore[i];
                    next.Add(z * ShoreDim + x);
                }
            wave = next;
        }
    }

    /// <summary>The road and bridge lookups.</summary>
    void IndexRoads()
    {
        _roadCells = new List<int>[LineDim * LineDim];
        for (int r = 0; r < Roads.Count; r++)
            for (int k = 0; k + 1 < Roads[r].Length; k++)
                File(_roadCells, Roads[r][k].X, Roads[r][k].Z, Roads[r][k + 1].X, Roads[r][k + 1].Z, RoadReach, r << 16 | k);
        _crossings = new();
        for (int i = 0; i < Bridges.Count; i++)
        {
            var s = Bridges[i];
            float x0 = MathF.Min(s.X0, s.X1), z0 = MathF.Min(s.Z0, s.Z1), x1 = MathF.Max(s.X0, s.X1), z1 = MathF.Max(s.Z0, s.Z1);
            if (i > 0 && Bridges[i - 1].Bridge == s.Bridge)
            {
                var c = _crossings[^1];
                _crossings[^1] = (c.First, i, MathF.Min(c.X0, x0), MathF.Min(c.Z0, z0), MathF.Max(c.X1, x1), MathF.Max(c.Z1, z1));
            }
            else _crossings.Add((i, i, x0, z0, x1, z1));
        }
    }

    // ---- Queries ------------------------------------------------------------------------------

    /// <summary>The ground height at a world point, bilinear over the 4 m grid and held to the map.</summary>
    public float Height(float x, float z)
    {
        // Clamping to Dim - 1.001 keeps c + 1 on the grid: x = 8192 gives column 2047.
        float fx = Math.Clamp(x / Spacing, 0f, Dim - 1.001f), fz = Math.Clamp(z / Spacing, 0f, Dim - 1.001f);
        int c = (int)fx, r = (int)fz, i = r * Dim + c;
        float tx = fx - c, tz = fz - r;
        var h = Heights;
        float a = h[i] + (h[i + 1] - h[i]) * tx, b = h[i + Dim] + (h[i + Dim + 1] - h[i + Dim]) * tx;
        return a + (b - a) * tz;
    }

    /// <summary>How steep the ground is: rise per metre, over the cell under the point.</summary>
    public float Slope(float x, float z)
    {
        float fx = Math.Clamp(x / Spacing, 0f, Dim - 1.001f), fz = Math.Clamp(z / Spacing, 0f, Dim - 1.001f);
        int c = (int)fx, r = (int)fz, i = r * Dim + c;
        float tx = fx - c, tz = fz - r;
        var h = Heights;
        float gx = ((h[i + 1] - h[i]) * (1f - tz) + (h[i + Dim + 1] - h[i + Dim]) * tz) / Spacing;
        float gz = ((h[i + Dim] - h[i]) * (1f - tx) + (h[i + Dim + 1] - h[i + 1]) * tx) / Spacing;
        return MathF.Sqrt(gx * gx + gz * gz);
    }

    /// <summary>On the map and out of standing water: above the sea and not under a lake. Rivers are land.</summary>
    public bool IsLand(float x, float z)
    {
        if (!(x >= 0f && z >= 0f && x <= Size && z <= Size)) return false;
        float h = Height(x, z);
        if (h <= 0f) return false;
        int lake = LakeAt(x, z);
        return lake < 0 || h >= Lakes[lake];
    }

    /// <summary>Land that is not within margin metres of the sea, a lake or a river's water.</summary>
    public bool IsDry(float x, float z, float margin)
    {
        if (!IsLand(x, z)) return false;
        if (margin > 0f)
            for (int k = 0; k < 8; k++)
                if (!IsLand(x + RingX[k] * margin, z + RingZ[k] * margin)) return false;
        return !InRiver(x, z, margin);
    }

    /// <summary>Within a river's half width, plus margin, of its centre line.</summary>
    public bool InRiver(float x, float z, float margin)
    {
        var p = default(RiverPoint);
        return RiverDistance(x, z, ref p) < p.HalfWidth + margin;
    }

    /// <summary>Under a lake's water (the reservoir is a lake too).</summary>
    public bool InLake(float x, float z)
    {
        int lake = LakeAt(x, z);
        return lake >= 0 && Height(x, z) < Lakes[lake];
    }

    /// <summary>Under the reservoir's water.</summary>
    public bool InReservoir(float x, float z)
        => _reservoir >= 0 && LakeAt(x, z) == _reservoir && Height(x, z) < Lakes[_reservoir];

    /// <summary>Whether a lake lies within about 64 m, and its level.</summary>
    public bool LakeShore(float x, float z, out float shoreY)
    {
        int lake = _shore[Math.Clamp((int)(z / ShoreCell), 0, ShoreDim - 1) * ShoreDim
                          + Math.Clamp((int)(x / ShoreCell), 0, ShoreDim - 1)];
        shoreY = lake >= 0 ? Lakes[lake] : 0f;
        return lake >= 0;
    }

    /// <summary>The lake over the grid corner nearest a point, or -1.</summary>
    public int LakeAt(float x, float z) => _lake[Corner(x, z)];

    /// <summary>The lake whose water covers height-grid corner (gx, gz), or -1 (also off the grid).</summary>
    public int LakeAtGrid(int gx, int gz) => (uint)gx < Dim && (uint)gz < Dim ? _lake[gz * Dim + gx] : -1;

    /// <summary>
    /// Distance to the nearest river centre line, exact within 48 m (10 km when none is that
    /// near). nearest takes the point on the line, its width and surface; with no river near it
    /// is left as it was.
    /// </summary>
    public float RiverDistance(float x, float z, ref RiverPoint nearest)
    {
        var cell = CellOf(_riverCells, x, z);
        if (cell == null) return Far;
        float best = Far;
        foreach (int id in cell)
        {
            var course = Rivers[id >> 16];
            int k = id & 0xFFFF;
            RiverPoint a = course[k], b = course[k + 1];
            float d = Along(x, z, a.X, a.Z, b.X, b.Z, out float t);
            if (d >= best) continue;
            best = d;
            nearest = new RiverPoint
            {
                X = a.X + (b.X - a.X) * t, Z = a.Z + (b.Z - a.Z) * t,
                Surface = a.Surface + (b.Surface - a.Surface) * t,
                HalfWidth = a.HalfWidth + (b.HalfWidth - a.HalfWidth) * t,
            };
        }
        return best;
    }

    /// <summary>Distance to the nearest road centre line, exact within 100 m (10 km when none is that near).</summary>
    public float RoadDistance(float x, float z)
    {
        var cell = CellOf(_roadCells, x, z);
        if (cell == null) return Far;
        float best = Far;
        foreach (int id in cell)
        {
            var road = Roads[id >> 16];
            int k = id & 0xFFFF;
            best = MathF.Min(best, Along(x, z, road[k].X, road[k].Z, road[k + 1].X, road[k + 1].Z, out _));
        }
        return best;
    }

    /// <summary>Distance to the nearest wide road; every road here joins two towns, so all are wide.</summary>
    public float RoadDistanceWide(float x, float z) => RoadDistance(x, z);

    /// <summary>On a bridge deck (3.4 m either side of the centre line), or within margin of one.</summary>
    public bool OnBridge(float x, float z, float margin)
    {
        float reach = 3.4f + margin;
        foreach (var c in _crossings)
        {
            if (x < c.X0 - reach || x > c.X1 + reach || z < c.Z0 - reach || z > c.Z1 + reach) continue;
            for (int i = c.First; i <= c.Last; i++)
            {
                var s = Bridges[i];
                if (Along(x, z, s.X0, s.Z0, s.X1, s.Z1, out _) < reach) return true;
            }
        }
        return false;
    }

    /// <summary>Whether a body may stand here with its feet on the ground.</summary>
    public bool Walkable(float x, float z) => Walkable(x, z, Height(x, z));

    /// <summary>
    /// Whether a body may stand here with its feet at that height: on land or a bridge deck, and
    /// not inside anything solid.
    /// </summary>
    public bool Walkable(float x, float z, float feet)
        => (IsLand(x, z) || OnBridge(x, z, 0f)) && (Obstacles == null || !Obstacles.Hit(x, z, feet, 0.3f));

    /// <summary>Standing height under a point: the ground, or the top of something the feet can reach.</summary>
    public float Support(float x, float z, float y) => Obstacles?.Support(x, z, y) ?? Height(x, z);

    // ---- Dressing, in WorldFile's order ----------------------------------------------------------

    /// <summary>Levels the ground under each place's footprint to its floor, easing back over 6 m.</summary>
    public void FlattenUnder(Place[] places)
    {
        foreach (var p in places)
        {
            var (l, w) = p.Size;
            Level(p.X, p.Z, p.Yaw, l / 2 + 1f, w / 2 + 1f, p.Y);
        }
    }

    /// <summary>Levels the ground under each building's footprint to its floor, easing back over 6 m.</summary>
    public void FlattenUnder(Building[] buildings)
    {
        foreach (var b in buildings)
        {
            var (l, w) = b.Size;
            Level(b.X, b.Z, b.Yaw, l / 2 + 1f, w / 2 + 1f, b.Y);
        }
    }

    /// <summary>
    /// Sets the corners in a turned rectangle to y. The rectangle is centred, so its extent along
    /// each of its own axes is the same for a place's and a building's sense of turning.
    /// </summary>
    void Level(float x, float z, float yaw, float halfL, float halfW, float y)
    {
        const float Skirt = 6f;
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        float reach = MathF.Sqrt(halfL * halfL + halfW * halfW) + Skirt;
        Stamp(x, z, x, z, reach, (_, _) => 0f, (i, _) =>
        {
            float dx = i % Dim * Spacing - x, dz = i / Dim * Spacing - z;
            float ol = MathF.Max(MathF.Abs(dx * c - dz * s) - halfL, 0f), ow = MathF.Max(MathF.Abs(dx * s + dz * c) - halfW, 0f);
            float d = MathF.Sqrt(ol * ol + ow * ow);
            if (d < Skirt) Heights[i] = y + (Heights[i] - y) * Noise.Smoothstep(0f, Skirt, d);
        });
    }

    /// <summary>Makes the collision world round the rocks, with the bridge decks in it.</summary>
    public void PlaceRocks(Rock[] rocks)
    {
        Obstacles = new Obstacles(rocks, this);
        Obstacles.AddBridges(Bridges);
    }

    /// <summary>Tree trunks block.</summary>
    public void PlaceTrees(Tree[] trees) => Obstacles.AddTrunks(trees);

    /// <summary>The places' walls block, and their footprints count as indoors.</summary>
    public void PlacePlaces(Place[] places) => Obstacles.AddPlaces(places);

    /// <summary>The buildings' walls block, and their footprints count as indoors.</summary>
    public void PlaceBuildings(Building[] buildings) => Obstacles.AddBuildings(buildings);

    /// <summary>The town walls block.</summary>
    public void PlaceWalls((float X, float Z, float Y, float Yaw)[] walls) => Obstacles.AddWalls(walls);

    /// <summary>The moor's logs and field walls block.</summary>
    public void PlaceMoorland(Moorland.Placed moor)
    {
        Obstacles.AddScatter(moor.Scatter);
        Obstacles.AddWalls(moor.Walls);
    }

    /// <summary>The farms' fences, bales and stands block.</summary>
    public void PlaceFarmland(Farmland.Placed farm) => Obstacles.AddSolids(farm.Solids());

    /// <summary>Bakes the ground cover from the land as it now stands and the trees.</summary>
    public void LayCover(Tree[] trees) => Cover = new GroundCover(this, trees);

    /// <summary>Takes a saved ground cover instead of baking one.</summary>
    public void UseCover(byte[] weights) => Cover = new GroundCover(weights);

    // ---- Saving ----------------------------------------------------------------------------------

    /// <summary>
    /// The heights as they now stand (flattening included), the lake grid and levels, the
    /// reservoir, the rivers, the roads and the bridges: everything Load needs short of the
    /// cover and the collision world.
    /// </summary>
    public void Save(BinaryWriter w)
    {
        var bytes = new byte[N * 4];
        Buffer.BlockCopy(Heights, 0, bytes, 0, bytes.Length);
        w.Write(bytes);
        bytes = new byte[N * 2];
        Buffer.BlockCopy(_lake, 0, bytes, 0, bytes.Length);
        w.Write(bytes);
        w.Write(Lakes.Count);
        foreach (float level in Lakes) w.Write(level);
        w.Write(_reservoir);
        w.Write(Reservoir.X); w.Write(Reservoir.Z); w.Write(Reservoir.Radius); w.Write(Reservoir.Level);
        w.Write(Rivers.Count);
        for (int r = 0; r < Rivers.Count; r++)
        {
            w.Write(RiverJoins[r].Into); w.Write(RiverJoins[r].Point);
            w.Write(Rivers[r].Length);
            foreach (var p in Rivers[r]) { w.Write(p.X); w.Write(p.Z); w.Write(p.Surface); w.Write(p.HalfWidth); w.Write(p.Under); }
        }
        w.Write(Roads.Count);
        for (int r = 0; r < Roads.Count; r++)
        {
            w.Write(Roads[r].Length);
            foreach (var p in Roads[r]) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
            foreach (bool b in BridgeSegments[r]) w.Write(b);
        }
        w.Write(BridgeCount);
        w.Write(Bridges.Count);
        foreach (var s in Bridges)
        {
            w.Write(s.X0); w.Write(s.Y0); w.Write(s.Z0); w.Write(s.X1); w.Write(s.Y1); w.Write(s.Z1); w.Write(s.Bridge);
        }
    }

    /// <summary>The inverse of Save. Cover and Obstacles stay null until WorldFile.Read places the rest.</summary>
    public static Terrain Load(int seed, BinaryReader r) => new(seed, r);

    Terrain(int seed, BinaryReader r)
    {
        Seed = seed;
        // ReadBytes returns short at the end of the stream, and then the copy throws.
        Heights = new float[N];
        Buffer.BlockCopy(r.ReadBytes(N * 4), 0, Heights, 0, N * 4);
        _lake = new short[N];
        Buffer.BlockCopy(r.ReadBytes(N * 2), 0, _lake, 0, N * 2);
        for (int n = r.ReadInt32(); n > 0; n--) Lakes.Add(r.ReadSingle());
        _reservoir = r.ReadInt32();
        Reservoir = (r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        RiverJoins = new (int, int)[r.ReadInt32()];
        for (int i = 0; i < RiverJoins.Length; i++)
        {
            RiverJoins[i] = (r.ReadInt32(), r.ReadInt32());
            var course = new RiverPoint[r.ReadInt32()];
            for (int k = 0; k < course.Length; k++)
                course[k] = new RiverPoint { X = r.ReadSingle(), Z = r.ReadSingle(), Surface = r.ReadSingle(), HalfWidth = r.ReadSingle(), Under = r.ReadBoolean() };
            Rivers.Add(course);
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var road = new RoadPoint[r.ReadInt32()];
            for (int k = 0; k < road.Length; k++) road[k] = new RoadPoint { X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle() };
            var bridge = new bool[Math.Max(0, road.Length - 1)];
            for (int k = 0; k < bridge.Length; k++) bridge[k] = r.ReadBoolean();
            Roads.Add(road);
            BridgeSegments.Add(bridge);
        }
        BridgeCount = r.ReadInt32();
        for (int n = r.ReadInt32(); n > 0; n--)
            Bridges.Add(new BridgeSpan
            {
                X0 = r.ReadSingle(), Y0 = r.ReadSingle(), Z0 = r.ReadSingle(),
                X1 = r.ReadSingle(), Y1 = r.ReadSingle(), Z1 = r.ReadSingle(), Bridge = r.ReadInt32(),
            });
        Index();
        IndexRoads();
    }
}

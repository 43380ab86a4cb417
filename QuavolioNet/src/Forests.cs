using System;
using System.Collections.Generic;

namespace Quavolio.Net;

/// <summary>
/// A planted tree: its kind, position, spin about the up axis and scale.
/// </summary>
public struct Tree
{
    /// <summary>
    /// TrunkRadius and CrownRadius test Kind by its order in TreeKind, so reordering that enum
    /// changes the radii.
    /// </summary>
    public TreeKind Kind;
    public float X, Y, Z, Yaw, Scale;

    /// <summary>Trunk radius, scaled.</summary>
    public float TrunkRadius => (Kind >= TreeKind.HawthornA ? 0.18f : Kind >= TreeKind.OakA ? 0.42f : 0.35f) * Scale;

    /// <summary>Rough radius of the crown, scaled.</summary>
    public float CrownRadius => (Kind >= TreeKind.HawthornA ? 1.6f : Kind >= TreeKind.OakA ? 3f : 1.7f) * Scale;
}

/// <summary>
/// Plants the moor's trees as a pure function of the terrain and its seed: a
/// dense plantation, scrub in the hollows, lone hawthorns over the open moor and
/// hawthorn copses on the rises.
/// </summary>
public static class Forests
{
    /// <summary>A trunk's default radius.</summary>
    public const float TrunkRadius = 0.35f;

    /// <summary>Added to the broad plantation noise before it is weighed.</summary>
    internal static float OpenBias = 0.05f;

    /// <summary>A full turn in radians.</summary>
    private const float Tau = MathF.PI * 2f;

    /// <summary>The fixed downwind lean as a bearing.</summary>
    private const float Downwind = 2.356f;

    /// <summary>
    /// The plantation's density field at a point: the larger of a broad and a
    /// finer noise stack taken away, plus a little fine detail. Trees may grow
    /// above 0.2; above 0.24 the ground counts as plantation.
    /// </summary>
    public static float Wood(int seed, float x, float z)
    {
        uint s = (uint)seed;
        // Broad and detail both thin the plantation: Wood exceeds 0.2 only while the larger of
        // them stays below about zero. Broad -0.1 and detail -0.3 give 0.2 + 0.14 = 0.34, before
        // the fine term adds 0.05 times its noise.
        var broad = Noise.Fbm(x / 900f, z / 900f, s + 203u, 3, 0.5f, 2.03f) + OpenBias;
        var detail = Noise.Fbm(x / 240f, z / 240f, s + 205u, 2, 0.5f, 2.03f) - 0.34f;
        return 0.2f - 1.4f * MathF.Max(broad, detail)
            + 0.05f * Noise.Fbm(x / 90f, z / 90f, s + 204u, 2, 0.5f, 2.03f);
    }

    /// <summary>Plants every tree. <paramref name="clearings"/> are (x,z,r)
    /// discs the trees must keep clear of.</summary>
    public static Tree[] Trees(Terrain land, (float X, float Z, float R)[]? clearings = null)
    {
        uint s = (uint)land.Seed;
        var towns = TestLayout.Towns(land.Seed);
        var settlements = TestLayout.Settlements(land.Seed);
        var trees = new List<Tree>();
        var crowns = new CrownGrid();

        bool NearTown(float x, float z)
        {
            // Nothing planted within 310 m of a town,
            foreach (var (cx, cz) in towns)
                if ((cx - x) * (cx - x) + (cz - z) * (cz - z) < 310f * 310f) return true;
            // nor of a settlement, nor inside a clearing.
            foreach (var (sx, sz) in settlements)
                if ((sx - x) * (sx - x) + (sz - z) * (sz - z) < 310f * 310f) return true;
            if (clearings != null)
                foreach (var (cx, cz, r) in clearings)
                    if ((cx - x) * (cx - x) + (cz - z) * (cz - z) < r * r) return true;
            return false;
        }

        float Block(float x, float z) => Wood(land.Seed, x, z);

        // The wooded blocks, on a 32 m grid. In cells the plantation field
        // reaches (Block > 0.12), dense trees grow where Block > 0.2 on dry,
        // gentle ground between 10 m and 320 m, thinning toward the edges. In
        // cells of the broad scrub field, oak and hawthorn grow in hollows
        // between 12 m and 200 m, outside the plantation.
        const int G = 32, N = 8192 / G;
        for (int gz = 0; gz < N; gz++)
            for (int gx = 0; gx < N; gx++)
            {
                float cellX = (gx + 0.5f) * G, cellZ = (gz + 0.5f) * G;
                // Both gates are read only at the cell centre; each candidate below is tested
                // again at its own point.
                bool dense = Block(cellX, cellZ) > 0.12f;
                bool extent = Noise.Fbm(cellX / 210f, cellZ / 210f, s + 213u,
                    3, 0.5f, 2.03f) > 0.02f;
                if (!dense && !extent) continue;
                for (int n = 0; n < 64; n++)
                {
                    // id stays unique per row and slot only while the slot count is at most 64;
                    // together with gx it seeds every draw for this candidate.
                    int id = gz * 64 + n;
                    // Candidates fall anywhere within their own 32 m cell.
                    float x = (gx + Noise.Random01(gx, id, s + 240u)) * G;
                    float z = (gz + Noise.Random01(gx, id, s + 241u)) * G;
                    float deciding = Noise.Random01(gx, id, s + 242u);
                    float pick = Noise.Random01(gx, id, s + 243u);
                    float size = Noise.Random01(gx, id, s + 244u);
                    float yaw0 = Noise.Random01(gx, id, s + 245u);
                    float edge = Noise.Smoothstep(-0.4f, 0.15f,
                        Noise.Fbm(x / 55f, z / 55f, s + 230u, 2, 0.5f, 2.03f));
                    if (dense)
                    {
                        float density = Block(x, z);
                        if (density > 0.2f)
                        {
                            float h = land.Height(x, z);
                            if (!(h < 10f || h > 320f || land.Slope(x, z) > 0.6f))
                            {
                                float core = Noise.Smoothstep(0.2f, 0.29f, density);
                                // Inside the core (core above 0.5) the keep chance follows the
                                // edge noise, from 0.04 to 0.94; outside it, it rises with core
                                // from 0.05 to 0.25, e.g. core 0.3 gives 0.17.
                                float keep = core > 0.5f ? 0.04f + 0.9f * edge : 0.05f + 0.4f * core;
                                if (!(deciding > keep) && Ground(x, z, 2.5f))
                                {
                                    // Toward the core the first three kinds dominate. At core 1, a
                                    // pick below 0.95 gives one of kinds 0 to 2, below 0.97 kind 3
                                    // or 4, otherwise 5 or 6; at core 0 those limits drop to 0.35
                                    // and 0.67.
                                    int kind = pick < 0.95f - 0.6f * (1f - core)
                                        ? (byte)(Noise.Random01(gx, id, s + 246u) * 3f)
                                        : pick < 0.97f - 0.3f * (1f - core)
                                            ? (Noise.Random01(gx, id, s + 247u) < 0.5f ? 3 : 4)
                                            : (Noise.Random01(gx, id, s + 248u) < 0.5f ? 5 : 6);
                                    // Larger toward the core; the later kinds lean
                                    // downwind, the rest face any way.
                                    float fetch = 0.45f + 0.55f * core * (0.6f + 0.4f * edge);
                                    // Scale runs from 0.4 + 0.95 × 0.45 × 0.45 ≈ 0.59 at a thin
                                    // edge with the smallest size draw, up to 1.35 at full core,
                                    // edge and size.
                                    float denseScale = 0.4f + 0.95f * fetch * (0.45f + 0.55f * size);
                                    float yaw = kind >= 3 ? Downwind + (yaw0 - 0.5f) * 1.4f : yaw0 * Tau;
                                    Plant((TreeKind)kind, x, z, denseScale, yaw);
                                    // A candidate that gets here never falls through to the scrub
                                    // pass, even when Plant refuses it for crowding.
                                    continue;
                                }
                            }
                        }
                    }
                    if (!extent) continue;
                    // Same field and salt as the cell gate, now read at the tree's own point
                    // against the stricter 0.06 threshold.
                    float ex = Noise.Fbm(x / 210f, z / 210f, s + 213u, 3, 0.5f, 2.03f);
                    if (ex < 0.06f || InPlantation(x, z)) continue;
                    float eh = land.Height(x, z);
                    if (eh < 12f || eh > 200f || land.Slope(x, z) > 0.55f) continue;
                    float ring = 0f;
                    for (int k = 0; k < 8; k++)
                        ring += land.Height(x + MathF.Cos(k * MathF.PI / 4f) * 180f,
                            z + MathF.Sin(k * MathF.PI / 4f) * 180f);
                    // The mean height 180 m out, less this height, is the hollow's depth. It must
                    // reach 12 - 40(ex - 0.12) m, e.g. 14.4 m at ex 0.06 and 8.8 m at ex 0.2.
                    if (ring / 8f - eh
                        < 12f - 40f * (ex - 0.12f) || !Ground(x, z, 3f)) continue;
                    float scrub = Noise.Smoothstep(0.06f, 0.2f, ex);
                    // At most 0.32 of candidates survive, reached at full scrub and full edge.
                    float scrubKeep = 0.04f + 0.28f * scrub * (0.4f + 0.6f * edge);
                    if (deciding > scrubKeep) continue;
                    // The oak share rises from 0.55 to 0.8 with scrub.
                    TreeKind sk = pick < 0.55f + 0.25f * scrub
                        ? (Noise.Random01(gx, id, s + 249u) < 0.5f ? TreeKind.OakA : TreeKind.OakB)
                        : (Noise.Random01(gx, id, s + 250u) < 0.5f ? TreeKind.HawthornA : TreeKind.HawthornB);
                    // Scale spans 0.66 to 1.3.
                    float scale = 0.5f + 0.8f * (0.4f + 0.6f * scrub) * (0.5f + 0.5f * size);
                    Plant(sk, x, z, scale, Downwind + (yaw0 - 0.5f) * 1.6f);
                }
            }

        // Lone hawthorns over the open moor, now and then a small clump of up
        // to four.
        for (int i = 0; i < 9000; i++)
        {
            // This pass draws 9000 uniform candidates over the 8192 m square.
            float x = Noise.Random01(i, 17, s + 220u) * Protocol.MapSize;
            float z = Noise.Random01(i, 19, s + 221u) * Protocol.MapSize;
            float h = land.Height(x, z);
            if (h < 25f || h > 260f || land.Slope(x, z) > 0.4f) continue;
            if (Noise.Fbm(x / 700f, z / 700f, s + 222u, 3, 0.5f, 2.03f) < -0.05f) continue;

            // Three in ten candidates become clumps of 1 + floor(4r) trees, so a clump may still
            // hold a single tree.
            int n = Noise.Random01(i, 23, s + 223u) < 0.30f
                ? 1 + (int)(Noise.Random01(i, 29, s + 224u) * 4f)
                : 1;
            for (int k = 0; k < n; k++)
            {
                // The first tree sits on the candidate point; the rest scatter within ±8 m, and
                // each is tested for open ground on its own.
                float tx = x + (k == 0 ? 0f : (Noise.Random01(i, 31 + k, s + 225u) - 0.5f) * 16f);
                float tz = z + (k == 0 ? 0f : (Noise.Random01(i, 37 + k, s + 226u) - 0.5f) * 16f);
                if (!Open(tx, tz)) continue;
                Plant(Noise.Random01(i, 41 + k, s + 227u) < 0.5f
                        ? TreeKind.HawthornA : TreeKind.HawthornB,
                    tx, tz,
                    0.75f + 0.5f * Noise.Random01(i, 47 + k, s + 229u),
                    Downwind + (Noise.Random01(i, 43 + k, s + 228u) - 0.5f) * 0.5f);
            }
        }

        // Hawthorn copses on the rises of the open moor, at least 110 m apart;
        // one to three trees each.
        var copses = new List<(float x, float z)>();
        // Copse sites sit on a 60 m grid inset 200 m from each edge, jittered by up to ±30 m.
        for (float gz = 200; gz < Protocol.MapSize - 200; gz += 60)
            for (float gx = 200; gx < Protocol.MapSize - 200; gx += 60)
            {
                float x = gx + (Noise.Random01((int)gx, (int)gz, s + 260u) - 0.5f) * 60f;
                float z = gz + (Noise.Random01((int)gx, (int)gz, s + 261u) - 0.5f) * 60f;
                float h = land.Height(x, z);
                if (h < 70f || h > 260f || land.Slope(x, z) > 0.35f) continue;
                if (Noise.Random01((int)gx, (int)gz, s + 262u) > 0.6f) continue;
                if (Moorland.RidgeRise(land, x, z, 50f) < 5f) continue;

                // Spacing is measured between copse sites, not between their trees.
                bool apart = true;
                foreach (var (cx, cz) in copses)
                    if ((cx - x) * (cx - x) + (cz - z) * (cz - z) < 110f * 110f)
                    { apart = false; break; }
                if (!apart || !Open(x, z)) continue;

                // A quarter of the sites get 2 or 3 trees; the rest get one.
                int n = Noise.Random01((int)gx, (int)gz, s + 263u) < 0.25f
                    ? 2 + (int)(Noise.Random01((int)gx, (int)gz, s + 264u) * 2f)
                    : 1;
                bool planted = false;
                for (int k = 0; k < n; k++)
                {
                    float px = x + (k == 0 ? 0f : (Noise.Random01((int)gx + k, (int)gz, s + 265u) - 0.5f) * 12f);
                    float pz = z + (k == 0 ? 0f : (Noise.Random01((int)gx, (int)gz + k, s + 266u) - 0.5f) * 12f);
                    // The first tree's point was already checked by Open above.
                    if (k > 0 && !Open(px, pz)) continue;
                    planted |= Plant(Noise.Random01((int)gx + k, (int)gz, s + 267u) < 0.5f
                            ? TreeKind.HawthornA : TreeKind.HawthornB,
                        px, pz,
                        1.05f + 0.45f * Noise.Random01((int)gx + k, (int)gz, s + 268u),
                        Downwind + (Noise.Random01((int)gx, (int)gz + k, s + 269u) - 0.5f) * 0.4f);
                }
                // Only sites that planted at least one tree keep later copses 110 m away.
                if (planted) copses.Add((x, z));
            }
        // The passes run in this order, so the plantation and scrub claim crown space first and
        // the later hawthorn passes yield to them.
        return trees.ToArray();

        bool Ground(float x, float z, float room) =>
            land.IsDry(x, z, 1.5f) && land.Height(x, z) > 6f && !NearTown(x, z)
            && land.RoadDistance(x, z) > 5.6f
            && (land.Obstacles == null || !land.Obstacles.Hit(x, z, room));

        // The plantation's interior, which the passes over the open moor keep out of.
        bool InPlantation(float x, float z) => Block(x, z) > 0.24f;

        bool Open(float x, float z, float room = 2f) => Ground(x, z, room) && !InPlantation(x, z);

        // Plants one tree unless its crown crowds another's; reports whether it did.
        bool Plant(TreeKind kind, float x, float z, float scale, float yaw)
        {
            var tree = new Tree { Kind = kind, X = x, Z = z, Scale = scale, Yaw = yaw };
            // The crown radius depends on Kind and Scale, so the spacing check needs the filled-in
            // tree.
            if (!crowns.Clear(x, z, tree.CrownRadius)) return false;
            tree.Y = land.Height(x, z);
            trees.Add(tree);
            crowns.Add(x, z, tree.CrownRadius);
            return true;
        }
    }

    /// <summary>
    /// The crowns planted so far, bucketed by 8 m cell, so a new tree need only
    /// check its neighbours.
    /// </summary>
    private sealed class CrownGrid
    {
        private const float Cell = 8f;
        /// <summary>
        /// 1024 cells of 8 m a side.
        /// </summary>
        private static readonly int Dim = (int)(Protocol.MapSize / Cell);
        private readonly Dictionary<int, List<(float X, float Z, float R)>> _cells = new();
        /// <summary>
        /// Points off the 8192 m square clamp into the edge cells.
        /// </summary>
        private static int Coord(float v) => Math.Clamp((int)(v / Cell), 0, Dim - 1);

        public bool Clear(float x, float z, float r)
        {
            int cx = Coord(x), cz = Coord(z);
            // Looking one cell each way catches every crowding pair only while three quarters of
            // two summed radii stay within 8 m.
            for (int dz = Math.Max(0, cz - 1); dz <= Math.Min(Dim - 1, cz + 1); dz++)
                for (int dx = Math.Max(0, cx - 1); dx <= Math.Min(Dim - 1, cx + 1); dx++)
                    if (_cells.TryGetValue(dz * Dim + dx, out var list))
                        foreach (var (tx, tz, tr) in list)
                        {
                            // Crowns keep three quarters of their summed radii apart.
                            float min = (r + tr) * 0.75f;
                            if ((tx - x) * (tx - x) + (tz - z) * (tz - z) < min * min)
                                return false;
                        }
            return true;
        }

        public void Add(float x, float z, float r)
        {
            // Row-major key, matching the lookup in Clear.
            int key = Coord(z) * Dim + Coord(x);
            if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = [];
            list.Add((x, z, r));
        }
    }
}

using System;
using System.Collections.Generic;

namespace Quavolio.Net
{
    // The wild world's dressing — drystone wall enclosures, thorn bushes, gorse and fallen trees —
    // all derived deterministically from the terrain, the buildings and the trees, so every side
    // that runs it gets the same result. Draws come from Noise.Random01 and Noise.Fbm only, and the
    // rejection tests run in a fixed order.
    public static class Moorland
    {
        const float Section = 4f;
        const float Tau = MathF.PI * 2f;

        // Shoulder room kept between bushes, and between a bush and a wall, so a path stays walkable.
        const float WalkGap = 0.9f;

        /// <summary>
        /// 1024 × 8 m, 256 × 32 m and 512 × 16 m all cover the same 8192 m square.
        /// </summary>
        const int Dim = 1024;       // 8 m cells: walls and bushes
        const int BigDim = 256;     // 32 m cells: buildings
        const int TreeDim = 512;    // 16 m cells: tree counts for the woodland test
        const float Cell = 8f;

        public sealed class Placed
        {
            /// <summary>
            /// X and Z give the section's centre, Y the ground height at its lower end, and Yaw its
            /// direction as (cos Yaw, -sin Yaw).
            /// </summary>
            public (float X, float Z, float Y, float Yaw)[] Walls;
            public Scatter[] Scatter;
        }

        /// <summary>
        /// Order matters: walls go first so every bush test sees them, gorse claims room before
        /// thorns, and logs go last and keep clear of both. The context records walls and bushes as
        /// they are accepted, so an earlier placement can block a later one.
        /// </summary>
        public static Placed Place(Terrain land, Building[] buildings, Tree[] trees, Func<float, float, float> gorse = null)
        {
            var c = new Context(land, buildings, trees);
            var walls = FieldWalls(c);
            var scatter = new List<Scatter>();
            Gorse(c, gorse ?? new Func<float, float, float>(c.DefaultGorse), scatter);
            Thorns(c, walls, trees, scatter);
            FallenTrees(c, trees, scatter);
            return new Placed { Walls = walls.ToArray(), Scatter = scatter.ToArray() };
        }

        // How far a point stands above the ground d away on both sides, the most over four directions.
        public static float RidgeRise(Terrain land, float x, float z, float d)
        {
            var h = land.Height(x, z);
            var rise = 0f;
            for (var k = 0; k < 4; k++)
            {
                var a = k * MathF.PI / 4f;
                var dx = MathF.Cos(a) * d;
                var dz = MathF.Sin(a) * d;
                // Taking the smaller drop of each pair counts only ground that falls away on both
                // sides. A plain slope or a hollow gives 0, and the result is never negative.
                var drop = MathF.Min(h - land.Height(x + dx, z + dz), h - land.Height(x - dx, z - dz));
                if (drop > rise) rise = drop;
            }
            return rise;
        }

        // ────────────────────────────────────────────────────────────── the query context

        // Everything the placement needs, gathered once: terrain, towns, buildings binned with their
        // reach, tree counts per cell, and the walls and bushes placed so far.
        sealed class Context
        {
            public readonly Terrain Land;
            public readonly uint S;
            public readonly (float X, float Z)[] Towns;
            public readonly (float X, float Z)[] Settlements;

            readonly List<int>[] _buildingGrid;     // indices into _buildings
            readonly Building[] _buildings;
            readonly byte[] _treeCount;             // trees per 16 m cell
            readonly List<(float X, float Z, float Yaw)>[] _walls;   // 8 m cells: the walls placed so far
            readonly List<(float X, float Z, float R)>[] _bushes;    // placed bushes and their reach

            public Context(Terrain land, Building[] buildings, Tree[] trees)
            {
                Land = land;
                S = (uint)land.Seed;
                Towns = TestLayout.Towns(land.Seed);
                Settlements = TestLayout.Settlements(land.Seed);
                _buildings = buildings;
                _buildingGrid = new List<int>[BigDim * BigDim];
                for (var bi = 0; bi < buildings.Length; bi++)
                {
                    var b = buildings[bi];
                    // Each building is listed in every 32 m cell its reach box touches. A 20 × 10
                    // m footprint has a half-diagonal of about 11.2 m, so its reach is about 15.2
                    // m.
                    var reach = MathF.Sqrt(b.Size.L * b.Size.L + b.Size.W * b.Size.W) / 2f + 4f;
                    for (var az = Big(b.Z - reach); az <= Big(b.Z + reach); az++)
                        for (var ax = Big(b.X - reach); ax <= Big(b.X + reach); ax++)
                            (_buildingGrid[az * BigDim + ax] ??= new List<int>()).Add(bi);
                }
                _treeCount = new byte[TreeDim * TreeDim];
                foreach (var t in trees)
                {
                    var i = Math.Clamp((int)(t.Z / 16f), 0, TreeDim - 1) * TreeDim
                          + Math.Clamp((int)(t.X / 16f), 0, TreeDim - 1);
                    // Counts stop at 255 rather than wrap.
                    if (_treeCount[i] < 255) _treeCount[i]++;
                }
                _walls = new List<(float, float, float)>[Dim * Dim];
                _bushes = new List<(float, float, float)>[Dim * Dim];
            }

            /// <summary>
            /// Positions outside the 8192 m square clamp into the edge cells.
            /// </summary>
            static int Big(float v) => Math.Clamp((int)(v / 32f), 0, BigDim - 1);
            static int Small(float v) => Math.Clamp((int)(v / Cell), 0, Dim - 1);

            public float TownDistance(float x, float z)
            {
                var d = float.MaxValue;
                foreach (var t in Towns) d = MathF.Min(d, Dist(x, z, t.X, t.Z));
                return d;
            }

            public float SettlementDistance(float x, float z)
            {
                var d = float.MaxValue;
                foreach (var s in Settlements) d = MathF.Min(d, Dist(x, z, s.X, s.Z));
                return d;
            }

            public bool NearBuilding(float x, float z, float margin)
            {
                // Footprints the obstacle map knows are tested first; the binned buildings are then
                // tested by their half-diagonal plus the margin.
                if (Land.Obstacles != null && Land.Obstacles.InsideBuilding(x, z, margin)) return true;
                // Only the point's own 32 m cell is searched, so a building is found only where
                // its binned box (half-diagonal plus 4 m) covers that cell.
                var grid = _buildingGrid[Big(z) * BigDim + Big(x)];
                if (grid == null) return false;
                foreach (var bi in grid)
                {
                    var b = _buildings[bi];
                    var reach = MathF.Sqrt(b.Size.L * b.Size.L + b.Size.W * b.Size.W) / 2f + margin;
                    if (Dist(x, z, b.X, b.Z) < reach) return true;
                }
                return false;
            }

            /// <summary>
            /// Three or more trees in the 16 m cell count as woodland.
            /// </summary>
            public bool Wooded(float x, float z) =>
                _treeCount[Math.Clamp((int)(z / 16f), 0, TreeDim - 1) * TreeDim + Math.Clamp((int)(x / 16f), 0, TreeDim - 1)] >= 3;

            public void AddWall(float x, float z, float yaw)
                => (_walls[Small(z) * Dim + Small(x)] ??= new List<(float, float, float)>()).Add((x, z, yaw));

            // Distance from (x,z) to the nearest wall section, each a 4 m segment centred on its
            // point, searched over the 3×3 cells around.
            public float WallDistance(float x, float z)
            {
                var best = float.MaxValue;
                var sx = Small(x);
                var sz = Small(z);
                // A section outside these 3×3 cells is at least 6 m away (an 8 m cell less the 2 m
                // half-length), so the result is exact up to 6 m. With no section near, it stays
                // float.MaxValue.
                for (var az = Math.Max(0, sz - 1); az <= Math.Min(Dim - 1, sz + 1); az++)
                    for (var ax = Math.Max(0, sx - 1); ax <= Math.Min(Dim - 1, sx + 1); ax++)
                    {
                        var list = _walls[az * Dim + ax];
                        if (list == null) continue;
                        foreach (var w in list)
                        {
                            // This recovers the direction Connect stored as yaw = atan2(-uz, ux).
                            var dx = MathF.Cos(w.Yaw);
                            var dz = -MathF.Sin(w.Yaw);
                            var rx = x - w.X;
                            var rz = z - w.Z;
                            // Projecting onto the section's axis and clamping to its 2 m
                            // half-length gives the nearest point on the segment.
                            var t = Math.Clamp(rx * dx + rz * dz, -2f, 2f);
                            best = MathF.Min(best, Dist(rx, rz, dx * t, dz * t));
                        }
                    }
                return best;
            }

            // Clearance between a candidate bush and every bush already placed within a cell
            // either way: both reaches plus the walking gap.
            public bool BushRoom(float x, float z, float r)
            {
                var sx = Small(x);
                var sz = Small(z);
                for (var az = Math.Max(0, sz - 1); az <= Math.Min(Dim - 1, sz + 1); az++)
                    for (var ax = Math.Max(0, sx - 1); ax <= Math.Min(Dim - 1, sx + 1); ax++)
                    {
                        var list = _bushes[az * Dim + ax];
                        if (list == null) continue;
                        foreach (var (bx, bz, br) in list)
                            if (Dist(x, z, bx, bz) < r + br + WalkGap) return false;
                    }
                return true;
            }

            public void AddBush(float x, float z, float r)
                => (_bushes[Small(z) * Dim + Small(x)] ??= new List<(float, float, float)>()).Add((x, z, r));

            // The default gorse field: none on low, high, steep or hollow ground; otherwise broad
            // noise patches or a scatter along the roads, thinning out towards the high ground.
            public float DefaultGorse(float x, float z)
            {
                var h = Land.Height(x, z);
                if (h < 8f || h > 230f || Land.Slope(x, z) > 0.5f) return 0f;
                var lr = 0f;
                for (var k = 0; k < 6; k++) lr += Land.Height(x + MathF.Cos(k * 1.047f) * 40f, z + MathF.Sin(k * 1.047f) * 40f);
                // A point more than 5 m below the mean of six heights on a 40 m ring sits in a
                // hollow.
                if (lr / 6f - h > 5f) return 0f;
                var patches = Noise.Smoothstep(-0.05f, 0.3f, Noise.Fbm(x / 420f, z / 420f, S + 801u, 3, 0.5f, 2.03f));
                var lanes = 1f - Noise.Smoothstep(6f, 30f, Land.RoadDistance(x, z));
                // The lane scatter draws one value per whole metre of position. The result runs
                // from 0 to 1 and fades out between 150 m and 230 m of height.
                return MathF.Max(patches, 0.6f * lanes * (0.5f + 0.5f * Noise.Random01((int)x, (int)z, S + 802u)))
                     * (1f - Noise.Smoothstep(150f, 230f, h));
            }
        }

        // ─────────────────────────────────────────────── walls: ancient field boundaries

        // Field walls are polylines laid as 4 m sections; every section kept is recorded so bushes
        // and logs keep clear of it.
        static List<(float X, float Z, float Y, float Yaw)> FieldWalls(Context c)
        {
            var land = c.Land;
            var s = c.S;
            var walls = new List<(float X, float Z, float Y, float Yaw)>();
            var line = 0;

            // Enclosures around towns and settlements: an inner radius left clear and an outer reach.
            var rings = new List<(float X, float Z, float R0, float Reach)>();
            foreach (var t in c.Towns) rings.Add((t.X, t.Z, 121f, 480f));
            foreach (var t in c.Settlements) rings.Add((t.X, t.Z, 35f, 300f));
            for (var ci = 0; ci < rings.Count; ci++)
            {
                var (cx, cz, r0, reach) = rings[ci];
                var fc = s + 710u + (uint)(ci * 13);
                // Lanes are undirected, so half a turn covers every orientation.
                var o = Noise.Random01(ci, 1, fc + 3) * MathF.PI;
                var (ax, az) = (MathF.Cos(o), MathF.Sin(o));   // along
                var (bx, bz) = (-az, ax);                      // out
                // Lanes run 20% past the reach so they cross the whole noisy plot, and InPlot
                // trims them.
                var span = reach * 1.2f;

                float Radius(float a) => reach * (0.8f + 0.35f * Noise.Fbm(MathF.Cos(a) * 1.6f + ci * 7.1f, MathF.Sin(a) * 1.6f, fc + 1, 3, 0.5f, 2.03f));
                bool InPlot(float x, float z)
                {
                    var r = Dist(x, z, cx, cz);
                    // Lane walls stop 3 m inside the rim so they don't run into the rim wall.
                    return r > r0 && r < Radius(MathF.Atan2(z - cz, x - cx)) - 3f;
                }

                // Parallel lanes across the plot, 75–170 m apart.
                var offs = new List<float>();
                // The first lane starts 0–40 m past -span, then lanes follow at steps of 75–170 m.
                for (var y = -span + 40f * Noise.Random01(ci, 2, fc + 4); y < span; y += 75f + 95f * Noise.Random01(ci, offs.Count + 20, fc + 11))
                    offs.Add(y);

                // Each lane wanders a few metres off its straight line.
                float Jag(int wl, float t) => 9f * Noise.Fbm(t / 70f + wl * 4.1f, ci * 1.7f, fc + 7, 2, 0.5f, 2.03f);

                void Trace(Func<float, (float X, float Z)> at, float from, float to, float gate)
                {
                    var pts = new List<(float, float)>();
                    // Sampling every 2 m makes pts.Count × 2 the run's length in metres. A run
                    // needs more than three samples to be kept, and its gate lands at the drawn
                    // fraction of that length: 40 samples and 0.3 put it at 24 m.
                    for (var u = from; u <= to; u += 2f)
                    {
                        var p = at(u);
                        if (InPlot(p.X, p.Z)) pts.Add(p);
                        else
                        {
                            // Leaving the plot ends the run; a finished run gets one gate at a
                            // fraction of its length.
                            if (pts.Count > 3) Connect(pts, new[] { pts.Count * 2f * gate });
                            pts = new List<(float, float)>();
                        }
                    }
                    if (pts.Count > 3) Connect(pts, new[] { pts.Count * 2f * gate });
                }

                // Walls along each lane, laid in runs of 60–180 m with some runs left out.
                for (var wl = 0; wl < offs.Count; wl++)
                {
                    (float X, float Z) OnLane(float t) => (cx + ax * t + bx * (offs[wl] + Jag(wl, t)),
                                                           cz + az * t + bz * (offs[wl] + Jag(wl, t)));
                    var y = -span;
                    for (var run = 0; y < span; run++)
                    {
                        var len = 60f + 120f * Noise.Random01(ci * 50 + wl, run, fc + 9);
                        // About 15% of runs are left without a wall.
                        if (Noise.Random01(ci * 50 + wl, run + 200, fc + 10) > 0.15f)
                            Trace(OnLane, y, y + len, Noise.Random01(ci * 50 + wl, run + 400, fc + 8));
                        y += len;
                    }
                }

                // Cross walls between neighbouring lanes, leaning a little.
                for (var li = 0; li + 1 < offs.Count; li++)
                {
                    var wl = li;
                    for (var t = -span + 70f * Noise.Random01(ci * 50 + li, 600, fc + 12); t < span; t += 55f + 110f * Noise.Random01(ci * 50 + li, (int)t + 700, fc + 13))
                    {
                        if (Noise.Random01(ci * 50 + li, (int)t + 900, fc + 14) < 0.15f) continue;      // a gap or barn doorway
                        // T is this crossing's own copy for the local functions. lean shifts the
                        // wall up to a quarter metre along for each metre across.
                        var T = t; var lean = (Noise.Random01(ci * 50 + li, (int)t + 1100, fc + 15) - 0.5f) * 0.5f;
                        var a = offs[wl] + Jag(wl, T);
                        var b = offs[wl + 1] + Jag(wl + 1, T);
                        float Along(float u) => T + lean * (u - a) + 6f * Noise.Fbm(u / 60f + T * 0.013f, li * 2.9f + ci, fc + 17, 2, 0.5f, 2.03f);
                        (float X, float Z) At(float u) => (cx + ax * Along(u) + bx * u,
                                                            cz + az * Along(u) + bz * u);
                        // Stopping 0.5 m short of both lanes keeps the cross wall just off the
                        // lane walls it meets.
                        Trace(At, a + 0.5f, b - 0.5f, Noise.Random01(ci * 50 + li, (int)t + 1300, fc + 16));
                    }
                }

                // The plot's outer edge: one ring at the noisy radius, with gates along it.
                var rim = new List<(float X, float Z)>();
                var prevX = 0f; var prevZ = 0f;
                var length = 0f;
                // Steps of 1.5/reach radians give about 1.5 m of arc at the nominal reach,
                // 0.003125 rad for a 480 m town. The small tolerance lets the last step land on a
                // full turn.
                for (var ang = 0f; ang <= Tau + 0.001f; ang += 1.5f / reach)
                {
                    var rr = Radius(ang);
                    var x = cx + MathF.Cos(ang) * rr;
                    var z = cz + MathF.Sin(ang) * rr;
                    if (rim.Count > 0) length += Dist(x, z, prevX, prevZ);
                    rim.Add((x, z));
                    prevX = x; prevZ = z;
                }
                var rimGates = new List<float>();
                // The first rim gate comes 60–140 m along, then one every 180–340 m.
                for (var g = 60f + 80f * Noise.Random01(ci, 300, fc + 12); g < length; g += 180f + 160f * Noise.Random01(ci, (int)g, fc + 13)) rimGates.Add(g);
                Connect(rim, rimGates.ToArray());
            }

            // A handful of enclosed paddocks in the open country (not round any settlement, which
            // already has its plot system), each with its own small gap set.
            const int fields = 9;
            for (var fi = 0; fi < fields; fi++)
            {
                var fc = s + 760u + (uint)(fi * 17);
                float cx = 0, cz = 0;
                bool got = false;
                // A paddock gets up to 60 tries for a centre between 600 m and 7592 m on each
                // axis. If none passes, it is skipped, so there may be fewer than nine.
                for (var tr = 0; tr < 60 && !got; tr++)
                {
                    cx = 600f + Noise.Random01(fi, tr, fc) * 6992f;
                    cz = 600f + Noise.Random01(fi, tr + 100, fc) * 6992f;
                    var h = land.Height(cx, cz);
                    got = h > 60f && h < 230f && c.TownDistance(cx, cz) > 820f && c.SettlementDistance(cx, cz) > 450f;
                }
                if (!got) continue;
                var a1 = Noise.Random01(fi, 200, fc) * MathF.PI;
                var ax = MathF.Cos(a1); var az = MathF.Sin(a1);
                var lanes = 2 + (int)(Noise.Random01(fi, 201, fc) * 3);
                var sp = 150f + 90f * Noise.Random01(fi, 202, fc);
                for (var li = 0; li < lanes; li++)
                {
                    // Lanes are centred on the paddock, so three lanes 200 m apart sit at -200, 0
                    // and +200.
                    var offc = (li - (lanes - 1) / 2f) * sp;
                    var reach = 500f + 800f * Noise.Random01(fi, 210 + li, fc);
                    var skew = (Noise.Random01(fi, 220 + li, fc) - 0.5f) * 300f;
                    var pts = new List<(float, float)>();
                    for (var t = -reach + skew; t <= reach + skew; t += 2f)
                    {
                        float Jag(float u) => 30f * Noise.Fbm(u / 400f + li * 5.3f, fi * 2.1f, fc + 1, 2, 0.5f, 2.03f);
                        float x = cx + ax * t - az * (offc + Jag(t));
                        float z = cz + az * t + ax * (offc + Jag(t));
                        // A lane ends at its first point out of bounds or too near a town or
                        // settlement and does not resume beyond it.
                        if (x < 60 || z < 60 || x > 8132 || z > 8132 || c.TownDistance(x, z) < 670f || c.SettlementDistance(x, z) < 380f) break;
                        pts.Add((x, z));
                    }
                    // A lane with fewer than 50 samples, about 100 m, gets no wall.
                    if (pts.Count < 50) continue;
                    var gates = new List<float>();
                    // The first gate comes at 120–320 m, then one every 250–450 m.
                    for (var g = 120f + 200f * Noise.Random01(fi, 230 + li, fc); g < pts.Count * 2f; g += 250f + 200f * Noise.Random01(fi, (int)g, fc + 2)) gates.Add(g);
                    Connect(pts, gates.ToArray());
                }
            }
            return walls;

            // Lays a polyline as a section every 3.88 m of its length; a section is dropped at a
            // gate, in a noise gap, now and then at random, or where TryWall refuses it.
            void Connect(List<(float X, float Z)> pts, float[] gates)
            {
                // Each polyline gets its own line number, which keys its random drops.
                line++;
                var acc = 0f;
                var seg = 0;
                var at = 0f;
                var end = 0;
                // Walk the polyline; each section's centre is placed with its yaw along the polyline.
                while (true)
                {
                    var h = Section - 0.12f;
                    // The walk advances a further 3.88 m across segment joins. It only stops where
                    // at + h ≤ len with h > 0, so the segment it stops on has positive length and
                    // ul below is never zero.
                    while (seg + 1 < pts.Count)
                    {
                        var len = Dist(pts[seg].X, pts[seg].Z, pts[seg + 1].X, pts[seg + 1].Z);
                        if (at + h <= len) { at += h; break; }
                        h -= len - at;
                        at = 0f;
                        seg++;
                    }
                    // A tail shorter than one step at the end of the polyline gets no section.
                    if (seg + 1 >= pts.Count) break;
                    // end counts every stepped section, dropped or not, so the random drop below
                    // keys on a stable index within the line.
                    end++;
                    acc += Section - 0.12f;
                    var ux = pts[seg + 1].X - pts[seg].X;
                    var uz = pts[seg + 1].Z - pts[seg].Z;
                    var ul = Dist(pts[seg].X, pts[seg].Z, pts[seg + 1].X, pts[seg + 1].Z);
                    ux /= ul; uz /= ul;
                    // The centre sits 2 m back from the stepped point along the current segment,
                    // so 4 m sections stepped 3.88 m apart overlap by 0.12 m.
                    var x = pts[seg].X + ux * (at - Section / 2f);
                    var z = pts[seg].Z + uz * (at - Section / 2f);
                    // Within 4 m of a gate position the section is left out.
                    var gate = false;
                    // acc is the distance walked to the end of this section; the 8 m window drops
                    // two or three consecutive sections around each gate.
                    foreach (var g in gates) if (MathF.Abs(acc - g) < 4f) gate = true;
                    if (gate) continue;
                    if (Noise.Fbm(x / 70f, z / 70f, s + 701, 2, 0.5f, 2.03f) < -0.33f) continue;   // a gap
                    if (Noise.Random01(line, end, s + 702) < 0.03f) continue;                      // a man's been at it with a hammer
                    var yaw = MathF.Atan2(-uz, ux);
                    var hx = ux * Section / 2f;
                    var hz = uz * Section / 2f;
                    if (TryWall(x, z, hx, hz))
                    {
                        // The section rests on the lower of its two end heights; TryWall has
                        // already kept the difference within 1 m.
                        var y = MathF.Min(land.Height(x + hx, z + hz), land.Height(x - hx, z - hz));
                        walls.Add((x, z, y, yaw));
                        c.AddWall(x, z, yaw);
                    }
                }
            }

            bool TryWall(float x, float z, float hx, float hz)
            {
                if (!land.IsDry(x, z, 0) || !land.IsDry(x + hx, z + hz, 0) || !land.IsDry(x - hx, z - hz, 0)) return false;
                if (MathF.Abs(land.Height(x + hx, z + hz) - land.Height(x - hx, z - hz)) > 1f) return false;
                if (land.RoadDistance(x, z) < 5.1f) return false;
                if (c.NearBuilding(x, z, 4f) || c.Wooded(x, z)) return false;
                if (land.Obstacles != null && (land.Obstacles.Hit(x, z, 1.5f) || land.Obstacles.Hit(x + hx, z + hz, 0.8f) || land.Obstacles.Hit(x - hx, z - hz, 0.8f))) return false;
                return true;
            }
        }

        // ────────────────────────────────────────────────── thorns on the old hedges

        static void Thorns(Context c, List<(float X, float Z, float Y, float Yaw)> walls, Tree[] trees, List<Scatter> into)
        {
            var s = c.S;
            // A few wall sections grow a row of two to five thorn bushes along one side; a few oaks
            // get a thorn bush 5–10 m away.
            for (var wi = 0; wi < walls.Count; wi++)
            {
                // About 6% of sections get a thorn row.
                if (Noise.Random01(wi, 1, s + 820) > 0.06f) continue;
                var (wx, wz, _, yaw0) = walls[wi];
                var jx = MathF.Cos(yaw0);
                var jz = -MathF.Sin(yaw0);     // along the run, the thorns end to end
                var out0 = Noise.Random01(wi, 2, s + 821) < 0.5f ? -1f : 1f;
                var bushes = 2 + (int)(Noise.Random01(wi, 3, s + 822) * 4f);
                var acc = 0f;
                for (var i = 0; i < bushes; i++)
                {
                    var r = 0.7f + 0.6f * Noise.Random01(wi, 10 + i, s + 823);
                    // The offset from the wall line grows with bush size, from 1.1r + 0.5 m to
                    // 1.1r + 1.1 m, on the side out0 picks.
                    var off = 1.1f * r + 0.5f + 0.6f * Noise.Random01(wi, 20 + i, s + 824);
                    var x = wx + jx * acc - jz * out0 * off;
                    var z = wz + jz * acc + jx * out0 * off;
                    var kind = Noise.Random01(wi, 30 + i, s + 825) < 0.5f ? ScatterKind.ThornA : ScatterKind.ThornB;
                    // Thorns by a wall may stand 0.5 m from it instead of the usual 0.9 m.
                    TryBush(c, kind, x, z, r, into, byWall: true);
                    acc += 2.6f + 1.5f * Noise.Random01(wi, 40 + i, s + 826);
                }
            }
            for (var ti = 0; ti < trees.Length; ti++)
            {
                var t = trees[ti];
                if (t.Kind != TreeKind.OakA && t.Kind != TreeKind.OakB) continue;
                // About 5% of oaks get one.
                if (Noise.Random01(ti, 1, s + 830) > 0.05f) continue;
                var theta = Noise.Random01(ti, 2, s + 831) * Tau;
                var r2 = 5f + 5f * Noise.Random01(ti, 3, s + 832);
                var kind = Noise.Random01(ti, 4, s + 833) < 0.5f ? ScatterKind.ThornA : ScatterKind.ThornB;
                TryBush(c, kind, t.X + MathF.Cos(theta) * r2, t.Z + MathF.Sin(theta) * r2, 0.7f + 0.6f * Noise.Random01(ti, 5, s + 834), into);
            }
        }

        // A bush is kept only on dry, gentle ground clear of roads, towns, buildings, obstacles,
        // walls and the bushes already placed.
        static bool TryBush(Context c, ScatterKind kind, float x, float z, float scale, List<Scatter> into, bool byWall = false)
        {
            var land = c.Land;
            var probe = new Scatter { Kind = kind, X = x, Z = z, Scale = scale };
            var d = probe.Radius;
            if (x < 40 || z < 40 || x > 8152 || z > 8152) return false;
            if (!land.IsDry(x, z, 0) || land.Height(x, z) < 2f || land.Slope(x, z) > 0.55f) return false;
            // Road clearance is 2.6 m plus the bush's radius plus 1 m.
            if (land.RoadDistance(x, z) < 2.6f + d + 1f) return false;
            if (c.TownDistance(x, z) < 165f || c.SettlementDistance(x, z) < 45f) return false;
            if (c.NearBuilding(x, z, d + 2f)) return false;
            if (land.Obstacles != null && (land.Obstacles.Hit(x, z, d + 0.9f) || land.Obstacles.Hit(x, z, d) || land.Obstacles.Hit(x, z, d * 0.5f))) return false;
            if (c.WallDistance(x, z) < d + (byWall ? 0.5f : WalkGap)) return false;
            if (!c.BushRoom(x, z, d)) return false;
            probe.Y = land.Height(x, z);
            // Yaw is keyed on position in 10 cm steps, so it depends only on where the bush
            // stands.
            probe.Yaw = Noise.Random01((int)(x * 10), (int)(z * 10), c.S + 803) * Tau;
            into.Add(probe);
            // Recording the bush here makes later bushes and logs keep clear of it.
            c.AddBush(x, z, d);
            return true;
        }

        // ──────────────────────────────────────── gorse clumps: 40 000 seeds across the world

        static void Gorse(Context c, Func<float, float, float> gorse, List<Scatter> into)
        {
            var s = c.S;
            for (var n = 0; n < 40000; n++)
            {
                // Seeds fall uniformly over the 8192 m square.
                var bx = Noise.Random01(n, 1, s + 810) * Protocol.MapSize;
                var bz = Noise.Random01(n, 2, s + 811) * Protocol.MapSize;
                var v = gorse(bx, bz);
                if (v < 0.08f) continue;
                // Thin gorse (0.08–0.25) gives at most one lone bush, with chance 1.5 × v, so 30%
                // at v = 0.2.
                if (v < 0.25f)
                {
                    // Ragged fringes and the odd tussock standing alone on the bare ground.
                    if (Noise.Random01(n, 3, s + 812) < v * 1.5f)
                        TryBush(c, Noise.Random01(n, 6, s + 819) < 0.5f ? ScatterKind.GorseA : ScatterKind.GorseB, bx, bz, 0.5f + 0.6f * Noise.Random01(n, 7, s + 820), into);
                    continue;
                }
                if (Noise.Random01(n, 3, s + 812) > v) continue;
                // A clump holds 3 up to 3 + 20v bushes, up to 22 at v = 1, within 2.5 to 2.5 + 10v
                // metres.
                var bushes = 3 + (int)(v * 20f * Noise.Random01(n, 4, s + 813));
                var spread = 2.5f + 10f * v * Noise.Random01(n, 5, s + 814);
                for (var k = 0; k < bushes; k++)
                {
                    var theta = Noise.Random01(n, 10 + k, s + 815) * Tau;
                    // The square root spreads bushes evenly over the disc's area instead of
                    // bunching them at the centre.
                    var distance = spread * MathF.Sqrt(Noise.Random01(n, 40 + k, s + 816));
                    var x = bx + MathF.Cos(theta) * distance;
                    var z = bz + MathF.Sin(theta) * distance;
                    // Each bush needs gorse of at least 0.15 at its own spot.
                    if (gorse(x, z) < 0.15f) continue;
                    var kind = Noise.Random01(n, 70 + k, s + 817) < 0.5f ? ScatterKind.GorseA : ScatterKind.GorseB;
                    // tight is 1 at the clump's centre and 0 at its edge, so the bigger bushes
                    // grow in the middle.
                    var tight = 1f - distance / MathF.Max(spread, 0.1f);
                    TryBush(c, kind, x, z, 0.6f + 1.6f * v * tight * (0.5f + 0.5f * Noise.Random01(n, 100 + k, s + 818)), into);
                }
            }
        }

        // ─────────────────────────────────────────────────── fallen trees, broken or tipped

        static void FallenTrees(Context c, Tree[] trees, List<Scatter> into)
        {
            var s = c.S;
            // The first three tree kinds fall rarely, oaks a little more often; each fallen tree
            // tries six spots around its trunk.
            for (var ti = 0; ti < trees.Length; ti++)
            {
                var t = trees[ti];
                var fellable = (byte)t.Kind <= 2;
                var oak = t.Kind == TreeKind.OakA || t.Kind == TreeKind.OakB;
                if (!fellable && !oak) continue;
                // 0.4% of the first three kinds fall, and 2% of oaks.
                if (Noise.Random01(ti, 1, s + 840) > (fellable ? 0.004f : 0.02f)) continue;
                var log = new Scatter { Kind = fellable ? ScatterKind.FallenSpruce : ScatterKind.FallenOak, Scale = 0.8f + 0.4f * Noise.Random01(ti, 2, s + 841) };
                // The first of six spots 3–9 m from the trunk that fits is taken. If none fits,
                // the tree leaves no log.
                for (var k = 0; k < 6; k++)
                {
                    var th = Noise.Random01(ti, 10 + k, s + 842) * Tau;
                    var rd = 3f + 6f * Noise.Random01(ti, 20 + k, s + 843);
                    log.X = t.X + MathF.Cos(th) * rd;
                    log.Z = t.Z + MathF.Sin(th) * rd;
                    // Lying roughly along one heading, give or take 0.6 rad.
                    log.Yaw = 2.356f + (Noise.Random01(ti, 30 + k, s + 844) - 0.5f) * 1.2f;
                    if (!LogFits(c, ref log)) continue;
                    into.Add(log);
                    break;
                }
            }
        }

        static bool LogFits(Context c, ref Scatter log)
        {
            var land = c.Land;
            var dx = MathF.Cos(log.Yaw);
            var dz = -MathF.Sin(log.Yaw);
            var half = log.Length / 2f;
            // Every metre along the log: dry ground, clear of roads, buildings, walls, bushes and
            // obstacles, and the ground under it level to within 50 cm.
            var lo = float.MaxValue;
            var hi = float.MinValue;
            // The small tolerance keeps the far end's sample when half is a whole number of
            // metres.
            for (float t = -half; t <= half + 0.01f; t += 1f)
            {
                var px = log.X + dx * t;
                var pz = log.Z + dz * t;
                if (!land.IsDry(px, pz, 0)) return false;
                var y = land.Height(px, pz);
                lo = MathF.Min(lo, y);
                hi = MathF.Max(hi, y);
                if (land.RoadDistance(px, pz) < 4.1f) return false;
                // Each sample must keep the log's girth plus the walking gap clear of placed
                // bushes. Logs are never added to the bush map.
                if (c.NearBuilding(px, pz, 2f) || c.WallDistance(px, pz) < 1.2f || !c.BushRoom(px, pz, log.Girth)) return false;
                if (land.Obstacles != null && (land.Obstacles.Hit(px, pz, log.Girth / 2f + 0.4f) || land.Obstacles.Hit(px, pz, log.Girth / 2f) || land.Obstacles.Hit(px, pz, log.Girth / 4f))) return false;
            }
            if (hi - lo > 0.5f) return false;        // at most a 50 cm cross-slope fall
            // The log rests on the lowest ground under it.
            log.Y = lo;
            return true;
        }

        static float Dist(float ax, float az, float bx, float bz) =>
            MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
    }
}

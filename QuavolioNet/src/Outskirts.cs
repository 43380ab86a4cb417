using System;
using System.Collections.Generic;

namespace Quavolio.Net;

/// <summary>
/// The outskirts of the world: the wanderer's own places, hand-built pieces scattered across the land, and the only houses in it. Each is a footprint of boxes on real ground, the same spot on every copy, and the party's to find. The place kind is what decides what is there.
///
/// This is pure geometry, so it runs without a renderer: where things landed, that none landed too close to another, that each stood somewhere level enough, and the boxes its walls are made of.
/// </summary>
public static class Outskirts
{
    /// <summary>
    /// How far from a wide road a hunters' cabin must stand.
    /// </summary>
    public const float CabinFromRoads = 40f;

    /// <summary>
    /// Not within this of a town at all.
    /// </summary>
    public const float FromTowns = 600f;

    /// <summary>
    /// Clear of every settlement, so a find buried in a wall of trees is a house and not a settlement in miniature.
    /// </summary>
    public const float FromSettlements = 300f;

    /// <summary>
    /// Not within this of another place.
    /// </summary>
    public const float Apart = 250f;

    /// <summary>
    /// How many of each place kind a biome gets. A farmstead is one a way in, a hunters' cabin one in the deep, a campsite one in the pocket between, a ranger tower a square to keep, a crash site the find nothing on this map is for; the two cut out of the road are what a stretch of a road is for, somewhere the wanderer comes up short.
    /// </summary>
    public static int Wanted(PlaceKind kind)
        => kind switch
        {
            PlaceKind.Farmstead => 12,
            PlaceKind.HuntersCabin => 12,
            PlaceKind.Campsite => 10,
            PlaceKind.RangerTower => 4,
            PlaceKind.CrashSite => 3,
            PlaceKind.FuelStop => 4,
            PlaceKind.Roadblock => 4,
            _ => 0,
        };

    /// <summary>
    /// How hard a house is held, by what holds it: a fuel stop or a ranger tower is held harder than a house in the woods, and a crash site or a roadblock hardest of all.
    /// </summary>
    public static PlaceDanger DangerOf(PlaceKind kind)
        => kind == PlaceKind.CrashSite || kind == PlaceKind.Roadblock ? PlaceDanger.High : kind == PlaceKind.FuelStop || kind == PlaceKind.RangerTower ? PlaceDanger.Medium : PlaceDanger.Low;

    /// <summary>
    /// What a house holds, as the table the biome's other loot draws on: the farm's stores, the tower's medical stores, what the people at a crash site or a roadblock were carrying, and a camp's for the rest.
    /// </summary>
    public static LootTable TableOf(PlaceKind kind)
        => kind == PlaceKind.Farmstead ? LootTable.Farm
        : kind == PlaceKind.RangerTower ? LootTable.Medical
        : kind == PlaceKind.CrashSite || kind == PlaceKind.Roadblock ? LootTable.Military
        : LootTable.Camp;

    /// <summary>
    /// The place's name, for what it saves to.
    /// </summary>
    public static string Name(PlaceKind kind)
        => kind switch
        {
            PlaceKind.Farmstead => "Farmstead",
            PlaceKind.HuntersCabin => "Hunters' cabin",
            PlaceKind.Campsite => "Campsite",
            PlaceKind.RangerTower => "Ranger tower",
            PlaceKind.CrashSite => "Crash site",
            PlaceKind.FuelStop => "Fuel stop",
            PlaceKind.Roadblock => "Roadblock",
            _ => kind.ToString(),
        };

    /// <summary>
    /// Where the places are. Deterministic, so the wanderer finds the same buildings on every map; each kind in its places, and each draw tried at many spots until one is clear, so the right number of each stands on a map where some of the land is too wet, too high, or too close to something else to hold one.
    /// </summary>
    public static Place[] Pick(Terrain land)
    {
        // The seed is reused as a uint so each kind's salt can be added to it; in C#'s default
        // unchecked context that sum wraps rather than throws.
        var s = (uint)land.Seed;
        (float, float)[] towns = TestLayout.Towns(land.Seed), settlements = TestLayout.Settlements(land.Seed);
        var list = new List<Place>();

        // Order matters: Clear tests every place already in the list, so earlier kinds claim
        // ground first, and reordering these calls changes every map.
        PlaceAt(PlaceKind.CrashSite, 901, (x, z) => Wood(x, z) < 0.05f && land.RoadDistanceWide(x, z) > 80 && land.Slope(x, z) < 0.25f);
        PlaceAt(PlaceKind.RangerTower, 902, (x, z) => Wood(x, z) > 0.24f && land.Height(x, z) > 110 && land.Slope(x, z) < 0.3f);
        PlaceAt(PlaceKind.HuntersCabin, 903, (x, z) => Wood(x, z) > 0.26f && land.RoadDistanceWide(x, z) > CabinFromRoads && land.Slope(x, z) < 0.3f);
        PlaceAt(PlaceKind.Campsite, 904, (x, z) => { var w = Wood(x, z); return w > 0.17f && w < 0.25f && land.Slope(x, z) < 0.25f; });
        // Road places come after the wild ones, so they must also keep Apart from all of those.
        Cut(PlaceKind.FuelStop, 905);
        Cut(PlaceKind.Roadblock, 906);

        return list.ToArray();

        bool Clear(float x, float z, float r)
        {
            foreach (var t in towns)
                if (Dist(x, z, t.Item1, t.Item2) < FromTowns) return false;
            foreach (var t in settlements)
                if (Dist(x, z, t.Item1, t.Item2) < FromSettlements) return false;
            foreach (var p in list)
                if (Dist(x, z, p.X, p.Z) < Apart) return false;

            // Never in the margin, a margin of nothing a terrain can stand on.
            return x > r + 150 && z > r + 150 && x < Protocol.MapSize - r - 150 && z < Protocol.MapSize - r - 150;
        }

        // A footprint on real ground, one yaw for it: dry, off the roads, over the mesh, and no more than the ground's own rise across it.
        float Fits(float x, float z, float yaw, PlaceKind kind)
        {
            var p = new Place { Kind = kind, X = x, Z = z, Yaw = yaw };
            var (w, l) = p.Size;

            // A roadblock stands on the road and needs its ground nearly flat; every other house keeps off the road and may take a little more rise.
            var cut = kind == PlaceKind.Roadblock;
            var (lo, hi) = (float.MaxValue, float.MinValue);
            // Ground is sampled every 2 units, reaching 1 past each edge; for w = 10, a runs -6,
            // -4, …, 6, which is seven columns.
            for (var a = -w / 2 - 1; a <= w / 2 + 1; a += 2)
            for (var b = -l / 2 - 1; b <= l / 2 + 1; b += 2)
            {
                var (wx, wz) = p.ToWorld(a, b);
                // NaN is the "does not fit" answer, which Put tests for; any single bad sample
                // rejects the whole footprint.
                if (!land.IsDry(wx, wz, 3) || land.Height(wx, wz) < 6f) return float.NaN;
                if (!cut && land.RoadDistance(wx, wz) < 4.6f) return float.NaN;
                if (land.Obstacles != null && land.Obstacles.Hit(wx, wz, 3)) return float.NaN;
                var h = land.Height(wx, wz);
                lo = MathF.Min(lo, h);
                hi = MathF.Max(hi, h);
            }

            // Samples from 20.3 to 21.5 rise 1.2: that passes for a house (1.8) but fails a
            // roadblock (0.8). The lowest height is returned, so the floor sits on the lowest
            // ground.
            return hi - lo > (cut ? 0.8f : 1.8f) ? float.NaN : lo;
        }

        // The place at the lowest ground under its footprint, when the footprint fits there.
        bool Put(PlaceKind kind, float x, float z, float yaw)
        {
            var y = Fits(x, z, yaw, kind);
            if (float.IsNaN(y)) return false;
            list.Add(new Place { Kind = kind, X = x, Y = y, Z = z, Yaw = yaw });
            return true;
        }

        // Draws spots for one kind until enough are placed or the tries run out.
        void PlaceAt(PlaceKind kind, uint salt, Func<float, float, bool> good, int tries = 4000)
        {
            // placed counts places that were put down. The loop ends at
            // Wanted(kind) or after 4000 draws, so a crowded or rough map may end up with fewer.
            for (int placed = 0, n = 0; n < tries && placed < Wanted(kind); n++)
            {
                // A draw r maps to 300 + r × 7592, keeping spots FromSettlements in from both
                // edges; r = 0.5 gives 4096. The +50 and +100 offsets give x, z and yaw separate
                // streams.
                var x = FromSettlements + Noise.Random01(n, (byte)kind, s + salt) * (Protocol.MapSize - FromSettlements * 2);
                var z = FromSettlements + Noise.Random01(n, (byte)kind + 50, s + salt) * (Protocol.MapSize - FromSettlements * 2);
                var yaw = Noise.Random01(n, (byte)kind + 100, s + salt) * MathF.PI * 2;
                // Put runs last because it adds to the list; later draws then see this place in
                // Clear.
                if (Clear(x, z, 12) && good(x, z) && Put(kind, x, z, yaw)) placed++;
            }
        }

        float Wood(float x, float z) => Forests.Wood(land.Seed, x, z);

        // Places beside a road: a roadblock on the road itself, facing along it; anything else off to one side of a bend, facing the road.
        void Cut(PlaceKind kind, uint salt)
        {
            // Ends at once when the terrain has no roads.
            for (int placed = 0, tries = 3000, n = 0; n < tries && placed < Wanted(kind) && land.Roads.Count > 0; n++)
            {
                // The modulo keeps the index below Count, even for a draw of exactly 1.
                var pts = land.Roads[(int)(Noise.Random01(n, 1, s + salt) * land.Roads.Count) % land.Roads.Count];
                if (pts.Length < 3) continue;
                // j lies in 1..Length-2, so both neighbours exist; with 5 points, j is 1, 2 or 3.
                var j = 1 + (int)(Noise.Random01(n, 2, s + salt) * (pts.Length - 2)) % (pts.Length - 2);
                var (mx, mz) = (pts[j].X, pts[j].Z);
                // The direction comes from the two neighbours, not from the point itself.
                var (dx, dz) = (pts[j + 1].X - pts[j - 1].X, pts[j + 1].Z - pts[j - 1].Z);
                float len = MathF.Sqrt(dx * dx + dz * dz);
                // Neighbours at the same spot give no direction and would divide by zero.
                if (len < 0.01f) continue;
                (dx, dz) = (dx / len, dz / len);

                if (kind == PlaceKind.Roadblock)
                {
                    // The whole of it on the road, where the road does not rise or fall along it.
                    if (MathF.Abs(pts[j + 1].Y - pts[j - 1].Y) > 0.5f) continue;
                    // The yaw comes from the reversed road direction, so the block lies along the
                    // road.
                    if (Clear(mx, mz, 12) && Put(kind, mx, mz, MathF.Atan2(-dx, -dz))) placed++;
                    continue;
                }

                float side = Noise.Random01(n, 3, s + salt) < 0.5f ? -1 : 1;

                const float apart = 5.6f;
                // With an Item2 of 8, off is 5.6 + 4 = 9.6.
                float off = apart + PlaceShapes.Sizes[PlaceShapes.Index(kind, 0)].Item2 / 2;
                // (-dz, dx) is perpendicular to the road; side picks which side.
                float px = mx - dz * side * off, pz = mz + dx * side * off;
                // The yaw points from the place back at the road point.
                if (Clear(px, pz, 12) && Put(kind, px, pz, MathF.Atan2(mx - px, mz - pz))) placed++;
            }
        }
    }

    private static float Dist(float ax, float az, float bx, float bz) => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

    /// <summary>
    /// The clearings that stand on their own ground, so the wood's density does not prick a forest on a house.
    /// </summary>
    public static (float X, float Z, float Radius)[] Clearings(Place[] places)
    {
        var c = new (float, float, float)[places.Length];
        for (var n = 0; n < places.Length; n++)
            c[n] = (places[n].X, places[n].Z, places[n].Radius + 4);
        return c;
    }

    /// <summary>
    /// Every box a house is made of, in world space.
    /// </summary>
    public static List<Solid> Solids(in Place p)
    {
        var s = new List<Solid>();
        foreach (var (cx, cz, ex, ez, y0, y1, climb) in PlaceShapes.Walls[p.Model])
        {
            // A box is stored as two corners; its centre is their midpoint, and Abs lets the
            // corners come in either order.
            var (mx, mz) = p.ToWorld((cx + ex) / 2, (cz + ez) / 2);
            // Box heights are relative to the place's floor, p.Y.
            s.Add(new Solid { X = mx, Z = mz, Yaw = p.Yaw, L = MathF.Abs(ex - cx), W = MathF.Abs(ez - cz), Y0 = p.Y + y0, Y1 = p.Y + y1, Climb = climb });
        }
        return s;
    }

    /// <summary>
    /// Which room a model-space spot is in, or -1 when it is in none.
    /// </summary>
    public static int RoomAt(int model, float mx, float my)
    {
        var rooms = PlaceShapes.Rooms[model];
        for (var n = 0; n < rooms.Length; n++)
            if (mx >= rooms[n].MinX && mx <= rooms[n].MaxX && my >= rooms[n].MinY && my <= rooms[n].MaxY) return n;
        return -1;
    }

    /// <summary>
    /// Whether a world spot is roofed, so the server can judge it with its own copy of the house rather than trust the client.
    /// </summary>
    public static bool Roofed(in Place p, float x, float z, float y)
    {
        // Only spots from 0.5 below the floor to 10 above it can count as roofed, whatever room
        // they fall in.
        if (y < p.Y - 0.5f || y > p.Y + 10f) return false;
        var (mx, my) = p.ToModel(x, z);
        var r = RoomAt(p.Model, mx, my);
        return r >= 0 && PlaceShapes.Rooms[p.Model][r].Roofed;
    }
}

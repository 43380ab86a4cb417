using System;
using System.Collections.Generic;

namespace Quavolio.Net;

public static class Towns
{
    public const float WallSection = 4f;
    /// <summary>(width, depth) for each kind of building.</summary>
    public static readonly (float W, float D)[] Sizes = { (8f, 5.5f), (7f, 5.2f), (10f, 6f), (18f, 6f), (12f, 7f), (12.5f, 9f) };

    /// <summary>
    /// Villages are planned before the ground is drawn: buildings stand along the right
    /// of way, and each sits on the lowest corner of its footprint.
    /// </summary>
    public static Building[] Buildings(Terrain land, Place[]? places = null)
    {
        float Facing(float fromX, float fromZ, float toX, float toZ)
            // Model yaw 0 faces +Z, and rotation by yaw maps +Z onto (sin, cos).
            => MathF.Atan2(toX - fromX, toZ - fromZ);

        // Captured by FarFromAll but assigned only just before the farmstead loop, so FarFromAll
        // may be called only from that loop onward.
        List<(float, float)> farms;
        var s = (uint)land.Seed;
        var list = new List<Building>();
        var towns = TestLayout.Towns(land.Seed);
        var settlements = TestLayout.Settlements(land.Seed);
        bool Fits(float x, float z, float yaw, BuildingKind kind)
        {
            var (w, d) = Sizes[(byte)kind];
            float c = MathF.Cos(yaw), si = MathF.Sin(yaw);
            float min = float.MaxValue, max = float.MinValue;
            // Land under it dry, off the road and roughly level.
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    // A 5 by 3 grid reaching 1 m past each edge. For an 8 by 5.5 footprint, lx is
                    // -5, -2.5, 0, 2.5, 5 and lz is -3.75, 0, 3.75.
                    float lx = dx * (w / 2f + 1f) / 2, lz = dz * (d / 2f + 1f);
                    // Local to world by yaw; Place uses the same mapping for its corners.
                    float cx = x + lx * c + lz * si, cz = z - lx * si + lz * c;
                    if (!land.IsDry(cx, cz, 3f)) return false;
                    if (land.RoadDistance(cx, cz) < 4.1f) return false;
                    float h = land.Height(cx, cz); min = MathF.Min(min, h); max = MathF.Max(max, h);
                }
            if (max - min > 1.8f) return false;
            if (land.Obstacles != null)
                for (float dx = -w / 2 - 0.5f; dx <= w / 2 + 0.5f; dx += 0.8f)
                    for (float dz = -d / 2 - 0.5f; dz <= d / 2 + 0.5f; dz += 0.8f)
                        if (land.Obstacles.Hit(x + dx * c + dz * si, z - dx * si + dz * c, 0.6f)) return false;
            float reach = MathF.Sqrt(w * w + d * d) / 2;
            // Checked against every building placed so far, so placement order decides who gets a
            // spot: town streets, then the chapel and ring, then settlements, then farmsteads.
            foreach (var b in list)
            {
                var (bw, bd) = b.Size;
                // Bounding circles plus a 2.5 m gap: two (8, 5.5) buildings need centres about
                // 4.85 + 4.85 + 2.5 = 12.2 m apart.
                float br = MathF.Sqrt(bw * bw + bd * bd) / 2 + reach + 2.5f;
                float dx = b.X - x, dz = b.Z - z;
                if (dx * dx + dz * dz < br * br) return false;
            }
            return true;
        }
        void Place(float x, float z, float yaw, BuildingKind kind)
        {
            var (w, d) = Sizes[(byte)kind];
            float c = MathF.Cos(yaw), si = MathF.Sin(yaw);
            float y = float.MaxValue;     // sits on its lowest corner
            for (int dx = -1; dx <= 1; dx += 2)
                for (int dz = -1; dz <= 1; dz += 2)
                {
                    float lx = dx * w / 2f, lz = dz * d / 2f;
                    y = MathF.Min(y, land.Height(x + lx * c + lz * si, z - lx * si + lz * c));
                }
            int howMany = BuildingShapes.Variants(kind);
            // The variant depends only on position, to about a seventh of a metre, and the seed;
            // the modulo keeps it in range should the roll reach 1.
            int v = (int)(Noise.Random01((int)(x * 7), (int)(z * 7), s + 777) * howMany) % howMany;
            // The same gable between two neighbours reads as a row of clones.
            if (list.Count > 0 && list[^1].Kind == kind && list[^1].Variant == v) v = (v + 1) % howMany;
            list.Add(new Building { Kind = kind, Variant = (byte)v, X = x, Y = y, Z = z, Yaw = yaw });
        }
        bool FarFromAll(float x, float z)
        {
            foreach (var (tx, tz) in towns) if (Dist(x, z, tx, tz) < 600) return false;
            foreach (var (gx, gz) in settlements) if (Dist(x, z, gx, gz) < 300) return false;
            foreach (var (fx, fz) in farms) if (Dist(x, z, fx, fz) < 250) return false;
            if (places != null) foreach (var p in places) if (Dist(x, z, p.X, p.Z) < p.Radius + 90) return false;
            return x > 300 && z > 300 && x < 7892f && z < 7892f;
        }
        int n = 0;
        for (int f = 0; f < towns.Length; f++)
        {
            var (tx, tz) = towns[f];
            // Along the right of way: each leg out of town carries buildings at its own
            // intervals, and most of the valley between roads is empty.
            foreach (var road in land.Roads)
            {
                // Walk out from whichever end is at this town, on both sides.
                int start = -1, dir = 0;
                // Only roads with an end within 60 m of the town centre are walked, and only from
                // that end.
                if (Dist(road[0].X, road[0].Z, tx, tz) < 60) { start = 0; dir = 1; }
                else if (Dist(road[^1].X, road[^1].Z, tx, tz) < 60) { start = road.Length - 1; dir = -1; }
                if (start < 0) continue;
                for (int side = -1; side <= 1; side += 2)
                {
                    // The first building comes 18 to 38 units out, drawn per road and side.
                    float t = 0, next = 18 + Noise.Random01(f, road.Length + side, s + 501) * 20;
                    // The bounds keep i + dir inside the road for the direction step below, so the
                    // last node is never used.
                    for (int i = start; i >= 0 && i < road.Length && i + dir >= 0 && i + dir < road.Length; i += dir)
                    {
                        float x = road[i].X, z = road[i].Z;
                        // Distance as a fraction of 220 m; the walk stops at 209 m.
                        float fromTown = Dist(x, z, tx, tz) / 220;
                        if (fromTown > 0.95f) break;
                        // t grows 6 per node, whatever the node spacing, so every interval here is
                        // in those units.
                        t += 6;
                        if (t < next) continue;
                        n++;
                        // Gaps widen out of town: 11 to 25 at the centre, 11 to 52 at fromTown
                        // 0.9.
                        next = t + 11 + Noise.Random01(n, f, s + 502) * (14 + 30 * fromTown);
                        // Along the road's own course: the valley curves, and the road is
                        // the true line, crooked or straight.
                        float rx = road[i + dir].X - x, rz = road[i + dir].Z - z;
                        float rl = MathF.Sqrt(rx * rx + rz * rz);
                        rx /= rl; rz /= rl;
                        // The street is for living in: houses, a terrace nearer the centre, barns further out.
                        float roll = Noise.Random01(n, 7, s + 504);
                        // The barn test comes first, so beyond 0.7 any roll under 0.4 is a barn. A
                        // terrace needs fromTown under 0.55 and a roll in [0.68, 0.85); otherwise
                        // CottageA.
                        var kind = fromTown > 0.7f && roll < 0.4f ? BuildingKind.Barn
                            : roll < 0.3f ? BuildingKind.CottageA
                            : roll < 0.5f ? BuildingKind.CottageB
                            : roll < 0.68f ? BuildingKind.HouseWhite
                            : fromTown < 0.55f && roll < 0.85f ? BuildingKind.Terrace
                            : BuildingKind.CottageA;
                        float depth = Sizes[(byte)kind].D;
                        // At least 5.1 m plus half the depth keeps the front off the road, and the
                        // power favours small set-backs. Depth 6 gives 8.1 to 19.1 m.
                        float gap = 5.1f + depth / 2 + MathF.Pow(Noise.Random01(n, 9, s + 505), 1.6f) * 11;
                        // (-rz, rx) is the road's left normal, and side picks which side.
                        float x2 = x - rz * side * gap, z2 = z + rx * side * gap;
                        // Fronts the road, with a little give - but not turned away from it,
                        // whichever side of the centre line it stands.
                        float yaw = Facing(x2, z2, x, z) + (Noise.Random01(n, 11, s + 506) - 0.5f) * 0.45f;
                        if (!Fits(x2, z2, yaw, kind)) continue;
                        Place(x2, z2, yaw, kind);
                        // Sometimes an outhouse behind.
                        if (Noise.Random01(n, 13, s + 508) < 0.35f)
                        {
                            var k2 = Noise.Random01(n, 17, s + 509) < 0.6f ? BuildingKind.Barn : BuildingKind.CottageB;
                            // Behind the house: past its back, plus the outhouse's half depth,
                            // then 5 to 13 m more.
                            float gap2 = gap + depth / 2 + Sizes[(byte)k2].D / 2 + 5f + Noise.Random01(n, 19, s + 510) * 8;
                            // The x3 and z3 lines must draw the same value (key 23), so the
                            // outhouse slides along the road by up to 5 m either way; different
                            // values would push it off that line.
                            float x3 = x - rz * side * gap2 + rx * (Noise.Random01(n, 23, s + 511) - 0.5f) * 10;
                            float z3 = z + rx * side * gap2 + rz * (Noise.Random01(n, 23, s + 511) - 0.5f) * 10;
                            // Parallel to the house or a quarter turn from it, then within 0.2 rad
                            // either way.
                            float yaw2 = yaw + (Noise.Random01(n, 29, s + 512) < 0.5f ? 0 : MathF.PI / 2) + (Noise.Random01(n, 31, s + 513) - 0.5f) * 0.4f;
                            if (Fits(x3, z3, yaw2, k2)) Place(x3, z3, yaw2, k2);
                        }
                    }
                }
            }
            // One chapel, facing the middle of town.
            for (int i = 0; i < 12; i++)
            {
                // Twelve tries at 34 m; if none fits, the town has no chapel.
                float a = Noise.Random01(f, i, s + 507) * MathF.PI * 2, d = 34;
                float x = tx + MathF.Cos(a) * d, z = tz + MathF.Sin(a) * d;
                float yaw = Facing(x, z, tx, tz);
                if (!Fits(x, z, yaw, BuildingKind.Chapel)) continue;
                Place(x, z, yaw, BuildingKind.Chapel);
                break;
            }
            // A ring of houses on the edge.
            for (int i = 0; i < 24; i++)
            {
                // 30 to 52 m out; misfits are skipped, so a ring may hold fewer than 24.
                float a = Noise.Random01(f, i, s + 514) * MathF.PI * 2, d = 30 + Noise.Random01(f, i, s + 515) * 22;
                float x = tx + MathF.Cos(a) * d, z = tz + MathF.Sin(a) * d;
                var kind = Noise.Random01(f, i, s + 516) < 0.5f ? BuildingKind.HouseWhite : BuildingKind.CottageA;
                float yaw = Facing(x, z, tx, tz) + (Noise.Random01(f, i, s + 517) - 0.5f) * 0.3f;
                if (Fits(x, z, yaw, kind)) Place(x, z, yaw, kind);
            }
        }
        // Small places: up to four buildings round each, facing its middle.
        for (int si = 0; si < settlements.Length; si++)
        {
            var (cx, cz) = settlements[si];
            int placed = 0;
            // Forty tries. Kinds go by order: house, cottage, then barns.
            for (int t = 0; t < 40 && placed < 4; t++)
            {
                float a = Noise.Random01(si, t, s + 510) * MathF.PI * 2, dist = 18 + Noise.Random01(si, t, s + 511) * 35;
                float x = cx + MathF.Cos(a) * dist, z = cz + MathF.Sin(a) * dist;
                var kind = placed == 0 ? BuildingKind.HouseWhite : placed == 1 ? BuildingKind.CottageB : BuildingKind.Barn;
                float yaw = Facing(x, z, cx, cz);
                if (!Fits(x, z, yaw, kind)) continue;
                Place(x, z, yaw, kind);
                placed++;
            }
            // Marks the last placed entries, which are this settlement's only because nothing else
            // is added in the loop above.
            for (int i = list.Count - placed; i < list.Count; i++)
            {
                var b = list[i]; b.Farm = true; list[i] = b;
            }
        }
        // Farmsteads along the lanes - farmhouse, barn, and the outbuildings round a yard.
        farms = new List<(float, float)>();
        // Stops at the wanted count or after 3000 tries, and never starts when there are no roads.
        for (int attempt = 0; attempt < 3000 && farms.Count < Outskirts.Wanted(PlaceKind.Farmstead) && land.Roads.Count > 0; attempt++)
        {
            var road = land.Roads[(int)(Noise.Random01(attempt, 1, s + 520) * land.Roads.Count) % land.Roads.Count];
            if (road.Length < 3) continue;
            // idx stays in 1..Length-2, so both neighbours exist; roads under three nodes were
            // skipped above.
            int idx = 1 + (int)(Noise.Random01(attempt, 2, s + 520) * (road.Length - 2)) % (road.Length - 2);
            float dx = road[idx + 1].X - road[idx - 1].X, dz = road[idx + 1].Z - road[idx - 1].Z;
            float l = MathF.Sqrt(dx * dx + dz * dz);
            // Coincident neighbours give no direction.
            if (l < 0.01f) continue;
            dx /= l; dz /= l;
            float side = Noise.Random01(attempt, 3, s + 520) < 0.5f ? -1 : 1;
            // The yard is set back 30 to 50 m from the lane.
            float away = 30 + Noise.Random01(attempt, 4, s + 520) * 20;
            float cx = road[idx].X - dz * side * away, cz = road[idx].Z + dx * side * away;
            // Clear of towns, settlements, other farms and places, and out of the woods.
            if (!FarFromAll(cx, cz)) continue;
            if (Forests.Wood(land.Seed, cx, cz) > 0.15f) continue;
            // Up to four buildings: the house by the lane, then the outbuildings round the yard.
            int anchor = list.Count;
            int placed = 0;
            for (int t = 0; t < 40 && placed < 4; t++)
            {
                float a = Noise.Random01(attempt, 10 + t, s + 521) * MathF.PI * 2, d = 14 + Noise.Random01(attempt, 60 + t, s + 522) * 16;
                float x = cx + MathF.Cos(a) * d, z = cz + MathF.Sin(a) * d;
                // The house stands 16 m from the yard centre toward the lane, so 14 to 34 m from
                // the lane.
                if (placed == 0) { x = road[idx].X - dz * side * (away - 16); z = road[idx].Z + dx * side * (away - 16); }
                var kind = placed == 0 ? BuildingKind.HouseWhite : placed == 1 ? BuildingKind.Barn : placed == 2 ? BuildingKind.CottageB : BuildingKind.Barn;
                // The house faces the lane, and every outbuilding the middle of the yard.
                float yaw = placed == 0 ? Facing(x, z, road[idx].X, road[idx].Z) : Facing(x, z, cx, cz);
                if (!Fits(x, z, yaw, kind))
                {
                    // If the house cannot stand, the whole farm is abandoned.
                    if (placed == 0) break;
                    continue;
                }
                Place(x, z, yaw, kind);
                // A farmyard is all one ground: every building within a quarter metre of the
                // house, and no obstacle close by.
                var pb = list[^1];
                // Y is the lowest corner, so a centre more than 0.1 m below it means a hollow
                // under the building.
                bool joined = land.Height(x, z) >= pb.Y - 0.1f
                    && (placed == 0 || MathF.Abs(pb.Y - list[anchor].Y) < 0.25f);
                var (fw, fd) = Sizes[(byte)kind];
                // Clearance is half the diagonal plus 5 m.
                if (land.Obstacles != null && land.Obstacles.Hit(x, z, MathF.Sqrt(fw * fw + fd * fd) / 2 + 5)) joined = false;
                if (!joined)
                {
                    list.RemoveAt(list.Count - 1);
                    if (placed == 0) break;
                    continue;
                }
                placed++;
            }
            // A house alone is not a farm: everything from anchor on is removed, and the centre is
            // not recorded, so a later attempt may use the spot.
            if (placed < 2) { list.RemoveRange(anchor, list.Count - anchor); }
            else
            {
                for (int i = anchor; i < list.Count; i++) { var b = list[i]; b.Farm = true; list[i] = b; }
                // Recorded centres keep later yards 250 m apart through FarFromAll.
                farms.Add((cx, cz));
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Wall sections either side of the roads near towns - kept off water, clear of the
    /// buildings, and out of the way in front of every door.
    /// </summary>
    public static (float X, float Z, float Y, float Yaw)[] Walls(Terrain land, Building[] buildings)
    {
        var s = (uint)land.Seed;
        var list = new List<(float X, float Z, float Y, float Yaw)>();
        var towns = TestLayout.Towns(land.Seed);
        // Each door and the outward step from it.
        var paths = new List<(float X, float Z, float DX, float DZ)>();
        bool NearTown(float x, float z)
        {
            foreach (var (tx, tz) in towns)
            {
                // Only section centres within this distance of a town centre get walls.
                if (Dist(x, z, tx, tz) < 230.99998f) return true;
            }
            return false;
        }
        bool IsClear(float x, float z)
        {
            if (!land.IsDry(x, z, 6f)) return false;
            foreach (var b in buildings)
            {
                float dx = b.X - x, dz = b.Z - z;
                var (bw, bd) = b.Size;
                float r = MathF.Sqrt(bw * bw + bd * bd) / 2 + 2.5f;
                if (dx * dx + dz * dz < r * r) return false;
            }
            return true;
        }
        bool OnPath(float x, float z)
        {
            foreach (var p in paths)
            {
                float dx = x - p.X, dz = z - p.Z;
                float along = dx * p.DX + dz * p.DZ;
                // along must lie in [0, 30], and the strip reaches 2.6 either side; both are in
                // metres when (DX, DZ) has unit length.
                if (!(along < 0) && !(along > 30) && MathF.Abs(dx * p.DZ - dz * p.DX) < 2.6f) return true;
            }
            return false;
        }
        void PlaceWall(float x, float z, float yaw)
        {
            // The section's ends lie half of WallSection either way along (cos yaw, -sin yaw), and
            // it rests on the lower end.
            float ox = MathF.Cos(yaw) * WallSection / 2, oz = -MathF.Sin(yaw) * WallSection / 2;
            float y = MathF.Min(land.Height(x + ox, z + oz), land.Height(x - ox, z - oz));
            list.Add((x, z, y, yaw));
        }
        foreach (var b in buildings)
        {
            var (bw, bd) = b.Size;
            foreach (var (dx, dz, _) in BuildingShapes.Doors[b.Model])
            {
                // A door on an end wall (|dx| is half the width) steps out along x; any other
                // steps out along z, toward its own side.
                bool end = MathF.Abs(MathF.Abs(dx) - bw / 2) < 0.01f;
                var (ax, az) = Loot.ToWorld(in b, dx, dz);
                var (bx, bz) = Loot.ToWorld(in b, dx + (end ? MathF.Sign(dx) : 0), dz + (end ? 0 : MathF.Sign(dz)));
                paths.Add((ax, az, bx - ax, bz - az));
            }
        }
        foreach (var road in land.Roads)
        {
            int i = 0;
            float walked = 0;
            int run = 0;
            while (true)
            {
                // Sections 4 m long every 3.88 m of road, so neighbours overlap by 0.12 m on a
                // straight.
                float step = 3.88f;
                while (i + 1 < road.Length)
                {
                    float l = Dist(road[i].X, road[i].Z, road[i + 1].X, road[i + 1].Z);
                    // The leftover step carries across nodes, so spacing is measured along the
                    // road, not per segment.
                    if (walked + step <= l) { walked += step; break; }
                    step -= l - walked; walked = 0; i++;
                }
                if (i + 1 >= road.Length) break;
                run++;
                float sl = Dist(road[i].X, road[i].Z, road[i + 1].X, road[i + 1].Z);
                float tx = (road[i + 1].X - road[i].X) / sl, tz = (road[i + 1].Z - road[i].Z) / sl;
                // The centre is half a section back from the walked point, on the current
                // segment's line.
                float t = walked - WallSection / 2;
                float cx = road[i].X + tx * t, cz = road[i].Z + tz * t;
                // run counts every step, near a town or not, so the gap pattern follows position
                // along the road.
                int key = run;
                if (!NearTown(cx, cz)) continue;
                // Either side of the centreline.
                float eyaw = MathF.Atan2(-tz, tx);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Just beyond the 4.1 m that Fits keeps buildings from the road.
                    float off = 4.2f;            // clear of the lane
                    float ex = cx - tz * side * off, ez = cz + tx * side * off;
                    // A gap in about one section in eight.
                    if (Noise.Random01(key, side + 2, s + 601) < 0.12f) continue;
                    // The same 2.5 m margin that Fits keeps between buildings.
                    if (!IsClear(ex, ez)) continue;
                    if (OnPath(ex, ez)) continue;
                    PlaceWall(ex, ez, eyaw);
                }
            }
        }
        return list.ToArray();
    }


    private static float Dist(float ax, float az, float bx, float bz)
        => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
}

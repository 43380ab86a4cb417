using System;
using System.Collections.Generic;

namespace Quavolio.Net;

/// <summary>
/// The rocks on the land, from the seed alone: tors on the high dry ground, then boulders
/// scattered in small groups over the rest. The tors come first in the array.
/// </summary>
public static class Scenery
{
    /// <summary>How many tors at most, and how far apart they keep.</summary>
    const int Tors = 24;
    const float TorApart = 400f;
    /// <summary>How many groups of one to three boulders at most.</summary>
    const int BoulderGroups = 90;

    public static Rock[] Rocks(Terrain land)
    {
        var s = (uint)land.Seed;
        var rocks = new List<Rock>();
        var towns = TestLayout.Towns(land.Seed);
        var settlements = TestLayout.Settlements(land.Seed);
        float Dist(float ax, float az, float bx, float bz) => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

        // On dry land, clear of the roads and out of the towns and settlements the buildings
        // will take.
        bool Clear(float x, float z, float margin)
        {
            if (!land.IsLand(x, z) || !land.IsDry(x, z, margin) || land.RoadDistance(x, z) < margin + 4) return false;
            foreach (var (tx, tz) in towns) if (Dist(x, z, tx, tz) < 300) return false;
            foreach (var (gx, gz) in settlements) if (Dist(x, z, gx, gz) < 150) return false;
            return true;
        }
        void Add(RockKind kind, float x, float z, float yaw)
        {
            // Y is the lowest ground round the shape's reach, which its heights count from half a
            // metre below, so no edge is left standing in the air.
            var shape = RockShapes.All[(int)kind];
            float reach = MathF.Max(shape.Nx, shape.Nz) * 0.25f, y = land.Height(x, z);
            for (int i = 0; i < 8; i++)
                y = MathF.Min(y, land.Height(x + MathF.Cos(i * MathF.PI / 4) * reach, z + MathF.Sin(i * MathF.PI / 4) * reach));
            rocks.Add(new Rock { Kind = kind, X = x, Y = y - 0.5f, Z = z, Yaw = yaw });
        }

        // Tors: of 600 spots drawn over the map, the highest clear and gentle ones, apart.
        var spots = new List<(float H, float X, float Z)>();
        for (int i = 0; i < 600; i++)
        {
            float x = 300 + Noise.Random01(i, 1, s + 701) * 7592, z = 300 + Noise.Random01(i, 2, s + 701) * 7592;
            if (!Clear(x, z, 10) || land.Slope(x, z) > 0.5f || land.Height(x, z) < 30) continue;
            spots.Add((land.Height(x, z), x, z));
        }
        spots.Sort((a, b) => b.H.CompareTo(a.H));
        foreach (var (_, x, z) in spots)
        {
            if (rocks.Count == Tors) break;
            if (rocks.Exists(r => Dist(x, z, r.X, r.Z) < TorApart)) continue;
            int n = rocks.Count;
            Add((RockKind)(n % 3), x, z, Noise.Random01(n, 3, s + 701) * MathF.PI * 2);
        }

        // Boulders: groups of one to three within 6 m of a drawn spot, on gentle clear ground.
        for (int g = 0, i = 0; g < BoulderGroups && i < BoulderGroups * 4; i++)
        {
            float x = 300 + Noise.Random01(i, 1, s + 702) * 7592, z = 300 + Noise.Random01(i, 2, s + 702) * 7592;
            if (!Clear(x, z, 3) || land.Slope(x, z) > 0.6f) continue;
            g++;
            int n = 1 + (int)(Noise.Random01(i, 3, s + 702) * 3) % 3;
            for (int j = 0; j < n; j++)
            {
                float bx = x + (Noise.Random01(i, 10 + j, s + 703) - 0.5f) * 12, bz = z + (Noise.Random01(i, 20 + j, s + 703) - 0.5f) * 12;
                if (j > 0 && !Clear(bx, bz, 3)) continue;
                var kind = (RockKind)((int)RockKind.BoulderA + (int)(Noise.Random01(i, 30 + j, s + 703) * 3) % 3);
                Add(kind, j == 0 ? x : bx, j == 0 ? z : bz, Noise.Random01(i, 40 + j, s + 703) * MathF.PI * 2);
            }
        }
        return rocks.ToArray();
    }
}

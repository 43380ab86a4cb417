using System;
using System.Collections.Generic;

namespace Quavolio.Net;

/// <summary>
/// Where the towns and the settlements stand, from the seed alone, so the land can join them by
/// road before anything is built and every generator finds them in the same spots.
/// </summary>
public static class TestLayout
{
    /// <summary>
    /// Five towns at most, all in the middle half of the map (2048 to 6144 m each way), where the
    /// island is sure to be land, and at least 1300 m apart so their rings never meet.
    /// </summary>
    public static (float X, float Z)[] Towns(int seed)
        => Spread((uint)seed + 4101, 5, 2048f, 4096f, 1300f, null, 0f);

    /// <summary>
    /// Six hamlets at most, in the same middle half, at least 700 m from a town and 600 m from
    /// each other.
    /// </summary>
    public static (float X, float Z)[] Settlements(int seed)
        => Spread((uint)seed + 4102, 6, 2048f, 4096f, 600f, Towns(seed), 700f);

    // Draws spots in the square from lo to lo + span, keeping those far enough from the ones already
    // kept and from the others given; a hundred draws each, so a crowded seed may keep fewer.
    static (float X, float Z)[] Spread(uint salt, int wanted, float lo, float span, float apart,
        (float X, float Z)[]? others, float fromOthers)
    {
        var list = new List<(float X, float Z)>();
        for (int i = 0; i < wanted * 100 && list.Count < wanted; i++)
        {
            float x = lo + Noise.Random01(i, 1, salt) * span, z = lo + Noise.Random01(i, 2, salt) * span;
            bool Near((float X, float Z) p, float d) => (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z) < d * d;
            if (list.Exists(p => Near(p, apart))) continue;
            if (others != null && Array.Exists(others, p => Near(p, fromOthers))) continue;
            list.Add((x, z));
        }
        return list.ToArray();
    }
}

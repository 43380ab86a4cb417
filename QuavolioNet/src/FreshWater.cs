using System;

namespace Quavolio.Net;

/// <summary>
/// Free water is not a thing you are given. The server checks you are stood somewhere that
/// holds it.
/// </summary>
public static class FreshWater
{
    public const float Reach = 2.5f;

    /// <summary>What a drink from open water puts on.</summary>
    public const float DrinkWater = 25f;

    /// <summary>
    /// A ray out from the player along its facing, so you need to be by the water and
    /// facing it.
    /// </summary>
    public static bool InReach(Terrain land, float x, float z, float yaw)
    {
        // Yaw 0 faces +Z. The sine feeds X and the cosine feeds Z.
        float sx = MathF.Sin(yaw), sz = MathF.Cos(yaw);
        // The ray is sampled at 0.5, 1, 1.5, 2 and 2.5. Steps of 0.5 are exact in float, so 2.5 is
        // reached and included.
        for (float d = 0.5f; d <= Reach; d += 0.5f)
        {
            float px = x + sx * d, pz = z + sz * d;
            if (land.InRiver(px, pz, 0f) || land.InLake(px, pz) || land.InReservoir(px, pz)) return true;
        }
        return false;
    }
}

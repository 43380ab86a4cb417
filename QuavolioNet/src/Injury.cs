using System;

namespace Quavolio.Net;

/// <summary>
/// The fall, and what a broken leg takes away.
/// </summary>
public static class Injury
{
    /// <summary>The drop past which a fall hurts.</summary>
    public const float BreakingFall = 4f;

    /// <summary>Where the damage of a fall past <see cref="BreakingFall" /> is counted from.</summary>
    public const float FallHurtsFrom = 3f;

    /// <summary>Hit points for every unit fallen past <see cref="FallHurtsFrom" />.</summary>
    public const float FallDamagePerMetre = 10f;

    /// <summary>How much heavier a broken leg makes everything — 0.2 is 20%.</summary>
    public const float BrokenLegBurden = 0.2f;

    /// <summary>What coming down is worth.</summary>
    public static float FallDamage(float drop)
        => drop > BreakingFall ? (drop - FallHurtsFrom) * FallDamagePerMetre : 0f;

    /// <summary>Sprint goes out with a broken leg, and the move is slowed.</summary>
    public static InputMessage Limit(InputMessage input)
    {
        input.Buttons &= ~InputButtons.Sprint;

        // The limit is applied to the wire input (±127 per axis): a move longer than full
        // length is brought back to it, then halved.
        float ax = input.MoveX / 127f;
        float az = input.MoveZ / 127f;
        // The move length is capped at 1 before it is halved. Straight ahead (127, 0) gives 63.5,
        // which rounds to 64. A full diagonal (127, 127) has length 1.414 and scale 0.354, so each
        // axis comes to 45.
        float scale = 0.5f / MathF.Max(1f, MathF.Sqrt(ax * ax + az * az));
        // The result never passes ±64, so the sbyte cast cannot wrap.
        input.MoveX = (sbyte)MathF.Round(input.MoveX * scale);
        input.MoveZ = (sbyte)MathF.Round(input.MoveZ * scale);
        return input;
    }
}

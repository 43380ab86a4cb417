namespace Quavolio.Net;

/// <summary>
/// What you get off a world node.
/// </summary>
public static class Gathering
{
    public const float WoodPerTree = 100f;
    public const float StonePerRock = 150f;
    public const int HerbsPerBush = 3;
    /// <summary>
    /// 45 minutes, or 2700 seconds.
    /// </summary>
    public const float RegrowSeconds = 45f * 60f;
    public const float Reach = 2.2f;

    /// <summary>A fire axe or hatchet takes five times as much wood per strike.</summary>
    public static int Wood(StructureKind held) => held is StructureKind.FireAxe or StructureKind.Hatchet ? 10 : 2;

    /// <summary>
    /// A pickaxe is best on stone at 10. An axe gets 3, and anything else gets 1.
    /// </summary>
    public static int Stone(StructureKind held) => held switch
    {
        StructureKind.FireAxe or StructureKind.Hatchet => 3,
        StructureKind.Pickaxe => 10,
        _ => 1,
    };
}

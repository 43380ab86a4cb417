namespace Quavolio.Net;

/// <summary>
/// One growth in the ground: a bush to climb or cut, or a tree still close
/// enough to brush off. Blocks like an object, not like a house.
/// </summary>
public struct Scatter
{
    public ScatterKind Kind;
    public float X, Y, Z, Yaw, Scale;

    /// <summary>
    /// Both checks rest on enum order: logs are 4 and up, gorse 0 and 1, so new kinds must keep
    /// these ranges.
    /// </summary>
    public bool IsLog   => Kind >= ScatterKind.FallenSpruce;
    public bool IsGorse => Kind <= ScatterKind.GorseB;

    /// <summary>
    /// Example: gorse at Scale 2 has Radius 1.8 and SolidRadius 1.44.
    /// </summary>
    public float Radius => (IsGorse ? 0.9f : 1.1f) * Scale;

    /// <summary>What blocks - rather than merely snags.</summary>
    public float SolidRadius => Radius * 0.8f;

    // Logs only.
    public float Length => (Kind == ScatterKind.FallenSpruce ? 11f : 7f) * Scale;
    /// <summary>
    /// At Scale 1 an oak log is 7 long with girth 0.8, and a spruce log is 11 long with girth 0.55.
    /// </summary>
    public float Girth  => (Kind == ScatterKind.FallenSpruce ? 0.55f : 0.8f) * Scale;
}

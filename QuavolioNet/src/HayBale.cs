namespace Quavolio.Net;

/// <summary>
/// Sizes are the model's footprint. Length is along its own axis; Diameter
/// is across the round end.
/// </summary>
public struct HayBale
{
    /// <summary>
    /// Only these four fields are saved in world files. Length and Diameter are constants and are
    /// never stored.
    /// </summary>
    public float X, Y, Z, Yaw;
    public const float Length = 1.2f;
    public const float Diameter = 1.5f;
}

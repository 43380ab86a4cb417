namespace Quavolio.Net;

/// <summary>
/// A tor or a boulder. Kind picks its shape in RockShapes; Y is the base its heights stand on.
/// </summary>
public struct Rock
{
    public RockKind Kind;
    public float X, Y, Z, Yaw;

    /// <summary>The tors come first in RockKind, so this rests on that order.</summary>
    public bool IsTor => Kind <= RockKind.TorC;
}

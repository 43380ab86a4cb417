using System.Numerics;

namespace Quavolio.Net;

/// <summary>
/// One column of collision geometry, measured in the footprint's own frame.
/// </summary>
public struct Solid
{
    public float X, Z;       // the centre
    public float Yaw;        // the footprint's

    /// <summary>
    /// L and W run along the footprint's own axes, so Yaw turns them.
    /// </summary>
    public float L;          // along its own x

    public float W;          // along its own z
    public float Y0, Y1;     // the vertical extent in metres
    public bool Climb;
}

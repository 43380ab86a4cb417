namespace Quavolio.Net;

/// <summary>
/// SNAPSHOT wire layout.
/// </summary>
public static class SnapshotFormat
{
    /// <summary>q1(2) + seq(4) + tick(4) + count(1).</summary>
    public const int FixedSize = 2 + 4 + 4 + 1;

    /// <summary>
    /// The count is one byte, so 255 is the most a snapshot can carry.
    /// </summary>
    public const int MaxEntities = 255;
}

namespace Quavolio.Net;

/// <summary>CELL_DATA server->client wire layout.</summary>
public static class CellDataFormat
{
    /// <summary>
    /// 1 + 4 + 2 + 4 + 4.
    /// </summary>
    public const int FixedSize = 1 + 4 + 2 + 4 + 4;

    public const int MaxPerPart = 74;
}

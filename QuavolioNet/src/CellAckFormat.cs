namespace Quavolio.Net;

/// <summary>
/// CELL_ACK client->server: a processed-packet bitmap since last ack.
/// </summary>
public static class CellAckFormat
{
    // 149 words of 32 is 4768 seqs.
    public const int MaxEntries = 149;
}

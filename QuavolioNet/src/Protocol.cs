/*
 * Shared network and world constants.
 */
namespace Quavolio.Net;

public static class Protocol
{
    public const ushort Magic = 0x574D;
    public const byte Version = 11;
    public const int HeaderSize = 4;
    public const int TickRate = 30;
    /// <summary>
    /// Derived from TickRate: 30 ticks per second gives about 0.033 seconds per tick.
    /// </summary>
    public const float TickSeconds = 1f / TickRate;
    public const int MaxPacketSize = 1200;
    public const float MapSize = 8192f;
    public const int DefaultPort = 27015;
}

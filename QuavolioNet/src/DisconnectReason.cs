using System.Numerics;

namespace Quavolio.Net;

/// <summary>
/// One byte. Other is 0, so an unset reason reads as Other.
/// </summary>
public enum DisconnectReason : byte
{
    Other,
    ServerFull,
    Stopping,
    OtherVersion    // the server is another build - not a reconnect, just a different game
}

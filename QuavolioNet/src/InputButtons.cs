namespace Quavolio.Net;

/// <summary>
/// Flags in one byte. Bits 6 and 7 are still free.
/// </summary>
[System.Flags]
public enum InputButtons : byte
{
    None = 0,
    Fire = 1 << 0,
    Build = 1 << 1,
    Sprint = 1 << 2,
    Crouch = 1 << 3,
    // The F key: open a crate, hitch the car. Its own bit and not Build's.
    Use = 1 << 4,

    // The R key.
    Reload = 1 << 5
}

using System.Buffers.Binary;

namespace Quavolio.Net;

/// <summary>
/// InfectionStage is a two-bit field, not a flag. Stage = (flags &amp; 0x30) &gt;&gt; 4, from 0 to
/// 3.
/// </summary>
[System.Flags]
public enum VitalFlags : byte
{
    None = 0,
    Bleeding = 0x01,
    // Set only at hunger 0.
    Starving = 0x02,
    Dehydrated = 0x04,

    Sick = 0x08,
    // Two bits.
    InfectionStage = 0x30,

    // A leg that will not bear weight.
    BrokenLeg = 0x40
}

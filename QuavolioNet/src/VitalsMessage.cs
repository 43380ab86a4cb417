using System;

namespace Quavolio.Net;

/// <summary>
/// One byte per gauge. The percent values are 0..100 in that order, then the flag byte and
/// the infection.
/// </summary>
public struct VitalsMessage
{
    public byte Health, Food, Water;
    public VitalFlags Flags;

    /// <summary>0..<see cref="Infection.Max" />.</summary>
    public byte Infection;

    public const int WireSize = 9;
    /// <summary>
    /// The stage sits in bits 4 and 5 of the flags; the mask keeps it to 0..3.
    /// </summary>
    public int Stage => ((int)Flags >> 4) & 3;

    public void Write(ref PacketWriter w)
    {
        w.Header(PacketType.Vitals);
        w.U8(Health); w.U8(Food); w.U8(Water); w.U8((byte)Flags);
        w.U8(Infection);
    }

    /// <summary>
    /// Initializers run in the order written, so the bytes are taken in Write's order. No header is
    /// read here.
    /// </summary>
    public static VitalsMessage Read(ref PacketReader r) => new()
    {
        Health = r.U8(), Food = r.U8(), Water = r.U8(),
        Flags = (VitalFlags)r.U8(),
        Infection = r.U8(),
    };

    /// <summary>
    /// Infection is widened to ulong before the shift. A uint shifted by 32 would stay where it is.
    /// </summary>
    public ulong Packed => (uint)Health | (uint)Food << 8 | (uint)Water << 16 | (uint)Flags << 24
                         | (ulong)Infection << 32;

    /// <summary>
    /// The value is rounded up so any fraction of a point shows: 0.2 sends 1, 99.1 sends 100.
    /// Negative values send 0.
    /// </summary>
    public static byte ToWire(float v) => (byte)Math.Clamp((int)MathF.Ceiling(v), 0, 255);
}

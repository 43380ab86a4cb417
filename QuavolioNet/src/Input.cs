namespace Quavolio.Net;

/// <summary>
/// One tick of player intent.
///
/// <para>Direction is two signed bytes: enough for signs, diagonals and taps.</para></summary>
public struct InputMessage
{
    public ushort Seq;

    public sbyte MoveX;   // ..MoveZ are single signed bytes
    public sbyte MoveZ;
    public float Yaw;     // radians, camera + body facing
    public InputButtons Buttons;

    /// <summary>The newest server tick in every snapshot applied so far. Gives
    /// the server an RTT sample on every packet.</summary>
    public uint AckTick;

    /// <summary>Camera pitch.</summary>
    public float Pitch;   // radians

    /// <summary>
    /// Totals 17 bytes: 4 ahead of the 13 payload bytes that Write puts after the header.
    /// </summary>
    public const int WireSize = Protocol.HeaderSize + 2 + 1 + 1 + 2 + 1 + 4 + 2;

    public void Write(ref PacketWriter w)
    {
        w.Header(PacketType.Input);
        w.U16(Seq);
        w.I8(MoveX);
        w.I8(MoveZ);
        w.U16(Quant.Yaw16(Yaw));
        w.U8((byte)Buttons);
        w.U32(AckTick);
        w.I16(Quant.Pitch16(Pitch));
    }

    /// <summary>
    /// Object initializers run in the order written, so this list must keep Write's field order.
    /// </summary>
    public static InputMessage Read(ref PacketReader r) => new()
    {
        Seq     = r.U16(),
        MoveX   = r.I8(),
        MoveZ   = r.I8(),
        Yaw     = Quant.Yaw16(r.U16()),
        Buttons = (InputButtons)r.U8(),
        AckTick = r.U32(),
        Pitch   = Quant.Pitch16(r.I16()),
    };
}

namespace Quavolio.Net;

/// <summary>
/// A snapshot's worth of one entity.
/// </summary>
public struct EntityState
{
    public uint Id;
    public EntityKind Kind;
    public float X, Y, Z, Yaw;
    public float VX, VZ;
    public byte Health;

    /// <summary>
    /// The worst case, for sizing a buffer to write into: the id tops out at 5 bytes, the rest
    /// is fixed. Kept next to <see cref="Write" /> so the two cannot drift apart.
    /// </summary>
    public const int MaxWireSize = 5 + 1 + 2 + 2 + 2 + 1 + 2 + 2 + 1;

    /// <summary>
    /// What actually goes out — the id is variable length, the rest is fixed.
    /// </summary>
    public int WireSize => PacketWriter.VarU32Size(Id) + 13;

    /// <summary>
    /// Read must take the fields in this order: id, kind, X, Z, Y, yaw, VX, VZ, health.
    /// </summary>
    public void Write(ref PacketWriter w)
    {
        // The id takes 1 to 5 bytes and the other 13 bytes are fixed. That is 18 at most, and an
        // id that fits in one byte comes to 14.
        w.VarU32(Id);
        w.U8((byte)Kind);
        w.U16(Quant.Pos(X)); w.U16(Quant.Pos(Z)); w.U16(Quant.Height(Y));
        w.U8(Quant.Yaw8(Yaw));
        w.I16(Quant.Vel(VX)); w.I16(Quant.Vel(VZ));
        w.U8(Health);
    }

    /// <summary>
    /// Initializers run in the order written, which here follows Write.
    /// </summary>
    public static EntityState Read(ref PacketReader r) => new()
    {
        Id = r.VarU32(),
        Kind = (EntityKind)r.U8(),
        X = Quant.Pos(r.U16()), Z = Quant.Pos(r.U16()), Y = Quant.Height(r.U16()),
        Yaw = Quant.Yaw8(r.U8()),
        VX = Quant.Vel(r.I16()), VZ = Quant.Vel(r.I16()),
        Health = r.U8(),
    };
}

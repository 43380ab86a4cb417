/*
 * Encodes single structures compactly and carries a cell's changes between two version numbers as
 * one patch packet. StructureState.Write and Read must stay mirrored field for field, since
 * WireSize, MaxWireSize and CellPatch.Size predict the byte counts that Write produces.
 * CellPatch.Read fills caller-owned lists, and Apply then merges them into a cell's structure
 * list.
 */
using System.Collections.Generic;

namespace Quavolio.Net;

public struct StructureState
{
    public uint          Id;
    public StructureKind Kind;
    public float X, Y, Z, Yaw;
    public BuildTier     Tier;

    public const int MaxWireSize = 16;

    /// <summary>
    /// Id varint, kind byte, two coarse position shorts, one shared byte of fine position bits,
    /// height, yaw, and a tier byte for pieces only.
    /// </summary>
    public int WireSize =>
        PacketWriter.VarU32Size(Id) + 1 + 2 + 2 + 1 + 2 + 2 + (BuildKit.IsPiece(Kind) ? 1 : 0);

    public void Write(ref PacketWriter w)
    {
        Quant.PosFine(X, out ushort xHi, out int xLow);
        Quant.PosFine(Z, out ushort zHi, out int zLow);

        w.VarU32(Id);
        w.U8((byte)Kind);
        w.U16(xHi);
        w.U16(zHi);
        // Both fine parts share one byte, so each must fit in 4 bits; Read splits them with lo &
        // 15 and lo >> 4.
        w.U8((byte)(xLow | (zLow << 4)));
        w.U16(Quant.Height(Y));
        w.U16(Quant.Yaw16(Yaw));
        if (BuildKit.IsPiece(Kind)) w.U8((byte)Tier);
    }

    public static StructureState Read(ref PacketReader r)
    {
        var s = default(StructureState);
        s.Id   = r.VarU32();
        s.Kind = (StructureKind)r.U8();

        ushort xHi = r.U16(), zHi = r.U16();
        int    lo  = r.U8();
        s.X = Quant.PosFine(xHi, lo & 15);
        s.Z = Quant.PosFine(zHi, lo >> 4);

        s.Y    = Quant.Height(r.U16());
        s.Yaw  = Quant.Yaw16(r.U16());
        s.Tier = BuildKit.IsPiece(s.Kind) ? (BuildTier)r.U8() : default;
        return s;
    }

    /// <summary>The value this structure has after a Write/Read round trip.</summary>
    public StructureState OnWire()
    {
        // Runs the same quantizers in both directions without a buffer, so local state can be
        // compared with what peers decode.
        var s = this;
        Quant.PosFine(X, out ushort xHi, out int xLow);
        Quant.PosFine(Z, out ushort zHi, out int zLow);
        s.X   = Quant.PosFine(xHi, xLow);
        s.Z   = Quant.PosFine(zHi, zLow);
        s.Y   = Quant.Height(Quant.Height(Y));
        s.Yaw = Quant.Yaw16(Quant.Yaw16(Yaw));
        return s;
    }
}

/// <summary>The structures removed from and added to one cell between two versions.</summary>
public static class CellPatch
{
    public const int FixedSize = 18;
    public const int MaxCount  = 255;

    /// <summary>
    /// Five bytes are reserved for each removed id varint, and the worst case is reserved for each
    /// added structure.
    /// </summary>
    public static int Size(int removed, int added) =>
        FixedSize + removed * 5 + added * StructureState.MaxWireSize;

    public static void Write(ref PacketWriter w, int cell, uint from, uint to,
                             List<uint> removed, List<StructureState> added)
    {
        w.Header(PacketType.CellPatch);
        w.U32((uint)cell);
        w.U32(from);
        w.U32(to);

        // Counts are sent as one byte, so callers must keep each list at or below MaxCount.
        w.U8((byte)removed.Count);
        foreach (uint id in removed) w.VarU32(id);

        w.U8((byte)added.Count);
        foreach (StructureState s in added) s.Write(ref w);
    }

    public static bool Read(ref PacketReader r, out int cell, out uint from, out uint to,
                            List<uint> removed, List<StructureState> added)
    {
        removed.Clear();
        added.Clear();

        cell = (int)r.U32();
        from = r.U32();
        to   = r.U32();

        int removedCount = r.U8();
        // Stops early once the reader fails, so truncated input cannot keep adding entries.
        for (int i = 0; i < removedCount && r.Ok; i++) removed.Add(r.VarU32());

        int addedCount = r.U8();
        for (int i = 0; i < addedCount && r.Ok; i++) added.Add(StructureState.Read(ref r));

        // Rejects the patch unless it moves forward; from 7 to 7 returns false.
        return r.Ok && to > from;
    }

    public static void Apply(List<StructureState> pieces, List<uint> removed, List<StructureState> added)
    {
        // Drops removed ids and any piece whose id reappears in added, so an added entry replaces
        // the old copy instead of duplicating it.
        pieces.RemoveAll(p => removed.Contains(p.Id) || added.Exists(a => a.Id == p.Id));
        pieces.AddRange(added);
    }
}

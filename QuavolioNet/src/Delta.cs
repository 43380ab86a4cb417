using System;

namespace Quavolio.Net
{
    /// <summary>
    /// An entity's quantised state: what one entity frame carries, after quantisation. The
    /// reference both ends encode and decode deltas against. Never the float state — the two
    /// simulations' floats differ in the last bits, and a reference that differs produces
    /// different wire bytes and a diverged baseline.
    /// Fine packs the sub-block X cell above the Z cell.
    /// </summary>
    public struct QState
    {
        public EntityKind Kind;
        public byte Type;
        public ushort X, Z, Y;
        public byte Yaw;
        public short VX, VZ;
        public byte Health;
        public byte Fine;

        public void SetPos(float x, float z)
        {
            Quant.PosFine(x, out X, out int fx);
            Quant.PosFine(z, out Z, out int fz);
            // The X cell goes in the high nibble and the Z cell in the low one. Each must stay
            // within 0..15, or ToState cannot split them back apart.
            Fine = (byte)(fx << 4 | fz);
        }

        public static QState From(in EntityState s)
        {
            var q = new QState { Kind = s.Kind, Y = Quant.Height(s.Y), Yaw = Quant.Yaw8(s.Yaw),
                VX = Quant.Vel(s.VX), VZ = Quant.Vel(s.VZ), Health = s.Health };
            // This runs after the initializer because SetPos fills X, Z and Fine together.
            q.SetPos(s.X, s.Z);
            return q;
        }

        public EntityState ToState(uint id) => new EntityState
        {
            Id = id, Kind = Kind, X = Quant.PosFine(X, Fine >> 4), Z = Quant.PosFine(Z, Fine & 15),
            Y = Quant.Height(Y), Yaw = Quant.Yaw8(Yaw),
            VX = Quant.Vel(VX), VZ = Quant.Vel(VZ), Health = Health,
        };
    }

    /// <summary>
    /// One entity frame's delta against a baseline the reader already holds. The header offset
    /// rides every frame so ack-only streams keep the latest baseline fresh without reading
    /// earlier datagrams.
    /// </summary>
    public static class DeltaCodec
    {
        /// <summary>Delta record flag bits.</summary>
        public const byte Full = 0x01;
        public const byte PosSmall = 0x02;  /// int8 X/Z deltas when both fit in -128..127
        public const byte PosAbs = 0x04;    /// absolute X/Z when a delta does not fit int8
        public const byte Height = 0x08;
        public const byte Yaw = 0x10;
        public const byte Vel = 0x20;
        public const byte Health = 0x40;
        public const byte Fine = 0x80;

        /// <summary>History ring the sender keeps, indexed by tick mod 32. Any baseline the client can
        /// hold is within this window, so encoding always finds the reference the client has.</summary>
        public const int HistorySize = 32;

        /// <summary>Largest baseline age a sender will encode against. Below the ring so a baseline is
        /// never overwritten before the client that needs it.</summary>
        public const int MaxOffset = 31;

        /// <summary>Fixed fields the Full record always carries: kind and type bytes, two positions,
        /// height, yaw, velocity pair, health, fine nibble.</summary>
        public const int FullFieldsSize = 1 + 1 + 2 + 2 + 2 + 1 + 2 + 2 + 1 + 1;

        /// <summary>Worst-case record: a five-byte id, the head byte, and every field at once.</summary>
        public const int MaxWireSize = 5 + 1 + FullFieldsSize;

        /// <summary>
        /// The fields that differ between two states of one entity, as the record's flag byte. A state
        /// of a different kind or projectile type is never a delta: those ship as a full record, which
        /// also resets the baseline the next ack updates.
        /// </summary>
        public static byte Flags(in QState cur, in QState bas)
        {
            // A kind or type change cannot be expressed as field deltas, so the whole state is
            // resent.
            if (cur.Kind != bas.Kind || cur.Type != bas.Type) return Full;
            byte f = 0;
            // The differences are taken in int, so a wrap of the ushort values cannot make a large
            // jump look small.
            int dx = cur.X - bas.X, dz = cur.Z - bas.Z;
            if (dx != 0 || dz != 0)
                f |= dx is >= -128 and <= 127 && dz is >= -128 and <= 127 ? PosSmall : PosAbs;
            if (cur.Y != bas.Y) f |= Height;
            if (cur.Yaw != bas.Yaw) f |= Yaw;
            if (cur.VX != bas.VX || cur.VZ != bas.VZ) f |= Vel;
            if (cur.Health != bas.Health) f |= Health;
            if (cur.Fine != bas.Fine) f |= Fine;
            // The result may be 0. Such a record still ships its id, flag byte and offset byte,
            // which is three bytes for an id under 128.
            return f;
        }

        /// <summary>
        /// The exact encoded size of a record with the given id and flags.
        /// </summary>
        public static int Size(uint id, byte flags)
        {
            // This must agree byte for byte with Write. For example, id 300 (a two-byte varint)
            // with PosSmall and Yaw comes to 2 + 1 + 1 + 2 + 1 = 7.
            int n = PacketWriter.VarU32Size(id) + 1;
            // Full records carry no baseline offset, only the 15 fixed field bytes.
            if ((flags & Full) != 0) return n + FullFieldsSize;
            n += 1;                                 /// baseline offset
            if ((flags & PosSmall) != 0) n += 2;
            if ((flags & PosAbs) != 0) n += 4;
            if ((flags & Height) != 0) n += 2;
            if ((flags & Yaw) != 0) n += 1;
            if ((flags & Vel) != 0) n += 4;
            if ((flags & Health) != 0) n++;
            if ((flags & Fine) != 0) n++;
            return n;
        }

        /// <summary>Encodes <paramref name="cur"/> with the given flags: the full record, or a delta
        /// against <paramref name="bas"/>, the state <paramref name="offset"/> ticks back.</summary>
        public static void Write(ref PacketWriter w, uint id, byte flags, int offset,
            in QState cur, in QState bas)
        {
            // The field order here must match Read and Size exactly. Any drift misaligns every
            // record that follows in the packet.
            w.VarU32(id);
            w.U8(flags);
            if ((flags & Full) != 0)
            {
                w.U8((byte)cur.Kind);
                w.U8(cur.Type);
                w.U16(cur.X);
                w.U16(cur.Z);
                w.U16(cur.Y);
                w.U8(cur.Yaw);
                w.I16(cur.VX);
                w.I16(cur.VZ);
                w.U8(cur.Health);
                w.U8(cur.Fine);
                return;
            }
            // The offset is written as a single byte, and MaxOffset of 31 keeps it in range.
            w.U8((byte)offset);
            // The sbyte casts are exact only because Flags picks PosSmall when both differences
            // fit in int8.
            if ((flags & PosSmall) != 0) { w.I8((sbyte)(cur.X - bas.X)); w.I8((sbyte)(cur.Z - bas.Z)); }
            if ((flags & PosAbs) != 0) { w.U16(cur.X); w.U16(cur.Z); }
            if ((flags & Height) != 0) w.U16(cur.Y);
            if ((flags & Yaw) != 0) w.U8(cur.Yaw);
            if ((flags & Vel) != 0) { w.I16(cur.VX); w.I16(cur.VZ); }
            if ((flags & Health) != 0) w.U8(cur.Health);
            if ((flags & Fine) != 0) w.U8(cur.Fine);
        }

        public static DeltaRecord Read(ref PacketReader r)
        {
            // Fields that are not flagged keep their default in Values, and Apply copies only the
            // flagged ones.
            var d = new DeltaRecord { Id = r.VarU32(), Flags = r.U8() };
            if ((d.Flags & Full) != 0)
            {
                d.Values.Kind = (EntityKind)r.U8();
                d.Values.Type = r.U8();
                d.Values.X = r.U16();
                d.Values.Z = r.U16();
                d.Values.Y = r.U16();
                d.Values.Yaw = r.U8();
                d.Values.VX = r.I16();
                d.Values.VZ = r.I16();
                d.Values.Health = r.U8();
                d.Values.Fine = r.U8();
                return d;
            }
            d.BaselineOffset = r.U8();
            if ((d.Flags & PosSmall) != 0) { d.DX = r.I8(); d.DZ = r.I8(); }
            if ((d.Flags & PosAbs) != 0) { d.Values.X = r.U16(); d.Values.Z = r.U16(); }
            if ((d.Flags & Height) != 0) d.Values.Y = r.U16();
            if ((d.Flags & Yaw) != 0) d.Values.Yaw = r.U8();
            if ((d.Flags & Vel) != 0) { d.Values.VX = r.I16(); d.Values.VZ = r.I16(); }
            if ((d.Flags & Health) != 0) d.Values.Health = r.U8();
            if ((d.Flags & Fine) != 0) d.Values.Fine = r.U8();
            return d;
        }

        /// <summary>Applies a decoded record onto its baseline. PosSmall and PosAbs both add/set X/Z;
        /// PosAbs wins when both appear — encode picks PosSmall only when int8 range suffices.</summary>
        public static QState Apply(in QState bas, in DeltaRecord d)
        {
            // A full record replaces the baseline outright, whatever the offset or baseline was.
            if ((d.Flags & Full) != 0) return d.Values;
            QState s = bas;
            if ((d.Flags & PosSmall) != 0)
            {
                // The ushort cast undoes the int8 delta Write took from the same baseline.
                s.X = (ushort)(bas.X + d.DX);
                s.Z = (ushort)(bas.Z + d.DZ);
            }
            // This is checked after PosSmall, so absolute positions win when both flags are set.
            if ((d.Flags & PosAbs) != 0)
            {
                s.X = d.Values.X;
                s.Z = d.Values.Z;
            }
            if ((d.Flags & Height) != 0) s.Y = d.Values.Y;
            if ((d.Flags & Yaw) != 0) s.Yaw = d.Values.Yaw;
            if ((d.Flags & Vel) != 0) { s.VX = d.Values.VX; s.VZ = d.Values.VZ; }
            if ((d.Flags & Health) != 0) s.Health = d.Values.Health;
            if ((d.Flags & Fine) != 0) s.Fine = d.Values.Fine;
            return s;
        }
    }

    /// <summary>
    /// A client's remembered entity states, indexed by tick mod 32 so a delta's reference survives
    /// as long as the sender may still encode against it.
    /// </summary>
    public sealed class EntityHistory
    {
        readonly uint[] _ticks = new uint[DeltaCodec.HistorySize];
        readonly QState[] _states = new QState[DeltaCodec.HistorySize];
        public uint LatestTick;
        public QState Latest;

        public bool TryGet(uint tick, out QState state)
        {
            int i = (int)(tick % DeltaCodec.HistorySize);
            state = _states[i];
            // Tick 0 is refused because untouched slots hold tick 0 and would otherwise match it.
            // A tick mismatch means the slot was overwritten 32 or more ticks later.
            return _ticks[i] == tick && tick != 0;
        }

        public void Store(uint tick, in QState state)
        {
            int i = (int)(tick % DeltaCodec.HistorySize);
            _ticks[i] = tick;
            _states[i] = state;
            // A late, older tick still fills its own slot but leaves Latest alone. An equal tick
            // replaces Latest.
            if (tick >= LatestTick) { LatestTick = tick; Latest = state; }
        }
    }
}

using System;
using System.Buffers.Binary;

namespace Quavolio.Net;

/// <summary>
/// Writes the engine's self-delimiting packet frames into a span.
/// </summary>
public ref struct PacketWriter
{
    private readonly Span<byte> _buf;
    private int _pos;

    /// <summary>
    /// A writer over a caller-owned byte span.
    /// </summary>
    /// <param name="buffer">The destination span.</param>
    public PacketWriter(Span<byte> buffer)
    {
        _buf = buffer;
        _pos = 0;
    }

    /// <summary>
    /// Bytes written so far.
    /// </summary>
    /// <returns>The write position, which is also the frame length.</returns>
    public int Length => _pos;

    /// <summary>
    /// Bytes left in the destination span.
    /// </summary>
    /// <returns>The unwritten byte count.</returns>
    public int Remaining => _buf.Length - _pos;

    /// <summary>
    /// The frame written so far.
    /// </summary>
    /// <returns>The bytes written by this instance.</returns>
    public ReadOnlySpan<byte> Written => _buf[.._pos];

    /// <summary>
    /// Writes the four byte frame header. Every packet starts here; without the magic and version a receiver cannot tell a decode error from random noise, and all fields after this are read relative to this fixed offset.
    /// </summary>
    /// <param name="type">The opcode this frame carries.</param>
    public void Header(PacketType type)
    {
        // These values and their order must match what PacketReader.Header checks. Unlike the
        // reader, the writer latches nothing: a write past the span's end throws.
        U16(Protocol.Magic);
        U8(Protocol.Version);
        U8((byte)type);
    }

    /// <summary>
    /// Writes one byte.
    /// </summary>
    /// <param name="v">The value.</param>
    public void U8(byte v) => _buf[_pos++] = v;

    /// <summary>
    /// Writes one signed byte.
    /// </summary>
    /// <param name="v">The value.</param>
    public void I8(sbyte v) => _buf[_pos++] = (byte)v;

    /// <summary>
    /// Writes a 16-bit little-endian unsigned integer.
    /// </summary>
    /// <param name="v">The value.</param>
    public void U16(ushort v)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_buf[_pos..], v);
        _pos += 2;
    }

    /// <summary>
    /// Writes a 16-bit little-endian signed integer.
    /// </summary>
    /// <param name="v">The value.</param>
    public void I16(short v)
    {
        BinaryPrimitives.WriteInt16LittleEndian(_buf[_pos..], v);
        _pos += 2;
    }

    /// <summary>
    /// Writes a 32-bit little-endian unsigned integer.
    /// </summary>
    /// <param name="v">The value.</param>
    public void U32(uint v)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(_buf[_pos..], v);
        _pos += 4;
    }

    /// <summary>
    /// Writes an unsigned 32-bit integer as a base-128 varint. Values below 128 cost one byte.
    /// </summary>
    /// <param name="v">The value.</param>
    public void VarU32(uint v)
    {
        while (v >= 0x80)
        {
            // The low 7 bits go out with the continuation bit set, and the byte cast drops the
            // rest; 300 becomes 0xAC, then 0x02.
            _buf[_pos++] = (byte)(v | 0x80);
            v >>= 7;
        }
        _buf[_pos++] = (byte)v;
    }

    /// <summary>
    /// Reserves one byte for a field only known once the rest of the frame is written (for example a list count).
    /// </summary>
    /// <returns>The index of the reserved byte, for a later SetU8.</returns>
    public int ReserveU8() => _pos++;

    /// <summary>
    /// Fills in a byte reserved earlier.
    /// </summary>
    /// <param name="at">The index ReserveU8 returned.</param>
    /// <param name="v">The value.</param>
    public void SetU8(int at, byte v) => _buf[at] = v;

    /// <summary>
    /// How many bytes a VarU32 of this value takes, for budgeting a packet before committing to it.
    /// </summary>
    /// <param name="v">The value.</param>
    /// <returns>The encoded byte count.</returns>
    public static int VarU32Size(uint v)
    {
        var n = 1;
        // Mirrors the VarU32 loop: 127 takes 1 byte, 128 takes 2, and uint.MaxValue takes 5.
        while (v >= 0x80) { v >>= 7; n++; }
        return n;
    }
}

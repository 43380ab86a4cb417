using System;
using System.Buffers.Binary;

namespace Quavolio.Net;

/// <summary>
/// Reads the engine's self-delimiting packet frames out of a span. Out-of-range reads latch a failure flag rather than throwing or returning junk, so a malformed datagram simply fails to decode.
/// </summary>
public ref struct PacketReader
{
    private readonly ReadOnlySpan<byte> _buf;
    private int _pos;
    private bool _ok;

    /// <summary>
    /// A reader over a datagram payload.
    /// </summary>
    /// <param name="buffer">The datagram payload.</param>
    public PacketReader(ReadOnlySpan<byte> buffer)
    {
        _buf = buffer;
        _pos = 0;
        _ok = true;
    }

    /// <summary>
    /// True until any read falls off the end of the buffer.
    /// </summary>
    /// <returns>True while no out-of-range read has happened.</returns>
    public bool Ok => _ok;

    /// <summary>
    /// How many bytes are left unread.
    /// </summary>
    /// <returns>The unread byte count.</returns>
    public int Remaining => _buf.Length - _pos;

    /// <summary>
    /// Validates the frame header and returns its type. The magic and protocol version are checked in full here because past them every field has a different meaning — reading on would be reading garbage fields rather than a rejected packet.
    /// </summary>
    /// <param name="type">The opcode, on success.</param>
    /// <returns>True when the magic and version match.</returns>
    public bool Header(out PacketType type)
    {
        type = 0;
        // The header is 4 bytes: magic (2), version (1), type (1).
        if (_buf.Length < Protocol.HeaderSize) { _ok = false; return false; }
        // Short-circuiting means the version byte is never read when the magic is wrong.
        if (U16() != Protocol.Magic || U8() != Protocol.Version) { _ok = false; return false; }
        // The result is _ok, so any failure during the header reads shows here.
        type = (PacketType)U8();
        return _ok;
    }

    private bool Need(int n)
    {
        // Once _ok is false, every later read fails, even with bytes left, so a single failure
        // poisons the rest of the decode.
        if (_ok && _pos + n <= _buf.Length) return true;
        _ok = false;
        return false;
    }

    /// <summary>
    /// Reads one byte.
    /// </summary>
    /// <returns>The value read, or zero with the failure flag latched when out of range.</returns>
    public byte U8()
    {
        if (!Need(1)) return 0;
        return _buf[_pos++];
    }

    /// <summary>
    /// Reads one signed byte.
    /// </summary>
    /// <returns>The value read, or zero with the failure flag latched when out of range.</returns>
    public sbyte I8()
    {
        if (!Need(1)) return 0;
        return (sbyte)_buf[_pos++];
    }

    /// <summary>
    /// Reads a 16-bit little-endian unsigned integer.
    /// </summary>
    /// <returns>The value read, or zero with the failure flag latched when out of range.</returns>
    public ushort U16()
    {
        if (!Need(2)) return 0;
        var v = BinaryPrimitives.ReadUInt16LittleEndian(_buf.Slice(_pos));
        _pos += 2;
        return v;
    }

    /// <summary>
    /// Reads a 16-bit little-endian signed integer.
    /// </summary>
    /// <returns>The value read, or zero with the failure flag latched when out of range.</returns>
    public short I16()
    {
        if (!Need(2)) return 0;
        var v = BinaryPrimitives.ReadInt16LittleEndian(_buf.Slice(_pos));
        _pos += 2;
        return v;
    }

    /// <summary>
    /// Reads a 32-bit little-endian unsigned integer.
    /// </summary>
    /// <returns>The value read, or zero with the failure flag latched when out of range.</returns>
    public uint U32()
    {
        if (!Need(4)) return 0;
        var v = BinaryPrimitives.ReadUInt32LittleEndian(_buf.Slice(_pos));
        _pos += 4;
        return v;
    }

    /// <summary>
    /// Reads a base-128 varint. Anything longer than five bytes means corruption.
    /// </summary>
    /// <returns>The decoded unsigned value, or zero with the failure flag latched when the varint runs past five bytes or past the end of the buffer.</returns>
    public uint VarU32()
    {
        uint result = 0;
        // A value takes at most five 7-bit groups, at shifts 0, 7, 14, 21 and 28; 300 arrives as
        // 0xAC 0x02.
        for (var shift = 0; shift < 35; shift += 7)
        {
            if (!Need(1)) return 0;
            var b = _buf[_pos++];
            result |= ((uint)b & 0x7Fu) << shift;
            if ((b & 0x80) == 0) return result;
        }
        // Reached only when the fifth byte still has its continuation bit set.
        _ok = false;
        return 0;
    }
}

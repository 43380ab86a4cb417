/*
 * Two checks on the packet format. An InputMessage written with PacketWriter, exactly WireSize
 * bytes long, reads back through PacketReader after its header. Changing the version byte makes
 * Header fail and leaves the reader not Ok. A name whose length byte runs past the packet's end
 * reads as PlayerNames.Default, and the reader stays Ok.
 */
using System;
using Quavolio.Net;
using Xunit;

namespace Quavolio.Tests;

public class ProtocolTests
{
    [Fact]
    public void InputPacketReadsBackAndOtherVersionIsRefused()
    {
        var sent = new InputMessage { Seq = 513, MoveX = -127, MoveZ = 64, Yaw = 1.25f, Buttons = InputButtons.Sprint | InputButtons.Use, AckTick = 77, Pitch = -0.5f };
        var buf = new byte[64];
        var w = new PacketWriter(buf);
        sent.Write(ref w);
        Assert.Equal(InputMessage.WireSize, w.Length);

        var r = new PacketReader(buf.AsSpan(0, w.Length));
        Assert.True(r.Header(out var type));
        Assert.Equal(PacketType.Input, type);
        var got = InputMessage.Read(ref r);
        Assert.True(r.Ok);
        Assert.Equal((sent.Seq, sent.MoveX, sent.MoveZ, sent.Buttons, sent.AckTick), (got.Seq, got.MoveX, got.MoveZ, got.Buttons, got.AckTick));
        // Yaw and pitch are compared only to two decimal places, so a less exact float on the wire
        // still passes.
        Assert.Equal(sent.Yaw, got.Yaw, 2);
        Assert.Equal(sent.Pitch, got.Pitch, 2);

        buf[2]++; // the version byte
        var old = new PacketReader(buf.AsSpan(0, w.Length));
        Assert.False(old.Header(out _));
        Assert.False(old.Ok);
    }

    [Fact]
    public void ANameLongerThanThePacketComesBackAsTheDefault()
    {
        // The first byte, 20, is read as the name length, but only three bytes follow it.
        var r = new PacketReader(new byte[] { 20, (byte)'A', (byte)'n', (byte)'n' });
        Assert.Equal(PlayerNames.Default, PlayerNames.Read(ref r));
        Assert.True(r.Ok);
    }
}

/*
 * Tests three client pieces without a server: reading a "host[:port]" address with its error
 * messages, turning a PlayerIntent into an input packet and reading it back off the wire, and
 * saving settings plus a key rebinding and loading them again. The settings test uses the real
 * settings file in the engine's data folder, so it keeps whatever was there, puts it back
 * afterwards, and resets bindings and settings so later tests start from that file.
 */
using System;
using System.IO;
using Quavolio.Client;
using Quavolio.Net;
using UnityEngine;
using Xunit;

namespace Quavolio.Tests;

public class ClientTests
{
    [Fact]
    public void ServerAddressTakesItsPortOrTheDefaultAndABadPortSaysWhy()
    {
        // Spaces around the address are trimmed and the port given is kept.
        Assert.True(ClientOptions.TryParseEndPoint(" 10.0.0.5:27017 ", out var ep, out var why));
        Assert.Equal("10.0.0.5:27017", ep.ToString());
        Assert.Null(why);
        Assert.True(ClientOptions.TryParseEndPoint("10.0.0.5", out ep, out _));
        // With no colon the port is the default, 27015.
        Assert.Equal(27015, ep.Port);

        // Zero, a port past 65535, a leading sign and a non-number each fail with the same message
        // and a null endpoint.
        foreach (var bad in new[] { "10.0.0.5:0", "10.0.0.5:65536", "10.0.0.5:+80", "10.0.0.5:x" })
        {
            Assert.False(ClientOptions.TryParseEndPoint(bad, out ep, out why));
            Assert.Null(ep);
            Assert.Equal("The port after the colon has to be a number from 1 to 65535.", why);
        }
        Assert.False(ClientOptions.TryParseEndPoint("", out _, out why));
        Assert.Equal("Type the server's address first.", why);
    }

    [Fact]
    public void IntentBecomesTheInputPacket()
    {
        var player = new LocalPlayer(null);
        var intent = new PlayerIntent { MoveX = 1f, MoveZ = -0.5f, YawDelta = 0.25f, PitchDelta = 8f, Sprint = true, Use = true, Reload = true };
        // The second argument comes back as AckTick.
        var msg = player.BuildInput(in intent, 4242);
        var next = player.BuildInput(new PlayerIntent { Fire = true, Build = true, Crouch = true }, 4243);

        var buf = new byte[64];
        var w = new PacketWriter(buf);
        msg.Write(ref w);
        var r = new PacketReader(buf.AsSpan(0, w.Length));
        Assert.True(r.Header(out var type));
        Assert.Equal(PacketType.Input, type);
        var got = InputMessage.Read(ref r);
        Assert.True(r.Ok);

        // A new LocalPlayer numbers its inputs from 1, one more per BuildInput: 1 here, 2 for
        // next.
        Assert.Equal((ushort)1, got.Seq);
        // Axes are sent as sbytes scaled by 127: 1f gives 127 and -0.5f gives -63.
        Assert.Equal((sbyte)127, got.MoveX);
        Assert.Equal((sbyte)-63, got.MoveZ);
        Assert.Equal(InputButtons.Sprint | InputButtons.Use | InputButtons.Reload, got.Buttons);
        Assert.Equal(4242u, got.AckTick);
        // The turn asked for is in the packet: yaw in radians, pitch from the camera's 12 degrees
        // plus 8, sent in radians.
        Assert.Equal(0.25f, got.Yaw, 2);
        Assert.Equal(20f * Mathf.Deg2Rad, got.Pitch, 2);

        Assert.Equal((ushort)2, next.Seq);
        Assert.Equal(InputButtons.Fire | InputButtons.Build | InputButtons.Crouch, next.Buttons);
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        // The settings file has no other home than the engine's data folder, so whatever was
        // there is put back afterwards.
        var path = Path.Combine(Application.persistentDataPath, "settings.json");
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            Settings.Load(keep: true);
            var s = Settings.Current;
            s.Sensitivity = 9f;      // past the most, so it is kept at the most
            s.FieldOfView = 85f;
            s.Name = "Tester";
            s.LastServer = "10.0.0.5:27017";
            Controls.Bind(GameAction.Forward, "Keyboard/upArrow");
            s.Save();

            // The bindings are reset before the load, so Changed finding the rebinding afterwards
            // shows it came back from the saved file.
            Controls.ResetAll();
            Settings.Load(keep: true);
            s = Settings.Current;
            Assert.Equal(Settings.MaxSensitivity, s.Sensitivity);
            Assert.Equal(85f, s.FieldOfView);
            Assert.Equal("Tester", s.Name);
            Assert.Equal("10.0.0.5:27017", s.LastServer);
            Assert.Equal(new[] { "Forward=Keyboard/upArrow" }, Controls.Changed());
        }
        finally
        {
            if (before != null) File.WriteAllText(path, before);
            else File.Delete(path);
            Controls.ResetAll();
            // Reloading after the file is put back leaves Settings.Current holding what was there
            // before the test.
            Settings.Load(keep: false);
        }
    }
}

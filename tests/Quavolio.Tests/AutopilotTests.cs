using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using Quavolio.Client;
using Quavolio.Net;
using Xunit;

namespace Quavolio.Tests;

/// <summary>The autopilot (-autopilot) against the server stand-in, and the prediction it reports on.</summary>
public class AutopilotTests
{
    [Fact]
    public void AutopilotRunsAgainstTheServerEndsByItselfAndWritesItsReportAndShots()
    {
        var dir = Path.Combine(Path.GetTempPath(), "quavolio-autopilot-" + Guid.NewGuid().ToString("N"));
        string report = Path.Combine(dir, "r.json"), shots = Path.Combine(dir, "shots");
        using var server = Run.Server();
        try
        {
            // The run's clock starts in the world, after the client has built it and warmed up.
            var (code, output) = Run.Player(TimeSpan.FromSeconds(300), null,
                "-server", server.Address, "-autopilot", "-duration", "25", "-report", report, "-shots", shots, "-hudshots");
            Assert.True(code == 0, output);
            var r = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
            foreach (var key in new[] { "snapshots", "inputsSent", "vitalsReceived", "structuresAtEnd", "entitiesAtEnd", "itemsCarried" })
                Assert.True(r.GetProperty(key).GetDouble() > 0, key + " is 0:\n" + output);
            // Standing beside the spawn's loot spot, the loot there is seen and picked up.
            Assert.NotEqual("", r.GetProperty("lootSeenInReach").GetString());

            var files = r.GetProperty("screenshots").EnumerateArray();
            int n = 0;
            foreach (var f in files)
            {
                var path = Path.IsPathRooted(f.GetString()) ? f.GetString() : Path.Combine(dir, f.GetString());
                var head = File.ReadAllBytes(path).AsSpan(0, 24);
                Assert.True(head.Slice(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }), path);
                Assert.Equal(1600, BinaryPrimitives.ReadInt32BigEndian(head.Slice(16)));
                Assert.Equal(900, BinaryPrimitives.ReadInt32BigEndian(head.Slice(20)));
                n++;
            }
            // Five camera shots and three of the HUD.
            Assert.Equal(8, n);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Inputs sent before the first server position are not predictions: the server's answer to them
    /// is taken whole. From a position the snapshot carries exactly, the client then steps the facing
    /// the server reads off the wire, so both land on the same float: within the allowance an offset
    /// is never mended.
    /// </summary>
    [Fact]
    public void PredictionStepsTheWiresYawAndLandsExactlyWhereTheServerDoes()
    {
        var me = new LocalPlayer(null);
        var idle = me.BuildInput(default, 0);
        me.Predict(idle);
        float x = 100.25f, z = 200.75f, y = 0f;
        QState At() => QState.From(new EntityState { X = x, Y = y, Z = z, Health = 100 });
        me.Reconcile(idle.Seq, At());
        // The same answer again, still for the idle input.
        me.Reconcile(idle.Seq, At());
        Assert.Equal(0, me.Corrections);
        for (int i = 0; i < 60; i++)
        {
            var input = me.BuildInput(new PlayerIntent { MoveZ = 1f, MoveX = 0.3f, YawDelta = 0.0123f, Sprint = i < 30 }, 0);
            me.Predict(input);
            var w = new PacketWriter(new byte[Protocol.MaxPacketSize]);
            input.Write(ref w);
            var r = new PacketReader(w.Written);
            r.Header(out _);
            var got = InputMessage.Read(ref r);
            Movement.Step(ref x, ref z, ref y, out _, out _, in got, Protocol.TickSeconds);
            me.Reconcile(input.Seq, At());
        }
        Assert.Equal(0, me.Corrections);
        Assert.Equal(x, me.X);
        Assert.Equal(z, me.Z);
    }
}

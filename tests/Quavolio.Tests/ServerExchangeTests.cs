/*
 * A single server is created by the class fixture and run on a background thread, and every test
 * talks to its port over raw UDP. Each test gets its own loopback socket, because xunit builds a
 * new instance for each test. Packets are built by hand with PacketWriter (Connect, Ready, Input,
 * Disconnect), and Next drops replies until one of the wanted type passes an optional byte filter.
 * The later tests call the crafting, progression and building rules directly, without the network.
 * Since the server is shared, a player left by one test stays on it while the others run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolio.Net;
using Xunit;

namespace Quavolio.Tests;

/// <summary>One stand-in server for the exchange tests, on a free port, built once.</summary>
public sealed class ServerFixture : IDisposable
{
    public readonly Quavolio.Server.Server Server = new(0, 1);
    readonly Thread _loop;

    public ServerFixture()
    {
        // Run blocks, so it gets its own thread; the thread is a background one, so it cannot keep
        // the test process alive by itself.
        _loop = new Thread(Server.Run) { IsBackground = true };
        _loop.Start();
    }

    public void Dispose()
    {
        // Stop is called before Join so that Run can return; Dispose comes only after the thread
        // is finished with the server.
        Server.Stop();
        _loop.Join();
        Server.Dispose();
    }
}

public sealed class ServerExchangeTests : IClassFixture<ServerFixture>, IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free local port.
    /// </summary>
    readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly byte[] _buf = new byte[Protocol.MaxPacketSize];

    public ServerExchangeTests(ServerFixture f)
    {
        _udp.Connect(IPAddress.Loopback, f.Server.Port);
        // With this timeout, Receive throws instead of blocking forever; Next's five-second
        // deadline is only checked between receives.
        _udp.Client.ReceiveTimeout = 5000;
    }

    public void Dispose() => _udp.Dispose();

    /// <summary>The next packet of a type, skipping the rest; fails after the timeout.</summary>
    byte[] Next(PacketType want, Func<byte[], bool> also = null)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < end)
        {
            IPEndPoint from = null;
            var data = _udp.Receive(ref from);
            var r = new PacketReader(data);
            // A packet with a bad header, the wrong type, or one the filter rejects is skipped and
            // the loop keeps reading.
            if (r.Header(out var type) && type == want && (also == null || also(data))) return data;
        }
        throw new TimeoutException(want.ToString());
    }

    void Connect(uint nonce)
    {
        var w = new PacketWriter(_buf);
        w.Header(PacketType.Connect);
        w.U32(nonce);
        // Sixteen zero bytes are written between the nonce and the name.
        for (int i = 0; i < 16; i++) w.U8(0);
        PlayerNames.Write(ref w, "Test Pilot");
        _udp.Send(w.Written.ToArray());
    }

    void Input(ushort seq, float yaw, sbyte moveZ)
    {
        var w = new PacketWriter(_buf);
        // Only Seq, MoveZ and Yaw are set; MoveX, Buttons, AckTick and Pitch keep their defaults.
        new InputMessage { Seq = seq, MoveZ = moveZ, Yaw = yaw }.Write(ref w);
        _udp.Send(w.Written.ToArray());
    }

    /// <summary>The own entity's state from a snapshot acking <paramref name="ack"/>, if it carries it.</summary>
    static bool Own(byte[] data, uint id, ushort ack, out QState own)
    {
        own = default;
        var r = new PacketReader(data);
        r.Header(out _);
        r.U32();
        // After the header and a skipped u32, the u16 must equal the expected ack; otherwise
        // false, so Next waits for a later snapshot.
        if (r.U16() != ack) return false;
        for (int i = 0, n = r.U8(); i < n; i++)
        {
            var rec = DeltaCodec.Read(ref r);
            // The Ok check keeps a record cut short by the packet's end from counting as a match.
            if (r.Ok && rec.Id == id) { own = rec.Values; return true; }
        }
        return false;
    }

    [Fact]
    public void ConnectIsWelcomedAndAnInputMovesThePlayerInTheNextSnapshot()
    {
        Connect(0xC0FFEE);
        var r = new PacketReader(Next(PacketType.Welcome));
        r.Header(out _);
        // The nonce sent in Connect comes back as the first field of Welcome.
        Assert.Equal(0xC0FFEEu, r.U32());
        uint id = r.U32();
        Assert.True(r.U32() >= 1);   // the tick
        // This byte, between the tick and the seed, is skipped unchecked.
        r.U8();
        Assert.Equal(1u, r.U32());   // the seed
        Assert.True(r.Ok && id != 0);

        // Ready puts the player in: its own entity shows in the snapshots, and the cells round it
        // come in the library's layout.
        var w = new PacketWriter(_buf);
        w.Header(PacketType.Ready);
        _udp.Send(w.Written.ToArray());
        QState at = default;
        // The filter fills at through its out argument; ack 0 picks a snapshot sent before any
        // input.
        Next(PacketType.Snapshot, d => Own(d, id, 0, out at));
        Assert.True(at.Health > 0);
        var cell = new PacketReader(Next(PacketType.CellData));
        cell.Header(out _);
        // Four fields are skipped before the structure count.
        cell.U32(); cell.U32(); cell.U8(); cell.U8();
        for (int i = 0, n = cell.U8(); i < n; i++) StructureState.Read(ref cell);
        // A Remaining of zero shows the structure records used up exactly the whole packet.
        Assert.True(cell.Ok && cell.Remaining == 0);

        // One tick of walking, in whichever of four headings is open, lands a tick's walk away.
        float best = 0;
        // The headings are yaw 0, π/2, π and 3π/2, one per seq; the loop stops early once a step
        // of at least 0.15 is seen. Each step is measured from the previous snapshot's position.
        for (ushort seq = 1; seq <= 4 && best < 0.15f; seq++)
        {
            Input(seq, (seq - 1) * MathF.PI / 2, 127);
            QState now = default;
            Next(PacketType.Snapshot, d => Own(d, id, seq, out now));
            var (a, b) = (at.ToState(id), now.ToState(id));
            best = MathF.Max(best, MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z)));
            at = now;
        }
        // The best step must be within 0.02 of WalkSpeed × TickSeconds.
        Assert.InRange(best, Movement.WalkSpeed * Protocol.TickSeconds - 0.02f, Movement.WalkSpeed * Protocol.TickSeconds + 0.02f);

        // The player is told to leave, since the shared server keeps running for the other tests.
        w = new PacketWriter(_buf);
        w.Header(PacketType.Disconnect);
        _udp.Send(w.Written.ToArray());
    }

    [Fact]
    public void AConnectFromAnotherVersionIsRefusedAsOtherVersion()
    {
        var w = new PacketWriter(_buf);
        w.Header(PacketType.Connect);
        w.U32(7);
        var bytes = w.Written.ToArray();
        // Offset 2 holds the version; Version + 1 is cast to a byte, so it wraps to 0 if Version
        // is 255.
        bytes[2] = (byte)(Protocol.Version + 1);
        _udp.Send(bytes);
        var r = new PacketReader(Next(PacketType.Disconnect));
        r.Header(out _);
        Assert.Equal((byte)DisconnectReason.OtherVersion, r.U8());
    }

    [Fact]
    public void ACraftIsRefusedWithoutItsInputsOrBench()
    {
        // The inventory starts all zero, with one slot per loot kind.
        var inv = new ushort[ItemKinds.LootCount];
        Assert.True(Recipes.TryGet(9, out var cook));   // cooked meat, over a fire
        Assert.True(cook.NeedsFire);
        Assert.False(Recipes.CanAfford(inv, cook));
        Recipes.Add(inv, StructureKind.RawMeat, 1);
        // One raw meat is enough to afford the recipe.
        Assert.True(Recipes.CanAfford(inv, cook));

        var none = new HashSet<StructureKind>();
        Assert.True(Recipes.TryGet(104, out var machete));
        // With 0 as the second argument the machete is refused with the bench message; with 1 it
        // gets null, meaning allowed.
        Assert.Equal("Needs a level 1 workbench", Progression.CanCraft(machete, 0, 1, none));
        Assert.Null(Progression.CanCraft(machete, 1, 1, none));
        Assert.True(Recipes.TryGet(111, out var revolver));
        Assert.Equal("Research it first", Progression.CanCraft(revolver, 2, 2, none));
    }

    [Fact]
    public void ACrudeChargeLeavesAReinforcedPieceStandingWhereStrongOnesBringItDown()
    {
        Assert.Equal(0, Progression.ChargeDamage(StructureKind.CrudeChargeSet, StructureKind.WoodWall, BuildTier.Reinforced));
        float health = Progression.MaxHealth(StructureKind.WoodWall, BuildTier.Reinforced);
        // Ceiling counts a leftover bit of health as one more charge: seven charges landing just
        // short means eight are needed.
        Assert.Equal(8, (int)MathF.Ceiling(health / Progression.ChargeDamage(StructureKind.StrongChargeSet, StructureKind.WoodWall, BuildTier.Reinforced)));
    }

    [Fact]
    public void APlacementIsRefusedByKindOrNearSomeoneElsesClaim()
    {
        var wall = new StructureState { Kind = StructureKind.WoodWall, X = 100, Z = 100 };
        // The post sits one unit inside ClaimBuildBlock from the wall.
        var post = new StructureState { Id = 9, Kind = StructureKind.ClaimPost, X = 100 + BuildKit.ClaimBuildBlock - 1, Z = 100 };
        Assert.Equal("Too close to someone else's claim", BuildKit.Check(wall, [post], null, _ => false));
        // with copies the wall with only Kind changed.
        var lit = wall with { Kind = StructureKind.CampfireLit };
        Assert.Equal("That can't be built", BuildKit.Check(lit, [], null, _ => true));
    }

    [Fact]
    public void AnOpenedDoorAndALitFireStillStand()
    {
        var doorway = new StructureState { Id = 1, Kind = StructureKind.WoodDoorway, X = 100, Y = 10, Z = 100 };
        // The open door, a second piece with Id 2, counts as supported with only the doorway in
        // the list.
        Assert.True(BuildKit.StillSupported(doorway with { Id = 2, Kind = StructureKind.WoodDoorOpen }, [doorway], null));
        var foundation = doorway with { Kind = StructureKind.WoodFoundation };
        Assert.True(BuildKit.StillSupported(foundation with { Id = 2, Kind = StructureKind.CampfireLit }, [foundation], null));
    }
}

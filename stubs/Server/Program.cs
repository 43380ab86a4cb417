// Stand-in for the game's server: one process, one world, nothing kept on disk. It listens on UDP
// 127.0.0.1 (-port, 27015) for the world of -seed (1), built with the library's own
// WorldFile.Build as the client builds it, and answers each packet with a reply worked out by the
// library's rules. No persistence, admin, anti-cheat or balance: rates the library lacks are plain
// constants at the top of Server.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Quavolio.Net;

namespace Quavolio.Server;

/// <summary>Starts the stand-in server from the command line.</summary>
public static class Program
{
    /// <summary>Reads -port, -seed, -max and -version, builds the world and runs until Ctrl+C.</summary>
    public static void Main(string[] args)
    {
        int port = Protocol.DefaultPort, seed = 1, max = 8;
        byte version = Protocol.Version;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-port") port = int.Parse(args[++i]);
            else if (args[i] == "-seed") seed = int.Parse(args[++i]);
            else if (args[i] == "-max") max = int.Parse(args[++i]);
            else if (args[i] == "-version") version = byte.Parse(args[++i]);
        }
        using var server = new Server(port, seed) { MaxPlayers = max, Version = version, Kit = Array.IndexOf(args, "-kit") >= 0 };
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; server.Stop(); };
        // kill (SIGTERM) stops it the same way, so the players are told.
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; server.Stop(); });
        server.Run();
    }
}

/// <summary>The whole server: one world, one socket and one loop at the tick rate.</summary>
public sealed partial class Server : IDisposable
{
    /// <summary>Players let in at once (-max; 0 makes a server that is always full).</summary>
    public int MaxPlayers = 8;
    /// <summary>The version byte this server speaks (-version): another than the library's makes it
    /// refuse every client as another build would.</summary>
    public byte Version = Protocol.Version;

    // Rates and sizes the library leaves to the server.
    const float InterestRadius = 150f;      // entities sent in snapshots
    const int CellRadius = 2;               // 5 by 5 cells of 64 m round the player
    const float CellResend = 1f;            // seconds before an unacked cell goes again
    const float Silence = 20f;              // seconds without a packet before a player is dropped
    const float SoundHeard = 250f;

    readonly Socket _socket;
    readonly int _seed;
    readonly WorldFile _world;
    readonly Terrain _land;
    readonly Random _rng;
    readonly byte[] _out = new byte[Protocol.MaxPacketSize];
    readonly Dictionary<EndPoint, Player> _players = new();
    readonly Dictionary<uint, Entity> _entities = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    uint _tick = 1;     // never 0: the client's history refuses tick 0 as a baseline
    uint _nextEntity = 1;
    float _now;
    volatile bool _running = true;

    /// <summary>
    /// For scripted runs (-kit): every spawn is at one open spot out of the towns, where building is allowed and a tree
    /// stands in reach straight ahead, with loot, water and herbs near where the seed has such a spot (KitSpot), and a
    /// deer stands behind it until hurt, so two players meet, carrying what the Hammer, Claim post, Workbench
    /// level 1 and Research bench recipes take, what a foundation, a doorway and a door cost, the stone to upgrade
    /// that foundation, a revolver with a batch of rounds and the scrap to research it, and the makings of enough
    /// crude charges to bring a wood wall down, and an empty bottle, so these jobs are reached without a long gather; no
    /// zombies come in a life's first KitCalmSeconds, so a script's jobs are done before they kill, and then they come
    /// from straight ahead.
    /// </summary>
    public bool Kit;

    /// <summary>The port the socket is bound to (useful when asked for port 0).</summary>
    public int Port => ((IPEndPoint)_socket.LocalEndPoint).Port;

    /// <summary>Builds the world for the seed, lays the loot and binds the socket.</summary>
    public Server(int port, int seed)
    {
        _seed = seed;
        _rng = new Random(seed);
        var t = Stopwatch.StartNew();
        _world = WorldFile.Build(seed);
        _land = _world.Land;
        Console.WriteLine($"WORLD built check {_world.Check}");
        Console.WriteLine($"World ready for seed {seed} in {t.ElapsedMilliseconds} ms");
        SetUpWorld();
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        Console.WriteLine($"Server on 127.0.0.1:{Port}, seed {seed}, {_spots.Length} loot spots");
    }

    /// <summary>Ends Run after the current tick.</summary>
    public void Stop() => _running = false;

    public void Dispose() => _socket.Dispose();

    /// <summary>One tick at a time: drain the socket, step the world, send what changed.</summary>
    public void Run()
    {
        var buf = new byte[2048];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        double next = 0;
        // -kit: the spot is found once, before anyone joins, and logged.
        if (Kit) SpawnPoint();
        while (_running)
        {
            _now = (float)_clock.Elapsed.TotalSeconds;
            while (_socket.Available > 0)
            {
                int n;
                try { n = _socket.ReceiveFrom(buf, ref from); }
                catch (SocketException) { continue; }
                Handle(buf.AsSpan(0, n), from);
            }
            Step(Protocol.TickSeconds);
            foreach (var p in _players.Values) SendTo(p);
            _tick++;
            next += Protocol.TickSeconds;
            while (_running && _clock.Elapsed.TotalSeconds < next) Thread.Sleep(1);
        }
        // Stopping says so, so the players see the server shutting down rather than silence.
        foreach (var p in _players.Values) SendDisconnect(p.End, DisconnectReason.Stopping);
    }

    void Handle(ReadOnlySpan<byte> data, EndPoint from)
    {
        var r = new PacketReader(data);
        if (!r.Header(out var type) || Version != Protocol.Version)
        {
            // Another build knocking: say goodbye in our own version with the reason, which the
            // client reads as a version refusal (protocol.md 3.4).
            if (data.Length >= 3 && data[0] == 'M' && data[1] == 'W' && data[2] != Version)
                SendDisconnect(from, DisconnectReason.OtherVersion);
            return;
        }
        _players.TryGetValue(from, out var p);
        if (type == PacketType.Connect) { Connect(ref r, from, p); return; }
        if (p == null) return;
        p.LastHeard = _now;
        switch (type)
        {
            case PacketType.Input: Input(p, ref r); break;
            case PacketType.CellAck:
                for (int i = 0, n = r.U8(); i < n; i++)
                {
                    int cell = (int)r.U32();
                    uint version = r.U32();
                    if (r.Ok && (!p.Acked.TryGetValue(cell, out uint had) || version > had)) p.Acked[cell] = version;
                }
                break;
            case PacketType.Ready: if (!p.Spawned) Spawn(p); break;
            case PacketType.Disconnect: Drop(p, "left"); break;
            case PacketType.UseItem: UseItem(p, (StructureKind)r.U8()); break;
            case PacketType.Equip: Equip(p, (StructureKind)r.U8()); break;
            case PacketType.Respawn: if (p.Spawned && !p.Alive) Spawn(p); break;
            case PacketType.Craft: Craft(p, r.U8()); break;
            case PacketType.Place: Place(p, (StructureKind)r.U8(), r.U16(), r.U16(), r.U16(), r.U8(), r.Ok); break;
            case PacketType.Claim: Claim(p, (ClaimAction)r.U8(), r.U32(), r.Ok); break;
            case PacketType.Research: Research(p, (StructureKind)r.U8()); break;
            case PacketType.Upgrade: Upgrade(p, r.U32(), (BuildTier)r.U8(), r.Ok); break;
            case PacketType.WhoIs: WhoIs(p, ref r); break;
        }
    }

    void Connect(ref PacketReader r, EndPoint from, Player p)
    {
        uint nonce = r.U32();
        Span<byte> guid = stackalloc byte[16];
        for (int i = 0; i < 16; i++) guid[i] = r.U8();
        string name = PlayerNames.Read(ref r);
        if (!r.Ok) return;
        // A repeated Connect from the same client object gets the same Welcome again; a new
        // nonce on the same address is a new client object, so the old one goes.
        if (p != null && p.Nonce != nonce) { Drop(p, "reconnected"); p = null; }
        if (p == null)
        {
            if (_players.Count >= MaxPlayers) { SendDisconnect(from, DisconnectReason.ServerFull); return; }
            p = new Player { End = from, Nonce = nonce, Account = new Guid(guid), Name = name };
            p.Body = new Entity { Id = _nextEntity++, Kind = EntityKind.Player, Owner = p };
            _players[from] = p;
            Console.WriteLine($"Connect from {from}: {name} is entity {p.Body.Id}");
        }
        p.LastHeard = _now;
        var w = new PacketWriter(_out);
        w.Header(PacketType.Welcome);
        w.U32(nonce);
        w.U32(p.Body.Id);
        w.U32(_tick);
        w.U8(0);
        w.U32((uint)_seed);
        Send(p, w.Written);
    }

    void Drop(Player p, string why)
    {
        _players.Remove(p.End);
        _entities.Remove(p.Body.Id);
        Console.WriteLine($"{p.Name} (entity {p.Body.Id}) {why}");
    }

    void SendDisconnect(EndPoint to, DisconnectReason reason)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Disconnect);
        _out[2] = Version;      // PacketWriter always writes the library's version
        w.U8((byte)reason);
        _socket.SendTo(w.Written, SocketFlags.None, to);
    }

    void Send(Player p, ReadOnlySpan<byte> data)
    {
        try { _socket.SendTo(data, SocketFlags.None, p.End); }
        catch (SocketException) { }
    }

    void Step(float dt)
    {
        foreach (var p in new List<Player>(_players.Values))
            if (_now - p.LastHeard > Silence) Drop(p, "went quiet");
        foreach (var p in _players.Values) if (p.Spawned && p.Alive) StepPlayer(p, dt);
        StepNpcs(dt);
        // Once a second: vitals, coughs, the crowd round each player, and loot back on its spots.
        if (_tick % Protocol.TickRate == 0)
        {
            foreach (var p in _players.Values) if (p.Spawned && p.Alive) Second(p);
            Populate();
            Refill();
            BurnDown();
        }
        Blasts();
    }

    // ----- what goes out each tick -----

    void SendTo(Player p)
    {
        if (!p.Spawned) return;
        SendSnapshot(p);
        if (_tick % 5 == 0) SendCells(p);
        if (p.InvDirty) { p.InvDirty = false; SendInventory(p); }
        if (p.VitalsDirty) { p.VitalsDirty = false; SendVitals(p); }
        if (p.WeaponDirty) { p.WeaponDirty = false; SendWeapon(p); }
        if (p.CraftDirty) { p.CraftDirty = false; SendCrafting(p); }
        if (p.BlueprintsDirty) { p.BlueprintsDirty = false; SendBlueprints(p); }
    }

    readonly List<Entity> _seen = new();

    void SendSnapshot(Player p)
    {
        // The player's own entity first, then the rest nearest first, Full records only.
        var me = p.Body;
        _seen.Clear();
        foreach (var e in _entities.Values)
            if (e != me && Flat(e, me.X, me.Z) <= InterestRadius * InterestRadius) _seen.Add(e);
        _seen.Sort((a, b) => Flat(a, me.X, me.Z).CompareTo(Flat(b, me.X, me.Z)));
        _seen.Insert(0, me);

        var w = new PacketWriter(_out);
        w.Header(PacketType.Snapshot);
        w.U32(_tick);
        w.U16(p.LastSeq);
        int at = w.ReserveU8(), n = 0;
        foreach (var e in _seen)
        {
            if (n == SnapshotFormat.MaxEntities || w.Remaining < DeltaCodec.Size(e.Id, DeltaCodec.Full)) break;
            var q = QState.From(new EntityState { Id = e.Id, Kind = e.Kind, X = e.X, Y = e.Y, Z = e.Z, Yaw = e.Yaw,
                VX = e.VX, VZ = e.VZ, Health = VitalsMessage.ToWire(e.Health) });
            q.Type = e.Type;
            DeltaCodec.Write(ref w, e.Id, DeltaCodec.Full, 0, q, default);
            n++;
        }
        w.SetU8(at, (byte)n);
        Send(p, w.Written);
    }

    static float Flat(Entity e, float x, float z) => (e.X - x) * (e.X - x) + (e.Z - z) * (e.Z - z);

    void SendCells(Player p)
    {
        int cx = Math.Clamp((int)(p.Body.X / CellSize), 0, CellDim - 1), cz = Math.Clamp((int)(p.Body.Z / CellSize), 0, CellDim - 1);
        for (int z = Math.Max(0, cz - CellRadius); z <= Math.Min(CellDim - 1, cz + CellRadius); z++)
            for (int x = Math.Max(0, cx - CellRadius); x <= Math.Min(CellDim - 1, cx + CellRadius); x++)
            {
                int key = z * CellDim + x;
                if (!_cells.TryGetValue(key, out var c) || c.Version == 0) continue;
                p.Acked.TryGetValue(key, out uint acked);
                if (acked == c.Version) continue;
                if (p.SentAt.TryGetValue(key, out float sent) && _now - sent < CellResend) continue;
                p.SentAt[key] = _now;
                // A client holding an older whole version takes a patch; otherwise the whole cell.
                if (acked == 0 || !SendPatch(p, key, c, acked)) SendCell(p, key, c);
            }
    }

    void SendCell(Player p, int key, Cell c)
    {
        int parts = Math.Max(1, (c.Items.Count + CellDataFormat.MaxPerPart - 1) / CellDataFormat.MaxPerPart);
        for (int part = 0; part < parts; part++)
        {
            var w = new PacketWriter(_out);
            w.Header(PacketType.CellData);
            w.U32((uint)key);
            w.U32(c.Version);
            w.U8((byte)part);
            w.U8((byte)parts);
            int first = part * CellDataFormat.MaxPerPart, count = Math.Min(CellDataFormat.MaxPerPart, c.Items.Count - first);
            w.U8((byte)count);
            for (int i = first; i < first + count; i++) c.Items[i].Write(ref w);
            Send(p, w.Written);
        }
    }

    bool SendPatch(Player p, int key, Cell c, uint from)
    {
        // Every id touched since the client's version: gone ones are removed, the rest re-added,
        // which CellPatch.Apply treats as a replacement.
        var touched = new HashSet<uint>();
        foreach (var (version, id) in c.Log) if (version > from) touched.Add(id);
        var added = c.Items.FindAll(s => touched.Contains(s.Id));
        foreach (var s in added) touched.Remove(s.Id);
        var removed = new List<uint>(touched);
        if (CellPatch.Size(removed.Count, added.Count) > Protocol.MaxPacketSize) return false;
        var w = new PacketWriter(_out);
        CellPatch.Write(ref w, key, from, c.Version, removed, added);
        Send(p, w.Written);
        return true;
    }

    void SendInventory(Player p)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Inventory);
        int at = w.ReserveU8(), n = 0;
        for (int i = 0; i < p.Inv.Length; i++)
            if (p.Inv[i] > 0 && ItemKinds.IsLoot((StructureKind)(i + 16))) { w.U8((byte)(i + 16)); w.U16(p.Inv[i]); n++; }
        w.SetU8(at, (byte)n);
        Send(p, w.Written);
    }

    void SendVitals(Player p)
    {
        var flags = p.Flags & (VitalFlags.Bleeding | VitalFlags.BrokenLeg);
        if (p.Food <= 0) flags |= VitalFlags.Starving;
        if (p.Water <= 0) flags |= VitalFlags.Dehydrated;
        if (p.SickUntil > _now) flags |= VitalFlags.Sick;
        flags |= (VitalFlags)(Infection.Stage(p.Infection) << 4);
        var v = new VitalsMessage { Health = VitalsMessage.ToWire(p.Body.Health), Food = VitalsMessage.ToWire(p.Food),
            Water = VitalsMessage.ToWire(p.Water), Flags = flags, Infection = VitalsMessage.ToWire(p.Infection) };
        var w = new PacketWriter(_out);
        v.Write(ref w);
        Send(p, w.Written);
    }

    void SendWeapon(Player p)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Weapon);
        w.U8((byte)p.Held);
        w.U8((byte)(p.Rounds.TryGetValue(p.Held, out int n) ? n : 0));
        w.U8((byte)(p.ReloadAt > 0 ? 1 : 0));
        Send(p, w.Written);
    }

    void SendCrafting(Player p)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Crafting);
        w.U8(p.Queue.Count > 0 ? p.Queue[0].Id : (byte)0);
        w.U16((ushort)(p.Queue.Count > 0 ? MathF.Ceiling(p.CraftLeft * 10) : 0));
        w.U8((byte)Math.Max(0, p.Queue.Count - 1));
        Send(p, w.Written);
    }

    void SendBlueprints(Player p)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Blueprints);
        w.U8((byte)p.BenchKnown);
        w.U8((byte)p.Blueprints.Count);
        foreach (var k in p.Blueprints) w.U8((byte)k);
        Send(p, w.Written);
    }

    void SendHit(Player p, HitWhat what, float amount)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Hit);
        w.U8((byte)what);
        w.U8((byte)Math.Clamp((int)MathF.Ceiling(amount), 0, 255));
        Send(p, w.Written);
    }

    /// <summary>A sound at a ground point, to every player in earshot.</summary>
    void Sound(SoundKind kind, float x, float y, float z, uint source)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Sound);
        w.U8((byte)kind);
        w.U16(Quant.Pos(x));
        w.U16(Quant.Pos(z));
        w.U16(Quant.Height(y));
        w.U32(source);
        foreach (var p in _players.Values)
            if (p.Spawned && Flat(p.Body, x, z) <= SoundHeard * SoundHeard) Send(p, w.Written);
    }

    void Cough(Player who)
    {
        var w = new PacketWriter(_out);
        w.Header(PacketType.Cough);
        w.U32(who.Body.Id);
        foreach (var p in _players.Values)
            if (p.Spawned && Flat(p.Body, who.Body.X, who.Body.Z) <= Infection.CoughHeard * Infection.CoughHeard) Send(p, w.Written);
    }

    void WhoIs(Player p, ref PacketReader r)
    {
        int n = Math.Min((int)r.U8(), PlayerNames.MaxAsked);
        var w = new PacketWriter(_out);
        w.Header(PacketType.PlayerName);
        int at = w.ReserveU8(), count = 0;
        for (int i = 0; i < n; i++)
        {
            uint id = r.U32();
            if (!r.Ok || !_entities.TryGetValue(id, out var e) || e.Owner == null) continue;
            w.U32(id);
            PlayerNames.Write(ref w, e.Owner.Name);
            count++;
        }
        w.SetU8(at, (byte)count);
        if (count > 0) Send(p, w.Written);
    }
}

/*
 * Connects to a game server, sends the player's input and requests, applies what the server sends
 * back, and draws the world, as one Unity component. Each Update first drains every received
 * datagram through Handle, which routes by packet type to the snapshot, cell, patch and inventory
 * readers, then to HandleGamePacket and finally HandleLoopPacket. It then moves through its phases
 * in a fixed order: Connect packets until a Welcome, world build and warm-up, a Ready packet, a
 * short wait for nearby bodies, and then play with paced input ticks. Structure cells in _cells,
 * entity views in _views and _history, and the Inventory array are shared by the reach, build,
 * light, sound and name passes that run after the network pass. Every sender builds its packet in
 * the one _sendBuffer and sends it before any other writer is made over that buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using Quavolio.Net;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Terrain = Quavolio.Net.Terrain;

namespace Quavolio.Client
{
    /// <summary>
    /// A client playing a game over the network.
    ///
    /// Connects, sends what the player does, applies what the server
    /// says, and draws the world. It runs nothing of the server's: no
    /// zombie path, no shot ray, no hit check. The server decides, this
    /// shows the result.
    /// </summary>
    public sealed class GameClient : MonoBehaviour
    {
        /// <summary>
        /// Start reads Server to open the socket and Autopilot to choose between a scripted driver
        /// and the keyboard and mouse, so these must be set before the component starts.
        /// </summary>
        public ClientOptions Options;

        /// <summary>Where we are connecting to, as it was given.</summary>
        public string ServerAddress => Options.ServerText ?? Options.Server.ToString();

        /// <summary>
        /// Why we cannot be reached, when it is known or worth saying.
        ///
        /// A straight no outranks how long we have waited. Otherwise the
        /// wait is read against thresholds about a player watching a
        /// screen, not about packets.
        /// </summary>
        public ConnectionProblem Problem
        {
            get
            {
                // _refused is only ever set by Refused and never cleared here, so once a refusal
                // arrives it outranks every timer below for the life of this component.
                if (_refused != ConnectionProblem.None) return _refused;

                // Unscaled time, so a paused or slowed game clock does not stretch the waits
                // measured against it.
                float now = Time.unscaledTime;

                // Before a Welcome only the time since the first Update counts. _startedAt stays
                // -1 until that first frame, so nothing is reported earlier. With CantReachAfter
                // at 12, a client that started at t=5 and has heard nothing shows CantReach from
                // t=17.
                if (!_welcomed)
                {
                    if (_startedAt >= 0 && now - _startedAt > CantReachAfter)
                        return ConnectionProblem.CantReach;
                    return ConnectionProblem.None;
                }
                // Between the Welcome and standing in the world, silence is not judged at all,
                // because loading frames can be long.
                if (!InWorld) return ConnectionProblem.None;

                // _lastHeardAt is reset for every datagram received, including malformed ones, so
                // any traffic counts as hearing the server.
                float silent = now - _lastHeardAt;
                // Worked through with UnsteadyAfter 3 and LostAfter 11: 2 s of silence gives None,
                // 5 s gives Unsteady, exactly 11 s still gives Unsteady, and 11.5 s gives Lost.
                if (silent <= UnsteadyAfter) return ConnectionProblem.None;
                return silent <= LostAfter
                    ? ConnectionProblem.Unsteady : ConnectionProblem.Lost;
            }
        }

        /// <summary>
        /// A straight no, and why.
        ///
        /// A goodbye that gives no reason reads as being removed.
        /// </summary>
        void Refused(DisconnectReason why, byte serverVersion)
        {
            // Maps the server's reason for leaving to what the load and play screens can show; any
            // reason not listed below falls to Removed.
            ConnectionProblem problem;
            switch (why)
            {
                case DisconnectReason.ServerFull: problem = ConnectionProblem.Full; break;
                case DisconnectReason.Stopping: problem = ConnectionProblem.Stopping; break;

                // "Refused us" rather than "a different build": there is
                // nothing a player can do about which build the server runs.
                case DisconnectReason.OtherVersion:
                    // A server on a higher protocol version is called newer, anything else older.
                    // When the reason comes inside a Disconnect packet of our own version, Handle
                    // passes our version here, so the comparison is false and the result is
                    // OlderServer.
                    problem = serverVersion > Protocol.Version
                            ? ConnectionProblem.NewerServer
                            : ConnectionProblem.OlderServer;
                    break;

                default: problem = ConnectionProblem.Removed; break;
            }

            // Setting this also sets StopKnocking, which stops SendConnect from sending more
            // Connect packets.
            _refused = problem;
            Debug.Log($"Server sent goodbye: {why} (server version {serverVersion}, ours {Protocol.Version})");
        }

        /// <summary>
        /// A server of another version has knocked, and it is said before
        /// anything is read for what it means.
        /// </summary>
        bool OtherVersion(byte[] data)
        {
            // Fewer than four bytes cannot hold the marker, version and type, so such data is left
            // for the normal reader to reject.
            if (data.Length < 4) return false;
            // Claims only data whose first two bytes match the protocol's marker and whose third
            // byte names a version other than ours. Data of our own version falls through to
            // Handle.
            if (data[0] != 'M' || data[1] != 'W' || data[2] == Protocol.Version) return false;

            // A server that does not know us says goodbye, and that is said as such.
            if (data[3] == (byte)PacketType.Disconnect)
                Refused(DisconnectReason.OtherVersion, data[2]);
            // Any other-version data is swallowed here, not only a Disconnect, so Handle never
            // tries to read a layout it may not understand.
            return true;
        }

        /// <summary>
        /// Read by SendConnect each time it is about to knock again.
        /// </summary>
        bool StopKnocking => _refused != ConnectionProblem.None;

        /// <summary>True once we are standing in the world: only then is the world read for feet and lights and sounds.</summary>
        public bool InWorld => _crowdMade;

        /// <summary>
        /// All three must hold before the crowd timer in Update starts: the warm-up finished, Ready
        /// sent at least once, and the local player given a position by the server.
        /// </summary>
        bool Placed => _warmUp != null && _warmUp.Done
                    && _lastReadySent >= 0
                    && _player.HasServerPosition;

        /// <summary>
        /// -1 matches none of the stages, so the first Update always sees a change and sets
        /// StageSince.
        /// </summary>
        LoadStage _lastStage = (LoadStage)(-1);
        /// <summary>
        /// Negative until Placed first holds; Update then records when, and times CrowdSettle and
        /// CrowdWait from it.
        /// </summary>
        float _placedAt = -1f;
        /// <summary>
        /// The only thing InWorld reads. Update sets it once and nothing shown here clears it, so
        /// the client never drops back to a loading stage.
        /// </summary>
        bool _crowdMade;
        /// <summary>How long to keep putting the crowd in after being put in the world.</summary>
        const float CrowdSettle = 0.3f;
        /// <summary>A ceiling, not a wish: past this the crowd is put in with what is made.</summary>
        const float CrowdWait = 3f;

        /// <summary>What the screen should be showing, worked out from how far along loading is rather than from whether it has finished.</summary>
        public LoadStage Stage
        {
            get
            {
                // The checks run in order and each assumes the earlier ones passed: no Welcome
                // means Connecting, no ready terrain or warm-up means BuildingWorld, and so on
                // down to Joining, which lasts until the crowd is made.
                if (!_welcomed) return LoadStage.Connecting;
                if (_world == null || !_world.Ready || _warmUp == null) return LoadStage.BuildingWorld;
                if (!_warmUp.Done) return LoadStage.WarmingUp;
                return InWorld ? LoadStage.InWorld : LoadStage.Joining;
            }
        }

        public enum LoadStage
        {
            Connecting,
            BuildingWorld,
            WarmingUp,
            Joining,
            InWorld
        }

        /// <summary>0 to 1 through the warm-up, for the bar that stops the screen looking frozen while the world is prepared.</summary>
        public float WarmUpProgress => _warmUp != null ? _warmUp.Progress : 0f;

        /// <summary>When the load screen last changed what it shows.</summary>
        public float StageSince { get; private set; }

        public LocalPlayer Player => _player;

        /// <summary>
        /// The socket wrapper, created in Start; every packet goes out through its Send, and Update
        /// drains its TryReceive.
        /// </summary>
        NetClient _net;
        Camera _cam;
        LocalPlayer _player;
        StructureViews _structures;

        /// <summary>
        /// Bodies still to be made, nearest first. Made a few a frame
        /// rather than all at once, within a time budget.
        /// </summary>
        readonly List<RemoteEntity> _unbuilt = new List<RemoteEntity>();
        /// <summary>
        /// Parent of every body MakeBody creates, including the local player's and the warm-up
        /// bodies.
        /// </summary>
        Transform _entityRoot;
        /// <summary>
        /// Loaded once in BuildScene. BuildBodies chooses between the first three by entity kind,
        /// and the last colours the local player.
        /// </summary>
        Material _playerMat, _zombieMat, _npcMat, _selfMat;

        /// <summary>
        /// Past quantised states per entity id, kept as baselines for delta records in
        /// HandleSnapshot. Our own id gets an entry but never a view, so the expiry pass in Update
        /// never removes it.
        /// </summary>
        readonly Dictionary<uint, EntityHistory> _history = new Dictionary<uint, EntityHistory>();
        /// <summary>
        /// One view per remote entity id; our own id is never added. An entry is removed, and its
        /// body destroyed, after ExpireSeconds without a sample.
        /// </summary>
        readonly Dictionary<uint, RemoteEntity> _views = new Dictionary<uint, RemoteEntity>();
        /// <summary>
        /// Cells of placed pieces, loot and bags, keyed z * StructureDim + x over the 64-unit grid.
        /// A player at (200, 130) stands in cell x 3, z 2, key 2 * 128 + 3 = 259.
        /// </summary>
        readonly Dictionary<int, CellBuffer> _cells = new Dictionary<int, CellBuffer>();
        /// <summary>
        /// Cell and version pairs that are complete here and still to be acknowledged; SendInput
        /// sends them at the next input, oldest first.
        /// </summary>
        readonly List<(int, uint)> _pendingAcks = new List<(int, uint)>();
        /// <summary>
        /// Scratch list for the ids to expire, filled first because the dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        readonly List<uint> _expired = new List<uint>();

        /// <summary>
        /// Shared by every sender. Each one builds a PacketWriter over it and sends before the next
        /// writer is made, so two packets can never be built at once.
        /// </summary>
        readonly byte[] _sendBuffer = new byte[Protocol.MaxPacketSize];

        /// <summary>
        /// Random and non-zero, sent in every Connect; a Welcome that echoes any other value is
        /// ignored.
        /// </summary>
        uint _nonce;
        bool _welcomed;
        uint _myId;
        /// <summary>
        /// Stopwatch timestamp of the first in-world frame. 0 means input has not started, which
        /// both the input pacing and ViewFraction test.
        /// </summary>
        long _firstInputTs;
        /// <summary>
        /// Kept as a float so it can run smoothly between snapshots: Update advances it by real
        /// time, and HandleSnapshot pulls it towards each tick it receives.
        /// </summary>
        float _serverTick;
        bool _haveServerTick;
        /// <summary>
        /// Starts far in the past so the first Connect goes out on the first frame.
        /// </summary>
        float _lastConnectSent = -10f;
        /// <summary>
        /// Negative means Ready has never been sent; Placed and the first WarmedUpAt stamp depend
        /// on that.
        /// </summary>
        float _lastReadySent = -1f;
        /// <summary>
        /// The highest snapshot tick seen. Older ticks arriving late never lower it. It goes out
        /// with every input and is used to count skipped snapshots.
        /// </summary>
        uint _maxSnapTick;
        public readonly ClientStats Stats = new ClientStats();
        /// <summary>
        /// A ring of send times indexed by the low 8 bits of the input sequence. Seq 300 lands in
        /// slot 44, so an ack more than 256 inputs old reads a later send time stored in that slot.
        /// </summary>
        readonly long[] _sentAt = new long[256];

        /// <summary>
        /// Negative until the first datagram arrives; Problem reads it only once we are in the
        /// world.
        /// </summary>
        float _lastHeardAt = -1f;
        /// <summary>
        /// Set on the first Update, after its receive loop; Problem measures CantReachAfter from
        /// it.
        /// </summary>
        float _startedAt = -1f;

        /// <summary>
        /// Null unless Options.Autopilot. When set it supplies each tick's intent instead of the
        /// devices, and it sees every finished frame.
        /// </summary>
        Autopilot _autopilot;

        /// <summary>The terrain, built off the main thread.</summary>
        WorldTerrain _world;

        /// <summary>
        /// Time of the last idle input sent while loading. Those inputs go out every half second
        /// and also carry any pending cell acks.
        /// </summary>
        float _lastKeepalive;
        /// <summary>
        /// Null until the terrain is ready during loading. Once its Done holds, Ready packets start
        /// and the crowd wait can begin.
        /// </summary>
        WarmUp _warmUp;
        /// <summary>
        /// The tick remote entities are drawn at, trailing _serverTick by InterpDelayTicks so there
        /// are usually samples on both sides of it.
        /// </summary>
        float _renderTick;
        /// <summary>
        /// The last input sequence the server acknowledged; an RTT sample is taken only when a
        /// snapshot brings a different one.
        /// </summary>
        ushort _lastAck;
        /// <summary>Our own pocket, as the server last read it. Indexed by item kind less 16.</summary>
        public readonly ushort[] Inventory = new ushort[ItemKinds.LootCount];
        /// <summary>
        /// A copy taken before each Inventory packet is applied. It is restored if the packet is
        /// malformed, and compared against to find gains and to pick sounds.
        /// </summary>
        readonly ushort[] _inventoryBefore = new ushort[ItemKinds.LootCount];

        /// <summary>
        /// How many ticks behind the server the player sees itself.
        ///
        /// Owned here rather than taken from the engine's dt, so a frame of
        /// it costs the same on a machine that makes a frame in a
        /// millisecond as on one that makes it in ten.
        /// </summary>
        bool _viewClock;
        /// <summary>
        /// Counted in ticks since the first input, the same count Stats.InputsSent uses, so
        /// ViewFraction can compare the two directly.
        /// </summary>
        double _viewTicks;
        /// <summary>
        /// A smoothed gap between the real-time target and _viewTicks, used to nudge the view
        /// clock's rate rather than jump it.
        /// </summary>
        float _viewDrift;
        const double ViewLagTicks = 0.25;

        /// <summary>
        /// Yaw elsewhere is in radians (it feeds Sin and Cos), so at sensitivity 1 a 1000-count
        /// mouse sweep turns about 0.85 radians, near 49 degrees.
        /// </summary>
        const float YawPerCount = 0.00085f;
        const float PitchPerCount = 0.04f;

        /// <summary>Time allowed each frame for making bodies, in play and while loading.</summary>
        const double BodyBudgetMs = 2d;
        /// <summary>
        /// Far larger than the play budget, since nothing is being played while loading and every
        /// body made now is one fewer to make in play.
        /// </summary>
        const double LoadingBodyBudgetMs = 40d;

        /// <summary>
        /// Camera position at the previous measured frame, for MeasureJitter's velocity.
        /// </summary>
        Vector3 _camLast;
        /// <summary>
        /// Unknown is passed as the previous velocity whenever there is none to compare with: at
        /// start, after death, and for newly seen zombies.
        /// </summary>
        Vector3 _camLastVel = Unknown;
        bool _camMeasured;
        /// <summary>
        /// Each measured zombie's last drawn position and velocity, by id; entries are dropped once
        /// the zombie leaves JudgeFarWithin or stops being built.
        /// </summary>
        readonly Dictionary<uint, (Vector3, Vector3)> _zombieLast = new Dictionary<uint, (Vector3, Vector3)>();
        readonly List<uint> _zombieGone = new List<uint>();
        /// <summary>Zombies further off than ordinary work happens at are measured apart.</summary>
        const float JudgeZombiesWithin = 30f;
        /// <summary>Zombies beyond this are not measured at all.</summary>
        const float JudgeFarWithin = 120f;

        /// <summary>
        /// Cell size and count along each axis of the structure grid, so it spans 8192 units
        /// square. Positions outside it clamp to the edge cells in every grid search here.
        /// </summary>
        const float StructureCell = 64f;
        static readonly int StructureDim = 128;
        static readonly Vector3 Unknown = new Vector3(1e6f, 0f, 0f);

        /// <summary>
        /// Scratch lists CellPatch.Read fills on every patch, reused to avoid allocating per
        /// packet.
        /// </summary>
        readonly List<uint> _patchRemoved = new List<uint>();
        readonly List<StructureState> _patchAdded = new List<StructureState>();

        /// <summary>
        /// Quarter turns added to the player's yaw for the ghost, kept in 0..3 by the mask in
        /// UpdateBuild; PickPiece resets it to 0.
        /// </summary>
        int _turns;
        /// <summary>
        /// Counts Place packets sent, whether or not the server accepts the piece.
        /// </summary>
        public int PiecesPlaced;

        public bool PieceListOpen { get; private set; }

        /// <summary>True when the hammer is covering the build controls.</summary>
        public bool Building => Alive && (Placing != StructureKind.None || Held == StructureKind.Hammer);

        /// <summary>The piece the ghost shows: the hammer's own, or the kind being placed.</summary>
        public StructureKind GhostPiece
        {
            // A held placeable item wins over the hammer's own choice; with neither the result is
            // HammerPiece, so the ghost falls back to the last picked piece.
            get { return Placing == StructureKind.None ? HammerPiece : Pieces.ForItem(Placing); }
        }

        /// <summary>What the ghost currently shows, for drawing lines from and for the list's readout. Shown is false when there is no solid face in reach, and then nothing is drawn.</summary>
        public BuildGhost Ghost => _ghost;
        BuildGhost _ghost;

        public StructureKind HammerPiece { get; private set; } = StructureKind.WoodFoundation;

        /// <summary>
        /// Choosing a piece resets the rotation and closes the list, which locks the cursor again.
        /// </summary>
        public void PickPiece(StructureKind k)
        {
            HammerPiece = k;
            _turns = 0;
            SetPieceList(false);
        }

        /// <summary>
        /// Under the autopilot the cursor is left alone, since no one is moving a mouse.
        /// </summary>
        public void SetPieceList(bool open)
        {
            PieceListOpen = open;
            if (Options.Autopilot) return;
            Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked;
        }

        /// <summary>
        /// The time of the last post question sent; AskAboutPosts sends at most one a second across
        /// all posts.
        /// </summary>
        float _lastClaimAsk;

        /// <summary>
        /// Asked once about posts standing near where the player is, and at
        /// most that often, so drawing one marked authorised costs a packet
        /// a second rather than either a packet per frame or a guess.
        /// </summary>
        void AskAboutPosts(List<StructureState> near, float now)
        {
            // A single gate for all posts, so with three unknown posts nearby the questions go out
            // over three seconds, one per second.
            if (now - _lastClaimAsk < 1f) return;
            foreach (StructureState p in near)
            {
                if (p.Kind != StructureKind.ClaimPost) continue;
                // Any entry, true or false, counts as an answer; it is filled from Claim packets,
                // so a post is only asked about until one reply arrives.
                if (_onList.ContainsKey(p.Id)) continue;
                // A post asked within AskAgainAfter seconds and not yet answered is skipped, so an
                // unanswered question is repeated no sooner than five seconds later.
                if (_askedAt.TryGetValue(p.Id, out float last) && now - last < AskAgainAfter) continue;

                _askedAt[p.Id] = now;
                _lastClaimAsk = now;
                var w = new PacketWriter(_sendBuffer);
                w.Header(PacketType.Claim);
                w.U8((byte)ClaimAction.Ask);
                w.U32(p.Id);
                _net.Send(w.Written);
                // One packet per call: the loop stops at the first post that needs asking.
                return;
            }
        }

        /// <summary>
        /// A post with no answer yet reads as not on the list, so BuildKit.Check judges building
        /// near it as if we were not authorised.
        /// </summary>
        bool OnList(uint post)
        {
            return _onList.TryGetValue(post, out bool on) && on;
        }

        readonly Dictionary<uint, bool> _onList = new Dictionary<uint, bool>();
        readonly Dictionary<uint, float> _askedAt = new Dictionary<uint, float>();

        /// <summary>Pieces near the player, gathered once: snapping a ghost searches them several times, and the search runs every frame the hammer is up.</summary>
        readonly List<StructureState> _near = new List<StructureState>();

        /// <summary>
        /// Gathers the pieces in the 3 by 3 cells around the player, so everything at least one
        /// cell (64 units) away in each direction is included. At x 10 the player is in column 0
        /// and only columns 0 and 1 are searched. Loot and bags are left out. The same list is
        /// returned each time and refilled on the next call, so callers must finish with it before
        /// calling again.
        /// </summary>
        List<StructureState> NearPieces()
        {
            _near.Clear();
            int cx = Mathf.Clamp((int)(_player.X / StructureCell), 0, StructureDim - 1);
            int cz = Mathf.Clamp((int)(_player.Z / StructureCell), 0, StructureDim - 1);
            for (int dz = Math.Max(0, cz - 1); dz <= Math.Min(StructureDim - 1, cz + 1); dz++)
                for (int dx = Math.Max(0, cx - 1); dx <= Math.Min(StructureDim - 1, cx + 1); dx++)
                    if (_cells.TryGetValue(dz * StructureDim + dx, out CellBuffer cb))
                        foreach (var p in cb.Pieces)
                            if (!ItemKinds.IsLoot(p.Kind) && p.Kind != StructureKind.Bag)
                                _near.Add(p);
            return _near;
        }

        /// <summary>Piece colliders the terrain's snap also searches, cell by cell, kept rather than rebuilt. Cells whose contents have not changed are never touched.</summary>
        readonly Dictionary<int, Dictionary<uint, StructureState>> _solids = new Dictionary<int, Dictionary<uint, StructureState>>();

        /// <summary>Cells whose pieces are waiting to be converted to collider lines once the terrain exists.</summary>
        readonly HashSet<int> _solidsPending = new HashSet<int>();

        readonly HashSet<uint> _stillThere = new HashSet<uint>();
        readonly List<uint> _gone = new List<uint>();

        /// <summary>
        /// Brings the terrain's piece colliders for one cell in line with its current pieces,
        /// touching only pieces that appeared, changed or went. It plays build, door and fire
        /// sounds for changes, except on the cell's first fill.
        /// </summary>
        void CellPiecesChanged(int cell, List<StructureState> pieces)
        {
            var land = _world != null && _world.Ready ? _world.Land : null;
            // With no terrain obstacles yet the cell is queued; AddPendingSolids replays it once
            // the world is ready.
            if (land?.Obstacles == null) { _solidsPending.Add(cell); return; }

            // On a cell's first conversion every piece is new, so no sounds are played; otherwise
            // walking into a built-up area or finishing loading would play a burst of building
            // sounds.
            bool firstTime = !_solids.TryGetValue(cell, out var had);
            if (firstTime)
            {
                had = new Dictionary<uint, StructureState>();
                _solids[cell] = had;
            }

            _stillThere.Clear();
            foreach (StructureState p in pieces)
            {
                // Only building pieces become colliders. A piece whose kind stops passing IsPiece
                // is left out of _stillThere and so is removed below.
                if (!BuildKit.IsPiece(p.Kind)) continue;
                _stillThere.Add(p.Id);

                bool known = had.TryGetValue(p.Id, out StructureState prev);
                // A piece with the same kind, position, yaw and tier is skipped. Any change, such
                // as a door swapping kind or an upgrade raising the tier, goes back through
                // AddPiece under the same id.
                if (known && prev.Kind == p.Kind && prev.X == p.X && prev.Y == p.Y
                    && prev.Z == p.Z && prev.Yaw == p.Yaw && prev.Tier == p.Tier) continue;

                // When the id is new, prev is the default state and added is true, so PieceSound
                // compares against nothing.
                if (!firstTime) PieceSound(prev, p, added: !known);

                land.Obstacles.AddPiece(p);
                had[p.Id] = p;
            }

            _gone.Clear();
            // Ids are gathered first because the dictionary cannot be changed while its keys are
            // enumerated.
            foreach (uint id in had.Keys) if (!_stillThere.Contains(id)) _gone.Add(id);
            foreach (uint id in _gone)
            {
                land.Obstacles.RemovePiece(id);
                had.Remove(id);
            }
        }

        /// <summary>
        /// Called once the terrain reports ready. Each queued cell still held is converted from its
        /// buffered pieces, then the queue is emptied.
        /// </summary>
        void AddPendingSolids()
        {
            if (_solidsPending.Count == 0) return;
            foreach (int cell in _solidsPending)
                if (_cells.TryGetValue(cell, out CellBuffer cb)) CellPiecesChanged(cell, cb.Pieces);
            _solidsPending.Clear();
        }

        /// <summary>Whether a piece is among those near the player.</summary>
        bool PieceNear(uint id)
        {
            foreach (StructureState p in NearPieces())
                if (p.Id == id) return true;
            return false;
        }

        /// <summary>
        /// Within 3 units in three dimensions: a lit fire 2 across and 2 up gives 4 + 4 = 8, which
        /// is within 9, so it counts.
        /// </summary>
        public bool NearLitFire()
        {
            foreach (StructureState p in NearPieces())
                if (p.Kind == StructureKind.CampfireLit)
                {
                    float dx = p.X - _player.X, dz = p.Z - _player.Z, dy = p.Y - _player.Y;
                    if (dx * dx + dz * dz + dy * dy <= 3f * 3f) return true;
                }
            return false;
        }

        /// <summary>
        /// Runs the hammer each in-world frame: post questions, the ghost and its drawing, then
        /// rotation, the piece list or upgrade screen, and placing. The early returns below decide
        /// which of these a frame reaches.
        /// </summary>
        void UpdateBuild(float now)
        {
            var land = _world != null && _world.Ready ? _world.Land : null;

            // Post questions go out whether or not the hammer is up, so authorisation is usually
            // known before the ghost needs it.
            if (land != null) AskAboutPosts(NearPieces(), now);

            // Leaving build mode, or having no terrain, closes the list and hides the ghost so
            // nothing stale stays drawn.
            if (!Building || land == null)
            {
                if (PieceListOpen) SetPieceList(false);
                _ghost = default;
                return;
            }

            StructureKind kind = GhostPiece;
            if (kind == StructureKind.None) { _ghost = default; return; }

            // Recomputed every frame from the camera; PlaceGhost sends what this last produced.
            _ghost = PlaceGhostAt(kind, _cam.transform.position, _cam.transform.forward, land);
            DrawGhost(kind);

            // The ghost is still drawn under the autopilot or a menu, but no build keys are read.
            if (Options.Autopilot || MenuOpen) return;

            // Reload turns the ghost a quarter turn; from 3 the mask takes it back to 0.
            if (Controls.Pressed(GameAction.Reload)) _turns = (_turns + 1) & 3;

            if (ScreenOpen) return;
            // With the cursor free the player is clicking on something else, so neither the list
            // key nor Fire acts on the world.
            if (Cursor.lockState != CursorLockMode.Locked) return;

            if (Controls.Pressed(GameAction.PieceList) && Placing == StructureKind.None)
            {
                // Aiming at a piece that can still go up a tier turns the list key into the
                // upgrade screen; otherwise the piece list opens.
                if (AimingAtPiece && Upgradable(AimedPiece)) OpenUpgrade(AimedPiece);
                else SetPieceList(true);
                return;
            }

            if (Controls.Pressed(GameAction.Fire)) PlaceGhost();
        }

        /// <summary>
        /// What would be placed where you are looking, without sending
        /// anything: drawn as a ghost while the hammer is up, and re-read at
        /// the moment of placing so what is drawn is what it does.
        /// </summary>
        BuildGhost PlaceGhostAt(StructureKind kind, Vector3 eye, Vector3 fwd, Terrain land)
        {
            // How far ahead, in world units, the ghost can land.
            const float reach = 7f;

            // If the march below hits nothing, the ghost lands at full reach in the air and
            // Support then settles it.
            Vector3 ground = eye + fwd * reach;
            Vector3 last = eye;
            // Marches out from the eye in 0.1 steps. The ghost's ground is the last free point
            // before the view enters terrain or a solid, so it sits on the near face.
            for (float d = 0.1f; d <= reach; d += 0.1f)
            {
                Vector3 p = eye + fwd * d;
                if (p.y <= land.Height(p.x, p.z)
                    || (land.Obstacles != null && land.Obstacles.Blocks(p.x, p.z, p.y)))
                {
                    ground = last;
                    break;
                }
                last = p;
            }
            // Height comes from the terrain's Support query at a point 5 cm above the found
            // ground.
            ground.y = land.Support(ground.x, ground.z, ground.y + 0.05f);

            List<StructureState> near = NearPieces();

            // The player's yaw plus the quarter turns, wrapped and put through Quant.Yaw8 as the
            // Place packet's yaw is, so the ghost is drawn at the heading that will be sent.
            float heading = Quant.Yaw8(Quant.Yaw8(Quant.WrapYaw(_player.Yaw + _turns * Mathf.PI / 2f)));

            var g = new BuildGhost { Shown = true };
            g.Piece = BuildKit.Snap(kind, ground.x, ground.y, ground.z, heading, near, land);
            // Check may adjust the piece through the ref, and it returns the reason it cannot go,
            // or null. OnList tells it which claim posts we may build under.
            g.Why = BuildKit.Check(ref g.Piece, near, land, OnList);

            // The server's own range, so the reason shown is the reason refused.
            float dx = g.Piece.X - _player.X, dz = g.Piece.Z - _player.Z;
            // 36 is 6 squared, measured flat from the player. A piece 5 across and 4 deep gives 25
            // + 16 = 41 and is refused.
            if (g.Why == null && dx * dx + dz * dz > 36f)
                g.Why = "Too far away";

            if (g.Why == null && Placing == StructureKind.None)
            {
                // The piece in hand is not a supply to build with.
                foreach (var (item, count) in BuildKit.Cost(kind))
                    if (Count(item) < count)
                    {
                        // Only the first short material is reported.
                        g.Why = $"Needs {count} {ItemKinds.Name(item).ToLowerInvariant()}";
                        break;
                    }
            }

            // Ok is true exactly when no reason was found.
            g.Ok = g.Why == null;
            return g;
        }

        /// <summary>
        /// Turns the live ghost into a packet.
        /// </summary>
        public void PlaceGhost()
        {
            StructureKind kind = GhostPiece;
            // Nothing happens without a shown ghost, so a press with no solid face in reach sends
            // nothing.
            if (kind == StructureKind.None || !_ghost.Shown) return;
            // A refused ghost shows its reason as a note rather than sending a packet the server
            // would refuse.
            if (!_ghost.Ok) { if (_ghost.Why != null) Say(_ghost.Why); return; }

            PiecesPlaced++;

            var p = _ghost.Piece;
            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Place);
            w.U8((byte)kind);
            // Position and height go out quantised; the server then judges the piece at that
            // precision.
            w.U16(Quant.Pos(p.X));
            w.U16(Quant.Pos(p.Z));
            w.U16(Quant.Height(p.Y));
            w.U8(Quant.Yaw8(Quant.WrapYaw(p.Yaw)));
            _net.Send(w.Written);
        }

        /// <summary>
        /// One ghost mesh per piece, repeated every frame the hammer is up:
        /// the piece's own kit mesh where there is one, its blocks otherwise.
        /// </summary>
        void DrawGhost(StructureKind kind)
        {
            // The two materials and the cube mesh are made on the first draw and kept. A missing
            // or unsupported ghost shader falls back to the pipeline's unlit shader.
            if (_ghostOk == null)
            {
                Shader sh = Resources.Load<Shader>("Shaders/Ghost");
                if (sh == null || !sh.isSupported) sh = Shader.Find("Universal Render Pipeline/Unlit");

                _ghostOk = new Material(sh) { name = "Ghost ok" };
                _ghostOk.SetColor("_Colour", new Color(0.35f, 0.85f, 0.45f, 0.32f));
                _ghostBad = new Material(sh) { name = "Ghost bad" };
                _ghostBad.SetColor("_Colour", new Color(0.9f, 0.25f, 0.2f, 0.32f));

                // Only the primitive's mesh is kept; the game object made to get it is destroyed
                // at once.
                var unit = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cubeMesh = unit.GetComponent<MeshFilter>().sharedMesh;
                Destroy(unit);
            }

            var pose = _ghost.Piece;
            // The piece's own pose, turned about the vertical by its yaw converted to degrees.
            var root = Matrix4x4.TRS(new Vector3(pose.X, pose.Y, pose.Z),
                Quaternion.Euler(0f, pose.Yaw * Mathf.Rad2Deg, 0f), Vector3.one);

            // Green for a piece that can be placed, red otherwise; ghosts neither cast nor take
            // shadows.
            var rp = new RenderParams(_ghost.Ok ? _ghostOk : _ghostBad)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false
            };

            // A kit mesh is drawn once with its own offset matrix applied after the pose;
            // otherwise each of the piece's blocks gets a cube.
            if (_structures.TryGetKit(kind, out Mesh mesh, out Matrix4x4 xf))
            {
                Graphics.RenderMesh(ref rp, mesh, 0, root * xf);
                return;
            }

            foreach (Matrix4x4 m in Pieces.WorldBlocks(pose))
                Graphics.RenderMesh(ref rp, _cubeMesh, 0, m);
        }

        Material _ghostOk, _ghostBad;
        Mesh _cubeMesh;

        /// <summary>What the nearest usable thing says the key does, or null with nothing in reach.</summary>
        public string Prompt { get; private set; }
        /// <summary>
        /// 0 means no piece is offered, and ReadPieceKeys does nothing.
        /// </summary>
        uint _promptPiece;
        StructureKind _promptKind;

        /// <summary>
        /// Flat reaches, in world units, for each kind of usable piece; benches use 3 inside
        /// FindPieceInReach.
        /// </summary>
        const float DoorReach = 2f, PostReach = 3f, FireReach = 2f;
        /// <summary>An empty drink container.</summary>
        const StructureKind EmptyJerryCan = StructureKind.EmptyJerryCan;
        /// <summary>Wood a fire takes at a time.</summary>
        const int WoodPerLoad = 5;

        /// <summary>
        /// Sets the use prompt for the best door, post, fire or bench, or else for herbs or water.
        /// It runs after the loot, bag and body searches in Update and yields to any of them.
        /// </summary>
        void FindPieceInReach()
        {
            Prompt = null;
            _promptPiece = 0;
            if (_world == null || !_world.Ready) return;
            // A loot item, bag or animal body in reach takes the prompt instead.
            if (!Alive || InReach != StructureKind.None || BodyInReach >= 0) return;

            float px = _player.X, pz = _player.Z;
            float fwdX = Mathf.Sin(_player.Yaw), fwdZ = Mathf.Cos(_player.Yaw);
            float best = float.MaxValue;

            foreach (StructureState p in NearPieces())
            {
                float reach = Pieces.IsDoor(p.Kind) ? DoorReach
                            : p.Kind == StructureKind.ClaimPost ? PostReach
                            : Pieces.IsCampfire(p.Kind) ? FireReach
                            : Progression.IsBench(p.Kind) ? 3f : 0f;
                // Kinds with no reach are not usable this way.
                if (reach == 0f) continue;
                // More than 1.6 up or down, for example a door on the floor above, is out of
                // reach.
                if (Mathf.Abs(p.Y - _player.Y) > 1.6f) continue;

                float dx = p.X - px, dz = p.Z - pz;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist > reach) continue;

                // Distance plus a facing penalty from 0 straight ahead to 1 straight behind. A
                // piece 1 unit behind scores 1 + 1 = 2 and beats one 2.5 units dead ahead.
                float score = dist + (1f - (dx * fwdX + dz * fwdZ) / Mathf.Max(dist, 0.01f)) * 0.5f;
                if (score < best)
                {
                    best = score;
                    _promptPiece = p.Id;
                    _promptKind = p.Kind;
                }
            }

            if (_promptPiece != 0)
            {
                // Whether we carry enough wood to light an unlit fire or feed a lit one; it also
                // picks the wording when we do not.
                bool hasWood = Count(StructureKind.Wood) >= WoodPerLoad;
                string keyLabel = UseKey;

                // Unlit fires and any other usable kind not named fall to the last arm.
                Prompt = _promptKind switch
                {
                    StructureKind.WoodDoorOpen => $"{keyLabel}Shut the door",
                    StructureKind.WoodDoor => $"{keyLabel}Open the door",
                    StructureKind.ClaimPost => $"{keyLabel}Claim post",
                    StructureKind.ResearchBench => $"{keyLabel}Research bench",
                    StructureKind.Workbench1 or StructureKind.Workbench2 or StructureKind.Workbench3
                        => $"{keyLabel}Workbench level {Progression.BenchLevel(_promptKind)}",
                    StructureKind.CampfireLit => hasWood ? $"{keyLabel}Add wood" : "Lit campfire. Cook from the crafting list",
                    _ => hasWood ? $"{keyLabel}Light the fire" : $"The fire's out. It takes {WoodPerLoad} wood to light",
                };
                return;
            }

            // Herbs are only offered when no piece is in reach.
            if (BushInReach())
            {
                Prompt = UseKey + "Pick herbs";
                return;
            }

            if (FreshWater.InReach(_world.Land, px, pz, _player.Yaw))
            {
                // Drinking is offered while water is below 100; at 100 the prompt moves on to
                // filling a bottle, then a jerry can, and shows nothing if we have neither.
                if (Vitals.Water < 100) Prompt = UseKey + "Drink";
                else if (Count(StructureKind.EmptyBottle) > 0) Prompt = UseKey + "Fill a bottle";
                else if (Count(EmptyJerryCan) > 0) Prompt = UseKey + "Fill the jerry can";
            }
        }

        /// <summary>Which key a prompt names, followed by its gap.</summary>
        public static string UseKey => Controls.KeyName(GameAction.Use) + "  ";

        /// <summary>
        /// Herbs within reach, found against the world's scattered bushes,
        /// indexed once by cell so each frame only searches the cells
        /// around the player.
        /// </summary>
        Dictionary<int, List<int>> _bushes;
        /// <summary>
        /// Side of the bush index's cells, in world units.
        /// </summary>
        const float BushCell = 16f;

        /// <summary>
        /// Builds the bush index on first use, then checks the 3 by 3 cells around the player.
        /// </summary>
        bool BushInReach()
        {
            var moor = _world.Moor;
            if (moor == null || moor.Scatter == null) return false;

            if (_bushes == null)
            {
                _bushes = new Dictionary<int, List<int>>();
                for (int i = 0; i < moor.Scatter.Length; i++)
                    if (!moor.Scatter[i].IsLog)
                    {
                        // Keys are z * 1024 + x, so rows up to 1024 cells wide (16384 units) do
                        // not share keys.
                        int key = ((int)(moor.Scatter[i].Z / BushCell)) * 1024
                                + (int)(moor.Scatter[i].X / BushCell);
                        if (!_bushes.TryGetValue(key, out var list)) _bushes[key] = list = new List<int>();
                        list.Add(i);
                    }
            }

            // The search is not clamped; cells off the world have no entry and are skipped.
            int cx = (int)(_player.X / BushCell), cz = (int)(_player.Z / BushCell);
            for (int dz = cz - 1; dz <= cz + 1; dz++)
                for (int dx = cx - 1; dx <= cx + 1; dx++)
                    if (_bushes.TryGetValue(dz * 1024 + dx, out var list))
                        foreach (int i in list)
                        {
                            Scatter s = moor.Scatter[i];
                            if (Mathf.Abs(s.Y - _player.Y) > 1.5f) continue;
                            float hx = s.X - _player.X, hz = s.Z - _player.Z;
                            // Measured to the bush's edge: a bush of radius 1 three units away
                            // gives 3 - 1 = 2, within 2.2, so it counts.
                            if (Mathf.Sqrt(hx * hx + hz * hz) - s.Radius <= 1.5f + 0.7f) return true;
                        }
            return false;
        }

        const float BushFeet = 1.5f;

        /// <summary>
        /// Turns a Use press on the prompted piece into opening a screen. Doors and fires get
        /// nothing here; the Use key still reaches the server through the input's Use flag.
        /// </summary>
        void ReadPieceKeys()
        {
            if (!Controls.Pressed(GameAction.Use)) return;
            if (_promptPiece == 0) return;

            // A post opens its claim screen and asks the server who is on it.
            if (_promptKind == StructureKind.ClaimPost && !ClaimOpen)
            {
                OpenClaim(_promptPiece);
                return;
            }

            if (Progression.IsWorkbench(_promptKind) && !InventoryOpen)
            {
                // A workbench opens the inventory, where crafting happens.
                SetInventoryOpen(true);
                return;
            }

            if (_promptKind == StructureKind.ResearchBench && !ResearchOpen)
            {
                OpenResearch();
            }
        }

        // ----- lights -----

        const float LightsWithin = 70f;   // a fire further off than this lights nothing

        /// <summary>A light's reach: big enough to read a room by.</summary>
        const float FireLightRange = 9.0f;
        /// <summary>
        /// Reach of a carried torch's light, both ours and others'.
        /// </summary>
        const float TorchRange = 12f;
        /// <summary>
        /// The most point lights kept for fires and others' torches; beyond the nearest eight
        /// nothing is lit.
        /// </summary>
        const int FireLights = 8;

        /// <summary>
        /// Made the first time we hold a torch, then enabled or disabled; it is never destroyed
        /// here.
        /// </summary>
        Light _ownTorch;

        /// <summary>The lights of everything lit near the camera: campfires and torches carried by others.</summary>
        readonly List<Light> _lights = new List<Light>();
        /// <summary>
        /// Candidate light positions this frame, with whether each is a torch and an id that sets
        /// its flicker phase.
        /// </summary>
        readonly List<(Vector3, bool, uint)> _lightAt = new List<(Vector3, bool, uint)>();

        /// <summary>Put a light in front of the player while a torch is held, and light the nearest fires and torches.</summary>
        void UpdateLights(float now)
        {
            if (_cam == null) return;

            // Only a living player holding a torch carries a light.
            bool carrying = Alive && Held == StructureKind.Torch;
            if (carrying && _ownTorch == null)
            {
                _ownTorch = MakeLight("Own torch");
                _ownTorch.transform.SetParent(_cam.transform, false);
                // Parented to the camera with a fixed offset to the right, up and forward, so it
                // moves with the view. Unlike the pooled lights it casts soft shadows.
                _ownTorch.transform.localPosition = new Vector3(0.25f, 0.15f, 0.25f);
                _ownTorch.shadows = LightShadows.Soft;
            }
            if (_ownTorch != null)
            {
                _ownTorch.enabled = carrying;
                // Our own torch uses seed 1 for its flicker.
                if (carrying) Flicker(_ownTorch, TorchRange, 3.2f, now, 1);
            }

            _lightAt.Clear();
            Vector3 eye = _cam.transform.position;
            foreach (StructureState p in NearPieces())
            {
                if (p.Kind != StructureKind.CampfireLit) continue;
                Vector3 c = new Vector3(p.X, p.Y, p.Z);
                if ((c - eye).sqrMagnitude >= LightsWithin * LightsWithin) continue;
                // Raised half a unit above the fire's base.
                _lightAt.Add((new Vector3(p.X, p.Y + 0.5f, p.Z), false, p.Id));
            }

            // Each other player carrying a torch puts the same light out
            // that you do, at the torch in its hand.
            foreach (RemoteEntity v in _views.Values)
            {
                if (!v.Built) continue;
                if (v.Kind != EntityKind.Player) continue;
                if (v.Health <= 0) continue;
                if (v.HeldKind != StructureKind.Torch) continue;

                if ((v.Root.transform.position - eye).sqrMagnitude >= LightsWithin * LightsWithin) continue;
                // The offset is turned by the body's rotation, so the light stays at the same side
                // of the body as it turns.
                _lightAt.Add((v.Root.transform.position + v.Root.transform.rotation * new Vector3(0.3f, 1.6f, 0.3f), true, v.Id));
            }

            // Nearest first: the nearest eight get a light.
            _lightAt.Sort((a, b) =>
            {
                Vector3 pa = a.Item1 - eye, pb = b.Item1 - eye;
                return pa.sqrMagnitude.CompareTo(pb.sqrMagnitude);
            });

            // The pool grows on demand up to FireLights. Slots without a candidate are disabled
            // rather than destroyed, so the lights are reused next frame.
            for (int i = 0; i < FireLights; i++)
            {
                if (i >= _lightAt.Count) { if (i < _lights.Count) _lights[i].enabled = false; continue; }
                if (i >= _lights.Count) _lights.Add(MakeLight($"Fire light {i}"));

                Light l = _lights[i];
                l.enabled = true;
                l.transform.position = _lightAt[i].Item1;
                Flicker(l, _lightAt[i].Item2 ? TorchRange : FireLightRange,
                        _lightAt[i].Item2 ? 3.2f : 4.0f, now, _lightAt[i].Item3);
            }
        }

        static Light MakeLight(string name)
        {
            var g = new GameObject(name);
            var l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.62f, 0.3f);
            l.shadows = LightShadows.None;
            return l;
        }

        static void Flicker(Light l, float range, float intensity, float now, uint seed)
        {
            // A phase per seed keeps neighbouring lights from flickering together. Two noise
            // layers give a slow and a fast waver, with s close to 0..1.
            float phase = seed * 0.37f;
            float s = Mathf.PerlinNoise(now * 3.1f + phase, phase) * 0.6f
                    + Mathf.PerlinNoise(now * 9.7f, phase + 3.0f) * 0.4f;
            // For a fire's 9-unit range this swings from about 8.3 to 9.4; intensity swings from
            // 0.8 to 1.15 times its base.
            l.range = range * (0.92f + 0.12f * s);
            l.intensity = intensity * (0.8f + 0.35f * s);
        }

        /// <summary>
        /// Multiplied by the player's ambience setting, both when the wind is attached and each
        /// in-world frame.
        /// </summary>
        const float WindVolume = 0.35f;
        WindAmbience _wind;

        /// <summary>
        /// Why we are not connected, or why we stopped being, in terms a
        /// player would recognise. The numbers are how long a screenful of
        /// waiting feels to a player.
        /// </summary>
        public const float CantReachAfter = 12f;  // nothing at all answered after this much
        public const float UnsteadyAfter = 3f;    // quieter than this, but still here
        public const float LostAfter = 11f;
        /// <summary>
        /// How many ticks behind the estimated server tick remote entities are drawn.
        /// </summary>
        const float InterpDelayTicks = 3f;
        public const float InterpDelay = 3f;
        /// <summary>
        /// Seconds without a sample before a remote entity's view and history are dropped.
        /// </summary>
        const float ExpireSeconds = 3f;

        ConnectionProblem _refused = ConnectionProblem.None;

        // ----- start-up and the frame -----

        void Start()
        {
            // The autopilot runs at a steady 60; -1 leaves the platform's default frame rate.
            Application.targetFrameRate = Options.Autopilot ? 60 : -1;
            // Range 1 to int.MaxValue keeps the nonce non-zero.
            _nonce = (uint)Random.Range(1, int.MaxValue);
            _net = new NetClient(Options.Server);
            Hotbar = new Hotbar(!Options.Autopilot);
            BuildScene();
            // Made after BuildScene, so the autopilot starts with a scene in place.
            if (Options.Autopilot) _autopilot = new Autopilot(this, Options);
            Debug.Log($"Quavolio client connecting to {Options.Server}");
        }

        void BuildScene()
        {
            _playerMat = WorldLook.LoadMaterial("Player", new Color(0.55f, 0.56f, 0.58f));
            _zombieMat = WorldLook.LoadMaterial("Zombie", new Color(0.36f, 0.42f, 0.3f));
            _npcMat = WorldLook.LoadMaterial("Npc", new Color(0.62f, 0.5f, 0.34f));
            _selfMat = WorldLook.LoadMaterial("Self", new Color(0f, 0.48f, 0.8f));
            Material structureMat = WorldLook.LoadMaterial("Structure", new Color(0.48f, 0.47f, 0.45f));

            _cam = WorldLook.Setup();
            // A small near plane, so geometry a few centimetres from the eye still draws.
            _cam.nearClipPlane = 0.03f;
            // The autopilot gets no audio listener or wind.
            if (!Options.Autopilot)
            {
                _cam.gameObject.AddComponent<AudioListener>();
                _wind = WindAmbience.Attach(_cam.gameObject);
                _wind.Volume = WindVolume * Settings.Current.AmbienceVolume;
            }

            _entityRoot = new GameObject("Entities").transform;
            _structures = new StructureViews(new GameObject("Structures").transform, structureMat);
            // The local player's own body, made with the same parts as every remote one.
            _player = new LocalPlayer(MakeBody("You", _selfMat));
        }

        /// <summary>
        /// Builds root, then Pivot, then a capsule. The collider is removed so bodies are only
        /// drawn. The capsule is raised 0.9 and scaled to 1.8 units tall, which puts its base at
        /// the root's position.
        /// </summary>
        GameObject MakeBody(string name, Material mat)
        {
            var root = new GameObject(name);
            root.transform.SetParent(_entityRoot, false);
            Transform pivot = new GameObject("Pivot").transform;
            pivot.SetParent(root.transform, false);

            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(pivot, false);
            body.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            body.transform.localScale = new Vector3(0.55f, 0.9f, 0.55f);
            body.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return root;
        }

        void Update()
        {
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            // Every waiting packet is handled before anything else this frame, so all later steps
            // see the newest state; each one also resets the silence clock.
            while (_net.TryReceive(out byte[] data))
            {
                _lastHeardAt = now;
                Handle(data, now);
            }
            if (_startedAt < 0f) _startedAt = now;

            if (!Options.Autopilot && InWorld)
            {
                _cam.fieldOfView = Settings.Current.FieldOfView;
                if (_wind != null) _wind.Volume = WindVolume * Settings.Current.AmbienceVolume;
            }

            if (!_crowdMade && Placed)
            {
                // The crowd wait starts from the first frame Placed holds.
                if (_placedAt < 0f) _placedAt = now;
                float waited = now - _placedAt;
                // In the world once at least CrowdSettle has passed with every body made, or after
                // CrowdWait regardless. Placed at t=10 with bodies done at 10.1 means in at the
                // first frame after 10.3; with bodies still missing, in after 13.
                if ((waited > CrowdSettle && _unbuilt.Count == 0) || waited > CrowdWait)
                {
                    _crowdMade = true;
                    Debug.Log($"JOIN {_views.Count} others round you, bodies made over {waited:F2}s, {_unbuilt.Count} still to make");
                }
            }

            // StageSince marks each change of what the load screen shows.
            LoadStage stage = Stage;
            if (stage != _lastStage)
            {
                _lastStage = stage;
                StageSince = now;
            }

            // While loading, Escape quits outright when there is no shell to hand it to.
            if (stage != LoadStage.InWorld && !Options.Autopilot && Shell.Instance == null
                && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                QuitGame();

            // Runs on the frame Poll returns true. The terrain is then handed to the player,
            // weather and loot spots, and queued cells get their colliders.
            if (_world != null && _world.Poll())
            {
                _player.Land = _world.Land;
                WorldLook.RemoveFlatGround();
                WorldLook.Weather?.SetLand(_world.Land);
                _structures.SetSpots(Loot.Spots(_world.Buildings, _world.Places));
                AddPendingSolids();

                foreach (KeyValuePair<int, CellBuffer> kv in _cells)
                {
                    CellBuffer cb = kv.Value;
                    if (cb.Parts == 0) continue;
                    // Complete cells holding loot are sent to the views again now that loot spots
                    // exist. For 3 parts the complete mask is 0b111.
                    if (cb.Mask != (cb.Parts == 64 ? ulong.MaxValue : (1UL << cb.Parts) - 1)) continue;
                    if (cb.Pieces.Exists(p => ItemKinds.IsLoot(p.Kind)))
                        _structures.SetCell(kv.Key, cb.Pieces);
                }
            }

            // Between snapshots the server tick runs on at the tick rate; HandleSnapshot corrects
            // it.
            if (_haveServerTick) _serverTick += dt * Protocol.TickRate;
            // A forced hour, when set, keeps the daylight fixed instead.
            if (_haveServerTick && Weather.ForcedHour < 0f)
                Weather.Daylight = DayClock.Daylight(_serverTick);

            // Play state is updated before the look so a death or menu change this frame already
            // affects it.
            UpdatePlay(now);
            if (InWorld) ReadLook();

            if (!_welcomed)
            {
                SendConnect(now);
            }
            else if (!InWorld)
            {
                // Loading sends an idle input every half second, so the server keeps hearing from
                // us and cell acks still go out.
                if (now - _lastKeepalive > 0.5f)
                {
                    _lastKeepalive = now;
                    PlayerIntent idle = default;
                    SendInput(in idle);
                }

                // The warm-up starts once, on the first frame the terrain is ready, with one body
                // of each material.
                if (_world != null && _world.Ready && _warmUp == null)
                {
                    Stats.WorldBuiltAt = Stats.Seconds;
                    _warmUp = WarmUp.Begin(_world, _structures, new[]
                    {
                        MakeBody("Warm-up player", _playerMat),
                        MakeBody("Warm-up zombie", _zombieMat),
                        MakeBody("Warm-up npc", _npcMat),
                        MakeBody("Warm-up self", _selfMat)
                    });
                }

                // Ready is sent again every second until we are in the world, in case one is lost.
                if (_warmUp != null && _warmUp.Done && now - _lastReadySent > 1f)
                {
                    if (_lastReadySent < 0f) Stats.WarmedUpAt = Stats.Seconds;
                    _lastReadySent = now;
                    var w = new PacketWriter(_sendBuffer);
                    w.Header(PacketType.Ready);
                    _net.Send(w.Written);
                }
            }
            else
            {
                if (Stats.SpawnedAt < 0f)
                {
                    Stats.SpawnedAt = Stats.Seconds;
                    Debug.Log($"In the world after {Stats.Seconds:F1}s");
                }

                // Input pacing: due is the number of ticks elapsed since the first input, plus
                // one, minus what has been sent, so the first frame sends one input and later
                // frames catch up with real time.
                long ts = Stopwatch.GetTimestamp();
                if (_firstInputTs == 0) _firstInputTs = ts;
                long due = (ts - _firstInputTs) * Protocol.TickRate / Stopwatch.Frequency + 1 - Stats.InputsSent;
                // At most four ticks run in a frame. After a long hitch that leaves seven due,
                // three are counted as dropped and added to InputsSent so they are never sent, and
                // four run.
                if (due > 4)
                {
                    Stats.DroppedTicks += (int)(due - 4);
                    Stats.InputsSent += due - 4;
                    due = 4;
                }
                if (due > 1) Stats.CatchUpFrames++;
                for (long i = 0; i < due; i++) ClientTick();
            }

            // The render clock snaps to its target when more than 3 ticks off. Otherwise it runs
            // up to 10% fast or slow: 0.4 ticks behind gives 1.1 times, 0.1 behind gives 1.05.
            float target = _serverTick - InterpDelayTicks;
            float behind = target - _renderTick;
            if (Mathf.Abs(behind) > 3f) _renderTick = target;
            else _renderTick += dt * Protocol.TickRate * (1f + Mathf.Clamp(behind * 0.5f, -0.1f, 0.1f));

            var land = _world != null && _world.Ready ? _world.Land : null;

            _expired.Clear();
            foreach (KeyValuePair<uint, RemoteEntity> kv in _views)
                if (now - kv.Value.LastHeard > ExpireSeconds) _expired.Add(kv.Key);
            foreach (uint id in _expired)
            {
                // Bodies not yet built have no Root, hence the check before destroying.
                if (_views[id].Root != null) Destroy(_views[id].Root);
                _views.Remove(id);
                _history.Remove(id);
            }

            // Bodies are made before rendering, so ones built this frame are drawn at once.
            BuildBodies();

            // Static counters the views add to while rendering, cleared each frame before they are
            // read into the stats.
            RemoteEntity.Extrapolating = RemoteEntity.Moving = 0;
            RemoteEntity.YouAreDead = InWorld && _player.Health == 0;
            foreach (KeyValuePair<uint, RemoteEntity> kv in _views)
                kv.Value.Render(_renderTick, land);
            if (InWorld)
            {
                Stats.Drawn += RemoteEntity.Moving;
                Stats.Extrapolated += RemoteEntity.Extrapolating;
            }

            // While a warm-up exists the player is drawn only on frames its Step returns true;
            // before we are in the world the view fraction is 1.
            if (_warmUp == null || _warmUp.Step(_cam, dt))
                _player.Render(dt, _cam, InWorld ? ViewFraction(dt) : 1f);
            if (_warmUp != null) Stats.WarmUpWorstFrameMs = _warmUp.WorstFrameMs;

            if (InWorld) MeasureJitter(dt);

            // Order matters: the bag search compares against the loot score, the body search can
            // clear InReach, and FindPieceInReach gives way to all three.
            FindLootInReach();
            FindBagInReach();
            FindBodyInReach();
            if (InWorld)
            {
                FindPieceInReach();
                UpdateRaid(now);
                UpdateBuild(now);
                UpdateLights(now);
                UpdateSounds(now, dt);
                AskNames(now);
            }

            Stats.Frame(dt, _views.Count, _structures.PieceCount, _net, _player);
            _autopilot?.AfterFrame(_cam);
        }

        void SendConnect(float now)
        {
            // Knocks at most every half second, and not at all after a refusal.
            if (now - _lastConnectSent < 0.5f || StopKnocking) return;
            _lastConnectSent = now;

            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Connect);
            w.U32(_nonce);
            Account.Write(ref w);
            PlayerNames.Write(ref w, Settings.Current.Name);
            _net.Send(w.Written);
        }

        void ClientTick()
        {
            // One input per call: from the autopilot when set, otherwise from the keys.
            PlayerIntent intent = _autopilot != null ? _autopilot.Intent(Time.unscaledTime) : ReadDevices();
            if (Building || ScreenOpen)
            {
                // No firing while building or with a screen open. Reload is only blocked while
                // building, since there it turns the ghost.
                intent.Fire = false;
                intent.Reload &= !Building;
            }

            // Stamped once, when the first input is counted.
            if (Stats.InputsSent == 0) Stats.FirstInputAt = _firstInputTs;
            Stats.InputsSent++;
            SendInput(in intent);
        }

        void SendInput(in PlayerIntent intent)
        {
            // The input carries the newest snapshot tick, then Infection.Limit may change it for
            // infection or a broken leg. Prediction runs on what is actually sent.
            InputMessage msg = _player.BuildInput(in intent, _maxSnapTick);
            msg = Infection.Limit(msg, Vitals.InfectionStage, (Vitals.Flags & VitalFlags.BrokenLeg) != 0);
            _player.Predict(in msg);
            // Stamped by sequence so HandleSnapshot can measure the round trip when this input is
            // acknowledged.
            _sentAt[msg.Seq & 255] = Stopwatch.GetTimestamp();

            var w = new PacketWriter(_sendBuffer);
            msg.Write(ref w);
            _net.Send(w.Written);

            if (_pendingAcks.Count > 0)
            {
                // Up to 149 cell and version pairs per packet, 8 bytes each; the rest wait for
                // later inputs, oldest first.
                int n = Math.Min(_pendingAcks.Count, 149);
                w = new PacketWriter(_sendBuffer);
                w.Header(PacketType.CellAck);
                w.U8((byte)n);
                for (int i = 0; i < n; i++)
                {
                    w.U32((uint)_pendingAcks[i].Item1);
                    w.U32(_pendingAcks[i].Item2);
                }
                _pendingAcks.RemoveRange(0, n);
                _net.Send(w.Written);
            }
        }

        public bool MenuOpen => Shell.Instance != null && Shell.Instance.Covering;

        PlayerIntent ReadDevices()
        {
            PlayerIntent intent = default;
            // Behind a menu every tick sends an idle intent.
            if (MenuOpen) return intent;

            // Opposite keys held together cancel to zero.
            if (Controls.Held(GameAction.Forward)) intent.MoveZ++;
            if (Controls.Held(GameAction.Back)) intent.MoveZ--;
            if (Controls.Held(GameAction.Right)) intent.MoveX++;
            if (Controls.Held(GameAction.Left)) intent.MoveX--;
            intent.Sprint = Controls.Held(GameAction.Sprint);
            intent.Crouch = Controls.Held(GameAction.Crouch);
            intent.Use = Controls.Held(GameAction.Use);
            intent.Reload = Controls.Held(GameAction.Reload);
            // Fire is read only with the cursor locked, so a click that frees or takes the cursor
            // does not shoot.
            if (Cursor.lockState == CursorLockMode.Locked)
                intent.Fire = Controls.Held(GameAction.Fire);
            return intent;
        }

        void ReadLook()
        {
            Mouse mouse = Mouse.current;
            // Mouse look only for a human with the cursor locked and no menu over play.
            if (_autopilot != null || mouse == null || Cursor.lockState != CursorLockMode.Locked || MenuOpen) return;

            Vector2 delta = mouse.delta.ReadValue();
            Settings s = Settings.Current;
            // Invert Y flips the sign on pitch only.
            _player.Look(delta.x * YawPerCount * s.Sensitivity,
                         (s.InvertY ? delta.y : -delta.y) * PitchPerCount * s.Sensitivity);
        }

        /// <summary>Where between the last two predicted ticks the player is drawn, on a clock of our own that follows real time closely.</summary>
        float ViewFraction(float dt)
        {
            // Before input starts the player is drawn at the newest predicted tick.
            if (_firstInputTs == 0 || Stats.InputsSent == 0) return 1f;

            // Real time since the first input, counted at 30 ticks a second, less ViewLagTicks.
            double target = (Stopwatch.GetTimestamp() - _firstInputTs) * 30d / Stopwatch.Frequency - ViewLagTicks;
            // The view clock advances by frame time, up to 5% fast or slow depending on the
            // smoothed drift.
            if (_viewClock)
                _viewTicks += dt * Protocol.TickRate * (1f + Mathf.Clamp(_viewDrift * 0.1f, -0.05f, 0.05f));

            float off = (float)(target - _viewTicks);
            // The clock snaps to the target on first use or when more than a tick off.
            if (!_viewClock || Mathf.Abs(off) > 1f)
            {
                _viewTicks = target;
                _viewDrift = 0f;
                _viewClock = true;
            }
            else
            {
                // Smooths the gap with a 0.25 s time constant, so one long frame barely changes
                // the rate.
                _viewDrift += (off - _viewDrift) * (1f - Mathf.Exp(-dt / 0.25f));
            }

            // The result is relative to the newest sent tick, InputsSent - 1. With 10 sent and the
            // clock at 8.75 this is -0.25; it is clamped to -1..1.
            return Mathf.Clamp((float)(_viewTicks - (Stats.InputsSent - 1)), -1f, 1f);
        }

        // ----- what the server says -----

        void Handle(byte[] data, float now)
        {
            // Data from a server of another version is dealt with before anything tries to read
            // its header.
            if (OtherVersion(data)) return;

            var r = new PacketReader(data);
            if (!r.Header(out PacketType type))
            {
                Stats.BadPackets++;
                return;
            }

            switch (type)
            {
                case PacketType.Disconnect:
                {
                    // A goodbye with no reason byte reads as reason 0.
                    int reason = r.Remaining > 0 ? r.U8() : 0;
                    Refused((DisconnectReason)reason, Protocol.Version);
                    return;
                }
                case PacketType.Welcome:
                {
                    uint nonce = r.U32();
                    uint id = r.U32();
                    uint tick = r.U32();
                    // One byte of the Welcome is read and not used here.
                    r.U8();
                    uint seed = r.U32();
                    // Welcomes with a wrong nonce, a short read, or arriving after the first are
                    // ignored, so repeated Connects cannot restart the world.
                    if (!r.Ok || nonce != _nonce || _welcomed) return;

                    // The terrain is generated from the server's seed and kept hidden until the
                    // stages above move on.
                    _world = WorldTerrain.Begin((int)seed);
                    _world.KeepHidden = true;
                    _welcomed = true;
                    _myId = id;
                    _serverTick = tick;
                    _haveServerTick = true;
                    Debug.Log($"Joined as entity {id} at server tick {tick}");
                    return;
                }
                case PacketType.Snapshot:
                    HandleSnapshot(ref r, now);
                    return;
                case PacketType.CellData:
                    HandleCell(ref r);
                    return;
                case PacketType.CellPatch:
                    HandlePatch(ref r);
                    return;
                case PacketType.Inventory:
                {
                    // Each Inventory packet is the whole pocket, so the old counts are kept aside
                    // and the array is cleared before reading.
                    Array.Copy(Inventory, _inventoryBefore, Inventory.Length);
                    Array.Clear(Inventory, 0, Inventory.Length);
                    int n = r.U8();
                    for (int i = 0; i < n; i++)
                    {
                        var kind = (StructureKind)r.U8();
                        ushort count = r.U16();
                        // Non-loot kinds are skipped; a loot kind indexes by its distance from the
                        // first loot kind.
                        if (r.Ok && ItemKinds.IsLoot(kind)) Inventory[(byte)kind - (byte)ItemKinds.FirstLoot] = count;
                    }
                    if (!r.Ok)
                    {
                        Stats.BadPackets++;
                        // A malformed packet puts the old counts back and raises no gain or sound.
                        Array.Copy(_inventoryBefore, Inventory, Inventory.Length);
                        return;
                    }
                    InventoryChanged(_inventoryBefore);
                    return;
                }
                default:
                    HandleGamePacket(type, ref r);
                    return;
            }
        }

        /// <summary>
        /// The loot kind offered for pickup, Bag when the bag search wins, or None; the body search
        /// clears it when a body wins.
        /// </summary>
        public StructureKind InReach { get; private set; }
        /// <summary>
        /// The winning loot or bag score, which the bag and body searches must beat to take over.
        /// </summary>
        float _inReachScore;

        void FindLootInReach()
        {
            InReach = StructureKind.None;
            if (_world == null || !_world.Ready) return;

            float px = _player.X, pz = _player.Z;
            float fwdX = Mathf.Sin(_player.Yaw), fwdZ = Mathf.Cos(_player.Yaw);
            float best = float.MaxValue;

            int cx = Mathf.Clamp((int)(px / StructureCell), 0, StructureDim - 1);
            int cz = Mathf.Clamp((int)(pz / StructureCell), 0, StructureDim - 1);
            for (int dz = Math.Max(0, cz - 1); dz <= Math.Min(StructureDim - 1, cz + 1); dz++)
                for (int dx = Math.Max(0, cx - 1); dx <= Math.Min(StructureDim - 1, cx + 1); dx++)
                {
                    if (!_cells.TryGetValue(dz * StructureDim + dx, out CellBuffer cb)) continue;
                    foreach (StructureState p in cb.Pieces)
                    {
                        if (!ItemKinds.IsLoot(p.Kind)) continue;
                        // Loot without a spot in the structure views, and loot Loot.CanReach
                        // rejects from where we stand, are skipped.
                        if (!_structures.TryGetSpot(in p, out LootSpot spot)) continue;
                        if (!Loot.CanReach(_world.Buildings, ref spot, px, pz, _player.Y)) continue;

                        float ox = spot.X - px, oz = spot.Z - pz;
                        float dist = Mathf.Sqrt(ox * ox + oz * oz);
                        // The same score as the piece search: distance plus a facing penalty up to
                        // 1.
                        float score = dist + (1f - (ox * fwdX + oz * fwdZ) / Mathf.Max(dist, 0.01f)) * 0.5f;
                        if (score < best)
                        {
                            best = score;
                            InReach = p.Kind;
                        }
                    }
                }
            // Left at float.MaxValue when nothing is in reach.
            _inReachScore = best;
        }

        void HandleSnapshot(ref PacketReader r, float now)
        {
            uint tick = r.U32();
            ushort ack = r.U16();
            int count = r.U8();
            if (!r.Ok) { Stats.BadPackets++; return; }

            // Gaps are counted against the highest tick: after 100, a snapshot for 104 counts 3
            // missed. Late older ticks add nothing.
            if (_maxSnapTick != 0 && tick > _maxSnapTick + 1)
                Stats.SnapshotsMissed += (int)(tick - _maxSnapTick) - 1;
            if (tick > _maxSnapTick) _maxSnapTick = tick;
            Stats.Snapshots++;

            float off = tick - _serverTick;
            // The tick estimate snaps when more than 15 ticks off, otherwise moves a tenth of the
            // way. 4 ticks off moves it 0.4.
            if (!_haveServerTick || Mathf.Abs(off) > 15f)
            {
                _serverTick = tick;
                _haveServerTick = true;
            }
            else
            {
                _serverTick += off * 0.1f;
            }

            // One RTT sample per newly acknowledged input. A zero slot means nothing was recorded
            // for that sequence.
            if (ack != _lastAck)
            {
                _lastAck = ack;
                long sent = _sentAt[ack & 255];
                if (sent != 0)
                    Stats.AddRtt((Stopwatch.GetTimestamp() - sent) * 1000d / Stopwatch.Frequency);
            }

            for (int i = 0; i < count; i++)
            {
                DeltaRecord rec = DeltaCodec.Read(ref r);
                if (!r.Ok) { Stats.BadPackets++; return; }

                if (!_history.TryGetValue(rec.Id, out EntityHistory history))
                {
                    history = new EntityHistory();
                    _history[rec.Id] = history;
                }

                QState state;
                // A record is either full, or a delta from the state stored BaselineOffset ticks
                // earlier. With neither, it is counted as a baseline miss and skipped, and the
                // entity keeps its older samples.
                if ((rec.Flags & DeltaCodec.Full) != 0)
                {
                    state = rec.Values;
                }
                else if (rec.BaselineOffset >= 1 && history.TryGet(tick - (uint)rec.BaselineOffset, out QState baseline))
                {
                    state = DeltaCodec.Apply(ref baseline, ref rec);
                }
                else
                {
                    Stats.BaselineMisses++;
                    continue;
                }

                // Stored so later deltas can use this tick as their baseline.
                history.Store(tick, ref state);

                if (rec.Id == _myId)
                {
                    // Our own state reconciles prediction only when this tick is the newest
                    // stored, so a late older snapshot does not pull the player back.
                    if (tick >= history.LatestTick) _player.Reconcile(ack, in state);
                }
                else
                {
                    if (!_views.TryGetValue(rec.Id, out RemoteEntity view))
                    {
                        // A new entity gets its view now, but its body waits in _unbuilt for
                        // BuildBodies.
                        view = new RemoteEntity(rec.Id, state.Kind, state.Type);
                        _views[rec.Id] = view;
                        _unbuilt.Add(view);
                    }
                    view.AddSample(tick, in state, now);
                }
            }
        }

        /// <summary>Makes the bodies still to be made, nearest the player first, until the frame's budget is spent.</summary>
        void BuildBodies()
        {
            // Drops queued views that have expired or been replaced by a newer view under the same
            // id.
            for (int i = _unbuilt.Count - 1; i >= 0; i--)
                if (!_views.TryGetValue(_unbuilt[i].Id, out RemoteEntity live) || live != _unbuilt[i])
                    _unbuilt.RemoveAt(i);
            if (_unbuilt.Count == 0) return;

            long start = Stopwatch.GetTimestamp();
            // The time budget in Stopwatch ticks: 2 ms in play, 40 ms while loading.
            long budget = (long)((InWorld ? BodyBudgetMs : LoadingBodyBudgetMs) * Stopwatch.Frequency / 1000d);
            Vector3 me = new Vector3(_player.X, 0f, _player.Z);
            int made = 0;

            while (_unbuilt.Count > 0)
            {
                // The nearest remaining entity is found by a fresh scan each round. It is taken by
                // swapping in the last entry, so the queue's order is not kept.
                int nearest = 0;
                float best = float.MaxValue;
                for (int i = 0; i < _unbuilt.Count; i++)
                {
                    Vector3 at = _unbuilt[i].Newest;
                    float d = (at.x - me.x) * (at.x - me.x) + (at.z - me.z) * (at.z - me.z);
                    if (d < best)
                    {
                        best = d;
                        nearest = i;
                    }
                }

                RemoteEntity v = _unbuilt[nearest];
                _unbuilt[nearest] = _unbuilt[_unbuilt.Count - 1];
                _unbuilt.RemoveAt(_unbuilt.Count - 1);

                Material mat = v.Kind == EntityKind.Zombie ? _zombieMat
                             : v.Kind == EntityKind.Npc || v.Kind == EntityKind.Animal ? _npcMat
                             : _playerMat;
                v.Build(MakeBody($"{v.Kind} {v.Id}", mat));
                made++;

                // The budget is checked after building, so each call makes at least one body.
                if (Stopwatch.GetTimestamp() - start > budget) break;
            }

            double ms = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
            // Only frames that spent over 10 ms on bodies are logged.
            if (ms > 10d)
                Debug.Log($"BODIES made {made} in {ms:F0} ms, {_unbuilt.Count} still to make");
        }

        /// <summary>
        /// Cells arrive split into parts. Parts are collected under one version until all are in,
        /// then the pieces are handed on and the version is acknowledged.
        /// </summary>
        void HandleCell(ref PacketReader r)
        {
            int cell = (int)r.U32();
            uint version = r.U32();
            int part = r.U8();
            int parts = r.U8();
            int count = r.U8();
            // Parts must be 1 to 64, because received parts are tracked as bits in a 64-bit mask.
            if (!r.Ok || parts == 0 || parts > 64 || part >= parts)
            {
                Stats.BadPackets++;
                return;
            }

            if (!_cells.TryGetValue(cell, out CellBuffer cb))
            {
                cb = new CellBuffer();
                _cells[cell] = cb;
            }
            // Parts of an older version than the one being collected are ignored.
            if (version < cb.Version) return;
            // A newer version, or the same one split differently, discards what had been gathered
            // and starts again.
            if (version > cb.Version || cb.Parts != parts)
            {
                cb.Version = version;
                cb.Parts = parts;
                cb.Mask = 0;
                cb.Pieces.Clear();
            }

            ulong bit = 1UL << part;
            // A part already received is still read through, to check the packet, but its pieces
            // are not added twice.
            bool fresh = (cb.Mask & bit) == 0;
            for (int i = 0; i < count; i++)
            {
                StructureState p = StructureState.Read(ref r);
                if (fresh) cb.Pieces.Add(p);
            }
            if (!r.Ok)
            {
                Stats.BadPackets++;
                return;
            }

            // For 5 parts the complete mask is 0b11111, 31; 64 parts need every bit set.
            ulong full = parts == 64 ? ulong.MaxValue : (1UL << parts) - 1;
            bool wasFull = cb.Mask == full;
            cb.Mask |= bit;
            if (cb.Mask == full)
            {
                // The views and colliders update only when the cell first becomes complete, not on
                // repeated parts.
                if (!wasFull)
                {
                    _structures.SetCell(cell, cb.Pieces);
                    CellPiecesChanged(cell, cb.Pieces);
                }
                // Every part arriving for a complete cell queues an ack, so a server that resends
                // is answered again.
                _pendingAcks.Add((cell, version));
            }
        }

        /// <summary>Measures how smoothly the camera and nearby zombies move, for the stats.</summary>
        void MeasureJitter(float dt)
        {
            // A zero frame time would divide by zero in the velocities.
            if (dt <= 0f) return;

            Vector3 cam = _cam.transform.position;
            // The camera is measured only while alive and after a previous sample; otherwise the
            // next sample compares against Unknown.
            if (_camMeasured && _player.Health > 0)
            {
                Vector3 vel = (cam - _camLast) / dt;
                Stats.CameraJitter.Add(vel, _camLastVel);
                _camLastVel = vel;
            }
            else
            {
                _camLastVel = Unknown;
            }
            _camLast = cam;
            _camMeasured = true;

            _zombieGone.Clear();
            // Zombies no longer built, gone, or beyond JudgeFarWithin are forgotten, so their next
            // sighting starts afresh.
            foreach (uint id in _zombieLast.Keys)
            {
                if (_views.TryGetValue(id, out RemoteEntity v) && v.Built
                    && (v.Root.transform.position - cam).sqrMagnitude <= JudgeFarWithin * JudgeFarWithin)
                    continue;
                _zombieGone.Add(id);
            }
            foreach (uint id in _zombieGone) _zombieLast.Remove(id);

            foreach (KeyValuePair<uint, RemoteEntity> kv in _views)
            {
                RemoteEntity v = kv.Value;
                if (v.Kind != EntityKind.Zombie || !v.Built) continue;

                Vector3 at = v.Root.transform.position;
                float d = (at - cam).sqrMagnitude;
                if (d > JudgeFarWithin * JudgeFarWithin) continue;

                // Zombies within 30 units are also checked for the gap between their feet and the
                // ground, and are counted apart from farther ones.
                bool near = d <= JudgeZombiesWithin * JudgeZombiesWithin;
                if (near && _world != null && _world.Land != null)
                {
                    Stats.ZombieFootGapSum += Mathf.Abs(at.y - _world.Land.Support(at.x, at.z, at.y));
                    Stats.ZombieFootGapSamples++;
                }

                if (_zombieLast.TryGetValue(kv.Key, out (Vector3, Vector3) last))
                {
                    Vector3 vel = (at - last.Item1) / dt;
                    (near ? Stats.ZombieJitter : Stats.ZombieJitterFar).Add(vel, last.Item2);
                    _zombieLast[kv.Key] = (at, vel);
                }
                else
                {
                    // A first sighting stores position only, with Unknown as its velocity.
                    _zombieLast[kv.Key] = (at, Unknown);
                }
            }
        }

        void HandlePatch(ref PacketReader r)
        {
            if (!CellPatch.Read(ref r, out int cell, out uint from, out uint to, _patchRemoved, _patchAdded))
            {
                Stats.BadPackets++;
                return;
            }

            // Patches are ignored until the cell has been fully received.
            if (!_cells.TryGetValue(cell, out CellBuffer cb) || cb.Parts == 0) return;
            if (cb.Mask != (cb.Parts == 64 ? ulong.MaxValue : (1UL << cb.Parts) - 1)) return;

            // A cell already at or past the patch's result is acknowledged at its own version, so
            // the server stops sending it.
            if (cb.Version >= to)
            {
                _pendingAcks.Add((cell, cb.Version));
                return;
            }
            // The patch applies whenever the held version lies from from up to below to: held 7
            // with a 5 to 8 patch applies and becomes 8, held 4 ignores it, held 8
            // re-acknowledges.
            if (cb.Version < from) return;

            CellPatch.Apply(cb.Pieces, _patchRemoved, _patchAdded);
            cb.Version = to;
            _structures.SetCell(cell, cb.Pieces);
            CellPiecesChanged(cell, cb.Pieces);
            _pendingAcks.Add((cell, to));
        }

        void OnGUI()
        {
            DrawPlayGui();
        }

        void OnDestroy()
        {
            // A goodbye is sent only once a Welcome was received.
            if (_welcomed)
            {
                var w = new PacketWriter(_sendBuffer);
                w.Header(PacketType.Disconnect);
                _net.Send(w.Written);
            }
            _net?.Dispose();
        }

        // ----- pocket, crafting and claims -----

        public string Note { get; private set; }
        public float NoteAt { get; private set; } = -10f;

        public void Say(string note)
        {
            Note = note;
            // NoteAt lets the hud time how long the note stays.
            NoteAt = Time.unscaledTime;
        }

        public const float GainSeconds = 3.5f;
        public readonly List<Gain> Gains = new List<Gain>();
        bool _inventorySeen;

        void InventoryChanged(ushort[] before)
        {
            PocketSounds(before);
            float now = Time.unscaledTime;

            for (int i = 0; i < Inventory.Length; i++)
            {
                var kind = (StructureKind)(byte)((byte)ItemKinds.FirstLoot + i);
                // Every kind held is offered to the hotbar, not only new ones.
                if (Inventory[i] > 0) Hotbar?.Offer(kind);

                // Gains are shown only after the first Inventory, so the starting pocket is not
                // shown as a pickup.
                if (_inventorySeen && Inventory[i] > before[i])
                {
                    int more = Inventory[i] - before[i];
                    // A gain of the same kind within 1.5 s is merged and its time refreshed: 2
                    // wood then 3 more a second later shows as 5 wood.
                    int at = Gains.FindIndex(g => g.Kind == kind && now - g.At < 1.5f);
                    if (at >= 0) Gains[at] = new Gain { Kind = kind, Amount = Gains[at].Amount + more, At = now };
                    else Gains.Add(new Gain { Kind = kind, Amount = more, At = now });
                }
            }
            _inventorySeen = true;

            // Gains older than 3.5 s go, then the oldest are dropped until six remain.
            Gains.RemoveAll(g => now - g.At > GainSeconds);
            while (Gains.Count > 6) Gains.RemoveAt(0);
        }

        public int GatherHits;

        void Gathered(byte amount, float now)
        {
            Feedback.HitAt = now;
            GatherHits++;
            // An amount of 0 means the source was empty.
            if (amount == 0) Say("Nothing left here");
        }

        public byte CraftingRecipe { get; private set; }
        public float CraftingEnds { get; private set; }
        public int CraftingQueued { get; private set; }
        /// <summary>
        /// Set by the first Crafting packet. From then on the server's timings are shown, and the
        /// local estimates below stop.
        /// </summary>
        bool _craftingReported;
        public int CraftsSent;
        public int Coughs;

        public float Hour => DayClock.Hour(_serverTick);

        public int BuiltPiecesNear
        {
            get
            {
                int n = 0;
                foreach (StructureState p in NearPieces())
                    if (BuildKit.IsPiece(p.Kind)) n++;
                return n;
            }
        }

        public string Carried()
        {
            var parts = new List<string>();
            for (int i = 0; i < Inventory.Length; i++)
                if (Inventory[i] > 0)
                    parts.Add($"{Inventory[i]} {ItemKinds.Name((StructureKind)(byte)((byte)ItemKinds.FirstLoot + i)).ToLowerInvariant()}");
            return string.Join(", ", parts);
        }

        public void PressHotbarHands()
        {
            Hold(StructureKind.None);
        }

        public void CancelCrafting()
        {
            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Craft);
            // Recipe 0 asks the server to stop crafting.
            w.U8(0);
            _net.Send(w.Written);
            _making.Clear();
            // Local state is cleared only while the server has never reported crafting; after that
            // its next report sets it.
            if (!_craftingReported)
            {
                CraftingRecipe = 0;
                CraftingQueued = 0;
            }
        }

        public void Craft(Recipe recipe)
        {
            // The checks run in order and the first failing one is shown: materials, fire, then
            // bench and blueprint.
            if (!Alive || recipe == null) return;

            if (!recipe.CanAfford(this))
            {
                Say("Not enough for " + recipe.Name.ToLowerInvariant());
                return;
            }
            if (recipe.NeedsFire && !NearLitFire())
            {
                Say("You need to be by a lit campfire");
                return;
            }
            string why = Progression.CanCraft(ref recipe.Shared, BenchNear, BenchKnown, Blueprints);
            if (why != null)
            {
                Say(why);
                return;
            }
            // Eight in all, current plus queued: with 7 queued, 7 + 1 reaches 8 and the request is
            // refused.
            if (CraftingRecipe != 0 && CraftingQueued + 1 >= 8)
            {
                Say("That's as much as you can queue");
                return;
            }

            CraftsSent++;
            // Remembered so PocketSounds can play the finished sound when the item arrives.
            _making.Add(recipe.Output);

            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Craft);
            w.U8(recipe.Id);
            _net.Send(w.Written);

            if (_craftingReported) return;

            float now = Time.unscaledTime;
            // The local estimate: an idle or finished queue starts now, otherwise the recipe's
            // time is added to the end. A 10 s craft 4 s in plus a 5 s one ends 11 s from now.
            if (CraftingRecipe == 0 || now >= CraftingEnds)
            {
                CraftingRecipe = recipe.Id;
                CraftingEnds = now + recipe.Seconds;
                return;
            }
            CraftingQueued++;
            CraftingEnds += recipe.Seconds;
        }

        public bool ClaimOpen { get; private set; }
        public ClaimInfo Claim { get; } = new ClaimInfo();

        public void OpenClaim(uint postId)
        {
            Claim.PostId = postId;
            // The screen shows nothing known until the server's reply to the question sent below.
            Claim.Known = false;
            ClaimOpen = true;
            SendClaim(ClaimAction.Ask);
            if (!Options.Autopilot) Cursor.lockState = CursorLockMode.None;
        }

        public void CloseClaim()
        {
            ClaimOpen = false;
            // The cursor is locked again only if we are alive and the inventory is not also open.
            if (!Options.Autopilot && Alive && !InventoryOpen) Cursor.lockState = CursorLockMode.Locked;
        }

        public void SendClaim(ClaimAction action)
        {
            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Claim);
            w.U8((byte)action);
            w.U32(Claim.PostId);
            _net.Send(w.Written);
        }

        void UpdateLoop(float now)
        {
            Symptoms.Update(Vitals.InfectionStage, Alive, now);

            // The local crafting estimate clears itself when its end time passes.
            if (!_craftingReported && CraftingRecipe != 0 && now >= CraftingEnds)
            {
                CraftingRecipe = 0;
                CraftingQueued = 0;
            }

            // The claim screen closes on death or once the post is no longer among the nearby
            // cells.
            if (ClaimOpen && (!Alive || !PieceNear(Claim.PostId))) CloseClaim();

            Gains.RemoveAll(g => now - g.At > GainSeconds);
        }

        void HandleLoopPacket(PacketType type, ref PacketReader r)
        {
            switch (type)
            {
                case PacketType.Crafting:
                {
                    byte recipe = r.U8();
                    ushort tenths = r.U16();
                    byte queued = r.U8();
                    if (!r.Ok) { Stats.BadPackets++; return; }
                    _craftingReported = true;
                    CraftingRecipe = recipe;
                    // The server sends time left in tenths of a second: 35 means 3.5 s from now.
                    CraftingEnds = Time.unscaledTime + tenths / 10f;
                    CraftingQueued = queued;
                    return;
                }
                case PacketType.Cough:
                {
                    uint id = r.U32();
                    if (!r.Ok) { Stats.BadPackets++; return; }
                    if (id == _myId)
                    {
                        // Our own cough plays at the camera and is counted; others' play at their
                        // bodies, if built.
                        Symptoms.Cough(_cam.transform.position, true);
                        Coughs++;
                        return;
                    }
                    if (_views.TryGetValue(id, out RemoteEntity v) && v.Built)
                        Symptoms.Cough(v.Root.transform.position, false);
                    return;
                }
                case PacketType.Claim:
                {
                    uint post = r.U32();
                    byte authorised = r.U8();
                    byte flags = r.U8();
                    ushort radius = r.U16();
                    if (!r.Ok) { Stats.BadPackets++; return; }

                    // Every reply updates the list used by the ghost checks, including replies to
                    // AskAboutPosts; only the open post's reply fills the screen.
                    _onList[post] = (flags & 1) != 0;
                    if (post != Claim.PostId) return;

                    Claim.Authorised = authorised;
                    Claim.YouAreOn = (flags & 1) != 0;
                    Claim.Radius = radius;
                    Claim.Known = true;
                    Claim.Names.Clear();
                    // The list of names is optional and read only when bytes remain.
                    if (r.Remaining > 0)
                    {
                        int count = r.U8();
                        for (int i = 0; i < count && r.Ok; i++)
                        {
                            string name = PlayerNames.Read(ref r);
                            if (r.Ok) Claim.Names.Add(name);
                        }
                    }
                    return;
                }
                case PacketType.PlayerName:
                    ReadNames(ref r);
                    return;
                case PacketType.Blueprints:
                    ReadBlueprints(ref r);
                    return;
                case PacketType.Sound:
                    ReadSound(ref r);
                    return;
            }
        }

        // ----- names over heads -----

        public const float NamesWithin = 20f;
        public const float SleeperNameWithin = 4f;
        const float AskWithin = 80f;
        const float AskAgainAfter = 5f;
        const float AskEvery = 0.5f;
        float _lastWhoIs;
        GUIStyle _nameStyle, _nameShadow;
        readonly Dictionary<uint, string> _names = new Dictionary<uint, string>();
        readonly Dictionary<uint, float> _nameAskedAt = new Dictionary<uint, float>();
        readonly List<uint> _toAsk = new List<uint>();

        public string NameOf(uint id)
        {
            return _names.TryGetValue(id, out string name) ? name : null;
        }

        void AskNames(float now)
        {
            // At most one question every half second, covering up to 16 unnamed players within
            // AskWithin, each asked again no sooner than AskAgainAfter.
            if (now - _lastWhoIs < AskEvery) return;

            _toAsk.Clear();
            Vector3 eye = _cam.transform.position;
            foreach (RemoteEntity v in _views.Values)
            {
                if (v.Kind != EntityKind.Player || !v.Built || _names.ContainsKey(v.Id)) continue;
                if ((v.Root.transform.position - eye).sqrMagnitude > AskWithin * AskWithin) continue;
                if (_nameAskedAt.TryGetValue(v.Id, out float last) && now - last < AskAgainAfter) continue;

                _toAsk.Add(v.Id);
                if (_toAsk.Count == 16) break;
            }
            if (_toAsk.Count == 0) return;

            _lastWhoIs = now;
            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.WhoIs);
            w.U8((byte)_toAsk.Count);
            foreach (uint id in _toAsk)
            {
                w.U32(id);
                _nameAskedAt[id] = now;
            }
            _net.Send(w.Written);
        }

        void ReadNames(ref PacketReader r)
        {
            // Reading stops at the first bad entry; names read before it are kept.
            int count = r.U8();
            for (int i = 0; i < count; i++)
            {
                uint id = r.U32();
                string name = PlayerNames.Read(ref r);
                if (!r.Ok)
                {
                    Stats.BadPackets++;
                    return;
                }
                _names[id] = name;
            }
        }

        void DrawNames()
        {
            if (_cam == null || _world == null || !_world.Ready || _names.Count == 0) return;

            if (_nameStyle == null)
            {
                _nameStyle = new GUIStyle { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
                _nameShadow = new GUIStyle(_nameStyle);
            }

            // Sizes scale with screen height against 1080, so text is 15 px at 1080p and 30 px at
            // 2160p.
            float scale = Screen.height / 1080f;
            _nameStyle.fontSize = _nameShadow.fontSize = Mathf.RoundToInt(15f * scale);
            Vector3 eye = _cam.transform.position;
            Terrain land = _world.Land;

            foreach (RemoteEntity v in _views.Values)
            {
                if (v.Kind != EntityKind.Player || !v.Built || v.Health == 0) continue;
                if (!_names.TryGetValue(v.Id, out string name)) continue;

                // Sleepers lie down, so their name sits at 0.6 instead of 2.05 and shows only
                // within SleeperNameWithin.
                Vector3 head = v.Root.transform.position + Vector3.up * (v.Asleep ? 0.6f : 2.05f);
                float dist = Vector3.Distance(eye, head);
                if (dist > (v.Asleep ? SleeperNameWithin : NamesWithin)) continue;

                Vector3 sp = _cam.WorldToScreenPoint(head);
                // Names behind the camera, or hidden by ground or solids, are not drawn.
                if (sp.z <= 0f || !SeenFrom(eye, head, land)) continue;

                // Full strength within 16 units, fading out by 20: at 18 units alpha is (20 - 18)
                // / 4 * 0.95 = 0.475.
                float alpha = Mathf.Clamp01((NamesWithin - dist) / 4f) * 0.95f;
                // GUI y runs down the screen while screen points run up, hence Screen.height -
                // sp.y.
                var rect = new Rect(sp.x - 150f * scale, Screen.height - sp.y - 12f * scale, 300f * scale, 24f * scale);
                _nameShadow.normal.textColor = new Color(0f, 0f, 0f, alpha * 0.7f);
                _nameStyle.normal.textColor = new Color(UiStyle.Text.r, UiStyle.Text.g, UiStyle.Text.b, alpha);
                // The shadow is the same text one pixel down and right, drawn first.
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), name, _nameShadow);
                GUI.Label(rect, name, _nameStyle);
            }
        }

        static bool SeenFrom(Vector3 eye, Vector3 at, Terrain land)
        {
            Vector3 d = at - eye;
            float len = d.magnitude;
            // Under half a unit apart, nothing can come between.
            if (len < 0.5f) return true;

            // Samples every quarter unit, leaving out both ends: 10 units gives 40 steps and 39
            // samples.
            int steps = Mathf.CeilToInt(len / 0.25f);
            for (int i = 1; i < steps; i++)
            {
                Vector3 p = eye + d * ((float)i / steps);
                if (p.y < land.Height(p.x, p.z)) return false;
                if (land.Obstacles != null && land.Obstacles.Blocks(p.x, p.z, p.y)) return false;
            }
            return true;
        }

        // ----- play -----

        public const int HotbarSlots = 6;
        const float UseCooldown = 0.35f;
        public bool DevReadout;
        bool _weaponKnown;
        bool _playReady;
        int _seenRespawns;
        public int ItemsUsed;
        public int VitalsReceived;
        public int Deaths;
        public int HitsTaken;
        public int HitsLanded;
        bool _escTaken;
        bool _wasAlive = true;
        float _lastUse = -10f;
        float _lastRespawnSent = -10f;

        public readonly Vitals Vitals = new Vitals();
        public readonly HitFeedback Feedback = new HitFeedback();
        readonly GameHud _hud = new GameHud();

        public StructureKind Held { get; private set; }
        public bool InventoryOpen { get; private set; }
        public bool RespawnRequested { get; private set; }
        public int RoundsLoaded { get; private set; }
        public bool Reloading { get; private set; }
        public bool WeaponKnown => _weaponKnown;
        public bool Alive => _player != null && _player.Health > 0;

        public float DeathPreviewAt
        {
            get { return _player == null ? -1f : _player.PreviewDiedAt; }
            set { if (_player != null) _player.PreviewDiedAt = value; }
        }

        public void ShowInventoryForTest(bool open)
        {
            InventoryOpen = open;
        }

        void UpdatePlay(float now)
        {
            if (!InWorld) return;

            // The first in-world frame sets the readout default and clears the held item unless
            // the server has reported it.
            if (!_playReady)
            {
                _playReady = true;
                DevReadout = Options.Autopilot && !Options.HudShots;
                if (!_weaponKnown) Held = StructureKind.None;
            }

            // A changed respawn count means we came back; the request flag clears and the cursor
            // locks.
            if (_player.Respawns != _seenRespawns)
            {
                _seenRespawns = _player.Respawns;
                RespawnRequested = false;
                if (!Options.Autopilot) Cursor.lockState = CursorLockMode.Locked;
                if (!_weaponKnown) Held = StructureKind.None;
            }

            // Until the server reports what we hold, an item whose count reaches zero drops back
            // to empty hands.
            if (!_weaponKnown && (Items.IsHoldable(Held) || Items.IsPlaceable(Held)) && Count(Held) == 0)
                Held = StructureKind.None;

            if (!Alive)
            {
                // Runs once per death, not every dead frame: count it, forget crafts in progress,
                // play the sound.
                if (_wasAlive)
                {
                    _wasAlive = false;
                    Deaths++;
                    _making.Clear();
                    if (!Options.Autopilot) Audio.Play("player-death", _cam.transform.position, 1f);
                }
                if (InventoryOpen) InventoryOpen = false;

                // The cursor is freed 2.2 s after death, for the respawn screen.
                if (!Options.Autopilot && _player.DiedAt >= 0f && now - _player.DiedAt > 2.2f)
                    Cursor.lockState = CursorLockMode.None;
                // The autopilot asks to respawn 2.5 s after death, retrying every second until it
                // lives.
                if (Options.Autopilot && _player.DiedAt >= 0f && now - _player.DiedAt > 2.5f && now - _lastRespawnSent > 1f)
                    RequestRespawn(0);
            }
            else
            {
                _wasAlive = true;
                if (!Options.Autopilot && !MenuOpen) ReadPlayKeys();
            }

            if (!MenuOpen) ReadGlobalKeys();

            UpdateLoop(now);
            // Tells the local player what is held, for drawing.
            _player.HeldKind = Held;
        }

        void ReadPlayKeys()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            bool esc = kb.escapeKey.wasPressedThisFrame;

            // With any screen open, Inventory or Escape closes all of them and no other play key
            // is read. Both keys are read, through the non-short-circuit or.
            if (ClaimOpen || PieceListOpen || DetailsOpen || ResearchOpen || UpgradeOpen)
            {
                if (Controls.Pressed(GameAction.Inventory) | esc)
                {
                    if (ClaimOpen) CloseClaim();
                    if (PieceListOpen) SetPieceList(false);
                    if (DetailsOpen) CloseDetails();
                    if (ResearchOpen) CloseResearch();
                    if (UpgradeOpen) CloseUpgrade();
                    // Marks Escape as used, so ReadGlobalKeys does not also act on it this frame.
                    _escTaken = true;
                }
                return;
            }

            ReadPieceKeys();

            if (Controls.Pressed(GameAction.Inventory)) SetInventoryOpen(!InventoryOpen);
            if (esc && InventoryOpen)
            {
                SetInventoryOpen(false);
                _escTaken = true;
            }

            if (Controls.Pressed(GameAction.Hotbar1)) PressHotbar(0);
            if (Controls.Pressed(GameAction.Hotbar2)) PressHotbar(1);
            if (Controls.Pressed(GameAction.Hotbar3)) PressHotbar(2);
            if (Controls.Pressed(GameAction.Hotbar4)) PressHotbar(3);
            if (Controls.Pressed(GameAction.Hotbar5)) PressHotbar(4);
            if (Controls.Pressed(GameAction.Hotbar6)) PressHotbar(5);
        }

        void ReadGlobalKeys()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null || Options.Autopilot) return;

            if (Controls.Pressed(GameAction.DevReadout)) DevReadout = !DevReadout;
            if (Controls.Pressed(GameAction.View)) _player.ThirdPerson = !_player.ThirdPerson;

            if (!InventoryOpen && !_escTaken)
            {
                if (Shell.Instance != null)
                {
                    // With a shell present, it decides whether it takes the Escape; if so it
                    // pauses.
                    if (Shell.Instance.TakeEsc()) Shell.Instance.Pause();
                }
                else if (kb.escapeKey.wasPressedThisFrame)
                {
                    // Without a shell, Escape just frees the cursor.
                    Cursor.lockState = CursorLockMode.None;
                }
            }
            // Cleared every frame, so a used Escape blocks only that frame.
            _escTaken = false;
        }

        public bool DetailsOpen { get; private set; }
        public StructureKind DetailsKind { get; private set; }

        public void OpenDetails(StructureKind k)
        {
            DetailsKind = k;
            DetailsOpen = true;
        }

        public void CloseDetails()
        {
            DetailsOpen = false;
        }

        public void SetInventoryOpen(bool open, bool keepMouseFree = false)
        {
            InventoryOpen = open;
            // Closing the inventory also closes the details view.
            if (!open) DetailsOpen = false;
            if (Options.Autopilot) return;
            Cursor.lockState = open || keepMouseFree ? CursorLockMode.None : CursorLockMode.Locked;
        }

        public int Count(StructureKind k)
        {
            int slot = (byte)k - (byte)ItemKinds.FirstLoot;
            // Kinds outside the loot range, None included, count as zero.
            if (slot < 0 || slot >= Inventory.Length) return 0;
            return Inventory[slot];
        }

        public Hotbar Hotbar { get; private set; }

        public StructureKind HotbarKind(int slot)
        {
            return this.Hotbar == null ? StructureKind.None : this.Hotbar[slot];
        }

        public int HotbarCount(int slot)
        {
            return Count(HotbarKind(slot));
        }

        public bool HotbarSelected(int slot)
        {
            StructureKind k = HotbarKind(slot);
            return k != StructureKind.None && k == Held;
        }

        public void PressHotbar(int slot)
        {
            if (!Alive || this.Hotbar == null) return;

            StructureKind k = this.Hotbar[slot];
            if (k == StructureKind.None)
            {
                Hold(StructureKind.None);
                return;
            }
            // A slot whose item has run out does nothing.
            if (Count(k) == 0) return;

            if (Items.IsHoldable(k) || Items.IsPlaceable(k))
            {
                // Pressing the slot of what is already held goes back to empty hands.
                Hold(Held == k ? StructureKind.None : k);
                return;
            }
            Activate(k);
        }

        float _usedAt = -10f;

        public void Activate(StructureKind k)
        {
            if (!Alive || Count(k) == 0) return;

            if (Items.IsHoldable(k) || Items.IsPlaceable(k))
            {
                Hold(k);
                return;
            }
            if (!Items.IsUsable(k)) return;

            float now = Time.unscaledTime;
            // Uses closer than 0.35 s apart are ignored.
            if (now - _lastUse < UseCooldown) return;
            _lastUse = now;
            // Marks the moment of use, so PocketSounds can pick the drink, eat or other sound when
            // the item is taken.
            _usedAt = now;
            ItemsUsed++;

            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.UseItem);
            w.U8((byte)k);
            _net.Send(w.Written);
        }

        public StructureKind Placing => Items.IsPlaceable(Held) ? Held : StructureKind.None;

        void Hold(StructureKind k)
        {
            // An Equip packet goes only on an actual change.
            if (Held == k) return;
            Held = k;
            SendEquip(k);
        }

        void SendEquip(StructureKind k)
        {
            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Equip);
            w.U8((byte)k);
            _net.Send(w.Written);
        }

        public void RequestRespawn(byte where)
        {
            // Living players cannot ask; the flag and time let the autopilot and screens avoid
            // asking again.
            if (Alive) return;
            RespawnRequested = true;
            _lastRespawnSent = Time.unscaledTime;

            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Respawn);
            w.U8(where);
            _net.Send(w.Written);
        }

        public void QuitGame()
        {
            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Disconnect);
            _net.Send(w.Written);
            Application.Quit();
        }

        const float BagReach = 2f;
        const float BagReachHeight = 1.5f;

        void FindBagInReach()
        {
            if (_world == null || !_world.Ready || !Alive) return;

            float px = _player.X, pz = _player.Z;
            float fwdX = Mathf.Sin(_player.Yaw), fwdZ = Mathf.Cos(_player.Yaw);
            // Starts from the loot score, so a bag must score better than the loot to replace it.
            float best = InReach != StructureKind.None ? _inReachScore : float.MaxValue;

            int cx = Mathf.Clamp((int)(px / StructureCell), 0, StructureDim - 1);
            int cz = Mathf.Clamp((int)(pz / StructureCell), 0, StructureDim - 1);
            for (int dz = Math.Max(0, cz - 1); dz <= Math.Min(StructureDim - 1, cz + 1); dz++)
                for (int dx = Math.Max(0, cx - 1); dx <= Math.Min(StructureDim - 1, cx + 1); dx++)
                {
                    if (!_cells.TryGetValue(dz * StructureDim + dx, out CellBuffer cb)) continue;
                    foreach (StructureState p in cb.Pieces)
                    {
                        if (p.Kind != StructureKind.Bag) continue;
                        if (Mathf.Abs(p.Y - _player.Y) > BagReachHeight) continue;

                        float ox = p.X - px, oz = p.Z - pz;
                        float dist = Mathf.Sqrt(ox * ox + oz * oz);
                        if (dist > BagReach) continue;

                        float score = dist + (1f - (ox * fwdX + oz * fwdZ) / Mathf.Max(dist, 0.01f)) * 0.5f;
                        if (score < best)
                        {
                            best = score;
                            InReach = StructureKind.Bag;
                            _inReachScore = score;
                        }
                    }
                }
        }

        /// <summary>
        /// The animal type of the dead body offered, or -1.
        /// </summary>
        public int BodyInReach { get; private set; } = -1;

        void FindBodyInReach()
        {
            BodyInReach = -1;
            if (_world == null || !_world.Ready || !Alive) return;

            float px = _player.X, pz = _player.Z;
            float fwdX = Mathf.Sin(_player.Yaw), fwdZ = Mathf.Cos(_player.Yaw);
            float best = InReach != StructureKind.None ? _inReachScore : float.MaxValue;

            foreach (RemoteEntity v in _views.Values)
            {
                // Only dead, built animals count as bodies.
                if (v.Kind != EntityKind.Animal || !v.Built || v.Health != 0) continue;

                Vector3 at = v.Root.transform.position;
                if (Mathf.Abs(at.y - _player.Y) > BagReachHeight) continue;

                float ox = at.x - px, oz = at.z - pz;
                float dist = Mathf.Sqrt(ox * ox + oz * oz);
                if (dist > BagReach) continue;

                float score = dist + (1f - (ox * fwdX + oz * fwdZ) / Mathf.Max(dist, 0.01f)) * 0.5f;
                if (score < best)
                {
                    best = score;
                    BodyInReach = v.Type;
                }
            }

            // A body in reach takes over from any loot or bag.
            if (BodyInReach >= 0) InReach = StructureKind.None;
        }

        void HandleGamePacket(PacketType type, ref PacketReader r)
        {
            switch (type)
            {
                case PacketType.Vitals:
                {
                    byte health = r.U8();
                    byte food = r.U8();
                    byte water = r.U8();
                    byte flags = r.U8();
                    if (!r.Ok) { Stats.BadPackets++; return; }

                    Vitals.Health = health;
                    Vitals.Food = food;
                    Vitals.Water = water;
                    Vitals.Flags = flags;
                    Vitals.Known = true;
                    // The infection byte is optional and read only when bytes remain.
                    if (r.Remaining > 0)
                    {
                        byte infection = r.U8();
                        if (r.Ok)
                        {
                            Vitals.Infection = infection;
                            Vitals.InfectionKnown = true;
                        }
                    }
                    VitalsReceived++;
                    return;
                }
                case PacketType.Weapon:
                {
                    byte held = r.U8();
                    byte rounds = r.U8();
                    byte flags = r.U8();
                    if (!r.Ok) { Stats.BadPackets++; return; }

                    // From now on the server decides what is held, and UpdatePlay stops clearing
                    // it locally.
                    _weaponKnown = true;
                    Held = (StructureKind)held;
                    RoundsLoaded = rounds;
                    Reloading = (flags & GamePackets.WeaponReloading) != 0;
                    return;
                }
                case PacketType.Hit:
                {
                    byte what = r.U8();
                    byte amount = r.U8();
                    if (!r.Ok) { Stats.BadPackets++; return; }

                    float now = Time.unscaledTime;
                    HitSound(what);
                    switch (what)
                    {
                        case HitWhat.YouHit:   // we hit something
                            Feedback.HitAt = now;
                            HitsLanded++;
                            return;
                        case HitWhat.YouKilled:   // we killed something
                            Feedback.KillAt = now;
                            HitsLanded++;
                            return;
                        case HitWhat.YouWereHit:   // we were hurt
                            Feedback.HurtAt = now;
                            Feedback.HurtAmount = amount;
                            HitsTaken++;
                            return;
                        case HitWhat.YouGathered:   // we gathered
                            Gathered(amount, now);
                            return;
                        default:
                            return;
                    }
                }
                default:
                    HandleLoopPacket(type, ref r);
                    return;
            }
        }

        /// <summary>The play screen: loading until we are in the world, then names, the readout and the hud.</summary>
        void DrawPlayGui()
        {
            if (!InWorld)
            {
                _hud.DrawLoading(this);
                return;
            }

            DrawNames();

            // The developer readout is drawn under the hud.
            if (DevReadout)
            {
                Hud.Draw(Stats, _player, _welcomed, Options);
            }

            _hud.Draw(this);

            // A click back into the game window takes the cursor again
            // while nothing is open over play.
            if (!Options.Autopilot && Alive && !ScreenOpen && !MenuOpen && Event.current.type == EventType.MouseDown)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        // ----- research, upgrades and raiding -----

        bool _blueprintsSeen;
        readonly HashSet<StructureKind> _blueprints = new HashSet<StructureKind>();
        readonly Dictionary<uint, float> _chargeTicks = new Dictionary<uint, float>();
        readonly List<uint> _chargesGone = new List<uint>();

        public int BenchKnown { get; private set; }
        public ICollection<StructureKind> Blueprints => _blueprints;
        public int BenchNear { get; private set; }
        public bool ResearchNear { get; private set; }
        public bool ResearchOpen { get; private set; }
        public bool UpgradeOpen { get; private set; }
        public StructureState UpgradePiece { get; private set; }
        public bool AimingAtPiece { get; private set; }
        public StructureState AimedPiece { get; private set; }

        public bool ScreenOpen => InventoryOpen || ClaimOpen || PieceListOpen || DetailsOpen || ResearchOpen || UpgradeOpen;

        void ReadBlueprints(ref PacketReader r)
        {
            int bench = r.U8();
            int count = r.U8();
            var known = new List<StructureKind>(count);
            for (int i = 0; i < count; i++) known.Add((StructureKind)r.U8());
            if (!r.Ok)
            {
                Stats.BadPackets++;
                return;
            }

            BenchKnown = bench;
            foreach (StructureKind k in known)
            {
                // A blueprint not seen before is announced only after the first list, so the
                // starting set is not announced.
                if (_blueprints.Add(k) && _blueprintsSeen)
                {
                    Say("You've learnt to make the " + ItemKinds.Name(k).ToLowerInvariant());
                    if (!Options.Autopilot) Audio.PlayFlat("research-done", 1f);
                }
            }
            // Each list is the whole set, so blueprints missing from it are dropped.
            _blueprints.IntersectWith(known);
            _blueprintsSeen = true;
        }

        public void OpenResearch()
        {
            ResearchOpen = true;
            if (!Options.Autopilot) Cursor.lockState = CursorLockMode.None;
        }

        public void CloseResearch()
        {
            ResearchOpen = false;
            LockIfNothingOpen();
        }

        public void Research(StructureKind item)
        {
            string why = Progression.CanResearch(item, Inventory, ResearchNear, _blueprints);
            if (why != null)
            {
                Say(why);
                return;
            }

            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Research);
            w.U8((byte)item);
            _net.Send(w.Written);
        }

        public void OpenUpgrade(in StructureState piece)
        {
            UpgradePiece = piece;
            UpgradeOpen = true;
            if (!Options.Autopilot) Cursor.lockState = CursorLockMode.None;
        }

        public void CloseUpgrade()
        {
            UpgradeOpen = false;
            LockIfNothingOpen();
        }

        void LockIfNothingOpen()
        {
            if (!Options.Autopilot && Alive && !ScreenOpen && !MenuOpen)
                Cursor.lockState = CursorLockMode.Locked;
        }

        public string UpgradeWhy(BuildTier to)
        {
            StructureState piece = UpgradePiece;
            return Progression.CanUpgrade(ref piece, to, BenchKnown, Inventory);
        }

        public void Upgrade(BuildTier to)
        {
            string why = UpgradeWhy(to);
            if (why != null)
            {
                Say(why);
                return;
            }

            var w = new PacketWriter(_sendBuffer);
            w.Header(PacketType.Upgrade);
            w.U32(UpgradePiece.Id);
            w.U8((byte)to);
            _net.Send(w.Written);
            CloseUpgrade();
        }

        public static bool Upgradable(in StructureState p)
        {
            if (!BuildKit.IsPiece(p.Kind)) return false;
            // Any tier above the current one, up to Metal, that the kind can take makes it
            // upgradable.
            for (BuildTier t = p.Tier + 1; t <= BuildTier.Metal; t++)
                if (Progression.CanTier(p.Kind, t)) return true;
            return false;
        }

        static bool IsSetCharge(StructureKind k)
        {
            return k == StructureKind.CrudeChargeSet || k == StructureKind.StrongChargeSet;
        }

        void UpdateRaid(float now)
        {
            if (_world == null || !_world.Ready) return;

            List<StructureState> near = NearPieces();
            // Bench and research bench presence come from the same nearby pieces each frame; the
            // research screen closes when there is no research bench or we die.
            BenchNear = Progression.WorkbenchNear(near, _player.X, _player.Y, _player.Z);
            ResearchNear = Progression.ResearchBenchNear(near, _player.X, _player.Y, _player.Z);
            if (ResearchOpen && (!ResearchNear || !Alive)) CloseResearch();

            AimingAtPiece = false;
            Terrain land = _world.Land;
            if (Alive && (Held == StructureKind.Hammer || Items.IsCharge(Held)) && land.Obstacles != null)
            {
                // The hammer aims at pieces up to 6 units away, a charge up to 3.
                float reach = Held == StructureKind.Hammer ? 6f : 3f;
                uint id = PieceAlongView(land, reach);
                if (id != 0)
                {
                    // The id found along the view must also be a building piece among the nearby
                    // ones.
                    foreach (StructureState p in near)
                        if (p.Id == id && BuildKit.IsPiece(p.Kind))
                        {
                            AimedPiece = p;
                            AimingAtPiece = true;
                            break;
                        }
                }
            }

            if (UpgradeOpen && (Held != StructureKind.Hammer || !Alive || !PieceNear(UpgradePiece.Id)))
                CloseUpgrade();

            // With a charge held and nothing else in reach, the prompt says whether it can be
            // stuck on.
            if (Alive && Items.IsCharge(Held) && InReach == StructureKind.None && BodyInReach < 0)
                Prompt = AimingAtPiece
                    ? Controls.KeyName(GameAction.Fire) + "  Stick the charge on"
                    : "Get right up to a wall or door to stick it on";

            _chargesGone.Clear();
            // Every known charge starts as gone and is struck off when seen below.
            foreach (uint id in _chargeTicks.Keys) _chargesGone.Add(id);

            foreach (StructureState p in near)
            {
                if (!IsSetCharge(p.Kind)) continue;
                _chargesGone.Remove(p.Id);

                Vector3 at = new Vector3(p.X, p.Y, p.Z);
                // A newly seen set charge plays its stick sound and ticks at once, then once a
                // second.
                if (!_chargeTicks.TryGetValue(p.Id, out float next))
                {
                    if (!Options.Autopilot) Audio.Play("charge-stick", at, 1f);
                    next = now;
                }
                if (now >= next)
                {
                    if (!Options.Autopilot) Audio.Play("charge-tick", at, 1f);
                    next = now + 1f;
                }
                _chargeTicks[p.Id] = next;
            }

            // Charges no longer among the nearby pieces stop ticking.
            foreach (uint id in _chargesGone) _chargeTicks.Remove(id);
        }

        uint PieceAlongView(Terrain land, float reach)
        {
            Vector3 eye = _cam.transform.position;
            Vector3 fwd = _cam.transform.forward;
            // Starts 0.2 ahead, so the eye's own position is skipped. Ground or a solid other than
            // a piece ends the search with nothing found.
            for (float d = 0.2f; d <= reach; d += 0.1f)
            {
                Vector3 p = eye + fwd * d;
                if (p.y <= land.Height(p.x, p.z)) return 0;
                uint id = land.Obstacles.PieceAt(p.x, p.z, p.y);
                if (id != 0) return id;
                if (land.Obstacles.BlocksStatic(p.x, p.z, p.y)) return 0;
            }
            return 0;
        }

        // ----- sounds -----

        const float WalkStride = 1.5f;
        const float SprintStride = 2.1f;
        const float StepsHeardWithin = 25f;
        const int StepsFromAtMost = 8;
        const float CallsWithin = 60f;
        float _ownStride;
        bool _soundPackets;
        bool _wasReloading;
        float _lastStepX, _lastStepZ;
        int _lastRounds = -1;
        float _lastSwing = -10f;
        float _gatheredAt = -10f;
        readonly Dictionary<uint, Heard> _heard = new Dictionary<uint, Heard>();
        readonly List<uint> _heardGone = new List<uint>();
        readonly List<StructureKind> _making = new List<StructureKind>();

        void ReadSound(ref PacketReader r)
        {
            var kind = (SoundKind)r.U8();
            float x = Quant.Pos(r.U16());
            float z = Quant.Pos(r.U16());
            float y = Quant.Height(r.U16());
            uint source = r.U32();
            if (!r.Ok)
            {
                Stats.BadPackets++;
                return;
            }

            // Once any Sound packet arrives, the guessed shot sounds in UpdateSounds stop.
            _soundPackets = true;
            // Our own sounds play at the camera; others' play 1.2 above the sent position.
            Vector3 at = source == _myId && _cam != null ? _cam.transform.position : new Vector3(x, y + 1.2f, z);

            string clip;
            switch (kind)
            {
                case SoundKind.GunshotShotgun: clip = "gunshot-shotgun"; break;
                case SoundKind.GunshotPistol: clip = "gunshot-pistol"; break;
                case SoundKind.GunshotRifle: clip = "gunshot-rifle"; break;
                case SoundKind.GunshotAssault: clip = "gunshot-assault"; break;
                case SoundKind.GunshotSmg: clip = "gunshot-smg"; break;
                case SoundKind.GunshotRevolver: clip = "gunshot-revolver"; break;
                case SoundKind.Explosion: clip = "explosion"; break;
                case SoundKind.ExplosionSmall: clip = "explosion-small"; break;
                case SoundKind.MeleeHit: clip = "melee-hit"; break;
                case SoundKind.MeleeHitPiece: clip = "melee-hit-piece"; break;
                case SoundKind.PieceBreak: clip = "piece-break"; break;
                default: clip = null; break;
            }
            if (clip != null) Audio.Play(clip, at, 1f);
        }

        void UpdateSounds(float now, float dt)
        {
            if (Options.Autopilot || _world == null || !_world.Ready) return;

            Terrain land = _world.Land;
            Vector3 eye = _cam.transform.position;

            // Footsteps by distance walked. A jump of 3 units or more in a frame is not counted,
            // and over 6 units a second counts as sprinting. At 4 units a second a step plays
            // every 1.5 units, about every 0.375 s.
            if (Alive && !_player.Crouching)
            {
                float moved = new Vector2(_player.X - _lastStepX, _player.Z - _lastStepZ).magnitude;
                if (moved < 3f) _ownStride += moved;
                bool sprinting = moved / Mathf.Max(dt, 0.001f) > 6f;
                if (_ownStride >= (sprinting ? SprintStride : WalkStride))
                {
                    _ownStride = 0f;
                    Audio.Play(Footstep(land, _player.X, _player.Y, _player.Z),
                        new Vector3(_player.X, _player.Y, _player.Z), sprinting ? 1f : 0.75f);
                }
            }
            _lastStepX = _player.X;
            _lastStepZ = _player.Z;

            if (Items.AmmoFor(Held) != StructureKind.None && _weaponKnown)
            {
                // Without Sound packets, a drop in loaded rounds outside a reload is taken as a
                // shot.
                if (!_soundPackets && _lastRounds > 0 && RoundsLoaded < _lastRounds && !Reloading)
                    Audio.Play(Held == StructureKind.Shotgun ? "gunshot-shotgun" : "gunshot-pistol", eye, 1f);
                if (Reloading && !_wasReloading) Audio.Play("reload", eye, 1f);
                _lastRounds = RoundsLoaded;
            }
            else
            {
                _lastRounds = -1;
            }
            _wasReloading = Reloading;

            // A Fire press with a non-gun in hand while playing swings, at most every 0.6 s.
            if (Alive && !Building && !MenuOpen && !InventoryOpen && Cursor.lockState == CursorLockMode.Locked
                && Items.AmmoFor(Held) == StructureKind.None && Controls.Pressed(GameAction.Fire) && now - _lastSwing > 0.6f)
            {
                _lastSwing = now;
                Audio.Play("melee-swing", eye, 1f);
            }

            int stepping = 0;
            foreach (RemoteEntity v in _views.Values)
            {
                if (!v.Built) continue;

                if (!_heard.TryGetValue(v.Id, out Heard h))
                {
                    // First calls come 2 to 15 s after a body is first heard, so a crowd does not
                    // call together.
                    h = new Heard { Health = v.Health, NextCall = now + Random.Range(2f, 15f) };
                    _heard[v.Id] = h;
                }

                Vector3 at = v.Root.transform.position;
                float d = (at - eye).sqrMagnitude;

                // A drop from living to dead within CallsWithin plays a death sound by kind.
                if (h.Health > 0 && v.Health == 0 && d < CallsWithin * CallsWithin)
                    Audio.Play(v.Kind == EntityKind.Zombie ? "zombie-die"
                             : v.Kind == EntityKind.Animal ? "animal-die" : "player-death",
                             at + Vector3.up, 1f);
                h.Health = v.Health;

                if (v.Health == 0 || v.Asleep) continue;

                // Steps are heard from at most eight non-animal bodies within 25 units, the first
                // eight met in the views, not the nearest.
                if (d < StepsHeardWithin * StepsHeardWithin && stepping < StepsFromAtMost && v.Kind != EntityKind.Animal)
                {
                    stepping++;
                    float speed = v.DrawnVelocity.magnitude;
                    h.Stride += speed * dt;
                    if (speed > 0.5f && h.Stride >= (speed > 6f ? SprintStride : WalkStride))
                    {
                        h.Stride = 0f;
                        Audio.Play(Footstep(land, at.x, at.y, at.z), at, speed > 6f ? 1f : 0.75f);
                    }
                }

                if (d < CallsWithin * CallsWithin && now >= h.NextCall)
                {
                    string call = Call(v);
                    if (call != null) Audio.Play(call, at + Vector3.up * 1.4f, 1f);
                    // Zombies call every 6 to 18 s, others every 12 to 40 s.
                    h.NextCall = now + (v.Kind == EntityKind.Zombie ? Random.Range(6f, 18f) : Random.Range(12f, 40f));
                }
            }

            // Forgets bodies whose views have expired.
            _heardGone.Clear();
            foreach (uint id in _heard.Keys)
                if (!_views.ContainsKey(id)) _heardGone.Add(id);
            foreach (uint id in _heardGone) _heard.Remove(id);
        }

        static string Call(RemoteEntity v)
        {
            if (v.Kind == EntityKind.Zombie) return "zombie-groan";
            if (v.Kind != EntityKind.Animal) return null;

            // Faster than 3 units a second counts as fleeing.
            bool fleeing = v.DrawnVelocity.sqrMagnitude > 9f;
            switch ((AnimalSpecies)v.Type)
            {
                case AnimalSpecies.Deer: return fleeing ? "deer-flee" : "deer-call";
                case AnimalSpecies.Boar: return "boar-grunt";
                case AnimalSpecies.Wolf: return fleeing ? "wolf-growl" : "wolf-howl";
                case AnimalSpecies.Bear: return fleeing ? "bear-roar" : null;
                case AnimalSpecies.Rabbit: return fleeing ? "rabbit-squeal" : null;
                default: return null;
            }
        }

        static string Footstep(Terrain land, float x, float y, float z)
        {
            if (land == null) return "footstep-grass";

            if (land.Obstacles != null)
            {
                // A piece just under the feet sounds as wood; standing over 0.3 above the ground,
                // or inside a building, sounds as a floor.
                if (land.Obstacles.PieceAt(x, z, y - 0.1f) != 0) return "footstep-wood";
                if (y > land.Height(x, z) + 0.3f || land.Obstacles.InsideBuilding(x, z, 0f)) return "footstep-floor";
            }

            if (land.Cover == null) return "footstep-grass";

            switch (land.Cover.Main(x, z))
            {
                case CoverKind.Heather:
                case CoverKind.Gorse:
                case CoverKind.Bracken:
                    return "footstep-heather";
                case CoverKind.Rushes: return "footstep-wet";
                case CoverKind.Earth: return "footstep-earth";
                case CoverKind.Stone: return "footstep-stone";
                default: return "footstep-grass";
            }
        }

        void HitSound(byte what)
        {
            if (Options.Autopilot) return;

            switch (what)
            {
                case HitWhat.YouHit:
                    Audio.PlayFlat("hit-marker", 1f);
                    return;
                case HitWhat.YouKilled:
                    Audio.PlayFlat("hit-kill", 1f);
                    return;
                case HitWhat.YouWereHit:
                {
                    Vector3 me = new Vector3(_player.X, _player.Y, _player.Z);
                    Audio.Play("hurt", me + Vector3.up * 1.5f, 1f);

                    // The nearest attacker in reach makes its attack sound.
                    RemoteEntity attacker = null;
                    // Only zombies and animals within 3.2 units can be the attacker, and the
                    // nearest wins.
                    float best = 3.2f * 3.2f;
                    foreach (RemoteEntity v in _views.Values)
                    {
                        if (!v.Built || v.Health == 0) continue;
                        if (v.Kind != EntityKind.Zombie && v.Kind != EntityKind.Animal) continue;
                        float d = (v.Root.transform.position - me).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            attacker = v;
                        }
                    }
                    if (attacker == null) return;

                    string clip;
                    if (attacker.Kind == EntityKind.Zombie)
                    {
                        clip = "zombie-attack";
                    }
                    else
                    {
                        switch ((AnimalSpecies)attacker.Type)
                        {
                            case AnimalSpecies.Wolf: clip = "wolf-attack"; break;
                            case AnimalSpecies.Bear: clip = "bear-attack"; break;
                            case AnimalSpecies.Boar: clip = "boar-attack"; break;
                            default: clip = null; break;
                        }
                    }
                    if (clip != null)
                        Audio.Play(clip, attacker.Root.transform.position + Vector3.up * 1.2f, 1f);
                    return;
                }
                case HitWhat.YouGathered:
                    _gatheredAt = Time.unscaledTime;
                    return;
                default:
                    return;
            }
        }

        void PieceSound(in StructureState was, in StructureState now, bool added)
        {
            if (Options.Autopilot) return;

            Vector3 at = new Vector3(now.X, now.Y + 1f, now.Z);
            // An upgrade wins over a door change; only added pieces can sound as lighting a fire
            // or being placed.
            if (!added && now.Tier > was.Tier)
            {
                Audio.Play("build-upgrade", at, 1f);
                return;
            }
            if (!added && Pieces.IsDoor(was.Kind) && Pieces.IsDoor(now.Kind) && was.Kind != now.Kind)
            {
                Audio.Play(now.Kind == StructureKind.WoodDoorOpen ? "door-open" : "door-shut", at, 1f);
                return;
            }
            if (added && now.Kind == StructureKind.CampfireLit)
            {
                Audio.Play("fire-light", at, 1f);
                return;
            }
            if (added && BuildKit.IsPiece(now.Kind) && now.Kind != StructureKind.Campfire)
                Audio.Play("build-place", at, 1f);
        }

        void PocketSounds(ushort[] before)
        {
            // The first Inventory plays nothing, matching the gains.
            if (Options.Autopilot || !_inventorySeen) return;

            float now = Time.unscaledTime;
            Vector3 eye = _cam.transform.position;
            bool pickedUp = false;

            for (int i = 0; i < Inventory.Length; i++)
            {
                var kind = (StructureKind)(byte)((byte)ItemKinds.FirstLoot + i);
                if (Inventory[i] > before[i])
                {
                    // An item we asked to craft plays the finished sound once and is struck off. A
                    // wood, stone or herbs gain within 1 s of a gather hit plays that gather
                    // sound. Any other gain plays one pickup sound.
                    int making = _making.IndexOf(kind);
                    if (making >= 0)
                    {
                        _making.RemoveAt(making);
                        Audio.PlayFlat("craft-done", 1f);
                    }
                    else if (now - _gatheredAt < 1f && kind == StructureKind.Wood) Audio.Play("gather-wood", eye, 1f);
                    else if (now - _gatheredAt < 1f && kind == StructureKind.Stone) Audio.Play("gather-stone", eye, 1f);
                    else if (now - _gatheredAt < 1f && kind == StructureKind.Herbs) Audio.Play("gather-herbs", eye, 1f);
                    else pickedUp = true;
                }
                else if (Inventory[i] < before[i] && now - _usedAt < 1.5f && Items.IsUsable(kind))
                {
                    string clip;
                    switch (Net.Items.Get(kind).Use)
                    {
                        case ItemUse.Drink: clip = "drink"; break;
                        case ItemUse.Eat: clip = "eat"; break;
                        default: clip = kind == StructureKind.Bandage ? "bandage" : "pills"; break;
                    }
                    Audio.Play(clip, eye, 1f);
                }
            }

            if (pickedUp) Audio.Play("item-pickup", eye, 1f);
        }

        sealed class CellBuffer
        {
            /// <summary>
            /// Version is the cell version being collected, Mask has one bit per part received,
            /// Parts is how many parts this version was split into.
            /// </summary>
            public uint Version;
            public ulong Mask;
            public int Parts;
            public readonly List<StructureState> Pieces = new List<StructureState>();
        }

        sealed class Heard
        {
            public float Stride;
            /// <summary>
            /// Starts at 255, read as living; UpdateSounds sets the real value when it creates the
            /// entry.
            /// </summary>
            public byte Health = 255;
            public float NextCall = -1f;
        }

        public struct BuildGhost
        {
            public bool Shown;
            public bool Ok;
            public StructureState Piece;
            /// <summary>
            /// Null when Ok; otherwise the first reason found, shown as a note on placing.
            /// </summary>
            public string Why;
        }
    }
}

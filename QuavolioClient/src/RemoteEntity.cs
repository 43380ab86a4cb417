using System;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client
{
    /// <summary>
    /// One entity from the server, as drawing sees it. Samples arrive at 30 Hz. Rendering draws
    /// a moment held back in the past, so it usually falls between two samples and is a blend.
    /// Extrapolation past the last sample only covers a late packet, and never runs more than
    /// two ticks ahead.
    /// </summary>
    public sealed class RemoteEntity
    {
        /// <summary>
        /// Holds the newest 16 samples, about half a second at 30 Hz. A full buffer drops its
        /// oldest sample to make room.
        /// </summary>
        const int Capacity = 16;

        public readonly uint Id;
        public readonly EntityKind Kind;
        public readonly byte Type;
        public GameObject Root { get; private set; }
        /// <summary>Whether Build has given this entity its scene object.</summary>
        public bool Built => Root != null;

        /// <summary>
        /// The five arrays are parallel: index i in each describes the same sample. Ticks strictly
        /// increase with the index.
        /// </summary>
        readonly uint[] _ticks = new uint[Capacity];
        readonly Vector3[] _pos = new Vector3[Capacity];
        readonly Vector3[] _vel = new Vector3[Capacity];
        readonly float[] _yaw = new float[Capacity];
        readonly byte[] _hp = new byte[Capacity];
        int _count;
        public float LastHeard;

        ZombieBody _zombie;
        AnimalBody _animal;
        SurvivorBody _survivor;
        public byte Health => _health;
        byte _health = 100;
        /// <summary>The survivor type byte that means lying asleep.</summary>
        const byte SleepingType = 1;

        public RemoteEntity(uint id, EntityKind kind, byte type) { Id = id; Kind = kind; Type = type; }

        public void Build(GameObject root)
        {
            Root = root;
            // The model is the root's first child.
            var body = root.transform.GetChild(0);
            if (Kind == EntityKind.Zombie) _zombie = ZombieBody.Attach(body, (int)Id, (ZombieType)Type);
            else if (Kind == EntityKind.Animal) _animal = AnimalBody.Attach(body, Id, Type);
            else if (Kind == EntityKind.Player) _survivor = SurvivorBody.Attach(body, Id, -1);
            // With a proper body attached, the stand-in meshes are hidden; their colliders stay.
            if (_zombie != null || _animal != null || _survivor != null)
                foreach (var r in body.GetComponentsInChildren<MeshRenderer>())
                    r.enabled = false;
        }

        // Command-line switches: -tracezombies logs the samples of the first moving zombies,
        // -fixeddelay turns the adaptive render delay off.
        static readonly bool Trace = Array.IndexOf(Environment.GetCommandLineArgs(), "-tracezombies") >= 0;
        static readonly bool FixedDelay = Array.IndexOf(Environment.GetCommandLineArgs(), "-fixeddelay") >= 0;
        static int _traceCount;
        bool _traced;
        int _traceLines;
        bool _posed;
        const float JumpSpeed = 20f;
        const float JumpMin = 2f;
        const float MaxAheadTicks = 2f;
        const float GroundSnap = 0.5f;
        float _shownYaw;
        Vector3 _lastDrawn;
        Vector3 _drawnVelocity;
        bool _drawn;
        float _extraDelay;
        /// <summary>Set from outside while the local player is dead; bodies then stop facing the camera.</summary>
        public static bool YouAreDead;
        public static int Extrapolating, Moving;

        /// <summary>
        /// With no samples yet, this is a point a million units out on x and z, not the origin.
        /// </summary>
        public Vector3 Newest => _count > 0 ? _pos[_count - 1] : new Vector3(1e6f, 0f, 1e6f);

        /// <summary>What a survivor is holding, as a structure kind; none while asleep.</summary>
        public StructureKind HeldKind { get; private set; }

        /// <summary>Lying asleep in a construction.</summary>
        public bool Asleep { get; private set; }

        /// <summary>
        /// LastHeard and the survivor's sleep and held state update even for a stale sample,
        /// because they are set before the tick check.
        /// </summary>
        public void AddSample(uint tick, in QState q, float now)
        {
            LastHeard = now;
            // A survivor's type byte says either that it is asleep or what it is holding.
            if (Kind == EntityKind.Player)
            {
                var asleep = q.Type == SleepingType;
                HeldKind = (StructureKind)(byte)(asleep ? 0 : q.Type);
                // A change in sleep clears _posed, so ShowHealth redoes the pose even when health
                // is unchanged.
                if (asleep != Asleep) { Asleep = asleep; _posed = false; }
            }
            var s = q.ToState(Id);
            // An equal or older tick is dropped. This keeps ticks strictly increasing, which the
            // search in Render and the span and gap divisions rely on.
            if (_count > 0 && tick <= _ticks[_count - 1]) return;     // a stale repeat
            // All five arrays must shift together, or their indices stop describing the same
            // sample.
            if (_count == Capacity)
            {
                Array.Copy(_ticks, 1, _ticks, 0, Capacity - 1);
                Array.Copy(_pos, 1, _pos, 0, Capacity - 1);
                Array.Copy(_vel, 1, _vel, 0, Capacity - 1);
                Array.Copy(_yaw, 1, _yaw, 0, Capacity - 1);
                Array.Copy(_hp, 1, _hp, 0, Capacity - 1);
                _count--;
            }
            _ticks[_count] = tick;
            _pos[_count] = new Vector3(s.X, s.Y, s.Z);
            // Vertical velocity is not kept.
            _vel[_count] = new Vector3(s.VX, 0f, s.VZ);
            // Converted to degrees once here, because Euler and LerpAngle work in degrees.
            _yaw[_count] = s.Yaw * Mathf.Rad2Deg;
            _hp[_count] = s.Health;
            _count++;

            if (Trace && Kind == EntityKind.Zombie)
            {
                // Traces at most three zombies: the first ones seen moving faster than 1 unit/s,
                // with 400 lines each.
                if (!_traced && _traceCount < 3 && (s.VX * s.VX + s.VZ * s.VZ) > 1f) { _traced = true; _traceCount++; }
                if (_traced && _traceLines++ < 400)
                    Debug.Log($"TRACE {Id} t{tick} now {now:F3} p {s.X:F3} {s.Z:F3} v {s.VX:F2} {s.VZ:F2} yaw {s.Yaw * Mathf.Rad2Deg:F1}");
            }
        }

        void ShowHealth(byte health)
        {
            // Skips the work when health is unchanged and the body is already posed. _posed forces
            // the first call through.
            if (health == _health && _posed) return;
            _health = health;
            _posed = true;
            // A scene body has no dying to play, so a corpse lies down on the ground instead.
            if (_zombie == null && _animal == null && _survivor == null)
                Root.transform.GetChild(0).localRotation =
                    _health == 0 || Asleep ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
        }

        /// <summary>
        /// Needs i &gt;= 1. With samples 3 ticks apart (0.1 s), a move counts as a jump above 2
        /// units. With 1 tick apart, the 2-unit minimum governs, since 20 × 1/30 is only about
        /// 0.67.
        /// </summary>
        bool Jumped(int i)
        {
            float apart = Vector3.Distance(_pos[i - 1], _pos[i]);
            float gap = (_ticks[i] - _ticks[i - 1]) * Protocol.TickSeconds;
            return apart > JumpMin && apart > JumpSpeed * gap;
        }

        public Vector3 DrawnVelocity => _drawnVelocity;

        /// <summary>
        /// Returns a delay in ticks. Gaps of 30 ticks or more, a second or longer, are ignored. A
        /// gap of 1 gives 0, a gap of 5 gives 2.5, and any gap of 9 or more gives the cap of 6.
        /// </summary>
        float WantedDelay()
        {
            // The widest gap between samples in the buffer: a packet lost costs nothing because
            // the one behind it still covers render time, and anything closer to late means
            // extrapolating - which is what this is here to avoid.
            uint gap = 1;
            for (int i = 1; i < _count; i++)
                if (_ticks[i] - _ticks[i - 1] > gap && _ticks[i] - _ticks[i - 1] < 30) gap = _ticks[i] - _ticks[i - 1];
            // gap - 3f is float arithmetic, so a gap of 1 gives -1.5 before clamping rather than
            // wrapping the uint.
            return Mathf.Clamp(gap - 3f + 0.5f, 0f, 6f);
        }

        /// <summary>
        /// renderTick is a fractional tick. This only ever adds to the static Extrapolating and
        /// Moving counters and never resets them.
        /// </summary>
        public void Render(float renderTick, Quavolio.Net.Terrain land)
        {
            if (_count == 0 || Root == null) return;
            float wanted = FixedDelay ? 0f : WantedDelay();
            if (!_drawn) _extraDelay = wanted;                       // first frame: no held-back past to chase
            else _extraDelay = Mathf.MoveTowards(_extraDelay, wanted,
                Time.deltaTime * (wanted > _extraDelay ? 3f : 1f));   // a growing delay catches up at 3 ticks a second, a shrinking one at 1
            renderTick -= _extraDelay;
            Vector3 p, v;
            float y;
            // Before the oldest sample, the body holds still at it.
            if (renderTick <= _ticks[0]) { p = _pos[0]; v = _vel[0]; y = _yaw[0]; ShowHealth(_hp[0]); }
            else if (renderTick >= _ticks[_count - 1])
            {
                // Past the newest sample: keep moving on the velocity it left behind, but
                // never for longer than two ticks.
                float ahead = Mathf.Min(renderTick - _ticks[_count - 1], MaxAheadTicks) * Protocol.TickSeconds;
                // With a single sample, the server's velocity is used as it is.
                Vector3 extrapolated = _vel[_count - 1];
                if (_count > 1)
                {
                    // The velocity the last two samples' positions show, a tick being 1/30 s.
                    float last = (_ticks[_count - 1] - _ticks[_count - 2]) * Protocol.TickSeconds;
                    extrapolated = (_pos[_count - 1] - _pos[_count - 2]) / last;
                    extrapolated.y = 0f;
                    // Anything over 20 units/s matches the jump speed and is not extrapolated.
                    if (extrapolated.sqrMagnitude > 400f) extrapolated = Vector3.zero;
                }
                p = _pos[_count - 1] + extrapolated * ahead;
                // Counted only when more than a quarter tick late and moving faster than 0.3
                // units/s (0.09 squared).
                if (renderTick > _ticks[_count - 1] + 0.25f && Kind == EntityKind.Zombie && extrapolated.sqrMagnitude > 0.09f) Extrapolating++;
                v = _vel[_count - 1];
                y = _yaw[_count - 1];
                ShowHealth(_hp[_count - 1]);
            }
            else
            {
                // Here renderTick lies strictly between the first and last ticks, so the search
                // stops at some b from 1 to _count - 1.
                int b = 1;
                while (_ticks[b] < renderTick) b++;
                float span = _ticks[b] - _ticks[b - 1];
                float t = span > 0 ? (renderTick - _ticks[b - 1]) / span : 0f;
                if (Jumped(b)) t = 0f;                                // a jump the server has made: no sliding across it
                p = Vector3.Lerp(_pos[b - 1], _pos[b], t);
                v = Vector3.Lerp(_vel[b - 1], _vel[b], t);
                y = Mathf.LerpAngle(_yaw[b - 1], _yaw[b], t);
                // Health comes from the earlier of the two samples.
                ShowHealth(_hp[b - 1]);
            }
            if (land != null)
            {
                // The height the terrain gives as support under the body.
                float snapTo = land.Support(p.x, p.z, p.y);
                // An animal standing on bare terrain is put on the ground as it is drawn instead.
                if (_animal != null && Mathf.Abs(snapTo - land.Height(p.x, p.z)) < 0.05f)
                    snapTo = FoliageField.DrawnGround(land, p.x, p.z);
                // Snapped only when already close to it.
                if (Mathf.Abs(snapTo - p.y) < GroundSnap) p.y = snapTo;
            }
            // Only zombies and animals ease their heading. With a 0.15 s time constant, about 63%
            // of a turn shows after 0.15 s.
            if (_zombie != null || _animal != null)
            {
                // The heading is eased too, so a body doesn't snap round each time its direction changes.
                if (_drawn) { _shownYaw = Mathf.LerpAngle(_shownYaw, y, 1f - Mathf.Exp(-Time.deltaTime / 0.15f)); y = _shownYaw; }
                else _shownYaw = y;
            }
            Root.transform.SetPositionAndRotation(p, Quaternion.Euler(0f, y, 0f));
            if (Kind == EntityKind.Zombie && v.sqrMagnitude > 0.09f) Moving++;

            // With a delay held back the sample velocity is a snapshot past, so the animation is driven
            // by where this body actually got to relative to where it was a frame ago.
            float dt = Time.deltaTime;
            // On the first frame there is no previous position, so the sample velocity seeds the
            // drawn velocity.
            if (_drawn && dt > 0f)
            {
                Vector3 drawn = (p - _lastDrawn) / dt;
                drawn.y = 0f;
                // A frame step over 30 units/s, such as a jump, is left out of the smoothing
                // rather than spiking the animation.
                if (drawn.sqrMagnitude < 900f)
                    _drawnVelocity = Vector3.Lerp(_drawnVelocity, drawn, 1f - Mathf.Exp(-dt / 0.3f));
            }
            else _drawnVelocity = new Vector3(v.x, 0f, v.z);
            // Recorded after ground snapping, so the next drawn velocity includes it.
            _lastDrawn = p;
            _drawn = true;

            if (_survivor != null)
            {
                var cam = Camera.main;
                Vector3 eye = cam != null ? cam.transform.position : p;
                _survivor.Update(_drawnVelocity, y, _health, Asleep, HeldKind, eye);
            }
            if (_zombie != null || _animal != null)
            {
                // A dead player has no camera to face onto.
                var cam = Camera.main;
                // With no camera, or while the local player is dead, the target is far away.
                Vector3 eye = cam != null && !YouAreDead
                    ? cam.transform.position
                    : new Vector3(1e6f, 0f, 1e6f);
                // The target is put at the body's height, so only the horizontal direction to it
                // differs.
                eye.y = p.y;
                _zombie?.Update(_drawnVelocity, _health, eye);
                _animal?.Update(_drawnVelocity, _health, eye);
            }
        }
    }
}

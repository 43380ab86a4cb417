using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using Quavolio.Net;

namespace Quavolio.Client
{
    /// <summary>
    /// The zombie's body on the client: a humanoid model placed under the entity's pivot and
    /// animated from its ground speed, its health and how close the local player is.
    /// </summary>
    public sealed class ZombieBody
    {
        const float WalkSpeed = 0.15f;
        const float WalkUntil = 0.08f;   // lower gate on the way down, so a stopping body does not strobe
        const float SlowestCycle = 0.5f;
        const float FastestCycle = 2.2f;
        const float Reach = 1.7f;
        const float Blend = 0.25f;

        // One controller for every zombie.
        static UnityEngine.RuntimeAnimatorController _controller;
        static bool _loaded;
        readonly Animator _animator;
        readonly Transform _root;    // the body model's transform
        readonly string _walk;
        readonly string _death;
        string _playing;
        readonly float _phase;   // a cycle starts somewhere, not in lockstep
        float _pending;          // paused frames for the animator to catch up on, all at once
        float _armsWeight;
        // Clip name -> metres the body walks per loop of it, read from Zombie/strides.
        static Dictionary<string, float> _strides;
        SkinnedMeshRenderer[] _skins;
        int _band = -1;              // detail tier, so a layer changes once on the way down

        ZombieBody(Animator animator, Transform root, int seed)
        {
            _animator = animator;
            _root = root;
            // The seed picks the walk variant so a horde is not one walk on parade.
            var variant = ((uint)(seed * unchecked((int)2654435761)) >> 16 & 1) == 1;
            _walk = variant ? "Walk1" : "Walk";
            // Both deaths play; the seed picks one per body so a horde doesn't fall together.
            _death = ((uint)(seed * 40503) >> 8) % 2 == 0 ? "DeathBack" : "DeathForward";
            // Fractional multiples of 0.618 spread neighbouring seeds apart: seeds 1, 2 and 3 give
            // 0.618, 0.236 and 0.854.
            _phase = Mathf.Repeat(seed * 0.6180339f, 1f);
        }

        public static ZombieBody? Attach(Transform pivot, int seed, ZombieType kind = ZombieType.Shambler)
        {
            var index = (int)kind;
            // The flag is set before loading, so a missing asset is not retried and later calls
            // see the same nulls.
            if (!_loaded)
            {
                _loaded = true;
                for (var i = 0; i < Types.Length; i++)
                {
                    var address = $"Zombie_{Types[i]}";
                    _models[i] = Resources.Load<GameObject>($"Art/{address}/{address}");
                    _mats[i] = Resources.Load<Material>($"Art/{address}/{address}_Mat");
                }
                _controller = Resources.Load<RuntimeAnimatorController>("Zombie/Zombie");
                if (_controller == null) Debug.LogWarning("Zombie animation controller missing");
            }
            // An unknown byte becomes a walker rather than a body at the world origin.
            if (index < 0 || index >= Types.Length || _models[index] == null || _mats[index] == null) index = 0;
            // Returns null when even the Shambler fallback or the controller did not load.
            if (_models[index] == null || _mats[index] == null || _controller == null) return null;

            var body = Object.Instantiate(_models[index], pivot, false);
            body.name = $"Zombie body ({Types[index]})";
            foreach (var r in body.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                r.sharedMaterial = _mats[index];
                r.updateWhenOffscreen = false;
            }
            var animator = body.GetComponentInChildren<Animator>();
            // A body without a humanoid avatar is destroyed and reported as null, like a missing
            // model.
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman)
            {
                Debug.LogWarning($"Zombie {Types[index]} has no humanoid rig");
                Object.Destroy(body);
                return null;
            }
            animator.runtimeAnimatorController = _controller;
            // Position comes from the pivot, not from the clips.
            animator.applyRootMotion = false;
            // Off: the body advances the animator itself in Update.
            animator.enabled = false;
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            var self = new ZombieBody(animator, body.transform, seed);
            self._skins = body.GetComponentsInChildren<SkinnedMeshRenderer>();
            var lod = body.GetComponentInChildren<LODGroup>();
            if (lod != null)
            {
                // Thresholds in screen heights, set here so every zombie model switches detail alike.
                var lods = lod.GetLODs();
                // Groups with any other number of levels keep their own thresholds.
                if (lods.Length == 3)
                {
                    lods[0].screenRelativeTransitionHeight = 0.064f;
                    lods[1].screenRelativeTransitionHeight = 0.018f;
                    lods[2].screenRelativeTransitionHeight = 0.003f;
                    lod.SetLODs(lods);
                }
            }
            // Start idling at the body's own point in the cycle.
            animator.Play("Idle", 0, seed * 0.6180339f % 1f);
            self._playing = "Idle";
            return self;
        }

        /// <summary>Pin the body on a state for a preview. Halts the tick-driven cross-fade.</summary>
        public void Hold(string state)
        {
            _animator.speed = 1f;
            _animator.Play(state, 0, 0f);
            _playing = state;
        }

        /// <summary>The body's animator.</summary>
        public Animator Animator => _animator;

        /// <summary>
        /// Pick and pace the body's animation from its ground speed, its health and the local
        /// player's position.
        /// </summary>
        public void Update(Vector3 velocity, byte health, Vector3 you)
        {
            // State from velocity against the walk gate, with a margin on the way down so a
            // body that stops does not strobe.
            var ground = new Vector2(velocity.x, velocity.z).magnitude;
            // Only gaits have a stride, so this is true while a gait plays. A moving body keeps
            // walking down to 0.08 m/s, but a still one starts only above 0.15.
            bool walking = _playing is not null && Stride(_playing) > 0f;
            string state;
            if (health == 0) state = _death;
            else if (ground > (walking ? WalkUntil : WalkSpeed)) state = Gait(ground);
            else if ((you - _root.position).sqrMagnitude < Reach * Reach) state = "Attack";
            else state = "Idle";
            // If the clip has reached its end without returning to Idle, clear _playing so that
            // a subsequent Update() call with the same state will re-trigger Play().
            if (state == "Attack" && _playing == "Attack" && !_animator.IsInTransition(0))
            {
                if (_animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f)
                {
                    _playing = null;
                }
            }
            Play(state);
            // Foot speed equals ground speed by construction — each loop advances the pelvis
            // exactly its stride — so one division syncs the soles.
            var stride = Stride(state);
            // A 1.2 m stride at 1.5 m/s plays at 1.25. At 0.2 m/s the ratio of 0.17 is clamped to
            // 0.5. States with no stride play at 1.
            var toward = stride > 0f ? Mathf.Clamp(ground / stride, SlowestCycle, FastestCycle) : 1f;
            // This smoothing does not depend on frame rate: after 0.25 s the speed has closed
            // about 63% of the gap.
            _animator.speed = Mathf.Lerp(_animator.speed, toward, 1f - Mathf.Exp(-Time.deltaTime / Blend));
            // Clips whose name starts with H fade the arms layer in; all others fade it out.
            var armed = state.StartsWith("H") ? 1f : 0f;
            _armsWeight = Mathf.MoveTowards(_armsWeight, armed, Time.deltaTime / Blend);
            _animator.SetLayerWeight(1, _armsWeight);

            // Distant zombies update the animator less often and catch up the skipped time
            // in one step.
            _pending += Time.deltaTime;
            // This is the full 3D distance, unlike the ground speed.
            var toPlayerSq = (you - _root.position).sqrMagnitude;
            // Detail follows how close the body is: shadows only in the nearest band, fewer
            // bone weights further out.
            var band = toPlayerSq < 35f * 35f ? 0 : toPlayerSq < 80f * 80f ? 1 : 2;
            if (band != _band)
            {
                _band = band;
                foreach (var r in _skins)
                {
                    r.shadowCastingMode = band == 0 ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    r.quality = band switch { 1 => SkinQuality.Bone2, 0 => SkinQuality.Auto, _ => SkinQuality.Bone1 };
                }
            }
            // Under 40 m the animator steps every frame, then every 2nd and 4th frame, and beyond
            // 160 m every 8th.
            var every = toPlayerSq < 40f * 40f ? 1
                : toPlayerSq < 90f * 90f ? 2
                : toPlayerSq < 160f * 160f ? 4 : 8;
            // _slot offsets each body's frame count, so bodies sharing an interval step on
            // different frames. The 0.5 s cap forces a step when frames are long: every 8th frame
            // at 10 fps would otherwise wait 0.8 s.
            if ((Time.frameCount + _slot) % every == 0 || _pending > 0.5f)
            {
                // Advancing by the summed time keeps the clip in step with real time, however many
                // frames were skipped.
                _animator.Update(_pending);
                _pending = 0;
            }
        }

        /// <summary>Metres the body walks per loop of this clip, as listed in Zombie/strides.</summary>
        float Stride(string? state)
        {
            if (_strides is null)
            {
                _strides = new();
                var text = Resources.Load<TextAsset>("Zombie/strides");
                if (text != null)
                    foreach (var line in text.text.Split('\n'))
                    {
                        // Each line reads name=metres. Malformed lines and strides of 0.05 or less
                        // are dropped, and a repeated name keeps its last value.
                        var parts = line.Trim().Split('=');
                        if (parts.Length == 2 && float.TryParse(parts[1], NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var s) && s > 0.05f)
                            _strides[parts[0]] = s;
                    }
            }
            // Callers treat zero as "not a gait".
            return state is not null && _strides.TryGetValue(state, out var v) ? v : 0f;
        }

        /// <summary>The registered gait whose stride this ground speed closes in on.</summary>
        string Gait(float speed)
        {
            // Falls back to the walk when no gait has a stride.
            var best = _walk;
            var bestError = float.MaxValue;
            var current = float.MaxValue;
            // Gaits with no stride listed are skipped.
            foreach (var g in new[] { _walk, "HWalk", "HRun", "Run", "HSprint" })
            {
                var s = Stride(g);
                if (s <= 0f) continue;
                // The error is the log of speed over stride, so twice and half the stride both
                // score ln 2, about 0.69. 1.0 m/s on a 1.2 m stride scores 0.18.
                var error = Mathf.Abs(Mathf.Log(speed / s));
                if (g == _playing) current = error;
                if (error < bestError) { bestError = error; best = g; }
            }
            // Hysteresis: the playing gait is kept unless another fits the speed better by
            // more than 0.2 in log ratio.
            return current < bestError + 0.2f ? _playing! : best;
        }

        /// <summary>
        /// Fixed per body, from 0 to 996.
        /// </summary>
        int _slot => (int)(_phase * 997f);

        void Play(string state)
        {
            if (state == _playing) return;
            _playing = state;
            // Attack and death start from their beginning; loops start at the body's phase.
            var instant = state == "Attack" || state == _death;
            _animator.CrossFade(state, Blend, 0, instant ? 0 : _phase);
        }

        // The four bodies the server can put a zombie in, in the order of their type byte.
        static readonly string[] Types = new[] { "Shambler", "Walker", "Runner", "Brute" };
        /// <summary>
        /// Indexed by the type byte. A missing model or material falls back to index 0.
        /// </summary>
        static readonly GameObject?[] _models = new GameObject?[Types.Length];
        static readonly Material?[] _mats = new Material?[Types.Length];
    }
}

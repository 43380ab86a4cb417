using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client
{
    // A survivor's animated model: the legs pick a gait from speed and
    // direction, the hands from what is held or being done, and the
    // animator is ticked by hand, less often the further away it is.
    public sealed class SurvivorBody
    {
        // Entry and exit speeds per gait, so transient speeds near a
        // threshold don't flicker between states.
        const float WalkFrom = 0.25f, WalkUntil = 0.12f;
        /// <summary>
        /// Gaits are entered above the From speed and left below the lower Until speed. A walk
        /// starts above 0.25 and only stops below 0.12.
        /// </summary>
        const float RunFrom = 3.2f, RunUntil = 2.8f;
        const float SprintFrom = 6f, SprintUntil = 5.6f;
        /// <summary>
        /// Bounds on the playback rate set from the stride, as a multiple of normal speed.
        /// </summary>
        const float SlowestCycle = 0.6f;
        const float FastestCycle = 1.8f;
        const float Blend = 0.2f;

        static RuntimeAnimatorController _maleCtrl, _femaleCtrl;
        static bool _loaded;

        readonly Animator _animator;
        readonly Transform _root;
        readonly bool _female;
        readonly float _phase;
        SkinnedMeshRenderer[] _skins;
        string _legs, _arms;
        // The hand layer's weight, eased rather than snapped.
        float _armsWeight;
        /// <summary>
        /// Time gathered since the animator was last ticked by hand.
        /// </summary>
        float _pending;

        int _band = -1;                                 // distance ring, last seen in
        // A one-off for the hands that takes them over until it
        // finishes; the legs carry on.
        string _action;
        float _actionUntil;
        SurvivorBody(Animator animator, Transform root, bool female, uint seed)
        {
            _animator = animator;
            _root = root;
            _female = female;
            // A golden-ratio fraction of the seed spreads bodies over [0, 1): seed 1 gives 0.618,
            // seed 2 gives 0.236. It offsets cycle starts and tick frames.
            _phase = Mathf.Repeat(seed * 0.6180339f, 1f);
        }

        public Animator Animator { get { return _animator; } }

        public static int Kinds { get { if (!_loaded) Load(); return _kinds.Count; } }

        static readonly List<Kind> _kinds = new List<Kind>();
        struct Kind { public GameObject Model; public bool Female; }

        // Measured pace per state, one table for male and one for
        // female bodies.
        static readonly Dictionary<string, float>[] _strides = new Dictionary<string, float>[2];

        static void Load()
        {
            // Set first, so missing files are not looked for again on every call.
            _loaded = true;
            _maleCtrl = Resources.Load<RuntimeAnimatorController>("Survivors/Survivor_M");
            _femaleCtrl = Resources.Load<RuntimeAnimatorController>("Survivors/Survivor_F");
            var bodies = Resources.Load<TextAsset>("Survivors/bodies");
            if (bodies == null) return;
            foreach (var line in bodies.text.Split('\n'))
            {
                // Lines that are not exactly "name=sex" are skipped; any value but "F" counts as
                // male.
                var parts = line.Trim().Split('=');
                if (parts.Length != 2) continue;
                var model = Resources.Load<GameObject>("Survivors/" + parts[0] + "/" + parts[0]);
                if (model == null) continue;
                foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null && m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.18f);
                _kinds.Add(new Kind { Model = model, Female = parts[1].Trim() == "F" });
            }
            // Index 0 holds the male table and 1 the female. Strides of 0.05 or less are dropped
            // so the rate never divides by a tiny value. Parsing uses invariant culture.
            for (int i = 0; i < 2; i++)
            {
                _strides[i] = new Dictionary<string, float>();
                var table = Resources.Load<TextAsset>(i == 0 ? "Survivors/strides_M" : "Survivors/strides_F");
                if (table == null) continue;
                foreach (var line in table.text.Split('\n'))
                {
                    var parts = line.Trim().Split('=');
                    if (parts.Length == 2 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                        && s > 0.05f)
                        _strides[i][parts[0]] = s;
                }
            }
        }

        float Stride(string state)
        { return state != null && _strides[_female ? 1 : 0].TryGetValue(state, out var s) ? s : 0f; }

        // Shotguns and the two-handed range of kinds take the
        // two-handed hold, everything else the one-handed.
        static bool TwoHanded(StructureKind k)
        { return k == StructureKind.Shotgun || (byte)k >= 104 && (byte)k < 116; }

        public static SurvivorBody Attach(Transform pivot, uint id, int which = -1)
        {
            if (!_loaded) Load();
            if (_kinds.Count == 0) return null;
            // A chosen model where one is asked for, else one seeded
            // from the id.
            Kind kind = _kinds[which >= 0 ? which % _kinds.Count : (int)((id * 2654435761u >> 8) % (uint)_kinds.Count)];
            var ctrl = kind.Female ? _femaleCtrl : _maleCtrl;
            if (ctrl == null) return null;

            var go = UnityEngine.Object.Instantiate(kind.Model, pivot, false);
            go.name = "Survivor body (" + kind.Model.name + ")";
            var animator = go.GetComponentInChildren<Animator>();
            // Only humanoid rigs are used; anything else is destroyed and no body is returned.
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman)
            {
                Debug.LogWarning("Survivor " + kind.Model.name + " has no humanoid rig");
                UnityEngine.Object.Destroy(go);
                return null;
            }
            animator.runtimeAnimatorController = ctrl;
            animator.applyRootMotion = false;
            // Disabled so that Update alone advances it, at its own rate.
            animator.enabled = false;                       // ticked by hand
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            var body = new SurvivorBody(animator, go.transform, kind.Female, id);
            body._skins = go.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var skin in body._skins) skin.updateWhenOffscreen = false;
            animator.Play("Idle", 0, body._phase);          // stands at once, not glides in
            animator.Play("Free", 1, 0f);                   // and the free hand too
            body._legs = "Idle";
            body._arms = "Free";
            return body;
        }

        public void Act(string action, float seconds = 0.9f)
        { _action = action; _actionUntil = Time.time + seconds; _arms = null; }

        public void Update(Vector3 velocity, float yawDegrees, byte health, bool asleep, StructureKind held, Vector3 you)
        {
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            float yaw = yawDegrees * Mathf.Deg2Rad;         // degrees clockwise from +z
            // Velocity split into the body's facing and its right. Facing 90 degrees and moving
            // (2, 0, 0) gives forward 2, right 0.
            float forward = velocity.x * Mathf.Sin(yaw) + velocity.z * Mathf.Cos(yaw);
            float right = velocity.x * Mathf.Cos(yaw) - velocity.z * Mathf.Sin(yaw);

            string state;
            // A sleeping body lies in the death pose.
            if (health == 0 || asleep) state = "Death";
            else
            {   // Each gait is left at a lower speed than it is entered.
                bool moving = _legs != "Idle" && _legs != "Death";
                bool running = _legs.StartsWith("Run") || _legs == "Sprint";
                bool fast = _legs == "Sprint";
                if (speed < (moving ? WalkUntil : WalkFrom)) state = "Idle";
                else
                {
                    // Forward or back wins unless sideways speed is more than 1.25 times as large.
                    // Forward 1 and right 1.2 still reads as "F".
                    string dir = Mathf.Abs(forward) >= Mathf.Abs(right) * 0.8f
                        ? (forward >= 0f ? "F" : "B") : (right >= 0f ? "R" : "L");
                    // Sprinting only forwards.
                    if (dir == "F" && speed > (fast ? SprintUntil : SprintFrom)) state = "Sprint";
                    else state = (speed > (running ? RunUntil : RunFrom) ? "Run" : "Walk") + dir;
                }
            }
            if (state != _legs)
            {
                bool death = state == "Death";
                // Death starts from its first frame; gaits start at the body's own phase.
                _animator.CrossFade(state, Blend, 0, death ? 0f : _phase);
                _legs = state;
            }
            // The cycle rate follows the measured stride where there is one.
            float stride = Stride(state), step = stride > 0f ? Mathf.Clamp(speed / stride, SlowestCycle, FastestCycle) : 1f;
            // Eased with a 0.25 s time constant, the same at any frame rate.
            _animator.speed = Mathf.Lerp(_animator.speed, step, 1f - Mathf.Exp(-Time.deltaTime / 0.25f));

            string body = "Free";
            if (health > 0 && !asleep)
            {
                if (_action != null && Time.time < _actionUntil) body = _action;
                else
                {
                    _action = null;
                    // A held item plays its carry, except while sprinting.
                    if (held != StructureKind.None && state != "Sprint")
                        body = TwoHanded(held) ? "Hold2H" : "Hold1H";
                }
            }
            if (body != _arms)
            {
                _animator.CrossFade(body, Blend, 1, 0f);
                _arms = body;
            }
            const float ArmsFade = 0.2f;
            // The hand layer fades fully in or out over 0.2 s.
            _armsWeight = Mathf.MoveTowards(_armsWeight, body == "Free" ? 0f : 1f, Time.deltaTime / ArmsFade);
            _animator.SetLayerWeight(1, _armsWeight);

            // Distance rings: shadows and skinning quality drop further out.
            float sqr = (you - _root.position).sqrMagnitude;
            // Squared distances avoid a square root. Ring 0 is within 35 units, ring 1 within 80,
            // ring 2 beyond.
            int band = sqr < 35f * 35f ? 0 : sqr < 80f * 80f ? 1 : 2;
            if (band != _band)
            {
                _band = band;
                foreach (var skin in _skins)
                {
                    skin.shadowCastingMode = band == 0 ? UnityEngine.Rendering.ShadowCastingMode.On
                        : UnityEngine.Rendering.ShadowCastingMode.Off;
                    skin.quality = band == 0 ? SkinQuality.Auto
                        : band == 1 ? SkinQuality.Bone2 : SkinQuality.Bone1;
                }
            }

            // Sampling is ticked less often the further away the body is.
            int interval = sqr < 40f * 40f ? 1 : sqr < 90f * 90f ? 2 : sqr < 160f * 160f ? 4 : 8;
            _pending += Time.deltaTime;
            // The phase staggers bodies across frames. All gathered time is passed on, so no
            // animation time is lost. No body waits more than 0.5 s.
            if ((Time.frameCount + (int)(_phase * 997f)) % interval == 0 || _pending > 0.5f)
            { _animator.Update(_pending); _pending = 0f; }
            if (asleep && _legs == "Death") _animator.speed = 1f;   // pose at rest
        }

        /// <summary>
        /// Only the renderers are switched; Update still ticks the animator.
        /// </summary>
        public void SetVisible(bool on)
        { foreach (var skin in _skins) skin.enabled = on; }
    }
}

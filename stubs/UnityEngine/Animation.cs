// Stand-in for the engine's animation API (Animator and its state types, controllers, avatars): no
// clips ship, so an animator only keeps its current state per layer and advances its time.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>When an animator is updated while off screen.</summary>
    public enum AnimatorCullingMode { CullUpdateTransforms }

    /// <summary>Bones of a humanoid rig.</summary>
    public enum HumanBodyBones { Hips }

    /// <summary>An animation state machine asset.</summary>
    public class RuntimeAnimatorController : Object { }

    /// <summary>A rig description asset.</summary>
    public class Avatar : Object
    {
        /// <summary>Whether the rig is humanoid.</summary>
        public bool isHuman { get; internal set; }
    }

    /// <summary>An animation clip asset.</summary>
    public sealed class AnimationClip : Object { }

    /// <summary>A clip playing in a state.</summary>
    public struct AnimatorClipInfo
    {
        /// <summary>The clip.</summary>
        public AnimationClip clip { get; internal set; }
    }

    /// <summary>Where a layer is in its current state.</summary>
    public struct AnimatorStateInfo
    {
        internal int Hash;
        internal float Time;

        /// <summary>Whether the state loops; a stand-in state has no clip, so no.</summary>
        public bool loop => false;

        /// <summary>Time in the state, in clip lengths (a clip counts as one second long).</summary>
        public float normalizedTime => Time;

        /// <summary>Hash of the state's name.</summary>
        public int shortNameHash => Hash;

        /// <summary>Whether this is the named state.</summary>
        public bool IsName(string name) => Animator.StringToHash(name) == Hash;
    }

    /// <summary>Plays animation states; here it only keeps each layer's state and time.</summary>
    public class Animator : Behaviour
    {
        Dictionary<int, AnimatorStateInfo> _layers = new Dictionary<int, AnimatorStateInfo>();

        /// <summary>Kept only.</summary>
        public bool applyRootMotion { get; set; }
        /// <summary>The rig.</summary>
        public Avatar avatar { get; set; }
        /// <summary>Kept only.</summary>
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>The state machine.</summary>
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>Playback speed.</summary>
        public float speed { get; set; } = 1f;

        /// <summary>A number for a state name; the same name always gives the same number.</summary>
        public static int StringToHash(string name)
        {
            var b = Encoding.UTF8.GetBytes(name);
            return (int)ImageConversion.Crc32(b, 0, b.Length);
        }

        /// <summary>Moves a layer to a state at once (no blend here).</summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) =>
            CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset);

        /// <summary>Moves a layer to a state at once (no blend here).</summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) =>
            _layers[layer] = new AnimatorStateInfo { Hash = stateHashName, Time = normalizedTimeOffset };

        /// <summary>Puts a layer in a state at a time.</summary>
        public void Play(string stateName, int layer, float normalizedTime) =>
            _layers[layer] = new AnimatorStateInfo { Hash = StringToHash(stateName), Time = normalizedTime };

        /// <summary>Advances every layer's time by deltaTime times speed.</summary>
        public void Update(float deltaTime)
        {
            foreach (var k in new List<int>(_layers.Keys))
            {
                var s = _layers[k];
                s.Time += deltaTime * speed;
                _layers[k] = s;
            }
        }

        /// <summary>The layer's current state.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _layers.TryGetValue(layerIndex, out var s) ? s : default;

        /// <summary>No clips here: empty.</summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        /// <summary>No rig here: null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        // A copy keeps its own states, apart from the original's.
        internal override Object CloneShallow()
        {
            var copy = (Animator)base.CloneShallow();
            copy._layers = new Dictionary<int, AnimatorStateInfo>(_layers);
            return copy;
        }

        /// <summary>Only an animator with a controller has states; any name is taken then.</summary>
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null;

        /// <summary>Never: changes of state are instant here.</summary>
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>Kept nowhere: layers are not blended here.</summary>
        public void SetLayerWeight(int layerIndex, float weight) { }
    }
}

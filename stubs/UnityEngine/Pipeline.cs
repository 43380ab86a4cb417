// Stand-in for the engine's render-pipeline API (UnityEngine.Rendering: enums, GPU readback, graphics
// settings, post-processing volumes), the GraphicsFormat enum and NativeArray: values are kept, and a
// GPU readback finishes at once with blank pixels.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    /// <summary>Where ambient light comes from.</summary>
    public enum AmbientMode { Trilight }

    /// <summary>Which faces are not drawn (0 is none, as the client's _Cull test expects).</summary>
    public enum CullMode { Off, Front, Back }

    /// <summary>Index width of a mesh.</summary>
    public enum IndexFormat { UInt16, UInt32 }

    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off, On }

    /// <summary>What a reflection probe clears to.</summary>
    public enum ReflectionProbeClearFlags { Skybox, SolidColor }

    /// <summary>Baked or realtime probe.</summary>
    public enum ReflectionProbeMode { Realtime }

    /// <summary>When a probe renders.</summary>
    public enum ReflectionProbeRefreshMode { ViaScripting }

    /// <summary>How a probe spreads its rendering over frames.</summary>
    public enum ReflectionProbeTimeSlicingMode { IndividualFaces }

    /// <summary>Reads textures back from the GPU; here the pixels are blank and ready at once.</summary>
    public static class AsyncGPUReadback
    {
        /// <summary>A finished request holding 4 blank bytes per pixel of the texture.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var r = new AsyncGPUReadbackRequest(new byte[src.width * src.height * 4]);
            callback?.Invoke(r);
            return r;
        }
    }

    /// <summary>A GPU readback; always done without error.</summary>
    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] _data;

        internal AsyncGPUReadbackRequest(byte[] data) { _data = data; }

        /// <summary>True: done at once.</summary>
        public bool done => true;

        /// <summary>False.</summary>
        public bool hasError => false;

        /// <summary>The pixel data as elements of T.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(_data).ToArray());
    }

    /// <summary>Base of render pipeline settings assets.</summary>
    public class RenderPipelineAsset : ScriptableObject { }

    /// <summary>Project graphics settings.</summary>
    public static class GraphicsSettings
    {
        static RenderPipelineAsset _pipeline;

        /// <summary>A URP asset, made on first use, whose settings are kept.</summary>
        public static RenderPipelineAsset currentRenderPipeline =>
            _pipeline != null ? _pipeline : _pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }

    /// <summary>A post-processing volume; kept only.</summary>
    public class Volume : MonoBehaviour
    {
        /// <summary>The profile, shared.</summary>
        public VolumeProfile sharedProfile;

        /// <summary>Whether it applies everywhere.</summary>
        public bool isGlobal { get; set; }
    }

    /// <summary>A set of post-processing effects.</summary>
    public sealed class VolumeProfile : ScriptableObject
    {
        /// <summary>A new effect of type T with its parameters made; the profile keeps nothing, as nothing is drawn.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent => CreateInstance<T>();
    }

    /// <summary>Base of post-processing effects.</summary>
    public class VolumeComponent : ScriptableObject
    {
        /// <summary>Whether the effect is on.</summary>
        public bool active { get; set; } = true;
    }

    /// <summary>Base of effect parameters.</summary>
    public abstract class VolumeParameter
    {
        /// <summary>Whether the value overrides the default.</summary>
        public bool overrideState;
    }

    /// <summary>An effect parameter holding a T.</summary>
    public class VolumeParameter<T> : VolumeParameter
    {
        /// <summary>The value.</summary>
        public T value;

        /// <summary>A parameter with a starting value.</summary>
        public VolumeParameter(T value) { this.value = value; }

        /// <summary>Sets the value and marks it as overriding.</summary>
        public void Override(T x) { overrideState = true; value = x; }
    }

    /// <summary>A number parameter.</summary>
    public class FloatParameter : VolumeParameter<float>
    {
        /// <summary>A parameter with a starting value.</summary>
        public FloatParameter(float value) : base(value) { }
    }

    /// <summary>A number parameter with a floor (not enforced here).</summary>
    public class MinFloatParameter : FloatParameter
    {
        /// <summary>A parameter with a starting value.</summary>
        public MinFloatParameter(float value) : base(value) { }
    }

    /// <summary>A number parameter with a range (not enforced here).</summary>
    public class ClampedFloatParameter : FloatParameter
    {
        /// <summary>A parameter with a starting value.</summary>
        public ClampedFloatParameter(float value) : base(value) { }
    }

    /// <summary>A true/false parameter.</summary>
    public class BoolParameter : VolumeParameter<bool>
    {
        /// <summary>A parameter with a starting value.</summary>
        public BoolParameter(bool value) : base(value) { }
    }

    /// <summary>A colour parameter.</summary>
    public class ColorParameter : VolumeParameter<Color>
    {
        /// <summary>A parameter with a starting value.</summary>
        public ColorParameter(Color value) : base(value) { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>Pixel formats.</summary>
    public enum GraphicsFormat { R8G8B8A8_SRGB }
}

namespace Unity.Collections
{
    /// <summary>An array of plain values, here backed by a managed array.</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] _items;

        internal NativeArray(T[] items) { _items = items; }

        /// <summary>A managed copy.</summary>
        public T[] ToArray() => (T[])_items.Clone();
    }
}

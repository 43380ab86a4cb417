// Stand-in for the engine's drawing API (Shader, Material, Graphics, GraphicsBuffer, ComputeShader,
// RenderSettings, QualitySettings, frame timing, frustum tests): values are kept where the client
// reads them back, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A shader, known by name only.</summary>
    public sealed class Shader : Object
    {
        /// <summary>False: nothing runs here, so the client takes its plain fallbacks.</summary>
        public bool isSupported => false;

        /// <summary>Answers any name with a shader of that name.</summary>
        public static Shader Find(string name) => new Shader { name = name };

        /// <summary>A number for a property name; the same name always gives the same number.</summary>
        public static int PropertyToID(string name) => Animator.StringToHash(name);

        /// <summary>No-op.</summary>
        public static void SetGlobalFloat(string name, float v) { }

        /// <summary>No-op.</summary>
        public static void SetGlobalTexture(string name, Texture t) { }

        /// <summary>No-op.</summary>
        public static void SetGlobalVector(string name, Vector4 v) { }
    }

    /// <summary>A shader with its properties: a bag of named values and keywords.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        /// <summary>A material for a shader, with no properties set.</summary>
        public Material(Shader shader) { this.shader = shader; }

        /// <summary>A copy of another material, properties and keywords included.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            enableInstancing = source.enableInstancing;
            foreach (var p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        /// <summary>The shader.</summary>
        public Shader shader { get; set; }

        /// <summary>The main colour (the Lit shader's _BaseColor).</summary>
        public Color color { get => GetColor("_BaseColor"); set => SetColor("_BaseColor", value); }

        /// <summary>Kept only.</summary>
        public bool enableInstancing { get; set; }

        /// <summary>Turns a keyword on.</summary>
        public void EnableKeyword(string k) => _keywords.Add(k);

        /// <summary>Whether a keyword is on.</summary>
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);

        /// <summary>Sets a colour.</summary>
        public void SetColor(string name, Color v) => _props[name] = v;

        /// <summary>Sets a number.</summary>
        public void SetFloat(string name, float v) => _props[name] = v;

        /// <summary>Sets a texture.</summary>
        public void SetTexture(string name, Texture v) => _props[name] = v;

        /// <summary>Sets a vector.</summary>
        public void SetVector(string name, Vector4 v) => _props[name] = v;

        /// <summary>The colour set under the name, or clear black.</summary>
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;

        /// <summary>The number set under the name, or 0.</summary>
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;

        /// <summary>The texture set under the name, or null.</summary>
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;

        /// <summary>Whether a colour was set under the name.</summary>
        public bool HasColor(string n) => _props.TryGetValue(n, out var v) && v is Color;

        /// <summary>Whether a number was set under the name.</summary>
        public bool HasFloat(string n) => _props.TryGetValue(n, out var v) && v is float;

        /// <summary>Whether a texture (perhaps null) was set under the name.</summary>
        public bool HasTexture(string n) => _props.TryGetValue(n, out var v) && (v is null || v is Texture);

        /// <summary>Whether anything was set under the name.</summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
    }

    /// <summary>Per-draw property overrides; nothing is drawn, so nothing is kept.</summary>
    public sealed class MaterialPropertyBlock
    {
        /// <summary>No-op.</summary>
        public void SetBuffer(string name, GraphicsBuffer b) { }

        /// <summary>No-op.</summary>
        public void SetFloat(string name, float v) { }
    }

    /// <summary>Draw calls: all no-ops.</summary>
    public static class Graphics
    {
        /// <summary>No-op.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }

        /// <summary>No-op.</summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }

        /// <summary>No-op.</summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) { }

        /// <summary>No-op.</summary>
        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0) { }

        /// <summary>No-op.</summary>
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }

        /// <summary>No-op.</summary>
        public static void RenderPrimitives(in RenderParams rparams, MeshTopology topology, int vertexCount, int instanceCount = 1) { }
    }

    /// <summary>How a draw's vertices make shapes.</summary>
    public enum MeshTopology { Triangles }

    /// <summary>Settings for one draw call.</summary>
    public struct RenderParams
    {
        /// <summary>Settings for drawing with a material.</summary>
        public RenderParams(Material mat)
        {
            material = mat;
            matProps = null;
            receiveShadows = true;
            shadowCastingMode = ShadowCastingMode.On;
            worldBounds = default;
        }

        /// <summary>The material.</summary>
        public Material material { get; set; }

        /// <summary>Property overrides.</summary>
        public MaterialPropertyBlock matProps { get; set; }

        /// <summary>Whether shadows fall on it.</summary>
        public bool receiveShadows { get; set; }

        /// <summary>Whether it casts shadows.</summary>
        public ShadowCastingMode shadowCastingMode { get; set; }

        /// <summary>Box for culling.</summary>
        public Bounds worldBounds { get; set; }
    }

    /// <summary>A GPU buffer; only its size is kept.</summary>
    public sealed class GraphicsBuffer
    {
        /// <summary>What a buffer is for.</summary>
        public enum Target { Structured, Append, IndirectArguments }

        /// <summary>Arguments of one indexed indirect draw: five numbers, 20 bytes, as the client's stride says.</summary>
        public struct IndirectDrawIndexedArgs
        {
            /// <summary>Indices per instance.</summary>
            public uint indexCountPerInstance;
            /// <summary>Instances to draw.</summary>
            public uint instanceCount;
            /// <summary>First index.</summary>
            public uint startIndex;
            /// <summary>Added to each index.</summary>
            public uint baseVertexIndex;
            /// <summary>First instance.</summary>
            public uint startInstance;
        }

        /// <summary>A buffer of count elements of stride bytes.</summary>
        public GraphicsBuffer(Target target, int count, int stride) { this.count = count; }

        /// <summary>Number of elements.</summary>
        public int count { get; }

        /// <summary>No-op.</summary>
        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes) { }

        /// <summary>No-op.</summary>
        public void Release() { }

        /// <summary>No-op.</summary>
        public void SetCounterValue(uint counterValue) { }

        /// <summary>No-op.</summary>
        public void SetData(Array data) { }

        /// <summary>No-op.</summary>
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) { }
    }

    /// <summary>A compute program; never run here.</summary>
    public sealed class ComputeShader : Object
    {
        /// <summary>Always kernel 0.</summary>
        public int FindKernel(string name) => 0;

        /// <summary>No-op.</summary>
        public void Dispatch(int kernelIndex, int x, int y, int z) { }

        /// <summary>No-op.</summary>
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) { }

        /// <summary>No-op.</summary>
        public void SetFloat(string name, float v) { }

        /// <summary>No-op.</summary>
        public void SetInt(string name, int v) { }

        /// <summary>No-op.</summary>
        public void SetVector(string name, Vector4 v) { }

        /// <summary>No-op.</summary>
        public void SetVectorArray(string name, Vector4[] v) { }
    }

    /// <summary>How fog thickens with distance.</summary>
    public enum FogMode { ExponentialSquared }

    /// <summary>Scene lighting and fog; kept only.</summary>
    public static class RenderSettings
    {
        /// <summary>Ambient colour from the sides.</summary>
        public static Color ambientEquatorColor { get; set; }
        /// <summary>Ambient colour from below.</summary>
        public static Color ambientGroundColor { get; set; }
        /// <summary>Ambient colour from above.</summary>
        public static Color ambientSkyColor { get; set; }
        /// <summary>Where ambient light comes from.</summary>
        public static AmbientMode ambientMode { get; set; }
        /// <summary>Whether there is fog.</summary>
        public static bool fog { get; set; }
        /// <summary>Fog colour.</summary>
        public static Color fogColor { get; set; }
        /// <summary>Fog density.</summary>
        public static float fogDensity { get; set; }
        /// <summary>Fog falloff.</summary>
        public static FogMode fogMode { get; set; }
        /// <summary>Sky material.</summary>
        public static Material skybox { get; set; }
        /// <summary>The sun light.</summary>
        public static Light sun { get; set; }
    }

    /// <summary>Quality settings; kept only.</summary>
    public static class QualitySettings
    {
        /// <summary>Scales LOD distances.</summary>
        public static float lodBias { get; set; } = 1f;
        /// <summary>Frames per vertical blank, 0 for none.</summary>
        public static int vSyncCount { get; set; }
    }

    /// <summary>Times of one frame, in milliseconds.</summary>
    public struct FrameTiming
    {
        /// <summary>Main thread time.</summary>
        public double cpuMainThreadFrameTime;
        /// <summary>GPU time.</summary>
        public double gpuFrameTime;
    }

    /// <summary>Frame timings; there are none here.</summary>
    public static class FrameTimingManager
    {
        /// <summary>No-op.</summary>
        public static void CaptureFrameTimings() { }

        /// <summary>Always 0: no timings were taken.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    /// <summary>Frustum tests; everything counts as in view.</summary>
    public static class GeometryUtility
    {
        /// <summary>Leaves the planes as they are.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) { }

        /// <summary>Always true.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => true;
    }
}

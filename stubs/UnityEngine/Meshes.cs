// Stand-in for the engine's mesh and renderer API (Mesh, CombineInstance, MeshFilter, Renderer and
// its kinds, LODGroup, colliders): meshes really keep their data, renderers keep their settings,
// nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Vertex and index data, kept in plain arrays; reading an array gives a copy.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        Vector2[] _uv = Array.Empty<Vector2>();
        // One index list per submesh.
        int[][] _subs = { Array.Empty<int>() };

        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        /// <summary>Vertex positions.</summary>
        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }

        /// <summary>Vertex normals; empty when the mesh has none.</summary>
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }

        /// <summary>Vertex tangents; empty when the mesh has none.</summary>
        public Vector4[] tangents { get => Copy(_tangents); set => _tangents = Copy(value); }

        /// <summary>First texture coordinates; empty when the mesh has none.</summary>
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }

        /// <summary>Every submesh's indices, one after another; setting makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subs) all.AddRange(s);
                return all.ToArray();
            }
            set => _subs = new[] { Copy(value) };
        }

        /// <summary>Number of submeshes.</summary>
        public int subMeshCount
        {
            get => _subs.Length;
            set
            {
                var old = _subs.Length;
                Array.Resize(ref _subs, value);
                for (var i = old; i < value; i++) _subs[i] = Array.Empty<int>();
            }
        }

        /// <summary>Local bounds, as set or as RecalculateBounds found them.</summary>
        public Bounds bounds { get; set; }

        /// <summary>Index width; kept only.</summary>
        public IndexFormat indexFormat { get; set; }

        /// <summary>Always true: the stand-in keeps every mesh's data.</summary>
        public bool isReadable => true;

        /// <summary>Position plus each of normals, tangents and uv that the mesh has.</summary>
        public int vertexAttributeCount => 1 + (_normals.Length > 0 ? 1 : 0) + (_tangents.Length > 0 ? 1 : 0) + (_uv.Length > 0 ? 1 : 0);

        /// <summary>Sets the vertex positions from a list.</summary>
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();

        /// <summary>Sets texture coordinates; only channel 0 is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }

        /// <summary>Sets one submesh's indices, adding submeshes up to it if needed.</summary>
        public void SetTriangles(List<int> t, int submesh)
        {
            if (submesh >= _subs.Length) subMeshCount = submesh + 1;
            _subs[submesh] = t.ToArray();
        }

        /// <summary>Number of indices in a submesh.</summary>
        public uint GetIndexCount(int submesh) => (uint)_subs[submesh].Length;

        /// <summary>Where a submesh's indices start in the whole index list.</summary>
        public uint GetIndexStart(int submesh)
        {
            var n = 0;
            for (var i = 0; i < submesh; i++) n += _subs[i].Length;
            return (uint)n;
        }

        /// <summary>Always 0: submesh indices here are absolute.</summary>
        public uint GetBaseVertex(int submesh) => 0;

        /// <summary>Bounds from the vertex positions.</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// <summary>Smooth normals: each vertex gets the area-weighted sum of its triangles' faces.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subs)
                for (var i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = _vertices[s[i]];
                    // Clockwise triangles seen from the front give a normal towards the viewer.
                    var f = Vector3.Cross(_vertices[s[i + 1]] - a, _vertices[s[i + 2]] - a);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (var i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Tangents along the direction u grows, from positions, normals and uv.</summary>
        public void RecalculateTangents()
        {
            var t = new Vector3[_vertices.Length];
            var b = new Vector3[_vertices.Length];
            if (_uv.Length == _vertices.Length)
                foreach (var s in _subs)
                    for (var i = 0; i + 2 < s.Length; i += 3)
                    {
                        int i0 = s[i], i1 = s[i + 1], i2 = s[i + 2];
                        Vector3 e1 = _vertices[i1] - _vertices[i0], e2 = _vertices[i2] - _vertices[i0];
                        Vector2 d1 = _uv[i1] - _uv[i0], d2 = _uv[i2] - _uv[i0];
                        var det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        var r = 1f / det;
                        var su = (e1 * d2.y - e2 * d1.y) * r;
                        var sv = (e2 * d1.x - e1 * d2.x) * r;
                        t[i0] += su; t[i1] += su; t[i2] += su;
                        b[i0] += sv; b[i1] += sv; b[i2] += sv;
                    }
            var o = new Vector4[t.Length];
            for (var i = 0; i < t.Length; i++)
            {
                var n = i < _normals.Length ? _normals[i] : Vector3.up;
                // Made square to the normal; a vertex without a usable uv gets any square direction.
                var d = t[i] - n * Vector3.Dot(n, t[i]);
                if (d.sqrMagnitude < 1e-12f) d = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward);
                d = d.normalized;
                o[i] = new Vector4(d.x, d.y, d.z, Vector3.Dot(Vector3.Cross(n, d), b[i]) < 0f ? -1f : 1f);
            }
            _tangents = o;
        }

        /// <summary>
        /// Replaces this mesh with the given meshes' chosen submeshes joined: all into one submesh
        /// when mergeSubMeshes, else one submesh each; useMatrices moves each by its transform.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            bool hasN = false, hasT = false, hasUv = false;
            foreach (var c in combine)
                if (c.mesh != null) { hasN |= c.mesh._normals.Length > 0; hasT |= c.mesh._tangents.Length > 0; hasUv |= c.mesh._uv.Length > 0; }
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var uv = new List<Vector2>();
            var subs = new List<int[]>(); var merged = new List<int>();
            foreach (var c in combine)
            {
                var m = c.mesh;
                if (m == null) continue;
                var first = v.Count;
                var x = c.transform;
                for (var i = 0; i < m._vertices.Length; i++)
                {
                    v.Add(useMatrices ? x.MultiplyPoint3x4(m._vertices[i]) : m._vertices[i]);
                    // Vertices from a mesh without an attribute that others have get zeros.
                    if (hasN) n.Add(i >= m._normals.Length ? Vector3.zero : useMatrices ? x.MultiplyVector(m._normals[i]).normalized : m._normals[i]);
                    if (hasT)
                    {
                        var g = i < m._tangents.Length ? m._tangents[i] : default;
                        Vector3 d = useMatrices ? x.MultiplyVector(g).normalized : (Vector3)g;
                        t.Add(new Vector4(d.x, d.y, d.z, g.w));
                    }
                    if (hasUv) uv.Add(i < m._uv.Length ? m._uv[i] : default);
                }
                var src = c.subMeshIndex < m._subs.Length ? m._subs[c.subMeshIndex] : Array.Empty<int>();
                var idx = new int[src.Length];
                for (var i = 0; i < src.Length; i++) idx[i] = src[i] + first;
                if (mergeSubMeshes) merged.AddRange(idx); else subs.Add(idx);
            }
            _vertices = v.ToArray(); _normals = n.ToArray(); _tangents = t.ToArray(); _uv = uv.ToArray();
            _subs = mergeSubMeshes ? new[] { merged.ToArray() } : subs.Count > 0 ? subs.ToArray() : new[] { Array.Empty<int>() };
            RecalculateBounds();
        }
    }

    /// <summary>One mesh part for Mesh.CombineMeshes.</summary>
    public struct CombineInstance
    {
        /// <summary>The mesh to take from.</summary>
        public Mesh mesh { get; set; }

        /// <summary>Which of its submeshes.</summary>
        public int subMeshIndex { get; set; }

        /// <summary>Where to put it, when the combine uses matrices.</summary>
        public Matrix4x4 transform { get; set; }
    }

    /// <summary>Holds the mesh a renderer on the same object shows.</summary>
    public sealed class MeshFilter : Component
    {
        /// <summary>The mesh, shared with anything else that uses it.</summary>
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws something; here it only keeps its materials and settings.</summary>
    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        bool _ownMaterial;

        /// <summary>Whether it would draw.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>Whether it would receive shadows.</summary>
        public bool receiveShadows { get; set; } = true;

        /// <summary>Whether it would cast shadows.</summary>
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>The first material.</summary>
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        /// <summary>All materials, one per submesh; reading gives a copy of the list.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>This renderer's own copy of its first material, made on first read.</summary>
        public Material material
        {
            get
            {
                if (!_ownMaterial && sharedMaterial != null)
                {
                    // A new array, since a copied renderer may share the old one.
                    _materials = (Material[])_materials.Clone();
                    _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" };
                    _ownMaterial = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        /// <summary>World-space box round the mesh on the same object (a point when there is none).</summary>
        public Bounds bounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                var m = f != null ? f.sharedMesh : null;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var local = m.bounds;
                var world = transform.localToWorldMatrix;
                var b = new Bounds(world.MultiplyPoint3x4(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var e = local.extents;
                    var corner = local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    b.Encapsulate(world.MultiplyPoint3x4(corner));
                }
                return b;
            }
        }
    }

    /// <summary>Renderer for a MeshFilter's mesh.</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>How many bones may move a skinned vertex.</summary>
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    /// <summary>Renderer for a skinned mesh; settings kept only.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>Skinning quality.</summary>
        public SkinQuality quality { get; set; }

        /// <summary>The bone the skin hangs from.</summary>
        public Transform rootBone { get; set; }

        /// <summary>Whether it would animate when off screen.</summary>
        public bool updateWhenOffscreen { get; set; }
    }

    /// <summary>One level of detail.</summary>
    public struct LOD
    {
        /// <summary>Screen height share below which the next level takes over.</summary>
        public float screenRelativeTransitionHeight;
    }

    /// <summary>Levels of detail; kept, never switched.</summary>
    public class LODGroup : Component
    {
        LOD[] _lods = Array.Empty<LOD>();

        /// <summary>A copy of the levels.</summary>
        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        /// <summary>Sets the levels.</summary>
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();

        /// <summary>Nothing to force: nothing is drawn.</summary>
        public void ForceLOD(int index) { }
    }

    /// <summary>A collider; the client only ever removes them.</summary>
    public class Collider : Component { }

    /// <summary>The collider a terrain object carries.</summary>
    public class TerrainCollider : Collider { }
}

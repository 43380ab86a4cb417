using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Quavolio.Net;
using Moor = Quavolio.Net.Moorland;

namespace Quavolio.Client;

/// Draws the moor: its undergrowth as gathered instances, in chunks so that
/// only the chunks within a kind's range of the camera are drawn.
public sealed partial class MoorRenderer : MonoBehaviour
{
    /// <summary>
    /// ChunkOf clamps to 256 chunks per axis, which covers 0 to 32768. Anything outside that,
    /// including negatives, falls into the edge chunks.
    /// </summary>
    private const float ChunkSize = 128;
    private const float WallRange = 900;
    private const float ScatterRange = 450;

    private static bool LoadLaidTree(string name, out Mesh mesh, out Material[] mats, out Matrix4x4 fit)
    {
        mesh = null; mats = null; fit = Matrix4x4.identity;
        var go = Resources.Load<GameObject>($"Store/{name}/{name}");
        if (go == null) return false;

        var lods = new SortedDictionary<int, List<MeshFilter>>();
        foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) continue;
            int i = f.name.LastIndexOf("LOD", System.StringComparison.OrdinalIgnoreCase);
            int n = 0;
            // A name without "LOD", or with a suffix that does not parse, counts as level 0.
            if (i >= 0) int.TryParse(f.name.Substring(i + 3), out n);
            if (!lods.TryGetValue(n, out var list))
                lods[n] = list = new List<MeshFilter>();
            list.Add(f);
        }
        if (lods.Count == 0) return false;
        // The second level where there is one; every part at that level is joined,
        // since some trees carry several renderers at one level.
        var all = new List<List<MeshFilter>>(lods.Values);
        // This takes the second level when there are two or more, otherwise the only one.
        if (!ForestRenderer.Join(go.transform, all[Mathf.Min(1, all.Count - 1)], out mesh, out mats))
            return false;

        // Height and base width come from the geometry: measure them, lie the
        // tree on the ground, rest it on its base width and scale it to unit
        // length. That makes scale one quantity instead of three.
        var v = mesh.vertices;
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (var p in v) { lo = Mathf.Min(lo, p.y); hi = Mathf.Max(hi, p.y); }
        float width = 0;
        // The width is measured only from points within 1.2 of the lowest point, as a radius from
        // the model's axis.
        foreach (var p in v)
            if (p.y < lo + 1.2f)
                width = Mathf.Max(width, new Vector2(p.x, p.z).magnitude);
        float height = Mathf.Max(hi - lo, 0.1f);
        // The width is kept between 0.1 and 1 after the 0.6 factor. In the fit below, the base
        // ends at x -0.5 and the top at x 0.5, lifted by 0.8 × width / height.
        width = Mathf.Clamp(width * 0.6f, 0.1f, 1f);

        // Base at the origin, turned on its side, centred along its length and
        // lifted by its base width, then scaled to unit length.
        fit = Matrix4x4.Scale(Vector3.one / height)
            * Matrix4x4.Translate(new Vector3(-height / 2, width * 0.8f, 0))
            * Matrix4x4.Rotate(Quaternion.Euler(0, 0, -90))
            * Matrix4x4.Translate(new Vector3(0, -lo, 0));
        return true;
    }

    /// Loads a store model and works out how to fit it: its bounds are measured
    /// rather than written down, so a new model's own size is the size it is
    /// drawn at, in whatever direction it happens to be pointing.
    private static bool LoadScanned(string name, bool log, out Mesh mesh, out Material[] mats, out Matrix4x4 fit)
    {
        mesh = null; mats = null; fit = Matrix4x4.identity;
        var go = Resources.Load<GameObject>($"Store/{name}/{name}");
        if (go == null) return false;

        // One mesh is enough to measure it: LOD0 where there is one, else the first.
        MeshFilter picked = null;
        foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) continue;
            bool best = f.name.EndsWith("LOD0", System.StringComparison.OrdinalIgnoreCase);
            // Take the first mesh that has geometry, but replace it with a LOD0 if one appears,
            // and stop there.
            if (picked == null || best) picked = f;
            if (best) break;
        }
        if (picked == null) return false;
        mesh = picked.sharedMesh;
        mats = picked.GetComponent<Renderer>().sharedMaterials;

        // The same box corners the engine uses, carried into the model's own
        // space, because a prefab's origin is not under its bounds.
        var m = go.transform.worldToLocalMatrix * picked.transform.localToWorldMatrix;
        var b = mesh.bounds;
        var lo = Vector3.positiveInfinity;
        var hi = Vector3.negativeInfinity;
        // Bits 0, 1 and 2 of c choose the sign on x, y and z, giving all eight box corners.
        for (int c = 0; c < 8; c++)
        {
            var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
            lo = Vector3.Min(lo, p);
            hi = Vector3.Max(hi, p);
        }
        var size = hi - lo;

        // A log is measured along its length, turned onto X if need be;
        // standing pieces keep theirs.
        var turn = Quaternion.identity;
        // A log is scaled to a unit box on every axis. A standing piece is scaled evenly by its
        // larger horizontal side, so a 2 × 3 × 4 (x, y, z) model comes out as 0.5 × 0.75 × 1.
        if (log && size.z > size.x)
        {
            turn = Quaternion.Euler(0, 90, 0);
            size = new Vector3(size.z, size.y, size.x);
        }
        float span = log ? size.x : Mathf.Max(size.x, size.z);
        // The bottom centre moves to the origin, so fitted models stand on the ground.
        var at = new Vector3((lo.x + hi.x) / 2, lo.y, (lo.z + hi.z) / 2);
        var scale = log
            ? new Vector3(1 / Mathf.Max(size.x, 0.01f), 1 / Mathf.Max(size.y, 0.01f), 1 / Mathf.Max(size.z, 0.01f))
            : Vector3.one / Mathf.Max(span, 0.01f);
        fit = Matrix4x4.Scale(scale) * Matrix4x4.Rotate(turn) * Matrix4x4.Translate(-at) * m;
        return true;
    }

    /// Builds the renderer for a placed moor under the given parent.
    public static MoorRenderer Create(Transform parent, Moor.Placed moor, Net.Terrain land)
    {
        var go = new GameObject("Moor");
        go.transform.SetParent(parent, false);
        var r = go.AddComponent<MoorRenderer>();
        r.Build(moor, land);
        return r;
    }

    private readonly List<Kind> _kinds = new();
    /// <summary>
    /// 1023 is the most instances Graphics.DrawMeshInstanced accepts in one call.
    /// </summary>
    private readonly Matrix4x4[] _batch = new Matrix4x4[1023];
    private Camera _cam;

    // The store models each kind of scatter may be drawn as.
    private static readonly Dictionary<ScatterKind, string[]> Scanned = new()
    {
        [ScatterKind.GorseA] = new[] { "Juniper_Bush_01_Var1", "Juniper_Bush_01_Var2", "Juniper_Bush_01_Var3", "Juniper_Bush_01_Var4" },
        [ScatterKind.GorseB] = new[] { "Juniper_Bush_01_Var5", "Juniper_Bush_01_Var2", "Bush_qilgY2_2x2x4", "RedBush_Var1" },
        [ScatterKind.ThornA] = new[] { "Broadleaf_Shrub_01_Var1", "Broadleaf_Shrub_01_Var2", "Broadleaf_Shrub_01_Var3", "TS_Bush_A", "EU_Bush01", "EU_Bush05" },
        [ScatterKind.ThornB] = new[] { "Broadleaf_Shrub_01_Var4", "Broadleaf_Shrub_01_Var5", "Broadleaf_Shrub_01_Var6", "Bush_qilgP2_6x6x4", "TS_Bush_B", "GreenBush_Var01", "EU_Bush02", "EU_Bush04" },
        [ScatterKind.FallenSpruce] = new[] { "PineDead_02", "PineDead_03" },
        [ScatterKind.FallenOak] = new[] { "PineDead_03", "PineDead_02" },
    };

    private sealed class Kind
    {
        public Mesh Mesh;
        public Material Material;
        /// For a model with several sub-meshes, one material per sub-mesh.
        public Material[] Materials;
        public int SubMesh;
        public float Range;
        public readonly Dictionary<int, List<Matrix4x4>> Chunks = new();
    }

    /// <summary>
    /// The key is z * 256 + x. Casting truncates toward zero before the clamp, so the chunk index
    /// never goes below 0.
    /// </summary>
    private static int ChunkOf(float x, float z) =>
        Mathf.Clamp((int)(z / ChunkSize), 0, 255) * 256 +
        Mathf.Clamp((int)(x / ChunkSize), 0, 255);

    private static Material Instanced(Material m)
    {
        if (m != null) m.enableInstancing = true;
        return m;
    }

    private Kind NewKind(Mesh mesh, Material mat, float range)
    {
        var k = new Kind { Mesh = mesh, Material = mat, Range = range };
        _kinds.Add(k);
        return k;
    }

    private static void Add(Kind k, float x, float z, Matrix4x4 m)
    {
        int c = ChunkOf(x, z);
        if (!k.Chunks.TryGetValue(c, out var list)) k.Chunks[c] = list = new List<Matrix4x4>();
        list.Add(m);
    }

    private static Mesh Mound()
    {
        var m = Resources.GetBuiltinResource<Mesh>("Sphere.fbx");
        var v = m.vertices;
        for (int i = 0; i < v.Length; i++)
            v[i] = new Vector3(v[i].x, Mathf.Max(v[i].y, -0.05f) + 0.05f, v[i].z);
        var mesh = new Mesh { vertices = v, triangles = m.triangles, normals = m.normals };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// The primitive cylinder stands along Y; this lays it along X at unit
    /// length, resting on the ground.
    private static Mesh Log()
    {
        var c = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
        var v = c.vertices;
        var n = c.normals;
        for (int i = 0; i < v.Length; i++)
        {
            // A quarter turn about Z (y to x, x to -y) lays the height-2 cylinder along X and keeps
            // its faces outward; halving makes it run from -0.5 to 0.5, and adding 0.5 puts its
            // underside at y 0.
            v[i] = new Vector3(v[i].y * 0.5f, -v[i].x + 0.5f, v[i].z);
            n[i] = new Vector3(n[i].y, -n[i].x, n[i].z);
        }
        var mesh = new Mesh { vertices = v, triangles = c.triangles, normals = n };
        mesh.RecalculateBounds();
        return mesh;
    }

    private void LateUpdate()
    {
        if (_cam == null) _cam = Camera.main;
        if (_cam == null) return;
        var o = _cam.transform.position;

        foreach (var k in _kinds)
        {
            if (k.Mesh == null || (k.Material == null && k.Materials == null)) continue;
            // The drawn area is a square of whole chunks, not a circle. For example, a range of
            // 900 gives 8 chunks each way, so 17 × 17 chunks.
            int span = Mathf.CeilToInt(k.Range / ChunkSize);
            int cx = Mathf.Clamp((int)(o.x / ChunkSize), 0, 255);
            int cz = Mathf.Clamp((int)(o.z / ChunkSize), 0, 255);
            for (int z = Mathf.Max(0, cz - span); z <= Mathf.Min(255, cz + span); z++)
            for (int x = Mathf.Max(0, cx - span); x <= Mathf.Min(255, cx + span); x++)
            {
                if (!k.Chunks.TryGetValue(z * 256 + x, out var list)) continue;
                // Each chunk is drawn in slices no larger than the batch array.
                for (int i = 0; i < list.Count; i += _batch.Length)
                {
                    int n = Mathf.Min(_batch.Length, list.Count - i);
                    list.CopyTo(i, _batch, 0, n);
                    // A model with several sub-meshes draws each with its own material.
                    if (k.Materials == null)
                    {
                        Graphics.DrawMeshInstanced(k.Mesh, k.SubMesh, k.Material, _batch, n,
                            null, ShadowCastingMode.On, true);
                    }
                    else
                    {
                        // Only sub-meshes that have a matching material are drawn.
                        for (int s = 0; s < k.Mesh.subMeshCount && s < k.Materials.Length; s++)
                        {
                            if (k.Materials[s] == null) continue;
                            Graphics.DrawMeshInstanced(k.Mesh, s, k.Materials[s], _batch, n,
                                null, ShadowCastingMode.On, true);
                        }
                    }
                }
            }
        }
    }
}

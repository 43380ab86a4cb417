using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Quavolio.Net;
using Terrain = Quavolio.Net.Terrain;
using Tree = Quavolio.Net.Tree;

namespace Quavolio.Client
{
    /// <summary>Draws the forest: handed to the foliage field on the GPU when it can take it,
    /// otherwise in instanced batches per chunk from the CPU.</summary>
    public sealed class ForestRenderer : MonoBehaviour
    {
        /// <summary>The hand-made models, loaded from Resources under Trees/.</summary>
        public static readonly string[] Art =
        {
            "Spruce_A", "Spruce_B", "Spruce_C", "Oak_A", "Oak_B", "Hawthorn_A", "Hawthorn_B",
        };
        static readonly string[] Species = { "Spruce", "Spruce", "Spruce", "Oak", "Oak", "Hawthorn", "Hawthorn" };
        /// <summary>The store packs tried for each kind, in order.</summary>
        internal static readonly string[][] Scanned =
        {
            new[] { "Pine_002_L", "Pine_002_M", "Pine_002_M2", "Pine_002_M3", "Pine_002_XL", "Pine_002_XXL" },
            new[] { "Pine_002_L", "Pine_002_M2", "Pine_002_XL", "Pine_005_01", "Pine_005_02" },
            new[] { "Pine_005_01", "Pine_005_02", "Pine_002_M3", "Pine_002_M", "PineDead_03" },
            new[] { "pine_006_01", "pine_006_02", "pine_006_03", "pine_006_04", "Pine_002_S2", "EU_OakBigTree01" },
            new[] { "pine_006_02", "pine_006_04", "Pine_002_S2", "Pine_005_02", "EU_OakBigTree01" },
            new[] { "PineDead_02", "pine_006_04", "PineDead_03" },
            new[] { "PineDead_02", "pine_006_02", "Pine_002_S2" },
        };
        /// <summary>How far a tree's crown leans in the wind, per kind.</summary>
        static readonly float[] Sway = { 0.014f, 0.014f, 0.014f, 0.007f, 0.007f, 0.004f, 0.004f };

        /// <summary>One tree at each of its three levels of detail: the mesh, its transform
        /// under the root, and its materials.</summary>
        internal sealed class Model
        {
            public Mesh[] Mesh = new Mesh[3];
            public Matrix4x4[] Local = new Matrix4x4[3];
            public Material[][] Mats = new Material[3][];
        }

        /// <summary>The trees in one square of the grid, per model.</summary>
        sealed class Chunk
        {
            public Bounds Bounds;
            public Vector3 Centre;
            public List<Matrix4x4>[] Trees;
            public Matrix4x4[][] Packed;
        }

        int[] _first, _variants, _kindOf;
        Model[] _models;

        const float ChunkSize = 64, Lod0Distance = 35, Lod1Distance = 110, DrawDistance = 1100;
        const int ChunkDim = 128, Batch = 1023;

        /// <summary>The grid the CPU path draws from; unused once the trees are on the GPU.</summary>
        Chunk[] _chunks;
        /// <summary>Instances queued at each level of detail, per model, this frame.</summary>
        int[,] _counts;
        readonly Matrix4x4[][,] _buffers = new Matrix4x4[3][,];

        /// <summary>The ground the trees stand on.</summary>
        Terrain _land;
        /// <summary>True once the trees have been handed to the foliage field; Update then
        /// draws nothing.</summary>
        bool _gpu;

        void Update()
        {
            // Falls back to any camera when none is tagged as main.
            Camera cam = Camera.main != null ? Camera.main : FindAnyObjectByType<Camera>();
            if (cam == null || _chunks == null || _gpu) return;
            _time = Time.time;
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 eye = cam.transform.position;

            // Only the counts are reset; the buffers keep their size from frame to frame.
            System.Array.Clear(_counts, 0, _counts.Length);
            DrawnLastFrame = 0;

            // 1100 / 64 rounds up to 18, so at most 37 × 37 chunks around the eye are visited.
            int reach = Mathf.CeilToInt(DrawDistance / ChunkSize);
            int cx = (int)(eye.x / ChunkSize), cz = (int)(eye.z / ChunkSize);
            for (int z = Mathf.Max(0, cz - reach); z <= Mathf.Min(ChunkDim - 1, cz + reach); z++)
            for (int x = Mathf.Max(0, cx - reach); x <= Mathf.Min(ChunkDim - 1, cx + reach); x++)
            {
                Chunk c = _chunks[z * ChunkDim + x];
                if (c == null) continue;
                float d = Mathf.Sqrt(c.Bounds.SqrDistance(eye));
                if (d > DrawDistance || !GeometryUtility.TestPlanesAABB(_planes, c.Bounds))
                    continue;
                for (int k = 0; k < ModelCount; k++)
                {
                    if (_models[k] == null) continue;
                    Matrix4x4[] all = c.Packed[k];
                    // The distance is to the nearest point of the chunk's box, so every tree in it
                    // is at least that far away. All of them can go to level 2 without a test per
                    // tree.
                    if (d > Lod1Distance)
                    {
                        for (int i = 0; i < all.Length; i++) Add(2, k, all[i]);
                        continue;
                    }
                    for (int i = 0; i < all.Length; i++)
                    {
                        Matrix4x4 m = all[i];
                        // m03, m13 and m23 hold the translation, which is the tree's foot.
                        float dx = m.m03 - eye.x, dy = m.m13 - eye.y, dz = m.m23 - eye.z;
                        float sqr = dx * dx + dy * dy + dz * dz;
                        // Squared distances avoid a square root: 35² = 1225 and 110² = 12100.
                        Add(sqr < Lod0Distance * Lod0Distance ? 0 : sqr < Lod1Distance * Lod1Distance ? 1 : 2, k, m);
                    }
                }
            }
            for (int lod = 0; lod < 3; lod++)
            for (int k = 0; k < ModelCount; k++)
                if (_counts[lod, k] > 0) Draw(lod, k, eye);
        }

        int ModelCount => _models.Length;
        public int DrawnLastFrame { get; private set; }

        /// <summary>Makes a child of parent that builds and draws the given trees.</summary>
        public static ForestRenderer Create(Transform parent, Tree[] trees, Terrain land)
        {
            var go = new GameObject("Forests");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<ForestRenderer>();
            r._land = land;
            r.Build(trees);
            return r;
        }

        /// <summary>Where a tree's foot goes: the lowest drawn ground at its root and at eight
        /// points around it, no higher than its own height, sunk a little by its scale.</summary>
        float Foot(Tree t)
        {
            if (_land == null)
                return t.Y;

            // The ground is sampled at the root and at eight points 45° apart (0.785 is about π/4)
            // on a circle of radius 1.6 × scale.
            float r = 1.6f * t.Scale, y = FoliageField.DrawnGround(_land, t.X, t.Z);
            for (int i = 0; i < 8; i++)
                y = Mathf.Min(y, FoliageField.DrawnGround(_land, t.X + Mathf.Cos(i * 0.785f) * r, t.Z + Mathf.Sin(i * 0.785f) * r));
            // The foot is never above the tree's own height, and is then sunk by 0.3 × scale.
            return Mathf.Min(y, t.Y) - 0.3f * t.Scale;
        }

        /// <summary>Each tree becomes part of a chunk's packed matrices once, here; Update
        /// draws out of those matrices. The model is chosen from the tree's position rather
        /// than its index.</summary>
        void Build(Tree[] trees)
        {
            var models = new List<Model>();
            var kindOf = new List<int>();
            _first = new int[Art.Length];
            _variants = new int[Art.Length];

            for (int k = 0; k < Art.Length; k++)
            {
                _first[k] = models.Count;
                foreach (string pack in Scanned[k])
                {
                    var prefab = Resources.Load<GameObject>("Store/" + pack + "/" + pack);
                    if (prefab != null && FromScanned(prefab, out var m))
                    {
                        models.Add(m);
                        kindOf.Add(k);
                    }
                }
                _variants[k] = models.Count - _first[k];
                // OwnModel can return null; that model slot then stays null and both drawing paths
                // skip it.
                if (_variants[k] <= 0)
                {
                    // No store pack found: fall back to the hand-made model.
                    var own = OwnModel(k);
                    models.Add(own);
                    kindOf.Add(k);
                    _variants[k] = 1;
                }
            }
            _models = models.ToArray();
            _kindOf = kindOf.ToArray();

            _chunks = new Chunk[ChunkDim * ChunkDim];
            foreach (Tree t in trees)
            {
                // Trees outside the 128 × 64 = 8192 unit grid are clamped into the edge chunks.
                int x = Mathf.Clamp((int)(t.X / ChunkSize), 0, ChunkDim - 1);
                int z = Mathf.Clamp((int)(t.Z / ChunkSize), 0, ChunkDim - 1);
                int i = z * ChunkDim + x;
                // Trees is indexed by model, not by kind, and sized to hold every model.
                Chunk c = _chunks[i] ?? (_chunks[i] = new Chunk { Trees = new List<Matrix4x4>[ModelCount] });

                // The variant comes from the tree's position.
                int k = (int)t.Kind;
                // Hashes the foot position rounded to steps of 1/7.3 units, so a tree keeps its
                // variant whatever order the trees arrive in. HandToGpu repeats this formula, and
                // the two must stay identical so both paths pick the same model. For example, with
                // _first[k] = 6, _variants[k] = 5 and h % 5 = 3, the tree uses model 9.
                uint h = (uint)(Mathf.RoundToInt(t.X * 7.3f) * 73856093 ^ Mathf.RoundToInt(t.Z * 7.3f) * 19349663);
                int model = _first[k] + (int)(h % (uint)_variants[k]);
                (c.Trees[model] ??= new List<Matrix4x4>())
                    .Add(Matrix4x4.TRS(new Vector3(t.X, Foot(t), t.Z),
                                       Quaternion.Euler(0, t.Yaw * Mathf.Rad2Deg, 0), Vector3.one * t.Scale));
            }

            int total = 0;
            for (int i = 0; i < _chunks.Length; i++)
            {
                Chunk c = _chunks[i];
                if (c == null) continue;
                c.Packed = new Matrix4x4[ModelCount][];
                // A chunk exists only once a tree has been added to it, so lo and hi are always
                // set by the loop below.
                float lo = float.MaxValue, hi = float.MinValue;
                for (int k = 0; k < ModelCount; k++)
                {
                    // Models with no trees here get an empty array, so Update can loop without
                    // null checks.
                    c.Packed[k] = c.Trees[k]?.ToArray() ?? System.Array.Empty<Matrix4x4>();
                    foreach (Matrix4x4 m in c.Packed[k]) { lo = Mathf.Min(lo, m.m13); hi = Mathf.Max(hi, m.m13); }
                    total += c.Packed[k].Length;
                }
                int x = i % ChunkDim, z = i / ChunkDim;
                c.Centre = new Vector3((x + .5f) * ChunkSize, (lo + hi) / 2, (z + .5f) * ChunkSize);
                // The box is 72 wide for a 64-wide square, which leaves 4 units on each side for
                // crowns that overhang. Vertically it spans from 4 below the lowest foot to 26
                // above the highest.
                c.Bounds = new Bounds(c.Centre + Vector3.up * 11, new Vector3(72, hi - lo + 30, 72));
            }
            // The width starts at zero, so the first Add at each level allocates 1024 slots.
            for (int lod = 0; lod < 3; lod++) _buffers[lod] = new Matrix4x4[ModelCount, 0];
            _counts = new int[3, ModelCount];
            Debug.Log($"Forest: {total} trees in {System.Array.FindAll(_chunks, x => x != null).Length} chunks, {ModelCount} tree models");

            HandToGpu(trees);
        }

        /// <summary>Hands the forest to the foliage field, which draws it on the GPU; once it
        /// has, Update draws nothing. Each tree goes over as two vectors: position and scale,
        /// then rotation.</summary>
        void HandToGpu(Tree[] trees)
        {
            FoliageField f = FoliageField.Instance;
            if (f == null || !f.Usable)
                return;

            var bases = new List<Vector4>[ModelCount];
            // Every model's levels are made before any goes over, so a pack with one unreadable
            // model is drawn wholly the old way and no model both ways.
            var made = new Mesh[ModelCount][];
            foreach (Tree t in trees)
            {
                int k = (int)t.Kind;
                uint h = (uint)(Mathf.RoundToInt(t.X * 7.3f) * 73856093 ^ Mathf.RoundToInt(t.Z * 7.3f) * 19349663);
                int model = _first[k] + (int)(h % (uint)_variants[k]);
                Quaternion r = Quaternion.Euler(0, t.Yaw * Mathf.Rad2Deg, 0);
                var list = bases[model] ?? (bases[model] = new List<Vector4>());
                // Two vectors per tree, in this order: position and scale, then rotation.
                list.Add(new Vector4(t.X, Foot(t), t.Z, t.Scale));
                list.Add(new Vector4(r.x, r.y, r.z, r.w));
            }

            for (int k = 0; k < ModelCount; k++)
            {
                Model m = _models[k];
                if (m == null || bases[k] == null)
                    continue;

                // Each level's mesh is baked into the root's space unless it already is there;
                // a level that repeats the one before shares its mesh.
                var parts = new Mesh[3];
                bool ready = true;
                for (int l = 0; l < 3; l++)
                {
                    if (m.Mesh[l] == null || !m.Mesh[l].isReadable) { ready = false; break; }
                    // Level meshes are baked into the root's space unless their transform is
                    // already identity.
                    parts[l] = l > 0 && m.Mesh[l] == m.Mesh[l - 1] && m.Local[l] == m.Local[l - 1]
                        ? parts[l - 1]
                        : m.Local[l] == Matrix4x4.identity ? m.Mesh[l] : FoliageField.Bake(m.Mesh[l], m.Local[l], 0);
                }
                if (!ready)     // a pack that shipped its meshes unreadable is drawn the old way
                {
                    Debug.LogWarning($"Tree model {k} can't go to the GPU, drawn the old way");
                    return;
                }
                made[k] = parts;
            }
            for (int k = 0; k < ModelCount; k++)
                // Sway is looked up by kind through _kindOf, because k here is a model index.
                if (made[k] != null) f.AddFixed($"tree {k}", made[k], _models[k].Mats, Lod0Distance, Lod1Distance, DrawDistance, Sway[_kindOf[k]], true, bases[k].ToArray());

            _gpu = true;
        }

        /// <summary>The hand-made model for one kind, whose children are named with an LOD0,
        /// LOD1 or LOD2 suffix, with its bark, leaf and impostor materials.</summary>
        static Model OwnModel(int k)
        {
            var art = Resources.Load<GameObject>("Trees/" + Art[k]);
            if (art == null) { Debug.LogWarning("Missing tree " + Art[k]); return null; }
            var bark = Resources.Load<Material>("Trees/" + Species[k] + "_Bark");
            var leaves = Resources.Load<Material>("Trees/" + Species[k] + "_Leaves");
            var impostorMat = Resources.Load<Material>("Trees/" + Art[k] + "_Impostor");
            var m = new Model();
            foreach (MeshFilter f in art.GetComponentsInChildren<MeshFilter>(true))
            {
                int lod = f.name.EndsWith("LOD0") ? 0 : f.name.EndsWith("LOD1") ? 1 : f.name.EndsWith("LOD2") ? 2 : -1;
                if (lod < 0) continue;
                m.Mesh[lod] = f.sharedMesh;
                // The child's transform is expressed in the prefab root's space.
                m.Local[lod] = art.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
                m.Mats[lod] = lod == 2 ? new[] { impostorMat } : new[] { bark, leaves };
            }
            // LOD1 may be absent. Draw skips a level that has no mesh.
            if (m.Mesh[0] == null || m.Mesh[2] == null)
            {
                Debug.LogWarning("Tree " + Art[k] + " is missing a level of detail");
                return null;
            }
            return m;
        }

        /// <summary>Reads a store pack's root. Every child with a mesh is grouped by the number
        /// after the last "LOD" in its name; the first, middle and last groups become the three
        /// levels of detail. A group of one mesh is used as it stands, with its transform;
        /// a larger group is joined into one mesh in the root's space.</summary>
        internal static bool FromScanned(GameObject root, out Model m)
        {
            m = new Model();
            var clusters = new SortedDictionary<int, List<MeshFilter>>();
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                int i = f.name.LastIndexOf("LOD", StringComparison.OrdinalIgnoreCase);
                if (i < 0 || !int.TryParse(f.name.Substring(i + 3), out int lod)) continue;
                (clusters.TryGetValue(lod, out var list) ? list : clusters[lod] = new List<MeshFilter>()).Add(f);
            }
            if (clusters.Count == 0)
            {
                // No LOD names: every mesh goes into one group.
                var all = new List<MeshFilter>();
                foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
                    if (f.sharedMesh != null) all.Add(f);
                if (all.Count == 0) return false;
                clusters[0] = all;
            }

            var order = new List<List<MeshFilter>>(clusters.Values);
            // Picks the first, middle and last groups. With four groups this is 0, 2 and 3; with
            // two it is 0, 1 and 1; with one group all three levels share it.
            var levels = new[] { order[0], order[order.Count / 2], order[order.Count - 1] };
            for (int l = 0; l < 3; l++)
            {
                // Groups are compared by reference, so a repeated group shares the mesh of the
                // level before.
                if (l > 0 && levels[l] == levels[l - 1])
                {
                    m.Mesh[l] = m.Mesh[l - 1]; m.Local[l] = m.Local[l - 1]; m.Mats[l] = m.Mats[l - 1];
                }
                else if (levels[l].Count == 1)
                {
                    MeshFilter f = levels[l][0];
                    m.Mesh[l] = f.sharedMesh; m.Local[l] = root.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
                    m.Mats[l] = f.GetComponent<Renderer>().sharedMaterials;
                }
                else if (!Join(root.transform, levels[l], out m.Mesh[l], out m.Mats[l])) return false;
                else m.Local[l] = Matrix4x4.identity;
            }
            return true;
        }

        /// <summary>Joins the parts into one mesh in the root's space, one submesh per material,
        /// in the order the materials are first met.</summary>
        internal static bool Join(Transform root, List<MeshFilter> parts, out Mesh mesh, out Material[] mats)
        {
            mesh = null; mats = null;
            var groups = new Dictionary<Material, List<CombineInstance>>();
            var keep = new List<Material>();
            foreach (MeshFilter f in parts)
            {
                if (!f.sharedMesh.isReadable)
                {
                    Debug.LogWarning("Tree part " + f.name + " isn't readable");
                    return false;
                }
                Material[] own = f.GetComponent<Renderer>().sharedMaterials;
                Matrix4x4 local = root.worldToLocalMatrix * f.transform.localToWorldMatrix;
                for (int s = 0; s < f.sharedMesh.subMeshCount; s++)
                {
                    // Submeshes beyond the renderer's material list reuse its last material; parts
                    // with a null material are dropped.
                    Material mat = own[Mathf.Min(s, own.Length - 1)];
                    if (mat == null) continue;
                    if (!groups.TryGetValue(mat, out var g)) { groups[mat] = g = new List<CombineInstance>(); keep.Add(mat); }
                    g.Add(new CombineInstance { mesh = f.sharedMesh, subMeshIndex = s, transform = local });
                }
            }
            var combines = new CombineInstance[keep.Count];
            for (int i = 0; i < keep.Count; i++)
            {
                // 32-bit indices let a joined mesh go past 65535 vertices.
                var sub = new Mesh { indexFormat = IndexFormat.UInt32 };
                // First merges all parts of one material into a single submesh. The second combine
                // then keeps each material as its own submesh, in the same order as mats.
                sub.CombineMeshes(groups[keep[i]].ToArray(), mergeSubMeshes: true, useMatrices: true);
                combines[i] = new CombineInstance { mesh = sub, transform = Matrix4x4.identity };
            }
            mesh = new Mesh { indexFormat = IndexFormat.UInt32, name = root.name + " joined" };
            mesh.CombineMeshes(combines, mergeSubMeshes: false, useMatrices: false);
            // The per-material meshes are copied into the joined one, and go.
            foreach (var c in combines) Destroy(c.mesh);
            mesh.RecalculateBounds();
            mats = keep.ToArray();
            return true;
        }

        // The time of the current frame, for the wind.
        float _time;

        /// <summary>Queues one tree at a level of detail, with its crown leaned by the wind.</summary>
        void Add(int lod, int k, Matrix4x4 m)
        {
            Matrix4x4[,] dst = _buffers[lod];
            int n = _counts[lod, k];
            if (n >= dst.GetLength(1))
            {
                // A 2D array can't grow in place. This doubles its width, with a minimum of 1024,
                // and copies only the instances already queued for each model.
                var bigger = new Matrix4x4[ModelCount, Mathf.Max(1024, dst.GetLength(1) * 2)];
                for (int kk = 0; kk < ModelCount; kk++)
                    for (int i = 0; i < _counts[lod, kk]; i++) bigger[kk, i] = dst[kk, i];
                _buffers[lod] = dst = bigger;
            }
            // Places the level's mesh under the tree's root before the wind is applied.
            Matrix4x4 a = m * _models[k].Local[lod];

            // A gust travelling across the ground, scaled by the kind's Sway.
            const float DomainScale = 0.09f, Cross = 0.29f;
            // pc is the position along the x = z diagonal, so each gust travels that way. g ranges
            // from 0.1 to 1.0, and leaf ranges from 0.06 to 0.1 times the kind's Sway.
            float pc = m.m03 * 0.7071f + m.m23 * 0.7071f,
                  g = 0.55f + 0.45f * Mathf.Sin(pc * DomainScale - _time * 1.3f);
            float leaf = Sway[_kindOf[k]] * g * (0.8f + 0.2f * Mathf.Sin(_time * 1.9f + m.m03 * 0.37f + m.m23 * Cross));
            // The lean is split evenly between x and z, so the crown bends along the same diagonal
            // the gust travels.
            float hx = leaf * 0.7071f, hz = leaf * 0.7071f, y0 = m.m13;

            // Shear x and z by height, so the foot stays put and only the crown leans.
            a.m00 += hx * a.m10; a.m01 += hx * a.m11; a.m02 += hx * a.m12; a.m03 += hx * (a.m13 - y0);
            a.m20 += hz * a.m10; a.m21 += hz * a.m11; a.m22 += hz * a.m12; a.m23 += hz * (a.m13 - y0);
            dst[k, n] = a;
            _counts[lod, k] = n + 1;
        }

        void Draw(int lod, int k, Vector3 eye)
        {
            Model m = _models[k];
            Mesh mesh = m.Mesh[lod]; if (mesh == null) return;
            int total = _counts[lod, k];
            DrawnLastFrame += total;
            Matrix4x4[,] src = _buffers[lod];
            for (int i = 0; i < total; i += Batch)
            {
                // Instances are sent in batches of at most Batch. They are copied out of the 2D
                // buffer because the call takes a flat array.
                int c = Mathf.Min(Batch, total - i);
                for (int j = 0; j < c; j++) _batch[j] = src[k, i + j];
                for (int sub = 0; sub < mesh.subMeshCount && sub < m.Mats[lod].Length; sub++)
                {
                    Material mat = m.Mats[lod][sub]; if (mat == null) continue;
                    var renderParams = new RenderParams(mat)
                    {
                        worldBounds = new Bounds(eye, Vector3.one * (2 * DrawDistance + 20)),
                        shadowCastingMode = lod == 2 ? ShadowCastingMode.Off : ShadowCastingMode.On,
                        receiveShadows = true,
                    };
                    Graphics.RenderMeshInstanced(renderParams, mesh, sub, _batch, c);
                }
            }
        }

        readonly Plane[] _planes = new Plane[6];
        readonly Matrix4x4[] _batch = new Matrix4x4[Batch];
    }
}

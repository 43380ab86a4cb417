using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Terrain = Quavolio.Net.Terrain;

namespace Quavolio.Client
{
    /// <summary>
    /// Foliage as vertex animation over shared meshes, drawn indirect in a fixed number of
    /// instanced calls however many instances exist.
    ///
    /// Each cell streams in around the camera whole: its own seed offsets the layout and it
    /// is written into its own slot of the shared buffers, so cells are entirely independent.
    /// Each layer draws out over the last fifth of its range so a back row thins to nothing
    /// at its own edge instead of popping as the camera comes into it.
    /// </summary>
    public sealed class FoliageField : MonoBehaviour
    {
        /// <summary>A cell is this many metres — small enough to build without a stutter, big
        /// enough that a visible one is a tenth of the view rather than the whole of it.</summary>
        const float CellSize = 32f;
        /// <summary>How many cells may be built at once off the main thread.</summary>
        const int MaxBuilding = 4;
        /// <summary>One thing in the world, described as data and placed like everything else.</summary>
        public struct Spec
        {
            public string Art;
            public byte[] Cover;        // 0-255 scatter density
            public float Range, Near, Thin, Boost;
            public float LodDistance;
            public float Density;       // instances per square metre where they grow
            public float Min, Max;      // scale
            public float Sway;
            public float Sink, Tilt;    // clearance in their own size, slope following 0-1
            public bool Shadows;
            public bool Rest;           // laid to rest by the blade: rods, twigs
            public float Vary;          // how much of the range the distance fade spans (0.5 half, 1 all)
            public uint Salt;           // decorrelates this layout from every other
        }

        // Fixed buffers, and a fixed number of cell slots the whole time, which is where the
        // constant cost comes from: stepping between cells swaps one slot's contents for another,
        // so there is no frame where the count of sections changes and no continuity to maintain
        // between them — each one is complete by itself before it is used.
        readonly List<Layer> _layers = new List<Layer>();
        readonly List<Layer> _cellLayers = new List<Layer>();
        readonly Dictionary<int, int> _slotOf = new Dictionary<int, int>();   // cell → buffer slot
        readonly Stack<int> _free = new Stack<int>();
        readonly HashSet<int> _building = new HashSet<int>();
        readonly ConcurrentQueue<(int, Vector4[][])> _done = new ConcurrentQueue<(int, Vector4[][])>();
        readonly List<int> _drop = new List<int>();
        readonly List<int> _want = new List<int>();
        readonly Dictionary<(Material, float), Material> _made = new Dictionary<(Material, float), Material>();
        readonly Plane[] _planes = new Plane[6];
        readonly Vector4[] _planeVecs = new Vector4[6];
        readonly ConcurrentBag<Vector4[][]> _pool = new ConcurrentBag<Vector4[][]>();
        ComputeShader _cull;
        Terrain _land;
        int _res;
        int _reach;                 // ring half-width in cells
        int _slots;
        int _kernel;
        Shader _shader;

        /// <summary>False when the shader couldn't be loaded or the device can't run the indirect
        /// draw — reported loudly rather than drawing nothing.</summary>
        public bool Usable => _cull != null && _shader != null && _shader.isSupported && SystemInfo.supportsComputeShaders;

        public static FoliageField Instance { get; private set; }

        /// <summary>Whether there's any foliage work left — a cell queued or half built — so a
        /// scene that waits for the world before showing it keeps the covered part until the
        /// grass is actually there instead of swapping it in later.</summary>
        public static bool Busy => Instance != null && (Instance._building.Count > 0 || Instance._missing > 0);

        public static FoliageField Create(Transform parent, Terrain land, int res, IReadOnlyList<Spec> specs)
        {
            var go = new GameObject("Foliage");
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<FoliageField>();
            Instance = f;
            f._land = land; f._res = res;
            f._cull = Resources.Load<ComputeShader>("FoliageCull");
            f._shader = Resources.Load<Shader>("Shaders/Foliage");
            // Instance is set and the object kept even when unusable; with no layers, Update does
            // nothing and Busy stays false.
            if (!f.Usable) { Debug.LogWarning("No foliage: compute shaders or the foliage shader unavailable"); return f; }
            f._kernel = f._cull.FindKernel("Cull");

            var reach = 0f;
            // Reach comes from every spec, including any whose art fails to load below.
            foreach (var s in specs) reach = Mathf.Max(reach, s.Range);
            f._reach = Mathf.CeilToInt(reach / CellSize);
            // Cells are wanted within _reach of the camera's cell but only dropped past _reach +
            // 1, so up to 2 * _reach + 3 a side can be held at once, and the slot count covers
            // exactly that square. Range 90 m gives _reach 3 and 81 slots, of which a 7 × 7 square
            // is built around the camera.
            var side = 2 * f._reach + 3;
            f._slots = side * side;
            for (var i = f._slots - 1; i >= 0; i--) f._free.Push(i);

            foreach (var s in specs)
            {
                var l = f.MakePlantLayer(s);
                if (l == null) continue;
                f._layers.Add(l);
                f._cellLayers.Add(l);
            }
            long bytes = 0;
            foreach (var l in f._layers) bytes += (long)l.Inst.count * 16;
            Debug.Log($"FOLIAGE {f._layers.Count} layers, {f._slots} cells of {CellSize} m, {bytes / 1048576} MB of instances");
            return f;
        }

        Layer MakePlantLayer(Spec s)
        {
            var go = Resources.Load<GameObject>("Store/" + s.Art + "/" + s.Art);
            MeshFilter near = null, far = null;
            var nearLod = int.MaxValue; var farLod = -1;
            Material[] mats = null;

            if (go != null)
            {
                // The lowest LOD level found is drawn near, the highest far.
                foreach (var m in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (m.sharedMesh == null) continue;
                    var lod = LodOf(m.name);
                    if (lod < nearLod) { nearLod = lod; near = m; }
                    if (lod > farLod) { farLod = lod; far = m; }
                }
            }
            else
            {
                go = Resources.Load<GameObject>("Plants/" + s.Art);
                var mat = Resources.Load<Material>("Plants/" + s.Art);
                if (go != null && mat != null) { near = far = go.GetComponentInChildren<MeshFilter>(); mats = new[] { mat }; }
            }
            // Baking and the Rest extents read vertices on the CPU, which needs a readable mesh.
            if (near == null) { Debug.LogWarning("Missing plant art " + s.Art); return null; }
            if (!near.sharedMesh.isReadable) { Debug.LogWarning("Plant mesh " + s.Art + " isn't readable, left out"); return null; }

            var l = new Layer { Name = s.Art, S = s, Levels = 2, Lod0 = s.LodDistance };
            // A prefab carrying an orientation of its own, the one that turns it to Unity's way
            // up, keeps it on the way from bake to draw.
            var orient = Quaternion.Angle(go.transform.localRotation, Quaternion.Euler(-90f, 0f, 0f)) < 1f
                ? Matrix4x4.Rotate(go.transform.localRotation) : Matrix4x4.identity;
            // The root's worldToLocalMatrix undoes its own rotation, and orient restores only a
            // turn within 1° of -90° about X; any other root rotation is dropped.
            var nearLocal = orient * go.transform.worldToLocalMatrix * near.transform.localToWorldMatrix;
            var farLocal = orient * go.transform.worldToLocalMatrix * far.transform.localToWorldMatrix;
            if (s.Rest)
            {
                // Lie it down with its own long edge along the ground. Every plant in this is
                // standing, so a rod pointing straight up planted a metre of itself for a foot.
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var max = -min;
                foreach (var v in near.sharedMesh.vertices)
                { var p = nearLocal.MultiplyPoint3x4(v); min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                var ext = max - min;
                // Whichever of x or z is strictly thinnest is turned to point up, so the model
                // lies on its two longest extents; when no such axis exists it stays as it is.
                var lay = ext.x < ext.y && ext.x <= ext.z ? Quaternion.Euler(0, 0, 90)
                    : ext.z < ext.y && ext.z < ext.x ? Quaternion.Euler(90, 0, 0) : Quaternion.identity;
                Debug.Log($"FOLIAGE {s.Art}: {ext.x:F2} x {ext.y:F2} x {ext.z:F2} m{(lay == Quaternion.identity ? "" : ", laid flat")}");
                nearLocal = Matrix4x4.Rotate(lay) * nearLocal;
                farLocal = Matrix4x4.Rotate(lay) * farLocal;
            }
            // The vertex nearest the foot: it has to be taken down to the ground at placement.
            if (far != near && far.sharedMesh.isReadable)
                Debug.Log($"FOLIAGE {s.Art}: near foot {LowestY(near.sharedMesh, nearLocal):F3} m, far foot {LowestY(far.sharedMesh, farLocal):F3} m");
            l.Lod[0] = Bake(near.sharedMesh, nearLocal, LowestY(near.sharedMesh, nearLocal));
            l.Lod[1] = far == near || !far.sharedMesh.isReadable ? l.Lod[0] : Bake(far.sharedMesh, farLocal, LowestY(far.sharedMesh, farLocal));
            for (var i = 0; i < 2; i++)
            {
                var src = mats ?? (i == 0 ? near : far).GetComponent<Renderer>().sharedMaterials;
                l.Mats[i] = Materials(src, l.Lod[i].subMeshCount, 0.75f);
            }
            // One try per square metre of a 32 × 32 m cell at density 1, so density 0.5 gives 512
            // tries. Tries can still be rejected, so Cap is the most a cell can hold.
            l.Cap = Mathf.Max(1, Mathf.CeilToInt(1024 * s.Density));
            // Every slot owns a fixed block of Cap instances of two Vector4 each, position and
            // scale then rotation; slot s starts at element s * Cap * 2.
            l.Count = _slots * l.Cap;
            Finish(l, null);
            return l;
        }

        /// <summary>A huge specimen the field shouldn't scatter — one a person placed, a cluster
        /// whose ground they chose. Given its world placements and drawn where it always was, with
        /// the scatter's movement and ground, fading the way it did at its own edge, sharing the
        /// same instanced draws.</summary>
        public void AddFixed(string name, Mesh[] lods, Material[][] mats, float lod0, float lod1,
            float range, float sway, bool shadows, Vector4[] instances)
        {
            if (!Usable || instances.Length == 0) return;
            var l = new Layer
            {
                Name = name, Fixed = true, Levels = lods.Length, Lod0 = lod0, Lod1 = lod1,
                Count = instances.Length / 2,
                S = new Spec { Range = range, Near = range + 1, Thin = 0, Boost = 1, Sway = sway, Shadows = shadows, Vary = 0.5f }
            };
            // lods and mats need the same length, at most three. instances holds two Vector4 per
            // specimen, in the same layout as the cells.
            for (var i = 0; i < lods.Length; i++) { l.Lod[i] = lods[i]; l.Mats[i] = Materials(mats[i], lods[i].subMeshCount, 0.35f); }
            Finish(l, instances);
            // Added to _layers only, never to _cellLayers, so streaming never overwrites these
            // instances.
            _layers.Add(l);
        }

        Material[] Materials(Material[] src, int subs, float upBend)
        {
            var o = new Material[subs];
            for (var i = 0; i < subs; i++)
            {
                // Submeshes beyond the material list reuse the last material; a null one leaves
                // its submesh undrawn.
                var m = src[Mathf.Min(i, src.Length - 1)]; if (m == null) continue;
                // Cached per material and bend, so layers sharing a material share one converted
                // copy.
                var key = (m, upBend);
                if (!_made.TryGetValue(key, out var v)) _made[key] = v = Convert(m, _shader, upBend);
                o[i] = v;
            }
            return o;
        }

        void Finish(Layer l, Vector4[] instances)
        {
            var b = l.Lod[0].bounds; l.Height = b.max.y; l.CentreY = b.center.y; l.Radius = b.extents.magnitude;
            for (var i = 0; i < l.Levels; i++) l.Subs[i] = l.Lod[i].subMeshCount;
            l.Inst = new GraphicsBuffer(GraphicsBuffer.Target.Structured, l.Count * 2, 16);
            l.Inst.SetData(instances ?? new Vector4[l.Count * 2]);
            var total = 0; for (var i = 0; i < l.Levels; i++) total += l.Subs[i];
            // One entry per submesh of every level; only the instance count is filled in later, by
            // CopyCount.
            l.Args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, total, 20);
            var args = new GraphicsBuffer.IndirectDrawIndexedArgs[total];
            var k = 0;
            for (var i = 0; i < l.Levels; i++)
                for (var s = 0; s < l.Subs[i]; s++, k++)
                    args[k] = new GraphicsBuffer.IndirectDrawIndexedArgs
                    {
                        indexCountPerInstance = l.Lod[i].GetIndexCount(s),
                        startIndex = l.Lod[i].GetIndexStart(s),
                        baseVertexIndex = l.Lod[i].GetBaseVertex(s),
                    };
            l.Args.SetData(args);
            // Three visible lists sharing one instance buffer, each with its own count at the
            // start of it — a spare level that never gets a draw of its own.
            for (var i = 0; i < 3; i++)
            {
                // The kernel binds all three lists on every dispatch, so a level this layer lacks
                // still gets a one-element buffer.
                l.Vis[i] = new GraphicsBuffer(GraphicsBuffer.Target.Append, i < l.Levels ? l.Count : 1, 4);
                if (i < l.Levels)
                {
                    var pb = new MaterialPropertyBlock();
                    pb.SetBuffer("_Instances", l.Inst);
                    pb.SetBuffer("_Visible", l.Vis[i]);
                    pb.SetFloat("_Range", l.S.Range);
                    pb.SetFloat("_Near", l.S.Near);
                    pb.SetFloat("_Thin", l.S.Thin);
                    pb.SetFloat("_Boost", l.S.Boost);
                    // The last fifth of Range, at least 1 m: Range 60 gives 12 m.
                    pb.SetFloat("_Fade", Mathf.Max(1, l.S.Range * 0.2f));
                    pb.SetFloat("_Sway", l.S.Sway);
                    pb.SetFloat("_Vary", l.S.Vary);
                    // Level 0 takes everything below Lod0, level 1 from Lod0 to Lod1 and level 2
                    // beyond Lod1. A layer's last level is open-ended, so a two-level layer draws
                    // level 1 at any distance.
                    pb.SetFloat("_LodLo", i == 1 ? l.Lod0 : i == 0 ? -1e9f : l.Lod1);
                    pb.SetFloat("_LodHi", i == l.Levels - 1 ? 1e9f : i == 0 ? l.Lod0 : l.Lod1);
                    pb.SetFloat("_Band", Band);
                    l.Props[i] = pb;
                }
            }
        }

        const float Band = 0f; // how far past a boundary a thing stays drawn, to let the camera's little shake of its own edge be ignored

        static int LodOf(string name)
        {
            var i = name.LastIndexOf("LOD", StringComparison.OrdinalIgnoreCase);
            // Digits after the last "LOD" in the name, so "Fir_LOD2" gives 2. A name without it,
            // or with anything else after it, counts as 0.
            return i >= 0 && i + 3 < name.Length && int.TryParse(name.Substring(i + 3), out var d) ? d : 0;
        }

        static float LowestY(Mesh mesh, Matrix4x4 local)
        {
            var min = float.MaxValue;
            foreach (var v in mesh.vertices) min = Mathf.Min(min, local.MultiplyPoint3x4(v).y);
            return min;
        }

        /// <summary>The model as the shader will see it: already Y-up, metres, base at zero.
        /// Geometry is moved here rather than scaled or offset on the GPU, because the shader
        /// works from the tree's own origin and its own scale is all it knows.</summary>
        public static Mesh Bake(Mesh src, Matrix4x4 local, float foot)
        {
            var mesh = UnityEngine.Object.Instantiate(src);
            mesh.name = src.name + " (baked)";
            var verts = mesh.vertices;
            var normals = mesh.normals;
            var tangents = mesh.tangents;
            // The foot comes off after the local transform, so the lowest baked vertex lands at y
            // = 0. Normals and tangents use local alone, since a shift doesn't turn them.
            var to = Matrix4x4.Translate(new Vector3(0, -foot, 0)) * local;
            for (var i = 0; i < verts.Length; i++) verts[i] = to.MultiplyPoint3x4(verts[i]);
            // Directions only, normalized afterwards so the scale doesn't stretch them.
            for (var i = 0; i < normals.Length; i++) normals[i] = local.MultiplyVector(normals[i]).normalized;
            for (var i = 0; i < tangents.Length; i++)
            {
                var t = local.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)).normalized;
                tangents[i] = new Vector4(t.x, t.y, t.z, tangents[i].w);
            }
            mesh.vertices = verts;
            // Normals and tangents are written back only when there is one per vertex.
            if (normals.Length == verts.Length) mesh.normals = normals;
            if (tangents.Length == verts.Length) mesh.tangents = tangents;
            // A mesh lacking tangents but with normals and UVs gets them, so the shader's
            // normal map has a basis to work in.
            else if (normals.Length == verts.Length && mesh.uv.Length == verts.Length)
                mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The model's own material with the foliage shader's properties added: the paint
        /// it would be drawn in, the leaf cut-out it asked for, single-sided for leaves and
        /// twigs, and the upright share of a plant's bending.</summary>
        static Material Convert(Material m, Shader shader, float upBend)
        {
            var f = new Material(shader) { name = m.name + " (foliage)" };
            var tex = m.HasTexture("_BaseMap") ? m.GetTexture("_BaseMap") : m.HasTexture("_MainTex") ? m.GetTexture("_MainTex") : null;
            if (tex != null) f.SetTexture("_BaseMap", tex);
            if (m.HasTexture("_BumpMap") && m.GetTexture("_BumpMap") != null) f.SetTexture("_BumpMap", m.GetTexture("_BumpMap"));
            if (m.HasTexture("_OcclusionMap") && m.GetTexture("_OcclusionMap") != null) f.SetTexture("_OcclusionMap", m.GetTexture("_OcclusionMap"));
            var color = m.HasColor("_BaseColor") ? m.GetColor("_BaseColor") : m.HasColor("_Color") ? m.GetColor("_Color") : Color.white;
            var cut = m.IsKeywordEnabled("_ALPHATEST_ON") || (m.HasFloat("_AlphaClip") && m.GetFloat("_AlphaClip") > 0.5f);
            // A negative cutoff, below any alpha, means no cut-out; 0.4 is used when the material
            // asks for one without giving a value.
            f.SetFloat("_Cutoff", cut ? (m.HasFloat("_Cutoff") ? m.GetFloat("_Cutoff") : 0.4f) : -1);
            var cull = m.HasFloat("_Cull") ? m.GetFloat("_Cull") : (float)CullMode.Back;
            f.SetFloat("_Cull", cull);
            // Cull 0 is CullMode.Off, so a two-sided material is treated as leaf or twig and gets
            // the tint, translucency and bending.
            var thin = cull < 0.5f;
            f.SetColor("_Tint", thin ? color * new Color(0.7f, 0.7f, 0.62f, 1) : color);
            f.SetFloat("_UpBend", thin ? upBend * 0.65f : 0);
            f.SetFloat("_Translucency", thin ? 0.2f : 0);
            f.SetFloat("_Occlusion", thin ? 0.5f : 1);
            f.SetFloat("_Smoothness", thin ? 0.15f : 0.2f);
            // Soft edges go only to cut-out materials with a bend under 0.5, which among the
            // callers here is the 0.35 of fixed specimens.
            f.SetFloat("_SoftEdge", cut && upBend < 0.5f ? 1 : 0);
            return f;
        }

        float GroundY(float x, float z) => DrawnGround(_land, x, z);

        /// <summary>The height the terrain is actually drawn at — the mesh is a grid of 4 m
        /// cells, whichever way each one is cut into triangles. This takes the lower of the two
        /// triangles the point could be on, one way or the other across the same cell, rather
        /// than the one the renderer happens to take.</summary>
        public static float DrawnGround(Terrain land, float x, float z)
        {
            const int n = 2048;
            // 2048 cells of 4 m, with 2049 × 2049 corner heights stored row by row in z. Clamping
            // just below n keeps gx and gz at most 2047, so i00 + n + 2 stays inside; positions
            // off the map read the edge cell.
            var u = Mathf.Clamp(x / 4f, 0, n - 0.001f);
            var v = Mathf.Clamp(z / 4f, 0, n - 0.001f);
            int gx = (int)u, gz = (int)v;
            float fx = u - gx, fz = v - gz;
            var cornerHeight = land.Heights;
            int i00 = gz * (n + 1) + gx;
            var h00 = cornerHeight[i00]; var h10 = cornerHeight[i00 + 1]; var h01 = cornerHeight[i00 + n + 1]; var h11 = cornerHeight[i00 + n + 2];
            // low splits the cell along the 00–11 diagonal and high along 01–10, and the minimum
            // lies at or below either cut. Example: corners 0, 0, 0 with h11 = 2 at the cell
            // centre give 1 and 0, so 0.
            var low = fx > fz ? h00 + (h10 - h00) * fx + (h11 - h10) * fz
                : h00 + (h01 - h00) * fz + (h11 - h01) * fx;
            var high = fx + fz < 1 ? h00 + (h10 - h00) * fx + (h01 - h00) * fz
                : h11 + (h01 - h11) * (1 - fx) + (h10 - h11) * (1 - fz);
            return Mathf.Min(low, high);
        }

        /// <summary>The cover paint at a world position, from 0 to 1.</summary>
        float CoverAt(byte[] cover, float x, float z)
        {
            // The cover map spans the same 8192 m; at _res 1024 a texel is 8 m. cover must hold
            // _res × _res bytes.
            var tx = Mathf.Clamp((int)(x / Quavolio.Net.Protocol.MapSize * _res), 0, _res - 1);
            var tz = Mathf.Clamp((int)(z / Quavolio.Net.Protocol.MapSize * _res), 0, _res - 1);
            return cover[tz * _res + tx] / 255f;
        }

        // ---------------- indirect draw ----------------

        /// <summary>One cell's worth of every scattered layer, as a block of transforms per layer.
        /// Sampling the height underneath is what keeps them from sinking into a slope their own size.</summary>
        Vector4[][] BuildCell(int cx, int cz)
        {
            // Buffers are recycled rather than allocated for every build; each is cleared before
            // it is written.
            if (!_pool.TryTake(out var all))
            {
                // Sized from _cellLayers when allocated. _cellLayers is only filled in Create,
                // before any build runs, and must not change while builds are in flight.
                all = new Vector4[_cellLayers.Count][];
                for (var i = 0; i < _cellLayers.Count; i++) all[i] = new Vector4[_cellLayers[i].Cap * 2];
            }
            for (var li = 0; li < _cellLayers.Count; li++)
            {
                var l = _cellLayers[li];
                var s = l.S;
                var inst = all[li];
                // The whole Cap block is uploaded for each layer, and skipped tries leave its tail
                // unwritten. Clearing zeroes whatever a recycled array held from its last cell.
                Array.Clear(inst, 0, inst.Length);
                // Seeded only by the cell, the world seed and the salt, so a cell dropped and
                // rebuilt later places exactly the same plants.
                var rng = new System.Random(cx * 73856093 ^ cz * 19349663 ^ _land.Seed ^ (int)s.Salt);
                var n = 0;
                for (var k = 0; k < l.Cap; k++)
                {
                    // The terrain fBm the plants are drawn from only decides WHERE one is — its
                    // size comes from the rng, so stretching the sampling wider thins the grove
                    // without shrinking anything that's there, and because it's sampled at each
                    // point exactly as everything else is, the cells still meet with nothing
                    // added or taken out across them.
                    var x = (cx + (float)rng.NextDouble()) * CellSize;
                    var z = (cz + (float)rng.NextDouble()) * CellSize;
                    // All five draws are made before any test can skip the try, so try k takes the
                    // same numbers however cover, roads or obstacles change; such a change only
                    // removes or restores plants and never moves the others.
                    var roll = (float)rng.NextDouble();
                    var angle = (float)rng.NextDouble() * 360f;
                    var scale = s.Min + (s.Max - s.Min) * (float)rng.NextDouble();
                    var grove = 0.55f + 0.9f * Quavolio.Net.Noise.Fbm(x / 9f, z / 9f, (uint)(_land.Seed + 301) + s.Salt, 2, 0.5f, 2.03f);
                    // Kept with chance cover × grove; wherever that product reaches 1, every try
                    // is kept.
                    if (roll > CoverAt(s.Cover, x, z) * grove) continue;
                    if (!_land.IsDry(x, z, 0)) continue;
                    if (_land.OnBridge(x, z, .3f)) continue;
                    if (_land.Obstacles != null && (_land.Obstacles.Hit(x, z, 0.15f) || _land.Obstacles.InsideBuilding(x, z, 0f))) continue;
                    if (_land.RoadDistance(x, z) < 3f) continue;      // off the road itself
                    // Height differences across 1 m, so they read directly as rise per metre.
                    var dhdx = GroundY(x + .5f, z) - GroundY(x - .5f, z);
                    var dhdz = GroundY(x, z + .5f) - GroundY(x, z - .5f);
                    // Leaning with the ground rather than standing straight up out of it.
                    var upward = new Vector3(-dhdx * s.Tilt, 1, -dhdz * s.Tilt).normalized;
                    var rot = Quaternion.FromToRotation(Vector3.up, upward) * Quaternion.Euler(0, angle, 0);
                    // Sunk by how far the base reaches under this ground's slope, for the part
                    // of the slope the plant doesn't lean with, at the scale it is drawn at.
                    var baseReach = Mathf.Sqrt(dhdx * dhdx + dhdz * dhdz) * (1 - s.Tilt)
                        * Mathf.Min(l.Radius, 0.6f) * scale;
                    // GroundY is the ground where its centre is — on a slope the rest of the
                    // tile is higher on one side and lower on the other, so the tile's lowest
                    // point is only lower than this where it actually leans.
                    var y = GroundY(x, z) - 0.04f
                        - (s.Sink * l.Height) * scale - baseReach;
                    // Example: slope 0.5, Tilt 0, Radius 2 and scale 1 give a baseReach of 0.5 ×
                    // 0.6 = 0.3 m, since the radius counts for at most 0.6 m.
                    inst[n * 2] = new Vector4(x, y, z, scale);
                    inst[n * 2 + 1] = new Vector4(rot.x, rot.y, rot.z, rot.w);
                    n++;
                }
            }
            return all;
        }

        void Update()
        {
            var cam = Camera.main;
            if (cam == null || _layers.Count == 0) return;
            var eye = cam.transform.position;
            // Streaming runs before drawing, so cells uploaded this frame are drawn this frame.
            if (_cellLayers.Count > 0) Stream(eye);
            Draw(cam, eye);
        }

        /// <summary>Keeps the cells within reach of the camera in place, built off the main
        /// thread a few at a time and swapped in whole — so the grass at any moment is the same
        /// grass it was the frame before, just around a different point.</summary>
        void Stream(Vector3 eye)
        {
            // 256 cells of 32 m span 8192 m, the extent CoverAt maps onto the cover texture. A key
            // is cz * 256 + cx, which decodes back with % and / only while both stay in 0..255.
            var dim = 256;
            var cx0 = (int)(eye.x / CellSize);
            var cz0 = (int)(eye.z / CellSize);
            _drop.Clear();
            foreach (var kv in _slotOf)
                if (Mathf.Abs(kv.Key % dim - cx0) > _reach + 1 || Mathf.Abs(kv.Key / dim - cz0) > _reach + 1) _drop.Add(kv.Key);
            // Drops run before finished builds are taken, so slots freed this frame can receive
            // them at once.
            foreach (var k in _drop) { _free.Push(_slotOf[k]); _slotOf.Remove(k); }

            while (_done.TryDequeue(out var r))
            {
                // A failed build comes back null and is only cleared from _building, so its cell
                // is wanted and tried again next frame. A result whose cell has left the ring, or
                // that finds no free slot, is discarded and its arrays go back to the pool.
                _building.Remove(r.Item1);
                if (r.Item2 == null) continue;
                var cx = r.Item1 % dim; var cz = r.Item1 / dim;
                if (Mathf.Abs(cx - cx0) <= _reach + 1 && Mathf.Abs(cz - cz0) <= _reach + 1 && _free.Count > 0)
                {
                    var s = _free.Pop();
                    _slotOf[r.Item1] = s;
                    for (var i = 0; i < _cellLayers.Count; i++)
                    {
                        var l = _cellLayers[i];
                        l.Inst.SetData(r.Item2[i], 0, s * l.Cap * 2, l.Cap * 2);
                    }
                }
                // SetData has already copied the arrays into the GPU buffer, so they can be pooled
                // straight away.
                _pool.Add(r.Item2);
            }

            _want.Clear();
            for (var cz = Mathf.Max(0, cz0 - _reach); cz <= Mathf.Min(dim - 1, cz0 + _reach); cz++)
                for (var cx = Mathf.Max(0, cx0 - _reach); cx <= Mathf.Min(dim - 1, cx0 + _reach); cx++)
                {
                    var key = cz * dim + cx;
                    if (!_slotOf.ContainsKey(key) && !_building.Contains(key)) _want.Add(key);
                }
            // Counted before the early return below, so Busy still sees waiting cells while every
            // build slot is taken.
            _missing = _want.Count;
            if (_want.Count == 0 || _building.Count >= MaxBuilding) return;
            _sortX = cx0; _sortZ = cz0; _sortDim = dim;
            // Nearest first by squared cell distance; the sort fields are set just before because
            // the cached comparison reads them.
            _want.Sort(_byDistance ?? (_byDistance = ByDistance));
            // A couple of cells in flight carry the camera around; more than they need only
            // races the build that is actually wanted next against work nobody will see.
            for (var i = 0; i < _want.Count && _building.Count < MaxBuilding; i++)
            {
                var key = _want[i]; _building.Add(key);
                var cx = key % dim; var cz = key / dim;
                // key, cx and cz are declared per iteration, so each task captures its own cell.
                Task.Run(() =>
                {
                    try { _done.Enqueue((key, BuildCell(cx, cz))); }
                    catch (Exception e) { Debug.LogException(e); _done.Enqueue((key, null)); }
                });
            }
        }

        // The comparison is kept as a member, created once, so sorting allocates nothing.
        int _sortX, _sortZ, _sortDim;
        Comparison<int> _byDistance;
        int ByDistance(int a, int b)
        {
            var dx1 = a % _sortDim - _sortX; var dz1 = a / _sortDim - _sortZ;
            var dx2 = b % _sortDim - _sortX; var dz2 = b / _sortDim - _sortZ;
            return (dx1 * dx1 + dz1 * dz1).CompareTo(dx2 * dx2 + dz2 * dz2);
        }

        /// <summary>A wind, the same everywhere — one heading for the whole field, one time.</summary>
        public static float WindStrength = 1f;
        public static bool CheapFar = true;

        static readonly Vector2 WindDir = new Vector2(.7071f, .7071f);
        // How many levels a shadow draws.
        static readonly int ShadowLevels = Array.IndexOf(Environment.GetCommandLineArgs(), "-shadowlevels") is var i and >= 0 && i + 1 < Environment.GetCommandLineArgs().Length && int.TryParse(Environment.GetCommandLineArgs()[i + 1], out var n) ? n : 1;
        static readonly bool NoDraw = Array.IndexOf(Environment.GetCommandLineArgs(), "-nofoliagedraw") >= 0;
        int _missing;

        void Draw(Camera cam, Vector3 eye)
        {
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            for (var i = 0; i < 6; i++) _planeVecs[i] = new Vector4(_planes[i].normal.x, _planes[i].normal.y, _planes[i].normal.z, _planes[i].distance);
            Shader.SetGlobalVector("_FoliageEye", eye);
            Shader.SetGlobalFloat("_FoliageCheapFar", CheapFar ? 1 : 0);
            // One wind, everywhere at once: plants sway together in anything but a hurricane
            // anyway, and this keeps the shader itself smooth per plant.
            Shader.SetGlobalVector("_Wind", new Vector4(WindDir.x, WindDir.y, WindStrength, Time.time));
            _cull.SetVector("_Eye", eye);
            _cull.SetVectorArray("_Planes", _planeVecs);
            // How far a shadow reaches out along the sun's heading, capped at four metres.
            var sun = RenderSettings.sun;
            var sunDir = sun != null ? sun.transform.forward : Vector3.down;
            // Horizontal run of the sun's ray per unit of drop, with the drop floored at 0.2 and
            // the result capped at 4. A sun 45° up gives 1; one 10° above the horizon gives 0.98 /
            // 0.2 = 4.9, capped to 4. With no sun the ray points straight down and the reach is
            // zero.
            var reachLen = Mathf.Min(4f, new Vector2(sunDir.x, sunDir.z).magnitude / Mathf.Max(.2f, -sunDir.y));
            var rt = new Vector2(sunDir.x, sunDir.z).normalized * reachLen;
            _cull.SetVector("_ShadowReach", new Vector4(rt.x, 0, rt.y, 0));
            // 3000 m around the camera, so Unity's own culling passes the call and the kernel
            // alone decides which instances draw.
            var bounds = new Bounds(eye, Vector3.one * 3000);
            foreach (var l in _layers)
            {
                var s = l.S;
                // The append counters start each frame from zero before the kernel appends to
                // them.
                for (var i = 0; i < 3; i++) l.Vis[i].SetCounterValue(0);
                _cull.SetBuffer(_kernel, "_Instances", l.Inst);
                _cull.SetBuffer(_kernel, "_Lod0", l.Vis[0]);
                _cull.SetBuffer(_kernel, "_Lod1", l.Vis[1]);
                _cull.SetBuffer(_kernel, "_Lod2", l.Vis[2]);
                _cull.SetInt("_Count", l.Count);
                _cull.SetInt("_Levels", l.Levels);
                _cull.SetFloat("_Range", s.Range);
                _cull.SetFloat("_Near", s.Near);
                _cull.SetFloat("_Thin", s.Thin);
                _cull.SetFloat("_Boost", s.Boost);
                _cull.SetFloat("_LodDistance0", l.Lod0);
                _cull.SetFloat("_LodDistance1", l.Lod1);
                _cull.SetFloat("_Band", Band);
                _cull.SetFloat("_CentreY", l.CentreY);
                _cull.SetFloat("_Radius", l.Radius);
                _cull.SetFloat("_Height", s.Shadows ? l.Height : 0);
                // Example: 81 slots × 512 = 41472 instances in 162 groups of 256.
                _cull.Dispatch(_kernel, Mathf.CeilToInt(l.Count / 256f), 1, 1);
                var arg = 0;
                for (var i = 0; i < l.Levels; i++)
                    for (var sub = 0; sub < l.Subs[i]; sub++, arg++)
                    {
                        // The drawn count comes straight off the GPU — no readback, so no frame
                        // late at the edge of the cull.
                        GraphicsBuffer.CopyCount(l.Vis[i], l.Args, (arg * 5 + 1) * 4);
                        var mat = l.Mats[i][sub];
                        // The count is still copied for a submesh without a material, or under
                        // -nofoliagedraw; only the draw is skipped.
                        if (mat == null || NoDraw) continue;
                        // Only the first ShadowLevels levels cast shadows: level 0 by default, or
                        // the number given after -shadowlevels.
                        var rp = new RenderParams(mat)
                        {
                            worldBounds = bounds,
                            matProps = l.Props[i],
                            shadowCastingMode = s.Shadows && i < ShadowLevels ? ShadowCastingMode.On : ShadowCastingMode.Off,
                            receiveShadows = true,
                        };
                        Graphics.RenderMeshIndirect(in rp, l.Lod[i], l.Args, 1, arg);
                    }
            }
        }

        sealed class Layer
        {
            public string Name;
            public Spec S;
            public int Levels;
            public bool Fixed;
            public int Cap;
            public int Count;
            public float Height, CentreY, Radius;
            public GraphicsBuffer Inst, Args;
            public Mesh[] Lod = new Mesh[3];
            public Material[][] Mats = new Material[3][];
            public int[] Subs = new int[3];
            public float Lod0 = 1e9f, Lod1 = 1e9f;
            public GraphicsBuffer[] Vis = new GraphicsBuffer[3];
            public MaterialPropertyBlock[] Props = new MaterialPropertyBlock[3];
        }

        void OnDestroy()
        {
            foreach (var l in _layers)
            {
                l.Inst?.Release(); l.Args?.Release();
                foreach (var v in l.Vis) v?.Release();
                // A streamed layer's baked meshes are its own; a fixed layer's are its caller's.
                if (!l.Fixed) foreach (var m in l.Lod) if (m != null) Destroy(m);
            }
            foreach (var m in _made.Values) Destroy(m);
            if (Instance == this) Instance = null;
        }
    }
}

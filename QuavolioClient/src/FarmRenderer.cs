using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Terrain = Quavolio.Net.Terrain;

namespace Quavolio.Client
{
    // the homestead: fence rails and posts, hay bales and hunting stands, with the realm's bridges and the
    // homestead's field trees. the instanced kinds are drawn chunk by chunk around the camera.
    public sealed class FarmRenderer : MonoBehaviour
    {
        private readonly List<Kind> _kinds = new();
        /// <summary>
        /// a chunk holding more than this is drawn in slices of at most 1023 per call.
        /// </summary>
        private readonly Matrix4x4[] _batch = new Matrix4x4[1023];
        // the local orientation baked into each mesh asset
        private readonly Dictionary<Kind, Matrix4x4> _local = new();
        private const float ChunkSize = 128f;
        private Camera? _cam;

        public static FarmRenderer Create(Transform parent, Net.Farmland.Placed? farm, Terrain land)
        {
            var go = new GameObject("Farmland");
            go.transform.SetParent(parent, false);
            var fr = go.AddComponent<FarmRenderer>();
            if (farm != null) fr.Build(farm, land);
            return fr;
        }

        private Kind? Load(string name, float range, bool shadows)
        {
            var asset = Resources.Load<GameObject>("Art/" + name + "/" + name);
            var mat = Resources.Load<Material>("Art/" + name + "/" + name + "_Mat");
            var mesh = asset != null ? asset.GetComponentInChildren<MeshFilter>() : null;
            if (mesh == null || mat == null) { Debug.LogWarning("Missing farm art " + name); return null; }
            // this is set on the shared material asset loaded here.
            mat.enableInstancing = true;
            var k = new Kind { Mesh = mesh.sharedMesh, Mat = mat, Range = range,
                Shadows = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off };
            _kinds.Add(k);
            // the mesh's pose within its asset, applied after each placement.
            _local[k] = asset!.transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
            return k;
        }

        private void Add(Kind? k, float x, float y, float z, float yaw)
        {
            if (k == null) return;
            var m = Matrix4x4.TRS(new Vector3(x, y, z),
                Quaternion.Euler(0, yaw * Mathf.Rad2Deg, 0), Vector3.one) * _local[k];
            // packs the chunk row and column into one key, each clamped to 0..255, so anything
            // past 32640 or below zero piles into the edge chunks. x=300, z=700 gives column 2,
            // row 5, key 5*256+2=1282.
            int key = Mathf.Clamp((int)(z / ChunkSize), 0, 255) * 256 + Mathf.Clamp((int)(x / ChunkSize), 0, 255);
            if (!k.Chunks.TryGetValue(key, out var l)) k.Chunks[key] = l = new List<Matrix4x4>();
            l.Add(m);
        }

        // the bridges and their trestles. each span gets a deck laid along it from end to end
        private void AddBridges(Terrain land)
        {
            if (land.Bridges.Count == 0) return;
            var deck = Load("Bridge_Deck", 900f, true);
            var pier = Load("Bridge_Pier", 900f, true);
            if (deck == null) return;             // a deck is the part that must stand
            int piers = 0;

            // a timber upright at foot x,z reaching from the deck down to the terrain. nothing holds a bent up,
            // so every trestle runs to the ground
            void Pier(float x, float z, float top, float yaw)
            {
                if (pier == null) return;
                float ground = FoliageField.DrawnGround(land, x, z);
                // storeys step down 4 at a time from 0.47 under the deck while above ground -
                // 0.30. top 20, ground 10 stands them at 19.53, 15.53 and 11.53. ground near the
                // deck gets none.
                for (float at = top - 0.47f; at > ground - 0.30f; at -= 4)
                {
                    Add(pier, x, at, z, yaw);
                    piers++;
                }
            }

            for (int i = 0; i < land.Bridges.Count; i++)
            {
                var b = land.Bridges[i];
                float dx = b.X1 - b.X0, dz = b.Z1 - b.Z0;
                float span = Mathf.Sqrt(dx * dx + dz * dz);
                if (span < 0.01f) continue;
                // the negated dz matches that same turn, so the deck's local x runs from end 0 to
                // end 1.
                float yaw = Mathf.Atan2(-dz, dx);
                // the level that rides the slope, then the drawn length and the local fit
                var slope = Matrix4x4.identity;
                // the shear lifts by the rise per unit of length, which keeps both ends on Y0 and
                // Y1.
                slope.m10 = (b.Y1 - b.Y0) / span;
                var m = Matrix4x4.TRS(new Vector3((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2, (b.Z0 + b.Z1) / 2),
                               Quaternion.Euler(0, yaw * Mathf.Rad2Deg, 0), Vector3.one)
                      * slope * Matrix4x4.Scale(new Vector3(span / 6f, 1, 1)) * _local[deck];
                int key = Mathf.Clamp((int)(b.Z0 / ChunkSize), 0, 255) * 256 + Mathf.Clamp((int)(b.X0 / ChunkSize), 0, 255);
                if (!deck.Chunks.TryGetValue(key, out var l)) deck.Chunks[key] = l = new List<Matrix4x4>();
                l.Add(m);
                // a trestle under each joint between spans of the same crossing
                if (i > 0 && land.Bridges[i - 1].Bridge == b.Bridge)
                    Pier(b.X0, b.Z0, b.Y0, yaw);
            }
            Debug.Log($"BRIDGES {land.BridgeCount} bridges, {land.Bridges.Count} spans, {piers} trestle storeys");
        }
        
        private void Build(Net.Farmland.Placed farm, Terrain land)
        {
            // one-unit cells. x 12.7, z 40.2 gives 1200040.
            static long Key(float x, float z) => (long)Mathf.FloorToInt(x) * 100000 + Mathf.FloorToInt(z);
            var fence = Load("Fence_Rail", 500f, true);
            var bale = Load("Hay_Bale", 450f, true);
            var stand = Load("Hunting_Stand", 900f, true);
            var fpost = Load("Fence_Post", 500f, true);

            // each section records the post at its near end; its far end gets a post of its own unless a
            // neighbouring section's near end already stands there
            var posts = new Dictionary<long, List<Vector2>>();
            foreach (var f in farm.Fences)
            {
                float halfEnd = 1.5f;
                // a yaw turn sends local +x to (cos, -sin) in x,z, hence the flipped z sign. this
                // is the near end, 1.5 back along the rail.
                var e = new Vector2(f.X - Mathf.Cos(f.Yaw) * halfEnd, f.Z + Mathf.Sin(f.Yaw) * halfEnd);
                if (!posts.TryGetValue(Key(e.x, e.y), out var pl)) posts[Key(e.x, e.y)] = pl = new List<Vector2>();
                pl.Add(e);
            }
            // within 0.12, a post a neighbouring section left nearby is the same post shared at their meeting
            bool HasPost(float px, float pz)
            {
                // a post within 0.12 can sit in a neighbouring cell, so all nine cells around are
                // checked.
                for (int a = -1; a <= 1; a++)
                 for (int b = -1; b <= 1; b++)
                    if (posts.TryGetValue(Key(px + a, pz + b), out var at))
                        foreach (var v in at)
                            if ((v.x - px) * (v.x - px) + (v.y - pz) * (v.y - pz) < 0.12f * 0.12f) return true;
                return false;
            }
            int closed = 0;
            foreach (var f in farm.Fences)
            {
                // without a rail no posts are placed either.
                if (fence == null) break;
                float cos = Mathf.Cos(f.Yaw), sin = Mathf.Sin(f.Yaw), half = 1.5f;
                float y0 = FoliageField.DrawnGround(land, f.X - cos * half, f.Z + sin * half);
                float y1 = FoliageField.DrawnGround(land, f.X + cos * half, f.Z - sin * half);
                float mid = FoliageField.DrawnGround(land, f.X, f.Z);
                // the planks run x, so shear the rail onto the slope as well as turning to the yaw.
                // set on the lower of the middle and the ends' mean where the ground dips
                var slope = Matrix4x4.identity;
                // the rail is 3 long (half 1.5 each side), so the shear is the rise per unit of
                // local x. ends at 10 and 10.6 give 0.2.
                slope.m10 = (y1 - y0) / 3f;
                float sink = Mathf.Min(mid, (y0 + y1) / 2);
                var m = Matrix4x4.TRS(new Vector3(f.X, sink, f.Z), Quaternion.Euler(0, f.Yaw * Mathf.Rad2Deg, 0), Vector3.one) * slope * _local[fence];
                int key = Mathf.Clamp((int)(f.Z / ChunkSize), 0, 255) * 256 + Mathf.Clamp((int)(f.X / ChunkSize), 0, 255);
                if (!fence.Chunks.TryGetValue(key, out var l)) fence.Chunks[key] = l = new List<Matrix4x4>();
                l.Add(m);
                // a post at the free far end, at the height the rail reaches there
                float ex = f.X + cos * half, ez = f.Z - sin * half;
                if (fpost != null && !HasPost(ex, ez))
                { Add(fpost, ex, sink + (y1 - y0) / 2, ez, f.Yaw); closed++; }
            }
            if (closed > 0) Debug.Log($"FARMLAND {closed} fence ends closed with a post");
            foreach (var b in farm.Bales) Add(bale, b.X, b.Y, b.Z, b.Yaw);
            foreach (var s in farm.Stands) Add(stand, s.X, s.Y, s.Z, s.Yaw);
            // the bridges, each span a deck along its slope, with trestles under the joints of a crossing
            AddBridges(land);
            // the homestead's own trees, drawn from scanned models through the foliage field
            var foliage = FoliageField.Instance;
            if (foliage != null && foliage.Usable && farm.Trees.Length > 0)
            {
                var models = new ForestRenderer.Model[FieldTrees.Length];
                for (int i = 0; i < FieldTrees.Length; i++)
                {
                    var asset = Resources.Load<GameObject>("Store/" + FieldTrees[i] + "/" + FieldTrees[i]);
                    if (asset != null && ForestRenderer.FromScanned(asset, out var mdl)) models[i] = mdl;
                }
                var slots = new List<Vector4>[FieldTrees.Length];
                foreach (var t in farm.Trees)
                {
                    // picks a model from the rounded position, so a tree keeps its model from run
                    // to run. the uint cast keeps the modulo non-negative.
                    int type = (int)((uint)(Mathf.RoundToInt(t.X * 3.7f) * 73856093 ^ Mathf.RoundToInt(t.Z * 3.7f) * 19349663)
                        % (uint)FieldTrees.Length);
                    if (models[type] is not { } tm) continue;
                    // stood on the lowest ground around its crown, sunk a little by its size
                    float reach = 1.6f * t.Scale, low = FoliageField.DrawnGround(land, t.X, t.Z);
                    // eight samples 45 degrees apart, at 1.6 times the tree's scale.
                    for (int a = 0; a < 8; a++)
                        low = Mathf.Min(low, FoliageField.DrawnGround(land,
                            t.X + Mathf.Cos(a * 0.785f) * reach, t.Z + Mathf.Sin(a * 0.785f) * reach));
                    var face = Quaternion.Euler(0, t.Yaw * Mathf.Rad2Deg, 0);
                    var list = slots[type] ??= new List<Vector4>();
                    // two entries per tree, position with scale, then the facing quaternion. the
                    // order matters to AddFixed's reading of the array.
                    list.Add(new Vector4(t.X, Mathf.Min(low, t.Y) - 0.3f * t.Scale, t.Z, t.Scale));
                    list.Add(new Vector4(face.x, face.y, face.z, face.w));
                }
                for (int ty = 0; ty < FieldTrees.Length; ty++)
                {
                    var tm = models[ty];
                    if (tm == null || slots[ty] == null) continue;
                    var baked = new Mesh[3];
                    for (int a = 0; a < 3; a++)
                        baked[a] = a > 0 && tm.Mesh[a] == tm.Mesh[a - 1] && tm.Local[a] == tm.Local[a - 1]
                            ? baked[a - 1]
                            : (tm.Local[a] == Matrix4x4.identity ? tm.Mesh[a] : FoliageField.Bake(tm.Mesh[a], tm.Local[a], 0f));
                    foliage.AddFixed("field tree " + FieldTrees[ty], baked, tm.Mats, 35f, 110f, 1100f, 0.008f, true, slots[ty].ToArray());
                }
            }
            Debug.Log($"FARMLAND {farm.Fences.Length} fence sections, {farm.Bales.Length} bales, {farm.Stands.Length} stands, {farm.Trees.Length} field trees");
        }

        private void LateUpdate()
        {
            // looked up again every frame until a main camera exists.
            if (_cam == null) _cam = Camera.main;
            if (_cam == null) return;
            Vector3 cp = _cam.transform.position;
            foreach (var k in _kinds)
            {
                // chunks to reach on each side. a range of 900 is 8 chunks, so a 17 by 17 block.
                int rc = Mathf.CeilToInt(k.Range / ChunkSize);
                int ccx = Mathf.Clamp((int)(cp.x / ChunkSize), 0, 255);
                int ccz = Mathf.Clamp((int)(cp.z / ChunkSize), 0, 255);
                // bounds around the camera, 2.5 times the range across, stand in for the
                // instances' own.
                var rp = new RenderParams(k.Mat) { worldBounds = new Bounds(cp, Vector3.one * (k.Range * 2.5f)),
                    shadowCastingMode = k.Shadows, receiveShadows = true };
                for (int cz = Mathf.Max(0, ccz - rc); cz <= Mathf.Min(255, ccz + rc); cz++)
                    for (int cx = Mathf.Max(0, ccx - rc); cx <= Mathf.Min(255, ccx + rc); cx++)
                        if (k.Chunks.TryGetValue(cz * 256 + cx, out var l))
                            for (int p = 0; p < l.Count; p += _batch.Length)
                            {
                                int cn = Mathf.Min(_batch.Length, l.Count - p);
                                l.CopyTo(p, _batch, 0, cn);
                                Graphics.RenderMeshInstanced(rp, k.Mesh, 0, _batch, cn);
                            }
            }
        }

        private sealed class Kind
        {
            public Mesh Mesh = null!;
            public Material Mat = null!;
            public float Range;
            public ShadowCastingMode Shadows;
            public readonly Dictionary<int, List<Matrix4x4>> Chunks = new();
        }

        // the scanned tree models the field trees are drawn from
        private static readonly string[] FieldTrees = { "EU_OakBigTree01" };
    }
}

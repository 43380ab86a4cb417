/*
 * Builds the visible world for one seed. On a worker thread it reads the world file, or builds the
 * world locally when the file is missing or unreadable. It then turns the land's heights into
 * normalised terrain heights and rasterises eight 2048 × 2048 byte cover maps for the plants, plus
 * a float woods map made from the tree positions. Poll, called from the main thread, waits for
 * that task, then turns its result into a list of named steps and runs exactly one step per call:
 * the Unity terrain, a coarse ground-cover texture, sixteen paint blocks, water, roads, rocks,
 * buildings, places, walls and the moor, plant, forest, farmland and wildlife renderers. The cover
 * maps and the terrain paint both get their ground mix from Ground, so the two agree, and the
 * paint also reads the static woods map that Compute publishes. Everything is parented under one
 * Root that stays inactive until the last step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Quavolio.Net;
using UnityEngine;
using UnityEngine.Rendering;

namespace Quavolio.Client
{
    /// <summary>Turns the server's land into things you can see: the ground, the sea, the rivers,
    /// the lakes, the roads, the rocks, the buildings, the walls and the plants. Made once for the
    /// seed this server uses. The heavy data is computed on a worker thread; Poll then builds the
    /// scene one step per call.</summary>
    public sealed class WorldTerrain
    {
        // ---- ground art ----------------------------------------------------------------------
        // The terrain's paint layers, in the order of Layers.
        private const int Grass = 0, GrassFar = 1, Heather = 2, GreenGrass = 3, Rock = 4, Bog = 5, Shingle = 6, Forest = 7;
        /// <summary>
        /// Number of ground paint layers, indexed by the constants above. It sizes the paint array
        /// in GroundBlock and the map array in Compute. The eight-float spans passed to Ground must
        /// hold this many values.
        /// </summary>
        private const int LayerCount = 8;

        /// <summary>
        /// Side of the cover maps and of the woods map made in Compute, in samples across the whole
        /// map. The plant renderer is given the same figure, and the coarse ground-cover texture is
        /// half of it, 1024 a side.
        /// </summary>
        private const int SplatRes = 2048;
        /// <summary>
        /// Side of the terrain's alphamap. It equals four BlockRes blocks (4 × 1024 = 4096),
        /// because Poll fills the alphamap in a 4 × 4 grid of GroundBlock results.
        /// </summary>
        private const int GroundRes = 4096;

        /// <summary>
        /// Seed of this world. GroundBlock reuses it to seed the same noise that Compute used, so
        /// the terrain paint and the plant cover maps line up.
        /// </summary>
        private readonly int _seed;
        // ----------------------------------------------------------------------------

        // The world file is read and the maps computed in the background; Poll then
        // builds the scene one step per call so a frame is never held up for long.
        private Task<(Quavolio.Net.Terrain, float[,], float[,,], byte[][])> _work;
        /// <summary>
        /// Rocks, trees, buildings, walls, places, moor and farm are all assigned by the background
        /// task in Begin. They are read only after Poll has seen that task complete.
        /// </summary>
        private Quavolio.Net.Rock[] _rocks;
        private Quavolio.Net.Tree[] _trees;
        private Building[] _buildings;
        private (float, float, float, float)[] _walls;
        /// <summary>
        /// When this is set before the last step runs, every direct child of Root is switched off
        /// as the world is finished, while Root itself is still switched on.
        /// </summary>
        public bool KeepHidden;
        /// <summary>
        /// Named build steps, created once by Poll after the background task finishes. The field is
        /// null until then, which is how Poll tells its waiting phase from its building phase.
        /// </summary>
        private (string, Action)[] _steps;
        /// <summary>
        /// Index of the next step to run. It only moves forward, and BuildProgress divides it by
        /// the step count.
        /// </summary>
        private int _step;

        // The plant cover maps, in the order of the maps Compute returns.
        private const int DryGrassMap = 0, LushGrassMap = 1, HeatherMap = 2, BrackenMap = 3, RushesMap = 4, EarthMap = 5, StoneMap = 6, WoodsMap = 7;
        /// <summary>
        /// Count of the plant cover maps, numbered from DryGrassMap to WoodsMap. Compute sizes its
        /// map array with LayerCount, which has the same value of eight.
        /// </summary>
        private const int PlantMapCount = 8;
        /// <summary>
        /// Side of one paint block: GroundRes / 4, so sixteen blocks cover the alphamap.
        /// GroundBlock uses its own constant of the same value.
        /// </summary>
        private const int BlockRes = 1024;

        /// <summary>
        /// Woods density from Compute: SplatRes × SplatRes floats, row-major by z then x. It is not
        /// clamped, so sums above 1 occur. Being static, it is shared by every WorldTerrain and
        /// holds the map of the last Compute to publish; WoodsAt reads 0 while it is null.
        /// </summary>
        private static float[] _woods;
        /// <summary>
        /// Terrain data created by the land step. Each ground step writes its block of paint into
        /// it, so the land step has to run before any ground step.
        /// </summary>
        private TerrainData _data;

        /// <summary>
        /// Set by Poll from the background result before any step runs. The water, roads, renderers
        /// and GroundBlock read heights, rivers, lakes and roads from it.
        /// </summary>
        public Quavolio.Net.Terrain Land { get; private set; }
        /// <summary>
        /// Becomes true once, after the last step. From then on Poll returns false at once.
        /// </summary>
        public bool Ready { get; private set; }
        /// <summary>
        /// Parent of every object the steps make. It is created inactive so nothing is drawn
        /// half-built.
        /// </summary>
        public GameObject Root { get; private set; }
        /// <summary>
        /// Exposes the same array the forest step hands to ForestRenderer and that Compute stamps
        /// into the woods map.
        /// </summary>
        public Quavolio.Net.Tree[] Trees { get { return _trees; } }

        /// <summary>The buildings on the land.</summary>
        public Building[] Buildings { get { return _buildings; } }

        /// <summary>The outskirts places on the land.</summary>
        public Place[] Places { get; private set; } = new Place[0];

        /// <summary>The placed moorland, as read from the world file.</summary>
        public Quavolio.Net.Moorland.Placed Moor { get; private set; }

        /// <summary>The placed farmland, as read from the world file.</summary>
        public Quavolio.Net.Farmland.Placed Farm { get; private set; }

        /// <summary>
        /// Only Begin constructs an instance, so every instance has its background task started.
        /// </summary>
        private WorldTerrain(int seed) { _seed = seed; }

        /// <summary>Starts building the world for a seed in the background; call Poll until it returns true.</summary>
        public static WorldTerrain Begin(int seed)
        {
            // The file name comes from the seed, so each seed looks for its own world file in the
            // streaming assets folder.
            var path = Path.Combine(Application.streamingAssetsPath, WorldFile.FileName(seed));
            var w = new WorldTerrain(seed);
            // Runs on a thread-pool thread. The fields it assigns here are read by Poll only after
            // the task reports completion, and the steps that touch the scene run later on the
            // caller's thread.
            w._work = Task.Run<(Quavolio.Net.Terrain, float[,], float[,,], byte[][])>(() =>
            {
                // The world file is used when it can be read for this seed; otherwise the world is built here.
                WorldFile file = null;
                // Reason reported when the file is not used. WorldFile.Read can replace it through
                // its out parameter, and a thrown exception replaces it with the exception's
                // message.
                string why = "there's no world file for this seed";
                // A file that exists but fails to read leaves file null, just as a missing one
                // does, so both cases fall through to building the world locally with a warning.
                try { if (File.Exists(path)) using (var s = File.OpenRead(path)) file = WorldFile.Read(s, seed, out why); }
                catch (Exception e) { why = e.Message; file = null; }
                // Remembered before file is reassigned, so the log line below can say whether the
                // world was read or built.
                bool read = file != null;
                if (file == null)
                { Debug.LogWarning("WORLD built here, not read (" + why + "): it can differ from the server's in places"); file = WorldFile.Build(seed); }
                Debug.Log("WORLD " + (read ? "read" : "built") + " check " + file.Check);

                w._rocks = file.Rocks;
                w._trees = file.Trees;
                w._buildings = file.Buildings;
                w.Places = file.Places;
                w._walls = file.Walls;
                w.Moor = file.Moor;
                w.Farm = file.Farm;
                // Only the land and the trees reach Compute; the trees feed the woods map that
                // thins the plants and paints the forest floor.
                return Compute(file.Land, seed, w._trees);
            });
            // Returns at once with the task running. Nothing in the scene is built until the
            // caller starts calling Poll.
            return w;
        }

        /// <summary>Builds the next step of the world. Returns true when the world is whole.</summary>
        public bool Poll()
        {
            // Once the world is done, Poll returns false rather than true, so a caller waiting for
            // true sees it exactly once.
            if (Ready) return false;

            if (_steps == null)
            {
                // Waiting phase: until the background task has finished there is nothing to do.
                if (_work == null || !_work.IsCompleted) return false;
                // A faulted task is logged and dropped. With both _work and _steps null, every
                // later call returns false at the first check.
                if (_work.IsFaulted) { Debug.LogException(_work.Exception); _work = null; return false; }

                // The third tuple item is discarded. The heights go to the land step, and the
                // eight byte maps go to the far-ground step and to the plant specs.
                var (land, heights, _, maps) = _work.Result;
                _work = null;
                Land = land;
                Root = new GameObject("World");
                // Inactive while the steps run, so the objects added beneath it are not drawn
                // until Root is switched on at the end.
                Root.SetActive(false);

                // Order matters here: the land step creates _data, which every ground step writes
                // into, and the far-ground step publishes the shader texture built from the cover
                // maps.
                var steps = new List<(string, Action)>
                {
                    ("land", () => MakeTerrain(heights)),
                    ("far ground", () => MakeFarGround(maps)),
                };
                // The ground is painted in 4 x 4 blocks, one block per step.
                for (int gz = 0; gz < 4; gz++) for (int gx = 0; gx < 4; gx++)
                    {
                        // These are copies of the loop counters. A for-loop variable is shared by
                        // every lambda made in the loop, so without copies all sixteen steps would
                        // see the final values. Block (gx, gz) starts at alphamap sample gx × 1024
                        // along x and gz × 1024 along z.
                        int x0 = gx, z0 = gz;
                        // SetAlphamaps takes the x offset, then the z offset. The paint array is
                        // indexed [row, column, layer] with row along z, which is how GroundBlock
                        // fills it.
                        steps.Add(($"ground {gx},{gz}", () => _data.SetAlphamaps(x0 * BlockRes, z0 * BlockRes, GroundBlock(x0, z0)))); }
                // One foliage spec per art of each plant layer, the layer's density shared among its arts.
                {
                    // Built before any step runs but read only by the plants step. Each spec
                    // refers to its layer's cover map array directly.
                    var specs = new List<FoliageField.Spec>();
                    // The salt advances per spec, giving 7, 14, 21 and so on, so no two specs
                    // share a salt even when they draw the same art.
                    uint salt = 1;
                    // Density is split evenly among a layer's arts. The dry grass layer's 3.2 over
                    // its 13 arts gives about 0.246 per spec, so the layer's total stays 3.2.
                    foreach (var layer in Plants)
                        foreach (var art in layer.Arts)
                        {
                            specs.Add(new FoliageField.Spec
                            {
                                Art = art,
                                Cover = maps[layer.Map],
                                Range = layer.Range,
                                Near = layer.Near,
                                Thin = layer.Thin,
                                Boost = layer.Boost,
                                LodDistance = layer.Lod,
                                Density = layer.Density / layer.Arts.Length,
                                Min = layer.Min,
                                Max = layer.Max,
                                Sway = layer.Sway,
                                Sink = layer.Sink,
                                Tilt = layer.Tilt,
                                Shadows = layer.Shadows,
                                Rest = layer.Rest,
                                Vary = layer.Vary,
                                Salt = salt++ * 7,
                            });
                        }
                    // These steps run after all sixteen ground blocks. The moor, plants, forest,
                    // farmland and wildlife steps hand Root's transform and the land to other
                    // renderers.
                    steps.AddRange(new (string, Action)[]
                    {
                        ("water", MakeWater),
                        ("roads", MakeRoads),
                        ("rocks", () => MakeRocks(_rocks)),
                        ("buildings", () => MakeBuildings(_buildings)),
                        ("places", () => MakePlaces(Places)),
                        ("walls", () => MakeWalls(_walls)),
                        ("moor", () => MoorRenderer.Create(Root.transform, Moor, Land)),
                        ("plants", () => FoliageField.Create(Root.transform, land, SplatRes, specs)),
                        ("forest", () => ForestRenderer.Create(Root.transform, _trees, Land)),
                        ("farmland", () => FarmRenderer.Create(Root.transform, Farm, Land)),
                        ("wildlife", () => Wildlife.Create(Root.transform, Land)),
                    });
                }
                // Setting _steps switches Poll to its building phase. This call has built nothing
                // yet, so it returns false.
                _steps = steps.ToArray();
                return false;
            }

            // Building phase: exactly one step runs per call, and its time is logged under its
            // label.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var (label, act) = _steps[_step++];
            act();
            Debug.Log("WORLD made " + label + " in " + timer.ElapsedMilliseconds + " ms");

            // Returns false until the last step has run.
            if (_step < _steps.Length) return false;

            // When asked to, the parts stay hidden once the world is whole.
            if (KeepHidden)
                foreach (Transform child in Root.transform) child.gameObject.SetActive(false);
            // Root is switched on only now, after any children have been hidden, so hidden parts
            // are never drawn.
            Root.SetActive(true);
            Ready = true;
            Debug.Log("World ready for seed " + _seed);
            return true;
        }

        /// <summary>How far the building has got, from 0 to 1.</summary>
        public float BuildProgress { get { return _steps != null ? (float)_step / _steps.Length : 0f; } }

        // Runs off the main thread: the terrain heights and the plant cover maps. ---------------
        private static (Quavolio.Net.Terrain, float[,], float[,,], byte[][]) Compute(
            Quavolio.Net.Terrain land, int seed, Quavolio.Net.Tree[] trees)
        {
            // Side of the height map: 2048 cells need 2049 samples. Land.Heights is read as an n ×
            // n row-major array.
            int n = 2048 + 1;
            var heights = new float[n, n];
            float span = 450f;
            Parallel.For(0, n, row =>
            {
                // Heights are shifted by 30 and divided by 450 to fit Unity's 0–1 range.
                // MakeTerrain gives the terrain a height of 450 and lowers it by 30, so a land
                // height of 0 becomes 30 / 450 ≈ 0.067 and renders at 0.067 × 450 − 30 = 0.
                // Heights below −30 or above 420 fall outside the range.
                for (int x = 0; x < n; x++) heights[row, x] = (land.Heights[row * n + x] + 30f) / span;
            });

            int i = 0;
            // Eight maps of SplatRes × SplatRes bytes, indexed z × SplatRes + x, one per cover
            // kind in the order DryGrassMap to WoodsMap.
            var maps = new byte[LayerCount][];
            for (; i < LayerCount; i++) maps[i] = new byte[SplatRes * SplatRes];
            var woods = new float[SplatRes * SplatRes];
            // Each tree darkens the floor a little around it, a smooth blob rather than a copy of the
            // crown, so the plants under it can thin out.
            float step = Protocol.MapSize / SplatRes;
            // Trees are stamped one after another, because neighbouring trees add into the same
            // cells. Only the per-row pass below runs in parallel.
            foreach (var tree in trees)
            {
                // A tree maps to the cell that contains it, clamped so trees on or past the map
                // edge land in the edge cells.
                int tx = Mathf.Clamp((int)(tree.X / step), 0, SplatRes - 1);
                int tz = Mathf.Clamp((int)(tree.Z / step), 0, SplatRes - 1);
                const int R = 2;
                for (int dz = -R; dz <= R; dz++) for (int dx = -R; dx <= R; dx++)
                    {
                        int x = tx + dx, z = tz + dz;
                        if (x < 0 || z < 0 || x >= SplatRes || z >= SplatRes) continue;
                        // The weight falls off with squared distance: 0.35 at the tree's cell,
                        // 0.175 beside it, about 0.117 diagonally and 0.07 two cells away. Three
                        // trees on one cell already push it past 1, which the readers clamp.
                        woods[z * SplatRes + x] += 0.35f / (1 + dx * dx + dz * dz);
                    }
            }
            // Each row writes only its own cells of every map, so the rows run in parallel without
            // locks.
            Parallel.For(0, SplatRes, row =>
            {
                // Scratch for Ground's eight layer shares, one per row task; Ground writes every
                // slot on each call.
                Span<float> w = stackalloc float[8];
                // Samples are taken at cell centres, hence the half-cell offset.
                float z = (row + 0.5f) * step;
                for (int x = 0; x < SplatRes; x++)
                {
                    float px = (x + 0.5f) * step;
                    Ground(land, (uint)seed, px, z, w);

                    // The land's own cover adds to what the ground mix gives.
                    var cover = land.Cover != null ? land.Cover.At(px, z) : default;
                    // Total grass share from the Grass, GrassFar and GreenGrass layers; greenness
                    // is the GreenGrass fraction of it. With a total of 0.6 and GreenGrass at
                    // 0.15, greenness is 0.25, so dry grass gets 0.45 and lush grass 0.15 before
                    // thinning.
                    float total = Mathf.Clamp01(w[0] + w[3] + w[1]);
                    float greenness = total > 0.01f ? w[3] / total : 0f;
                    // Woods density clamped to 1. The open factor 1 − ws scales down every
                    // open-ground map, so a fully wooded cell has no grass, heather, bracken,
                    // rushes or earth weeds.
                    float ws = Mathf.Clamp01(woods[row * SplatRes + x]);

                    int k = row * SplatRes + x;
                    // Where trees stand the plants of the open ground thin out.
                    float open = 1f - ws;
                    // Bog (w[5]) also adds to dry grass, at three quarters of its share.
                    maps[DryGrassMap][k]  = Byte((total * (1f - greenness) + w[5] * 0.75f) * open);
                    maps[LushGrassMap][k] = Byte(total * greenness * open);
                    maps[HeatherMap][k]   = Byte(Mathf.Max(w[2], cover.Heather) * open);
                    // Bracken has a floor of 15% of the grass total, so grassy ground carries some
                    // bracken even where the land's cover has none.
                    maps[BrackenMap][k]   = Byte(Mathf.Max(cover.Bracken, 0.15f * total) * open);

                    // Along the rivers the banks grow rushes.
                    var ri = default(Quavolio.Net.Terrain.RiverPoint);
                    float rdist = land.RiverDistance(px, z, ref ri);
                    // Rushes start 14 units past the river's half width and reach their full 0.8
                    // at 2 units past it. Beyond that band the value is 0 without evaluating the
                    // smoothstep. For a half width of 5 the band runs from 19 down to 7 units from
                    // the centre line.
                    float rush = rdist < ri.HalfWidth + 14 ? Noise.Smoothstep(ri.HalfWidth + 14, ri.HalfWidth + 2, rdist) * 0.8f : 0f;
                    maps[RushesMap][k] = Byte((cover.Rushes + w[5] * 0.6f + rush) * open);
                    // Earth gets a base of 0.15 everywhere before thinning, so weeds appear thinly
                    // even without earth cover.
                    maps[EarthMap][k]  = Byte((cover.Earth * 0.8f + 0.15f) * open);
                    // Stone is the one open-ground map that trees do not thin.
                    maps[StoneMap][k]  = Byte(cover.Stone + w[4] * 0.5f);
                    // The woods density itself is stored as a map too, for the forest floor and
                    // stump layers.
                    maps[WoodsMap][k]  = Byte(ws);
                }
            });
            // Published to the static field only after every row is done, so WoodsAt never reads a
            // half-filled map from this call.
            _woods = woods;
            // The third item is always null; Poll discards it.
            return (land, heights, null, maps);
        }

        /// <summary>
        /// Clamps to 0–1, then truncates: 0.5 becomes 127, and anything at or above 1 becomes 255.
        /// </summary>
        private static byte Byte(float v) { return (byte)(Mathf.Clamp01(v) * 255f); }

        /// <summary>The mix of ground layers at a spot, written into `w' in the order of Layers.
        /// Returns the share of wet ground.</summary>
        private static float Ground(Quavolio.Net.Terrain land, uint s, float x, float z, Span<float> w)
        {
            float height = land.Height(x, z);
            float slope = land.Slope(x, z);
            // A shared small noise term, scaled differently in each test below, roughens every
            // boundary between ground kinds. Each noise in this class uses the seed plus its own
            // offset, from 41 to 47, so the patterns differ.
            float wobble = 0.12f * Noise.Fbm(x / 22f, z / 22f, s + 41, 3, 0.5f, 2.03f);

            // Shingle along the sea's edge.
            float shore = Noise.Smoothstep(5f, 1.5f, height + wobble * 10f);

            // Beside a river: shingle in the bed, wet ground on the banks.
            var ri = default(Quavolio.Net.Terrain.RiverPoint);
            // RiverDistance fills ri with the nearest river point, and that point's half width
            // sets the bands below.
            float river = land.RiverDistance(x, z, ref ri);
            float wetness = 0;
            // Only points within 3 units past the river's edge are affected. The bed turns fully
            // to shingle from 4 units inside the edge, fading out 1.5 units inside it. The banks
            // are wet from about 2 units outside the edge, reaching full wetness at 0.2 outside,
            // reduced where shingle already lies.
            if (river < ri.HalfWidth + 3f)
            {
                shore = Mathf.Max(shore, Noise.Smoothstep(ri.HalfWidth - 1.5f, ri.HalfWidth - 4f, river));
                wetness = Noise.Smoothstep(ri.HalfWidth + 2f + wobble * 6f, ri.HalfWidth + 0.2f, river) * (1f - shore);
            }

            // Around a lake the same, with a wider wet margin on flat ground.
            if (land.LakeShore(x, z, out var lake))
            {
                // How far above the lake level the wet margin reaches: from 0.3 to 0.9, chosen by
                // a broad noise. It shrinks to nothing as the slope rises from 0.2 to 0.42, so
                // only flat shores get the wide margin.
                float reach = (0.3f + 0.6f * Noise.Smoothstep(-0.2f, 0.4f, Noise.Fbm(x / 90f, z / 90f, s + 47, 2, 0.5f, 2.03f))) * Noise.Smoothstep(0.42f, 0.2f, slope);
                // Ground lower than the lake level turns to shingle, starting 0.5 below it and
                // reaching full shingle 1.3 below it.
                float tide = Noise.Smoothstep(lake - 0.5f, lake - 1.3f, height + wobble * 1.5f);
                shore = Mathf.Max(shore, tide);
                wetness = Mathf.Max(wetness,
                    Noise.Smoothstep(lake + reach + 0.5f, lake + 0.15f, height + wobble * 3f) * (1f - tide));
            }

            // Steep ground is rock, flat high ground bog, and heather comes with height;
            // the rest is grass, greener lower down.
            float steep = Noise.Smoothstep(0.56f, 0.72f, slope + wobble * 0.3f);
            // Broad noise that sets, together with flatness and height above 130, where bog forms.
            float boggy = Noise.Fbm(x / 140f, z / 140f, s + 42, 4, 0.5f, 2.03f);
            float damp = Noise.Smoothstep(0.10f, 0.04f, slope) * Noise.Smoothstep(130f, 175f, height)
                         * Noise.Smoothstep(0f, 0.3f, boggy + wobble);
            float stone = Noise.Fbm(x / 200f, z / 200f, s + 43, 4, 0.5f, 2.03f);
            // Heather follows both a broad noise and height, gaining about 0.11 for every 100
            // above 200.
            float heather = Noise.Smoothstep(0.12f, 0.3f, stone + (height - 200f) / 900f + wobble);

            // The variable left starts at 1, and each kind takes from what remains, in the order
            // wet, shingle, rock, bog, heather; the rest is split among the three grasses. The
            // eight shares therefore sum to 1 whenever each factor lies in 0–1. For example,
            // wetness 0.5 takes 0.425, shore 0.2 takes 0.2, and steepness 0.4 takes 0.4 × 0.375 =
            // 0.15, leaving 0.225 for bog, heather and grass.
            float left = 1f;
            // Each kind takes its share of what is left, in this order.
            float wet = Mathf.Min(left, wetness * 0.85f); left -= wet;
            // Wet and shingle take absolute amounts capped by what is left; the later kinds take
            // fractions of the remainder.
            float bare = Mathf.Min(left, shore); left -= bare;
            float rock = left * steep; left -= rock;
            float wetland = left * damp; left -= wetland;
            float high = left * heather; left -= high;
            // The curve value picks green grass over the other grasses. Its (220 − height) / 500
            // term grows below a height of 220, so lower ground tends green and higher ground dry.
            float curve = Noise.Smoothstep(-0.1f, 0.25f, Noise.Fbm(x / 520f, z / 520f, s + 44, 4, 0.5f, 2.03f) + (220f - height) / 500f + 0.18f + wobble * 0.5f);
            // Splits the non-green grass between the Grass and GrassFar layers in small patches.
            float greenbog = Noise.Smoothstep(-0.15f, 0.2f, Noise.Fbm(x / 38f, z / 38f, s + 45, 3, 0.5f, 2.03f));

            w.Clear();
            w[Rock] = rock;
            w[Heather] = high;
            w[Bog] = wetland;
            w[Shingle] = bare;
            // The wet-bank share goes into the Forest slot (7), and it is also the return value.
            // GroundBlock later adds wooded grass to the same slot.
            w[Forest] = wet;
            w[Grass] = left * (1f - curve) * (1f - greenbog);
            w[GrassFar] = left * (1f - curve) * greenbog;
            w[GreenGrass] = left * curve;
            // The callers in this class ignore the return value and read the shares from w.
            return wet;
        }

        /// <summary>One block of the ground's paint for Unity. `xBlock', `zBlock'
        /// in 0–3, 1024 samples a side.</summary>
        private float[,,] GroundBlock(int xBlock, int zBlock)
        {
            // 1024 samples a side, so block (xBlock, zBlock) starts at alphamap sample xBlock ×
            // 1024, zBlock × 1024, the same offsets Poll passes to SetAlphamaps.
            const int R = 1024;
            // About 32 MiB of floats per block (1024 × 1024 × 8 × 4 bytes), allocated afresh for
            // each step.
            var paint = new float[R, R, LayerCount];
            // The alphamap has twice the resolution of the cover maps, so the step here is half of
            // Compute's.
            float step = Protocol.MapSize / GroundRes;
            // The land and the seed are copied to locals that the parallel lambda captures.
            var land = Land;
            uint s = (uint)_seed;
            Parallel.For(0, R, row =>
            {
                Span<float> w = stackalloc float[8];
                // Sample positions are cell centres in world units, offset by the block's origin.
                float z = (zBlock * R + row + 0.5f) * step;
                for (int col = 0; col < R; col++)
                {
                    float x = (xBlock * R + col + 0.5f) * step;
                    Ground(land, s, x, z, w);

                    // Under the trees the grass and heather give way to forest floor.
                    float ws = Noise.Smoothstep(0.12f, 0.5f, WoodsAt(x, z) + 0.08f * Noise.Fbm(x / 7f, z / 7f, s + 46, 2, 0.5f, 2.03f));
                    // The value ws comes from the interpolated woods map plus fine noise,
                    // smoothstepped from 0.12 to 0.5. Thin woods leave the ground untouched, and
                    // from about 0.5 up the grass and heather are replaced completely. The four
                    // grass and heather shares move into the Forest slot, so the total stays the
                    // same.
                    if (ws > 0f)
                    {
                        float grass = (w[0] + w[1] + w[2] + w[3]) * ws;
                        w[0] *= 1f - ws; w[1] *= 1f - ws; w[2] *= 1f - ws; w[3] *= 1f - ws;
                        w[Forest] = w[Forest] + grass;
                    }

                    // The shares are copied out per sample, because the span lives on the stack of
                    // this row task.
                    for (int layer = 0; layer < LayerCount; layer++) paint[row, col, layer] = w[layer];
                }
            });
            return paint;
        }

        /// <summary>How wooded the spot is, from 0 to 1, interpolated from the woods map.</summary>
        internal static float WoodsAt(float x, float z)
        {
            // Before Compute has published the map, every spot reads as unwooded.
            if (_woods == null) return 0f;
            // Converts world x to map coordinates with cell centres at whole numbers, then clamps
            // to just under the last index so that ix + 1 and iz + 1 stay inside the map. At the
            // centre of cell 10, fx is exactly 10 and only that cell counts.
            float fx = Mathf.Clamp(x / Protocol.MapSize * SplatRes - 0.5f, 0f, SplatRes - 1.001f);
            float fz = Mathf.Clamp(z / Protocol.MapSize * SplatRes - 0.5f, 0f, SplatRes - 1.001f);
            int ix = (int)fx, iz = (int)fz;
            float ui = fx - ix, uz = fz - iz;
            int i = iz * SplatRes + ix;
            // Bilinear interpolation between the four cells around the point; the result is
            // clamped to 1 because woods sums can exceed it.
            float a = Mathf.Lerp(_woods[i], _woods[i + 1], ui);
            float b = Mathf.Lerp(_woods[i + SplatRes], _woods[i + SplatRes + 1], ui);
            return Mathf.Clamp01(Mathf.Lerp(a, b, uz));
        }

        /// <summary>A coarse map of the plant cover for the shaders: grass or heather in red,
        /// lush grass in green, rushes in blue, at half the resolution of the maps.</summary>
        private static void MakeFarGround(byte[][] maps)
        {
            // One pixel per 2 × 2 block of cover cells: 2048 / 2 = 1024.
            var pixels = new Color32[1024 * 1024];
            for (int row = 0; row < 1024; row++) for (int x = 0; x < 1024; x++)
                {
                    int g = 0, h = 0, k = 0;
                    for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++)
                        {
                            int i = (row * 2 + dy) * SplatRes + x * 2 + dx;
                            // Each channel is the mean of four bytes, and red takes the larger of
                            // dry grass and heather at each cell before averaging. Cells giving
                            // 200, 100, 0 and 0 average to 75.
                            g += Mathf.Max(maps[DryGrassMap][i], maps[HeatherMap][i]);
                            h += maps[LushGrassMap][i];
                            k += maps[RushesMap][i];
                        }
                    pixels[row * 1024 + x] = new Color32((byte)(g / 4), (byte)(h / 4), (byte)(k / 4), 255);
                }
            // RGBA with mipmaps and clamped edges; the last argument makes the texture linear, so
            // the values are sampled as stored.
            var tex = new Texture2D(1024, 1024, TextureFormat.RGBA32, true, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                name = "Ground cover",
            };
            tex.SetPixels32(pixels);
            // Builds the mip chain and then frees the CPU copy, so the pixels cannot be read back
            // afterwards.
            tex.Apply(true, true);
            // Published as globals, so any shader sampling _GroundCoverMap gets this texture. The
            // scale is one over the map size, turning world units across the map into 0–1.
            Shader.SetGlobalTexture("_GroundCoverMap", tex);
            Shader.SetGlobalFloat("_GroundCoverScale", 1f / Protocol.MapSize);
        }

        private void MakeTerrain(float[,] heights)
        {
            // Kept in _data so the ground steps that follow can write paint into the same
            // TerrainData.
            var data = _data = new TerrainData
            {
                heightmapResolution = 2048 + 1,
                alphamapResolution = GroundRes,
            };
            var d = data;
            // A height of 450 matches the division in Compute. Together with the −30 placement
            // below, it restores the land's own heights.
            d.size = new Vector3(Protocol.MapSize, 450f, Protocol.MapSize);
            // SetHeights reads the array as [z, x], which is how Compute filled it from
            // Land.Heights.
            d.SetHeights(0, 0, heights);

            // Each layer gets its own tile size, offset and tint.
            var layers = new TerrainLayer[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
            {
                // Ground layer assets are loaded by art name. A missing one is logged and replaced
                // with a plain grey layer, so the layer count stays at eight and the paint indices
                // still line up.
                var proto = Resources.Load<TerrainLayer>("Ground/" + Layers[i].Item1);
                if (proto == null) { Debug.LogWarning("Missing ground layer " + Layers[i].Item1); proto = new TerrainLayer { diffuseTexture = Texture2D.grayTexture }; }
                // A copy, so changing its tiling and tint leaves the loaded asset as it was, and
                // the three MoorDry entries become separate layers.
                var l = UnityEngine.Object.Instantiate(proto);
                l.tileSize = new Vector2(Layers[i].Item2, Layers[i].Item2);
                // Each layer gets a different tile offset, so layers sharing the same art do not
                // repeat in step.
                l.tileOffset = new Vector2(i * 0.37f, i * 0.61f);
                // The tint scales the diffuse remap maximum component by component; white leaves
                // the art unchanged.
                l.diffuseRemapMax = Vector4.Scale(proto.diffuseRemapMax, Layers[i].Item3);
                layers[i] = l;
            }
            d.terrainLayers = layers;

            var land = UnityEngine.Terrain.CreateTerrainGameObject(data);
            land.name = "Land";
            land.transform.SetParent(Root.transform, false);
            // Lowered 30 units to undo the +30 shift in Compute.
            land.transform.position = new Vector3(0f, -30f, 0f);
            var terrain = land.GetComponent<UnityEngine.Terrain>();

            var material = Resources.Load<Material>("Ground/Terrain");
            if (material != null) terrain.materialTemplate = material;

            // A pixel error of 1 keeps the terrain mesh close to the height map; the base map
            // takes over from 800 units out.
            terrain.heightmapPixelError = 1f;
            terrain.basemapDistance = 800f;
            terrain.drawInstanced = true;
            terrain.shadowCastingMode = ShadowCastingMode.On;

            // The terrain gets no collider.
            UnityEngine.Object.Destroy(land.GetComponent<TerrainCollider>());

            Debug.Log("Terrain made: bounds " + data.bounds + ", material " + terrain.materialTemplate?.shader?.name + " supported " + terrain.materialTemplate?.shader?.isSupported);
        }

        private void MakeWater()
        {
            // The sea material is the base; the river and lake materials are copies with their own
            // settings, so all three use the same wave texture.
            var mat = WorldLook.LoadMaterial("Water", new Color(0.16f, 0.21f, 0.22f));
            mat.SetTexture("_WaveTex", WaveNormals());

            // One flat sheet at sea level, reaching well past the land on every side.
            var sea = Grid(-3000f, -3000f, Protocol.MapSize + 6000f, 64f, (_, _) => true, 0f);
            // The sea is a grid of 64-unit cells from −3000 to MapSize + 3000 on both axes, with
            // every cell kept, at height 0.
            Add("Sea", sea, mat);

            var riverMat = new Material(mat) { name = "River water" };
            riverMat.SetFloat("_ShoreFade", 0.35f);
            riverMat.SetFloat("_FoamWidth", 0.2f);
            riverMat.SetFloat("_Flowing", 1f);
            riverMat.SetFloat("_FoamStrength", 0.25f);
            riverMat.SetColor("_Shallow", new Color(0.09f, 0.1f, 0.08f));
            var lakeMat = new Material(mat) { name = "Lake water" };
            lakeMat.SetFloat("_FoamWidth", 0.25f);
            lakeMat.SetFloat("_FoamStrength", 0.2f);
            lakeMat.SetFloat("_ShoreFade", 0.9f);
            // Each river is a strip along its points, left out where it lies under the sea.
            int made = 0;
            // Rivers and RiverJoins are read as parallel lists. RiverJoins[ri] gives the river and
            // point index that river ri flows into, or a negative index for none.
            for (int ri = 0; ri < Land.Rivers.Count; ri++)
            {
                var river = Land.Rivers[ri];
                int count = river.Length;
                var (into, item) = Land.RiverJoins[ri];
                // The parent point is used only when the river joins another; otherwise it stays
                // default and the narrowing below is skipped.
                var parent = into >= 0 ? Land.Rivers[into][item] : default(Quavolio.Net.Terrain.RiverPoint);
                var verts = new List<Vector3>();
                var uv = new List<Vector2>();
                var tris = new List<int>();
                bool linked = false;
                for (int k = 0; k < count; k++)
                {
                    bool dry = false;
                    // A point is drawn if any point within two places of it is not under the sea.
                    // A run of five submerged points drops the point and resets linked, so no quad
                    // spans the gap.
                    for (int m = Mathf.Max(0, k - 2); m <= Mathf.Min(count - 1, k + 2); m++) dry |= !river[m].Under;
                    if (!dry) { linked = false; continue; }

                    // The direction at each point comes from its neighbours on either side, or
                    // from the point itself at the ends. The length is floored at 0.01, so a
                    // repeated point does not divide by zero.
                    var a = river[Mathf.Max(0, k - 1)];
                    var c = river[Mathf.Min(river.Length - 1, k + 1)];
                    var track = new Vector2(c.X - a.X, c.Z - a.Z);
                    float length = Mathf.Max(track.magnitude, 0.01f);
                    var ride = track / length;
                    // Half width plus 1.2, so the water reaches a little past the bed. The lake
                    // pass below uses the same margin to leave river cells to the river.
                    float span = river[k].HalfWidth + 1.2f;

                    // A river narrows where it joins another, so the two strips do not overlap.
                    if (into >= 0)
                    {
                        float gap = Vector2.Distance(new Vector2(river[k].X, river[k].Z), new Vector2(parent.X, parent.Z));
                        // Within the parent's half width plus 2 of the join point, the span
                        // shrinks linearly to as little as 15%. At the join point it is 0.15 of
                        // the full span, and at or beyond that distance it is unchanged.
                        span *= Mathf.Lerp(0.15f, 1f, Mathf.Clamp01(gap / (parent.HalfWidth + 2f)));
                    }

                    var right = new Vector2(-ride.y, ride.x) * span;

                    // Steeper stretches flow faster.
                    float downstream = Mathf.Clamp(0.5f + 14f * Mathf.Max(0f, a.Surface - c.Surface) / length, 0.5f, 2.6f);
                    float x0 = river[k].X - right.x, z0 = river[k].Z - right.y;
                    float x1 = river[k].X + right.x, z1 = river[k].Z + right.y;
                    // The surface never rises above the bank.
                    verts.Add(new Vector3(x0, Mathf.Min(river[k].Surface, Land.Height(x0, z0) + 0.05f), z0));
                    // Each edge vertex sits at the river surface, unless the ground there is
                    // lower; then it sits 0.05 above the ground.
                    verts.Add(new Vector3(x1, Mathf.Min(river[k].Surface, Land.Height(x1, z1) + 0.05f), z1));
                    // The UV holds the flow direction times a speed from 0.5 to 2.6. A surface
                    // drop of 0.1 over a 10-unit span gives 0.5 + 14 × 0.01 = 0.64. Both vertices
                    // of a pair get the same value.
                    uv.Add(ride * downstream);
                    uv.Add(ride * downstream);
                    // A quad is made only when the previous point was also drawn.
                    if (linked)
                    {
                        // The index g is the first vertex of the previous pair: g and g + 1 are
                        // the last point's sides, g + 2 and g + 3 the current point's. Each quad
                        // is added with both windings, so the strip shows from above and below.
                        int g = verts.Count - 4;
                        tris.Add(g);     tris.Add(g + 2); tris.Add(g + 1);
                        tris.Add(g + 1); tris.Add(g + 2); tris.Add(g + 3);
                        tris.Add(g);     tris.Add(g + 1); tris.Add(g + 2);
                        tris.Add(g + 1); tris.Add(g + 3); tris.Add(g + 2);
                    }
                    linked = true;
                }

                // A river with no drawn quads, such as one lying wholly under the sea, gets no
                // object.
                if (tris.Count == 0) continue;
                // 32-bit indices lift the 65535-vertex limit of the default 16-bit format.
                var riverMesh = new Mesh { indexFormat = IndexFormat.UInt32, name = "River" };
                riverMesh.SetVertices(verts);
                riverMesh.SetUVs(0, uv);
                riverMesh.SetTriangles(tris, 0);
                var normals = new Vector3[verts.Count];
                // Flat water: every normal points straight up rather than being recalculated from
                // the doubled triangles.
                for (int k = 0; k < normals.Length; k++) normals[k] = Vector3.up;
                riverMesh.normals = normals;
                riverMesh.RecalculateBounds();
                Add("River", riverMesh, riverMat);
                made++;
            }
            Debug.Log("Placed " + made + " rivers");

            // The lakes are a grid of their own, over the cells covered in water.
            int n = 2048 + 1;
            // One mesh per lake index, each with its own vertex list, triangle list and map from
            // height-map point to vertex.
            var lakeSheets = new Dictionary<int, (List<Vector3> verts, List<int> tris, Dictionary<int, int> made)>();
            (List<Vector3> verts, List<int> tris, Dictionary<int, int> made) sheet = default;
            // Shared with SheetVertex, and set for the current lake before its corners are made.
            float level = 0f;
            var near = default(Quavolio.Net.Terrain.RiverPoint);
            // Walks all 2048 × 2048 cells of the height grid, 4 units apart.
            for (int gz = 0; gz < n - 1; gz++)
                for (int gx = 0; gx < n - 1; gx++)
                {
                    // A cell belongs to a lake if any of its four corners lies under that lake's
                    // water. The corners are tried in order, and the first one found wins.
                    int lake = LakeAt(gx, gz);
                    if (lake < 0 && LakeAt(gx + 1, gz) >= 0) lake = LakeAt(gx + 1, gz);
                    if (lake < 0 && LakeAt(gx, gz + 1) >= 0) lake = LakeAt(gx, gz + 1);
                    if (lake < 0 && LakeAt(gx + 1, gz + 1) >= 0) lake = LakeAt(gx + 1, gz + 1);
                    if (lake < 0) continue;

                    // A cell where a river runs is the river's, since the two covers must not double up.
                    bool overRiver = true;
                    // The cell is skipped only if all four corners lie within the river's half
                    // width plus 1.2, the same margin the river strip uses. The expressions d % 2
                    // and d / 2 walk the corners (0,0), (1,0), (0,1), (1,1), and the loop stops at
                    // the first corner outside.
                    for (int d = 0; d < 4 && overRiver; d++)
                        overRiver = Land.RiverDistance((gx + d % 2) * 4f, (gz + d / 2) * 4f, ref near) < near.HalfWidth + 1.2f;
                    if (overRiver) continue;

                    // Both the out parameter and the new-entry branch set sheet, so it always
                    // refers to this lake's lists.
                    if (!lakeSheets.TryGetValue(lake, out sheet)) lakeSheets[lake] = sheet = (new List<Vector3>(), new List<int>(), new Dictionary<int, int>());

                    // SheetVertex reads sheet and level, so both must be set for this lake before the
                    // corners are made. Each lake keeps its own vertices, so a lake's sheet sits
                    // at that lake's level.
                    level = Land.Lakes[lake];
                    // Corners shared with neighbouring cells of the same lake reuse their vertex.
                    // The triangles wind the same way as in Grid, facing up.
                    int a = SheetVertex(gx, gz), b = SheetVertex(gx + 1, gz), c = SheetVertex(gx, gz + 1), e = SheetVertex(gx + 1, gz + 1);
                    sheet.tris.Add(a); sheet.tris.Add(c); sheet.tris.Add(b);
                    sheet.tris.Add(b); sheet.tris.Add(c); sheet.tris.Add(e);
                }

            foreach (var kv in lakeSheets)
            {
                var lm = new Mesh { indexFormat = IndexFormat.UInt32, name = "Lake" };
                lm.SetVertices(kv.Value.verts);
                lm.SetTriangles(kv.Value.tris, 0);
                var ln = new Vector3[kv.Value.verts.Count];
                for (int k = 0; k < ln.Length; k++) ln[k] = Vector3.up;
                lm.normals = ln;
                lm.RecalculateBounds();
                Add("Lake", lm, lakeMat);
            }
            Debug.Log("Placed " + lakeSheets.Count + " lakes");

            // Every water mesh becomes a child of Root with no shadows.
            void Add(string name, Mesh mesh, Material material)
            {
                var go = new GameObject(name);
                go.transform.SetParent(Root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = material;
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }

            // The lake at a height-map point, or -1 when the ground there is not under its water.
            int LakeAt(int gx, int gz)
            {
                // A point counts only when it has a lake index and its height is strictly below
                // that lake's level. The negated comparison also rejects NaN heights.
                int index = Land.LakeAtGrid(gx, gz);
                if (index < 0 || !(Land.Heights[gz * n + gx] < Land.Lakes[index])) return -1;
                return index;
            }

            // The vertex of the current lake sheet at a height-map point, made on first use.
            int SheetVertex(int gx, int gz)
            {
                // Keyed by the point's index in the height grid, so each lake makes each point
                // once. The vertex sits at the lake's level, 4 units per grid step.
                int key = gz * n + gx;
                if (!sheet.made.TryGetValue(key, out int v))
                {
                    sheet.made[key] = v = sheet.verts.Count;
                    sheet.verts.Add(new Vector3(gx * 4f, level, gz * 4f));
                }
                return v;
            }
        }

        /// <summary>A tiling normal map of wave crests, summed from forty waves with whole-number
        /// frequencies so the texture repeats seamlessly; every other wave leans towards one direction.</summary>
        private static Texture2D WaveNormals()
        {
            // A fixed seed of 77, so every run and every world seed produce the same wave texture.
            var rng = new System.Random(77);
            var dir = new Vector2[40];
            var amp = new float[40];
            var phase = new float[40];
            for (int i = 0; i < 40; i++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2);
                // Even-numbered waves get an angle within about ±0.85 radians of 45 degrees; the
                // odd ones can point anywhere.
                if (i % 2 == 0) angle = 45f * Mathf.Deg2Rad + (float)(rng.NextDouble() - 0.5) * 1.7f;
                // The harmonic, from 2 to 22, leans towards low values through the power 1.6.
                float harmonic = Mathf.Lerp(2f, 22f, Mathf.Pow((float)rng.NextDouble(), 1.6f));
                // Rounding both components to whole numbers makes each wave complete whole cycles
                // across the texture, which is what lets it tile. An angle of 45° with harmonic 10
                // gives (7, 7).
                dir[i] = new Vector2(Mathf.Round(Mathf.Cos(angle) * harmonic), Mathf.Round(Mathf.Sin(angle) * harmonic));
                // A direction that rounds to zero would contribute nothing, so it is replaced.
                if (dir[i] == Vector2.zero) dir[i] = new Vector2(2, 1);
                // Amplitude falls with frequency to the power −1.5, so finer waves are fainter.
                // (7, 7) has a magnitude of about 9.9 and an amplitude of about 0.032.
                amp[i] = 1f / Mathf.Pow(dir[i].magnitude, 1.5f);
                phase[i] = (float)(rng.NextDouble() * Math.PI * 2);
            }

            const int R = 256;
            var pixels = new Color32[R * R];
            float worst = 0f;
            var slopes = new Vector2[R * R];
            for (int row = 0; row < R; row++)
                for (int x = 0; x < R; x++)
                {
                    float u = x / (float)R * Mathf.PI * 2f, v = row / (float)R * Mathf.PI * 2f;

                    var slopeTotal = Vector2.zero;
                    for (int i = 0; i < 40; i++)
                        slopeTotal += dir[i] * (amp[i] * Mathf.Cos(dir[i].x * u + dir[i].y * v + phase[i]));
                    slopes[row * R + x] = slopeTotal;
                    // The largest slope magnitude anywhere, used to normalise every texel.
                    worst = Mathf.Max(worst, slopeTotal.magnitude);
                }
            for (int i = 0; i < slopes.Length; i++)
            {
                // Normalised so the steepest texel has slope 1.2, then turned into an up-facing
                // normal and packed from −1…1 into 0…255.
                var slope = slopes[i] / worst * 1.2f;
                var n = new Vector3(-slope.x, -slope.y, 1f).normalized;
                pixels[i] = new Color32(
                    (byte)((n.x * 0.5f + 0.5f) * 255), (byte)((n.y * 0.5f + 0.5f) * 255), (byte)((n.z * 0.5f + 0.5f) * 255), 255);
            }
            // Repeat wrapping matches the seamless tiling, and the texture is linear because it
            // holds normals, not colours.
            var tex = new Texture2D(R, R, TextureFormat.RGBA32, true, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8,
                name = "Water waves",
            };
            tex.SetPixels32(pixels);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Roads as strips six metres wide, laid just above the ground. Bridge spans
        /// get no surface.</summary>
        private void MakeRoads()
        {
            // Without the track material no roads are made at all.
            var track = Resources.Load<Material>("Ground/TrackMat");
            if (track == null) { Debug.LogWarning("Missing track material"); return; }
            var group = new GameObject("Roads").transform;
            group.SetParent(Root.transform, false);

            // Five points across each road, from −3 to +3 units (fractions of 6), giving four
            // quads across.
            var fractions = new float[] { -0.5f, -0.25f, 0f, 0.25f, 0.5f };
            for (int i = 0; i < Land.Roads.Count; i++)
                {
                var road = Land.Roads[i];
                // BridgeSegments is read as parallel to Roads; a road with no entry has no
                // bridges.
                var bridge = i < Land.BridgeSegments.Count ? Land.BridgeSegments[i] : null;
                var verts = new List<Vector3>();
                var uv = new List<Vector2>();
                var tris = new List<int>();
                float dist = 0f;
                for (int k = 0; k < road.Length; k++)
                {
                    var a = road[Mathf.Max(0, k - 1)];
                    var c = road[Mathf.Min(road.Length - 1, k + 1)];
                    var ride = new Vector2(c.X - a.X, c.Z - a.Z).normalized;
                    var right = new Vector2(-ride.y, ride.x);
                    // Distance along the road drives the V coordinate, one texture repeat per 6
                    // units, so the texture does not stretch where points are unevenly spaced.
                    if (k > 0) dist += Vector2.Distance(new Vector2(road[k].X, road[k].Z), new Vector2(road[k - 1].X, road[k - 1].Z));

                    // Each point across the road follows the ground.
                    foreach (float frac in fractions)
                    {
                        float x = road[k].X + right.x * frac * 6f;
                        float z = road[k].Z + right.y * frac * 6f;
                        // Each vertex sits 0.05 above the ground at its own position, so a road on
                        // a side slope tilts with the hill.
                        verts.Add(new Vector3(x, Land.Height(x, z) + 0.05f, z));
                        uv.Add(new Vector2(frac + 0.5f, dist / 6f));
                    }
                    // bridge[k − 1] marks the segment from point k − 1 to point k; a missing or
                    // short bridge array counts as no bridge. Vertices are still added at bridged
                    // points, so the indices stay in step.
                    if (k != 0
                        // No surface over a bridge segment.
                        && (bridge == null || k - 1 >= bridge.Length || !bridge[k - 1]))
                    {
                        // top is the first vertex of this point's row and bot the first of the
                        // previous row; each of the four gaps becomes two triangles.
                        int top = verts.Count - fractions.Length, bot = top - fractions.Length;
                        for (int j = 0; j < fractions.Length - 1; j++)
                        {
                            tris.Add(bot + j); tris.Add(bot + j + 1); tris.Add(top + j);
                            tris.Add(bot + j + 1); tris.Add(top + j + 1); tris.Add(top + j);
                        }
                    }
                }

                var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(tris, 0);
                // Unlike the water, roads get computed normals because they follow the ground's
                // slope; tangents are made as well.
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();

                var go = new GameObject("Road");
                go.transform.SetParent(group, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = track;

                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            Debug.Log("Placed " + Land.Roads.Count + " roads");
        }

        /// <summary>Places the buildings: one hidden template per shape with its material,
        /// copied for each building and destroyed afterwards. Shapes without art are skipped.</summary>
        private void MakeBuildings(Building[] buildings)
        {
            // templates is indexed by shape number, the same number a building holds in Model, so
            // BuildingShapes.Names gives the shapes in that order.
            var names = BuildingShapes.Names;
            var templates = new GameObject[names.Length];
            for (int m = 0; m < names.Length; m++)
            {
                var proto = Resources.Load<GameObject>("Art/" + names[m] + "/" + names[m]);
                var material = Resources.Load<Material>("Art/" + names[m] + "/" + names[m] + "_Mat");
                // A shape with a missing prefab or material keeps a null template, and its
                // buildings are skipped below.
                if (proto == null || material == null) { Debug.LogWarning("Missing building art " + names[m]); continue; }
                // Instancing is switched on in the loaded material itself, which every copy
                // shares.
                material.enableInstancing = true;
                templates[m] = UnityEngine.Object.Instantiate(proto);
                // Templates are kept inactive so they never show. Copies made from them start
                // inactive too and are switched on one by one.
                templates[m].SetActive(false);
                foreach (var r in templates[m].GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = material;
            }

            var group = new GameObject("Buildings").transform;
            group.SetParent(Root.transform, false);
            int placed = 0;
            foreach (var b in buildings)
            {
                var proto = templates[b.Model];
                if (proto == null) continue;
                var go = UnityEngine.Object.Instantiate(proto, new Vector3(b.X, b.Y, b.Z),
                    Quaternion.Euler(0f, b.Yaw * Mathf.Rad2Deg, 0f), group);
                go.SetActive(true);
                placed++;
            }
            // Templates are destroyed only after every building has its copy, so the copies are
            // not affected.
            foreach (var t in templates) if (t != null) UnityEngine.Object.Destroy(t);
            Debug.Log("Placed " + placed + " buildings");
        }

        /// <summary>Places the outskirts. A place whose art and material are found is copied from it;
        /// otherwise it is built from cubes, one per solid, in the drystone wall material.</summary>
        private void MakePlaces(Place[] places)
        {
            var group = new GameObject("Places").transform;
            group.SetParent(Root.transform, false);
            var names = PlaceShapes.Names;
            var templates = new GameObject[names.Length];
            var materials = new Material[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Unlike buildings, place art is instantiated straight from the loaded prefab with
                // no hidden template, and missing art is not logged.
                templates[i] = Resources.Load<GameObject>("Art/" + names[i] + "/" + names[i]);
                materials[i] = Resources.Load<Material>("Art/" + names[i] + "/" + names[i] + "_Mat");
            }

            var brick = Resources.Load<Material>("Art/Wall_Dry/Wall_Dry_Mat");
            int blocks = 0;
            foreach (var draw in places)
            {
                var p = draw;
                // Both the prefab and its material must be found; otherwise the place is assembled
                // from its solids.
                if (templates[p.Model] != null && materials[p.Model] != null)
                {
                    foreach (var r in UnityEngine.Object.Instantiate(templates[p.Model], new Vector3(p.X, p.Y, p.Z),
                        Quaternion.Euler(0f, p.Yaw * Mathf.Rad2Deg, 0f), group).GetComponentsInChildren<MeshRenderer>())
                        r.sharedMaterial = materials[p.Model];
                    continue;
                }
                // Solids takes the place by reference, so it works on the local copy p.
                foreach (var s in Outskirts.Solids(ref p))
                {
                    // Each block is cut to at most 2.8 above the higher of its base and the
                    // place's height. With a base of 10, a place height of 12 and a top of 20, the
                    // top becomes 14.8, and the cube is 4.8 tall, centred at 12.4.
                    float y1 = Mathf.Min(s.Y1, Mathf.Max(s.Y0, p.Y) + 2.8f);
                    var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    // The primitive's collider is removed, so these blocks have no physics.
                    UnityEngine.Object.Destroy(part.GetComponent<Collider>());
                    part.transform.SetParent(group, false);
                    part.transform.SetPositionAndRotation(new Vector3(s.X, (s.Y0 + y1) / 2f, s.Z), Quaternion.Euler(0f, s.Yaw * Mathf.Rad2Deg, 0f));
                    // The height is kept to at least 0.05, so a block whose top was cut below its
                    // base still gets a positive scale.
                    part.transform.localScale = new Vector3(s.L, Mathf.Max(0.05f, y1 - s.Y0), s.W);
                    // Without the wall material the cubes keep the primitive's default material.
                    if (brick != null) part.GetComponent<MeshRenderer>().sharedMaterial = brick;
                    blocks++;
                }
            }
            Debug.Log("Placed " + places.Length + " outskirts places (" + blocks + " stand-in blocks)");
        }

        /// <summary>Places a drystone wall section at each of the given spots.</summary>
        private void MakeWalls((float X, float Z, float Y, float Yaw)[] walls)
        {
            // One section prefab and one material serve every wall; if either is missing, no walls
            // are placed.
            var proto = Resources.Load<GameObject>("Art/Wall_Dry/Wall_Dry");
            var material = Resources.Load<Material>("Art/Wall_Dry/Wall_Dry_Mat");
            if (proto == null || material == null) { Debug.LogWarning("Missing wall art"); return; }
            material.enableInstancing = true;

            var group = new GameObject("Walls").transform;
            group.SetParent(Root.transform, false);
            // Each copy is instantiated directly from the prefab under the Walls group and gets
            // the shared material on every renderer.
            foreach (var w in walls)
            {
                var go = UnityEngine.Object.Instantiate(proto, new Vector3(w.X, w.Y, w.Z),
                    Quaternion.Euler(0f, w.Yaw * Mathf.Rad2Deg, 0f), group);
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = material;
            }
            Debug.Log("Placed " + walls.Length + " wall sections");
        }

        /// <summary>Places the rocks, one hidden template per kind, copied for each rock.</summary>
        private void MakeRocks(Quavolio.Net.Rock[] rocks)
        {
            // One template per entry of RockArt. A rock's Kind is cast to an index into it, so
            // Kind values are read as 0 to 5 in RockArt's order.
            var templates = new GameObject[RockArt.Length];
            for (int i = 0; i < RockArt.Length; i++)
            {
                // A ready prefab under Rocks/ is used as it is.
                var proto = Resources.Load<GameObject>("Rocks/" + RockArt[i]);
                if (proto != null)
                {
                    templates[i] = UnityEngine.Object.Instantiate(proto);
                    templates[i].SetActive(false);
                    continue;
                }

                var art = Resources.Load<GameObject>("Art/" + RockArt[i] + "/" + RockArt[i]);
                var material = Resources.Load<Material>("Art/" + RockArt[i] + "/" + RockArt[i] + "_Mat");
                if (art == null || material == null) { Debug.LogWarning("Missing rock art " + RockArt[i]); continue; }
                material.enableInstancing = true;
                // Otherwise the art gets its material set on every renderer.
                templates[i] = UnityEngine.Object.Instantiate(art);
                templates[i].SetActive(false);
                foreach (var r in templates[i].GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = material;
            }

            var group = new GameObject("Rocks").transform;
            group.SetParent(Root.transform, false);
            int made = 0;
            foreach (var r in rocks)
            {
                int kind = (int)r.Kind;
                // Rocks whose art was not found are skipped.
                if (templates[kind] == null) continue;
                var go = UnityEngine.Object.Instantiate(templates[kind], new Vector3(r.X, r.Y, r.Z),
                    Quaternion.Euler(0f, r.Yaw * Mathf.Rad2Deg, 0f), group);
                go.SetActive(true);
                made++;
            }
            // The hidden templates are destroyed once every rock has its copy.
            foreach (var t in templates) if (t != null) UnityEngine.Object.Destroy(t);
            Debug.Log("Placed " + made + " rocks");
        }

        // --------------------------------------------------------------------------

        /// <summary>A flat grid mesh at height `y', facing up.</summary>
        /// <param name="keep">Given a cell's corner, whether the cell is part of the mesh.</param>
        private static Mesh Grid(float x0, float z0, float size, float cell, Func<float, float, bool> keep, float y)
        {
            // The cell count rounds up, so the grid can reach past x0 + size: a size of 1000 with
            // 64-unit cells makes 16 cells covering 1024.
            int cells = Mathf.CeilToInt(size / cell);
            var verts = new List<Vector3>();
            var tris = new List<int>();

            // Corners are shared between neighbouring cells and made only when used.
            var index = new int[(cells + 1) * (cells + 1)];
            // −1 marks a corner not yet made; V creates it on first use and returns the same index
            // after that.
            for (int i = 0; i < index.Length; i++) index[i] = -1;
            int V(int cx, int cz)
            {
                int i = cz * (cells + 1) + cx;
                if (index[i] < 0)
                {
                    index[i] = verts.Count;
                    verts.Add(new Vector3(x0 + cx * cell, y, z0 + cz * cell));
                }
                return index[i];
            }

            for (int cz = 0; cz < cells; cz++)
                for (int cx = 0; cx < cells; cx++)
                {
                    // keep receives the cell's lower corner in world units. A rejected cell adds
                    // no triangles, and its corners are made only if a kept neighbour uses them.
                    if (!keep(x0 + cx * cell, z0 + cz * cell)) continue;
                    int a = V(cx, cz), b = V(cx + 1, cz), c = V(cx, cz + 1), e = V(cx + 1, cz + 1);
                    // The triangles a-c-b and b-c-e run clockwise seen from above, which faces
                    // them up in Unity.
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(e);
                }

            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            // Every normal points straight up, matching the flat sheet.
            var normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }

        // The ground layers: art, tile size in metres, tint.
        private static readonly (string, float, Color)[] Layers = new[]
        {
            ("MoorDry", 2.0f,  new Color(0.78f, 0.78f, 0.72f)),
            ("MoorDry", 8.6f,  new Color(0.74f, 0.75f, 0.68f)),
            ("MoorDry", 2.6f,  new Color(0.78f, 0.77f, 0.68f)),
            ("MoorLush", 2.0f, new Color(0.66f, 0.70f, 0.60f)),
            ("Stones",  2.5f,  Color.white),
            ("PeatBog", 2.0f,  Color.white),
            ("Shingle", 1.0f,  Color.white),
            ("ForestFloor", 2.5f, Color.white),
        };

        // A kind of plant: which cover map it follows, its arts, how far it is drawn and
        // how it is sized, swayed, sunk and tilted.
        private struct PlantLayer
        {
            /// <summary>
            /// Index of the cover map in Compute's array that decides where this plant grows.
            /// </summary>
            public int Map;
            public string[] Arts;
            /// <summary>How far the plants are drawn.</summary>
            public float Range;
            public float Near;
            public float Thin;
            public float Boost;
            public float Lod;
            public float Density, Min, Max, Sway, Sink, Tilt, Vary;
            public bool Shadows, Rest;
        }

        /// <summary>
        /// Defaults for swaying plants: no shadows, small sink and tilt, full variation. Near and
        /// Range come from the caller.
        /// </summary>
        private static PlantLayer Plant(int map, string[] arts, float range, float near,
            float density, float min, float max, float sway)
        {
            return new PlantLayer {
                Map = map, Arts = arts, Range = range, Near = near, Thin = 1.6f, Boost = 1.5f, Lod = 14f,
                Density = density, Min = min, Max = max, Sway = sway, Sink = 0.03f, Tilt = 0.9f, Vary = 1f };
        }

        /// <summary>Stumps and stones: they do not sway and they cast shadows.</summary>
        private static PlantLayer Solid(int map, string[] arts, float range,
            float density, float min, float max, float sink)
        {
            // Solid objects: Near just past Range, no thinning or boost, a longer LOD distance,
            // and Sway left at 0.
            return new PlantLayer {
                Map = map, Arts = arts, Range = range, Near = range + 1f, Thin = 0f, Boost = 1f, Lod = 40f,
                Density = density, Min = min, Max = max, Sink = sink, Tilt = 0.85f, Shadows = true, Vary = 0.4f };
        }

        /// <summary>The same layer with Rest set.</summary>
        private static PlantLayer Rest(PlantLayer p) { p.Rest = true; return p; }

        /// <summary>
        /// Each entry becomes one spec per art in Poll, and several entries can read the same map.
        /// The order also sets the salts Poll hands out, so inserting or reordering entries changes
        /// every later entry's salt.
        /// </summary>
        private static readonly PlantLayer[] Plants = new[]
        {
            // Dry grass.
            Plant(DryGrassMap, new[] { "Dead_Grass_02_Var1", "Dead_Grass_02_Var2", "Dead_Grass_02_Var3", "Dead_Grass_02_Var4",
                "Dead_Grass_02_Var6", "Dead_Grass_02_Var7", "Dead_Grass_02_Var8", "Dead_Grass_02_Var10", "Dead_Grass_02_Var11", "Dead_Grass_02_Var12", "TS_GrassDry_A", "TS_GrassDry_B", "TS_GrassDry_C" }, 230f, 28f, 3.2f, 0.7f, 1.25f, 0.2f),
            // Lush meadow grass.
            Plant(LushGrassMap, new[] { "Meadow_Grass_01_Var1", "Meadow_Grass_01_Var2", "Meadow_Grass_01_Var3", "Meadow_Grass_01_Var4",
                "Meadow_Grass_01_Var5", "Meadow_Grass_01_Var6", "TS_Grass_A", "TS_Grass_B", "TS_Grass_C", "TS_Grass_D" }, 230f, 28f, 2.6f, 0.7f, 1.2f, 0.22f),
            // Clover among the lush grass.
            Plant(LushGrassMap, new[] { "Clover_01_Var1", "Clover_01_Var3" }, 90f, 20f, 0.25f, 0.7f, 1.1f, 0.12f),
            // Dry grass on the heather.
            Plant(HeatherMap, new[] { "Dead_Grass_02_Var1", "Dead_Grass_02_Var2", "Dead_Grass_02_Var4",
                "Dead_Grass_02_Var6", "Dead_Grass_02_Var7", "Dead_Grass_02_Var10", "TS_GrassDry_A" }, 170f, 30f, 3.2f, 0.75f, 1.3f, 0.18f),
            // Low scrub on the heather.
            Plant(HeatherMap, new[] { "Dead_Plant3_03_Var1", "Dead_Plant3_03_Var2", "Dead_Plant3_03_Var4", "Bush_Twig_01_Var3" }, 110f, 22f, 0.5f, 0.8f, 1.3f, 0.06f),
            // Bracken.
            Plant(BrackenMap, new[] { "Fern_var01", "Fern_var02", "Fern_var03", "TS_Fern_A", "TS_Fern_B", "TS_Fern_C" }, 130f, 25f, 0.9f, 0.75f, 1.25f, 0.1f),
            // Rushes.
            Plant(RushesMap, new[] { "GrassGreen_qheqG2_01", "GrassGreen_qheqG2_02", "GrassGreen_qheqG2_03", "GrassGreen_qheqG2_04" }, 140f, 25f, 2.2f, 0.8f, 1.3f, 0.18f),
            // Weeds on bare earth.
            Plant(EarthMap, new[] { "Dead_Plant3_03_Var1", "Dead_Plant3_03_Var2", "Dead_Plant3_03_Var3", "Dead_Plant3_03_Var4", "Dead_Plant3_03_Var5", "Dead_Plant3_03_Var6",
                "Bush_Twig_01_Var3", "Bush_Twig_01_Var4", "Clover_01_Var2", "Clover_01_Var4" }, 70f, 18f, 0.25f, 0.7f, 1.2f, 0.08f),
            // The forest floor: ferns and twiggy bushes.
            Plant(WoodsMap, new[] { "Fern_var01", "Fern_var02", "Fern_var03", "TS_Fern_A", "TS_Fern_B", "TS_Fern_C",
                "Bush_Twig_01_Var3", "Bush_Twig_01_Var4" }, 100f, 25f, 0.6f, 0.8f, 1.25f, 0.05f),
            // Stumps in the woods.
            Solid(WoodsMap, new[] { "Stump_04" }, 140f, 0.001f, 0.8f, 1.2f, 0.08f),

            // Stones on stony ground.
            Rest(Solid(StoneMap, new[] { "rock_granite_M_rgAsy", "Rock_Granite_rcCwC", "Rock_Granite_reFto" }, 220f, 0.012f, 0.25f, 0.6f, 0.35f)),
        };

        /// <summary>
        /// Indexed by rock Kind. Each name is looked up first under Rocks/, then as Art/name/name
        /// with a name_Mat material.
        /// </summary>
        private static readonly string[] RockArt = { "Tor_A", "Tor_B", "Tor_C", "Boulder_A", "Boulder_B", "Boulder_C" };
    }
}

/*
 * Runs one scripted camera tour, chosen by Options.Showcase, and saves each view as a 1600x900 PNG
 * in Options.ShotsDir, or in the working directory when that is null. Start takes the camera from
 * WorldLook.Setup, applies the -noao and -nopost switches, and hands the camera to the named tour
 * coroutine, then quits once that tour's enumerator has finished. Most tours first build the
 * seeded world with WorldTerrain.Begin and poll it to completion. The static helpers turn that
 * world's terrain, roads, rivers, farms and buildings into camera positions and aim points. Perf
 * and World also log frame timings, and any name with no tour of its own is loaded as a single art
 * model and photographed from set angles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Quavolio.Net;
using Terrain = Quavolio.Net.Terrain;

namespace Quavolio.Client
{
    /// <summary>A scene to check how something looks before a long playtest.
    /// Run with  -showcase X  for the thing it names, and it takes a screenshot of each
    /// view and quits.  BuildKit  X = BuildKit;  World = the monument, a cottage inside,
    /// a bridge, its reservoir, a hay bale in a field, a boulder on the moor.</summary>
    public sealed class Showcase : MonoBehaviour
    {
        /// <summary>
        /// Supplies Showcase (the tour to run), Seed (for every tour that builds a world) and
        /// ShotsDir (where the pictures go). It must be assigned before Start runs.
        /// </summary>
        public ClientOptions Options;

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so each yield return null waits one
        /// frame. Yielding a nested enumerator runs that enumerator to its end before the next
        /// line. The tour names are tested in turn, and a name that matches none of them falls
        /// through to the single-model view at the end.
        /// </summary>
        private IEnumerator Start()
        {
            // This camera is the one every tour below moves, aims and captures.
            var cam = WorldLook.Setup();

            // -noao switches the renderer features off, and -nopost the post-processing
            // volumes, so the picture can show what each costs.

            var args = Environment.GetCommandLineArgs();
            // Only whether the flag appears anywhere among the arguments matters. It takes no
            // value.
            if (System.Array.IndexOf(args, "-noao") >= 0)
            {
                // This assumes the camera carries URP's additional camera data, because the
                // renderer's feature list is reached through it.
                var renderer = cam.GetComponent<UniversalAdditionalCameraData>().scriptableRenderer;
                // The features are reached by reflection, as the property is not public. If it is
                // not found or is not a list of features, nothing is switched off.
                var prop = typeof(ScriptableRenderer).GetProperty("rendererFeatures",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Every feature in the list is deactivated, and each one's name is logged so the
                // log shows what was left out of the pictures.
                if (prop?.GetValue(renderer) is List<ScriptableRendererFeature> features)
                    foreach (var f in features)
                    {
                        f.SetActive(false);
                        Debug.Log($"SHOWCASE switched off {f.name}");
                    }
            }
            // Only Volume components that exist at this moment are disabled. Volumes created
            // later, for example by a world built inside a tour, stay on.
            if (System.Array.IndexOf(args, "-nopost") >= 0)
                foreach (var v in FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None))
                    v.enabled = false;

            // Each branch below waits for its tour to finish and then quits with exit code 0.
            var what = Options.Showcase;
            if (what == "BuildKit")
            {
                yield return BuildKit(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "World")
            {
                yield return World(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "Zombies")
            {
                yield return Zombies(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "Survivors")
            {
                yield return Survivors(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "FenceEnds")
            {
                yield return FenceEnds(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "Bridges")
            {
                yield return Bridges(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "Check")
            {
                // Check only builds the world for the seed and exits, so a run can time or
                // exercise world generation without taking any pictures.
                var world = WorldTerrain.Begin(Options.Seed);
                while (!world.Poll()) yield return null;
                Application.Quit(0);
                yield break;
            }
            if (what == "Views")
            {
                // -views takes records  label,x,y,z,aimX,aimY,aimZ  separated by ;, and
                // -hide a list of parts of the world to hide while they are taken.
                var world = WorldTerrain.Begin(Options.Seed);
                while (!world.Poll()) yield return null;
                // Every tour that builds a world calls these two in this order once Poll reports
                // it ready. Weather may be null, so it is guarded.
                WorldLook.RemoveFlatGround();
                WorldLook.Weather?.SetLand(world.Land);
                // The value after -hide is split on commas and compared with the names of the
                // direct children of world.Root. A matching child is deactivated for all the
                // views, and deeper descendants are never matched.
                var hide = Array.IndexOf(args, "-hide");
                if (hide >= 0 && hide + 1 < args.Length)
                    foreach (Transform child in world.Root.transform)
                        if (Array.IndexOf(args[hide + 1].Split(','), child.name) >= 0) child.gameObject.SetActive(false);
                // If -views is missing or is the last argument, the empty string splits into one
                // empty record, which fails the length check below, so no picture is taken.
                var from = Array.IndexOf(args, "-views");
                Directory.CreateDirectory(Options.ShotsDir ?? ".");
                // For example the record "gate,100,20,300,150,15,320" puts the camera at (100, 20,
                // 300) aimed at (150, 15, 320) and writes View-gate.png.
                foreach (var record in (from >= 0 && from + 1 < args.Length ? args[from + 1] : "").Split(';'))
                {
                    var v = record.Split(',');
                    // A record with fewer than seven fields is skipped. Fields after the seventh
                    // are ignored.
                    if (v.Length < 7) continue;
                    cam.fieldOfView = 70;
                    // A field that float.Parse cannot read throws here, which ends the coroutine
                    // before the quit below.
                    cam.transform.position = new Vector3(Coord(1, v), Coord(2, v), Coord(3, v));
                    cam.transform.LookAt(new Vector3(Coord(4, v), Coord(5, v), Coord(6, v)));
                    // Six frames let the new position take effect, and then the tour waits while
                    // FoliageField.Busy, giving up after 600 frames so a stuck flag cannot hold
                    // the run forever.
                    for (var i = 0; i < 6; i++) yield return null;
                    for (var i = 0; i < 600 && FoliageField.Busy; i++) yield return null;
                    yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"View-{v[0]}.png"), 1600, 900);
                }
                Application.Quit(0);
                yield break;
            }
            if (what == "Perf")
            {
                yield return Perf(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "Water")
            {
                yield return Water(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "Grass")
            {
                yield return Grass(cam);
                Application.Quit(0);
                yield break;
            }
            if (what == "Trees")
            {
                yield return Trees(cam);
                Application.Quit(0);
                yield break;
            }

            // Any other name is looked up as Resources/Art/<name>/<name> for the model and
            // Resources/Art/<name>/<name>_Mat for its material.
            var model = Resources.Load<GameObject>($"Art/{what}/{what}");
            var material = Resources.Load<Material>($"Art/{what}/{what}_Mat");
            if (model == null || material == null)
            {
                Debug.LogError($"SHOWCASE missing art for {what} (model {model != null}, material {material != null})");
                // Exit code 2 marks missing art, separate from the 0 of a finished tour. The log
                // says which of the two assets failed to load.
                Application.Quit(2);
                yield break;
            }

            // Set just above the ground, where the player would hold it.
            var at = new Vector3(400, 1.3f, 400);
            // At height 1.3, above the ground plane at zero, so the model is clear of the ground
            // for the held views.
            var go = Instantiate(model, at, Quaternion.identity);
            // Every renderer in the model gets the one loaded material, replacing whatever the
            // prefab had.
            foreach (var r in go.GetComponentsInChildren<Renderer>()) r.sharedMaterial = material;
            // The mesh, and further down the bounds, come from the first MeshFilter and first
            // Renderer only, so a model of several meshes is judged by its first part.
            var mesh = go.GetComponentInChildren<MeshFilter>().sharedMesh;
            var b = go.GetComponentInChildren<Renderer>().bounds;
            var ext = b.size;

            // Lay the model along z, the way it is held, before anything else looks at
            // the orientation.
            var along = ext.x >= ext.y && ext.x >= ext.z ? Vector3.right : (ext.z >= ext.y ? Vector3.forward : Vector3.up);
            // The longest extent wins, and ties go to x, then z. A size of (0.1, 0.2, 0.9) picks
            // forward and needs no turn; (1.2, 0.1, 0.2) picks right.
            Debug.Log($"SHOWCASE {what}: bounds centre {b.center} size {ext}, {mesh.triangles.Length / 3} triangles, length along {along}");
            // A yaw of -90 carries local +x onto +z, and a pitch of 90 carries local +y onto +z,
            // so either way the long axis ends up along z. A model already long in z is left as it
            // is.
            if (along == Vector3.right)
                go.transform.rotation = Quaternion.Euler(0, -90, 0);
            else if (along == Vector3.up)
                go.transform.rotation = Quaternion.Euler(90, 0, 0);
            // A frame passes before the bounds are read again for the new orientation.
            yield return null;

            // The fuller end toward -z, the end the held view looks from.
            b = go.GetComponentInChildren<Renderer>().bounds;
            // Fullness measures the vertical spread of the vertices in the outer third at each
            // end. If the +z end is the taller one, a half turn about y puts it at -z, the end the
            // held view looks from.
            if (Fullness(mesh, go.transform, b, 1) > Fullness(mesh, go.transform, b, -1))
                go.transform.rotation = Quaternion.Euler(0, 180, 0) * go.transform.rotation;
            yield return null;

            // After both turns the bounds are read a third time. L is the half length along z,
            // which places the held and close cameras just beyond the near end.
            b = go.GetComponentInChildren<Renderer>().bounds;
            var c = b.center;
            var L = b.extents.z;
            // Each entry is label, camera position, aim point and field of view. With L = 0.4 the
            // held camera sits at c + (0.10, 0.13, -0.45) and looks at c + (0.02, 0.02, 1.9), a
            // little right of and above the near end, looking down the length.
            var views = new (string, Vector3, Vector3, float)[]
            {
                ("held", c + new Vector3(0.10f, 0.13f, -L - 0.05f), c + new Vector3(0.02f, 0.02f, L + 1.5f), 55),
                ("side", c + new Vector3(1.55f, 0.10f, 0), c, 45),
                ("quarter", c + new Vector3(0.9f, 0.45f, 0.9f), c, 45),
                ("other side", c + new Vector3(-1.55f, 0.10f, 0), c, 45),
                ("close", c + new Vector3(0.32f, 0.10f, -L * 0.55f), c + new Vector3(0, -0.02f, -L * 0.45f), 40),
            };
            // The folder is created before the first capture. CreateDirectory does nothing if it
            // already exists.
            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            foreach (var (label, pos, aim, fov) in views)
            {
                cam.fieldOfView = fov;
                cam.transform.position = pos;
                cam.transform.LookAt(aim);
                // Two frames pass after each move before the capture.
                yield return null;
                yield return null;
                // The files are named <name>-<label>.png, for example Axe-side.png for a model
                // named Axe.
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"{what}-{label}.png"), 1600, 900);
            }

            // A quarter roll about z, applied on top of the held orientation, lays the model on
            // its side.
            go.transform.rotation = Quaternion.Euler(0, 0, 90) * go.transform.rotation;
            yield return null;
            b = go.GetComponentInChildren<Renderer>().bounds;
            // The model is lowered or raised so its lowest point sits 2 mm above height zero. A
            // bottom at -0.3, for example, moves the model up by 0.302.
            go.transform.position += new Vector3(0, -b.min.y + 0.002f, 0);
            yield return null;
            b = go.GetComponentInChildren<Renderer>().bounds;
            cam.fieldOfView = 50;
            // The camera stands 1.2 right, 1.55 up and 0.9 back from the centre of the lowered
            // bounds, looking down at the model where it lies.
            cam.transform.position = b.center + new Vector3(1.2f, 1.55f, -0.9f);
            cam.transform.LookAt(b.center);
            yield return null;
            yield return null;
            yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"{what}-on the ground.png"), 1600, 900);
            Application.Quit(0);
        }

        /// <summary>
        /// Parses field i of a -views record with the invariant culture, so "1.5" reads the same on
        /// every system locale.
        /// </summary>
        private static float Coord(int i, string[] v) => float.Parse(v[i], CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds a fixed two-room building from structure pieces, hands all of them to a
        /// StructureViews at once, and photographs it from six places.
        /// </summary>
        private IEnumerator BuildKit(Camera cam)
        {
            var parent = new GameObject("Structures").transform;
            var views = new StructureViews(parent, WorldLook.LoadMaterial("Structure", Color.grey));
            var pieces = new List<StructureState>();
            uint id = 1;
            // Each call takes the next id, starting at 1, from the captured local id, so no two
            // pieces share an id. Yaw is in radians.
            void Add(StructureKind kind, float x, float y, float z, float yaw)
                => pieces.Add(new StructureState { Id = id++, Kind = kind, X = x, Y = y, Z = z, Yaw = yaw });

            // A small two-room building with a workbench, walls round it and an upper floor,
            // that the views can look at from outside and walk into.
            Add(StructureKind.WoodFoundation, 400, 0, 400, 0);
            // The two foundations are 3 apart in x, and the walls below sit 1.5 from their
            // centres, at x 398.5 and 404.5 and at z 398.5 and 401.5.
            Add(StructureKind.WoodFoundation, 403, 0, 400, 0);
            Add(StructureKind.Workbench1, 400, 0, 398.5f, 0);
            // The front edge of the first foundation, at (400, 398.5), gets the workbench instead
            // of a wall. The doorway view looks in through that side.
            Add(StructureKind.WoodWall, 403, 0, 398.5f, 0);
            Add(StructureKind.WoodWall, 400, 0, 401.5f, (float)Math.PI);
            Add(StructureKind.WoodWall, 403, 0, 401.5f, (float)Math.PI);
            Add(StructureKind.WoodWall, 398.5f, 0, 400, 1.5707964f);
            Add(StructureKind.WoodWall, 404.5f, 0, 400, -1.5707964f);
            // The upper storey, at height 3, covers only the second foundation. Its west wall
            // stands at x 401.5, between the two foundations.
            Add(StructureKind.WoodFloor, 403, 3, 400, 0);
            Add(StructureKind.WoodWall, 403, 3, 398.5f, 0);
            Add(StructureKind.WoodWall, 403, 3, 401.5f, (float)Math.PI);
            Add(StructureKind.WoodWall, 401.5f, 3, 400, 1.5707964f);
            Add(StructureKind.WoodWall, 404.5f, 3, 400, -1.5707964f);
            // Every piece goes in under cell key 0, so the whole building is shown through a
            // single call.
            views.SetCell(0, pieces);
            yield return null;

            // Most views aim at the middle of the building, between the two foundations and a
            // little above the ground floor.
            var look = new Vector3(401.5f, 2.2f, 400);
            var v = new (string, Vector3, Vector3, float)[]
            {
                ("front", new Vector3(400.5f, 1.7f, 390), look, 55),
                ("corner", new Vector3(410, 2, 393), look, 50),
                ("back corner", new Vector3(394, 3.5f, 408), look, 50),
                ("doorway", new Vector3(400.3f, 1.65f, 396.6f), new Vector3(400, 1.4f, 400), 60),
                ("inside", new Vector3(399.1f, 1.65f, 400.6f), new Vector3(404, 1.5f, 399), 75),
                ("wall close", new Vector3(403.4f, 1.6f, 397.4f), new Vector3(404.2f, 1.3f, 398.4f), 55),
            };
            // Each view waits two frames after moving and writes BuildKit-<label>.png.
            foreach (var (label, p, aim, fov) in v)
            {
                cam.fieldOfView = fov;
                cam.transform.position = p;
                cam.transform.LookAt(aim);
                yield return null;
                yield return null;
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"BuildKit-{label}.png"), 1600, 900);
            }
        }

        /// <summary>
        /// Photographs each tree model at its most detailed level, one at a time, with the camera
        /// distance scaled to the model's size.
        /// </summary>
        private IEnumerator Trees(Camera cam)
        {
            // Every tree model the forest uses, one at a time, at its most detailed.
            var names = new SortedSet<string>();
            // ForestRenderer.Scanned holds groups of model names. The sorted set removes names
            // that appear in more than one group and makes the shots come out in name order.
            foreach (var kind in ForestRenderer.Scanned)
                foreach (var name in kind) names.Add(name);

            // -showtrees prefix shows only the models whose names start with it.
            var args = Environment.GetCommandLineArgs();
            var only = Array.IndexOf(args, "-showtrees");
            // A -showtrees value replaces the whole list with every GameObject under
            // Resources/Store whose name begins with that value. With no value after the flag, the
            // forest list stands.
            if (only >= 0 && only + 1 < args.Length)
            {
                names.Clear();
                foreach (var store in Resources.LoadAll<GameObject>("Store"))
                    if (store.name.StartsWith(args[only + 1])) names.Add(store.name);
            }

            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            var at = new Vector3(400, 0, 400);
            foreach (var modelName in names)
            {
                var model = Resources.Load<GameObject>($"Store/{modelName}/{modelName}");
                // A name with no prefab at Store/<name>/<name> is logged and skipped without
                // ending the tour.
                if (model == null)
                {
                    Debug.Log($"SHOWCASE Trees: {modelName} not in the build");
                    continue;
                }
                var tree = Instantiate(model, at, Quaternion.identity);
                // Forcing level 0 on every LOD group keeps the full model in the picture whatever
                // the camera distance.
                foreach (var group in tree.GetComponentsInChildren<LODGroup>()) group.ForceLOD(0);
                // The bounds start as a zero-size box at the placement point, so that point always
                // lies inside them, and they then grow to cover every mesh renderer.
                var b = new Bounds(at, Vector3.zero);
                foreach (var r in tree.GetComponentsInChildren<MeshRenderer>()) b.Encapsulate(r.bounds);
                var largest = Mathf.Max(b.size.y, b.size.x, b.size.z);
                cam.fieldOfView = 50;
                // The camera backs off along -z by 1.25 times the largest dimension. A tree 20
                // tall and 10 wide standing at height 0 has its centre at 10, so the camera goes
                // to height 10 - 6 + 1.7 = 5.7, and 25 back.
                cam.transform.position = b.center + new Vector3(0, -b.extents.y * 0.6f + 1.7f, -largest * 1.25f);
                cam.transform.LookAt(b.center);
                yield return null;
                yield return null;
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Tree-{modelName}.png"), 1600, 900);
                // Each tree is destroyed before the next one is placed, and one frame passes so it
                // is gone from the next shot.
                Destroy(tree);
                yield return null;
            }
        }

        /// <summary>
        /// Lines up five zombies, lets their animations settle, takes four still shots, then drives
        /// the four living ones at three paces and takes eight frames of each.
        /// </summary>
        private IEnumerator Zombies(Camera cam)
        {
            // A row of zombies, one of each type standing idle and one dead, facing
            // the camera.
            var at = new Vector3(400, 0, 400);
            // The point they face, 100 in front of the row toward -z, which is also where the
            // cameras stand.
            var you = at + new Vector3(0, 0, -100);
            // Every entry has zero motion. The first four stand idle and the fifth plays its
            // death.
            var moves = new[]
            {
                ("Idle", new Vector3(0, 0, 0)),
                ("Idle", new Vector3(0, 0, 0)),
                ("Idle", new Vector3(0, 0, 0)),
                ("Idle", new Vector3(0, 0, 0)),
                ("Death", new Vector3(0, 0, 0)),
            };
            var bodies = new ZombieBody[moves.Length];
            var roots = new Transform[moves.Length];
            for (var i = 0; i < moves.Length; i++)
            {
                var root = new GameObject($"Zombie {moves[i].Item1}").transform;
                // The row is centred on the placement point, 1.6 apart, so x runs from -3.2 to
                // +3.2. Yaw 180 turns them toward -z and the camera.
                root.position = at + new Vector3((i - 2) * 1.6f, 0, 0);
                root.rotation = Quaternion.Euler(0, 180, 0);
                // The seeds are 3, 10, 17, 24 and 31. The first four take zombie types 0 to 3, and
                // the dead fifth reuses type 0.
                bodies[i] = ZombieBody.Attach(root, i * 7 + 3, (ZombieType)(i < 4 ? i : 0));
                roots[i] = root;
                // A null body means the zombie art did not load, and the tour stops at the first
                // one.
                if (bodies[i] == null)
                {
                    Debug.LogError("SHOWCASE Zombies: no zombie art in the build");
                    yield break;
                }
            }
            // Let the animations settle into their poses before the shots.
            var until = Time.realtimeSinceStartup + 1.2f;
            // 1.2 seconds of real time, whatever the frame rate, with every body updated every
            // frame. The death entry gets 0 in place of the 100 the others get.
            while (Time.realtimeSinceStartup < until)
            {
                for (var i = 0; i < moves.Length; i++)
                {
                    var target = moves[i].Item1 == "Attack" ? roots[i].position + new Vector3(0, 0, -1) : you;
                    bodies[i].Update(moves[i].Item2, moves[i].Item1 == "Death" ? (byte)0 : (byte)100, target);
                }
                yield return null;
            }

            var look = at + new Vector3(0, 1, 0);
            var v = new (string, Vector3, Vector3, float)[]
            {
                ("group", at + new Vector3(0.4f, 1.65f, -6.5f), look, 55),
                ("close", at + new Vector3(-0.5f, 1.6f, -1.6f), at + new Vector3(-1.6f, 1.3f, 0), 50),
                ("face", at + new Vector3(-1.45f, 1.55f, -0.75f), at + new Vector3(-1.6f, 1.45f, 0), 45),
                ("side", at + new Vector3(6.5f, 1.65f, -1.5f), look, 50),
            };
            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            foreach (var (label, p, aim, fov) in v)
            {
                cam.fieldOfView = fov;
                cam.transform.position = p;
                cam.transform.LookAt(aim);
                yield return null;
                yield return null;
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Zombies-{label}.png"), 1600, 900);
            }

            // The four living ones moving at three paces, seen from the side, a shot
            // every eighth of a second.
            foreach (var (label, pace) in new[] { ("hurry", 1.2f), ("chase", 1.8f), ("sprint", 7f) })
            {
                // One second of updates at the new pace comes before any shot, while the zombies
                // still face the camera.
                var warm = Time.realtimeSinceStartup + 1.0f;
                while (Time.realtimeSinceStartup < warm)
                {
                    for (var i = 0; i < 4; i++)
                        bodies[i].Update(new Vector3(pace, 0, 0), 100, you);
                    yield return null;
                }
                // Only after the warm-up are the four living roots turned to yaw 90, facing +x,
                // the direction of the motion passed to Update. The roots themselves are never
                // moved here.
                for (var i = 0; i < 4; i++) roots[i].rotation = Quaternion.Euler(0, 90, 0);
                cam.fieldOfView = 45;
                cam.transform.position = at + new Vector3(-0.8f, 1.1f, -8.5f);
                cam.transform.LookAt(at + new Vector3(-0.8f, 0.95f, 0));
                // Eight shots taken 0.125 s of real time apart cover one second of the cycle,
                // named Zombies-<pace>-0 to -7.
                for (var n = 0; n < 8; n++)
                {
                    var next = Time.realtimeSinceStartup + 0.125f;
                    while (Time.realtimeSinceStartup < next)
                    {
                        for (var i = 0; i < 4; i++)
                            bodies[i].Update(new Vector3(pace, 0, 0), 100, you);
                        yield return null;
                    }
                    yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Zombies-{label}-{n}.png"), 1600, 900);
                }
            }
        }

        /// <summary>
        /// Places one body of each survivor kind in a row, logs what their animators are doing, and
        /// photographs them idle, holding a rifle, jogging and sprinting.
        /// </summary>
        private IEnumerator Survivors(Camera cam)
        {
            // Every survivor kind side by side, facing the camera.
            const float fov = 55f;
            var at = new Vector3(400, 0, 400);
            var you = at + new Vector3(0, 0, -6);
            var kinds = SurvivorBody.Kinds;
            // Kinds counts the loaded survivor art. With none, the tour stops at once.
            if (kinds == 0)
            {
                Debug.LogError("SHOWCASE Survivors: no survivor art in the build");
                yield break;
            }
            var bodies = new SurvivorBody[kinds];
            var roots = new Transform[kinds];
            for (var i = 0; i < kinds; i++)
            {
                var root = new GameObject($"Survivor {i}").transform;
                // The row is centred on the placement point. With five kinds, for example, the
                // offsets run -2.4, -1.2, 0, 1.2, 2.4.
                root.position = at + new Vector3((i - (kinds - 1) / 2f) * 1.2f, 0, 0);
                root.rotation = Quaternion.Euler(0, 180, 0);
                // Ids start at 1 and each body gets its own kind. Attach may return null, so every
                // later use of a body checks for that.
                bodies[i] = SurvivorBody.Attach(root, (uint)(i + 1), i);
                roots[i] = root;
            }
            // 1.5 seconds standing still with yaw 180 and nothing held, then the animator state of
            // each body is logged.
            yield return Cycle(1.5f, _ => (Vector3.zero, 180f, StructureKind.None));
            BodyCheck("idle");

            // The group standing idle, from in front, close and above.
            var look = at + new Vector3(0, 1.0f, 0);
            var views = new[]
            {
                ("group", at + new Vector3(0, 1.4f, -5.5f), look, fov),
                ("close", at + new Vector3(-0.6f, 1.6f, -1.8f), at + new Vector3(-0.6f, 1.4f, 0), 45f),
                ("from above", at + new Vector3(0f, 9f, -9f), look, fov),
            };
            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            // Each view waits two frames after moving and writes Survivors-<label>.png.
            foreach (var (Label, Position, Aim, Fov) in views)
            {
                cam.fieldOfView = Fov;
                cam.transform.position = Position;
                cam.transform.LookAt(Aim);
                yield return null;
                yield return null;
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Survivors-{Label}.png"), 1600, 900);
            }

            // Holding something.
            yield return Cycle(1.2f, _ => (Vector3.zero, 180f, StructureKind.AssaultRifle));
            cam.transform.position = at + new Vector3(0, 1.4f, -5.5f);
            cam.transform.LookAt(look);
            yield return null;
            yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", "Survivors-holding.png"), 1600, 900);

            // Then moving across the view at a jog and at a sprint.
            for (var i = 0; i < kinds; i++) roots[i].rotation = Quaternion.Euler(0, 90, 0);
            foreach (var (How, Pace) in new[] { ("jog", 5f), ("sprint", 7f) })
            {
                // A second of motion at each pace before the four shots, and the log records the
                // animator state at that point.
                yield return Cycle(1f, _ => (new Vector3(Pace, 0, 0), 90f, StructureKind.None));
                BodyCheck(How);
                cam.transform.position = at + new Vector3(0, 1.1f, -7f);
                cam.transform.LookAt(at + new Vector3(0, 0.95f, 0));
                for (var n = 0; n < 4; n++)
                {
                    // The shots are 0.15 s of real time apart, so four of them cover 0.6 s of the
                    // run.
                    yield return Cycle(0.15f, _ => (new Vector3(Pace, 0, 0), 90f, StructureKind.None));
                    yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Survivors-{How}-{n}.png"), 1600, 900);
                }
            }

            // Drives every body for a number of real seconds, calling Update each frame with the
            // motion, yaw and held item that what returns. Every use here ignores the index it is
            // given.
            IEnumerator Cycle(float seconds, Func<int, (Vector3 Motion, float Yaw, StructureKind Holding)> what)
            {
                var until = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < until)
                {
                    for (var i = 0; i < kinds; i++)
                    {
                        var (motion, yaw, holding) = what(i);
                        bodies[i]?.Update(motion, yaw, 100, false, holding, you);
                    }
                    yield return null;
                }
            }

            // Logs, for each body, whether layer 0 is in Idle, how far through its state it is,
            // the first clip playing, the hip bone's position, and the skinned mesh's bounds and
            // root bone, so a bad pose can be diagnosed from the log.
            void BodyCheck(string when)
            {
                for (var i = 0; i < kinds; i++)
                {
                    if (bodies[i] == null)
                    {
                        Debug.Log($"SHOWCASE survivor {i} {when}: no body");
                        continue;
                    }
                    var animator = bodies[i].Animator;
                    var state = animator.GetCurrentAnimatorStateInfo(0);
                    var clips = animator.GetCurrentAnimatorClipInfo(0);
                    var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                    var smr = roots[i].GetComponentInChildren<SkinnedMeshRenderer>();
                    Debug.Log($"SHOWCASE survivor {i} {when}: state idle {state.IsName("Idle")} t {state.normalizedTime:F2} clip {(clips.Length > 0 ? clips[0].clip.name : "none")} hips {(hips != null ? hips.position.ToString("F2") : "none")} bounds {(smr != null ? smr.bounds.center.ToString("F2") + " " + smr.bounds.size.ToString("F2") : "none")} root {smr?.rootBone?.name}");
                }
            }
        }

        /// <summary>
        /// Finds fence pieces that end a run rather than join another piece, and photographs up to
        /// three of them.
        /// </summary>
        private IEnumerator FenceEnds(Camera cam)
        {
            var world = WorldTerrain.Begin(Options.Seed);
            while (!world.Poll()) yield return null;
            WorldLook.RemoveFlatGround();
            var land = world.Land;
            WorldLook.Weather?.SetLand(land);

            // Where each fence's straight part starts, to tell the pieces at the
            // ends from the posts along the middle.
            var fences = world.Farm.Fences;
            // Each piece is treated as 3 long, centred on its stored point, with its ends half of
            // that away along (cos yaw, -sin yaw).
            const float half = 1.5f;
            var starts = new HashSet<(int, int)>();
            foreach (var (x, z, _, yaw) in fences)
                starts.Add((Mathf.RoundToInt((x - Mathf.Cos(yaw) * half) * 2), Mathf.RoundToInt((z + Mathf.Sin(yaw) * half) * 2)));

            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            cam.fieldOfView = 60;
            // Every 97th piece is tried, spreading the candidates over the farm, until three shots
            // are taken or the list runs out.
            for (int shot = 0, i = 0; i < fences.Length && shot < 3; i += 97)
            {
                var (x, z, _, yaw) = fences[i];
                // The far end of this piece. The same example piece ends at (11.5, 20), key (23,
                // 40).
                var cx = x + Mathf.Cos(yaw) * half;
                var cz = z - Mathf.Sin(yaw) * half;
                bool isEnd = true;
                // The piece counts as an end only if no piece starts within one grid step of its
                // far end, in any of the nine neighbouring keys, which allows for rounding.
                for (var dx = -1; dx <= 1 && isEnd; dx++)
                for (var dz = -1; dz <= 1 && isEnd; dz++)
                    if (starts.Contains((Mathf.RoundToInt(cx * 2) + dx, Mathf.RoundToInt(cz * 2) + dz))) isEnd = false;
                if (!isEnd) continue;

                // ex points along the fence toward its far end, and side is square to it on the
                // ground.
                var ex = new Vector3(Mathf.Cos(yaw), 0, -Mathf.Sin(yaw));
                // Out to one side of the end piece, looking back along the wire.
                var side = new Vector3(-ex.z, 0, ex.x);
                var at = new Vector3(cx, land.Height(cx, cz), cz);
                // The camera stands 4 to the side and 2.5 beyond the end, 1.4 above the terrain
                // there, and looks back at a point 1 before the end and 0.6 up.
                cam.transform.position = Ground(land, at + side * 4f + ex * 2.5f, 1.4f);
                cam.transform.LookAt(at + Vector3.up * 0.6f - ex * 1);
                for (var f = 0; f < 4; f++) yield return null;
                for (var f = 0; f < 600 && FoliageField.Busy; f++) yield return null;
                // shot rises only when a picture is taken, so the files are numbered 0, 1, 2 with
                // no gaps.
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"FenceEnd-{shot++}.png"), 1600, 900);
            }
        }

        /// <summary>
        /// Groups the terrain's bridge spans by bridge and photographs the four bridges with the
        /// most spans from four sides.
        /// </summary>
        private IEnumerator Bridges(Camera cam)
        {
            var world = WorldTerrain.Begin(Options.Seed);
            while (!world.Poll()) yield return null;
            WorldLook.RemoveFlatGround();
            var land = world.Land;
            WorldLook.Weather?.SetLand(land);

            // The four bridges with the most spans, each from the side, from above,
            // from the deck and from below.
            var bridges = new Dictionary<int, List<Terrain.BridgeSpan>>();
            foreach (var span in land.Bridges)
            {
                // Each span is added to the list for its bridge id, and the list is created on the
                // first span of that id.
                if (!bridges.TryGetValue(span.Bridge, out var list)) bridges[span.Bridge] = list = new List<Terrain.BridgeSpan>();
                list.Add(span);
            }
            var order = new List<List<Terrain.BridgeSpan>>(bridges.Values);
            // Most spans first. List.Sort is not stable, so bridges with equal counts may come out
            // in any order.
            order.Sort((a, b) => b.Count.CompareTo(a.Count));

            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            cam.fieldOfView = 70;
            for (var k = 0; k < Mathf.Min(4, order.Count); k++)
            {
                var spans = order[k];
                // The middle span in list order gives the centre and the direction of the bridge.
                var mid = spans[spans.Count / 2];
                var centre = new Vector3((mid.X0 + mid.X1) / 2, (mid.Y0 + mid.Y1) / 2, (mid.Z0 + mid.Z1) / 2);
                var axis = new Vector3(mid.X1 - mid.X0, 0, mid.Z1 - mid.Z0).normalized;
                var across = new Vector3(-axis.z, 0, axis.x);
                // Three metres of distance per span, clamped to 40 through 140. Twenty spans give
                // 60, and five spans give 15, raised to 40.
                var reach = Mathf.Clamp(spans.Count * 6 * 0.5f, 40, 140);
                var views = new (string Label, Vector3 At, Vector3 Aim)[]
                {
                    ("side", centre + across * reach + Vector3.up * 6, centre - Vector3.up * 6),
                    ("from above", centre + across * 30 - axis * 50 + Vector3.up * 35, centre - Vector3.up * 3),
                    ("deck", new Vector3(spans[0].X0, spans[0].Y0 + 1.7f, spans[0].Z0) - axis * 12, centre + Vector3.up),
                    ("under", Ground(land, centre + across * 14 + axis * 8, 1.7f), centre + Vector3.up * 0.5f),
                };
                Debug.Log($"SHOWCASE Bridges {k}: {spans.Count} spans at {centre}");
                foreach (var (label, pos, aim) in views)
                {
                    cam.transform.position = pos;
                    cam.transform.LookAt(aim);
                    for (var f = 0; f < 4; f++) yield return null;
                    for (var f = 0; f < 600 && FoliageField.Busy; f++) yield return null;
                    yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Bridge-{k}-{label}.png"), 1600, 900);
                }
            }
        }

        /// <summary>
        /// Times each of eight quality settings at four fixed views, three rounds over, and logs
        /// average GPU and main thread milliseconds.
        /// </summary>
        private IEnumerator Perf(Camera cam)
        {
            // The GPU and main-thread time of each quality setting at a few fixed
            // views, averaged over three rounds.
            var world = WorldTerrain.Begin(Options.Seed);
            while (!world.Poll()) yield return null;
            WorldLook.RemoveFlatGround();
            WorldLook.Weather?.SetLand(world.Land);
            // With vsync off and the target rate at -1, the frame rate is uncapped, so the timings
            // show the real cost rather than a wait for the display.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // This cast requires URP to be the active pipeline. The soft-shadow property is looked
            // up by reflection, and if it is not found the setting is skipped below.
            var urp = (UniversalRenderPipelineAsset)UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            var soft = typeof(UniversalRenderPipelineAsset).GetProperty("softShadowQuality",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            var views = new[]
            {
                ("field", new Vector3(5237, 77.74f, 2859f), new Vector3(5330, 74, 2960)),
                ("forest", new Vector3(4684.57f, 136.66f, 4196.55f), new Vector3(4713, 138, 4207)),
                ("village", new Vector3(2822.47f, 45.98f, 2065.56f), new Vector3(2790, 46, 2110)),
                ("over forest", new Vector3(4523, 225, 4035), new Vector3(4683, 135, 4195)),
            };
            // Each entry is name, MSAA samples, shadow cascades, shadow distance, soft-shadow
            // value and whether far plants are cheap. The first entry is the baseline the others
            // are compared with.
            var settings = new[]
            {
                ("as it is", 4, 4, 120f, 2, false),
                ("msaa 2", 2, 4, 120f, 2, false),
                ("no msaa", 1, 4, 120f, 2, false),
                ("soft low", 4, 4, 120f, 1, false),
                ("3 cascades", 4, 3, 120f, 2, false),
                ("shadows to 90", 4, 4, 90f, 2, false),
                ("cheap far plants", 4, 4, 120f, 2, true),
                ("soft low + cheap", 4, 4, 120f, 1, true),
            };
            var gpu = new double[settings.Length, views.Length];
            var cpu = new double[settings.Length, views.Length];
            var timing = new FrameTiming[1];

            for (var round = 0; round < 3; round++)
            for (var v = 0; v < views.Length; v++)
            {
                cam.transform.position = views[v].Item2;
                cam.transform.LookAt(views[v].Item3);
                // After each move: ten frames, then a wait of up to 600 frames for foliage to
                // finish.
                for (var i = 0; i < 10; i++) yield return null;
                for (var i = 0; i < 600 && FoliageField.Busy; i++) yield return null;

                for (var i = 0; i < settings.Length; i++)
                    // Several frames of this setting before the ones measured, so
                    // that what is timed is the new setting.
                {
                    urp.msaaSampleCount = settings[i].Item2;
                    urp.shadowCascadeCount = settings[i].Item3;
                    urp.shadowDistance = settings[i].Item4;
                    soft?.SetValue(urp, settings[i].Item5);
                    FoliageField.CheapFar = settings[i].Item6;
                    for (var k = 0; k < 25; k++) yield return null;
                    double g = 0, c = 0;
                    int frames = 0;
                    // Of 90 frames, only those for which FrameTimingManager returns a timing are
                    // counted.
                    for (var k = 0; k < 90; k++)
                    {
                        yield return null;
                        FrameTimingManager.CaptureFrameTimings();
                        if (FrameTimingManager.GetLatestTimings(1, timing) > 0)
                        {
                            g += timing[0].gpuFrameTime;
                            c += timing[0].cpuMainThreadFrameTime;
                            frames++;
                        }
                    }
                    // Dividing each round's mean by 3 and adding the three rounds gives the mean
                    // over the rounds. Max(1, frames) makes a setting with no timings give 0
                    // instead of dividing by zero.
                    gpu[i, v] += g / Mathf.Max(1, frames) / 3;
                    cpu[i, v] += c / Mathf.Max(1, frames) / 3;
                }
            }

            for (var i = 0; i < settings.Length; i++)
            {
                // One log line per setting, with its name padded to 18 characters, then each
                // view's GPU ms and, in brackets, main thread ms.
                var sb = new System.Text.StringBuilder($"SHOWCASE Perf {settings[i].Item1,-18}");
                for (var v = 0; v < views.Length; v++)
                    sb.Append($" {views[v].Item1} {gpu[i, v]:F2} ({cpu[i, v]:F2})");
                Debug.Log(sb + "  GPU ms (main thread ms)");
            }
        }

        /// <summary>
        /// Puts a point on the terrain at its x and z, with up added. The point's own y is ignored.
        /// </summary>
        private static Vector3 Ground(Terrain land, Vector3 p, float up) => new Vector3(p.x, land.Height(p.x, p.z) + up, p.z);

        /// <summary>
        /// Finds open, level land clear of trees, and turns the camera round it in eight steps of
        /// 45 degrees, starting with the sun behind the camera.
        /// </summary>
        private IEnumerator Grass(Camera cam)
        {
            var world = WorldTerrain.Begin(Options.Seed);
            while (!world.Poll()) yield return null;
            WorldLook.RemoveFlatGround();
            var land = world.Land;
            WorldLook.Weather?.SetLand(land);

            // Open, level ground near the world's middle, clear of trees.
            var trees = world.Trees;
            var spot = new Vector2(4000, 4000);
            // A spiral out from (4000, 4000), with radius r and angle r × 0.013 radians. At r = 37
            // the angle is 0.481, giving roughly (4032.8, 4017.1). If nothing passes by r = 3000,
            // the centre is used.
            for (float r = 0; r < 3000; r += 37)
            {
                var a = r * 0.013f;
                var x = 4000 + Mathf.Cos(a) * r;
                var z = 4000 + Mathf.Sin(a) * r;
                if (!land.IsLand(x, z)) continue;
                // Level means the heights 20 either side in x differ by no more than 3.
                if (Mathf.Abs(land.Height(x + 20, z) - land.Height(x - 20, z)) > 3f) continue;
                var clear = true;
                // Any tree within 60 along both x and z of the point rules it out.
                foreach (var t in trees)
                    if (Mathf.Abs(t.X - x) < 60 && Mathf.Abs(t.Z - z) < 60) { clear = false; break; }
                if (clear) { spot = new Vector2(x, z); break; }
            }

            Light sun = null;
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional) { sun = l; break; }
            // The first directional light counts as the sun. Its reversed forward points toward
            // the sun, and with no such light straight up is used.
            var sunDir = sun != null ? -sun.transform.forward : Vector3.up;
            // A heading in degrees, measured from +z toward +x, the same way Unity yaw is
            // measured.
            var sunYaw = Mathf.Atan2(sunDir.x, sunDir.z) * Mathf.Rad2Deg;
            Debug.Log($"SHOWCASE Grass at {spot}, sun heading {sunYaw:F0} elevation {Mathf.Asin(sunDir.y) * Mathf.Rad2Deg:F0}");
            cam.fieldOfView = 70;
            Directory.CreateDirectory(Options.ShotsDir ?? ".");

            // A circle round the spot, starting with the sun behind the camera.
            for (var k = 0; k < 8; k++)
            {
                // k = 0 faces directly away from the sun, and each step turns 45 degrees further.
                // The pitch of 8 tilts the view slightly down.
                var away = sunYaw + 180 + k * 45;
                cam.transform.position = new Vector3(spot.x, land.Height(spot.x, spot.y) + 1.7f, spot.y);
                cam.transform.rotation = Quaternion.Euler(8, away, 0);
                for (var f = 0; f < 4; f++) yield return null;
                for (var f = 0; f < 600 && FoliageField.Busy; f++) yield return null;
                // The angle in the file name is zero-padded to three digits, 000 to 315, so the
                // files sort in turning order.
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Grass-{k * 45:000}-from-sun-away.png"), 1600, 900);
            }
        }

        /// <summary>
        /// Collects views of the longest river, lake outlets, a river join, the three biggest lakes
        /// and the first two bridges, then photographs them all in one pass.
        /// </summary>
        private IEnumerator Water(Camera cam)
        {
            // The longest river, where rivers leave lakes and join each other, the
            // biggest lakes and the first bridges.
            var world = WorldTerrain.Begin(Options.Seed);
            while (!world.Poll()) yield return null;
            WorldLook.RemoveFlatGround();
            var land = world.Land;
            WorldLook.Weather?.SetLand(land);
            var views = new List<(string, Vector3, Vector3)>();

            var river = land.Rivers[0];
            // Longest here means the most points.
            foreach (var r in land.Rivers) if (r.Length > river.Length) river = r;
            // Points with a stretch around them that is open river, not under
            // ground and not in a lake.
            var open = new List<int>();
            // A point qualifies only if it and the points from 6 before to 12 after are all
            // neither Under nor on a lake shore. The +10 and ±2 lookups below therefore stay
            // inside the river.
            for (var i = 6; i + 12 < river.Length; i++)
            {
                var free = true;
                for (var k = -6; k <= 12; k++)
                    free &= !river[i + k].Under && !land.LakeShore(river[i + k].X, river[i + k].Z, out _);
                if (free) open.Add(i);
            }
            var shown = 0;
            foreach (var fraction in new[] { 0.15f, 0.5f, 0.85f })
            {
                if (open.Count == 0) break;
                // Points 15, 50 and 85 percent of the way through the qualifying list. With 200
                // qualifying points these are entries 30, 100 and 170.
                var at = open[(int)(open.Count * fraction)];
                var p = river[at];
                // Along the bank, at the water's edge, across it, and from above.
                var along = new Vector3(river[at + 2].X - river[at - 2].X, 0, river[at + 2].Z - river[at - 2].Z).normalized;
                var across = new Vector3(-along.z, 0, along.x);
                var ahead = new Vector3(river[at + 10].X, river[at + 10].Surface, river[at + 10].Z);
                var surface = new Vector3(p.X, p.Surface, p.Z);
                // The bank views stand 3, 0.5 and 9 beyond the water's half width on one side, at
                // eye height above the terrain.
                views.Add(($"river {shown} along the bank", Eye(p.X + across.x * (p.HalfWidth + 3), p.Z + across.z * (p.HalfWidth + 3)), ahead));
                views.Add(($"river {shown} at the water's edge", Eye(p.X + across.x * (p.HalfWidth + 0.5f), p.Z + across.z * (p.HalfWidth + 0.5f)), surface + along * 14 + across * p.HalfWidth));
                views.Add(($"river {shown} across", Eye(p.X + across.x * (p.HalfWidth + 9), p.Z + across.z * (p.HalfWidth + 9)), surface - across * p.HalfWidth));
                views.Add(($"river {shown} from above", surface + Vector3.up * 40 - along * 45, surface + along * 25));
                shown++;
            }

            // Where a river leaves a lake, from its bank and from above.
            var outletShown = 0;
            // An outlet is the first point that is not Under right after one that is. The count
            // stops at two across all rivers.
            foreach (var r in land.Rivers)
            for (var i = 3; i + 6 < r.Length && outletShown < 2; i++)
                if (r[i - 1].Under && !r[i].Under)
                {
                    // The camera stands on the bank five points downstream and aims back at the
                    // surface two points upstream of the change.
                    var dir = new Vector3(r[i + 5].X - r[i].X, 0, r[i + 5].Z - r[i].Z).normalized;
                    var across = new Vector3(-dir.z, 0, dir.x);
                    var edge = r[i + 5];
                    views.Add(($"lake outlet {outletShown}", Eye(edge.X + across.x * (edge.HalfWidth + 4), edge.Z + across.z * (edge.HalfWidth + 4)), new Vector3(r[i - 2].X, r[i].Surface, r[i - 2].Z)));
                    views.Add(($"lake outlet {outletShown} from above", new Vector3(r[i].X, r[i].Surface + 45, r[i].Z) + dir * 50, new Vector3(r[i].X, r[i].Surface, r[i].Z)));
                    outletShown++;
                }

            // The first place where one river joins another, from above and from
            // the bank of the smaller.
            for (int s = 0, joinsShown = 0; s < land.Rivers.Count && joinsShown < 1; s++)
            {
                // RiverJoins[s] gives the river and the point where river s joins it. A negative
                // river means s joins none, and only the first join found is shown.
                var (major, point) = land.RiverJoins[s];
                if (major < 0) continue;
                var j = land.Rivers[major][point];
                var mine = land.Rivers[s];
                // Eight points from the end of the joining river, or its first point if it is
                // shorter than that. The aerial camera looks from that side.
                var head = mine[Mathf.Max(0, mine.Length - 8)];
                var dir = new Vector3(head.X - j.X, 0, head.Z - j.Z).normalized;
                views.Add(("where two rivers meet", new Vector3(j.X, j.Surface + 30, j.Z) + dir * 35, new Vector3(j.X, j.Surface, j.Z)));
                views.Add(("where two rivers meet from the bank", Eye(head.X - dir.z * (head.HalfWidth + 4), head.Z + dir.x * (head.HalfWidth + 4)), new Vector3(j.X, j.Surface, j.Z)));
                joinsShown++;
            }

            // The biggest lakes, the reservoir's first, each from two points on its
            // shore and from above.
            const int size = 2049;
            var wet = new int[land.Lakes.Count];
            var sumX = new double[land.Lakes.Count];
            var sumZ = new double[land.Lakes.Count];
            var bank = new List<(int X, int Z)>[land.Lakes.Count];
            // The border cells are skipped so that the x ± 1 neighbour reads below stay in the
            // row.
            for (int z = 1; z < size - 1; z++)
            for (int x = 1; x < size - 1; x++)
            {
                var lake = land.LakeAtGrid(x, z);
                // A cell is wet for a lake only if the grid names that lake and the ground lies
                // below the lake's level. Wet cells are counted and summed toward each lake's
                // centre.
                if (lake < 0 || land.Heights[z * size + x] >= land.Lakes[lake]) continue;
                wet[lake]++;
                sumX[lake] += x * 4f;
                sumZ[lake] += z * 4f;
                // A wet cell whose east or west neighbour stands at least 0.2 above the water
                // counts as a bank cell. Bank lists fill in row order, so they run from low z to
                // high z.
                if (land.Heights[z * size + x + 1] >= land.Lakes[lake] + 0.2f ||
                    land.Heights[z * size + x - 1] >= land.Lakes[lake] + 0.2f)
                    (bank[lake] ??= new List<(int, int)>()).Add((x, z));
            }
            var lakes = new List<int>();
            // A lake needs wet cells and at least one bank cell. The list is then sorted by
            // wet-cell count, largest first.
            for (var i = 0; i < wet.Length; i++) if (wet[i] > 0 && bank[i] != null) lakes.Add(i);
            lakes.Sort((a, b) => wet[b].CompareTo(wet[a]));
            var reservoir = land.LakeAt(land.Reservoir.Item1, land.Reservoir.Item2);
            // If the reservoir's point lies in a lake, that lake is moved to the front, so it is
            // always shown when it qualifies.
            if (reservoir >= 0 && lakes.Remove(reservoir)) lakes.Insert(0, reservoir);
            for (var n = 0; n < Mathf.Min(3, lakes.Count); n++)
            {
                var lake = lakes[n];
                var mid = new Vector3((float)(sumX[lake] / wet[lake]), land.Lakes[lake], (float)(sumZ[lake] / wet[lake]));
                foreach (var frac in new[] { 0.3f, 0.7f })
                {
                    // Bank cells 30 and 70 percent of the way through the list, which means two
                    // places at different z along the shore.
                    var cell = bank[lake][(int)(bank[lake].Count * frac)];
                    var shore = new Vector3(cell.X * 4f, land.Lakes[lake], cell.Z * 4f);
                    var to = shore - mid;
                    to.y = 0;
                    to.Normalize();
                    var across = new Vector3(-to.z, 0, to.x);
                    // The camera stands 5 beyond the shore on the land side, facing the lake's
                    // centre for one view and along the shore, 30 to the side, for the other.
                    var point = shore + to * 5;
                    views.Add(($"lake {n} shore {frac} across", Eye(point.x, point.z), mid));
                    views.Add(($"lake {n} shore {frac} along", Eye(point.x, point.z), shore + across * 30 - to * 4));
                }
                views.Add(($"lake {n} from above", mid + new Vector3(-120, 110, -120), mid));
            }

            // The bridges - from the bank, from the road, and from above.
            var done = new HashSet<int>();
            foreach (var span in land.Bridges)
            {
                // Add returns false for a bridge already shown. Once a third id is added the count
                // exceeds two, so every later span is skipped. Each bridge is framed from the
                // first of its spans in the list.
                if (!done.Add(span.Bridge) || done.Count > 2) continue;
                var centre = new Vector3((span.X0 + span.X1) / 2, (span.Y0 + span.Y1) / 2, (span.Z0 + span.Z1) / 2);
                var axis = new Vector3(span.X1 - span.X0, 0, span.Z1 - span.Z0).normalized;
                var across = new Vector3(-axis.z, 0, axis.x);
                views.Add(($"bridge {span.Bridge} from the bank", Eye(centre.x + across.x * 16 - axis.x * 14, centre.z + across.z * 16 - axis.z * 14), centre + axis * 6));
                views.Add(($"bridge {span.Bridge} from the road", new Vector3(span.X0, span.Y0 + 1.7f, span.Z0) - axis * 16, centre + axis * 10 + Vector3.up));
                views.Add(($"bridge {span.Bridge} from above", centre + across * 22 - axis * 30 + Vector3.up * 24, centre));
            }

            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            cam.fieldOfView = 70;
            // All the collected views are shot in the order they were added, each logged with its
            // camera position. Each waits four frames and then for foliage, up to 600 frames.
            foreach (var (label, pos, aim) in views)
            {
                cam.transform.position = pos;
                cam.transform.LookAt(aim);
                Debug.Log($"SHOWCASE Water {label} at {pos}");
                for (var f = 0; f < 4; f++) yield return null;
                for (var f = 0; f < 600 && FoliageField.Busy; f++) yield return null;
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"Water-{label}.png"), 1600, 900);
            }

            // A standing eye, 1.7 above the terrain.
            Vector3 Eye(float x, float z) => new Vector3(x, land.Height(x, z) + 1.7f, z);
        }

        /// <summary>
        /// Finds landmarks in the seeded world by their shape, photographs 33 views, checks the
        /// wind sound, times frames, measures what each part of the world costs, and ends with the
        /// obstacle map round a tor and a view of the whole world from the air.
        /// </summary>
        private IEnumerator World(Camera cam)
        {
            // The world the seed makes.  Each thing is found by what it is, so the
            // views follow the layout wherever it has put it.
            var world = WorldTerrain.Begin(Options.Seed);
            // Real time, so the logged build time is wall-clock time over all the polling frames.
            var t0 = Time.realtimeSinceStartup;
            while (!world.Poll()) yield return null;
            WorldLook.RemoveFlatGround();
            var land = world.Land;
            WorldLook.Weather?.SetLand(land);
            Debug.Log($"SHOWCASE World seed {Options.Seed} built in {Time.realtimeSinceStartup - t0:F1}s");

            var monument = new Vector2(6000, 6000);
            var high = float.MinValue;
            // The monument is the highest of the points sampled every 60 over the square from 4500
            // to 7800 in x and z.
            for (float x = 4500; x < 7800; x += 60)
            for (float z = 4500; z < 7800; z += 60)
                if (land.Height(x, z) > high) { high = land.Height(x, z); monument = new Vector2(x, z); }

            var hollow = new Vector2(4000, 4000);
            var deepest = float.MinValue;
            // Sampled every 80 over land only, each point scores the mean height of eight points
            // on a ring of radius 160 minus its own height. The deepest hollow scores highest.
            for (float x = 1800; x < 7600; x += 80)
            for (float z = 1800; z < 7600; z += 80)
                if (land.IsLand(x, z))
                {
                    float around = 0f;
                    for (int i = 0; i < 8; i++)
                        around += land.Height(x + Mathf.Cos(i * Mathf.PI / 4) * 160, z + Mathf.Sin(i * Mathf.PI / 4) * 160);
                    var score = around / 8 - land.Height(x, z);
                    if (score > deepest) { deepest = score; hollow = new Vector2(x, z); }
                }

            var overlook = hollow;
            var overlookHeight = float.MinValue;
            // Of 16 points on a ring of radius 110 round the hollow, the highest is where the
            // valley view stands.
            for (int i = 0; i < 16; i++)
            {
                var p = hollow + new Vector2(Mathf.Cos(i * Mathf.PI / 8), Mathf.Sin(i * Mathf.PI / 8)) * 110;
                if (land.Height(p.x, p.y) > overlookHeight) { overlookHeight = land.Height(p.x, p.y); overlook = p; }
            }

            var shore = 4000f;
            // Stepping west from x = 4000 along z = 4000, every 4, the first point that is not
            // land is the coast. If every step is land, 4000 stays.
            for (var x = 4000f; x > 0; x -= 4)
                if (!land.IsLand(x, 4000)) { shore = x; break; }

            var r = land.Reservoir;
            var bankX = r.Item1;
            // The bank is the first land point east of the reservoir, within 1200, standing more
            // than 3 above Item4, which the views below use as the water's height.
            for (var x = r.Item1; x < r.Item1 + 1200; x += 4)
                if (land.IsLand(x, r.Item2) && land.Height(x, r.Item2) > r.Item4 + 3) { bankX = x; break; }

            var towns = TestLayout.Towns(Options.Seed);
            var town = towns[0];

            // The loot, shown where it lies.
            var spots = Loot.Spots(world.Buildings);
            // Every loot spot is handed to its own StructureViews, so the spots themselves can be
            // seen.
            var lootViews = new StructureViews(new GameObject("Loot").transform, WorldLook.LoadMaterial("Structure", Color.grey));
            lootViews.SetSpots(spots);
            // An item on every spot in the first building of each kind, grouped into
            // cells of 64 metres.
            var indoors = new HashSet<int>();
            var kinds = new[] { BuildingKind.CottageA, BuildingKind.Terrace, BuildingKind.Chapel, BuildingKind.CottageB, BuildingKind.Barn };
            // The index of the first building of each of these five kinds. FindIndex gives -1 for
            // a kind the world does not have.
            for (var k = 0; k < kinds.Length; k++) { var kind = kinds[k]; indoors.Add(System.Array.FindIndex(world.Buildings, x => x.Kind == kind)); }
            var copies = new Dictionary<int, List<StructureState>>();
            var placed = 0;
            foreach (var s in spots)
                if (indoors.Contains(s.Building))
                {
                    // Cells are 64 square with 128 to a row. A spot at (1000, 2000) falls in cell
                    // 31 × 128 + 15 = 3983.
                    var cell = (int)(s.Z / 64) * 128 + (int)(s.X / 64);
                    if (!copies.TryGetValue(cell, out var list)) copies[cell] = list = new List<StructureState>();
                    // Item kinds cycle from 16 to 127. Kind is set before Yaw in the initializer,
                    // so the first item gets kind 16 and yaw 1.7, the second kind 17 and yaw 3.4.
                    list.Add(new StructureState { Kind = (StructureKind)(16 + placed++ % 112), X = s.X, Y = s.Y, Z = s.Z, Yaw = placed * 1.7f });
                }
            foreach (var pair in copies) lootViews.SetCell(pair.Key, pair.Value);
            var firstCottage = System.Array.FindIndex(world.Buildings, x => x.Kind == BuildingKind.CottageA);
            // The first spot in the first cottage more than 0.7 above its floor, which the table
            // view below aims at.
            var inCottage = System.Array.Find(spots, s => s.Building == firstCottage && s.Y - world.Buildings[firstCottage].Y > 0.7f);
            var rocks = Scenery.Rocks(land);
            var rock = rocks[0];
            // The second tor is the sixth rock, or the last if there are fewer than six. The
            // boulder is the first rock that is not a tor, or the last rock if every one is a tor.
            var rock2 = rocks[Mathf.Min(5, rocks.Length - 1)];
            var boulder = rocks[rocks.Length - 1];
            foreach (var candidate in rocks)
                if (!candidate.IsTor) { boulder = candidate; break; }
            var trees = world.Trees;
            var oak = trees[trees.Length / 2];
            // A crowded place: the first of a spread of trees with more than thirty
            // others within twenty metres.
            for (int start = trees.Length / 2, tried = 0; start < trees.Length && tried < 50; start += 997, tried++)
            {
                int around = 0;
                foreach (var t in trees)
                    if (Mathf.Abs(t.X - trees[start].X) < 20 && Mathf.Abs(t.Z - trees[start].Z) < 20) around++;
                if (around > 30) { oak = trees[start]; break; }
            }
            var grove = System.Array.Find(trees, t => t.Kind == TreeKind.OakA || t.Kind == TreeKind.OakB);
            // This compares enum values by number, so it takes the first tree of HawthornA or any
            // kind after it.
            var hawthorn = System.Array.Find(trees, t => (int)t.Kind >= (int)TreeKind.HawthornA);

            // The edge of that wood: the first open land in some direction, a little
            // beyond it.
            var forestEdge = new Vector2(oak.X + 70, oak.Z);
            // In eight directions, stepping outward by 10 from 30 to 600, the first land point
            // with no tree within 12 in both x and z is found, and the edge view stands 40 beyond
            // it. Setting i to 8 and breaking ends both loops. With no such point, the default is
            // 70 east of the tree.
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4;
                for (var r0 = 30f; r0 < 600; r0 += 10)
                {
                    var px = oak.X + Mathf.Cos(a) * r0;
                    var pz = oak.Z + Mathf.Sin(a) * r0;
                    var clear = land.IsLand(px, pz);
                    foreach (var t in trees)
                        if (Mathf.Abs(t.X - px) < 12 && Mathf.Abs(t.Z - pz) < 12) { clear = false; break; }
                    if (!clear) continue;
                    forestEdge = new Vector2(px + Mathf.Cos(a) * 40, pz + Mathf.Sin(a) * 40);
                    i = 8;
                    break;
                }
            }

            // Each entry is label, camera position, aim point and field of view. Eye stands 1.7
            // above the terrain, and Point marks the ground or some height above it.
            var views = new (string Label, Vector3 At, Vector3 Aim, float Fov)[]
            {
                ("high moor", Eye(monument.x, monument.y), Point(monument.x - 300, monument.y - 300), 70),
                ("valley", Eye(overlook.x, overlook.y), Point(hollow.x, hollow.y), 70),
                ("coast", Eye(shore + 70, 4000), Point(shore - 120, 3940), 70),
                ("reservoir", Eye(bankX + 30, r.Item2), new Vector3(r.Item1, r.Item4, r.Item2), 70),
                ("in a cottage", Indoors(world, BuildingKind.CottageA, 1.3f), Indoors(world, BuildingKind.CottageA, 5f), 70),
                ("in a terrace house", Indoors(world, BuildingKind.Terrace, 1.3f), Indoors(world, BuildingKind.Terrace, 5f), 70),
                ("in the chapel", Indoors(world, BuildingKind.Chapel, 1.3f), Indoors(world, BuildingKind.Chapel, 9f), 70),
                ("cottage doorway", Indoors(world, BuildingKind.CottageB, -4.0f), Indoors(world, BuildingKind.CottageB, 2f), 65),
                ("loot on a table", Beside(world, inCottage), new Vector3(inCottage.X, inCottage.Y, inCottage.Z), 60),
                ("in a barn", Indoors(world, BuildingKind.Barn, 1.5f), Indoors(world, BuildingKind.Barn, 6f), 70),
                ("village from the road", VillageView(land, town, 70, 1.7f), Point(town.Item1, town.Item2, 3), 65),
                ("village street", VillageView(land, town, 30, 1.7f), Point(town.Item1, town.Item2, 2), 70),
                ("village from above", VillageView(land, town, 140, 60), Point(town.Item1, town.Item2, 0), 55),
                ("underfoot moor", Eye(monument.x + 20, monument.y), Point(monument.x + 21.5f, monument.y + 2), 60),
                ("underfoot shore", Eye(shore + 14, 4000), Point(shore + 11, 4001.5f, 0), 60),
                ("tor from the moor", Eye(rock.X + 45, rock.Z - 30), Point(rock.X, rock.Z, 3), 60),
                ("tor close", Eye(rock.X + 14, rock.Z - 9), Point(rock.X, rock.Z, 2.5f), 70),
                ("another tor", Eye(rock2.X - 38, rock2.Z + 25), Point(rock2.X, rock2.Z, 3), 60),
                ("boulders", Eye(boulder.X - 18, boulder.Z - 10), Point(boulder.X, boulder.Z, 0.5f), 70),
                ("forest edge", Eye(forestEdge.x, forestEdge.y), Point(oak.X, oak.Z, 6), 70),
                ("in the forest", Eye(oak.X + 1.5f, oak.Z + 1.5f), Point(oak.X + 30, oak.Z + 12, 3), 75),
                ("road", RoadView(land, 0.4f, 0), RoadView(land, 0.4f, 60), 65),
                ("road from the side", RoadView(land, 0.6f, 0) + new Vector3(18, 3, 12), RoadView(land, 0.6f, 20), 60),
                ("oak grove", Eye(grove.X - 22, grove.Z - 14), Point(grove.X, grove.Z, 3), 65),
                ("oak close", Eye(grove.X - 6, grove.Z - 4), Point(grove.X, grove.Z, 3.5f), 70),
                ("hawthorn", Eye(hawthorn.X + 10, hawthorn.Z - 10), Point(hawthorn.X, hawthorn.Z, 2), 60),
                ("hunting stand", FarmView(world, 0, 14), FarmView(world, 0, 0) + Vector3.up * 2.5f, 60),
                ("fence", FarmView(world, 1, 9), FarmView(world, 1, 0) + Vector3.up * 0.6f, 60),
                ("hay bales", FarmView(world, 2, 12), FarmView(world, 2, 0) + Vector3.up * 0.7f, 60),
                ("field tree", FarmView(world, 3, 40), FarmView(world, 3, 0) + Vector3.up * 6, 60),
                ("river", RiverView(land, 0.45f, 0), RiverView(land, 0.45f, 40), 70),
                ("river from above", RiverView(land, 0.6f, 0) + Vector3.up * 45 - RiverDir(land, 0.6f) * 60, RiverView(land, 0.6f, 30), 60),
                ("forest from above", new Vector3(oak.X - 160, land.Height(oak.X, oak.Z) + 90, oak.Z - 160), Point(oak.X, oak.Z), 60),
            };

            Directory.CreateDirectory(Options.ShotsDir ?? ".");
            foreach (var (label, pos, aim, fov) in views)
            {
                cam.fieldOfView = fov;
                cam.transform.position = pos;
                cam.transform.LookAt(aim);
                Debug.Log($"SHOWCASE World {label} at {pos}");
                // Four frames after each move, then a wait while foliage is busy, up to 600
                // frames, before World-<label>.png is written.
                for (var f = 0; f < 4; f++) yield return null;
                for (var f = 0; f < 600 && FoliageField.Busy; f++) yield return null;
                yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", $"World-{label}.png"), 1600, 900);
            }

            // The wind sound: twenty seconds of it, its loudness each second, its
            // peak, and whether any sample was not a number.
            var windTest = new GameObject("Wind test");
            var wind = windTest.AddComponent<WindAmbience>();
            // The wind's audio source is turned off, so the test below reads samples straight from
            // Fill and nothing is played.
            windTest.GetComponent<AudioSource>().enabled = false;
            // Each block is 96000 values, filled with two channels, which the loop treats as one
            // second of sound.
            var scratch = new float[96000];
            var line = new System.Text.StringBuilder();
            float peak = 0;
            var bad = false;
            for (var s = 0; s < 20; s++)
            {
                wind.Fill(scratch, 2);
                double rms = 0;
                foreach (var v in scratch)
                {
                    // A NaN or infinite sample anywhere in the twenty blocks sets bad for the
                    // whole run. The loudness is the RMS of each block, and the peak is the
                    // largest absolute sample of all of them.
                    if (float.IsNaN(v) || float.IsInfinity(v)) bad = true;
                    rms += v * v;
                    peak = Mathf.Max(peak, Mathf.Abs(v));
                }
                line.Append($"{Math.Sqrt(rms / scratch.Length):F3} ");
            }
            Debug.Log($"SHOWCASE wind rms per second: {line} peak {peak:F3} bad {bad}");
            Destroy(windTest);
            // The frame rate is uncapped again, as in Perf, before the frame timings.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // The frame time at a few views, unlocked, with the worst frame, the main
            // thread and the GPU.
            var frameTimes = new[]
            {
                ("across the open moor", Eye(overlook.x, overlook.y), Point(hollow.x, hollow.y, 0)),
                ("underfoot in the grass", Eye(monument.x + 20, monument.y), Point(monument.x + 21.5f, monument.y + 2, 0)),
                ("inside the forest", Eye(oak.X + 1.5f, oak.Z + 1.5f), Point(oak.X + 30, oak.Z + 12, 3)),
                ("over the forest", new Vector3(oak.X - 160, land.Height(oak.X, oak.Z) + 90, oak.Z - 160), Point(oak.X, oak.Z, 0)),
            };
            FindAnyObjectByType<ForestRenderer>();
            for (var v = 0; v < frameTimes.Length; v++)
            {
                string label = frameTimes[v].Item1;
                Vector3 pos = frameTimes[v].Item2, aim = frameTimes[v].Item3;
                cam.transform.position = pos;
                cam.transform.LookAt(aim);
                // Thirty frames after each move, then the foliage wait, before timing starts.
                for (var f = 0; f < 30; f++) yield return null;
                for (var f = 0; f < 600 && FoliageField.Busy; f++) yield return null;
                var start = Time.realtimeSinceStartup;
                var worst = 0f;
                double cpu = 0, gpu = 0;
                int got = 0;
                var timing = new FrameTiming[1];
                for (var f = 0; f < 300; f++)
                {
                    yield return null;
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    FrameTimingManager.CaptureFrameTimings();
                    if (FrameTimingManager.GetLatestTimings(1, timing) > 0)
                    {
                        cpu += timing[0].cpuMainThreadFrameTime;
                        gpu += timing[0].gpuFrameTime;
                        got++;
                    }
                }
                // The average comes from wall-clock time over 300 frames. At 8 ms the log shows
                // 125 fps. Worst is the longest single frame, and the main thread and GPU figures
                // average only the frames that gave a timing.
                var avg = (Time.realtimeSinceStartup - start) / 300f * 1000f;
                Debug.Log($"SHOWCASE World frame time {label}: {avg:F2} ms ({1000f / avg:F0} fps), worst {worst * 1000f:F1} ms, " +
                          $"main thread {cpu / Mathf.Max(1, got):F2} ms, GPU {gpu / Mathf.Max(1, got):F2} ms");
            }

            // Hide each part of the world in turn and measure the rest, so what a
            // part costs is measured rather than inferred.
            var homes = new[]
            {
                ("moor", Eye(overlook.x, overlook.y), Point(hollow.x, hollow.y, 0)),
                ("village", VillageView(land, towns[0], 30, 1.7f), Point(towns[0].Item1, towns[0].Item2, 2)),
            };
            foreach (var (label, pos, aim) in homes)
            {
                cam.transform.position = pos;
                cam.transform.LookAt(aim);
                for (var f = 0; f < 600 && FoliageField.Busy; f++) yield return null;
                // Looked up by name. If no object is called World, only the baseline step is
                // measured.
                var worldRoot = GameObject.Find("World");
                var timing = new FrameTiming[1];
                var steps = new List<Transform>();
                if (worldRoot != null)
                    foreach (Transform child in worldRoot.transform) steps.Add(child);
                // The null at the front is the baseline, measured with nothing hidden, which the
                // other lines are compared with.
                steps.Insert(0, null);
                foreach (var item in steps)
                {
                    // One child is hidden at a time and shown again after its 120 measured frames,
                    // so each line lacks only that one part. Twenty frames let the change settle
                    // first.
                    if (item != null) item.gameObject.SetActive(false);
                    for (var f = 0; f < 20; f++) yield return null;
                    double cpu = 0, gpu = 0;
                    int got = 0;
                    for (var f = 0; f < 120; f++)
                    {
                        yield return null;
                        FrameTimingManager.CaptureFrameTimings();
                        if (FrameTimingManager.GetLatestTimings(1, timing) > 0)
                        {
                            cpu += timing[0].cpuMainThreadFrameTime;
                            gpu += timing[0].gpuFrameTime;
                            got++;
                        }
                    }
                    Debug.Log($"SHOWCASE World cost ({label}) without {(item == null ? "nothing" : item.name)}: main thread {cpu / Mathf.Max(1, got):F2} ms, GPU {gpu / Mathf.Max(1, got):F2} ms");
                    if (item != null) item.gameObject.SetActive(true);
                }
            }

            // The cells the obstacle map blocks round the first tor, marked in red,
            // from above and from the side.
            var blocked = new GameObject("Blocked").transform;
            // A copy of the loaded material, coloured red, so the markers do not change the shared
            // one.
            var marker = new Material(WorldLook.LoadMaterial("Self", Color.red)) { color = Color.red };
            var dot = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube primitive is created only to borrow its mesh for the markers, and is then
            // destroyed.
            var dotMesh = dot.GetComponent<MeshFilter>().sharedMesh;
            Destroy(dot);
            // A grid of half-metre cells 50 across, centred on the first rock: 100 by 100, or
            // 10000 probes. Each cell is tested at its centre, and a small red post is placed
            // where Hit reports it blocked.
            for (float x = rock.X - 25; x < rock.X + 25; x += 0.5f)
            for (float z = rock.Z - 25; z < rock.Z + 25; z += 0.5f)
                if (land.Obstacles.Hit(x + 0.25f, z + 0.25f, 0))
                {
                    var m = new GameObject("m");
                    m.transform.SetParent(blocked, false);
                    m.transform.position = new Vector3(x + 0.25f, land.Height(x, z) + 0.15f, z + 0.25f);
                    m.transform.localScale = new Vector3(0.18f, 0.3f, 0.18f);
                    m.AddComponent<MeshFilter>().sharedMesh = dotMesh;
                    m.AddComponent<MeshRenderer>().sharedMaterial = marker;
                }
            // With fog off, the posts stay visible from 55 up.
            RenderSettings.fog = false;
            cam.fieldOfView = 60;
            // The tiny z offset keeps the camera from being exactly above its target. LookAt
            // straight down would leave the direction of up undefined.
            cam.transform.position = new Vector3(rock.X, land.Height(rock.X, rock.Z) + 55, rock.Z - 0.01f);
            cam.transform.LookAt(new Vector3(rock.X, land.Height(rock.X, rock.Z), rock.Z));
            for (var f = 0; f < 4; f++) yield return null;
            yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", "World-tor blocked cells.png"), 1600, 900);
            cam.transform.position = Eye(rock.X + 20, rock.Z - 12);
            cam.transform.LookAt(Point(rock.X, rock.Z, 1));
            for (var f = 0; f < 4; f++) yield return null;
            yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", "World-tor blocked cells side.png"), 1600, 900);

            // The whole world from the air.
            Destroy(blocked.gameObject);
            RenderSettings.fog = false;
            // The far plane is raised to 20000 so the whole world fits in one picture from 3800
            // up.
            cam.farClipPlane = 20000;
            cam.fieldOfView = 60;
            cam.transform.position = new Vector3(4096, 3800, -2600);
            cam.transform.LookAt(new Vector3(4096, 0, 4505.6f));
            for (var f = 0; f < 4; f++) yield return null;
            yield return Screenshots.Capture(cam, Path.Combine(Options.ShotsDir ?? ".", "World-from the air.png"), 1600, 900);

            // Eye stands 1.7 above the terrain. Point is on the terrain, raised by up. Both read
            // the heights of this world's land.
            Vector3 Eye(float x, float z) => new Vector3(x, land.Height(x, z) + 1.7f, z);
            Vector3 Point(float x, float z, float up = 0f) => new Vector3(x, land.Height(x, z) + up, z);
        }

        // Eye height inside the first building of a kind, a depth in from its first
        // door (negative for outside it).
        private static Vector3 Indoors(WorldTerrain world, BuildingKind kind, float depth)
        {
            // Uses the first building of the kind and the first door of its model. The door's
            // coordinates are in the building's own frame.
            var b = Array.Find(world.Buildings, building => building.Kind == kind);
            var width = b.Size.Item1;
            var door = BuildingShapes.Doors[b.Model][0];
            // A door whose x is within 0.01 of half the width lies in a side wall, so the depth is
            // taken inward along x. Otherwise the door is in an end wall and the depth is taken
            // along z.
            var onSide = Mathf.Abs(Mathf.Abs(door.Item1) - width / 2) < 0.01f;
            // Moving toward the centre by depth. For a building 8 wide with its door at (4, 1), a
            // depth of 1.3 gives (2.7, 1). A negative depth steps out through the door.
            var across = onSide ? door.Item1 - Mathf.Sign(door.Item1) * depth : door.Item1;
            var along = onSide ? door.Item2 : door.Item2 - Mathf.Sign(door.Item2) * depth;
            var cos = Mathf.Cos(b.Yaw);
            var sin = Mathf.Sin(b.Yaw);
            // The local point is turned by the building's yaw and added to its position, at 1.65
            // above its floor.
            return new Vector3(b.X - across * cos - along * sin, b.Y + 1.65f, b.Z + across * sin - along * cos);
        }

        // A place to stand near a loot spot that can reach it.
        private static Vector3 Beside(WorldTerrain world, LootSpot spot)
        {
            // Radii from 0.8 to 1.6 in steps of 0.1, with 16 directions at each. The first point
            // that is walkable and from which Loot.CanReach accepts the spot is used.
            for (var radius = 0.8f; radius <= 1.6f; radius += 0.1f)
                for (var k = 0; k < 16; k++)
                {
                    var x = spot.X + Mathf.Cos(k * Mathf.PI / 8) * radius;
                    var z = spot.Z + Mathf.Sin(k * Mathf.PI / 8) * radius;
                    if (world.Land.Walkable(x, z) && Loot.CanReach(world.Buildings, ref spot, x, z, world.Land.Height(x, z)))
                        return new Vector3(x, world.Buildings[spot.Building].Y + 1.65f, z);
                }
            // If no point passes, the camera stands 1 to the east and 1 above the spot.
            return new Vector3(spot.X + 1, spot.Y + 1, spot.Z);
        }

        // A point on a road leading into the town, a distance along it from the town end.
        private static Vector3 VillageView(Terrain land, (float, float) town, float dist, float up)
        {
            foreach (var road in land.Roads)
            {
                // A road counts if either of its ends lies within 80 of the town, measured as the
                // sum of the x and z distances. The first such road is used.
                var nearStart = Mathf.Abs(road[0].X - town.Item1) + Mathf.Abs(road[0].Z - town.Item2) < 80;
                var nearEnd = Mathf.Abs(road[road.Length - 1].X - town.Item1) + Mathf.Abs(road[road.Length - 1].Z - town.Item2) < 80;
                if (nearStart || nearEnd)
                {
                    // dist / 6 gives the point index from the town end, clamped to the road. A
                    // distance of 70 gives point 11.
                    var i = Mathf.Clamp((int)(dist / 6), 0, road.Length - 1);
                    var p = nearStart ? road[i] : road[road.Length - 1 - i];
                    return new Vector3(p.X, land.Height(p.X, p.Z) + up, p.Z);
                }
            }
            // With no road near the town, the view stands dist east of the town's centre.
            return new Vector3(town.Item1 + dist, land.Height(town.Item1 + dist, town.Item2) + up, town.Item2);
        }

        // A point on the longest road, a fraction along it and some metres further.
        private static Vector3 RoadView(Terrain land, float at, float ahead)
        {
            // The longest road by point count is used, and this relies on there being at least one
            // road.
            var road = land.Roads[0];
            foreach (var r in land.Roads)
                if (r.Length > road.Length) road = r;
            // The index is at × length plus ahead / 6. For a road of 500 points, at = 0.4 and
            // ahead = 60 give point 210, clamped to the road.
            var i = Mathf.Clamp((int)(road.Length * at) + (int)(ahead / 6), 0, road.Length - 1);
            // An aim point (ahead > 0) sits 1 above the road, and a camera point 1.7 above.
            return new Vector3(road[i].X, land.Height(road[i].X, road[i].Z) + (ahead > 0 ? 1f : 1.7f), road[i].Z);
        }

        // A view of a farm thing: 0 a hunting stand, 1 a fence, 2 the thickest
        // bunch of hay bales, 3 a field tree; from a distance back, or the thing
        // itself at a distance of 0.
        private static Vector3 FarmView(WorldTerrain world, int kind, float back)
        {
            var farm = world.Farm;
            var land = world.Land;
            // A world with no farm, or a kind whose list is empty, gets the fixed point (400, 50,
            // 400).
            if (farm == null) return new Vector3(400, 50, 400);
            Vector2 at;
            float yaw;
            if (kind == 0 && farm.Stands.Length != 0)
            {
                at = new Vector2(farm.Stands[0].X, farm.Stands[0].Z);
                yaw = farm.Stands[0].Yaw + Mathf.PI;
            }
            else if (kind == 1 && farm.Fences.Length != 0)
            {
                var fence = farm.Fences[farm.Fences.Length / 2];
                at = new Vector2(fence.Item1, fence.Item2);
                // The middle fence piece, seen from square to its run.
                yaw = fence.Item4 + Mathf.PI / 2;
            }
            else if (kind == 2 && farm.Bales.Length != 0)
            {
                var best = 0;
                var most = -1;
                // Every seventh bale is tried as a centre and counts the bales within 15 of it
                // (225 is 15 squared), including itself. The first centre with the highest count
                // wins.
                for (var k = 0; k < farm.Bales.Length; k += 7)
                {
                    var count = 0;
                    foreach (var bale in farm.Bales)
                        if ((bale.X - farm.Bales[k].X) * (bale.X - farm.Bales[k].X) + (bale.Z - farm.Bales[k].Z) * (bale.Z - farm.Bales[k].Z) < 225)
                            count++;
                    if (count > most) { most = count; best = k; }
                }
                at = new Vector2(farm.Bales[best].X, farm.Bales[best].Z);
                yaw = farm.Bales[best].Yaw + 0.6f;
            }
            else if (kind == 3 && farm.Trees.Length != 0)
            {
                at = new Vector2(farm.Trees[0].X, farm.Trees[0].Z);
                yaw = farm.Trees[0].Yaw;
            }
            else
                return new Vector3(400, 50, 400);
            // back units from the thing, in the direction yaw + 0.7 measured from +z toward +x. A
            // back of 0 gives the thing itself.
            var p = at + new Vector2(Mathf.Sin(yaw + 0.7f), Mathf.Cos(yaw + 0.7f)) * back;
            // A camera point is at eye height above the terrain, and the thing itself is on the
            // ground.
            return new Vector3(p.x, land.Height(p.x, p.y) + (back > 0 ? 1.7f : 0f), p.y);
        }

        // On the bank of the longest river a fraction along it, or with some metres
        // ahead, a point on its surface further down.
        private static Vector3 RiverView(Terrain land, float at, float ahead)
        {
            // With no rivers, the fixed point (400, 50, 400) is used.
            if (land.Rivers.Count == 0) return new Vector3(400, 50, 400);
            var river = land.Rivers[0];
            foreach (var r in land.Rivers)
                if (r.Length > river.Length) river = r;
            // The index is at × length plus ahead / 8, kept one point away from either end so that
            // RiverDir's neighbour lookups stay inside the river.
            var i = Mathf.Clamp((int)(river.Length * at) + (int)(ahead / 8), 1, river.Length - 2);
            var p = river[i];
            // Ahead gives a point on the water surface further along, for aiming.
            if (ahead > 0) return new Vector3(p.X, p.Surface, p.Z);
            var dir = RiverDir(land, at);
            // Otherwise the camera stands on one bank, 4 beyond the river's half width, square to
            // its flow, at eye height.
            var side = new Vector3(-dir.z, 0, dir.x) * (p.HalfWidth + 4);
            var x = p.X + side.x;
            var z = p.Z + side.z;
            return new Vector3(x, land.Height(x, z) + 1.7f, z);
        }

        /// <summary>
        /// The direction of the longest river at a fraction along it, from the points either side,
        /// flattened to the ground. With no rivers, it is +z.
        /// </summary>
        private static Vector3 RiverDir(Terrain land, float at)
        {
            if (land.Rivers.Count == 0) return Vector3.forward;
            var river = land.Rivers[0];
            foreach (var r in land.Rivers)
                if (r.Length > river.Length) river = r;
            var i = Mathf.Clamp((int)(river.Length * at), 1, river.Length - 2);
            return new Vector3(river[i + 1].X - river[i - 1].X, 0, river[i + 1].Z - river[i - 1].Z).normalized;
        }

        // How tall the mesh is in the third of its length at one end: +1 the +z end,
        // -1 the -z end.
        private static float Fullness(Mesh mesh, Transform t, Bounds b, int sign)
        {
            // The cut is a third of the half length from the centre, so the end region, from the
            // cut to the end, is one third of the full length. For a model 0.9 long centred at 0,
            // the cut is at 0.15.
            var cut = b.center.z + sign * b.extents.z / 3;
            var bottom = float.MaxValue;
            var top = float.MinValue;
            foreach (var vertex in mesh.vertices)
            {
                // Vertices are taken through the model's root transform, so the comparison uses
                // the turned orientation.
                var w = t.TransformPoint(vertex);
                if (sign > 0 ? w.z > cut : w.z < cut)
                {
                    bottom = Mathf.Min(bottom, w.y);
                    top = Mathf.Max(top, w.y);
                }
            }
            // The height of the vertices beyond the cut. An end with no vertices there counts as
            // 0.
            return top > bottom ? top - bottom : 0f;
        }
    }
}

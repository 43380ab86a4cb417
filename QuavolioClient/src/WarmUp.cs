using System.Collections.Generic;
using Quavolio.Net;
using UnityEngine;
using UnityEngine.Rendering;

namespace Quavolio.Client;

// A visible trip to the loading screen, one part per frame so the window
// keeps moving and says what it is doing.
//
// The real thing installs its shader on the first frame it is in view, which
// is the hitch. So each world part is switched on in turn, then a shelf of
// every kind is put in front of the camera, and the camera tours the map.
public sealed class WarmUp
{
    /// <summary>
    /// Step holds each heading for two frames (_frame / 2).
    /// </summary>
    const int FramesPerView = 2;           // first frame installs, second times it

    // Four headings at each view, a quarter turn apart.
    static readonly float[] Yaws = { 0, 90, 180, 270 };
    const float ShelfDistance = 12;

    readonly WorldTerrain _world;
    readonly StructureViews _structures;

    readonly List<GameObject> _parts = new();
    readonly List<(Vector3 pos, float yaw)> _views = new();
    readonly List<Transform> _held = new();
    readonly IReadOnlyList<GameObject> _bodies;
    GameObject _shelf;
    int _shown, _frame;

    public bool Done { get; private set; }
    /// <summary>
    /// The denominator is parts plus tour frames. For 10 parts and 3 views that is 10 + 3*4*2 = 34.
    /// _shown ends one past the part count, hence the clamp.
    /// </summary>
    public float Progress =>
        Mathf.Clamp01((_shown + _frame) / (float)(_parts.Count + TourFrames));

    // The worst frame seen, for the log.
    public float WorstFrameMs { get; private set; }

    WarmUp(WorldTerrain world, StructureViews structures, IReadOnlyList<GameObject> bodies)
    {
        _world = world; _structures = structures; _bodies = bodies;
    }
    public static WarmUp Begin(WorldTerrain world, StructureViews structures, IReadOnlyList<GameObject> bodies)
    {
        var w = new WarmUp(world, structures, bodies);
        // Record every part once, so enabling them later is a flip of one flag.
        foreach (Transform c in world.Root.transform) w._parts.Add(c.gameObject);
        w.PlanTour();
        return w;
    }

    int TourFrames => _views.Count * Yaws.Length * FramesPerView;

    /// <summary>
    /// Call once per frame with that frame's delta. Once Done, it returns true and does nothing.
    /// </summary>
    public bool Step(Camera cam, float dt)
    {
        if (Done) return true;
        // The first call's delta belongs to the frame before warm-up, so it is not counted.
        if (_shown + _frame > 0) WorstFrameMs = Mathf.Max(WorstFrameMs, dt * 1000f);
        // When _shown equals the part count, this call logs the last part's cost and builds the
        // shelf. _shown then passes the count and this branch never runs again.
        if (_shown <= _parts.Count)
        {
            // Part _shown-1 is on from the previous call, so this is its cost.
            if (_shown > 0)
                Debug.Log($"WARM-UP first frame with {_parts[_shown - 1].name}: {dt * 1000:F0} ms");
            // Only direct children of Root were recorded, so deeper objects switch with their
            // parent.
            if (_shown < _parts.Count)
            {
                _parts[_shown++].SetActive(true);          // first frame builds it...
                LookAcrossTheMap(cam); // ...across the map, so every extent is seen
                return false;
            }
            else { _shown++; MakeShelf(cam); Debug.Log("WARM-UP world parts all shown, shelf next"); }
        }
        else if (_frame == 1) Debug.Log($"WARM-UP first frame with the shelf: {dt * 1000:F0} ms");

        // The shelf is built and the tour starts on the same call, which is why the shelf's cost
        // is logged when _frame is 1.
        if (_frame >= TourFrames)
        {
            // Destroying the shelf also destroys its children, including the bodies handed in.
            // Held items hang on the camera and are destroyed separately.
            Object.Destroy(_shelf);
            foreach (var t in _held) Object.Destroy(t.gameObject);
            Debug.Log($"WARM-UP done, longest frame {WorstFrameMs:F0} ms");
            Done = true;
            return true;
        }
        // With 3 views, frame 9 gives step 4, which is view 1 at heading 0.
        var (pos, yaw) = _views[(_frame / FramesPerView) / Yaws.Length];
        // Pitched a little down, the way play looks.
        cam.transform.SetPositionAndRotation(pos,
            Quaternion.Euler(8, yaw + Yaws[(_frame / FramesPerView) % Yaws.Length], 0));
        _frame++;
        return false;
    }

    void LookAcrossTheMap(Camera cam)
    {
        // Eye height of 1.65 above the ground at (1, 1), with ground below zero treated as zero.
        float h = Mathf.Max(_world.Land.Height(1, 1), 0) + 1.65f;
        cam.transform.SetPositionAndRotation(new Vector3(1, h, 1),
                                             Quaternion.Euler(12, 0, 0));
    }

    // Each kind's own mesh and materials, put on a shelf in front of the
    // camera, so every kind is drawn and compiled during the tour.
    void MakeShelf(Camera cam)
    {
        _shelf = new GameObject("Warm-up shelf");
        _shelf.transform.SetParent(cam.transform, false);
        _shelf.transform.localPosition = new Vector3(0, -1, ShelfDistance);
        // One per (material, vertex shape): a mesh that lacks an input the
        // material wants needs its own variant.
        var seen = new HashSet<(Material, int)>();
        foreach (var mr in _world.Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || mr.sharedMaterial == null) continue;
            // Renderers are keyed on their first material only, and the mesh and materials are
            // shared, not copied.
            if (!seen.Add((mr.sharedMaterial, mf.sharedMesh.vertexAttributeCount))) continue;
            Copy(mf.sharedMesh, mr.sharedMaterials, mr.shadowCastingMode);
        }
        foreach (var (mesh, mat) in _structures.Kits()) Copy(mesh, new[] { mat }, ShadowCastingMode.On);
        for (int i = 0; i < 4; i++)
        {
            var t = new GameObject($"Zombie {(ZombieType)(byte)i}").transform;
            t.SetParent(_shelf.transform, false);
            t.localPosition = new Vector3(-3 + 2 * i, 0, 0);
            ZombieBody.Attach(t, i, (ZombieType)(byte)i);
        }
        // Every species, three variants each.
        for (byte s = 0; s < AnimalBody.SpeciesCount; s++)
            for (uint v = 0; v < 3; v++)
            {
                var t = new GameObject($"{AnimalBody.Name(s)} {v}").transform;
                t.SetParent(_shelf.transform, false);
                // Species go left to right 2.5 apart, and variants go back at 3, 5 and 7.
                t.localPosition = new Vector3(-5 + 2.5f * s, 0, 3 + 2 * v);
                AnimalBody.Attach(t, v, s);
            }
        // The bodies handed in, moved onto the shelf and made visible.
        foreach (var b in _bodies)
        {
            // Local placement is kept relative to the shelf. Renderers on inactive children are
            // not found, so they stay as they were.
            b.transform.SetParent(_shelf.transform, false);
            foreach (var r in b.GetComponentsInChildren<Renderer>()) r.enabled = true;
        }
        // The guns, tools and torch in the hand, attached to the camera and removed
        // when the tour ends.
        foreach (var whole in new[] { StructureKind.Shotgun, StructureKind.Pistol, StructureKind.FireAxe,
                                      StructureKind.Hatchet, StructureKind.Pickaxe, StructureKind.Hammer,
                                      StructureKind.Torch })
        {
            var t = HeldGun.Attach(cam, whole);
            // Kinds that attach nothing are skipped.
            if (t != null) _held.Add(t);
        }
    }

    void Copy(Mesh mesh, Material[] mats, ShadowCastingMode shadows)
    {
        var go = new GameObject(mesh.name);
        go.transform.SetParent(_shelf.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = mats;
        mr.shadowCastingMode = shadows;
    }

    // One sight of each tree kind, one of the first building, and one off
    // the map.
    void PlanTour()
    {
        var land = _world.Land;
        var seen = new HashSet<TreeKind>();
        foreach (var t in _world.Trees)
        {
            // Only the first tree of each kind gets a view.
            if (!seen.Add(t.Kind)) continue;
            // Clamped to 1 to stay on the map. Yaw 90 faces +x, toward the tree.
            float x = Mathf.Max(1, t.X - 30), z = t.Z;      // west of it, it is right ahead
            _views.Add((new Vector3(x, land.Height(x, z) + 2, z), 90));
        }
        if (_world.Buildings.Length > 0)
        {
            var b = _world.Buildings[0];
            // Yaw 0 faces +z, toward the building.
            float x = b.X, z = Mathf.Max(1, b.Z - 25);      // south of it, looking north
            _views.Add((new Vector3(x, land.Height(x, z) + 3, z), 0));
        }
        _views.Add((new Vector3(4096, 12, -40), 0));
    }
}

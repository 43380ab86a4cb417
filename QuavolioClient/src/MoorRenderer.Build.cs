using System.Collections.Generic;
using UnityEngine;
using Quavolio.Net;
using Moor = Quavolio.Net.Moorland;

namespace Quavolio.Client;

/// The moor's kinds and where their instances stand, filled once from the placed moor.
public sealed partial class MoorRenderer
{
    /// Sorts every wall section and scatter into its kind's chunks. Each scatter kind gets
    /// the store models that load; with none, a bush is a mound and a log a cylinder, so the
    /// moor is never bare. The walls use the drystone art the village walls use, and without
    /// it they are left out, as the village walls are.
    private void Build(Moor.Placed moor, Net.Terrain land)
    {
        var art = Resources.Load<GameObject>("Art/Wall_Dry/Wall_Dry");
        var wallMat = Resources.Load<Material>("Art/Wall_Dry/Wall_Dry_Mat");
        var wallMesh = art != null ? art.GetComponentInChildren<MeshFilter>() : null;
        if (wallMesh != null && wallMat != null)
        {
            var wall = NewKind(wallMesh.sharedMesh, Instanced(wallMat), WallRange);
            // The mesh's own place in the prefab, so a section stands as the village ones do.
            var local = art.transform.worldToLocalMatrix * wallMesh.transform.localToWorldMatrix;
            foreach (var w in moor.Walls)
                Add(wall, w.X, w.Z, Matrix4x4.TRS(new Vector3(w.X, w.Y, w.Z),
                    Quaternion.Euler(0, w.Yaw * Mathf.Rad2Deg, 0), Vector3.one) * local);
        }

        // Each kind's models, with their fit and whether they scale evenly: a laid tree and a
        // bush keep their proportions, a log box takes the log's length and girth.
        var models = new Dictionary<ScatterKind, List<(Kind Kind, Matrix4x4 Fit, bool Even)>>();
        foreach (var (sk, names) in Scanned)
        {
            bool log = sk >= ScatterKind.FallenSpruce;
            var list = models[sk] = new List<(Kind, Matrix4x4, bool)>();
            foreach (var name in names)
            {
                // A log is a dead tree laid down where one loads, else a scanned log.
                bool even = true;
                bool found = log ? LoadLaidTree(name, out var mesh, out var mats, out var fit)
                    : LoadScanned(name, false, out mesh, out mats, out fit);
                if (!found && log) { even = false; found = LoadScanned(name, true, out mesh, out mats, out fit); }
                if (!found) continue;
                var k = NewKind(mesh, null, ScatterRange);
                // One material draws the first sub-mesh; more draw one sub-mesh each.
                if (mats.Length == 1) { k.Material = Instanced(mats[0]); k.SubMesh = 0; }
                else k.Materials = System.Array.ConvertAll(mats, Instanced);
                list.Add((k, fit, even));
            }
            if (list.Count == 0)
                list.Add((NewKind(log ? Log() : Mound(), Instanced(WorldLook.LoadMaterial(log ? "MoorLog" : "MoorBush",
                    log ? new Color(0.33f, 0.27f, 0.2f) : new Color(0.24f, 0.3f, 0.16f))), ScatterRange),
                    Matrix4x4.identity, !log));
        }

        foreach (var s in moor.Scatter)
        {
            if (!models.TryGetValue(s.Kind, out var list)) continue;
            // The model is picked from the position, as the forest picks its trees, so a bush
            // keeps its look whatever order the scatter comes in.
            uint h = (uint)(Mathf.RoundToInt(s.X * 7.3f) * 73856093 ^ Mathf.RoundToInt(s.Z * 7.3f) * 19349663);
            var (kind, fit, even) = list[(int)(h % (uint)list.Count)];
            // A bush's models are one unit across, so it is drawn its radius's width; a log's one
            // unit long.
            var size = !s.IsLog ? Vector3.one * (2f * s.Radius)
                : even ? Vector3.one * s.Length : new Vector3(s.Length, s.Girth, s.Girth);
            Add(kind, s.X, s.Z, Matrix4x4.TRS(new Vector3(s.X, s.Y, s.Z),
                Quaternion.Euler(0, s.Yaw * Mathf.Rad2Deg, 0), size) * fit);
        }
    }
}

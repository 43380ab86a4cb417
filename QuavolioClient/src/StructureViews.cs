using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Quavolio.Net;

namespace Quavolio.Client
{
    // Structure rendering, area at a time: every piece in an area is
    // baked into one mesh per kind and tier, drawn with that kind's
    // kit material or a shared generated one.
    public sealed class StructureViews
    {
        /// <summary>
        /// Height added to placed kit pieces that are not foundations and whose kind is ordered at
        /// or below WoodFloor, so they sit up on the deck.
        /// </summary>
        const float Deck = 0.35f;

        readonly Transform _parent;
        readonly Material _fallbackMaterial;
        readonly Mesh _cube;

        // Bake data for one model: its mesh, where it sits relative to
        // the piece, and what it is drawn with.
        struct Kit { public Mesh Mesh; public Matrix4x4 Local; public Material Material; }
        Kit _lootBox;

        /// <summary>
        /// Generated materials, each created on first request by PieceMaterial and reused after
        /// that.
        /// </summary>
        Material _wood, _stone, _metal, _reinforced, _post, _ash, _bench, _charge;

        /// <summary>
        /// Running total of pieces across all areas, kept in step by SetCell.
        /// </summary>
        public int PieceCount { get; private set; }

        readonly Dictionary<StructureKind, Kit> _kits = new Dictionary<StructureKind, Kit>();
        /// <summary>
        /// Per area: the GameObjects it owns and how many pieces it held, so both can be undone on
        /// the next SetCell.
        /// </summary>
        readonly Dictionary<int, (List<GameObject> Objects, int Pieces)> _cells =
            new Dictionary<int, (List<GameObject> Objects, int Pieces)>();
        // Pieces of the area being rebuilt, by kind and tier.
        readonly Dictionary<(StructureKind, BuildTier), List<CombineInstance>> _byKind =
            new Dictionary<(StructureKind, BuildTier), List<CombineInstance>>();
        // Loot spots by quantised position: loot stands at the spot's
        // own height rather than the piece's.
        readonly Dictionary<(ushort X, ushort Z), LootSpot> _spots = new Dictionary<(ushort, ushort), LootSpot>();

        public StructureViews(Transform parent, Material fallback)
        {
            _parent = parent;
            _fallbackMaterial = fallback;
            // A primitive cube is created only to borrow its mesh, and the object is then
            // destroyed.
            var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = p.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(p);

            Load(StructureKind.WoodFoundation, "Build_Wood_Foundation");
            Load(StructureKind.WoodWall, "Build_Wood_Wall");
            Load(StructureKind.WoodDoorway, "Build_Wood_Doorway");
            Load(StructureKind.WoodFloor, "Build_Wood_Floor");
            Load(StructureKind.TinnedFood, "Loot_Tins");
            Load(StructureKind.WaterBottle, "Loot_Water");
            Load(StructureKind.Bandage, "Loot_Bandage");
            Load(StructureKind.Shells, "Loot_Shells");
            Load(StructureKind.Painkillers, "Loot_Painkillers");
            Load(StructureKind.Shotgun, "Shotgun_DB");
            // Kit is a struct, so TryGetValue hands back a copy, and the adjusted copy must be
            // stored back into the dictionary.
            if (_kits.TryGetValue(StructureKind.Shotgun, out var sg))
            {   // laid on its side, resting on the ground
                sg.Local = RestOnSide(sg);
                _kits[StructureKind.Shotgun] = sg;
            }
            Load(StructureKind.Pistol, "Loot_Pistol");
            Load(StructureKind.FireAxe, "Loot_FireAxe");
            Load(StructureKind.PistolRounds, "Loot_PistolRounds");
            // A 0.3 by 0.12 by 0.2 box raised by half its height, 0.06, so its base rests at the
            // piece's origin.
            _lootBox = new Kit { Mesh = _cube, Local = Matrix4x4.TRS(new Vector3(0f, 0.06f, 0f), Quaternion.identity,
                new Vector3(0.3f, 0.12f, 0.2f)),
                Material = WorldLook.LoadMaterial("LootBox", new Color(0.33f, 0.3f, 0.26f)) };
            Load(StructureKind.Bag, "Loot_Bag");
            // A crude sack if that model is missing rather than an
            // invisible bag.
            if (!_kits.ContainsKey(StructureKind.Bag))
                _kits[StructureKind.Bag] = new Kit { Mesh = _cube, Local = Matrix4x4.TRS(
                    new Vector3(0f, 0.16f, 0f), Quaternion.identity, new Vector3(0.6f, 0.32f, 0.42f)),
                    Material = WorldLook.LoadMaterial("Bag", new Color(0.27f, 0.24f, 0.18f)) };
        }

        // The shared material for a piece drawn without a kit of its
        // own, created on first use.
        Material PieceMaterial(StructureKind k, BuildTier tier = BuildTier.Wood)
        {
            // Wood-kit kinds share one material per tier. Wood and any unlisted tier fall to the
            // wood material.
            if (Pieces.IsWoodKit(k))
            {
                switch (tier)
                {
                    case BuildTier.Stone:
                        return _stone ?? (_stone = WorldLook.LoadMaterial("BuiltStone", new Color(0.46f, 0.45f, 0.42f)));
                    case BuildTier.Metal:
                        return _metal ?? (_metal = WorldLook.LoadMaterial("BuiltMetal", new Color(0.33f, 0.36f, 0.39f)));
                    case BuildTier.Reinforced:
                        return _reinforced ?? (_reinforced = WorldLook.LoadMaterial("BuiltReinforced", new Color(0.17f, 0.18f, 0.19f)));
                    default:
                        return _wood ?? (_wood = WorldLook.LoadMaterial("BuiltWood", new Color(0.42f, 0.31f, 0.2f)));
                }
            }
            if (k == StructureKind.ClaimPost)
                return _post ?? (_post = WorldLook.LoadMaterial("ClaimPost", new Color(0.5f, 0.16f, 0.12f)));
            if (Pieces.IsCampfire(k))
                return _ash ?? (_ash = WorldLook.LoadMaterial("Campfire", new Color(0.16f, 0.13f, 0.11f)));
            if (Progression.IsBench(k))
                return _bench ?? (_bench = WorldLook.LoadMaterial("Bench", new Color(0.36f, 0.27f, 0.18f)));
            if (k == StructureKind.CrudeChargeSet || k == StructureKind.StrongChargeSet)
                return _charge ?? (_charge = WorldLook.LoadMaterial("Charge", new Color(0.55f, 0.12f, 0.08f)));
            // Kinds matching none of the groups above use the material passed to the constructor.
            return _fallbackMaterial;
        }

        static Matrix4x4 RestOnSide(Kit kit)
        {
            // Turns the model 90 degrees about z on top of its existing local placement.
            var m = Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, 90f)) * kit.Local;
            var b = kit.Mesh.bounds;
            float lowest = float.MaxValue;
            // Walks the eight corners of the mesh bounds, using the three low bits of i to pick
            // minus or plus on each axis, and keeps the lowest turned y.
            for (int i = 0; i < 8; i++)
            {
                var c = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                lowest = Mathf.Min(lowest, m.MultiplyPoint3x4(c).y);
            }
            // Lifts the model so that lowest corner lands on y = 0. For example, if the lowest
            // corner ends at -0.1, the model is moved up by 0.1.
            return Matrix4x4.Translate(new Vector3(0f, -lowest, 0f)) * m;
        }

        public void SetSpots(LootSpot[] spots)
        {
            // The table is replaced wholesale. When two spots quantise to the same X and Z, the
            // later one wins.
            _spots.Clear();
            foreach (var s in spots) _spots[(Quant.Pos(s.X), Quant.Pos(s.Z))] = s;
        }

        // Every mesh and material pair the view can draw with.
        public IEnumerable<(Mesh Mesh, Material Material)> Kits()
        {
            foreach (var k in _kits.Values) yield return (k.Mesh, k.Material);
            // The calls below also create any generated material not yet made. The roof stands in
            // for every wood-kit kind at each tier.
            yield return (_cube, PieceMaterial(StructureKind.WoodRoof, BuildTier.Wood));
            yield return (_cube, PieceMaterial(StructureKind.WoodRoof, BuildTier.Stone));
            yield return (_cube, PieceMaterial(StructureKind.WoodRoof, BuildTier.Metal));
            yield return (_cube, PieceMaterial(StructureKind.WoodRoof, BuildTier.Reinforced));
            yield return (_cube, PieceMaterial(StructureKind.Workbench1, BuildTier.Wood));
            yield return (_cube, PieceMaterial(StructureKind.CrudeChargeSet, BuildTier.Wood));
            yield return (_cube, PieceMaterial(StructureKind.ClaimPost, BuildTier.Wood));
            yield return (_cube, PieceMaterial(StructureKind.CampfireLit, BuildTier.Wood));
            yield return (_lootBox.Mesh, _lootBox.Material);
            yield return (_cube, _fallbackMaterial);
        }

        public bool TryGetKit(StructureKind kind, out Mesh mesh, out Matrix4x4 local)
        {
            // Without a kit, the caller gets a null mesh and an identity matrix.
            if (_kits.TryGetValue(kind, out var kit)) { mesh = kit.Mesh; local = kit.Local; return true; }
            mesh = null; local = Matrix4x4.identity; return false;
        }

        /// <summary>
        /// A piece matches a spot only when both quantised coordinates are equal, and height is
        /// ignored.
        /// </summary>
        public bool TryGetSpot(in StructureState p, out LootSpot spot)
        { return _spots.TryGetValue((Quant.Pos(p.X), Quant.Pos(p.Z)), out spot); }

        void Load(StructureKind kind, string name)
        {
            // The prefab and its material are expected at Art/name/name and Art/name/name_Mat. If
            // either is absent, no kit is registered and the kind falls back to cube blocks or a
            // generated material.
            var g = Resources.Load<GameObject>("Art/" + name + "/" + name);
            var m = Resources.Load<Material>("Art/" + name + "/" + name + "_Mat");
            if (g == null || m == null) return;
            var mf = g.GetComponentInChildren<MeshFilter>();
            if (mf == null) return;
            // From the model's own space to the mesh's.
            var local = g.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            _kits[kind] = new Kit { Mesh = mf.sharedMesh, Local = local, Material = m };
        }

        // Replaces an area's whole set of pieces: destroy and rebuild.
        public void SetCell(int cell, List<StructureState> pieces)
        {
            if (_cells.TryGetValue(cell, out var old))
            {
                PieceCount -= old.Pieces;
                foreach (var go in old.Objects)
                {
                    // Each combined mesh is created by this class for one area, so it is destroyed
                    // along with its object.
                    UnityEngine.Object.Destroy(go.GetComponent<MeshFilter>().sharedMesh);
                    UnityEngine.Object.Destroy(go);
                }
                _cells.Remove(cell);
            }
            // An empty list just clears the area.
            if (pieces.Count == 0) return;

            // Lists are emptied but kept for reuse across areas. Keys left over from earlier areas
            // stay empty and are skipped below.
            foreach (var list in _byKind.Values) list.Clear();
            foreach (var p in pieces)
            {
                var key = (p.Kind, p.Tier);
                if (!_byKind.TryGetValue(key, out var insts))
                {
                    insts = new List<CombineInstance>();
                    _byKind[key] = insts;
                }
                // Yaw arrives in radians and becomes a turn about the vertical axis.
                var rot = Quaternion.Euler(0f, p.Yaw * Mathf.Rad2Deg, 0f);
                if (ItemKinds.IsLoot(p.Kind))
                {
                    // Loot without its own model is drawn as the generic box.
                    var kit = _kits.TryGetValue(p.Kind, out var k) ? k : _lootBox;
                    // At the loot spot's own height where there is one.
                    Vector3 at = TryGetSpot(in p, out var spot)
                        ? new Vector3(spot.X, spot.Y, spot.Z)
                        : new Vector3(p.X, p.Y, p.Z);
                    insts.Add(new CombineInstance { mesh = kit.Mesh,
                        transform = Matrix4x4.TRS(at, rot, Vector3.one) * kit.Local });
                }
                else if (p.Kind == StructureKind.Bag)
                {
                    // The constructor always registers a Bag kit, so this lookup always finds one.
                    var bag = _kits[StructureKind.Bag];
                    insts.Add(new CombineInstance { mesh = bag.Mesh,
                        transform = Matrix4x4.TRS(new Vector3(p.X, p.Y, p.Z), rot, Vector3.one) * bag.Local });
                }
                else if (_kits.TryGetValue(p.Kind, out var placed))
                {   // Up on the floor deck.
                    var at = new Vector3(p.X, p.Y, p.Z);
                    // This relies on the enum order of kinds.
                    if (p.Kind != StructureKind.WoodFoundation && p.Kind <= StructureKind.WoodFloor)
                        at.y += Deck;
                    insts.Add(new CombineInstance { mesh = placed.Mesh,
                        transform = Matrix4x4.TRS(at, rot, Vector3.one) * placed.Local });
                }
                else foreach (var block in Pieces.WorldBlocks(p))
                    insts.Add(new CombineInstance { mesh = _cube, transform = block });
            }

            var objects = new List<GameObject>();
            foreach (var kv in _byKind)
            {
                if (kv.Value.Count == 0) continue;
                // 32-bit indices let a combined area exceed 65,535 vertices.
                var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
                // Merges all instances into a single submesh, applying each instance's matrix.
                mesh.CombineMeshes(kv.Value.ToArray(), true, true);
                var go = new GameObject("Cell " + cell + " " + kv.Key);
                go.transform.SetParent(_parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var dKind = kv.Key.Item1; var dTier = kv.Key.Item2;
                var rend = go.AddComponent<MeshRenderer>();
                // A kit's material is used only at the Wood tier, and other tiers take the
                // generated tier material. Loot without a kit of its own takes the loot box
                // material.
                rend.sharedMaterial = _kits.TryGetValue(dKind, out var own) && dTier == BuildTier.Wood ? own.Material
                    : ItemKinds.IsLoot(dKind) ? _lootBox.Material : PieceMaterial(dKind, dTier);
                objects.Add(go);
            }
            // The stored count is what the next SetCell subtracts from PieceCount.
            _cells[cell] = (objects, pieces.Count);
            PieceCount += pieces.Count;
        }
    }
}

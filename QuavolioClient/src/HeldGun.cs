using UnityEngine;
using Quavolio.Net;
namespace Quavolio.Client
{
    /// <summary>
    /// Which picture a thing in the player's hand shows, and placing it in front of the camera. A kind with
    /// no drawn picture gets a stand-in built from a few cubes.
    /// </summary>
    public static class HeldGun
    {
        static Material _handle;
        static Material _metal;
        static Material _flame;

        public static string ModelFor(StructureKind kind) => kind switch
        {
            StructureKind.Shotgun => "Shotgun_DB",
            StructureKind.Pistol => "Held_Pistol",
            StructureKind.FireAxe => "Held_FireAxe",
            StructureKind.Hatchet => "Held_Hatchet",
            StructureKind.Pickaxe => "Held_Pickaxe",
            StructureKind.Hammer => "Held_Hammer",
            StructureKind.Torch => "Held_Torch",
            _ => null,
        };

        /// <summary>
        /// Builds what the player is holding as a child of the camera: turned to point where they look and
        /// held below and to the right, whatever size or origin the model was made with.
        /// </summary>
        public static Transform Attach(Camera cam, StructureKind kind)
        {
            string model = ModelFor(kind);
            if (model == null) return null;
            GameObject prefab = Resources.Load<GameObject>($"Art/{model}/{model}"); // the artist's picture of it
            Material mat = Resources.Load<Material>($"Art/{model}/{model}_Mat");   // its own paint
            if (prefab == null || mat == null) return StandIn(cam, kind);           // nothing drawn for it

            // Passing false keeps the prefab's own local transform relative to the camera instead
            // of its world placement.
            GameObject root = Object.Instantiate(prefab, cam.transform, false);
            root.name = "Held " + model;
            foreach (Renderer rend in root.GetComponentsInChildren<Renderer>())
            {
                // Every renderer gets the one shared material asset, with no per-renderer copies.
                rend.sharedMaterial = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Set up first, then centred.
            root.transform.localRotation = Quaternion.Euler(0, 180, 0);
            root.transform.localPosition = Vector3.zero;
            // Centre the model from its bounds as the camera sees them.
            var mf = root.GetComponentInChildren<MeshFilter>();
            // The prefab needs a MeshFilter with a mesh, and only the first one found is measured,
            // so a model split over several meshes is centred on that one part.
            Bounds b = mf.sharedMesh.bounds;
            // Starting at the extremes means the first corner sets both ends of the box.
            Vector3 box0 = new(float.MaxValue, float.MaxValue, float.MaxValue), box1 = -box0;
            // The three low bits of i pick the sign on x, y and z, so i = 5 (binary 101) is the
            // corner (+, -, +).
            for (int i = 0; i < 8; i++)
            {
                // Corner of the bounding box, then out into the camera's space.
                var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 pt = cam.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                box0 = Vector3.Min(box0, pt);
                box1 = Vector3.Max(box1, pt);
            }
            // Example: if the box spans x from -0.1 to 0.3, mid.x is 0.1 and the shift is 0.08, so
            // the centre lands at x = 0.18.
            Vector3 mid = (box0 + box1) / 2f;
            float bt = kind == StructureKind.Pistol ? 0.32f : 0.12f;    // how far in front of the eye the near end sits
            root.transform.localPosition += new Vector3(0.18f - mid.x, -0.22f - mid.y, bt - box0.z);
            // The tilt is applied after the centring, so it pivots the already placed model about
            // the camera's x axis and isn't allowed for in the measurement.
            root.transform.localRotation = Quaternion.Euler(-3f, 0f, 0f) * root.transform.localRotation;
            return root.transform;
        }

        /// <summary>Holding a thing that has no picture yet: a handle, with a head for the tools and a flame for the torch.</summary>
        static Transform StandIn(Camera cam, StructureKind kind)
        {
            _handle ??= WorldLook.LoadMaterial("HeldHandle", new Color(0.36f, 0.25f, 0.16f));
            _metal ??= WorldLook.LoadMaterial("HeldMetal", new Color(0.32f, 0.33f, 0.34f));
            _flame ??= WorldLook.LoadMaterial("HeldFlame", new Color(1.0f, 0.55f, 0.2f));
            var hold = new GameObject($"Held {kind}").transform;
            hold.SetParent(cam.transform, false);
            hold.localPosition = new Vector3(0.26f, -0.3f, 0.45f);
            hold.localRotation = Quaternion.Euler(-20f, -8f, -10f);
            // A 0.42 tall shaft centred at 0.2 runs from about -0.01 to 0.41, so the heads at 0.38
            // to 0.44 sit on its top.
            Part(hold, _handle, new Vector3(0, 0.2f, 0), new Vector3(0.035f, 0.42f, 0.035f));    // a shaft
            switch (kind)
            {
                case StructureKind.Hatchet:
                    Part(hold, _metal, new Vector3(0.05f, 0.38f, 0), new Vector3(0.12f, 0.08f, 0.015f));
                    break;
                case StructureKind.Pickaxe:
                    Part(hold, _metal, new Vector3(0, 0.39f, 0), new Vector3(0.3f, 0.035f, 0.035f));
                    break;
                case StructureKind.Hammer:
                    Part(hold, _metal, new Vector3(0, 0.39f, 0), new Vector3(0.12f, 0.05f, 0.05f));
                    break;
                case StructureKind.Torch:
                    var flame = Part(hold, _flame, new Vector3(0, 0.44f, 0), new Vector3(0.07f, 0.1f, 0.07f));
                    // Emission is set only when the shader has it. Reading fr.material makes a
                    // copy for this renderer, so the shared flame material is left unchanged.
                    if (flame.TryGetComponent(out MeshRenderer fr) && fr.sharedMaterial.HasProperty("_EmissionColor"))
                    {
                        fr.material.EnableKeyword("_EMISSION");
                        // Multiplying by 2.5 pushes the colour past 1 so the flame shows brighter
                        // than plain paint.
                        fr.material.SetColor("_EmissionColor", new Color(1.0f, 0.5f, 0.15f) * 2.5f);
                    }
                    break;
            }
            return hold;
        }

        static Transform Part(Transform parent, Material mat, Vector3 at, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the held cubes don't collide with anything. Destroy only
            // takes effect at the end of the frame.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }
    }
}

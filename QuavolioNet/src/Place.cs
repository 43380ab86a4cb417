using System;

namespace Quavolio.Net
{
    /// <summary>A generated place in the world: where its meshes stand, and what you find there.</summary>
    public struct Place
    {
        public PlaceKind Kind;
        public byte Variant;       // per-kind variety
        public float X, Y, Z, Yaw; // front door's world position, and which way it faces
        /// <summary>
        /// The mesh index comes from kind and variant together. Sizes is read by that index.
        /// </summary>
        public int Model => PlaceShapes.Index(Kind, Variant);
        public (float L, float W) Size => PlaceShapes.Sizes[Model];

        // What's here: not dressing for the model, but the reason to detour at all.
        // Fixed per kind.
        public PlaceDanger Danger => Outskirts.DangerOf(Kind);
        public LootTable Table => Outskirts.TableOf(Kind);

        /// <summary>Footprint radius in metres — how close you must be to count as "at" this place.</summary>
        public float Radius
        {
            get
            {
                var (l, w) = Size;
                // This is half the footprint's diagonal. A 30 by 40 m place gives 25 m.
                return MathF.Sqrt(l * l + w * w) / 2f;
            }
        }

        /// <summary>Local model coordinate to world, for a point on the ground at mx/my.</summary>
        public (float X, float Y) ToWorld(float mx, float my)
        {
            float c = MathF.Cos(Yaw), s = MathF.Sin(Yaw);
            // At Yaw 0, model axes run opposite to world x and z. Model (1, 0) lands at (X - 1,
            // Z).
            return (X - mx * c - my * s, Z + mx * s - my * c);
        }

        /// <summary>World to local model coordinate — the inverse of ToWorld, since a place stands
        /// turned by Yaw.</summary>
        public (float X, float Y) ToModel(float x, float z)
        {
            float c = MathF.Cos(Yaw), s = MathF.Sin(Yaw);
            float dx = x - X, dz = z - Z;
            // This undoes ToWorld. World (X - 1, Z) at Yaw 0 comes back as model (1, 0).
            return (-dx * c + dz * s, -dx * s - dz * c);
        }
    }
}

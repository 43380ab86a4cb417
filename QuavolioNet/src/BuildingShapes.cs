using System;
using System.Collections.Generic;

namespace Quavolio.Net
{
    /// <summary>
    /// The geometry of every building, as PlaceShapes is for the places: walls, doors, rooms and
    /// loot spots, RELATIVE to the building's centre, in model space (the front is at -Z, which a
    /// yaw turns toward the road). Each model is drawn up at start-up from its kind's footprint in
    /// Towns.Sizes, so the walls the host blocks on and the footprint the towns plan with agree.
    /// </summary>
    public static class BuildingShapes
    {
        /// <summary>how many variants each kind has, indexed by BuildingKind: the houses have a
        /// second one with its front door off centre and a side door in the east end</summary>
        static readonly int[] Count = new int[] { 2, 2, 2, 1, 1, 1 };
        /// <summary>the first model of each kind; the others follow it</summary>
        static readonly int[] First = new int[] { 0, 2, 4, 6, 7, 8 };
        const int Models = 9;

        public static int Variants(BuildingKind kind) => Count[(byte)kind];

        /// <summary>the model for a building: its kind's first, plus its variant</summary>
        public static int Index(BuildingKind kind, int variant) => First[(byte)kind] + variant % Count[(byte)kind];

        /// <summary>
        /// The art for each model. Names, Walls, Doors, Houses and Loot are all read by the index
        /// Index returns.
        /// </summary>
        public static readonly string[] Names = new string[Models];

        /// <summary>walls, as boxes: (minX, minZ, maxX, maxZ, bottom Y, top Y, climb)</summary>
        public static readonly (float X0, float Z0, float X1, float Z1, float Y0, float Y1, bool Climb)[][] Walls =
            new (float, float, float, float, float, float, bool)[Models][];

        /// <summary>each door's gap: its centre on the wall's outer face, and its width</summary>
        public static readonly (float X, float Z, float W)[][] Doors = new (float, float, float)[Models][];

        /// <summary>the rooms: (minX, minZ, maxX, maxZ), the inside of the walls</summary>
        public static readonly (float MinX, float MinY, float MaxX, float MaxY)[][] Houses =
            new (float, float, float, float)[Models][];

        /// <summary>where to look for loot: model x and z, and the height above the floor</summary>
        public static readonly (float X, float Z, float Y)[][] Loot = new (float, float, float)[Models][];

        // Walls are a quarter metre thick and, like the places', reach from below the floor to 50 m,
        // so nothing climbs over them where a roof would be.
        const float Thick = 0.25f, Bottom = -0.5f, Top = 50f;

        static BuildingShapes()
        {
            for (int k = 0; k < Count.Length; k++)
                for (int v = 0; v < Count[k]; v++)
                    Make((BuildingKind)k, v, First[k] + v);
        }

        static void Make(BuildingKind kind, int variant, int m)
        {
            var (w, d) = Towns.Sizes[(byte)kind];
            float hw = w / 2, hd = d / 2;
            Names[m] = "Building_" + kind + (Count[(byte)kind] > 1 ? "_" + (variant + 1) : "");

            // The barn has a cart door and the chapel a double one; a terrace is three houses in a
            // row, a door each.
            float gap = kind == BuildingKind.Barn ? 3f : kind == BuildingKind.Chapel ? 1.6f : 1.2f;
            float[] front = kind == BuildingKind.Terrace ? new[] { -w / 3, 0, w / 3 } : new[] { variant == 0 ? 0 : w / 4 };
            float[] side = variant == 0 ? new float[0] : new[] { 0f };
            var doors = new List<(float, float, float)>();
            foreach (var x in front) doors.Add((x, -hd, gap));
            // An end door sits at x = half the width, which is how Towns tells it from a front one.
            foreach (var z in side) doors.Add((hw, z, 1.2f));
            Doors[m] = doors.ToArray();

            var walls = new List<(float, float, float, float, float, float, bool)>();
            // A wall from a to b along one axis, broken at each door; c0..c1 is its span across.
            void Broken(float a, float b, float[] at, float g, bool alongX, float c0, float c1)
            {
                foreach (var centre in at)
                {
                    Add(a, centre - g / 2);
                    a = centre + g / 2;
                }
                Add(a, b);
                void Add(float from, float to)
                {
                    if (to - from < 0.01f) return;
                    walls.Add(alongX ? (from, c0, to, c1, Bottom, Top, false) : (c0, from, c1, to, Bottom, Top, false));
                }
            }
            Broken(-hw, hw, front, gap, true, -hd, -hd + Thick);                        // front
            walls.Add((-hw, hd - Thick, hw, hd, Bottom, Top, false));                   // back
            walls.Add((-hw, -hd + Thick, -hw + Thick, hd - Thick, Bottom, Top, false)); // west end
            Broken(-hd + Thick, hd - Thick, side, 1.2f, false, hw - Thick, hw);        // east end
            Walls[m] = walls.ToArray();

            float x0 = -hw + Thick, z0 = -hd + Thick, x1 = hw - Thick, z1 = hd - Thick;
            Houses[m] = new[] { (x0, z0, x1, z1) };

            // On the floor: along the back wall every 3.5 m or so, and in the two front corners.
            var loot = new List<(float, float, float)>();
            int n = 1 + (int)MathF.Ceiling((x1 - x0 - 1.6f) / 3.5f);
            for (int i = 0; i < n; i++) loot.Add((x0 + 0.8f + i * (x1 - x0 - 1.6f) / (n - 1), z1 - 0.8f, 0.02f));
            loot.Add((x0 + 0.8f, z0 + 0.8f, 0.02f));
            loot.Add((x1 - 0.8f, z0 + 0.8f, 0.02f));
            Loot[m] = loot.ToArray();
        }
    }
}

using System;

namespace Quavolio.Net
{
    /// <summary>
    /// The land the scenes build cannot be the land the simulation walks, so PlaceShapes is
    /// the geometry both sides read instead: the footprint, walls, doors, loot spots and rooms
    /// of every place.
    ///
    /// It is written down RELATIVE to the centre of the place, in world units, up, so the walls
    /// the host blocks on and the walls the clients draw are the same walls.
    /// </summary>
    public static class PlaceShapes
    {
        /// <summary>
        /// The order here is the prefab index that Index returns, and Sizes, Walls, Doors, Loot and
        /// Rooms are all read by that same index, so reordering one of these arrays without the
        /// others mixes the places up.
        /// </summary>
        public static readonly string[] Names = new string[]
        {
            "Place_Cabin",
            "Place_Campsite",
            "Place_FuelStop",
            "Place_RangerTower",
            "Place_CrashSite",
            "Place_Roadblock",
        };

        /// <summary>the first prefab and how many variants each place has, indexed by PlaceKind</summary>
        static readonly int[] First = new int[] { -1, 0, 1, 2, 3, 4, 5 };
        /// <summary>
        /// Every place has one variant, so variant % 1 is 0 and each kind maps to its single
        /// prefab. For example, kind 3 gives 2 + 0, which is Place_FuelStop. Kind 0 has First -1
        /// and Count 0 and no prefab.
        /// </summary>
        static readonly int[] Count = new int[] { 0, 1, 1, 1, 1, 1, 1 };

        /// <summary>
        /// This is 0 for kind 0 and 1 for every other kind.
        /// </summary>
        public static int Variants(PlaceKind kind) => Count[(byte)kind];

        /// <summary>the prefab for a place: the place's own, unless its home gave a variant for it</summary>
        public static int Index(PlaceKind kind, int variant) => First[(byte)kind] + variant % Count[(byte)kind];

        /// <summary>footprint: X and Z, metres</summary>
        public static readonly (float X, float Z)[] Sizes = new (float, float)[]
        {
            (6, 4.5f),    // a cabin: four walls, a doorway in the north one
            (14, 12),     // a campsite
            (16, 16),     // the filling station
            (16, 6),      // the ranger tower and the stairs up to it
            (20, 14),     // a crash site
            (22, 12),     // a roadblock
        };

        /// <summary>walls, as boxes: (minX, minZ, maxX, maxZ, bottom Y, top Y, block)</summary>
        public static readonly (float X0, float Z0, float X1, float Z1, float Y0, float Y1, bool Block)[][] Walls =
            new (float, float, float, float, float, float, bool)[][]
        {
            new (float, float, float, float, float, float, bool)[]   // the cabin
            {
                (-3, -2.25f, -0.5f, -2, -0.5f, 50, false),   // north, left of the door
                ( 0.5f, -2.25f, 3, -2, -0.5f, 50, false),    // north, right of the door
                (-3,  2,    3,  2.25f, -0.5f, 50, false),    // south
                (-3, -2,   -2.75f,  2, -0.5f, 50, false),    // west
                ( 2.75f, -2, 3, 2, -0.5f, 50, false),        // east
                // the furniture
                (-2.65f, 0.9f, -0.75f, 1.95f, 0,   0.5f,  false),
                ( 0.6f,  0.3f,  1.6f,  1.1f,  0,   0.75f, false),
                ( 2.0f,  1.3f,  2.7f,  1.95f, 0,   0.9f,  false),
            },
            new (float, float, float, float, float, float, bool)[]   // the campsite
            {
                // the two shelters: a back wall and two sides each
                (-4.7f, 3,    -2.3f, 3.1f,  0, 1.6f, false), // back wall
                (-4.7f, 0.9f, -4.6f, 3,    0, 1.6f, false), // side
                (-2.4f, 0.9f, -2.3f, 3,    0, 1.6f, false), // side
                ( 2.3f, 3.5f, 4.7f,  3.6f, 0, 1.6f, false), // back wall
                ( 2.3f, 1.4f, 2.4f,  3.5f, 0, 1.6f, false), // side
                ( 4.6f, 1.4f, 4.7f,  3.5f, 0, 1.6f, false), // side
                // the fire pit
                (-1, -2.5f, 1, -1.7f, 0, 0.75f, false),
            },
            new (float, float, float, float, float, float, bool)[]   // the filling station
            {
                // the shack: four walls, the door in the north one
                (-5,   -0.5f, -0.6f, -0.25f, -0.5f, 50, false),  // north, left of the door
                ( 0.6f, -0.5f, 5,     -0.25f, -0.5f, 50, false),  // north, right of the door
                (-5,    6.25f, 5,      6.5f,  -0.5f, 50, false), // south
                (-5,   -0.25f, -4.75f, 6.25f, -0.5f, 50, false), // west
                ( 4.75f, -0.25f, 5,    6.25f, -0.5f, 50, false), // east
                (-4.75f, 4,    2.5f,  4.2f,   -0.5f, 50, false), // the partition, west of its door
                ( 3.5f,  4,    4.75f, 4.2f,   -0.5f, 50, false), // the partition, east of its door
                // the shelves
                (-3.5f, 1.2f, -0.5f, 1.7f,  0, 1.6f, false),
                ( 0.5f, 1.2f,  3.5f, 1.7f,  0, 1.6f, false),
                // the desk, and the bench against the south wall
                (-4.6f, 0.2f, -3,   1,    0, 1,   false),
                (-4.6f, 5.7f,  1.5f, 6.2f, 0, 1.8f, false),
                // the pumps
                (-3.5f, -4.5f, -2.9f, -3.9f, 0, 1.6f, false),
                ( 2.9f, -4.5f,  3.5f, -3.9f, 0, 1.6f, false),
                // the pillars under the canopy
                (-5.15f, -6.15f, -4.85f, -5.85f, -0.5f, 4.5f, false),
                ( 4.85f, -6.15f,  5.15f, -5.85f, -0.5f, 4.5f, false),
                (-5.15f, -2.65f, -4.85f, -2.35f, -0.5f, 4.5f, false),
                ( 4.85f, -2.65f,  5.15f, -2.35f, -0.5f, 4.5f, false),
            },
            RangerTower(),
            new (float, float, float, float, float, float, bool)[]   // the crash site
            {
                // the hull: its rim, broken at x -1..1 on the north side
                (-4.5f, 1.1f,  4.5f, 1.3f,  -0.3f, 2.4f, false), // south rim
                (-4.5f, -1.3f, -1,   -1.1f, -0.3f, 2.4f, false),
                ( 1,    -1.3f,  4.5f, -1.1f, -0.3f, 2.4f, false),
                (-4.5f, -1.1f, -4.3f, 1.1f, -0.3f, 2.4f, false), // west rim
                ( 4.3f, -1.1f,  4.5f, 1.1f, -0.3f, 2.4f, false), // east rim
                (-4.5f, -1.3f,  4.5f, 1.3f,  2.4f, 2.6f, false), // deck over it
                ( 4.5f, -0.4f, 10,    0.4f,  0.5f, 1.6f, false), // the cockpit
                // wreckage on the ground around
                (-6,   -4,    -5,    -3,    -0.3f, 1,   false),
                ( 3,   -5,     4.2f, -4,    -0.3f, 0.9f, false),
                (-2,    4,    -1,     5,    -0.3f, 1,   false),
            },
            new (float, float, float, float, float, float, bool)[]   // the roadblock
            {
                (-4.5f, -3.2f,  -0.6f, -2.6f,  -0.5f, 1,   false), // the first car, north
                ( 0.6f,  2.6f,   4.5f,  3.2f,  -0.5f, 1,   false), // the last car, south
                ( 6,    -4,      8.4f,  2.5f,  -0.5f, 2.8f, false), // the crane jib
                (-5.5f, -1,     -5,     1,    -0.5f, 1.1f, false), // the crane mast
                (-10,   -1.5f, -9.9f,   1.5f, -0.5f, 2.2f, false), // the bus
                (-10,   -1.5f,  -6,    -1.4f, -0.5f, 2.2f, false),
                (-10,    1.4f,  -6,     1.5f, -0.5f, 2.2f, false),
            },
        };

        /// <summary>a door that blocks until it is opened: position and the width of its gap</summary>
        public static readonly (float X, float Z, float Width)[][] Doors =
            new (float, float, float)[][]
            {
                new[] { (0f, -2.25f, 1f) },                 // the cabin, in the gap in its north wall
                new (float, float, float)[0],
                new[] { (0f, -0.5f, 1.2f), (3f, 4.1f, 1f) },// the filling station's two doors: the
                                                            // shack's and the partition's
                new[] { (1.9f, 0f, 0.9f) },                 // the ranger tower: the cabin's door
                new[] { (0f, -1.3f, 2f) },                  // the crash site: the break in the hull's rim
                new (float, float, float)[0],               // the roadblock
            };

        /// <summary>where to look for loot in each place</summary>
        public static readonly (float X, float Z, float Y)[][] Loot = new[]
        {
            new[] { (-1.7f, 1.4f, 0.5f), (1.1f, 0.7f, 0.75f), (2.35f, 1.6f, 0.9f),
                    (-2.4f, -1.6f, 0.02f), (2.3f, -1.5f, 0.02f) },
            new[] { (-3.5f, 2.3f, 0.02f), (-3, 1.5f, 0.02f), (3.5f, 2.8f, 0.02f), (4, 2, 0.02f),
                    (-0.5f, -2.1f, 0.75f), (0.5f, -2.1f, 0.75f), (2.5f, -2.6f, 0.02f) },
            new[] { (-2, 1.45f, 1), (2, 1.45f, 1), (-2, 1.45f, 0.3f), (2, 1.45f, 0.3f),
                    (-3.8f, 0.6f, 1), (-3, 5.95f, 1.2f), (0, 5.95f, 0.4f), (3.8f, 5.2f, 0.02f),
                    (0f, -4.2f, 0.02f) },
            // the tower: up in the cabin, and the ground under it
            new[] { (-1.4f, 1.4f, 6.2f), (-1, -1, 5.75f), (0.8f, 1.3f, 5.45f), (1.3f, -1.3f, 5.02f), (0, 0, 0.02f) },
            // the crash site
            new[] { (-3, 0.5f, 0.02f), (0, 0.6f, 0.02f), (3, 0.3f, 0.02f), (-5.5f, -3.5f, 1), (3.6f, -4.5f, 0.9f), (-1.5f, 4.5f, 1) },
            // the roadblock
            new[] { (-9.3f, 0.8f, 0.02f), (-9.3f, -0.8f, 0.02f), (-8, 0, 0.02f), (6, 3.2f, 0.02f), (-2.5f, -1.9f, 0.02f), (2.5f, 1.9f, 0.02f) },
        };

        /// <summary>the rooms of each place: (minX, minZ, maxX, maxZ, indoors), the insides of
        /// its walls first and then the open ground around it</summary>
        public static readonly (float MinX, float MinY, float MaxX, float MaxY, bool Roofed)[][] Rooms =
            new (float, float, float, float, bool)[][]
            {
                new (float, float, float, float, bool)[] { (-2.75f, -2, 2.75f, 2, true) },   // the cabin
                new (float, float, float, float, bool)[]                                   // the campsite
                {
                    (-4.6f, 0.9f, -2.4f, 3, true), (2.4f, 1.4f, 4.6f, 3.5f, true), (-7, -6, 7, 6, false),
                },
                new (float, float, float, float, bool)[]                                   // the filling station
                {
                    (-4.75f, 4.2f, 4.75f, 6.25f, true), (-4.75f, -0.25f, 4.75f, 4, true), (-8, -8, 8, -0.5f, false),
                },
                new (float, float, float, float, bool)[] { (-1.8f, -1.8f, 1.8f, 1.8f, true), (-8, -3, 8, 3, false) },      // the tower
                new (float, float, float, float, bool)[] { (-4.3f, -1.1f, 4.3f, 1.1f, true), (-10, -7, 10, 7, false) },    // the crash site
                new (float, float, float, float, bool)[] { (-9.9f, -1.4f, -6, 1.4f, true), (-11, -6, 11, 6, false) },      // the roadblock
            };

        /// <summary>the height of the tower's deck, which the cabin stands on</summary>
        public const float TowerDeck = 5;

        // the stairs up to the deck: TowerTreads treads, each TowerTreadDepth deep, rising
        // TowerDeck between them
        public const int TowerTreads = 29;
        /// <summary>
        /// The 29 treads of 0.19 each run 5.51 out from the tower's east edge at x 2, so the stairs
        /// reach x 7.51. That is inside the tower's 16 m footprint, which ends at x 8.
        /// </summary>
        public const float TowerTreadDepth = 0.19f;

        /// <summary>
        /// The tower is built in code because its stairs are generated. It reads only constants, so
        /// it does not depend on the order the static fields are initialised in. The treads are the
        /// only boxes here with Block set.
        /// </summary>
        static (float X0, float Z0, float X1, float Z1, float Y0, float Y1, bool Block)[] RangerTower()
        {
            // The legs stop at 4.8, the deck is the slab from 4.8 to TowerDeck, and the cabin
            // walls rise from TowerDeck. The east wall's gap at z -0.45..0.45 is where the door in
            // Doors sits, in line with the stairs at z -0.5..0.5.
            var walls = new System.Collections.Generic.List<(float, float, float, float, float, float, bool)>
            {
                // the four legs
                (-2, -2, -1.7f, -1.7f, -0.5f, 4.8f, false),
                ( 1.7f, -2, 2, -1.7f, -0.5f, 4.8f, false),
                (-2, 1.7f, -1.7f, 2, -0.5f, 4.8f, false),
                ( 1.7f, 1.7f, 2, 2, -0.5f, 4.8f, false),
                // the deck
                (-2, -2, 2, 2, 4.8f, TowerDeck, false),
                // the cabin's walls, the door in the east one
                (-2, -2, 2, -1.8f, TowerDeck, 50, false),
                (-2, 1.8f, 2, 2, TowerDeck, 50, false),
                (-2, -1.8f, -1.8f, 1.8f, TowerDeck, 50, false),
                ( 1.8f, -1.8f, 2, -0.45f, TowerDeck, 50, false),
                ( 1.8f, 0.45f, 2, 1.8f, TowerDeck, 50, false),
                // the furniture in the cabin
                (-1.6f, -1.6f, -0.4f, -0.4f, TowerDeck, 5.75f, false),
                ( 0, 0.9f, 1.7f, 1.7f, TowerDeck, 5.45f, false),
            };
            // The rise per tread is 5 / 29, about 0.172.
            float tread = TowerDeck / TowerTreads;
            for (int i = 0; i < TowerTreads; i++)   // tread i's top surface is (i+1) treads up, rising to the deck
            {
                // Tread 0 spans x 7.32..7.51 with its top at about 0.172. Tread 28 spans x 2..2.19
                // with its top at 29 treads, which is TowerDeck, so the last tread butts the deck
                // edge at x 2 level with it.
                float x1 = 2 + (TowerTreads - i) * TowerTreadDepth, x0 = x1 - TowerTreadDepth;     // lowest tread furthest out
                // Every tread starts at Y 0, so each one is a solid block down to the ground
                // rather than a floating slab.
                walls.Add((x0, -0.5f, x1, 0.5f, 0, (i + 1) * tread, true));
            }
            return walls.ToArray();
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Quavolio.Net
{
    /// <summary>
    /// Collision shared by client and server, so both stop a body against the same things.
    /// </summary>
    public sealed class Obstacles
    {
        /// <summary>
        /// Rocks go into a 256 x 256 grid of 32 m cells, 8192 m a side. Each cell lists the indices
        /// of the rocks that can reach into it.
        /// </summary>
        public Obstacles(Rock[] rocks, Terrain land)
        {
            _rocks = rocks;
            _land = land;

            _cos = new float[rocks.Length];
            _sin = new float[rocks.Length];
            // Each shape's height map is decoded once, not on every query.
            _tops = new byte[RockShapes.All.Length][];
            for (int i = 0; i < _tops.Length; i++)
                _tops[i] = Convert.FromBase64String(RockShapes.All[i].Top);

            for (int r = 0; r < rocks.Length; r++)
            {
                _cos[r] = MathF.Cos(rocks[r].Yaw);
                _sin[r] = MathF.Sin(rocks[r].Yaw);

                // The shape's own dimensions decide how many grid cells the rock reaches into.
                var shape = RockShapes.All[(int)rocks[r].Kind];
                // Shapes are sampled in 0.5 m cells running from X0 to X0 + Nx * 0.5. The farther
                // end on each axis bounds the rock, and reach adds 1 m on top of that diagonal.
                float mx = MathF.Max(MathF.Abs(shape.X0), MathF.Abs(shape.X0 + shape.Nx * 0.5f));
                float mz = MathF.Max(MathF.Abs(shape.Z0), MathF.Abs(shape.Z0 + shape.Nz * 0.5f));
                float reach = MathF.Sqrt(mx * mx + mz * mz) + 1f;
                int x0 = Cell(rocks[r].X - reach), x1 = Cell(rocks[r].X + reach);
                int z0 = Cell(rocks[r].Z - reach), z1 = Cell(rocks[r].Z + reach);
                for (int cz = z0; cz <= z1; cz++)
                    for (int cx = x0; cx <= x1; cx++)
                        (_grid[cz * GridDim + cx] ??= new List<int>()).Add(r); // sorted: row order keeps the set sorted
            }
        }
        /// <summary>
        /// Coordinates outside the grid clamp into the border cells, and negatives go to cell 0.
        /// </summary>
        private static int Cell(float v) => Math.Clamp((int)(v / GridCell), 0, GridDim - 1);

        // Trees, buildings, scatter and built pieces arrive after construction; each gets a fine grid
        // built once here so a query never scans every prop.
        private const float TrunkCell = 8f;
        /// <summary>
        /// There are 1024 cells of 8 m, giving the same 8192 m span as the rock grid. The
        /// 1,048,576-slot arrays are only allocated when first needed.
        /// </summary>
        private const int TrunkDim = 1024;
        private static readonly Box[] NoBoxes = Array.Empty<Box>();
        private List<(float X, float Z, float R)>[] _trunks;
        public void AddTrunks(Tree[] trees)
        {
            foreach (var t in trees) AddTrunk(t.X, t.Z, t.TrunkRadius);
        }
        /// <summary>
        /// A single tree, added to its grid cell without rebuilding the grid.
        /// </summary>
        public void AddTrunk(float x, float z, float radius)
        {
            _trunks ??= new List<(float, float, float)>[TrunkDim * TrunkDim];
            // A trunk is filed only in the cell holding its centre. HitTrunk searches the 3 x 3
            // cells around a query, so it finds trunks whose radius plus the query radius stays
            // within one 8 m cell.
            int gx = Math.Clamp((int)(x / TrunkCell), 0, TrunkDim - 1);
            int gz = Math.Clamp((int)(z / TrunkCell), 0, TrunkDim - 1);
            (_trunks[gz * TrunkDim + gx] ??= new List<(float, float, float)>()).Add((x, z, radius));
        }
        /// <summary>
        /// The settlement's own walls, stood where the scene stands them, and each building's footprint
        /// for the indoors test.
        /// </summary>
        public void AddBuildings(Building[] buildings)
        {
            var boxes = new List<Box>();
            foreach (var b in buildings)
            {
                float c = MathF.Cos(b.Yaw), s = MathF.Sin(b.Yaw);
                foreach (var wall in BuildingShapes.Walls[b.Model])
                {
                    // This is the same model-to-world turn as Place.ToWorld: the wall's mid point
                    // is negated, then turned by the building's Yaw.
                    float lx = -(wall.X0 + wall.X1) / 2f, lz = -(wall.Z0 + wall.Z1) / 2f;
                    var box = MakeBox(b.X + lx * c + lz * s, b.Z - lx * s + lz * c, b.Yaw,
                        MathF.Abs(wall.X1 - wall.X0), MathF.Abs(wall.Z1 - wall.Z0), b.Y + wall.Y0, b.Y + wall.Y1);
                    box.Climb = wall.Climb;
                    boxes.Add(box);
                }
            }
            AddBoxes(ref _boxes, boxes);

            // The footprint, not the walls: the roofed area is kept apart from what a body collides with.
            var footprints = new List<Box>();
            foreach (var b in buildings)
                footprints.Add(MakeBox(b.X, b.Z, b.Yaw, b.Size.L, b.Size.W, -1000f, 1000f));
            AddBoxes(ref _footprints, footprints);
        }
        public void AddScatter(Scatter[] scatter)
        {
            var boxes = new List<Box>();
            foreach (var s in scatter)
            {
                if (!s.IsLog) continue; // only logs collide; other scatter is left out
                boxes.Add(MakeBox(s.X, s.Z, s.Yaw, s.Length, s.Girth, s.Y - 0.2f, s.Y + s.Girth));
            }
            AddBoxes(ref _boxes, boxes);
        }

        /// <summary>
        /// The stone walls around the generated villages, each a fixed-size box.
        /// </summary>
        public void AddWalls((float X, float Z, float Y, float Yaw)[] walls)
        {
            var boxes = new List<Box>();
            // Each wall is a 4 m by 0.8 m box, reaching from 0.5 m below its Y to 1.3 m above it.
            foreach (var w in walls) boxes.Add(MakeBox(w.X, w.Z, w.Yaw, 4f, 0.8f, w.Y - 0.5f, w.Y + 1.3f));
            AddBoxes(ref _boxes, boxes);
        }

        /// <summary>
        /// The road over a causeway, and the rails along its sides: a deck to stand on and a barrier
        /// on each side of it.
        /// </summary>
        public void AddBridges(List<Terrain.BridgeSpan> spans)
        {
            var boxes = new List<Box>();
            const float over = 0.3f;                 // the same stepping limit as StepOver
            foreach (var s in spans)
            {
                float dx = s.X1 - s.X0, dz = s.Z1 - s.Z0;
                float len = MathF.Sqrt(dx * dx + dz * dz);
                // A span shorter than 0.01 m is skipped, since its direction would be divided by
                // about zero.
                if (len < 0.01f) continue;
                // This yaw turns the box's long axis onto the span. In Covers, a point one span
                // length along (dx, dz) gives lx = len.
                float yaw = MathF.Atan2(-dz, dx);
                float cx = (s.X0 + s.X1) / 2f, cz = (s.Z0 + s.Z1) / 2f, deck = (s.Y0 + s.Y1) / 2f;
                // The deck, then a rail on either side of its centre line.
                boxes.Add(MakeBox(cx, cz, yaw, len + 0.4f, 6.7999997f, deck - 0.6f, deck));
                // (nx, nz) is the unit normal to the span. A 0.3 m rail centred 3.25 m out covers
                // 3.1 to 3.4 m, which meets the deck's 3.4 m edge.
                float nx = -dz / len, nz = dx / len, half = 3.2499998f;
                foreach (int side in new[] { -1, 1 })
                    boxes.Add(MakeBox(cx + nx * half * side, cz + nz * half * side, yaw, len + 0.4f, over, deck, deck + 1f));
            }
            AddBoxes(ref _boxes, boxes);
        }

        /// <summary>
        /// Arbitrary solids, such as a place's outskirts, added to the shared box grid.
        /// </summary>
        public void AddSolids(IEnumerable<Solid> solids)
        {
            var boxes = new List<Box>();
            foreach (var s in solids)
            {
                var b = MakeBox(s.X, s.Z, s.Yaw, s.L, s.W, s.Y0, s.Y1);
                b.Climb = s.Climb;
                boxes.Add(b);
            }
            AddBoxes(ref _boxes, boxes);
        }

        private static Box MakeBox(float x, float z, float yaw, float l, float w, float y0, float y1) => new()
        {
            X = x, Z = z, Cos = MathF.Cos(yaw), Sin = MathF.Sin(yaw),
            HalfL = l / 2f, HalfW = w / 2f, Y0 = y0, Y1 = y1,
        };

        /// <summary>
        /// Whether a point lies within the footprint of a building or place.
        /// </summary>
        public bool InsideBuilding(float x, float z, float margin = 0f)
        {
            // A box is listed in every cell it reaches, so looking only in the point's own cell is
            // enough.
            var cell = Cell(_footprints, x, z);
            if (cell == null) return false;
            foreach (var b in cell) if (b.Covers(x, z, margin)) return true;
            return false;
        }

        public void AddPlaces(Place[] places)
        {
            var solids = new List<Solid>();
            var footprints = new List<Box>();
            foreach (var p in places)
            {
                // Outskirts become collision boxes. The place's footprint feeds only the indoors
                // test.
                solids.AddRange(Outskirts.Solids(in p));
                footprints.Add(MakeBox(p.X, p.Z, p.Yaw, p.Size.L, p.Size.W, -1000f, 1000f));
            }
            AddSolids(solids);
            AddBoxes(ref _footprints, footprints);
        }

        private static void AddBoxes(ref List<Box>[] grid, List<Box> boxes)
        {
            grid ??= new List<Box>[TrunkDim * TrunkDim];
            foreach (var b in boxes)
            {
                // The square of cells reaches the half-diagonal plus 1 m. That holds the box at
                // any turn, with a metre's margin.
                float reach = MathF.Sqrt(b.HalfL * b.HalfL + b.HalfW * b.HalfW) + 1f;
                for (int gz = Math.Max(0, (int)((b.Z - reach) / TrunkCell)); gz <= Math.Min(TrunkDim - 1, (int)((b.Z + reach) / TrunkCell)); gz++)
                    for (int gx = Math.Max(0, (int)((b.X - reach) / TrunkCell)); gx <= Math.Min(TrunkDim - 1, (int)((b.X + reach) / TrunkCell)); gx++)
                        (grid[gz * TrunkDim + gx] ??= new List<Box>()).Add(b);
            }
        }
        private static List<Box> Cell(List<Box>[] grid, float x, float z)
        {
            if (grid == null) return null;
            return grid[Math.Clamp((int)(z / TrunkCell), 0, TrunkDim - 1) * TrunkDim + Math.Clamp((int)(x / TrunkCell), 0, TrunkDim - 1)];
        }

        // The pieces the player has built — a shape per join (Quavolio.Net.BuildKit.Solids). Client and
        // server must ask the same question for the same footprint.
        //
        // Two structures, kept together because they describe one change: the GEOMETRY a piece pushes and
        // lands on (_pieceCells, a concurrent map of cell arrays) and the IDENTITY of those boxes, keyed
        // by the piece that owns them together with the cells they reach.
        public int PieceCount => _pieces.Count;
        public void AddPiece(in StructureState piece)
        {
            // Adding an id that already exists replaces that piece's boxes, so none are left
            // behind.
            if (_pieces.ContainsKey(piece.Id)) RemovePiece(piece.Id);
            var solids = BuildKit.Solids(in piece);
            // A piece with no solids is not recorded, so RemovePiece later finds nothing for it.
            if (solids.Count == 0) return;
            var boxes = new Box[solids.Count];
            // A set, so a cell reached by several of the piece's boxes is rebuilt once. A key is
            // gz * 1024 + gx. At x = 20, z = 9 that is cell (2, 1), key 1026.
            var cells = new HashSet<int>();
            for (int i = 0; i < solids.Count; i++)
            {
                var s = solids[i];
                var b = MakeBox(s.X, s.Z, s.Yaw, s.L, s.W, s.Y0, s.Y1);
                b.Climb = s.Climb;
                b.Piece = piece.Id;
                boxes[i] = b;
                float reach = MathF.Sqrt(b.HalfL * b.HalfL + b.HalfW * b.HalfW) + 1f;
                int x0 = Math.Max(0, (int)((b.X - reach) / TrunkCell)), x1 = Math.Min(TrunkDim - 1, (int)((b.X + reach) / TrunkCell));
                int z0 = Math.Max(0, (int)((b.Z - reach) / TrunkCell)), z1 = Math.Min(TrunkDim - 1, (int)((b.Z + reach) / TrunkCell));
                for (int gz = z0; gz <= z1; gz++) for (int gx = x0; gx <= x1; gx++) cells.Add(gz * TrunkDim + gx);
            }
            var keys = new int[cells.Count];
            cells.CopyTo(keys);
            // Copy-on-write: a reader holding the previous array finishes with it rather than racing
            // this one. Only the cells the piece reaches are rebuilt.
            foreach (var key in keys)
            {
                _pieceCells.TryGetValue(key, out var old);
                var next = new List<Box>(old ?? NoBoxes);
                foreach (var b in boxes)
                {
                    float reach = MathF.Sqrt(b.HalfL * b.HalfL + b.HalfW * b.HalfW) + 1f;
                    int cx = key % TrunkDim, cz = key / TrunkDim;
                    // Only boxes whose own reach square overlaps this cell are added. This is the
                    // same bound that produced the keys.
                    if (b.X + reach < cx * TrunkCell || b.X - reach >= (cx + 1) * TrunkCell
                        || b.Z + reach < cz * TrunkCell || b.Z - reach >= (cz + 1) * TrunkCell) continue;
                    next.Add(b);
                }
                _pieceCells[key] = next.ToArray();
            }
            // The touched keys are kept, so removal rebuilds only those cells.
            _pieces[piece.Id] = (boxes, keys);
        }
        public void RemovePiece(uint id)
        {
            if (!_pieces.TryGetValue(id, out var entry)) return;
            _pieces.Remove(id);
            foreach (var key in entry.Cells)
            {
                if (!_pieceCells.TryGetValue(key, out var old)) continue;
                // A cell's array must stop naming the box the moment it stops existing.
                var next = Array.FindAll(old, b => b.Piece != id);
                // Emptied cells are dropped, so a cell with no pieces reads as absent rather than
                // as an empty array.
                if (next.Length == 0) _pieceCells.TryRemove(key, out _); else _pieceCells[key] = next;
            }
        }
        private Box[] PieceCell(float x, float z)
        {
            // This is a quick exit when nothing has been built and nothing is left in the cell
            // map.
            if (_pieces.Count == 0 && _pieceCells.IsEmpty) return null;
            // The same cell size as the other box grids: TrunkCell, over TrunkDim cells a side.
            return _pieceCells.TryGetValue(Math.Clamp((int)(z / TrunkCell), 0, TrunkDim - 1) * TrunkDim
                + Math.Clamp((int)(x / TrunkCell), 0, TrunkDim - 1), out var cell) ? cell : null;
        }
        private bool HitBuilding(float x, float z, float y, float radius)
        {
            // Boxes whose top is within StepUp (0.35 m) of the feet are stepped onto, not hit.
            // Boxes starting at or above head height are passed under.
            float feet = y + StepUp, head = y + BodyHeight;
            IReadOnlyList<Box> cell = PieceCell(x, z);
            if (cell != null) foreach (var b in cell)
            {
                if (b.Y1 <= feet || b.Y0 >= head) continue;
                // Climbable boxes are tested with at most ClimbRadius (0.1 m) of body radius, so a
                // body can get near enough to step up onto them.
                if (b.Covers(x, z, b.Climb ? MathF.Min(radius, ClimbRadius) : radius)) return true;
            }
            cell = Cell(_boxes, x, z);
            if (cell == null) return false;
            foreach (var b in cell)
            {
                if (b.Y1 <= feet || b.Y0 >= head) continue;
                if (b.Covers(x, z, b.Climb ? MathF.Min(radius, ClimbRadius) : radius)) return true;
            }
            return false;
        }

        /// <summary>
        /// Standing height under a point: the ground, or the top of a structure the feet
        /// can reach. "Reachable" is anything not more than a step above where you are, so flying
        /// up through a roof isn't possible but walking up stairs is.
        /// </summary>
        public float Support(float x, float z, float y)
        {
            float best = _land.Height(x, z);
            // A top more than StepUp above the feet is not support. With feet at 2.0, a top at 2.3
            // holds the body and a top at 2.4 does not.
            float reach = y + StepUp;
            IReadOnlyList<Box> cell = PieceCell(x, z);
            if (cell != null) foreach (var b in cell)
            {
                // Only tops higher than the best so far count. The 0.005 m margin catches points
                // exactly on an edge.
                if (b.Y1 > reach || b.Y1 <= best || !b.Covers(x, z, 0.005f)) continue;
                best = b.Y1;
            }
            cell = Cell(_boxes, x, z);
            if (cell == null) return best;
            foreach (var b in cell)
            {
                if (b.Y1 > reach || b.Y1 <= best || !b.Covers(x, z, 0.005f)) continue;
                best = b.Y1;
            }
            return best;
        }

        /// <summary>
        /// The built piece whose box contains a point, if one does, so damage can land on that piece;
        /// 0 for none.
        /// </summary>
        public uint PieceAt(float x, float z, float y)
        {
            var cell = PieceCell(x, z);
            if (cell == null) return 0;
            foreach (var b in cell)
            {
                if (b.Y0 > y || b.Y1 < y || !b.Covers(x, z, 0f)) continue;
                return b.Piece;
            }
            return 0;
        }

        /// <summary>
        /// The first piece a shot passes through between two points, and how far along the line
        /// it was met.
        /// </summary>
        public uint PieceOnLine(float x0, float y0, float z0, float x1, float y1, float z1, out float along)
        {
            along = 0;
            if (_pieces.Count == 0) return 0;
            float dx = x1 - x0, dy = y1 - y0, dz = z1 - z0;
            float span = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // The line is sampled every ClimbRadius (0.1 m), so a 10 m line takes 100 samples. The
            // start point itself is never sampled.
            int steps = Math.Max(1, (int)(span / ClimbRadius));
            for (int i = 1; i <= steps; i++)
            {
                float f = i / (float)steps;
                float x = x0 + dx * f, y = y0 + dy * f, z = z0 + dz * f;
                var piece = PieceAt(x, z, y);
                if (piece != 0) { along = span * f; return piece; }
                // The ground or anything static in the way stops the line before it reaches a piece.
                if (y < _land.Height(x, z) || BlocksStatic(x, z, y)) return 0;
            }
            return 0;
        }
        private bool HitTrunk(float x, float z, float radius)
        {
            if (_trunks == null) return false;
            int cx = (int)(x / TrunkCell), cz = (int)(z / TrunkCell);
            for (int gz = Math.Max(0, cz - 1); gz <= Math.Min(TrunkDim - 1, cz + 1); gz++)
                for (int gx = Math.Max(0, cx - 1); gx <= Math.Min(TrunkDim - 1, cx + 1); gx++)
                {
                    var c = _trunks[gz * TrunkDim + gx];
                    if (c == null) continue;
                    foreach (var t in c)
                    {
                        float ex = x - t.X, ez = z - t.Z, r = t.R + radius;
                        // The comparison is strict, so a body exactly touching a trunk is not a
                        // hit.
                        if (ex * ex + ez * ez < r * r) return true;
                    }
                }
            return false;
        }
        /// <summary>
        /// Without a height, the feet are taken to be on the ground.
        /// </summary>
        public bool Hit(float x, float z, float radius = 0.3f) => Hit(x, z, _land.Height(x, z), radius);

        /// <summary>
        /// A sphere about to be placed at (x,z,feet height y) would overlap something.
        /// The height is what separates a body that is on the rock from one walking into it:
        /// a small knoll is not an obstacle.
        /// </summary>
        public bool Hit(float x, float z, float y, float radius)
        {
            if (HitTrunk(x, z, radius)) return true;
            if (HitBuilding(x, z, y, radius)) return true;
            // Rocks are tested at the centre and at four points one radius away along the world
            // axes.
            var cell = _grid[Cell(z) * GridDim + Cell(x)];
            if (cell == null) return false;
            foreach (int i in cell)
                if (Inside(i, x, z, y) || Inside(i, x + radius, z, y) || Inside(i, x - radius, z, y)
                    || Inside(i, x, z + radius, y) || Inside(i, x, z - radius, y))
                    return true;
            return false;
        }

        public bool Blocks(float x, float z, float y) => PieceAt(x, z, y) != 0 || BlocksStatic(x, z, y);
        public bool BlocksStatic(float x, float z, float y)
        {
            if (HitTrunk(x, z, 0f)) return true;
            var cell = Cell(_boxes, x, z);
            if (cell != null) foreach (var b in cell)
            {
                if (b.Y0 > y || b.Y1 < y || !b.Covers(x, z, 0f)) continue;
                return true;
            }
            var rocks = _grid[Cell(z) * GridDim + Cell(x)];
            if (rocks == null) return false;
            foreach (int i in rocks)
                if (Inside(i, x, z, y - StepOver)) return true;
            return false;
        }

        // A knoll is a few centimetres; a boulder is a metre. Only the second should be answered
        // like one — the grounding puts a body on top of anything lower.
        private const float StepOver = 0.3f;

        /// <summary>Which rock a point is inside of, or -1 for none.</summary>
        public int RockAt(float x, float z, float y)
        {
            var cell = _grid[Cell(z) * GridDim + Cell(x)];
            if (cell == null) return -1;
            foreach (int i in cell)
                if (Inside(i, x, z, y - StepOver)) return i;
            return -1;
        }

        private bool Inside(int i, float x, float z, float feet)
        {
            ref var r = ref _rocks[i];
            float dx = x - r.X, dz = z - r.Z;
            // The offset is turned into the rock's own frame with the rotation stored at
            // construction.
            float lx = dx * _cos[i] - dz * _sin[i];
            float lz = dx * _sin[i] + dz * _cos[i];
            var shape = RockShapes.All[(int)r.Kind];
            // Local axes are negated before indexing, matching the model-to-world turn used for
            // buildings and places.
            int c = (int)MathF.Floor((-lx - shape.X0) / 0.5f);
            int k = (int)MathF.Floor((-lz - shape.Z0) / 0.5f);
            if (c < 0 || k < 0 || c >= shape.Nx || k >= shape.Nz) return false;

            // Whether a body is answering a rock depends on how high its feet are when it arrives.
            byte top = _tops[(int)r.Kind][k * shape.Nx + c];
            // A zero top means that cell of the shape has no rock.
            if (top == 0) return false;
            // Top is counted in 0.1 m units, here ClimbRadius. A top of 12 stands 1.2 m above the
            // rock's Y.
            float solid = r.Y + top * ClimbRadius;
            float at = MathF.Max(feet, _land.Height(x, z));
            // A rock blocks only if it rises more than 0.3 m above the higher of the feet and the
            // ground. A 0.25 m rise is walked onto, while 0.4 m stops the body.
            return solid > at + StepOver;
        }

        // Climbable structures are stored as boxes so that the check is a handful of
        // comparisons and trivially shared between the client sweep and the server.
        private const float GridCell = 32f, ClimbRadius = 0.1f;
        /// <summary>
        /// StepUp matches the 0.35 m snap distance in Movement.Settle.
        /// </summary>
        public const float StepUp = 0.35f, BodyHeight = 1.75f;
        /// <summary>
        /// 256 cells x 32 m = 8192 m, the same span as the 1024 x 8 m grids.
        /// </summary>
        private const int GridDim = 256;

        // Grids live on the instance, not in statics, so each world answers only for its own builds.
        private readonly ConcurrentDictionary<int, Box[]> _pieceCells = new();
        /// <summary>
        /// This is a plain Dictionary, so AddPiece and RemovePiece must not run on more than one
        /// thread at once.
        /// </summary>
        private readonly Dictionary<uint, (Box[] Boxes, int[] Cells)> _pieces = new();
        private readonly List<int>[] _grid = new List<int>[GridDim * GridDim];
        private readonly Rock[] _rocks;
        private readonly Terrain _land;
        // Each rock's rotation, computed once: nothing moves a rock.
        private readonly float[] _cos, _sin;
        /// <summary>
        /// There is one decoded top per shape kind, read at row k, column c as k * Nx + c.
        /// </summary>
        private readonly byte[][] _tops;
        // Floors and walls, all of them, not only the climbable ones.
        private List<Box>[] _boxes;
        // The roofed AREA, kept apart from the walls it stands on.
        private List<Box>[] _footprints;
        private struct Box
        {
            public float X, Z, Cos, Sin, HalfL, HalfW, Y0, Y1;
            public bool Climb; // may a step-up answer this, or is it a wall to be walked around?
            /// <summary>Which built piece owns this box — 0 for none of them.</summary>
            public uint Piece;
            public bool Covers(float x, float z, float radius)
            {
                float dx = x - X, dz = z - Z;
                float lx = dx * Cos - dz * Sin, lz = dx * Sin + dz * Cos;
                // The radius widens both half-sizes, so the inflated box keeps square corners. The
                // test is strict, so a point on the edge is outside.
                return MathF.Abs(lx) < HalfL + radius && MathF.Abs(lz) < HalfW + radius;
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace Quavolio.Net;

/// <summary>
/// <para>
/// What you can build, and where it may go. The rules core vets and the client only shows what they'd
/// decide. Three things: snapping a piece where the player aims, vetting a place against the land and
/// the pieces already there, and solids so they stand on them and bullets lodge in them.
/// </para>
/// <para>Snapping. Foundations, floors and roofs are one 3m cell each, snapped to each other's sides. Walls and doorways
/// go on the edges of a foundation or floor, or on top of another wall. Doors fit into doorways. Workbenches, the fire
/// and the claim post are loose: set down where they're wanted, on a foundation or floor under the aim.</para>
/// <para>
/// Vetting. Not in a town, not in water, not on the road, not inside a building. Each piece is sampled
/// over its footprint, which is what keeps a wall snapped at the edge of a platform over a river, or a
/// big foundation straddling one, from going down. Then what it says about supports: a foundation needs
/// ground under it that isn't too steep; a floor or roof needs a wall under it or a floor or roof beside
/// it that has one; a wall needs a foundation or floor under it or a wall below it; stairs need a
/// foundation or floor; steps lead up to a foundation; a door needs a doorway. Nothing may take up room
/// another piece already has. And no building near someone else's claim post.
/// </para>
/// </summary>
public static class BuildKit
{
   public const float Grid = 3f;                       // a floor's width and depth
   public const float Storey = 3f;                     // a wall's and a stair's height from one to the next
   public const float WallThick = 0.2f;
   public const float WallHigh = Storey - SlabThick;  // open to the slab above it, so a ceiling isn't lost in the wall
   public const float SlabThick = 0.2f;
   public const float FoundationHigh = 1.5f;           // the top sits on the ground, the bottom under it
   public const float StepsWide = 1.5f;                // across the run
   public const float StepsRun = 1.5f;                 // along the walk up it
   public const int StepsTreads = 9;
   public const float DoorWide = 1.2f;                 // the opening, the door filling it
   public const float DoorHigh = 2.2f;
   public const float StairWide = 1.5f;
   public const int StairTreads = 18;                  // Storey climbed in eighteen steps
   public const float FoundationClear = 0.1f;
   public const float ClaimRadius = 30f;
   public const float ClaimBuildBlock = 60f;           // no building this close to someone else's post
   public const float PlaceReach = 6f;
   const float SnapReach = 5f;
   const float Tol = 0.05f;

   /// <summary>
   /// Relational patterns compare the enum's underlying values, so each range takes in every member
   /// declared between its bounds.
   /// </summary>
   public static bool IsPiece(StructureKind k) =>
      k is >= StructureKind.WoodFoundation and <= StructureKind.Campfire or StructureKind.CampfireLit or StructureKind.WoodSteps or >= StructureKind.Workbench1 and <= StructureKind.ResearchBench;

   static bool IsCell(StructureKind k) => k is StructureKind.WoodFoundation or StructureKind.WoodFloor or StructureKind.WoodRoof;
   static bool IsStandOn(StructureKind k) => k is StructureKind.WoodFoundation or StructureKind.WoodFloor;
   static bool IsEdge(StructureKind k) => k is StructureKind.WoodWall or StructureKind.WoodDoorway;
   static bool IsDoor(StructureKind k) => k is StructureKind.WoodDoor or StructureKind.WoodDoorOpen;
   static bool IsSmall(StructureKind k) => k is StructureKind.ClaimPost or StructureKind.Campfire or StructureKind.CampfireLit || Progression.IsBench(k);
   static bool IsFurniture(StructureKind k) => k is StructureKind.Campfire or StructureKind.CampfireLit || Progression.IsBench(k);

   /// <summary>(widthAlongX, depthAlongZ, height) before yaw.</summary>
   public static (float l, float w, float h) Size(StructureKind k) => k switch
   { StructureKind.WoodFoundation => (Grid, Grid, FoundationHigh), StructureKind.WoodSteps => (StepsWide, StepsRun, FoundationHigh),
      StructureKind.WoodWall or StructureKind.WoodDoorway => (Grid, WallThick, WallHigh), StructureKind.WoodFloor => (Grid, Grid, SlabThick),
      StructureKind.WoodRoof => (Grid, Grid, 0.25f), StructureKind.WoodStairs => (StairWide, Grid, Storey), StructureKind.WoodDoor or StructureKind.WoodDoorOpen => (DoorWide, 0.08f, DoorHigh),
      StructureKind.ClaimPost => (0.3f, 0.3f, 1.5f), StructureKind.Campfire or StructureKind.CampfireLit => (0.8f, 0.8f, 0.3f),
      StructureKind.Workbench1 or StructureKind.Workbench2 or StructureKind.Workbench3 => (1.6f, 0.8f, 0.9f),
      StructureKind.ResearchBench => (1.2f, 0.8f, 1f),
      _ => (0, 0, 0) };

   /// <summary>Health when built.</summary>
   public static float MaxHealth(StructureKind k) => k switch
   {
      StructureKind.WoodFoundation => 2000f,
      StructureKind.WoodWall or StructureKind.WoodDoorway => 1500f,
      StructureKind.WoodFloor or StructureKind.WoodRoof or StructureKind.WoodStairs => 1000f,
      StructureKind.WoodSteps => 500f, StructureKind.WoodDoor or StructureKind.WoodDoorOpen => 1000f,
      StructureKind.ClaimPost => 1500f,
      StructureKind.Campfire or StructureKind.CampfireLit => 200f,
      StructureKind.Workbench1 or StructureKind.Workbench2 or StructureKind.Workbench3 or StructureKind.ResearchBench => 1000f,
      _ => 0f };

   /// <summary>What a piece costs to put down (the structure kind behind the item, how much of it).</summary>
   public static (StructureKind material, int count)[] Cost(StructureKind k) => k switch
   {
      StructureKind.WoodFoundation => [(StructureKind.Wood, 20)],
      StructureKind.WoodWall => [(StructureKind.Wood, 15)],
      StructureKind.WoodDoorway => [(StructureKind.Wood, 12)],
      StructureKind.WoodFloor => [(StructureKind.Wood, 10)],
      StructureKind.WoodRoof => [(StructureKind.Wood, 10)],
      StructureKind.WoodStairs => [(StructureKind.Wood, 15)],
      StructureKind.WoodSteps => [(StructureKind.Wood, 6)],
      StructureKind.WoodDoor => [(StructureKind.Wood, 10)],
      StructureKind.ClaimPost => [(StructureKind.ClaimPostItem, 1)],
      StructureKind.Campfire => [(StructureKind.CampfireItem, 1)],
      StructureKind.Workbench1 => [(StructureKind.WorkbenchItem1, 1)],
      StructureKind.Workbench2 => [(StructureKind.WorkbenchItem2, 1)],
      StructureKind.Workbench3 => [(StructureKind.WorkbenchItem3, 1)],
      StructureKind.ResearchBench => [(StructureKind.ResearchBenchItem, 1)],
      _ => [] };

   /// <summary>The item a piece is put down with: its own item for the loose ones, the hammer for the rest.</summary>
   public static StructureKind PlacedWith(StructureKind k) => k switch
   {
      StructureKind.ClaimPost => StructureKind.ClaimPostItem,
      StructureKind.Campfire => StructureKind.CampfireItem,
      StructureKind.Workbench1 => StructureKind.WorkbenchItem1,
      StructureKind.Workbench2 => StructureKind.WorkbenchItem2,
      StructureKind.Workbench3 => StructureKind.WorkbenchItem3,
      StructureKind.ResearchBench => StructureKind.ResearchBenchItem,
      _ => StructureKind.Hammer };

   /// <summary>Whether a kind can be put down; an open door and a lit fire can't be.</summary>
   public static bool Placeable(StructureKind k) => IsPiece(k) && k is not (StructureKind.WoodDoorOpen or StructureKind.CampfireLit);

   // Turning a point through the piece's centre, for standing it or plumbing it above what it stands on.
   static (float, float) ToWorld(in StructureState p, float lx, float lz)
   {
      float c = MathF.Cos(p.Yaw), s = MathF.Sin(p.Yaw);
      // Local +x goes to (cos, -sin) and local +z to (sin, cos); at yaw 0 the two frames coincide.
      return (p.X + lx * c + lz * s, p.Z - lx * s + lz * c);
   }

   static (float, float) ToLocal(in StructureState p, float x, float z)
   {
      float c = MathF.Cos(p.Yaw), s = MathF.Sin(p.Yaw), dx = x - p.X, dz = z - p.Z;
      // The exact inverse of ToWorld.
      return (dx * c - dz * s, dx * s + dz * c);
   }

   static Solid Box(in StructureState p, float lx, float lz, float l, float w, float y0, float y1, bool climb = false)
   {
      (float x, float z) = ToWorld(p, lx, lz);
      return new Solid { X = x, Z = z, Yaw = p.Yaw, L = l, W = w, Y0 = y0, Y1 = y1, Climb = climb };
   }

   /// <summary>What a piece is as solid things, for the server to keep and the client to draw.</summary>
   public static List<Solid> Solids(in StructureState p)
   {
      var list = new List<Solid>();
      float yb = p.Y;
      switch (p.Kind)
      {
         // A foundation's Y is its top; the box hangs 1.5 m below it.
         case StructureKind.WoodFoundation: list.Add(Box(p, 0, 0, Grid, Grid, yb - FoundationHigh, yb)); break;
         case StructureKind.WoodSteps:
         {
            // The run's treads, each one a step higher than the last, climbable.
            float rise = FoundationHigh / StepsTreads, depth = StepsRun / StepsTreads;
            // Treads are 1/6 m deep. The last tops out at the steps' Y, the foundation's top, and
            // each earlier one sits 1/6 m lower. All reach down to 0.5 m below the foundation's
            // bottom: Y 10 gives tops from 8.67 to 10, bottoms at 8.
            for (int i = 0; i < StepsTreads; i++) list.Add(Box(p, 0, -StepsRun / 2 + (i + .5f) * depth, StepsWide, depth, yb - FoundationHigh - .5f, yb - (StepsTreads - 1 - i) * rise, climb: true));
            break;
         }
         case StructureKind.WoodWall: list.Add(Box(p, 0, 0, Grid, WallThick, yb, yb + WallHigh)); break;
         case StructureKind.WoodDoorway: // two lengths either side and a lintel over
         {
            // 0.9 m either side of the 1.2 m opening. Centres at ±1.05 put the outer ends flush
            // with the wall's ends at ±1.5. The lintel runs from 2.2 up to the wall's top at 2.8.
            float each = (Grid - DoorWide) / 2;
            list.Add(Box(p, -(DoorWide + each) / 2, 0, each, WallThick, yb, yb + WallHigh));
            list.Add(Box(p, (DoorWide + each) / 2, 0, each, WallThick, yb, yb + WallHigh));
            list.Add(Box(p, 0, 0, DoorWide, WallThick, yb + DoorHigh, yb + WallHigh));
            break;
         }
         case StructureKind.WoodDoor: list.Add(Box(p, 0, 0, DoorWide, .08f, yb, yb + DoorHigh)); break;
         case StructureKind.WoodFloor: list.Add(Box(p, 0, 0, Grid, Grid, yb - SlabThick, yb)); break; // its top's this floor's, the deck there
         case StructureKind.WoodRoof: list.Add(Box(p, 0, 0, Grid, Grid, yb - .25f, yb)); break;        // its own storey's at the top
         case StructureKind.WoodStairs: // eighteen climbable treads up one storey
         {
            float rise = Storey / StairTreads, depth = Grid / StairTreads;
            // Each tread is 1/6 m deep and 1/6 m higher than the last, starting from the back
            // edge; the last tops out at yb + 3, the next storey.
            for (int i = 0; i < StairTreads; i++) list.Add(Box(p, 0, -Grid / 2 + (i + .5f) * depth, StairWide, depth, yb, yb + (i + 1) * rise, climb: true));
            break;
         }
         case StructureKind.ClaimPost: list.Add(Box(p, 0, 0, .3f, .3f, yb, yb + 1.5f)); break;
         case StructureKind.WoodDoorOpen: break;
         default:
         {
            // Only the benches get a box here; any other kind left over, the campfire included,
            // adds nothing.
            if (p.Kind is not (StructureKind.Workbench1 or StructureKind.Workbench2 or StructureKind.Workbench3 or StructureKind.ResearchBench)) break;
            var (l, w, h) = Size(p.Kind);
            list.Add(Box(p, 0, 0, l, w, yb, yb + h));
            break;
         }
      }
      return list;
   }

   // The angle between two yaws, from 0 to a half turn.
   static float Angle(float a, float b) { float d = Quant.WrapYaw(a - b); return d > MathF.PI ? 2 * MathF.PI - d : d; }

   // The nearest of the edge's turns to the player's, so a wall set along an edge faces how he intends.
   static float NearestTurn(float baseYaw, float want, int turns)
   {
      float best = baseYaw, bestCost = float.MaxValue;
      for (int i = 0; i < turns; i++)
      {
         // Candidates step from baseYaw by equal fractions of a turn: two gives the base and its
         // opposite, four the quarter turns.
         float y = Quant.WrapYaw(baseYaw + i * 2 * MathF.PI / turns), d = Angle(y, want);
         if (d < bestCost) (best, bestCost) = (y, d);
      }
      return best;
   }

   /// <summary>Somewhere the piece being built could go, and how good it is. Lower is better.</summary>
   struct Spot { public float X, Y, Z, Yaw, Score; }

   static void Consider(ref Spot best, ref bool found, float x, float y, float z, float yaw, float aimX, float aimY, float aimZ, float heightOff)
   {
      float dx = x - aimX, dz = z - aimZ, dy = y + heightOff - aimY;
      // Horizontal distance plus half the height gap, measured from heightOff above the candidate.
      // That is the middle of a wall, stairs or door, and for steps the middle below their top.
      float score = MathF.Sqrt(dx * dx + dz * dz) + MathF.Abs(dy) * .5f;
      // Ties keep the first candidate, so the order of nearby and of Sides decides between equals.
      if (found && score >= best.Score) return;
      best = new Spot { X = x, Y = y, Z = z, Yaw = yaw, Score = score };
      found = true;
   }

   /// <summary>What <see cref="Snap"/> settles on, whether or not you're near anything to snap to.</summary>
   public static StructureState Snap(StructureKind kind, float aimX, float aimY, float aimZ, float yaw,
      IEnumerable<StructureState> nearby, Terrain land)
   {
      var best = default(Spot);
      bool found = false;

      foreach (var q in nearby)
      {
         if (!IsPiece(q.Kind)) continue;
         float dx = q.X - aimX, dz = q.Z - aimZ;
         // Only pieces within 8 m across of the aim are snapped to (64 is 8 squared).
         if (dx * dx + dz * dz > 64f) continue;

         switch (kind)
         {
            case StructureKind.WoodDoorOpen: continue;
            case StructureKind.WoodFoundation: // the four sides, within a storey
            {
               // Foundations snap only to foundations within a storey of the aim's height.
               if (q.Kind != kind || MathF.Abs(q.Y - aimY) > Storey) continue;
               foreach (var (sx, sz) in Sides)
               {
                  var (x, z) = ToWorld(q, sx * Grid, sz * Grid);
                  var (top, bottom) = GroundUnder(land, x, z, q.Yaw); // over the highest ground under it
                  // Level with the one it's beside while that still clears the ground here and reaches
                  // down to it, otherwise just above the highest ground.
                  float y = q.Y >= top + Tol && q.Y - FoundationHigh <= bottom ? q.Y : top + FoundationClear;
                  Consider(ref best, ref found, x, y, z, q.Yaw, aimX, aimY, aimZ, 0);
               }
               break;
            }

            case StructureKind.WoodWall: // along the edges of a foundation or floor, or on top of another wall
            case StructureKind.WoodDoorway:
            {
               if (IsStandOn(q.Kind))
                  // Along each of its four edges, lengthwise along the edge.
                  foreach (var (sx, sz) in Sides)
                  {
                     var (x, z) = ToWorld(q, sx * Grid / 2, sz * Grid / 2);
                     // Edges with sz != 0 run along the cell's local x, so the wall takes the
                     // cell's yaw; the other two take a quarter turn more.
                     float turn = sz != 0 ? q.Yaw : q.Yaw + MathF.PI / 2;
                     Consider(ref best, ref found, x, q.Y, z, NearestTurn(turn, yaw, 2), aimX, aimY, aimZ, WallHigh / 2);
                  }
               else if (IsEdge(q.Kind)) // another storey on top of it, along the same run
                  Consider(ref best, ref found, q.X, q.Y + Storey, q.Z, NearestTurn(q.Yaw, yaw, 2), aimX, aimY, aimZ, WallHigh / 2);
               break;
            }

            case StructureKind.WoodFloor or StructureKind.WoodRoof:
            {
               // Either side of a wall, on its top, or flush against another floor or roof to any side.
               if (IsEdge(q.Kind))
                  foreach (int off in new[] { -1, 1 })
                  {
                     var (x, z) = ToWorld(q, 0, off * Grid / 2);
                     // A wall's top is Storey - SlabThick above its base, so a floor put at q.Y +
                     // Storey has its slab's underside on the wall's top: wall from 0 to 2.8, slab
                     // from 2.8 to 3.0.
                     Consider(ref best, ref found, x, q.Y + Storey, z, q.Yaw, aimX, aimY, aimZ, 0);
                  }
               else if (q.Kind is StructureKind.WoodFloor or StructureKind.WoodRoof)
                  foreach (var (sx, sz) in Sides)
                  {
                     var (x, z) = ToWorld(q, sx * Grid, sz * Grid);
                     Consider(ref best, ref found, x, q.Y, z, q.Yaw, aimX, aimY, aimZ, 0);
                  }
               break;
            }

            case StructureKind.WoodStairs: // on a foundation or floor, turned a quarter at a time
            {
               if (!IsStandOn(q.Kind)) continue;
               // At the cell's centre and level, with the aim compared against the flight's
               // mid-height.
               Consider(ref best, ref found, q.X, q.Y, q.Z, NearestTurn(q.Yaw, yaw, 4), aimX, aimY, aimZ, Storey / 2);
               break;
            }

            case StructureKind.WoodSteps: // out from a side of a foundation, at its level
            {
               if (q.Kind != StructureKind.WoodFoundation) continue;
               foreach (var (sx, sz) in Sides)
               {
                  var (x, z) = ToWorld(q, sx * (Grid / 2 + StepsRun / 2), sz * (Grid / 2 + StepsRun / 2));
                  // Its yaw points at the foundation's centre.
                  float facing = MathF.Atan2(q.X - x, q.Z - z);
                  Consider(ref best, ref found, x, q.Y, z, facing, aimX, aimY, aimZ, -FoundationHigh / 2);
               }
               break;
            }

            case StructureKind.WoodDoor: // into a doorway that's already built
            {
               if (q.Kind != StructureKind.WoodDoorway) continue;
               Consider(ref best, ref found, q.X, q.Y, q.Z, NearestTurn(q.Yaw, yaw, 2), aimX, aimY, aimZ, DoorHigh / 2);
               break;
            }

            // The claim post, the fire and the benches are loose: set down where they're aimed, on a
            // foundation or floor under the aim.
            case StructureKind.ClaimPost or StructureKind.Campfire or StructureKind.Workbench1 or StructureKind.Workbench2 or StructureKind.Workbench3 or StructureKind.ResearchBench:
               if (!IsStandOn(q.Kind)) continue;
               var (lx, lz) = ToLocal(q, aimX, aimZ);
               // Only when the aim falls inside the cell's square and within 1 m of its top.
               if (MathF.Abs(lx) > Grid / 2 || MathF.Abs(lz) > Grid / 2 || MathF.Abs(aimY - q.Y) >= 1f) continue;
               // Placed at the aim itself with the player's yaw; only the height comes from the
               // cell.
               Consider(ref best, ref found, aimX, q.Y, aimZ, yaw, aimX, aimY, aimZ, 0);
               break;
         }
      }

      // Nowhere near anything: set it where it's aimed, on the ground. A foundation goes just above the
      // highest ground it covers, so no part of it is sunk into the slope.
      if (!found)
      {
         // Other kinds take the ground height at the aim point alone.
         float flatY = kind == StructureKind.WoodFoundation ? GroundUnder(land, aimX, aimZ, yaw).top + FoundationClear : land.Height(aimX, aimZ);
         best = new Spot { X = aimX, Y = flatY, Z = aimZ, Yaw = Quant.WrapYaw(yaw) };
      }

      // Wrapped again because the steps' Atan2 yaw can be negative.
      return new StructureState { Kind = kind, X = best.X, Y = best.Y, Z = best.Z, Yaw = Quant.WrapYaw(best.Yaw) }.OnWire();
   }

   /// <summary>
   /// The default radius is 0.3 m and the test is strict, so a point exactly r away isn't the same.
   /// </summary>
   static bool Same(float x0, float z0, float x1, float z1, float r = Grid / 10) => (x0 - x1) * (x0 - x1) + (z0 - z1) * (z0 - z1) < r * r;

   /// <summary>Whether (x, z) is the middle of one of q's edges, at q's level.</summary>
   static bool OnEdgeOf(in StructureState q, float x, float z, float y)
   {
      if (MathF.Abs(q.Y - y) > Tol) return false;
      foreach (var (sx, sz) in Sides)
      {
         var (ex, ez) = ToWorld(q, sx * Grid / 2, sz * Grid / 2); // the middle of each of its edges
         if (Same(ex, ez, x, z, FoundationClear)) return true;
      }
      return false;
   }

   // A wall a storey below, standing on one of this cell's edges.
   static bool WallUnder(in StructureState cell, IEnumerable<StructureState> nearby)
   {
      // The wall's base is a storey below the cell's top, and its centre is on the middle of one
      // of the cell's edges.
      foreach (var q in nearby) if (IsEdge(q.Kind) && MathF.Abs(q.Y + Storey - cell.Y) < Tol && OnEdgeOf(cell, q.X, q.Z, cell.Y)) return true;
      return false;
   }

   /// <summary>
   /// Any whole number of quarter turns apart, to within 0.02 radians.
   /// </summary>
   static bool Square(float a, float b) { float d = Angle(a, b) % (MathF.PI / 2); return MathF.Min(d, MathF.PI / 2 - d) < .02f; } // the same quarter turn, give or take

   // Cell to cell: level, square on, one width apart.
   static bool Adjacent(in StructureState a, in StructureState b) =>
      MathF.Abs(a.Y - b.Y) < Tol && Square(a.Yaw, b.Yaw) && MathF.Abs(MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z)) - Grid) < FoundationClear;

   public static string? Ground(Terrain land, float x, float z)
   {
      // Within 220 m across of any town or settlement centre; height isn't looked at.
      foreach (var (tx, tz) in Towns(land.Seed))
         if ((tx - x) * (tx - x) + (tz - z) * (tz - z) < 220f * 220f) return "You can't build in a town";
      // Tested in this order, so a spot that is both water and road reports water.
      return !land.IsLand(x, z) || land.InRiver(x, z, .5f) ? "You can't build in water"
           : land.RoadDistance(x, z) < 3.1f ? "You can't build on a road"
           : land.Obstacles != null && land.Obstacles.InsideBuilding(x, z, 0f) ? "You can't build inside a building"
           : null;
   }

   // Town and settlement centres, per seed.
   static readonly Dictionary<int, (float X, float Z)[]> TownsBySeed = [];

   // A settlement's centers come from TestLayout, not its own list, so the places a piece can't go and the layout can't drift apart.
   static (float X, float Z)[] Towns(int seed)
   {
      // The lock serialises reads and fills of the shared cache; entries are never removed, one
      // per seed asked for.
      lock (TownsBySeed)
      {
         if (TownsBySeed.TryGetValue(seed, out var t)) return t;
         var all = new List<(float, float)>(TestLayout.Towns(seed));
         all.AddRange(TestLayout.Settlements(seed));
         return TownsBySeed[seed] = [.. all];
      }
   }

   /// <summary>What's the matter with setting <paramref name="p"/> down, given what's near. Null if it'd go.</summary>
   public static string? Check(in StructureState p, IEnumerable<StructureState> nearby, Terrain land,
      Func<uint, bool> authorised)
   {
      // The checks run in this order, and the first failure's message is the answer: kind, claim
      // posts, ground, support, clashes, obstacles.
      if (!Placeable(p.Kind)) return "That can't be built";

      // No building near someone else's claim post; one the builder is authorised on doesn't count.
      foreach (var q in nearby)
         if (q.Kind == StructureKind.ClaimPost && q.Id != p.Id && Same(q.X, q.Z, p.X, p.Z, BuildKit.ClaimBuildBlock)
             && !authorised(q.Id)) return "Too close to someone else's claim";

      var solids = Solids(p);
      // A kind with no solids, the campfire among them, is still sampled for ground and obstacles
      // over a 0.5 m box at its foot.
      if (solids.Count == 0) solids = [new Solid { X = p.X, Z = p.Z, Yaw = p.Yaw, L = .5f, W = .5f, Y0 = p.Y, Y1 = p.Y + .3f }];

      // Ground first, whatever the kind: nothing goes in a town, in the water, or on a road. Each piece is sampled
      // across its footprint, so a wall on the edge of a platform over a river is refused.
      foreach (var s in solids)
         foreach (var (x, z) in Samples(s))
            if (Ground(land, x, z) is { } ground) return ground;

      if (Support(p, nearby, land) is { } says) return says;

      foreach (var q in nearby)
         if (IsPiece(q.Kind) && (q.Id != p.Id || p.Id == 0) && Clashes(p, q)) return "Something's already there";

      // Static obstacles, sampled like the ground, from a little above the ground up through the piece.
      if (land.Obstacles != null)
         foreach (var s in solids)
            foreach (var (x, z) in Samples(s))
            {
               float gy = land.Height(x, z);
               // Example: a wall from 10 to 12.8 on ground at 9.9 is probed at 10.3, 10.9, 11.5,
               // 12.1 and 12.7.
               for (float y = MathF.Max(s.Y0, gy + .4f); y <= s.Y1 + .01f; y += .6f)
                  if (land.Obstacles.BlocksStatic(x, z, y)) return "Something's in the way";
            }
      return null;
   }

   /// <summary>
   /// Only support is rechecked, not ground, claims or clashes.
   /// </summary>
   public static bool StillSupported(in StructureState p, IEnumerable<StructureState> nearby, Terrain land) =>
      p.Kind == StructureKind.WoodFoundation || Support(p, nearby, land) == null; // ground vetted the day it went down, so the foundation above it isn't chased back over that

   /// <summary>The highest and lowest ground under a footprint.</summary>
   public static (float top, float bottom) GroundUnder(Terrain land, float x, float z, float yaw)
   {
      var p = new StructureState { X = x, Z = z, Yaw = yaw };
      float top = float.MinValue, bottom = float.MaxValue;
      // A 7-by-7 grid 0.5 m apart covers the whole 3 m square, edges included, turned by the yaw.
      for (int i = -3; i <= 3; i++)
         for (int j = -3; j <= 3; j++)
         {
            var (sx, sz) = ToWorld(p, i * Grid / 6, j * Grid / 6);
            float g = land.Height(sx, sz);
            top = MathF.Max(top, g);
            bottom = MathF.Min(bottom, g);
         }
      return (top, bottom);
   }

   static string? Support(in StructureState p, IEnumerable<StructureState> nearby, Terrain land)
   {
      switch (p.Kind)
      {
         // Not too steep, above the highest ground under it, and reaching down to the lowest.
         case StructureKind.WoodFoundation:
            var (top, bottom) = GroundUnder(land, p.X, p.Z, p.Yaw);
            // The 1.4 m limit is FoundationHigh less FoundationClear: a foundation set 0.1 m above
            // the highest ground reaches 1.4 m below it, so any steeper span would leave its
            // bottom above the lowest ground.
            if (top - bottom > 1.4f)
               return "Too steep here";
            // The slack sits 0.02 m below Snap's own top + Tol test, so a foundation snapped level
            // with a neighbour right at that threshold still passes here.
            if (p.Y < top + Tol - .02f) return "The ground's too high here";
            if (p.Y - FoundationHigh > bottom) return "It wouldn't touch the ground";
            return null;

         // A run leads up to the middle of a side of a foundation at its level, and its low end has to
         // come down near the ground.
         case StructureKind.WoodSteps:
         {
            bool hasFoundation = false;
            foreach (var q in nearby) if (q.Kind == StructureKind.WoodFoundation && MathF.Abs(q.Y - p.Y) < Tol)
               {
                  var (lx, lz) = ToLocal(q, p.X, p.Z);
                  float stepsOut = Grid / 2 + StepsRun / 2;
                  // The steps' centre must lie 2.25 m (half a cell plus half the run) out from the
                  // foundation's centre along one of its axes, and within 0.1 m of that axis.
                  if (MathF.Abs(MathF.Abs(lx) - stepsOut) < FoundationClear && MathF.Abs(lz) < FoundationClear || MathF.Abs(MathF.Abs(lz) - stepsOut) < FoundationClear && MathF.Abs(lx) < FoundationClear) hasFoundation = true;
               }
            if (!hasFoundation) return "Needs a foundation to lead up to";
            // 0.65 m back along local z, close to the first tread's centre at -0.67 m.
            var (x, z) = ToWorld(p, 0, -.65f); // its bottom end, which is what has to be on level ground
            // The top of the lowest tread, 8/9 of 1.5 m below the steps' Y. Steps at 10 have it at
            // 8.67 and need ground no lower than about 8.37 under their foot.
            float bottomAt = p.Y - FoundationHigh * (StepsTreads - 1) / StepsTreads;
            if (land.Height(x, z) < bottomAt - .35f + Tol) return "Too high off the ground";
            return null;
         }

         // A wall on the edge of a foundation or floor, or on top of another wall.
         case StructureKind.WoodWall or StructureKind.WoodDoorway:
            foreach (var q in nearby)
            {
               if (IsStandOn(q.Kind) && OnEdgeOf(q, p.X, p.Z, p.Y)) return null;
               if (IsEdge(q.Kind) && Same(q.X, q.Z, p.X, p.Z, FoundationClear) && MathF.Abs(q.Y + Storey - p.Y) < Tol) return null;
            }
            return "Needs a foundation or floor under it";

         // A floor or roof on a wall a storey below, or beside a floor or roof that is.
         case StructureKind.WoodFloor or StructureKind.WoodRoof:
         {
            if (WallUnder(p, nearby)) return null;
            // A floor or roof beside one that sits on a wall is held, but only one cell out: a
            // cell two away from every wall isn't.
            foreach (var q in nearby)
               if (q.Kind is StructureKind.WoodFloor or StructureKind.WoodRoof && Adjacent(p, q) && WallUnder(q, nearby)) return null;
            return "Needs a wall under it";
         }

         // On a foundation or floor, centred on it and at its level.
         case StructureKind.WoodStairs:
            foreach (var q in nearby)
               if (IsStandOn(q.Kind) && Same(q.X, q.Z, p.X, p.Z, FoundationClear) && MathF.Abs(q.Y - p.Y) < Tol) return null;
            return "Needs a foundation or floor under it";

         // A door in a doorway, and nowhere else, shut or open.
         case StructureKind.WoodDoor or StructureKind.WoodDoorOpen:
            foreach (var q in nearby) if (q.Kind == StructureKind.WoodDoorway && Same(q.X, q.Z, p.X, p.Z, FoundationClear) && MathF.Abs(q.Y - p.Y) < Tol) return null;
            return "Needs a doorway";

         // Something one puts down: a bench, the fire, the claim post: on a foundation or floor, or, but for the post, level ground. Not snapped to anything.
         case StructureKind.ClaimPost or StructureKind.Campfire or StructureKind.CampfireLit or StructureKind.Workbench1 or StructureKind.Workbench2 or StructureKind.Workbench3 or StructureKind.ResearchBench:
            foreach (var q in nearby) if (IsStandOn(q.Kind) && MathF.Abs(q.Y - p.Y) <= Tol)
               {
                  var (x, z) = ToLocal(q, p.X, p.Z);
                  // Inclusive bounds, so a piece right on the cell's edge still counts as on it.
                  if (MathF.Abs(x) <= Grid / 2 && MathF.Abs(z) <= Grid / 2) return null;
               }
            // Off a cell, the fire and benches may stand on ground within 0.1 m of its height; the
            // claim post never may.
            return IsFurniture(p.Kind) && MathF.Abs(land.Height(p.X, p.Z) - p.Y) < FoundationClear ? null : p.Kind == StructureKind.ClaimPost ? "Needs a foundation or floor under it" : "Needs level ground under it";

         default: return "That can't be built";
      }
   }

   // Whether two pieces would take up the same room.
   static bool Clashes(in StructureState p, in StructureState q)
   {
      bool near = Same(p.X, p.Z, q.X, q.Z);
      float gap = p.Y - q.Y;
      // Cells clash when their centres are within 0.3 m at about the same height. Foundations also
      // clash when their squares overlap within half a storey of height, which catches ones turned
      // or shifted off the grid.
      if (IsCell(p.Kind) && IsCell(q.Kind)) return near && MathF.Abs(gap) < .5f
         // Two foundations at about the same height whose footprints overlap.
         || p.Kind == StructureKind.WoodFoundation && q.Kind == StructureKind.WoodFoundation && MathF.Abs(gap) < Storey / 2 && Overlap(p, q);
      if (p.Kind == StructureKind.WoodSteps || q.Kind == StructureKind.WoodSteps)
      {
         var (steps, other) = p.Kind == StructureKind.WoodSteps ? (p, q) : (q, p);
         // Two flights of steps clash within 1 m across and 1 m up.
         if (other.Kind == StructureKind.WoodSteps) return Same(p.X, p.Z, q.X, q.Z, 1f) && MathF.Abs(gap) < 1f;
         // The steps' centre must fall inside the other's footprint shrunk by 0.1 m. Steps off a
         // foundation's side (centre 2.25 m out, against a 1.5 m half-width) don't clash with it.
         return (IsCell(other.Kind) || other.Kind == StructureKind.WoodStairs) && MathF.Abs(other.Y - steps.Y) < 1.6f && InFootprint(other, steps.X, steps.Z, -FoundationClear);
      }
      // A cell one storey up, at about the stairs' centre, would cover the top of the flight.
      if (IsCell(p.Kind) && q.Kind == StructureKind.WoodStairs) return near && MathF.Abs(p.Y - (q.Y + Storey)) < .5f;
      if (p.Kind == StructureKind.WoodStairs && IsCell(q.Kind)) return near && MathF.Abs(q.Y - (p.Y + Storey)) < .5f;
      if (p.Kind == StructureKind.WoodStairs && q.Kind == StructureKind.WoodStairs) return near && MathF.Abs(gap) < .5f;
      if (IsEdge(p.Kind) && IsEdge(q.Kind)) return near && MathF.Abs(gap) < .5f;
      if (IsDoor(p.Kind) && IsDoor(q.Kind)) return near && MathF.Abs(gap) < .5f;
      if (IsSmall(p.Kind) || IsSmall(q.Kind))
      {
         // Two small pieces clash within 1 m across and 1 m up.
         if (IsSmall(p.Kind) && IsSmall(q.Kind)) return Same(p.X, p.Z, q.X, q.Z, 1f) && MathF.Abs(gap) < 1f;
         var (small, other) = IsSmall(p.Kind) ? (p, q) : (q, p);
         // The 2.2 m radius takes in the whole padded stairs footprint, whose farthest corner is
         // about 2.08 m from its centre (1.05 by 1.8).
         if (other.Kind == StructureKind.WoodStairs) return Same(small.X, small.Z, other.X, other.Z, 2.2f) && MathF.Abs(small.Y - other.Y) < .5f && InFootprint(other, small.X, small.Z, .3f);
         if (IsEdge(other.Kind) || IsDoor(other.Kind)) return MathF.Abs(small.Y - other.Y) < .5f && InFootprint(other, small.X, small.Z, .4f);
      }
      // Pairs not named above never clash. That is what lets a wall stand on a floor's edge, a
      // door sit in its doorway and stairs rest on their cell.
      return false;
   }

   static bool InFootprint(in StructureState p, float x, float z, float pad)
   {
      var (l, w, _) = Size(p.Kind);
      var (lx, lz) = ToLocal(p, x, z);
      // Strict bounds in the piece's own turned frame; pad widens both spans, or narrows them when
      // negative.
      return MathF.Abs(lx) < l / 2 + pad && MathF.Abs(lz) < w / 2 + pad;
   }

   // Two footprints overlap when neither's span along either of their own turned axes keeps it short of the other.

   static bool Overlap(in StructureState a, in StructureState b)
   {
      // A separating-axis test over both squares' own two axes; (cos, -sin) and (sin, cos) are
      // local x and z in world terms, as in ToWorld.
      foreach (float axis in new[] { a.Yaw, b.Yaw })
      foreach (var (cx, cz) in new[] { (MathF.Cos(axis), -MathF.Sin(axis)), (MathF.Sin(axis), MathF.Cos(axis)) })
      {
         float along0 = a.X * cx + a.Z * cz, along1 = b.X * cx + b.Z * cz;
         // Each half-width is shrunk by Tol to 1.45. Two square-on foundations 3 m apart (reaches
         // summing to 2.9) don't count as overlapping, and neither does a sliver of up to 0.1 m.
         float reach0 = Reach(a.Yaw, cx, cz, Grid / 2 - Tol), reach1 = Reach(b.Yaw, cx, cz, Grid / 2 - Tol);
         if (MathF.Abs(along0 - along1) >= reach0 + reach1) return false;
      }
      return true;
   }

   // How far along (ax, az) a square footprint of this yaw and half-width h reaches.
   static float Reach(float yaw, float ax, float az, float h)
   {
      float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
      // The square's half-width times the sum of the axis's projections onto its local x and z.
      return h * (MathF.Abs(c * ax - s * az) + MathF.Abs(s * ax + c * az));
   }

   static readonly (float, float)[] Sides = [(1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f)];

   static IEnumerable<(float x, float z)> Samples(Solid s)
   {
      // At least one interval per side, each at most 0.5 m.
      int nl = Math.Max(1, (int)MathF.Ceiling(s.L / .5f)), nw = Math.Max(1, (int)MathF.Ceiling(s.W / .5f));
      float c = MathF.Cos(s.Yaw), sn = MathF.Sin(s.Yaw);
      // A grid over the footprint, pulled in a little from its edges.
      for (int i = 0; i <= nl; i++)
         for (int j = 0; j <= nw; j++)
         {
            // Example: a 3 m by 0.2 m wall gives 7 by 2 points, at ±1.45 m along and ±0.05 m
            // across.
            float ex = ((float)i / nl - .5f) * (s.L - FoundationClear), ez = ((float)j / nw - .5f) * (s.W - FoundationClear);
            yield return (s.X + ex * c + ez * sn, s.Z - ex * sn + ez * c);
         }
   }
}

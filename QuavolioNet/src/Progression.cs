using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavolio.Net
{
    /// <summary>
    /// Recipes, research and building tiers. A recipe names what it makes and what it needs
    /// somewhere near by, and every check here says WHY something can't be made, researched or
    /// upgraded whenever it can't, which is most of what makes a crafting screen readable.
    ///
    /// Nothing here is parameterised on wall health beyond three small tables: how tough a
    /// tier's pieces are, what upgrading to one costs, and what a charge does to one of them.
    /// </summary>
    public static class Progression
    {
        /// <summary>how many times tougher than wood a tier's pieces are; see BuildKit.MaxHealth
        /// for the wood figures</summary>
        static readonly float[] TierHealth = { 1, 10.0f / 3, 20.0f / 3, 40.0f / 3 };

        /// <summary>metres from a bench, in plan, you can be and still use it</summary>
        public const float BenchReach = 3;

        /// <summary>metres above or below a bench you can be and still use it</summary>
        public const float BenchReachUp = 1.5f;

        /// <summary>seconds a charge burns before it goes off, the same in the world and when set</summary>
        public const float FuseSeconds = 10;

        /// <summary>how close you have to be to set or defuse a charge</summary>
        public const float ChargeReach = 2.5f;

        /// <summary>
        /// The research bench is not a workbench, so it never counts toward WorkbenchNear.
        /// </summary>
        public static bool IsWorkbench(StructureKind k) => k == StructureKind.Workbench1 || k == StructureKind.Workbench2 || k == StructureKind.Workbench3;

        /// <summary>workbenches and the research bench</summary>
        public static bool IsBench(StructureKind k) => IsWorkbench(k) || k == StructureKind.ResearchBench;

        /// <summary>
        /// Anything that is not a workbench, the research bench included, is level 0.
        /// </summary>
        public static int BenchLevel(StructureKind k) => k switch
        {
            StructureKind.Workbench1 => 1,
            StructureKind.Workbench2 => 2,
            StructureKind.Workbench3 => 3,
            _ => 0,
        };

        /// <summary>is a bench within reach of a point</summary>
        static bool InReach(in StructureState p, float x, float y, float z)
            => (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z) <= BenchReach * BenchReach && MathF.Abs(p.Y - y) <= BenchReachUp;

        /// <summary>
        /// Reach is a cylinder: within 3 m in plan and 1.5 m up or down. The best level in reach
        /// wins, and the result is 0 when none are in reach or pieces is empty. For example, a
        /// bench at the origin reaches (2, 1, 2), since 8 ≤ 9 and 1 ≤ 1.5.
        /// </summary>
        public static int WorkbenchNear(IEnumerable<StructureState> pieces, float x, float y, float z)
        {
            var level = 0;
            foreach (var p in pieces)
            {
                if (IsWorkbench(p.Kind) && InReach(p, x, y, z)) level = Math.Max(level, BenchLevel(p.Kind));
            }
            return level;
        }

        public static bool ResearchBenchNear(IEnumerable<StructureState> pieces, float x, float y, float z)
        {
            foreach (var p in pieces) if (p.Kind == StructureKind.ResearchBench && InReach(p, x, y, z)) return true;
            return false;
        }

        /// <summary>the recipe that makes this item, if any</summary>
        public static bool RecipeFor(StructureKind item, out Recipe recipe)
        {
            // The first recipe in Recipes.All that makes the item wins, and any later recipe for
            // the same item is ignored.
            foreach (var r in Recipes.All) if (r.Makes == item) { recipe = r; return true; }
            recipe = default;
            return false;
        }

        /// <summary>can this be researched at all</summary>
        public static bool Researchable(StructureKind item) => RecipeFor(item, out var r) && r.Blueprint;

        /// <summary>what researching one of these costs, in scrap, on top of the piece
        /// itself, by the level of the bench its recipe needs</summary>
        public static int ResearchScrap(StructureKind item)
            => RecipeFor(item, out var r) ? r.Bench switch { 1 => 25, 2 => 75, _ => 250 } : 0;

        /// <summary>why this can't be researched right now, by a survivor with this inventory near
        /// this bench; null when it can be.</summary>
        public static string? CanResearch(StructureKind item, ushort[] inventory, bool benchNear, ICollection<StructureKind> blueprints)
        {
            // The order of these checks decides which single reason the player sees. A missing
            // bench is reported before anything about the item.
            if (!benchNear) return "Needs a research bench";
            if (!Researchable(item)) return "That can't be researched";
            if (blueprints.Contains(item)) return "You know that already";
            if (Count(inventory, item) < 1) return "You need one to research";
            if (Count(inventory, StructureKind.Scrap) < ResearchScrap(item))
                return $"Needs {ResearchScrap(item)} scrap";
            return null;
        }

        /// <summary>a survivor knows a recipe once their workbench is tall enough and, for a
        /// blueprint, once they've researched the result</summary>
        public static bool Knows(in Recipe r, int benchKnown, ICollection<StructureKind> blueprints)
            => r.Bench <= benchKnown && (!r.Blueprint || blueprints.Contains(r.Makes));

        /// <summary>can this crafting order be taken: null (fine), or why not</summary>
        public static string? CanCraft(in Recipe r, int benchNear, int benchKnown, ICollection<StructureKind> blueprints)
        {
            // A recipe with Bench 0 needs no bench. Otherwise the best bench in reach must be at
            // least the recipe's level.
            if (r.Bench > 0 && benchNear < r.Bench) return $"Needs a level {r.Bench} workbench";
            if (r.Blueprint && !blueprints.Contains(r.Makes)) return "Research it first";
            return null;
        }

        /// <summary>
        /// Loot kinds start at 16 in the inventory, so slot 0 is kind 16. Any other kind counts as
        /// 0, so a check needing one or more of it always fails.
        /// </summary>
        static int Count(ushort[] inv, StructureKind k) => ItemKinds.IsLoot(k) ? inv[(byte)k - (byte)ItemKinds.FirstLoot] : 0;

        /// <summary>which tiers a piece can be built in: the walls, floors and steps in any, the
        /// ceiling and roof in any but stone, everything else only in wood</summary>
        public static bool CanTier(StructureKind k, BuildTier t) => k switch
        {
            StructureKind.WoodFoundation or StructureKind.WoodWall or StructureKind.WoodDoorway
                or StructureKind.WoodFloor
                or StructureKind.WoodSteps => true,
            StructureKind.WoodRoof => t != BuildTier.Stone,
            StructureKind.WoodDoor or StructureKind.WoodDoorOpen => t == BuildTier.Wood,
            _ => t == BuildTier.Wood,
        };

        /// <summary>how much a piece of this kind takes at this tier before it comes down</summary>
        public static float MaxHealth(StructureKind k, BuildTier t) => BuildKit.MaxHealth(k) * TierHealth[(byte)t];

        /// <summary>does a hatchet do nothing to this? Every tier above wood</summary>
        public static bool MeleeProof(BuildTier t) => t != BuildTier.Wood;

        /// <summary>what an upgrade to a tier costs for a piece that takes 15 wood</summary>
        static (StructureKind, int)[] WallUpgrade(BuildTier t) => t switch
        {
            BuildTier.Stone => new[] { (StructureKind.Stone, 300) },
            BuildTier.Metal => new[] { (StructureKind.MetalFragments, 200) },
            BuildTier.Reinforced => new[] { (StructureKind.MetalFragments, 40), (StructureKind.MachineParts, 20), (StructureKind.Scrap, 10) },
            _ => Array.Empty<(StructureKind, int)>(),
        };

        /// <summary>what upgrading a piece to this tier costs: the tier's materials scaled by
        /// the wood the piece takes, at least one of each</summary>
        public static (StructureKind Item, int Count)[] UpgradeCost(StructureKind k, BuildTier t)
        {
            // A piece that takes no wood leaves this at 0, and every material then costs the
            // minimum of 1.
            int wood = 0;
            // An open door is priced as the closed door.
            foreach (var (item, count) in BuildKit.Cost(k == StructureKind.WoodDoorOpen ? StructureKind.WoodDoor : k))
                if (item == StructureKind.Wood) wood = count;

            // Wood and any other tier without a table entry cost nothing.
            var extra = WallUpgrade(t);
            var cost = new (StructureKind Item, int Count)[extra.Length];
            for (int i = 0; i < extra.Length; i++)
                cost[i] = (extra[i].Item1, Math.Max(1, (int)MathF.Ceiling(extra[i].Item2 * wood / 15.0f)));
            return cost;
        }

        /// <summary>the workbench level an upgrade to this tier needs</summary>
        public static int BenchForTier(BuildTier t) => (byte)t;

        /// <summary>why a piece can't be upgraded to a tier right now, by whoever asks</summary>
        public static string? CanUpgrade(in StructureState piece, BuildTier to, int benchKnown, ushort[] inventory)
        {
            // Wood is never an upgrade target, even for pieces that can only be wood.
            if (!BuildKit.IsPiece(piece.Kind) || !CanTier(piece.Kind, to) || to == BuildTier.Wood)
                return "That can't be upgraded";
            // Tiers compare by enum value, so downgrades and same-tier requests are refused.
            if (to <= piece.Tier) return "It's already that strong";
            // This checks the bench the survivor knows, not one nearby.
            if (benchKnown < BenchForTier(to)) return $"Needs a level {BenchForTier(to)} workbench first";
            // Only the first short material is reported.
            foreach (var (item, n) in UpgradeCost(piece.Kind, to))
                if (Count(inventory, item) < n) return $"Needs {n} {ItemKinds.Name(item).ToLowerInvariant()}";
            return null;
        }

        public static string TierName(BuildTier t) => t switch { BuildTier.Stone => "Stone", BuildTier.Metal => "Metal", BuildTier.Reinforced => "Reinforced", _ => "Wood" };

        /// <summary>the name a piece goes by at its current tier: the wood piece's name with the
        /// new material swapped in</summary>
        public static string PieceName(StructureKind k, BuildTier t)
        {
            var name = ItemKinds.Name(k);
            // Only names starting "Wood " change. For example, "Wood Wall" at Metal becomes "Metal
            // Wall", and other names pass through as they are.
            return name.StartsWith("Wood ") ? TierName(t) + " " + name[5..] : name;
        }

        /// <summary>how many points a charge takes off a piece at this tier: a wall's worth split
        /// into as many blasts as that charge needs at that tier. Zero for anything that isn't a
        /// charge, for a crude charge on reinforced pieces, and for a piece that takes no damage.</summary>
        public static float ChargeDamage(StructureKind charge, StructureKind piece, BuildTier t)
        {
            // This is how many blasts bring down a wood wall's worth at this tier. Crude charges
            // do nothing to Reinforced.
            int taps = charge switch
            {
                StructureKind.CrudeChargeSet or StructureKind.CrudeCharge => t switch
                { BuildTier.Wood => 2, BuildTier.Stone => 10, BuildTier.Metal => 25, _ => 0 },
                StructureKind.StrongChargeSet or StructureKind.StrongCharge => t switch
                { BuildTier.Wood => 1, BuildTier.Stone => 2, BuildTier.Metal => 4, _ => 8 },
                _ => 0,
            };
            if (taps == 0) return 0;
            // Every piece takes a wall's worth split by taps, whatever its own health. For
            // example, with H as a wood wall's health, a crude charge on stone takes H·(10/3)/10 =
            // H/3, and a strong charge on reinforced takes H·(40/3)/8 = 5H/3. Pieces with no
            // health take 0.
            return MaxHealth(StructureKind.WoodWall, t) / taps * (BuildKit.MaxHealth(piece) > 0 ? 1 : 0);
        }

        /// <summary>the blast of a charge by kind: the crude kind's, or the strong kind's</summary>
        public static (float Damage, float Radius) ChargeBlast(StructureKind charge)
            => charge is StructureKind.StrongChargeSet or StructureKind.StrongCharge ? (150, 6) : (60, 4);

        /// <summary>the placeable set a charge item expands into, crude or strong</summary>
        public static StructureKind ChargeSet(StructureKind item)
            => item == StructureKind.StrongCharge ? StructureKind.StrongChargeSet : StructureKind.CrudeChargeSet;
    }
}

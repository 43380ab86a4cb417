/*
 * Holds a fixed table of crafting recipes and the inventory arithmetic for them. A 256-slot index
 * built once from the table turns a recipe id byte into its table entry. CanAfford, Take, Refund
 * and Add then work on a ushort array in which a kind's slot is its byte offset from
 * ItemKinds.FirstLoot. Take does no check of its own, so CanAfford is meant to come first, and
 * Refund returns the same amounts through Add's capped addition. Recipe is an immutable value with
 * two constructors, one for hand or fire crafting and one for bench crafting.
 */
namespace Quavolio.Net;

using System;
using System.Linq;

/// <summary>
/// Crafting recipes, looked up by id. Ingredients are checked against,
/// taken from and refunded to an inventory indexed by item kind.
/// </summary>
public static class Recipes
{
    public const float FireReach = 3f;
    public const int MaxQueue = 8;

    /// <summary>
    /// Ids 1 to 13 use the short constructor, which makes one item at bench 0 with no blueprint.
    /// Ids from 100 up use the long one, which gives a count, a bench level and a blueprint flag
    /// and never needs fire. For example, id 105 makes 10 pistol rounds in 5 seconds at bench 1
    /// from 5 metal fragments and 5 gunpowder. Each id should appear once, because the index keeps
    /// only the last entry with a given id.
    /// </summary>
    public static readonly Recipe[] All =
[
        // Basic — hands only.
        new(1, StructureKind.Hatchet, 10, false, (StructureKind.Wood, 50), (StructureKind.Stone, 20)),
        new(2, StructureKind.Pickaxe, 10, false, (StructureKind.Wood, 50), (StructureKind.Stone, 40)),
        new(3, StructureKind.CampfireItem, 5, false, (StructureKind.Wood, 30), (StructureKind.Stone, 10)),
        new(4, StructureKind.Bandage, 3, false, (StructureKind.Cloth, 2)),
        new(5, StructureKind.Hammer, 3, false, (StructureKind.Wood, 20)),
        new(6, StructureKind.ClaimPostItem, 20, false, (StructureKind.Wood, 200), (StructureKind.Stone, 50)),
        new(7, StructureKind.Torch, 3, false, (StructureKind.Wood, 10), (StructureKind.Cloth, 2)),
        new(8, StructureKind.Remedy, 8, false, (StructureKind.Herbs, 3), (StructureKind.WaterBottle, 1)),
        new(9, StructureKind.CookedMeat, 10, true, (StructureKind.RawMeat, 1)),
        new(10, StructureKind.WaterBottle, 10, true, (StructureKind.DirtyWater, 1)),
        new(11, StructureKind.Splint, 4, false, (StructureKind.Wood, 2), (StructureKind.Cloth, 1)),
        new(12, StructureKind.CookedRice, 10, true, (StructureKind.Rice, 1)),
        new(13, StructureKind.JerryCan, 20, true, (StructureKind.DirtyJerryCan, 1)),
        new(100, StructureKind.WorkbenchItem1, 1, 20, 0, false, (StructureKind.Wood, 200), (StructureKind.Stone, 100), (StructureKind.Scrap, 50)),
        new(101, StructureKind.WorkbenchItem2, 1, 30, 1, false, (StructureKind.Scrap, 500), (StructureKind.MetalFragments, 200), (StructureKind.MachineParts, 1)),
        new(102, StructureKind.WorkbenchItem3, 1, 45, 2, false, (StructureKind.Scrap, 1000), (StructureKind.MetalFragments, 500), (StructureKind.MachineParts, 1)),
        new(103, StructureKind.ResearchBenchItem, 1, 20, 0, false, (StructureKind.Wood, 200), (StructureKind.MetalFragments, 50), (StructureKind.Scrap, 25)),
        new(104, StructureKind.Machete, 1, 10, 1, false, (StructureKind.Wood, 10), (StructureKind.MetalFragments, 25)),
        new(105, StructureKind.PistolRounds, 10, 5, 1, false, (StructureKind.MetalFragments, 5), (StructureKind.Gunpowder, 5)),
        new(106, StructureKind.Shells, 5, 5, 1, false, (StructureKind.MetalFragments, 5), (StructureKind.Gunpowder, 10)),
        new(107, StructureKind.CrudeCharge, 1, 15, 1, false, (StructureKind.Cloth, 2), (StructureKind.Gunpowder, 20), (StructureKind.Rope, 1)),
        new(108, StructureKind.RevolverRounds, 8, 5, 2, false, (StructureKind.MetalFragments, 6), (StructureKind.Gunpowder, 8)),
        new(109, StructureKind.RifleRounds, 10, 6, 2, false, (StructureKind.MetalFragments, 10), (StructureKind.Gunpowder, 10)),
        new(110, StructureKind.HuntingRounds, 5, 6, 2, false, (StructureKind.MetalFragments, 10), (StructureKind.Gunpowder, 10)),
        new(111, StructureKind.Revolver, 1, 30, 2, true, (StructureKind.MetalFragments, 150), (StructureKind.Scrap, 25)),
        new(112, StructureKind.Shotgun, 1, 30, 2, true, (StructureKind.MetalFragments, 150), (StructureKind.Wood, 30), (StructureKind.Scrap, 20)),
        new(113, StructureKind.Smg, 1, 40, 2, true, (StructureKind.MetalFragments, 250), (StructureKind.Scrap, 50), (StructureKind.DuctTape, 2)),
        new(114, StructureKind.HuntingRifle, 1, 45, 3, true, (StructureKind.MetalFragments, 300), (StructureKind.Wood, 50), (StructureKind.Scrap, 75)),
        new(115, StructureKind.AssaultRifle, 1, 60, 3, true, (StructureKind.MetalFragments, 400), (StructureKind.Scrap, 100), (StructureKind.MachineParts, 1)),
        new(116, StructureKind.StrongCharge, 1, 30, 3, true, (StructureKind.Gunpowder, 120), (StructureKind.Scrap, 25), (StructureKind.Cloth, 2)),
    ];

    /// <summary>
    /// Static field initializers run in text order, so this must stay below All; placed above it,
    /// BuildIndex would read All before it is assigned.
    /// </summary>
    private static readonly int[] ById = BuildIndex();

    /// <summary>Id → position in <c>All</c>, -1 where no recipe has that id.</summary>
    private static int[] BuildIndex()
    {
        // There are 256 slots, one for every possible byte, so both Recipe.Id here and the byte
        // passed to TryGet always index in range.
        int[] index = new int[256];
        Array.Fill(index, -1);
        // Each later entry with the same id overwrites the earlier one's position.
        for (int i = 0; i < All.Length; i++) index[All[i].Id] = i;
        return index;
    }

    /// <summary>Byte→recipe lookup.</summary>
    public static bool TryGet(byte id, out Recipe recipe)
    {
        int i = ById[id];
        // On a miss, recipe is the default struct, whose Takes is null, so callers must check the
        // return value before using it.
        recipe = i < 0 ? default : All[i];
        return i >= 0;
    }

    /// <summary>Kind→inventory index.</summary>
    private static int At(StructureKind kind) => (byte)((byte)kind - (byte)ItemKinds.FirstLoot);

    /// <summary>
    /// This fails as soon as any single ingredient is short, and a recipe with an empty Takes list
    /// is always affordable.
    /// </summary>
    public static bool CanAfford(ushort[] inventory, in Recipe r)
    {
        foreach ((StructureKind kind, int n) in r.Takes)
        {
            if (inventory[At(kind)] < n) return false;
        }
        return true;
    }

    /// <summary>
    /// Expects CanAfford to have passed first; the ushort subtraction is unchecked, so a short slot
    /// would wrap to a large count instead of failing.
    /// </summary>
    public static void Take(ushort[] inventory, in Recipe r)
    {
        foreach ((StructureKind kind, int n) in r.Takes)
        {
            inventory[At(kind)] -= (ushort)n;
        }
    }

    /// <summary>
    /// Goes through Add, so a refund into a nearly full slot stops at 65535 instead of wrapping.
    /// </summary>
    public static void Refund(ushort[] inventory, in Recipe r)
    {
        foreach ((StructureKind kind, int n) in r.Takes) Add(inventory, kind, n);
    }

    /// <summary>Clamped at 65535, not wrapped.</summary>
    public static void Add(ushort[] inventory, StructureKind kind, int n)
    {
        ref ushort slot = ref inventory[At(kind)];
        // The sum is done as an int before capping, so a slot of 65500 plus 100 becomes 65535, not
        // 64.
        slot = (ushort)Math.Min(ushort.MaxValue, slot + n);
    }
}

/// <summary>
/// As a readonly struct it can be passed by in without defensive copies, but Takes is an array
/// reference, so its contents are shared and not frozen.
/// </summary>
public readonly struct Recipe
{
    public readonly byte Id;
    public readonly StructureKind Makes;
    /// <summary>
    /// This is the number of items made per craft, such as 10 for recipe 105.
    /// </summary>
    public readonly int Count;
    public readonly (StructureKind Kind, int N)[] Takes;
    public readonly float Seconds;
    public readonly bool NeedsFire;
    /// <summary>
    /// This is the bench level a recipe calls for; 0 is used both by hand recipes and by the level
    /// 1 workbench and research bench recipes.
    /// </summary>
    public readonly byte Bench;
    public readonly bool Blueprint;

    /// <summary>No bench, one item made.</summary>
    public Recipe(byte id, StructureKind makes, float seconds, bool needsFire, params (StructureKind, int)[] takes)
    {
        Id = id;
        Makes = makes;
        // The short constructor always makes exactly one item.
        Count = 1;
        Takes = takes;
        Seconds = seconds;
        NeedsFire = needsFire;
        Bench = 0;
        Blueprint = false;
    }

    /// <summary>Benched, never over the fire.</summary>
    public Recipe(byte id, StructureKind makes, int count, float seconds, byte bench, bool blueprint, params (StructureKind, int)[] takes)
    {
        Id = id;
        Makes = makes;
        Count = count;
        Takes = takes;
        Seconds = seconds;
        // Bench recipes are never fire recipes, whatever the table lists.
        NeedsFire = false;
        Bench = bench;
        Blueprint = blueprint;
    }

    /// <summary>Display name of what this recipe makes.</summary>
    public string Name => ItemKinds.Name(Makes);
}

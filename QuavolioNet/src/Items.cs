/*
 * Describes what each item does and looks it up by kind. Each ItemDef row in All carries the
 * item's use and its effects on food, water, health, bleeding, a broken leg, sickness and
 * infection, plus what it leaves behind or places. BuildIndex spreads All into a 256-slot array
 * keyed by the kind's byte value, so Get is a single array read. Butchered separately gives the
 * meat and hide a carcass yields per species.
 */
namespace Quavolio.Net;

/// <summary>
/// Immutable description of one item. A field left at zero, false or the enum's zero value means
/// the item has no such effect, and that is how Usable and LeavesBottle read it.
/// </summary>
public readonly struct ItemDef
{
    public readonly StructureKind Kind;
    public readonly ItemUse Use;

    /// <summary>0..100 on each vital.</summary>
    public readonly float Food, Water, Health, HealOverTime;
    public readonly bool StopsBleeding;

    /// <summary>Sets a broken leg, where this says so.</summary>
    public readonly bool FixesLeg;

    /// <summary>Chance of coming round sick after eating or drinking.</summary>
    public readonly float SickChance;

    /// <summary>What this puts on the infection itself.</summary>
    public readonly float Infection;

    /// <summary>What a dose takes off.</summary>
    public readonly float Cures;

    /// <summary>Cures an infection in its early stages.</summary>
    public readonly bool CuresEarly;

    /// <summary>
    /// Leaves is the kind left in the hand after use: WaterBottle leaves EmptyBottle. Places is the
    /// structure a Place item puts down: CampfireItem places Campfire. Both stay at the enum's zero
    /// value when unset.
    /// </summary>
    public readonly StructureKind Leaves, Places;

    /// <summary>
    /// Every effect is an optional named argument that defaults to zero, false or the enum's zero
    /// value, so each row in All names only what it changes. The RawMeat row, for example, gives
    /// food 15, a one-in-three sick chance and 5 infection.
    /// </summary>
    public ItemDef(StructureKind kind, ItemUse use,
        float food = 0, float water = 0, float health = 0, float healOverTime = 0,
        bool stopsBleeding = false, bool fixesLeg = false,
        float sickChance = 0, float infection = 0, float cures = 0, bool curesEarly = false,
        StructureKind leaves = default, StructureKind places = default)
    {
        Kind = kind; Use = use;
        Food = food; Water = water; Health = health; HealOverTime = healOverTime;
        StopsBleeding = stopsBleeding; FixesLeg = fixesLeg;
        SickChance = sickChance; Infection = infection; Cures = cures; CuresEarly = curesEarly;
        Leaves = leaves; Places = places;
    }

    /// <summary>A used-up container left in the hand.</summary>
    public bool LeavesBottle => Leaves != default;
    /// <summary>
    /// True if any restoring or curing effect is set. SickChance, Infection, Leaves and Places do
    /// not count, so Shells and CampfireItem are not usable. DirtyWater is usable through its 40
    /// water. The default entry that Get returns for a non-item is not usable.
    /// </summary>
    public bool Usable => Food > 0 || Water > 0 || Health > 0 || HealOverTime > 0 || StopsBleeding || FixesLeg || Cures > 0 || CuresEarly;
}

/// <summary>
/// What the things you pick up do.
/// </summary>
public static class Items
{
    public const float MaxVital = 100f;
    public const float HealOverTimeSeconds = 10f;

    /// <summary>How long the food-poisoning lasts once it has come round.</summary>
    public const float SickSeconds = 60f;

    /// <summary>What the body loses being ill, paid once.</summary>
    public const float SickWaterLoss = 30f;

    /// <summary>What a carcass comes to when cut up: food, and the parts worth keeping. One
    /// meat and no hide off a rabbit is as intended.</summary>
    public static (int Meat, int Hide) Butchered(AnimalSpecies species) => species switch
    {
        AnimalSpecies.Rabbit => (1, 0),
        AnimalSpecies.Deer => (4, 1),
        AnimalSpecies.Boar => (3, 1),
        AnimalSpecies.Wolf => (2, 1),
        AnimalSpecies.Bear => (6, 2),
        _ => (0, 0),
    };

    /// <summary>
    /// Order matters only for duplicates: BuildIndex writes the rows in turn, so a kind listed
    /// twice keeps its last row. The infection and cure numbers here are literals equal to
    /// Infection.RawMeat, DirtyWater, AntiviralCure and AntibioticCure, and changing one side does
    /// not change the other.
    /// </summary>
    public static readonly ItemDef[] All =
    {
        new(StructureKind.TinnedFood, ItemUse.Eat, food: 35),
        new(StructureKind.WaterBottle, ItemUse.Drink, water: 40, leaves: StructureKind.EmptyBottle),
        new(StructureKind.Bandage, ItemUse.Heal, health: 5, stopsBleeding: true),
        new(StructureKind.Shells, ItemUse.Material),
        new(StructureKind.Painkillers, ItemUse.Heal, healOverTime: 25),
        new(StructureKind.Shotgun, ItemUse.Hold),
        new(StructureKind.Pistol, ItemUse.Hold),
        new(StructureKind.FireAxe, ItemUse.Hold),
        new(StructureKind.PistolRounds, ItemUse.Material),
        new(StructureKind.Cloth, ItemUse.Material),
        new(StructureKind.Antivirals, ItemUse.Heal, cures: 60),
        new(StructureKind.RawMeat, ItemUse.Eat, food: 15, sickChance: 1f / 3f, infection: 5f),
        new(StructureKind.CookedMeat, ItemUse.Eat, food: 40),
        new(StructureKind.AnimalHide, ItemUse.Material),
        new(StructureKind.Remedy, ItemUse.Heal, curesEarly: true),
        new(StructureKind.DirtyWater, ItemUse.Drink, water: 40, leaves: StructureKind.EmptyBottle,
            infection: 8f),
        new(StructureKind.EmptyBottle, ItemUse.Material),
        new(StructureKind.Crisps, ItemUse.Eat, food: 10),
        new(StructureKind.Chocolate, ItemUse.Eat, food: 15, health: 3),
        new(StructureKind.TinnedPeaches, ItemUse.Eat, food: 20, water: 10),
        new(StructureKind.Rice, ItemUse.Material),
        new(StructureKind.CookedRice, ItemUse.Eat, food: 30),
        new(StructureKind.Soda, ItemUse.Drink, food: 5, water: 25),
        new(StructureKind.JerryCan, ItemUse.Drink, water: 100, leaves: StructureKind.EmptyJerryCan),
        new(StructureKind.EmptyJerryCan, ItemUse.Material),
        new(StructureKind.DirtyJerryCan, ItemUse.Drink, water: 100, leaves: StructureKind.EmptyJerryCan,
            infection: 8f),
        new(StructureKind.Splint, ItemUse.Heal, fixesLeg: true),
        new(StructureKind.Antibiotics, ItemUse.Heal, cures: 20),
        new(StructureKind.FirstAidKit, ItemUse.Heal, healOverTime: 50, stopsBleeding: true, fixesLeg: true),
        new(StructureKind.Scrap, ItemUse.Material),
        new(StructureKind.MetalFragments, ItemUse.Material),
        new(StructureKind.Gunpowder, ItemUse.Material),
        new(StructureKind.Rope, ItemUse.Material),
        new(StructureKind.Nails, ItemUse.Material),
        new(StructureKind.DuctTape, ItemUse.Material),
        new(StructureKind.MachineParts, ItemUse.Material),
        new(StructureKind.Wood, ItemUse.Material),
        new(StructureKind.Stone, ItemUse.Material),
        new(StructureKind.Herbs, ItemUse.Material),
        new(StructureKind.Hatchet, ItemUse.Hold),
        new(StructureKind.Pickaxe, ItemUse.Hold),
        new(StructureKind.Hammer, ItemUse.Hold),
        new(StructureKind.Torch, ItemUse.Hold),
        new(StructureKind.CampfireItem, ItemUse.Place, places: StructureKind.Campfire),
        new(StructureKind.ClaimPostItem, ItemUse.Place, places: StructureKind.ClaimPost),
        new(StructureKind.Machete, ItemUse.Hold),
        new(StructureKind.Revolver, ItemUse.Hold),
        new(StructureKind.Smg, ItemUse.Hold),
        new(StructureKind.AssaultRifle, ItemUse.Hold),
        new(StructureKind.HuntingRifle, ItemUse.Hold),
        new(StructureKind.RevolverRounds, ItemUse.Material),
        new(StructureKind.RifleRounds, ItemUse.Material),
        new(StructureKind.HuntingRounds, ItemUse.Material),
        new(StructureKind.CrudeCharge, ItemUse.Hold),
        new(StructureKind.StrongCharge, ItemUse.Hold),
        new(StructureKind.WorkbenchItem1, ItemUse.Place, places: StructureKind.Workbench1),
        new(StructureKind.WorkbenchItem2, ItemUse.Place, places: StructureKind.Workbench2),
        new(StructureKind.WorkbenchItem3, ItemUse.Place, places: StructureKind.Workbench3),
        new(StructureKind.ResearchBenchItem, ItemUse.Place, places: StructureKind.ResearchBench),
    };

    /// <summary>
    /// Static initialisers run in textual order, so All must stay declared above this field. If
    /// this field were moved above it, BuildIndex would read a null All and the type would fail to
    /// initialise.
    /// </summary>
    static readonly ItemDef[] ByKind = BuildIndex();
    static ItemDef[] BuildIndex()
    {
        // 256 slots cover every byte value, so Get cannot index out of range. Kinds with no row in
        // All stay default(ItemDef).
        var index = new ItemDef[256];
        foreach (var def in All) index[(byte)def.Kind] = def;
        return index;
    }

    /// <summary>The entry for a kind, or default(ItemDef) for a kind that is no item.</summary>
    public static ItemDef Get(StructureKind kind) => ByKind[(byte)kind];
}

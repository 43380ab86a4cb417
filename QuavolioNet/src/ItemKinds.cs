/*
 * Classifies StructureKind byte values as loot and gives each kind a player-facing name. IsLoot
 * accepts bytes from FirstLoot's value up to 127 but rejects the band 48 through 63 inside that
 * span. Name maps kinds to fixed strings and gives several kinds one shared name, such as a door
 * and its open state, or a carried item and the placed structure it becomes. Recipes uses
 * FirstLoot as the origin of its inventory indices and uses Name for recipe display names.
 */
namespace Quavolio.Net;

/// <summary>
/// Items that exist in inventory and as dropped pickups: the range of kind
/// bytes that counts as loot, and the display name of each kind.
/// </summary>
public static class ItemKinds
{
    /// <summary>
    /// The lowest kind that can count as loot; Recipes subtracts its byte from a kind's byte to get
    /// that kind's inventory slot, so moving it shifts every slot.
    /// </summary>
    public const StructureKind FirstLoot = StructureKind.TinnedFood;
    /// <summary>
    /// A fixed constant; IsLoot does not read it and works out its range on its own.
    /// </summary>
    public const int LootCount = 112;

    /// <summary>
    /// All three tests must pass: the byte is at least FirstLoot's byte, below 128, and outside 48
    /// to 63. A byte of 55 fails the last test, and a byte of 130 fails the second, whatever
    /// FirstLoot is.
    /// </summary>
    public static bool IsLoot(StructureKind k) =>
        (byte)k >= (byte)FirstLoot && (byte)k < 128 && ((byte)k < 48 || (byte)k > 63);

    /// <summary>
    /// Paired kinds such as WoodDoor and WoodDoorOpen, or Workbench1 and WorkbenchItem1, return one
    /// name. Any kind not listed falls back to the enum's ToString, which gives the member name, or
    /// the number if no member has that value.
    /// </summary>
    public static string Name(StructureKind k) => k switch
    {
        StructureKind.TinnedFood => "Tinned food",
        StructureKind.WaterBottle => "Water bottle",
        StructureKind.Bandage => "Bandage",
        StructureKind.Shells => "Shotgun shells",
        StructureKind.Painkillers => "Painkillers",
        StructureKind.RawMeat => "Raw meat",
        StructureKind.CookedMeat => "Cooked meat",
        StructureKind.AnimalHide => "Animal hide",
        StructureKind.Shotgun => "Shotgun",
        StructureKind.Pistol => "Pistol",
        StructureKind.FireAxe => "Fire axe",
        StructureKind.PistolRounds => "Pistol rounds",
        StructureKind.Antivirals => "Antivirals",
        StructureKind.Remedy => "Remedy",
        StructureKind.DirtyWater => "Dirty water",
        StructureKind.Wood => "Wood",
        StructureKind.Stone => "Stone",
        StructureKind.Cloth => "Cloth",
        StructureKind.Hatchet => "Hatchet",
        StructureKind.Pickaxe => "Pickaxe",
        StructureKind.Hammer => "Hammer",
        StructureKind.Torch => "Torch",
        StructureKind.CampfireItem => "Campfire",
        StructureKind.ClaimPostItem => "Claim post",
        StructureKind.Herbs => "Herbs",
        StructureKind.EmptyBottle => "Empty bottle",
        StructureKind.Scrap => "Scrap",
        StructureKind.MetalFragments => "Metal fragments",
        StructureKind.Gunpowder => "Gunpowder",
        StructureKind.Rope => "Rope",
        StructureKind.Nails => "Nails",
        StructureKind.DuctTape => "Duct tape",
        StructureKind.MachineParts => "Machine parts",
        StructureKind.Crisps => "Crisps",
        StructureKind.Chocolate => "Chocolate",
        StructureKind.TinnedPeaches => "Tinned peaches",
        StructureKind.Rice => "Rice",
        StructureKind.CookedRice => "Cooked rice",
        StructureKind.Soda => "Soda",
        StructureKind.JerryCan => "Jerry can of water",
        StructureKind.EmptyJerryCan => "Empty jerry can",
        StructureKind.DirtyJerryCan => "Jerry can of dirty water",
        StructureKind.Splint => "Splint",
        StructureKind.Antibiotics => "Antibiotics",
        StructureKind.FirstAidKit => "First aid kit",
        StructureKind.WoodFoundation => "Wood foundation",
        StructureKind.WoodWall => "Wood wall",
        StructureKind.WoodDoorway => "Wood doorway",
        StructureKind.WoodFloor => "Wood floor",
        StructureKind.WoodRoof => "Wood roof",
        StructureKind.WoodStairs => "Wood stairs",
        StructureKind.WoodSteps => "Wood steps",
        StructureKind.WoodDoor or StructureKind.WoodDoorOpen => "Wood door",
        StructureKind.ClaimPost => "Claim post",
        StructureKind.Campfire or StructureKind.CampfireLit => "Campfire",
        StructureKind.Machete => "Machete",
        StructureKind.Revolver => "Revolver",
        StructureKind.Smg => "SMG",
        StructureKind.AssaultRifle => "Assault rifle",
        StructureKind.HuntingRifle => "Hunting rifle",
        StructureKind.RevolverRounds => "Revolver rounds",
        StructureKind.RifleRounds => "Rifle rounds",
        StructureKind.HuntingRounds => "Hunting rounds",
        StructureKind.CrudeChargeSet or StructureKind.CrudeCharge => "Crude charge",
        StructureKind.StrongChargeSet or StructureKind.StrongCharge => "Strong charge",
        StructureKind.Workbench1 or StructureKind.WorkbenchItem1 => "Workbench level 1",
        StructureKind.Workbench2 or StructureKind.WorkbenchItem2 => "Workbench level 2",
        StructureKind.Workbench3 or StructureKind.WorkbenchItem3 => "Workbench level 3",
        StructureKind.ResearchBench or StructureKind.ResearchBenchItem => "Research bench",
        _ => k.ToString(),
    };
}

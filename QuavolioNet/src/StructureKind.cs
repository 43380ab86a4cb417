using System.Buffers.Binary;

namespace Quavolio.Net;

public enum StructureKind : byte
{
    // Kind 0 is no structure: an empty hand, nothing in reach.
    None = 0,
    Foundation = 0x1,
    Wall = 0x2,
    Doorway = 0x3,
    Floor = 0x4,

    // Loot, not construction: a bag left where an entity died or a container was
    // opened.
    Bag = 0x5,

    // Wood grade. Separate kinds - NOT grades of Foundation/Wall/Doorway/Floor.
    WoodFoundation = 0x6,
    WoodWall = 0x7,
    WoodDoorway = 0x8,
    WoodFloor = 0x9,
    WoodRoof = 0x0A,
    WoodStairs = 0x0B,
    WoodDoor = 0x0C,
    WoodDoorOpen = 0x0D,

    ClaimPost = 0x0E,

    Campfire = 0x0F,

    /// <summary>
    /// Structure codes resume at 48, after the item codes that begin at 16. Declaration order is
    /// not value order.
    /// </summary>
    CampfireLit = 48,
    WoodSteps = 49,
    // The benches and the research bench.
    Workbench1 = 50,
    Workbench2 = 51,
    Workbench3 = 52,
    ResearchBench = 53,
    CrudeChargeSet = 54,
    StrongChargeSet = 55,

    /// <summary>
    /// Items share this byte with structures. Their codes start at 16, just past Campfire at 15.
    /// </summary>
    TinnedFood = 16,
    WaterBottle = 17,

    Bandage = 18,
    Shells = 19,

    Painkillers = 20,

    RawMeat = 21,
    CookedMeat = 22,
    AnimalHide = 23,

    Antivirals = 24,

    Remedy = 25,
    DirtyWater = 26,

    /// <summary>
    /// 27 is not assigned.
    /// </summary>
    Shotgun = 28,
    Pistol = 29,
    FireAxe = 30,
    PistolRounds = 31,

    // The crafting components.
    Wood = 32,
    Stone = 33,
    Cloth = 34,

    // The tools.
    Hatchet = 35,
    Pickaxe = 36,
    Hammer = 37,

    Torch = 38,
    /// <summary>
    /// These have codes of their own, apart from Campfire at 15 and ClaimPost at 14.
    /// </summary>
    CampfireItem = 39,
    ClaimPostItem = 40,

    Herbs = 41,

    EmptyBottle = 42,

    /// <summary>
    /// Codes 43 to 47 and 56 to 63 are not assigned.
    /// </summary>
    Scrap = 64,
    MetalFragments = 65,
    Gunpowder = 66,
    Rope = 67,
    Nails = 68,
    DuctTape = 69,
    MachineParts = 70,

    /// <summary>
    /// 71 is not assigned.
    /// </summary>
    Crisps = 72,
    Chocolate = 73,
    TinnedPeaches = 74,
    Rice = 75,
    CookedRice = 76,
    Soda = 77,
    JerryCan = 78,
    EmptyJerryCan = 79,
    DirtyJerryCan = 80,

    /// <summary>
    /// 81 to 83 are not assigned.
    /// </summary>
    Splint = 84,
    Antibiotics = 85,
    FirstAidKit = 86,

    /// <summary>
    /// 87 to 103 are not assigned.
    /// </summary>
    Machete = 104,
    Revolver = 105,
    Smg = 106,
    AssaultRifle = 107,
    HuntingRifle = 108,

    RevolverRounds = 109,
    RifleRounds = 110,
    HuntingRounds = 111,

    CrudeCharge = 112,
    StrongCharge = 113,

    /// <summary>
    /// Separate codes from Workbench1 to ResearchBench at 50 to 53.
    /// </summary>
    WorkbenchItem1 = 114,
    WorkbenchItem2 = 115,
    WorkbenchItem3 = 116,
    ResearchBenchItem = 117
}

using System.Collections.Generic;
using Quavolio.Net;
namespace Quavolio.Client
{
    public static partial class Items
    {
        /// <summary>
        /// These aliases let client code write Items.Shotgun instead of the full StructureKind
        /// name.
        /// </summary>
        public const StructureKind Shotgun = StructureKind.Shotgun;
        public const StructureKind Pistol = StructureKind.Pistol;
        public const StructureKind FireAxe = StructureKind.FireAxe;
        public const StructureKind PistolRounds = StructureKind.PistolRounds;
        public const StructureKind RawMeat = StructureKind.RawMeat;
        public const StructureKind CookedMeat = StructureKind.CookedMeat;
        public const StructureKind AnimalHide = StructureKind.AnimalHide;
        public const StructureKind Hammer = StructureKind.Hammer;
        public const StructureKind Torch = StructureKind.Torch;
        public const StructureKind CampfireItem = StructureKind.CampfireItem;
        public const StructureKind ClaimPostItem = StructureKind.ClaimPostItem;
        public const StructureKind Bag = StructureKind.Bag;

        /// <summary>
        /// Kinds that aren't loot count as ItemUse.None and are never looked up in the item table.
        /// </summary>
        static ItemUse Use(StructureKind k) => ItemKinds.IsLoot(k) ? Quavolio.Net.Items.Get(k).Use : ItemUse.None;

        public static bool IsAmmo(StructureKind k) => k == StructureKind.Shells || k == StructureKind.PistolRounds || k == StructureKind.RevolverRounds || k == StructureKind.RifleRounds;

        /// <summary>A gun, or a weapon that is swung.</summary>
        public static bool IsWeapon(StructureKind k) => AmmoFor(k) != 0 || k == StructureKind.FireAxe || k == StructureKind.Machete;

        /// <summary>A charge to plant on a wall or door.</summary>
        public static bool IsCharge(StructureKind k) => k == StructureKind.CrudeCharge || k == StructureKind.StrongCharge;

        /// <summary>Carried in the hand and swung.</summary>
        public static bool IsHoldable(StructureKind k) => Use(k) == ItemUse.Hold;

        /// <summary>Held and then put down somewhere.</summary>
        public static bool IsPlaceable(StructureKind k) => Use(k) == ItemUse.Place;

        /// <summary>Used where it stands, for what it does to the body.</summary>
        public static bool IsUsable(StructureKind k) => ItemKinds.IsLoot(k) && Quavolio.Net.Items.Get(k).Usable;

        /// <summary>Belongs in a hotbar slot at all: used where it stands, carried and swung, or set down as something.</summary>
        public static bool BelongsOnHotbar(StructureKind k) => IsHoldable(k) || IsUsable(k) || IsPlaceable(k);

        /// <summary>What rounds a gun takes, or none.</summary>
        public static StructureKind AmmoFor(StructureKind weapon)
        {
            switch (weapon)
            {
                case StructureKind.Shotgun:
                    return StructureKind.Shells;
                case StructureKind.Pistol:
                    return StructureKind.PistolRounds;
                case StructureKind.Revolver: return StructureKind.RevolverRounds;
                case StructureKind.AssaultRifle: return StructureKind.RifleRounds;
                case StructureKind.Smg: return StructureKind.PistolRounds;
                // Returns 0 for no ammo, so callers test it against 0.
                default: return 0;
            }
        }

        /// <summary>
        /// Kind 0 is the empty hand.
        /// </summary>
        public static string Name(StructureKind k) => k == 0 ? "Hands" : ItemKinds.Name(k);

        /// <summary>What using it means, in the button's words; null for things that are carried or stacked.</summary>
        public static string Verb(StructureKind k)
        {
            switch (Use(k))
            {
                case ItemUse.Eat: return "eat";
                case ItemUse.Drink: return "drink";
                case ItemUse.Heal: return k == StructureKind.FirstAidKit ? "use" : "take"; // a kit is used, a medicine taken
                case ItemUse.Hold: return "hold";
                // ItemInfo.Action wraps this as "Click it in the inventory to hold it, then click
                // to put it down."
                case ItemUse.Place: return "hold it, then click to put it down";
                default: return null;
            }
        }

        /// <summary>Every kind in the item range.</summary>
        public static IEnumerable<StructureKind> All()
        {
            // The item kinds are the values 16 to 127 inclusive, 112 in all.
            for (int k = 16; k < 128; k++)
                yield return (StructureKind)(byte)k;
        }
    }
}

/*
 * Turns an item kind into readable lines for a player: the effects of using it, the recipe that
 * makes it, and everything that consumes it. Effects reads the shared item data and other game
 * tables and adds one sentence per property that applies. MadeBy and UsedIn search the recipe list
 * and the hammer's building pieces. Each method only reads, so any of them can be called in any
 * order.
 */
using System.Collections.Generic;
using UnityEngine;
using Quavolio.Net;
namespace Quavolio.Client
{
    public static class ItemInfo
    {
        public static List<string> Effects(StructureKind k)
        {
            var out_ = new List<string>();
            // Anything outside the loot range has no item data to read, so it gets an empty list.
            if (!ItemKinds.IsLoot(k)) return out_;
            var d = Quavolio.Net.Items.Get(k);
            if (d.Food > 0) out_.Add($"+{d.Food:0} food");
            if (d.Water > 0) out_.Add($"+{d.Water:0} water");
            if (d.Health > 0) out_.Add($"+{d.Health:0} health");
            if (d.HealOverTime > 0) out_.Add($"+{d.HealOverTime:0} health over 10 s");
            if (d.StopsBleeding) out_.Add("Stops bleeding");
            if (d.Cures > 0) out_.Add($"Takes {d.Cures:0} off infection");
            if (d.CuresEarly) out_.Add("Clears infection, but only before the fever sets in");
            // The chance is shown as odds. A SickChance of 0.25 rounds to "1 in 4".
            if (d.SickChance > 0) out_.Add($"About a 1 in {Mathf.RoundToInt(1f / d.SickChance)} chance of food poisoning");
            if (d.Infection > 0) out_.Add($"Raises infection by {d.Infection:0}");
            if (d.LeavesBottle) out_.Add("Leaves the empty bottle or can to fill again");
            StructureKind ammo = Items.AmmoFor(k);
            if (ammo != 0) out_.Add("Fires " + ItemKinds.Name(ammo).ToLowerInvariant());
            // Kind 0 stands for bare hands, so this line only appears for a held tool that gathers
            // more wood or stone than an empty hand does.
            if (d.Use == ItemUse.Hold && (Gathering.Wood(k) > Gathering.Wood(0) || Gathering.Stone(k) > Gathering.Stone(0)))
                out_.Add($"Gets {Gathering.Wood(k)} wood from a tree and {Gathering.Stone(k)} stone from a rock each swing");
            if (k == StructureKind.Hammer) out_.Add("Builds base pieces, right click one to upgrade it");
            if (Items.IsCharge(k)) out_.Add("Hold it right by a wall or door and fire to stick it on, it goes off 10 s later");
            if (Progression.Researchable(k)) out_.Add($"Can be researched at a research bench for {Progression.ResearchScrap(k)} scrap");
            if (k == StructureKind.Torch) out_.Add("Lights about 12 m round you while it's held, burns 10 minutes");
            if (d.Places != 0) out_.Add("Put down as a " + Pieces.Name(d.Places).ToLowerInvariant());
            // Only a material that matched none of the checks above gets this generic line.
            if (out_.Count == 0 && d.Use == ItemUse.Material) out_.Add("Used to make other things");
            return out_;
        }

        /// <summary>How it is used, for someone handed it without the manual.</summary>
        public static string Action(StructureKind k) => Items.Verb(k) is string v ? "Click it in the inventory to " + v + "."
            : "It isn't used on its own.";

        /// <summary>The recipe that makes it, or null for anything that can't be made.</summary>
        public static Recipe MadeBy(StructureKind k)
        {
            // Returns the first recipe with this output, so if two recipes make the same kind,
            // only the earlier one is reported.
            foreach (Recipe r in Recipes.All) if (r.Output == k) return r;
            return null;
        }

        /// <summary>Every recipe and building piece that takes this, so you can see why you want some of it.</summary>
        public static List<string> UsedIn(StructureKind k)
        {
            var out_ = new List<string>();
            // Item1 of each input is the kind consumed. The Contains check lists a recipe once
            // even if it takes this kind in several input entries.
            foreach (Recipe r in Recipes.All)
                foreach (var part in r.Inputs)
                    if (part.Item1 == k && !out_.Contains(r.Name)) out_.Add(r.Name);
            // Building costs are checked the same way, under the piece's display name.
            foreach (StructureKind p in Pieces.HammerList)
                foreach (var part in BuildKit.Cost(p))
                    if (part.Item1 == k && !out_.Contains(Pieces.Name(p))) out_.Add(Pieces.Name(p));
            return out_;
        }
    }
}

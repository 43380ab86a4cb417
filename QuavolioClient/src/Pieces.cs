using System.Collections.Generic;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client;

using static BuildKit;

public static class Pieces
{
    /// Either kind of door.
    public static bool IsDoor(StructureKind k) => k is StructureKind.WoodDoor or StructureKind.WoodDoorOpen;

    /// Either kind of fire.
    public static bool IsCampfire(StructureKind k) => k is StructureKind.Campfire or StructureKind.CampfireLit;

    /// The wooden building pieces.
    public static bool IsWoodKit(StructureKind k) => k is
        >= StructureKind.WoodFoundation and <= StructureKind.WoodDoorOpen or StructureKind.WoodSteps;

    /// Where one placed thing stands, as draw matrices.
    public static IEnumerable<Matrix4x4> WorldBlocks(in StructureState p)
    {
        var solids = BuildKit.Solids(in p);
        var world = new List<Matrix4x4>();
        // WoodDoorOpen always takes the box path, even when it has solids, so it gets the hinge turn
        // below.
        if (solids.Count > 0 && p.Kind != StructureKind.WoodDoorOpen)
        {
            foreach (var s in solids)
                world.Add(Matrix4x4.TRS(new Vector3(s.X, (s.Y0 + s.Y1) / 2, s.Z),
                    Quaternion.Euler(0, s.Yaw * Mathf.Rad2Deg, 0), new Vector3(s.L, s.Y1 - s.Y0, s.W)));
            return world;
        }
        var q = Quaternion.Euler(0, p.Yaw * Mathf.Rad2Deg, 0);
        var o = new Vector3(p.X, p.Y, p.Z);
        if (p.Kind == StructureKind.WoodDoorOpen)
        {
            // The frame turns about its hinge jamb, not its middle.
            const float back = 0.6f;
            var hinge = o + q * new Vector3(-back, 0, 0);
            // With back 0.6, the hinge sits at local (-0.6, 0, 0). After the -90° turn, the centre
            // ends up at (-0.6, 0, 0.6) in the door's unturned frame.
            q *= Quaternion.Euler(0, -90, 0);
            o = hinge + q * new Vector3(back, 0, 0);
        }
        foreach (var (size, local) in Blocks(p.Kind))
            world.Add(Matrix4x4.TRS(o + q * local, q, size));
        return world;
    }

    /// What a piece of loot places, if anything.
    public static StructureKind ForItem(StructureKind item) =>
        ItemKinds.IsLoot(item) ? Quavolio.Net.Items.Get(item).Places : StructureKind.None;

    public static string Name(StructureKind k) => k switch
    {
        StructureKind.WoodFoundation => "Foundation",
        StructureKind.WoodSteps => "Steps",
        StructureKind.WoodWall => "Wall",
        StructureKind.WoodDoorway => "Doorway",
        StructureKind.WoodFloor => "Floor",
        StructureKind.WoodRoof => "Roof",
        StructureKind.WoodStairs => "Stairs",
        StructureKind.WoodDoor or StructureKind.WoodDoorOpen => "Door",
        StructureKind.ClaimPost => "Claim post",
        StructureKind.Campfire or StructureKind.CampfireLit => "Campfire",
        _ => ItemKinds.Name(k),
    };

    // Every piece is one box of its kit size, standing on its origin.
    private static IEnumerable<(Vector3 size, Vector3 local)> Blocks(StructureKind k)
    {
        var (l, w, h) = Size(k);
        // A kind with no kit length gets a 0.5 cube.
        if (l <= 0)
        {
            const float t = 0.5f;                       // A handheld prop, not a built part.
            h = w = l = t;
        }
        // The box is lifted by half its height so its bottom rests on the origin.
        yield return (new Vector3(l, h, w), new Vector3(0, h / 2, 0));
    }

    /// What the hammer offers, in its own order.
    public static readonly StructureKind[] HammerList =
    {
        StructureKind.WoodFoundation, StructureKind.WoodSteps, StructureKind.WoodWall, StructureKind.WoodDoorway,
        StructureKind.WoodFloor, StructureKind.WoodRoof, StructureKind.WoodStairs, StructureKind.WoodDoor,
    };
}

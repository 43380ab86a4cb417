/*
 * Decides what a loot spot can hold and where a player can take it from. LootTables gives each
 * Entry a relative weight per table and multiplies it by a tier-and-danger boost. Roll walks those
 * weights with a 0..1 roll to pick one kind, and Chance reports the same weight as a share of the
 * total. Loot.Spots turns the loot points of every building and place model into world-space
 * LootSpots, each storing its origin, yaw and room rectangle. CanReach later tests a player
 * against that room without needing the building or place arrays.
 */
using System;

namespace Quavolio.Net;

/// <summary>
/// A place's stores: tables of what can be taken, at what chance.
/// </summary>
public static class LootTables
{
    /// <summary>
    /// Tier 0, and any tier above 2, is never boosted. Tier 1 rises to 1.5 at Medium danger and 2
    /// at High; tier 2 rises to 2.5 and 5. Any other danger leaves the weight at 1, so the rare
    /// rows gain most in dangerous places.
    /// </summary>
    public static float Boost(byte tier, PlaceDanger danger) => tier switch
    {
        1 => danger switch
        {
            PlaceDanger.Medium => 1.5f,
            PlaceDanger.High => 2f,
            _ => 1f,
        },
        2 => danger switch
        {
            PlaceDanger.Medium => 2.5f,
            PlaceDanger.High => 5f,
            _ => 1f,
        },
        _ => 1f,
    };

    /// <summary>
    /// Antivirals in a Medical table at High danger weigh 5.0 × 5 = 25, against TinnedFood's
    /// unboosted 3.
    /// </summary>
    public static float Weight(in Entry e, LootTable table, PlaceDanger danger) => e.In(table) * Boost(e.Tier, danger);

    /// <summary>
    /// Recomputed over every row on each call, including once per Chance and Roll call. Every row
    /// has a positive weight in each column, so the total is never zero.
    /// </summary>
    public static float Total(LootTable table, PlaceDanger danger)
    {
        float t = 0;
        foreach (var e in All) t += Weight(e, table, danger);
        return t;
    }

    public static float Chance(StructureKind kind, LootTable table, PlaceDanger danger)
    {
        // The first row of that kind decides; a kind with no row gets 0.
        foreach (var e in All)
            if (e.Kind == kind) return Weight(e, table, danger) / Total(table, danger);
        return 0f;
    }

    /// <summary>What <paramref name="roll" /> — 0..1 — lands on.</summary>
    public static StructureKind Roll(double roll, LootTable table, PlaceDanger danger)
    {
        // Scales the roll to the total, then walks the rows subtracting each weight until pick
        // falls under one. In House at Low danger, a pick of 25 passes TinnedFood's 20, leaving 5,
        // and stops on Crisps' 8.
        double pick = roll * Total(table, danger);
        foreach (var e in All)
        {
            float w = Weight(e, table, danger);
            if (pick < w) return e.Kind;
            pick -= w;
        }
        // Reached only if pick is never below a remaining weight, as with a roll of 1 or with
        // float rounding, so the first row's kind is returned.
        return All[0].Kind;
    }

    /// <summary>Weights per table — relative, not a drop chance.</summary>
    public readonly struct Entry
    {
        public readonly StructureKind Kind;
        public readonly byte Tier;
        public readonly float House, Farm, Camp, Medical, Military;
        public Entry(StructureKind kind, byte tier, float house, float farm, float camp, float medical, float military)
            => (Kind, Tier, House, Farm, Camp, Medical, Military) = (kind, tier, house, farm, camp, medical, military);
        /// <summary>
        /// Any table not matched, House included, reads the House column.
        /// </summary>
        public float In(LootTable t) => t switch
        {
            LootTable.Farm => Farm,
            LootTable.Camp => Camp,
            LootTable.Medical => Medical,
            LootTable.Military => Military,
            _ => House,
        };
    }

    public static readonly Entry[] All =
    {
        new(StructureKind.TinnedFood, 0, 20.0f, 16.0f, 14.0f, 3.0f, 8.0f),
        new(StructureKind.Crisps, 0, 8.0f, 4.0f, 10.0f, 1.0f, 2.0f),
        new(StructureKind.Chocolate, 0, 6.0f, 3.0f, 8.0f, 2.0f, 4.0f),
        new(StructureKind.TinnedPeaches, 0, 8.0f, 8.0f, 6.0f, 1.0f, 2.0f),
        new(StructureKind.Rice, 0, 6.0f, 8.0f, 4.0f, 1.0f, 3.0f),
        new(StructureKind.Soda, 0, 8.0f, 4.0f, 12.0f, 2.0f, 3.0f),
        new(StructureKind.WaterBottle, 0, 16.0f, 12.0f, 14.0f, 6.0f, 10.0f),

        new(StructureKind.JerryCan, 1, 2.0f, 5.0f, 6.0f, 1.0f, 4.0f),
        new(StructureKind.EmptyJerryCan, 0, 1.0f, 4.0f, 4.0f, 0.5f, 2.0f),
        new(StructureKind.Bandage, 0, 12.0f, 6.0f, 8.0f, 24.0f, 8.0f),
        new(StructureKind.Painkillers, 1, 6.0f, 2.0f, 4.0f, 16.0f, 4.0f),
        new(StructureKind.Antibiotics, 1, 2.0f, 1.0f, 2.0f, 14.0f, 3.0f),
        new(StructureKind.FirstAidKit, 1, 1.0f, 1.0f, 2.0f, 10.0f, 4.0f),
        new(StructureKind.Splint, 1, 2.0f, 2.0f, 2.0f, 10.0f, 3.0f),
        new(StructureKind.Antivirals, 2, 1.2f, 0.5f, 0.8f, 5.0f, 4.0f),

        new(StructureKind.Cloth, 0, 12.0f, 10.0f, 8.0f, 6.0f, 4.0f),
        new(StructureKind.Scrap, 0, 4.0f, 6.0f, 10.0f, 2.0f, 10.0f),
        new(StructureKind.MetalFragments, 1, 2.0f, 5.0f, 6.0f, 1.0f, 6.0f),
        new(StructureKind.Gunpowder, 1, 1.0f, 1.0f, 3.0f, 0.5f, 8.0f),
        new(StructureKind.Rope, 0, 3.0f, 8.0f, 6.0f, 1.0f, 4.0f),
        new(StructureKind.Nails, 0, 4.0f, 8.0f, 5.0f, 0.5f, 3.0f),
        new(StructureKind.DuctTape, 0, 3.0f, 4.0f, 6.0f, 2.0f, 4.0f),
        new(StructureKind.MachineParts, 2, 0.3f, 0.5f, 1.0f, 0.3f, 4.0f),

        new(StructureKind.Hatchet, 1, 2.0f, 4.0f, 3.0f, 0.5f, 1.0f),
        new(StructureKind.Pickaxe, 1, 1.0f, 3.0f, 2.0f, 0.3f, 1.0f),
        new(StructureKind.FireAxe, 1, 1.5f, 3.0f, 2.0f, 0.5f, 2.0f),
        new(StructureKind.Machete, 2, 0.5f, 1.0f, 1.0f, 0.3f, 2.0f),
        new(StructureKind.Shotgun, 2, 1.0f, 3.0f, 1.0f, 0.2f, 3.0f),
        new(StructureKind.Shells, 1, 6.0f, 10.0f, 6.0f, 1.0f, 8.0f),
        new(StructureKind.Pistol, 2, 1.2f, 0.5f, 2.0f, 0.5f, 5.0f),
        new(StructureKind.PistolRounds, 1, 4.0f, 2.0f, 6.0f, 1.0f, 10.0f),
        new(StructureKind.Revolver, 2, 0.8f, 0.8f, 1.0f, 0.2f, 2.0f),
        new(StructureKind.RevolverRounds, 1, 2.0f, 2.0f, 3.0f, 0.5f, 4.0f),
        new(StructureKind.Smg, 2, 0.2f, 0.1f, 0.5f, 0.1f, 4.0f),
        new(StructureKind.AssaultRifle, 2, 0.1f, 0.05f, 0.3f, 0.05f, 4.0f),
        new(StructureKind.RifleRounds, 2, 0.5f, 0.3f, 1.0f, 0.2f, 8.0f),
        new(StructureKind.HuntingRifle, 2, 0.3f, 1.0f, 1.0f, 0.1f, 2.0f),
        new(StructureKind.HuntingRounds, 1, 1.0f, 3.0f, 3.0f, 0.3f, 3.0f),
    };
}

/// <summary>
/// Where looting reaches.
/// </summary>
public static class Loot
{
    public const float Reach = 1.6f;

    public static LootSpot[] Spots(Building[] buildings)
        => Spots(buildings, null);

    /// <summary><paramref name="places" /> can be null.</summary>
    public static LootSpot[] Spots(Building[] buildings, Place[]? places)
    {
        var spots = new System.Collections.Generic.List<LootSpot>();
        // The index i stored as Building on each spot is its position in buildings, so wherever
        // spots are used this array must keep the same order.
        for (int i = 0; i < buildings.Length; i++)
        {
            var b = buildings[i];
            var houses = BuildingShapes.Houses[b.Model];
            foreach (var (mx, my, dy) in BuildingShapes.Loot[b.Model])
            {
                // Model space first: the room is picked there and its bounds kept with the spot.
                var (x, z) = ToWorld(b, mx, my);
                // Bounds are inclusive and the first house containing the point wins. A point in
                // no house gets house 0, and CanReach will then test that house's rectangle.
                int h = HouseAt(houses, mx, my);
                spots.Add(new LootSpot
                {
                    X = x, Y = b.Y + dy, Z = z,
                    Building = i, House = (byte)h, Table = b.Table,
                    OX = b.X, OZ = b.Z, OYaw = b.Yaw,
                    R0 = houses[h].MinX, R1 = houses[h].MinY, R2 = houses[h].MaxX, R3 = houses[h].MaxY,
                });
            }
        }

        // Place spots get Building = -1 and their own Danger. Building spots keep the default
        // Danger and Place.
        if (places != null)
            for (int i = 0; i < places.Length; i++)
            {
                var p = places[i];
                var rooms = PlaceShapes.Rooms[p.Model];
                foreach (var (mx, my, dy) in PlaceShapes.Loot[p.Model])
                {
                    var (x, z) = p.ToWorld(mx, my);

                    // -1 falls in no room; the first room stands in for it.
                    int h = Math.Max(0, Outskirts.RoomAt(p.Model, mx, my));
                    spots.Add(new LootSpot
                    {
                        X = x, Y = p.Y + dy, Z = z,
                        Building = -1, Place = i, House = (byte)h, Table = p.Table, Danger = p.Danger,
                        OX = p.X, OZ = p.Z, OYaw = p.Yaw,
                        R0 = rooms[h].MinX, R1 = rooms[h].MinY, R2 = rooms[h].MaxX, R3 = rooms[h].MaxY,
                    });
                }
            }

        return spots.ToArray();
    }

    /// <summary>Inverse of <see cref="ToWorld" /> — where a world point falls in a building's
    /// own model space. Used to decide which room it is in without rebuilding the prefab.</summary>
    public static (float X, float Z) ToModel(in Building b, float x, float z) => ToModel(b.X, b.Z, b.Yaw, x, z);

    /// <summary>
    /// Undoes ToWorld: with yaw 0 and origin (10, 10), model (1, 2) maps to world (9, 8), and this
    /// returns (1, 2) again.
    /// </summary>
    static (float X, float Z) ToModel(float ox, float oz, float yaw, float x, float z)
    {
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        float dx = x - ox, dz = z - oz;
        return (-dx * c + dz * s, -dx * s - dz * c);
    }

    /// <summary>Model space to world — pitch 0 only, so two axes.</summary>
    public static (float X, float Z) ToWorld(in Building b, float mx, float my)
    {
        float c = MathF.Cos(b.Yaw), s = MathF.Sin(b.Yaw);
        // The second model axis maps onto world z. At yaw 0, both model axes point against world x
        // and z.
        return (b.X - mx * c - my * s, b.Z + mx * s - my * c);
    }

    /// <summary>
    /// Needs at least one house per model, because a point outside all of them returns index 0 and
    /// the caller reads houses[0].
    /// </summary>
    static int HouseAt((float MinX, float MinY, float MaxX, float MaxY)[] houses, float mx, float my)
    {
        for (int h = 0; h < houses.Length; h++)
            if (mx >= houses[h].MinX && mx <= houses[h].MaxX && my >= houses[h].MinY && my <= houses[h].MaxY) return h;
        return 0; // in none of them
    }

    /// <summary>
    /// The buildings array is not read; the spot carries everything the check needs.
    /// </summary>
    public static bool CanReach(Building[] buildings, in LootSpot spot, float x, float z, float y)
        => CanReach(in spot, x, z, y);

    /// <summary>
    /// Against the room's bounds in its own frame, so the prefab is never rebuilt per request.
    /// </summary>
    public static bool CanReach(in LootSpot spot, float x, float z, float y)
    {
        float dx = spot.X - x, dz = spot.Z - z;
        // Squared distances avoid a square root: a player 1 unit off on both axes gives 2, which
        // is inside 1.6² = 2.56.
        if (dx * dx + dz * dz > Reach * Reach) return false;
        // The spot may sit anywhere from 0.4 below to 2 above the player's height.
        if (spot.Y < y - 0.4f || spot.Y > y + 2f) return false;
        // The player, not the spot, is taken into the room's frame. A player who is within reach
        // but standing in the next room, through a wall, therefore fails.
        var (mx, my) = ToModel(spot.OX, spot.OZ, spot.OYaw, x, z);
        return mx >= spot.R0 && mx <= spot.R2 && my >= spot.R1 && my <= spot.R3;
    }
}

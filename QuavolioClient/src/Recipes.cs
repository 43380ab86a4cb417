using System.Collections.Generic;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client;

/// One thing a player may make, in the shape the client reads it.
public sealed class Recipe
{
    public byte Id;
    public string Name;
    public StructureKind Output;
    public int Count = 1;
    public (StructureKind Item, int Count)[] Inputs = System.Array.Empty<(StructureKind, int)>();
    public float Seconds;
    public bool NeedsFire;
    public byte Bench;
    public bool Blueprint;

    /// The same definition the server validates against, in its own shape.
    public Net.Recipe Shared;

    public bool CanAfford(GameClient c)
    {
        // A recipe with no inputs is always affordable.
        foreach (var (item, n) in Inputs) if (c.Count(item) < n) return false;
        return true;
    }

    public string Cost()
    {
        var parts = new List<string>();
        // With no inputs this returns an empty string.
        foreach (var (item, n) in Inputs) parts.Add($"{n} {ItemKinds.Name(item).ToLowerInvariant()}");
        return string.Join(", ", parts);
    }
}

/// The recipes the client knows: the shared recipes by id, plus each building
/// piece as a recipe of its kit cost, so the client panel and the server read
/// the same tables.
public static class Recipes
{
    private static List<Recipe> _all;
    /// <summary>
    /// Built on first read and kept from then on.
    /// </summary>
    public static IReadOnlyList<Recipe> All => _all ?? (_all = Load());

    public static Recipe Get(byte id)
    {
        // This returns the first recipe with that id, or null. Piece recipes are not in All, so
        // they are never returned here.
        foreach (var r in All) if (r.Id == id) return r;
        return null;
    }

    /// What a building piece costs, as a recipe; null for anything that is not
    /// a piece or for a piece that costs nothing.
    public static Recipe CostOf(StructureKind piece)
    {
        if (!BuildKit.IsPiece(piece)) return null;
        return PieceCost(piece);
    }

    private static List<Recipe> Load()
    {
        var list = new List<Recipe>();
        foreach (var r in Net.Recipes.All)
            list.Add(new Recipe
            {
                Id = r.Id, Name = r.Name, Output = r.Makes, Count = r.Count,
                Inputs = r.Takes, Seconds = r.Seconds, NeedsFire = r.NeedsFire,
                Bench = r.Bench, Blueprint = r.Blueprint, Shared = r,
            });
        return list;
    }

    private static readonly Dictionary<StructureKind, Recipe> _pieces = new();

    private static Recipe PieceCost(StructureKind piece)
    {
        // A cached null is returned as well, so a piece that costs nothing is only worked out
        // once.
        if (_pieces.TryGetValue(piece, out var r)) return r;
        var cost = BuildKit.Cost(piece);
        // Piece recipes keep Id 0, a Count of 1 and no Shared recipe.
        _pieces[piece] = r = cost.Length == 0 ? null : new Recipe
        {
            Name = Pieces.Name(piece), Output = piece, Inputs = cost,
        };
        return r;
    }
}

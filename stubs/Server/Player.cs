// Stand-in for the game's server: what it keeps per player, per entity and per cell.
using System;
using System.Collections.Generic;
using System.Net;
using Quavolio.Net;

namespace Quavolio.Server;

/// <summary>A body in the world: a player's, a zombie's or an animal's.</summary>
sealed class Entity
{
    public uint Id;
    public EntityKind Kind;
    /// <summary>The held item for a player, the ZombieType or the AnimalSpecies otherwise.</summary>
    public byte Type;
    public float X, Y, Z, Yaw, VX, VZ;
    /// <summary>The camera's pitch, radians down, a player's as its last input gave it.</summary>
    public float Pitch;
    public float Health = 100;
    /// <summary>The player this body belongs to, or null for a zombie or animal.</summary>
    public Player Owner;
    public float NextStrike, TurnAt, FleeUntil, DiedAt;
    public bool Moving;
}

/// <summary>One connected client and everything the server keeps about its survivor.</summary>
sealed class Player
{
    public EndPoint End;
    public uint Nonce;
    public Guid Account;
    public string Name;
    public Entity Body;
    public bool Spawned;
    public bool Alive => Body.Health > 0;
    public float LastHeard;
    public ushort LastSeq;
    public bool HaveSeq;
    public InputButtons Prev;
    public float NextFire, NextUse;
    public float CalmUntil;         // -kit: no zombies come for this player before then

    /// <summary>Counts by kind - 16, the layout Recipes and Progression use.</summary>
    public readonly ushort[] Inv = new ushort[ItemKinds.LootCount];
    public float Food, Water, Infection, HealLeft, SickUntil, NextCough;
    public VitalFlags Flags;

    public StructureKind Held;
    public readonly Dictionary<StructureKind, int> Rounds = new();
    public float ReloadAt;

    public readonly List<Recipe> Queue = new();
    public float CraftLeft;
    public readonly HashSet<StructureKind> Blueprints = new();
    public int BenchKnown;

    /// <summary>The newest version of each cell the client has acked, and when each was last sent.</summary>
    public readonly Dictionary<int, uint> Acked = new();
    public readonly Dictionary<int, float> SentAt = new();

    public bool InvDirty, VitalsDirty, WeaponDirty, CraftDirty, BlueprintsDirty;

    public int Count(StructureKind k) => ItemKinds.IsLoot(k) ? Inv[(byte)k - 16] : 0;
}

/// <summary>A 64 m cell's structures, its version and which ids each version touched.</summary>
sealed class Cell
{
    public uint Version;
    public readonly List<StructureState> Items = new();
    public readonly List<(uint Version, uint Id)> Log = new();
}

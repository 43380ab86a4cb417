// Stand-in for the game's server: what a player's input and requests do, by the library's rules.
using System;
using System.Collections.Generic;
using Quavolio.Net;

namespace Quavolio.Server;

public sealed partial class Server
{
    const float StartFood = 80f, StartWater = 80f;
    const float FoodPerSecond = 100f / 3600f, WaterPerSecond = 100f / 2400f;
    const float StarveDamage = 1f, BleedDamage = 0.5f, NaturalHeal = 0.1f;
    const float HealOverTimePerSecond = 100f / Items.HealOverTimeSeconds / 4f;
    const float MeleeReach = 2f, MeleeEvery = 0.6f, UseEvery = 0.5f, GunRange = 100f, ReloadSeconds = 2f;
    const float DoorReach = 2f, FireReach = 2f, PostReach = 3f, BagReach = 2f, BushReach = 2.2f;
    const int WoodPerLoad = 5;
    const float FireBurnSeconds = 300f;

    readonly Dictionary<int, (float Left, float At)> _woodLeft = new(), _stoneLeft = new(), _herbsLeft = new();
    readonly Dictionary<uint, ushort[]> _bags = new();
    readonly Dictionary<uint, List<uint>> _claims = new();          // post id -> entity ids on its list
    readonly Dictionary<uint, float> _burnsUntil = new();
    readonly Dictionary<uint, float> _health = new();              // built piece id -> health left
    readonly List<(float At, StructureState Set)> _fuses = new();   // set charges and when each goes off

    // Magazine, ammunition, damage, seconds between shots and sound of each gun.
    static (int Mag, StructureKind Ammo, float Damage, float Every, SoundKind Sound) Gun(StructureKind k) => k switch
    {
        StructureKind.Shotgun => (2, StructureKind.Shells, 60, 0.8f, SoundKind.GunshotShotgun),
        StructureKind.Pistol => (8, StructureKind.PistolRounds, 25, 0.3f, SoundKind.GunshotPistol),
        StructureKind.Revolver => (6, StructureKind.RevolverRounds, 40, 0.5f, SoundKind.GunshotRevolver),
        StructureKind.Smg => (25, StructureKind.PistolRounds, 20, 0.1f, SoundKind.GunshotSmg),
        StructureKind.AssaultRifle => (30, StructureKind.RifleRounds, 30, 0.12f, SoundKind.GunshotAssault),
        StructureKind.HuntingRifle => (5, StructureKind.HuntingRounds, 80, 1.2f, SoundKind.GunshotRifle),
        _ => (0, 0, 0, 0, SoundKind.None),
    };

    static float MeleeDamage(StructureKind k) => k switch
    {
        StructureKind.FireAxe or StructureKind.Machete => 30,
        StructureKind.Hatchet or StructureKind.Pickaxe => 20,
        StructureKind.Hammer or StructureKind.Torch => 10,
        _ => 5,
    };

    // ----- input -----

    void Input(Player p, ref PacketReader r)
    {
        var msg = InputMessage.Read(ref r);
        if (!r.Ok || p.HaveSeq && (short)(msg.Seq - p.LastSeq) <= 0) return;
        p.LastSeq = msg.Seq;
        p.HaveSeq = true;
        if (!p.Spawned || !p.Alive) { p.Prev = msg.Buttons; return; }
        // The client limited the input already; these repeat only what stays the same if done
        // twice, never Injury.Limit's halving.
        bool leg = (p.Flags & VitalFlags.BrokenLeg) != 0;
        if (leg || !Infection.CanSprint(Infection.Stage(p.Infection))) msg.Buttons &= ~InputButtons.Sprint;
        if (leg) { msg.MoveX = (sbyte)Math.Clamp((int)msg.MoveX, -64, 64); msg.MoveZ = (sbyte)Math.Clamp((int)msg.MoveZ, -64, 64); }
        var b = p.Body;
        Movement.Step(ref b.X, ref b.Z, ref b.Y, out b.VX, out b.VZ, in msg, Protocol.TickSeconds, _land);
        b.Yaw = msg.Yaw;
        b.Pitch = msg.Pitch;

        var pressed = msg.Buttons & ~p.Prev;
        p.Prev = msg.Buttons;
        if ((msg.Buttons & InputButtons.Fire) != 0 && _now >= p.NextFire) Fire(p);
        if ((msg.Buttons & InputButtons.Use) != 0 && _now >= p.NextUse) { p.NextUse = _now + UseEvery; Use(p); }
        if ((pressed & InputButtons.Reload) != 0) Reload(p);
    }

    void StepPlayer(Player p, float dt)
    {
        if (p.Queue.Count > 0 && (p.CraftLeft -= dt) <= 0)
        {
            var done = p.Queue[0];
            p.Queue.RemoveAt(0);
            Recipes.Add(p.Inv, done.Makes, done.Count);
            if (p.Queue.Count > 0) p.CraftLeft = p.Queue[0].Seconds;
            p.InvDirty = p.CraftDirty = true;
        }
        if (p.ReloadAt > 0 && _now >= p.ReloadAt)
        {
            var g = Gun(p.Held);
            p.Rounds.TryGetValue(p.Held, out int rounds);
            int n = Math.Min(g.Mag - rounds, p.Count(g.Ammo));
            p.Inv[(byte)g.Ammo - 16] -= (ushort)n;
            p.Rounds[p.Held] = rounds + n;
            p.ReloadAt = 0;
            p.InvDirty = p.WeaponDirty = true;
        }
    }

    /// <summary>Once a second: hunger, thirst, bleeding, healing, infection, coughs and the bench the player knows.</summary>
    void Second(Player p)
    {
        var b = p.Body;
        p.Food = MathF.Max(0, p.Food - FoodPerSecond);
        p.Water = MathF.Max(0, p.Water - WaterPerSecond);
        float hurt = (p.Food <= 0 ? StarveDamage : 0) + (p.Water <= 0 ? StarveDamage : 0) + ((p.Flags & VitalFlags.Bleeding) != 0 ? BleedDamage : 0);
        float heal = MathF.Min(p.HealLeft, HealOverTimePerSecond);
        p.HealLeft -= heal;
        p.Infection = p.Infection >= Infection.TakesHold ? MathF.Min(Infection.Max, p.Infection + Infection.GrowPerSecond)
            : MathF.Max(0, p.Infection - Infection.FadePerSecond);
        int stage = Infection.Stage(p.Infection);
        if (p.Food > 0 && p.Water > 0 && (p.Flags & VitalFlags.Bleeding) == 0 && Infection.Heals(stage)) heal += NaturalHeal;
        b.Health = MathF.Min(Items.MaxVital, b.Health + heal);
        p.VitalsDirty = true;
        if ((stage >= 1 || p.SickUntil > _now) && _now >= p.NextCough)
        {
            p.NextCough = _now + Infection.CoughEveryMin + (float)_rng.NextDouble() * (Infection.CoughEveryMax - Infection.CoughEveryMin);
            Cough(p);
        }
        int bench = Progression.WorkbenchNear(Near(b.X, b.Z), b.X, b.Y, b.Z);
        if (bench > p.BenchKnown) { p.BenchKnown = bench; p.BlueprintsDirty = true; }
        if (hurt > 0) Hurt(p, hurt, false);
    }

    void Hurt(Player p, float amount, bool hit = true)
    {
        if (!p.Alive) return;
        p.Body.Health = MathF.Max(0, p.Body.Health - amount);
        p.VitalsDirty = true;
        if (hit) SendHit(p, HitWhat.YouWereHit, amount);
        if (!p.Alive) Die(p);
    }

    /// <summary>Health 0 in the snapshots; everything carried goes into a bag where the body fell.</summary>
    void Die(Player p)
    {
        var b = p.Body;
        foreach (var r in p.Queue) Recipes.Refund(p.Inv, r);
        p.Queue.Clear();
        var bag = (ushort[])p.Inv.Clone();
        if (Array.Exists(bag, n => n > 0))
            _bags[Add(new StructureState { Kind = StructureKind.Bag, X = b.X, Y = b.Y, Z = b.Z, Yaw = b.Yaw }).Id] = bag;
        Array.Clear(p.Inv);
        p.Held = 0;
        b.Type = 0;
        p.Rounds.Clear();
        p.ReloadAt = 0;
        p.InvDirty = p.WeaponDirty = p.CraftDirty = p.VitalsDirty = true;
        Console.WriteLine($"{p.Name} (entity {b.Id}) died");
    }

    void Give(Player p, StructureKind k, int n)
    {
        Recipes.Add(p.Inv, k, n);
        p.InvDirty = true;
    }

    // ----- Fire: shoot, strike or gather -----

    void Fire(Player p)
    {
        var b = p.Body;
        var gun = Gun(p.Held);
        if (gun.Mag > 0)
        {
            p.Rounds.TryGetValue(p.Held, out int rounds);
            p.NextFire = _now + gun.Every;
            if (p.ReloadAt > 0 || rounds == 0) return;
            p.Rounds[p.Held] = rounds - 1;
            p.WeaponDirty = true;
            Sound(gun.Sound, b.X, b.Y, b.Z, b.Id);
            if (Aimed(b, GunRange, 0.6f) is { } shot) Damage(p, shot, gun.Damage);
            return;
        }
        p.NextFire = _now + MeleeEvery;
        if (p.Held is StructureKind.CrudeCharge or StructureKind.StrongCharge) { StickCharge(p); return; }
        if (Aimed(b, MeleeReach, 1f) is { } struck)
        {
            Sound(SoundKind.MeleeHit, struck.X, struck.Y, struck.Z, b.Id);
            Damage(p, struck, MeleeDamage(p.Held));
            return;
        }
        float sx = MathF.Sin(b.Yaw), sz = MathF.Cos(b.Yaw);
        // A tree whose trunk is in reach and in front, else a rock along the view.
        int tree = -1;
        float best = float.MaxValue;
        foreach (int i in Nodes(_treeGrid, b.X, b.Z))
        {
            var t = _world.Trees[i];
            float dx = t.X - b.X, dz = t.Z - b.Z, d = MathF.Sqrt(dx * dx + dz * dz);
            if (d - t.TrunkRadius > Gathering.Reach || (dx * sx + dz * sz) < 0.5f * d - t.TrunkRadius || d >= best) continue;
            best = d;
            tree = i;
        }
        if (tree >= 0) { Gather(p, _woodLeft, tree, Gathering.WoodPerTree, Gathering.Wood(p.Held), StructureKind.Wood); return; }
        for (float d = 0.5f; d <= Gathering.Reach && _land.Obstacles != null; d += 0.4f)
        {
            int rock = _land.Obstacles.RockAt(b.X + sx * d, b.Z + sz * d, b.Y);
            if (rock >= 0) { Gather(p, _stoneLeft, rock, Gathering.StonePerRock, Gathering.Stone(p.Held), StructureKind.Stone); return; }
        }
        uint piece = _land.Obstacles?.PieceOnLine(b.X, b.Y + 1.5f, b.Z, b.X + sx * MeleeReach, b.Y + 1.5f, b.Z + sz * MeleeReach, out _) ?? 0;
        if (piece != 0) Sound(SoundKind.MeleeHitPiece, b.X + sx, b.Y, b.Z + sz, b.Id);
    }

    /// <summary>Sticks the held charge on the piece along the view within reach, where the view meets it.</summary>
    void StickCharge(Player p)
    {
        var b = p.Body;
        float eye = b.Y + 1.65f, level = MathF.Cos(b.Pitch), r = Progression.ChargeReach;
        float dx = MathF.Sin(b.Yaw) * level, dy = -MathF.Sin(b.Pitch), dz = MathF.Cos(b.Yaw) * level;
        float along = 0;
        uint piece = _land.Obstacles?.PieceOnLine(b.X, eye, b.Z, b.X + dx * r, eye + dy * r, b.Z + dz * r, out along) ?? 0;
        if (piece == 0) return;
        p.Inv[(byte)p.Held - 16]--;
        var set = Add(new StructureState { Kind = Progression.ChargeSet(p.Held), X = b.X + dx * along, Y = eye + dy * along, Z = b.Z + dz * along, Yaw = b.Yaw });
        _fuses.Add((_now + Progression.FuseSeconds, set));
        if (p.Count(p.Held) == 0) { p.Held = 0; b.Type = 0; p.WeaponDirty = true; }
        p.InvDirty = true;
    }

    /// <summary>Charges whose fuse has burnt go off: each piece in the blast loses the charge's damage for its tier and
    /// comes down at 0, and each body in it takes the blast's damage.</summary>
    void Blasts()
    {
        for (int i = _fuses.Count - 1; i >= 0; i--)
        {
            var (at, set) = _fuses[i];
            if (_now < at) continue;
            _fuses.RemoveAt(i);
            Remove(set);
            var (damage, radius) = Progression.ChargeBlast(set.Kind);
            foreach (var s in new List<StructureState>(Around(set.X, set.Z)))
            {
                if (!_health.TryGetValue(s.Id, out float left) || Far(s.X, s.Y, s.Z)) continue;
                _health[s.Id] = left -= Progression.ChargeDamage(set.Kind, s.Kind, s.Tier);
                if (left > 0) continue;
                _health.Remove(s.Id);
                Remove(s);
            }
            foreach (var e in _entities.Values)
            {
                if (e.Health <= 0 || Far(e.X, e.Y, e.Z)) continue;
                if (e.Owner != null) Hurt(e.Owner, damage);
                else if ((e.Health = MathF.Max(0, e.Health - damage)) <= 0) e.DiedAt = _now;
            }
            Sound(SoundKind.Explosion, set.X, set.Y, set.Z, 0);
            bool Far(float x, float y, float z) => (x - set.X) * (x - set.X) + (y - set.Y) * (y - set.Y) + (z - set.Z) * (z - set.Z) > radius * radius;
        }
    }

    /// <summary>Takes up to <paramref name="want"/> off a node, which comes back whole once it has had time to regrow.</summary>
    void Gather(Player p, Dictionary<int, (float Left, float At)> nodes, int i, float full, int want, StructureKind gives)
    {
        if (!nodes.TryGetValue(i, out var node) || _now - node.At >= Gathering.RegrowSeconds) node = (full, _now);
        int n = (int)MathF.Min(want, node.Left);
        nodes[i] = (node.Left - n, node.At);
        SendHit(p, HitWhat.YouGathered, n);
        if (n > 0) Give(p, gives, n);
    }

    /// <summary>The nearest live body in front of <paramref name="from"/> within range, within a half-width of the line.</summary>
    Entity Aimed(Entity from, float range, float halfWidth)
    {
        float sx = MathF.Sin(from.Yaw), sz = MathF.Cos(from.Yaw);
        Entity hit = null;
        float best = range;
        foreach (var e in _entities.Values)
        {
            if (e == from || e.Health <= 0 || MathF.Abs(e.Y - from.Y) > 2f) continue;
            float dx = e.X - from.X, dz = e.Z - from.Z, along = dx * sx + dz * sz;
            if (along < 0 || along > best || MathF.Abs(dx * sz - dz * sx) > halfWidth) continue;
            best = along;
            hit = e;
        }
        return hit;
    }

    void Damage(Player by, Entity e, float amount)
    {
        if (e.Owner != null) { Hurt(e.Owner, amount); SendHit(by, e.Owner.Alive ? HitWhat.YouHit : HitWhat.YouKilled, amount); return; }
        e.Health = MathF.Max(0, e.Health - amount);
        SendHit(by, e.Health > 0 ? HitWhat.YouHit : HitWhat.YouKilled, amount);
        if (e.Health <= 0) e.DiedAt = _now;
        else if (e.Kind == EntityKind.Animal) { e.FleeUntil = _now + 5f; e.Yaw = MathF.Atan2(e.X - by.Body.X, e.Z - by.Body.Z); }
    }

    void Reload(Player p)
    {
        var g = Gun(p.Held);
        p.Rounds.TryGetValue(p.Held, out int rounds);
        if (g.Mag == 0 || p.ReloadAt > 0 || rounds >= g.Mag || p.Count(g.Ammo) == 0) return;
        p.ReloadAt = _now + ReloadSeconds;
        p.WeaponDirty = true;
    }

    // ----- Use: in the client's order of what is offered -----

    void Use(Player p)
    {
        var b = p.Body;
        float sx = MathF.Sin(b.Yaw), sz = MathF.Cos(b.Yaw);
        float Dist(float x, float z) => MathF.Sqrt((x - b.X) * (x - b.X) + (z - b.Z) * (z - b.Z));
        // Distance plus up to 1 m for facing away, as the client scores what it offers.
        float Score(float x, float z) => Dist(x, z) + (1f - ((x - b.X) * sx + (z - b.Z) * sz) / MathF.Max(Dist(x, z), 0.01f)) * 0.5f;

        // A carcass to butcher.
        foreach (var e in _entities.Values)
            if (e.Kind == EntityKind.Animal && e.Health <= 0 && MathF.Abs(e.Y - b.Y) <= 1.5f && Dist(e.X, e.Z) <= BagReach)
            {
                var (meat, hide) = Items.Butchered((AnimalSpecies)e.Type);
                if (meat > 0) Give(p, StructureKind.RawMeat, meat);
                if (hide > 0) Give(p, StructureKind.AnimalHide, hide);
                _entities.Remove(e.Id);
                return;
            }

        var around = new List<StructureState>(Around(b.X, b.Z));
        // A bag, then loot in reach of its spot, best scored first.
        foreach (var s in around)
            if (s.Kind == StructureKind.Bag && MathF.Abs(s.Y - b.Y) <= 1.5f && Dist(s.X, s.Z) <= BagReach && _bags.Remove(s.Id, out var held))
            {
                for (int i = 0; i < held.Length; i++) if (held[i] > 0) Recipes.Add(p.Inv, (StructureKind)(i + 16), held[i]);
                p.InvDirty = true;
                Remove(s);
                return;
            }
        StructureState? loot = null;
        float best = float.MaxValue;
        foreach (var s in around)
        {
            if (!_lootSpotOf.TryGetValue(s.Id, out int spot) || !Loot.CanReach(_spots[spot], b.X, b.Z, b.Y)) continue;
            float score = Score(s.X, s.Z);
            if (score < best) { best = score; loot = s; }
        }
        if (loot is { } got)
        {
            _refills.Add((_now + LootRefillSeconds, _lootSpotOf[got.Id]));
            _lootSpotOf.Remove(got.Id);
            Remove(got);
            Give(p, got.Kind, 1);
            return;
        }

        // A door to open or shut, or a fire to light or feed.
        StructureState? piece = null;
        best = float.MaxValue;
        foreach (var s in around)
        {
            bool door = s.Kind is StructureKind.WoodDoor or StructureKind.WoodDoorOpen, fire = s.Kind is StructureKind.Campfire or StructureKind.CampfireLit;
            if (!door && !fire || MathF.Abs(s.Y - b.Y) > 1.6f) continue;
            float score = Score(s.X, s.Z);
            if (Dist(s.X, s.Z) <= (door ? DoorReach : FireReach) && score < best) { best = score; piece = s; }
        }
        if (piece is { } it)
        {
            if (it.Kind is StructureKind.WoodDoor or StructureKind.WoodDoorOpen)
                it.Kind = it.Kind == StructureKind.WoodDoor ? StructureKind.WoodDoorOpen : StructureKind.WoodDoor;
            else
            {
                if (p.Count(StructureKind.Wood) < WoodPerLoad) return;
                p.Inv[(byte)StructureKind.Wood - 16] -= WoodPerLoad;
                p.InvDirty = true;
                _burnsUntil[it.Id] = MathF.Max(_burnsUntil.GetValueOrDefault(it.Id, _now), _now) + FireBurnSeconds;
                if (it.Kind == StructureKind.CampfireLit) return;
                it.Kind = StructureKind.CampfireLit;
            }
            Replace(it);
            return;
        }

        // Herbs off a bush, then water.
        var scatter = _world.Moor?.Scatter;
        foreach (int i in Nodes(_bushGrid, b.X, b.Z))
        {
            var s = scatter[i];
            if (MathF.Abs(s.Y - b.Y) > 1.5f || Dist(s.X, s.Z) - s.Radius > BushReach) continue;
            Gather(p, _herbsLeft, i, Gathering.HerbsPerBush, 1, StructureKind.Herbs);
            return;
        }
        if (!FreshWater.InReach(_land, b.X, b.Z, b.Yaw)) return;
        // Full as the client is sent it, which rounds up, so a prompt to fill a bottle fills one.
        if (VitalsMessage.ToWire(p.Water) < Items.MaxVital) { p.Water = MathF.Min(Items.MaxVital, p.Water + FreshWater.DrinkWater); p.VitalsDirty = true; }
        else if (p.Count(StructureKind.EmptyBottle) > 0) Swap(p, StructureKind.EmptyBottle, StructureKind.DirtyWater);
        else if (p.Count(StructureKind.EmptyJerryCan) > 0) Swap(p, StructureKind.EmptyJerryCan, StructureKind.DirtyJerryCan);
    }

    void Swap(Player p, StructureKind from, StructureKind to)
    {
        p.Inv[(byte)from - 16]--;
        Give(p, to, 1);
    }

    /// <summary>Lit fires whose wood has run out go back to unlit.</summary>
    void BurnDown()
    {
        foreach (var (id, until) in new List<KeyValuePair<uint, float>>(_burnsUntil))
        {
            if (_now < until) continue;
            _burnsUntil.Remove(id);
            foreach (var c in _cells.Values)
            {
                int i = c.Items.FindIndex(s => s.Id == id);
                if (i < 0) continue;
                var fire = c.Items[i];
                fire.Kind = StructureKind.Campfire;
                Replace(fire);
                break;
            }
        }
    }

    // ----- requests -----

    void UseItem(Player p, StructureKind k)
    {
        if (!p.Alive || !ItemKinds.IsLoot(k) || p.Count(k) == 0) return;
        var d = Items.Get(k);
        if (!d.Usable) return;
        p.Inv[(byte)k - 16]--;
        p.Food = MathF.Min(Items.MaxVital, p.Food + d.Food);
        p.Water = MathF.Min(Items.MaxVital, p.Water + d.Water);
        p.Body.Health = MathF.Min(Items.MaxVital, p.Body.Health + d.Health);
        p.HealLeft += d.HealOverTime;
        if (d.StopsBleeding) p.Flags &= ~VitalFlags.Bleeding;
        if (d.FixesLeg) p.Flags &= ~VitalFlags.BrokenLeg;
        p.Infection = Math.Clamp(p.Infection + d.Infection - d.Cures, 0, Infection.Max);
        if (d.CuresEarly && Infection.Stage(p.Infection) <= 1) p.Infection = 0;
        if (d.SickChance > 0 && _rng.NextDouble() < d.SickChance)
        {
            p.SickUntil = _now + Items.SickSeconds;
            p.Water = MathF.Max(0, p.Water - Items.SickWaterLoss);
        }
        if (d.LeavesBottle) Recipes.Add(p.Inv, d.Leaves, 1);
        p.InvDirty = p.VitalsDirty = true;
    }

    void Equip(Player p, StructureKind k)
    {
        var use = Items.Get(k).Use;
        if (k == 0 || p.Alive && p.Count(k) > 0 && use is ItemUse.Hold or ItemUse.Place)
        {
            p.Held = k;
            p.Body.Type = (byte)k;
            p.ReloadAt = 0;
        }
        p.WeaponDirty = true;
    }

    void Craft(Player p, byte id)
    {
        if (id == 0)
        {
            foreach (var q in p.Queue) Recipes.Refund(p.Inv, q);
            p.Queue.Clear();
            p.InvDirty = p.CraftDirty = true;
            return;
        }
        var b = p.Body;
        if (!p.Alive || !Recipes.TryGet(id, out var r) || !Recipes.CanAfford(p.Inv, r) || p.Queue.Count >= Recipes.MaxQueue) return;
        var near = Near(b.X, b.Z);
        if (r.NeedsFire && !near.Exists(s => s.Kind == StructureKind.CampfireLit
            && (s.X - b.X) * (s.X - b.X) + (s.Y - b.Y) * (s.Y - b.Y) + (s.Z - b.Z) * (s.Z - b.Z) <= Recipes.FireReach * Recipes.FireReach)) return;
        if (Progression.CanCraft(r, Progression.WorkbenchNear(near, b.X, b.Y, b.Z), p.BenchKnown, p.Blueprints) != null) return;
        Recipes.Take(p.Inv, r);
        if (p.Queue.Count == 0) p.CraftLeft = r.Seconds;
        p.Queue.Add(r);
        p.InvDirty = p.CraftDirty = true;
    }

    void Place(Player p, StructureKind kind, ushort x, ushort z, ushort y, byte yaw, bool ok)
    {
        var b = p.Body;
        if (!ok || !p.Alive || !BuildKit.Placeable(kind) || p.Held != BuildKit.PlacedWith(kind)) return;
        foreach (var (item, n) in BuildKit.Cost(kind)) if (p.Count(item) < n) return;
        var near = Near(Quant.Pos(x), Quant.Pos(z));
        // The client sent an already snapped point, so snapping again lands on the same spot.
        var piece = BuildKit.Snap(kind, Quant.Pos(x), Quant.Height(y), Quant.Pos(z), Quant.Yaw8(yaw), near, _land);
        if ((piece.X - b.X) * (piece.X - b.X) + (piece.Z - b.Z) * (piece.Z - b.Z) > BuildKit.PlaceReach * BuildKit.PlaceReach) return;
        string why = BuildKit.Check(piece, near, _land, post => OnList(post, p));
        if (why != null) { Console.WriteLine($"{p.Name}: {ItemKinds.Name(kind)} refused: {why}"); return; }
        foreach (var (item, n) in BuildKit.Cost(kind)) p.Inv[(byte)item - 16] -= (ushort)n;
        var placed = Add(piece);
        _health[placed.Id] = Progression.MaxHealth(placed.Kind, placed.Tier);
        if (kind == StructureKind.ClaimPost) _claims[placed.Id] = [b.Id];
        if (p.Count(p.Held) == 0) { p.Held = 0; b.Type = 0; p.WeaponDirty = true; }
        p.InvDirty = true;
    }

    bool OnList(uint post, Player p) => _claims.TryGetValue(post, out var list) && list.Contains(p.Body.Id);

    void Claim(Player p, ClaimAction action, uint post, bool ok)
    {
        if (!ok || !_claims.TryGetValue(post, out var list)) return;
        var b = p.Body;
        var at = Near(b.X, b.Z).Find(s => s.Id == post);
        bool inReach = at.Id == post && (at.X - b.X) * (at.X - b.X) + (at.Z - b.Z) * (at.Z - b.Z) <= PostReach * PostReach;
        if (action == ClaimAction.Authorise && inReach && !list.Contains(b.Id)) list.Add(b.Id);
        else if (action == ClaimAction.Leave) list.Remove(b.Id);
        else if (action == ClaimAction.Clear && list.Contains(b.Id)) list.Clear();

        var w = new PacketWriter(_out);
        w.Header(PacketType.Claim);
        w.U32(post);
        w.U8((byte)list.Count);
        w.U8((byte)(list.Contains(b.Id) ? 1 : 0));
        w.U16((ushort)BuildKit.ClaimRadius);
        var names = new List<string>();
        foreach (var id in list) if (_entities.TryGetValue(id, out var e) && e.Owner != null) names.Add(e.Owner.Name);
        w.U8((byte)names.Count);
        foreach (var name in names) PlayerNames.Write(ref w, name);
        Send(p, w.Written);
    }

    void Research(Player p, StructureKind item)
    {
        var b = p.Body;
        if (!p.Alive || Progression.CanResearch(item, p.Inv, Progression.ResearchBenchNear(Near(b.X, b.Z), b.X, b.Y, b.Z), p.Blueprints) != null) return;
        p.Inv[(byte)item - 16]--;
        p.Inv[(byte)StructureKind.Scrap - 16] -= (ushort)Progression.ResearchScrap(item);
        p.Blueprints.Add(item);
        p.InvDirty = p.BlueprintsDirty = true;
    }

    void Upgrade(Player p, uint id, BuildTier to, bool ok)
    {
        var b = p.Body;
        var near = Near(b.X, b.Z);
        int i = near.FindIndex(s => s.Id == id);
        if (!ok || !p.Alive || i < 0 || p.Held != StructureKind.Hammer) return;
        var piece = near[i];
        if ((piece.X - b.X) * (piece.X - b.X) + (piece.Z - b.Z) * (piece.Z - b.Z) > BuildKit.PlaceReach * BuildKit.PlaceReach) return;
        // Nobody upgrades inside someone else's claim.
        foreach (var s in near)
            if (s.Kind == StructureKind.ClaimPost && !OnList(s.Id, p)
                && (s.X - piece.X) * (s.X - piece.X) + (s.Z - piece.Z) * (s.Z - piece.Z) < BuildKit.ClaimBuildBlock * BuildKit.ClaimBuildBlock) return;
        if (Progression.CanUpgrade(piece, to, p.BenchKnown, p.Inv) != null) return;
        foreach (var (item, n) in Progression.UpgradeCost(piece.Kind, to)) p.Inv[(byte)item - 16] -= (ushort)n;
        piece.Tier = to;
        Replace(piece);
        _health[piece.Id] = Progression.MaxHealth(piece.Kind, to);
        p.InvDirty = true;
    }
}

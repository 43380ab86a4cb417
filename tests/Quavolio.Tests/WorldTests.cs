using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavolio.Net;
using Xunit;

namespace Quavolio.Tests;

public class WorldTests
{
    // A world takes seconds to build, so each is built once for the class, all three at once.
    static readonly Task<WorldFile> One = Task.Run(() => WorldFile.Build(1)),
        OneAgain = Task.Run(() => WorldFile.Build(1)), Two = Task.Run(() => WorldFile.Build(2));

    [Fact]
    public async Task SeedDecidesTheWorld()
    {
        var one = await One;
        Assert.Equal(one.Check, (await OneAgain).Check);
        Assert.NotEqual(one.Check, (await Two).Check);
    }

    [Fact]
    public async Task WrittenWorldReadsBackForItsOwnSeedOnly()
    {
        var one = await One;
        var file = new MemoryStream();
        one.Write(file);
        file.Position = 0;
        var back = WorldFile.Read(file, 1, out var why);
        Assert.Null(why);
        Assert.Equal(one.Check, back.Check);

        file.Position = 0;
        Assert.Null(WorldFile.Read(file, 2, out why));
        Assert.Equal("for seed 1", why);
    }

    [Fact]
    public async Task PlayerLandsOnTheGroundAndStopsAtAWall()
    {
        var world = await One;
        var land = world.Land;
        // Walk at a building's back wall from 3 m out, where nothing else is in the way.
        foreach (var b in world.Buildings)
        {
            float depth = b.Size.W / 2;
            var (x, z) = Loot.ToWorld(in b, 0, depth + 3);
            var (wx, wz) = Loot.ToWorld(in b, 0, depth);
            bool clear = true;
            for (float t = 0; t <= 1; t += 0.1f)
                clear &= land.Walkable(x + (wx - x) * t * 0.8f, z + (wz - z) * t * 0.8f, land.Height(x, z));
            if (!clear) continue;

            // Dropped from 3 m up, the body falls and comes to rest on the ground.
            float y = land.Height(x, z) + 3;
            var still = new InputMessage();
            for (int i = 0; i < 20; i++) Movement.Step(ref x, ref z, ref y, out _, out _, in still, 0.05f, land);
            Assert.Equal(land.Support(x, z, y), y);
            Assert.Equal(land.Height(x, z), y, 1);

            // Three seconds of walking straight at the middle would carry it 15 m, through the
            // building; the wall holds it outside.
            var walk = new InputMessage { MoveZ = 127, Yaw = MathF.Atan2(b.X - x, b.Z - z) };
            for (int i = 0; i < 60; i++) Movement.Step(ref x, ref z, ref y, out _, out _, in walk, 0.05f, land);
            var (_, mz) = Loot.ToModel(in b, x, z);
            Assert.InRange(mz, depth, depth + 1);
            Assert.Equal(land.Support(x, z, y), y);
            return;
        }
        Assert.Fail("no building with a clear way to its back wall");
    }

    [Fact]
    public async Task TownsAreJoinedByRoads()
    {
        var land = (await One).Land;
        var towns = TestLayout.Towns(1);
        Assert.True(towns.Length > 1);
        // Roads that pass within 16 m of each other meet; every town must have a road ending at
        // it, and all those roads must be one network.
        var group = Enumerable.Range(0, land.Roads.Count).ToArray();
        int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
        var cells = new Dictionary<(int, int), int>();
        for (int r = 0; r < land.Roads.Count; r++)
            foreach (var p in land.Roads[r])
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var key = ((int)(p.X / 16) + dx, (int)(p.Z / 16) + dz);
                        if (cells.TryGetValue(key, out var other)) group[Root(r)] = Root(other);
                        else cells[key] = r;
                    }
        var reached = towns.Select(t => Enumerable.Range(0, land.Roads.Count).FirstOrDefault(r =>
        {
            var road = land.Roads[r];
            return Near(road[0].X, road[0].Z, t) || Near(road[^1].X, road[^1].Z, t);
        }, -1)).ToArray();
        Assert.DoesNotContain(-1, reached);
        Assert.Single(reached.Select(Root).Distinct());

        static bool Near(float x, float z, (float X, float Z) t) => MathF.Sqrt((x - t.X) * (x - t.X) + (z - t.Z) * (z - t.Z)) < 60;
    }

    [Fact]
    public async Task RiversEndInTheSeaOrALake()
    {
        var land = (await One).Land;
        Assert.NotEmpty(land.Rivers);
        for (int i = 0; i < land.Rivers.Count; i++)
        {
            var end = land.Rivers[i][^1];
            Assert.True(land.RiverJoins[i].Into >= 0 || end.Under || !land.IsLand(end.X, end.Z)
                || land.InLake(end.X, end.Z) || land.InReservoir(end.X, end.Z), $"river {i} ends on dry land");
        }
    }

    [Fact]
    public async Task BalesRestAgainstEachOtherInBarnRowsAndMeadowPairs()
    {
        var bales = (await One).Farm.Bales;
        // In centimetres: a row's bales lie 1.7 m apart, and a meadow partner 1.6 m along a bale.
        var gaps = bales.SelectMany(a => bales.Select(b => (int)MathF.Round(MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z)) * 100))).ToHashSet();
        Assert.Contains(170, gaps);
        Assert.Contains(160, gaps);
    }

    [Fact]
    public async Task NothingIsBuiltInATownOrOnWater()
    {
        var land = (await One).Land;
        string Check(float x, float z) => BuildKit.Check(
            new StructureState { Kind = StructureKind.WoodFoundation, X = x, Y = land.Height(x, z), Z = z },
            Array.Empty<StructureState>(), land, _ => true);
        var (tx, tz) = TestLayout.Towns(1)[0];
        Assert.Equal("You can't build in a town", Check(tx, tz));
        // West from the town to the sea.
        float sea = tx;
        while (land.IsLand(sea, tz)) sea -= 8;
        Assert.Equal("You can't build in water", Check(sea - 20, tz));
        var river = land.Rivers.SelectMany(r => r).First(p => !p.Under && land.IsLand(p.X, p.Z)
            && TestLayout.Towns(1).Concat(TestLayout.Settlements(1)).All(t => MathF.Abs(t.X - p.X) + MathF.Abs(t.Z - p.Z) > 400));
        Assert.Equal("You can't build in water", Check(river.X, river.Z));
    }
}

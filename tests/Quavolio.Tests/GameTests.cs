using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Quavolio.Tests;

/// <summary>
/// One server stand-in (-kit: both spawn at the same open spot with a tree ahead, with the makings of a
/// hammer, a claim post, a foundation, a doorway and a door among the rest, and no zombies for 150 s) and two players
/// joined at once: Ann plays every in-game job by the input script, Bob stands ahead of her so each sees
/// the other's name. Each test reads its part of the run.
/// </summary>
public sealed class GameRun : IDisposable
{
    /// <summary>What Ann's and Bob's Players printed, and their exit codes.</summary>
    public readonly (int Code, string Output) Ann, Bob;

    /// <summary>What the server printed.</summary>
    public readonly string Server;

    // Each "screen" prints what the HUD drew; the tests pick them out by order, see Screen. The server's -kit
    // spot has a tree straight ahead (a client starts facing +Z) and keeps zombies off for the first 150 s,
    // so the jobs come first and the death after; waits are on lasting HUD text (hotbar, panels), not on
    // the 3.5 s gain notes.
    // Screens: 0 readout, 1 pause, 2 leaving, 3 staying, 4 quitting, 5 moved, 6 inventory, 7 making, 8 stopped,
    // 9-11 walked, 12 pieces, 13 foundation, 14 upgrade, 15 claim post, 16-17 door, 18 carried, 19 dead, 20 back,
    // 21 kit again, 22 at the bag, 23 bag taken. Before the zombies come Ann walks back to the spot where every spawn is, so
    // the bag she leaves when she dies lies where she comes back.
    // The pause opened before the death stays open over the death screen (the click at 800 475 falls between
    // its buttons) and after the respawn, where its Quit the game starts the last countdown; zombies back at
    // the spot may cancel it by a hurt, so the script ends with quit.
    const string AnnScript = """
        until Health
        until Bob
        click 800 450
        press f3
        frames 2
        screen
        hold leftButton
        wait 2
        release leftButton
        press escape
        frames 3
        screen
        click 800 452
        wait 2
        screen
        press escape
        frames 3
        screen
        press escape
        frames 3
        click 800 497
        wait 1
        screen
        hold s
        wait 0.5
        release s
        frames 2
        screen
        press tab
        frames 3
        screen
        click 1000 470
        frames 10
        screen
        click 1160 258
        frames 10
        screen
        click 1000 430
        wait 0.5
        click 1000 470
        frames 5
        press tab
        frames 2
        click 800 450
        look 1800 0
        hold w
        wait 1
        release w
        frames 2
        screen
        look 1800 0
        hold w
        wait 1
        release w
        frames 2
        screen
        hold leftShift
        hold s
        wait 1
        release s
        release leftShift
        hold c
        hold s
        wait 1
        release s
        release c
        frames 2
        screen
        press v
        frames 2
        press v
        until Hammer
        press 2
        frames 5
        rclick 800 450
        frames 3
        screen
        click 800 280
        frames 3
        look 0 -750
        frames 5
        click 800 450
        wait 1
        screen
        rclick 800 450
        frames 3
        screen
        press escape
        frames 3
        until Claim post
        press 3
        frames 5
        look 0 200
        frames 5
        click 800 450
        wait 1
        look 0 -200
        hold e
        wait 1
        release e
        wait 1
        screen
        press escape
        frames 3
        press 2
        frames 5
        look 0 750
        rclick 800 450
        frames 3
        click 800 400
        frames 3
        look 0 -750
        frames 5
        click 800 450
        wait 1
        look 0 750
        rclick 800 450
        frames 3
        click 800 560
        frames 3
        look 0 -750
        frames 5
        click 800 450
        wait 1
        screen
        hold e
        wait 0.3
        release e
        wait 1
        screen
        hold s
        wait 0.3
        release s
        look 1176 0
        hold w
        wait 1.2
        release w
        press tab
        frames 3
        screen
        press tab
        frames 3
        press escape
        until You died
        wait 2.5
        screen
        click 800 475
        wait 1
        screen
        press escape
        frames 3
        press tab
        frames 3
        screen
        press tab
        frames 3
        click 800 450
        until Take the bag
        screen
        hold e
        wait 0.3
        release e
        wait 0.5
        press tab
        frames 3
        screen
        press tab
        frames 3
        press escape
        frames 3
        click 800 497
        wait 12
        quit
        """;

    // Bob walks round the tree to stand ahead of Ann, a little to her right, and turns to face her.
    const string BobScript = "until Health\nclick 800 450\nlook 900 0\nhold w\nwait 1\nrelease w\nlook -900 0\nhold w\nwait 1\nrelease w\n"
        + "look 3700 0\nuntil Ann\nscreen\nwait 20\nquit\n";

    public GameRun()
    {
        using var server = Run.Server("-seed", "1", "-kit");
        var ann = Task.Run(() => Run.Named("Ann", AnnScript + "\n", server.Address));
        var bob = Task.Run(() => Run.Named("Bob", BobScript, server.Address));
        Ann = ann.Result;
        Bob = bob.Result;
        // Ann's goodbye reaches the server as she exits, so its line can come a moment after.
        System.Threading.SpinWait.SpinUntil(() => System.Text.RegularExpressions.Regex.IsMatch(server.Output, @"Ann \(entity \d+\) left"), TimeSpan.FromSeconds(10));
        Server = server.Output;
    }

    /// <summary>The n-th "screen" dump of a run (from 0), one string of its lines.</summary>
    public static string Screen(string output, int n)
    {
        var dumps = output.Split("screen: end");
        Assert.True(n < dumps.Length - 1, $"screen {n} never printed:\n{output}");
        return string.Join("\n", dumps[n].Split('\n').Where(l => l.StartsWith("screen: ")));
    }

    public void Dispose() { }
}

/// <summary>The in-game jobs run by the input script through the Player, against the server stand-in.</summary>
public class GameTests : IClassFixture<GameRun>
{
    readonly GameRun _run;

    public GameTests(GameRun run) => _run = run;

    string Ann(int n) => GameRun.Screen(_run.Ann.Output, n);

    static (float X, float Z) Position(string screen)
    {
        var m = System.Text.RegularExpressions.Regex.Match(screen, @"Position (\d+), (\d+)");
        Assert.True(m.Success, screen);
        return (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value));
    }

    [Fact]
    public void WalkLookAndCrouchMoveTheSurvivorAndTheReadoutShowsIt()
    {
        var (x0, z0) = Position(Ann(8));
        var (x1, z1) = Position(Ann(9));
        var (x2, z2) = Position(Ann(10));
        var (x3, z3) = Position(Ann(11));
        Assert.Contains("Dev build, network test", Ann(0));
        // W walks about 5 m; after turning, the same key walks another way.
        float Step(float ax, float az, float bx, float bz) => MathF.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
        Assert.InRange(Step(x0, z0, x1, z1), 3, 7);
        Assert.InRange(Step(x1, z1, x2, z2), 3, 7);
        Assert.True(MathF.Abs((x1 - x0) * (x2 - x1) + (z1 - z0) * (z2 - z1)) < 0.8f * Step(x0, z0, x1, z1) * Step(x1, z1, x2, z2),
            $"look did not turn: {x0},{z0} {x1},{z1} {x2},{z2}");
        // A second back at a sprint and a second crouched: more than one walk, short of two sprints.
        Assert.InRange(Step(x2, z2, x3, z3), 6, 12);
    }

    [Fact]
    public void FireGathersWoodAndTheInventoryCraftsAndCancels()
    {
        var inventory = Ann(6);
        Assert.Contains("Inventory", inventory);
        // The kit's 662 wood, and what two seconds at the tree gave.
        var wood = System.Text.RegularExpressions.Regex.Match(inventory, @" Wood\nscreen: label [\d ]+ (\d+)\n");
        Assert.True(wood.Success && int.Parse(wood.Groups[1].Value) > 662, inventory);
        Assert.Contains("Making claim post, 20 s", Ann(7));
        Assert.Contains("Stop making", Ann(7));
        // Stopping gives the wood back.
        Assert.DoesNotContain("Making claim post", Ann(8));
    }

    [Fact]
    public void TheHammerListsPiecesPlacesAFoundationOffersItsUpgradeAndTheClaimPostOpensItsList()
    {
        Assert.Contains("Foundation", Ann(12));
        Assert.Contains("Click a piece to build it.", Ann(12));
        Assert.Contains("Right mouse to upgrade", Ann(13));
        Assert.Contains("Stone", Ann(14));
        Assert.Contains("You're on it.", Ann(15));
    }

    [Fact]
    public void UseOpensADoorBuiltOnTheFoundation()
    {
        Assert.Contains("Open the door", Ann(16));
        Assert.Contains("Shut the door", Ann(17));
    }

    [Fact]
    public void DeathOffersRespawnAndTheSurvivorComesBack()
    {
        Assert.Contains("You died", Ann(19));
        Assert.Contains("Respawn random", Ann(19));
        Assert.DoesNotContain("You died", Ann(20));
        Assert.Contains("respawned", _run.Server);
    }

    [Fact]
    public void TheBagLeftWhereTheSurvivorDiedGivesBackWhatWasCarried()
    {
        // What the inventory held before the death comes on top of the fresh kit of the respawn.
        Dictionary<string, int> Counts(string inventory) => System.Text.RegularExpressions.Regex
            .Matches(inventory, @" 55 43 (.+)\nscreen: label \d+ \d+ 58 60 (\d+)").ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
        var (carried, fresh, after) = (Counts(Ann(18)), Counts(Ann(21)), Counts(Ann(23)));
        Assert.Contains("E  Take the bag", Ann(22));
        Assert.Contains("Wood", carried.Keys);
        foreach (var (item, n) in carried) Assert.Equal(fresh.GetValueOrDefault(item) + n, after.GetValueOrDefault(item));
    }

    [Fact]
    public void EscapePausesLeavingCountsDownAndCancelsAndQuittingEnds()
    {
        Assert.Contains("The game carries on while this is open.", Ann(1));
        Assert.Contains("Leaving in", Ann(2));
        Assert.Contains("You're staying.", Ann(3));
        Assert.Contains("Quitting in", Ann(4));
        Assert.Contains("You moved, so you're staying.", Ann(5));
        Assert.Equal(0, _run.Ann.Code);
        Assert.Matches(@"Ann \(entity \d+\) left", _run.Server);
    }

    [Fact]
    public void TheJoinedWorldPlacesBuildingsAndRocksFromThePlaceholderArt()
    {
        foreach (var what in new[] { "buildings", "rocks" })
        {
            var m = System.Text.RegularExpressions.Regex.Match(_run.Ann.Output, @"Placed (\d+) " + what + @"\b");
            Assert.True(m.Success && int.Parse(m.Groups[1].Value) > 0, what + ":\n" + _run.Ann.Output);
        }
    }

    [Fact]
    public void EachSeesTheOthersNameOverTheirHead()
    {
        Assert.Contains(" Ann", GameRun.Screen(_run.Bob.Output, 0));
        Assert.Contains(" Bob\n", _run.Ann.Output);
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Quavolio.Tests;

/// <summary>
/// One server stand-in (-kit: both spawn at the same open spot, with the makings of a hammer, a claim
/// post and a foundation) and two players joined at once: Ann plays every in-game job by the input
/// script, Bob stands beside her so each sees the other's name. Each test reads its part of the run.
/// </summary>
public sealed class GameRun : IDisposable
{
    /// <summary>What Ann's and Bob's Players printed, and their exit codes.</summary>
    public readonly (int Code, string Output) Ann, Bob;

    /// <summary>What the server printed.</summary>
    public readonly string Server;

    // Each "screen" prints what the HUD drew; the tests pick them out by order, see Screens.
    const string AnnScript = """
        until Health
        click 800 450
        press f3
        frames 2
        screen
        hold w
        wait 1
        release w
        frames 2
        screen
        look 600 0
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
        hold e
        wait 1.5
        release e
        wait 0.3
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
        until +1 Hammer
        press 2
        frames 5
        rclick 800 450
        frames 3
        screen
        click 800 245
        look 0 150
        frames 5
        click 800 450
        wait 1
        screen
        until +1 Claim post
        press 3
        frames 5
        click 800 450
        wait 1
        hold e
        wait 1
        release e
        wait 1
        screen
        press escape
        until You died
        wait 2.5
        screen
        click 800 470
        until Health
        click 800 450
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
        hold w
        wait 0.5
        release w
        screen
        press escape
        frames 3
        click 800 497
        wait 1
        screen
        """;

    // Bob steps back, so Ann, spawned on the same spot, stands in front of him.
    const string BobScript = "until Health\nhold s\nwait 1\nrelease s\nuntil Ann\nscreen\nquit\n";

    public GameRun()
    {
        using var server = Run.Server("-seed", "1", "-kit");
        var homes = new[] { "Ann", "Bob" }.Select(n =>
        {
            var home = Path.Combine(Path.GetTempPath(), "quavolio-game-" + n + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Quavolio"));
            File.WriteAllText(Path.Combine(home, "Quavolio", "settings.json"), "{\"Name\":\"" + n + "\"}");
            return home;
        }).ToArray();
        try
        {
            var ann = Task.Run(() => Run.PlayerAt(homes[0], TimeSpan.FromSeconds(420), AnnScript + "\n", "-server", server.Address));
            var bob = Task.Run(() => Run.PlayerAt(homes[1], TimeSpan.FromSeconds(420), BobScript, "-server", server.Address));
            Ann = ann.Result;
            Bob = bob.Result;
            Server = server.Output;
        }
        finally { foreach (var h in homes) Directory.Delete(h, true); }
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
        var (x0, z0) = Position(Ann(0));
        var (x1, z1) = Position(Ann(1));
        var (x2, z2) = Position(Ann(2));
        var (x3, z3) = Position(Ann(3));
        Assert.Contains("Dev build, network test", Ann(0));
        // W walks about 5 m; after turning, the same key walks another way.
        float Step(float ax, float az, float bx, float bz) => MathF.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
        Assert.InRange(Step(x0, z0, x1, z1), 3, 7);
        Assert.InRange(Step(x1, z1, x2, z2), 3, 7);
        Assert.True(MathF.Abs((x1 - x0) * (x2 - x1) + (z1 - z0) * (z2 - z1)) < 0.8f * Step(x0, z0, x1, z1) * Step(x1, z1, x2, z2),
            $"look did not turn: {x0},{z0} {x1},{z1} {x2},{z2}");
        // A second back at a sprint and a second crouched: short of two sprints.
        Assert.InRange(Step(x2, z2, x3, z3), 3, 12);
    }

    [Fact]
    public void TheInventoryCraftsAndCancels()
    {
        var inventory = Ann(5);
        Assert.Contains("Inventory", inventory);
        Assert.Contains("Wood", inventory);
        Assert.Contains("Making claim post, 20 s", Ann(6));
        Assert.Contains("Stop making", Ann(6));
        // Stopping gives the wood back.
        Assert.DoesNotContain("Making claim post", Ann(7));
        Assert.Contains("+1 Hammer", _run.Ann.Output);
    }

    [Fact]
    public void TheHammerListsPiecesAndPlacesAFoundationAndTheClaimPostOpensItsList()
    {
        Assert.Contains("Foundation", Ann(8));
        Assert.Contains("Click a piece to build it.", Ann(8));
        Assert.Contains("Right mouse to upgrade", Ann(9));
        Assert.Contains("You're on it.", Ann(10));
    }

    [Fact]
    public void DeathOffersRespawnAndTheSurvivorComesBack()
    {
        Assert.Contains("You died", Ann(11));
        Assert.Contains("Respawn random", Ann(11));
        Assert.Contains("Ann (entity", _run.Server);
        Assert.Contains("respawned", _run.Server);
    }

    [Fact]
    public void EscapePausesLeavingCountsDownAndCancelsAndQuittingEnds()
    {
        Assert.Contains("The game carries on while this is open.", Ann(12));
        Assert.Contains("Leaving in", Ann(13));
        Assert.Contains("You're staying.", Ann(14));
        Assert.Contains("You moved, so you're staying.", Ann(15));
        Assert.Contains("Quitting in", Ann(16));
        Assert.Equal(0, _run.Ann.Code);
        Assert.Contains("Ann (entity", _run.Server);
    }

    [Fact]
    public void EachSeesTheOthersNameOverTheirHead()
    {
        Assert.Contains(" Ann", GameRun.Screen(_run.Bob.Output, 0));
        Assert.Contains(" Bob\n", _run.Ann.Output);
    }
}

using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Quavolio.Tests;

/// <summary>
/// One server stand-in (-kit) and one player, Cy, who plays by the input script the jobs that lie past the first
/// page of the crafting list: a workbench and a research bench crafted from rows the wheel scrolls to and put
/// down, the revolver loaded, fired and reloaded, a foundation upgraded to stone by the workbench, the revolver
/// researched, and two crude charges crafted at the workbench and stuck on a wall the script built.
/// </summary>
public sealed class BaseRun : IDisposable
{
    /// <summary>What Cy's Player printed, and its exit code.</summary>
    public readonly (int Code, string Output) Cy;

    // Cy turns round from the kit's tree, builds a foundation with a wall on its far side, puts the workbench
    // down to the left and the research bench to the right, and at the end walks up to the wall to stick the
    // charges on, then off out of the blast.
    // Screens: 0 scrolled list, 1 making, 2 loaded, 3 fired, 4 reloaded, 5 workbench, 6 research bench,
    // 7 upgrade, 8 upgraded, 9 research, 10 researched, 11 making charges, 12 at the wall, 13 set, 14 gone off.
    const string Script = """
        until Health
        click 800 450
        press f3
        press tab
        frames 3
        click 1000 435
        frames 2
        click 1000 580
        wheel 13
        frames 3
        screen
        click 1000 290
        frames 2
        click 1000 400
        frames 5
        screen
        press tab
        frames 2
        look 3696 0
        press 1
        frames 5
        hold r
        wait 0.3
        release r
        wait 2.5
        screen
        hold leftButton
        wait 0.2
        release leftButton
        wait 0.5
        screen
        hold r
        wait 0.3
        release r
        wait 2.5
        screen
        until Hammer
        press 2
        frames 5
        rclick 800 450
        frames 3
        click 800 280
        frames 3
        look 0 -600
        frames 5
        click 800 450
        wait 1
        look 0 600
        rclick 800 450
        frames 3
        click 800 360
        frames 3
        click 800 450
        wait 1
        look -1848 -1100
        until Workbench level 1
        press 3
        frames 5
        click 800 450
        wait 1
        screen
        look 3696 0
        until Research bench
        press 4
        frames 5
        click 800 450
        wait 1
        screen
        look -1848 350
        press 2
        frames 5
        rclick 800 450
        frames 3
        screen
        click 944 436
        wait 1
        screen
        press 2
        frames 3
        click 800 450
        look 1848 0
        frames 3
        hold e
        wait 0.3
        release e
        until Research
        screen
        click 958 327
        until Known
        screen
        press escape
        frames 3
        press tab
        frames 3
        click 1000 580
        wheel -30
        wheel 20
        frames 3
        click 1000 290
        frames 2
        click 1000 290
        frames 5
        screen
        press tab
        frames 3
        until Crude charge
        wait 16
        look -1848 750
        hold w
        wait 1.5
        release w
        press 5
        frames 5
        screen
        hold leftButton
        wait 1
        release leftButton
        wait 1
        screen
        look 2772 0
        hold w
        wait 2
        release w
        wait 9
        screen
        quit
        """;

    public BaseRun()
    {
        using var server = Run.Server("-seed", "1", "-kit");
        Cy = Run.Named("Cy", Script + "\n", server.Address);
    }

    public void Dispose() { }
}

/// <summary>The jobs past the crafting list's first page, run by the input script through the Player against the server stand-in.</summary>
public class BaseTests : IClassFixture<BaseRun>
{
    readonly BaseRun _run;

    public BaseTests(BaseRun run) => _run = run;

    string Cy(int n) => GameRun.Screen(_run.Cy.Output, n);

    static int Pieces(string screen)
    {
        var m = Regex.Match(screen, @"(\d+) building pieces");
        Assert.True(m.Success, screen);
        return int.Parse(m.Groups[1].Value);
    }

    [Fact]
    public void TheWheelScrollsTheCraftingListToTheBenchesWhichAreMadeAndPutDown()
    {
        Assert.Contains("label 941 278 217 17 Workbench level 1\n", Cy(0));
        Assert.Contains("Making hammer, 3 s, 2 more after", Cy(1));
        Assert.Contains("E  Workbench level 1", Cy(5));
        Assert.Contains("E  Research bench", Cy(6));
    }

    [Fact]
    public void TheRevolverFiresARoundFromItsLoadAndReloads()
    {
        Assert.Contains(" 6 / 2\n", Cy(2));
        Assert.Contains(" 5 / 2\n", Cy(3));
        Assert.Contains(" 6 / 1\n", Cy(4));
    }

    [Fact]
    public void TheHammerUpgradesAFoundationToStoneByTheWorkbench()
    {
        Assert.Contains("Stone, 6,667 health", Cy(7));
        Assert.Contains("Upgrade", Cy(7));
        Assert.Contains("Stone foundation", Cy(8));
    }

    [Fact]
    public void TheResearchBenchTakesTheScrapAndTheRevolverIsKnown()
    {
        Assert.Contains("75 scrap and one revolver", Cy(9));
        Assert.Contains("You've got 0 scrap.", Cy(10));
        Assert.Contains("Known, made at a level 2 workbench", Cy(10));
    }

    [Fact]
    public void CrudeChargesStuckOnAWoodWallGoOffAndBringItDown()
    {
        Assert.Contains("Making crude charge, 15 s, 1 more after", Cy(11));
        Assert.Contains("Stick the charge on", Cy(12));
        int before = Pieces(Cy(12));
        Assert.Equal(before + 2, Pieces(Cy(13)));
        // The two charges and the wall are gone; the stone foundation and the benches stand.
        Assert.Equal(before - 1, Pieces(Cy(14)));
        Assert.Equal(0, _run.Cy.Code);
    }
}

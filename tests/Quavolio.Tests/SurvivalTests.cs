using System;
using System.Text.RegularExpressions;
using Quavolio.Net;
using Xunit;

namespace Quavolio.Tests;

/// <summary>
/// One server stand-in (-kit: the spot has camp loot, a river and gorse bushes a short walk off, a deer standing
/// behind it, and zombies come from straight ahead once the first 150 s are up) and one player, Dee, who plays
/// by the input script the jobs of staying alive: a hunt, loot, a fire and cooking, herbs, water and a zombie.
/// </summary>
public sealed class SurvivalRun : IDisposable
{
    /// <summary>What Dee's Player printed, and its exit code.</summary>
    public readonly (int Code, string Output) Dee;

    // Dee turns round to shoot the deer and butchers it, walks east into the camp for its loot, backs out to
    // craft a campfire (trying to cook before it is lit), puts it down behind and lights it, cooks and eats,
    // walks north-east to a gorse bush and on to the river, then faces open ground south-east for the zombies.
    // Screens: 0 carcass, 1 butchered, 2 loot, 3 picked up, 4 inventory, 5 refused, 6 unlit fire, 7 lit,
    // 8 cooking, 9 cooked, 10 eaten, 11 bush, 12 herbs, 13 water, 14 drunk, 15 filled, 16 zombie hit, 17 killed.
    const string Script = """
        until Health
        click 800 450
        press f3
        frames 2
        look 3696 0
        frames 5
        press 1
        frames 5
        hold r
        wait 0.3
        release r
        wait 2.5
        hold leftButton
        until #D13D33
        release leftButton
        hold w
        until Butcher
        release w
        frames 3
        screen
        hold e
        wait 0.3
        release e
        wait 0.5
        screen
        look -1848 0
        hold w
        until Pick up
        release w
        frames 3
        screen
        hold e
        wait 0.3
        release e
        wait 0.5
        screen
        hold s
        wait 1
        release s
        press tab
        frames 3
        click 1000 360
        frames 3
        click 1000 580
        wheel 8
        frames 3
        click 1000 290
        frames 3
        screen
        press tab
        frames 3
        screen
        until +1 Campfire
        click 800 450
        look 3696 0
        press 4
        frames 5
        look 0 -750
        frames 5
        click 800 450
        wait 1
        look 0 750
        hold w
        until Light the fire
        release w
        frames 3
        screen
        hold e
        wait 0.3
        release e
        wait 1
        screen
        press tab
        frames 3
        click 1000 580
        wheel -30
        wheel 8
        frames 3
        click 1000 290
        frames 3
        screen
        until +1 Cooked meat
        frames 3
        screen
        click 490 300
        wait 1
        screen
        press tab
        frames 3
        click 800 450
        look 2728 0
        hold w
        until Pick herbs
        release w
        frames 3
        screen
        hold e
        wait 0.3
        release e
        wait 0.5
        screen
        look -880 0
        hold w
        until Drink
        release w
        frames 3
        screen
        hold e
        wait 0.3
        release e
        wait 1
        screen
        hold e
        wait 0.3
        release e
        wait 1
        screen
        look 2772 0
        press 1
        frames 5
        hold r
        wait 0.3
        release r
        wait 2.5
        until #6B0505
        hold leftButton
        until 6 #E6E8EB
        screen
        until #D13D33
        screen
        release leftButton
        quit
        """;

    public SurvivalRun()
    {
        using var server = Run.Server("-seed", "1", "-kit");
        Dee = Run.Named("Dee", Script + "\n", server.Address);
    }

    public void Dispose() { }
}

/// <summary>The jobs of staying alive, run by the input script through the Player against the server stand-in.</summary>
public class SurvivalTests : IClassFixture<SurvivalRun>
{
    readonly SurvivalRun _run;

    public SurvivalTests(SurvivalRun run) => _run = run;

    string Dee(int n) => GameRun.Screen(_run.Dee.Output, n);

    /// <summary>A number the screen draws in the first label after the one reading <paramref name="name"/>.</summary>
    static int After(string screen, string name)
    {
        var m = Regex.Match(screen, @" " + name + @"\n(?:screen: texture .*\n)*screen: label [\d ]+ (\d+)\n");
        Assert.True(m.Success, name + ":\n" + screen);
        return int.Parse(m.Groups[1].Value);
    }

    [Fact]
    public void TheDeerShotDownIsButcheredForItsMeatAndHide()
    {
        var (meat, hide) = Items.Butchered(AnimalSpecies.Deer);
        Assert.Contains("E  Butcher the deer", Dee(0));
        Assert.Contains($"+{meat} Raw meat", Dee(1));
        Assert.Contains($"+{hide} Animal hide", Dee(1));
    }

    [Fact]
    public void LootIsPickedUpWithEAndFoodClickedInTheInventoryIsEaten()
    {
        var loot = Regex.Match(Dee(2), @"E  Pick up (.+)\n");
        Assert.True(loot.Success, Dee(2));
        Assert.Contains("+1 " + loot.Groups[1].Value, Dee(3), StringComparison.OrdinalIgnoreCase);
        Assert.True(After(Dee(9), "Food") < 100, Dee(9));
        Assert.Equal(100, After(Dee(10), "Food"));
    }

    [Fact]
    public void ACampfireIsPutDownLitWithFiveWoodAndCooksOnlyWhenLit()
    {
        Assert.Contains("You need to be by a lit campfire", Dee(5));
        Assert.Contains("E  Light the fire", Dee(6));
        Assert.Contains("E  Add wood", Dee(7));
        Assert.Equal(After(Dee(4), "Wood") - 5, After(Dee(8), "Wood"));
        Assert.Contains("Making cooked meat, 10 s", Dee(8));
        Assert.Contains("+1 Cooked meat", Dee(9));
    }

    [Fact]
    public void ABushGivesHerbsAndTheRiverIsDrunkThenFillsABottle()
    {
        Assert.Contains("E  Pick herbs", Dee(11));
        Assert.Contains("+1 Herbs", Dee(12));
        Assert.Contains("E  Drink", Dee(13));
        Assert.True(After(Dee(13), "Water") < 100, Dee(13));
        Assert.Equal(100, After(Dee(14), "Water"));
        Assert.Contains("E  Fill a bottle", Dee(14));
        Assert.Contains("+1 Dirty water", Dee(15));
    }

    [Fact]
    public void AZombieShotShowsEachHitOnTheCrosshairAndTheKillInRed()
    {
        // The crosshair's four ticks: the text colour on a hit, the danger colour on a kill.
        Assert.Matches(@"texture \d+ \d+ [46] [46] #E6E8EBFF", Dee(16));
        Assert.Matches(@"texture \d+ \d+ [46] [46] #D13D33FF", Dee(17));
        Assert.Equal(0, _run.Dee.Code);
    }
}

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Quavolio.Tests;

/// <summary>The main menu driven through the Player's input script, clicking where `screen` shows each control
/// (Screen is 1600x900), each run with its own XDG_DATA_HOME so settings.json is private to it.</summary>
public class MenuTests
{
    // Where the menu draws its controls.
    internal const string Name = "click 700 300\n", Server = "click 700 400\n", Play = "click 700 470\n",
        Settings = "click 700 517\n", Quit = "click 890 517\n";

    /// <summary>Focuses the Server field, rubs out the test server it offers and types <paramref name="address"/>.</summary>
    internal static string TypeServer(string address)
        => Server + string.Concat(Enumerable.Repeat("press backspace\n", 28)) + "type " + address + "\n";

    internal static string DataHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavolio-menu-" + Guid.NewGuid().ToString("N"))).FullName;

    static readonly string Unknown = new string('q', 100);

    [Fact]
    public void AnEmptyAddressABadPortAndAnUnknownHostEachSayWhy()
    {
        var home = DataHome();
        try
        {
            // A label over 63 characters can't be put in a DNS query, so the lookup fails here and no name server is asked.
            var (code, output) = Run.PlayerAt(home, TimeSpan.FromSeconds(60),
                "frames 3\n" + TypeServer("") + Play + "frames 3\nscreen\n"
                + TypeServer("127.0.0.1:99999") + Play + "frames 3\nscreen\n"
                + TypeServer(Unknown + ":27015") + Play + "wait 2\nscreen\nquit\n");
            Assert.True(code == 0, output);
            var shots = output.Split("screen: end");
            Assert.Contains("Type the server's address first.", shots[0]);
            Assert.Contains("The port after the colon has to be a number from 1 to 65535.", shots[1]);
            Assert.Contains("Couldn't find a server called " + Unknown + ". Check the address.", shots[2]);
            Assert.DoesNotContain("client connecting", output);
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void SettingsTabsChangeAndSaveSettingsJsonWithARebindingThatLoadsAgain()
    {
        var home = DataHome();
        try
        {
            // Mouse and view: sensitivity half way, Inverted; Picture: Low, Full screen; Sound: Everything a
            // quarter; Keys: Inventory's key clicked, then I pressed, and the wheel over the list down to its last
            // row, Network readout, whose key is clicked, then N pressed; Done.
            var (code, output) = Run.PlayerAt(home, TimeSpan.FromSeconds(60),
                "frames 3\n" + Settings + "frames 2\nclick 880 260\nclick 780 382\n"
                + "click 545 281\nframes 2\nclick 650 265\nclick 780 362\n"
                + "click 545 320\nframes 2\nclick 758 260\n"
                + "click 545 358\nframes 2\nclick 1020 559\nframes 2\nscreen\npress i\nframes 2\n"
                + "click 700 590\nwheel 20\nframes 2\nclick 1020 609\nframes 2\npress n\nframes 2\n"
                + "click 545 655\nframes 2\nscreen\nquit\n");
            Assert.True(code == 0, output);
            Assert.Contains("button 955 546 142 27 Press a key", output);
            using (var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "Quavolio", "settings.json"))))
            {
                var s = json.RootElement;
                Assert.InRange(s.GetProperty("Sensitivity").GetSingle(), 1.5f, 1.7f);
                Assert.True(s.GetProperty("InvertY").GetBoolean());
                Assert.Equal(0, s.GetProperty("Quality").GetInt32());
                Assert.True(s.GetProperty("Fullscreen").GetBoolean());
                Assert.InRange(s.GetProperty("MasterVolume").GetSingle(), 0.2f, 0.3f);
                Assert.Equal(new[] { "Inventory=Keyboard/i", "DevReadout=Keyboard/n" }, s.GetProperty("Bindings").EnumerateArray().Select(b => b.GetString()));
            }

            // The next launch reads the key back: the Keys tab shows I for Inventory.
            (code, output) = Run.PlayerAt(home, TimeSpan.FromSeconds(60), "frames 3\n" + Settings + "click 545 358\nframes 2\nscreen\nquit\n");
            Assert.True(code == 0, output);
            Assert.Contains("button 955 546 142 27 I\n", output);
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void QuitEndsTheProgramWithCodeZero()
    {
        var home = DataHome();
        try
        {
            // No quit line: only the button can end it.
            var (code, output) = Run.PlayerAt(home, TimeSpan.FromSeconds(60), "frames 3\n" + Quit);
            Assert.True(code == 0, output);
        }
        finally { Directory.Delete(home, true); }
    }
}

/// <summary>The servers the menu joins, one per way a join can end, built at once since each builds its world.</summary>
public sealed class MenuServers : IDisposable
{
    /// <summary>A plain server, for Play; the test stops it.</summary>
    public ServerRun Open;
    /// <summary>-max 0: always full.</summary>
    public ServerRun Full;
    /// <summary>-version 12: a newer build.</summary>
    public ServerRun Newer;

    public MenuServers()
    {
        var runs = new[] { new string[0], new[] { "-max", "0" }, new[] { "-version", "12" } }
            .Select(a => Task.Run(() => Run.Server(a))).ToArray();
        try { Task.WaitAll(runs); }
        catch { Dispose(runs); throw; }
        (Open, Full, Newer) = (runs[0].Result, runs[1].Result, runs[2].Result);
    }

    static void Dispose(Task<ServerRun>[] runs)
    {
        foreach (var t in runs) if (t.IsCompletedSuccessfully) t.Result.Dispose();
    }

    public void Dispose()
    {
        foreach (var s in new[] { Open, Full, Newer }) s?.Dispose();
    }
}

/// <summary>Joining from the menu, and the panels a join can end in.</summary>
public class MenuJoinTests : IClassFixture<MenuServers>
{
    readonly MenuServers _servers;

    public MenuJoinTests(MenuServers servers) => _servers = servers;

    static string Join(string address, string then)
        => "frames 3\n" + MenuTests.Name + "type Ann Lee\n" + MenuTests.TypeServer(address) + MenuTests.Play + then;

    [Fact]
    public void AFullServerSaysSoAndMainMenuGoesBack()
    {
        var home = MenuTests.DataHome();
        try
        {
            var (code, output) = Run.PlayerAt(home, TimeSpan.FromSeconds(90),
                Join(_servers.Full.Address, "wait 4\nscreen\nclick 900 486\nframes 5\nscreen\nquit\n"));
            Assert.True(code == 0, output);
            var shots = output.Split("screen: end");
            Assert.Contains("Server sent goodbye: ServerFull", output);
            Assert.Contains("label 587 328 427 23 The server's full", shots[0]);
            Assert.Contains("button 587 468 208 37 Try again", shots[0]);
            Assert.Contains("button 617 452 367 40 Play", shots[1]);
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void ANewerServerSaysTheGameIsOutOfDate()
    {
        var home = MenuTests.DataHome();
        try
        {
            var (code, output) = Run.PlayerAt(home, TimeSpan.FromSeconds(90), Join(_servers.Newer.Address, "wait 4\nscreen\nquit\n"));
            Assert.True(code == 0, output);
            Assert.Contains("Server sent goodbye: OtherVersion (server version 12, ours 11)", output);
            Assert.Contains("label 587 328 427 23 Your game's out of date", output);
            Assert.DoesNotContain("Try again", output);
        }
        finally { Directory.Delete(home, true); }
    }

    // Stopping the server needs a player it has let in, so this one run is both Play's test and the panel's.
    [Fact]
    public void PlayJoinsTheServerTypedAndItsStoppingShowsThePanel()
    {
        var home = MenuTests.DataHome();
        var server = _servers.Open;
        try
        {
            // Stopped (as kill does) once it has let the player in.
            var stop = Task.Run(() =>
            {
                for (var i = 0; i < 900 && !server.Output.Contains("Ann Lee is entity"); i++) Thread.Sleep(100);
                server.Stop();
            });
            var (code, output) = Run.PlayerAt(home, TimeSpan.FromSeconds(120), Join(server.Address, "wait 5\nscreen\nquit\n"));
            stop.Wait();
            Assert.True(code == 0, output + server.Output);
            Assert.Contains("Quavolio client connecting to " + server.Address, output);
            Assert.Matches(@"Joined as entity \d+ at server tick \d+", output);
            Assert.Contains("Ann Lee is entity", server.Output);
            var saved = File.ReadAllText(Path.Combine(home, "Quavolio", "settings.json"));
            Assert.Contains("\"LastServer\": \"" + server.Address + "\"", saved);
            Assert.Contains("\"Name\": \"Ann Lee\"", saved);
            Assert.Contains("Server sent goodbye: Stopping", output);
            Assert.Contains("label 587 328 427 23 The server's shutting down", output);
        }
        finally { Directory.Delete(home, true); }
    }
}

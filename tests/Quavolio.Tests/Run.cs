using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Quavolio.Tests;

/// <summary>Starts the Player (the client under the engine stand-in) as a child process, as its users do.</summary>
public static class Run
{
    /// <summary>The repository root: the first folder above the test's own that holds Quavolio.sln.</summary>
    public static readonly string Root = FindRoot();

    /// <summary>The Player built in the same configuration as these tests (bin/&lt;Configuration&gt;/net10.0).</summary>
    public static readonly string PlayerDll = Path.Combine(Root, "stubs", "Player", "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))), "net10.0", "Player.dll");

    /// <summary>The server stand-in, built in the same configuration as the Player.</summary>
    public static readonly string ServerDll = Path.Combine(Root, "stubs", "Server", "bin",
        Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(PlayerDll))), "net10.0", "Server.dll");

    /// <summary>
    /// Runs the Player with these switches and <paramref name="script"/> on its standard input
    /// (closed at its end, so the game then runs on by itself), and gives back its exit code and
    /// everything it printed. Past the timeout it is killed and a TimeoutException carries the output.
    /// </summary>
    public static (int Code, string Output) Player(TimeSpan timeout, string script, params string[] args)
        => PlayerAt(null, timeout, script, args);

    /// <summary>As Player, with the client's settings and account id kept under <paramref name="dataHome"/>
    /// (its XDG_DATA_HOME, so persistentDataPath is dataHome/Quavolio) instead of the user's own folder.</summary>
    public static (int Code, string Output) PlayerAt(string dataHome, TimeSpan timeout, string script, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        if (dataHome != null) start.Environment["XDG_DATA_HOME"] = dataHome;
        start.ArgumentList.Add(PlayerDll);
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start);
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(script ?? "");
        p.StandardInput.Close();
        if (!p.WaitForExit(timeout))
        {
            p.Kill(entireProcessTree: true);
            p.WaitForExit();
            throw new TimeoutException($"Player {string.Join(' ', args)} still running after {timeout}:\n{output.Result}{errors.Result}");
        }
        p.WaitForExit();
        return (p.ExitCode, output.Result + errors.Result);
    }

    /// <summary>As PlayerAt, joined to the server at <paramref name="address"/> under a fresh data folder whose
    /// settings name the survivor <paramref name="name"/>; the folder goes when the run ends.</summary>
    public static (int Code, string Output) Named(string name, string script, string address)
    {
        var home = Path.Combine(Path.GetTempPath(), "quavolio-" + name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "Quavolio"));
        File.WriteAllText(Path.Combine(home, "Quavolio", "settings.json"), "{\"Name\":\"" + name + "\"}");
        try { return PlayerAt(home, TimeSpan.FromSeconds(480), script, "-server", address); }
        finally { Directory.Delete(home, true); }
    }

    /// <summary>Starts the server stand-in on a free loopback port with these extra switches and waits
    /// until its world is built and its socket bound.</summary>
    public static ServerRun Server(params string[] args) => new ServerRun(args);

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Quavolio.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}

/// <summary>The server stand-in running as a child process; disposing kills it.</summary>
public sealed class ServerRun : IDisposable
{
    readonly Process _p;
    readonly StringBuilder _out = new StringBuilder();

    /// <summary>The UDP port it bound (asked for port 0).</summary>
    public int Port { get; }

    /// <summary>"127.0.0.1:port", as typed into the menu.</summary>
    public string Address => "127.0.0.1:" + Port;

    /// <summary>Everything it has printed so far.</summary>
    public string Output { get { lock (_out) return _out.ToString(); } }

    internal ServerRun(string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { Run.ServerDll, "-port", "0" }) start.ArgumentList.Add(a);
        foreach (var a in args) start.ArgumentList.Add(a);
        var bound = new ManualResetEventSlim();
        var port = 0;
        _p = new Process { StartInfo = start };
        DataReceivedEventHandler keep = (_, e) =>
        {
            if (e.Data == null) return;
            lock (_out) _out.AppendLine(e.Data);
            var m = Regex.Match(e.Data, @"^Server on 127\.0\.0\.1:(\d+)");
            if (m.Success) { port = int.Parse(m.Groups[1].Value); bound.Set(); }
        };
        _p.OutputDataReceived += keep;
        _p.ErrorDataReceived += keep;
        _p.Start();
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
        // Building the world takes 15 s alone, longer with other runs on the same cores.
        if (!bound.Wait(TimeSpan.FromSeconds(240)))
        {
            Dispose();
            throw new TimeoutException("Server never bound its port:\n" + Output);
        }
        Port = port;
    }

    /// <summary>Stops it as kill does (SIGTERM), so it can say goodbye to its players.</summary>
    public void Stop() => kill(_p.Id, 15);

    [DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int sig);

    public void Dispose()
    {
        if (!_p.HasExited) _p.Kill(entireProcessTree: true);
        _p.WaitForExit();
        _p.Dispose();
    }
}

// Stand-in for the engine's player executable: it starts the client through its
// [RuntimeInitializeOnLoadMethod] methods, runs frames until Application.Quit, and turns an input
// script on standard input into key presses, mouse clicks and typed text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace Quavolio.Player
{
    public static class Program
    {
        static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public static int Main()
        {
            // Standard input is read on its own thread so frames keep running while it waits.
            new Thread(ReadScript) { IsBackground = true, Name = "script" }.Start();
            // The first scene is empty, so the start-up methods run with nothing else in it.
            foreach (var m in StartupMethods())
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            IEnumerator<bool> line = null;
            while (!Engine.QuitRequested)
            {
                // A line starts at the start of a frame; the next is read once it is done.
                while (line == null || !line.MoveNext())
                {
                    line = null;
                    if (!Lines.TryDequeue(out var text)) break;
                    line = Run(text.Trim());
                }
                Engine.RunFrame();
            }
            // Closing destroys every object, so OnDestroy runs as when the window closes.
            Engine.Shutdown();
            Console.Out.Flush();
            // Worker threads the client left running must not keep the process alive.
            Environment.Exit(Engine.ExitCode);
            return Engine.ExitCode;
        }

        static void ReadScript()
        {
            try
            {
                string text;
                while ((text = Console.In.ReadLine()) != null) Lines.Enqueue(text);
            }
            catch (IOException) { }
        }

        // Every static [RuntimeInitializeOnLoadMethod] method in the program's folder, BeforeSceneLoad ones first.
        static List<MethodInfo> StartupMethods()
        {
            var before = new List<MethodInfo>();
            var after = new List<MethodInfo>();
            var own = typeof(Program).Assembly.Location;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(own), StringComparison.OrdinalIgnoreCase)) continue;
                Assembly asm;
                try { asm = Assembly.LoadFrom(file); }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null) (a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? before : after).Add(m);
                    }
            }
            before.AddRange(after);
            return before;
        }

        // One script line, stepped once per frame: each yield is one frame spent on it.
        static IEnumerator<bool> Run(string text)
        {
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) yield break;
            string rest = text.Length > parts[0].Length ? text.Substring(parts[0].Length + 1) : "";
            switch (parts[0])
            {
                case "wait":
                    var until = Time.realtimeSinceStartup + Number(parts, 1);
                    while (Time.realtimeSinceStartup < until) yield return true;
                    break;
                case "until":
                    // Waits (5 minutes at most) until the last Repaint drew something holding the text,
                    // so a script can wait for the world however long it takes to build.
                    var limit = Time.realtimeSinceStartup + 300f;
                    while (Time.realtimeSinceStartup < limit && !Array.Exists(Engine.ScreenLines(), s => s.Contains(rest))) yield return true;
                    break;
                case "frames":
                    for (int i = (int)Number(parts, 1); i > 0; i--) yield return true;
                    break;
                case "press":
                    if (!Key(parts, true)) break;
                    yield return true;
                    Key(parts, false);
                    yield return true;
                    break;
                case "hold":
                    Key(parts, true);
                    break;
                case "release":
                    Key(parts, false);
                    break;
                case "click":
                case "rclick":
                    int button = parts[0] == "click" ? 0 : 1;
                    float x = Number(parts, 1), y = Number(parts, 2);
                    Engine.SetMouseButton(button, true, x, y);
                    yield return true;
                    Engine.SetMouseButton(button, false, x, y);
                    yield return true;
                    break;
                case "type":
                    Engine.TypeText(rest);
                    break;
                case "look":
                    Engine.AddMouseDelta(Number(parts, 1), Number(parts, 2));
                    yield return true;
                    break;
                case "wheel":
                    Engine.Wheel((int)Number(parts, 1));
                    yield return true;
                    break;
                case "screen":
                    foreach (var s in Engine.ScreenLines()) Console.Out.WriteLine("screen: " + s);
                    Console.Out.WriteLine("screen: end");
                    Console.Out.Flush();
                    break;
                case "quit":
                    Application.Quit(0);
                    break;
                default:
                    Console.Out.WriteLine("script: unknown command: " + text);
                    break;
            }
        }

        static float Number(string[] parts, int i)
            => parts.Length > i && float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;

        static bool Key(string[] parts, bool down)
        {
            if (parts.Length > 1 && Engine.SetKey(parts[1], down)) return true;
            Console.Out.WriteLine("script: unknown key: " + (parts.Length > 1 ? parts[1] : ""));
            return false;
        }
    }
}

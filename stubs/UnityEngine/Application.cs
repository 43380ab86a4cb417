// Stand-in for the engine's application services: Application, Time, Debug, Screen, Cursor,
// Display, SystemInfo, Resources and PlayerPrefs, as plain .NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>The running program.</summary>
    public static class Application
    {
        /// <summary>A writable per-user folder: "Quavolio" under the local application data folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Quavolio");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>"StreamingAssets" beside the program.</summary>
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>Frames per second to aim for; 0 or less means the default cap of 60.</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Ends the program with code 0 after this frame.</summary>
        public static void Quit() => Quit(0);

        /// <summary>Ends the program with the given code after this frame.</summary>
        public static void Quit(int exitCode)
        {
            if (Engine.QuitRequested) return;
            Engine.QuitRequested = true;
            Engine.ExitCode = exitCode;
        }
    }

    /// <summary>Frame timing, from the real clock.</summary>
    public static class Time
    {
        /// <summary>Seconds the last frame took (capped at a third of a second).</summary>
        public static float deltaTime { get; internal set; }
        /// <summary>Seconds the last frame took.</summary>
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>Game time at the start of this frame.</summary>
        public static float time { get; internal set; }
        /// <summary>Real seconds since start-up at the start of this frame.</summary>
        public static float unscaledTime { get; internal set; }
        /// <summary>Real seconds since start-up, now.</summary>
        public static float realtimeSinceStartup => (float)Engine.Clock.Elapsed.TotalSeconds;
        /// <summary>Frames started so far.</summary>
        public static int frameCount { get; internal set; }
    }

    /// <summary>Logging to standard output; safe from any thread.</summary>
    public static class Debug
    {
        static readonly object Gate = new object();

        static void Write(string text)
        {
            lock (Gate)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }

        /// <summary>Logs a message.</summary>
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>Logs an error.</summary>
        public static void LogError(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>Logs an exception with its stack trace.</summary>
        public static void LogException(Exception exception) => Write(exception?.ToString() ?? "Null");
    }

    /// <summary>Window modes.</summary>
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    /// <summary>The window: a fixed 1600x900.</summary>
    public static class Screen
    {
        /// <summary>Width in pixels.</summary>
        public static int width => 1600;
        /// <summary>Height in pixels.</summary>
        public static int height => 900;
        /// <summary>The window mode last asked for.</summary>
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        /// <summary>Stores the mode; the size stays fixed.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) => fullScreenMode = fullscreenMode;
    }

    /// <summary>Cursor lock states.</summary>
    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>The mouse cursor's state.</summary>
    public static class Cursor
    {
        /// <summary>Whether the cursor is locked to the window centre.</summary>
        public static CursorLockMode lockState { get; set; }
        /// <summary>Whether the cursor is drawn.</summary>
        public static bool visible { get; set; } = true;
    }

    /// <summary>A monitor.</summary>
    public class Display
    {
        /// <summary>The main monitor.</summary>
        public static Display main { get; } = new Display();
        /// <summary>Native width.</summary>
        public int systemWidth => Screen.width;
        /// <summary>Native height.</summary>
        public int systemHeight => Screen.height;
    }

    /// <summary>What the machine supports.</summary>
    public static class SystemInfo
    {
        /// <summary>False: nothing runs on a GPU here.</summary>
        public static bool supportsComputeShaders => false;
    }

    /// <summary>An operation that may finish later; here they finish at once.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>Always true.</summary>
        public bool isDone => true;
    }

    /// <summary>Asset lookup in the blank placeholder files of the Resources folder beside the program.</summary>
    public static class Resources
    {
        /// <summary>A blank T for the file at the path (no extension), the same object each time; null where there is none.</summary>
        public static T Load<T>(string path) where T : Object => Placeholders.Load<T>(path);
        /// <summary>A blank T for each fitting file in the folder at the path and its subfolders; empty where there are none.</summary>
        public static T[] LoadAll<T>(string path) where T : Object => Placeholders.LoadAll<T>(path);
        /// <summary>The built-in meshes ("Sphere.fbx", "Cylinder.fbx", "Cube.fbx", "Capsule.fbx").</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
            => Enum.TryParse(Path.GetFileNameWithoutExtension(path), out PrimitiveType type) ? Primitives.Get(type) as T : null;
        /// <summary>Nothing to unload.</summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    /// <summary>Small saved values, kept in playerprefs.json in the persistent data folder.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;

        static string File => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                try { _values = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) : null; }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs couldn't be read (" + e.Message + ")"); }
                return _values ??= new Dictionary<string, string>();
            }
        }

        /// <summary>The stored string, or the default.</summary>
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) ? v : defaultValue;
        /// <summary>Stores a string (written by Save).</summary>
        public static void SetString(string key, string value) => Values[key] = value;
        /// <summary>Writes the values to disk.</summary>
        public static void Save() => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values));
    }
}

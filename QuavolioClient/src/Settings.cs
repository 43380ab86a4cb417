/*
 * Holds the player's options and the key bindings they drive. Load fills the current instance from
 * a JSON file under the persistent data folder, clamps it, and hands the changed bindings to
 * Controls. Save reads the bindings back out of Controls and writes the file only when Load was
 * asked to keep settings. Apply pushes the values into the engine, and redoes the fullscreen and
 * quality changes only when they differ from what it last applied. Controls maps each action to a
 * device path string and caches the resolved button for each action, dropping that cache whenever
 * a binding or the current keyboard or mouse changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Quavolio.Client
{
    /// <summary>The options screen's values: sensitivity, FOV, display, volume, the player's
    /// name, the last server and changed key bindings.</summary>
    [Serializable]
    public sealed class Settings
    {
        /// <summary>
        /// Bounds that Clamp enforces on whatever the file or the options screen supplies.
        /// </summary>
        public const float MinSensitivity = 0.2f, MaxSensitivity = 3f;
        public const float MinFov = 60f, MaxFov = 100f;
        /// <summary>
        /// Quality is an index into these names, and their count bounds it in Clamp: 0 is Low, 2 is
        /// High.
        /// </summary>
        public static readonly string[] QualityNames = { "Low", "Medium", "High" };

        public float Sensitivity = 1f;
        public float FieldOfView = 70f;
        public bool InvertY;
        public bool Fullscreen;
        public int Quality = 2;
        public bool VSync = true;
        public float MasterVolume = 0.8f, EffectsVolume = 1f, AmbienceVolume = 0.7f;
        // Who you are across launches, and where you last joined.
        public string Name = "", LastServer = "";
        /// <summary>Key bindings the player has changed, as "Action=Keyboard/path" entries.</summary>
        public List<string> Bindings = new();

        /// <summary>
        /// -1 matches no preset, so the first Apply always runs ApplyQuality.
        /// </summary>
        int _appliedQuality = -1;

        public Settings() { }

        /// <summary>
        /// Falls back to plain defaults if Load has not run; _kept is then false, so Save won't
        /// write them.
        /// </summary>
        public static Settings Current => _current ?? (_current = new Settings());
        static Settings _current;

        static string Path => System.IO.Path.Combine(Application.persistentDataPath, "settings.json");
        static bool _kept;

        /// <summary>Starts from the defaults; only when kept are they read from, and later
        /// saved to, the settings file.</summary>
        public static void Load(bool keep)
        {
            // Keep is recorded before the early return so that Save honours it later.
            _kept = keep;
            _current = new Settings();
            if (!keep) return;
            try
            {
                // FromJsonOverwrite only replaces the fields the file contains, so values missing
                // from an older file keep their defaults.
                if (File.Exists(Path)) JsonUtility.FromJsonOverwrite(File.ReadAllText(Path), _current);
            }
            catch (Exception e) { Debug.LogWarning("Settings couldn't be read (" + e.Message + "), using the defaults"); _current = new Settings(); }
            // Runs on both paths, which also turns null strings or a null list from the file back
            // into empty ones.
            _current.Clamp();
            Controls.Load(_current.Bindings);
        }

        public void Save()
        {
            // Clamped before serialising, so out-of-range values are never written.
            Clamp();
            // The options screen changes these while the game plays, so they are read out here
            // rather than kept as a list that only Load set.
            Bindings = Controls.Changed();
            if (!_kept) return;   // not kept: applied, but not written to the file
            // The second argument pretty-prints the JSON.
            try { File.WriteAllText(Path, JsonUtility.ToJson(this, true)); }
            catch (Exception e) { Debug.LogWarning("Settings couldn't be saved (" + e.Message + ")"); }
        }

        void Clamp()
        {
            Sensitivity = Mathf.Clamp(Sensitivity, MinSensitivity, MaxSensitivity);
            FieldOfView = Mathf.Clamp(FieldOfView, MinFov, MaxFov);
            Quality = Mathf.Clamp(Quality, 0, QualityNames.Length - 1);
            MasterVolume = Mathf.Clamp01(MasterVolume);
            EffectsVolume = Mathf.Clamp01(EffectsVolume);
            AmbienceVolume = Mathf.Clamp01(AmbienceVolume);
            Name ??= "";
            LastServer ??= "";
            Bindings ??= new List<string>();
        }

        /// <summary>
        /// Volume and vsync are set on every call; fullscreen and quality go through the engine
        /// only when they changed since the last Apply.
        /// </summary>
        public void Apply()
        {
            AudioListener.volume = MasterVolume;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // _appliedFullscreen starts null, so the first Apply always sets the window mode.
            // Going windowed resizes to 1600x900 only if the screen isn't windowed already.
            if (_appliedFullscreen != Fullscreen)
            {
                _appliedFullscreen = Fullscreen;
                if (Fullscreen) Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
                else if (Screen.fullScreenMode != FullScreenMode.Windowed) Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            }
            if (_appliedQuality != Quality)
            {
                _appliedQuality = Quality;
                ApplyQuality(Quality);
            }
        }

        bool? _appliedFullscreen;

        // Lower presets cut render scale, shadow distance, cascades and resolution, MSAA
        // and the level-of-detail bias.
        static void ApplyQuality(int q)
        {
            // Pipeline settings change only under URP; lodBias is set either way. For example q =
            // 1 gives 80 m shadows, a 2048 shadow map, 4 cascades and 2x MSAA.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipe)
            {
                pipe.renderScale = q == 0 ? 0.8f : 1f;
                pipe.shadowDistance = q == 0 ? 50f : q == 1 ? 80f : 120f;
                pipe.shadowCascadeCount = q == 0 ? 2 : 4;
                pipe.mainLightShadowmapResolution = q == 0 ? 1024 : q == 1 ? 2048 : 4096;
                pipe.msaaSampleCount = q == 0 ? 1 : q == 1 ? 2 : 4;
            }
            QualitySettings.lodBias = q == 0 ? 0.6f : q == 1 ? 0.8f : 1f;
        }
    }

    /// <summary>The controls, each action bound to one key or mouse button path that the
    /// player can rebind.</summary>
    public static class Controls
    {
        static Keyboard _kb;
        static Mouse _mouse;

        /// <summary>
        /// Paths are "Device/control" strings, resolved by Find against the current device.
        /// </summary>
        static readonly Dictionary<GameAction, string> Defaults = new Dictionary<GameAction, string>
        {
            [GameAction.Forward] = "Keyboard/w",
            [GameAction.Back] = "Keyboard/s",
            [GameAction.Left] = "Keyboard/a",
            [GameAction.Right] = "Keyboard/d",
            [GameAction.Sprint] = "Keyboard/leftShift",
            [GameAction.Crouch] = "Keyboard/c",
            [GameAction.Fire] = "Mouse/leftButton",
            [GameAction.PieceList] = "Mouse/rightButton",
            [GameAction.Use] = "Keyboard/e",
            [GameAction.Reload] = "Keyboard/r",
            [GameAction.Inventory] = "Keyboard/tab",
            [GameAction.Hotbar1] = "Keyboard/1",
            [GameAction.Hotbar2] = "Keyboard/2",
            [GameAction.Hotbar3] = "Keyboard/3",
            [GameAction.Hotbar4] = "Keyboard/4",
            [GameAction.Hotbar5] = "Keyboard/5",
            [GameAction.Hotbar6] = "Keyboard/6",
            [GameAction.View] = "Keyboard/v",
            [GameAction.DevReadout] = "Keyboard/f3",
        };

        // The actions in the order the options screen lists them.
        public static readonly GameAction[] All = (GameAction[])Enum.GetValues(typeof(GameAction));

        public static string Label(GameAction action) => action switch
        {
            GameAction.Forward => "Move forward",
            GameAction.Back => "Move back",
            GameAction.Left => "Move left",
            GameAction.Right => "Move right",
            GameAction.Sprint => "Sprint",
            GameAction.Crouch => "Crouch",
            GameAction.Fire => "Shoot, swing or build",
            GameAction.PieceList => "Building pieces",
            GameAction.Use => "Use, pick up, open",
            GameAction.Reload => "Reload, turn a piece",
            GameAction.Inventory => "Inventory",
            GameAction.Hotbar1 => "Hotbar 1",
            GameAction.Hotbar2 => "Hotbar 2",
            GameAction.Hotbar3 => "Hotbar 3",
            GameAction.Hotbar4 => "Hotbar 4",
            GameAction.Hotbar5 => "Hotbar 5",
            GameAction.Hotbar6 => "Hotbar 6",
            GameAction.View => "First or third person",
            GameAction.DevReadout => "Network readout",
            _ => action.ToString(),
        };

        /// <summary>Loaded from the settings file; whatever differs from the defaults gets
        /// written back there on save.</summary>
        static readonly Dictionary<GameAction, string> _bound = new Dictionary<GameAction, string>(Defaults);

        /// <summary>
        /// Starts again from the defaults, then overlays each "Action=path" entry. Entries with no
        /// '=', with '=' first, or naming no known action are skipped, and a later entry for the
        /// same action wins: "Fire=Keyboard/f" rebinds Fire to the F key.
        /// </summary>
        public static void Load(List<string> changed)
        {
            _bound.Clear();
            foreach (var kv in Defaults) _bound[kv.Key] = kv.Value;
            foreach (var entry in changed)
            {
                var eq = entry.IndexOf('=');
                if (eq > 0 && Enum.TryParse(entry.Substring(0, eq), out GameAction action))
                    _bound[action] = entry.Substring(eq + 1);
            }
            // Cached controls point at the old paths, so they are dropped here.
            _controls.Clear();
        }

        /// <summary>
        /// Only differences from the defaults are listed, so a fresh install saves an empty list;
        /// an action bound back to its default drops out again.
        /// </summary>
        public static List<string> Changed()
        {
            var list = new List<string>();
            foreach (var kv in _bound)
                if (!Defaults.TryGetValue(kv.Key, out var d) || d != kv.Value)
                    list.Add($"{kv.Key}={kv.Value}");
            return list;
        }

        /// <summary>Two actions don't share a key. The newly bound action takes the key, and if
        /// another action had that key it gets the one just given away, so nothing ends up
        /// performing nothing by surprise.</summary>
        public static void Bind(GameAction action, string path)
        {
            // For example, binding Forward (on w) to "Keyboard/s" moves Back, which had s, onto w.
            var previous = _bound[action];
            foreach (var other in All)
                if (other != action && _bound[other] == path) _bound[other] = previous;
            _bound[action] = path;
            // Clearing the cache makes Held and Pressed resolve the new path on their next call.
            _controls.Clear();
        }

        public static void ResetAll()
        {
            foreach (var kv in Defaults) _bound[kv.Key] = kv.Value;
            _controls.Clear();
        }

        static readonly Dictionary<GameAction, ButtonControl> _controls = new Dictionary<GameAction, ButtonControl>();

        static ButtonControl Control(GameAction action)
        {
            // A replaced or reconnected device brings new control objects, so every cached one is
            // discarded.
            if (!ReferenceEquals(_kb, Keyboard.current) || !ReferenceEquals(_mouse, Mouse.current))
            {
                _controls.Clear();
                _kb = Keyboard.current;
                _mouse = Mouse.current;
            }
            if (_controls.TryGetValue(action, out var cached)) return cached;
            // A null result is cached too, so a path that doesn't resolve keeps reading as
            // unpressed until the cache is cleared.
            return _controls[action] = Find(_bound[action]);
        }

        /// <summary>
        /// The text before the slash picks the device: only paths starting with "Mouse" use the
        /// mouse, and any other path is looked up on the keyboard. The text after it is the control
        /// name, as in "leftShift".
        /// </summary>
        static ButtonControl Find(string path)
        {
            var slash = path.IndexOf('/');
            if (slash <= 0) return null;
            InputDevice device = path.StartsWith("Mouse") ? Mouse.current : (InputDevice)Keyboard.current;
            return device?.TryGetChildControl<ButtonControl>(path.Substring(slash + 1));
        }

        /// <summary>
        /// With no device or no matching control, an action reads as not held and not pressed.
        /// </summary>
        public static bool Held(GameAction action) => Control(action)?.isPressed ?? false;
        public static bool Pressed(GameAction action) => Control(action)?.wasPressedThisFrame ?? false;

        /// <summary>What an action is bound to, as the Options screen says it.</summary>
        public static string KeyName(GameAction action) => Describe(_bound[action]);

        /// <summary>
        /// Mouse buttons get fixed names. Keys use the device's display name, falling back to the
        /// control name. A path that doesn't resolve shows just the text after its slash.
        /// </summary>
        public static string Describe(string path)
        {
            var control = Find(path);
            if (control != null && control.device is Mouse)
                return control.name switch
                {
                    "leftButton" => "Left mouse",
                    "rightButton" => "Right mouse",
                    "middleButton" => "Middle mouse",
                    "forwardButton" => "Mouse forward",
                    "backButton" => "Mouse back",
                    _ => control.displayName,
                };
            if (control != null) return string.IsNullOrEmpty(control.displayName) ? control.name : control.displayName;
            var slash = path.IndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>The key or button pressed this frame, as the path it is bound by. Escape
        /// is never returned.</summary>
        public static string PressedNow()
        {
            // Keys are checked before mouse buttons, and the first key pressed in allKeys order
            // wins. The path returned has the same form that Find resolves and Bind stores.
            var kb = Keyboard.current;
            if (kb != null)
                foreach (var key in kb.allKeys)
                    if (key != null && key.wasPressedThisFrame && key.keyCode != Key.Escape)
                        return "Keyboard/" + key.name;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.leftButton.wasPressedThisFrame) return "Mouse/leftButton";
                if (mouse.rightButton.wasPressedThisFrame) return "Mouse/rightButton";
                if (mouse.middleButton.wasPressedThisFrame) return "Mouse/middleButton";
                if (mouse.forwardButton.wasPressedThisFrame) return "Mouse/forwardButton";
                if (mouse.backButton.wasPressedThisFrame) return "Mouse/backButton";
            }
            return null;
        }
    }
}

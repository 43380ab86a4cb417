// Stand-in for the Input System package: a keyboard and a mouse whose controls (named as the
// package names them) are set by the Player from its input script.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Keyboard keys, in the package's order (allKeys follows it).</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock,
        PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>A named input control, possibly with child controls.</summary>
    public class InputControl
    {
        internal readonly List<InputControl> Children = new List<InputControl>();

        /// <summary>The control's path name, e.g. "leftShift".</summary>
        public string name { get; internal set; }
        /// <summary>The name shown to players, e.g. "Left Shift".</summary>
        public string displayName { get; internal set; }
        /// <summary>The device the control belongs to.</summary>
        public InputDevice device { get; internal set; }

        /// <summary>The child control at a path such as "w" or "leftButton", or null.</summary>
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            foreach (var c in Children)
                if (string.Equals(c.name, path, StringComparison.OrdinalIgnoreCase)) return c as TControl;
            return null;
        }

        /// <inheritdoc/>
        public override string ToString() => "/" + (device == this ? name : device?.name + "/" + name);
    }

    /// <summary>A control with a value.</summary>
    public abstract class InputControl<TValue> : InputControl
    {
        /// <summary>The value this frame.</summary>
        public abstract TValue ReadValue();
    }

    /// <summary>An input device.</summary>
    public class InputDevice : InputControl
    {
        internal T Add<T>(T control, string name, string displayName) where T : InputControl
        {
            control.name = name;
            control.displayName = displayName;
            control.device = this;
            Children.Add(control);
            return control;
        }
    }

    /// <summary>A read-only view of an array.</summary>
    public readonly struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        readonly TValue[] _array;

        internal ReadOnlyArray(TValue[] array) { _array = array; }

        /// <summary>Number of items.</summary>
        public int Count => _array?.Length ?? 0;
        /// <summary>Item by index.</summary>
        public TValue this[int index] => _array[index];

        /// <summary>Enumerates the items.</summary>
        public Enumerator GetEnumerator() => new Enumerator(_array);
        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Walks the items.</summary>
        public struct Enumerator : IEnumerator<TValue>
        {
            readonly TValue[] _array;
            int _i;

            internal Enumerator(TValue[] array) { _array = array; _i = -1; }

            /// <summary>The current item.</summary>
            public TValue Current => _array[_i];
            object IEnumerator.Current => Current;
            /// <summary>Steps on.</summary>
            public bool MoveNext() => ++_i < (_array?.Length ?? 0);
            /// <summary>Back to the start.</summary>
            public void Reset() => _i = -1;
            /// <summary>Nothing to free.</summary>
            public void Dispose() { }
        }
    }

    /// <summary>The keyboard.</summary>
    public class Keyboard : InputDevice
    {
        readonly KeyControl[] _keys;

        /// <summary>The keyboard (always present here).</summary>
        public static Keyboard current { get; } = new Keyboard();

        Keyboard()
        {
            name = displayName = "Keyboard";
            device = this;
            var keys = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[keys.Length - 1];
            for (int i = 1; i < keys.Length; i++)
            {
                var k = keys[i];
                _keys[i - 1] = Add(new KeyControl { keyCode = k }, InputHub.ControlName(k), InputHub.DisplayName(k));
            }
        }

        /// <summary>Every key, in Key order.</summary>
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(_keys);
        /// <summary>A key's control.</summary>
        public KeyControl this[Key key] => _keys[(int)key - 1];
        /// <summary>The Escape key.</summary>
        public KeyControl escapeKey => this[Key.Escape];
    }

    /// <summary>A pointing device.</summary>
    public class Pointer : InputDevice
    {
        /// <summary>Movement this frame, in pixels.</summary>
        public Vector2Control delta { get; }
        /// <summary>Position in pixels, y up.</summary>
        public Vector2Control position { get; }

        internal Pointer()
        {
            delta = Add(new Vector2Control(), "delta", "Delta");
            position = Add(new Vector2Control(), "position", "Position");
        }
    }

    /// <summary>The mouse.</summary>
    public class Mouse : Pointer
    {
        /// <summary>The mouse (always present here).</summary>
        public static Mouse current { get; } = new Mouse();

        Mouse()
        {
            name = displayName = "Mouse";
            device = this;
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button");
            forwardButton = Add(new ButtonControl(), "forwardButton", "Forward");
            backButton = Add(new ButtonControl(), "backButton", "Back");
        }

        /// <summary>Buttons.</summary>
        public ButtonControl leftButton { get; }
        /// <summary>Buttons.</summary>
        public ButtonControl rightButton { get; }
        /// <summary>Buttons.</summary>
        public ButtonControl middleButton { get; }
        /// <summary>Buttons.</summary>
        public ButtonControl forwardButton { get; }
        /// <summary>Buttons.</summary>
        public ButtonControl backButton { get; }
    }

    // Input state changes from the Player, applied at the start of a frame.
    internal static class InputHub
    {
        static Vector2 _pendingDelta;

        internal static string ControlName(Key k)
        {
            var s = k.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        internal static string DisplayName(Key k)
        {
            var s = k.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            var b = new StringBuilder();
            foreach (var ch in s)
            {
                if (b.Length > 0 && char.IsUpper(ch) && !char.IsUpper(b[b.Length - 1])) b.Append(' ');
                b.Append(ch);
            }
            return b.ToString();
        }

        internal static void BeginFrame()
        {
            Mouse.current.delta.Value = _pendingDelta;
            _pendingDelta = Vector2.zero;
        }

        internal static void AddDelta(Vector2 d) => _pendingDelta += d;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A control with a float value.</summary>
    public class AxisControl : InputControl<float>
    {
        internal float Value;

        /// <summary>The value this frame.</summary>
        public override float ReadValue() => Value;
    }

    /// <summary>A button: pressed or not, with the frame it changed.</summary>
    public class ButtonControl : AxisControl
    {
        int _pressFrame = -1, _releaseFrame = -1;

        /// <summary>Held down now.</summary>
        public bool isPressed => Value > 0.5f;
        /// <summary>Went down in this frame (true in exactly one frame per press).</summary>
        public bool wasPressedThisFrame => _pressFrame == Time.frameCount;
        /// <summary>Went up in this frame.</summary>
        public bool wasReleasedThisFrame => _releaseFrame == Time.frameCount;

        // Called between frames, so the change belongs to the next frame.
        internal void Set(bool down)
        {
            if (down == isPressed) return;
            Value = down ? 1f : 0f;
            if (down) _pressFrame = Time.frameCount + 1;
            else _releaseFrame = Time.frameCount + 1;
        }
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        /// <summary>Which key this is.</summary>
        public Key keyCode { get; internal set; }
    }

    /// <summary>A control with a 2D value.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Value;

        /// <summary>The value this frame.</summary>
        public override Vector2 ReadValue() => Value;
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Presses or releases a key (Input System name such as "w", "leftShift", "1", "escape", "enter")
        /// or a mouse button ("leftButton"...) for the next frame; a key press also reaches OnGUI as KeyDown.
        /// False for an unknown name.</summary>
        public static bool SetKey(string name, bool down)
        {
            var mouseButton = Mouse.current.TryGetChildControl<ButtonControl>(name);
            if (mouseButton != null)
            {
                mouseButton.Set(down);
                return true;
            }
            var key = Keyboard.current.TryGetChildControl<KeyControl>(name);
            if (key == null) return false;
            key.Set(down);
            if (down) GUI.Queue(new Event { type = EventType.KeyDown, keyCode = ToKeyCode(key.keyCode) });
            return true;
        }

        /// <summary>Presses or releases a mouse button (0 left, 1 right) at a GUI point (top left is 0 0),
        /// for the Input System and as an IMGUI MouseDown or MouseUp.</summary>
        public static void SetMouseButton(int button, bool down, float x, float y)
        {
            var mouse = Mouse.current;
            mouse.position.Value = new Vector2(x, Screen.height - y);
            (button == 0 ? mouse.leftButton : button == 1 ? mouse.rightButton : mouse.middleButton).Set(down);
            GUI.RawMouse = new Vector2(x, y);
            GUI.Queue(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = button, mousePosition = new Vector2(x, y) });
        }

        /// <summary>Turns the mouse wheel by notches (negative up) at the pointer: one IMGUI ScrollWheel event a
        /// notch, with delta.y 3 down or -3 up, as the engine gives a notch.</summary>
        public static void Wheel(int notches)
        {
            for (int i = 0; i < Math.Abs(notches); i++)
                GUI.Queue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, 3 * Math.Sign(notches)), mousePosition = GUI.RawMouse });
        }

        /// <summary>Adds mouse movement for the next frame.</summary>
        public static void AddMouseDelta(float dx, float dy) => InputHub.AddDelta(new Vector2(dx, dy));

        /// <summary>Types characters into OnGUI, one KeyDown event each.</summary>
        public static void TypeText(string text)
        {
            foreach (var ch in text) GUI.Queue(new Event { type = EventType.KeyDown, character = ch });
        }

        static KeyCode ToKeyCode(Key k) => k switch
        {
            >= Key.A and <= Key.Z => KeyCode.A + (k - Key.A),
            >= Key.Digit1 and <= Key.Digit9 => KeyCode.Alpha1 + (k - Key.Digit1),
            Key.Digit0 => KeyCode.Alpha0,
            Key.Enter => KeyCode.Return,
            Key.NumpadEnter => KeyCode.KeypadEnter,
            Key.Backspace => KeyCode.Backspace,
            Key.Tab => KeyCode.Tab,
            Key.Escape => KeyCode.Escape,
            Key.Space => KeyCode.Space,
            Key.Delete => KeyCode.Delete,
            Key.UpArrow => KeyCode.UpArrow,
            Key.DownArrow => KeyCode.DownArrow,
            Key.RightArrow => KeyCode.RightArrow,
            Key.LeftArrow => KeyCode.LeftArrow,
            _ => KeyCode.None,
        };
    }
}

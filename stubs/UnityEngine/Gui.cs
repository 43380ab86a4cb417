// Stand-in for the engine's immediate-mode GUI (IMGUI): controls answer the input events the
// Player queues, and each Repaint records what was drawn so the Player can print it.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>Kinds of IMGUI event.</summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>Keys as IMGUI events name them.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    }

    /// <summary>Where text sits in its rect.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>Font styles.</summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>What happens to text that does not fit.</summary>
    public enum TextClipping { Overflow, Clip }

    /// <summary>The IMGUI event being handled by OnGUI.</summary>
    public sealed class Event
    {
        Vector2 _raw;

        /// <summary>The event OnGUI is handling now.</summary>
        public static Event current { get; set; }

        /// <summary>The event's kind (Used once a control has taken it).</summary>
        public EventType type { get; set; }
        /// <summary>Mouse button: 0 left, 1 right, 2 middle.</summary>
        public int button { get; set; }
        /// <summary>The key, for KeyDown.</summary>
        public KeyCode keyCode { get; set; }
        /// <summary>The typed character, for KeyDown.</summary>
        public char character { get; set; }
        /// <summary>Mouse or wheel movement.</summary>
        public Vector2 delta { get; set; }

        /// <summary>Mouse position in the current GUI.matrix's space, y down.</summary>
        public Vector2 mousePosition
        {
            get => GUI.matrix.inverse.MultiplyPoint3x4(_raw);
            set => _raw = value;
        }

        internal Vector2 Raw => _raw;

        /// <summary>Marks the event as taken, so later controls see Used.</summary>
        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }
    }

    /// <summary>Immediate-mode GUI controls.</summary>
    public class GUI
    {
        static readonly List<Event> Pending = new List<Event>();
        static readonly Stack<(Matrix4x4, Rect)> Scrolls = new Stack<(Matrix4x4, Rect)>();
        static readonly Rect NoClip = new Rect(-1e9f, -1e9f, 2e9f, 2e9f);
        static GUISkin _skin;
        static object _owner;
        static int _control;
        static string _nextName, _focusKey, _focusName = "", _hotSlider;
        static Rect _clip = NoClip;

        internal static Vector2 RawMouse;
        internal static readonly List<(string Kind, Rect Rect, string Text)> Drawn = new List<(string, Rect, string)>();

        /// <summary>Tint for everything drawn.</summary>
        public static Color color { get; set; } = Color.white;
        /// <summary>Order between OnGUI owners: lower is drawn on top and sees input first.</summary>
        public static int depth { get; set; }
        /// <summary>Transform applied to drawing and to mouse positions.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>The skin (never null).</summary>
        public static GUISkin skin
        {
            get => _skin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => _skin = value;
        }

        internal static void Queue(Event e) => Pending.Add(e);

        internal static Event[] TakeEvents()
        {
            var a = Pending.ToArray();
            Pending.Clear();
            return a;
        }

        internal static void BeginRepaint() => Drawn.Clear();

        // Each OnGUI call starts from a clean state, as in the engine.
        internal static void ResetState(Event e, object owner)
        {
            Event.current = e;
            _owner = owner;
            _control = 0;
            _nextName = null;
            depth = 0;
            matrix = Matrix4x4.identity;
            color = Color.white;
            Scrolls.Clear();
            _clip = NoClip;
        }

        // Controls are told apart by their owner and their order within the OnGUI call.
        static string NextKey(out string name)
        {
            name = _nextName;
            _nextName = null;
            return _owner?.GetHashCode() + ":" + _control++;
        }

        static Rect ToScreen(Rect r)
        {
            var a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0));
            var b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            return new Rect(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Abs(b.x - a.x), MathF.Abs(b.y - a.y));
        }

        static bool Hit(Event e, Rect r) => r.Contains(e.mousePosition) && _clip.Contains(e.Raw);

        static void Record(string kind, Rect r, string text)
        {
            if (Event.current?.type != EventType.Repaint) return;
            var s = ToScreen(r);
            if (s.xMax < _clip.x || s.x > _clip.xMax || s.yMax < _clip.y || s.y > _clip.yMax) return;
            Drawn.Add((kind, s, text ?? ""));
        }

        /// <summary>Draws text.</summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);

        /// <summary>Draws a texture (nothing is drawn here); recorded with the colour it is tinted, as #RRGGBBAA.</summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            Color32 c = color;
            Record("texture", position, $"#{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}");
        }

        /// <summary>A button: true on the left-button MouseUp inside it.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            NextKey(out _);
            Record("button", position, text);
            var e = Event.current;
            if (e == null || e.button != 0 || !Hit(e, position)) return false;
            if (e.type == EventType.MouseDown) e.Use();
            else if (e.type == EventType.MouseUp)
            {
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>A one-line text field: a click focuses it; typed characters and Backspace edit it.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var key = NextKey(out var name);
            text ??= "";
            var e = Event.current;
            if (_focusKey == key) _focusName = name ?? "";
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && Hit(e, position))
            {
                _focusKey = key;
                _focusName = name ?? "";
                e.Use();
            }
            else if (e != null && e.type == EventType.KeyDown && _focusKey == key)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    if (maxLength < 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Record("field", position, text);
            return text;
        }

        /// <summary>Names the next control, for GetNameOfFocusedControl.</summary>
        public static void SetNextControlName(string name) => _nextName = name;

        /// <summary>The name of the text field with keyboard focus ("" for none or unnamed).</summary>
        public static string GetNameOfFocusedControl() => _focusName;

        /// <summary>A slider that follows a click or drag along it.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            var key = NextKey(out _);
            var e = Event.current;
            if (e != null && e.button == 0)
            {
                bool down = e.type == EventType.MouseDown && Hit(e, position);
                if (down || (e.type == EventType.MouseDrag && _hotSlider == key))
                {
                    _hotSlider = key;
                    value = leftValue + (rightValue - leftValue) * Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
                    e.Use();
                }
                else if (e.type == EventType.MouseUp && _hotSlider == key)
                {
                    _hotSlider = null;
                    e.Use();
                }
            }
            Record("slider", position, value.ToString("0.##", CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>Starts a scrolled, clipped area; contents use viewRect's coordinates.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Scrolls.Push((matrix, _clip));
            var s = ToScreen(position);
            float x0 = MathF.Max(s.x, _clip.x), y0 = MathF.Max(s.y, _clip.y);
            _clip = new Rect(x0, y0, MathF.Max(0, MathF.Min(s.xMax, _clip.xMax) - x0), MathF.Max(0, MathF.Min(s.yMax, _clip.yMax) - y0));
            matrix = matrix * Matrix4x4.Translate(new Vector3(position.x - scrollPosition.x, position.y - scrollPosition.y, 0));
            return scrollPosition;
        }

        /// <summary>Ends the area BeginScrollView started.</summary>
        public static void EndScrollView()
        {
            if (Scrolls.Count == 0) return;
            (matrix, _clip) = Scrolls.Pop();
        }
    }

    /// <summary>Spacing on each side of a rect.</summary>
    public class RectOffset
    {
        /// <summary>Sides.</summary>
        public int left, right, top, bottom;

        /// <summary>All zero.</summary>
        public RectOffset() { }

        /// <summary>Makes an offset.</summary>
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    /// <summary>How a control looks in one state.</summary>
    public sealed class GUIStyleState
    {
        /// <summary>Background image.</summary>
        public Texture2D background { get; set; }
        /// <summary>Text colour.</summary>
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    /// <summary>How a control looks; values are stored only.</summary>
    public sealed class GUIStyle
    {
        /// <summary>A plain style.</summary>
        public GUIStyle() { }

        /// <summary>A copy of another style.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            alignment = other.alignment;
            border = other.border;
            margin = other.margin;
            padding = other.padding;
            clipping = other.clipping;
            fixedHeight = other.fixedHeight;
            fixedWidth = other.fixedWidth;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }

        /// <summary>A style that draws nothing.</summary>
        public static GUIStyle none => new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
    }

    /// <summary>Text field settings of a skin.</summary>
    public sealed class GUISettings
    {
        /// <summary>Caret colour.</summary>
        public Color cursorColor { get; set; } = Color.white;
        /// <summary>Selection colour.</summary>
        public Color selectionColor { get; set; } = Color.white;
    }

    /// <summary>The GUI's look.</summary>
    public sealed class GUISkin : ScriptableObject
    {
        /// <summary>Text field settings (never null).</summary>
        public GUISettings settings { get; } = new GUISettings();
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>What the last Repaint drew: one "kind x y width height text" line per label, button,
        /// field, slider and texture (its tint for text), in GUI pixels (top left is 0 0).</summary>
        public static string[] ScreenLines()
        {
            var lines = new List<string>();
            foreach (var (kind, r, text) in GUI.Drawn)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0} {2:0} {3:0} {4:0} {5}", kind, r.x, r.y, r.width, r.height, text.Replace("\n", " ")));
            return lines.ToArray();
        }
    }
}

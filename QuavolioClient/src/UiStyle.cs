using Quavolio.Net;
using UnityEngine;
namespace Quavolio.Client;

// One style for the whole screen. IMGUI places in pixels, but the pixels
// are computed from a 1080-line design, so a 4K screen gets more of them
// rather than the same control drawn smaller.
public static class UiStyle
{
    public static readonly Color Panel = new Color(.08f, .08f, .09f, .90f);
    public static readonly Color Slot = new Color(.15f, .15f, .16f, .82f);
    public static readonly Color SlotHover = new Color(.22f, .22f, .24f, .90f);
    public static readonly Color Outline = new Color(.85f, .86f, .87f, .90f);
    public static readonly Color Text = new Color(.90f, .91f, .92f);
    public static readonly Color Dim = new Color(.52f, .53f, .55f);
    public static readonly Color Track = new Color(0, 0, 0, .50f);
    public static readonly Color Fill = new Color(.80f, .81f, .82f);
    // One amber and one red for the whole game: caution, and the worst thing
    // that can happen. Both sit on dark glass, so they are deliberate, not
    // full-saturation.
    public static readonly Color Warn = new Color(.88f, .56f, .16f);
    public static readonly Color Danger = new Color(.82f, .24f, .20f);
    // The dark shade under a panel.
    public static readonly Color Shadow = new Color(0, 0, 0f, .65f);
    public static readonly Color Ok = new Color(.45f, .78f, .50f);

    static Texture2D _white;
    static GUIStyle _button, _buttonOn, _field, _title, _hint, _hintRight, _big, _note, _label, _labelRight, _small;
    static GUIStyle _slider, _thumb;
    static void Init()
    {
        // Everything below is built on first use. It touches GUI.skin, so the first property read
        // must happen inside OnGUI.
        if (_button != null) return;
        _white = Texture2D.whiteTexture;
        _button = new GUIStyle { fontSize = 15, alignment = TextAnchor.MiddleCenter,
                                 padding = new RectOffset(8, 8, 4, 4) };
        _button.normal.background = Solid(new Color(.16f, .16f, .17f, .95f));
        _button.hover.background = Solid(new Color(.25f, .25f, .27f, .95f));
        _button.active.background = Solid(new Color(.11f, .11f, .12f, .95f));
        _button.normal.textColor = _button.hover.textColor = _button.active.textColor = Text;
        // A copy of the plain button whose normal and hover share one lighter fill, while pressing
        // keeps the plain pressed look.
        _buttonOn = new GUIStyle(_button);
        _buttonOn.normal.background = _buttonOn.hover.background
            = Solid(new Color(.34f, .34f, .36f, .95f));
        _field = new GUIStyle
        {
            fontSize = 16, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
            padding = new RectOffset(10, 10, 4, 4)
        };
        _field.normal.background = _field.hover.background = Solid(new Color(.11f, .11f, .12f, .95f));
        _field.focused.background = Solid(new Color(.14f, .14f, .15f, 1));
        _field.normal.textColor = _field.hover.textColor = _field.focused.textColor = Text;
        _title = new GUIStyle { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _title.normal.textColor = Text;
        _hint = new GUIStyle { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        _hint.normal.textColor = Dim;
        // Clock and round number, at the right edge of their own strip.
        _hintRight = new GUIStyle(_hint) { alignment = TextAnchor.MiddleRight, wordWrap = false };
        _big = new GUIStyle { fontSize = 34, alignment = TextAnchor.MiddleCenter };
        _big.normal.textColor = Text;
        _note = new GUIStyle { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        _note.normal.textColor = Dim;
        // Setting name on the left edge, its control on the right.
        _label = new GUIStyle { fontSize = 14, alignment = TextAnchor.MiddleLeft };
        _label.normal.textColor = Text;
        _labelRight = new GUIStyle(_label) { alignment = TextAnchor.MiddleRight };
        _small = new GUIStyle { fontSize = 12, alignment = TextAnchor.MiddleCenter };
        _small.normal.textColor = Text;
        // Square track and thumb to match the rest of the screen; replaces
        // Unity's rounded dark bar.
        _slider = new GUIStyle { fixedHeight = 6f, border = new RectOffset(0, 0, 0, 0),
                                 margin = new RectOffset(0, 0, 9, 9) };
        _slider.normal.background = Solid(new Color(0, 0, 0, .55f));
        _thumb = new GUIStyle { fixedWidth = 12f, fixedHeight = 20f };
        _thumb.normal.background = Solid(Fill);
        _thumb.hover.background = _thumb.active.background = Solid(Color.white);
        // These two are set on the shared skin, so every IMGUI text field gets them, including
        // ones not using these styles.
        GUI.skin.settings.cursorColor = Text;
        GUI.skin.settings.selectionColor = new Color(.4f, .42f, .45f, .8f);
    }
    public static GUIStyle Button { get { Init(); return _button; } }
    public static GUIStyle ButtonOn { get { Init(); return _buttonOn; } }
    public static GUIStyle Field { get { Init(); return _field; } }
    public static GUIStyle Title { get { Init(); return _title; } }
    public static GUIStyle Hint { get { Init(); return _hint; } }
    public static GUIStyle HintRight { get { Init(); return _hintRight; } }
    public static GUIStyle Big { get { Init(); return _big; } }
    public static GUIStyle Note { get { Init(); return _note; } }
    public static GUIStyle Label { get { Init(); return _label; } }
    public static GUIStyle LabelRight { get { Init(); return _labelRight; } }
    public static GUIStyle Small { get { Init(); return _small; } }

    /// <summary>
    /// Each call allocates a new texture. Init calls it once per style state and keeps the results,
    /// so per-frame callers should do the same.
    /// </summary>
    public static Texture2D Solid(Color c)
    {
        var t = new Texture2D(1, 1) { wrapMode = TextureWrapMode.Clamp };
        t.SetPixel(0, 0, c); t.Apply();
        return t;
    }
    // Content is still laid out in pixels; this just draws that layout on a
    // 1080-line canvas instead of on the monitor's.
    public const float Height = 1080f;
    static Matrix4x4 _saved;
    public static float Width { get; private set; }
    /// <summary>
    /// Begin and End must pair around drawing, and they cannot nest, since there is only one saved
    /// matrix. Width is in design units. At 3840x2160 the scale is 2 and Width is 1920, while at
    /// 1920x1200 the scale is 1.11 and Width is 1728.
    /// </summary>
    public static void Begin()
    {
        _saved = GUI.matrix;
        float s = Screen.height / Height;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
        Width = Screen.width / s;
    }
    public static void End() => GUI.matrix = _saved;
    public static void Rect(Rect r, Color c)
    {
        // The tint is restored so it does not leak into later GUI calls.
        Init(); Color was = GUI.color; GUI.color = c;
        GUI.DrawTexture(r, _white); GUI.color = was;
    }
    public static void Frame(Rect r, Color c, float t)
    {
        // Top and bottom run full width, and the sides fit between them, so no corner is drawn
        // twice and translucent colours stay even. t is the edge thickness.
        Rect(new Rect(r.x, r.y, r.width, t), c);
        Rect(new Rect(r.x, r.yMax - t, r.width, t), c);
        Rect(new Rect(r.x, r.y + t, t, r.height - 2 * t), c);
        Rect(new Rect(r.xMax - t, r.y + t, t, r.height - 2 * t), c);
    }
    // Horizontal slider with the game's track and thumb, value in [min, max].
    public static float Slider(Rect r, float value, float min, float max)
    {
        Init();
        // r is in the same design units as every other rect drawn between Begin and End.
        return GUI.HorizontalSlider(r, value, min, max, _slider, _thumb);
    }

    // A button that also plays the game's click. Only the shell's own buttons
    // use this.
    public static bool Press(Rect r, string text, bool on = false)
    {
        // The click plays only when the press registered.
        if (!GUI.Button(r, text, on ? ButtonOn : Button)) return false;
        Audio.PlayFlat("ui-click");
        return true;
    }
    // Area behind an authored screen on the loading overlays, so the text
    // sits on our backdrop and not on the game's sky.
    public static readonly Color Backdrop = new Color(.05f, .05f, .055f, 1);
}

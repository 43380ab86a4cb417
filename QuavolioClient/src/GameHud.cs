using Quavolio.Net;

namespace Quavolio.Client;

/// <summary>
/// Draws the playing screen with immediate mode GUI: the health and
/// hunger bars, the ammo counter, the crosshair, the hotbar, the
/// inventory, crafting and the death screen. Everything is drawn in a
/// box 1080 high, scaled to the screen, so it reads the same at every resolution.
/// </summary>
public sealed class GameHud
{
    /// <summary>How long after dying the death screen buttons show up.</summary>
    public const float ButtonsAfter = 2.2f;

    // White comes from the engine so nothing we drew with risks a shader
    // stripped from the build.
    private UnityEngine.Texture2D _white = null!;
    private UnityEngine.GUIStyle _label = null!;
    private UnityEngine.GUIStyle _labelRight = null!;
    private UnityEngine.GUIStyle _ammo = null!;
    private UnityEngine.GUIStyle _slotName = null!;
    private UnityEngine.GUIStyle _slotKey = null!;
    private UnityEngine.GUIStyle _slotCount = null!;
    private UnityEngine.GUIStyle _title = null!;
    private UnityEngine.GUIStyle _hint = null!;
    private UnityEngine.GUIStyle _hintRight = null!;
    private UnityEngine.GUIStyle _big = null!;
    private UnityEngine.GUIStyle _button = null!;
    private UnityEngine.GUIStyle _note = null!;
    private UnityEngine.GUIStyle _rowName = null!;
    private UnityEngine.GUIStyle _rowCost = null!;
    private UnityEngine.Texture2D _vignette = null!;
    /// <summary>
    /// The width of the HUD box in its own units. It is set before any drawing and depends on the
    /// screen's aspect.
    /// </summary>
    private float _w;
    /// <summary>
    /// Always 1080, the height of the HUD box.
    /// </summary>
    private float _h;
    // Whether the respawn options are showing under the death screen buttons.
    private bool _respawnList;
    // What an inventory slot would do if clicked, set while drawing it.
    private string? _hover;

    private static readonly UnityEngine.Color PanelColor = UiStyle.Panel;
    private static readonly UnityEngine.Color SlotColor = UiStyle.Slot;
    private static readonly UnityEngine.Color SlotHoverColor = UiStyle.SlotHover;
    private static readonly UnityEngine.Color OutlineColor = UiStyle.Outline;
    private static readonly UnityEngine.Color TextColor = UiStyle.Text;
    private static readonly UnityEngine.Color DimColor = UiStyle.Dim;
    private static readonly UnityEngine.Color TrackColor = UiStyle.Track;
    private static readonly UnityEngine.Color FillColor = UiStyle.Fill;
    private static readonly UnityEngine.Color WarnColor = UiStyle.Warn;
    private static readonly UnityEngine.Color DangerColor = UiStyle.Danger;
    private static readonly UnityEngine.Color ShadowColor = UiStyle.Shadow;
    private static readonly UnityEngine.Color OkColor = UiStyle.Ok;

    // A thin border around a rectangle.
    private void Outline(UnityEngine.Rect r, UnityEngine.Color c, float t)
    {
        // The two side strips start t below the top and are 2t shorter, so no corner is painted
        // twice. Doubled corners would show darker when the colour is translucent, as with the
        // 0.35 outline on the details card.
        Fill(new UnityEngine.Rect(r.x, r.y, r.width, t), c);
        Fill(new UnityEngine.Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new UnityEngine.Rect(r.x, r.y + t, t, r.height - 2 * t), c);
        Fill(new UnityEngine.Rect(r.xMax - t, r.y + t, t, r.height - 2 * t), c);
    }

    // Text with a dark copy behind it, because the world behind the HUD can be
    // anything from a pale soldier to a green hump and plain text reads as
    // nothing against either.
    private void Shadowed(UnityEngine.Rect r, string text, UnityEngine.GUIStyle style)
    {
        // Styles are shared fields, so the colour is put back after the shadow copy. Otherwise
        // every later label using this style would come out in the shadow colour.
        var colour = style.normal.textColor;
        style.normal.textColor = ShadowColor;
        UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);
        style.normal.textColor = colour;
        UnityEngine.GUI.Label(r, text, style);
    }

    private void Coloured(UnityEngine.Rect r, string text, UnityEngine.GUIStyle style,
                          UnityEngine.Color colour)
    {
        var was = style.normal.textColor;
        // The colour has to be set before calling Shadowed, because Shadowed takes the style's
        // current colour as the one to draw on top.
        style.normal.textColor = colour;
        Shadowed(r, text, style);
        style.normal.textColor = was;
    }

    private void Init()
    {
        // This runs only on the first call, from either Draw or DrawLoading, whichever comes
        // first. After that the textures and styles are reused.
        if (_white != null)
        {
            return;
        }
        _white = UnityEngine.Texture2D.whiteTexture;
        // This texture is built once and tinted when drawn. Only its alpha carries the shape.
        _vignette = new UnityEngine.Texture2D(64, 64, UnityEngine.TextureFormat.RGBA32, false)
        {
            // Clamp, or the edges light up the other side.
            wrapMode = UnityEngine.TextureWrapMode.Clamp,
        };
        var pixels = new UnityEngine.Color32[64 * 64];
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                // Each pixel centre maps to -1..1 across the texture, and dividing by 1.4142
                // brings the corners to about 1. Alpha is 0 inside a distance of 0.35 and eases up
                // towards 1 at the corners. The corner pixel (63, 63) gets a distance of about
                // 0.98, so it is close to solid. The middle of an edge (63, 32) gets about 0.70,
                // which gives an alpha near 0.55.
                var u = (x + 0.5f) / 64 * 2 - 1;
                var v = (y + 0.5f) / 64 * 2 - 1;
                var dist = UnityEngine.Mathf.Sqrt(u * u + v * v) / 1.4142f;
                var a = UnityEngine.Mathf.SmoothStep(0, 1, UnityEngine.Mathf.InverseLerp(0.35f, 1f, dist));
                pixels[y * 64 + x] = new UnityEngine.Color32(255, 255, 255, (byte)(a * 255));
            }
        }
        _vignette.SetPixels32(pixels);
        _vignette.Apply();
        _label = new UnityEngine.GUIStyle { fontSize = 13, alignment = UnityEngine.TextAnchor.MiddleLeft };
        _label.normal.textColor = TextColor;
        _labelRight = new UnityEngine.GUIStyle(_label) { alignment = UnityEngine.TextAnchor.MiddleRight };
        _ammo = new UnityEngine.GUIStyle(_label) { fontSize = 22, alignment = UnityEngine.TextAnchor.MiddleRight };
        _slotName = new UnityEngine.GUIStyle
        {
            fontSize = 11,
            alignment = UnityEngine.TextAnchor.MiddleCenter,
            wordWrap = true,
            clipping = UnityEngine.TextClipping.Clip,
        };
        _slotName.normal.textColor = TextColor;
        _slotKey = new UnityEngine.GUIStyle
        {
            fontSize = 10,
            alignment = UnityEngine.TextAnchor.UpperLeft,
        };
        _slotKey.normal.textColor = DimColor;
        _slotCount = new UnityEngine.GUIStyle
        {
            fontSize = 12,
            alignment = UnityEngine.TextAnchor.LowerRight,
        };
        _slotCount.normal.textColor = TextColor;
        _title = new UnityEngine.GUIStyle
        {
            fontSize = 16,
            fontStyle = UnityEngine.FontStyle.Bold,
            alignment = UnityEngine.TextAnchor.MiddleLeft,
        };
        _title.normal.textColor = TextColor;
        _hint = new UnityEngine.GUIStyle
        {
            fontSize = 13,
            alignment = UnityEngine.TextAnchor.MiddleLeft,
            wordWrap = true,
        };
        _hint.normal.textColor = DimColor;
        _hintRight = new UnityEngine.GUIStyle(_hint)
        {
            alignment = UnityEngine.TextAnchor.MiddleRight,
            wordWrap = false,
        };
        _big = new UnityEngine.GUIStyle
        {
            fontSize = 34,
            alignment = UnityEngine.TextAnchor.MiddleCenter,
        };
        _big.normal.textColor = TextColor;
        _note = new UnityEngine.GUIStyle
        {
            fontSize = 14,
            alignment = UnityEngine.TextAnchor.MiddleCenter,
            wordWrap = true,
        };
        _note.normal.textColor = DimColor;
        _rowName = new UnityEngine.GUIStyle
        {
            fontSize = 14,
            alignment = UnityEngine.TextAnchor.UpperLeft,
            clipping = UnityEngine.TextClipping.Clip,
        };
        _rowName.normal.textColor = TextColor;
        _rowCost = new UnityEngine.GUIStyle
        {
            fontSize = 11,
            alignment = UnityEngine.TextAnchor.LowerLeft,
            clipping = UnityEngine.TextClipping.Clip,
        };
        _rowCost.normal.textColor = DimColor;
        _button = UiStyle.Button;
    }

    /// <summary>
    /// GUI.color tints the white texture. It is put back so later draws are not tinted.
    /// </summary>
    private void Fill(UnityEngine.Rect r, UnityEngine.Color c)
    {
        var was = UnityEngine.GUI.color;
        UnityEngine.GUI.color = c;
        UnityEngine.GUI.DrawTexture(r, _white);
        UnityEngine.GUI.color = was;
    }

    /// <summary>Draws the HUD in its box, 1080 high and scaled to the screen.</summary>
    public void Draw(GameClient c)
    {
        Init();
        var was = UnityEngine.GUI.matrix;
        // The HUD works in a box 1080 high. Its width follows the screen's aspect, so 2560 x 1440
        // gives a scale of 1.333 and a width of 1920, and 3440 x 1440 gives a width of 2580.
        var scale = UnityEngine.Screen.height / 1080f;
        UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.Scale(
            new UnityEngine.Vector3(scale, scale, 1));
        _w = UnityEngine.Screen.width / scale;
        _h = 1080;
        var player = c.Player;
        var alive = c.Alive;
        var now = UnityEngine.Time.unscaledTime;
        // The hurt flash comes first so that every later element draws on top of it. It also shows
        // behind the death screen.
        DrawHurt(c.Feedback, now);
        // A death preview time of 0 or more shows the death screen even while alive. A negative
        // one means there is no preview.
        if (alive && c.DeathPreviewAt < 0)
        {
            if (!c.ScreenOpen)
            {
                // In third person the camera is already behind you, which is what the dot was
                // there for.
                if (!player.ThirdPerson)
                {
                    DrawCrosshair(c.Feedback, now);
                }
                // The loot readout is drawn with the unscaled matrix it expects, and the HUD's own
                // matrix is put back before drawing anything else.
                var mine = UnityEngine.GUI.matrix;
                UnityEngine.GUI.matrix = was;
                Hud.DrawLoot(c.InReach, true, c.BodyInReach, c.Prompt);
                UnityEngine.GUI.matrix = mine;
                DrawNote(c, now);
            }
            DrawBars(c);
            DrawCrafting(c, now);
            DrawGains(c, now);
            if (c.Building)
            {
                DrawBuilding(c);
            }
            else
            {
                DrawWeapon(c);
            }
            if (c.InventoryOpen)
            {
                DrawInventory(c);
            }
            if (c.PieceListOpen)
            {
                DrawPieceList(c);
            }
            if (c.ClaimOpen)
            {
                DrawClaim(c);
            }
            if (c.ResearchOpen)
            {
                DrawResearch(c);
            }
            if (c.UpgradeOpen)
            {
                DrawUpgrade(c);
            }
            DrawHotbar(c);
            DrawDrag(c);
            // Closing the respawn list every frame while alive means the next death always starts
            // with the list shut.
            _respawnList = false;
        }
        else
        {
            // A stale drag from the drop menu should not still be floating there.
            _dragFrom = -2;
            _dragging = false;
            DrawDeath(c, now);
        }
        // Put back the caller's matrix, so the scale does not leak into other GUI drawn later in
        // the same pass.
        UnityEngine.GUI.matrix = was;
    }

    // Framing --------------------------------------------------------

    private const float Margin = 20;
    private const float BarWidth = 180;
    private const float BarHeight = 6;
    private const float BarRow = 20;
    private const float BarLabel = 64;
    private const float SlotSize = 64;
    private const float SlotGap = 4;
    private const float GridSlot = 76;
    private const float GridGap = 4;
    private const float GridPad = 16;
    private const int GridColumns = 8;
    private const int GridRows = 4;
    private const float CraftWidth = 330;
    private const float CraftRow = 40;

    // How low a bar has to get before it says so.
    private const float WarnBelow = 25;
    // How long the screen flashes red after a hit.
    private const float HurtSeconds = 0.45f;
    // How long the crosshair ticks after a hit lands.
    private const float HitSeconds = 0.2f;
    // How long the crosshair stays red after a kill.
    private const float KillSeconds = 0.4f;
    // How long a prompt lasts before it fades.
    private const float NoteSeconds = 2.2f;
    // How long the prompt takes to fade.
    private const float FadeStart = 0.4f;
    private const float FadeEnd = 2f;
    // How dark the death screen gets, short of hiding it.
    private const float FadeAlpha = 0.9f;
    // Pixels a mouse has to travel before a press is a drag, so a bit of shake
    // still counts as a click.
    private const float DragAfter = 6;

    // Bars -----------------------------------------------------------

    // Which slot a drag started from, -2 when nothing is being dragged.
    private int _dragFrom = -2;
    /// <summary>
    /// The kind being pressed or dragged. None means the press can only ever be a click.
    /// </summary>
    private Quavolio.Net.StructureKind _dragKind;
    /// <summary>
    /// Where the press started, in HUD units, used for the drag distance.
    /// </summary>
    private UnityEngine.Vector2 _dragStart;
    /// <summary>
    /// True only once the mouse has moved far enough from the press.
    /// </summary>
    private bool _dragging;

    private void DrawBars(GameClient c)
    {
        var vitals = c.Vitals;
        // The infection bar shows only once infection is known and either its amount or its stage
        // is above 0.
        var infected = vitals.InfectionKnown && (vitals.Infection > 0 || vitals.InfectionStage > 0);
        var rows = (vitals.Known ? 3 : 1) + (infected ? 1 : 0);
        // The stack starts this many rows above the bottom so its last bar ends a margin above the
        // edge. With known vitals and infection there are 4 rows, so y starts at 1080 - 20 - 80 =
        // 980. The row count must match the number of DrawBar calls below, or the stack drifts.
        var y = _h - Margin - rows * BarRow;
        // Flag bits as used here: 1 bleeding, 64 broken leg, 2 starving, 8 sick, 4 dehydrated.
        var bleeding = (vitals.Flags & VitalFlags.Bleeding) != 0;
        var broken = (vitals.Flags & VitalFlags.BrokenLeg) != 0;
        DrawBar(ref y, "Health", c.Player.Health,
            bleeding && broken ? "Bleeding, broken leg" : bleeding ? "Bleeding" : broken ? "Broken leg"
                                                                                          : null);
        if (!vitals.Known)
        {
            return;
        }
        DrawBar(ref y, "Food", vitals.Food,
            (vitals.Flags & VitalFlags.Starving) != 0 ? "Starving"
                : (vitals.Flags & VitalFlags.Sick) != 0 ? "Sick"
                                          : null);
        DrawBar(ref y, "Water", vitals.Water,
            (vitals.Flags & VitalFlags.Dehydrated) != 0 ? "Dehydrated" : null);
        if (infected)
        {
            // Fills as it gets worse, so this one goes red as it fills.
            DrawBar(ref y, "Infection", vitals.Infection, StageName(vitals.InfectionStage), true);
        }
    }

    private static string? StageName(int stage) => stage switch
    {
        1 => "Infected",
        2 => "Fever",
        3 => "Turning",
        _ => null,
    };

    /// <summary>
    /// <paramref name="rising"/> is for bars where high is bad, like
    /// infection: they fill as they get worse instead of emptying.
    /// </summary>
    private void DrawBar(ref float y, string name, int value, string? status, bool rising = false)
    {
        // Values outside 0..100 are clamped, so the fill never runs past the track. A value of 40
        // fills 72 of the 180 px.
        value = UnityEngine.Mathf.Clamp(value, 0, 100);
        Shadowed(new UnityEngine.Rect(Margin, y, BarLabel, BarRow), name, _label);
        var track = new UnityEngine.Rect(Margin + BarLabel, y + 7, BarWidth, BarHeight);
        Fill(track, TrackColor);
        var filled = track;
        filled.width = BarWidth * value / 100f;
        // A rising bar warns at 50 and above, and a normal bar warns below 25.
        var low = rising ? value >= 50f : value < WarnBelow;
        Fill(filled, low ? WarnColor : FillColor);
        Shadowed(new UnityEngine.Rect(track.xMax + 8, y, 34, BarRow),
            value.ToString(), _label);
        if (status != null)
        {
            // The status starts just past the 34 px number column.
            Coloured(new UnityEngine.Rect(track.xMax + 8 + 36, y, 120, BarRow),
                status, _label, DangerColor);
        }
        y += BarRow;
    }

    // Crosshair ------------------------------------------------------

    /// <summary>White at rest, red on a kill, with a tick outwards on a hit.</summary>
    private void DrawCrosshair(HitFeedback f, float now)
    {
        var cx = _w / 2;
        var cy = _h / 2;
        // The 4 px dark square under the 3 px light one leaves a half-pixel rim that stays visible
        // on any background.
        Fill(new UnityEngine.Rect(cx - 2, cy - 2, 4, 4), ShadowColor);
        Fill(new UnityEngine.Rect(cx - 1.5f, cy - 1.5f, 3, 3), TextColor);
        // The kill check comes first, so a kill shows red even when a hit also landed in the same
        // moment.
        var killed = now - f.KillAt < KillSeconds;
        if (!killed && now - f.HitAt >= HitSeconds)
        {
            return;
        }
        var colour = killed ? DangerColor : TextColor;
        var was = UnityEngine.GUI.matrix;
        var pivot = new UnityEngine.Vector3(cx, cy, 0);
        // Four ticks at the 45 degree corners, rotated rather than redrawn as squares.
        for (var i = 0; i < 4; i++)
        {
            // The matrix is read right to left: move the centre to the origin, turn, then move it
            // back, so each tick turns about the crosshair. The same rectangle, 6 to 14 px right
            // of centre, ends up at 45, 135, 225 and 315 degrees.
            UnityEngine.GUI.matrix = was
                * UnityEngine.Matrix4x4.Translate(pivot)
                * UnityEngine.Matrix4x4.Rotate(UnityEngine.Quaternion.Euler(0, 0, 45 + 90 * i))
                * UnityEngine.Matrix4x4.Translate(-pivot);
            Fill(new UnityEngine.Rect(cx + 6, cy - 1, 8, 2), colour);
        }
        // Restoring the matrix matters here, or everything drawn after this would come out turned
        // by 315 degrees.
        UnityEngine.GUI.matrix = was;
    }

    // Prompt ---------------------------------------------------------

    private void DrawNote(GameClient c, float now)
    {
        if (c.Note == null || now - c.NoteAt > NoteSeconds)
        {
            return;
        }
        // The note stays fully visible until 1.8 s, then fades to nothing by 2.2 s. FadeStart is
        // the length of that fade.
        var alpha = UnityEngine.Mathf.Clamp01((NoteSeconds - (now - c.NoteAt)) / FadeStart);
        Coloured(new UnityEngine.Rect(0, _h / 2f + 70, _w, 24), c.Note, _note,
            new UnityEngine.Color(TextColor.r, TextColor.g, TextColor.b, alpha));
    }

    // Hurt flash -----------------------------------------------------

    // Deep red, given on screen by a vignette texture that is clear in the middle
    // and solid at the corners. A flat cover took away the whole middle of the
    // view and hid the crosshair.
    private static readonly UnityEngine.Color HurtColor = new UnityEngine.Color(0.42f, 0.02f, 0.02f);

    private void DrawHurt(HitFeedback f, float now)
    {
        // t runs from 0 to 1 over the flash. A hurt time in the future gives a negative t and
        // draws nothing.
        var t = (now - f.HurtAt) / HurtSeconds;
        if (t < 0 || t >= 1)
        {
            return;
        }
        // Harder hits show more of it.
        var strength = UnityEngine.Mathf.Lerp(0.55f, 0.9f, UnityEngine.Mathf.Clamp01(f.HurtAmount / 40f));
        var was = UnityEngine.GUI.color;
        UnityEngine.GUI.color = new UnityEngine.Color(HurtColor.r, HurtColor.g, HurtColor.b,
            strength * (1 - t) * (1 - t));
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(0, 0, _w, _h), _vignette);
        UnityEngine.GUI.color = was;
    }

    // Hotbar ---------------------------------------------------------

    /// <summary>The screen rectangle of slot i, for both drawing and hit testing.</summary>
    private UnityEngine.Rect HotbarRect(int i)
    {
        const int Slots = 6;
        // Six slots of 64 px with 4 px gaps make the bar 404 wide. Slot i sits at (_w - 404) / 2 +
        // i * 68.
        var width = Slots * SlotSize + (Slots - 1) * SlotGap;
        var x = (_w - width) / 2 + i * (SlotSize + SlotGap);
        var y = _h - Margin - SlotSize;
        return new UnityEngine.Rect(x, y, SlotSize, SlotSize);
    }

    /// <summary>Which hotbar slot the point is over, or -1.</summary>
    private int HotbarAt(UnityEngine.Vector2 at)
    {
        // The slots do not overlap, so at most one can match. A point in a gap gives -1.
        for (var i = 0; i < Hotbar.Slots; i++)
        {
            if (HotbarRect(i).Contains(at))
            {
                return i;
            }
        }
        return -1;
    }

    private void DrawHotbar(GameClient c)
    {
        var e = UnityEngine.Event.current;
        for (var i = 0; i < Hotbar.Slots; i++)
        {
            var r = HotbarRect(i);
            var held = c.HotbarKind(i);
            var count = c.HotbarCount(i);
            // A slot lights up as a drop target only during a real drag, not on a plain press.
            var over = _dragging && r.Contains(e.mousePosition);
            Fill(r, over ? SlotHoverColor : SlotColor);
            if (c.HotbarSelected(i) || over)
            {
                Outline(r, OutlineColor, 2);
            }
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 5, r.y + 3, 20, 14),
                (i + 1).ToString(), _slotKey);
            if (held != StructureKind.None)
            {
                DrawSlotName(
                    new UnityEngine.Rect(r.x + 4, r.y + 10, r.width - 8, r.height - 22),
                    Items.Name(held), count > 0);
                // What is left, for consumables and ammo.
                if (count > 0 && !Items.IsHoldable(held))
                {
                    UnityEngine.GUI.Label(new UnityEngine.Rect(r.x, r.y, r.width - 5, r.height - 3),
                        count.ToString(), _slotCount);
                }
            }
            // A press here, in the inventory, starts a drag. Putting it down on another
            // slot is what actually moves it.
            if (c.InventoryOpen && e.type == UnityEngine.EventType.MouseDown
                && e.button == 0 && r.Contains(e.mousePosition))
            {
                // An empty slot can still start a press. It never becomes a drag, because the drag
                // check needs a kind, so releasing it counts as a click on that slot.
                StartDrag(held, i, e.mousePosition);
                // Using the event turns it into a Used event, so nothing drawn after this sees the
                // same press.
                e.Use();
            }
        }
    }

    private void StartDrag(StructureKind kind, int from, UnityEngine.Vector2 at)
    {
        _dragKind = kind;
        _dragFrom = from;
        _dragStart = at;
        // A press is not a drag until the mouse moves more than DragAfter, so this starts as a
        // click.
        _dragging = false;
    }

    /// <summary>Ends a drag and, if it moved far enough, puts the item where it landed.</summary>
    private void DrawDrag(GameClient c)
    {
        // _dragFrom is -2 when nothing is pressed, -1 for a press in the inventory grid, and 0 to
        // 5 for a hotbar slot.
        if (_dragFrom == -2)
        {
            return;
        }
        var e = UnityEngine.Event.current;
        // Leaving the inventory cancels it, so nothing moves behind your own back.
        if (!c.InventoryOpen)
        {
            _dragFrom = -2;
            _dragging = false;
            return;
        }
        // The mouse going far enough away is what makes this a drag at all, so
        // a click that jitters a couple of pixels still counts as a click.
        if (e.type == UnityEngine.EventType.MouseDrag
            && (e.mousePosition - _dragStart).sqrMagnitude > DragAfter * DragAfter
            && _dragKind != StructureKind.None)
        {
            _dragging = true;
        }
        if (_dragging)
        {
            // The thing you are carrying, following the mouse.
            var at = new UnityEngine.Rect(e.mousePosition.x - SlotSize / 2,
                                          e.mousePosition.y - SlotSize / 2, SlotSize, SlotSize);
            Fill(at, new UnityEngine.Color(
                SlotHoverColor.r, SlotHoverColor.g, SlotHoverColor.b, 0.85f));
            Outline(at, OutlineColor, 1);
            DrawSlotName(new UnityEngine.Rect(at.x + 4, at.y + 10, at.width - 8, at.height - 22),
                         Items.Name(_dragKind), true);
        }
        // Letting go is what decides it, so this waits for MouseUp rather
        // than reacting to the press.
        if (e.type != UnityEngine.EventType.MouseUp || e.button != 0)
        {
            return;
        }
        var slot = HotbarAt(e.mousePosition);
        // Dropped on the bar, it goes in that slot. A hotbar slot dragged off
        // the bar is taken off it.
        if (_dragging)
        {
            if (slot >= 0)
            {
                c.Hotbar.Set(slot, _dragKind);
            }
            else if (_dragFrom >= 0)
            {
                c.Hotbar.Clear(_dragFrom);
            }
        }
        else if (_dragFrom >= 0)
        {
            c.PressHotbar(_dragFrom);
        }
        else if (_dragKind != StructureKind.None)
        {
            // A click on an inventory slot holds or uses it.
            c.Activate(_dragKind);
        }
        // Every left release ends the press, whichever branch ran.
        _dragFrom = -2;
        _dragging = false;
        e.Use();
    }

    // Gun ------------------------------------------------------------

    private void DrawWeapon(GameClient c)
    {
        // Nothing is shown until the client knows about the held weapon.
        if (c.Held == StructureKind.None || !c.WeaponKnown)
        {
            return;
        }
        var x = _w - Margin;
        const float Width = 240;
        var ammo = Items.AmmoFor(c.Held);
        var y = _h - Margin - 26;
        // Only items that take ammo get the loaded / carried counter. The name then moves up a row
        // to sit above it.
        if (ammo != StructureKind.None)
        {
            Shadowed(
                new UnityEngine.Rect(x - Width, y, Width, 26),
                c.Reloading
                    ? "Reloading"
                    : $"{c.RoundsLoaded} / {c.Count(ammo)}",
                _ammo);
            y -= BarRow;
        }
        Shadowed(new UnityEngine.Rect(x - Width, y, Width, BarRow), Items.Name(c.Held), _labelRight);
    }

    // Building -------------------------------------------------------

    private void DrawBuilding(GameClient c)
    {
        var x = _w - Margin;
        const float Width = 420;
        // Lines stack upwards from the bottom right: key hints, then why the ghost fails, then the
        // cost, then the piece name.
        var y = _h - Margin - BarRow;
        var fire = Controls.KeyName(GameAction.Fire);
        var turn = Controls.KeyName(GameAction.Reload);
        var list = Controls.KeyName(GameAction.PieceList);
        // What the keys do, which changes once a piece is being put down.
        Shadowed(new UnityEngine.Rect(x - Width, y, Width, BarRow),
                 c.Placing == StructureKind.None
                     ? $"{fire} to build, {turn} to turn, {list} for pieces"
                     : $"{fire} to put it down, {turn} to turn it",
                 _hintRight);
        y -= BarRow;
        var ghost = c.Ghost;
        if (!ghost.Ok && ghost.Why != null)
        {
            Coloured(new UnityEngine.Rect(x - Width, y, Width, BarRow),
                     ghost.Why, _labelRight, DangerColor);
            y -= BarRow;
        }
        // What this piece will cost, so you can see why a build failed before you
        // make the trip, and in red when you cannot pay for it.
        var recipe = c.Placing == StructureKind.None ? Recipes.CostOf(c.GhostPiece) : null;
        if (recipe != null)
        {
            Coloured(new UnityEngine.Rect(x - Width, y, Width, BarRow),
                     recipe.Cost(), _labelRight,
                     recipe.CanAfford(c) ? TextColor : DangerColor);
            y -= BarRow;
        }
        // This line is 26 high and starts 6 higher to fit the larger font.
        Shadowed(new UnityEngine.Rect(x - Width, y - 6, Width, 26),
                 c.GhostPiece == StructureKind.None ? "Nothing to build yet" : Pieces.Name(c.GhostPiece),
                 _ammo);
        // Aiming at a piece shows what it is and whether it can be upgraded,
        // because two tiers of the same wall look identical until they start to.
        if (c.Placing == StructureKind.None && c.AimingAtPiece)
        {
            var aimed = c.AimedPiece;
            var name = Quavolio.Net.Progression.PieceName(aimed.Kind, aimed.Tier);
            Shadowed(new UnityEngine.Rect(0, _h / 2 + 100, _w, 24),
                     GameClient.Upgradable(aimed) ? $"{name}. {list} to upgrade" : name, _note);
        }
    }

    // Research -------------------------------------------------------

    /// <summary>What you can learn at a research bench, and what each one costs.</summary>
    private void DrawResearch(GameClient c)
    {
        // Every item that can be researched, once each, whichever bench makes it.
        var items = new System.Collections.Generic.List<Quavolio.Net.StructureKind>();
        foreach (var recipe in Recipes.All)
        {
            // One recipe output can appear under several recipes, so each is listed only once.
            if (recipe.Blueprint && !items.Contains(recipe.Output))
            {
                items.Add(recipe.Output);
            }
        }
        const float row = 46;
        const float w = 560;
        // The height is a 96 px header, plus 50 per row, plus room below. Five items give 96 + 250
        // + 40 = 386.
        var h = 96 + items.Count * (row + 4) + CraftRow;
        var x = (_w - w) / 2;
        // Like the other panels, this one sits CraftRow above the true centre.
        var y = (_h - h) / 2 - CraftRow;
        var area = new UnityEngine.Rect(x, y, w, h);
        Fill(area, PanelColor);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + GridPad, area.y + 8, 300, 26),
                              "Research bench", _title);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.xMax - GridPad - 160, area.y + 8, 160, 26),
                              "Esc to close", _hintRight);
        UnityEngine.GUI.Label(
            new UnityEngine.Rect(area.x + GridPad, area.y + 38, w - 32, CraftRow),
            "Research uses up one of the item and some scrap, then you can make it at its "
            + $"workbench until the wipe. You've got {c.Count(Quavolio.Net.StructureKind.Scrap)} scrap.",
            _hint);
        var rowY = area.y + 88;
        foreach (var kind in items)
        {
            var r = new UnityEngine.Rect(area.x + GridPad, rowY, w - 32, row);
            Fill(r, SlotColor);
            var known = c.Blueprints.Contains(kind);
            // A null result means research is allowed. Any other value is the reason shown in
            // place of the button.
            var why = Quavolio.Net.Progression.CanResearch(kind, c.Inventory, c.ResearchNear, c.Blueprints);
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 8, r.y + 5, 260, 20),
                                  Items.Name(kind), _rowName);
            Quavolio.Net.Recipe made = default;
            // If no recipe is found, the workbench level shows as 0.
            var bench = Quavolio.Net.Progression.RecipeFor(kind, out made) ? made.Bench : 0;
            var cost = known
                ? $"Known, made at a level {bench} workbench"
                : $"{Quavolio.Net.Progression.ResearchScrap(kind)} scrap and one {Items.Name(kind).ToLowerInvariant()}";
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 8, r.y, 300, r.height - 5),
                                  cost, _rowCost);
            var button = new UnityEngine.Rect(r.xMax - 140, r.y + 6, 132, r.height - 12);
            if (known)
            {
                Coloured(button, "Known", _labelRight, OkColor);
            }
            else if (why == null)
            {
                if (UiStyle.Press(button, "Research"))
                {
                    c.Research(kind);
                }
            }
            else
            {
                Coloured(new UnityEngine.Rect(r.xMax - 260, r.y, 252, r.height),
                         why, _labelRight, DimColor);
            }
            rowY += row + 4;
        }
    }

    // Upgrade --------------------------------------------------------

    /// <summary>The piece's tiers and what each one costs, with the ones it has already marked.</summary>
    private void DrawUpgrade(GameClient c)
    {
        var piece = c.UpgradePiece;
        const float row = 48;
        const float w = 520;
        // The tiers this kind of piece can have: Wood, Stone, Metal.
        var above = new System.Collections.Generic.List<BuildTier>();
        // This walks the tiers from Wood to Metal in enum order and keeps only the ones this kind
        // allows.
        for (var t = BuildTier.Wood; t <= BuildTier.Metal; t++)
        {
            if (Progression.CanTier(piece.Kind, t))
            {
                above.Add(t);
            }
        }
        // The height is a 96 px header, plus 52 per tier, plus 30 below.
        var h = 96 + above.Count * (row + 4) + 30;
        var x = (_w - w) / 2;
        var y = (_h - h) / 2 - CraftRow;
        var area = new UnityEngine.Rect(x, y, w, h);
        Fill(area, PanelColor);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + GridPad, area.y + 8, 320, 26),
                              Progression.PieceName(piece.Kind, piece.Tier), _title);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.xMax - GridPad - 160, area.y + 8, 160, 26),
                              "Esc to close", _hintRight);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + GridPad, area.y + 38, w - 32, CraftRow),
                              "Stone and up can't be hurt by blades, brutes or bullets, only by explosives. "
                              + "You can skip a tier.",
                              _hint);
        var rowY = area.y + 88;
        foreach (var tier in above)
        {
            var r = new UnityEngine.Rect(area.x + GridPad, rowY, w - 32, row);
            Fill(r, SlotColor);
            // The reason is only asked for tiers above the current one. Tiers already reached show
            // "Already" instead.
            var why = tier <= piece.Tier ? null : c.UpgradeWhy(tier);
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 8, r.y + 5, 260, 20),
                                  $"{Progression.TierName(tier)}, {Progression.MaxHealth(piece.Kind, tier):N0} health",
                                  _rowName);
            // What this tier costs, from the table that decides it, not its own recipe.
            var parts = new System.Collections.Generic.List<string>();
            foreach (var (kind, count) in Progression.UpgradeCost(piece.Kind, tier))
            {
                parts.Add($"{count} {ItemKinds.Name(kind).ToLowerInvariant()}");
            }
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 8, r.y, 300, r.height - 5),
                                  string.Join(", ", parts), _rowCost);
            var button = new UnityEngine.Rect(r.xMax - 132, r.y + 6, 124, r.height - 12);
            if (tier <= piece.Tier)
            {
                Coloured(button, "Already", _labelRight, DimColor);
            }
            else if (why == null)
            {
                if (UiStyle.Press(button, "Upgrade"))
                {
                    c.Upgrade(tier);
                }
            }
            else
            {
                Coloured(new UnityEngine.Rect(r.xMax - 270, r.y, 262, r.height),
                         why, _labelRight, DangerColor);
            }
            rowY += row + 4;
        }
    }

    // Received -------------------------------------------------------

    private void DrawGains(GameClient c, float now)
    {
        var x = _w - Margin;
        const float Width = 240;
        var y = _h - Margin - 140;
        // The last entry in the list sits lowest and earlier ones stack upwards. Expired entries
        // are skipped without taking a row, so no gaps are left.
        for (var i = c.Gains.Count - 1; i >= 0; i--)
        {
            var gain = c.Gains[i];
            var age = now - gain.At;
            if (age > 3.5f)
            {
                continue;
            }
            // A gain stays fully visible until 2.9 s, then fades out over the last 0.6 s before it
            // drops at 3.5 s.
            var fade = UnityEngine.Mathf.Clamp01((3.5f - age) / 0.6f);
            Coloured(new UnityEngine.Rect(x - Width, y, Width, BarRow),
                $"+{gain.Amount} {Items.Name(gain.Kind)}", _labelRight,
                new UnityEngine.Color(TextColor.r, TextColor.g, TextColor.b, fade));
            y -= BarRow;
        }
    }

    // Crafting -------------------------------------------------------

    /// <summary>What is being made and how much of it is left, above the hotbar.</summary>
    private void DrawCrafting(GameClient c, float now)
    {
        // A recipe id of 0 means nothing is being made.
        if (c.CraftingRecipe == 0)
        {
            return;
        }
        var recipe = Recipes.Get(c.CraftingRecipe);
        // Past the end time the remaining time stays at 0. Rounding up means 0.2 s left reads as 1
        // s.
        var left = UnityEngine.Mathf.Max(0, c.CraftingEnds - now);
        var name = recipe != null ? recipe.Name : "something";
        // A queued one shows how many are still coming after it.
        var more = c.CraftingQueued > 0 ? $", {c.CraftingQueued} more after" : "";
        // Placed 94 above the bottom, the line ends at 986, above the hotbar's top edge at 996.
        Shadowed(new UnityEngine.Rect(0, _h - Margin - 64 - 30, _w, 20),
            $"Making {name.ToLowerInvariant()}, {UnityEngine.Mathf.CeilToInt(left)} s{more}", _note);
    }

    // Inventory and crafting -----------------------------------------

    private void DrawSlotName(UnityEngine.Rect r, string name, bool lit)
    {
        var was = _slotName.normal.textColor;
        _slotName.normal.textColor = lit ? TextColor : DimColor;
        UnityEngine.GUI.Label(r, name, _slotName);
        _slotName.normal.textColor = was;
    }

    /// <summary>
    /// Two panels: the grid of what you are carrying and every recipe you
    /// know, with the details card over them when it is open.
    /// </summary>
    private void DrawInventory(GameClient c)
    {
        // Each slot plus its gap is 80, less the trailing gap, so the grid is 636 by 316. The
        // whole panel comes to 1014 by 424.
        var gridW = GridColumns * 80f - GridGap;
        var gridH = GridRows * 80f - GridGap;
        var w = gridW + 2 * GridPad + GridPad + CraftWidth;
        var h = gridH + 2 * GridPad + 30 + 46;
        var x = (_w - w) / 2;
        var y = (_h - h) / 2 - CraftRow;
        var area = new UnityEngine.Rect(x, y, w, h);
        Fill(area, PanelColor);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + GridPad, area.y + 8, 200, 26),
            "Inventory", _title);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.xMax - GridPad - 160, area.y + 8, 160, 26),
            Controls.KeyName(GameAction.Inventory) + " to close", _hintRight);

        var gridX = area.x + GridPad;
        var gridY = area.y + 8 + 26 + 8;
        var e = UnityEngine.Event.current;
        var mouse = e.mousePosition;
        // The hover text is cleared every pass, so it never outlives the slot that set it.
        _hover = null;
        var drawn = 0;
        // Only non-empty entries take a grid slot, packed in order. Anything past the 32nd is not
        // drawn.
        for (var i = 0; i < c.Inventory.Length && drawn < GridColumns * GridRows; i++)
        {
            if (c.Inventory[i] == 0)
            {
                continue;
            }
            // Inventory entry i holds kind 16 + i, so entry 0 is kind 16.
            var kind = (StructureKind)(16 + i);
            var slot = SlotRect(gridX, gridY, drawn++);
            var over = slot.Contains(mouse);
            Fill(slot, over ? SlotHoverColor : SlotColor);
            if (kind == c.Held)
            {
                Outline(slot, OutlineColor, 2);
            }
            DrawSlotName(new UnityEngine.Rect(slot.x + 5, slot.y + 6, slot.width - 10,
                         slot.height - 24), Items.Name(kind), true);
            if (!Items.IsHoldable(kind))
            {
                UnityEngine.GUI.Label(
                    new UnityEngine.Rect(slot.x, slot.y, slot.width - 6, slot.height - 4),
                    c.Inventory[i].ToString(), _slotCount);
            }
            // A small number in the corner for which hotbar slot it is on, if any.
            var onBar = c.Hotbar.SlotOf(kind);
            if (onBar >= 0)
            {
                UnityEngine.GUI.Label(
                    new UnityEngine.Rect(slot.x + 5, slot.y + 3, 20, 14),
                    (onBar + 1).ToString(), _slotKey);
            }
            // While the details card is open, slots give no hover text and take no clicks, so the
            // card gets the input.
            if (over && !c.DetailsOpen)
            {
                var verb = Items.Verb(kind);
                // A holdable has nothing to count, so it shows just the name.
                var named = Items.IsHoldable(kind)
                    ? Items.Name(kind)
                    : $"{Items.Name(kind)}, {c.Inventory[i]}";
                _hover = verb == null
                    ? $"{named}. Right click for details."
                    : $"{named}. Click to {verb}, right click for details.";
                // A press starts a drag; letting go decides whether it was a click
                // or a drop on the hotbar.
                if (e.type == UnityEngine.EventType.MouseDown && e.button == 0)
                {
                    // A press on an inventory slot is tagged -1, so its release is handled as an
                    // inventory click or a drop onto the bar.
                    StartDrag(kind, -1, mouse);
                    e.Use();
                }
                else if (e.type == UnityEngine.EventType.MouseDown && e.button == 1)
                {
                    // Right click opens the details card.
                    c.OpenDetails(kind);
                    e.Use();
                }
            }
        }
        // Faded ghosts for the rest, so the grid reads full and stays put.
        for (; drawn < GridColumns * GridRows; drawn++)
        {
            Fill(SlotRect(gridX, gridY, drawn),
                 new UnityEngine.Color(SlotColor.r, SlotColor.g, SlotColor.b, 0.4f));
        }

        // What the point is over and one line of how to use it, so the rule is
        // something you can easily find.
        var hint = _hover
                   ?? (Count(c.Inventory) == 0
                       ? "You're not carrying anything yet. Look for loot in the houses."
                       : "Click something to use it or hold it, drag it to the hotbar for a key.");
        UnityEngine.GUI.Label(new UnityEngine.Rect(gridX, gridY + gridH + 6, gridW, CraftRow),
            hint, _hint);

        var craftX = gridX + gridW + GridPad;
        // The crafting column starts one pad to the right of the grid.
        DrawRecipes(c, new UnityEngine.Rect(craftX, area.y + 8, CraftWidth, h - GridPad));

        // The detail box is drawn last so nothing sits over it, and picks up its own
        // input.
        if (c.DetailsOpen)
        {
            DrawDetails(c, area);
        }
    }

    /// <summary>
    /// What one thing in the inventory is for, how much of it you are carrying, how it is
    /// made, and what you could make with it, so the game does not have to be played with
    /// the recipe list open to find that out.
    /// </summary>
    private void DrawDetails(GameClient c, UnityEngine.Rect over)
    {
        var kind = c.DetailsKind;
        var effects = ItemInfo.Effects(kind);
        var recipe = ItemInfo.MadeBy(kind);
        var used = ItemInfo.UsedIn(kind);
        const float w = 460;
        const float row = 22;
        // Made from gets two lines, for the label and what it costs and needs.
        var h = 70 + effects.Count * row + 20 + (recipe != null ? 2 * row + 10 : row + 10)
            + (used.Count > 0 ? 2 * row + 10 : 0) + 60;
        // The card is centred on the inventory panel it covers.
        var x = over.x + (over.width - w) / 2;
        var y = over.y + (over.height - h) / 2;
        var card = new UnityEngine.Rect(x, y, w, h);
        // Dim the inventory behind it, so the eye goes to this and away from the rows.
        Fill(new UnityEngine.Rect(over.x, over.y, over.width, over.height),
             new UnityEngine.Color(0, 0, 0, 0.45f));
        Fill(card, new UnityEngine.Color(PanelColor.r, PanelColor.g, PanelColor.b, 1f));
        Outline(card, new UnityEngine.Color(
            OutlineColor.r, OutlineColor.g, OutlineColor.b, 0.35f), 1);
        var left = card.x + GridPad;
        var width = w - 2 * GridPad;
        var cy = card.y + 10f;
        UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width - 100, 26),
                              Items.Name(kind), _title);
        UnityEngine.GUI.Label(new UnityEngine.Rect(card.xMax - GridPad - 100, cy, 100, 26),
                              "Esc to close", _hintRight);
        cy += 32;
        var have = c.Count(kind);
        UnityEngine.GUI.Label(
            new UnityEngine.Rect(left, cy, width, row),
            have > 0 ? $"You're carrying {have}." : "You're not carrying any.", _hint);
        cy += 26;
        foreach (var line in effects)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width, row), line, _rowName);
            cy += row;
        }
        cy += 6;
        UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width, row),
                              ItemInfo.Action(kind), _hint);
        cy += row + 10;
        if (recipe != null)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width, row), "Made from", _label);
            cy += row;
            var need = recipe.NeedsFire ? ", by a lit campfire" : recipe.Bench > 0
                ? $", at a level {recipe.Bench} workbench" + (recipe.Blueprint ? " once researched" : "")
                : "";
            UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width, row),
                                  $"{recipe.Cost()}, {recipe.Seconds:0.#} s{need}", _hint);
            cy += row + 10;
        }
        else
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width, row),
                                  "Can't be made, only found.", _hint);
            cy += row + 10;
        }
        if (used.Count > 0)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width, row), "Goes into", _label);
            cy += row;
            UnityEngine.GUI.Label(new UnityEngine.Rect(left, cy, width, row * 2),
                                  string.Join(", ", used), _hint);
        }
        // The close button ends it, as does a click outside the card.
        if (UiStyle.Press(new UnityEngine.Rect(card.xMax - GridPad - 120, card.yMax - 50, 120, 36),
                          "Close"))
        {
            c.CloseDetails();
        }
        var e = UnityEngine.Event.current;
        // Using the click that closes the card also stops the hotbar, drawn after this, from
        // starting a press with it.
        if (e.type == UnityEngine.EventType.MouseDown && !card.Contains(e.mousePosition))
        {
            c.CloseDetails();
            e.Use();
        }
    }

    /// <summary>
    /// Only y is used. Its whole part is the index of the first recipe row shown.
    /// </summary>
    private UnityEngine.Vector2 _craftScroll;

    private void DrawRecipes(GameClient c, UnityEngine.Rect area)
    {
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x, area.y, area.width, 26),
            c.BenchNear > 0 ? $"Crafting, workbench {c.BenchNear}" : "Crafting", _title);
        // "Stop making" is hidden while the details card is open, since the card sits over it.
        if (c.CraftingRecipe != 0 && !c.DetailsOpen
            && UnityEngine.GUI.Button(
                new UnityEngine.Rect(area.xMax - 110, area.y + 2, 110, 24),
                "Stop making", _button))
        {
            c.CancelCrafting();
        }
        var all = Recipes.All;
        var list = new UnityEngine.Rect(area.x, area.y + 34, area.width, area.height - 34);
        if (all.Count == 0)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(list.x, list.y, list.width, CraftRow),
                "Nothing to make yet.", _hint);
            return;
        }
        var e = UnityEngine.Event.current;
        const float rowH = 44;
        // visible is the number of whole 44 px rows that fit. With the panel's list height of 374
        // that is 8.
        var visible = UnityEngine.Mathf.FloorToInt(list.height / rowH);
        // The first row drawn comes from the whole part of the scroll value, clamped into the
        // recipe list.
        var top = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(_craftScroll.y), 0,
                                          UnityEngine.Mathf.Max(0, all.Count - 1));
        if (e.type == UnityEngine.EventType.ScrollWheel && list.Contains(e.mousePosition))
        {
            // One wheel notch moves exactly one row, whatever the size of the delta.
            _craftScroll.y = UnityEngine.Mathf.Clamp(_craftScroll.y + UnityEngine.Mathf.Sign(e.delta.y),
                0, UnityEngine.Mathf.Max(0, all.Count - visible));
            e.Use();
        }
        var y = list.y;
        for (var i = top; i < all.Count && i < top + visible; i++)
        {
            var recipe = all[i];
            // Rows are CraftRow tall but 44 apart, which leaves a 4 px gap between them.
            var row = new UnityEngine.Rect(list.x, y, list.width, CraftRow);
            // Shared recipes show what the bench needs, before the raw cost, so the
            // ones you can't make yet are clear without trying.
            var why = recipe.Shared.Id != 0
                ? Quavolio.Net.Progression.CanCraft(ref recipe.Shared, c.BenchNear, c.BenchKnown, c.Blueprints)
                : null;
            var craftable = recipe.CanAfford(c) && why == null;
            var over = row.Contains(e.mousePosition);
            Fill(row, over && craftable ? SlotHoverColor : SlotColor);
            var was = _rowName.normal.textColor;
            _rowName.normal.textColor = craftable ? TextColor : DimColor;
            var per = recipe.Count > 1 ? $" x{recipe.Count}" : "";
            UnityEngine.GUI.Label(new UnityEngine.Rect(row.x + 8, row.y + 4, row.width - 70, 20),
                recipe.Name + per, _rowName);
            _rowName.normal.textColor = was;
            var cost = why != null ? recipe.Cost() + ". " + why
                : recipe.NeedsFire ? recipe.Cost() + ", by a fire" : recipe.Cost();
            UnityEngine.GUI.Label(new UnityEngine.Rect(row.x + 8, row.y, row.width - 70, row.height - 4),
                cost, _rowCost);
            UnityEngine.GUI.Label(new UnityEngine.Rect(row.xMax - 60, row.y, 52, row.height),
                $"{recipe.Seconds:0.#} s", _hintRight);
            // Clicks are ignored while the details card is open over the list.
            if (over && !c.DetailsOpen && e.type == UnityEngine.EventType.MouseDown && e.button == 0)
            {
                c.Craft(recipe);
                e.Use();
            }
            y += rowH;
        }
        if (all.Count > visible)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(list.x, list.yMax - 18, list.width, 18),
                "Scroll for more", _hint);
        }
    }

    /// <summary>
    /// Sums quantities across every entry, not the number of kinds.
    /// </summary>
    private static int Count(ushort[] inv)
    {
        var count = 0;
        foreach (var n in inv)
        {
            count += n;
        }
        return count;
    }

    /// <summary>The screen rectangle of a slot in the inventory grid.</summary>
    private static UnityEngine.Rect SlotRect(float gx, float gy, int slot)
    {
        // Slots fill row by row, 8 across. Slot 9 is column 1, row 1, at gx + 80, gy + 80.
        return new UnityEngine.Rect(gx + slot % GridColumns * (GridSlot + GridGap),
                                    gy + slot / GridColumns * (GridSlot + GridGap), GridSlot, GridSlot);
    }

    /// <summary>
    /// Building pieces, each with what it takes to put one down, under the
    /// hammer so you do not have to go look at the crafting menu.
    /// </summary>
    private void DrawPieceList(GameClient c)
    {
        var pieces = Pieces.HammerList;
        const float row = 44;
        const float pad = 16;
        const float gap = 4;
        const float width = 360;
        // The height is a 42 px header, plus 48 per piece, plus 30 for the hint line.
        var height = 42 + pieces.Length * (row + gap) + 30;
        var x = (_w - width) / 2;
        var y = (_h - height) / 2 - CraftRow;
        var area = new UnityEngine.Rect(x, y, width, height);
        Fill(area, PanelColor);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + pad, area.y + 8, 200, 26),
                              "Build", _title);
        UnityEngine.GUI.Label(
            new UnityEngine.Rect(area.xMax - pad - 160, area.y + 8, 160, 26),
            "Esc to close", _hintRight);
        var e = UnityEngine.Event.current;
        var rowY = area.y + 42;
        foreach (var piece in pieces)
        {
            var r = new UnityEngine.Rect(area.x + pad, rowY, width - 2 * pad, row);
            var over = r.Contains(e.mousePosition);
            Fill(r, over ? SlotHoverColor : SlotColor);
            if (piece == c.HammerPiece)
            {
                Outline(r, OutlineColor, 2);
            }
            UnityEngine.GUI.Label(
                new UnityEngine.Rect(r.x + 8, r.y + 5, r.width - pad, 20),
                Pieces.Name(piece), _rowName);
            var recipe = Recipes.CostOf(piece);
            if (recipe != null)
            {
                var was = _rowCost.normal.textColor;
                // The cost goes red when it cannot be paid. The colour is put back straight after,
                // since the style is shared.
                _rowCost.normal.textColor = recipe.CanAfford(c) ? DimColor : DangerColor;
                UnityEngine.GUI.Label(
                    new UnityEngine.Rect(r.x + 8, r.y, r.width - pad, r.height - 5),
                    recipe.Cost(), _rowCost);
                _rowCost.normal.textColor = was;
            }
            if (over && e.type == UnityEngine.EventType.MouseDown && e.button == 0)
            {
                c.PickPiece(piece);
                e.Use();
            }
            rowY += row + gap;
        }
        UnityEngine.GUI.Label(
            new UnityEngine.Rect(area.x + pad, area.yMax - 28, width - 2 * pad, 22),
            "Click a piece to build it.", _hint);
    }

    // Claim post -----------------------------------------------------

    private void DrawClaim(GameClient c)
    {
        var claim = c.Claim;
        const float w = 460;
        const float h = 250;
        var area = new UnityEngine.Rect((_w - w) / 2, (_h - h) / 2 - CraftRow, w, h);
        Fill(area, PanelColor);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + GridPad, area.y + 8, 200, 26),
                              "Claim post", _title);
        UnityEngine.GUI.Label(
            new UnityEngine.Rect(area.xMax - GridPad - 160, area.y + 8, 160, 26),
            "Esc to close", _hintRight);
        var left = area.x + GridPad;
        var y = area.y + 44;
        var width = w - 2 * GridPad;
        // Until the server has answered, only the title and this line show. The list and the
        // buttons wait for the answer.
        if (!claim.Known)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(left, y, width, CraftRow),
                                  "Asking the server about this post.", _hint);
            return;
        }
        UnityEngine.GUI.Label(
            new UnityEngine.Rect(left, y, width, CraftRow),
            $"Covers {claim.Radius} m round it. Only people on its list can build inside or open its locked doors.",
            _hint);
        y += 50;
        // The authorised count is shown even when no names came with it. Names are only added when
        // there are some.
        var list = claim.Authorised == 1 ? "1 person is on the list" : $"{claim.Authorised} people are on the list";
        if (claim.Names.Count > 0)
        {
            list += ": " + string.Join(", ", claim.Names);
        }
        UnityEngine.GUI.Label(new UnityEngine.Rect(left, y, width, 22), list + ".", _rowName);
        y += 24;
        Coloured(new UnityEngine.Rect(left, y, width, 22),
                 claim.YouAreOn ? "You're on it." : "You're not on it.",
                 _label, claim.YouAreOn ? OkColor : DimColor);
        y += CraftRow;
        const float gap = 10;
        // Someone not on the list can only add themselves. Someone on it can take themselves off
        // or clear the list.
        if (!claim.YouAreOn)
        {
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(left, y, 136, CraftRow), "Add me", _button))
            {
                c.SendClaim(Quavolio.Net.ClaimAction.Authorise);
            }
        }
        else
        {
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(left, y, 136, CraftRow), "Take me off", _button))
            {
                c.SendClaim(Quavolio.Net.ClaimAction.Leave);
            }
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(left + 136 + gap, y, 136, CraftRow), "Clear the list", _button))
            {
                c.SendClaim(Quavolio.Net.ClaimAction.Clear);
            }
        }
        if (UnityEngine.GUI.Button(new UnityEngine.Rect(area.xMax - GridPad - 136, y, 136, CraftRow),
                                   "Close", _button))
        {
            c.CloseClaim();
        }
    }

    // How long a stage is expected to take before the screen admits it is slow.
    private const float SlowAfter = 10;

    /// <summary>
    /// The join screen fills the whole screen with this colour before drawing any text.
    /// </summary>
    private static readonly UnityEngine.Color LoadingColor =
        new UnityEngine.Color(0.05f, 0.05f, 0.055f);

    /// <summary>
    /// Covers the screen while joining: the name, what stage the join is at,
    /// and a bar while the world gets ready.
    /// </summary>
    public void DrawLoading(GameClient c)
    {
        Init();
        var was = UnityEngine.GUI.matrix;
        // This uses the same 1080-high box as Draw, because it is drawn in place of Draw and
        // cannot rely on its setup.
        var scale = UnityEngine.Screen.height / 1080f;
        UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.Scale(new UnityEngine.Vector3(scale, scale, 1));
        _w = UnityEngine.Screen.width / scale;
        _h = 1080;
        Fill(new UnityEngine.Rect(0, 0, _w, _h), LoadingColor);
        UnityEngine.GUI.Label(new UnityEngine.Rect(0, _h * 0.4f, _w, 50), "Quavolio", _big);
        // Past this long a step stops reading as "working" and starts to look
        // like nothing is happening, which it often is: a server that will not
        // answer produces exactly this.
        var slow = UnityEngine.Time.unscaledTime - c.StageSince > SlowAfter;
        // Each load stage maps to one line of text.
        var line = c.Stage switch
        {
            GameClient.LoadStage.Connecting =>
                slow ? "Connecting to the server. It hasn't answered yet, still trying." : "Connecting to the server",
            GameClient.LoadStage.BuildingWorld => "Building the world",
            GameClient.LoadStage.WarmingUp => "Getting the world ready",
            _ => slow ? "Joining. The server hasn't let you in yet, still trying." : "Joining",
        };
        UnityEngine.GUI.Label(new UnityEngine.Rect(_w / 2 - 300, _h * 0.4f + 58, 600, 24), line, _note);
        if (c.Stage == GameClient.LoadStage.WarmingUp)
        {
            var bar = new UnityEngine.Rect(_w / 2 - 160, _h * 0.4f + 96, 320, 4);
            Fill(bar, TrackColor);
            // The fill is 320 times WarmUpProgress, so a progress of 0.5 fills 160 px.
            Fill(new UnityEngine.Rect(bar.x, bar.y, bar.width * c.WarmUpProgress, bar.height), FillColor);
        }
        UnityEngine.GUI.Label(
            new UnityEngine.Rect(0, _h - 60, _w, 24),
            Shell.Instance != null ? "Esc to go back" : "Esc to quit",
            _note);
        UnityEngine.GUI.matrix = was;
    }

    // Death ----------------------------------------------------------

    /// <summary>
    /// The death preview also goes through here: it needs the same greyed screen
    /// and its own fade start, which is all that differs.
    /// </summary>
    private void DrawDeath(GameClient c, float now)
    {
        var diedAt = c.DeathPreviewAt >= 0 ? c.DeathPreviewAt : c.Player.DiedAt;
        // With no death time, t is taken as ButtonsAfter, which makes the screen fully dark and
        // shows the buttons at once.
        var t = diedAt >= 0 ? now - diedAt : ButtonsAfter;
        // The screen and the text fade in together after a beat, so dying feels
        // like something happened rather than a label appearing.
        const float Start = 0.4f;
        const float Full = 2.0f;
        // Darkness goes from 0 at 0.4 s to 1 at 2 s. At t = 1.2 it is 0.5, so the cover alpha is
        // 0.45.
        var darkness = UnityEngine.Mathf.Clamp01((t - Start) / (Full - Start));
        Fill(new UnityEngine.Rect(0, 0, _w, _h),
             new UnityEngine.Color(0, 0, 0, FadeAlpha * darkness));
        if (t < Start)
        {
            return;
        }
        var was = _big.normal.textColor;
        // The text alpha follows the same darkness, so it fades in with the cover.
        _big.normal.textColor = new UnityEngine.Color(TextColor.r, TextColor.g, TextColor.b, darkness);
        UnityEngine.GUI.Label(new UnityEngine.Rect(0, _h * 0.36f, _w, 50), "You died", _big);
        _big.normal.textColor = was;
        if (t < ButtonsAfter)
        {
            return;
        }
        const float buttonW = 200;
        const float buttonGap = 12;
        // Three 200 px buttons with two 12 px gaps make a 624 px row, centred.
        var rowW = 3 * buttonW + 2 * buttonGap;
        var rowX = (_w - rowW) / 2;
        var buttonY = _h * 0.5f;
        // Once a respawn has been asked for, the buttons are gone, so it cannot be asked for
        // twice.
        if (c.RespawnRequested)
        {
            // Until the server answers, so the screen does not read as frozen.
            UnityEngine.GUI.Label(new UnityEngine.Rect(0, buttonY, _w, 42),
                "Respawning", _note);
            return;
        }
        if (UnityEngine.GUI.Button(new UnityEngine.Rect(rowX, buttonY, buttonW, 42), "Respawn", _button))
        {
            // Toggles the list open and shut: clicking it again is a quick way
            // to back out without committing to one of the spawn choices.
            _respawnList = !_respawnList;
        }
        if (UnityEngine.GUI.Button(new UnityEngine.Rect(rowX + buttonW + buttonGap, buttonY, buttonW, 42),
                                   "Respawn random", _button))
        {
            // Passing 0 asks for a random spawn.
            c.RequestRespawn(0);
        }
        if (UnityEngine.GUI.Button(new UnityEngine.Rect(rowX + 2 * (buttonW + buttonGap), buttonY, buttonW, 42),
                                   "Quit", _button))
        {
            c.QuitGame();
        }
        if (_respawnList)
        {
            // Without a bed there is nowhere saved to respawn at, so this says so.
            var listRect = new UnityEngine.Rect(rowX, buttonY + 42 + buttonGap, buttonW * 2 + buttonGap, 64);
            Fill(listRect, PanelColor);
            UnityEngine.GUI.Label(new UnityEngine.Rect(listRect.x + buttonGap, listRect.y,
                                                       listRect.width - 2 * buttonGap, listRect.height),
                "You haven't got a bed yet, so there's nowhere saved to respawn at.", _note);
        }
    }
}

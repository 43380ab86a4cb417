/*
 * Draws the in-game overlay with immediate-mode GUI calls, so both public methods are meant to run
 * inside Unity's OnGUI each frame. Draw shows either the connection line or the stats read-out.
 * DrawLoot shows one centred prompt under the crosshair. Styles are built lazily and kept in
 * static fields. The prompt style is copied from the read-out style, so Draw must have run once
 * before DrawLoot.
 */
using UnityEngine;
using Quavolio.Net;
namespace Quavolio.Client
{
    /// <summary>
    /// The screen while you play: the network test read-out in the top left, and the prompt for what's in
    /// reach below the crosshair.
    /// </summary>
    public static class Hud
    {
        /// <summary>
        /// Built on first use and reused every frame after, so no style is allocated per OnGUI
        /// call.
        /// </summary>
        static GUIStyle _text, _shadow, _prompt, _promptShadow;

        public static void Draw(ClientStats s, LocalPlayer p, bool joined, ClientOptions o)
        {
            // _shadow copies _text and only changes its colour, so the two lines must stay in this
            // order.
            if (_text == null)
            {
                _text = new GUIStyle { fontSize = 14, richText = false };
                _text.normal.textColor = new Color(0.92f, 0.93f, 0.94f);
                _shadow = new GUIStyle(_text);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
            }
            // Until joined, only the server being connected to is shown. LastCorrection is scaled
            // by 100 to print centimetres, so 0.034 shows as 3.4 cm.
            string msg = joined
                ? "Dev build, network test\n" +
                  $"{s.Fps:F0} fps, worst frame {s.WorstFrameMs:F1} ms\n" +
                  $"Round trip {s.RttMs:F0} ms, {s.SnapshotRate:F0} updates a second, {s.KbIn:F1} KB/s in\n" +
                  $"{s.Entities} people and zombies in range, {s.Structures} building pieces\n" +
                  $"Prediction correction {p.LastCorrection * 100:F1} cm, missed updates {s.SnapshotsMissed}\n" +
                  $"Position {p.X:F0}, {p.Z:F0}  health {p.Health}\n" +
                  (Cursor.lockState == CursorLockMode.Locked ? "Keys are in Settings, Esc for the menu" : "Click to take the mouse")
                : $"Connecting to {o.Server}";
            // The rect is wide and tall enough for all seven lines without clipping.
            Shadowed(new Rect(14, 12, 900, 200), msg, _text, _shadow);
        }

        public static void DrawLoot(StructureKind inReach, bool alive, int body = -1, string prompt = null)
        {
            // Made from _text, so the prompt keeps its colour and only grows to 18 and centres.
            if (_prompt == null)
            {
                _prompt = new GUIStyle(_text) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
                _promptShadow = new GUIStyle(_prompt);
                _promptShadow.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            }
            string key = GameClient.UseKey;
            // The checks run in priority order and the first match wins: a carcass (a body of -1
            // means none), then a dropped bag, then loose loot, then the caller's own prompt. A
            // dead player gets no prompt at all.
            if (alive && body >= 0)
            {
                Shadowed(new Rect(0, Screen.height * 0.5f + 40, Screen.width, 30), key + "Butcher the " + AnimalBody.Name((byte)body).ToLowerInvariant(), _prompt, _promptShadow);
                return;
            }
            if (alive && inReach == StructureKind.Bag)
            {
                Shadowed(new Rect(0, Screen.height * 0.5f + 40, Screen.width, 30), key + "Take the bag", _prompt, _promptShadow);
                return;
            }
            if (alive && ItemKinds.IsLoot(inReach))
            {
                string noun = ItemKinds.Name(inReach).ToLowerInvariant();
                Shadowed(new Rect(0, Screen.height * 0.5f + 40, Screen.width, 30), key + $"Pick up {noun}", _prompt, _promptShadow);
                return;
            }
            if (alive && prompt != null)
                Shadowed(new Rect(0, Screen.height * 0.5f + 40, Screen.width, 30), prompt, _prompt, _promptShadow);
        }

        static void Shadowed(Rect rect, string text, GUIStyle style, GUIStyle shadow)
        {
            // The shadow is drawn first, 1 pixel down and right, so the real text lands on top of
            // it.
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, shadow);
            GUI.Label(rect, text, style);
        }
    }
}

/*
 * Runs the game's front end as one long-lived Unity component. At start it either shows the menu
 * or joins straight away, and it looks up the typed address on a worker task; when that lookup
 * finishes it creates the GameClient object that plays the world. Each frame, Update checks the
 * lookup, key capture, connection failures and the timed leave in a fixed order, and any of these
 * can end the frame early. OnGUI draws whichever screen and panel the shared _screen and _overlay
 * fields pick. Leaving destroys the client and reloads the active scene, after which OnSceneLoaded
 * either joins a queued address or returns to the menu.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Quavolio.Net;

namespace Quavolio.Client
{
    /// <summary>The window everything takes place in: the main menu, the world
    /// behind it while you've joined one, and the panel that sits over the
    /// middle of the screen when you press Escape, whether a connection has
    /// failed or not.</summary>
    public sealed class Shell : MonoBehaviour
    {
        /// <summary>The server the main menu offers when nothing else has been
        /// joined yet, and what its Test server button puts in.</summary>
        public const string TestServer = "play.moorgame.example:27015";

        /// <summary>How long leaving a server or quitting takes, so somebody can't
        /// jump out of trouble by pressing Escape. Either way the body stays
        /// behind, asleep, where it stood.</summary>
        public const float LeaveSeconds = 10f;

        /// <summary>The Shell running this game, whenever there is one.</summary>
        public static Shell Instance { get; private set; }

        /// <summary>
        /// Launch options kept from Begin; only their Seed is carried into each client that Joined
        /// makes.
        /// </summary>
        private ClientOptions _launch;
        private string _name = "";
        private string _server = "";
        private Screen _screen;
        private Overlay _overlay;
        /// <summary>
        /// The overlay that was up when settings opened, so CloseSettings can put it back while in
        /// game.
        /// </summary>
        private Overlay _settingsFrom;
        private Tab _tab;
        /// <summary>
        /// Null on the menu. Joined sets it, and ShowMenu and LeaveServer drop it; Update sends a
        /// game screen with no client back to the menu.
        /// </summary>
        private GameClient _client;
        private Camera _menuCam;
        private string _error;
        /// <summary>
        /// Non-null while a lookup is running. DrawMenu treats that as busy and hides Play, and
        /// Update takes the result once the task completes.
        /// </summary>
        private Task<(bool Ok, System.Net.IPEndPoint? EndPoint, string Error)> _lookup;
        /// <summary>
        /// The trimmed address of the lookup in flight, handed to Joined as the text the client
        /// shows for its server.
        /// </summary>
        private string _lookingUp;
        /// <summary>
        /// The address to join once the reloaded scene arrives; null means the reload lands on the
        /// menu.
        /// </summary>
        private string _joinAfterLoad;
        // What was last joined, so that a connection that comes back dead can be tried
        // again later without retyping the address.
        private string _lastJoined;

        // Leaving, while it's waiting out its ten seconds.
        private float _leaveStarted = -1f;
        /// <summary>
        /// When the last leave was cancelled. The staying note shows for 2.5 seconds after it, and
        /// starting at -10 keeps that window in the past before any cancel.
        /// </summary>
        private float _leaveCancelledAt = -10f;
        /// <summary>
        /// Ground position (X, Z) where leaving started; getting more than 0.25 away from it
        /// cancels the leave.
        /// </summary>
        private Vector2 _leaveFrom;
        private bool _leaveQuits;            // the ten seconds end in quitting the game, not just leaving the server
        /// <summary>
        /// The message from the last cancel. It isn't cleared afterwards; only the 2.5 second
        /// window decides whether it's drawn.
        /// </summary>
        private string _leaveCancelled;

        // Which of the failures has been looked at, so the panel doesn't reappear
        // the moment Keep waiting puts it away while the problem's still there.
        private ConnectionProblem _dismissed;

        /// <summary>
        /// The action whose key is being rebound. While it's set, Update handles nothing but the
        /// capture.
        /// </summary>
        private GameAction? _capturing;
        /// <summary>
        /// The frame the rebind button was clicked in, so that click isn't read as the new key.
        /// </summary>
        private int _captureFrame;
        private Vector2 _keysScroll;
        /// <summary>
        /// The frame whose Escape has already been used; -1 means none yet.
        /// </summary>
        private int _escTakenFrame = -1;

        /// <summary>
        /// True only on the game screen with any overlay up, whether pause, settings or a problem.
        /// </summary>
        public bool Covering => _screen == Screen.Game && _overlay != Overlay.None;

        /// <summary>True while the ten seconds of leaving are running.</summary>
        public bool Leaving => _leaveStarted >= 0f;

        /// <summary>
        /// Has to be called once to start things off. It sets Instance, keeps this object through
        /// scene loads and listens for loads, and OnDestroy undoes the last two.
        /// </summary>
        public void Begin(ClientOptions launch)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += OnSceneLoaded;

            _launch = launch;
            var settings = Settings.Current;
            _name = settings.Name;
            // The server field starts with the last saved server, or the test server if none has
            // been saved.
            _server = !string.IsNullOrEmpty(settings.LastServer) ? settings.LastServer : TestServer;
            settings.Apply();

            if (launch.ServerGiven)
            {
                // Someone who reaches the game from a launcher or a saved link still
                // goes straight in. Everyone else sees the menu.
                Join(launch.ServerText);
            }
            else
            {
                ShowMenu();
            }
        }

        /// <summary>
        /// Clears Instance only if it still points here, so a newer Shell's Instance is left alone.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Runs after every load, including the reload that LeaveServer starts.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Whatever the last world left behind is handed back each time a scene
            // loads, so a long session doesn't keep piling it up.
            Resources.UnloadUnusedAssets();
            if (_joinAfterLoad != null)
            {
                // Cleared before Join runs, so a later load doesn't join the same address a second
                // time.
                var address = _joinAfterLoad;
                _joinAfterLoad = null;
                Join(address);
                return;
            }

            // Any other load ends on the menu, which also drops the client reference and any leave
            // countdown.
            ShowMenu();
        }

        /// <summary>Takes this frame's press of Escape, once: whoever asks second
        /// in the same frame gets nothing, so one press never closes two things.</summary>
        public bool TakeEsc()
        {
            var keys = Keyboard.current;
            // With no keyboard this returns false. Pause marks the frame as taken, so a TakeEsc
            // later in that frame gets false and doesn't close the panel it just opened.
            if (keys == null || !keys.escapeKey.wasPressedThisFrame || _escTakenFrame == Time.frameCount) return false;
            _escTakenFrame = Time.frameCount;
            return true;
        }

        // ------------------------------------------------------------- screens

        private void ShowMenu()
        {
            // Also closes any overlay, including settings opened from the menu, and stops a leave
            // countdown.
            _screen = Screen.Menu;
            _overlay = Overlay.None;
            _client = null;
            _leaveStarted = -1f;

            // Without a camera nothing would clear the screen behind the menu, so one
            // is made that draws nothing but the backdrop colour.
            if (_menuCam == null)
            {
                _menuCam = new GameObject("Menu camera").AddComponent<Camera>();
                _menuCam.clearFlags = CameraClearFlags.SolidColor;
                _menuCam.backgroundColor = UiStyle.Backdrop;
                // A culling mask of zero renders no layers, so only the clear colour shows.
                _menuCam.cullingMask = 0;
            }

            FreeMouse();
        }

        /// <summary>
        /// Saves the name and address first, then starts the lookup on the thread pool; Update
        /// picks up the result in a later frame.
        /// </summary>
        private void Join(string address)
        {
            _error = null;
            var settings = Settings.Current;
            // A blank name is stored as empty; anything else is cleaned and written back, so the
            // field shows the cleaned form.
            settings.Name = string.IsNullOrWhiteSpace(_name) ? "" : PlayerNames.Clean(_name);
            _name = settings.Name;
            // Kept before the lookup answers, so the menu offers it again next time
            // even if it fails.
            settings.LastServer = address.Trim();
            settings.Save();

            _lookingUp = address.Trim();
            // The lookup runs off the main thread so the menu keeps drawing while a slow name
            // lookup waits.
            _lookup = Task.Run(() =>
            {
                var ok = ClientOptions.TryParseEndPoint(address, out var ep, out var error);
                return (ok, ep, error);
            });
        }

        /// <summary>
        /// Swaps the menu camera for a new client object. _lastJoined keeps the address that Try
        /// again uses.
        /// </summary>
        private void Joined(System.Net.IPEndPoint ep, string address)
        {
            _lastJoined = address;
            if (_menuCam != null) Destroy(_menuCam.gameObject);
            _menuCam = null;

            var go = new GameObject("Quavolio client");
            _client = go.AddComponent<GameClient>();
            // Options are set right after AddComponent, carrying the resolved endpoint, the text
            // to show for it and the launch seed.
            _client.Options = new ClientOptions { Server = ep, ServerText = address, Seed = _launch.Seed };
            _screen = Screen.Game;
            _overlay = Overlay.None;
        }

        // ------------------------------------------------------------- leaving

        private void LeaveServer(string thenJoin = null)
        {
            _leaveStarted = -1f;
            _overlay = Overlay.None;
            if (_client != null) Destroy(_client.gameObject);
            _client = null;

            // Coming back here is a fresh scene, which is the simplest way to be sure
            // nothing of the last server's world is still standing when another loads.
            _joinAfterLoad = thenJoin;
            _screen = Screen.Menu;
            FreeMouse();
            // Reloads the current scene by its build index; OnSceneLoaded takes over once it's
            // loaded.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private static void QuitGame()
        {
            Application.Quit();
        }

        // ------------------------------------------------------------- panel

        public void Pause()
        {
            // Only the game screen has a pause panel, so on the menu this does nothing.
            if (_screen != Screen.Game) return;
            _overlay = Overlay.Pause;
            // Escape opened it, so this Escape's been used up and shouldn't put it
            // away again the frame after it arrives.
            _escTakenFrame = Time.frameCount;
            FreeMouse();
        }

        private void Resume()
        {
            // Closes whatever overlay is up, even when the mouse stays free.
            _overlay = Overlay.None;
            if (_client != null && _client.InWorld && _client.Alive && !_client.ScreenOpen)
            {
                // The mouse only goes back to steering the view when there's a living
                // body in the world and no other screen wants it.
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        private static void FreeMouse()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Here quit means the countdown ends by quitting the game rather than just leaving the
        /// server.
        /// </summary>
        private void StartLeaving(bool quit)
        {
            // Nobody to keep safe: nothing in the world, or nothing alive in it,
            // so there's nothing to wait out.
            if (_client == null || !_client.InWorld || !_client.Alive)
            {
                if (quit)
                {
                    if (_client != null) Destroy(_client.gameObject);
                    QuitGame();
                    return;
                }
                LeaveServer();
                return;
            }

            _leaveQuits = quit;
            // Unscaled time, so a changed time scale doesn't stretch or shrink the ten seconds.
            _leaveStarted = Time.unscaledTime;
            _leaveFrom = new Vector2(_client.Player.X, _client.Player.Z);
            // The panel closes and Resume relocks the mouse, so the countdown plays over the open
            // view.
            _overlay = Overlay.None;
            Resume();
        }

        private void CancelLeaving(string why)
        {
            // Clearing the start time is what makes Leaving false; the reason and the time only
            // drive the staying note.
            _leaveStarted = -1f;
            _leaveCancelled = why;
            _leaveCancelledAt = Time.unscaledTime;
        }

        private enum Overlay { None, Pause, Settings, Problem }
        private enum Screen { Menu, Game }
        private enum Tab { Controls, Picture, Sound, Keys }

        // ------------------------------------------------------------- update

        private void Update()
        {
            var now = Time.unscaledTime;
            // Apply runs every frame, not only on save, so a value changed on the settings panel
            // takes effect while it's being changed.
            Settings.Current.Apply();

            if (_lookup != null && _lookup.IsCompleted)
            {
                // A faulted task is turned into a failure with its own message, since reading
                // Result on it would throw.
                var (ok, ep, error) = _lookup.IsFaulted
                    ? (false, (System.Net.IPEndPoint?)null, "Couldn't look the address up.") : _lookup.Result;
                _lookup = null;
                if (!ok)
                {
                    _error = error;
                    // Only a join that started somewhere gets back to there. One that
                    // was never there in the first place, because somebody typed a bad
                    // address on the menu, stays put with that address being complained about.
                    if (_screen == Screen.Game) LeaveServer();
                    else ShowMenu();
                }
                else
                {
                    // The lookup succeeded, so the client is made with the trimmed address as its
                    // display text.
                    Joined(ep, _lookingUp);
                }
            }

            // While capturing, the rest of Update is skipped: no Escape for overlays, no problem
            // checks and no leave countdown.
            if (_capturing.HasValue)
            {
                var action = _capturing.Value;

                // The frame the button was clicked in still carries that click, so
                // it isn't taken as the new key.
                if (Time.frameCount > _captureFrame)
                {
                    // Escape cancels the capture and keeps the old key. Because TakeEsc marks the
                    // frame, the settings panel stays open.
                    if (TakeEsc())
                    {
                        _capturing = null;
                        return;
                    }

                    // Null while nothing is pressed, so capture simply waits for a later frame.
                    var taken = Controls.PressedNow();
                    if (taken != null)
                    {
                        Controls.Bind(action, taken);
                        // A new binding is saved at once, not only when settings close.
                        Settings.Current.Save();
                        _capturing = null;
                    }
                }
                return;
            }

            // On the menu the only frame work left is Escape closing settings.
            if (_screen == Screen.Menu)
            {
                if (_overlay == Overlay.Settings && TakeEsc()) CloseSettings();
                return;
            }

            if (_client == null)
            {
                ShowMenu();
                return;
            }

            var problem = _client.Problem;
            // Unsteady isn't a failure; it only gets the bar at the top of the screen.
            var failed = problem != ConnectionProblem.None && problem != ConnectionProblem.Unsteady;
            // Resetting when the problem changes means a different failure, or the same one coming
            // back after it cleared, opens the panel again. For example, dismiss CantReach, then
            // it goes to None and later back to CantReach, and the panel opens.
            if (problem != _dismissed) _dismissed = ConnectionProblem.None;
            // The panel never replaces open settings, and opening it stops any leave countdown.
            if (failed && problem != _dismissed && _overlay != Overlay.Problem && _overlay != Overlay.Settings)
            {
                _overlay = Overlay.Problem;
                _leaveStarted = -1f;
                FreeMouse();
            }

            // Once the problem has cleared, its panel goes away by itself.
            if (!failed && _overlay == Overlay.Problem) Resume();

            if (Leaving)
            {
                var span = now - _leaveStarted;
                var player = _client.Player;
                // The squared distance is compared with 0.0625, meaning more than 0.25 units. A
                // move of 0.2 on both X and Z gives 0.08, which cancels. Holding any movement key
                // cancels too, even before the body has moved.
                var moved = (new Vector2(player.X, player.Z) - _leaveFrom).sqrMagnitude > 0.25f * 0.25f
                          || Controls.Held(GameAction.Forward) || Controls.Held(GameAction.Back)
                          || Controls.Held(GameAction.Left) || Controls.Held(GameAction.Right);
                // Dying during the countdown leaves at once.
                if (!_client.Alive)
                {
                    LeaveNow();
                    return;
                }

                // Moving is checked before hurt, hurt before Escape, and all three before time. So
                // a frame at 10.2 seconds with a key held still cancels rather than leaves.
                if (moved)
                {
                    CancelLeaving("You moved, so you're staying.");
                }
                else if (_client.Feedback.HurtAt > _leaveStarted)
                {
                    CancelLeaving("You were hurt, so you're staying.");
                }
                else if (TakeEsc())
                {
                    CancelLeaving("You're staying.");
                }
                else if (span >= LeaveSeconds)
                {
                    LeaveNow();
                    return;
                }
            }

            // Escape during a countdown has already been taken above, so it can't also act on an
            // overlay here.
            switch (_overlay)
            {
                case Overlay.Pause:
                    if (TakeEsc()) Resume();
                    break;
                case Overlay.Settings:
                    if (TakeEsc()) CloseSettings();
                    break;
                case Overlay.None:
                    // Still connecting: Escape gives up and goes back to the menu, so
                    // nobody's stuck waiting on a server that isn't there.
                    if (!_client.InWorld && TakeEsc()) LeaveServer();
                    break;
            }
        }

        private void LeaveNow()
        {
            // The flag is read before the countdown is cleared, so it decides between quitting and
            // leaving.
            var quit = _leaveQuits;
            _leaveStarted = -1f;
            if (quit)
            {
                if (_client != null) Destroy(_client.gameObject);
                QuitGame();
            }
            else
            {
                LeaveServer();
            }
        }

        private void OpenSettings()
        {
            // On the menu the remembered overlay is None.
            _settingsFrom = _overlay;
            _overlay = Overlay.Settings;
        }

        private void CloseSettings()
        {
            Settings.Current.Save();
            _capturing = null;
            // On the menu this always goes back to None. In game it goes back to pause, a problem
            // or nothing, and the next line stops it returning to settings itself.
            _overlay = _screen == Screen.Game ? _settingsFrom : Overlay.None;
            if (_overlay == Overlay.Settings) _overlay = Overlay.None;
        }

        // ------------------------------------------------------------- drawing

        private void OnGUI()
        {
            // Lower GUI depth draws on top, so this GUI sits over other OnGUI drawing with a
            // higher depth.
            GUI.depth = -100;
            UiStyle.Begin();

            if (_screen == Screen.Menu)
            {
                if (_overlay == Overlay.Settings) DrawSettings(true);
                else DrawMenu();
            }
            else
            {
                // The countdown takes the place of the staying note, which otherwise shows for 2.5
                // seconds after a cancel.
                if (Leaving) DrawLeaving();
                else if (_leaveCancelled != null && Time.unscaledTime - _leaveCancelledAt < 2.5f) DrawStaying();

                // The unsteady bar only shows when no panel covers the screen.
                if (_client != null && _client.Problem == ConnectionProblem.Unsteady && _overlay == Overlay.None)
                    DrawUnsteady();

                switch (_overlay)
                {
                    case Overlay.Pause:
                        DrawPause();
                        break;
                    case Overlay.Settings:
                        DrawSettings(false);
                        break;
                    case Overlay.Problem:
                        DrawProblem();
                        break;
                }
            }

            UiStyle.End();
        }

        /// <summary>
        /// Layout works in a fixed height of 1080 units, with the width taken from UiStyle; every
        /// rect below uses these units.
        /// </summary>
        private const float H = 1080f;
        private static float W => UiStyle.Width;

        /// <summary>
        /// For a width of 1920, Centre(380, 330) gives x 770 and y (1080 - 330) / 2 - 40 = 335. The
        /// lift raises the rect above the true middle.
        /// </summary>
        private static Rect Centre(float w, float h, float lift = 40f)
        {
            return new Rect((W - w) / 2f, (H - h) / 2f - lift, w, h);
        }

        private void DrawMenu()
        {
            UiStyle.Rect(new Rect(0f, 0f, W, H), UiStyle.Backdrop);
            GUI.Label(new Rect(0f, 216f, W, 60f), "Quavolio", UiStyle.Big);

            var x = (W - 440f) / 2f;
            var y = 326f;
            var busy = _lookup != null;

            GUI.Label(new Rect(x, y, 440f, 22f), "Your name", UiStyle.Label);
            y += 26f;
            GUI.SetNextControlName("name");
            // Names are capped at 20 characters. When the field is empty and unfocused, a hint
            // label is drawn over it.
            _name = GUI.TextField(new Rect(x, y, 440f, 40f), _name ?? "", 20, UiStyle.Field);
            if (string.IsNullOrEmpty(_name) && GUI.GetNameOfFocusedControl() != "name")
                GUI.Label(new Rect(x + 11f, y, 440f, 40f), "Survivor", UiStyle.Hint);
            y += 44f;
            GUI.Label(new Rect(x, y, 440f, 20f), "Others see it over your head and on claim lists.", UiStyle.Hint);
            y += 36f;

            GUI.Label(new Rect(x, y, 440f, 22f), "Server", UiStyle.Label);
            y += 26f;
            _server = GUI.TextField(new Rect(x, y, 330f, 40f), _server ?? "", 120, UiStyle.Field);
            // The button sits at the right end of the 440 wide row, beside the 330 wide field, and
            // fills that field with the test server.
            if (UiStyle.Press(new Rect(x + 440f - 100f, y, 100f, 40f), "Test server", false)) _server = TestServer;
            y += 44f;
            GUI.Label(new Rect(x, y, 440f, 20f), "An address like play.example.net or 1.2.3.4:27015.", UiStyle.Hint);
            y += 40f;

            var e = Event.current;
            // Pressing Enter counts the same as clicking Play.
            var enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            // While a lookup is running, a note replaces Play, so a second Join can't start.
            if (busy)
            {
                GUI.Label(new Rect(x, y, 440f, 48f), "Looking up " + _lookingUp, UiStyle.Note);
            }
            else if (UiStyle.Press(new Rect(x, y, 440f, 48f), "Play", false) | enter)
            {
                // Using the event stops the rest of the GUI from acting on the same Enter.
                if (enter) e.Use();
                Join(_server);
            }
            y += 58f;

            if (UiStyle.Press(new Rect(x, y, 215f, 42f), "Settings", false)) OpenSettings();
            if (UiStyle.Press(new Rect(x + 225f, y, 215f, 42f), "Quit", false)) QuitGame();
            y += 54f;

            if (_error != null)
            {
                // Note is a shared style, so its colour is switched to the danger colour for this
                // one label and then put back.
                var was = UiStyle.Note.normal.textColor;
                UiStyle.Note.normal.textColor = UiStyle.Danger;
                GUI.Label(new Rect(x - 60f, y, 560f, 44f), _error, UiStyle.Note);
                UiStyle.Note.normal.textColor = was;
            }
        }

        /// <summary>
        /// Draws the pause panel over a dimmed view of the world, which keeps running underneath.
        /// </summary>
        private void DrawPause()
        {
            UiStyle.Rect(new Rect(0f, 0f, W, H), new Color(0f, 0f, 0f, 0.55f));
            var panel = Centre(380f, 330f);
            UiStyle.Rect(panel, UiStyle.Panel);

            var x = panel.x + 20f;
            var w = panel.width - 40f;
            var y = panel.y + 16f;
            GUI.Label(new Rect(x, y, w, 26f), "Quavolio", UiStyle.Title);
            y += 28f;
            GUI.Label(new Rect(x, y, w, 20f), "The game carries on while this is open.", UiStyle.Hint);
            y += 34f;

            if (UiStyle.Press(new Rect(x, y, w, 44f), "Back to the game", false)) Resume();
            y += 54f;
            if (UiStyle.Press(new Rect(x, y, w, 44f), "Settings", false)) OpenSettings();
            y += 54f;
            // Both leave buttons start the countdown, and StartLeaving skips it when there's no
            // living body.
            if (UiStyle.Press(new Rect(x, y, w, 44f), "Leave the server", false)) StartLeaving(false);
            y += 54f;
            if (UiStyle.Press(new Rect(x, y, w, 44f), "Quit the game", false)) StartLeaving(true);
        }

        private void DrawLeaving()
        {
            // Rounds up, so 3.2 seconds in gives ceil(6.8) = 7, and the count reads 1 until it
            // ends.
            var left = Mathf.CeilToInt(LeaveSeconds - (Time.unscaledTime - _leaveStarted));
            var line = new Rect(0f, 302.4f, W, 40f);
            UiStyle.Rect(new Rect(W / 2f - 260f, line.y - 6f, 520f, 84f), new Color(0f, 0f, 0f, 0.55f));
            GUI.Label(line, _leaveQuits ? $"Quitting in {left}" : $"Leaving in {left}", UiStyle.Big);
            GUI.Label(new Rect(0f, line.y + 44f, W, 24f),
                "Your body stays here asleep. Moving or getting hurt stops it, Esc to stay.", UiStyle.Note);
        }

        private void DrawStaying()
        {
            GUI.Label(new Rect(0f, 312.4f, W, 24f), _leaveCancelled, UiStyle.Note);
        }

        /// <summary>
        /// A thin bar at the top of the screen that leaves the view playable.
        /// </summary>
        private void DrawUnsteady()
        {
            var bar = new Rect((W - 460f) / 2f, 24f, 460f, 30f);
            UiStyle.Rect(bar, new Color(0f, 0f, 0f, 0.6f));
            GUI.Label(bar, "The server's gone quiet. Waiting for it to answer.", UiStyle.Note);
        }

        private void DrawProblem()
        {
            // With no client it falls back to Lost and to the address last joined.
            var problem = _client != null ? _client.Problem : ConnectionProblem.Lost;
            var address = _client != null ? _client.ServerAddress : _lastJoined;

            // retry decides between Try again and just Main menu. CantReach has retry false but
            // still gets a Keep waiting button.
            var (title, text, retry) = problem switch
            {
                ConnectionProblem.CantReach => ("Can't reach the server",
                    "Nothing has come back from " + address + ". Check the address, or the server may be down. Still trying in the background.", false),
                ConnectionProblem.Lost => ("Lost the connection",
                    "The server stopped answering. Your body stays where you were, asleep.", true),
                ConnectionProblem.Full => ("The server's full",
                    "Every place is taken right now. Try again in a little while.", true),
                ConnectionProblem.Stopping => ("The server's shutting down",
                    "It's probably restarting. Try again in a minute or two.", true),
                ConnectionProblem.NewerServer => ("Your game's out of date",
                    "This server runs a newer version of Quavolio. Get the latest version to play on it.", false),
                ConnectionProblem.OlderServer => ("The server's out of date",
                    "This server runs an older version of Quavolio than yours, so the two can't play together.", false),
                _ => ("Disconnected", "The server let you go.", true),
            };

            UiStyle.Rect(new Rect(0f, 0f, W, H),
                new Color(UiStyle.Backdrop.r, UiStyle.Backdrop.g, UiStyle.Backdrop.b, 0.92f));
            var panel = Centre(560f, 250f);
            UiStyle.Rect(panel, UiStyle.Panel);

            var x = panel.x + 24f;
            var w = panel.width - 48f;
            var y = panel.y + 18f;
            GUI.Label(new Rect(x, y, w, 28f), title, UiStyle.Title);
            y += 38f;
            GUI.Label(new Rect(x, y, w, 80f), text, UiStyle.Hint);

            // Buttons sit 64 units above the bottom of the panel. With a content width of 512,
            // each half is (512 - 12) / 2 = 250.
            var buttons = panel.yMax - 64f;
            var half = (w - 12f) / 2f;
            if (retry || problem == ConnectionProblem.CantReach)
            {
                if (UiStyle.Press(new Rect(x, buttons, half, 44f), retry ? "Try again" : "Keep waiting", false))
                {
                    if (retry)
                    {
                        // Try again reloads the scene and rejoins the last address through
                        // OnSceneLoaded.
                        LeaveServer(_lastJoined);
                    }
                    else
                    {
                        // Remembering the problem stops Update from reopening the panel while that
                        // same problem lasts.
                        _dismissed = problem;
                        _overlay = Overlay.None;
                    }
                }
                if (UiStyle.Press(new Rect(x + half + 12f, buttons, half, 44f), "Main menu", false))
                {
                    LeaveServer();
                    // The client and its problem are gone after leaving, so nothing more is drawn
                    // for this panel.
                    return;
                }
            }
            else if (UiStyle.Press(new Rect(x, buttons, w, 44f), "Main menu", false))
            {
                LeaveServer();
            }
        }

        private void DrawSettings(bool fromMenu)
        {
            // From the menu there's no world behind, so the solid backdrop is used instead of a
            // dim layer.
            UiStyle.Rect(new Rect(0f, 0f, W, H), fromMenu ? UiStyle.Backdrop : new Color(0f, 0f, 0f, 0.6f));
            var panel = Centre(820f, 620f, 20f);
            UiStyle.Rect(panel, UiStyle.Panel);

            var x = panel.x + 24f;
            var y = panel.y + 18f;
            GUI.Label(new Rect(x, y, 300f, 28f), "Settings", UiStyle.Title);
            GUI.Label(new Rect(panel.xMax - 224f, y, 200f, 28f), "Esc to go back", UiStyle.HintRight);
            y += 44f;

            var tabWidth = 160f;
            var tabs = new (Tab, string)[]
            {
                (Tab.Controls, "Mouse and view"),
                (Tab.Picture, "Picture"),
                (Tab.Sound, "Sound"),
                (Tab.Keys, "Keys"),
            };
            var tabY = y;
            foreach (var (tab, name) in tabs)
            {
                if (UiStyle.Press(new Rect(x, tabY, tabWidth, 40f), name, _tab == tab))
                {
                    _tab = tab;
                    // Switching tabs stops any key capture.
                    _capturing = null;
                }
                tabY += 46f;
            }

            if (UiStyle.Press(new Rect(x, panel.yMax - 66f, tabWidth, 44f), "Done", false)) CloseSettings();

            var left = x + tabWidth + 30f;
            // The content area is everything right of the tab column, inside a 24 unit margin.
            var area = new Rect(left, y, panel.xMax - 24f - left, panel.yMax - 24f - y);
            var settings = Settings.Current;

            switch (_tab)
            {
                case Tab.Controls:
                {
                    var row = area.y;
                    settings.Sensitivity = SliderRow(area, ref row, "Mouse sensitivity", settings.Sensitivity, 0.2f, 3f,
                        string.Format("{0:0.00}", settings.Sensitivity));
                    // Field of view is rounded to whole degrees, so the slider steps by one.
                    settings.FieldOfView = Mathf.Round(SliderRow(area, ref row, "Field of view", settings.FieldOfView, 60f, 100f,
                        string.Format("{0:0}°", settings.FieldOfView)));
                    // A bool is shown as choice 0 or 1 and read back by checking for 1.
                    settings.InvertY = ChoiceRow(area, ref row, "Mouse up and down", settings.InvertY ? 1 : 0, "Normal", "Inverted") == 1;
                    break;
                }
                case Tab.Picture:
                {
                    var row = area.y;
                    settings.Quality = ChoiceRow(area, ref row, "Graphics quality", settings.Quality, Settings.QualityNames);
                    // The hint is tucked 8 units up into the previous row's spacing, and only 34
                    // is added before the next row.
                    GUI.Label(new Rect(area.x, row - 8f, area.width, 36f),
                        "Low draws shadows nearer and the picture a little smaller, for slower graphics cards.", UiStyle.Hint);
                    row += 34f;
                    settings.Fullscreen = ChoiceRow(area, ref row, "Display", settings.Fullscreen ? 1 : 0, "Window", "Full screen") == 1;
                    settings.VSync = ChoiceRow(area, ref row, "Match the screen's refresh rate", settings.VSync ? 1 : 0, "Off", "On") == 1;
                    break;
                }
                case Tab.Sound:
                {
                    var row = area.y;
                    settings.MasterVolume = SliderRow(area, ref row, "Everything", settings.MasterVolume, 0f, 1f, Percent(settings.MasterVolume));
                    settings.EffectsVolume = SliderRow(area, ref row, "Effects", settings.EffectsVolume, 0f, 1f, Percent(settings.EffectsVolume));
                    settings.AmbienceVolume = SliderRow(area, ref row, "Wind and wildlife", settings.AmbienceVolume, 0f, 1f, Percent(settings.AmbienceVolume));
                    break;
                }
                case Tab.Keys:
                    DrawKeys(area);
                    break;
            }
        }

        private static string Percent(float v)
        {
            // For example, 0.456 becomes 46%.
            return $"{Mathf.RoundToInt(v * 100f)}%";
        }

        /// <summary>
        /// Draws a label with its value on the right and a slider under it, then moves the row down
        /// 70 units.
        /// </summary>
        private static float SliderRow(Rect area, ref float y, string label, float value, float min, float max, string shown)
        {
            GUI.Label(new Rect(area.x, y, area.width, 24f), label, UiStyle.Label);
            GUI.Label(new Rect(area.x, y, area.width, 24f), shown, UiStyle.LabelRight);
            value = UiStyle.Slider(new Rect(area.x, y + 28f, area.width, 24f), value, min, max);
            y += 70f;
            return value;
        }

        /// <summary>
        /// Returns the index clicked this frame, or the incoming value if nothing was clicked.
        /// </summary>
        private static int ChoiceRow(Rect area, ref float y, string label, int value, params string[] choices)
        {
            GUI.Label(new Rect(area.x, y, area.width, 24f), label, UiStyle.Label);
            // Buttons are at most 150 wide. Two choices in 566 units would get (566 - 8) / 2 =
            // 279, so they're capped at 150.
            var width = Mathf.Min(150f, (area.width - (choices.Length - 1) * 8f) / choices.Length);
            for (var i = 0; i < choices.Length; i++)
            {
                if (UiStyle.Press(new Rect(area.x + i * (width + 8f), y + 28f, width, 36f), choices[i], value == i))
                    value = i;
            }
            y += 82f;
            return value;
        }

        /// <summary>
        /// The bindings list scrolls in a view with both scrollbars hidden, keeping 56 units clear
        /// at the bottom for the hint and reset button.
        /// </summary>
        private void DrawKeys(Rect area)
        {
            var actions = Controls.All;
            var view = new Rect(area.x, area.y, area.width, area.height - 56f);
            // Every row is 38 units high, and the content is 20 narrower than the area.
            var content = new Rect(0f, 0f, area.width - 20f, actions.Length * 38f);

            _keysScroll = GUI.BeginScrollView(view, _keysScroll, content, false, false, GUIStyle.none, GUIStyle.none);
            for (var i = 0; i < actions.Length; i++)
            {
                var action = actions[i];
                var rowY = i * 38f;
                // Every other row gets a faint stripe.
                if (i % 2 == 0) UiStyle.Rect(new Rect(0f, rowY, content.width, 38f), new Color(1f, 1f, 1f, 0.03f));

                GUI.Label(new Rect(10f, rowY, content.width - 200f, 38f), Controls.Label(action), UiStyle.Label);
                var listening = _capturing == action;
                if (UiStyle.Press(new Rect(content.width - 180f, rowY + 3f, 170f, 32f),
                        listening ? "Press a key" : Controls.KeyName(action), listening))
                {
                    _capturing = action;
                    // Update compares this frame with the current one to skip the frame of the
                    // click.
                    _captureFrame = Time.frameCount;
                }
            }
            GUI.EndScrollView();

            var e = Event.current;
            if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            {
                // Each wheel unit moves 20 units, clamped between 0 and the content height minus
                // the view height. With 12 actions the content is 456, so a view 480 high doesn't
                // scroll.
                _keysScroll.y = Mathf.Clamp(_keysScroll.y + e.delta.y * 20f, 0f, Mathf.Max(0f, content.height - view.height));
                e.Use();
            }

            var bottom = area.yMax - 44f;
            GUI.Label(new Rect(area.x, bottom, area.width - 220f, 44f),
                _capturing.HasValue
                    ? "Press the key or mouse button you want, or Esc to keep the one it has."
                    : "Click one to change it. Esc always opens the menu.",
                UiStyle.Hint);
            if (UiStyle.Press(new Rect(area.xMax - 210f, bottom, 210f, 44f), "Put back the defaults", false))
            {
                // Defaults are saved straight away, just as a single rebind is.
                Controls.ResetAll();
                Settings.Current.Save();
            }
        }
    }
}

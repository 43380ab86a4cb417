using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client
{
    // Drives the avatar on its own, for measurement: walk forward, turn, sprint, shoot,
    // craft and build. Produces a report file so two builds can be compared like for like, and
    // captures the screenshots asked for at fixed points. The report includes the input lead
    // and the reconciliation corrections, which tell whether the loop is right.
    public sealed class Autopilot
    {
        private readonly GameClient _client;
        private readonly ClientOptions _options;
        private readonly float[] _shotTimes;
        private int _nextShot;
        private int _segment;
        /// <summary>
        /// Negative until the first Intent call fixes the clock; AfterFrame does nothing before
        /// then.
        /// </summary>
        private float _start = -1f;
        private bool _done;
        private bool _capturing;
        private readonly List<string> _shots = new();
        private string _sawLoot = "";

        public Autopilot(GameClient client, ClientOptions options)
        {
            _client = client;
            _options = options;
            // The shots asked for: start, after turning, and three through the run.
            var d = options.Duration;
            // Times are seconds from the first Intent call. With a 60 s run the last three are 21,
            // 36 and 51 s. They are checked in array order, so if a short run puts the third
            // before 3.8 s it is taken right after the second.
            _shotTimes = new[] { 1.2f, 3.8f, d * 0.35f, d * 0.6f, d * 0.85f };
            // The folder must exist before any capture writes into it.
            if (!string.IsNullOrEmpty(options.ShotsDir)) Directory.CreateDirectory(options.ShotsDir);
        }

        public PlayerIntent Intent(float now)
        {
            // The clock starts on the first call, so every timer below counts from then, not from
            // application start.
            if (_start < 0f) _start = now;
            var t = now - _start;

            // For the first four seconds: stand still, use whatever is in reach after a moment,
            // and note what kind of loot it was.
            if (t < 4f)
            {
                if (_client.InReach != StructureKind.None) _sawLoot = ItemKinds.Name(_client.InReach);
                // Use is held only after 1.5 s, so there is a moment to stand before acting.
                return new PlayerIntent { Use = t > 1.5f };
            }

            var intent = new PlayerIntent { MoveZ = 1f };

            // A gentle drift plus a turn every six seconds, so yaw is exercised.
            intent.YawDelta = Mathf.Sin(t * 0.7f) * 0.02f;
            // For example, t = 13 gives segment 2. The turn is added on the first frame of a new
            // segment only. _segment starts at 0, so the first turn comes at t = 6.
            var segment = (int)(t / 6f);
            // The 1.2 rad is added in that one frame, on top of the drift.
            if (segment != _segment) { _segment = segment; intent.YawDelta += 1.2f; }

            // Sprint bursts along the way, with some sideways drift.
            intent.Sprint = t % 10f < 4f;
            intent.MoveX = Mathf.Sin(t * 0.3f) * 0.4f;

            // Fire, build and crouch on timers, and use loot or bodies in reach.
            intent.Fire = t % 7f > 5.5f;
            // True only on frames that land within 0.05 s after each multiple of 15 s, so it acts
            // as a short press rather than a hold.
            intent.Build = t % 15f < 0.05f;
            // Crouching 3 s of every 13.
            intent.Crouch = t % 13f > 10f;
            // Only while alive, so a dead avatar does not keep pressing Use.
            if (_client.InReach != StructureKind.None && _client.Player.Health > 0)
            {
                _sawLoot = ItemKinds.Name(_client.InReach);
                intent.Use = true;
            }
            if (_client.BodyInReach >= 0 && _client.Player.Health > 0)
                intent.Use = true;

            // Every twelve seconds, eat or drink from the hotbar, whichever bar is lower.
            if (t - _lastEat > 12f && _client.Alive)
            {
                // The timer restarts even if no slot has stock, so a failed attempt waits another
                // 12 s. It starts at 0, so the first try comes after 12 s.
                _lastEat = t;
                var v = _client.Vitals;
                // Water is chosen only when vitals are known and water is strictly lower. A tie or
                // unknown vitals gives food.
                var want = v.Known && v.Water < v.Food ? StructureKind.WaterBottle : StructureKind.TinnedFood;
                var slot = _client.Hotbar.SlotOf(want);
                // If that slot is missing or empty, the other kind is tried; nothing is pressed
                // unless the slot holds at least one.
                if (slot < 0 || _client.HotbarCount(slot) == 0)
                    slot = _client.Hotbar.SlotOf(want == StructureKind.WaterBottle ? StructureKind.TinnedFood : StructureKind.WaterBottle);
                if (slot >= 0 && _client.HotbarCount(slot) > 0) _client.PressHotbar(slot);
            }

            // Crafting and building go through the client's own entry points - the same ones
            // the keys use.
            if (_client.Alive) CraftAndBuild(t);

            return intent;
        }

        /// <summary>
        /// All start at 0, so the first eat is after 12 s and the first craft after 15 s.
        /// </summary>
        private float _lastEat, _lastCraft, _lastPlace;
        private int _hudStage;
        private float _hudStageAt;

        private void CraftAndBuild(float t)
        {
            // Craft the first recipe that can be afforded, every fifteen seconds.
            if (t - _lastCraft > 15f)
            {
                _lastCraft = t;
                // Recipes.All order decides priority, and at most one craft is sent per pass.
                foreach (var r in Recipes.All)
                    if (r.CanAfford(_client) && (!r.NeedsFire || _client.NearLitFire()))
                    { _client.Craft(r); break; }
            }

            // Hold the hammer for part of every thirty seconds and place its piece where the
            // preview allows. Pieces are never in the bag: the hammer builds them out of wood.
            var held = _client.Count(StructureKind.Hammer) > 0 ? StructureKind.Hammer : StructureKind.None;
            // Building runs 8 s of every 30, from 22 to 30 s, 52 to 60 s and so on. It needs the
            // hammer in the bag; the preview refuses a piece the wood can't pay for.
            var building = held != StructureKind.None && t % 30f > 22f;
            // The piece is activated and put away once, on entering and leaving the window, not
            // every frame.
            if (building && _buildFrom < 0f) { _buildFrom = t; _client.Activate(held); }
            if (!building && _buildFrom >= 0f) { _buildFrom = -1f; _client.PressHotbarHands(); }
            // At most one placement per 2 s, and only when the preview says it fits.
            if (building && _client.Building && _client.Ghost.Ok && t - _lastPlace > 2f)
            {
                _lastPlace = t;
                _client.PlaceGhost();
            }
        }

        /// <summary>
        /// Negative means the build window is not active.
        /// </summary>
        private float _buildFrom = -1f;

        // One screenshot per checkpoint; once the run's duration is up, the report is written
        // and the application quits.
        public void AfterFrame(Camera cam)
        {
            // Skips until the first Intent call, and after the report has been written.
            if (_done || _start < 0f) return;
            var elapsed = Time.unscaledTime - _start;
            // At most one checkpoint per frame, and none while another capture is running, since
            // both kinds share the one flag.
            if (_nextShot < _shotTimes.Length && elapsed >= _shotTimes[_nextShot] && !_capturing)
            {
                if (!string.IsNullOrEmpty(_options.ShotsDir))
                {
                    var path = Path.Combine(_options.ShotsDir, $"shot-{_nextShot + 1}.png");
                    _client.StartCoroutine(Capture(cam, path));
                    // The path is listed when the capture starts, not when the file is written.
                    _shots.Add(path);
                }
                // The checkpoint advances even with no folder set, so the list still moves on with
                // the run.
                _nextShot++;
            }
            if (_options.HudShots && !string.IsNullOrEmpty(_options.ShotsDir) && !_capturing)
                HudShots(elapsed);

            if (elapsed >= _options.Duration)
            {
                // Set first, so later frames return early until the quit takes effect.
                _done = true;
                WriteReport();
                Application.Quit(0);
            }
        }

        // The HUD has its own checkpoints: as it is, with the inventory open, and with the death
        // screen previewed. Each is taken in its own frame with the screen itself, then the
        // preview it asks for is switched off again.
        private void HudShots(float t)
        {
            // This local shadows System.IO.Path, hence the full name inside it.
            string Path(string name) => System.IO.Path.Combine(_options.ShotsDir, name);
            var run = _options.Duration;
            // Stages go 0 to 5 in order, at most one step per frame; 5 does nothing further.
            switch (_hudStage)
            {
                case 0 when t >= run * 0.45f:
                    _client.StartCoroutine(CaptureScreen(Path("hud.png")));
                    _hudStage = 1;
                    break;
                case 1 when t >= run * 0.55f:
                    // Opened here and captured 0.3 s later, so the inventory has been drawn by
                    // then.
                    _client.ShowInventoryForTest(true);
                    _hudStage = 2;
                    _hudStageAt = t;
                    break;
                case 2 when t >= _hudStageAt + 0.3f:
                    // Closed only after the file is written.
                    _client.StartCoroutine(CaptureScreen(Path("hud-inventory.png"), () => _client.ShowInventoryForTest(false)));
                    _hudStage = 3;
                    break;
                case 3 when t >= run * 0.7f:
                    // The preview start is set 3.2 s before now, and the capture waits a further
                    // 1.2 s. -1 switches it off.
                    _client.DeathPreviewAt = Time.unscaledTime - 2.2f - 1f;
                    _hudStage = 4;
                    _hudStageAt = t;
                    break;
                case 4 when t >= _hudStageAt + 1.2f:
                    _client.StartCoroutine(CaptureScreen(Path("hud-death.png"), () => _client.DeathPreviewAt = -1f));
                    _hudStage = 5;
                    break;
            }
        }

        private System.Collections.IEnumerator CaptureScreen(string path, System.Action after = null)
        {
            // Set before yielding, so no other capture starts until this one is done.
            _capturing = true;
            // The screen is captured only once the whole frame, UI included, has rendered.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(path, tex.EncodeToPNG());
            // The texture is a Unity object and stays in memory until destroyed.
            Object.Destroy(tex);
            _shots.Add(path);
            Debug.Log($"HUD screenshot saved to {path}");
            // Runs after the write, so the preview stays on screen for the capture.
            after?.Invoke();
            _capturing = false;
        }

        private System.Collections.IEnumerator Capture(Camera cam, string path)
        {
            _capturing = true;
            // The flag covers the whole of this capture.
            yield return Screenshots.Capture(cam, path, 1600, 900);
            _capturing = false;
        }

        private void WriteReport()
        {
            var stats = _client.Stats;
            var p = _client.Player;
            var report = new ClientReport
            {
                seconds = stats.Seconds,
                averageFps = stats.Seconds > 0 ? stats.Frames / stats.Seconds : 0,
                worstFpsSecond = stats.WorstFpsWindow == float.MaxValue ? 0 : stats.WorstFpsWindow,
                snapshots = stats.Snapshots,
                snapshotsMissed = stats.SnapshotsMissed,
                baselineMisses = stats.BaselineMisses,
                badPackets = stats.BadPackets,
                entitiesAtEnd = stats.Entities,
                structuresAtEnd = stats.Structures,
                averageRttMs = stats.RttCount > 0 ? (float)(stats.RttSum / stats.RttCount) : 0,
                worstRttMs = (float)stats.RttMax,
                predictionCorrections = p.Corrections,
                averageCorrectionMetres = p.Corrections > 0 ? p.CorrectionSum / p.Corrections : 0,
                worstCorrectionMetres = p.CorrectionMax,
                teleports = p.Teleports,
                respawns = p.Respawns,
                inputsSent = stats.InputsSent,
                inputLeadTicks = (float)stats.InputLead,
                catchUpFrames = stats.CatchUpFrames,
                droppedTicks = stats.DroppedTicks,
                screenshots = _shots.ToArray(),
                lootSeenInReach = _sawLoot,
                itemsCarried = _client.Inventory.Sum(n => n),
                itemsUsed = _client.ItemsUsed,
                vitalsReceived = _client.VitalsReceived,
                foodAtEnd = _client.Vitals.Known ? _client.Vitals.Food : -1,
                waterAtEnd = _client.Vitals.Known ? _client.Vitals.Water : -1,
                deaths = _client.Deaths,
                hitsTaken = _client.HitsTaken,
                hitsLanded = _client.HitsLanded,
                gatherHits = _client.GatherHits,
                craftsSent = _client.CraftsSent,
                piecesPlaced = _client.PiecesPlaced,
                piecesSeen = _client.BuiltPiecesNear,
                coughsHeard = _client.Coughs,
                infectionAtEnd = _client.Vitals.InfectionKnown ? _client.Vitals.Infection : -1,
                hourAtEnd = _client.Hour,
                itemsAtEnd = _client.Carried(),
                worldBuiltSeconds = stats.WorldBuiltAt,
                warmedUpSeconds = stats.WarmedUpAt,
                inWorldSeconds = stats.SpawnedAt,
                worstFrameWarmingUpMs = stats.WarmUpWorstFrameMs,
                worstFrameInWorldMs = stats.WorstFrameInWorldMs,
                cameraJitter = stats.CameraJitter.Average,
                cameraJitterSamples = stats.CameraJitter.Samples,
                zombieJitter = stats.ZombieJitter.Average,
                zombieJitterSamples = stats.ZombieJitter.Samples,
                zombieJitterFar = stats.ZombieJitterFar.Average,
                zombieJitterFarSamples = stats.ZombieJitterFar.Samples,
                extrapolatedShare = stats.Drawn > 0 ? (float)stats.Extrapolated / stats.Drawn : 0,
                zombieFootGapMetres = stats.ZombieFootGapSamples > 0 ? (float)(stats.ZombieFootGapSum / stats.ZombieFootGapSamples) : 0,
            };
            // JsonUtility writes the public fields; true pretty-prints them.
            var json = JsonUtility.ToJson(report, true);
            if (!string.IsNullOrEmpty(_options.ReportPath)) File.WriteAllText(_options.ReportPath, json);
            // Also logged, so the report can be read when no path is set.
            Debug.Log("REPORT " + json);
        }
    }
}

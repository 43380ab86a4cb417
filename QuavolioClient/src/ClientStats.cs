using System.Threading;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client
{
    public sealed class ClientStats
    {
        public int Snapshots;
        public int SnapshotsMissed;
        public int BaselineMisses;
        public int BadPackets;
        public int Entities;
        public int Structures;
        public long InputsSent;
        public long FirstInputAt;
        /// <summary>
        /// Inputs sent, minus those expected at 30 per second since the first. For example, 95 sent
        /// 3 s in gives 95 − 90 = 5 ticks ahead. FirstInputAt is in Stopwatch ticks.
        /// </summary>
        public double InputLead => InputsSent == 0 ? 0
            : InputsSent - (System.Diagnostics.Stopwatch.GetTimestamp() - FirstInputAt)
              * (double)Protocol.TickRate / System.Diagnostics.Stopwatch.Frequency;
        public int CatchUpFrames;
        public int DroppedTicks;
        // The worst frame while warming up, against the worst once in the world.
        public float WarmUpWorstFrameMs;
        public float WorstFrameInWorldMs;
        // How many positions were drawn, and how many of those were extrapolated past the
        // latest snapshot.
        public long Drawn;
        public long Extrapolated;
        // How far above the ground zombies' feet were, summed and counted so a run can be asked
        // for one number.
        public double ZombieFootGapSum;
        public int ZombieFootGapSamples;

        public float Fps;
        public float WorstFrameMs;
        public float KbIn;
        public float RttMs;
        public float SnapshotRate;
        public int Frames;
        public float Seconds;
        // Whole run, for the report - the window averages above reset each second.
        public double RttSum;
        public int RttCount;
        public double RttMax;

        private float _window;
        private int _windowFrames;
        private float _windowWorst;
        private long _bytesAt;
        private int _snapsAt;
        // The window average resets while this stays whole-run.
        private double _rttWindowSum;
        private int _rttWindowCount;
        public float WorldBuiltAt = -1f;
        public float WarmedUpAt = -1f;
        public float SpawnedAt = -1f;
        public readonly JitterMeter CameraJitter = new();
        public readonly JitterMeter ZombieJitter = new();
        public readonly JitterMeter ZombieJitterFar = new();
        // The slowest one-second window after the first five seconds, kept beside the average.
        public float WorstFpsWindow = float.MaxValue;

        // Main-thread and GPU frame times, summed once in the world - so a change that costs a
        // millisecond a frame can say what it cost rather than be argued about.
        public double CpuMsSum;
        public double GpuMsSum;
        public int TimedFrames;
        private readonly FrameTiming[] _timing = new FrameTiming[1];

        public void AddRtt(double ms)
        {
            // Each sample goes into both the one-second window and the whole-run totals.
            _rttWindowSum += ms; _rttWindowCount++;
            RttSum += ms; RttCount++;
            if (ms > RttMax) RttMax = ms;
        }

        public void Frame(float dt, int entities, int structures, NetClient net, LocalPlayer player)
        {
            Entities = entities;
            Structures = structures;
            Frames++;
            Seconds += dt;
            _window += dt;
            _windowFrames++;
            _windowWorst = Mathf.Max(_windowWorst, dt * 1000f);
            // A frame counts only if it began after spawning. With SpawnedAt 10, a 0.1 s frame
            // ending at 10.05 began at 9.95 and is left out.
            if (SpawnedAt >= 0 && Seconds - dt > SpawnedAt)
                WorstFrameInWorldMs = Mathf.Max(WorstFrameInWorldMs, dt * 1000f);

            // Every frame over a tenth of a second is said out loud, with where it was and how
            // the overall rate has been running - a spike too short to move the once-a-second
            // figure is invisible there, and this is what shows what one costs.
            if (dt > 0.1f && Frames > 1)
                Debug.Log($"LONG FRAME {dt * 1000f:F0} ms at {Seconds:F1}s (inputs sent {InputsSent}, dropped so far {DroppedTicks})");

            // Frame timings are only gathered once in the world.
            if (SpawnedAt >= 0)
            {
                FrameTimingManager.CaptureFrameTimings();
                // Frames with no timing available add nothing, and TimedFrames stays the divisor,
                // so the averages cover timed frames only.
                if (FrameTimingManager.GetLatestTimings(1, _timing) > 0)
                {
                    CpuMsSum += _timing[0].cpuMainThreadFrameTime;
                    GpuMsSum += _timing[0].gpuFrameTime;
                    TimedFrames++;
                }
            }

            // The window closes on the first frame past 1 s, so it can run longer. The rates
            // divide by its actual length.
            if (_window < 1f) return;

            Debug.Log($"PERF {_windowFrames / _window:F0} fps, {entities} entities, main {(TimedFrames > 0 ? CpuMsSum / TimedFrames : 0):F1} ms, GPU {(TimedFrames > 0 ? GpuMsSum / TimedFrames : 0):F1} ms (running averages)");
            Fps = _windowFrames / _window;
            WorstFrameMs = _windowWorst;
            // The counter is 64-bit and read atomically, so the read cannot be torn.
            var bytes = Interlocked.Read(ref net.BytesIn);
            // For example, 51200 bytes over a 1.0 s window gives 50.
            KbIn = (bytes - _bytesAt) / 1024f / _window;
            SnapshotRate = (Snapshots - _snapsAt) / _window;
            RttMs = _rttWindowCount > 0 ? (float)(_rttWindowSum / _rttWindowCount) : 0;
            // Windows in the first five seconds of the run are not counted toward the worst.
            if (Seconds > 5f) WorstFpsWindow = Mathf.Min(WorstFpsWindow, Fps);
            // New baselines for the next window.
            _bytesAt = bytes;
            _snapsAt = Snapshots;
            _rttWindowSum = 0;
            _rttWindowCount = 0;
            _window = 0f;
            _windowFrames = 0;
            _windowWorst = 0f;
        }
    }

    // How much a body's velocity changes from one frame to the next, over the frames where it was
    // moving and not jumping far. That is the hitching: the body is drawn where a snapshot put it,
    // and a gap between snapshots is where the picture stops following.
    public sealed class JitterMeter
    {
        /// <summary>
        /// Zero when nothing was sampled.
        /// </summary>
        public float Average => Samples > 0 ? (float)(_sum / Samples) : 0f;
        public int Samples;
        private double _sum;
        /// <summary>
        /// A frame pair counts if either speed is at least this.
        /// </summary>
        private const float Moving = 0.5f;
        private const float Teleport = 30f;

        public void Add(Vector3 velocity, Vector3 lastVelocity)
        {
            float s = velocity.magnitude, before = lastVelocity.magnitude;
            if (s > Teleport || before > Teleport) return; // spawning, or a snapshot far behind
            if (s < Moving && before < Moving) return;     // standing, turning on the spot
            // For example, a velocity of (2,0,0) after (1,0,0) adds 1.
            _sum += (velocity - lastVelocity).magnitude;
            Samples++;
        }
    }
}

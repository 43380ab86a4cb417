using System;

namespace Quavolio.Client
{
    /// <summary>
    /// JsonUtility writes these public fields under their own names, so renaming one changes the
    /// report's keys.
    /// </summary>
    [Serializable]
    public sealed class ClientReport
    {
        public float seconds;
        /// <summary>
        /// 0 when no time was recorded.
        /// </summary>
        public float averageFps;
        /// <summary>
        /// 0 when no one-second window closed after the first five seconds.
        /// </summary>
        public float worstFpsSecond;
        public int snapshots;
        public int snapshotsMissed;
        public int baselineMisses;
        public int badPackets;
        public int entitiesAtEnd;
        public int structuresAtEnd;
        /// <summary>
        /// 0 when no round trip was measured.
        /// </summary>
        public float averageRttMs;
        public float worstRttMs;
        public int predictionCorrections;
        public float averageCorrectionMetres;
        public float worstCorrectionMetres;
        public int teleports;
        public int respawns;
        public long inputsSent;
        /// <summary>
        /// Ticks ahead of 30 per second since the first input; negative means behind.
        /// </summary>
        public float inputLeadTicks;
        public int catchUpFrames;
        public int droppedTicks;
        // What the autopilot did, so a report says whether a change in the numbers is the
        // behaviour changing or something else - and that the test actually touched something.
        public string[] screenshots;
        public string lootSeenInReach;
        public int itemsCarried;
        public int itemsUsed;
        public int vitalsReceived;
        /// <summary>
        /// -1 when vitals were never known; waterAtEnd likewise.
        /// </summary>
        public int foodAtEnd;
        public int waterAtEnd;
        public int deaths;
        public int hitsTaken, hitsLanded, gatherHits, craftsSent, piecesPlaced, piecesSeen;
        /// <summary>
        /// infectionAtEnd is -1 when infection was never known.
        /// </summary>
        public int coughsHeard, infectionAtEnd;
        public float hourAtEnd;
        public string itemsAtEnd;
        // How quickly the start screen gives way, and the worst frames before and after
        // entering the world.
        public float worldBuiltSeconds;      // -1 if the world was never built
        public float warmedUpSeconds;        // -1 if warming up never finished
        /// <summary>
        /// -1 if the player never spawned.
        /// </summary>
        public float inWorldSeconds;
        public float worstFrameWarmingUpMs;  // the worst frame while warming up
        public float worstFrameInWorldMs;
        // How much each source of drawn motion changes velocity between frames, averaged over
        // the frames where it was moving. Smaller is better.
        public float cameraJitter;
        public int cameraJitterSamples;
        public float zombieJitter;
        public int zombieJitterSamples;
        public float zombieJitterFar;
        public int zombieJitterFarSamples;
        public float extrapolatedShare; // the fraction of drawn positions that were ahead of the last one
        public float zombieFootGapMetres; // the average height of zombies' feet above the ground
    }
}

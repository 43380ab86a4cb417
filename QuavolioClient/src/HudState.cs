using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quavolio.Client
{
    // What the client knows about a team claim: its post, how many it vouches
    // for, whether the player stands on it, its radius and the names on it.
    public sealed class ClaimInfo
    {
        public uint PostId;
        public int Authorised;
        public bool YouAreOn;
        public int Radius;
        public bool Known;
        public readonly List<string> Names = new List<string>();
    }

    // The numbers the vitals strip shows, kept between snapshots.
    public sealed class Vitals
    {
        public bool Known;
        public byte Health = 100, Food = 100, Water = 100;
        public byte Flags;
        // Whether an infection amount was actually read, kept apart from the byte itself.
        public bool InfectionKnown;
        public byte Infection;

        /// <summary>
        /// Bits 4 and 5 of Flags hold the stage, 0 to 3. For example, Flags 0x20 gives stage 2.
        /// </summary>
        public int InfectionStage { get { return (Flags >> GamePackets.InfectionStageShift) & 3; } }
    }

    // Times of the player's own hits, kills and hurts, and the size of the last hurt.
    public sealed class HitFeedback
    {
        /// <summary>
        /// These start at -10 seconds, before any real event time, until the first one is recorded.
        /// </summary>
        public float HitAt = -10f;
        public float KillAt = -10f;
        public float HurtAt = -10f;
        public byte HurtAmount;
    }
}

using System;
using System.Collections.Generic;

namespace Quavolio.Net
{
    /// <summary>
    /// A tree standing in a field, with the trunk and crown radii its scale gives it.
    /// </summary>
    public struct FieldTree
    {
        public float X, Y, Z;
        public float Yaw, Scale;

        public float TrunkRadius => 0.45f * Scale;
        public float CrownRadius => 5.5f * Scale;
    }

    /// <summary>
    /// The stand by the trebuchet: a platform on four stilts with a ship's ladder up its side, turned
    /// with the war machine. Its solids are built from the current heading, so they turn with Yaw.
    /// </summary>
    public struct Stand
    {
        public float X, Y, Z;   /// base-aligned centre, on the ground
        public float Yaw;       /// heading

        /// <summary>The deck's floor height above the base.</summary>
        public const float DeckHeight = 4f;

        /// <summary>Deck half-extent: a 2×2 square, with the ladder mouth at its edge.</summary>
        public const float DeckHalf = 1f;
        /// <summary>Rail height above the deck: a hip-high fence in front of a 2 m man, not a wall.</summary>
        public const float RailHeight = 1f;

        /// <summary>
        /// Treads divide the full rise from the ground to the deck: 23 of them, about 17 cm apart.
        /// </summary>
        public const int Treads = 23;
        /// <summary>
        /// Each tread rises 4 / 23 ≈ 0.174 m.
        /// </summary>
        public const float TreadRise = DeckHeight / Treads;
        /// <summary>Footprint per tread: 23 × 0.19 = 4.37 m, the whole run.</summary>
        public const float TreadDepth = 0.19f;
        /// <summary>Tread width.</summary>
        public const float LadderWidth = 0.8f;
        /// <summary>Length of the ladder's run along local z.</summary>
        public const float LadderRun = 4.37f;

        /// <summary>Local z of tread k's centre, counted from the lowest.</summary>
        public static float TreadZ(int k) => -1f - (Treads - k - 0.5f) * TreadDepth;

        /// <summary>
        /// At Yaw 0 the offsets pass through unchanged. At a quarter turn, local +z points along
        /// world +x.
        /// </summary>
        public (float X, float Z) ToWorld(float lx, float lz)
        {
            /// heading measured from +z toward +x, so a point ahead of the prow is (sin, cos)
            var (s, c) = (MathF.Sin(Yaw), MathF.Cos(Yaw));
            return (X + lx * c + lz * s, Z - lx * s + lz * c);
        }

        /// <summary>A world point, undone into the stand's own heading.</summary>
        public (float X, float Z) ToLocal(float x, float z)
        {
            var (s, c) = (MathF.Sin(Yaw), MathF.Cos(Yaw));
            float dx = x - X, dz = z - Z;
            // This is the transpose of the rotation in ToWorld, so ToLocal(ToWorld(p)) returns p.
            return (dx * c - dz * s, dx * s + dz * c);
        }

        /// <summary>The front of the ladder, on the ground.</summary>
        public (float X, float Z) Foot => ToWorld(0, -5.97f);
        /// <summary>Where the foot steps off the ladder onto the deck.</summary>
        public (float X, float Z) Top => ToWorld(0, -(DeckHalf + 0.095f));
        public float DeckY => Y + DeckHeight;

        /// <summary>The boards you stand ON.</summary>
        public bool OnDeck(float x, float z, float y)
        {
            // The band runs from 10 cm below the deck to a metre above it.
            if (y < DeckY - 0.1f || y > DeckY + 1.0f) return false;
            var (lx, lz) = ToLocal(x, z);
            // The deck reaches past -DeckHalf to -1.24, so a body on the top tread (centred at
            // -1.095) already counts as standing on the deck.
            return MathF.Abs(lx) < DeckHalf && lz < DeckHalf && lz > -(DeckHalf + 0.24f);
        }

        /// <summary>At the foot of the ladder.</summary>
        public bool AtFoot(float x, float z)
        {
            var (lx, lz) = ToLocal(x, z);
            // The zone spans local z -6.57 to -5.32, around the foot at -5.97. It overlaps the
            // front edge of the bottom tread at -5.37.
            return MathF.Abs(lx) < 0.35f && lz is > -6.57f and < -5.32f;
        }

        /// <summary>Within the ladder's width, at or above the tread under the body, and already clear
        /// of the ground so simply wanting to walk doesn't read as wanting to climb.</summary>
        public bool OnLadder(float x, float z, float y)
        {
            // The lower bound is half a rise, so a body standing on the ground is not climbing.
            // Above DeckY - 0.1, OnDeck takes over.
            if (y <= Y + TreadRise / 2 || y >= DeckY - 0.1f) return false;
            var (lx, lz) = ToLocal(x, z);
            if (MathF.Abs(lx) > LadderWidth / 2 + 0.05f || lz > -0.95f || lz < -(LadderRun + 1.1f)) return false;
            // k is the tread under the body. Local z of -5.37 (the bottom tread's front edge)
            // gives 0. Local z of -3 gives 12, which needs y of at least Y + 2.04.
            int k = Math.Clamp((int)MathF.Floor((lz + 1.0f + LadderRun) / TreadDepth), 0, Treads - 1);
            return y >= Y + k * TreadRise - 0.05f;
        }

        public void AddSolids(List<Solid> into)
        {
            float rail = DeckY + RailHeight;
            /// four stilts, front and back — open underneath, so walking around it is never a question.
            foreach (var (lx, lz) in new[] { (-1.25f, -1.25f), (1.25f, -1.25f), (-1.25f, 1.25f), (1.25f, 1.25f) })
                into.Add(Box(lx, lz, 0.2f, 0.2f, Y - 0.5f, Y + 2.2f, false));

            /// the deck top, and its rail on three sides — tall enough to stop a body going over the
            /// edge, low enough not to shut the view off from whoever is waiting below.
            into.Add(Box(0f, 0f, DeckHalf * 2, DeckHalf * 2, DeckY - 0.04f, DeckY, true));
            // The rails are 8 cm thick and centred 4 cm in, so their outer faces sit flush with
            // the deck edge. The -z side is left open as the ladder mouth.
            into.Add(Box(0f, DeckHalf - 0.04f, DeckHalf * 2, 0.08f, DeckY, rail, false));
            into.Add(Box(-(DeckHalf - 0.04f), 0f, 0.08f, DeckHalf * 2, DeckY, rail, false));
            into.Add(Box( (DeckHalf - 0.04f), 0f, 0.08f, DeckHalf * 2, DeckY, rail, false));

            /// the ladder: every tread is a climbable solid from the ground up to its own top.
            for (int k = 0; k < Treads; k++)
                into.Add(Box(0f, TreadZ(k), LadderWidth, TreadDepth, Y - 0.5f, TreadTop(k), true));
        }

        /// <summary>Top of tread k: one rise per tread, so the last one is flush with the deck.</summary>
        public float TreadTop(int k) => Y + (k + 1) * TreadRise;

        /// <summary>A local-space box, turned with the stand.</summary>
        Solid Box(float lx, float lz, float l, float w, float y0, float y1, bool climb)
        {
            // The Solid takes the stand's Yaw, so the box's sides turn with the stand as well as
            // its centre.
            var (x, z) = ToWorld(lx, lz);
            return new Solid { X = x, Z = z, Yaw = Yaw, L = l, W = w, Y0 = y0, Y1 = y1, Climb = climb };
        }
    }
}

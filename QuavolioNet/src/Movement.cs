using System;
using System.Runtime.CompilerServices;

namespace Quavolio.Net
{
    /// <summary>
    /// The character's way across the ground — the only code that decides where a body ends up every
    /// frame. Client and server both run this, so a body lands where its owner saw it land.
    /// </summary>
    public static class Movement
    {
        public const float WalkSpeed = 5f;
        public const float SprintSpeed = 7f;
        public const float CrouchSpeed = 2.2f;
        public const float Edge = 1f;
        public const float FallSpeed = 8f;

        /// <summary>
        /// One frame of the shared step — the integration every body must take, byte for byte, or the two
        /// worlds part company. Without terrain the body only moves. With terrain it also asks whether the
        /// way is open, slides along whichever axis still is, and settles onto the ground.
        /// </summary>
        public static void Step(ref float x, ref float z, ref float y, out float vx, out float vz,
            in InputMessage input, float dt, Terrain terrain = null)
        {
            // Stick axes are scaled so that 127 gives a full 1. Half a stick, 64, gives about 0.5.
            float wx = input.MoveX / 127f, wz = input.MoveZ / 127f;
            float mag = MathF.Sqrt(wx * wx + wz * wz);
            // Only vectors longer than 1 are scaled back. Full stick on both axes is (1,1), length
            // 1.414, which becomes about (0.707, 0.707), so diagonals are no faster than straight
            // moves.
            if (mag > 1f) { wx /= mag; wz /= mag; }
            // Crouch is checked first, so it wins when crouch and sprint are held together.
            float speed = (input.Buttons & InputButtons.Crouch) != 0 ? CrouchSpeed
                : (input.Buttons & InputButtons.Sprint) != 0 ? SprintSpeed : WalkSpeed;
            float sin = MathF.Sin(input.Yaw), cos = MathF.Cos(input.Yaw);
            // The stick is turned by Yaw into world axes. At Yaw 0 this reduces to vx = wx * speed
            // and vz = wz * speed.
            vx = (sin * wz + cos * wx) * speed;
            vz = (cos * wz - sin * wx) * speed;
            // Each axis is held to [1, 8191]. That is inside the 8192 m the obstacle grids cover.
            float nx = Clamp(x + vx * dt), nz = Clamp(z + vz * dt);
            if (terrain == null) { x = nx; z = nz; return; }
            // Feet only: the walkability test is asked at the height the body stands at now.
            float feet = y;
            bool Free(float px, float pz) => terrain.Walkable(px, pz, feet);
            // A body whose current spot is already blocked moves anyway, so it can walk out of
            // whatever it is stuck in. Otherwise it slides along x, then z, and the blocked axis's
            // velocity is zeroed.
            if (Free(nx, nz) || !Free(x, z)) { x = nx; z = nz; }
            else if (Free(nx, z)) { x = nx; vz = 0f; }
            else if (Free(x, nz)) { z = nz; vx = 0f; }
            else { vx = vz = 0f; }
            // This runs only after x and z are final, so the support is sampled where the body
            // actually ended up.
            y = Settle(terrain, x, z, y, dt);
        }

        /// <summary>
        /// Where the feet land: a small difference snaps to the support height at once, and a larger
        /// drop is a fall at a fixed speed.
        /// </summary>
        public static float Settle(Terrain terrain, float x, float z, float y, float dt)
        {
            float at = terrain.Support(x, z, y);
            // Any rise, or a drop of up to 0.35 m, snaps at once. A deeper drop falls at most
            // FallSpeed * dt per frame. At dt 0.05 that is 0.4 m, and the body never goes below
            // the support.
            return at >= y - 0.35f ? at : MathF.Max(at, y - FallSpeed * dt);
        }

        private static float Clamp(float v) => v < 1f ? 1f : v > 8191f ? 8191f : v;
    }
}

/*
 * Deterministic 2D noise for terrain: an integer hash of cell corner and seed picks one of 16
 * fixed unit gradients, Perlin blends the four corner dot products with a quintic fade, and Fbm
 * sums seeded octaves normalised by total amplitude.
 */
using System;

namespace Quavolio.Net
{
    /// <summary>
    /// Noise for the ground, shared so every copy of the world raises the same terrain.
    /// Deterministic integer hashing, no platform-dependent math beyond sin/cos/floor.
    /// </summary>
    public static class Noise
    {
        static Noise()
        {
            for (int i = 0; i < 16; i++) { float a = i * (MathF.PI / 8f); GradX[i] = MathF.Cos(a); GradY[i] = MathF.Sin(a); }
        }

        /// <summary>
        /// Static field initialisers run before the static constructor body, so these arrays exist
        /// when it fills them despite being declared below it.
        /// </summary>
        private static readonly float[] GradX = new float[16], GradY = new float[16];

        private static uint Hash(int x, int y, uint seed)
        {
            uint h = seed * 2654435761u;
            h ^= (uint)x * 0x85EBCA77u; h = (h << 13) | (h >> 19);
            h ^= (uint)y * 0xC2B2AE3Du; unchecked { h *= 0x27D4EB2Fu; }
            h ^= h >> 15; unchecked { h *= 0x165667B1u; } h ^= h >> 13;
            return h;
        }

        private static float Grad(int ix, int iy, uint seed, float dx, float dy)
        {
            // The low four bits choose a gradient; entry i points at angle i·π/8, so all sixteen
            // are unit vectors 22.5° apart.
            uint h = Hash(ix, iy, seed) & 15u;
            return GradX[h] * dx + GradY[h] * dy;
        }

        /// <summary>
        /// Quintic 6t⁵−15t⁴+10t³ has zero slope and curvature at 0 and 1, hiding cell seams;
        /// Fade(0.5) is 0.5.
        /// </summary>
        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        /// <summary>Gradient noise, roughly in [-1, 1].</summary>
        public static float Perlin(float x, float y, uint seed)
        {
            // Floor, not truncation, so negatives land in the right cell: x = −0.25 gives ix = −1,
            // fx = 0.75.
            int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
            float fx = x - ix, fy = y - iy;
            float u = Fade(fx), v = Fade(fy);
            float n00 = Grad(ix, iy, seed, fx, fy);
            float n10 = Grad(ix + 1, iy, seed, fx - 1, fy);
            float n01 = Grad(ix, iy + 1, seed, fx, fy - 1);
            float n11 = Grad(ix + 1, iy + 1, seed, fx - 1, fy - 1);
            float nx0 = n00 + (n10 - n00) * u, nx1 = n01 + (n11 - n01) * u;
            return (nx0 + (nx1 - nx0) * v) * 1.41f; // rescale so extremes approach [-1,1]
        }

        /// <summary>Fractal noise: octaves of Perlin with decreasing amplitude.</summary>
        public static float Fbm(float x, float y, uint seed, int octaves, float gain = 0.5f, float lacunarity = 2.03f)
        {
            float sum = 0f, amp = 1f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                // Each octave gets its own seed so octaves stay uncorrelated.
                sum += Perlin(x, y, seed + (uint)(o * 1013)) * amp;
                norm += amp;
                amp *= gain; x *= lacunarity; y *= lacunarity;
            }
            // Dividing by summed amplitudes keeps the range: three octaves at gain 0.5 give norm
            // 1.75.
            return sum / norm;
        }

        /// <summary>Smoothstep clamp helper.</summary>
        public static float Smoothstep(float a, float b, float x)
        {
            // Example: a = 0, b = 2, x = 1 gives t = 0.5 and result 0.5.
            float t = Math.Clamp((x - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        /// <summary>Deterministic [0,1] from integer coords + seed.</summary>
        public static float Random01(int x, int y, uint seed) => (Hash(x, y, seed) & 0xFFFFFFu) / 16777216f;
    }
}

using System;

namespace Quavolio.Net
{
    /// <summary>
    /// One rock's collision: a height map over a grid of 0.5 m cells in the rock's own frame.
    /// </summary>
    public struct RockShape
    {
        /// <summary>the corner the grid starts from, in metres from the rock's centre</summary>
        public float X0, Z0;
        /// <summary>cells across and deep</summary>
        public int Nx, Nz;
        /// <summary>
        /// Base64 of Nx * Nz bytes, row k and column c at k * Nx + c: the top above Rock.Y in
        /// 0.1 m, and 0 where there is no rock.
        /// </summary>
        public string Top;
    }

    /// <summary>
    /// The shape of every rock kind, indexed by RockKind. Each is a flattened dome, worked out at
    /// start-up: the tors big outcrops, the boulders knee to chest high.
    /// </summary>
    public static class RockShapes
    {
        public static readonly RockShape[] All = new[]
        {
            Dome(14, 10, 6, 1.5f),      // TorA
            Dome(10, 8, 4.5f, 1.5f),    // TorB
            Dome(18, 9, 5, 1.4f),       // TorC
            Dome(2.4f, 1.8f, 1.2f, 1),  // BoulderA
            Dome(1.6f, 1.2f, 0.8f, 1),  // BoulderB
            Dome(3, 2.2f, 1.5f, 1),     // BoulderC
        };

        /// <summary>
        /// An ellipse of length by width metres, rising as half an ellipsoid to height, with
        /// its top cut flat when flat is over 1. The heights count from 0.5 m below the ground,
        /// where Scenery sets a rock's Y, so the rim starts at ground level.
        /// </summary>
        static RockShape Dome(float length, float width, float height, float flat)
        {
            int nx = (int)MathF.Ceiling(length / 0.5f), nz = (int)MathF.Ceiling(width / 0.5f);
            float x0 = -nx * 0.25f, z0 = -nz * 0.25f;
            var top = new byte[nx * nz];
            for (int k = 0; k < nz; k++)
                for (int c = 0; c < nx; c++)
                {
                    // Cell centres, as fractions of the half-length and half-width.
                    float u = (x0 + (c + 0.5f) * 0.5f) / (length / 2), v = (z0 + (k + 0.5f) * 0.5f) / (width / 2);
                    float r = 1 - u * u - v * v;
                    if (r <= 0) continue;
                    float h = 0.5f + height * MathF.Min(1, flat * MathF.Sqrt(r));
                    top[k * nx + c] = (byte)MathF.Round(h * 10);
                }
            return new RockShape { X0 = x0, Z0 = z0, Nx = nx, Nz = nz, Top = Convert.ToBase64String(top) };
        }
    }
}

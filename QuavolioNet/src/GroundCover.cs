using System;

namespace Quavolio.Net;

/// <summary>
/// The baked ground cover: seven weights per column of a 1025² grid at 8 m
/// spacing, scored from the terrain, the roads, the towns and the trees.
/// </summary>
public sealed class GroundCover
{
    /// <summary>Ground spacing: one column per 8 m.</summary>
    public const float Spacing = 8f;

    /// <summary>Columns per side.</summary>
    public const int Dim = 1025;

    /// <summary>Channels per column, one per `CoverKind`.</summary>
    public const int Kinds = 7;

    /// <summary>The baked weights — one byte per channel per column, quantised
    /// so the weights sum to about 255.</summary>
    public readonly byte[] Weights;

    /// <summary>
    /// Score exponent before the per-column normalisation, so one cover wins
    /// more clearly.
    /// </summary>
    private const float Sharpen = 2.5f;

    /// <summary>
    /// Weights is taken as given and read at (row × Dim + col) × Kinds + kind, so its length must
    /// be Dim² × Kinds.
    /// </summary>
    internal GroundCover(byte[] weights) => Weights = weights;

    public GroundCover(Terrain land, Tree[] trees)
    {
        // 1025 columns at 8 m span 0 to 8192 m inclusive; 1025² × 7 is 7,354,375 bytes.
        Weights = new byte[Dim * Dim * Kinds];
        float[] wood = WoodDensity(trees);
        uint s = (uint)land.Seed;
        var towns = TestLayout.Towns(land.Seed);
        var settlements = TestLayout.Settlements(land.Seed);
        var res = land.Reservoir;

        // Each row writes only its own columns of Weights, and the score span is reused across
        // that row's columns.
        System.Threading.Tasks.Parallel.For(0, Dim, row =>
        {
            Span<float> score = stackalloc float[Kinds];
            float cz = row * Spacing;
            for (int col = 0; col < Dim; col++)
            {
                float cx = col * Spacing;
                Score(land, cx, cz, s, wood[row * Dim + col], towns, settlements, res, score);

                // Sharpen, then normalise: channels sum to 1, quantised so the
                // weights sum to 255 — crisp but not binary.
                float sum = 0f;
                // Negative scores clamp to zero first, since a negative base to a fractional power
                // gives NaN. Scores 1 and 0.5 sharpen to 1 and 0.177, then quantise to 217 and 38.
                // Rounding each channel separately can leave the total slightly off 255.
                for (int i = 0; i < Kinds; i++) { score[i] = MathF.Pow(MathF.Max(score[i], 0f), Sharpen); sum += score[i]; }
                int at = (row * Dim + col) * Kinds;
                // Only an all-zero column lands here, and it becomes pure grass.
                if (sum <= 1e-6f) { Weights[at + (int)CoverKind.Grass] = 255; continue; }
                for (int i = 0; i < Kinds; i++)
                    Weights[at + i] = (byte)MathF.Round(score[i] / sum * 255f);
            }
        });
    }

    /// <summary>
    /// One column's raw ground-cover scores: wet ground in hollows, sheltered
    /// places and along the lake shore, the dry cover shaped by slope, height,
    /// roads and trees, and grass around the towns and settlements.
    /// </summary>
    private static void Score(Terrain land, float x, float z, uint s, float wood,
        (float X, float Z)[] towns, (float X, float Z)[] settlements,
        (float X, float Z, float Radius, float Level) res, Span<float> score)
    {
        // The span still holds the previous column's scores.
        score.Clear();

        float h = land.Height(x, z);
        // Off the land: bare earth with some stone.
        if (!land.IsLand(x, z))
        {
            score[(int)CoverKind.Earth] = 1f;
            score[(int)CoverKind.Stone] = 0.6f;
            return;
        }

        float slope = land.Slope(x, z);
        float hollow = RingMean(land, x, z, 40f) - h;      // > 0 = in a hollow
        float shelter = RingMean(land, x, z, 150f) - h;    // > 0 = sheltered in the moor
        float wob = 0.12f * Noise.Fbm(x / 35f, z / 35f, s + 300u, 2, 0.5f, 2.03f);

        // Wet ground: hollows and sheltered low places, reeds on the flat high
        // ground and a marshy ring along the lake shore.
        float flat = 1f - Noise.Smoothstep(0.06f, 0.22f, slope);
        float Patch(uint salt, float size) =>
            Noise.Fbm(x / size, z / size, s + salt, 3, 0.5f, 2.03f) + wob;
        float reedZone = flat * Noise.Smoothstep(140f, 210f, h);
        // The zero guards here and below only skip the noise lookup.
        float reeds = reedZone > 0f ? reedZone * Noise.Smoothstep(-0.15f, 0.2f, Patch(301u, 420f)) : 0f;
        float moist = (1f - Noise.Smoothstep(0.1f, 0.28f, slope))
                * (Noise.Smoothstep(0.3f, 2.5f, hollow) * 0.7f + Noise.Smoothstep(3f, 12f, shelter) * 0.8f)
                + reeds;
        bool shore = land.LakeShore(x, z, out float shoreY);
        if (shore)
            moist += Noise.Smoothstep(shoreY + 6f, shoreY + 1.5f, h) * flat;
        // Capped at 1.5; dry is already zero once moist reaches 1.
        moist = MathF.Min(moist, 1.5f);
        float dry = MathF.Max(0f, 1f - moist);
        var exposed = Noise.Smoothstep(3f, 14f, -shelter);    // > 0 = standing above the surrounding moor

        // Steep ground, ragged at its edge.
        float steep = Noise.Smoothstep(0.42f, 0.62f, slope + wob * 0.3f);

        // Under thick wood and its thinner fringe; the track and the verge
        // along the roads.
        float thickWood = Noise.Smoothstep(0.9f, 1.6f, wood);
        // wood is the smoothed mean of trees per column, so 0.9 is about 44 trees in a 7 × 7 block
        // of columns. The fringe fades as the thicker cover takes over.
        float woodFringe = Noise.Smoothstep(0.06f, 0.35f, wood) * (1f - thickWood);
        float road = land.RoadDistance(x, z);
        // Full within 3.1 m of a road and gone beyond 5.1 m.
        float track = Noise.Smoothstep(5.1f, 3.1f, road);
        // A verge band that rises from 4.6 to 7.6 m and falls away from 9 to 18 m.
        float verge = Noise.Smoothstep(4.6f, 7.6f, road) * Noise.Smoothstep(18f, 9f, road);

        // Grass spreads round the towns and the settlements, its edge ragged.
        float nearRing = float.MaxValue;
        foreach (var (tx, tz) in towns)
            nearRing = MathF.Min(nearRing, Dist((tx, tz), x, z) - 250f);
        foreach (var (sx, sz) in settlements)
            nearRing = MathF.Min(nearRing, Dist((sx, sz), x, z) - 154f);
        float townland = 0f;
        // nearRing is the distance past the nearest town's 250 m or settlement's 154 m. The ragged
        // noise is only computed within 180 m of that.
        if (nearRing < 180f)
        {
            float ragged = 120f * Noise.Fbm(x / 130f, z / 130f, s + 309u, 3, 0.5f, 2.03f);
            foreach (var (tx, tz) in towns)
                townland = MathF.Max(townland, Noise.Smoothstep(250f, 160f, Dist((tx, tz), x, z) + ragged));
            foreach (var (sx, sz) in settlements)
                townland = MathF.Max(townland, Noise.Smoothstep(154f, 66f, Dist((sx, sz), x, z) + ragged));
        }

        // The lowest ground and the lake's edge.
        var lowland = Noise.Smoothstep(5f, 1.5f, h + wob * 10f);
        float lakeEdge = shore
            ? Noise.Smoothstep(shoreY + 2.5f, shoreY + 0.8f, h + wob * 8f) : 0f;
        var mistGate = 1f - Noise.Smoothstep(110f, 200f, h);

        float rushes = moist * 1.3f * (1f - townland);
        score[(int)CoverKind.Rushes] = rushes > 0f ? rushes * (0.75f + 0.5f * Patch(302u, 160f)) : 0f;
        float heather = dry * Noise.Smoothstep(8f, 60f, h) * (1f - steep) * (1f - townland);
        score[(int)CoverKind.Heather] = heather > 0f
            ? heather * (0.75f + 0.25f * Noise.Smoothstep(60f, 200f, h) + 0.75f * Patch(303u, 300f) + 0.35f * exposed)
            : 0f;
        float brackenSlope = Noise.Smoothstep(0.05f, 0.16f, slope) * mistGate;
        score[(int)CoverKind.Bracken] = dry * (1f - steep) * (1f - townland * 0.7f)
            * ((brackenSlope > 0f ? brackenSlope * MathF.Max(0f, 0.75f + 1.1f * Patch(304u, 240f)) : 0f)
                + woodFringe * 2.6f);
        float gorse = dry * (1f - steep) * (1f - Noise.Smoothstep(120f, 200f, h))
            * (1.1f + verge * 0.8f) * (1f - townland * 0.6f);
        score[(int)CoverKind.Gorse] = gorse > 0f ? gorse * Noise.Smoothstep(0.08f, 0.32f, Patch(305u, 200f)) : 0f;
        score[(int)CoverKind.Grass] = 0.3f + 0.4f * mistGate + townland * 1.6f
                                          + MathF.Max(0f, Patch(306u, 450f)) * 0.55f + verge * 0.4f;
        var reedPatch = reeds > 0f ? reeds * Noise.Smoothstep(0.3f, 0.5f, Patch(307u, 70f)) : 0f;

        // The steepest ground goes to stone.
        var steepest = Noise.Smoothstep(0.55f, 0.72f, slope);
        score[(int)CoverKind.Earth] = track * 4f + steep * (1f - steepest) * 0.9f + reedPatch * 1.4f
                                      + thickWood * 1.5f;
        var highGround = Noise.Smoothstep(190f, 290f, h);
        var highStones = highGround > 0f ? highGround * Noise.Smoothstep(0f, 0.3f, Patch(308u, 110f))
                                         * (0.8f + exposed) : 0f;
        // Taking the larger of lakeEdge and lowland lets either the lake edge or the lowest ground
        // carry stone, without doubling where both apply.
        score[(int)CoverKind.Stone] = highStones * 2.4f + exposed * Noise.Smoothstep(180f, 300f, h) * 0.5f
                                    + steepest * 2.2f + MathF.Max(lakeEdge, lowland) * 3f;
    }

    /// <summary>Plane distance between a known point and the column.</summary>
    private static float Dist((float X, float Z) t, float x, float z)
    {
        float dx = t.X - x, dz = t.Z - z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Mean height on an 8-point ring at distance <paramref name="r"/>.</summary>
    private static float RingMean(Terrain land, float x, float z, float r)
    {
        float sum = 0f;
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.PI / 4f;
            sum += land.Height(x + MathF.Cos(a) * r, z + MathF.Sin(a) * r);
        }
        return sum / 8f;
    }

    /// <summary>
    /// Trees per ground column (8 m spacing, 1025²), smoothed twice: a sliding
    /// window of seven along each row and then each column (~56 m across).
    /// </summary>
    private static float[] WoodDensity(Tree[] trees)
    {
        var count = new float[Dim * Dim];
        foreach (var t in trees)
        {
            // Trees round to the nearest column; any beyond the grid pile onto its edge columns.
            int col = Math.Clamp((int)MathF.Round(t.X / Spacing), 0, Dim - 1);
            int row = Math.Clamp((int)MathF.Round(t.Z / Spacing), 0, Dim - 1);
            count[row * Dim + col]++;
        }

        var tmp = new float[Dim * Dim];
        System.Threading.Tasks.Parallel.For(0, Dim, row =>
        {
            float sum = 0f;
            // The window starts over columns -3 to 3, counting those off the grid as zero.
            // Dividing by 7 everywhere makes the outer three columns read low.
            for (int c = -3; c <= 3; c++) sum += c >= 0 && c < Dim ? count[row * Dim + c] : 0f;
            for (int col = 0; col < Dim; col++)
            {
                tmp[row * Dim + col] = sum / 7f;
                // After writing col, the window slides to cover col - 2 through col + 4, ready for
                // the next column.
                int up = col + 3 + 1, dn = col - 3;
                if (up < Dim) sum += count[row * Dim + up];
                if (dn >= 0) sum -= count[row * Dim + dn];
            }
        });

        var outp = new float[Dim * Dim];
        // This runs only after every row of tmp is done, since Parallel.For returns when all rows
        // finish.
        System.Threading.Tasks.Parallel.For(0, Dim, col =>
        {
            float sum = 0f;
            for (int r = -3; r <= 3; r++) sum += r >= 0 && r < Dim ? tmp[r * Dim + col] : 0f;
            for (int row = 0; row < Dim; row++)
            {
                outp[row * Dim + col] = sum / 7f;
                int up = row + 3 + 1, dn = row - 3;
                if (up < Dim) sum += tmp[up * Dim + col];
                if (dn >= 0) sum -= tmp[dn * Dim + col];
            }
        });
        return outp;
    }

    /// <summary>The weight of one kind at a world point — bilinear over
    /// <see cref="Spacing"/>, from 0 to 1.</summary>
    public float Amount(CoverKind kind, float x, float z)
    {
        // Clamping to Dim - 1.001 keeps c0 + 1 within the grid: x = 8192 gives fx 1023.999 and c0
        // 1023.
        float fx = Math.Clamp(x / Spacing, 0f, Dim - 1.001f);
        float fz = Math.Clamp(z / Spacing, 0f, Dim - 1.001f);
        int c0 = (int)fx, r0 = (int)fz;
        float tx = fx - c0, tz = fz - r0;
        int k = (int)kind;
        float W(int c, int r) => Weights[(r * Dim + c) * Kinds + k];
        float a = W(c0, r0) + (W(c0 + 1, r0) - W(c0, r0)) * tx;
        float b = W(c0, r0 + 1) + (W(c0 + 1, r0 + 1) - W(c0, r0 + 1)) * tx;
        // Weights are bytes, so dividing by 255 gives 0 to 1; the seven amounts sum to about 1.
        return (a + (b - a) * tz) / 255f;
    }

    /// <summary>All seven weights at a point.</summary>
    public CoverMix At(float x, float z) => new()
    {
        Heather = Amount(CoverKind.Heather, x, z),
        Bracken = Amount(CoverKind.Bracken, x, z),
        Gorse = Amount(CoverKind.Gorse, x, z),
        Rushes = Amount(CoverKind.Rushes, x, z),
        Grass = Amount(CoverKind.Grass, x, z),
        Earth = Amount(CoverKind.Earth, x, z),
        Stone = Amount(CoverKind.Stone, x, z),
    };

    /// <summary>The seven weights at a point, written into a span.</summary>
    public void Sample(float x, float z, Span<float> into)
    {
        for (int i = 0; i < Kinds; i++) into[i] = Amount((CoverKind)i, x, z);
    }

    /// <summary>The kind carrying the most weight here.</summary>
    public CoverKind Main(float x, float z)
    {
        var best = CoverKind.Grass;
        // Starting below any amount lets the first kind always take the lead; on a tie the earlier
        // kind keeps it.
        float value = -1f;
        for (int i = 0; i < Kinds; i++)
        {
            float a = Amount((CoverKind)i, x, z);
            if (a > value) { value = a; best = (CoverKind)i; }
        }
        return best;
    }
}

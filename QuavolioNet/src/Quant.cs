namespace Quavolio.Net;

using System;

/// <summary>
/// One place that decides how coarse each quantised wire field is, so that
/// every encoder and decoder uses the same scale.
/// </summary>
public static class Quant
{
    /// <summary>Horizontal position metres/step.</summary>
    public const float PosStep = 0.125f;

    /// <summary>Eye height metres/step.</summary>
    public const float HeightStep = 0.02f;

    /// <summary>Velocity metres-per-second/step.</summary>
    public const float VelStep = 0.01f;

    private const float TwoPi = MathF.PI * 2;

    /// <summary>
    /// Float nearest to π/2. Pitch16 scales to it, so ±π/2 maps to ±32767 and -32768 is never
    /// produced.
    /// </summary>
    private const float HalfPi = 1.5707964f;

    /// <summary>Position metres → uint16 coarse step.</summary>
    public static ushort Pos(float metres) => (ushort)Clamp((int)MathF.Round(metres / PosStep), 0, ushort.MaxValue);

    /// <summary>
    /// Sub-step positioning: each coarse position step splits into this
    /// many fine steps.
    /// </summary>
    public const int FineSteps = 16;
    /// <summary>
    /// 0.125 / 16 = 0.0078125 m per fine step.
    /// </summary>
    public const float FineStep = PosStep / FineSteps;

    /// <summary>uint16 coarse step → position metres.</summary>
    public static float Pos(ushort q) => q * PosStep;

    /// <summary>At the finer resolution, over the same range.</summary>
    public static void PosFine(float metres, out ushort coarse, out int fine)
    {
        // The upper bound is the last fine step of the last coarse step, 65535 * 16 + 15 =
        // 1048575, so coarse never overflows, and negatives clamp to 0. Example: 10.3 m /
        // 0.0078125 = 1318.4, which rounds to 1318.
        int total = Clamp((int)MathF.Round(metres / FineStep), 0, (ushort.MaxValue << 4) + (FineSteps - 1));
        // 1318 / 16 = 82 coarse steps, which is 10.25 m.
        coarse = (ushort)(total / FineSteps);
        // 1318 % 16 = 6 fine steps, so the pair decodes to 10.25 + 0.046875 = 10.296875 m.
        fine = total % FineSteps;
    }

    /// <summary>The pair back into metres.</summary>
    public static float PosFine(ushort coarse, int fine) => coarse * PosStep + fine * FineStep;

    /// <summary>Height metres → uint16 coarse step.</summary>
    public static ushort Height(float metres) => (ushort)Clamp((int)MathF.Round(metres / HeightStep), 0, ushort.MaxValue);

    /// <summary>uint16 coarse step → height metres.</summary>
    public static float Height(ushort q) => q * HeightStep;

    /// <summary>Velocity metres-per-second → int16 coarse step.</summary>
    public static short Vel(float metresPerSecond) => (short)Clamp((int)MathF.Round(metresPerSecond / VelStep), short.MinValue, short.MaxValue);

    /// <summary>int16 coarse step → metres/second.</summary>
    public static float Vel(short q) => q * VelStep;

    /// <summary>Yaw radians → uint8 coarse step (256/2pi ~ 1.4 degrees).</summary>
    public static byte Yaw8(float radians) => (byte)((int)MathF.Round(WrapYaw(radians) / TwoPi * 256) & 0xFF);

    /// <summary>uint8 coarse step → yaw radians.</summary>
    public static float Yaw8(byte q) => q / 256f * TwoPi;

    /// <summary>The same at 16-bit resolution.</summary>
    public static ushort Yaw16(float radians) => (ushort)((int)MathF.Round(WrapYaw(radians) / TwoPi * 65536) & 0xFFFF);

    /// <summary>The inverse.</summary>
    public static float Yaw16(ushort q) => q / 65536f * TwoPi;

    /// <summary>
    /// Pitch radians → int16 coarse step, clamped to ±32767 (±π/2).
    /// </summary>
    public static short Pitch16(float radians) => (short)Clamp((int)MathF.Round(radians / HalfPi * 32767), -32767, 32767);

    /// <summary>
    /// int16 coarse step → pitch radians.
    /// </summary>
    public static float Pitch16(short q) => q / 32767f * HalfPi;

    /// <summary>Yaw into [0, 2pi).</summary>
    public static float WrapYaw(float radians)
    {
        // C# % keeps the sign of the dividend, so -0.5 stays -0.5 here and needs the shift below.
        float wrapped = radians % TwoPi;
        // A tiny negative remainder plus a full turn can give exactly TwoPi in float. Yaw8 and
        // Yaw16 then round to 256 or 65536, and their masks fold that back to 0.
        return wrapped < 0 ? wrapped + TwoPi : wrapped;
    }

    /// <summary>Clamps v into [min, max].</summary>
    private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
}

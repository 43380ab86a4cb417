using System;

namespace Quavolio.Net
{
    /// <summary>
    /// The cycle's phases in ticks since sunrise. A night tick — something wanders, something
    /// stalks the road — is worth more to an RPG than a clock-accurate day, so night runs a full
    /// quarter of the cycle: fifteen dark minutes against forty-five of daylight.
    /// </summary>
    public static class DayClock
    {
        /// <summary>Sunrise to sunset, in minutes.</summary>
        public const float DayMinutes = 45f;

        /// <summary>Sunset to sunrise, in minutes.</summary>
        public const float NightMinutes = 15f;

        /// <summary>One full day, in minutes.</summary>
        public const float CycleMinutes = DayMinutes + NightMinutes;

        /// <summary>Sunrise, in clock hours.</summary>
        public const float Sunrise = 6f;

        /// <summary>Sunset, in clock hours.</summary>
        public const float Sunset = 20f;

        /// <summary>
        /// Eight o'clock in the morning, the hour a fresh world opens at.
        /// </summary>
        public const float StartHour = 8f;

        /// <summary>Hours of dusk to true dark, and the same again to dawn.</summary>
        public const float Twilight = 1f;

        /// <summary>The whole cycle, in server ticks (108,000).</summary>
        public static readonly int CycleTicks = (int)Math.Round(CycleMinutes * 60 * (double)Protocol.TickRate);

        /// <summary>
        /// Daylight takes 45 × 60 × 30 = 81,000 ticks of the 108,000-tick cycle, which leaves
        /// 27,000 ticks for the night.
        /// </summary>
        private static readonly double DayTicks = DayMinutes * 60 * (double)Protocol.TickRate;

        /// <summary>
        /// Fourteen clock hours are spread over 81,000 ticks and the other ten over 27,000. A night
        /// hour therefore passes in 2,700 ticks, against about 5,786 for a day hour.
        /// </summary>
        private const float DayHours = Sunset - Sunrise;
        private const float NightHours = 24f - DayHours;

        /// <summary>The clock hour painted at a server time.</summary>
        public static float Hour(double tick)
        {
            // Shifting by the offset of StartHour makes tick 0 paint 08:00. C# % keeps the sign of
            // the dividend, so a negative tick needs the correction below.
            double into = (tick + TicksFromSunrise(StartHour)) % CycleTicks;
            if (into < 0) into += CycleTicks;
            float h = into < DayTicks
                ? Sunrise + (float)(into / DayTicks) * DayHours
                : Sunset + (float)((into - DayTicks) / (CycleTicks - DayTicks)) * NightHours;
            // Night runs from 20 up to 30 on this scale. For example, halfway through the night
            // paints 25, which folds to 01:00.
            return h >= 24f ? h - 24f : h;
        }

        /// <summary>The clock hour as a fraction the lighting passes consume, wrapping at the day.</summary>
        public static float DayFraction(double tick) => Hour(tick) / 24f;

        /// <summary>True once the sun has set.</summary>
        public static bool IsNight(double tick) => IsNightHour(Hour(tick));

        /// <summary>True once the sun has set.</summary>
        public static bool IsNightHour(float hour) => hour < Sunrise || hour >= Sunset;

        /// <summary>
        /// How much of the sun's power a ritual has at this instant: full through the day, a full
        /// twilight at dawn and at nightfall, none at all through the night.
        /// </summary>
        public static float Daylight(double tick) => DaylightAt(Hour(tick));

        /// <summary>How much of the day a clock hour has: 0 through the night, 1 with the sun up.</summary>
        public static float DaylightAt(float hour)
        {
            // The ramps are centred on sunrise and sunset: dawn climbs from 5.5 to 6.5, and dusk
            // falls from 19.5 to 20.5. At hour 20, IsNightHour is already true while DaylightAt
            // still gives 0.5.
            const float margin = 0.5f;
            float dawn = Smooth((hour - (Sunrise - margin)) / Twilight);
            float dusk = 1f - Smooth((hour - (Sunset - margin)) / Twilight);
            return Math.Min(dawn, dusk);
        }

        /// <summary>The tick into a cycle that paints a given hour.</summary>
        public static int TickAtHour(float hour)
        {
            double since = TicksFromSunrise(hour) - TicksFromSunrise(StartHour);
            since %= CycleTicks;
            if (since < 0) since += CycleTicks;
            // Rounding can land exactly on CycleTicks, and the modulo folds that back to 0.
            return (int)Math.Round(since) % CycleTicks;
        }

        /// <summary>Seconds a traveller waiting out the night has to wait.</summary>
        public static float SecondsUntil(double tick, float hour)
        {
            double into = (tick + TicksFromSunrise(StartHour)) % CycleTicks;
            if (into < 0) into += CycleTicks;
            // A zero wait stays zero rather than becoming a full cycle. For example, at tick 0
            // (08:00) the wait for 06:00 is 96,429 ticks, about 3,214 seconds.
            double until = TicksFromSunrise(hour) - into;
            if (until < 0) until += CycleTicks;
            // Thirty ticks per second, the same rate CycleTicks is built on.
            return (float)(until / Protocol.TickRate);
        }

        private static double TicksFromSunrise(float hour)
        {
            // This folds any hour, negative ones included, into 0 up to 24 before the day/night
            // split.
            hour = (hour % 24f + 24f) % 24f;
            if (hour is >= Sunrise and < Sunset)
                return (hour - Sunrise) / DayHours * DayTicks;
            // Hour 3 is seven hours past sunset, so it maps to 81,000 + 0.7 × 27,000 = 99,900
            // ticks.
            float past = hour >= Sunset ? hour - Sunset : hour + 24f - Sunset;
            return DayTicks + past / NightHours * (CycleTicks - DayTicks);
        }

        private static float Smooth(float t)
        {
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            // Smoothstep: zero slope at both ends, so light eases in and out instead of snapping.
            return t * t * (3f - 2f * t);
        }
    }
}

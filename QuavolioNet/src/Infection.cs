namespace Quavolio.Net;

/// <summary>
/// The infection the stages are read from.
/// </summary>
public static class Infection
{
    /// <summary>
    /// The ceiling of the infection level. VitalsMessage carries it as one byte.
    /// </summary>
    public const float Max = 100f;

    /// <summary>What each source puts on.</summary>
    public const float Scratch = 4f, Bite = 12f, RawMeat = 5f, RawMeatSick = 10f, DirtyWater = 8f;
    /// <summary>
    /// This is the same value as Stage1At, so a level at or above it reads as stage 1.
    /// </summary>
    public const float TakesHold = 20f;

    /// <summary>How fast it clears on its own.</summary>
    public const float FadePerSecond = 100f / 6000f;

    /// <summary>How fast it climbs left to itself.</summary>
    public const float GrowPerSecond = 1f / 60f;

    /// <summary>What a dose takes off.</summary>
    public const float AntiviralCure = 60f, AntibioticCure = 20f;

    /// <summary>Where each stage begins. Below <see cref="Stage1At" /> it is cleared.</summary>
    public const float Stage1At = 20f, Stage2At = 45f, Stage3At = 70f;

    /// <summary>How often a sick body coughs, in seconds.</summary>
    public const float CoughEveryMin = 30f, CoughEveryMax = 60f;

    /// <summary>How far a cough carries.</summary>
    public const float CoughZombiesHear = 25f, CoughHeard = 30f;

    /// <summary>0 = clean, 1 = starting, 2 = sick, 3 = can't kick it.</summary>
    public static int Stage(float level)
    {
        // The stages are tested from the top down, so each level gets the highest band it has
        // reached: 70 is stage 3, 69.9 and 45 are stage 2, and 19.9 is 0.
        if (level >= Stage3At) return 3;
        if (level >= Stage2At) return 2;
        return level >= Stage1At ? 1 : 0;
    }

    /// <summary>Sick runs, but not at stage 3.</summary>
    public static bool CanSprint(int stage) => stage < 3;

    /// <summary>Stage 3 is the one that stops healing.</summary>
    public static bool Heals(int stage) => stage < 3;

    /// <summary>What a sick body will not do.</summary>
    public static InputMessage Limit(InputMessage input, int stage)
    {
        if (!CanSprint(stage)) input.Buttons &= ~InputButtons.Sprint;
        return input;
    }

    /// <summary>What a sick and broken body will not do. Either alone is enough to
    /// take the sprint off.</summary>
    public static InputMessage Limit(InputMessage input, int stage, bool brokenLeg)
    {
        // Apart from the leg's move scaling, both limits only clear the sprint bit. Running them
        // in either order gives the same result.
        input = Limit(input, stage);
        return brokenLeg ? Injury.Limit(input) : input;
    }
}

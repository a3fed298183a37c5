namespace DorreTix.Models;

/// <summary>
/// The user-facing reading speed control is a multiplier, <c>0.5x–3.0x</c> in <c>0.1x</c> steps (1.0x = normal).
/// Windows' <c>SpeechSynthesizer.Rate</c> is still an integer in <c>-10..10</c> (0 = 1.0x), so the multiplier is
/// mapped onto it through a piecewise-linear curve anchored on calibrated points
/// (1.5x → +4, 2.0x → +7, 0.75x → -3, 0.5x → -6). Everything outside this class speaks multipliers;
/// <c>Rate</c> is translated by the speech services into each engine's native speed control.
/// </summary>
public static class SpeedMapping
{
    /// <summary>Slowest available reading speed, in multiplier units.</summary>
    public const double Min = 0.5;

    /// <summary>Fastest available reading speed, in multiplier units.</summary>
    public const double Max = 3.0;

    /// <summary>Granularity of the speed selector, in multiplier units.</summary>
    public const double Step = 0.1;

    /// <summary>Breakpoints of the multiplier→Rate curve.</summary>
    private static readonly (double Multiplier, int Rate)[] Anchors =
    [
        (0.50, -6),
        (0.75, -3),
        (1.00, 0),
        (1.25, 2),
        (1.50, 4),
        (2.00, 7),
        (2.50, 9),
        (3.00, 10),
    ];

    /// <summary>Default reading speed on a fresh install.</summary>
    public static double DefaultMultiplier => 1.0;

    /// <summary>
    /// Map a reading-speed multiplier (<see cref="Min"/>..<see cref="Max"/>) to SAPI's <c>-10..10</c>
    /// <c>Rate</c>, interpolating between calibrated anchors. Out-of-range input is clamped.
    /// </summary>
    public static int MultiplierToRate(double multiplier)
    {
        // Input is clamped to 0.5..3.0 first, so the end checks below catch the boundary values.
        var m = Math.Clamp(multiplier, Min, Max);
        if (m <= Anchors[0].Multiplier) return Anchors[0].Rate;
        if (m >= Anchors[^1].Multiplier) return Anchors[^1].Rate;

        for (var i = 1; i < Anchors.Length; i++)
        {
            if (m <= Anchors[i].Multiplier)
            {
                var (lowM, lowR) = Anchors[i - 1];
                var (highM, highR) = Anchors[i];
                // The rate is interpolated linearly between the two anchors around m. For example,
                // 1.75 lies halfway between (1.5, 4) and (2.0, 7), so 5.5 rounds to 6.
                var t = (m - lowM) / (highM - lowM);
                // Math.Round rounds halfway values to the even number by default, so 5.5 gives 6
                // and 2.5 would give 2.
                return Math.Clamp((int)Math.Round(lowR + t * (highR - lowR)), -10, 10);
            }
        }
        // Not reached once m is clamped, because the last anchor equals Max.
        return 0;
    }

    /// <summary>Snap a (possibly fractional) multiplier to the nearest <see cref="Step"/> and clamp it into range.</summary>
    public static double SnapMultiplier(double multiplier)
        => Math.Round(Math.Clamp(multiplier, Min, Max), 1, MidpointRounding.AwayFromZero);

    /// <summary>A rough, engine-agnostic WPM equivalent, used only for the selector's caption.</summary>
    public static int ApproxWordsPerMinute(double multiplier)
        => (int)Math.Round(180.0 * multiplier);
}

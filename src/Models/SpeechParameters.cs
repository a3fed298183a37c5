namespace DorreTix.Models;

/// <summary>Immutable reading parameters captured at enqueue/snapshot time.</summary>
public sealed class SpeechParameters
{
    public SpeechParameters() { }

    /// <summary>
    /// Out-of-range values are corrected here: rate is held to -10..10, volume to 0..100, and a
    /// speed or pause scale of zero or less becomes 1.0.
    /// </summary>
    public SpeechParameters(string voiceId, int rate, int volume, double speedMultiplier = 1.0, double pauseScale = 1.0, bool trimOnset = false)
    {
        VoiceId = voiceId ?? string.Empty;
        Rate = Math.Clamp(rate, -10, 10);
        Volume = Math.Clamp(volume, 0, 100);
        SpeedMultiplier = speedMultiplier <= 0 ? 1.0 : speedMultiplier;
        PauseScale = pauseScale <= 0 ? 1.0 : pauseScale;
        TrimOnset = trimOnset;
    }

    /// <summary>Voice id; empty/unknown = system default.</summary>
    public string VoiceId { get; init; } = string.Empty;

    /// <summary>SAPI rate, -10..10 (0 = 1.0x, +10 = 3.0x, -6 = 0.5x).</summary>
    public int Rate { get; init; }

    /// <summary>Output volume 0..100.</summary>
    public int Volume { get; init; } = 100;

    /// <summary>The exact reading-speed multiplier chosen (0.5x..3.0x); full precision kept for the mini player label.</summary>
    public double SpeedMultiplier { get; init; } = 1.0;

    /// <summary>Offline neural voices: extra pause scale (0.5..2) multiplied with speed (speech-pauses-only).</summary>
    public double PauseScale { get; init; } = 1.0;

    /// <summary>OnlineAPI voices only: trim the voice's own speech-onset lead-in from its cached audio so reading starts the instant text is sent.</summary>
    public bool TrimOnset { get; init; }
}

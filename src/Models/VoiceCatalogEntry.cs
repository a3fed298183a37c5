using System.Text.Json.Serialization;

namespace DorreTix.Models;

/// <summary>
/// One entry in the hand-curated voice catalog (Resources/voices.json). Curated entries are matched
/// against installed voices by <see cref="MatchVoiceNames"/>.
/// </summary>
public sealed class VoiceCatalogEntry
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Provider { get; set; } = string.Empty;

    public string EngineType { get; set; } = "SAPI5";

    public bool Offline { get; set; } = true;

    /// <summary>Naturalness rating, 1..5.</summary>
    public int Naturalness { get; set; }

    [JsonIgnore]
    public string NaturalnessStars => new string('★', Math.Clamp(Naturalness, 0, 5)) + new string('☆', 5 - Math.Clamp(Naturalness, 0, 5));

    public string License { get; set; } = string.Empty;

    public string CommercialUse { get; set; } = string.Empty;

    /// <summary>What "Install / Open" actually does.</summary>
    public AcquireAction Acquire { get; set; } = new();

    /// <summary>Text spoken when previewing this voice.</summary>
    public string SampleText { get; set; } = "The quick brown fox jumps over the lazy dog.";

    public string Notes { get; set; } = string.Empty;

    /// <summary>Case-insensitive substring tokens matched against installed voice names. Empty list = no auto-match.</summary>
    public List<string> MatchVoiceNames { get; set; } = new();

    /// <summary>Group heading for this entry in the Voice Library list.</summary>
    public string Category()
    {
        // The engine type is compared ignoring case. Only SAPI5 and other engines that aren't
        // listed are split by naturalness, with ratings below 3 treated as basic.
        if (string.Equals(EngineType, "OnlineAPI", StringComparison.OrdinalIgnoreCase)) return "Online (best quality, needs internet)";
        if (string.Equals(EngineType, "LocalNeural", StringComparison.OrdinalIgnoreCase)) return "Best free offline neural";
        if (string.Equals(EngineType, "WinRT", StringComparison.OrdinalIgnoreCase)) return "Windows voices (add via Settings)";
        if (Naturalness < 3) return "Windows built-in (basic)";
        return "Easy upgrades (work via SAPI5)";
    }
}

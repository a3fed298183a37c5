using System.Text.Json.Serialization;

namespace DorreTix.Models;

/// <summary>
/// User settings persisted as JSON under %APPDATA%\DorreTix\settings.json.
/// Blank <see cref="VoiceId"/> means "auto-select a natural voice on first run".
/// </summary>
public sealed class AppSettings
{
    /// <summary>Selected voice id; blank = auto-choose the most natural installed voice.</summary>
    public string VoiceId { get; set; } = string.Empty;

    /// <summary>Multiplier-based reading speed (0.5x–3.0x); see <see cref="SpeedMapping"/>.</summary>
    public double SpeedMultiplier { get; set; } = 1.0;

    /// <summary>Output volume percentage 0–100.</summary>
    public int Volume { get; set; } = 100;

    /// <summary>Global capture-and-read hotkey.</summary>
    public HotkeySpec ReadSelectionHotkey { get; set; } = HotkeySpec.Default(VirtualKey.Space, ctrl: true, shift: true);

    /// <summary>Global stop hotkey.</summary>
    public HotkeySpec StopHotkey { get; set; } = HotkeySpec.Default(VirtualKey.OemPeriod, ctrl: true, shift: true);

    /// <summary>Global pause/resume hotkey.</summary>
    public HotkeySpec PauseResumeHotkey { get; set; } = HotkeySpec.Default(VirtualKey.OemComma, ctrl: true, shift: true);

    /// <summary>Optional global hotkey that reads the current clipboard contents aloud (empty = unassigned).</summary>
    public HotkeySpec ReadClipboardHotkey { get; set; } = HotkeySpec.Empty;

    /// <summary>How the capture-and-read hotkey behaves when speech is already in progress.</summary>
    public HotkeyPlayingBehavior HotkeyWhilePlaying { get; set; }

    /// <summary>How selected text is acquired before reading.</summary>
    public CaptureMethod CaptureMethod { get; set; }

    /// <summary>Fallback to clipboard content when nothing is selected.</summary>
    public bool FallbackToClipboardContent { get; set; }

    /// <summary>Show the mini player automatically while reading; hide a few seconds after it finishes.</summary>
    public bool AutoHideMiniPlayer { get; set; } = true;

    /// <summary>How long the mini player stays after reading finishes before auto-hiding (1–30 seconds).</summary>
    public int AutoHideDelaySeconds { get; set; } = 5;

    /// <summary>Collapse runs of whitespace before speaking.</summary>
    public bool NormalizeWhitespace { get; set; } = true;

    /// <summary>Replace URLs with "link".</summary>
    public bool ShortenUrls { get; set; } = true;

    /// <summary>Expand common abbreviations (e.g. "Dr." -> "Doctor").</summary>
    public bool ExpandAbbreviations { get; set; } = true;

    /// <summary>For OnlineAPI voices, trim a voice's own speech-onset lead-in so reading starts the instant text is sent. Off by default.</summary>
    public bool NeuralTrimOnset { get; set; }

    /// <summary>Offline neural voices: pause scale (0.5–2.0x) multiplied with speed. 1.0 = natural; raise for more pause between sentences.</summary>
    public double NeuralPauseScale { get; set; } = 1.0;

    /// <summary>Try the GPU (DirectML) for local neural voices (Kokoro/Piper); automatically falls back to CPU if DirectML isn't available.</summary>
    public bool UseGpuForNeural { get; set; }

    /// <summary>UI theme selection.</summary>
    public ThemeMode Theme { get; set; }

    /// <summary>Whether the compact reader panel is open.</summary>
    public bool ReaderPanelEnabled { get; set; }

    /// <summary>Underline + autoscroll on the text being read (local neural voices only).</summary>
    public bool NeuralWordHighlight { get; set; }

    /// <summary>Mirror the "Start with Windows" registry Run key.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>Check for app updates at launch.</summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>Last-saved mini player X (logical px), or null if never positioned.</summary>
    public double? MiniPlayerLeft { get; set; }

    /// <summary>Last-saved mini player Y (logical px), or null if never positioned.</summary>
    public double? MiniPlayerTop { get; set; }

    /// <summary>Use the thin single-row mini player instead of the full panel (kept so existing settings files still deserialise).</summary>
    public bool MiniPlayerCompact { get; set; }

    /// <summary>Last-saved expanded player X (logical px), or null if never positioned.</summary>
    public double? ExpandedPlayerLeft { get; set; }

    /// <summary>Last-saved expanded player Y (logical px), or null if never positioned.</summary>
    public double? ExpandedPlayerTop { get; set; }

    /// <summary>Whether the full player is expanded (rather than collapsed to the bar).</summary>
    public bool PlayerExpanded { get; set; }

    /// <summary>Produce an immutable parameter snapshot for the speech services.</summary>
    public SpeechParameters ToSpeechParameters() =>
        new(VoiceId, SpeedMapping.MultiplierToRate(SpeedMultiplier), Volume, SpeedMultiplier, NeuralPauseScale, NeuralTrimOnset);
}

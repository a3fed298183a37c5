/*
 * Mirrors a speech controller's playback into bindable properties for an expanded player with word
 * highlighting, and writes the user's speed, volume and voice choices back to settings. The
 * constructor fills Voices, subscribes to three controller events and the settings Changed event,
 * then seeds itself from settings, the current text and the current state. Controller events drive
 * the state flags, progress, time labels and the highlighted character range. Loading from
 * settings runs under _suppressSettingsWrite, so the property-change hooks only persist and
 * refresh the controller for changes that come from the view. Cleanup detaches all four handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorreTix.ViewModels;

/// <summary>MVVM state for the expanded player (karaoke highlight).</summary>
public partial class ExpandedPlayerViewModel : ObservableObject
{
    /// <summary>
    /// Ascending stops that CycleSpeed walks through; after the last stop it wraps back to the
    /// first.
    /// </summary>
    private static readonly double[] SpeedStops = { 0.5, 0.8, 1.0, 1.3, 1.5, 1.8, 2.0, 2.5, 3.0 };

    private readonly ISpeechController _controller;
    private readonly IReaderActions _actions;
    private readonly ISettingsService _settings;
    private readonly INavigationService _nav;
    /// <summary>
    /// True while properties are being loaded from settings, so OnSpeedMultiplierChanged,
    /// OnVolumeChanged and OnSelectedVoiceChanged skip writing to settings and refreshing the
    /// controller; each setter resets it in a finally block.
    /// </summary>
    private bool _suppressSettingsWrite;
    /// <summary>
    /// Whitespace-separated word count of FullText, combined with the approximate words per minute
    /// to estimate the total duration.
    /// </summary>
    private int _wordCount;

    public ObservableCollection<VoiceDescriptor> Voices { get; } = new();

    [ObservableProperty]
    private bool isPlaying;

    [ObservableProperty]
    private bool isPaused;

    [ObservableProperty]
    private PlaybackState state;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private string currentTimeLabel = "0:00";

    [ObservableProperty]
    private string totalTimeLabel = "0:00";

    [ObservableProperty]
    private string fullText = string.Empty;

    [ObservableProperty]
    private int highlightStart;

    [ObservableProperty]
    private int highlightLength;

    [ObservableProperty]
    private int spokenUpTo;

    [ObservableProperty]
    private bool hasText;

    [ObservableProperty]
    private string voiceName = string.Empty;

    [ObservableProperty]
    private string voiceEngine = string.Empty;

    [ObservableProperty]
    private VoiceDescriptor? selectedVoice;

    [ObservableProperty]
    private double speedMultiplier = 1.0;

    [ObservableProperty]
    private string speedBadge = "1.0×";

    [ObservableProperty]
    private int volume = 100;

    public ExpandedPlayerViewModel(
        ISpeechController controller,
        IReaderActions actions,
        ISettingsService settings,
        INavigationService nav)
    {
        _controller = controller;
        _actions = actions;
        _settings = settings;
        _nav = nav;

        foreach (var v in _controller.GetVoices())
        {
            Voices.Add(v);
        }

        _controller.StateChanged += OnStateChanged;
        _controller.ProgressChanged += OnProgressChanged;
        _controller.WordSpoken += OnWordSpoken;
        _settings.Changed += OnExternalSettingsChanged;

        // Voices is already filled here, so the saved voice id can be matched; the speed is seeded
        // before the text sync computes time labels.
        SeedFromSettings();
        SyncFullTextFromController();
        ApplyState(_controller.State);
    }

    private void SeedFromSettings()
    {
        // Setting the properties below fires their change hooks, which would otherwise write the
        // same values back to settings.
        _suppressSettingsWrite = true;
        try
        {
            var settings = _settings.Settings;
            SpeedMultiplier = SpeedMapping.SnapMultiplier(settings.SpeedMultiplier);
            Volume = Math.Clamp(settings.Volume, 0, 100);
            SelectedVoice = MatchSavedVoice(settings.VoiceId);
            ApplyVoice(settings.VoiceId);
            UpdateSpeedBadge();
            UpdateTimeLabels();
        }
        finally
        {
            _suppressSettingsWrite = false;
        }
    }

    /// <summary>
    /// Matches the saved voice id case-insensitively and falls back to the first voice; returns
    /// null only when Voices is empty.
    /// </summary>
    private VoiceDescriptor? MatchSavedVoice(string voiceId)
    {
        if (!string.IsNullOrWhiteSpace(voiceId))
        {
            var match = Voices.FirstOrDefault(v =>
                string.Equals(v.Id, voiceId, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match;
            }
        }

        return Voices.FirstOrDefault();
    }

    private void ApplyVoice(string voiceId)
    {
        var voice = Voices.FirstOrDefault(v =>
            string.Equals(v.Id, voiceId, StringComparison.OrdinalIgnoreCase))
            ?? Voices.FirstOrDefault();

        if (voice == null)
        {
            // With no voices available, the raw saved id is shown, or "Default voice" when the id
            // is blank.
            VoiceName = string.IsNullOrWhiteSpace(voiceId) ? "Default voice" : voiceId;
            VoiceEngine = string.Empty;
            return;
        }

        VoiceEngine = voice.Engine;
        var display = voice.DisplayName;
        // A leading engine name is stripped from the display name, for example Engine "Eng" and
        // DisplayName "Eng — Anna" gives "Anna"; if nothing is left after trimming, the full name
        // is kept.
        if (!string.IsNullOrEmpty(voice.Engine)
            && display.StartsWith(voice.Engine, StringComparison.OrdinalIgnoreCase))
        {
            var trimmed = display[voice.Engine.Length..].TrimStart(' ', '—', '-', ':', '·').Trim();
            if (trimmed.Length > 0)
            {
                display = trimmed;
            }
        }

        VoiceName = display;
    }

    /// <summary>
    /// Repeats the seeding steps when settings change elsewhere, under the same write suppression.
    /// </summary>
    private void OnExternalSettingsChanged(object? sender, EventArgs e)
    {
        _suppressSettingsWrite = true;
        try
        {
            var settings = _settings.Settings;
            SpeedMultiplier = SpeedMapping.SnapMultiplier(settings.SpeedMultiplier);
            Volume = Math.Clamp(settings.Volume, 0, 100);
            SelectedVoice = MatchSavedVoice(settings.VoiceId);
            ApplyVoice(settings.VoiceId);
            UpdateSpeedBadge();
            UpdateTimeLabels();
        }
        finally
        {
            _suppressSettingsWrite = false;
        }
    }

    private void OnStateChanged(object? sender, PlaybackState newState)
    {
        ApplyState(newState);
        // A new reading can begin with a different text, so FullText is refreshed before the first
        // word event arrives.
        if (newState == PlaybackState.Speaking)
        {
            SyncFullTextFromController();
        }
    }

    private void ApplyState(PlaybackState newState)
    {
        State = newState;
        IsPlaying = newState == PlaybackState.Speaking;
        IsPaused = newState == PlaybackState.Paused;

        // Returning to Idle resets progress, so the current-time label drops back to 0:00.
        if (newState == PlaybackState.Idle)
        {
            Progress = 0;
            UpdateTimeLabels();
        }
    }

    private void OnProgressChanged(object? sender, double value)
    {
        Progress = Math.Clamp(value, 0, 1);
        UpdateTimeLabels();
    }

    private void OnWordSpoken(object? sender, WordSpokenEventArgs e)
    {
        // Syncing first matters because a changed text resets the highlight to zero; doing it
        // afterwards would erase this word's range.
        SyncFullTextFromController();
        HighlightStart = e.CharacterPosition;
        HighlightLength = e.CharacterCount;
        // Exclusive end of the spoken part, for example position 10 and count 5 give 15.
        SpokenUpTo = e.CharacterPosition + e.CharacterCount;
    }

    private void SyncFullTextFromController()
    {
        var text = _controller.CurrentText ?? string.Empty;
        if (!string.Equals(text, FullText, StringComparison.Ordinal))
        {
            FullText = text;
            HasText = text.Length > 0;
            HighlightStart = 0;
            HighlightLength = 0;
            SpokenUpTo = 0;
            // A null separator array splits on any whitespace.
            _wordCount = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;
            UpdateTimeLabels();
        }
    }

    private void UpdateTimeLabels()
    {
        var wpm = SpeedMapping.ApproxWordsPerMinute(SpeedMultiplier);
        // For example, 300 words at 150 wpm give 120 seconds, shown as "2:00"; a non-positive rate
        // yields 0.
        var totalSeconds = wpm > 0 ? _wordCount / (double)wpm * 60.0 : 0;
        var currentSeconds = totalSeconds * Progress;

        CurrentTimeLabel = FormatTime(currentSeconds);
        TotalTimeLabel = FormatTime(totalSeconds);
    }

    private static string FormatTime(double seconds)
    {
        if (seconds < 0 || double.IsNaN(seconds))
        {
            seconds = 0;
        }

        // Rounds to whole seconds, for example 125.6 becomes 126 and then "2:06"; negative or NaN
        // input shows "0:00".
        var total = (int)Math.Round(seconds);
        var m = total / 60;
        var s = total % 60;
        return $"{m}:{s:00}";
    }

    private void UpdateSpeedBadge()
    {
        // The "0.0#" format keeps one to two decimals, so 1 shows "1.0×" and 1.25 shows "1.25×".
        SpeedBadge = $"{SpeedMultiplier:0.0#}×";
    }

    partial void OnSelectedVoiceChanged(VoiceDescriptor? value)
    {
        // A null selection is ignored and leaves settings untouched.
        if (_suppressSettingsWrite || value == null)
        {
            return;
        }

        ApplyVoice(value.Id);
        _settings.Update(s => s.VoiceId = value.Id);
        _controller.RefreshParametersFromSettings();
    }

    partial void OnSpeedMultiplierChanged(double value)
    {
        var snapped = SpeedMapping.SnapMultiplier(value);
        // A value that is off a snap point is replaced with the snapped value, which re-enters
        // this hook; the early return means the badge, labels and settings are handled once, by
        // that second call.
        if (Math.Abs(snapped - value) > 0.000_001)
        {
            SpeedMultiplier = snapped;
            return;
        }

        UpdateSpeedBadge();
        UpdateTimeLabels();
        if (_suppressSettingsWrite)
        {
            return;
        }

        _settings.Update(s => s.SpeedMultiplier = snapped);
        _controller.RefreshParametersFromSettings();
    }

    partial void OnVolumeChanged(int value)
    {
        // Out-of-range input such as 150 is reassigned as 100, which re-enters this hook with an
        // in-range value.
        var clamped = Math.Clamp(value, 0, 100);
        if (clamped != value)
        {
            Volume = clamped;
            return;
        }

        if (_suppressSettingsWrite)
        {
            return;
        }

        _settings.Update(s => s.Volume = clamped);
        _controller.RefreshParametersFromSettings();
    }

    [RelayCommand]
    private void CycleSpeed()
    {
        var current = SpeedMultiplier;
        // From 1.0 this picks 1.3; from 3.0 nothing is larger, so FirstOrDefault returns 0, which
        // the check below turns into 0.5.
        var next = SpeedStops.FirstOrDefault(s => s > current + 0.000_001);
        if (next < SpeedStops[0])
        {
            next = SpeedStops[0];
        }

        SpeedMultiplier = next;
    }

    [RelayCommand]
    private void PlayPause()
    {
        // When Idle, nothing is loaded to resume, so reading of the current selection is started
        // instead of toggling.
        if (_controller.State == PlaybackState.Idle)
        {
            _actions.ReadCurrentSelection();
            return;
        }

        _controller.TogglePauseResume();
    }

    [RelayCommand]
    private void Stop() => _controller.Stop();

    [RelayCommand]
    private void Previous() => _controller.PreviousSentence();

    [RelayCommand]
    private void Next() => _controller.NextSentence();

    [RelayCommand]
    private void Collapse() => _nav.CollapsePlayer();

    [RelayCommand]
    private void OpenSettings() => _nav.ShowSettings();

    [RelayCommand]
    private void Close() => _nav.HidePlayer();

    /// <summary>
    /// Must be called when the player is discarded; otherwise the controller and settings service
    /// keep references to this instance and keep invoking its handlers.
    /// </summary>
    public void Cleanup()
    {
        _controller.StateChanged -= OnStateChanged;
        _controller.ProgressChanged -= OnProgressChanged;
        _controller.WordSpoken -= OnWordSpoken;
        _settings.Changed -= OnExternalSettingsChanged;
    }
}

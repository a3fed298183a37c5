using System.Runtime.Versioning;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace DorreTix.ViewModels;

/// <summary>
/// View-model for the always-on MiniPlayer control.
///
/// Holds the four core controls (Play/Pause, Stop, Previous, Next) plus the
/// quick-access extras: re-read entire selection, open Settings, voice name
/// display, reader panel toggle, compact toggle, and a slim progress bar that
/// the controller drives during playback.
/// </summary>
public partial class MiniPlayerViewModel : ObservableObject
{
    private readonly ISpeechController _controller;
    private readonly IReaderActions _actions;
    private readonly ISettingsService _settings;
    private readonly INavigationService _nav;

    /// <summary>
    /// Guard that stops writes back to Settings while this VM is itself
    /// applying values read from Settings.
    /// </summary>
    private bool _suppressSettingsWrite;

    [ObservableProperty]
    private bool isPlaying;

    [ObservableProperty]
    private bool isPaused;

    [ObservableProperty]
    private PlaybackState state;

    /// <summary>Current reading-progress fraction, 0..1.</summary>
    [ObservableProperty]
    private double progress;

    /// <summary>Voice currently speaking (human-readable). Mutable for binding.</summary>
    [ObservableProperty]
    private string voiceName = string.Empty;

    // --- Settings-from-Settings-window surface -----------------------------

    public ObservableCollection<VoiceDescriptor> Voices { get; } = [];

    [ObservableProperty]
    private VoiceDescriptor? selectedVoice;

    /// <summary>Multiplier shown to the user; canonical store is <see cref="AppSettings.SpeedMultiplier"/>.</summary>
    [ObservableProperty]
    private double speedMultiplier = 1.0;

    /// <summary>Friendly label rendered next to the slider: the multiplier and the approximate words per minute.</summary>
    [ObservableProperty]
    private string speedLabel = string.Empty;

    [ObservableProperty]
    private int volume = 100;

    /// <summary>Whether the player is in its collapsed (compact) size.</summary>
    [ObservableProperty]
    private bool isCompact;

    public MiniPlayerViewModel(
        ISpeechController controller,
        IReaderActions actions,
        ISettingsService settings,
        INavigationService nav)
    {
        _controller = controller;
        _actions = actions;
        _settings = settings;
        _nav = nav;

        // These subscriptions are never removed here, so the controller and settings service keep
        // this view-model alive for as long as they live.
        _controller.StateChanged += OnStateChanged;
        _controller.ProgressChanged += OnProgressChanged;
        _settings.Changed += OnExternalSettingsChanged;

        // Seed the voice gallery for the picker.
        foreach (var v in _controller.GetVoices())
        {
            Voices.Add(v);
        }

        // Seeding runs after the gallery is filled, because MatchSavedVoice looks only in Voices
        // and would fall back to null on an empty collection.
        SeedFromSettings();
        // Pulls the controller's current state at once, since StateChanged only reports later
        // transitions.
        ApplyState(_controller.State);
    }

    /// <summary>
    /// Resolves the saved voice id against the current Voices gallery.
    /// Falls back to the first voice; returns null only when the gallery
    /// is empty.
    /// </summary>
    private VoiceDescriptor? MatchSavedVoice(string? voiceId)
    {
        if (!string.IsNullOrWhiteSpace(voiceId))
        {
            var match = Voices.FirstOrDefault(v =>
                string.Equals(v.Id, voiceId, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }

        // Fall back to the first available voice so the picker is never blank
        // when the engine actually has something to speak with.
        return Voices.FirstOrDefault();
    }

    private void OnExternalSettingsChanged(object? sender, EventArgs e)
    {
        // Assigning the bound properties below fires their change handlers; the flag makes those
        // handlers skip Settings.Update, so applying saved values never writes them back or raises
        // Changed again.
        _suppressSettingsWrite = true;
        try
        {
            var s = _settings.Settings;
            // Values are snapped and clamped on the way in, so the change handlers see values
            // already in range and do not re-assign them.
            SpeedMultiplier = SpeedMapping.SnapMultiplier(s.SpeedMultiplier);
            Volume = Math.Clamp(s.Volume, 0, 100);
            SelectedVoice = MatchSavedVoice(s.VoiceId);
            VoiceName = ResolveVoiceName(s.VoiceId);
            UpdateSpeedLabel();
        }
        finally
        {
            _suppressSettingsWrite = false;
        }
    }

    private void SeedFromSettings()
    {
        _suppressSettingsWrite = true;
        try
        {
            var s = _settings.Settings;
            SpeedMultiplier = SpeedMapping.SnapMultiplier(s.SpeedMultiplier);
            Volume = Math.Clamp(s.Volume, 0, 100);
            VoiceName = ResolveVoiceName(s.VoiceId);
            // VoiceName is set before SelectedVoice here, the reverse of the external-change path;
            // both run under the guard, so the voice handler returns early and leaves VoiceName as
            // resolved from settings.
            SelectedVoice = MatchSavedVoice(s.VoiceId);
            // Compact size is read only at startup; later external changes do not resize the
            // player.
            IsCompact = s.MiniPlayerCompact;
            UpdateSpeedLabel();
        }
        finally
        {
            _suppressSettingsWrite = false;
        }
    }

    /// <summary>
    /// Searches the controller's list rather than Voices, so a saved id not in the gallery is shown
    /// as the raw id instead of a blank name.
    /// </summary>
    private string ResolveVoiceName(string? voiceId)
    {
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            return "Default voice";
        }

        foreach (var v in _controller.GetVoices())
        {
            if (string.Equals(v.Id, voiceId, StringComparison.OrdinalIgnoreCase))
            {
                return v.DisplayName;
            }
        }

        return voiceId;
    }

    private void UpdateSpeedLabel()
    {
        var wpm = SpeedMapping.ApproxWordsPerMinute(SpeedMultiplier);
        // For example, a 1.5 multiplier renders as "1.5×  ~N wpm", with N from SpeedMapping.
        SpeedLabel = $"{SpeedMultiplier:0.0}×  ~{wpm} wpm";
    }

    private void OnStateChanged(object? sender, PlaybackState newState)
    {
        ApplyState(newState);
    }

    private void ApplyState(PlaybackState newState)
    {
        State = newState;
        IsPlaying = newState == PlaybackState.Speaking;
        IsPaused = newState == PlaybackState.Paused;

        // Progress resets only on Idle; pausing keeps the bar where it stopped.
        if (newState == PlaybackState.Idle)
        {
            Progress = 0;
        }
    }

    private void OnProgressChanged(object? sender, double value)
    {
        // Controller values outside 0..1 are clamped so the bar never over- or under-fills.
        Progress = Math.Clamp(value, 0.0, 1.0);
    }

    // --- Core transport -----------------------------------------------------

    [RelayCommand]
    private void PlayPause()
    {
        // The branch reads the controller's state, not the bound State, so it does not depend on
        // the last event having been applied.
        if (_controller.State == PlaybackState.Idle)
        {
            // Nothing playing — kick off a full-selection read.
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
    private void ReRead() => _controller.ReRead();

    // --- Quick actions -----------------------------------------------------

    [RelayCommand]
    private void OpenSettings() => _nav.ShowSettings();

    [RelayCommand]
    private void ToggleReader() => _nav.ToggleReaderPanel();

    [RelayCommand]
    private void Expand() => _nav.ExpandPlayer();

    /// <summary>Toggles between the full and the compact size.</summary>
    [RelayCommand]
    private void ToggleCompact() => IsCompact = !IsCompact;

    [RelayCommand]
    private void Close() => _nav.HidePlayer();

    // --- Change handlers for settings controls -----------------------------

    partial void OnSelectedVoiceChanged(VoiceDescriptor? value)
    {
        // A null selection only happens when the gallery is empty, and it is not saved, so the
        // stored voice id survives.
        if (_suppressSettingsWrite || value is null) return;
        VoiceName = value.DisplayName;
        _settings.Update(s => s.VoiceId = value.Id);
        // Settings are written first so the controller reads the new value when refreshing.
        _controller.RefreshParametersFromSettings();
    }

    partial void OnSpeedMultiplierChanged(double value)
    {
        // Snap to the nearest preset. The re-assignment re-enters with the
        // snapped value, which then passes the tolerance check.
        var snapped = SpeedMapping.SnapMultiplier(value);
        // The tolerance stops a floating-point difference from causing endless re-assignment; only
        // a real change to the snapped preset re-enters.
        if (Math.Abs(snapped - value) > 1e-6)
        {
            SpeedMultiplier = snapped;
            return;
        }
        UpdateSpeedLabel();
        // The label is updated even while suppressed, so seeded values still render correctly.
        if (_suppressSettingsWrite) return;
        _settings.Update(s => s.SpeedMultiplier = snapped);
        _controller.RefreshParametersFromSettings();
    }

    partial void OnVolumeChanged(int value)
    {
        var clamped = Math.Clamp(value, 0, 100);
        if (clamped != value)
        {
            // The out-of-range value is never saved; only the second, clamped pass reaches
            // Settings.
            Volume = clamped;   // re-enters with the clamped value
            return;
        }
        if (_suppressSettingsWrite) return;
        _settings.Update(s => s.Volume = clamped);
        _controller.RefreshParametersFromSettings();
    }

    partial void OnIsCompactChanged(bool value)
    {
        if (_suppressSettingsWrite) return;
        // Compact size is only saved; no controller refresh is needed because it does not affect
        // speech.
        _settings.Update(s => s.MiniPlayerCompact = value);
    }
}

/*
 * Presents the stored application settings as bindable properties and writes each edited setting
 * back through the settings service. LoadFromSettings copies the stored values in while
 * _suppressPersist is set, so the generated change hooks skip persisting. After that, each change
 * runs its hook, which clamps or snaps the value and persists it; for voice, speed, volume and
 * pause scale it also asks the speech controller to reload its parameters. Hotkey edits go through
 * SetHotkey, which checks for clashes, registers with the hotkey service and only then stores the
 * spec. A subscription to the settings service's Changed event reloads speed and volume, and
 * Cleanup removes it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorreTix.ViewModels;

/// <summary>
/// Backs the Settings window & settings tab. Changes are written straight to SettingsService
/// and propagated to the speech controller. Keeps itself in sync if settings are changed elsewhere (e.g. the tray menu
/// or the global Reset).
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly IStartupService _startup;
    private readonly IGlobalHotkeyService _hotkeys;
    private readonly ISpeechController _controller;
    private readonly INavigationService _nav;
    /// <summary>
    /// Optional; when null, the update check reports that checks are unavailable, and the
    /// constructor starts no background check.
    /// </summary>
    private readonly IUpdateService? _updates;

    /// <summary>True while loading from settings, so the property-changed hooks don't bounce back.</summary>
    private bool _suppressPersist;

    /// <summary>Whether the neural "Natural" engine (Kokoro) is installed — drives enabling of the Natural voice option.</summary>
    public bool NeuralInstalled => KokoroModel.IsInstalled();

    /// <summary>
    /// Each field generates an observable property plus an On...Changed partial hook, implemented
    /// below, that persists the new value unless _suppressPersist is set.
    /// </summary>
    [ObservableProperty] private VoiceDescriptor? selectedVoice;
    [ObservableProperty] private double speedMultiplier;
    [ObservableProperty] private string speedReadout = string.Empty;   // e.g. "1.2×  ·  ~200 wpm"
    [ObservableProperty] private int volume;
    [ObservableProperty] private double pauseScale;
    [ObservableProperty] private string pauseReadout = string.Empty;   // e.g. "1.2×  ·  natural"
    [ObservableProperty] private bool neuralTrimOnset;
    [ObservableProperty] private HotkeyPlayingBehavior hotkeyWhilePlaying;
    [ObservableProperty] private CaptureMethod captureMethod;
    [ObservableProperty] private bool fallbackToClipboardContent;
    [ObservableProperty] private bool autoHideMiniPlayer;
    [ObservableProperty] private int autoHideDelaySeconds;
    [ObservableProperty] private bool normalizeWhitespace;
    [ObservableProperty] private bool shortenUrls;
    [ObservableProperty] private bool expandAbbreviations;
    [ObservableProperty] private bool useGpuForNeural;
    [ObservableProperty] private ThemeMode theme;
    [ObservableProperty] private bool readerPanelEnabled;
    [ObservableProperty] private bool neuralWordHighlight;
    [ObservableProperty] private bool startWithWindows;

    // ---- About: version display + update check ----
    [ObservableProperty] private string updateStatus = "Checking for updates…";
    /// <summary>
    /// Set for the duration of CheckForUpdates so the view can show progress while a check runs.
    /// </summary>
    [ObservableProperty] private bool isCheckingForUpdate;

    /// <summary>"Check for updates" button.</summary>
    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // Without an update service the status is set at once and no busy flag is raised.
        if (_updates == null) { UpdateStatus = "Update checks are unavailable."; return; }
        IsCheckingForUpdate = true;
        UpdateStatus = "Checking for updates…";
        try
        {
            // A null result means no newer version. ConfigureAwait(true) resumes on the captured
            // context, so the status and busy properties are set on the thread that started the
            // check.
            var info = await _updates.CheckAsync(true).ConfigureAwait(true);
            UpdateStatus = info is null
                ? "You're on the latest version (" + AppInfo.Version + ")."
                : $"Update available: {info.Version} — it will install when you exit DorreTix (or now, from the tray menu).";
        }
        catch
        {
            // Any failure in the check becomes a status message instead of escaping the command.
            UpdateStatus = "Couldn't check for updates right now.";
        }
        finally { IsCheckingForUpdate = false; }
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        // UseShellExecute hands the address to the system's default handler. Any failure to launch
        // is swallowed.
        try { Process.Start(new ProcessStartInfo("https://dorretix.example") { UseShellExecute = true }); } catch { }
    }

    [RelayCommand]
    private void OpenVoiceLibrary() => _nav.ShowVoiceLibrary();

    /// <summary>Restore speed, volume and pause length to their defaults.</summary>
    [RelayCommand]
    private void ResetToDefaults()
    {
        // A fresh AppSettings carries the default values. They are assigned without
        // _suppressPersist, so each property hook persists them and refreshes the speech
        // controller, applying the same snap and clamp as loading.
        var d = new AppSettings();
        SpeedMultiplier = SpeedMapping.SnapMultiplier(d.SpeedMultiplier);
        Volume = d.Volume;
        PauseScale = Math.Clamp(d.NeuralPauseScale, 0.3, 2.0);
    }

    public SettingsViewModel(ISettingsService settings, IStartupService startup, IGlobalHotkeyService hotkeys,
                             ISpeechController controller, INavigationService nav, IUpdateService? updates = null)
    {
        _settings = settings;
        _startup = startup;
        _hotkeys = hotkeys;
        _controller = controller;
        _nav = nav;
        _updates = updates;
        // Values are loaded before subscribing to Changed, so the initial load cannot be
        // interrupted by the external reload handler.
        LoadFromSettings();
        _settings.Changed += OnExternalSettingsChanged;
        // The async method runs synchronously only until its first await, so the constructor
        // returns while the check continues. UpdateStatus starts as "Checking for updates…" for
        // that period.
        if (_updates != null) CheckForUpdates();   // background check on open
    }

    // ---- App identity / about ---------------------------------------------------------------------------
    public string AppName => "DorreTix";
    public string AppTagline => "Highlight text anywhere, press a hotkey, hear it read aloud.";
    public string AppVersionLabel => "Version " + AppInfo.Version;
    public string Website => "https://dorretix.example";
    public string WebsiteDisplay => "DorreTix.example";
    public string AuthorLine => "by Jordan Ellis";
    public string Copyright => "© Jordan Ellis · DorreTix.example";

    /// <summary>
    /// Refilled from the speech controller on every LoadFromSettings, so bound lists see the clear
    /// and re-add.
    /// </summary>
    public ObservableCollection<VoiceDescriptor> Voices { get; } = new();
    /// <summary>
    /// Fixed option lists for combo boxes; the array order is the display order.
    /// </summary>
    public IReadOnlyList<ThemeMode> ThemeOptions { get; } = new[] { ThemeMode.System, ThemeMode.Light, ThemeMode.Dark };
    public IReadOnlyList<CaptureMethod> CaptureMethodOptions { get; } = new[] { CaptureMethod.Clipboard, CaptureMethod.UiAutomation };
    public IReadOnlyList<HotkeyPlayingBehavior> HotkeyWhilePlayingOptions { get; } = new[] { HotkeyPlayingBehavior.TogglePause, HotkeyPlayingBehavior.ReadNewSelection };

    [ObservableProperty] private string readSelectionHotkeyText = string.Empty;
    [ObservableProperty] private string stopHotkeyText = string.Empty;
    [ObservableProperty] private string pauseResumeHotkeyText = string.Empty;
    [ObservableProperty] private string readClipboardHotkeyText = string.Empty;
    [ObservableProperty] private string hotkeyError = string.Empty;

    [RelayCommand]
    private void ClearHotkey(string? idText)
    {
        // The command parameter arrives as text. A value that does not parse as an int is ignored,
        // so nothing is cleared.
        if (int.TryParse(idText, out var id)) SetHotkey(id, HotkeySpec.Empty);
    }

    private void LoadFromSettings()
    {
        // Every assignment below triggers its change hook. The flag makes those hooks skip
        // persisting, so loading does not write the same values straight back.
        _suppressPersist = true;
        try
        {
            var s = _settings.Settings;
            Voices.Clear();
            foreach (var v in _controller.GetVoices()) Voices.Add(v);
            VoiceDescriptor? match = null;
            // Voice ids are matched case-insensitively. If none matches, SelectedVoice becomes
            // null, and OnSelectedVoiceChanged ignores null, so the stored id is left unchanged.
            foreach (var v in Voices)
                if (string.Equals(v.Id, s.VoiceId, StringComparison.OrdinalIgnoreCase)) { match = v; break; }
            SelectedVoice = match;
            SpeedMultiplier = SpeedMapping.SnapMultiplier(s.SpeedMultiplier);
            UpdateSpeedReadout();
            Volume = s.Volume;
            PauseScale = Math.Clamp(s.NeuralPauseScale, 0.3, 2.0);
            UpdatePauseReadout();
            NeuralTrimOnset = s.NeuralTrimOnset;
            HotkeyWhilePlaying = s.HotkeyWhilePlaying;
            CaptureMethod = s.CaptureMethod;
            FallbackToClipboardContent = s.FallbackToClipboardContent;
            AutoHideMiniPlayer = s.AutoHideMiniPlayer;
            AutoHideDelaySeconds = s.AutoHideDelaySeconds;
            NormalizeWhitespace = s.NormalizeWhitespace;
            ShortenUrls = s.ShortenUrls;
            ExpandAbbreviations = s.ExpandAbbreviations;
            Theme = s.Theme;
            ReaderPanelEnabled = s.ReaderPanelEnabled;
            NeuralWordHighlight = s.NeuralWordHighlight;
            UseGpuForNeural = s.UseGpuForNeural;
            // Read from the startup service rather than from the stored setting, so the checkbox
            // shows the actual state.
            StartWithWindows = _startup.IsEnabled();
            RefreshHotkeyText();
        }
        finally { _suppressPersist = false; }
    }

    /// <summary>
    /// Always reads the stored specs, so after a failed SetHotkey the text still shows the previous
    /// assignment.
    /// </summary>
    private void RefreshHotkeyText()
    {
        var s = _settings.Settings;
        ReadSelectionHotkeyText = s.ReadSelectionHotkey.Describe();
        StopHotkeyText = s.StopHotkey.Describe();
        PauseResumeHotkeyText = s.PauseResumeHotkey.Describe();
        ReadClipboardHotkeyText = s.ReadClipboardHotkey.Describe();
    }

    private void UpdateSpeedReadout()
    {
        var wpm = SpeedMapping.ApproxWordsPerMinute(SpeedMultiplier);
        // Format "0.0#" keeps one to two decimals: a multiplier of 1.0 shows as "1.0" and 1.25 as
        // "1.25".
        SpeedReadout = $"{SpeedMultiplier:0.0#}×  ·  ~{wpm} wpm";
    }

    private void UpdatePauseReadout()
    {
        // Thresholds are strict. For example, 0.8 gives "snappier", 0.9 and 1.2 both give
        // "natural", and 1.3 gives "longer".
        var word = PauseScale < 0.85 ? "snappier" : PauseScale > 1.2 ? "longer" : "natural";
        PauseReadout = $"{PauseScale:0.0}×  ·  {word}";
    }

    /// <summary>
    /// Assign (or clear, with <see cref="HotkeySpec.Empty"/>) one of the global hotkeys. <paramref name="id"/>: 1 = read
    /// selection, 2 = stop, 3 = pause/resume, 4 = read clipboard. Persists the spec on success and re-registers live;
    /// surfaces an error string when registration fails or the spec collides with another assignment.
    /// </summary>
    public void SetHotkey(int id, HotkeySpec spec)
    {
        // Clearing skips the conflict check. It unregisters, then stores the empty spec and clears
        // any earlier error.
        if (spec.IsEmpty)
        {
            _hotkeys.Unregister(id);
            PersistHotkey(id, HotkeySpec.Empty);
            HotkeyError = string.Empty;
            RefreshHotkeyText();
            return;
        }

        // Checked before registering, so a clash with another of this app's own hotkeys never
        // reaches the hotkey service. For example, assigning a combination already stored for Stop
        // to read selection produces an error naming "Stop".
        if (TryFindConflict(id, spec, out var conflictName))
        {
            HotkeyError = $"{spec.Describe()} is already used by \"{conflictName}\".";
            return;
        }

        var result = _hotkeys.Register(id, spec);
        // On failure the spec is neither stored nor shown. The service's own error text takes
        // priority over the generic message.
        if (!result.Success)
        {
            HotkeyError = result.Error ?? $"Could not register {spec.Describe()} (it may be in use by another app).";
            return;
        }

        // The spec is stored only after registration succeeds, so settings set through this method
        // hold only combinations that registered.
        PersistHotkey(id, spec);
        HotkeyError = string.Empty;
        RefreshHotkeyText();
    }

    private void PersistHotkey(int id, HotkeySpec spec) => _settings.Update(s =>
    {
        // An id outside the four HotkeyIds values matches no case, so nothing is stored.
        switch (id)
        {
            case HotkeyIds.ReadSelection: s.ReadSelectionHotkey = spec; break;
            case HotkeyIds.Stop: s.StopHotkey = spec; break;
            case HotkeyIds.PauseResume: s.PauseResumeHotkey = spec; break;
            case HotkeyIds.ReadClipboard: s.ReadClipboardHotkey = spec; break;
        }
    });

    private bool TryFindConflict(int id, HotkeySpec spec, out string name)
    {
        var s = _settings.Settings;
        (int Id, HotkeySpec Spec, string Name)[] all =
        {
            (HotkeyIds.ReadSelection, s.ReadSelectionHotkey, "Read selection"),
            (HotkeyIds.Stop, s.StopHotkey, "Stop"),
            (HotkeyIds.PauseResume, s.PauseResumeHotkey, "Pause / resume"),
            (HotkeyIds.ReadClipboard, s.ReadClipboardHotkey, "Read clipboard"),
        };
        foreach (var entry in all)
        {
            // The hotkey's own slot and empty slots are skipped. Reassigning the same combination
            // to the same action is therefore not a conflict, and cleared slots never match.
            if (entry.Id == id || entry.Spec.IsEmpty) continue;
            if (entry.Spec.SameAs(spec)) { name = entry.Name; return true; }
        }
        name = string.Empty;
        return false;
    }

    /// <summary>
    /// Removes the handler so the settings service no longer calls into or holds this instance.
    /// Call it when the view model is discarded.
    /// </summary>
    public void Cleanup() => _settings.Changed -= OnExternalSettingsChanged;

    // ---- Property change hooks: persist + apply ----

    partial void OnSelectedVoiceChanged(VoiceDescriptor? value)
    {
        // Null is ignored, so an unmatched voice during loading or a cleared selection leaves the
        // stored voice id untouched.
        if (_suppressPersist || value is null) return;
        _settings.Update(s => s.VoiceId = value.Id);
        _controller.RefreshParametersFromSettings();
    }

    partial void OnSpeedMultiplierChanged(double value)
    {
        // Snap to the slider's steps. Setting the snapped value re-fires this hook, which then persists it.
        double snapped = SpeedMapping.SnapMultiplier(value);
        // The tolerance absorbs floating-point noise, so a value already on a step passes straight
        // through.
        if (Math.Abs(snapped - value) > 0.0001) { SpeedMultiplier = snapped; return; }
        UpdateSpeedReadout();
        if (_suppressPersist) return;
        _settings.Update(s => s.SpeedMultiplier = snapped);
        _controller.RefreshParametersFromSettings();
    }

    partial void OnVolumeChanged(int value)
    {
        var v = Math.Clamp(value, 0, 100);
        // Out-of-range input is rewritten and the hook re-fires with the clamped value, which is
        // then persisted. For example, 150 becomes 100 and -5 becomes 0.
        if (v != value) { Volume = v; return; }
        if (_suppressPersist) return;
        _settings.Update(s => s.Volume = v);
        _controller.RefreshParametersFromSettings();
    }

    partial void OnPauseScaleChanged(double value)
    {
        // The value is rounded to one decimal, then clamped. For example, 0.87 becomes 0.9 and the
        // hook re-fires to persist 0.9; 2.5 becomes 2.0; 0.1 becomes 0.3.
        var v = Math.Clamp(Math.Round(value, 1), 0.3, 2.0);
        if (Math.Abs(v - value) > 0.0001) { PauseScale = v; return; }   // re-entrancy guard
        UpdatePauseReadout();
        if (_suppressPersist) return;
        _settings.Update(s => s.NeuralPauseScale = v);
        _controller.RefreshParametersFromSettings();
    }

    /// <summary>
    /// This hook and those below only persist and do not refresh the speech controller.
    /// </summary>
    partial void OnNeuralTrimOnsetChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.NeuralTrimOnset = value);
    }

    partial void OnHotkeyWhilePlayingChanged(HotkeyPlayingBehavior value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.HotkeyWhilePlaying = value);
    }

    partial void OnCaptureMethodChanged(CaptureMethod value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.CaptureMethod = value);
    }

    partial void OnFallbackToClipboardContentChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.FallbackToClipboardContent = value);
    }

    partial void OnAutoHideMiniPlayerChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.AutoHideMiniPlayer = value);
    }

    partial void OnAutoHideDelaySecondsChanged(int value)
    {
        // The delay is kept between 1 and 120 seconds. For example, 0 is rewritten to 1 and then
        // persisted on the re-fired hook.
        var v = Math.Clamp(value, 1, 120);
        if (v != value) { AutoHideDelaySeconds = v; return; }
        if (_suppressPersist) return;
        _settings.Update(s => s.AutoHideDelaySeconds = v);
    }

    partial void OnNormalizeWhitespaceChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.NormalizeWhitespace = value);
    }

    partial void OnShortenUrlsChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.ShortenUrls = value);
    }

    partial void OnExpandAbbreviationsChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.ExpandAbbreviations = value);
    }

    partial void OnUseGpuForNeuralChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.UseGpuForNeural = value);
    }

    partial void OnThemeChanged(ThemeMode value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.Theme = value);
    }

    partial void OnReaderPanelEnabledChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.ReaderPanelEnabled = value);
    }

    partial void OnNeuralWordHighlightChanged(bool value)
    {
        if (_suppressPersist) return;
        _settings.Update(s => s.NeuralWordHighlight = value);
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_suppressPersist) return;
        // The startup service is written first, then read back, so the stored setting records what
        // actually took effect rather than what was requested.
        _startup.SetEnabled(value);
        var actual = _startup.IsEnabled();
        _settings.Update(s => s.StartWithWindows = actual);
        // Reflect the truly-applied value even if the registry write was disallowed (e.g. policy).
        if (actual != value) { _suppressPersist = true; try { StartWithWindows = actual; } finally { _suppressPersist = false; } }
    }

    /// <summary>
    /// Only speed and volume are reloaded here. Other bindings keep their current values until the
    /// next full LoadFromSettings.
    /// </summary>
    private void OnExternalSettingsChanged(object? sender, EventArgs e)
    {
        // Settings were changed elsewhere (tray menu, global Reset). Reload a few bindings without disturbing edit state.
        _suppressPersist = true;
        try
        {
            var s = _settings.Settings;
            SpeedMultiplier = SpeedMapping.SnapMultiplier(s.SpeedMultiplier);
            UpdateSpeedReadout();
            Volume = s.Volume;
        }
        finally { _suppressPersist = false; }
    }
}

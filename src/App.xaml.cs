/*
 * Runs the app as one resident tray instance. A named mutex decides which process owns the app,
 * and a second launch only signals a named event so the running copy shows its player, then quits.
 * Startup builds the logger, settings, a composite speech engine, the controller, hotkeys,
 * navigation, theme, updates and tray, then registers hotkeys and shows the player. Controller
 * state and settings changes drive the reader panel and an auto-hide timer. Exit stops the wait
 * thread, may apply a staged update, and unhooks and disposes services before releasing the mutex.
 */
using DorreTix.Capture;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using DorreTix.Tray;
using DorreTix.UI;
using System.Windows;

namespace DorreTix;

public partial class App : Application
{
    /// <summary>
    /// Held from startup to exit by the owning process; whether this process created it decides
    /// whether startup continues.
    /// </summary>
    private Mutex? _instanceMutex;
    /// <summary>
    /// Set only after this process created the mutex; OnExit does the release and disposal work
    /// only when it is true.
    /// </summary>
    private bool _ownsInstance;
    /// <summary>
    /// Auto-reset, so each Set wakes one wait and is then consumed.
    /// </summary>
    private EventWaitHandle? _showUiEvent;
    private Thread? _showUiThread;
    /// <summary>
    /// Written on the UI thread in OnExit and read by the wait thread, hence volatile.
    /// </summary>
    private volatile bool _shuttingDown;
    /// <summary>
    /// Last seen reader-panel flag, so OnSettingsChanged reacts only when that flag flips.
    /// </summary>
    private bool _lastReaderPanelEnabled;
    /// <summary>
    /// Created on the first Idle state and reused afterwards.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _autoHideTimer;

    private FileLogger? _logger;
    private SettingsService? _settings;
    private SpeechController? _controller;
    private GlobalHotkeyService? _hotkeys;
    private TrayIconHost? _trayHost;
    private NavigationService? _nav;
    private ThemeManager? _theme;
    private UpdateService? _updates;
    private IReaderActions? _readerActions;
    /// <summary>
    /// Describes the combination actually bound, which may be a saved fallback or the none message.
    /// </summary>
    public string BoundReadSelectionHotkey { get; private set; } = "(none)";

    /// <summary>
    /// Tried in this order when the configured read-selection combination is empty or cannot be
    /// registered.
    /// </summary>
    private static readonly HotkeySpec[] ReadSelectionFallbacks =
    {
        new() { Modifiers = 0x0001 | 0x0002, Key = 0x20 },
        new() { Modifiers = 0x0002 | 0x0004, Key = 0x52 },
        new() { Modifiers = 0x0001 | 0x0002, Key = 0x52 },
        new() { Modifiers = 0x0002 | 0x0004, Key = 0x51 },
        new() { Modifiers = 0x0001 | 0x0002, Key = 0x49 },
    };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Opened or created before the mutex check, so a second launch can signal the running
        // instance.
        _showUiEvent = new EventWaitHandle(false, EventResetMode.AutoReset, AppInfo.ShowUiEventName);
        // createdNew is false when another process already made the mutex, and this copy then
        // exits.
        _instanceMutex = new Mutex(true, AppInfo.SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            // A failed signal is ignored; this copy shuts down either way.
            try { _showUiEvent.Set(); } catch { }
            Shutdown();
            return;
        }
        _ownsInstance = true;
        // A background thread, so it cannot keep the process alive.
        _showUiThread = new Thread(ShowUiWaitLoop) { IsBackground = true, Name = "DorreTix.ShowUiWait" };
        _showUiThread.Start();

        var splash = new SplashWindow();
        splash.Show();

        _logger = new FileLogger();
        _logger.Info($"DorreTix {AppInfo.Version} starting.");

        _settings = new SettingsService(_logger);
        var startup = new StartupService(_logger);

        var preprocessor = new TextPreprocessor();
        SapiTtsEngine sapi = new(_logger);
        SherpaOnnxTtsEngine kokoro = new(_logger, Dispatcher, _settings);
        // The controller sees both engines through this one composite engine.
        CompositeTtsEngine engine = new(new ITtsEngine[] { sapi, kokoro }, _logger);
        _controller = new SpeechController(engine, preprocessor, _settings, _logger, Dispatcher);
        // Prewarm runs only when the saved voice belongs to the Kokoro model.
        if (KokoroModel.IsKokoroVoice(_settings.Settings.VoiceId)) kokoro.Prewarm();
        // The same object serves hotkeys, navigation and the tray.
        AppActions actions = new(new SelectionCapture(_logger), _controller, _settings, _logger);
        _readerActions = actions;
        _hotkeys = new GlobalHotkeyService(_logger);
        _hotkeys.HotkeyPressed += OnHotkeyPressed;

        VoiceCatalogService voiceCatalog = new(_logger);
        VoiceAcquisitionService voiceAcquisition = new(_logger);
        _nav = new NavigationService(_controller, actions, _settings, startup, _hotkeys, voiceCatalog, voiceAcquisition, _logger);

        _theme = new ThemeManager(_settings);
        _theme.Apply();

        // Apply the themed title bar to every window once it loads.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => TitleBarTheme.Apply(s as Window)));

        _updates = new UpdateService(_logger, Dispatcher);
        _updates.UpdateReady += OnUpdateReady;
        _nav.Updates = _updates;
        // Background update checks start only when auto-update is on.
        if (_settings.Settings.AutoUpdate) _updates.Start();

        // The callback reads _trayHost when called, since the host is created on the next line.
        TrayViewModel trayVm = new(actions, _nav, _settings, _updates, (title, message) => _trayHost?.ShowNotification(title, message));
        _trayHost = new TrayIconHost(trayVm);

        RegisterHotkeys();
        _nav.ShowPlayer();

        // Snapshot taken before subscribing, so the first change is compared against the startup
        // value.
        _lastReaderPanelEnabled = _settings.Settings.ReaderPanelEnabled;
        _controller.StateChanged += OnControllerStateChanged;
        _settings.Changed += OnSettingsChanged;

        _logger.Info("Startup complete; resident in tray.");
    }

    private void OnUpdateReady(object? sender, UpdateInfo info) =>
        _trayHost?.ShowNotification($"DorreTix {info.Version} is ready", "It will install automatically when you exit. Right-click the tray icon and choose “Check for updates” to update now.");

    private void OnControllerStateChanged(object? sender, PlaybackState state)
    {
        if (_nav is null || _settings is null) return;
        // The panel is shown without activation, so speech starting does not take focus.
        if (state == PlaybackState.Speaking && _settings.Settings.ReaderPanelEnabled)
        {
            _nav.ShowReaderPanel(activate: false);
        }

        // Everything below applies only with auto-hide on.
        if (!_settings.Settings.AutoHideMiniPlayer) return;
        if (state == PlaybackState.Speaking)
        {
            // Speech starting again cancels a pending hide. The players are no-activate windows,
            // so showing one does not steal focus either.
            _autoHideTimer?.Stop();
            _nav.ShowPlayer();
        }
        else if (state == PlaybackState.Idle)
        {
            if (_autoHideTimer is null)
            {
                _autoHideTimer = new System.Windows.Threading.DispatcherTimer();
                _autoHideTimer.Tick += (_, _) =>
                {
                    // Stopping in the tick makes each Idle hide the player once.
                    _autoHideTimer.Stop();
                    _nav?.HidePlayer();
                };
            }
            // The delay is read each time, so a change in Settings applies to the next hide.
            _autoHideTimer.Interval = TimeSpan.FromSeconds(_settings.Settings.AutoHideDelaySeconds);
            _autoHideTimer.Start();
        }
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        if (_nav is null || _settings is null) return;
        bool enabled = _settings.Settings.ReaderPanelEnabled;
        // Other settings changes leave the panel untouched.
        if (enabled == _lastReaderPanelEnabled) return;
        _lastReaderPanelEnabled = enabled;
        if (enabled)
        {
            // Here the panel is shown with activation, unlike the no-activate show during speech.
            _nav.ShowReaderPanel(activate: true);
        }
        else
        {
            _nav.HideReaderPanel();
        }
    }

    private void RegisterHotkeys()
    {
        if (_hotkeys is null || _settings is null) return;
        AppSettings s = _settings.Settings;

        // Only read-selection gets fallbacks; the other hotkeys log a failure and stay unbound.
        BoundReadSelectionHotkey = RegisterWithFallback(
            HotkeyIds.ReadSelection,
            s.ReadSelectionHotkey,
            ReadSelectionFallbacks,
            "Read selection",
            persist: spec => _settings.Update(x => x.ReadSelectionHotkey = spec));

        TryRegister(HotkeyIds.Stop, s.StopHotkey, "Stop");
        TryRegister(HotkeyIds.PauseResume, s.PauseResumeHotkey, "Pause/Resume");
        TryRegister(HotkeyIds.ReadClipboard, s.ReadClipboardHotkey, "Read clipboard");
    }

    private string RegisterWithFallback(int id, HotkeySpec preferred, HotkeySpec[] fallbacks, string label, Action<HotkeySpec> persist)
    {
        // An empty preferred combination goes straight to the fallbacks.
        if (!preferred.IsEmpty)
        {
            HotkeyRegistrationResult result = _hotkeys!.Register(id, preferred);
            if (result.Success)
            {
                _logger?.Info($"Hotkey '{label}' registered: {preferred.Describe()}");
                return preferred.Describe();
            }
            _logger?.Warn($"Hotkey '{label}' ({preferred.Describe()}) unavailable ({result.Error}); trying fallbacks.");
        }

        foreach (HotkeySpec fb in fallbacks)
        {
            // A fallback equal to the preferred one is skipped, since that combination was just
            // tried.
            if (fb.SameAs(preferred)) continue;
            HotkeyRegistrationResult r = _hotkeys!.Register(id, fb);
            if (r.Success)
            {
                // For example, if the preferred combination is taken and the first fallback
                // registers, that fallback is saved and its description returned.
                persist(fb);
                _logger?.Info($"Hotkey '{label}' fell back to {fb.Describe()} (preferred was in use).");
                return fb.Describe();
            }
        }
        _logger?.Warn($"Hotkey '{label}': no combination could be registered; set one in Settings → Hotkeys.");
        // Nothing is persisted when every combination fails.
        return "(none — set one in Settings)";
    }

    private void TryRegister(int id, HotkeySpec spec, string label)
    {
        // Register is called even for an empty spec; if that succeeds, nothing is logged.
        HotkeyRegistrationResult result = _hotkeys!.Register(id, spec);
        if (!result.Success)
        {
            _logger?.Warn($"Hotkey '{label}' ({spec.Describe()}) failed to register: {result.Error}");
        }
        else if (!spec.IsEmpty)
        {
            _logger?.Info($"Hotkey '{label}' registered: {spec.Describe()}");
        }
    }

    private void OnHotkeyPressed(object? sender, int id)
    {
        // Ids not listed here are ignored.
        switch (id)
        {
            // The reader actions hand the text to the controller and return, so the hotkey
            // handler never waits on reading.
            case HotkeyIds.ReadSelection: _readerActions?.ReadCurrentSelection(); break;
            case HotkeyIds.Stop: _readerActions?.Stop(); break;
            case HotkeyIds.PauseResume: _readerActions?.TogglePauseResume(); break;
            case HotkeyIds.ReadClipboard: _readerActions?.ReadClipboard(); break;
        }
    }

    private void ShowUiWaitLoop()
    {
        EventWaitHandle? evt = _showUiEvent;
        if (evt is null) return;
        while (!_shuttingDown)
        {
            try
            {
                // The half-second timeout lets the loop recheck _shuttingDown even when no signal
                // arrives.
                if (evt.WaitOne(500))
                {
                    // OnExit sets the flag before signalling, so this return ends the thread
                    // promptly.
                    if (_shuttingDown) return;
                    // The signal arrives on this background thread; BeginInvoke queues the show on
                    // the UI thread without waiting.
                    Dispatcher.BeginInvoke(() => _nav?.ShowPlayer());
                }
            }
            catch (ObjectDisposedException) { return; }
            catch { }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Set first, so the wait thread stops once woken.
        _shuttingDown = true;
        if (_ownsInstance)
        {
            // A staged update is applied without relaunch, and only while auto-update is still on.
            if (_updates?.IsUpdateStaged == true && _settings?.Settings.AutoUpdate == true)
            {
                try { _updates.ApplyStagedUpdate(relaunch: false); } catch { }
            }

            // Wakes the wait thread, then waits up to one second for it to finish.
            try { _showUiEvent?.Set(); } catch { }
            try { _showUiThread?.Join(1000); } catch { }

            // Each step has its own try, so one failure does not skip the rest.
            if (_settings is not null) { try { _settings.Changed -= OnSettingsChanged; } catch { } }
            if (_controller is not null) { try { _controller.StateChanged -= OnControllerStateChanged; } catch { } }
            try { _autoHideTimer?.Stop(); } catch { }
            try { _updates?.Dispose(); } catch { }
            try { _trayHost?.Dispose(); } catch { }
            try { _hotkeys?.Dispose(); } catch { }
            try { _controller?.Dispose(); } catch { }
            // Only the owner releases the mutex, before it is disposed below.
            try { _instanceMutex?.ReleaseMutex(); } catch { }
        }
        // Both owning and non-owning processes dispose their handles.
        try { _showUiEvent?.Dispose(); } catch { }
        try { _instanceMutex?.Dispose(); } catch { }
        _logger?.Info("DorreTix exited.");
        base.OnExit(e);
    }
}

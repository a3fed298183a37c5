/*
 * Creates each app window on first request, keeps at most one instance of each kind in a field,
 * and shows, hides or raises it on later calls. The expanded player, reader, settings, voice
 * library and quick text windows clear their field when closed, so the next request builds a fresh
 * window and view model; the mini player is only hidden and shown here. Whether the player opens
 * mini or expanded is read from and saved to the PlayerExpanded setting, so ShowPlayer reopens
 * whichever form was last chosen. Audio export synthesises on a worker thread and reports the
 * result on the UI thread.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DorreTix.Models;
using DorreTix.Speech;
using DorreTix.UI;
using DorreTix.ViewModels;
using Microsoft.Win32;

namespace DorreTix.Services;

/// <summary>Owns window lifecycle and single-instance-per-window rules, and routes UI requests to window/shutdown.</summary>
public sealed class NavigationService : INavigationService
{
    private readonly ISpeechController _controller;
    private readonly IReaderActions _actions;
    private readonly ISettingsService _settings;
    private readonly IStartupService _startup;
    private readonly IGlobalHotkeyService _hotkeys;
    private readonly IVoiceCatalogService _voiceCatalog;
    private readonly IVoiceAcquisitionService _voiceAcquire;
    private readonly ILogger _logger;
    /// <summary>
    /// Read only when the settings window is created, so it must be assigned before that first
    /// ShowSettings call for the view model to receive it.
    /// </summary>
    public IUpdateService? Updates { get; set; }

    /// <summary>
    /// One slot per window kind; null means the window has not been created yet or was closed
    /// since.
    /// </summary>
    private MiniPlayer? _mini;
    private ExpandedPlayer? _expanded;
    private ReaderPanel? _reader;
    private SettingsWindow? _settingsWin;
    private QuickTextWindow? _quick;
    private VoiceLibraryWindow? _voiceLibrary;

    /// <summary>Shows a window, restores it if minimized, and brings it to the foreground with focus.</summary>
    private static void Surface(Window w)
    {
        w.Show();
        if (w.WindowState == WindowState.Minimized)
        {
            w.WindowState = WindowState.Normal;
        }
        w.Activate();
        // Turning Topmost on and straight back off raises the window above others without leaving
        // it pinned on top.
        w.Topmost = true;
        w.Topmost = false;
        w.Focus();
    }

    public NavigationService(
        ISpeechController controller,
        IReaderActions actions,
        ISettingsService settings,
        IStartupService startup,
        IGlobalHotkeyService hotkeys,
        IVoiceCatalogService voiceCatalog,
        IVoiceAcquisitionService voiceAcquire,
        ILogger logger)
    {
        _controller = controller;
        _actions = actions;
        _settings = settings;
        _startup = startup;
        _hotkeys = hotkeys;
        _voiceCatalog = voiceCatalog;
        _voiceAcquire = voiceAcquire;
        _logger = logger;
    }

    /// <summary>
    /// Unlike Surface, this neither activates nor focuses the window and leaves it topmost, so the
    /// player floats over other apps without taking keyboard focus. Topmost is cleared first so the
    /// final assignment always sets it to true.
    /// </summary>
    private static void BringToFront(Window w)
    {
        w.Show();
        if (w.WindowState == WindowState.Minimized)
        {
            w.WindowState = WindowState.Normal;
        }

        w.Topmost = false;
        w.Topmost = true;
    }

    public void ShowMiniPlayer()
    {
        EnsureMini();
        BringToFront(_mini!);
    }

    public void HideMiniPlayer() => _mini?.Hide();

    public void HidePlayer()
    {
        _mini?.Hide();
        _expanded?.Hide();
    }

    public void ToggleMiniPlayer()
    {
        // Either player form counts as visible; when neither is visible, ShowPlayer picks the form
        // stored in settings.
        if (_mini?.IsVisible == true || _expanded?.IsVisible == true)
        {
            HidePlayer();
        }
        else
        {
            ShowPlayer();
        }
    }

    private void EnsureMini()
    {
        if (_mini is not null)
        {
            return;
        }

        // The view model gets this service so that its commands can navigate, for example to
        // expand the player.
        var vm = new MiniPlayerViewModel(_controller, _actions, _settings, this);
        _mini = new MiniPlayer(vm, _settings);
    }

    public void ShowPlayer()
    {
        if (_settings.Settings.PlayerExpanded)
        {
            ShowExpanded();
        }
        else
        {
            ShowMiniPlayer();
        }
    }

    public void ExpandPlayer()
    {
        // The flag is saved through Update before the windows swap, so a later ShowPlayer or a
        // restart reopens the expanded form.
        _settings.Update(s => s.PlayerExpanded = true);
        _mini?.Hide();
        ShowExpanded();
    }

    public void CollapsePlayer()
    {
        _settings.Update(s => s.PlayerExpanded = false);
        _expanded?.Hide();
        ShowMiniPlayer();
    }

    private void ShowExpanded()
    {
        EnsureExpanded();
        BringToFront(_expanded!);
    }

    private void EnsureExpanded()
    {
        if (_expanded is not null)
        {
            return;
        }

        var vm = new ExpandedPlayerViewModel(_controller, _actions, _settings, this);
        _expanded = new ExpandedPlayer(vm, _settings);
        // Clearing the field on close makes EnsureExpanded build a new window next time instead of
        // reusing the closed one.
        _expanded.Closed += (_, _) => _expanded = null;
    }

    public void ShowReaderPanel(bool activate = true)
    {
        EnsureReader();
        if (activate)
        {
            // Foreground + focus so the global hotkeys (and in-panel shortcuts) are responsive
            // the moment it opens, without an extra click.
            Surface(_reader!);
        }
        else
        {
            // Shown without activation, so focus stays in whichever window the user is working in.
            _reader!.Show();
        }
    }

    public void HideReaderPanel() => _reader?.Hide();

    public void ToggleReaderPanel()
    {
        if (_reader?.IsVisible == true)
        {
            _reader.Hide();
        }
        else
        {
            ShowReaderPanel(activate: true);
        }
    }

    private void EnsureReader()
    {
        if (_reader is not null)
        {
            return;
        }

        var vm = new ReaderPanelViewModel(_controller, _settings);
        _reader = new ReaderPanel(vm);
        _reader.Closed += (_, _) => _reader = null;
    }

    public void ShowSettings()
    {
        if (_settingsWin is null)
        {
            var vm = new SettingsViewModel(_settings, _startup, _hotkeys, _controller, this, Updates);
            _settingsWin = new SettingsWindow(vm);
            _settingsWin.Closed += (_, _) =>
            {
                // Cleanup runs before the field is cleared, and a reopened window gets a new view
                // model built with the current Updates value.
                vm.Cleanup();
                _settingsWin = null;
            };
        }

        Surface(_settingsWin);
    }

    public void ShowVoiceLibrary()
    {
        if (_voiceLibrary is null)
        {
            var vm = new VoiceLibraryViewModel(_voiceCatalog, _controller, _voiceAcquire);
            _voiceLibrary = new VoiceLibraryWindow(vm);
            _voiceLibrary.Closed += (_, _) =>
            {
                // Closing the voice library stops whatever the speech controller is playing.
                _controller.Stop();
                _voiceLibrary = null;
            };
        }

        Surface(_voiceLibrary);
    }

    public void ShowQuickText()
    {
        if (_quick is null)
        {
            _quick = new QuickTextWindow(_actions);
            _quick.Closed += (_, _) => _quick = null;
        }

        Surface(_quick);
    }

    public void ExportReadingAudio()
    {
        // With no current text there is nothing to export, so the user is told and no save dialog
        // appears.
        if (string.IsNullOrWhiteSpace(_controller.CurrentText))
        {
            MessageBox.Show("Read or load some text first, then export it as audio.",
                "DorreTix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save reading as audio",
            Filter = "MP3 audio (*.mp3)|*.mp3|WAV audio (*.wav)|*.wav",
            DefaultExt = ".mp3",
            FileName = "DorreTix reading",
            AddExtension = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var path = dialog.FileName;
        // The file name alone decides the format: only a name ending in .wav, in any case, selects
        // WAV, and every other name goes through the MP3 export.
        var isWav = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);

        // Synthesis can take a moment for long passages, so do it off the UI thread.
        Task.Run(() =>
        {
            // The task is not awaited, so this method returns as soon as the dialog closes;
            // exceptions are captured here so they never escape the worker thread.
            string? error = null;
            try
            {
                if (isWav)
                {
                    _controller.ExportCurrentToWav(path);
                }
                else
                {
                    _controller.ExportCurrentToMp3(path);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error("Audio export failed.", ex);
            }

            // Message boxes have to be shown on the UI thread, so the result is posted through the
            // dispatcher, and without an Application nothing is shown. Success needs both no
            // exception and the file actually present at the chosen path.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (error is null && File.Exists(path))
                {
                    MessageBox.Show("Saved:\n" + path, "DorreTix",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Sorry, the audio export failed. See the log for details.",
                        "DorreTix", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        });
    }

    public void ExitApplication()
    {
        _logger.Info("Exit requested from UI.");
        Application.Current?.Shutdown();
    }
}

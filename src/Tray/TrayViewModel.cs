/*
 * Backs the tray menu. Each [RelayCommand] method becomes a generated command that forwards to the
 * reader actions or the navigation service. The update command either installs an already staged
 * update and exits, or checks for an update with auto-download and reports the result through the
 * optional notifier.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreTix.Models;
using DorreTix.Services;

namespace DorreTix.Tray;

public partial class TrayViewModel : ObservableObject
{
    private readonly IReaderActions _actions;
    private readonly INavigationService _nav;
    private readonly ISettingsService _settings;
    private readonly IUpdateService _updates;
    /// <summary>
    /// May be null; every use goes through ?.Invoke, so without a notifier the update messages are
    /// simply skipped.
    /// </summary>
    private readonly Action<string, string>? _notify;        // (title, body)

    public TrayViewModel(IReaderActions actions, INavigationService nav,
                         ISettingsService settings, IUpdateService updates,
                         Action<string, string>? notify = null)
    { _actions = actions; _nav = nav; _settings = settings; _updates = updates; _notify = notify; }

    public string AppTitle => $"DorreTix {AppInfo.Version}";

    [RelayCommand] private void ReadClipboard() => _actions.ReadClipboard();
    [RelayCommand] private void ReadSelection() => _actions.ReadCurrentSelection();
    [RelayCommand] private void Stop() => _actions.Stop();
    [RelayCommand] private void ShowQuickText() => _nav.ShowQuickText();
    [RelayCommand] private void ExportAudio() => _nav.ExportReadingAudio();
    [RelayCommand] private void ToggleMiniPlayer() => _nav.ToggleMiniPlayer();
    [RelayCommand] private void ToggleReaderPanel() => _nav.ToggleReaderPanel();
    [RelayCommand] private void OpenVoiceLibrary() => _nav.ShowVoiceLibrary();
    [RelayCommand] private void OpenSettings() => _nav.ShowSettings();

    /// <summary>
    /// Being async, this generates an async command, and by default the toolkit disables it while a
    /// run is still in progress, so repeated clicks do not start overlapping checks.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // If an update has already been downloaded & staged, clicking again installs it.
        if (_updates.IsUpdateStaged)
        {
            // Installing comes first and the app then exits; the return keeps a fresh check from
            // starting after the install.
            _updates.ApplyStagedUpdate(relaunch: true);
            _nav.ExitApplication();
            return;
        }

        _notify?.Invoke("DorreTix", "Checking for updates…");
        var update = await _updates.CheckAsync(autoDownload: true);
        // Only a null result is reported; when an update is found, this method shows nothing
        // further.
        if (update == null) _notify?.Invoke("DorreTix", "You're on the latest version (" + AppInfo.Version + ").");
    }

    [RelayCommand] private void Exit() => _nav.ExitApplication();

    /// <summary>Left-click the tray icon: bring the main player to the front.</summary>
    [RelayCommand] private void LeftClick() => _nav.ShowPlayer();
}

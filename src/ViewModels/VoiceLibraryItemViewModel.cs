/*
 * Presents one voice catalog entry as a bindable list item, turning the entry's fields into
 * display strings and badges and choosing what the Get and Sample actions do. Installed state
 * depends only on whether an installed voice id was passed to the constructor, and nothing changes
 * it afterwards, so the badges and CanSample stay fixed for the item's lifetime. Get either runs
 * the in-app Kokoro install, reporting progress through Status, or asks the acquisition service to
 * open the entry's target externally.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;

namespace DorreTix.ViewModels;

public partial class VoiceLibraryItemViewModel : ObservableObject
{
    private readonly VoiceCatalogEntry _entry;
    private readonly ISpeechController _controller;
    private readonly IVoiceAcquisitionService _acquire;
    /// <summary>
    /// Null means the voice is not installed; otherwise this is the id handed to Preview.
    /// </summary>
    private readonly string? _installedVoiceId;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string status = string.Empty;

    public VoiceLibraryItemViewModel(VoiceCatalogEntry entry, ISpeechController controller, IVoiceAcquisitionService acquire, string? installedVoiceId)
    {
        _entry = entry;
        _controller = controller;
        _acquire = acquire;
        _installedVoiceId = installedVoiceId;
        // Only the Kokoro entry gets a preset status when installed; every other entry starts with
        // an empty status.
        if (_entry.Id == "kokoro-82m-onnx" && installedVoiceId is not null)
            Status = "Installed ✓ — choose a Kokoro voice in Settings → Voice (or Sample here)";
    }

    public string DisplayName => _entry.DisplayName;
    public string Provider => _entry.Provider;
    public string Stars => _entry.NaturalnessStars;
    public string Notes => _entry.Notes;
    public string License => "License: " + _entry.License;
    public string CommercialUse => "Commercial use: " + _entry.CommercialUse;
    public string EngineType => _entry.EngineType;
    public bool IsInstalled => _installedVoiceId is not null;
    public string Category => _entry.Category();
    public string OfflineBadge => _entry.Offline ? "Offline" : "Online";
    public string InstalledBadge => IsInstalled ? "Installed" : string.Empty;
    public bool ShowInstalledBadge => IsInstalled;
    public bool CanSample => IsInstalled;
    public string SampleTooltip =>
        IsInstalled
            ? "Play a short sample"
            : (_entry.Offline ? "Install it first, then come back to sample" : "Online voice — use Get to try it");

    /// <summary>
    /// Both conditions are needed: a Kokoro entry with any other acquire kind takes the external
    /// path in Get.
    /// </summary>
    public bool IsKokoroInAppInstall => _entry.Id == "kokoro-82m-onnx" && _entry.Acquire.Kind == AcquireKind.DownloadModel;

    public string GetButtonText => IsKokoroInAppInstall
        ? "Download & install (~320 MB)"
        : _entry.Acquire.Kind switch
        {
            AcquireKind.WindowsSettings => "Open Windows voice settings",
            AcquireKind.DownloadInstaller => "Download…",
            AcquireKind.DownloadModel => "Get voice…",
            _ => "Get / learn more",
        };

    [RelayCommand]
    private void Sample()
    {
        if (_installedVoiceId is not null)
            _controller.Preview(_entry.SampleText, _installedVoiceId);
    }

    [RelayCommand]
    private async Task Get()
    {
        if (IsKokoroInAppInstall)
        {
            // Ignores repeat clicks while an install runs; the finally block clears IsBusy even if
            // the install throws.
            if (IsBusy) return;
            IsBusy = true;
            Status = "Starting…";
            try
            {
                // Only the status text of each report is shown; the fraction is discarded.
                var progress = new Progress<(double fraction, string status)>(t => { Status = t.status; });
                var ok = await _acquire.InstallKokoroAsync(progress, CancellationToken.None);
                Status = ok ? "Installed ✓ — restart DorreTix to use these neural voices" : "Install failed — see logs";
            }
            finally { IsBusy = false; }
        }
        else
        {
            // Covers every entry that is not the in-app Kokoro install, whatever its acquire kind.
            _acquire.OpenExternally(_entry.Acquire.Target);
        }
    }

    [RelayCommand]
    private void StopSample() => _controller.Stop();
}

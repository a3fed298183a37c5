using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows.Threading;
using DorreTix.Models;

namespace DorreTix.Services;

/// <summary>
/// Checks a small JSON feed (<c>{"version": "2.1.0", "url": "https://…/setup.exe"}</c>) for a
/// newer release, downloads its installer into the downloads folder and stages it until it is
/// applied from the tray or at exit.
/// </summary>
public sealed class UpdateService : IUpdateService, IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly ILogger _logger;
    private readonly Dispatcher _dispatcher;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private UpdateInfo? _staged;
    private string? _stagedPath;

    public UpdateService(ILogger logger, Dispatcher dispatcher)
    {
        _logger = logger;
        _dispatcher = dispatcher;
    }

    /// <summary>Address of the update feed.</summary>
    public string FeedUrl { get; set; } = AppInfo.Website + "/update.json";

    public event EventHandler<UpdateInfo>? UpdateReady;
    public event EventHandler<UpdateProgress>? StatusChanged;

    public bool IsUpdateStaged { get { lock (_gate) return _staged is not null; } }

    public UpdateInfo? StagedUpdate { get { lock (_gate) return _staged; } }

    public void Start()
    {
        // One background check per launch; CheckAsync logs its own failures, so this only guards
        // against the unexpected.
        _ = Task.Run(async () =>
        {
            try { await CheckAsync(autoDownload: true, _cts.Token).ConfigureAwait(false); }
            catch (Exception ex) { _logger.Error("Background update check failed.", ex); }
        });
    }

    /// <summary>
    /// Returns the newer release, or null when there is none or the check failed; a failure is
    /// logged and reported as <see cref="UpdateStatus.Error"/> rather than thrown, so the tray's
    /// check cannot take the app down.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(bool autoDownload = true, CancellationToken ct = default)
    {
        Report(UpdateStatus.Checking);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            var feed = await Http.GetFromJsonAsync<Feed>(FeedUrl, linked.Token).ConfigureAwait(false);
            if (feed is null || !IsNewer(feed.Version))
            {
                Report(UpdateStatus.UpToDate);
                return null;
            }

            var info = new UpdateInfo(feed.Version!, feed.Url ?? string.Empty);
            Report(UpdateStatus.Available);
            if (!autoDownload) return info;

            Report(UpdateStatus.Downloading);
            var name = Path.GetFileName(new Uri(info.InstallerUrl).LocalPath);
            var path = Path.Combine(AppInfo.DownloadsDirectory, string.IsNullOrWhiteSpace(name) ? "DorreTix-setup.exe" : name);
            using (var response = await Http.GetAsync(info.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var dest = File.Create(path);
                await response.Content.CopyToAsync(dest, linked.Token).ConfigureAwait(false);
            }

            lock (_gate) { _staged = info; _stagedPath = path; }
            _logger.Info($"Update {info.Version} downloaded and staged at '{path}'.");
            Report(UpdateStatus.Ready);
            _ = _dispatcher.BeginInvoke(() => UpdateReady?.Invoke(this, info));
            return info;
        }
        catch (OperationCanceledException)
        {
            Report(UpdateStatus.Idle);
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error($"Update check against '{FeedUrl}' failed.", ex);
            Report(UpdateStatus.Error);
            return null;
        }
    }

    public void ApplyStagedUpdate(bool relaunch)
    {
        string? path;
        // The stage is cleared before the installer starts, so the tray's "install now" followed by
        // exit runs it only once.
        lock (_gate) { path = _stagedPath; _staged = null; _stagedPath = null; }
        if (path is null || !File.Exists(path)) return;
        try
        {
            Process.Start(new ProcessStartInfo(path, relaunch ? "/relaunch" : string.Empty) { UseShellExecute = true });
            _logger.Info($"Started update installer '{path}' (relaunch={relaunch}).");
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to start update installer '{path}'.", ex);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    private static bool IsNewer(string? version) =>
        Version.TryParse(version, out var remote) && Version.TryParse(AppInfo.Version, out var local) && remote > local;

    private void Report(UpdateStatus status) => StatusChanged?.Invoke(this, new UpdateProgress(status));

    private sealed record Feed(string? Version, string? Url);
}

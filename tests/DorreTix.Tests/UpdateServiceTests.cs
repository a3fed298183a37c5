/*
 * Runs UpdateService against a LoopbackServer that serves a JSON feed with a version and an
 * installer URL, and keeps every StatusChanged status in order. Feed points FeedUrl at a freshly
 * served update.json, and its version decides whether the update counts as newer. Each test gets
 * its own server and service, both disposed afterwards, while the class shares one AppFixture.
 */
using System.Text;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Tray;
using Xunit;

namespace DorreTix.Tests;

/// <summary>Updates against a feed served on 127.0.0.1.</summary>
public sealed class UpdateServiceTests : IClassFixture<AppFixture>, IDisposable
{
    private readonly AppFixture _app;
    private readonly LoopbackServer _server = new();
    private readonly UpdateService _updates;
    private readonly List<UpdateStatus> _statuses = new();

    public UpdateServiceTests(AppFixture app)
    {
        _app = app;
        _updates = new UpdateService(app.Logger, app.Dispatcher);
        _updates.StatusChanged += (_, p) => _statuses.Add(p.Status);
    }

    public void Dispose()
    {
        _updates.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// In the $$ raw string, {{...}} interpolates and single braces are literal JSON.
    /// </summary>
    private void Feed(string version) =>
        _updates.FeedUrl = _server.Serve("update.json", Encoding.UTF8.GetBytes(
            $$"""{ "version": "{{version}}", "url": "{{_server.BaseUrl}}DorreTix-setup.exe" }"""));

    [Fact]
    public async Task NewerVersion_IsDownloadedStagedAndAnnounced_ApplyingClearsTheStage()
    {
        var version = new Version(AppInfo.Version);
        // Raising the major version by one always makes the feed newer than the running version.
        Feed($"{version.Major + 1}.0.0");
        _server.Serve("DorreTix-setup.exe", Encoding.UTF8.GetBytes("not a real installer"));
        UpdateInfo? announced = null;
        _updates.UpdateReady += (_, i) => announced = i;

        var info = await _updates.CheckAsync(autoDownload: true);

        Assert.Equal($"{version.Major + 1}.0.0", info.Version);
        // A check that downloads reports exactly Checking, Available, Downloading and Ready, in
        // that order.
        Assert.Equal(new[] { UpdateStatus.Checking, UpdateStatus.Available, UpdateStatus.Downloading, UpdateStatus.Ready }, _statuses);
        Assert.Same(info, _updates.StagedUpdate);
        Assert.True(File.Exists(Path.Combine(AppInfo.DownloadsDirectory, "DorreTix-setup.exe")));
        // UpdateReady may arrive after CheckAsync returns, so the test polls for it.
        await TestData.WaitFor(() => announced == info);

        // With relaunch false, applying only clears the staged update, which is what the test
        // checks.
        _updates.ApplyStagedUpdate(relaunch: false);
        Assert.False(_updates.IsUpdateStaged);
    }

    [Fact]
    public async Task SameVersion_IsUpToDate()
    {
        Feed(AppInfo.Version);
        // An equal version returns null and ends on UpToDate.
        Assert.Null(await _updates.CheckAsync(autoDownload: true));
        Assert.Equal(UpdateStatus.UpToDate, _statuses[^1]);
    }

    [Fact]
    public async Task ServerError_FromTheTray_NeitherThrowsNorStages()
    {
        // An HTTP 500 with an empty body makes the check fail.
        _updates.FeedUrl = _server.Serve("update.json", Array.Empty<byte>(), status: 500);
        var notices = new List<string>();
        var tray = new TrayViewModel(_app.Actions, null!, _app.Settings, _updates, (_, message) => notices.Add(message));

        await tray.CheckForUpdatesCommand.ExecuteAsync(null);

        Assert.False(_updates.IsUpdateStaged);
        Assert.Equal(UpdateStatus.Error, _statuses[^1]);
        // The tray shows its "Checking for updates…" notice first, and the failed check ends in
        // Error without throwing or staging.
        Assert.Equal("Checking for updates…", notices[0]);
    }
}

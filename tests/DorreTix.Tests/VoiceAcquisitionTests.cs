/*
 * Tests voice acquisition by serving tar.bz2 archives and plain files from a LoopbackServer. It
 * installs the kokoro bundle through a Voice Library item, refuses an archive with no model files,
 * reports a server failure, and downloads a file with progress. The constructor removes the voices
 * folder so each test starts with no model. Dispose restores the static KokoroModel.BundleUrl,
 * which other tests share, and reinstalls the empty model files. Archive builds bundles in memory,
 * and Recorder keeps each report at once so the last can be checked right after the await.
 */
using System.Text;
using DorreTix.Models;
using DorreTix.Speech;
using DorreTix.ViewModels;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;

namespace DorreTix.Tests;

public sealed class VoiceAcquisitionTests : IClassFixture<AppFixture>, IDisposable
{
    private readonly AppFixture _app;
    private readonly LoopbackServer _server = new();
    /// <summary>
    /// Saved when the instance is built, before any test points the static address at the loopback
    /// server.
    /// </summary>
    private readonly string _defaultBundleUrl = KokoroModel.BundleUrl;
    private readonly List<(double Progress, string? Message)> _reports = new();

    public VoiceAcquisitionTests(AppFixture app)
    {
        _app = app;
        TestData.RemoveVoices();
    }

    public void Dispose()
    {
        KokoroModel.BundleUrl = _defaultBundleUrl;
        _server.Dispose();
        TestData.InstallModelFiles();
    }

    [Fact]
    public async Task KokoroGet_DownloadsExtractsAndReportsSuccess()
    {
        // The bundle holds the model, voices, tokens and an espeak-ng-data file, all the parts
        // discovery needs, under one top folder.
        KokoroModel.BundleUrl = _server.Serve("kokoro.tar.bz2", Archive(
            ("kokoro-en-v0_19/model.onnx", "m"), ("kokoro-en-v0_19/voices.bin", "v"),
            ("kokoro-en-v0_19/tokens.txt", "t"), ("kokoro-en-v0_19/espeak-ng-data/phontab", "p")));
        var entry = _app.Catalog.GetEntries().Single(e => e.Id == "kokoro-82m-onnx");
        var item = new VoiceLibraryItemViewModel(entry, _app.Controller, _app.Acquisition, installedVoiceId: null);

        // OnUi runs the command through the fixture's UI context and awaits it.
        await _app.OnUi(() => item.GetCommand.ExecuteAsync(null));

        Assert.True(KokoroModel.IsInstalled());
        // The downloaded archive is deleted after extraction, so no .tar.bz2 is left in Downloads.
        Assert.Empty(Directory.GetFiles(AppInfo.DownloadsDirectory, "*.tar.bz2"));
        Assert.Equal("Installed ✓ — restart DorreTix to use these neural voices", item.Status);
        Assert.False(item.IsBusy);
    }

    [Fact]
    public async Task InstallKokoro_WithoutModelFiles_FailsAndWritesNothingOutsideTheVoicesFolder()
    {
        // Besides a readme, two entries use ".." to climb out of the extraction folder.
        KokoroModel.BundleUrl = _server.Serve("other.tar.bz2", Archive(
            ("readme.txt", "no model here"), ("../voices-escape/evil.txt", "x"), ("../evil.txt", "x")));

        Assert.False(await _app.Acquisition.InstallKokoroAsync(new Recorder(_reports), CancellationToken.None));

        // The install ends with a "model files not found" report after extracting, so the archive
        // itself was read.
        Assert.Equal("Extracted, but model files not found", _reports[^1].Message);
        // The readme lands in the voices folder, while the ".." entries do not appear under
        // DataDirectory at either path.
        Assert.True(File.Exists(Path.Combine(AppInfo.VoicesDirectory, "readme.txt")));
        Assert.False(File.Exists(Path.Combine(AppInfo.DataDirectory, "voices-escape", "evil.txt")));
        Assert.False(File.Exists(Path.Combine(AppInfo.DataDirectory, "evil.txt")));
    }

    [Fact]
    public async Task InstallKokoro_ServerError_ReportsFailure()
    {
        KokoroModel.BundleUrl = _server.Serve("broken.tar.bz2", Array.Empty<byte>(), status: 500);

        Assert.False(await _app.Acquisition.InstallKokoroAsync(new Recorder(_reports), CancellationToken.None));

        // On a server error the last report resets progress to 0 with the failure message, and no
        // model counts as installed.
        Assert.Equal((0, "Install failed — see logs"), _reports[^1]);
        Assert.False(KokoroModel.IsInstalled());
    }

    [Fact]
    public async Task DownloadAsync_NamesTheFileAfterTheAddressAndReportsProgress()
    {
        var dir = Path.Combine(AppInfo.DownloadsDirectory, "test");
        var progress = new List<double>();
        var recorder = new Progress(progress);

        // The file takes the last segment of the address as its name. A 404 returns null instead
        // of throwing, and progress ends at 1, so it is reported as a fraction.
        var path = await _app.Acquisition.DownloadAsync(_server.Serve("voice-pack.zip", new byte[200_000]), dir, recorder, CancellationToken.None);
        var missing = await _app.Acquisition.DownloadAsync(_server.BaseUrl + "missing.zip", dir, recorder, CancellationToken.None);

        Assert.Equal(Path.Combine(dir, "voice-pack.zip"), path);
        Assert.Equal(200_000, new FileInfo(path!).Length);
        Assert.Equal(1, progress[^1]);
        Assert.Null(missing);
    }

    private static byte[] Archive(params (string Name, string Content)[] files)
    {
        var output = new MemoryStream();
        // IsStreamOwner = false keeps the MemoryStream open when the tar and bzip2 streams close
        // at the end of the using block. That close writes their trailing data, so ToArray must
        // come after it.
        using (var tar = new TarOutputStream(new BZip2OutputStream(output) { IsStreamOwner = false }, Encoding.UTF8))
        {
            foreach (var (name, content) in files)
            {
                var bytes = Encoding.UTF8.GetBytes(content);
                var entry = TarEntry.CreateTarEntry(name);
                // The tar header records the size, so it is set before PutNextEntry writes the
                // header.
                entry.Size = bytes.Length;
                tar.PutNextEntry(entry);
                tar.Write(bytes, 0, bytes.Length);
                tar.CloseEntry();
            }
        }
        return output.ToArray();
    }

    /// <summary>Records reports as they are made (Progress&lt;T&gt; would post them later).</summary>
    private sealed class Recorder(List<(double, string?)> reports) : IProgress<(double Progress, string? Message)>
    {
        public void Report((double Progress, string? Message) value) => reports.Add(value);
    }

    /// <summary>
    /// Reports are stored as they come, so the last item is the final progress value.
    /// </summary>
    private sealed class Progress(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }
}

using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using Xunit;

namespace DorreTix.Tests;

public class VoiceCatalogTests
{
    [Fact]
    public void EmbeddedCatalog_ParsesWithKokoroAndEveryCategory()
    {
        var entries = new VoiceCatalogService(new FileLogger()).GetEntries();

        Assert.All(entries, e => Assert.False(string.IsNullOrWhiteSpace(e.Id)));
        var kokoro = Assert.Single(entries, e => e.Id == "kokoro-82m-onnx");
        Assert.Equal(AcquireKind.DownloadModel, kokoro.Acquire.Kind);
        Assert.Equal(KokoroModel.BundleUrl, kokoro.Acquire.Target);
        Assert.Equal(
            new[] { "Best free offline neural", "Easy upgrades (work via SAPI5)", "Online (best quality, needs internet)",
                    "Windows built-in (basic)", "Windows voices (add via Settings)" },
            entries.Select(e => e.Category()).Distinct().Order());
        Assert.Equal(Enum.GetValues<AcquireKind>(), entries.Select(e => e.Acquire.Kind).Distinct().Order());
    }
}

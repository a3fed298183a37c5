/*
 * Parses the embedded voice catalog and checks that every entry has an id and that exactly one
 * kokoro entry downloads from KokoroModel.BundleUrl. It also checks that the five categories and
 * every AcquireKind value appear. VoiceLibraryTests then builds the Voice Library over
 * AppFixture's shared services and starts and stops a kokoro sample.
 */
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using DorreTix.ViewModels;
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
        // Distinct().Order() sorts the category names, so the expected list is in alphabetical
        // order, not catalog order.
        Assert.Equal(
            new[] { "Best free offline neural", "Easy upgrades (work via SAPI5)", "Online (best quality, needs internet)",
                    "Windows built-in (basic)", "Windows voices (add via Settings)" },
            entries.Select(e => e.Category()).Distinct().Order());
        // Compared with Enum.GetValues, each AcquireKind must be used by at least one entry; Order
        // sorts by enum value, the same order GetValues returns.
        Assert.Equal(Enum.GetValues<AcquireKind>(), entries.Select(e => e.Acquire.Kind).Distinct().Order());
    }
}

/// <summary>The Voice Library over the program's own joined services.</summary>
public class VoiceLibraryTests(AppFixture app) : IClassFixture<AppFixture>
{
    [Fact]
    public void WithNeuralVoicesPresent_KokoroIsInstalledFirstAndSamples()
    {
        var vm = new VoiceLibraryViewModel(app.Catalog, app.Controller, app.Acquisition);
        var kokoro = vm.Items[0];
        // Kokoro comes first and counts as installed because the fixture's empty model files are
        // present, while no other entry is installed.
        Assert.Equal(("Kokoro 82M (11 English voices)", true), (kokoro.DisplayName, kokoro.IsInstalled));
        Assert.All(vm.Items.Skip(1), i => Assert.False(i.IsInstalled));

        // The state checks run while HoldUi's hold is in place, and Set releases it at the end.
        var hold = app.HoldUi();
        kokoro.SampleCommand.Execute(null);
        Assert.Equal(PlaybackState.Speaking, app.Controller.State);
        kokoro.StopSampleCommand.Execute(null);
        Assert.Equal(PlaybackState.Idle, app.Controller.State);
        hold.Set();
    }
}

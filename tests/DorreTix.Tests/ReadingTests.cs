using System.Windows;
using DorreTix.Models;
using DorreTix.Speech;
using WaveFileReader = NAudio.Wave.WaveFileReader;
using Xunit;

namespace DorreTix.Tests;

/// <summary>Reading the clipboard and typed text, the reading pipeline and export, on the program's own joined services and the neural engine.</summary>
public class ReadingTests(AppFixture app) : IClassFixture<AppFixture>
{
    private async Task Finished() => await TestData.WaitFor(() => app.Controller.State == PlaybackState.Idle);

    [Fact]
    public async Task ReadClipboard_ReadsItsTextAndIgnoresAnEmptyClipboard()
    {
        Clipboard.SetText("Words from the clipboard.");
        app.Actions.ReadClipboard();
        Assert.Equal("Words from the clipboard.", app.Controller.CurrentText);
        await Finished();

        Clipboard.SetText("");
        app.Actions.ReadClipboard();
        Assert.Equal((PlaybackState.Idle, "Words from the clipboard."), (app.Controller.State, app.Controller.CurrentText));
    }

    [Fact]
    public async Task QuickText_ReadsTextAndIgnoresBlankText()
    {
        app.Actions.ReadText("Typed into the quick text window.");
        Assert.Equal("Typed into the quick text window.", app.Controller.CurrentText);
        await Finished();

        app.Actions.ReadText("   ");
        Assert.Equal((PlaybackState.Idle, "Typed into the quick text window."), (app.Controller.State, app.Controller.CurrentText));
    }

    [Fact]
    public async Task Pipeline_CleansSplitsSpeaksSkipsAndPreviews()
    {
        var progress = new List<double>();
        app.Controller.ProgressChanged += (_, p) => progress.Add(p);

        var hold = app.HoldUi();
        app.Controller.Read("Visit https://www.example.com/page. Dr. Smith said hello.  It works!");
        const string cleaned = "Visit example.com. Doctor Smith said hello. It works!";
        Assert.Equal(cleaned, app.Controller.CurrentText);
        app.Controller.NextSentence();
        app.Controller.NextSentence();
        Assert.Equal(cleaned.IndexOf("It"), app.Controller.CurrentSentenceStartOffset);
        app.Controller.PreviousSentence();
        Assert.Equal(cleaned.IndexOf("Doctor"), app.Controller.CurrentSentenceStartOffset);
        hold.Set();
        await Finished();
        await TestData.WaitFor(() => progress.Count > 0 && progress[^1] == 1.0);

        app.Controller.Preview("A short sample.", KokoroModel.VoiceId(3));
        await Finished();
        Assert.Equal(cleaned, app.Controller.CurrentText);
    }

    [Fact]
    public void ExportWav_Writes24kMono16BitAndIsShorterAboveTheModelsSpeedCap()
    {
        var normal = Path.Combine(AppInfo.DownloadsDirectory, "normal.wav");
        var fast = Path.Combine(AppInfo.DownloadsDirectory, "fast.wav");
        var none = Path.Combine(AppInfo.DownloadsDirectory, "none.wav");
        app.Controller.Read("Exported words are written to a file. There are two sentences here.");
        app.Controller.Stop();

        app.Controller.ExportCurrentToWav(normal);
        app.Settings.Update(s => s.SpeedMultiplier = 2.5);
        app.Controller.RefreshParametersFromSettings();
        app.Controller.ExportCurrentToWav(fast);
        app.Controller.Read("");
        app.Controller.ExportCurrentToWav(none);

        using var normalWav = new WaveFileReader(normal);
        using var fastWav = new WaveFileReader(fast);
        Assert.Equal((24_000, 1, 16), (normalWav.WaveFormat.SampleRate, normalWav.WaveFormat.Channels, normalWav.WaveFormat.BitsPerSample));
        Assert.True(fastWav.Length < normalWav.Length * 0.6);
        Assert.False(File.Exists(none));
    }
}

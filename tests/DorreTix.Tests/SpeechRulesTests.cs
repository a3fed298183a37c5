/*
 * Covers three pieces of speech plumbing: finding the kokoro model files under the voices folder,
 * the length of a WSOLA time-stretch, and how CompositeTtsEngine picks an engine by voice id and
 * stops every engine. The discovery test deletes the voices folder and restores the empty model
 * files in its finally block, because other tests share that folder.
 */
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using Xunit;

namespace DorreTix.Tests;

public class SpeechRulesTests
{
    [Fact]
    public void KokoroModel_DiscoversNestedParts_AndReadsVoiceIds()
    {
        try
        {
            TestData.RemoveVoices();
            var nested = Path.Combine(AppInfo.VoicesDirectory, "a", "b");
            Directory.CreateDirectory(Path.Combine(nested, "espeak-ng-data"));
            foreach (var name in new[] { "m.onnx", "tokens.txt" }) File.WriteAllText(Path.Combine(nested, name), "");
            // With the model, tokens and espeak-ng-data present but no voices.bin, discovery finds
            // nothing, so every one of these parts is required.
            Assert.Null(KokoroModel.Discover());

            File.WriteAllText(Path.Combine(nested, "voices.bin"), "");
            // Once voices.bin exists, the model is found two folders deep under another file name,
            // so the search is recursive and does not need the name model.onnx.
            Assert.Equal(Path.Combine(nested, "m.onnx"), KokoroModel.Discover()!.Model);
        }
        finally
        {
            TestData.RemoveVoices();
            TestData.InstallModelFiles();
        }

        // SpeakerIndex reads the number after "kokoro:" and gives -1 for a non-number or another
        // prefix, while IsKokoroVoice checks the prefix alone and rejects null.
        Assert.Equal((3, -1, -1), (KokoroModel.SpeakerIndex("kokoro:3"), KokoroModel.SpeakerIndex("kokoro:x"), KokoroModel.SpeakerIndex("a:3")));
        Assert.Equal((true, false), (KokoroModel.IsKokoroVoice("kokoro:x"), KokoroModel.IsKokoroVoice(null)));
    }

    [Fact]
    public void Wsola_LengthFollowsTheStretch_ShortInputFallsBack()
    {
        var tone = Enumerable.Range(0, 24_000).Select(i => (float)Math.Sin(i * 0.05)).ToArray();

        // For 24,000 samples, a stretch of 0.5 should give about 12,000 and 1.5 about 36,000; the
        // ranges allow for frame edges.
        Assert.InRange(Wsola.TimeStretch(tone, 0, tone.Length, 0.5).Length, 11_000, 13_500);
        Assert.InRange(Wsola.TimeStretch(tone, 0, tone.Length, 1.5).Length, 35_000, 37_500);
        // Here the result is exactly 500 samples, 1,000 × 0.5, which is the exact length the
        // fallback for short input gives.
        Assert.Equal(500, Wsola.TimeStretch(tone, 100, 1_000, 0.5).Length);
    }

    [Fact]
    public void CompositeEngine_RoutesByVoice_AndStopsEveryEngine()
    {
        TestData.InstallModelFiles();
        var logger = new FileLogger();
        // The first engine throws from Stop, so the final check that the second engine's last call
        // was Stop shows that one failing engine does not keep the others from stopping.
        var first = new EngineDouble { ThrowOnStop = true };
        first.Voices.Add(new VoiceDescriptor("a:1", "Anna", "en-US", "Female", "Adult"));
        var second = new EngineDouble();
        second.Voices.Add(new VoiceDescriptor("b:2", "Ben", "en-GB", "Male", "Adult"));
        var neural = new SherpaOnnxTtsEngine(logger, new System.Windows.Threading.Dispatcher(), new SettingsService(logger));
        var composite = new CompositeTtsEngine(new ITtsEngine[] { first, second, neural }, logger);
        var wav = Path.Combine(AppInfo.DownloadsDirectory, "routed.wav");

        composite.Speak("Hello.", new SpeechParameters("b:2", 0, 100));
        // An empty voice id goes to the first engine, and "kokoro:99" goes to the neural engine,
        // since neither double records a Wav call yet the file exists.
        composite.Speak("Hello.", new SpeechParameters("", 0, 100));
        composite.SpeakToWavFile("Hello.", new SpeechParameters("kokoro:99", 0, 100), wav);
        composite.Stop();

        Assert.Single(second.Spoken);
        Assert.Single(first.Spoken);
        Assert.DoesNotContain("Wav", first.Calls.Concat(second.Calls));
        Assert.True(File.Exists(wav));
        Assert.Equal("Stop", second.Calls[^1]);
    }
}

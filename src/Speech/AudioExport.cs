using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.MediaFoundation;

namespace DorreTix.Speech;

public static class AudioExport
{
    private static bool _mfStarted;

    /// <summary>Encode a WAV file to MP3 via Windows Media Foundation (no ffmpeg).</summary>
    public static void WavToMp3(string wavPath, string mp3Path, int bitRate = 192_000)
    {
        // Media Foundation is started once per process and never shut down here.
        if (!_mfStarted) { MediaFoundationApi.Startup(); _mfStarted = true; }
        using var reader = new AudioFileReader(wavPath);
        // bitRate is in bits per second, so the default 192_000 is 192 kbps. The reader yields
        // 32-bit float samples and the MP3 encoder takes 16-bit PCM, so they are converted.
        MediaFoundationEncoder.EncodeToMp3(new SampleToWaveProvider16(reader), mp3Path, bitRate);
    }
}

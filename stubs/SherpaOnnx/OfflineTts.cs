// Stand-in for the sherpa-onnx C# binding (namespace SherpaOnnx), whose package is not served
// here. It loads no neural model: it checks that the model files named in the config exist, as a
// real load would, and renders a plain tone per word at 24 kHz (longer at a lower speed, pitched
// by the speaker), handed to the callback one sentence at a time through unmanaged memory as the
// native library does. Only the members DorreTix calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SherpaOnnx;

public sealed class OfflineTtsKokoroModelConfig
{
    public string Model { get; set; } = string.Empty;
    public string Voices { get; set; } = string.Empty;
    public string Tokens { get; set; } = string.Empty;
    public string DataDir { get; set; } = string.Empty;
    public float LengthScale { get; set; } = 1f;
}

public sealed class OfflineTtsModelConfig
{
    public OfflineTtsKokoroModelConfig Kokoro { get; } = new();
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public sealed class OfflineTtsConfig
{
    public OfflineTtsModelConfig Model { get; } = new();
    public int MaxNumSentences { get; set; } = 1;
    public float SilenceScale { get; set; } = 1f;
}

public sealed class OfflineTtsGenerationConfig
{
    public int Sid { get; set; }
    public float Speed { get; set; } = 1f;
    public float SilenceScale { get; set; } = 1f;
}

/// <summary>Called once per generated chunk; returning 0 stops generation.</summary>
public delegate int OfflineTtsCallbackProgressWithArg(IntPtr samples, int n, float progress, IntPtr arg);

public sealed class OfflineTtsGeneratedAudio : IDisposable
{
    internal OfflineTtsGeneratedAudio(float[] samples) => Samples = samples;

    public float[] Samples { get; }

    public void Dispose() { }
}

public sealed class OfflineTts : IDisposable
{
    // The Kokoro v0.19 model this stands in for speaks at 24 kHz with 11 speakers.
    private const int Rate = 24_000;
    private static readonly Regex SentenceEnd = new(@"(?<=[.!?])\s+", RegexOptions.Compiled);

    public OfflineTts(OfflineTtsConfig config)
    {
        var k = config.Model.Kokoro;
        foreach (var file in new[] { k.Model, k.Voices, k.Tokens })
        {
            if (!File.Exists(file)) throw new FileNotFoundException("Model file not found.", file);
        }
        if (!Directory.Exists(k.DataDir)) throw new DirectoryNotFoundException("espeak-ng data not found: " + k.DataDir);
    }

    public int NumSpeakers => 11;
    public int SampleRate => Rate;

    public OfflineTtsGeneratedAudio Generate(string text, float speed, int sid) =>
        new(Render(text, speed, sid));

    public OfflineTtsGeneratedAudio GenerateWithConfig(string text, OfflineTtsGenerationConfig config, OfflineTtsCallbackProgressWithArg callback)
    {
        var sentences = SentenceEnd.Split(text.Trim());
        var all = new List<float>();
        for (int i = 0; i < sentences.Length; i++)
        {
            float[] chunk = Render(sentences[i], config.Speed, config.Sid);
            all.AddRange(chunk);
            IntPtr native = Marshal.AllocHGlobal(Math.Max(1, chunk.Length) * sizeof(float));
            try
            {
                Marshal.Copy(chunk, 0, native, chunk.Length);
                if (callback(native, chunk.Length, (i + 1) / (float)sentences.Length, IntPtr.Zero) == 0) break;
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }
        return new OfflineTtsGeneratedAudio(all.ToArray());
    }

    /// <summary>A 120 ms tone per word plus a 40 ms gap, both divided by the speed.</summary>
    private static float[] Render(string text, float speed, int sid)
    {
        speed = speed <= 0 ? 1f : speed;
        int tone = (int)(Rate * 0.12f / speed);
        int gap = (int)(Rate * 0.04f / speed);
        double hz = 180 + 20 * Math.Max(0, sid);
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var samples = new float[words.Length * (tone + gap)];
        for (int w = 0; w < words.Length; w++)
        {
            for (int i = 0; i < tone; i++)
                samples[w * (tone + gap) + i] = (float)(0.3 * Math.Sin(2 * Math.PI * hz * i / Rate));
        }
        return samples;
    }

    public void Dispose() { }
}

using DorreTix.Models;

namespace DorreTix.Speech;

/// <summary>The Kokoro v0.19 sherpa-onnx model: where it lives, how to find it (it ships as
/// one tarball extracted into a folder, possibly nested below the voices folder), and
/// how a synthesis request's voice id maps onto its built-in speaker numbers.</summary>
public static class KokoroModel
{
    public sealed record Files(string Model, string Voices, string Tokens, string DataDir);

    public const string VoiceIdPrefix = "kokoro:";

    /// <summary>The upstream bundle behind the voices folder; settable so that another server
    /// (a mirror, or a test's own) can serve it.</summary>
    public static string BundleUrl { get; set; } =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/tts-models/kokoro-en-v0_19.tar.bz2";

    /// <summary>Approximate total size of the tarball in bytes.</summary>
    public const long ApproxDownloadBytes = 319_625_534;

    public static string RootDir => AppInfo.VoicesDirectory;

    /// <summary>
    /// Walks the whole folder tree on every call.
    /// </summary>
    public static bool IsInstalled() => Discover() is not null;

    /// <summary>The installed model's parts, or null when absent/incomplete. Checks the voices
    /// folder itself and every subfolder below it.</summary>
    public static Files? Discover()
    {
        try
        {
            var root = RootDir;
            if (!Directory.Exists(root)) return null;
            // The root is yielded first, so files placed directly in the voices folder win over
            // any nested copy.
            foreach (var candidate in DirsIncludingSelf(root))
            {
                var voices = Path.Combine(candidate, "voices.bin");
                var tokens = Path.Combine(candidate, "tokens.txt");
                var dataDir = Path.Combine(candidate, "espeak-ng-data");
                // All three parts must sit in the same folder; a folder missing any one is
                // skipped.
                if (!File.Exists(voices) || !File.Exists(tokens) || !Directory.Exists(dataDir)) continue;
                // Takes whichever .onnx the file system lists first.
                var model = Directory.EnumerateFiles(candidate, "*.onnx").FirstOrDefault();
                if (model is not null)
                    return new Files(model, voices, tokens, dataDir);
            }
        }
        catch { /* unreadable folder -> not installed */ }
        return null;
    }

    /// <summary>Settings id for a speaker slot in the engine's numbering order. Index into
    /// <see cref="VoiceLabels"/> for the names.</summary>
    public static string VoiceId(int speakerIndex) => VoiceIdPrefix + speakerIndex;

    /// <summary>The numeric part for an id, or -1 if it isn't one of ours.</summary>
    public static int SpeakerIndex(string? voiceId)
    {
        if (string.IsNullOrEmpty(voiceId) || !voiceId.StartsWith(VoiceIdPrefix, StringComparison.Ordinal)) return -1;
        // The result is not range-checked against VoiceLabels, so callers must bound it
        // themselves. "kokoro:3" gives 3, and "kokoro:x" gives -1.
        return int.TryParse(voiceId.AsSpan(VoiceIdPrefix.Length), out var i) ? i : -1;
    }

    /// <summary>
    /// Checks only the prefix, so "kokoro:x" counts as ours even though SpeakerIndex returns -1 for
    /// it.
    /// </summary>
    public static bool IsKokoroVoice(string? voiceId) =>
        voiceId is not null && voiceId.StartsWith(VoiceIdPrefix, StringComparison.Ordinal);

    /// <summary>Display names in Kokoro v0.19's speaker order; index into this with
    /// <see cref="SpeakerIndex"/>.</summary>
    public static readonly string[] VoiceLabels =
    {
        "Kokoro — Default (US female)",
        "Kokoro — Bella (US female)",
        "Kokoro — Nicole (US female)",
        "Kokoro — Sarah (US female)",
        "Kokoro — Sky (US female)",
        "Kokoro — Adam (US male)",
        "Kokoro — Michael (US male)",
        "Kokoro — Emma (UK female)",
        "Kokoro — Isabella (UK female)",
        "Kokoro — George (UK male)",
        "Kokoro — Lewis (UK male)",
    };

    private static IEnumerable<string> DirsIncludingSelf(string root)
    {
        yield return root;
        // Enumeration is lazy, so an unreadable subfolder throws partway through Discover's loop,
        // where the catch turns it into "not installed".
        foreach (var sub in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
            yield return sub;
    }
}

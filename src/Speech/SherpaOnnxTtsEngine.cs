using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DorreTix.Models;
using DorreTix.Services;
using NAudio.Wave;
using SherpaOnnx;

namespace DorreTix.Speech;

/// <summary>
/// The "DorreTix Neural" engine — the neural voice path, powered by sherpa-onnx running a
/// <b>Kokoro</b> model fully local (no cloud).
/// </summary>
/// <remarks>
/// <para>
/// <b>Meta / playback behaviour:</b>
/// </para>
/// <list type="bullet">
/// <item>
/// <description>
/// A neural utterance is <em>never</em> truncated by a wall-clock estimate; it ends only when
/// its audio has drained or the output device has stopped making progress.
/// </description>
/// </item>
/// <item>
/// <description>
/// Completion arrives only after previously generated audio has truly drained &amp; the output
/// has given a grace period of <i>no progress</i> (see <see cref="OnMonitorTick"/>), so the next
/// page starts cleanly.
/// </description>
/// </item>
/// <item>
/// <description>
/// Progressive: we play chunk 1 while the model generates chunk 2. The only added latency is
/// the ~0.3s initial buffer fill.
/// </description>
/// </item>
/// <item>
/// <description>
/// Highlight/word boundaries are estimated from played-byte progress against the character
/// count (faithful across the chunked generation).
/// </description>
/// </item>
/// <item>
/// <description>
/// Speed is still chunked at the model's safe max (1.4) so the voice doesn't warble; we then
/// apply real pitch-preserving time-stretch (WSOLA) back up to the requested speed, at unity
/// pitch. Onset-trim removes the silence at the head of every chunk so the voice is articulate
/// right away. Inter-sentence pauses re-add natural gaps after trimming, scaled by the reader's
/// "In-passage gap" and placed only at sentence boundaries (no double-padding at chunk interiors).
/// </description>
/// </item>
/// </list>
/// <para>
/// <b>Engine split:</b> this class owns its own streaming <see cref="NAudio.Wave.WaveOutEvent"/>
/// because Kokoro is streaming-friendly; rather than bolt that onto the buffered-clip
/// <see cref="NAudioPlaybackPlayer"/> (built for eSpeak), it plays through its own
/// <c>BufferedWaveProvider</c> and reports <see cref="IsSpeaking"/>/<see cref="IsPaused"/> from
/// its own state. The reader's <see cref="PlaybackEngine"/> routes the very same global
/// play/pause/rewind/fast-forward/scrubber/volume/pauses/Smart-pauses features at whichever engine
/// is active, so every existing control works for neural speech while eSpeak is untouched.
/// </para>
/// </remarks>
public sealed class SherpaOnnxTtsEngine : ITtsEngine, IDisposable
{
    // Kokoro fixed output rate.
    private const int SampleRate = 24_000;
    private const int BytesPerSecond = SampleRate * 2; // mono 16-bit

    // Stream buffering
    private const int MaxLookaheadSeconds = 30;

    // Completion debouncing, counted in monitor ticks (120 ms each). An utterance is NEVER
    // truncated: completion only fires after the producer has returned AND either the buffer
    // has stayed empty for CompletionGraceTicks, or the output has made no progress for
    // StallGraceTicks (≈3 s) — above typical short generation stalls, so a transient stall
    // can't end the page early. Cancelled utterances (RaiseCompleted(true)) stay synchronous.
    private const int CompletionGraceTicks = 3;
    private const int StallGraceTicks = 25;

    // The model's own silence scale, left at its natural value.
    private const float NaturalSilenceScale = 1.0f;

    /// <summary>
    /// Baseline for the added inter-sentence pause (ms), scaled by the reader's "In-passage gap"
    /// (<c>PauseScale</c>). It is added only after chunks that end a sentence — interior chunks
    /// carry none, so nothing doubles. Set slightly above the eSpeak inter-boundary pause (150ms).
    /// </summary>
    private const int InterSentencePauseBaseMs = 170;

    // The model's own speed changes the voice's character outside a narrow band, so chunks are
    // generated at most at ModelSpeedCap and the rest of the requested speed is applied after
    // by WSOLA time-stretching — pitch preserved, no warble.
    private const float ModelSpeedCap = 1.4f;

    // Onset guards. |mono| ≥ AudibleThreshold counts as audible. Chunks have their silent
    // lead-in dropped, keeping LeadGuardMs before the first audible sample so attacks aren't
    // clipped; every chunk keeps a TrailGuardMs tail so decays aren't cut.
    private const float AudibleThreshold = 0.008f;
    private const int LeadGuardMs = 12;
    private const int TrailGuardMs = 45;

    // The first chunk of an utterance (unless onset trimming is requested) keeps this longer
    // lead-in so the sentence opening isn't clipped.
    private const int SoftStartLeadMs = 110;

    // ---------------------------------------------------------------- members

    private readonly ILogger _logger;
    private readonly Dispatcher _dispatcher;
    private readonly ISettingsService _settings;
    private readonly object _sync = new();

    private OfflineTts? _tts;
    private string _activeProvider = "cpu"; // requested backend of the loaded engine ("cuda"/"cpu")
    private bool _loadFailed; // one failed load shouldn't re-scan on every utterance
    private volatile bool _disposed;
    private int _gen; // monotonically increasing utterance id (mirrors NAudio player's _gen)
    // Native synthesis (Generate) currently in flight — the native callback and the C# pump
    // share it, so Dispose() waits on this before calling native code again.
    private int _inFlight;
    // Snapshot of the buffered byte count, read by the producer's back-pressure wait.
    private volatile int _bufferedBytes;

    // Playback (touched on the UI thread via the dispatcher)
    private WaveOutEvent? _output;
    private BufferedWaveProvider? _buffer;
    private DispatcherTimer? _monitor;
    private int _activeGen;            // gen state, read/written only on the UI thread
    private bool _completed;
    private volatile bool _playStarted;
    private volatile bool _isPaused;
    private bool _anySamples;
    private int _emptyTicks;
    private int _stallTicks;
    private int _lastBytes;
    private bool _outputOk;            // false → no playback device for this utterance
    private int _textLen;

    // Word-progress proxy (neural doesn't get eSpeak's real word boundaries from the engine)
    private long _producedBytes;
    private float _lastProgress;       // progress 0..1 from the model's callback (drives the estimate)
    private int _lastHighlightPos = -1;

    // Volume (0..1)
    private float _volume = 1f;

    // The producer's end-of-utterance mark, set on the UI thread (and
    // only ever compared to _activeGen). When it equals _activeGen the producer has returned,
    // so nothing more will be added; completion then defers until the monitor sees the buffer
    // drain.
    private int _producerDoneGen = -1;

    /// <inheritdoc />
    public event EventHandler<WordSpokenEventArgs>? WordSpoken;

    /// <inheritdoc />
    public event EventHandler? SpeakStarted;

    /// <inheritdoc />
    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    // ---------------------------------------------------------------- construction

    public SherpaOnnxTtsEngine(ILogger logger, Dispatcher dispatcher, ISettingsService settings)
    {
        _logger = logger;
        _dispatcher = dispatcher;
        _settings = settings;
    }

    // ---------------------------------------------------------------- model load

    /// <summary>The Kokoro voices, or none when the model isn't installed.</summary>
    public IReadOnlyList<VoiceDescriptor> GetVoices()
    {
        if (!KokoroModel.IsInstalled()) return Array.Empty<VoiceDescriptor>();
        var list = new List<VoiceDescriptor>(KokoroModel.VoiceLabels.Length);
        for (int i = 0; i < KokoroModel.VoiceLabels.Length; i++)
        {
            string label = KokoroModel.VoiceLabels[i];
            bool uk = label.Contains("UK", StringComparison.OrdinalIgnoreCase);
            string gender = label.Contains("female", StringComparison.OrdinalIgnoreCase) ? "Female" : "Male";
            list.Add(new VoiceDescriptor(
                KokoroModel.VoiceId(i),
                label,
                uk ? "en-GB" : "en-US",
                gender,
                "Adult",
                "Kokoro"));
        }
        return list;
    }

    /// <summary>
    /// Loads the model on a background thread. Safe when the model files aren't installed —
    /// it simply no-ops.
    /// </summary>
    public void Prewarm()
    {
        if (!KokoroModel.IsInstalled()) return;
        // Failures are swallowed because EnsureLoaded already logs and latches _loadFailed; Speak
        // will see the same result later.
        _ = Task.Run(() => { try { EnsureLoaded(); } catch { } });
    }

    /// <summary>
    /// Loads the model once. Returns false on failure (a failed load is logged and permanently
    /// disabled for this process so a broken install can't spin up a loader per utterance).
    /// </summary>
    private bool EnsureLoaded()
    {
        OfflineTts? tts = null;
        bool warmup = false;

        lock (_sync)
        {
            // Both the success and failure checks sit under the lock, so concurrent callers such
            // as Prewarm and a first Speak load the model only once.
            if (_tts != null) return true;
            // _loadFailed is never cleared, so a failed load disables neural speech until the
            // process restarts.
            if (_loadFailed) return false;

            KokoroModel.Files? files = KokoroModel.Discover();
            if (files == null) return false;

            // Backend: GPU when requested and the CUDA runtime beside the app is present,
            // CPU otherwise. The fallback is on purpose — requesting GPU must never be a
            // failure mode (no NVIDIA card, no CUDA build, driver mismatch).
            string provider = "cpu";
            int threads = 2;
            if (_settings.Settings.UseGpuForNeural)
            {
                // CUDA is given a single CPU thread while the CPU path uses two.
                if (CudaUsable()) { provider = "cuda"; threads = 1; }
                else _logger.Warn("Neural GPU requested, but the NVIDIA CUDA runtime isn't available — using CPU. " +
                                  "(GPU needs the CUDA 'GPU pack' DLLs next to the app + an installed CUDA Toolkit; see README.)");
            }

            try { tts = CreateTts(files, provider, threads); }
            catch (Exception ex) when (provider == "cuda")
            {
                _logger.Warn("Kokoro CUDA init failed (" + ex.Message + "); falling back to CPU.");
                try { tts = CreateTts(files, "cpu", 2); provider = "cpu"; }
                catch (Exception ex2)
                {
                    _logger.Error("Kokoro CPU fallback load failed.", ex2);
                    _loadFailed = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load the Kokoro neural model.", ex);
                _loadFailed = true;
                return false;
            }

            _tts = tts;
            _activeProvider = provider;
            warmup = provider == "cuda";
            _logger.Info($"Kokoro engine loaded on {(provider == "cuda" ? "GPU (CUDA)" : "CPU")} " +
                         $"({tts.NumSpeakers} speakers, {tts.SampleRate} Hz).");
        }

        // Warm-up runs outside the lock so other callers see the loaded engine without waiting on
        // the first CUDA generation.
        if (warmup)
        {
            // The first Generate() on CUDA pays kernel compilation + memory-arena growth,
            // which would otherwise land on the user's first playback. A warm-up failure is
            // ignored; the engine stays loaded.
            Interlocked.Increment(ref _inFlight);
            try
            {
                // The disposed check follows the in-flight increment, so Dispose either waits for
                // this call or it is skipped.
                if (!_disposed) tts.Generate("warm up", 1f, 0).Dispose();
            }
            catch
            {
            }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }

        return true;
    }

    /// <summary>GPU is usable when the CUDA provider library shipped beside the app.</summary>
    private static bool CudaUsable()
    {
        try
        {
            return File.Exists(Path.Combine(AppContext.BaseDirectory, "onnxruntime_providers_cuda.dll"));
        }
        catch
        {
            return false;
        }
    }

    private static OfflineTts CreateTts(KokoroModel.Files files, string provider, int threads)
    {
        var config = new OfflineTtsConfig();
        config.Model.Kokoro.Model = files.Model;
        config.Model.Kokoro.Voices = files.Voices;
        config.Model.Kokoro.Tokens = files.Tokens;
        config.Model.Kokoro.DataDir = files.DataDir;
        // Speed is set per generation rather than through the model's length scale.
        config.Model.Kokoro.LengthScale = 1f;
        config.Model.NumThreads = threads;
        config.Model.Provider = provider; // "cuda" only after the runtime was confirmed above
        config.Model.Debug = 0;

        // One sentence per synth batch, so chunks arrive as each sentence is ready.
        config.MaxNumSentences = 1;
        config.SilenceScale = NaturalSilenceScale;

        return new OfflineTts(config);
    }

    // ---------------------------------------------------------------- speak

    /// <inheritdoc />
    public void Speak(string text, SpeechParameters p)
    {
        if (_disposed || string.IsNullOrWhiteSpace(text)) return;

        int gen = Interlocked.Increment(ref _gen);

        // VoiceId is "kokoro:NN" → speaker id NN. Range is clamped to the loaded model once
        // it's known (degrades to the default voice if a future model exports fewer speakers).
        int speaker = Math.Max(0, KokoroModel.SpeakerIndex(p.VoiceId));

        // Zero or negative speeds fall back to 1.0 before clamping; the result always lies in 0.5
        // to 3.0.
        float speed = (float)Math.Clamp(p.SpeedMultiplier <= 0 ? 1.0 : p.SpeedMultiplier, 0.5, 3.0);
        // Model runs capped at the safe range; WSOLA supplies the rest of the speed, at unity
        // pitch (see Produce()'s per-chunk time-stretch).
        float modelSpeed = Math.Min(speed, ModelSpeedCap);
        // Never below 1: speeds at or under the cap give a factor of exactly 1, while 3.0 gives
        // 3.0 / 1.4 ≈ 2.14.
        float wsolaFactor = speed / modelSpeed;

        float volume = Math.Clamp(p.Volume, 0, 100) / 100f;

        // "In-passage gap" (PauseScale, 0.3–3.0) scales the pause re-added after each
        // sentence, linearly: 0.3→51, 1.0→170, 3.0→510 ms.
        float scale = (float)Math.Clamp(p.PauseScale <= 0 ? 1.0 : p.PauseScale, 0.3, 3.0);
        int interSentencePauseMs = (int)Math.Round(InterSentencePauseBaseMs * scale);
        bool trimOnset = p.TrimOnset;

        int textLen = text.Length;
        _logger.Info($"Neural Speak #{gen}: {textLen} chars, voice='{p.VoiceId}', speed={speed:0.0} " +
                     $"(model {modelSpeed:0.0} + WSOLA {wsolaFactor:0.00}), vol={(int)(volume * 100)}%, " +
                     $"pause={scale:0.0} ({interSentencePauseMs}ms gap).");

        // BeginUtterance is queued before SpeakStarted and before the producer starts, so gen
        // state is set up before any chunk can pass the gen check.
        OnUi(() => BeginUtterance(gen, volume, textLen));
        OnUi(() => SpeakStarted?.Invoke(this, EventArgs.Empty));

        _ = Task.Run(() => Produce(text, gen, modelSpeed, wsolaFactor, speaker, interSentencePauseMs, trimOnset));
    }

    private void BeginUtterance(int gen, float volume, int textLen)
    {
        // A Speak() landing on top of a still-active neural utterance would otherwise orphan
        // the old gen: no Finish, so no SpeakCompleted and no turn hand-off. Close the old
        // gen's books first, as a cancellation.
        if (_activeGen != 0 && !_completed) RaiseCompleted(cancelled: true);

        TearDownOutput();

        _buffer = new BufferedWaveProvider(Format)
        {
            BufferDuration = TimeSpan.FromSeconds(60),
            ReadFully = true,             // output silence rather than stall the device on an underrun
            DiscardOnBufferOverflow = false,
        };
        _outputOk = false;
        try
        {
            _output = new WaveOutEvent { DesiredLatency = 200 };
            _output.Init(_buffer);
            _output.Volume = volume;
            _outputOk = true;
        }
        catch (Exception ex)
        {
            _logger.Error("Audio output device unavailable; neural playback disabled for this utterance.", ex);
            try { _output?.Dispose(); } catch { }
            _output = null;
        }

        _volume = volume;
        _activeGen = gen;
        _completed = false;
        _playStarted = false;
        _isPaused = false;
        _producerDoneGen = -1;
        _anySamples = false;
        _emptyTicks = 0;
        _stallTicks = 0;
        // Starting at int.MaxValue guarantees the first tick with buffered audio can never count
        // as a stall.
        _lastBytes = int.MaxValue;
        // Reset the buffer snapshot and the word-progress proxy for the new utterance.
        _bufferedBytes = 0;
        _textLen = textLen;
        _producedBytes = 0;
        _lastProgress = 0;
        _lastHighlightPos = -1;

        StartMonitor();
    }

    private void TearDownOutput()
    {
        _monitor?.Stop();
        if (_output != null)
        {
            try { _output.Stop(); _output.Dispose(); } catch { }
            _output = null;
        }
        // The buffer is dropped along with the output, so a late chunk for this gen fails the null
        // check in OnChunkReady.
        _buffer = null;
        _playStarted = false;
        _isPaused = false;
    }

    private void StartMonitor()
    {
        if (_monitor is null)
            _monitor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        // Removing before adding keeps exactly one handler subscribed however many utterances
        // reuse the timer.
        _monitor.Tick -= OnMonitorTick;
        _monitor.Tick += OnMonitorTick;
        _monitor.Start();
    }

    // ---------------------------------------------------------------- producer (Task.Run)

    private void Produce(string text, int gen, float modelSpeed, float wsolaFactor, int speaker, int interSentencePauseMs, bool trimOnset)
    {
        if (!EnsureLoaded())
        {
            OnUi(() =>
            {
                if (gen != _activeGen) return;
                // Signal the producer returned so the utterance completes instead of waiting
                // forever for audio that will never come.
                _producerDoneGen = gen;
                TryComplete(gen);
            });
            return;
        }

        OfflineTts tts;
        int numSpeakers;
        lock (_sync)
        {
            if (_disposed || _tts is null) return;
            tts = _tts;
            numSpeakers = tts.NumSpeakers;
        }

        int sid = Math.Clamp(speaker, 0, Math.Max(0, numSpeakers - 1));
        bool first = true;   // first chunk of this utterance: may keep the soft lead-in

        // The in-flight count covers the entire native GenerateWithConfig call, including its
        // callbacks, and Dispose waits on it before freeing the model.
        Interlocked.Increment(ref _inFlight);
        try
        {
            // Checked after the in-flight count is raised, so Dispose either sees this synthesis
            // as running or this call sees _disposed and backs out before touching native code.
            if (_disposed || Volatile.Read(ref _gen) != gen) return;

            var genCfg = new OfflineTtsGenerationConfig
            {
                Sid = sid,
                Speed = modelSpeed,
                SilenceScale = NaturalSilenceScale,
            };

            // Explicit delegate type for the native progress callback.
            var callback = new OfflineTtsCallbackProgressWithArg((nint samples, int n, float progress, nint arg) =>
            {
                // Returning 0 from the native callback asks generation to stop; it is used when
                // Stop, a new Speak or Dispose has moved _gen on.
                if (_disposed || Volatile.Read(ref _gen) != gen) return 0; // stop cleanly

                if (n > 0)
                {
                    var chunk = new float[n];
                    Marshal.Copy(samples, chunk, 0, n);

                    // Onset trim: drop the silent lead-in per chunk, keeping audible content
                    // with guards (see the constants at the top of the class).
                    // The opening chunk keeps a soft lead-in unless onset trimming is requested.
                    var (from, to) = AudibleBounds(chunk, AudibleThreshold);
                    // Lead guard in samples: 110 ms is 2640 samples and 12 ms is 288 samples at 24
                    // kHz.
                    int lead = first && !trimOnset ? SoftStartLeadMs : LeadGuardMs;
                    int keepStart = Math.Max(0, from - (lead * SampleRate / 1000));
                    // Trailing guard on every chunk, so a final decay isn't cut off.
                    int keepEnd = Math.Min(chunk.Length, to + (TrailGuardMs * SampleRate / 1000));
                    // Cleared after the first non-empty chunk, so only the utterance's opening
                    // keeps the longer lead-in.
                    first = false;
                    // AudibleBounds returns the full span for an all-silent chunk, so this only
                    // fires if the trailing guard lands before the lead start; falling back to the
                    // whole chunk keeps at least some audio for the chunk and lets the model's own
                    // timing stand.
                    if (keepEnd <= keepStart) { keepStart = 0; keepEnd = chunk.Length; }   // belt-and-braces: never emit nothing
                    int keepCount = keepEnd - keepStart;

                    // Pitch-preserving time-stretch of this chunk for the speed above the
                    // model's safe range.
                    float[] source;
                    int srcStart, srcCount;
                    // A factor within 1% of unity is treated as exactly 1, so speeds at or below
                    // the model cap skip WSOLA entirely and pass the trimmed slice through
                    // untouched.
                    if (MathF.Abs(wsolaFactor - 1f) < 0.01f)
                    {
                        source = chunk; srcStart = keepStart; srcCount = keepCount;
                    }
                    else
                    {
                        // The stretch ratio is the inverse of the extra speed: at a requested 2.1x
                        // the model runs at 1.4x, wsolaFactor is 1.5, and the chunk is stretched
                        // to about 1/1.5 of its length.
                        source = Wsola.TimeStretch(chunk, keepStart, keepCount, 1.0 / wsolaFactor);
                        srcStart = 0; srcCount = source.Length;
                    }

                    // Sentence pause placement: only a chunk that ends a sentence
                    // (progress < ~1) gets a silent gap appended, since its trailing
                    // silence was trimmed above. The last chunk (progress ≥ 1) gets none.
                    int trailingBytes = interSentencePauseMs > 0 && progress < 0.999f
                        ? ((interSentencePauseMs * BytesPerSecond / 1000) & ~1)
                        : 0;
                    byte[] pcm = FloatToPcm16(source, srcStart, srcCount, trailingBytes);
                    OnUi(() => OnChunkReady(gen, pcm, progress));
                }

                // Back-pressure: wait here while the output buffer is full, so synthesis stays
                // at most MaxLookaheadSeconds ahead of playback.
                while (Volatile.Read(ref _gen) == gen &&
                       !_disposed &&
                       _bufferedBytes > MaxLookaheadSeconds * BytesPerSecond)
                {
                    Thread.Sleep(20);
                }

                if (Volatile.Read(ref _gen) != gen || _disposed) return 0;
                return 1;
            });

            using var result = tts.GenerateWithConfig(text, genCfg, callback);
        }
        catch (Exception ex)
        {
            _logger.Error("Kokoro synthesis failed.", ex);
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }

        OnUi(() =>
        {
            // A Speak() during synthesis has already moved _activeGen on; never let a
            // stale (cancelled) producer mark the utterance that superseded it.
            if (gen != _activeGen) return;
            _producerDoneGen = gen;
            // A short utterance that never reached the lead cushion must still start playback.
            MaybeStartPlayback(gen);
            // Generation may finish before the device has drained the lookahead — that's fine,
            // the monitor defers completion until BufferedBytes reaches zero.
            TryComplete(gen);
        });
    }

    // ---------------------------------------------------------------- UI-thread state

    /// <summary>Queue an already-converted 24 kHz PCM chunk for playback (called via the dispatcher).</summary>
    private void OnChunkReady(int gen, byte[] pcm, float progress)
    {
        if (gen != _activeGen || _buffer is null) return;
        try
        {
            _buffer.AddSamples(pcm, 0, pcm.Length);
            _anySamples = true;
        }
        catch (Exception ex)
        {
            _logger.Warn("Kokoro AddSamples failed: " + ex.Message);
        }

        _producedBytes += pcm.Length;
        if (progress > _lastProgress) _lastProgress = progress;
        _bufferedBytes = _buffer.BufferedBytes;

        MaybeStartPlayback(gen);
    }

    /// <summary>Audio buffered before playback starts.</summary>
    private static readonly TimeSpan LeadCushion = TimeSpan.FromSeconds(0.30);

    private void MaybeStartPlayback(int gen)
    {
        // A paused utterance never starts here; Resume starts it once it is unpaused.
        if (gen != _activeGen || _playStarted || _isPaused || _output is null || _buffer is null) return;

        bool ready = _buffer.BufferedDuration >= LeadCushion ||
                     (_producerDoneGen == gen && _buffer.BufferedBytes > 0);
        if (!ready) return;

        try
        {
            _output.Volume = _volume;
            _output.Play();
            _playStarted = true;
            _logger.Info($"Neural playback started (buffered {_buffer.BufferedDuration.TotalSeconds:0.0}s on {_activeProvider.ToUpperInvariant()}).");
        }
        catch (Exception ex)
        {
            _logger.Error("Audio playback failed to start; ending utterance.", ex);
            // Clearing _outputOk lets the next TryComplete finish the utterance immediately
            // instead of waiting on a buffer that will never drain.
            _outputOk = false;
            try { _output.Dispose(); } catch { }
            _output = null;
        }
    }

    // ---------------------------------------------------------------- monitor / highlight

    private void OnMonitorTick(object? sender, EventArgs e)
    {
        if (_disposed) return;

        _bufferedBytes = _buffer?.BufferedBytes ?? 0;
        // The buffer snapshot is refreshed even while paused, so the producer's back-pressure wait
        // keeps seeing current values; highlight and completion are frozen.
        if (_isPaused) return;

        EmitHighlight();
        TryComplete(_activeGen);
    }

    /// <summary>
    /// Word-progress proxy: the model's progress fraction sets the scale (bytes delivered ÷
    /// progress ≈ total duration) and played bytes map onto it. Self-calibrating across the
    /// chunked generation, so the highlight tracks the voice even with several sentences
    /// buffered ahead of the cursor.
    /// </summary>
    private void EmitHighlight()
    {
        if (!_playStarted || _buffer is null || _textLen <= 0 || _lastProgress <= 0f) return;

        // Produced minus still-buffered bytes approximates what the device has consumed, including
        // any silence padding; it is floored at zero because the buffer snapshot and the produced
        // count are updated at different moments.
        long played = _producedBytes - _bufferedBytes;
        if (played < 0) played = 0;

        // Example: 96000 bytes delivered at progress 0.4 gives an estimated total of 240000 bytes;
        // 48000 bytes played then maps to 20% of the text length.
        double total = _producedBytes / (double)_lastProgress;
        if (total <= 0) return;

        double fraction = Math.Clamp(played / total, 0.0, 1.0);
        // The position is capped at the last character so a full fraction never points one past
        // the end of the text.
        int pos = Math.Clamp((int)(fraction * _textLen), 0, Math.Max(0, _textLen - 1));
        if (pos == _lastHighlightPos) return;
        _lastHighlightPos = pos;

        // Length is unknown at sub-utterance grain (eSpeak reports per-word lengths); the
        // reader's continuous caret span + cursor-tracking re-layout handles a 0 length.
        try { WordSpoken?.Invoke(this, new WordSpokenEventArgs(pos, 0, string.Empty)); }
        catch (Exception ex) { _logger.Warn("Neural highlight subscriber threw: " + ex.Message); }
    }

    /// <summary>
    /// Grace-debounced completion — never truncation. Reports the page finished once the
    /// producer has returned and either the buffer has stayed empty for
    /// <see cref="CompletionGraceTicks"/>, or playback has made no progress for
    /// <see cref="StallGraceTicks"/>. Finishes at once when no audio was produced or there is
    /// no playback device.
    /// </summary>
    private void TryComplete(int gen)
    {
        if (gen != _activeGen || _completed) return;
        if (_producerDoneGen != gen) return;   // producer still generating/queueing

        if (!_anySamples)
        {
            _logger.Warn("Neural utterance produced no audio (synthesis returned no samples).");
            Finish(cancelled: false);
            return;
        }

        if (!_outputOk)
        {
            // No playback device: nothing left to drain, close out so the next utterance runs.
            Finish(cancelled: false);
            return;
        }

        int buffered = _buffer?.BufferedBytes ?? 0;
        if (buffered == 0)
        {
            _stallTicks = 0;
            // Zeroing the last count here means any audio arriving after an empty spell is seen as
            // growth, so the stall counter restarts from a clean state.
            _lastBytes = 0;
            // With 120 ms ticks, three empty ticks means roughly 360 ms of drained buffer before
            // the page is reported finished.
            if (++_emptyTicks >= CompletionGraceTicks) Finish(cancelled: false);
            return;
        }

        _emptyTicks = 0;
        // A stall is counted only after playback has started and the buffered count has not fallen
        // since the previous tick; new chunks raising the count also register here as no progress.
        if (_playStarted && buffered >= _lastBytes)
        {
            // Residual buffered audio but the device isn't draining it (hung endpoint):
            // end the utterance instead of waiting forever.
            if (++_stallTicks >= StallGraceTicks)
            {
                _logger.Warn("Neural playback stalled (audio device not draining); ending utterance.");
                Finish(cancelled: false);
                return;
            }
        }
        else
        {
            _stallTicks = 0;
        }
        _lastBytes = buffered;
    }

    private void Finish(bool cancelled)
    {
        _completed = true;
        _monitor?.Stop();
        try { _output?.Stop(); } catch { }
        _playStarted = false;
        RaiseCompleted(cancelled);
    }

    // ---------------------------------------------------------------- controls (dispatcher-marshalled)

    /// <inheritdoc />
    public void Pause() => OnUi(() =>
    {
        // Before playback has started the flag alone holds it back (see MaybeStartPlayback).
        if (_output != null && !_isPaused)
        {
            if (_playStarted) _output.Pause();
            _isPaused = true;
        }
    });

    /// <inheritdoc />
    public void Resume() => OnUi(() =>
    {
        if (_output != null && _isPaused)
        {
            _isPaused = false;
            if (_playStarted) _output.Play();
            else MaybeStartPlayback(_activeGen);
        }
    });

    /// <inheritdoc />
    public void Stop()
    {
        // Orphan any in-flight production/playback work (its callback returns 0 on gen mismatch).
        Interlocked.Increment(ref _gen);

        OnUi(() =>
        {
            // Resetting _activeGen makes any late chunk hand-off from the orphaned producer
            // fail its gen check, so it can't land in the next utterance's buffer.
            if (_activeGen != 0 && !_completed)
            {
                // Setting _completed first keeps a monitor tick queued before teardown from also
                // raising a natural completion.
                _completed = true;  // suppress the monitor; this is a cancellation, not a natural end
                RaiseCompleted(cancelled: true);
            }
            TearDownOutput();
            // Zero means no active utterance; BeginUtterance and Stop both treat it as nothing to
            // cancel.
            _activeGen = 0;
        });
    }

    /// <inheritdoc />
    public void SetLiveVolume(int volume)
    {
        float v = Math.Clamp(volume, 0, 100) / 100f;
        OnUi(() =>
        {
            _volume = v;
            if (_output != null) _output.Volume = v;
        });
    }

    /// <inheritdoc />
    public bool IsSpeaking => _playStarted && !_isPaused;

    /// <inheritdoc />
    public bool IsPaused => _isPaused;

    // ---------------------------------------------------------------- offline export

    /// <inheritdoc />
    public void SpeakToWavFile(string text, SpeechParameters p, string wavPath)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!EnsureLoaded()) throw new InvalidOperationException("The Kokoro neural model is not loaded.");

        OfflineTts tts;
        int numSpeakers;
        lock (_sync)
        {
            if (_disposed || _tts is null) return;
            tts = _tts;
            numSpeakers = tts.NumSpeakers;
        }

        // Same speaker rules as live playback: a negative index becomes 0, and the result is
        // capped to the loaded model's speakers.
        int sid = Math.Clamp(Math.Max(0, KokoroModel.SpeakerIndex(p.VoiceId)), 0, Math.Max(0, numSpeakers - 1));
        float speed = (float)Math.Clamp(p.SpeedMultiplier <= 0 ? 1.0 : p.SpeedMultiplier, 0.5, 3.0);
        // Same pitch-preserving model+WSOLA split as live playback, so export matches what was
        // heard.
        float modelSpeed = Math.Min(speed, ModelSpeedCap);
        float wsolaFactor = speed / modelSpeed;

        Interlocked.Increment(ref _inFlight);
        try
        {
            if (_disposed) return;
            // Samples get the same onset trim + trailing guard as live chunks, so exports
            // match what plays.
            using OfflineTtsGeneratedAudio audio = tts.Generate(text, modelSpeed, sid);
            float[] s = audio.Samples;
            var (from, to) = AudibleBounds(s, AudibleThreshold);
            // Export uses only the short lead guard and no sentence pauses, since it trims the
            // whole text as one span.
            int keepStart = Math.Max(0, from - (LeadGuardMs * SampleRate / 1000));
            int keepEnd = Math.Min(s.Length, to + (TrailGuardMs * SampleRate / 1000));
            if (keepEnd <= keepStart) { keepStart = 0; keepEnd = s.Length; }
            int keepCount = keepEnd - keepStart;

            float[] src;
            int srcStart, srcCount;
            if (MathF.Abs(wsolaFactor - 1f) < 0.01f)
            {
                src = s; srcStart = keepStart; srcCount = keepCount;
            }
            else
            {
                src = Wsola.TimeStretch(s, keepStart, keepCount, 1.0 / wsolaFactor);
                srcStart = 0; srcCount = src.Length;
            }

            byte[] pcm = FloatToPcm16(src, srcStart, srcCount, 0);

            using var writer = new WaveFileWriter(wavPath, Format);
            writer.Write(pcm, 0, pcm.Length);
        }
        catch (Exception ex)
        {
            _logger.Error($"Kokoro WAV export to '{wavPath}' failed.", ex);
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }
    }

    // ---------------------------------------------------------------- helpers

    private void RaiseCompleted(bool cancelled, Exception? error = null)
    {
        try { SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(cancelled, error)); }
        catch (Exception ex) { _logger.Warn("Kokoro SpeakCompleted subscriber threw: " + ex.Message); }
    }

    private void OnUi(Action action)
    {
        // When the call arrives on a worker thread the action is posted, not run, so work queued
        // by one caller runs in FIFO order on the UI thread.
        if (_disposed) return; // Dispatcher may already be shutting down.
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // BeginInvoke keeps the producer thread from blocking on the UI thread, which may
            // itself be waiting in Dispose.
            try { _dispatcher.BeginInvoke(action); } catch { /* dispatcher shutting down */ }
        }
    }

    /// <summary>Index of the first and one-past-last audible sample (|s| ≥ threshold); (0, length) when the span is all silence.</summary>
    private static (int From, int To) AudibleBounds(float[] samples, float threshold)
    {
        int from = 0;
        while (from < samples.Length && MathF.Abs(samples[from]) < threshold) from++;
        // Returning the full span here, not an empty one, makes the callers keep an all-silent
        // chunk whole.
        if (from >= samples.Length) return (0, samples.Length);   // all below threshold — caller falls back to full span
        int to = samples.Length - 1;
        while (to > from && MathF.Abs(samples[to]) < threshold) to--;
        return (from, to + 1);
    }

    /// <summary>Float → mono 16-bit PCM, reading samples[start..start+count) (clamped to bounds), followed by trailing silence. 24 kHz in, 24 kHz out.</summary>
    private static byte[] FloatToPcm16(float[] samples, int start, int count, int trailingSilenceBytes)
    {
        if (start < 0) start = 0;
        if (start > samples.Length) start = samples.Length;
        if (count < 0) count = 0;
        // Clamping start first and then count keeps start + count within the array, even for an
        // over-long range from the callers.
        if (start + count > samples.Length) count = samples.Length - start;

        int payload = count * sizeof(short);
        // The trailing silence needs no writes; a new byte array is already zero-filled, and zero
        // is silence in signed 16-bit PCM.
        var pcm = new byte[payload + Math.Max(0, trailingSilenceBytes)];
        for (int i = 0; i < count; i++)
        {
            float v = samples[start + i];
            if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
            // Scaling by short.MaxValue maps -1 to -32767, not -32768, which keeps the conversion
            // symmetric.
            short s = (short)(v * short.MaxValue);
            // Bytes are written little-endian, as the 16-bit WAV format needs.
            pcm[i * 2] = (byte)(s & 0xFF);
            pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return pcm;
    }

    // ---------------------------------------------------------------- IDisposable

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Bumping _gen makes any callback in progress return 0 on its next chunk, which shortens
        // the in-flight wait below.
        Interlocked.Increment(ref _gen);

        RunTeardownOnUi();

        // A Generate() in progress holds references into the model's native buffers and
        // streams into our callback; destroying either under it is a native crash no managed
        // try/catch can contain. If synthesis doesn't drain within 10s we leak the model
        // rather than risk a use-after-free at exit.
        for (int i = 0; i < 2000 && Volatile.Read(ref _inFlight) > 0; i++)
            Thread.Sleep(5);

        lock (_sync)
        {
            // Checked under _sync so a concurrent EnsureLoaded cannot publish a new model while
            // this decides whether to free it.
            if (Volatile.Read(ref _inFlight) == 0)
            {
                try { _tts?.Dispose(); } catch { }
            }
            else
            {
                _logger.Warn("Kokoro Dispose: native synthesis still in flight after 10s; leaking the model to avoid a use-after-free.");
            }
            _tts = null;
        }
    }

    /// <summary>Ordered best-effort teardown of the live playback state (see Dispose()).</summary>
    private void RunTeardownOnUi()
    {
        // A BeginInvoke could post the teardown after the dispatcher dies, leaking the monitor
        // and the live output. Block instead, with a hard bound so a wedged dispatcher never
        // hangs the quit.
        void Teardown()
        {
            _monitor?.Stop();
            _monitor = null;
            TearDownOutput();
            _activeGen = 0;
        }
        try
        {
            // Once the dispatcher has begun shutting down, Invoke cannot run the teardown, so it
            // is skipped.
            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
            if (_dispatcher.CheckAccess()) Teardown();
            else _dispatcher.Invoke(Teardown, DispatcherPriority.Send, CancellationToken.None,
                                    TimeSpan.FromSeconds(2));
        }
        catch { }
    }

    // ---------------------------------------------------------------- statics

    private static readonly WaveFormat Format = new(SampleRate, 16, 1);
}

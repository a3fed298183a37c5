using System;
using System.Collections.Generic;
using System.Linq;
using DorreTix.Models;
using DorreTix.Services;

namespace DorreTix.Speech;

/// <summary>
/// A single ITtsEngine that dispatches to the right engine based on the selected voice:
/// System.Speech (SAPI) voices and Natural (Sherpa-ONNX) voices coexist.
/// </summary>
public sealed class CompositeTtsEngine : ITtsEngine
{
    private readonly IReadOnlyList<ITtsEngine> _engines;
    /// <summary>
    /// Replaced as a whole by GetVoices and never mutated, so readers under _gate always see a
    /// complete map.
    /// </summary>
    private Dictionary<string, ITtsEngine> _voiceMap = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private readonly ILogger _logger;

    private ITtsEngine _active;
    private bool _disposed;

    public event EventHandler<WordSpokenEventArgs>? WordSpoken;
    public event EventHandler? SpeakStarted;
    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    public CompositeTtsEngine(IReadOnlyList<ITtsEngine> engines, ILogger logger)
    {
        if (engines == null || engines.Count == 0) throw new ArgumentException("At least one engine required.", nameof(engines));
        _engines = engines;
        _logger = logger;
        // Until the first Speak, Pause, volume and state queries go to the first engine.
        _active = engines[0];

        foreach (var e in _engines)
        {
            // Forwarded with this as sender, so subscribers see the composite whichever engine
            // raised the event.
            e.WordSpoken += (_, a) => WordSpoken?.Invoke(this, a);
            e.SpeakStarted += (_, __) => SpeakStarted?.Invoke(this, EventArgs.Empty);
            e.SpeakCompleted += (_, a) => SpeakCompleted?.Invoke(this, a);
        }
        RebuildVoiceMap();
    }

    public IReadOnlyList<VoiceDescriptor> GetVoices()
    {
        var all = new List<VoiceDescriptor>();
        var map = new Dictionary<string, ITtsEngine>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in _engines)
            foreach (var v in e.GetVoices())
            {
                all.Add(v);
                map[v.Id] = e;   // later engine wins on clash (shouldn't happen)
            }
        // Built outside the lock because each engine's GetVoices may be slow; only the swap is
        // guarded.
        lock (_gate) _voiceMap = map;
        return all;
    }

    private void RebuildVoiceMap() => GetVoices();

    private ITtsEngine EngineFor(string? voiceId)
    {
        if (!string.IsNullOrEmpty(voiceId))
        {
            lock (_gate) if (_voiceMap.TryGetValue(voiceId, out var e)) return e;
            // Map might be stale (new Kokoro voice dropped in, or first-ever call). Rebuild. The
            // rebuild publishes _voiceMap atomically, so a concurrent Stop()/Speak() never sees
            // an empty map.
            RebuildVoiceMap();
            // A voice id missing from every engine falls through to the Kokoro check, then to the
            // first engine.
            lock (_gate) if (_voiceMap.TryGetValue(voiceId, out var e)) return e;

            // Still unknown: if it looks like a Kokoro voice, hand it to the sherpa engine.
            if (KokoroModel.IsKokoroVoice(voiceId))
            {
                var sherpa = _engines.FirstOrDefault(x => x is SherpaOnnxTtsEngine);
                if (sherpa != null) return sherpa;
            }
        }
        // Null, empty and unknown voice ids all end up here.
        return _engines[0]; // default to first engine
    }

    public void Speak(string text, SpeechParameters p)
    {
        var target = EngineFor(p.VoiceId);
        ITtsEngine? prev;
        // Swap under the lock but stop the old engine outside it, so a slow or throwing Stop never
        // holds _gate.
        lock (_gate) { prev = _active; _active = target; }
        if (!ReferenceEquals(prev, target))
        {
            // A failing Stop is logged and does not prevent the new engine from speaking.
            try { prev.Stop(); } catch (Exception ex) { _logger.Warn("Previous engine Stop threw: " + ex.Message); }
        }
        target.Speak(text, p);
    }

    public void Pause() { ITtsEngine a; lock (_gate) a = _active; a.Pause(); }
    public void Resume() { ITtsEngine a; lock (_gate) a = _active; a.Resume(); }

    public void Stop()
    {
        // Stop all engines, not just the active one — a stale active reference
        // (e.g. SAPI still mid-speak when Kokoro becomes active) would leave
        // audio leaking from the previous source after another was launched.
        foreach (var e in _engines)
        {
            // Each engine is stopped independently, so one throwing does not stop the rest from
            // being silenced.
            try { e.Stop(); } catch (Exception ex) { _logger.Warn("Engine Stop threw: " + ex.Message); }
        }
    }

    public void SetLiveVolume(int volume) { ITtsEngine a; lock (_gate) a = _active; a.SetLiveVolume(volume); }
    public bool IsSpeaking { get { ITtsEngine a; lock (_gate) a = _active; return a.IsSpeaking; } }
    public bool IsPaused { get { ITtsEngine a; lock (_gate) a = _active; return a.IsPaused; } }

    public void SpeakToWavFile(string text, SpeechParameters p, string wavPath)
    {
        // Does not change _active, so file export leaves live playback controls on the current
        // engine.
        var target = EngineFor(p.VoiceId);
        target.SpeakToWavFile(text, p, wavPath);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before disposing engines, so a second call is a no-op even if an engine's Dispose
        // threw.
        _disposed = true;
        foreach (var e in _engines)
        {
            try { e.Dispose(); } catch (Exception ex) { _logger.Warn("Engine Dispose threw: " + ex.Message); }
        }
    }
}

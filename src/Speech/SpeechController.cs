using DorreTix.Models;
using DorreTix.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using ILogger = DorreTix.Services.ILogger;

namespace DorreTix.Speech
{
    /// <summary>
    /// Orchestrates captured text → preprocessing → spoken output via <see cref="ITtsEngine"/>
    /// and routes word data back to the UI on the dispatcher thread.
    /// </summary>
    public sealed class SpeechController : ISpeechController, IDisposable
    {
        private readonly ITtsEngine _engine;
        private readonly ITextPreprocessor _preprocessor;
        private readonly ISettingsService _settings;
        private readonly ILogger _logger;
        private readonly Dispatcher _uiDispatcher;

        /// <summary>
        /// Guards all mutable playback fields. Engine events arrive on audio or synthesis threads
        /// while commands come from the UI.
        /// </summary>
        private readonly object _gate = new();

        private string _currentText = string.Empty;
        private IReadOnlyList<SentenceSpan> _sentences = Array.Empty<SentenceSpan>();
        /// <summary>
        /// Engine word positions are relative to the submitted slice, so absolute = this +
        /// CharacterPosition. Example: after a skip to 120, a mark at 5 maps to 125.
        /// </summary>
        private int _submittedBaseOffset;   // absolute index in _currentText that the LAST submitted utterance began at
        private int _currentSentenceStartOffset; // absolute index of sentence currently being spoken (for skip + UI)
        /// <summary>
        /// Becomes the restart point when fixed settings change mid-read.
        /// </summary>
        private int _lastSpokenAbsoluteOffset;   // last absolute word position reported by the engine
        private SpeechParameters _params = new();
        private PlaybackState _state = PlaybackState.Idle;
        // A voice sample is playing. While this is set the engine is not speaking the document, so its
        // word marks are ignored and settings changes don't re-speak. Set in Preview, cleared when
        // the engine reports completion (or a real document read begins).
        private bool _previewing;
        /// <summary>
        /// Volatile so engine threads see Dispose without taking the lock.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Created lazily on the UI thread, because a DispatcherTimer is bound to the dispatcher of
        /// the thread that creates it.
        /// </summary>
        private DispatcherTimer? _reSpeakTimer;

        public SpeechController(ITtsEngine engine, ITextPreprocessor preprocessor, ISettingsService settings, ILogger logger, Dispatcher uiDispatcher)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _preprocessor = preprocessor ?? throw new ArgumentNullException(nameof(preprocessor));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));

            _engine.WordSpoken += OnEngineWordSpoken;
            _engine.SpeakCompleted += OnEngineSpeakCompleted;
        }

        public PlaybackState State { get { lock (_gate) return _state; } }

        public string CurrentText { get { lock (_gate) return _currentText; } }

        public int CurrentSentenceStartOffset { get { lock (_gate) return _currentSentenceStartOffset; } }

        /// <summary>
        /// Voices reported by the engine, read synchronously.
        /// </summary>
        public IReadOnlyList<VoiceDescriptor> GetVoices() => _engine.GetVoices();

        public event EventHandler<PlaybackState>? StateChanged;
        public event EventHandler<WordSpokenEventArgs>? WordSpoken;
        public event EventHandler<double>? ProgressChanged;

        public void Read(string text)
        {
            if (_disposed) return;
            text ??= string.Empty;

            // Preprocessing and segmentation run outside the lock. Only the publishing of the
            // results is locked.
            var settings = _settings.Settings;
            var processed = _preprocessor.Prepare(text, settings);
            var (processedText, sentences) = _preprocessor.Segment(processed);
            var p = settings.ToSpeechParameters();

            lock (_gate)
            {
                _currentText = processedText ?? string.Empty;
                _sentences = sentences ?? Array.Empty<SentenceSpan>();
                _params = p;
                // All offsets are reset together. A stale base would shift every word mark from
                // the new document.
                _submittedBaseOffset = 0;       // first submission starts at 0
                _currentSentenceStartOffset = 0;
                _lastSpokenAbsoluteOffset = 0;
                _previewing = false;         // a real document read cancels any voice preview
            }

            // Reads the field outside the lock. Only this thread wrote it just above.
            if (string.IsNullOrEmpty(_currentText))
            {
                // Nothing to say — reset to Idle so hotkeys don't think we're speaking an empty doc.
                SetStateAndRaise(PlaybackState.Idle);
                RaiseProgress(0.0);
                return;
            }

            // Submits before raising Speaking. If Speak throws, SubmitFromAbsoluteOffset has set
            // Idle and Speaking is not raised.
            if (!SubmitFromAbsoluteOffset(0, p)) return;
            SetStateAndRaise(PlaybackState.Speaking);
            RaiseProgress(0.0);
        }

        /// <summary>
        /// Restart playback from the beginning of the currently-loaded text without recapturing.
        /// This is deliberately a no-op when there's no current document, so the hotkey cannot invent a
        /// selection to read.
        /// </summary>
        public void ReRead()
        {
            if (_disposed) return;

            SpeechParameters p;
            lock (_gate)
            {
                var text = _currentText;
                p = _params;
                // The return inside the lock leaves every field unchanged.
                if (string.IsNullOrEmpty(text))
                    return;

                _submittedBaseOffset = 0;
                _currentSentenceStartOffset = 0;
                _lastSpokenAbsoluteOffset = 0;
                _previewing = false;
            }

            if (!SubmitFromAbsoluteOffset(0, p)) return;
            SetStateAndRaise(PlaybackState.Speaking);
            RaiseProgress(0.0);
        }

        public void NextSentence()
        {
            SkipBy(+1);
        }

        public void PreviousSentence()
        {
            SkipBy(-1);
        }

        public void Preview(string sampleText, string voiceId)
        {
            if (_disposed) return;
            if (string.IsNullOrWhiteSpace(sampleText)) return;

            // Preview uses the current saved settings with the chosen voice, a neutral pause scale
            // and no word highlighting.
            var baseSettings = _settings.Settings.ToSpeechParameters();
            // Built fresh, so _params and the document are left untouched by the preview.
            var previewParams = new SpeechParameters(
                voiceId: voiceId ?? string.Empty,
                rate: baseSettings.Rate,
                volume: baseSettings.Volume,
                speedMultiplier: baseSettings.SpeedMultiplier,
                pauseScale: 1.0);

            lock (_gate)
            {
                _previewing = true;
                // Zero base, though word marks are dropped anyway while _previewing is set.
                _submittedBaseOffset = 0;
                // The state is set directly and raised once at the end. A single notification then
                // covers both success and failure.
                _state = PlaybackState.Speaking;
            }

            try
            {
                _engine.Speak(sampleText, previewParams);
            }
            catch (Exception ex)
            {
                _logger.Error("Voice preview failed.", ex);
                lock (_gate)
                {
                    _previewing = false;
                    _state = PlaybackState.Idle;
                }
            }

            RaiseStateChanged();
        }

        private void SkipBy(int delta)
        {
            if (_disposed) return;

            SpeechParameters p;
            int start;

            lock (_gate)
            {
                // Skipping is allowed while Paused. It submits again and the state becomes
                // Speaking.
                if (_state == PlaybackState.Idle || _sentences.Count == 0 || _currentText.Length == 0)
                    return;

                // Uses the sentence start, not the last word position, so Previous goes back one
                // sentence from the current one.
                var idx = IndexOfSentenceContaining(_currentSentenceStartOffset);
                // Clamped, so Next on the last sentence restarts it and Previous on the first
                // restarts it too. Example: 3 sentences at index 2 with +1 → index 2.
                var target = Math.Clamp(idx + delta, 0, _sentences.Count - 1);
                start = _sentences[target].Start;
                _submittedBaseOffset = start;
                _currentSentenceStartOffset = start;
                _lastSpokenAbsoluteOffset = start;
                _previewing = false;   // skipping away from a preview restarts the real document
                p = _params;
            }

            if (!SubmitFromAbsoluteOffset(start, p)) return;
            SetStateAndRaise(PlaybackState.Speaking);
            RaiseProgress(ComputeProgress(start));
        }

        public void TogglePauseResume()
        {
            if (_disposed) return;
            bool changed = false;
            lock (_gate)
            {
                switch (_state)
                {
                    case PlaybackState.Speaking:
                        // The engine is called inside the lock, so a completion event cannot
                        // change the state between the call and the assignment.
                        _engine.Pause();
                        _state = PlaybackState.Paused;
                        changed = true;
                        break;
                    case PlaybackState.Paused:
                        _engine.Resume();
                        _state = PlaybackState.Speaking;
                        changed = true;
                        break;
                }
            }
            if (changed)
                RaiseStateChanged();
        }

        /// <summary>
        /// Pauses playback only while speaking. Unlike <see cref="TogglePauseResume"/> this never resumes.
        /// </summary>
        public void Pause()
        {
            if (_disposed) return;
            lock (_gate)
            {
                if (_state != PlaybackState.Speaking) return;
                _engine.Pause();
                _state = PlaybackState.Paused;
            }
            RaiseStateChanged();
        }

        /// <summary>
        /// Resumes playback only while paused. Unlike <see cref="TogglePauseResume"/> this never pauses.
        /// </summary>
        public void Resume()
        {
            if (_disposed) return;
            lock (_gate)
            {
                if (_state != PlaybackState.Paused) return;
                _engine.Resume();
                _state = PlaybackState.Speaking;
            }
            RaiseStateChanged();
        }

        public void Stop()
        {
            if (_disposed) return;
            lock (_gate)
            {
                // This may raise a cancelled SpeakCompleted, which leaves the state alone. Idle is
                // set here instead.
                _engine.Stop();
                _state = PlaybackState.Idle;
                _currentSentenceStartOffset = 0;
                _submittedBaseOffset = 0;
                _previewing = false;   // stopping also clears any voice preview
            }
            RaiseStateChanged();
            RaiseProgress(0.0);
        }

        public void RefreshParametersFromSettings()
        {
            if (_disposed) return;

            // Rate / Voice / SpeedMultiplier / PauseScale are fixed at utterance start — they apply
            // by re-speaking. Volume is the exception: it changes via a live engine call, no re-speak needed.
            var p = _settings.Settings.ToSpeechParameters();

            bool shouldReSpeak;
            lock (_gate)
            {
                // Tolerance of 0.001 for the doubles, so tiny slider rounding differences don't
                // trigger a re-speak.
                bool fixedChanged =
                    p.Rate != _params.Rate ||
                    !string.Equals(p.VoiceId, _params.VoiceId, StringComparison.OrdinalIgnoreCase) ||
                    Math.Abs(p.SpeedMultiplier - _params.SpeedMultiplier) > 0.001 ||
                    Math.Abs(p.PauseScale - _params.PauseScale) > 0.001;
                // Stored even when the controller is paused or idle, so the next Read, ReRead,
                // skip or export uses the new values.
                _params = p;
                // Re-speak from the last spoken position so the fixed params apply right away, but
                // only while speaking a real document. Volume-only changes never re-speak.
                shouldReSpeak = fixedChanged && _state == PlaybackState.Speaking && !_previewing && _currentText.Length > 0;
            }

            // Apply Volume live (no-op-safe if nothing is playing).
            try { _engine.SetLiveVolume(p.Volume); } catch { }

            if (shouldReSpeak)
                ScheduleReSpeak();
        }

        /// <summary>
        /// Fixed parameters (voice/rate/speed/pause scale) apply per utterance, so when those change
        /// mid-playback the current text is re-submitted from where playback is now — debounced so a
        /// slider drag doesn't spam re-reads.
        /// </summary>
        private void ScheduleReSpeak()
        {
            BeginOnUi(() =>
            {
                if (_disposed) return;
                // Each call restarts the 200 ms interval, so only the last change of a burst
                // re-speaks.
                _reSpeakTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                // Unsubscribing first keeps exactly one handler on the reused timer.
                _reSpeakTimer.Tick -= OnReSpeakTick;
                _reSpeakTimer.Tick += OnReSpeakTick;
                _reSpeakTimer.Stop();
                _reSpeakTimer.Start();
            });
        }

        private void OnReSpeakTick(object? sender, EventArgs e)
        {
            // The timer is stopped before the work so it fires only once per debounce.
            _reSpeakTimer?.Stop();
            if (_disposed) return;

            SpeechParameters p;
            int start;
            lock (_gate)
            {
                // The checks are repeated, because the state may have changed during the 200 ms
                // wait.
                if (_state != PlaybackState.Speaking || _previewing || _currentText.Length == 0) return;
                p = _params;
                // Restarts at the last reported word, so the word already underway is heard again
                // rather than skipped.
                start = Math.Clamp(_lastSpokenAbsoluteOffset, 0, _currentText.Length);
                // Sentence navigation uses this as the current utterance's absolute base.
                _submittedBaseOffset = start;
            }

            SubmitFromAbsoluteOffset(start, p);
        }

        public void ExportCurrentToWav(string wavPath)
        {
            if (_disposed) return;

            string text;
            SpeechParameters p;
            lock (_gate)
            {
                text = _currentText;
                p = _params;
            }

            if (string.IsNullOrEmpty(text))
            {
                _logger.Warn("ExportCurrentToWav called with no loaded text.");
                return;
            }

            try
            {
                // Exports the whole document from the start, whatever the playback position.
                _engine.SpeakToWavFile(text, p, wavPath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to export WAV to '{wavPath}'.", ex);
                throw;
            }
        }

        public void ExportCurrentToMp3(string mp3Path)
        {
            if (_disposed) return;

            string text;
            SpeechParameters p;
            lock (_gate)
            {
                text = _currentText;
                p = _params;
            }

            if (string.IsNullOrEmpty(text))
            {
                _logger.Warn("ExportCurrentToMp3 called with no loaded text.");
                return;
            }

            // Render to a temp WAV then convert to MP3. The temp WAV exists only for the conversion
            // and is always discarded; try/finally removes it even if rendering or conversion throws.
            var tempWav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorretix_export_" + System.Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                _engine.SpeakToWavFile(text, p, tempWav);
                // 192000 is passed as the bitrate argument. Errors here propagate to the caller,
                // as in the WAV export.
                AudioExport.WavToMp3(tempWav, mp3Path, 192000);
            }
            finally
            {
                try { if (System.IO.File.Exists(tempWav)) System.IO.File.Delete(tempWav); } catch { }
            }
        }

        // ---- Engine event handlers (run on audio/synth threads; raise UI events via dispatcher) ----

        private void OnEngineWordSpoken(object? sender, WordSpokenEventArgs e)
        {
            if (_disposed) return;

            int absolute;
            int total;
            WordSpokenEventArgs rebased;
            lock (_gate)
            {
                // The check runs under the lock, so a Read that clears _previewing cannot
                // interleave with it.
                if (_previewing) return; // sample text isn't in _currentText; ignore its word marks

                absolute = _submittedBaseOffset + e.CharacterPosition;
                _lastSpokenAbsoluteOffset = absolute;   // remember for settings re-speak
                total = _currentText.Length;

                var sentenceIndex = IndexOfSentenceContaining(absolute);
                // IndexOfSentenceContaining returns -1 when there are no sentences. This check
                // keeps that from being used as an index.
                if (sentenceIndex >= 0 && sentenceIndex < _sentences.Count)
                    _currentSentenceStartOffset = _sentences[sentenceIndex].Start;

                if (e.CharacterCount == 0)
                {
                    // Neural engines usually report PCM chunks rather than word/sentence boundaries,
                    // so optional highlighting is reconstructed from the absolute text offset.
                    if (_settings.Settings.NeuralWordHighlight)
                    {
                        // Highlights the whitespace-delimited word around the offset, which gives
                        // approximate tracking for chunk-based engines.
                        var word = WordSpanAt(absolute);
                        rebased = new WordSpokenEventArgs(word.Start, word.Length, string.Empty);
                    }
                    else if (sentenceIndex >= 0 && sentenceIndex < _sentences.Count)
                    {
                        var sent = _sentences[sentenceIndex];
                        rebased = new WordSpokenEventArgs(sent.Start, sent.Length, string.Empty);
                    }
                    else
                    {
                        // With no sentences there is nothing to span, so only a zero-length caret
                        // is reported.
                        rebased = new WordSpokenEventArgs(absolute, 0, string.Empty);
                    }
                }
                else
                {
                    rebased = new WordSpokenEventArgs(absolute, e.CharacterCount, e.Text);
                }
            }

            // Example: offset 250 of 1000 characters gives 0.25. The clamp covers bases past the
            // end.
            var progress = total <= 0 ? 0.0 : Math.Clamp(absolute / (double)total, 0.0, 1.0);

            BeginOnUi(() =>
            {
                WordSpoken?.Invoke(this, rebased);
                ProgressChanged?.Invoke(this, progress);
            });
        }

        private void OnEngineSpeakCompleted(object? sender, SpeakCompletedEventArgs e)
        {
            if (_disposed) return;

            bool finalize;
            lock (_gate)
            {
                if (e.Error is not null)
                {
                    _logger.Error("TTS engine reported a speak error.", e.Error);
                }

                // Only treat full completion as the end of the whole utterance.
                finalize = !e.Cancelled;
                if (finalize)
                {
                    _state = PlaybackState.Idle;
                    _previewing = false;   // a voice preview just finished; readers are live again
                }
            }

            if (finalize)
            {
                RaiseStateChanged();
                RaiseProgress(1.0);
            }
        }

        /// <summary>
        /// Returns false when the engine threw; the state is then Idle.
        /// </summary>
        private bool SubmitFromAbsoluteOffset(int absoluteStart, SpeechParameters p)
        {
            string slice;
            lock (_gate)
            {
                var start = Math.Clamp(absoluteStart, 0, _currentText.Length);
                // The slice is taken under the lock, so a concurrent Read cannot change the text
                // between clamping and Substring.
                slice = _currentText.Substring(start);
            }

            try
            {
                // Speak runs outside the lock, so completion or word events raised synchronously
                // by the engine can take the lock without deadlocking.
                _engine.Speak(slice, p);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("TTS engine Speak failed.", ex);
                lock (_gate)
                {
                    _state = PlaybackState.Idle;
                }

                RaiseStateChanged();
                RaiseProgress(0.0);
                return false;
            }
        }

        /// <summary>
        /// Callers hold _gate. The method reads _sentences without locking.
        /// </summary>
        private int IndexOfSentenceContaining(int absoluteOffset)
        {
            if (_sentences.Count == 0) return -1;

            // Find last sentence start <= offset (sentences are ordered / non-decreasing starts).
            var idx = 0;
            for (var i = 0; i < _sentences.Count; i++)
            {
                var s = _sentences[i];
                // Zero-length sentences match only their exact start, since [Start, Start) is
                // otherwise empty.
                if (absoluteOffset >= s.Start && absoluteOffset < s.End || (s.Length == 0 && absoluteOffset == s.Start))
                    return i;

                if (absoluteOffset >= s.Start)
                    idx = i;
            }

            // If the offset comes before every start, this falls back to 0. Past the last
            // sentence, it gives the last one.
            return idx;
        }

        /// <summary>
        /// Callers hold _gate.
        /// </summary>
        private (int Start, int Length) WordSpanAt(int absolute)
        {
            var text = _currentText;
            if (text.Length == 0) return (0, 0);
            var pos = Math.Clamp(absolute, 0, text.Length - 1);
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            // For trailing whitespace, the scan falls back and widens around the original position
            // instead.
            if (pos >= text.Length) pos = Math.Clamp(absolute, 0, text.Length - 1);
            var start = pos;
            while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
            var end = pos;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            // The length is at least 1, so the highlight is never empty. Example: "ab cd" at 3 →
            // (3, 2).
            return (start, Math.Max(1, end - start));
        }

        private double ComputeProgress(int absoluteOffset)
        {
            int total;
            lock (_gate) total = _currentText.Length;
            return total > 0 ? Math.Clamp(absoluteOffset / (double)total, 0.0, 1.0) : 0.0;
        }

        private void SetStateAndRaise(PlaybackState newState)
        {
            lock (_gate)
            {
                _state = newState;
            }
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            PlaybackState snapshot;
            lock (_gate)
            {
                snapshot = _state;
            }

            // The state is snapshotted now. The UI receives the value at raise time, not at
            // dispatch time.
            BeginOnUi(() => StateChanged?.Invoke(this, snapshot));
        }

        private void RaiseProgress(double value)
        {
            var clamped = Math.Clamp(value, 0.0, 1.0);
            BeginOnUi(() => ProgressChanged?.Invoke(this, clamped));
        }

        // UI callbacks marshal to the dispatcher. BeginInvoke is asynchronous and can be called from a
        // background thread, so the audio/synthesis thread doesn't block on the UI. After shutdown the
        // dispatcher rejects invocations; we swallow that.
        private void BeginOnUi(Action action)
        {
            if (_disposed) return;

            var dispatcher = _uiDispatcher;
            // Checked up front to avoid the cost of queuing during shutdown. The catches below
            // cover the race.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;

            try
            {
                dispatcher.BeginInvoke(action);
            }
            catch (TaskCanceledException)
            {
                // Dispatcher is shutting down.
            }
            catch (InvalidOperationException)
            {
                // Dispatcher disabled / not running; drop the UI notification rather than crash the engine.
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // No lock here. Engine handlers check the volatile flag and exit early.
            _disposed = true;

            // Handlers are detached before the engine is disposed, so late engine events don't
            // reach the controller.
            _engine.WordSpoken -= OnEngineWordSpoken;
            _engine.SpeakCompleted -= OnEngineSpeakCompleted;

            try { _reSpeakTimer?.Stop(); } catch { }

            try
            {
                _engine.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error disposing TTS engine.", ex);
            }
        }
    }
}

using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using System.Speech.Synthesis;

namespace DorreTix.Speech
{
    /// <summary>
    /// TTS engine backed by System.Speech's SpeechSynthesizer (SAPI 5).
    ///
    /// Threading model
    /// ---------------
    /// A single SpeechSynthesizer instance is used for playback — SpeakAsync
    /// returns immediately. Per-call parameter changes (rate, volume, voice)
    /// are applied to that single shared instance.
    ///
    /// Every public interface method acquires a single lock, so callers are
    /// fully serialised. When Speak is called while a prior prompt is still
    /// playing, we explicitly call SpeakAsyncCancelAll() before queueing the
    /// new prompt, so the new prompt does not queue behind the in-flight one.
    /// </summary>
    public sealed class SapiTtsEngine : ITtsEngine, IDisposable
    {
        private readonly ILogger _logger;
        private readonly object _sync = new object();

        private SpeechSynthesizer _synth;
        private string _currentText = string.Empty;
        private volatile Prompt? _currentPrompt;
        private string _currentVoiceName = string.Empty;
        private bool _disposed;

        public event EventHandler<WordSpokenEventArgs>? WordSpoken;
        public event EventHandler? SpeakStarted;
        public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

        public SapiTtsEngine(ILogger logger)
        {
            _logger = logger;
            _synth = CreateSynth();
        }

        // -----------------------------------------------------------------
        // Construction / teardown
        // -----------------------------------------------------------------

        private SpeechSynthesizer CreateSynth()
        {
            var s = new SpeechSynthesizer();

            // Render to the system default audio endpoint.
            s.SetOutputToDefaultAudioDevice();

            s.SpeakProgress += OnSpeakProgress;
            s.SpeakStarted += OnSpeakStarted;
            s.SpeakCompleted += OnSpeakCompleted;

            return s;
        }

        private void DetachSynth(SpeechSynthesizer synth)
        {
            try
            {
                synth.SpeakProgress -= OnSpeakProgress;
                synth.SpeakStarted -= OnSpeakStarted;
                synth.SpeakCompleted -= OnSpeakCompleted;
            }
            catch { /* already detached */ }
        }

        /// <summary>
        /// Tears down the existing SpeechSynthesizer and creates a fresh one.
        ///
        /// Why: a SpeechSynthesizer whose SelectVoice() call threw an InvalidOperation
        /// or COMException may be left unusable. Cycling the whole object lets the
        /// next Speak recover instead of failing for the rest of the session.
        /// </summary>
        private void RecreateSynth()
        {
            var old = _synth;
            DetachSynth(old);
            // Dispose errors on an instance that may already be broken are swallowed so that
            // recreation always proceeds.
            try { old.Dispose(); } catch { }

            _synth = CreateSynth();

            // Wipe the voice we believe is selected — the new instance has the
            // default voice and we'll re-select on the next Speak call.
            _currentVoiceName = string.Empty;
        }

        // -----------------------------------------------------------------
        // ITtsEngine: voice enumeration
        // -----------------------------------------------------------------

        public IReadOnlyList<VoiceDescriptor> GetVoices()
        {
            var result = new List<VoiceDescriptor>();

            lock (_sync)
            {
                if (_disposed)
                    return result;

                try
                {
                    // Enumeration runs through the shared instance under the lock, so it cannot
                    // overlap a RecreateSynth.
                    foreach (var installed in _synth.GetInstalledVoices())
                    {
                        try
                        {
                            if (installed == null || !installed.Enabled)
                                continue;

                            var info = installed.VoiceInfo;

                            // Name is used both as id and as display name. The id must be the
                            // exact string that SelectVoice accepts.
                            result.Add(new VoiceDescriptor(
                                info.Name,
                                info.Name,
                                info.Culture?.Name ?? string.Empty,
                                info.Gender.ToString(),
                                info.Age.ToString(),
                                "SAPI5"));
                        }
                        catch (Exception ex)
                        {
                            // One broken voice shouldn't abort the whole enumeration.
                            _logger.Warn("Skipping a broken SAPI voice during enumeration: " + ex.Message);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Lost the race with Dispose() — return whatever we have.
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to enumerate SAPI voices.", ex);
                }
            }

            return result;
        }

        // -----------------------------------------------------------------
        // ITtsEngine: playback control
        // -----------------------------------------------------------------

        public void Speak(string text, SpeechParameters p)
        {
            // A null text is ignored without cancelling current speech. An empty string still
            // cancels and then queues an empty prompt.
            if (text == null)
                return;

            lock (_sync)
            {
                // Every public member checks _disposed under the lock, so after Dispose these
                // calls do nothing and the state properties report false.
                if (_disposed)
                    return;

                try
                {
                    // Undo any previous pause so this call doesn't stack behind
                    // it.
                    if (_synth.State == SynthesizerState.Paused)
                    {
                        _synth.Resume();
                    }

                    // Cancel anything queued or playing, then play this new
                    // prompt immediately.
                    _synth.SpeakAsyncCancelAll();

                    // A null or empty VoiceId keeps whichever voice is already active.
                    if (!string.IsNullOrEmpty(p.VoiceId))
                        ApplyVoice(p.VoiceId);

                    // SAPI rate runs from -10 to 10 and volume from 0 to 100. Out-of-range input
                    // is clamped, for example a rate of 15 becomes 10 and a volume of -5 becomes
                    // 0.
                    _synth.Rate = Math.Clamp(p.Rate, -10, 10);
                    _synth.Volume = Math.Clamp(p.Volume, 0, 100);

                    // Cancellation happens before the voice, rate and volume are set, so a prompt
                    // still in flight is never heard with the new settings.
                    _currentText = text;
                    // The prompt reference is stored so OnSpeakCompleted can tell this prompt's
                    // completion apart from those of prompts cancelled a moment earlier.
                    _currentPrompt = _synth.SpeakAsync(text);
                }
                catch (ObjectDisposedException)
                {
                    // Speak raced with Dispose.
                }
                catch (Exception ex)
                {
                    _logger.Error("SAPI Speak failed.", ex);

                    // A failed Speak still raises SpeakCompleted with false and the exception, so
                    // subscribers waiting for completion are not left hanging.
                    _currentPrompt = null;
                    RaiseSpeakCompleted(new SpeakCompletedEventArgs(false, ex));
                }
            }
        }

        /// <summary>
        /// Attempts SelectVoice; on a failure that suggests the synthesizer itself
        /// is wedged (COMException / InvalidOperationException), it recycles the
        /// SpeechSynthesizer and tries once more against the fresh instance.
        /// </summary>
        private void ApplyVoice(string voiceName)
        {
            // Selection is skipped when the name matches the last one that succeeded. The
            // comparison is ordinal, so names differing only in case still trigger SelectVoice.
            if (string.Equals(voiceName, _currentVoiceName, StringComparison.Ordinal))
                return;

            try
            {
                _synth.SelectVoice(voiceName);
                _currentVoiceName = voiceName;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                _logger.Warn($"SelectVoice('{voiceName}') failed ({ex.GetType().Name}); recreating synthesizer and retrying once.");

                // This replaces _synth and resets _currentVoiceName, so the retry below always
                // runs against the fresh instance. It also runs under the caller's lock, so no
                // other method sees the old instance.
                RecreateSynth();

                try
                {
                    _synth.SelectVoice(voiceName);
                    _currentVoiceName = voiceName;
                }
                catch (Exception retryEx)
                {
                    _logger.Error(
                        $"SelectVoice('{voiceName}') still failed after recreate; falling back to default voice.",
                        retryEx);
                    // Clearing the remembered name makes the next Speak try this voice again
                    // instead of skipping it as already selected.
                    _currentVoiceName = string.Empty;
                }
            }
            catch (ArgumentException ex)
            {
                // Voice genuinely missing — keep using whatever is active.
                _logger.Warn($"Requested voice '{voiceName}' is not available: " + ex.Message);
                // An empty name never equals a requested non-empty VoiceId, so the next call
                // retries selection.
                _currentVoiceName = string.Empty;
            }
        }

        public void Pause()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                try
                {
                    // Pause is only issued while speaking, so calling it when idle or already
                    // paused does nothing.
                    if (_synth.State == SynthesizerState.Speaking)
                        _synth.Pause();
                }
                catch (ObjectDisposedException)
                {
                    // Pause raced with Dispose.
                }
                catch (Exception ex)
                {
                    _logger.Warn("SAPI Pause failed: " + ex.Message);
                }
            }
        }

        public void Resume()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                try
                {
                    if (_synth.State == SynthesizerState.Paused)
                        _synth.Resume();
                }
                catch (ObjectDisposedException)
                {
                    // Resume raced with Dispose.
                }
                catch (Exception ex)
                {
                    _logger.Warn("SAPI Resume failed: " + ex.Message);
                }
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                try
                {
                    // A paused synthesizer is resumed before cancelling.
                    if (_synth.State == SynthesizerState.Paused)
                        _synth.Resume();

                    _synth.SpeakAsyncCancelAll();
                    // Nulling the prompt makes the cancelled prompt's later completion be reported
                    // with true.
                    _currentPrompt = null;
                }
                catch (ObjectDisposedException)
                {
                    // Stop raced with Dispose — treat as success.
                }
                catch (Exception ex)
                {
                    _logger.Warn("SAPI Stop failed: " + ex.Message);
                }
            }
        }

        public void SetLiveVolume(int volume)
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                try
                {
                    // This changes only the volume of the shared instance. The rate and voice from
                    // the last Speak stay in effect.
                    _synth.Volume = Math.Clamp(volume, 0, 100);
                }
                catch (ObjectDisposedException)
                {
                    // Volume change raced with Dispose.
                }
                catch (Exception ex)
                {
                    _logger.Warn("SAPI SetLiveVolume failed: " + ex.Message);
                }
            }
        }

        public bool IsSpeaking
        {
            get
            {
                lock (_sync)
                {
                    if (_disposed)
                        return false;
                    try
                    {
                        // Any failure reading State is reported as not speaking instead of being
                        // thrown.
                        return _synth.State == SynthesizerState.Speaking;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        public bool IsPaused
        {
            get
            {
                lock (_sync)
                {
                    if (_disposed)
                        return false;
                    try
                    {
                        return _synth.State == SynthesizerState.Paused;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        // -----------------------------------------------------------------
        // SpeechSynthesizer event handlers
        // -----------------------------------------------------------------

        private void OnSpeakProgress(object? sender, SpeakProgressEventArgs e)
        {
            // Snapshot the subscribers once so a late-attaching handler cannot
            // race the check/invoke.
            var handler = WordSpoken;
            if (handler == null)
                return;

            try
            {
                // The subscriber runs on the synthesizer's event thread, not the UI thread.
                // Exceptions are contained so a failing caption handler cannot break playback.
                handler(
                    this,
                    new WordSpokenEventArgs(
                        e.CharacterPosition,
                        e.CharacterCount,
                        e.Text ?? string.Empty));
            }
            catch (Exception ex)
            {
                _logger.Warn("WordSpoken subscriber threw: " + ex.Message);
            }
        }

        private void OnSpeakStarted(object? sender, SpeakStartedEventArgs e)
        {
            try
            {
                SpeakStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.Warn("SpeakStarted subscriber threw: " + ex.Message);
            }
        }

        private void OnSpeakCompleted(object? sender, System.Speech.Synthesis.SpeakCompletedEventArgs e)
        {
            // A prompt that is no longer the current one was cancelled via
            // SpeakAsyncCancelAll by Stop()/Speak(); it is reported as such.
            var current = _currentPrompt;
            // The flag is true when the finished prompt is not the one last queued, which covers
            // prompts dropped by SpeakAsyncCancelAll in Speak, Stop or Dispose. Only the current
            // prompt's own completion yields false.
            bool cancelled = !ReferenceEquals(e.Prompt, current);

            // Clear only our own prompt. A late completion from a cancelled prompt must not wipe
            // the reference to the newer one that is still playing, nor may this one if Speak
            // has stored a newer prompt since it was read.
            if (!cancelled)
                Interlocked.CompareExchange(ref _currentPrompt, null, current);

            RaiseSpeakCompleted(new SpeakCompletedEventArgs(cancelled, e.Error));
        }

        private void RaiseSpeakCompleted(SpeakCompletedEventArgs args)
        {
            try
            {
                SpeakCompleted?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                _logger.Warn("SpeakCompleted subscriber threw: " + ex.Message);
            }
        }

        // -----------------------------------------------------------------
        // WAV export
        //
        // SetOutputToWaveFile is hard to combine with the live SpeakAsync
        // loop on the same instance (SetOutputTo* replaces the rendering
        // target of the instance). A short-lived private SpeechSynthesizer
        // is used for the export instead, which keeps the main playback
        // path simple.
        // -----------------------------------------------------------------

        public void SpeakToWavFile(string text, SpeechParameters p, string wavPath)
        {
            if (text == null)
                return;

            SpeechSynthesizer? synth = null;
            try
            {
                // This instance is separate from _synth and is never locked or subscribed to, so
                // export raises no WordSpoken or SpeakCompleted events and does not change the
                // live playback settings.
                synth = new SpeechSynthesizer();

                if (!string.IsNullOrEmpty(p.VoiceId))
                {
                    try
                    {
                        // A voice that fails here falls back to the default voice without
                        // recreating anything, because the instance is discarded afterwards.
                        synth.SelectVoice(p.VoiceId);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(
                            $"WAV export: voice '{p.VoiceId}' unavailable ({ex.Message}); using default voice.");
                    }
                }

                synth.Rate = Math.Clamp(p.Rate, -10, 10);
                synth.Volume = Math.Clamp(p.Volume, 0, 100);

                synth.SetOutputToWaveFile(wavPath);
                // Speak is synchronous, so this call blocks the caller until the whole text is
                // written to the file.
                synth.Speak(text);
            }
            catch (Exception ex)
            {
                // Failures are logged and passed on to the caller; a partial file may remain at
                // wavPath.
                _logger.Error("Failed to export speech to WAV '" + wavPath + "'.", ex);
                throw;
            }
            finally
            {
                if (synth != null)
                {
                    // Switching output to null before Dispose releases the wave file handle even
                    // if Dispose throws.
                    try { synth.SetOutputToNull(); } catch { }
                    try { synth.Dispose(); } catch { }
                }
            }
        }

        // -----------------------------------------------------------------
        // IDisposable
        // -----------------------------------------------------------------

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;

                // Drop the prompt reference BEFORE tearing down the synth so a
                // late OnSpeakCompleted that races us classifies the prompt as
                // cancelled.
                _currentPrompt = null;

                // Cancelling queued prompts before detaching means their completions fire while
                // the handlers may still be attached. Because _currentPrompt is already null, each
                // one is reported as true.
                try { _synth.SpeakAsyncCancelAll(); } catch { }

                DetachSynth(_synth);
                try { _synth.Dispose(); } catch { }
            }
        }
    }
}

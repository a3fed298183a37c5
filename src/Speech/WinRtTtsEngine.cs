/*
 * Implements ITtsEngine without producing speech: it reports an empty voice list, Speak and
 * SpeakToWavFile throw NotSupportedException, and pause, resume, stop and live volume do nothing.
 * SpeechController catches the Speak exception, logs it and returns to Idle, so a read through
 * this engine ends without audio.
 */
using DorreTix.Models;
using System;
using System.Collections.Generic;

namespace DorreTix.Speech
{
    /// <summary>
    /// Placeholder <see cref="ITtsEngine"/>: reports no voices and does not support speaking.
    /// </summary>
    public sealed class WinRtTtsEngine : ITtsEngine
    {
        public event EventHandler<WordSpokenEventArgs>? WordSpoken;
        public event EventHandler? SpeakStarted;
        public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

        public IReadOnlyList<VoiceDescriptor> GetVoices() => Array.Empty<VoiceDescriptor>();
        public void Speak(string text, SpeechParameters p) => throw new NotSupportedException("WinRT engine not implemented in v1");
        public void Pause() { }
        public void Resume() { }
        public void Stop() { }
        public void SetLiveVolume(int volume) { }
        public bool IsSpeaking => false;
        public bool IsPaused => false;
        public void SpeakToWavFile(string text, SpeechParameters p, string wavPath) => throw new NotSupportedException("WinRT engine not implemented in v1");
        /// <summary>
        /// Dispose only reads the three events into discards; none of them is raised anywhere in
        /// this class.
        /// </summary>
        public void Dispose() { _ = WordSpoken; _ = SpeakStarted; _ = SpeakCompleted; }
    }
}

/*
 * Stub engine that reports no voices and throws NotSupportedException from Speak and
 * SpeakToWavFile. Its control methods do nothing, and it never reports speaking or paused.
 */
using System;
using System.Collections.Generic;
using DorreTix.Models;

namespace DorreTix.Speech;

public sealed class CloudTtsEngine : ITtsEngine
{
    public IReadOnlyList<VoiceDescriptor> GetVoices() => Array.Empty<VoiceDescriptor>();
    public void Speak(string text, SpeechParameters p) => throw new NotSupportedException("Cloud engine not implemented in v1");
    public void Pause() {}
    public void Resume() {}
    public void Stop() {}
    public void SetLiveVolume(int volume) {}
    public bool IsSpeaking => false;
    public bool IsPaused => false;
    public void SpeakToWavFile(string text, SpeechParameters p, string wavPath) => throw new NotSupportedException("Cloud engine not implemented in v1");
    public event EventHandler<WordSpokenEventArgs>? WordSpoken;
    public event EventHandler? SpeakStarted;
    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;
    /// <summary>
    /// Dispose only reads the three events and never raises them; nothing is released.
    /// </summary>
    public void Dispose() { _ = WordSpoken; _ = SpeakStarted; _ = SpeakCompleted; }
}

/*
 * Speech engine contract: lists voices, speaks text with given parameters, pauses, resumes or
 * stops, and reports IsSpeaking and IsPaused. It raises start, word and completion events.
 * SetLiveVolume changes the volume while speech is playing.
 */
using System;
using System.Collections.Generic;
using DorreTix.Models;

namespace DorreTix.Speech
{
    public interface ITtsEngine : IDisposable
    {
        IReadOnlyList<VoiceDescriptor> GetVoices();
        void Speak(string text, SpeechParameters p);
        void Pause();
        void Resume();
        void Stop();
        void SetLiveVolume(int volume);
        bool IsSpeaking { get; }
        bool IsPaused { get; }
        event EventHandler<WordSpokenEventArgs> WordSpoken;
        event EventHandler SpeakStarted;
        event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        /// <summary>Synthesizes text into a WAV file. Doesn't affect playback state.</summary>
        void SpeakToWavFile(string text, SpeechParameters p, string wavPath);
    }
}

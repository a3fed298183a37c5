/*
 * Reading contract over speech: Read starts on text, while State and StateChanged track idle,
 * speaking or paused. WordSpoken, ProgressChanged and CurrentSentenceStartOffset report position
 * as reading goes on. It also lists voices, moves between sentences, re-reads, previews a voice,
 * reloads parameters from settings, and exports the current text to WAV or MP3.
 */
using System;
using System.Collections.Generic;
using DorreTix.Models;

namespace DorreTix.Speech
{
    public interface ISpeechController : IDisposable
    {
        PlaybackState State { get; }
        string CurrentText { get; }
        int CurrentSentenceStartOffset { get; }
        IReadOnlyList<VoiceDescriptor> GetVoices();
        void Read(string text);
        void TogglePauseResume();
        void Pause();
        void Resume();
        void Stop();
        void ReRead();
        void Preview(string sampleText, string voiceId);
        void NextSentence();
        void PreviousSentence();
        void RefreshParametersFromSettings();
        void ExportCurrentToWav(string wavPath);
        void ExportCurrentToMp3(string mp3Path);
        event EventHandler<PlaybackState> StateChanged;
        event EventHandler<WordSpokenEventArgs> WordSpoken;
        event EventHandler<double> ProgressChanged;
    }
}

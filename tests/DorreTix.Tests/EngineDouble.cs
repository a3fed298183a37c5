using DorreTix.Models;
using DorreTix.Speech;

namespace DorreTix.Tests;

/// <summary>
/// An engine that records what it is told and raises word and completion events when a test says
/// so, for the cases the real engine cannot make here (it has no audio device, so no word marks).
/// </summary>
internal sealed class EngineDouble : ITtsEngine
{
    public List<(string Text, SpeechParameters Parameters)> Spoken { get; } = new();
    public List<string> Calls { get; } = new();
    public List<VoiceDescriptor> Voices { get; } = new();
    public bool ThrowOnSpeak { get; set; }
    public bool ThrowOnStop { get; set; }

    public IReadOnlyList<VoiceDescriptor> GetVoices() => Voices;

    public void Speak(string text, SpeechParameters p)
    {
        if (ThrowOnSpeak) throw new InvalidOperationException("engine failed");
        Spoken.Add((text, p));
    }

    public void Pause() => Calls.Add("Pause");
    public void Resume() => Calls.Add("Resume");

    public void Stop()
    {
        Calls.Add("Stop");
        if (ThrowOnStop) throw new InvalidOperationException("stop failed");
    }

    public void SetLiveVolume(int volume) => Calls.Add("Volume " + volume);
    public void SpeakToWavFile(string text, SpeechParameters p, string wavPath) => Calls.Add("Wav");
    public bool IsSpeaking => false;
    public bool IsPaused => false;
    public event EventHandler<WordSpokenEventArgs>? WordSpoken;
    public event EventHandler? SpeakStarted { add { } remove { } }
    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    public void Word(int position, int count) => WordSpoken?.Invoke(this, new WordSpokenEventArgs(position, count, string.Empty));
    public void Complete(bool cancelled) => SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(cancelled));
    public void Dispose() { }
}

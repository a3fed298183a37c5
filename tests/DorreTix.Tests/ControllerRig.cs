using System.Windows.Threading;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;

namespace DorreTix.Tests;

/// <summary>The real controller, settings and preprocessor over an <see cref="EngineDouble"/>.</summary>
internal sealed class ControllerRig
{
    public ControllerRig()
    {
        File.Delete(AppInfo.SettingsPath);
        Settings = new SettingsService(Logger);
        Engine.Voices.AddRange(new[]
        {
            new VoiceDescriptor("a:1", "Anna", "en-US", "Female", "Adult"),
            new VoiceDescriptor("b:2", "Ben", "en-GB", "Male", "Adult"),
        });
        Controller = new SpeechController(Engine, new TextPreprocessor(), Settings, Logger, Dispatcher);
        Controller.WordSpoken += (_, e) => Words.Add((e.CharacterPosition, e.CharacterCount));
        Controller.ProgressChanged += (_, p) => Progress.Add(p);
    }

    public FileLogger Logger { get; } = new();
    public Dispatcher Dispatcher { get; } = new();
    public EngineDouble Engine { get; } = new();
    public SettingsService Settings { get; }
    public SpeechController Controller { get; }
    public List<(int Position, int Count)> Words { get; } = new();
    public List<double> Progress { get; } = new();

    /// <summary>Waits until the events queued on the dispatcher so far have been raised.</summary>
    public void Drain() => Dispatcher.BeginInvoke(() => { }).Wait();
}

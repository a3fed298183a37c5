using System.Windows.Threading;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;

namespace DorreTix.Tests;

/// <summary>
/// What App.OnStartup builds, less what needs Windows (SAPI, hotkeys, selection capture, windows):
/// the services, the neural engine behind the composite, the controller and the actions, all on one
/// dispatcher, with settings and voices in the temporary data folder.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public AppFixture()
    {
        File.Delete(AppInfo.SettingsPath);
        TestData.InstallModelFiles();
        Settings = new SettingsService(Logger);
        Neural = new SherpaOnnxTtsEngine(Logger, Dispatcher, Settings);
        Controller = new SpeechController(new CompositeTtsEngine(new ITtsEngine[] { Neural }, Logger), new TextPreprocessor(), Settings, Logger, Dispatcher);
        Actions = new AppActions(Capture, Controller, Settings, Logger);
        Catalog = new VoiceCatalogService(Logger);
        Acquisition = new VoiceAcquisitionService(Logger);
        Updates = new UpdateService(Logger, Dispatcher);
    }

    public Dispatcher Dispatcher { get; } = new();
    public FileLogger Logger { get; } = new();
    public SettingsService Settings { get; }
    public SherpaOnnxTtsEngine Neural { get; }
    public SpeechController Controller { get; }
    public CapturedText Capture { get; } = new();
    public AppActions Actions { get; }
    public VoiceCatalogService Catalog { get; }
    public VoiceAcquisitionService Acquisition { get; }
    public UpdateService Updates { get; }

    /// <summary>Runs <paramref name="work"/> on the dispatcher, as the UI thread runs a command.</summary>
    public Task OnUi(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        Dispatcher.BeginInvoke(async () =>
        {
            try { await work(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>
    /// Keeps the dispatcher busy until the returned gate is set, as a busy UI thread would: the
    /// controller's state changes at once, while the engine's work waits in the queue.
    /// </summary>
    public ManualResetEventSlim HoldUi()
    {
        var gate = new ManualResetEventSlim();
        Dispatcher.BeginInvoke(() => gate.Wait());
        return gate;
    }

    public void Dispose()
    {
        Updates.Dispose();
        Controller.Dispose();
    }

    /// <summary>Selection capture needs Windows; this hands AppActions the text a test sets.</summary>
    public sealed class CapturedText : ISelectionCapture
    {
        public string Text { get; set; } = string.Empty;

        public string CaptureSelection(AppSettings settings) => Text;
    }
}

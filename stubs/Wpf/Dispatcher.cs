// Stand-in for WPF's System.Windows.Threading dispatcher, compiled only into the tests (WPF does
// not run off Windows; the program uses the real one). A dispatcher runs queued work in order on a
// thread of its own; a timer ticks on the dispatcher that created it. Only the members that the
// tested sources call are here.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace System.Windows.Threading;

public enum DispatcherPriority
{
    Send = 10,
}

public sealed class Dispatcher
{
    [ThreadStatic] private static Dispatcher? _current;
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public Dispatcher()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Dispatcher stand-in" };
        _thread.Start();
    }

    /// <summary>The dispatcher of the calling thread; a thread without one gets a new one.</summary>
    public static Dispatcher CurrentDispatcher => _current ??= new Dispatcher();

    public bool HasShutdownStarted => false;
    public bool HasShutdownFinished => false;

    public bool CheckAccess() => Thread.CurrentThread == _thread;

    public Task BeginInvoke(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); Console.Error.WriteLine("Dispatcher work threw: " + ex); }
        });
        return done.Task;
    }

    public void Invoke(Action action, DispatcherPriority priority, CancellationToken ct, TimeSpan timeout)
    {
        if (CheckAccess()) { action(); return; }
        BeginInvoke(action).Wait(timeout, ct);
    }

    private void Run()
    {
        _current = this;
        // As on WPF's UI thread, awaits and Progress<T> callbacks come back to this thread in order.
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        foreach (var action in _queue.GetConsumingEnumerable()) action();
    }

    private sealed class Context(Dispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.BeginInvoke(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) =>
            dispatcher.Invoke(() => d(state), DispatcherPriority.Send, CancellationToken.None, Timeout.InfiniteTimeSpan);
    }
}

public sealed class DispatcherTimer
{
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private Timer? _timer;
    private int _generation;

    public TimeSpan Interval { get; set; }
    private bool _enabled;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        _enabled = true;
        int generation = _generation;
        _timer = new Timer(_ => _dispatcher.BeginInvoke(() =>
        {
            // A tick queued before Stop or a restart is dropped, as WPF's timer never delivers it.
            if (_enabled && generation == _generation) Tick?.Invoke(this, EventArgs.Empty);
        }), null, Interval, Interval);
    }

    public void Stop()
    {
        _enabled = false;
        _generation++;
        _timer?.Dispose();
        _timer = null;
    }
}

// Stand-in for the Windows platform host's UI thread and dispatcher, for running the app headless:
// one dedicated thread drains a queue of actions, with its own SynchronizationContext so awaits
// on it come back to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace HeadlessPlatform;

sealed class HeadlessDispatcher : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public HeadlessDispatcher()
    {
        SynchronizationContext = new UiSynchronizationContext(this);
        _thread = new Thread(Run) { Name = "Headless UI thread", IsBackground = true };
        _thread.Start();
    }

    public SynchronizationContext SynchronizationContext { get; }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    public bool IsRunning => !_queue.IsAddingCompleted;

    public bool IsDispatchRequired => !IsUiThread;

    public bool Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        try
        {
            _queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false; // shut down
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (!IsRunning)
            return false;
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HeadlessDispatcherTimer(this);

    // IDispatcherProvider: the dispatcher belongs to the UI thread only.
    public IDispatcher? GetForCurrentThread() => IsUiThread ? this : null;

    public void Shutdown()
    {
        _queue.CompleteAdding();
        if (!IsUiThread)
            _thread.Join(TimeSpan.FromSeconds(10));
    }

    void Run()
    {
        SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // An exception thrown by a queued action is written to the error output and the trace,
            // and the loop goes on with the next action. On WinUI, an exception left unhandled on
            // the UI thread instead goes to the application's unhandled-exception event and,
            // unless handled there, ends the process.
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[headless] unhandled exception on the UI thread: {e}");
                System.Diagnostics.Trace.WriteLine($"[headless] unhandled exception on the UI thread: {e}");
            }
            if (SynchronizationContext.Current != SynchronizationContext)
                SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        }
    }

    sealed class UiSynchronizationContext(HeadlessDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            if (!dispatcher.Dispatch(() => d(state)))
                throw new InvalidOperationException("The headless UI thread has been shut down.");
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (dispatcher.IsUiThread)
            {
                d(state);
                return;
            }
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            Post(_ =>
            {
                try { d(state); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }, null);
            done.Wait();
            if (error is not null)
                throw error;
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

// Raises Tick on the UI thread every Interval (once if not repeating); the next interval starts
// after the Tick handlers have run.
sealed class HeadlessDispatcherTimer : IDispatcherTimer
{
    readonly HeadlessDispatcher _dispatcher;
    readonly Timer _timer;
    readonly object _lock = new();
    int _generation;

    public HeadlessDispatcherTimer(HeadlessDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _timer = new Timer(_ => OnElapsed());
    }

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning { get; private set; }

    public event EventHandler? Tick;

    public void Start()
    {
        lock (_lock)
        {
            if (IsRunning)
                return;
            IsRunning = true;
            _generation++;
            Arm();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!IsRunning)
                return;
            IsRunning = false;
            _generation++;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    void Arm() => _timer.Change(Interval < TimeSpan.Zero ? TimeSpan.Zero : Interval, Timeout.InfiniteTimeSpan);

    void OnElapsed()
    {
        int generation;
        lock (_lock)
            generation = _generation;

        _dispatcher.Dispatch(() =>
        {
            if (!IsCurrent(generation))
                return;
            try
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                lock (_lock)
                {
                    if (IsRunning && _generation == generation)
                    {
                        if (IsRepeating)
                            Arm();
                        else
                        {
                            IsRunning = false;
                            _generation++;
                        }
                    }
                }
            }
        });
    }

    bool IsCurrent(int generation)
    {
        lock (_lock)
            return IsRunning && _generation == generation;
    }
}

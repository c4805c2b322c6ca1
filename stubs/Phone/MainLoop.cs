// Stands in for the phone's operating system: the app's main (UI) thread with its message loop,
// its dispatcher, and the minimal platform handlers of the application, its window and its pages.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Phone
{
    /// <summary>
    /// The main thread's queue. App callbacks (dispatched actions, await continuations) and typed
    /// commands run here one at a time, as on a phone's UI thread.
    /// </summary>
    sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        private readonly BlockingCollection<Action> _queue = new();
        private readonly int _threadId = Environment.CurrentManagedThreadId;

        public bool IsDispatchRequired => Environment.CurrentManagedThreadId != _threadId;

        public IDispatcher? GetForCurrentThread() => this;

        public bool Dispatch(Action action)
        {
            _queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new LoopTimer(this);

        public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (!IsDispatchRequired)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Dispatch(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs the next queued action; false when none came within the timeout. An exception
        /// that reaches the loop is printed (a phone would end the app there).
        /// </summary>
        public bool RunOne(TimeSpan timeout)
        {
            if (!_queue.TryTake(out var action, timeout))
                return false;
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine("!! Unhandled exception in the app: " + e);
            }
            return true;
        }

        private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
        {
            private Timer? _timer;

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer != null;
            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                _timer = new Timer(_ => loop.Dispatch(() =>
                {
                    if (!IsRepeating)
                        Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    /// <summary>Application handler with a placeholder platform object.</summary>
    sealed class AppHandler : ApplicationHandler
    {
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>Window handler with a placeholder platform object.</summary>
    sealed class PhoneWindowHandler : WindowHandler
    {
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>
    /// Page handler: lets alerts show on the page and completes navigation requests at once.
    /// </summary>
    sealed class PageHandler : ViewHandler<IView, object>
    {
        private static readonly CommandMapper<IView, PageHandler> Commands = new(ViewCommandMapper)
        {
            ["RequestNavigation"] = (_, view, request) =>
                ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request!).NavigationStack),
        };

        public PageHandler() : base(ViewMapper, Commands)
        {
        }

        protected override object CreatePlatformView() => new();
    }
}

using System.Windows.Threading;
using Doppel.Core.Ui;

namespace Doppel.Ui;

/// <summary>
/// コアへ渡す UI スレッド窓口（WPF Dispatcher 版）。
/// </summary>
internal sealed class WpfUiDispatcher : IUiDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfUiDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public bool CheckAccess() => _dispatcher.CheckAccess();

    /// <summary>
    /// Always queues, even on the UI thread: the keyboard hook calls this from inside its callback,
    /// which must return quickly and must not run navigation re-entrantly.
    /// </summary>
    public void Invoke(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
    {
        var dispatcherPriority = priority == UiDispatchPriority.Background
            ? DispatcherPriority.Background
            : DispatcherPriority.Normal;
        _dispatcher.BeginInvoke(action, dispatcherPriority);
    }

    /// <summary>
    /// The timer starts at once and ticks until the returned handle is disposed; one-shot callers
    /// dispose it from their own callback.
    /// </summary>
    public IDisposable StartTimer(TimeSpan interval, Action callback)
    {
        var timer = new DispatcherTimer(interval, DispatcherPriority.Normal, (_, _) => callback(), _dispatcher);
        return new TimerHandle(timer);
    }

    private sealed class TimerHandle : IDisposable
    {
        private readonly DispatcherTimer _timer;

        public TimerHandle(DispatcherTimer timer)
        {
            _timer = timer;
        }

        public void Dispose() => _timer.Stop();
    }
}

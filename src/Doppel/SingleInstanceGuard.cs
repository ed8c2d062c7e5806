namespace Doppel;

/// <summary>
/// 多重起動の防止。名前付き Mutex を最初のインスタンスが保持し、
/// 2 つ目のインスタンスは名前付きイベントで「設定を表示」を 1 つ目へ伝えて終了します。
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    // Local\ keeps both names per session, so another signed-in user can run their own copy.
    private const string MutexName = @"Local\Doppel.ClosedBeta.SingleInstance";
    private const string ShowSettingsEventName = @"Local\Doppel.ClosedBeta.ShowSettings";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _showSettingsEvent;
    private RegisteredWaitHandle? _showSettingsWait;

    private SingleInstanceGuard(Mutex mutex, EventWaitHandle showSettingsEvent)
    {
        _mutex = mutex;
        _showSettingsEvent = showSettingsEvent;
    }

    /// <summary>
    /// Succeeds only when this process created the mutex. The mutex is owned by the calling (UI)
    /// thread, which is also the thread that disposes the guard in App.OnExit.
    /// </summary>
    public static bool TryAcquire(out SingleInstanceGuard? guard)
    {
        var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            guard = null;
            return false;
        }

        guard = new SingleInstanceGuard(
            mutex,
            new EventWaitHandle(false, EventResetMode.AutoReset, ShowSettingsEventName));
        return true;
    }

    /// <summary>
    /// Returns false when the first instance has no event open (it is still starting or already
    /// exiting); the second instance then just exits.
    /// </summary>
    public static bool TryNotifyExistingInstanceToShowSettings()
    {
        if (!EventWaitHandle.TryOpenExisting(ShowSettingsEventName, out var showSettingsEvent))
            return false;

        using (showSettingsEvent)
        {
            return showSettingsEvent.Set();
        }
    }

    /// <summary>
    /// The handler runs on a thread-pool thread once per notification; the caller marshals it to
    /// the UI thread.
    /// </summary>
    public void SetShowSettingsHandler(Action handler)
    {
        _showSettingsWait?.Unregister(null);
        _showSettingsWait = ThreadPool.RegisterWaitForSingleObject(
            _showSettingsEvent,
            (_, _) => handler(),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        _showSettingsWait?.Unregister(null);
        _showSettingsWait = null;
        _showSettingsEvent.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}

/*
 * Abstracts UI-thread dispatch: checking thread access, queuing an action at a priority, and
 * starting a callback timer.
 */
namespace Doppel.Core.Ui;

public enum UiDispatchPriority
{
    Normal = 0,
    Background = 1,
}

public interface IUiDispatcher
{
    bool CheckAccess();

    void Invoke(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal);

    IDisposable StartTimer(TimeSpan interval, Action callback);
}

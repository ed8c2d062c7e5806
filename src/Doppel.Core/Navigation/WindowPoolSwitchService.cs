using Doppel.Core.Ui;
using Doppel.Interop;

namespace Doppel.Navigation;

/// <summary>
/// 2 VD ウィンドウプール（テスト）: the user stays on one physical desktop while the layout's
/// desktop ids act as logical desktops. A switch parks the current logical desktop's windows on a
/// second physical desktop and brings the target's windows over, so the OS never switches. Each
/// window remembers its logical desktop; Reset moves every window back to that desktop and
/// switches to the logical desktop in use, leaving the user where they were.
/// </summary>
internal sealed class WindowPoolSwitchService
{
    private readonly Action<string>? _log;
    private readonly IUiDispatcher? _ui;
    private readonly VirtualDesktopOperations _operations = new();
    private readonly VirtualDesktopWindowLister _lister = new();
    private readonly Dictionary<nint, Guid> _windowHomes = new();
    private Guid _visibleDesktopId;
    private Guid _parkingDesktopId;

    public WindowPoolSwitchService(Action<string>? log, IUiDispatcher? ui)
    {
        _log = log;
        _ui = ui;
    }

    public bool IsInitialized { get; private set; }

    public Guid CurrentLogicalDesktopId { get; private set; }

    /// <summary>Makes sure a second physical desktop exists, creating one if needed.</summary>
    public bool TryPreparePoolDesktops(out string? error) =>
        TryChoosePoolDesktops(_operations.GetCurrentDesktopId(), out error);

    /// <summary>
    /// Starts tracking: every window on a known desktop belongs to that logical desktop, and the
    /// current physical desktop becomes both the visible one and the current logical one.
    /// </summary>
    public bool TryInitialize(Guid currentPhysicalId, IReadOnlyList<Guid> knownDesktopIds)
    {
        string? error = "現在のデスクトップがレイアウトにありません。";
        if (!knownDesktopIds.Contains(currentPhysicalId) || !TryChoosePoolDesktops(currentPhysicalId, out error))
        {
            _log?.Invoke($"ウィンドウプール: 初期化できません — {error}");
            return false;
        }

        _windowHomes.Clear();
        foreach (var desktopId in knownDesktopIds)
        {
            foreach (var window in ListPoolWindows(desktopId))
                _windowHomes[window.Handle] = desktopId;
        }

        CurrentLogicalDesktopId = currentPhysicalId;
        IsInitialized = true;
        _log?.Invoke($"ウィンドウプール: 初期化しました（ウィンドウ {_windowHomes.Count} 件を追跡）");
        return true;
    }

    public bool TrySwitchToLogicalDesktop(Guid target, out string? error)
    {
        error = null;
        if (!IsInitialized)
        {
            error = "ウィンドウプールが初期化されていません。";
            return false;
        }

        if (target == CurrentLogicalDesktopId)
            return true;

        // Windows on the visible desktop belong to the logical desktop being left, including ones
        // opened since the last switch.
        foreach (var window in ListPoolWindows(_visibleDesktopId))
        {
            _windowHomes[window.Handle] = CurrentLogicalDesktopId;
            if (!_operations.TryMoveViewToDesktop(window.Handle, _parkingDesktopId, out var parkError))
                _log?.Invoke($"ウィンドウプール: 退避失敗 {window.Title} — {parkError}");
        }

        var shown = new List<nint>();
        foreach (var (handle, home) in _windowHomes.ToList())
        {
            if (home != target)
                continue;

            if (_operations.TryMoveViewToDesktop(handle, _visibleDesktopId, out _))
                shown.Add(handle);
            else
                _windowHomes.Remove(handle); // 閉じられたウィンドウ
        }

        CurrentLogicalDesktopId = target;
        _log?.Invoke($"ウィンドウプール: 論理デスクトップを切り替えました（ウィンドウ {shown.Count} 件）");

        if (shown.Count > 0)
        {
            // Focus stays on a parked window otherwise; it runs after the moves have settled.
            var first = shown[0];
            if (_ui is null)
                WindowActivator.TryActivate(first);
            else
                _ui.Invoke(() => WindowActivator.TryActivate(first), UiDispatchPriority.Background);
        }

        return true;
    }

    public void Reset()
    {
        if (IsInitialized)
        {
            foreach (var window in ListPoolWindows(_visibleDesktopId))
                _windowHomes[window.Handle] = CurrentLogicalDesktopId;

            var desktops = _operations.GetAllDesktopIds();
            foreach (var (handle, home) in _windowHomes)
            {
                if (desktops.Contains(home))
                    _operations.TryMoveViewToDesktop(handle, home, out _);
            }

            if (CurrentLogicalDesktopId != _visibleDesktopId && desktops.Contains(CurrentLogicalDesktopId))
                _operations.TrySwitchToDesktop(CurrentLogicalDesktopId, out _);

            _log?.Invoke($"ウィンドウプール: ウィンドウ {_windowHomes.Count} 件を元のデスクトップに戻しました。");
        }

        _windowHomes.Clear();
        CurrentLogicalDesktopId = Guid.Empty;
        IsInitialized = false;
    }

    private bool TryChoosePoolDesktops(Guid visibleId, out string? error)
    {
        if (!_operations.IsAvailable || visibleId == Guid.Empty)
        {
            error = "内部 COM API が利用できないか、現在のデスクトップを取得できません。";
            return false;
        }

        var parkingId = _operations.GetAllDesktopIds().FirstOrDefault(id => id != visibleId);
        if (parkingId == Guid.Empty)
        {
            if (!_operations.TryCreateDesktop(out parkingId, out error))
                return false;
            // Creating may leave the OS on the new desktop.
            _operations.TrySwitchToDesktop(visibleId, out _);
        }

        _visibleDesktopId = visibleId;
        _parkingDesktopId = parkingId;
        error = null;
        return true;
    }

    /// <summary>Pinned windows show everywhere and this app's own windows stay put.</summary>
    private IEnumerable<DesktopWindowInfo> ListPoolWindows(Guid desktopId) =>
        _lister.ListWindowsForDesktop(desktopId, nint.Zero)
            .Where(window => !window.IsPinned && window.ProcessId != Environment.ProcessId)
            .ToList();
}

/*
 * Drives a WPF overlay that shows a grid of virtual desktops and the windows on the selected one,
 * and performs switches, window moves and renames through delegates the caller supplies. The
 * public entry points may be called from any thread: each checks the dispatcher and either runs
 * its Core method directly or queues it with BeginInvoke. A new overlay window is created on every
 * show and destroyed on hide, so a null _overlayWindow means nothing is on screen. While the
 * overlay stays open, each switch or move rebuilds the snapshot, moves the overlay onto the
 * current desktop and reloads the window list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Doppel.Interop;
using Doppel.Navigation;

namespace Doppel;

public sealed class XmbOverlayService : IDisposable
{
    private readonly IVirtualDesktopManager _desktopManager;
    private readonly VirtualDesktopWindowLister _windowLister = new();
    private readonly VirtualDesktopOperations _operations = new();
    private readonly VirtualDesktopPinService _pinService = new();
    private readonly Dispatcher _dispatcher;
    private readonly Func<DesktopMapSnapshot> _buildSnapshot;
    private readonly Func<Guid> _getCurrentDesktopId;
    private readonly Func<Guid, bool> _trySwitchToDesktop;
    private readonly Func<nint, Guid, bool> _tryMoveWindowToDesktop;
    private readonly Func<Guid, string, bool>? _tryRenameDesktop;
    private readonly Action? _onHidden;
    private readonly Action<string>? _log;

    /// <summary>
    /// Null whenever no overlay exists; DestroyOverlayWindow clears it before closing, so handlers
    /// that re-enter during Close already see null.
    /// </summary>
    private XmbOverlayWindow? _overlayWindow;
    private bool _disposed;

    /// <summary>
    /// Only Show reads this flag, so disabling it does not close an overlay that is already open.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public XmbOverlayService(
        Func<DesktopMapSnapshot> buildSnapshot,
        Func<Guid> getCurrentDesktopId,
        Func<Guid, bool> trySwitchToDesktop,
        Func<nint, Guid, bool> tryMoveWindowToDesktop,
        Action<string>? log = null,
        Action? onHidden = null,
        Func<Guid, string, bool>? tryRenameDesktop = null)
    {
        _buildSnapshot = buildSnapshot;
        _getCurrentDesktopId = getCurrentDesktopId;
        _trySwitchToDesktop = trySwitchToDesktop;
        _tryMoveWindowToDesktop = tryMoveWindowToDesktop;
        _tryRenameDesktop = tryRenameDesktop;
        _log = log;
        _onHidden = onHidden;
        // This manager is used only to move the overlay's own window onto the current desktop.
        _desktopManager = VirtualDesktopCom.CreateDesktopManager();
        // Captures the application dispatcher, so the service must be constructed after a WPF
        // Application exists, otherwise Application.Current is null and this line throws.
        _dispatcher = Application.Current.Dispatcher;
    }

    public bool IsVisible => _overlayWindow?.IsVisible ?? false;

    public bool IsEditingName => _overlayWindow?.IsEditingName ?? false;

    public void Show()
    {
        if (!IsEnabled || _disposed || IsVisible)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            ShowCore();
            return;
        }

        // BeginInvoke returns at once, so IsVisible can still be false right after Show returns on
        // a non-UI thread.
        _dispatcher.BeginInvoke(new Action(ShowCore));
    }

    public void Navigate(DesktopNavigationDirection direction)
    {
        if (!IsVisible || _disposed)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            NavigateCore(direction);
            return;
        }

        _dispatcher.BeginInvoke(new Action(() => NavigateCore(direction)));
    }

    public void ConfirmAndHide()
    {
        if (!IsVisible || _disposed)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            ConfirmAndHideCore();
            return;
        }

        _dispatcher.BeginInvoke(new Action(ConfirmAndHideCore));
    }

    /// <summary>
    /// Unlike the other entry points, Hide has no visibility or disposed check here; HideCore
    /// returns when there is no window.
    /// </summary>
    public void Hide()
    {
        if (_dispatcher.CheckAccess())
        {
            HideCore();
            return;
        }

        _dispatcher.BeginInvoke(new Action(HideCore));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Dispose closes the window without invoking _onHidden, unlike HideCore.
        DestroyOverlayWindow();
        _disposed = true;
    }

    private void ShowCore()
    {
        // Any previous window is discarded, so every show starts from a fresh window with cleared
        // label overrides.
        DestroyOverlayWindow();

        _overlayWindow = CreateOverlayWindow();
        _overlayWindow.ClearLabelOverrides();
        _overlayWindow.PrepareForShow();

        var snapshot = _buildSnapshot();
        if (snapshot is null || snapshot.Cells.Count == 0)
        {
            // When the map is empty, the freshly created window is destroyed before it is ever
            // shown.
            DestroyOverlayWindow();
            Log("XMB: 表示できるデスクトップマップがありません。");
            return;
        }

        var currentDesktopId = _getCurrentDesktopId();
        _overlayWindow.SetSnapshot(snapshot, currentDesktopId);

        // Forcing the handle before Show lets the overlay be placed on the current desktop and
        // excluded from the window list before it appears.
        var hwnd = EnsureOverlayHandle();
        MoveOverlayToDesktop(hwnd, currentDesktopId);
        LoadWindowsForSelectedDesktop();

        _overlayWindow.Show();
        _overlayWindow.Activate();
        _overlayWindow.Focus();
        _overlayWindow.EnsureTopmost();
        _overlayWindow.PlayFadeIn();
        Log("XMB: オーバーレイを表示しました。");
    }

    private void NavigateCore(DesktopNavigationDirection direction)
    {
        if (_overlayWindow is null)
        {
            return;
        }

        // If the selection does not change, no desktop switch happens.
        if (!_overlayWindow.TryMoveSelection(direction))
        {
            return;
        }

        // Each navigation step switches the real desktop immediately while keeping the overlay
        // open.
        SwitchToSelectedDesktop(keepOverlay: true);
    }

    private void ConfirmAndHideCore()
    {
        if (_overlayWindow is null)
        {
            HideCore();
            return;
        }

        SwitchToSelectedDesktop(keepOverlay: false);
    }

    private void HideCore()
    {
        // Also keeps _onHidden from firing twice when hide is requested again after the overlay
        // has gone.
        if (_overlayWindow is null || !IsVisible)
        {
            return;
        }

        _onHidden?.Invoke();
        DestroyOverlayWindow();
        Log("XMB: オーバーレイを閉じました。");
    }

    private void DestroyOverlayWindow()
    {
        if (_overlayWindow is null)
        {
            return;
        }

        var window = _overlayWindow;
        _overlayWindow = null;
        // Exceptions from Close are swallowed; the field is already null, so the service treats
        // the overlay as gone even if closing failed.
        try { window.Close(); } catch { }
    }

    private XmbOverlayWindow CreateOverlayWindow()
    {
        var window = new XmbOverlayWindow();
        // Selection keeps the overlay open, while confirmation closes it. ConfirmRequested and
        // DismissRequested go through the public methods, so they recheck visibility and disposal.
        window.DesktopSelected += desktopId => SwitchToDesktop(desktopId, keepOverlay: true);
        window.DesktopConfirmed += desktopId => SwitchToDesktop(desktopId, keepOverlay: false);
        window.ConfirmRequested += ConfirmAndHide;
        window.DismissRequested += Hide;
        window.DesktopRenameRequested += OnDesktopRenameRequested;
        window.WindowMoveRequested += OnWindowMoveRequested;
        window.WindowActivateRequested += OnWindowActivateRequested;
        return window;
    }

    private void OnWindowActivateRequested(nint hwnd, Guid desktopId)
    {
        // A failed switch is only left unlogged; the overlay still hides and activation is still
        // attempted.
        if (_trySwitchToDesktop(desktopId))
        {
            Log($"XMB: デスクトップを切り替えました (ID: {desktopId})");
        }

        HideCore();

        // Queued at ApplicationIdle priority, so activation runs only after the overlay has been
        // closed and higher-priority dispatcher work has been processed.
        _dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            if (WindowActivator.TryActivate(hwnd))
            {
                Log("XMB: ウィンドウを前面に表示しました。");
            }
            else
            {
                Log("XMB: ウィンドウを前面に表示できませんでした。");
            }
        }));
    }

    private void OnWindowMoveRequested(nint hwnd, Guid targetDesktopId)
    {
        if (_tryMoveWindowToDesktop(hwnd, targetDesktopId))
        {
            Log($"XMB: ウィンドウを別デスクトップへ移動しました (→ {targetDesktopId})");
            // On success the whole overlay is refreshed, because the window lists of both desktops
            // have changed.
            RefreshOverlay(_getCurrentDesktopId());
        }
        else
        {
            Log("XMB: ウィンドウの移動に失敗しました。");
            // On failure only the selected desktop's window list is reloaded, and the snapshot is
            // left as it was.
            LoadWindowsForSelectedDesktop();
        }
    }

    private void OnDesktopRenameRequested(Guid desktopId, string name)
    {
        // Windows のリネーム API はデスクトップ切替タスク等でブロックすることがあるため
        // 必ず UI スレッド外で実行し、Dispatcher.Invoke による相互ブロックを防ぐ。
        Task.Run(() =>
        {
            // Without a rename delegate the result is false, so the local rename is reverted.
            var success = _tryRenameDesktop?.Invoke(desktopId, name) ?? false;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // A result that arrives after Dispose is discarded.
                if (_disposed)
                {
                    return;
                }
                if (success)
                {
                    Log($"XMB: デスクトップ名を「{name}」に変更しました。");
                }
                else
                {
                    Log("XMB: デスクトップ名の変更に失敗しました。");
                    // The revert applies to whichever overlay is current when this runs, or to
                    // nothing if the overlay has been closed.
                    _overlayWindow?.RevertLocalRename(desktopId);
                }
            }));
        });
    }

    private void SwitchToSelectedDesktop(bool keepOverlay)
    {
        if (_overlayWindow is null)
        {
            return;
        }

        SwitchToDesktop(_overlayWindow.SelectedDesktopId, keepOverlay);
    }

    private void SwitchToDesktop(Guid desktopId, bool keepOverlay)
    {
        if (_trySwitchToDesktop(desktopId))
        {
            Log($"XMB: デスクトップを切り替えました (ID: {desktopId})");
        }

        if (keepOverlay)
        {
            // 連続入力を可能にしつつ、現在のデスクトップ状態を同期する
            RefreshOverlay(_getCurrentDesktopId());
            _overlayWindow?.EnsureTopmost();
            return;
        }

        HideCore();
    }

    private void RefreshOverlay(Guid currentDesktopId)
    {
        var snapshot = _buildSnapshot();
        // An empty snapshot during a refresh leaves the overlay showing its previous state instead
        // of closing it.
        if (snapshot is null || snapshot.Cells.Count == 0)
        {
            Log("XMB: 表示できるデスクトップマップがありません。");
            return;
        }

        if (_overlayWindow is null)
        {
            return;
        }

        _overlayWindow.SetSnapshot(snapshot, currentDesktopId);

        var hwnd = EnsureOverlayHandle();
        MoveOverlayToDesktop(hwnd, currentDesktopId);
        LoadWindowsForSelectedDesktop();
        _overlayWindow.EnsureTopmost();
    }

    private void LoadWindowsForSelectedDesktop()
    {
        if (_overlayWindow is null)
        {
            return;
        }

        nint excludeHwnd;
        try
        {
            excludeHwnd = EnsureOverlayHandle();
        }
        catch
        {
            // If the handle cannot be obtained, zero is passed as the handle to exclude.
            excludeHwnd = nint.Zero;
        }

        var entries = BuildWindowEntries(_overlayWindow.SelectedDesktopId, excludeHwnd);
        _overlayWindow.SetWindowEntries(entries);
    }

    private IReadOnlyList<XmbWindowEntry> BuildWindowEntries(Guid desktopId, nint excludeHwnd)
    {
        var windows = _windowLister.ListWindowsForDesktop(desktopId, excludeHwnd);
        // Pinned windows are never marked movable. Other windows are movable only when
        // CanViewMoveDesktops allows it. ToList evaluates this immediately, so the lister result
        // is not re-enumerated later.
        return windows.Select(info => new XmbWindowEntry(
            info.Handle,
            info.Title,
            info.ProcessName,
            info.IsPinned,
            !info.IsPinned && _operations.CanViewMoveDesktops(info.Handle)
        )).ToList();
    }

    private nint EnsureOverlayHandle()
    {
        if (_overlayWindow is null)
        {
            throw new InvalidOperationException("XMB オーバーレイが初期化されていません。");
        }

        // EnsureHandle creates the Win32 handle without showing the window, so this also works
        // before Show.
        var helper = new WindowInteropHelper(_overlayWindow);
        helper.EnsureHandle();
        return helper.Handle;
    }

    private void MoveOverlayToDesktop(nint hwnd, Guid desktopId)
    {
        try
        {
            // desktopId is a by-value parameter passed by ref to the COM call, so the caller's
            // Guid is never changed.
            _desktopManager.MoveWindowToDesktop(hwnd, ref desktopId);
        }
        catch
        {
            // COM 呼び出しに失敗してもオーバーレイ表示自体は継続する
        }
    }

    private void Log(string message)
    {
        // Does nothing when no log delegate was supplied.
        _log?.Invoke(message);
    }
}

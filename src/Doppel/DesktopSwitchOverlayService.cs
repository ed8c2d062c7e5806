/*
 * Shows a short-lived notification naming the desktop just switched to, or saying that no desktop
 * exists in a requested direction. Public calls return early when disabled or disposed, then run
 * on the UI dispatcher, either directly or queued. Both paths reuse one lazily created overlay
 * window: they fill its content, create its handle, move it to the target desktop, show it, fade
 * it in and start a timer whose single tick fades it out and hides it. SuppressNextShow makes the
 * next Show call do nothing.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Doppel.Interop;
using Doppel.Navigation;
using Doppel.Ui;
using Application = System.Windows.Application;

namespace Doppel;

public sealed class DesktopSwitchOverlayService : IDisposable
{
    /// <summary>
    /// The timer and the fade-in start together, so the fade-out begins 1.6 s after showing and the
    /// window is hidden about 1.95 s after showing.
    /// </summary>
    private const double FadeInSeconds = 0.15;
    private const double VisibleSeconds = 1.6;
    private const double FadeOutSeconds = 0.35;

    private readonly IVirtualDesktopManager _desktopManager;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _hideTimer;
    private DesktopSwitchOverlayWindow? _overlayWindow;
    private bool _disposed;
    /// <summary>
    /// Consumed only by ShowCore; ShowNoDesktop neither honours nor clears it.
    /// </summary>
    private bool _suppressNextShow;

    public bool IsEnabled { get; set; } = true;

    public DesktopSwitchOverlayService()
    {
        _desktopManager = VirtualDesktopCom.CreateDesktopManager();
        // Captured once; Show and ShowNoDesktop compare the calling thread against this
        // dispatcher.
        _dispatcher = Application.Current.Dispatcher;
        _hideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(VisibleSeconds),
        };
        _hideTimer.Tick += (_, _) => BeginFadeOut();
    }

    public void SuppressNextShow()
    {
        _suppressNextShow = true;
    }

    public void Show(
        DesktopSwitchInfo switchInfo,
        DesktopMapSnapshot? mapSnapshot = null)
    {
        if (!IsEnabled || _disposed)
            return;

        // On the UI thread the work runs synchronously; otherwise BeginInvoke queues it and
        // returns without waiting.
        if (_dispatcher.CheckAccess())
        {
            ShowCore(switchInfo, mapSnapshot);
            return;
        }

        _dispatcher.BeginInvoke(() => ShowCore(switchInfo, mapSnapshot));
    }

    public void ShowNoDesktop(
        DesktopNavigationDirection direction,
        Guid currentDesktopId,
        DesktopMapSnapshot? mapSnapshot = null)
    {
        if (!IsEnabled || _disposed)
            return;

        if (_dispatcher.CheckAccess())
        {
            ShowNoDesktopCore(direction, currentDesktopId, mapSnapshot);
            return;
        }

        _dispatcher.BeginInvoke(() => ShowNoDesktopCore(direction, currentDesktopId, mapSnapshot));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The timer stops first so a pending tick cannot start a fade on the closed window; a
        // second Dispose returns early.
        _hideTimer.Stop();
        _overlayWindow?.Close();
        _overlayWindow = null;
        _disposed = true;
    }

    private void ShowCore(DesktopSwitchInfo switchInfo, DesktopMapSnapshot? mapSnapshot)
    {
        if (_suppressNextShow)
        {
            // Exactly one show is skipped and the flag is cleared.
            _suppressNextShow = false;
            return;
        }

        // Restarting the timer means a new switch while the overlay is visible extends its display
        // by a full 1.6 s.
        _hideTimer.Stop();

        // Created on first use and reused for every later show until Dispose closes it.
        _overlayWindow ??= new DesktopSwitchOverlayWindow();
        string? subtitle = BuildSubtitle(switchInfo);
        _overlayWindow.SetContent(switchInfo.CurrentName, subtitle, mapSnapshot);
        _overlayWindow.PrepareForShow();

        // The handle is created before Show so the window can be moved to the target desktop
        // before it appears.
        IntPtr hwnd = EnsureOverlayHandle();
        MoveOverlayToDesktop(hwnd, switchInfo.CurrentDesktopId);

        _overlayWindow.Show();
        BeginFadeIn();
        _hideTimer.Start();
    }

    private void ShowNoDesktopCore(
        DesktopNavigationDirection direction,
        Guid currentDesktopId,
        DesktopMapSnapshot? mapSnapshot)
    {
        _hideTimer.Stop();

        _overlayWindow ??= new DesktopSwitchOverlayWindow();
        string subtitle = FormatNoDesktopSubtitle(direction);
        // The title says no desktop exists, and the subtitle names the direction.
        _overlayWindow.SetContent("デスクトップがありません", subtitle, mapSnapshot);
        _overlayWindow.PrepareForShow();

        IntPtr hwnd = EnsureOverlayHandle();
        MoveOverlayToDesktop(hwnd, currentDesktopId);

        _overlayWindow.Show();
        BeginFadeIn();
        _hideTimer.Start();
    }

    private static string FormatNoDesktopSubtitle(DesktopNavigationDirection direction)
    {
        // Unlisted direction values fall back to the enum name; for example, Left gives
        // 左方向にデスクトップはありません.
        string part = direction switch
        {
            DesktopNavigationDirection.Up => "上",
            DesktopNavigationDirection.Down => "下",
            DesktopNavigationDirection.Left => "左",
            DesktopNavigationDirection.Right => "右",
            _ => direction.ToString(),
        };

        return $"{part}方向にデスクトップはありません";
    }

    private static string? BuildSubtitle(DesktopSwitchInfo switchInfo)
    {
        // Returns null when there is no previous name or the name did not change, which makes the
        // window collapse its subtitle line; for example, Work to Mail gives "Work から切り替え".
        if (string.IsNullOrWhiteSpace(switchInfo.PreviousName)
            || switchInfo.PreviousName == switchInfo.CurrentName)
        {
            return null;
        }

        return $"{switchInfo.PreviousName} から切り替え";
    }

    private IntPtr EnsureOverlayHandle()
    {
        // Both callers assign the window first, so this throw only guards a call made out of
        // order.
        if (_overlayWindow is null)
            throw new InvalidOperationException("オーバーレイウィンドウが初期化されていません。");

        var helper = new WindowInteropHelper(_overlayWindow);
        helper.EnsureHandle();
        return helper.Handle;
    }

    private void MoveOverlayToDesktop(IntPtr hwnd, Guid desktopId)
    {
        try
        {
            _desktopManager.MoveWindowToDesktop(hwnd, ref desktopId);
        }
        catch
        {
            // 失敗しても通知自体は表示を試みる。
        }
    }

    private void BeginFadeIn()
    {
        if (_overlayWindow is null)
            return;

        // Removing the running animation first, such as an unfinished fade-out, lets the local
        // value 0 take effect before fading in.
        _overlayWindow.BeginAnimation(UIElement.OpacityProperty, null);
        _overlayWindow.Opacity = 0;

        var animation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(FadeInSeconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        _overlayWindow.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    private void BeginFadeOut()
    {
        // DispatcherTimer repeats, so stopping it here makes each show fade out only once.
        _hideTimer.Stop();

        // Nothing to fade when the window was never created or is already hidden.
        if (_overlayWindow is null || _overlayWindow.Visibility != Visibility.Visible)
            return;

        // Starts from the current opacity so an unfinished fade-in does not jump before fading.
        var animation = new DoubleAnimation(_overlayWindow.Opacity, 0, TimeSpan.FromSeconds(FadeOutSeconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        animation.Completed += (_, _) =>
        {
            // Hide rather than Close keeps the window for reuse by the next show.
            _overlayWindow?.Hide();
            // Opacity のアニメーションを解除し、次回表示に残さない。
            _overlayWindow?.BeginAnimation(UIElement.OpacityProperty, null);
        };
        _overlayWindow.BeginAnimation(UIElement.OpacityProperty, animation);
    }
}

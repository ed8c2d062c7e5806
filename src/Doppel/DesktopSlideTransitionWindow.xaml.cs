/*
 * Covers the whole virtual screen with a still image and slides it vertically with an eased
 * animation that a caller can await. Once the native handle exists, the window is restyled so it
 * never takes focus and stays off the taskbar and Alt+Tab list.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;

namespace Doppel;

public partial class DesktopSlideTransitionWindow : Window
{
    private const int GwlExstyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;

    public DesktopSlideTransitionWindow()
    {
        InitializeComponent();
        ApplyVirtualScreenBounds();
    }

    public void SetSnapshot(ImageSource? snapshot)
    {
        SnapshotImage.Source = snapshot;
    }

    public Task PlaySlideAsync(double deltaY, TimeSpan duration)
    {
        // Base offsets go back to zero, and the new animation replaces any earlier one on Y and
        // starts at 0.
        SlideTransform.X = 0;
        SlideTransform.Y = 0;

        // Continuations run asynchronously, so code awaiting the slide does not execute inside the
        // Completed handler.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Moves from 0 to deltaY with easing at both ends; for example, deltaY = -1080 over 400 ms
        // slides the image up one 1080-DIP screen height.
        var animation = new DoubleAnimation(0, deltaY, duration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        // TrySetResult ignores any completion after the first, so the task settles once.
        animation.Completed += (_, _) => completion.TrySetResult();
        SlideTransform.BeginAnimation(TranslateTransform.YProperty, animation);

        return completion.Task;
    }

    public void PrepareForShow()
    {
        Opacity = 1;
        // Bounds are read again because monitors may have changed since construction.
        ApplyVirtualScreenBounds();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var helper = new WindowInteropHelper(this);
        int ex = GetWindowLong(helper.Handle, GwlExstyle);
        // OR keeps the existing extended styles and adds the no-activate and tool-window bits.
        SetWindowLong(helper.Handle, GwlExstyle, ex | WsExNoActivate | WsExToolWindow);
    }

    private void ApplyVirtualScreenBounds()
    {
        // The virtual screen spans all monitors, so Left and Top may be negative when a monitor
        // lies left of or above the primary one.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    private static int GetWindowLong(IntPtr hWnd, int nIndex)
    {
        // 64-bit processes use the Ptr entry points; the style bits fit in an int either way.
        return IntPtr.Size == 8
            ? (int)GetWindowLongPtr64(hWnd, nIndex)
            : GetWindowLong32(hWnd, nIndex);
    }

    private static void SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong)
    {
        if (IntPtr.Size == 8)
            SetWindowLongPtr64(hWnd, nIndex, new IntPtr(dwNewLong));
        else
            SetWindowLong32(hWnd, nIndex, dwNewLong);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Doppel.Interop;
using Point = System.Windows.Point;

namespace Doppel.Ui;

/// <summary>
/// オーバーレイを、マウスカーソルがあるモニターの作業領域中央に置くための座標計算。
/// </summary>
internal static class OverlayMonitorLayout
{
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// The work area comes from Win32 in physical pixels and is converted to DIPs with the window's
    /// DPI scale, e.g. at 150% a 1920-pixel-wide work area starting at 0 is 1280 DIPs wide, so a
    /// 400-DIP window gets Left = 440.
    /// </summary>
    public static Point GetCenteredPositionInDips(double width, double height, Window window)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        var workArea = GetCursorMonitorWorkArea();
        if (workArea is not { } area)
        {
            // Without monitor information the primary work area, already in DIPs, is used.
            var primary = SystemParameters.WorkArea;
            return new Point(
                primary.Left + (primary.Width - width) / 2,
                primary.Top + (primary.Height - height) / 2);
        }

        double left = area.Left / dpi.DpiScaleX;
        double top = area.Top / dpi.DpiScaleY;
        double areaWidth = (area.Right - area.Left) / dpi.DpiScaleX;
        double areaHeight = (area.Bottom - area.Top) / dpi.DpiScaleY;

        return new Point(
            left + (areaWidth - width) / 2,
            top + (areaHeight - height) / 2);
    }

    private static DwmNative.Rect? GetCursorMonitorWorkArea()
    {
        if (!GetCursorPos(out var cursor))
            return null;

        var monitor = MonitorFromPoint(cursor, MonitorDefaultToNearest);
        var info = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            return null;

        return info.rcWork;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point32
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int cbSize;
        public DwmNative.Rect rcMonitor;
        public DwmNative.Rect rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out Point32 point);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Point32 point, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}

/*
 * P/Invoke declarations for DWM's thumbnail calls, which show a live copy of a source window
 * inside a destination window, plus the COM IVirtualDesktopManager interface; the int results are
 * HRESULTs.
 */
using System.Runtime.InteropServices;

namespace Doppel.Interop;

internal static class DwmNative
{
    [DllImport("dwmapi.dll")]
    internal static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr src, out IntPtr thumb);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmUnregisterThumbnail(IntPtr thumb);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmUpdateThumbnailProperties(IntPtr hThumbnail, ref ThumbnailProperties props);

    /// <summary>
    /// These bits go in dwFlags to choose which ThumbnailProperties fields
    /// DwmUpdateThumbnailProperties applies; fields whose bit is unset are ignored.
    /// </summary>
    internal const int DwmTnpRectDestination = 0x0001;
    internal const int DwmTnpVisible = 0x0008;
    internal const int DwmTnpOpacity = 0x0004;
    internal const int DwmTnpSourceClientAreaOnly = 0x0010;

    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Field order and types must match DWM_THUMBNAIL_PROPERTIES; the bools are marshalled as the
    /// 4-byte Win32 BOOL.
    /// </summary>
    internal struct ThumbnailProperties
    {
        public int dwFlags;
        public Rect rcDestination;
        public Rect rcSource;
        public byte opacity;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fVisible;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fSourceClientAreaOnly;
    }
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B")]
internal interface IVirtualDesktopManager
{
    /// <summary>
    /// Returns the HRESULT instead of throwing, while the other two methods throw on a failing
    /// HRESULT; method order must match the COM vtable.
    /// </summary>
    [PreserveSig]
    int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, out int onCurrentDesktop);
    void GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);
    void MoveWindowToDesktop(IntPtr topLevelWindow, ref Guid desktopId);
}

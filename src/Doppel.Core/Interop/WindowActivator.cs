using System.Runtime.InteropServices;

namespace Doppel.Interop;

/// <summary>
/// Brings another process's window to the front. Windows lets only the foreground process call
/// SetForegroundWindow, so this joins the foreground thread's input for the call.
/// </summary>
internal static class WindowActivator
{
    /// <summary>
    /// ShowWindow's restore command, used only for a window that IsIconic reports as minimized.
    /// </summary>
    private const int SwRestore = 9;

    /// <summary>
    /// Returns false for a zero or destroyed handle, and when any interop call throws. It never
    /// throws itself, so callers can use it as a fire-and-forget step.
    /// </summary>
    public static bool TryActivate(nint hwnd)
    {
        try
        {
            if (hwnd == nint.Zero || !IsWindow(hwnd))
                return false;

            if (IsIconic(hwnd))
                ShowWindow(hwnd, SwRestore);

            // The plain call is tried first. Joining input happens only when Windows refuses this
            // one.
            if (SetForegroundWindow(hwnd))
                return true;

            var foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
            var currentThread = GetCurrentThreadId();
            // A thread is never attached to itself. attached records whether a detach is owed, so
            // a failed attach is never undone.
            var attached = foregroundThread != currentThread && AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                BringWindowToTop(hwnd);
                return SetForegroundWindow(hwnd);
            }
            finally
            {
                // Detaching in finally keeps the two threads' input from staying joined, even if
                // the activation throws.
                if (attached)
                    AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
        catch
        {
            return false;
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, [MarshalAs(UnmanagedType.Bool)] bool doAttach);
}

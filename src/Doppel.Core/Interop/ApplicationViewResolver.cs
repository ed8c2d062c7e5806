namespace Doppel.Interop;

/// <summary>
/// Finds a window's shell application view. The view collection is kept per thread, because
/// its COM proxy belongs to the apartment that created it.
/// </summary>
internal static class ApplicationViewResolver
{
    [ThreadStatic]
    private static IApplicationViewCollection? _viewCollection;

    /// <summary>
    /// On success view holds one reference to a COM proxy; the caller owns it and releases it
    /// with Marshal.Release when done.
    /// </summary>
    public static bool TryGetViewForHwnd(nint hwnd, out nint view)
    {
        view = nint.Zero;
        if (_viewCollection is null)
        {
            var serviceId = typeof(IApplicationViewCollection).GUID;
            if (!VirtualDesktopCom.TryQueryShellService<IApplicationViewCollection>(serviceId, out var collection, out _))
                return false;
            _viewCollection = collection;
        }

        try
        {
            return _viewCollection!.GetViewForHwnd(hwnd, out view) >= 0 && view != nint.Zero;
        }
        catch
        {
            // A proxy broken by an Explorer restart is dropped so the next call creates it anew.
            _viewCollection = null;
            view = nint.Zero;
            return false;
        }
    }
}

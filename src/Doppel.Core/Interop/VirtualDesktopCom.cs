using System.Runtime.InteropServices;

namespace Doppel.Interop;

/// <summary>
/// Creates the shell's virtual-desktop COM objects. Every factory here talks to COM, so callers
/// create objects lazily, never in a constructor that must also work without Windows.
/// </summary>
internal static class VirtualDesktopCom
{
    private static readonly Guid VirtualDesktopManagerClsid = new("AA509086-5CA9-4C25-8F95-589D3C07B48A");
    private static readonly Guid ImmersiveShellClsid = new("C2F03A33-21F5-47FA-B4BB-156362A2F239");

    /// <summary>Windows 11 24H2: the first build whose interface layout is declared below.</summary>
    public const int FirstSupportedBuild = 26100;

    /// <summary>
    /// The documented manager; it moves only this process's windows. Throws where the class is not
    /// registered.
    /// </summary>
    public static IVirtualDesktopManager CreateDesktopManager()
    {
        var type = Type.GetTypeFromCLSID(VirtualDesktopManagerClsid, throwOnError: true)!;
        return (IVirtualDesktopManager)Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// Asks the ImmersiveShell for a service whose interface id is T's GUID. On failure the error
    /// text says why, e.g. on a Windows build whose interfaces have other ids.
    /// </summary>
    public static bool TryQueryShellService<T>(Guid serviceId, out T? service, out string? error)
        where T : class
    {
        service = null;
        try
        {
            var shellType = Type.GetTypeFromCLSID(ImmersiveShellClsid);
            if (shellType is null || Activator.CreateInstance(shellType) is not IServiceProvider10 provider)
            {
                error = "ImmersiveShell を作成できませんでした。";
                return false;
            }

            var iid = typeof(T).GUID;
            service = (T)provider.QueryService(ref serviceId, ref iid);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}

/// <summary>
/// Interfaces of the undocumented shell API as of Windows 11 24H2 (build 26100 and later); 23H2
/// answers the same manager id without SwitchDesktopAndMoveForegroundView. Method order must
/// match the vtable; slots the code never calls are still declared so the later ones line up.
/// Views are passed as raw IApplicationView pointers.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
internal interface IServiceProvider10
{
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object QueryService(ref Guid service, ref Guid riid);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9")]
internal interface IObjectArray
{
    int GetCount();

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetAt(int index, ref Guid iid);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5")]
internal interface IApplicationViewCollection
{
    void GetViews(out nint views);
    void GetViewsByZOrder(out nint views);
    void GetViewsByAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] string appId, out nint views);

    /// <summary>The view comes with one reference that the caller releases.</summary>
    [PreserveSig]
    int GetViewForHwnd(nint hwnd, out nint view);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("3F07F4BE-B107-441A-AF0F-39D82529072C")]
internal interface IVirtualDesktop
{
    [return: MarshalAs(UnmanagedType.Bool)]
    bool IsViewVisible(nint view);

    Guid GetId();
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("53F5CA0B-158F-4124-900C-057158060B27")]
internal interface IVirtualDesktopManagerInternal
{
    int GetCount();
    void MoveViewToDesktop(nint view, IVirtualDesktop desktop);

    [return: MarshalAs(UnmanagedType.Bool)]
    bool CanViewMoveDesktops(nint view);

    IVirtualDesktop GetCurrentDesktop();
    IObjectArray GetDesktops();

    [PreserveSig]
    int GetAdjacentDesktop(IVirtualDesktop from, int direction, out IVirtualDesktop desktop);

    void SwitchDesktop(IVirtualDesktop desktop);
    void SwitchDesktopAndMoveForegroundView(IVirtualDesktop desktop);
    IVirtualDesktop CreateDesktop();
    void MoveDesktop(IVirtualDesktop desktop, int index);
    void RemoveDesktop(IVirtualDesktop desktop, IVirtualDesktop fallback);
    IVirtualDesktop FindDesktop(ref Guid desktopId);
    void GetDesktopSwitchIncludeExcludeViews(IVirtualDesktop desktop, out IObjectArray include, out IObjectArray exclude);

    /// <summary>The name is an HSTRING.</summary>
    void SetDesktopName(IVirtualDesktop desktop, nint name);

    void SetDesktopWallpaper(IVirtualDesktop desktop, nint path);
    void UpdateWallpaperPathForAllDesktops(nint path);
    void CopyDesktopState(nint view0, nint view1);
    void CreateRemoteDesktop(nint path, out IVirtualDesktop desktop);
    void SwitchRemoteDesktop(IVirtualDesktop desktop, nint switchType);
    void SwitchDesktopWithAnimation(IVirtualDesktop desktop);
}

/// <summary>Strings are LPWSTR app ids; views are raw IApplicationView pointers.</summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("4CE81583-1E4C-4632-A621-07A53543148F")]
internal interface IVirtualDesktopPinnedApps
{
    [return: MarshalAs(UnmanagedType.Bool)]
    bool IsAppIdPinned([MarshalAs(UnmanagedType.LPWStr)] string appId);

    void PinAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);
    void UnpinAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);

    [return: MarshalAs(UnmanagedType.Bool)]
    bool IsViewPinned(nint view);

    void PinView(nint view);
    void UnpinView(nint view);
}

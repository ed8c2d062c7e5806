using System.Runtime.InteropServices;

namespace Doppel.Interop;

/// <summary>
/// Enumerates, switches, creates, removes and renames virtual desktops and moves windows between
/// them through the shell's internal manager. The constructor touches no COM: the manager is
/// created on first use on the calling thread, and where that fails IsAvailable is false and
/// every Try… method returns false with the reason.
/// </summary>
internal sealed class VirtualDesktopOperations
{
    private static readonly Guid ManagerInternalServiceId = new("C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B");

    private IVirtualDesktopManagerInternal? _manager;
    private string? _initError;
    private IReadOnlyList<Guid> _lastDesktopIds = [];

    public bool IsAvailable => TryGetManager(out _, out _);

    /// <summary>
    /// A failed read is retried like TryGetCurrentDesktopId; if it still fails, the last list
    /// read is returned (empty when none was), so callers never take a failed read for "no desktops".
    /// </summary>
    public IReadOnlyList<Guid> GetAllDesktopIds()
    {
        if (TryGetManager(out var manager, out _) && TryRead(() =>
            {
                var ids = new List<Guid>();
                var desktops = manager.GetDesktops();
                var iid = typeof(IVirtualDesktop).GUID;
                for (var i = 0; i < desktops.GetCount(); i++)
                    ids.Add(((IVirtualDesktop)desktops.GetAt(i, ref iid)).GetId());
                return ids;
            }, 5, out var read))
        {
            _lastDesktopIds = read;
        }

        return _lastDesktopIds;
    }

    /// <summary>Guid.Empty when the current desktop cannot be read.</summary>
    public Guid GetCurrentDesktopId() => TryGetCurrentDesktopId(out var id, 1) ? id : Guid.Empty;

    /// <summary>Read while a switch animates, the shell may refuse: see TryRead.</summary>
    public bool TryGetCurrentDesktopId(out Guid desktopId, int maxAttempts)
    {
        desktopId = Guid.Empty;
        return TryGetManager(out var manager, out _) &&
               TryRead(() => manager.GetCurrentDesktop().GetId(), maxAttempts, out desktopId);
    }

    /// <summary>
    /// The shell briefly rejects calls while a switch is animating, so a read that fails with a
    /// COM error is retried up to maxAttempts times, 20 ms apart; any other failure ends at once.
    /// </summary>
    private static bool TryRead<T>(Func<T> read, int maxAttempts, out T value)
    {
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                value = read();
                return true;
            }
            catch (COMException) when (attempt < maxAttempts)
            {
                Thread.Sleep(20);
            }
            catch
            {
                break;
            }
        }

        value = default!;
        return false;
    }

    public bool TryCreateDesktop(out Guid desktopId, out string? error)
    {
        desktopId = Guid.Empty;
        if (!TryGetManager(out var manager, out error))
            return false;

        try
        {
            desktopId = manager.CreateDesktop().GetId();
            return true;
        }
        catch (Exception ex)
        {
            error = $"デスクトップを作成できませんでした: {ex.Message}";
            return false;
        }
    }

    public bool TrySwitchToDesktop(Guid desktopId, out string? error) =>
        TrySwitchToDesktop(desktopId, false, out error);

    /// <summary>animate uses the shell's switch animation; without it the switch is immediate.</summary>
    public bool TrySwitchToDesktop(Guid desktopId, bool animate, out string? error)
    {
        if (!TryFindDesktop(desktopId, out var manager, out var desktop, out error))
            return false;

        try
        {
            if (animate)
                manager.SwitchDesktopWithAnimation(desktop);
            else
                manager.SwitchDesktop(desktop);
            return true;
        }
        catch (Exception ex)
        {
            error = $"切り替えに失敗しました: {ex.Message}";
            return false;
        }
    }

    /// <summary>Windows on the removed desktop move to the fallback desktop.</summary>
    public bool TryRemoveDesktop(Guid desktopId, Guid fallbackId, out string? error)
    {
        if (!TryFindDesktop(desktopId, out var manager, out var desktop, out error) ||
            !TryFindDesktop(fallbackId, out _, out var fallback, out error))
            return false;

        try
        {
            manager.RemoveDesktop(desktop, fallback);
            return true;
        }
        catch (Exception ex)
        {
            error = $"デスクトップを削除できませんでした: {ex.Message}";
            return false;
        }
    }

    public bool TrySetDesktopName(Guid desktopId, string name, out string? error)
    {
        if (!TryFindDesktop(desktopId, out var manager, out var desktop, out error))
            return false;

        var hstring = nint.Zero;
        try
        {
            Marshal.ThrowExceptionForHR(WindowsCreateString(name, name.Length, out hstring));
            manager.SetDesktopName(desktop, hstring);
            return true;
        }
        catch (Exception ex)
        {
            error = $"名前を変更できませんでした: {ex.Message}";
            return false;
        }
        finally
        {
            if (hstring != nint.Zero)
                WindowsDeleteString(hstring);
        }
    }

    /// <summary>Moves any process's top-level window, unlike the documented manager.</summary>
    public bool TryMoveViewToDesktop(nint hwnd, Guid desktopId, out string? error)
    {
        if (!TryFindDesktop(desktopId, out var manager, out var desktop, out error))
            return false;

        if (!ApplicationViewResolver.TryGetViewForHwnd(hwnd, out var view))
        {
            error = "ウィンドウのアプリケーションビューを取得できませんでした。";
            return false;
        }

        try
        {
            manager.MoveViewToDesktop(view, desktop);
            return true;
        }
        catch (Exception ex)
        {
            error = $"ウィンドウを移動できませんでした: {ex.Message}";
            return false;
        }
        finally
        {
            Marshal.Release(view);
        }
    }

    public bool CanViewMoveDesktops(nint hwnd)
    {
        if (!TryGetManager(out var manager, out _) || !ApplicationViewResolver.TryGetViewForHwnd(hwnd, out var view))
            return false;

        try
        {
            return manager.CanViewMoveDesktops(view);
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.Release(view);
        }
    }

    private bool TryFindDesktop(
        Guid desktopId,
        out IVirtualDesktopManagerInternal manager,
        out IVirtualDesktop desktop,
        out string? error)
    {
        desktop = null!;
        if (!TryGetManager(out manager, out error))
            return false;

        try
        {
            desktop = manager.FindDesktop(ref desktopId);
            return true;
        }
        catch (Exception ex)
        {
            error = $"デスクトップが見つかりません ({desktopId}): {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// A failed creation is remembered, so later calls report it without retrying. Below the
    /// first build whose interface layout VirtualDesktopCom declares, the manager is not created.
    /// </summary>
    private bool TryGetManager(out IVirtualDesktopManagerInternal manager, out string? error)
    {
        if (_manager is null && _initError is null)
        {
            var build = Environment.OSVersion.Version.Build;
            if (!OperatingSystem.IsWindows() || build < VirtualDesktopCom.FirstSupportedBuild)
                _initError = $"Windows ビルド {build} は未対応です ({VirtualDesktopCom.FirstSupportedBuild} 以降が必要)";
            else if (!VirtualDesktopCom.TryQueryShellService(ManagerInternalServiceId, out _manager, out var queryError))
                _initError = queryError ?? "不明なエラー";
        }

        manager = _manager!;
        error = _manager is null ? $"内部 COM API が利用できません: {_initError}" : null;
        return _manager is not null;
    }

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);
}

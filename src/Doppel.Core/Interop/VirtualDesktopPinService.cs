/*
 * Pins and unpins windows through the shell's virtual-desktop pinned-apps COM service. The
 * constructor obtains the COM interfaces once and records any failure in _initError, which
 * GetStatusMessage reports. Each operation first resolves the window handle to an application view
 * through ApplicationViewResolver. It then falls back to, or also uses, the window's
 * AppUserModelId.
 */
using System.Runtime.InteropServices;

namespace Doppel.Interop;

internal sealed class VirtualDesktopPinService
{
    private readonly IApplicationViewCollection? _viewCollection;
    private readonly IVirtualDesktopPinnedApps? _pinnedApps;
    /// <summary>
    /// Stays null on success, and also when QueryService returns null without throwing; the status
    /// message then shows its generic fallback text.
    /// </summary>
    private readonly string? _initError;

    private static readonly Guid ImmersiveShellClsid = new("C2F03A33-21F5-47FA-B4BB-156362A2F239");
    private static readonly Guid VirtualDesktopPinnedAppsClsid = new("B5A399E7-1C87-46B8-88E9-FC5747B171BD");

    public VirtualDesktopPinService()
    {
        try
        {
            var shellType = Type.GetTypeFromCLSID(ImmersiveShellClsid);
            if (shellType is null)
            {
                _initError = "ImmersiveShell を作成できませんでした。";
                return;
            }

            // The pattern test covers both a null instance and an object that lacks the interface.
            if (Activator.CreateInstance(shellType) is not IServiceProvider10 provider)
            {
                _initError = "IServiceProvider10 を取得できませんでした。";
                return;
            }

            var viewCollectionGuid = typeof(IApplicationViewCollection).GUID;
            // The interface GUID serves as both service id and interface id here, while the
            // pinned-apps query below uses a separate class id.
            _viewCollection = (IApplicationViewCollection)provider.QueryService(ref viewCollectionGuid, ref viewCollectionGuid);

            var pinnedAppsGuid = VirtualDesktopPinnedAppsClsid;
            var pinnedAppsIid = typeof(IVirtualDesktopPinnedApps).GUID;
            _pinnedApps = (IVirtualDesktopPinnedApps)provider.QueryService(ref pinnedAppsGuid, ref pinnedAppsIid);
        }
        catch (Exception ex)
        {
            // Any exception, such as a failed cast or missing COM class, clears both fields so
            // IsAvailable reports false.
            _viewCollection = null;
            _pinnedApps = null;
            _initError = ex.Message;
        }
    }

    /// <summary>
    /// Both interfaces must exist, although the pin methods themselves only check _pinnedApps.
    /// </summary>
    public bool IsAvailable => _viewCollection is not null && _pinnedApps is not null;

    public string GetStatusMessage()
    {
        if (IsAvailable)
            return "固定 API: 利用可能";
        return "固定 API: 利用不可 (" + (_initError ?? "初期化失敗") + ")";
    }

    public bool TryPin(nint hwnd, out string? error)
    {
        if (_pinnedApps is null)
        {
            error = GetStatusMessage();
            return false;
        }

        // If no view resolves, control skips the view attempt and goes straight to app-id pinning.
        if (TryGetView(hwnd, out var view))
        {
            try
            {
                // Checking first makes repeated pin calls harmless no-ops.
                if (!_pinnedApps.IsViewPinned(view))
                    _pinnedApps.PinView(view);

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                // A view-level failure is retried by app id; if that also fails, its own error
                // text is replaced by the message below.
                if (TryPinByAppId(hwnd, out error))
                    return true;

                error = "PinView / PinAppID が失敗しました: " + ex.Message;
                return false;
            }
        }

        return TryPinByAppId(hwnd, out error);
    }

    public bool TryUnpin(nint hwnd, out string? error)
    {
        if (_pinnedApps is null)
        {
            error = GetStatusMessage();
            return false;
        }

        // Both the view and the app id are tried independently; one success makes the call
        // succeed, and lastError keeps only the latest exception message.
        var anySuccess = false;
        string? lastError = null;

        if (TryGetView(hwnd, out var view))
        {
            try
            {
                if (_pinnedApps.IsViewPinned(view))
                    _pinnedApps.UnpinView(view);

                anySuccess = true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        if (AppUserModelIdHelper.TryGetForWindow(hwnd, out var appId))
        {
            try
            {
                if (_pinnedApps.IsAppIdPinned(appId))
                    _pinnedApps.UnpinAppID(appId);

                anySuccess = true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        if (anySuccess)
        {
            error = null;
            return true;
        }

        // Reached without an exception message when neither a view nor an app id could be
        // resolved.
        error = lastError ?? "固定解除対象が見つかりませんでした。";
        return false;
    }

    public bool IsPinned(nint hwnd)
    {
        if (_pinnedApps is null)
            return false;

        // Any exception maps to false, so false cannot distinguish "not pinned" from a failed
        // query.
        try
        {
            if (TryGetView(hwnd, out var view) && _pinnedApps.IsViewPinned(view))
                return true;

            if (AppUserModelIdHelper.TryGetForWindow(hwnd, out var appId) && _pinnedApps.IsAppIdPinned(appId!))
                return true;

            return false;
        }
        catch
        {
            return false;
        }
    }

    private bool TryPinByAppId(nint hwnd, out string? error)
    {
        error = null;

        if (!AppUserModelIdHelper.TryGetForWindow(hwnd, out var appId))
        {
            error = "AppUserModelId を取得できませんでした。";
            return false;
        }

        try
        {
            // The null-forgiving operator relies on every caller having already returned when
            // _pinnedApps is null.
            if (!_pinnedApps!.IsAppIdPinned(appId))
                _pinnedApps.PinAppID(appId);

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static bool TryGetView(nint hwnd, out nint view)
    {
        return ApplicationViewResolver.TryGetViewForHwnd(hwnd, out view);
    }
}

using Microsoft.Win32;

namespace Doppel.Interop;

/// <summary>
/// Reads desktop names from Explorer's registry keys, without COM, so it works on any thread.
/// A desktop the user never renamed is called "デスクトップ N" after its position, as in Task
/// View; one whose position is unknown (or any desktop off Windows) after the start of its id.
/// </summary>
internal sealed class VirtualDesktopNameResolver
{
    private const string VirtualDesktopsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";

    public string GetName(Guid id)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var desktopKey = Registry.CurrentUser.OpenSubKey($@"{VirtualDesktopsKey}\Desktops\{id:B}");
                if (desktopKey?.GetValue("Name") is string name && !string.IsNullOrWhiteSpace(name))
                    return name;

                using var listKey = Registry.CurrentUser.OpenSubKey(VirtualDesktopsKey);
                // VirtualDesktopIDs holds the desktops' GUIDs back to back, 16 bytes each, in
                // Task View order.
                if (listKey?.GetValue("VirtualDesktopIDs") is byte[] order)
                {
                    for (var offset = 0; offset + 16 <= order.Length; offset += 16)
                    {
                        if (new Guid(order.AsSpan(offset, 16)) == id)
                            return $"デスクトップ {offset / 16 + 1}";
                    }
                }
            }
            catch
            {
                // 読めないときは ID からの既定名にする。
            }
        }

        return $"デスクトップ {id.ToString()[..8]}";
    }
}

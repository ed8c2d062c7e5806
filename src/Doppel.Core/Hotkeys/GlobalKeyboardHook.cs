using System.ComponentModel;
using System.Runtime.InteropServices;
using Doppel.Navigation;

namespace Doppel.Hotkeys;

/// <summary>One key event seen while a shortcut is being recorded, with the modifiers then held.</summary>
public sealed record ShortcutCaptureKeyEvent(int VirtualKey, bool IsKeyDown, ShortcutModifierFlags Modifiers);

/// <summary>
/// Low-level keyboard hook (WH_KEYBOARD_LL) on the installing thread, which must pump messages.
/// It swallows the navigation and XMB chords before other programs see them, routes arrows,
/// Enter and Esc to a visible XMB overlay, ends a Win+Tab hold on the Win release, and reports
/// keys while a shortcut is recorded. The decisions are in HandleKey; the callbacks it raises
/// must return quickly, so the owner queues them. The constructor touches no Win32.
/// </summary>
internal sealed class GlobalKeyboardHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint LlkhfInjected = 0x10;
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;

    /// <summary>An unassigned virtual key, sent so a lone Win release does not open Start.</summary>
    private const ushort MaskVirtualKey = 0xE8;

    /// <summary>dwExtraInfo of this hook's own SendInput events, which it lets pass untouched.</summary>
    private static readonly nint InjectedMarker = 0x444F_5050;

    private static readonly int[] SideModifierKeys =
    [
        VirtualKeys.LControl, VirtualKeys.RControl, VirtualKeys.LMenu, VirtualKeys.RMenu,
        VirtualKeys.LShift, VirtualKeys.RShift, VirtualKeys.LWin, VirtualKeys.RWin,
    ];

    private readonly HookProc _callback;

    /// <summary>Non-modifier keys whose press was swallowed; their repeats and release are too.</summary>
    private readonly HashSet<int> _swallowedKeys = [];

    private nint _hook;
    private ModifierKeyState _modifiers;
    private bool _maskWinRelease;

    public GlobalKeyboardHook()
    {
        _callback = HookCallback;
    }

    public ShortcutConfig Shortcuts { get; set; } = ShortcutConfig.Default;

    public Func<bool>? IsNavigationEnabled { get; set; }

    public Action<DesktopNavigationDirection>? NavigationRequested { get; set; }

    public Action<ShortcutCaptureKeyEvent>? ShortcutCaptureKeyReceived { get; set; }

    public bool IsShortcutCaptureMode { get; set; }

    public bool IsInstalled => _hook != nint.Zero;

    /// <summary>True from a Win+Tab XMB press until Win is released or the overlay state is reset.</summary>
    public bool IsWinTabHoldActive { get; private set; }

    public Func<bool>? IsXmbEnabled { get; set; }

    public Func<bool>? IsXmbOverlayVisible { get; set; }

    public Func<bool>? IsXmbNameEditing { get; set; }

    public Action? XmbShowRequested { get; set; }

    public Action<DesktopNavigationDirection>? XmbNavigationRequested { get; set; }

    public Action? XmbDismissRequested { get; set; }

    public Action? XmbConfirmRequested { get; set; }

    /// <summary>Throws Win32Exception when Windows refuses the hook.</summary>
    public void Install()
    {
        if (IsInstalled)
            return;

        SetHook();
        ResetTransientState();
        KeyboardHookLogger.Info("低レベルキーフックをインストールしました");
    }

    public void Uninstall()
    {
        if (!IsInstalled)
            return;

        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        _swallowedKeys.Clear();
        IsWinTabHoldActive = false;
    }

    /// <summary>
    /// Windows calls the newest hook first, so hooking again puts this one ahead of hooks other
    /// programs set since. The tracked key state is kept.
    /// </summary>
    public void ReinstallForPriority()
    {
        if (!IsInstalled)
            return;

        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        SetHook();
        KeyboardHookLogger.Info("低レベルキーフックを再登録しました（優先度更新）");
    }

    /// <summary>Forgets swallowed keys and the Win+Tab hold, and re-reads the modifiers from the OS.</summary>
    public void ResetTransientState()
    {
        _swallowedKeys.Clear();
        IsWinTabHoldActive = false;
        ModifierKeyTracker.SyncFromOs(ref _modifiers);
    }

    /// <summary>Ends the Win+Tab hold without touching the modifiers the user still holds.</summary>
    public void ResetOverlayShortcutState()
    {
        IsWinTabHoldActive = false;
        _swallowedKeys.Remove(Shortcuts.XmbVirtualKey);
    }

    /// <summary>
    /// Sends a release for every modifier the OS still thinks is down although the hook saw it
    /// released, e.g. after the overlay took focus mid-chord. Keys the user really holds stay.
    /// </summary>
    public void ReleaseStuckModifierKeys()
    {
        var stuck = SideModifierKeys
            .Where(key => ModifierKeyTracker.IsKeyDown(key) && !IsTrackedDown(key))
            .ToList();
        if (stuck.Count == 0)
            return;

        if (stuck.Contains(VirtualKeys.LWin) || stuck.Contains(VirtualKeys.RWin))
            SendMaskKey();
        foreach (var key in stuck)
            SendKey((ushort)key, KeyEventKeyUp);
        KeyboardHookLogger.Info($"押しっぱなしの修飾キーを解放しました: {string.Join(", ", stuck.Select(key => $"VK_{key:X2}"))}");
    }

    public void Dispose() => Uninstall();

    /// <summary>Returns true when the key event must be swallowed.</summary>
    internal bool HandleKey(int virtualKey, bool isKeyDown)
    {
        var isModifier = ModifierKeyTracker.IsModifierVirtualKey(virtualKey);
        if (isModifier)
            ModifierKeyTracker.UpdateModifierState(virtualKey, isKeyDown, ref _modifiers);

        if (IsShortcutCaptureMode)
        {
            ShortcutCaptureKeyReceived?.Invoke(
                new ShortcutCaptureKeyEvent(virtualKey, isKeyDown, _modifiers.ToShortcutModifierFlags()));
            // Modifiers pass so the OS keeps their state; other keys are swallowed so the chord
            // being recorded triggers nothing.
            if (isModifier)
                return HandleModifierRelease(virtualKey, isKeyDown);
            return Swallow(virtualKey, isKeyDown);
        }

        if (isModifier)
            return HandleModifierRelease(virtualKey, isKeyDown);

        if (!isKeyDown)
            return _swallowedKeys.Remove(virtualKey);

        // A held chord repeats its key press; only the first one acts.
        if (_swallowedKeys.Contains(virtualKey))
            return true;

        if (virtualKey == Shortcuts.XmbVirtualKey &&
            ModifierKeyTracker.AreModifiersExactlyActive(Shortcuts.XmbModifiers, _modifiers) &&
            IsXmbEnabled?.Invoke() == true)
        {
            // The chord toggles the overlay, as the RegisterHotKey path does.
            if (IsXmbOverlayVisible?.Invoke() == true)
            {
                IsWinTabHoldActive = false;
                XmbDismissRequested?.Invoke();
            }
            else
            {
                IsWinTabHoldActive = Shortcuts.UsesWinTabXmbChord;
                XmbShowRequested?.Invoke();
            }

            KeyboardHookLogger.Info($"XMB ショートカット {Shortcuts.FormatXmb()}");
            return Swallow(virtualKey, isKeyDown);
        }

        var direction = ShortcutConfig.TryMapDirection(virtualKey);
        if (IsXmbOverlayVisible?.Invoke() == true && IsXmbNameEditing?.Invoke() != true)
        {
            Action? action = virtualKey switch
            {
                VirtualKeys.Return => XmbConfirmRequested,
                VirtualKeys.Escape => XmbDismissRequested,
                _ when direction is { } xmbDirection => () => XmbNavigationRequested?.Invoke(xmbDirection),
                _ => null,
            };
            if (action is not null)
            {
                action();
                return Swallow(virtualKey, isKeyDown);
            }
        }

        if (direction is { } navigationDirection &&
            IsNavigationEnabled?.Invoke() == true &&
            ModifierKeyTracker.AreModifiersExactlyActive(Shortcuts.NavigationModifiers, _modifiers))
        {
            KeyboardHookLogger.Info($"ナビゲーション {Shortcuts.FormatNavigation()}: {navigationDirection}");
            NavigationRequested?.Invoke(navigationDirection);
            return Swallow(virtualKey, isKeyDown);
        }

        return false;
    }

    private bool Swallow(int virtualKey, bool isKeyDown)
    {
        if (isKeyDown)
            _swallowedKeys.Add(virtualKey);
        else
            _swallowedKeys.Remove(virtualKey);

        // Win went down before a key that is now swallowed, so the shell would take its release
        // for a lone Win press and open Start.
        if (_modifiers.IsWinHeld)
            _maskWinRelease = true;
        return true;
    }

    /// <summary>
    /// Modifiers always pass. The Win release ends a Win+Tab hold, confirming a still visible
    /// overlay, and is masked when a Win chord was swallowed.
    /// </summary>
    private bool HandleModifierRelease(int virtualKey, bool isKeyDown)
    {
        if (isKeyDown || virtualKey is not (VirtualKeys.LWin or VirtualKeys.RWin) || _modifiers.IsWinHeld)
            return false;

        if (IsWinTabHoldActive)
        {
            IsWinTabHoldActive = false;
            _swallowedKeys.Remove(Shortcuts.XmbVirtualKey);
            if (IsXmbOverlayVisible?.Invoke() == true)
                XmbConfirmRequested?.Invoke();
        }

        if (_maskWinRelease)
        {
            _maskWinRelease = false;
            SendMaskKey();
        }

        return false;
    }

    private bool IsTrackedDown(int virtualKey) => virtualKey switch
    {
        VirtualKeys.LControl => _modifiers.LControlDown,
        VirtualKeys.RControl => _modifiers.RControlDown,
        VirtualKeys.LMenu => _modifiers.LAltDown,
        VirtualKeys.RMenu => _modifiers.RAltDown,
        VirtualKeys.LShift => _modifiers.LShiftDown,
        VirtualKeys.RShift => _modifiers.RShiftDown,
        VirtualKeys.LWin => _modifiers.LWinDown,
        VirtualKeys.RWin => _modifiers.RWinDown,
        _ => false,
    };

    private void SetHook()
    {
        _hook = SetWindowsHookEx(WhKeyboardLl, _callback, GetModuleHandle(null), 0);
        if (_hook == nint.Zero)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    private nint HookCallback(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var info = Marshal.PtrToStructure<KeyboardLowLevelHookInfo>(data);
            var isOwnInjection = (info.Flags & LlkhfInjected) != 0 && info.ExtraInfo == InjectedMarker;
            if (!isOwnInjection)
            {
                try
                {
                    var isKeyDown = message is WmKeyDown or WmSysKeyDown;
                    if (HandleKey((int)info.VirtualKey, isKeyDown))
                        return 1;
                }
                catch (Exception ex)
                {
                    KeyboardHookLogger.Info($"フック処理で例外: {ex.Message}");
                }
            }
        }

        return CallNextHookEx(_hook, code, message, data);
    }

    private static void SendMaskKey()
    {
        SendKey(MaskVirtualKey, 0);
        SendKey(MaskVirtualKey, KeyEventKeyUp);
    }

    private static void SendKey(ushort virtualKey, uint flags)
    {
        var input = new Input
        {
            Type = InputKeyboard,
            Data = new InputData
            {
                Keyboard = new KeyboardInput { VirtualKey = virtualKey, Flags = flags, ExtraInfo = InjectedMarker },
            },
        };
        SendInput(1, [input], Marshal.SizeOf<Input>());
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardLowLevelHookInfo
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputData Data;
    }

    /// <summary>The mouse member is there only to give the union its Windows size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}

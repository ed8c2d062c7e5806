/*
 * Keeps a per-side record of which Ctrl, Shift, Alt and Win keys are down, and tests that record
 * against a set of required modifier flags. The record is updated from individual key events and
 * resynchronised from the OS with GetAsyncKeyState. Callers own a ModifierKeyState value and pass
 * it by ref to UpdateModifierState for each event, or to SyncFromOs to resample all eight keys.
 * They then ask AreModifiersActive or AreModifiersExactlyActive whether a shortcut's modifiers
 * match.
 */
using System.Runtime.InteropServices;

namespace Doppel.Hotkeys;

internal static class ModifierKeyTracker
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Accepts both the generic codes and the left/right codes; Win has only side-specific codes in
    /// VirtualKeys, so LWin and RWin are its only entries.
    /// </summary>
    public static bool IsModifierVirtualKey(int virtualKey) =>
        virtualKey is VirtualKeys.Control
            or VirtualKeys.Menu
            or VirtualKeys.Shift
            or VirtualKeys.LControl
            or VirtualKeys.RControl
            or VirtualKeys.LWin
            or VirtualKeys.RWin
            or VirtualKeys.LMenu
            or VirtualKeys.RMenu
            or VirtualKeys.LShift
            or VirtualKeys.RShift;

    /// <summary>
    /// Subset test: each required modifier must be held on either side, and extra held modifiers
    /// are allowed. So holding Ctrl+Alt+Shift satisfies Control|Alt, and with None required the
    /// result is true.
    /// </summary>
    public static bool AreModifiersActive(ShortcutModifierFlags required, ModifierKeyState state)
    {
        if (required.HasFlag(ShortcutModifierFlags.Control) && !state.IsControlHeld)
            return false;
        if (required.HasFlag(ShortcutModifierFlags.Alt) && !state.IsAltHeld)
            return false;
        if (required.HasFlag(ShortcutModifierFlags.Shift) && !state.IsShiftHeld)
            return false;
        if (required.HasFlag(ShortcutModifierFlags.Win) && !state.IsWinHeld)
            return false;
        return true;
    }

    /// <summary>
    /// Equality test: after the subset check, any held modifier that is not required fails it. So
    /// holding Ctrl+Alt+Shift fails Control|Alt, while holding Ctrl+Alt passes.
    /// </summary>
    public static bool AreModifiersExactlyActive(ShortcutModifierFlags required, ModifierKeyState state)
    {
        if (!AreModifiersActive(required, state))
            return false;
        if (!required.HasFlag(ShortcutModifierFlags.Control) && state.IsControlHeld)
            return false;
        if (!required.HasFlag(ShortcutModifierFlags.Alt) && state.IsAltHeld)
            return false;
        if (!required.HasFlag(ShortcutModifierFlags.Shift) && state.IsShiftHeld)
            return false;
        if (!required.HasFlag(ShortcutModifierFlags.Win) && state.IsWinHeld)
            return false;
        return true;
    }

    /// <summary>
    /// Side-specific codes take isKeyDown directly; codes not in the switch leave the state
    /// unchanged.
    /// </summary>
    public static void UpdateModifierState(int virtualKey, bool isKeyDown, ref ModifierKeyState state)
    {
        switch (virtualKey)
        {
            case VirtualKeys.LControl:
                state.LControlDown = isKeyDown;
                break;
            case VirtualKeys.RControl:
                state.RControlDown = isKeyDown;
                break;
            // The generic code does not say which side changed, so both sides are read from the OS
            // and isKeyDown is ignored; the Shift and Menu cases below work the same way.
            case VirtualKeys.Control:
                state.LControlDown = IsKeyDown(VirtualKeys.LControl);
                state.RControlDown = IsKeyDown(VirtualKeys.RControl);
                break;
            case VirtualKeys.LShift:
                state.LShiftDown = isKeyDown;
                break;
            case VirtualKeys.RShift:
                state.RShiftDown = isKeyDown;
                break;
            case VirtualKeys.Shift:
                state.LShiftDown = IsKeyDown(VirtualKeys.LShift);
                state.RShiftDown = IsKeyDown(VirtualKeys.RShift);
                break;
            case VirtualKeys.LMenu:
                state.LAltDown = isKeyDown;
                break;
            case VirtualKeys.RMenu:
                state.RAltDown = isKeyDown;
                break;
            case VirtualKeys.Menu:
                state.LAltDown = IsKeyDown(VirtualKeys.LMenu);
                state.RAltDown = IsKeyDown(VirtualKeys.RMenu);
                break;
            case VirtualKeys.LWin:
                state.LWinDown = isKeyDown;
                break;
            case VirtualKeys.RWin:
                state.RWinDown = isKeyDown;
                break;
        }
    }

    /// <summary>
    /// Overwrites all eight fields with the OS's current view, discarding whatever earlier events
    /// recorded.
    /// </summary>
    public static void SyncFromOs(ref ModifierKeyState state)
    {
        state.LControlDown = IsKeyDown(VirtualKeys.LControl);
        state.RControlDown = IsKeyDown(VirtualKeys.RControl);
        state.LShiftDown = IsKeyDown(VirtualKeys.LShift);
        state.RShiftDown = IsKeyDown(VirtualKeys.RShift);
        state.LAltDown = IsKeyDown(VirtualKeys.LMenu);
        state.RAltDown = IsKeyDown(VirtualKeys.RMenu);
        state.LWinDown = IsKeyDown(VirtualKeys.LWin);
        state.RWinDown = IsKeyDown(VirtualKeys.RWin);
    }

    /// <summary>
    /// The high bit 0x8000 of the returned short is set while the key is down; the other bits are
    /// not consulted.
    /// </summary>
    public static bool IsKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}

/// <summary>
/// Sides are stored separately so that releasing one Ctrl while the other is still down keeps
/// IsControlHeld true.
/// </summary>
internal struct ModifierKeyState
{
    public bool LControlDown;
    public bool RControlDown;
    public bool LShiftDown;
    public bool RShiftDown;
    public bool LAltDown;
    public bool RAltDown;
    public bool LWinDown;
    public bool RWinDown;

    public bool IsControlHeld => LControlDown || RControlDown;
    public bool IsShiftHeld => LShiftDown || RShiftDown;
    public bool IsAltHeld => LAltDown || RAltDown;
    public bool IsWinHeld => LWinDown || RWinDown;

    /// <summary>
    /// Collapses sides into flags, e.g. RControl and LShift down gives Control|Shift, value 5.
    /// </summary>
    public ShortcutModifierFlags ToShortcutModifierFlags()
    {
        var flags = ShortcutModifierFlags.None;
        if (IsControlHeld)
            flags |= ShortcutModifierFlags.Control;
        if (IsAltHeld)
            flags |= ShortcutModifierFlags.Alt;
        if (IsShiftHeld)
            flags |= ShortcutModifierFlags.Shift;
        if (IsWinHeld)
            flags |= ShortcutModifierFlags.Win;
        return flags;
    }
}

/*
 * Windows virtual-key codes used by the hotkey code. The generic Control, Shift and Menu (Alt)
 * codes sit beside their left/right variants, and letters and digits are not listed because their
 * codes equal their uppercase characters.
 */
namespace Doppel.Hotkeys;

internal static class VirtualKeys
{
    public const int Space = 0x20;
    public const int Tab = 0x09;
    public const int Return = 0x0D;
    public const int Escape = 0x1B;
    public const int Up = 0x26;
    public const int Down = 0x28;
    public const int Left = 0x25;
    public const int Right = 0x27;
    public const int Control = 0x11;
    public const int LControl = 0xA2;
    public const int RControl = 0xA3;
    public const int LWin = 0x5B;
    public const int RWin = 0x5C;
    public const int LShift = 0xA0;
    public const int RShift = 0xA1;
    public const int LMenu = 0xA4;
    public const int RMenu = 0xA5;
    public const int Shift = 0x10;
    public const int Menu = 0x12;
    public const int Capital = 0x14;
}

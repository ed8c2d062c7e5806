/*
 * Describes two user-configurable shortcuts: a modifier set combined with the arrow keys for
 * navigation, and a modifier set plus one key for the XMB trigger. Each is converted between
 * settings text, display labels and RegisterHotKey modifier bits. Text is split on '+', ',' or
 * spaces, and tokens are matched case-insensitively. Parse failures return false with a Japanese
 * error message instead of throwing. FromSettings applies each parsed setting onto a fallback
 * record with a with-expression, so a blank or invalid value leaves that part at the fallback, and
 * Default itself is built by parsing the default texts.
 */
using Doppel.Navigation;

namespace Doppel.Hotkeys;

/// <summary>
/// Values are distinct bits so modifiers combine with |. Their order differs from RegisterHotKey's,
/// where Alt is 0x0001 and Control 0x0002, so ToRegisterHotKeyModifiers maps each flag explicitly.
/// </summary>
[Flags]
public enum ShortcutModifierFlags
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}

public enum ShortcutCaptureKind
{
    Navigation,
    Xmb,
}

public sealed record ShortcutConfig
{
    public const uint ModNoRepeat = 0x0000_4000;

    public const string DefaultNavigationModifiersText = "Ctrl+Alt";
    public const string DefaultXmbShortcutText = "Ctrl+Alt+Space";

    /// <summary>
    /// A parse failure of the constant texts throws; because this runs from the static Default
    /// initializer, it would surface as a TypeInitializationException on first use of the type.
    /// </summary>
    private static ShortcutConfig CreateDefault()
    {
        if (!TryParseNavigationModifiers(DefaultNavigationModifiersText, out var navigation, out var navigationError))
        {
            throw new InvalidOperationException($"既定ナビ修飾キーの解析に失敗: {navigationError}");
        }

        if (!TryParseXmbShortcut(DefaultXmbShortcutText, out var xmbModifiers, out var xmbVk, out var xmbError))
        {
            throw new InvalidOperationException($"既定 XMB ショートカットの解析に失敗: {xmbError}");
        }

        return new ShortcutConfig
        {
            NavigationModifiers = navigation,
            XmbModifiers = xmbModifiers,
            XmbVirtualKey = xmbVk,
        };
    }

    public static ShortcutConfig Default { get; } = CreateDefault();

    /// <summary>フォーカス中ウィンドウ単位ナビ（例: Ctrl+Alt）。</summary>
    public ShortcutModifierFlags NavigationModifiers { get; init; } =
        ShortcutModifierFlags.Control | ShortcutModifierFlags.Alt;

    /// <summary>XMBペインオーバーレイ起動の修飾キー（例: Ctrl+Alt）。</summary>
    public ShortcutModifierFlags XmbModifiers { get; init; } =
        ShortcutModifierFlags.Control | ShortcutModifierFlags.Alt;

    public int XmbVirtualKey { get; init; } = VirtualKeys.Space;

    /// <summary>
    /// True for Win+Tab, with or without Alt or Shift added, but false once Control is part of the
    /// XMB modifiers.
    /// </summary>
    public bool UsesWinTabXmbChord =>
        XmbVirtualKey == VirtualKeys.Tab &&
        XmbModifiers.HasFlag(ShortcutModifierFlags.Win) &&
        !XmbModifiers.HasFlag(ShortcutModifierFlags.Control);

    /// <summary>
    /// True whenever navigation includes both Control and Win, whatever else it includes.
    /// </summary>
    public bool UsesCtrlWinNavigation =>
        NavigationModifiers.HasFlag(ShortcutModifierFlags.Control) &&
        NavigationModifiers.HasFlag(ShortcutModifierFlags.Win);

    /// <summary>
    /// e.g. Control|Alt formats as "Ctrl+Alt+↑↓←→".
    /// </summary>
    public string FormatNavigation() => $"{FormatModifiers(NavigationModifiers)}+↑↓←→";

    public string FormatXmb() => $"{FormatModifiers(XmbModifiers)}+{FormatVirtualKey(XmbVirtualKey)}";

    /// <summary>
    /// Always includes ModNoRepeat (MOD_NOREPEAT), so holding the chord does not re-fire it; e.g.
    /// Control|Alt gives 0x4000 | 0x0002 | 0x0001 = 0x4003. The instance's own fields are not read;
    /// only the argument decides the result.
    /// </summary>
    public uint ToRegisterHotKeyModifiers(ShortcutModifierFlags modifiers)
    {
        uint mods = ModNoRepeat;
        if (modifiers.HasFlag(ShortcutModifierFlags.Alt))
            mods |= 0x0001;
        if (modifiers.HasFlag(ShortcutModifierFlags.Control))
            mods |= 0x0002;
        if (modifiers.HasFlag(ShortcutModifierFlags.Shift))
            mods |= 0x0004;
        if (modifiers.HasFlag(ShortcutModifierFlags.Win))
            mods |= 0x0008;
        return mods;
    }

    public static bool TryParseNavigationModifiers(string? text, out ShortcutModifierFlags modifiers, out string? error) =>
        TryParseModifiers(text, out modifiers, out error);

    /// <summary>
    /// The out values are reset first, so each failure path leaves None, 0 and a message.
    /// "Ctrl+Alt+Space" splits into three parts: the last, "Space", becomes 0x20, and the rest is
    /// rejoined as "Ctrl+Alt" and parsed as modifiers, passing through any error from that parse.
    /// </summary>
    public static bool TryParseXmbShortcut(string? text, out ShortcutModifierFlags modifiers, out int virtualKey, out string? error)
    {
        modifiers = ShortcutModifierFlags.None;
        virtualKey = 0;
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = "XMB ショートカットが空です。";
            return false;
        }

        var parts = SplitShortcutParts(text);
        // At least one modifier and one key are required, so a bare key such as "Space" is
        // rejected here.
        if (parts.Count < 2)
        {
            error = "XMB ショートカットは「修飾キー+キー」形式で指定してください（例: Ctrl+Alt+Space）。";
            return false;
        }

        var keyToken = parts[^1];
        if (!TryParseVirtualKey(keyToken, out virtualKey))
        {
            error = $"認識できないキーです: {keyToken}";
            return false;
        }

        if (TryMapDirection(virtualKey) is not null)
        {
            error = "XMB ショートカットに方向キーは指定できません。";
            return false;
        }

        var modifierText = string.Join('+', parts.Take(parts.Count - 1));
        return TryParseModifiers(modifierText, out modifiers, out error);
    }

    /// <summary>
    /// Each setting is checked independently and parse errors are discarded. With navigation
    /// "Ctrl+Win" and XMB "Ctrl+Up", the result takes Control|Win for navigation but keeps the
    /// fallback's XMB chord, because Up is a direction.
    /// </summary>
    public static ShortcutConfig FromSettings(
        string? navigationModifiers,
        string? xmbShortcut,
        ShortcutConfig? fallback = null)
    {
        // Without a fallback, Default supplies Ctrl+Alt for navigation and Ctrl+Alt+Space for XMB.
        fallback ??= Default;
        var config = fallback;

        if (!string.IsNullOrWhiteSpace(navigationModifiers) &&
            TryParseNavigationModifiers(navigationModifiers, out var navigation, out _))
        {
            config = config with { NavigationModifiers = navigation };
        }

        if (!string.IsNullOrWhiteSpace(xmbShortcut) &&
            TryParseXmbShortcut(xmbShortcut, out var xmbModifiers, out var xmbVk, out _))
        {
            config = config with { XmbModifiers = xmbModifiers, XmbVirtualKey = xmbVk };
        }

        return config;
    }

    /// <summary>
    /// Produces modifier text in the form TryParseNavigationModifiers accepts, e.g. "Ctrl+Win".
    /// </summary>
    public static string ToSettingsNavigationModifiers(ShortcutConfig config) =>
        FormatModifiers(config.NavigationModifiers);

    public static string ToSettingsXmbShortcut(ShortcutConfig config) => config.FormatXmb();

    /// <summary>
    /// Every token must be a modifier name, and repeated names OR into the same flag, so
    /// "ctrl+Control" is just Control. The None check catches text that is not blank but yields no
    /// tokens, such as "+ ,".
    /// </summary>
    private static bool TryParseModifiers(string? text, out ShortcutModifierFlags modifiers, out string? error)
    {
        modifiers = ShortcutModifierFlags.None;
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = "修飾キーが空です。";
            return false;
        }

        foreach (var part in SplitShortcutParts(text))
        {
            if (!TryParseModifierToken(part, out var flag))
            {
                error = $"認識できない修飾キーです: {part}";
                return false;
            }

            modifiers |= flag;
        }

        if (modifiers == ShortcutModifierFlags.None)
        {
            error = "修飾キーを 1 つ以上指定してください。";
            return false;
        }

        return true;
    }

    private static bool TryParseModifierToken(string token, out ShortcutModifierFlags flag)
    {
        // Trimmed and lower-cased, so "LControl" and "rcontrol" both give Control; which side was
        // named is not kept.
        flag = token.Trim().ToLowerInvariant() switch
        {
            "ctrl" or "control" or "lcontrol" or "rcontrol" => ShortcutModifierFlags.Control,
            "alt" or "menu" or "lmenu" or "rmenu" => ShortcutModifierFlags.Alt,
            "shift" or "lshift" or "rshift" => ShortcutModifierFlags.Shift,
            "win" or "windows" or "lwin" or "rwin" => ShortcutModifierFlags.Win,
            _ => ShortcutModifierFlags.None,
        };

        return flag != ShortcutModifierFlags.None;
    }

    private static bool TryParseVirtualKey(string token, out int virtualKey)
    {
        // Any other single letter or digit becomes its uppercase char code, e.g. "a" → 0x41 and
        // "1" → 0x31. Other characters are not recognised: their char codes are other keys, e.g.
        // "." is 0x2E, VK_DELETE.
        virtualKey = token.Trim().ToLowerInvariant() switch
        {
            "space" => VirtualKeys.Space,
            "tab" => VirtualKeys.Tab,
            "enter" or "return" => VirtualKeys.Return,
            "esc" or "escape" => VirtualKeys.Escape,
            "up" => VirtualKeys.Up,
            "down" => VirtualKeys.Down,
            "left" => VirtualKeys.Left,
            "right" => VirtualKeys.Right,
            _ when token.Length == 1 && char.IsAsciiLetterOrDigit(token[0]) => char.ToUpperInvariant(token[0]),
            _ => 0,
        };

        return virtualKey != 0;
    }

    /// <summary>
    /// Trims each part and drops empty ones, so "Ctrl + Alt,Space" and "Ctrl++Alt" both split
    /// cleanly; '+' can therefore never be a key token.
    /// </summary>
    private static List<string> SplitShortcutParts(string text) =>
        text
            .Split(['+', ',', ' '], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToList();

    internal static string FormatModifiersLabel(ShortcutModifierFlags modifiers) => FormatModifiers(modifiers);

    internal static string FormatVirtualKeyLabel(int virtualKey) => FormatVirtualKey(virtualKey);

    /// <summary>
    /// Output order is fixed at Ctrl, Alt, Shift, Win regardless of input order, and None yields an
    /// empty string.
    /// </summary>
    private static string FormatModifiers(ShortcutModifierFlags modifiers)
    {
        var parts = new List<string>(4);
        if (modifiers.HasFlag(ShortcutModifierFlags.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(ShortcutModifierFlags.Alt))
            parts.Add("Alt");
        if (modifiers.HasFlag(ShortcutModifierFlags.Shift))
            parts.Add("Shift");
        if (modifiers.HasFlag(ShortcutModifierFlags.Win))
            parts.Add("Win");

        return string.Join('+', parts);
    }

    /// <summary>
    /// Letters and digits print as their character, e.g. 0x41 as "A"; any other unlisted code
    /// prints as hex, e.g. 0x2E as "VK_2E".
    /// </summary>
    private static string FormatVirtualKey(int virtualKey)
    {
        return virtualKey switch
        {
            VirtualKeys.Space => "Space",
            VirtualKeys.Tab => "Tab",
            VirtualKeys.Return => "Enter",
            VirtualKeys.Escape => "Esc",
            VirtualKeys.Up => "Up",
            VirtualKeys.Down => "Down",
            VirtualKeys.Left => "Left",
            VirtualKeys.Right => "Right",
            >= 'A' and <= 'Z' or >= '0' and <= '9' => ((char)virtualKey).ToString(),
            _ => $"VK_{virtualKey:X2}",
        };
    }

    /// <summary>
    /// Rejects arrow keys as the XMB key, and gives the keyboard hook its arrow directions.
    /// </summary>
    internal static DesktopNavigationDirection? TryMapDirection(int virtualKey) =>
        virtualKey switch
        {
            VirtualKeys.Up => DesktopNavigationDirection.Up,
            VirtualKeys.Down => DesktopNavigationDirection.Down,
            VirtualKeys.Left => DesktopNavigationDirection.Left,
            VirtualKeys.Right => DesktopNavigationDirection.Right,
            _ => null,
        };
}

internal enum RegisteredChordAction
{
    NavigateUp,
    NavigateDown,
    NavigateLeft,
    NavigateRight,
    XmbTrigger,
}

/*
 * Tests for the navigation map, the shortcut text and the keyboard hook, each run against emptied
 * app data. The map test syncs nine desktops, checks where the last four land and walks every
 * neighbour link to show that all nine can be reached. The shortcut tests parse text, write it
 * back and read it again, and list the inputs that are refused. The hook tests feed HandleKey a
 * sequence of key downs and ups and compare the callbacks it raised and what it swallowed.
 */
using Doppel.Hotkeys;
using Doppel.Navigation;

namespace Doppel.Core.Tests;

/// <summary>The rules the jobs rest on: slot order, shortcut text, modifier tracking in the hook.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this clears saved files before every test.
    /// </summary>
    public RuleTests() => TestAppData.Clear();

    [Fact]
    public void New_desktops_fill_the_diagonals_next_to_the_origin_and_all_stay_reachable()
    {
        // Only the first Guid field varies, so the nine ids are distinct and come in a known
        // order.
        var ids = Enumerable.Range(1, 9).Select(n => new Guid(n, 0, 0, new byte[8])).ToList();
        var map = new DesktopNavigationMap();
        map.SyncWithSystemDesktops(ids);

        // The sixth to ninth desktops are expected on the four diagonals next to the origin, in
        // this order.
        Assert.Equal([(-1, -1), (-1, 1), (1, -1), (1, 1)], ids.Skip(5).Select(id => map.Positions[id]));

        // A breadth-first walk from the first desktop across every direction; only a desktop
        // linked in can be added.
        var reached = new HashSet<Guid> { ids[0] };
        var queue = new Queue<Guid>(reached);
        while (queue.TryDequeue(out var id))
        {
            foreach (var direction in Enum.GetValues<DesktopNavigationDirection>())
            {
                if (map.TryGetNeighbor(id, direction, out var next) && reached.Add(next))
                    queue.Enqueue(next);
            }
        }
        Assert.Equal(9, reached.Count);
    }

    [Fact]
    public void Punctuation_is_not_taken_for_the_key_with_its_char_code()
    {
        // The error text is compared exactly.
        Assert.False(ShortcutConfig.TryParseXmbShortcut("Ctrl+Alt+.", out _, out _, out var error));
        Assert.Equal("認識できないキーです: .", error);
    }

    [Fact]
    public void Xmb_shortcut_text_round_trips_in_canonical_order()
    {
        // Modifiers may be lower case and separated by commas, spaces or plus signs, in any order.
        Assert.True(ShortcutConfig.TryParseXmbShortcut("shift, alt ctrl+7", out var modifiers, out var key, out _));
        var config = ShortcutConfig.Default with { XmbModifiers = modifiers, XmbVirtualKey = key };

        var text = ShortcutConfig.ToSettingsXmbShortcut(config);

        Assert.Equal("Ctrl+Alt+Shift+7", text);
        Assert.Equal(config, ShortcutConfig.FromSettings(null, text));
        Assert.Equal(0x4003u, config.ToRegisterHotKeyModifiers(ShortcutModifierFlags.Control | ShortcutModifierFlags.Alt));
    }

    [Fact]
    public void Xmb_shortcut_needs_a_modifier_and_a_non_arrow_key()
    {
        // Refused in turn: no modifier, an arrow key, and a modifier name that is not known.
        Assert.False(ShortcutConfig.TryParseXmbShortcut("Space", out _, out _, out _));
        Assert.False(ShortcutConfig.TryParseXmbShortcut("Ctrl+Left", out _, out _, out _));
        Assert.False(ShortcutConfig.TryParseXmbShortcut("Hyper+Space", out _, out _, out _));
    }

    [Fact]
    public void Hook_navigates_only_on_the_exact_modifiers_and_swallows_the_whole_chord()
    {
        var requested = new List<DesktopNavigationDirection>();
        var hook = new GlobalKeyboardHook { IsNavigationEnabled = () => true, NavigationRequested = requested.Add };

        // Modifier downs pass through, while Right with exactly Ctrl and right Alt held is
        // swallowed and requested.
        Assert.False(hook.HandleKey(VirtualKeys.LControl, true));
        Assert.False(hook.HandleKey(VirtualKeys.RMenu, true));
        Assert.True(hook.HandleKey(VirtualKeys.Right, true));
        Assert.True(hook.HandleKey(VirtualKeys.Right, true)); // key repeat: swallowed, no second switch
        Assert.True(hook.HandleKey(VirtualKeys.Right, false));

        // With Shift also held, Left passes through; once Shift and Alt are up only Ctrl is held,
        // so Up passes too.
        Assert.False(hook.HandleKey(VirtualKeys.LShift, true));
        Assert.False(hook.HandleKey(VirtualKeys.Left, true));
        Assert.False(hook.HandleKey(VirtualKeys.LShift, false));
        Assert.False(hook.HandleKey(VirtualKeys.RMenu, false));
        Assert.False(hook.HandleKey(VirtualKeys.Up, true));

        Assert.Equal([DesktopNavigationDirection.Right], requested);
    }

    [Fact]
    public void Hook_toggles_the_overlay_and_routes_arrows_to_it_while_visible()
    {
        var visible = false;
        var events = new List<string>();
        var hook = new GlobalKeyboardHook
        {
            IsNavigationEnabled = () => true,
            NavigationRequested = direction => events.Add($"nav {direction}"),
            IsXmbEnabled = () => true,
            IsXmbOverlayVisible = () => visible,
            XmbShowRequested = () => { visible = true; events.Add("show"); },
            XmbDismissRequested = () => { visible = false; events.Add("dismiss"); },
            XmbNavigationRequested = direction => events.Add($"xmb {direction}"),
        };

        hook.HandleKey(VirtualKeys.LControl, true);
        hook.HandleKey(VirtualKeys.LMenu, true);
        // The first Space shows the overlay, the Left goes to it, the second Space dismisses it,
        // and the last Left navigates.
        hook.HandleKey(VirtualKeys.Space, true);
        hook.HandleKey(VirtualKeys.Space, false);
        hook.HandleKey(VirtualKeys.Left, true);
        hook.HandleKey(VirtualKeys.Left, false);
        hook.HandleKey(VirtualKeys.Space, true);
        hook.HandleKey(VirtualKeys.Space, false);
        hook.HandleKey(VirtualKeys.Left, true);

        Assert.Equal(["show", "xmb Left", "dismiss", "nav Left"], events);
    }
}

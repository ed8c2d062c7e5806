/*
 * Exercises the navigation classes end to end against the files they write: each test stores state
 * through one instance and checks it through a fresh instance, so passing depends on what reached
 * disk, not on memory. Damaged files are written by hand to check that they load as empty or
 * default state and that the next save keeps the damaged text aside as a ".bad" copy.
 */
using Doppel.Interop;
using Doppel.Navigation;

namespace Doppel.Core.Tests;

/// <summary>The core's jobs, run through its own classes with the files they save.</summary>
public sealed class NavigationJobTests
{
    /// <summary>
    /// Fixed ids keep the expected neighbours the same whichever fresh instance reads them back.
    /// </summary>
    private static readonly Guid A = new("00000000-0000-0000-0000-00000000000a");
    private static readonly Guid B = new("00000000-0000-0000-0000-00000000000b");
    private static readonly Guid C = new("00000000-0000-0000-0000-00000000000c");
    private static readonly Guid D = new("00000000-0000-0000-0000-00000000000d");

    /// <summary>
    /// xUnit builds a new instance for each test, so the saved files are cleared before every test
    /// and no test sees another's state.
    /// </summary>
    public NavigationJobTests() => TestAppData.Clear();

    [Fact]
    public void Map2D_arrows_follow_the_saved_map_and_a_moved_desktop_is_saved()
    {
        // Grid used below: A at (0,0), B at (1,0), C at (1,1). Right from A is x+1 and reaches B,
        // Down from B is y+1 and reaches C, and nothing sits at (0,1), so Down from A fails.
        new NavigationMapStore().Save([new(A, 0, 0), new(B, 1, 0), new(C, 1, 1)]);

        var map = new DesktopNavigationMap();
        Assert.True(map.TryGetNeighbor(A, DesktopNavigationDirection.Right, out var right));
        Assert.Equal(B, right);
        Assert.True(map.TryGetNeighbor(B, DesktopNavigationDirection.Down, out var down));
        Assert.Equal(C, down);
        Assert.False(map.TryGetNeighbor(A, DesktopNavigationDirection.Down, out _));

        // C moves to (0,1), directly under A; the fresh map at the next line only finds it there
        // if the move was written to the file.
        Assert.True(map.TryMoveDesktop(C, 0, 1));
        Assert.True(new DesktopNavigationMap().TryGetNeighbor(A, DesktopNavigationDirection.Down, out var moved));
        Assert.Equal(C, moved);

        // A truncated array cannot be parsed, so the sync's save has to copy the exact damaged
        // text to ".bad" before overwriting it.
        File.WriteAllText(map.ConfigFilePath, "{ \"desktops\": [");
        new DesktopNavigationMap().SyncWithSystemDesktops([A]);
        Assert.Equal("{ \"desktops\": [", File.ReadAllText(map.ConfigFilePath + ".bad"));
    }

    [Fact]
    public void Workspace_arrows_change_workspace_along_its_axis_and_keep_the_column()
    {
        var map = new WorkspaceNavigationMap();
        map.SyncWithSystemDesktops([A, B, C]);
        // D goes into the second workspace, while A, B and C stay in the one created by the first
        // sync.
        var second = map.AddWorkspace("仕事");
        map.SyncWithSystemDesktops([A, B, C, D], second);

        // Horizontal places workspaces side by side: Right leaves C for D in the next workspace,
        // while Down stays inside A's workspace and reaches B.
        Assert.True(map.TryGetNavigationTarget(C, WorkspaceOrientation.Horizontal, DesktopNavigationDirection.Right, out var across));
        Assert.Equal(D, across);
        Assert.True(map.TryGetNavigationTarget(A, WorkspaceOrientation.Horizontal, DesktopNavigationDirection.Down, out var within));
        Assert.Equal(B, within);
        // Vertical swaps the axes, so Down now crosses to D instead of stepping within the
        // workspace.
        Assert.True(map.TryGetNavigationTarget(A, WorkspaceOrientation.Vertical, DesktopNavigationDirection.Down, out var below));
        Assert.Equal(D, below);
        Assert.False(map.TryGetNavigationTarget(D, WorkspaceOrientation.Horizontal, DesktopNavigationDirection.Down, out _));
    }

    [Fact]
    public void Workspace_file_without_its_lists_loads_instead_of_throwing()
    {
        var map = new WorkspaceNavigationMap();
        // A workspace without its desktop list loads with an empty list, and an object without
        // workspaces loads as none.
        File.WriteAllText(map.ConfigFilePath, $"{{ \"workspaces\": [ {{ \"id\": \"{A}\", \"name\": \"仕事\" }} ] }}");
        Assert.Empty(Assert.Single(new WorkspaceNavigationMap().Workspaces).DesktopIds);

        File.WriteAllText(map.ConfigFilePath, "{}");
        Assert.Empty(new WorkspaceNavigationMap().Workspaces);

        File.WriteAllText(map.ConfigFilePath, "{ \"workspaces\": [");
        new WorkspaceNavigationMap().SyncWithSystemDesktops([A]);
        Assert.Equal("{ \"workspaces\": [", File.ReadAllText(map.ConfigFilePath + ".bad"));
    }

    [Fact]
    public void Overlay_snapshot_spans_the_occupied_cells_and_marks_the_current_desktop()
    {
        // Columns run from x = -1 to 2, giving 4, and rows from y = 0 to 1, giving 2, hence (4, 2)
        // below.
        new NavigationMapStore().Save([new(A, -1, 0), new(B, 2, 1)]);
        var resolver = new VirtualDesktopNameResolver();

        var snapshot = DesktopMapSnapshotBuilder.Build(new DesktopNavigationMap(), resolver, B);

        Assert.Equal((4, 2), (snapshot.ColumnCount, snapshot.RowCount));
        Assert.Equal(B, Assert.Single(snapshot.Cells, cell => cell.IsCurrent).DesktopId);
        Assert.Equal(resolver.GetName(B), snapshot.CurrentDesktopName);

        var workspaces = new WorkspaceNavigationMap();
        workspaces.SyncWithSystemDesktops([A, B]);
        var labelled = DesktopMapSnapshotBuilder.BuildWithWorkspaces(
            workspaces.Workspaces,
            WorkspaceOrientation.Horizontal,
            workspaces.GetPositions(WorkspaceOrientation.Horizontal),
            resolver,
            A);
        Assert.Equal(WorkspaceLabelAxis.X, labelled.WorkspaceLabelAxis);
        // A and B share one workspace, so horizontal layout gives one column of two rows and one
        // label along X.
        Assert.Equal((1, 2), (labelled.ColumnCount, labelled.RowCount));
        Assert.Single(labelled.WorkspaceLabels!);
    }

    [Fact]
    public void Applied_shortcuts_are_saved_normalised_and_read_back_by_the_next_start()
    {
        using (var service = new DesktopNavigationService())
        {
            // Loosely typed text is accepted and stored normalised, as the restarted service
            // shows.
            service.NavigationModifiersText = "win shift";
            service.XmbShortcutText = "alt+ctrl+k";
            Assert.True(service.TryApplyShortcutSettings(out var error), error);

            // This shortcut is rejected, so the earlier "Ctrl+Alt+K" must be the one that survives
            // the restart.
            service.XmbShortcutText = "Ctrl+Alt+Up";
            Assert.False(service.TryApplyShortcutSettings(out error));
            Assert.NotNull(error);
        }

        using var restarted = new DesktopNavigationService();
        Assert.Equal("Shift+Win", restarted.NavigationModifiersText);
        Assert.Equal("Ctrl+Alt+K", restarted.XmbShortcutText);
        Assert.Equal('K', restarted.NavigationShortcuts.XmbVirtualKey);
        Assert.Equal(Doppel.Hotkeys.ShortcutModifierFlags.Shift | Doppel.Hotkeys.ShortcutModifierFlags.Win,
            restarted.NavigationShortcuts.NavigationModifiers);
    }

    [Fact]
    public void Settings_store_gives_the_defaults_for_a_damaged_file()
    {
        var store = new AppSettingsStore();
        store.Save(new(DesktopSwitchMode.WindowPool, NavigationLayoutMode.Workspace, WorkspaceOrientation.Vertical, true, "Alt", "Alt+X"));
        Assert.Equal(DesktopSwitchMode.WindowPool, store.Load().SwitchMode);

        // A truncated object must load as all defaults, including null shortcut texts, which the
        // service then replaces with the ShortcutConfig defaults.
        File.WriteAllText(store.FilePath, "{ \"switchMode\": \"Teleport\" ");

        Assert.Equal(
            new AppSettingsStore.AppSettingsFile(DesktopSwitchMode.Standard, NavigationLayoutMode.Map2D, WorkspaceOrientation.Horizontal, false, null, null),
            store.Load());
        using var service = new DesktopNavigationService();
        Assert.Equal(ShortcutConfigDefaults, (service.NavigationModifiersText, service.XmbShortcutText));
    }

    private static readonly (string, string) ShortcutConfigDefaults =
        (Doppel.Hotkeys.ShortcutConfig.DefaultNavigationModifiersText, Doppel.Hotkeys.ShortcutConfig.DefaultXmbShortcutText);
}

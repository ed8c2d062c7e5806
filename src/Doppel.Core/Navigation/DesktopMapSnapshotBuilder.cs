/*
 * Turns desktop grid positions into a map snapshot: one cell per desktop with its coordinates,
 * resolved name and a flag for the current desktop, plus the bounding box of those cells. The two
 * Build overloads do the same work, one reading the map's Positions and one taking a dictionary
 * directly. BuildWithWorkspaces calls the dictionary overload, then returns a copy of that
 * snapshot with widened bounds and workspace labels.
 */
using System.Linq;
using Doppel.Interop;

namespace Doppel.Navigation;

/// <summary>
/// 画面に描くマップ用のスナップショットを、座標・カード名・いま居る仮想デスクの名前から組み立てる。
/// 座標が 1 つも無いときは null を返す。
/// </summary>
internal static class DesktopMapSnapshotBuilder
{
    public static DesktopMapSnapshot Build(
        DesktopNavigationMap map,
        VirtualDesktopNameResolver nameResolver,
        Guid currentDesktopId)
    {
        if (map.Positions.Count == 0)
            return null;

        List<DesktopMapCell> cells = map.Positions.Select(entry => new DesktopMapCell(
            entry.Value.X,
            entry.Value.Y,
            entry.Key,
            nameResolver.GetName(entry.Key),
            entry.Key == currentDesktopId)).ToList();

        // The empty check above is needed here, because Min and Max throw on an empty sequence.
        int minX = cells.Min(cell => cell.X);
        int maxX = cells.Max(cell => cell.X);
        int minY = cells.Min(cell => cell.Y);
        int maxY = cells.Max(cell => cell.Y);

        // The current desktop's name is resolved on its own, so it is looked up even when
        // currentDesktopId has no cell in the map.
        string currentDesktopName = nameResolver.GetName(currentDesktopId);
        return new DesktopMapSnapshot(cells, minX, maxX, minY, maxY, currentDesktopName, WorkspaceLabelAxis.None, null);
    }

    public static DesktopMapSnapshot Build(IReadOnlyDictionary<Guid, (int X, int Y)> positions, VirtualDesktopNameResolver nameResolver, Guid currentDesktopId)
    {
        if (positions.Count == 0)
            return null;

        List<DesktopMapCell> cells = positions.Select(entry => new DesktopMapCell(
            entry.Value.X,
            entry.Value.Y,
            entry.Key,
            nameResolver.GetName(entry.Key),
            entry.Key == currentDesktopId)).ToList();

        int minX = cells.Min(cell => cell.X);
        int maxX = cells.Max(cell => cell.X);
        int minY = cells.Min(cell => cell.Y);
        int maxY = cells.Max(cell => cell.Y);

        string currentDesktopName = nameResolver.GetName(currentDesktopId);
        return new DesktopMapSnapshot(cells, minX, maxX, minY, maxY, currentDesktopName, WorkspaceLabelAxis.None, null);
    }

    public static DesktopMapSnapshot BuildWithWorkspaces(
        IReadOnlyList<WorkspaceInfo> workspaces,
        WorkspaceOrientation orientation,
        IReadOnlyDictionary<Guid, (int X, int Y)> positions,
        VirtualDesktopNameResolver nameResolver,
        Guid currentDesktopId)
    {
        // With no workspaces the result equals a plain Build, with label axis None and no labels.
        if (workspaces.Count == 0)
            return Build(positions, nameResolver, currentDesktopId);

        if (positions.Count == 0)
            return null;

        DesktopMapSnapshot snapshot = Build(positions, nameResolver, currentDesktopId);
        if (snapshot == null)
            return null;

        int minX = snapshot.MinX;
        int maxX = snapshot.MaxX;
        int minY = snapshot.MinY;
        int maxY = snapshot.MaxY;
        // This is the highest zero-based desktop index within any workspace. For example,
        // workspaces holding 3 and 1 desktops give Max(2, 0) = 2.
        int maxDesktopCount = workspaces.Select(workspace => Math.Max(0, workspace.DesktopIds.Count - 1)).DefaultIfEmpty(0).Max();

        // Horizontal lays workspaces along X and their desktops along Y. Both minimums become 0
        // whatever the cells hold. Each maximum grows to fit, so 3 workspaces with cells reaching
        // X = 1 give maxX = Max(1, 2) = 2.
        if (orientation == WorkspaceOrientation.Horizontal)
        {
            minX = 0;
            maxX = Math.Max(maxX, workspaces.Count - 1);
            minY = 0;
            maxY = Math.Max(maxY, maxDesktopCount);
        }
        else
        {
            minY = 0;
            maxY = Math.Max(maxY, workspaces.Count - 1);
            minX = 0;
            maxX = Math.Max(maxX, maxDesktopCount);
        }

        WorkspaceLabelAxis labelAxis = orientation == WorkspaceOrientation.Horizontal
            ? WorkspaceLabelAxis.X
            : WorkspaceLabelAxis.Y;

        // Labels keep the workspace list's order and carry each workspace's Index rather than its
        // position in the list.
        List<WorkspaceGroupLabel> workspaceLabels = workspaces
            .Select(workspace => new WorkspaceGroupLabel(workspace.Index, workspace.Name))
            .ToList();

        return snapshot with
        {
            MinX = minX,
            MaxX = maxX,
            MinY = minY,
            MaxY = maxY,
            WorkspaceLabelAxis = labelAxis,
            WorkspaceLabels = workspaceLabels
        };
    }
}

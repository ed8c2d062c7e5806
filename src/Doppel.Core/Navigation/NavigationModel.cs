namespace Doppel.Navigation;

public enum DesktopNavigationDirection
{
    Up,
    Down,
    Left,
    Right,
}

/// <summary>
/// Horizontal: each workspace is a column and ←→ change workspace. Vertical: each workspace is a
/// row and ↑↓ change workspace.
/// </summary>
public enum WorkspaceOrientation
{
    Horizontal,
    Vertical,
}

public enum NavigationLayoutMode
{
    Map2D,
    Workspace,
}

public enum DesktopSwitchMode
{
    /// <summary>標準 SwitchDesktop。</summary>
    Standard,

    /// <summary>2 VD ウィンドウプール（テスト）。</summary>
    WindowPool,
}

/// <summary>Which axis of the map carries the workspace captions.</summary>
public enum WorkspaceLabelAxis
{
    None,
    X,
    Y,
}

public sealed record WorkspaceGroupLabel(int Index, string Name);

public sealed record DesktopMapCell(int X, int Y, Guid DesktopId, string Label, bool IsCurrent);

/// <summary>
/// The bounds are inclusive, so a single cell at (0,0) gives one column and one row.
/// </summary>
public sealed record DesktopMapSnapshot(
    IReadOnlyList<DesktopMapCell> Cells,
    int MinX,
    int MaxX,
    int MinY,
    int MaxY,
    string CurrentDesktopName,
    WorkspaceLabelAxis WorkspaceLabelAxis,
    IReadOnlyList<WorkspaceGroupLabel>? WorkspaceLabels)
{
    public int ColumnCount => MaxX - MinX + 1;

    public int RowCount => MaxY - MinY + 1;
}

/// <summary>Source names what performed the switch, e.g. "WindowPool".</summary>
public sealed record DesktopSwitchInfo(
    Guid PreviousDesktopId,
    Guid CurrentDesktopId,
    string PreviousName,
    string CurrentName,
    string Source);

/*
 * Lets the user arrange virtual desktops into workspaces. It reads the workspaces from a
 * DesktopNavigationService and draws each one as a column or a row of clickable desktop cells,
 * depending on the service's WorkspaceOrientation. Move, add, remove and rename requests go back
 * to the service. The window keeps only the selected desktop and workspace IDs and a cached
 * workspace list. After each successful change it calls Refresh, which reloads the list, repairs a
 * stale selection and redraws everything. The constructor does not load any workspaces, so nothing
 * appears until Refresh is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Doppel.Navigation;

namespace Doppel;

public partial class WorkspaceEditorWindow : Window
{
    /// <summary>
    /// Edge length of a desktop cell in device-independent units; it also bounds the label width
    /// (CellSize - 12 = 72).
    /// </summary>
    private const double CellSize = 84;
    /// <summary>
    /// Each cell gets half of this as margin on every side, so neighbouring cells end up 8 apart.
    /// </summary>
    private const double CellGap = 8;
    /// <summary>
    /// Split the same way as CellGap: half on each side of a workspace panel, so adjacent
    /// workspaces are 16 apart.
    /// </summary>
    private const double WorkspaceGap = 16;

    private readonly DesktopNavigationService _navigationService;
    /// <summary>
    /// Maps desktop IDs to the cells in the current layout. RebuildLayout clears and refills it, so
    /// it holds only cells that are on screen.
    /// </summary>
    private readonly Dictionary<Guid, Border> _desktopCells = new();

    /// <summary>
    /// Guid.Empty means no desktop is selected; the fallback in Refresh relies on this.
    /// </summary>
    private Guid _selectedDesktopId;
    /// <summary>
    /// Guid.Empty means no workspace is selected.
    /// </summary>
    private Guid _selectedWorkspaceId;
    /// <summary>
    /// Snapshot taken by the last Refresh; it stays empty until Refresh first runs.
    /// </summary>
    private IReadOnlyList<WorkspaceInfo> _workspaces = Array.Empty<WorkspaceInfo>();

    public WorkspaceEditorWindow(DesktopNavigationService navigationService)
    {
        _navigationService = navigationService;
        InitializeComponent();
        Icon = AppIcon.WindowIcon;
        ConfigPathText.Text = $"設定ファイル: {_navigationService.WorkspaceConfigFilePath}";
        // Builds the axis buttons early so their panels are filled before the first Refresh.
        BuildAxisButtons();
    }

    public void Refresh()
    {
        _workspaces = _navigationService.GetWorkspaces();
        UpdateHelpText();
        // Rebuilt on each refresh so the arrow labels and their bindings follow the current
        // orientation.
        BuildAxisButtons();

        // The placeholder texts are assigned after UpdateSelectionVisuals because that call
        // overwrites both text blocks with a dash and an empty string when no workspace matches.
        if (_workspaces.Count == 0)
        {
            _selectedDesktopId = Guid.Empty;
            _selectedWorkspaceId = Guid.Empty;
            LayoutRoot.Children.Clear();
            UpdateWorkspaceNameEditor();
            UpdateDesktopActionButtons();
            UpdateSelectionVisuals();
            SelectedNameText.Text = "ワークスペースがありません";
            SelectedDetailText.Text = "「ワークスペースを追加」で作成してください。";
            return;
        }

        var currentId = _navigationService.GetCurrentDesktopId();
        // Repairs a missing selection by preferring the system's current desktop, then the first
        // desktop of any workspace. FirstOrDefault on Guid yields Guid.Empty when nothing matches,
        // which the check below relies on. Example: if currentId is in no workspace, the first
        // query returns Guid.Empty and the fallback takes the first ID of the first workspace that
        // has desktops. If every workspace is empty, the selection stays Guid.Empty.
        if (_selectedDesktopId == Guid.Empty ||
            !_workspaces.Any(ws => ws.DesktopIds.Contains(_selectedDesktopId)))
        {
            _selectedDesktopId = _workspaces
                .SelectMany(ws => ws.DesktopIds)
                .FirstOrDefault(id => id == currentId);
            if (_selectedDesktopId == Guid.Empty)
            {
                _selectedDesktopId = _workspaces.SelectMany(ws => ws.DesktopIds).FirstOrDefault();
            }
        }

        // Repaired separately from the desktop. A workspace that still exists stays selected even
        // if the selected desktop lives elsewhere; otherwise the selection follows the desktop's
        // workspace, or the first workspace when the desktop is unset or unassigned.
        if (_selectedWorkspaceId == Guid.Empty ||
            _workspaces.All(ws => ws.Id != _selectedWorkspaceId))
        {
            _selectedWorkspaceId =
                ResolveWorkspaceIdForDesktop(_selectedDesktopId) ?? _workspaces[0].Id;
        }

        UpdateSelectionVisuals();
        UpdateWorkspaceNameEditor();
        UpdateDesktopActionButtons();
    }

    private void UpdateDesktopActionButtons()
    {
        // Adding needs an existing selected workspace and an available service. Whether removal is
        // allowed is left entirely to CanRemoveDesktop, which also receives Guid.Empty when
        // nothing is selected.
        var workspaceSelected = _workspaces.Any(ws => ws.Id == _selectedWorkspaceId);
        AddDesktopButton.IsEnabled = workspaceSelected && _navigationService.IsAvailable;
        RemoveDesktopButton.IsEnabled = _navigationService.CanRemoveDesktop(_selectedDesktopId);
    }

    private void UpdateSelectionVisuals()
    {
        // Shows the desktop detail only when the selected desktop belongs to the selected
        // workspace and has a name. Example: the second of four desktops in the first of three
        // workspaces shows 1 / 3 and 2 / 4, since both indices are shown 1-based. After a header
        // click on another workspace, the workspace summary appears instead.
        var workspace = _workspaces.FirstOrDefault(ws => ws.Id == _selectedWorkspaceId);
        var selectedName = _selectedDesktopId == Guid.Empty
            ? null
            : _navigationService.GetDesktopName(_selectedDesktopId);

        if (selectedName is not null && workspace is not null &&
            workspace.DesktopIds.Contains(_selectedDesktopId))
        {
            var index = workspace.DesktopIds.ToList().IndexOf(_selectedDesktopId);
            SelectedNameText.Text = selectedName;
            SelectedDetailText.Text =
                $"ワークスペース: {workspace.Name}（{workspace.Index + 1} / {_workspaces.Count}）\n" +
                $"WS 内の順序: {index + 1} / {workspace.DesktopIds.Count}";
        }
        else if (workspace is not null)
        {
            SelectedNameText.Text = workspace.Name;
            SelectedDetailText.Text =
                $"ワークスペース {workspace.Index + 1} / {_workspaces.Count}（デスクトップ {workspace.DesktopIds.Count} 件）";
        }
        else
        {
            SelectedNameText.Text = "—";
            SelectedDetailText.Text = string.Empty;
        }

        // RebuildLayout recreates every cell in its unselected style and refills _desktopCells, so
        // the highlight loop below has to run after it.
        RebuildLayout();

        foreach (var pair in _desktopCells)
        {
            var selected = pair.Key == _selectedDesktopId;
            // Gives the selected cell a darker fill, a darker and thicker border and white text;
            // every other cell gets the same style it was created with.
            pair.Value.Background = new SolidColorBrush(selected
                ? Color.FromRgb(0x00, 0x78, 0xD4)
                : Color.FromRgb(0xE8, 0xF0, 0xFE));
            pair.Value.BorderBrush = new SolidColorBrush(selected
                ? Color.FromRgb(0x00, 0x57, 0xA8)
                : Color.FromRgb(0x90, 0xCA, 0xF9));
            pair.Value.BorderThickness = selected ? new Thickness(2) : new Thickness(1);

            if (pair.Value.Child is TextBlock label)
            {
                label.Foreground = selected ? Brushes.White : Brushes.Black;
            }
        }

        UpdateDesktopActionButtons();
    }

    private void UpdateHelpText()
    {
        // Any orientation value other than the two listed leaves the help text empty.
        HelpText.Text = _navigationService.WorkspaceOrientation switch
        {
            WorkspaceOrientation.Horizontal =>
                "横並び: 列がワークスペース、縦に並ぶセルが仮想デスクトップです。" +
                "デスクトップを選択し、ボタンまたは矢印キーで配置を変更します。",
            WorkspaceOrientation.Vertical =>
                "縦並び: 行がワークスペース、横に並ぶセルが仮想デスクトップです。" +
                "デスクトップを選択し、ボタンまたは矢印キーで配置を変更します。",
            _ => string.Empty
        };
    }

    private void BuildAxisButtons()
    {
        DesktopAxisButtons.Children.Clear();
        WorkspaceAxisButtons.Children.Clear();

        // The axes swap with orientation. In a horizontal layout a workspace is a column, so
        // moving within it is vertical; in a vertical layout it is a row.
        // WorkspaceEditorWindow_KeyDown repeats this mapping, so both must change together.
        if (_navigationService.WorkspaceOrientation == WorkspaceOrientation.Horizontal)
        {
            DesktopAxisLabel.Text = "ワークスペース内（↑↓）";
            WorkspaceAxisLabel.Text = "ワークスペース間（←→）";

            DesktopAxisButtons.Children.Add(CreateMoveButton("↑", () => TryMoveDesktopInWorkspace(-1)));
            DesktopAxisButtons.Children.Add(CreateMoveButton("↓", () => TryMoveDesktopInWorkspace(1)));
            WorkspaceAxisButtons.Children.Add(CreateMoveButton("←", () => TryMoveDesktopToAdjacentWorkspace(-1)));
            WorkspaceAxisButtons.Children.Add(CreateMoveButton("→", () => TryMoveDesktopToAdjacentWorkspace(1)));
        }
        else
        {
            DesktopAxisLabel.Text = "ワークスペース内（←→）";
            WorkspaceAxisLabel.Text = "ワークスペース間（↑↓）";

            DesktopAxisButtons.Children.Add(CreateMoveButton("←", () => TryMoveDesktopInWorkspace(-1)));
            DesktopAxisButtons.Children.Add(CreateMoveButton("→", () => TryMoveDesktopInWorkspace(1)));
            WorkspaceAxisButtons.Children.Add(CreateMoveButton("↑", () => TryMoveDesktopToAdjacentWorkspace(-1)));
            WorkspaceAxisButtons.Children.Add(CreateMoveButton("↓", () => TryMoveDesktopToAdjacentWorkspace(1)));
        }
    }

    /// <summary>
    /// The delta is captured in onClick, so the button calls the move method with a fixed
    /// direction, while the selected desktop is read at click time.
    /// </summary>
    private static Button CreateMoveButton(string label, Action onClick)
    {
        var button = new Button
        {
            Content = label,
            Width = 40,
            Height = 32,
            Margin = new Thickness(0, 0, 6, 0)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Draws workspaces in list order and desktops in DesktopIds order, so the screen matches the
    /// service's ordering.
    /// </summary>
    private void RebuildLayout()
    {
        LayoutRoot.Children.Clear();
        _desktopCells.Clear();

        if (_navigationService.WorkspaceOrientation == WorkspaceOrientation.Horizontal)
        {
            LayoutRoot.Orientation = Orientation.Horizontal;
            foreach (var workspace in _workspaces)
            {
                LayoutRoot.Children.Add(BuildWorkspaceColumn(workspace));
            }
        }
        else
        {
            LayoutRoot.Orientation = Orientation.Vertical;
            foreach (var workspace in _workspaces)
            {
                LayoutRoot.Children.Add(BuildWorkspaceRow(workspace));
            }
        }
    }

    private UIElement BuildWorkspaceColumn(WorkspaceInfo workspace)
    {
        // Horizontal margins only, because columns sit side by side.
        var panel = new StackPanel { Margin = new Thickness(WorkspaceGap / 2, 0, WorkspaceGap / 2, 0) };
        panel.Children.Add(CreateWorkspaceHeader(workspace));

        // An empty workspace still gets a clickable header and a placeholder, so it can be
        // selected as the target for a new desktop. The placeholder itself has no click handler.
        if (workspace.DesktopIds.Count == 0)
        {
            panel.Children.Add(CreateEmptyPlaceholder("デスクトップなし"));
        }
        else
        {
            foreach (var desktopId in workspace.DesktopIds)
            {
                panel.Children.Add(CreateDesktopCell(desktopId, workspace.Id));
            }
        }

        return panel;
    }

    private UIElement BuildWorkspaceRow(WorkspaceInfo workspace)
    {
        // Vertical margins only, because rows stack. The cells go into a nested horizontal panel
        // below the header.
        var panel = new StackPanel { Margin = new Thickness(0, WorkspaceGap / 2, 0, WorkspaceGap / 2) };
        panel.Children.Add(CreateWorkspaceHeader(workspace));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        if (workspace.DesktopIds.Count == 0)
        {
            row.Children.Add(CreateEmptyPlaceholder("デスクトップなし"));
        }
        else
        {
            foreach (var desktopId in workspace.DesktopIds)
            {
                row.Children.Add(CreateDesktopCell(desktopId, workspace.Id));
            }
        }

        panel.Children.Add(row);
        return panel;
    }

    private Border CreateWorkspaceHeader(WorkspaceInfo workspace)
    {
        // The highlight is read when the header is built. This stays current because every
        // selection change goes through UpdateSelectionVisuals, which rebuilds all headers.
        var isSelected = workspace.Id == _selectedWorkspaceId;
        var header = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6)
        };

        header.Background = new SolidColorBrush(isSelected
            ? Color.FromRgb(0x00, 0x78, 0xD4)
            : Color.FromRgb(0xDE, 0xE9, 0xF7));
        header.BorderBrush = new SolidColorBrush(isSelected
            ? Color.FromRgb(0x00, 0x57, 0xA8)
            : Color.FromRgb(0x90, 0xCA, 0xF9));
        header.BorderThickness = new Thickness(1);
        header.Cursor = Cursors.Hand;

        header.Child = new TextBlock
        {
            Text = workspace.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = isSelected ? Brushes.White : Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Changes only the workspace selection and keeps the selected desktop, so the move buttons
        // still act on that desktop.
        header.MouseLeftButtonUp += (_, _) =>
        {
            _selectedWorkspaceId = workspace.Id;
            UpdateWorkspaceNameEditor();
            UpdateSelectionVisuals();
        };

        return header;
    }

    private Border CreateDesktopCell(Guid desktopId, Guid workspaceId)
    {
        // The full name goes into the tooltip; the label inside the cell uses the shortened form.
        var name = _navigationService.GetDesktopName(desktopId);
        var border = new Border
        {
            Width = CellSize,
            Height = CellSize,
            Margin = new Thickness(CellGap / 2),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF0, 0xFE)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x90, 0xCA, 0xF9)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = ShortenLabel(name),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                MaxWidth = CellSize - 12
            },
            ToolTip = name,
            Tag = workspaceId
        };

        // Selects both the desktop and the workspace it was drawn under, so the detail text
        // switches to the desktop view.
        border.MouseLeftButtonUp += (_, _) =>
        {
            _selectedDesktopId = desktopId;
            _selectedWorkspaceId = workspaceId;
            UpdateSelectionVisuals();
            UpdateWorkspaceNameEditor();
        };

        // Indexer assignment: if an ID appeared twice in the layout, only the last cell would be
        // kept and highlighted.
        _desktopCells[desktopId] = border;
        return border;
    }

    private static Border CreateEmptyPlaceholder(string text)
    {
        return new Border
        {
            MinWidth = CellSize,
            MinHeight = 42,
            Margin = new Thickness(CellGap / 2),
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = text,
                Foreground = Brushes.Gray,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Resets the text box from the stored name on every call, so an unsaved edit is lost when the
    /// selection changes or a refresh runs.
    /// </summary>
    private void UpdateWorkspaceNameEditor()
    {
        var workspace = _workspaces.FirstOrDefault(ws => ws.Id == _selectedWorkspaceId);
        var hasWorkspace = workspace is not null;
        WorkspaceNameTextBox.IsEnabled = hasWorkspace;
        RenameWorkspaceButton.IsEnabled = hasWorkspace;
        WorkspaceNameTextBox.Text = workspace?.Name ?? string.Empty;
    }

    /// <summary>
    /// Returns null for an unset desktop or one that is in no workspace; Refresh then falls back to
    /// the first workspace.
    /// </summary>
    private Guid? ResolveWorkspaceIdForDesktop(Guid desktopId)
    {
        if (desktopId == Guid.Empty)
        {
            return null;
        }

        return _workspaces.FirstOrDefault(ws => ws.DesktopIds.Contains(desktopId))?.Id;
    }

    /// <summary>
    /// Does nothing without a selection and redraws only when the service reports success. The
    /// selected ID is unchanged, so the moved desktop stays highlighted after Refresh.
    /// </summary>
    private void TryMoveDesktopInWorkspace(int delta)
    {
        if (_selectedDesktopId == Guid.Empty)
        {
            return;
        }

        if (!_navigationService.TryMoveDesktopInWorkspace(_selectedDesktopId, delta))
        {
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Same flow as the in-workspace move. The workspace selection is not updated here, so after a
    /// cross-workspace move the header highlight stays on the old workspace until a cell is
    /// clicked.
    /// </summary>
    private void TryMoveDesktopToAdjacentWorkspace(int delta)
    {
        if (_selectedDesktopId == Guid.Empty)
        {
            return;
        }

        if (!_navigationService.TryMoveDesktopToAdjacentWorkspace(_selectedDesktopId, delta))
        {
            return;
        }

        Refresh();
    }

    private void AddWorkspaceButton_Click(object sender, RoutedEventArgs e)
    {
        // Selects the new workspace and clears the desktop. Refresh then refills the desktop
        // through its fallback (current desktop, then first desktop) while keeping the new
        // workspace selected.
        var workspaceId = _navigationService.AddWorkspace(null);
        _selectedWorkspaceId = workspaceId;
        _selectedDesktopId = Guid.Empty;
        Refresh();
    }

    private void AddDesktopButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is normally disabled in this state; this guard shows a message instead of
        // doing nothing.
        if (_selectedWorkspaceId == Guid.Empty)
        {
            MessageBox.Show("追加先のワークスペースを選択してください。", "デスクトップ追加",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // On success the new desktop becomes selected. The workspace selection already points to
        // its target, so Refresh keeps it.
        if (!_navigationService.TryCreateDesktop(out var newDesktopId, out var error,
                _selectedWorkspaceId))
        {
            // A null error from the service falls back to a generic failure message.
            MessageBox.Show(error ?? "デスクトップの追加に失敗しました。", "デスクトップ追加",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _selectedDesktopId = newDesktopId;
        Refresh();
    }

    private void RemoveDesktopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDesktopId == Guid.Empty)
        {
            return;
        }

        var name = _navigationService.GetDesktopName(_selectedDesktopId);
        // Asks for confirmation first; any answer other than Yes cancels the removal.
        var result = MessageBox.Show(
            $"「{name}」を削除しますか？",
            "デスクトップ削除", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        if (!_navigationService.TryRemoveDesktop(_selectedDesktopId, out var error))
        {
            MessageBox.Show(error ?? "デスクトップの削除に失敗しました。", "デスクトップ削除",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Clearing the selection makes Refresh pick the current desktop or the first remaining
        // one.
        _selectedDesktopId = Guid.Empty;
        Refresh();
    }

    private void RenameWorkspaceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedWorkspaceId == Guid.Empty)
        {
            return;
        }

        // Sends the trimmed text. The service decides whether an empty or repeated name is
        // accepted; on false nothing is redrawn and the typed text stays in the box.
        var name = WorkspaceNameTextBox.Text.Trim();
        if (!_navigationService.TryRenameWorkspace(_selectedWorkspaceId, name))
        {
            return;
        }

        Refresh();
    }

    private void WorkspaceEditorWindow_KeyDown(object sender, KeyEventArgs e)
    {
        // Mirrors the mapping in BuildAxisButtons. Only the four arrow keys are marked handled,
        // even when the move fails, and all other keys pass through.
        if (_navigationService.WorkspaceOrientation == WorkspaceOrientation.Horizontal)
        {
            switch (e.Key)
            {
                case Key.Up:
                    TryMoveDesktopInWorkspace(-1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    TryMoveDesktopInWorkspace(1);
                    e.Handled = true;
                    break;
                case Key.Left:
                    TryMoveDesktopToAdjacentWorkspace(-1);
                    e.Handled = true;
                    break;
                case Key.Right:
                    TryMoveDesktopToAdjacentWorkspace(1);
                    e.Handled = true;
                    break;
            }

            return;
        }

        switch (e.Key)
        {
            case Key.Left:
                TryMoveDesktopInWorkspace(-1);
                e.Handled = true;
                break;
            case Key.Right:
                TryMoveDesktopInWorkspace(1);
                e.Handled = true;
                break;
            case Key.Up:
                TryMoveDesktopToAdjacentWorkspace(-1);
                e.Handled = true;
                break;
            case Key.Down:
                TryMoveDesktopToAdjacentWorkspace(1);
                e.Handled = true;
                break;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Shortens names longer than 10 characters to their first 10 plus an ellipsis; a 14-character
    /// name shows 10 characters and the mark. Null, empty or whitespace-only names show "?". The
    /// tooltip still shows the raw name.
    /// </summary>
    private static string ShortenLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return "?";
        }

        return label.Length > 10 ? label[..10] + "…" : label;
    }
}

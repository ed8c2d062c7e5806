/*
 * Editor window that shows virtual desktops on a 2D grid: one cell per desktop at its (X, Y), plus
 * a one-cell ring of empty cells around the occupied bounds. Refresh pulls a fresh snapshot from
 * DesktopNavigationService, keeps or picks a selection and rebuilds every cell. Each successful
 * move, add or remove goes back through Refresh, so the service owns the positions and the window
 * only mirrors them. Clicking a desktop selects it. Clicking an empty cell, the arrow buttons or
 * the arrow keys asks the service to move the selected desktop.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Doppel.Navigation;

namespace Doppel;

public partial class DesktopMapEditorWindow : Window
{
    /// <summary>
    /// Grid track size: an 80-unit cell plus CellGap/2 margin on each side, so 80 + 4 + 4 = 88.
    /// </summary>
    private const double CellSize = 88;
    private const double CellGap = 8;
    /// <summary>
    /// Extra empty rows and columns on every side, so a desktop can be moved past the current edge.
    /// </summary>
    private const int DisplayPadding = 1;

    private readonly DesktopNavigationService _navigationService;
    /// <summary>
    /// Maps desktop id to its Border for recoloring on selection. Empty cells are not in it.
    /// </summary>
    private readonly Dictionary<Guid, Border> _cellElements = new();
    /// <summary>
    /// Maps coordinate to desktop cell. It is rebuilt on every RebuildMap.
    /// </summary>
    private readonly Dictionary<(int X, int Y), DesktopMapCell> _cellLookup = new();

    private DesktopMapSnapshot? _snapshot;
    /// <summary>
    /// Guid.Empty means nothing is selected.
    /// </summary>
    private Guid _selectedDesktopId;

    public DesktopMapEditorWindow(DesktopNavigationService navigationService)
    {
        _navigationService = navigationService;
        InitializeComponent();
        Icon = AppIcon.WindowIcon;
        ConfigPathText.Text = $"設定ファイル: {_navigationService.ConfigFilePath}";
    }

    public void Refresh()
    {
        // The current desktop id is passed in so the snapshot can mark that cell with IsCurrent.
        var currentId = _navigationService.GetCurrentDesktopId();
        _snapshot = _navigationService.BuildMapSnapshot(currentId);

        if (_snapshot is null || _snapshot.Cells.Count == 0)
        {
            _selectedDesktopId = Guid.Empty;
            MapGrid.Children.Clear();
            SelectedNameText.Text = "デスクトップがありません";
            SelectedPositionText.Text = string.Empty;
            return;
        }

        // Keeps the previous selection if it still exists. Otherwise it falls back to the current
        // desktop, or else the first cell.
        if (_selectedDesktopId == Guid.Empty
            || _snapshot.Cells.All(cell => cell.DesktopId != _selectedDesktopId))
        {
            var current = _snapshot.Cells.FirstOrDefault(cell => cell.IsCurrent) ?? _snapshot.Cells[0];
            _selectedDesktopId = current.DesktopId;
        }

        // RebuildMap must create the borders before UpdateSelectionVisuals recolors them.
        RebuildMap();
        UpdateSelectionVisuals();
        UpdateDesktopActionButtons();
    }

    private void UpdateDesktopActionButtons()
    {
        AddDesktopButton.IsEnabled = _navigationService.IsAvailable;
        // Whether Remove is enabled depends on the selected desktop, so this is re-evaluated on
        // every selection change.
        RemoveDesktopButton.IsEnabled = _navigationService.CanRemoveDesktop(_selectedDesktopId);
    }

    private void RebuildMap()
    {
        MapGrid.Children.Clear();
        MapGrid.RowDefinitions.Clear();
        MapGrid.ColumnDefinitions.Clear();
        _cellElements.Clear();
        _cellLookup.Clear();

        if (_snapshot is null || _snapshot.Cells.Count == 0)
        {
            return;
        }

        // Example: desktops spanning X 0..2 and Y 0..1 give X -1..3 and Y -1..2, which is 5
        // columns by 4 rows, or 20 cells.
        var minX = _snapshot.MinX - DisplayPadding;
        var maxX = _snapshot.MaxX + DisplayPadding;
        var minY = _snapshot.MinY - DisplayPadding;
        var maxY = _snapshot.MaxY + DisplayPadding;

        var columnCount = maxX - minX + 1;
        var rowCount = maxY - minY + 1;

        foreach (var cell in _snapshot.Cells)
        {
            // If two cells share a coordinate, the later one overwrites the earlier one here.
            _cellLookup[(cell.X, cell.Y)] = cell;
        }

        for (var row = 0; row < rowCount; row++)
        {
            MapGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellSize) });
        }

        for (var col = 0; col < columnCount; col++)
        {
            MapGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CellSize) });
        }

        // Row and column are offsets from the padded minimum, so negative coordinates map to index
        // 0 upward.
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var row = y - minY;
                var col = x - minX;

                UIElement element;
                if (_cellLookup.TryGetValue((x, y), out var desktopCell))
                {
                    element = CreateDesktopCell(desktopCell);
                }
                else
                {
                    element = CreateEmptyCell(x, y);
                }

                Grid.SetRow(element, row);
                Grid.SetColumn(element, col);
                MapGrid.Children.Add(element);
            }
        }
    }

    /// <summary>
    /// Starting colors match the unselected state set in UpdateSelectionVisuals. The border is
    /// registered in _cellElements for later recoloring.
    /// </summary>
    private Border CreateDesktopCell(DesktopMapCell cell)
    {
        var border = new Border
        {
            Width = 80,
            Height = 80,
            Margin = new Thickness(CellGap / 2),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 240, 254)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 202, 249)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock
            {
                Text = ShortenLabel(cell.Label),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                MaxWidth = 76
            }
        };

        border.ToolTip = cell.Label;
        // A click only changes the selection and recolors; the grid is not rebuilt.
        border.MouseLeftButtonUp += (_, _) =>
        {
            _selectedDesktopId = cell.DesktopId;
            UpdateSelectionVisuals();
        };

        _cellElements[cell.DesktopId] = border;
        return border;
    }

    private Border CreateEmptyCell(int x, int y)
    {
        var border = new Border
        {
            Width = 80,
            Height = 80,
            Margin = new Thickness(CellGap / 2),
            CornerRadius = new CornerRadius(8),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"空き ({x}, {y})"
        };

        // The lambda captures this slot's coordinates, so a click moves the selected desktop to
        // (x, y).
        border.MouseLeftButtonUp += (_, _) => TryMoveSelectedTo(x, y);

        return border;
    }

    private void UpdateSelectionVisuals()
    {
        if (_snapshot is null)
        {
            return;
        }

        // If the id is missing from the snapshot, the name shows "—" and no cell is highlighted.
        var selected = _snapshot.Cells.FirstOrDefault(cell => cell.DesktopId == _selectedDesktopId);
        SelectedNameText.Text = selected?.Label ?? "—";
        SelectedPositionText.Text = selected is null
            ? string.Empty
            : $"座標 ({selected.X}, {selected.Y})";

        foreach (var pair in _cellElements)
        {
            var isSelected = pair.Key == _selectedDesktopId;
            var border = pair.Value;
            // Every desktop border is repainted, so the previously selected one returns to the
            // default colors.
            border.Background = new SolidColorBrush(isSelected
                ? System.Windows.Media.Color.FromRgb(0, 120, 212)
                : System.Windows.Media.Color.FromRgb(232, 240, 254));
            border.BorderBrush = new SolidColorBrush(isSelected
                ? System.Windows.Media.Color.FromRgb(0, 87, 168)
                : System.Windows.Media.Color.FromRgb(144, 202, 249));
            border.BorderThickness = isSelected ? new Thickness(2) : new Thickness(1);

            if (border.Child is TextBlock text)
            {
                text.Foreground = isSelected
                    ? System.Windows.Media.Brushes.White
                    : System.Windows.Media.Brushes.Black;
            }
        }

        UpdateDesktopActionButtons();
    }

    private void TryMoveSelectedTo(int targetX, int targetY)
    {
        if (_selectedDesktopId == Guid.Empty)
        {
            return;
        }

        // On failure nothing is refreshed, so the selection and layout stay as they were.
        if (!_navigationService.TryMoveDesktopPosition(_selectedDesktopId, targetX, targetY))
        {
            return;
        }

        // The moved desktop's id is unchanged, so Refresh keeps it selected.
        Refresh();
    }

    private void TryMoveSelected(DesktopNavigationDirection direction)
    {
        if (_selectedDesktopId == Guid.Empty)
        {
            return;
        }

        if (!_navigationService.TryMoveDesktopByDirection(_selectedDesktopId, direction))
        {
            return;
        }

        Refresh();
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e) =>
        TryMoveSelected(DesktopNavigationDirection.Up);

    private void MoveDownButton_Click(object sender, RoutedEventArgs e) =>
        TryMoveSelected(DesktopNavigationDirection.Down);

    private void MoveLeftButton_Click(object sender, RoutedEventArgs e) =>
        TryMoveSelected(DesktopNavigationDirection.Left);

    private void MoveRightButton_Click(object sender, RoutedEventArgs e) =>
        TryMoveSelected(DesktopNavigationDirection.Right);

    /// <summary>
    /// Only the four arrow keys are handled and marked Handled; other keys pass through.
    /// </summary>
    private void DesktopMapEditorWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                TryMoveSelected(DesktopNavigationDirection.Up);
                e.Handled = true;
                break;
            case Key.Down:
                TryMoveSelected(DesktopNavigationDirection.Down);
                e.Handled = true;
                break;
            case Key.Left:
                TryMoveSelected(DesktopNavigationDirection.Left);
                e.Handled = true;
                break;
            case Key.Right:
                TryMoveSelected(DesktopNavigationDirection.Right);
                e.Handled = true;
                break;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void AddDesktopButton_Click(object sender, RoutedEventArgs e)
    {
        var ok = _navigationService.TryCreateDesktop(out var newId, out var errorMessage);
        if (!ok)
        {
            System.Windows.MessageBox.Show(
                errorMessage ?? "デスクトップの追加に失敗しました。",
                "デスクトップ追加",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The new desktop is selected before Refresh, so Refresh keeps it if it appears in the
        // snapshot.
        _selectedDesktopId = newId;
        Refresh();
    }

    private void RemoveDesktopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDesktopId == Guid.Empty)
        {
            return;
        }

        var label = _navigationService.GetDesktopName(_selectedDesktopId);
        var confirm = System.Windows.MessageBox.Show(
            $"「{label}」を削除しますか？",
            "デスクトップ削除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var ok = _navigationService.TryRemoveDesktop(_selectedDesktopId, out var errorMessage);
        if (!ok)
        {
            System.Windows.MessageBox.Show(
                errorMessage ?? "デスクトップの削除に失敗しました。",
                "デスクトップ削除",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Clearing the selection makes Refresh fall back to the current desktop or the first cell.
        _selectedDesktopId = Guid.Empty;
        Refresh();
    }

    /// <summary>
    /// Blank labels become "?". Longer labels keep their first 12 UTF-16 characters plus "…", so a
    /// 15-character label shows 12 characters and an ellipsis. The full label stays in the tooltip.
    /// </summary>
    private static string ShortenLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return "?";
        }

        return label.Length <= 12 ? label : label[..12] + "…";
    }
}

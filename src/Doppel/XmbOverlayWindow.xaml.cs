using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Doppel.Interop;
using Doppel.Navigation;
using Doppel.Ui;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Doppel;

/// <summary>
/// XMB オーバーレイ。デスクトップマップ（選択・名前変更）と、選択中デスクトップのウィンドウ一覧を表示します。
/// 切り替えや移動は自分では行わず、イベントで XmbOverlayService に依頼します。
/// </summary>
public partial class XmbOverlayWindow : Window
{
    /// <summary>
    /// Each map slot is CellSize square; the cell inside is CellGap smaller, so neighbours keep a
    /// gap of CellGap between them.
    /// </summary>
    private const double CellSize = 76;
    private const double CellGap = 8;
    private const double FadeInSeconds = 0.15;

    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private static readonly IntPtr HwndTopmost = new(-1);

    private static readonly Brush CurrentFill = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x78, 0xD4));
    private static readonly Brush OtherFill = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
    private static readonly Brush OtherStroke = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// Names renamed here are shown at once, before the shell has applied them; a failed rename
    /// removes its entry again.
    /// </summary>
    private readonly Dictionary<Guid, string> _labelOverrides = new();

    private DesktopMapSnapshot? _snapshot;
    private Guid _currentDesktopId;
    private IntPtr _thumbnail;
    private IntPtr _thumbnailSource;
    private (int Left, int Top, int Right, int Bottom) _thumbnailRect;

    public event Action<Guid>? DesktopSelected;
    public event Action<Guid>? DesktopConfirmed;
    public event Action? ConfirmRequested;
    public event Action? DismissRequested;
    public event Action<Guid, string>? DesktopRenameRequested;
    public event Action<nint, Guid>? WindowMoveRequested;
    public event Action<nint, Guid>? WindowActivateRequested;

    public XmbOverlayWindow()
    {
        InitializeComponent();
        // The window sizes to its content, so it is centred again whenever the map changes shape.
        SizeChanged += (_, _) => CenterOnCursorMonitor();
        ThumbnailHost.LayoutUpdated += (_, _) => PlaceThumbnail();
    }

    public bool IsEditingName => RenameTextBox.Visibility == Visibility.Visible;

    public Guid SelectedDesktopId { get; private set; }

    public void ClearLabelOverrides()
    {
        _labelOverrides.Clear();
        RebuildMap();
    }

    public void PrepareForShow()
    {
        // Starts transparent; PlayFadeIn brings it up once it is shown.
        Opacity = 0;
        CenterOnCursorMonitor();
    }

    /// <summary>
    /// The selection survives a new snapshot while its desktop still exists; otherwise it moves to
    /// the current desktop, or to the first cell.
    /// </summary>
    public void SetSnapshot(DesktopMapSnapshot snapshot, Guid currentDesktopId)
    {
        _snapshot = snapshot;
        _currentDesktopId = currentDesktopId;
        if (snapshot.Cells.All(cell => cell.DesktopId != SelectedDesktopId))
        {
            SelectedDesktopId = snapshot.Cells.Any(cell => cell.DesktopId == currentDesktopId)
                ? currentDesktopId
                : snapshot.Cells[0].DesktopId;
        }

        RebuildMap();
    }

    public void SetWindowEntries(IReadOnlyList<XmbWindowEntry> entries)
    {
        WindowList.Items.Clear();
        foreach (var entry in entries)
            WindowList.Items.Add(CreateWindowItem(entry));

        var selected = FindCell(SelectedDesktopId);
        WindowListHeaderText.Text = entries.Count == 0
            ? "ウィンドウがありません"
            : $"{(selected is null ? string.Empty : GetLabel(selected) + " の")}ウィンドウ ({entries.Count})";
        // The first window is selected so its preview shows without a click.
        if (entries.Count > 0)
            WindowList.SelectedIndex = 0;
    }

    /// <summary>
    /// Picks the nearest desktop in that direction, preferring the same row or column: from (0,0),
    /// Right prefers (2,0) over (1,1). Returns false when nothing lies that way.
    /// </summary>
    public bool TryMoveSelection(DesktopNavigationDirection direction)
    {
        var selected = FindCell(SelectedDesktopId);
        if (_snapshot is null || selected is null)
            return false;

        var (dx, dy) = direction switch
        {
            DesktopNavigationDirection.Up => (0, -1),
            DesktopNavigationDirection.Down => (0, 1),
            DesktopNavigationDirection.Left => (-1, 0),
            _ => (1, 0),
        };

        var target = _snapshot.Cells
            .Select(cell => (
                Cell: cell,
                Along: (cell.X - selected.X) * dx + (cell.Y - selected.Y) * dy,
                Across: Math.Abs((cell.X - selected.X) * dy + (cell.Y - selected.Y) * dx)))
            .Where(candidate => candidate.Along > 0)
            .OrderBy(candidate => candidate.Across)
            .ThenBy(candidate => candidate.Along)
            .Select(candidate => candidate.Cell)
            .FirstOrDefault();
        if (target is null)
            return false;

        SelectedDesktopId = target.DesktopId;
        RebuildMap();
        return true;
    }

    public void RevertLocalRename(Guid desktopId)
    {
        if (_labelOverrides.Remove(desktopId))
            RebuildMap();
    }

    /// <summary>
    /// Re-applies HWND_TOPMOST without activating, so the overlay stays above windows that the
    /// desktop switch brought forward.
    /// </summary>
    public void EnsureTopmost()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
            SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    public void PlayFadeIn()
    {
        var animation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(FadeInSeconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        BeginAnimation(OpacityProperty, animation);
    }

    protected override void OnClosed(EventArgs e)
    {
        ReleaseThumbnail();
        base.OnClosed(e);
    }

    private DesktopMapCell? FindCell(Guid desktopId) =>
        _snapshot?.Cells.FirstOrDefault(cell => cell.DesktopId == desktopId);

    private string GetLabel(DesktopMapCell cell) =>
        _labelOverrides.TryGetValue(cell.DesktopId, out var label) ? label : cell.Label;

    /// <summary>
    /// Cells are offset by MinX/MinY as in the switch notice. Workspace captions, when the
    /// snapshot has them, take an extra first row (X axis) or first column (Y axis).
    /// </summary>
    private void RebuildMap()
    {
        MapGrid.Children.Clear();
        MapGrid.RowDefinitions.Clear();
        MapGrid.ColumnDefinitions.Clear();
        var selected = FindCell(SelectedDesktopId);
        SelectedNameText.Text = selected is null ? string.Empty : GetLabel(selected);
        if (_snapshot is null)
            return;

        var labelAxis = _snapshot.WorkspaceLabels is { Count: > 0 }
            ? _snapshot.WorkspaceLabelAxis
            : WorkspaceLabelAxis.None;
        var rowOffset = labelAxis == WorkspaceLabelAxis.X ? 1 : 0;
        var columnOffset = labelAxis == WorkspaceLabelAxis.Y ? 1 : 0;

        if (rowOffset == 1)
            MapGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (columnOffset == 1)
            MapGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (var row = 0; row < _snapshot.RowCount; row++)
            MapGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellSize) });
        for (var column = 0; column < _snapshot.ColumnCount; column++)
            MapGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CellSize) });

        foreach (var label in _snapshot.WorkspaceLabels ?? [])
        {
            var index = labelAxis == WorkspaceLabelAxis.X
                ? label.Index - _snapshot.MinX
                : label.Index - _snapshot.MinY;
            if (labelAxis == WorkspaceLabelAxis.None || index < 0
                || index >= (labelAxis == WorkspaceLabelAxis.X ? _snapshot.ColumnCount : _snapshot.RowCount))
                continue;

            var caption = new TextBlock
            {
                Text = label.Name,
                Margin = new Thickness(4),
                FontSize = 12,
                Foreground = Brushes.LightGray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetRow(caption, labelAxis == WorkspaceLabelAxis.X ? 0 : index + rowOffset);
            Grid.SetColumn(caption, labelAxis == WorkspaceLabelAxis.X ? index + columnOffset : 0);
            MapGrid.Children.Add(caption);
        }

        foreach (var cell in _snapshot.Cells)
        {
            var border = CreateMapCell(cell);
            Grid.SetRow(border, cell.Y - _snapshot.MinY + rowOffset);
            Grid.SetColumn(border, cell.X - _snapshot.MinX + columnOffset);
            MapGrid.Children.Add(border);
        }
    }

    private Border CreateMapCell(DesktopMapCell cell)
    {
        var isSelected = cell.DesktopId == SelectedDesktopId;
        var label = GetLabel(cell);
        var border = new Border
        {
            Width = CellSize - CellGap,
            Height = CellSize - CellGap,
            Margin = new Thickness(CellGap / 2),
            CornerRadius = new CornerRadius(10),
            Background = cell.DesktopId == _currentDesktopId ? CurrentFill : OtherFill,
            BorderBrush = isSelected ? Brushes.White : OtherStroke,
            BorderThickness = new Thickness(isSelected ? 3 : 1),
            Cursor = Cursors.Hand,
            ToolTip = label,
            Child = new TextBlock
            {
                Text = label,
                Margin = new Thickness(4),
                FontSize = 12,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        // A click switches there and keeps the overlay; the second click of a double click
        // confirms and closes it.
        border.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (e.ClickCount >= 2)
            {
                DesktopConfirmed?.Invoke(cell.DesktopId);
                return;
            }

            SelectedDesktopId = cell.DesktopId;
            RebuildMap();
            DesktopSelected?.Invoke(cell.DesktopId);
        };
        return border;
    }

    private ListBoxItem CreateWindowItem(XmbWindowEntry entry)
    {
        var title = string.IsNullOrWhiteSpace(entry.Title) ? "(タイトルなし)" : entry.Title;
        var text = $"{title} — {entry.ProcessName}";
        var item = new ListBoxItem
        {
            Content = entry.IsPinned ? $"📌 {text}" : text,
            Tag = entry,
            Foreground = Brushes.White,
            ToolTip = entry.IsPinned ? $"{text}\n全デスクトップに固定されています" : text,
        };

        var activate = new MenuItem { Header = "前面に表示" };
        activate.Click += (_, _) => WindowActivateRequested?.Invoke(entry.Handle, SelectedDesktopId);
        var move = new MenuItem { Header = "別のデスクトップへ移動" };
        foreach (var cell in _snapshot?.Cells.Where(cell => cell.DesktopId != SelectedDesktopId) ?? [])
        {
            var target = new MenuItem { Header = GetLabel(cell) };
            target.Click += (_, _) => WindowMoveRequested?.Invoke(entry.Handle, cell.DesktopId);
            move.Items.Add(target);
        }
        // Pinned windows and windows the shell will not move cannot change desktop.
        move.IsEnabled = entry.CanMove && move.Items.Count > 0;

        item.ContextMenu = new ContextMenu();
        item.ContextMenu.Items.Add(activate);
        item.ContextMenu.Items.Add(move);
        return item;
    }

    private void XmbOverlayWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While a name is typed every key belongs to the text box. With the low-level hook the
        // arrows, Enter and Esc are swallowed before they get here; these handle the
        // RegisterHotKey mode, where the focused overlay receives them itself.
        if (IsEditingName)
            return;

        DesktopNavigationDirection? direction = e.Key switch
        {
            Key.Up => DesktopNavigationDirection.Up,
            Key.Down => DesktopNavigationDirection.Down,
            Key.Left => DesktopNavigationDirection.Left,
            Key.Right => DesktopNavigationDirection.Right,
            _ => null,
        };

        if (direction is { } moveDirection)
        {
            if (TryMoveSelection(moveDirection))
                DesktopSelected?.Invoke(SelectedDesktopId);
        }
        else if (e.Key == Key.Enter)
        {
            ConfirmRequested?.Invoke();
        }
        else if (e.Key == Key.Escape)
        {
            DismissRequested?.Invoke();
        }
        else if (e.Key == Key.F2)
        {
            BeginRename();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        BeginRename();
    }

    private void BeginRename()
    {
        var selected = FindCell(SelectedDesktopId);
        if (selected is null)
            return;

        RenameTextBox.Text = GetLabel(selected);
        SelectedNameText.Visibility = Visibility.Hidden;
        RenameTextBox.Visibility = Visibility.Visible;
        RenameTextBox.Focus();
        RenameTextBox.SelectAll();
    }

    private void RenameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitRename();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            EndRename();
            e.Handled = true;
        }
    }

    /// <summary>Leaving the box cancels, like Esc.</summary>
    private void RenameTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        EndRename();
    }

    /// <summary>
    /// A blank or unchanged name ends editing without a request. Otherwise the new label shows at
    /// once and the service renames off the UI thread.
    /// </summary>
    private void CommitRename()
    {
        var desktopId = SelectedDesktopId;
        var name = RenameTextBox.Text.Trim();
        var selected = FindCell(desktopId);
        EndRename();
        if (selected is null || name.Length == 0 || name == GetLabel(selected))
            return;

        _labelOverrides[desktopId] = name;
        RebuildMap();
        DesktopRenameRequested?.Invoke(desktopId, name);
    }

    private void EndRename()
    {
        if (!IsEditingName)
            return;

        RenameTextBox.Visibility = Visibility.Collapsed;
        SelectedNameText.Visibility = Visibility.Visible;
        // Focus returns to the overlay so the keys reach PreviewKeyDown again.
        Focus();
    }

    private void WindowList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ReleaseThumbnail();
        if (WindowList.SelectedItem is not ListBoxItem { Tag: XmbWindowEntry entry })
            return;

        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero || DwmNative.DwmRegisterThumbnail(hwnd, entry.Handle, out var thumbnail) != 0)
            return;

        _thumbnail = thumbnail;
        _thumbnailSource = entry.Handle;
        PlaceThumbnail();
    }

    private void WindowList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(WindowList, e.OriginalSource as DependencyObject)
            is ListBoxItem { Tag: XmbWindowEntry entry })
            WindowActivateRequested?.Invoke(entry.Handle, SelectedDesktopId);
    }

    /// <summary>
    /// DWM draws the live preview into ThumbnailHost's rectangle, given in device pixels of this
    /// window, keeping the source window's aspect ratio. Layout passes that leave the rectangle
    /// unchanged do not call DWM again.
    /// </summary>
    private void PlaceThumbnail()
    {
        if (_thumbnail == IntPtr.Zero || ThumbnailHost.ActualWidth <= 0 || ThumbnailHost.ActualHeight <= 0)
            return;

        var dpi = VisualTreeHelper.GetDpi(this);
        var origin = ThumbnailHost.TransformToAncestor(this).Transform(new Point(0, 0));
        var hostWidth = ThumbnailHost.ActualWidth * dpi.DpiScaleX;
        var hostHeight = ThumbnailHost.ActualHeight * dpi.DpiScaleY;
        var size = new Size(hostWidth, hostHeight);
        if (GetWindowRect(_thumbnailSource, out var source)
            && source.Right > source.Left && source.Bottom > source.Top)
        {
            var scale = Math.Min(hostWidth / (source.Right - source.Left), hostHeight / (source.Bottom - source.Top));
            size = new Size((source.Right - source.Left) * scale, (source.Bottom - source.Top) * scale);
        }

        var left = (int)(origin.X * dpi.DpiScaleX + (hostWidth - size.Width) / 2);
        var top = (int)(origin.Y * dpi.DpiScaleY + (hostHeight - size.Height) / 2);
        (int Left, int Top, int Right, int Bottom) rect = (left, top, left + (int)size.Width, top + (int)size.Height);
        if (rect == _thumbnailRect)
            return;

        _thumbnailRect = rect;
        var properties = new DwmNative.ThumbnailProperties
        {
            dwFlags = DwmNative.DwmTnpRectDestination | DwmNative.DwmTnpVisible | DwmNative.DwmTnpOpacity,
            rcDestination = new DwmNative.Rect { Left = rect.Left, Top = rect.Top, Right = rect.Right, Bottom = rect.Bottom },
            opacity = 255,
            fVisible = true,
        };
        DwmNative.DwmUpdateThumbnailProperties(_thumbnail, ref properties);
    }

    private void ReleaseThumbnail()
    {
        if (_thumbnail == IntPtr.Zero)
            return;

        DwmNative.DwmUnregisterThumbnail(_thumbnail);
        _thumbnail = IntPtr.Zero;
        _thumbnailSource = IntPtr.Zero;
        _thumbnailRect = default;
    }

    private void CenterOnCursorMonitor()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            // Not laid out yet: the content's desired size stands in for the window size.
            OverlayRoot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width = OverlayRoot.DesiredSize.Width;
            height = OverlayRoot.DesiredSize.Height;
        }

        var position = OverlayMonitorLayout.GetCenteredPositionInDips(width, height, this);
        Left = position.X;
        Top = position.Y;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out DwmNative.Rect rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
}

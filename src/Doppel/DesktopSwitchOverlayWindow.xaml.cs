/*
 * Renders the desktop-switch notification: a desktop name, an optional subtitle and a small grid
 * map of desktops with the current one highlighted. SetContent rebuilds the map from scratch on
 * every call. The window is centered on the work area of the cursor's monitor both in
 * PrepareForShow and after its first render, when its real size is known. Once the native handle
 * exists, the window is restyled so it never takes focus and stays off the taskbar and Alt+Tab
 * list.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Doppel.Navigation;
using Doppel.Ui;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Doppel;

public partial class DesktopSwitchOverlayWindow : Window
{
    private const int GwlExstyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;

    /// <summary>
    /// Each cell is 44 DIPs; a border of 44 - 6 = 38 plus 3-DIP margins on both sides fills it
    /// exactly, leaving 6 DIPs between neighbours.
    /// </summary>
    private const double CellSize = 44;
    private const double CellGap = 6;

    public DesktopSwitchOverlayWindow()
    {
        InitializeComponent();
    }

    public void SetContent(
        string desktopName,
        string? subtitle,
        DesktopMapSnapshot? mapSnapshot)
    {
        DesktopNameText.Text = desktopName;
        UpdateMap(mapSnapshot);

        // Null, empty or whitespace subtitles collapse the line so it takes no space in the
        // layout.
        if (string.IsNullOrWhiteSpace(subtitle))
        {
            SubtitleText.Visibility = Visibility.Collapsed;
            SubtitleText.Text = string.Empty;
        }
        else
        {
            SubtitleText.Text = subtitle;
            SubtitleText.Visibility = Visibility.Visible;
        }
    }

    public void PrepareForShow()
    {
        // Starts transparent so the caller's fade-in begins from nothing.
        Opacity = 0;
        CenterOnCursorMonitorWorkArea();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        // ContentRendered fires only after the first render, when an actual size first exists, so
        // the first placement is corrected here.
        base.OnContentRendered(e);
        CenterOnCursorMonitorWorkArea();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var helper = new WindowInteropHelper(this);
        int ex = GetWindowLong(helper.Handle, GwlExstyle);
        SetWindowLong(helper.Handle, GwlExstyle, ex | WsExNoActivate | WsExToolWindow);
    }

    private void UpdateMap(DesktopMapSnapshot? mapSnapshot)
    {
        // All rows, columns and cells from the previous snapshot are removed before the new map is
        // built.
        MapGrid.Children.Clear();
        MapGrid.RowDefinitions.Clear();
        MapGrid.ColumnDefinitions.Clear();

        // No snapshot or no cells hides the map entirely.
        if (mapSnapshot is null || mapSnapshot.Cells.Count == 0)
        {
            MapGrid.Visibility = Visibility.Collapsed;
            return;
        }

        for (int row = 0; row < mapSnapshot.RowCount; row++)
        {
            MapGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellSize) });
        }

        for (int col = 0; col < mapSnapshot.ColumnCount; col++)
        {
            MapGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CellSize) });
        }

        foreach (DesktopMapCell cell in mapSnapshot.Cells)
        {
            // Coordinates are shifted by the snapshot minimum; for example, with MinX = -1 a cell
            // at X = -1 goes to column 0 and X = 1 goes to column 2.
            int row = cell.Y - mapSnapshot.MinY;
            int column = cell.X - mapSnapshot.MinX;
            Border border = CreateMapCell(cell);
            Grid.SetRow(border, row);
            Grid.SetColumn(border, column);
            MapGrid.Children.Add(border);
        }

        MapGrid.Visibility = Visibility.Visible;
    }

    private static Border CreateMapCell(DesktopMapCell cell)
    {
        // The current cell gets an opaque fill, an opaque white 2-DIP stroke and larger semibold
        // text; other cells get a translucent fill and a 1-DIP stroke.
        var fill = cell.IsCurrent
            ? new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x78, 0xD4))
            : new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
        var stroke = cell.IsCurrent
            ? new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF))
            : new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));

        string shortLabel = ShortenLabel(cell.Label);

        // The tooltip keeps the full label because the visible text is shortened.
        var border = new Border
        {
            Width = CellSize - 6,
            Height = CellSize - 6,
            Margin = new Thickness(CellGap / 2),
            CornerRadius = new CornerRadius(8),
            Background = fill,
            BorderBrush = stroke,
            BorderThickness = cell.IsCurrent ? new Thickness(2) : new Thickness(1),
            ToolTip = cell.Label,
            Child = new TextBlock
            {
                Text = shortLabel,
                Foreground = Brushes.White,
                FontSize = cell.IsCurrent ? 13 : 11,
                FontWeight = cell.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            },
        };

        return border;
    }

    /// <summary>
    /// Blank gives ?; a label starting with デスクトップ and a space keeps up to four characters after
    /// it, so デスクトップ 12 gives 12; any other label keeps its first three, so Projects gives Pro.
    /// </summary>
    private static string ShortenLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return "?";

        if (label.StartsWith("デスクトップ ", StringComparison.Ordinal))
        {
            string suffix = label["デスクトップ ".Length..];
            return suffix.Length > 4 ? suffix[..4] : suffix;
        }

        return label.Length > 3 ? label[..3] : label;
    }

    /// <summary>
    /// マウスカーソルがあるモニターの作業領域中央にウィンドウを置く。
    /// タスクバー分はモニター作業領域から差し引く。
    /// </summary>
    private void CenterOnCursorMonitorWorkArea()
    {
        // Forces layout so the actual size reflects the content just set, such as a larger map.
        UpdateLayout();

        (double width, double height) = ResolveWindowSize();
        // The returned point is used directly as Left and Top.
        Point position = OverlayMonitorLayout.GetCenteredPositionInDips(width, height, this);

        Left = position.X;
        Top = position.Y;
    }

    private (double Width, double Height) ResolveWindowSize()
    {
        // Before the first show the actual size is 0, so the root is measured with unlimited space
        // and each dimension takes the larger of the desired and actual sizes.
        if (ActualWidth > 0 && ActualHeight > 0)
            return (ActualWidth, ActualHeight);

        var measureSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
        OverlayRoot.Measure(measureSize);

        return (
            Math.Max(OverlayRoot.DesiredSize.Width, ActualWidth),
            Math.Max(OverlayRoot.DesiredSize.Height, ActualHeight)
        );
    }

    private static int GetWindowLong(IntPtr hWnd, int nIndex)
    {
        return IntPtr.Size == 8
            ? (int)GetWindowLongPtr64(hWnd, nIndex)
            : GetWindowLong32(hWnd, nIndex);
    }

    private static void SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong)
    {
        if (IntPtr.Size == 8)
            SetWindowLongPtr64(hWnd, nIndex, new IntPtr(dwNewLong));
        else
            SetWindowLong32(hWnd, nIndex, dwNewLong);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
}

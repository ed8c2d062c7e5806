/*
 * Lists every window reported by the lister, grouped by virtual desktop in a tree, and shows
 * details of the selected window. Refresh rebuilds the tree from scratch, either on demand or
 * every two seconds while the auto-refresh box is checked. After each rebuild it reselects the
 * previously chosen window by handle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Doppel.Interop;

namespace Doppel;

/// <summary>
/// 仮想デスクトップ上のウィンドウ一覧。
/// </summary>
public partial class DesktopWindowInspectorWindow : Window
{
    private static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(2);

    private readonly VirtualDesktopWindowLister _lister = new();
    private readonly DispatcherTimer _autoRefreshTimer;
    private DesktopWindowInfo? _selectedWindow;

    public DesktopWindowInspectorWindow()
    {
        InitializeComponent();
        _autoRefreshTimer = new DispatcherTimer { Interval = AutoRefreshInterval };
        _autoRefreshTimer.Tick += (_, _) => Refresh();
    }

    public void Refresh()
    {
        // The handle is taken before the tree is cleared; the selection handler ignores a null
        // selection, so _selectedWindow survives the Clear.
        nint selectedHandle = _selectedWindow?.Handle ?? nint.Zero;
        var groups = _lister.CollectGroupedWindows();
        DesktopTreeView.Items.Clear();

        int total = 0;
        foreach (var group in groups)
        {
            total += group.Windows.Count;
            // ● marks the current desktop and the parentheses hold its window count, for example ●
            // Work (3).
            string label = group.IsCurrent
                ? $"● {group.DesktopName} ({group.Windows.Count})"
                : $"{group.DesktopName} ({group.Windows.Count})";

            // Only empty groups that are not current start collapsed.
            var groupItem = new TreeViewItem
            {
                Header = label,
                Tag = group,
                IsExpanded = group.IsCurrent || group.Windows.Count > 0,
            };

            foreach (var window in group.Windows)
            {
                var item = new TreeViewItem
                {
                    Header = window.DisplayLine,
                    Tag = window,
                };
                groupItem.Items.Add(item);

                // Matching by handle reselects the window in the rebuilt tree and refreshes its
                // details with the newly collected data.
                if (window.Handle == selectedHandle)
                {
                    groupItem.IsExpanded = true;
                    item.IsSelected = true;
                    UpdateDetail(window);
                }
            }

            DesktopTreeView.Items.Add(groupItem);
        }

        int desktopCount = groups.Count;
        SummaryText.Text = $"デスクトップ {desktopCount} 件 / ウィンドウ {total} 件 — 更新: {DateTime.Now:HH:mm:ss}";
    }

    private void UpdateDetail(DesktopWindowInfo? window)
    {
        // Records the shown window so the next Refresh can find it again.
        _selectedWindow = window;
        if (window is null)
        {
            DetailText.Text = "ウィンドウを選択すると詳細を表示します。";
            return;
        }

        DetailText.Text =
            $"タイトル: {window.Title}\r\n" +
            $"プロセス: {window.ProcessName} (PID {window.ProcessId})\r\n" +
            $"HWND: {window.HandleHex}\r\n" +
            $"デスクトップ ID: {window.DesktopId}\r\n" +
            $"AppUserModelId: {window.AppUserModelId ?? "(なし)"}\r\n" +
            $"全デスク固定: {(window.IsPinned ? "はい" : "いいえ")}\r\n" +
            $"現在の VD 上: {(window.IsOnCurrentDesktop ? "はい" : "いいえ")}";
    }

    private void DesktopTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Desktop headers carry a group Tag, so selecting one leaves the details unchanged.
        if (DesktopTreeView.SelectedItem is TreeViewItem { Tag: DesktopWindowInfo window })
            UpdateDetail(window);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void AutoRefreshCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // An unchecked or indeterminate box stops the timer.
        if (AutoRefreshCheckBox.IsChecked == true)
            _autoRefreshTimer.Start();
        else
            _autoRefreshTimer.Stop();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer keeps its ticks from refreshing a closed window.
        _autoRefreshTimer.Stop();
        base.OnClosed(e);
    }
}

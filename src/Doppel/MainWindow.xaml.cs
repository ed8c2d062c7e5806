using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Doppel.Hotkeys;
using Doppel.Logging;
using Doppel.Navigation;
using Doppel.Ui;

namespace Doppel;

/// <summary>
/// 設定ウィンドウ。あわせて、ナビゲーション・切り替え通知・XMB の各サービスを生成して結び付けます。
/// 閉じるボタンでは非表示になるだけで、終了はトレイの「終了」(App.RequestShutdown) からのみ行います。
/// </summary>
public partial class MainWindow : Window
{
    private const int MaxLogLines = 500;

    /// <summary>
    /// How often the current desktop is polled for the switch notice; a change made by any means
    /// (this app, the OS shortcut, Task View) shows up within this interval.
    /// </summary>
    private static readonly TimeSpan DesktopPollInterval = TimeSpan.FromMilliseconds(250);

    private readonly DesktopNavigationService _navigationService;
    private readonly DesktopSwitchOverlayService _switchOverlay;
    private readonly XmbOverlayService _xmbOverlay;
    private readonly DispatcherTimer _desktopPollTimer;
    private readonly Queue<string> _logLines = new();

    private DesktopMapEditorWindow? _mapEditor;
    private WorkspaceEditorWindow? _workspaceEditor;
    private DesktopWindowInspectorWindow? _windowInspector;
    private ShortcutCaptureKind? _captureKind;
    private Guid _lastDesktopId;

    public MainWindow()
    {
        InitializeComponent();
        Title = AppBranding.SettingsWindowTitle;
        Icon = AppIcon.WindowIcon;
        LogoImage.Source = AppIcon.LogoImage;
        ProductNameText.Text = AppBranding.FullProductName;
        VersionText.Text = $"v{AppBranding.VersionLabel} — {AppBranding.Tagline}";

        _switchOverlay = new DesktopSwitchOverlayService();
        // The callbacks reach the service through the field, which is assigned before any of them
        // can run: the service calls back only from navigation, after Start.
        _navigationService = new DesktopNavigationService(
            AppendLog,
            (direction, currentId) => _switchOverlay.ShowNoDesktop(
                direction, currentId, _navigationService!.BuildMapSnapshot(currentId)),
            currentId => _navigationService!.BuildMapSnapshot(currentId),
            OnLogicalDesktopSwitched,
            new WpfUiDispatcher(Dispatcher));
        _navigationService.WorkspaceNavigationEnabled = AppBranding.SupportsWorkspaceNavigation;
        _navigationService.ShortcutCaptureKeyReceived += OnShortcutCaptureKeyReceived;

        _xmbOverlay = new XmbOverlayService(
            () => _navigationService.BuildMapSnapshot(_navigationService.GetCurrentDesktopId()),
            _navigationService.GetCurrentDesktopId,
            _navigationService.TrySwitchToDesktop,
            _navigationService.TryMoveWindowToDesktop,
            AppendLog,
            onHidden: _navigationService.NotifyXmbHidden,
            tryRenameDesktop: _navigationService.TryRenameDesktop);
        _navigationService.ConfigureXmbOverlay(
            () => _xmbOverlay.IsEnabled,
            () => _xmbOverlay.IsVisible,
            _xmbOverlay.Show,
            _xmbOverlay.Navigate,
            _xmbOverlay.Hide,
            _xmbOverlay.ConfirmAndHide,
            () => _xmbOverlay.IsEditingName);

        _desktopPollTimer = new DispatcherTimer { Interval = DesktopPollInterval };
        _desktopPollTimer.Tick += (_, _) => PollCurrentDesktop();

        NavigationModifiersTextBox.Text = _navigationService.NavigationModifiersText;
        XmbShortcutTextBox.Text = _navigationService.XmbShortcutText;
        LowLevelHookCheckBox.IsChecked = _navigationService.UseLowLevelKeyboardHook;
        XmbEnabledCheckBox.IsChecked = _xmbOverlay.IsEnabled;
        SwitchOverlayCheckBox.IsChecked = _switchOverlay.IsEnabled;
        FilePathsText.Text =
            $"マップ: {_navigationService.ConfigFilePath}\r\n" +
            (AppBranding.SupportsWorkspaceNavigation
                ? $"ワークスペース: {_navigationService.WorkspaceConfigFilePath}\r\n"
                : string.Empty) +
            $"アプリ設定: {_navigationService.SettingsFilePath}\r\n" +
            $"ログ: {AppFileLogger.LogFilePath}";
    }

    public void ShowSettings()
    {
        StatusText.Text = _navigationService.IsAvailable
            ? $"仮想デスクトップ API: 利用可能 — デスクトップ {_navigationService.DesktopCount} 枚"
            : "仮想デスクトップ API: 利用不可";
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Without the virtual-desktop API no desktop list can be read, and the editor's snapshot
    /// would sync the saved map to none; the settings window says the API is unavailable instead.
    /// </summary>
    public void OpenMapEditor()
    {
        if (!_navigationService.IsAvailable)
        {
            ShowSettings();
            return;
        }

        _mapEditor = ShowOrActivate(
            _mapEditor, () => new DesktopMapEditorWindow(_navigationService), () => _mapEditor = null);
        _mapEditor.Refresh();
    }

    public void OpenWorkspaceEditor()
    {
        _workspaceEditor = ShowOrActivate(
            _workspaceEditor, () => new WorkspaceEditorWindow(_navigationService), () => _workspaceEditor = null);
        _workspaceEditor.Refresh();
    }

    public void OpenWindowInspector()
    {
        _windowInspector = ShowOrActivate(
            _windowInspector, () => new DesktopWindowInspectorWindow(), () => _windowInspector = null);
        _windowInspector.Refresh();
    }

    /// <summary>
    /// The hotkeys need a window handle, so the (still hidden) settings window creates its own.
    /// The desktop is polled only when the virtual-desktop API works, since Start does nothing
    /// otherwise.
    /// </summary>
    public void StartMonitoring()
    {
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        _navigationService.Start(hwnd);

        if (!_navigationService.IsAvailable)
            return;

        _lastDesktopId = _navigationService.GetCurrentDesktopId();
        _desktopPollTimer.Start();
    }

    /// <summary>
    /// Called by App.RequestShutdown after IsShuttingDown is set, so the final Close is not turned
    /// into a hide. The navigation service goes last among the services, because the overlays call
    /// into it.
    /// </summary>
    public void CloseForExit()
    {
        _desktopPollTimer.Stop();
        _mapEditor?.Close();
        _workspaceEditor?.Close();
        _windowInspector?.Close();
        _xmbOverlay.Dispose();
        _switchOverlay.Dispose();
        _navigationService.Dispose();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (System.Windows.Application.Current is App { IsShuttingDown: false })
        {
            // 閉じる操作では非表示にするだけ。録画中ならホットキーを戻す。
            e.Cancel = true;
            StopShortcutCapture(null);
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    private static T ShowOrActivate<T>(T? existing, Func<T> create, Action onClosed) where T : Window
    {
        var window = existing;
        if (window is null)
        {
            window = create();
            window.Closed += (_, _) => onClosed();
        }

        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        return window;
    }

    /// <summary>
    /// Shows the notice when the current desktop differs from the last poll. While XMB is open the
    /// change is only recorded, because XMB already shows the map.
    /// </summary>
    private void PollCurrentDesktop()
    {
        var currentId = _navigationService.GetCurrentDesktopId();
        if (currentId == Guid.Empty || currentId == _lastDesktopId)
            return;

        var previousId = _lastDesktopId;
        _lastDesktopId = currentId;
        if (previousId == Guid.Empty || _xmbOverlay.IsVisible || !_switchOverlay.IsEnabled)
            return;

        var info = new DesktopSwitchInfo(
            previousId,
            currentId,
            _navigationService.GetDesktopName(previousId),
            _navigationService.GetDesktopName(currentId),
            "Monitor");
        _switchOverlay.Show(info, _navigationService.BuildMapSnapshot(currentId));
    }

    /// <summary>
    /// Window-pool switches report here directly. The polled ID is updated as well, so the same
    /// switch does not show a second notice on the next poll.
    /// </summary>
    private void OnLogicalDesktopSwitched(DesktopSwitchInfo info)
    {
        _lastDesktopId = info.CurrentDesktopId;
        _switchOverlay.Show(info, _navigationService.BuildMapSnapshot(info.CurrentDesktopId));
    }

    /// <summary>
    /// Services log from worker threads too (rename, window pool), so lines are marshalled to the
    /// UI thread. Only the newest MaxLogLines lines are kept.
    /// </summary>
    private void AppendLog(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendLog(message));
            return;
        }

        _logLines.Enqueue($"{DateTime.Now:HH:mm:ss} {message}");
        while (_logLines.Count > MaxLogLines)
            _logLines.Dequeue();

        LogTextBox.Text = string.Join(Environment.NewLine, _logLines);
        LogTextBox.ScrollToEnd();
    }

    private void ApplyShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        StopShortcutCapture(null);
        _navigationService.NavigationModifiersText = NavigationModifiersTextBox.Text;
        _navigationService.XmbShortcutText = XmbShortcutTextBox.Text;

        if (!_navigationService.TryApplyShortcutSettings(out var error))
        {
            ShowShortcutMessage(error ?? "ショートカットを適用できませんでした。", isError: true);
            return;
        }

        // The service stores the normalised form, e.g. "alt+ctrl" becomes "Ctrl+Alt".
        NavigationModifiersTextBox.Text = _navigationService.NavigationModifiersText;
        XmbShortcutTextBox.Text = _navigationService.XmbShortcutText;
        ShowShortcutMessage("ショートカットを適用しました。", isError: false);
    }

    private void RecordNavigationButton_Click(object sender, RoutedEventArgs e) =>
        ToggleShortcutCapture(ShortcutCaptureKind.Navigation);

    private void RecordXmbButton_Click(object sender, RoutedEventArgs e) =>
        ToggleShortcutCapture(ShortcutCaptureKind.Xmb);

    private void ToggleShortcutCapture(ShortcutCaptureKind kind)
    {
        if (_captureKind == kind)
        {
            StopShortcutCapture("記録を中止しました。");
            return;
        }

        StopShortcutCapture(null);
        _captureKind = kind;
        _navigationService.SetShortcutCaptureActive(true);
        (kind == ShortcutCaptureKind.Navigation ? RecordNavigationButton : RecordXmbButton).Content = "中止";
        ShowShortcutMessage(
            kind == ShortcutCaptureKind.Navigation
                ? "修飾キーを押したまま矢印キーを押してください（Esc で中止）。"
                : "修飾キーを押したまま XMB を開くキーを押してください（Esc で中止）。",
            isError: false);
    }

    /// <summary>
    /// The first non-modifier key press ends the recording. For navigation only the modifiers
    /// held at that moment are kept; the pressed key stands for the arrows. The text is applied
    /// only with 適用.
    /// </summary>
    private void OnShortcutCaptureKeyReceived(ShortcutCaptureKeyEvent keyEvent)
    {
        if (_captureKind is not { } kind
            || !keyEvent.IsKeyDown
            || ModifierKeyTracker.IsModifierVirtualKey(keyEvent.VirtualKey))
            return;

        if (keyEvent.VirtualKey == VirtualKeys.Escape && keyEvent.Modifiers == ShortcutModifierFlags.None)
        {
            StopShortcutCapture("記録を中止しました。");
            return;
        }

        if (keyEvent.Modifiers == ShortcutModifierFlags.None)
        {
            ShowShortcutMessage("修飾キー（Ctrl / Alt / Shift / Win）を 1 つ以上押したままにしてください。", isError: true);
            return;
        }

        var modifiers = ShortcutConfig.FormatModifiersLabel(keyEvent.Modifiers);
        if (kind == ShortcutCaptureKind.Navigation)
            NavigationModifiersTextBox.Text = modifiers;
        else
            XmbShortcutTextBox.Text = $"{modifiers}+{ShortcutConfig.FormatVirtualKeyLabel(keyEvent.VirtualKey)}";

        StopShortcutCapture("記録しました。「適用」で反映します。");
    }

    private void StopShortcutCapture(string? message)
    {
        if (_captureKind is null)
            return;

        _captureKind = null;
        _navigationService.SetShortcutCaptureActive(false);
        RecordNavigationButton.Content = "記録";
        RecordXmbButton.Content = "記録";
        if (message is not null)
            ShowShortcutMessage(message, isError: false);
    }

    private void ShowShortcutMessage(string message, bool isError)
    {
        ShortcutMessageText.Text = message;
        ShortcutMessageText.Foreground = isError ? Brushes.Firebrick : Brushes.DimGray;
        ShortcutMessageText.Visibility = Visibility.Visible;
    }

    private void LowLevelHookCheckBox_Click(object sender, RoutedEventArgs e)
    {
        StopShortcutCapture(null);
        _navigationService.UseLowLevelKeyboardHook = LowLevelHookCheckBox.IsChecked == true;
    }

    private void XmbEnabledCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _xmbOverlay.IsEnabled = XmbEnabledCheckBox.IsChecked == true;
        if (!_xmbOverlay.IsEnabled)
            _xmbOverlay.Hide();
        // RegisterHotKey mode registers the XMB chord only while XMB is enabled.
        _navigationService.NotifyXmbEnabledChanged();
    }

    private void SwitchOverlayCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _switchOverlay.IsEnabled = SwitchOverlayCheckBox.IsChecked == true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/*
 * Switches virtual desktops from keyboard shortcuts by placing each desktop on either a 2D map or
 * in workspace lists, then finding the neighbour in the pressed direction. Input comes from
 * registered hotkeys or a low-level keyboard hook on the window given to Start. Both paths end in
 * QueueNavigate, which hands work to the UI dispatcher when one exists and then calls TryNavigate.
 * Each request first syncs the layouts with the system's desktop list. It then switches through
 * the OS or, in window-pool mode, through a pool that keeps its own logical current desktop.
 * Settings changes are saved immediately, and they reapply the input method once Start has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Doppel.Hotkeys;
using Doppel.Interop;
using Doppel.Logging;

namespace Doppel.Navigation;

/// <summary>
/// 仮想デスクトップを論理的な 2D マップ上の位置で管理し、
/// ナビゲーション用ショートカット＋矢印 で隣接位置のデスクトップへ切り替えます。
/// </summary>
public sealed class DesktopNavigationService : IDisposable
{
    /// <summary>
    /// Each desktop's 2D position. SyncMap keeps it aligned with the system desktop list before it
    /// is read.
    /// </summary>
    private readonly DesktopNavigationMap _map = new();
    /// <summary>
    /// Workspace layout. It is consulted for navigation only in Workspace layout, but SyncLayouts
    /// keeps it in step in both layouts.
    /// </summary>
    private readonly WorkspaceNavigationMap _workspaceMap = new();
    private readonly VirtualDesktopOperations _operations = new();
    private readonly VirtualDesktopNameResolver _nameResolver = new();
    /// <summary>
    /// RegisterHotKey-based input. Registrations are held only while the low-level hook is turned
    /// off.
    /// </summary>
    private readonly HotKeyService _navigationHotKeys;
    /// <summary>
    /// Stays installed while _useLowLevelKeyboardHook is true. It is also installed temporarily
    /// during shortcut capture.
    /// </summary>
    private readonly GlobalKeyboardHook _keyboardHook = new();
    private readonly WindowPoolSwitchService _windowPool;
    private readonly AppSettingsStore _settingsStore = new();
    private readonly Action<string>? _log;
    /// <summary>
    /// Called with the direction and the current id when no desktop exists in that direction.
    /// </summary>
    private readonly Action<DesktopNavigationDirection, Guid>? _showNoDesktopOverlay;
    private readonly Func<Guid, DesktopMapSnapshot>? _buildMapSnapshot;
    private readonly Action<DesktopSwitchInfo>? _onLogicalDesktopSwitched;
    private readonly Core.Ui.IUiDispatcher? _uiDispatcher;
    /// <summary>
    /// These four values are loaded from the settings file in the constructor, and each setter
    /// saves them back.
    /// </summary>
    private DesktopSwitchMode _switchMode;
    private NavigationLayoutMode _navigationLayout;
    private WorkspaceOrientation _workspaceOrientation;
    private bool _useLowLevelKeyboardHook;
    private ShortcutConfig _shortcuts = ShortcutConfig.Default;
    /// <summary>
    /// The text forms are what PersistAppSettings writes. Through the setters they can hold edits
    /// that are not yet parsed, until TryApplyShortcutSettings succeeds.
    /// </summary>
    private string _navigationModifiersText = ShortcutConfig.ToSettingsNavigationModifiers(ShortcutConfig.Default);
    private string _xmbShortcutText = ShortcutConfig.ToSettingsXmbShortcut(ShortcutConfig.Default);
    /// <summary>
    /// When false, the Workspace layout is coerced back to Map2D.
    /// </summary>
    private bool _workspaceNavigationEnabled = true;
    private bool _shortcutCaptureActive;
    /// <summary>
    /// True only when the hook was installed just for capture, so that ending capture uninstalls it
    /// again.
    /// </summary>
    private bool _captureOnlyHook;
    /// <summary>
    /// Window handle from Start. Input is re-registered against it whenever settings change.
    /// </summary>
    private nint _registeredHwnd;
    /// <summary>
    /// Set only by a successful Start. Setters reapply input only after this is true.
    /// </summary>
    private bool _navigationStarted;
    /// <summary>
    /// XMB callbacks stay null until ConfigureXmbOverlay runs. Readers treat null as disabled, not
    /// visible, or a no-op.
    /// </summary>
    private Func<bool>? _xmbIsEnabled;
    private Func<bool>? _xmbIsVisible;
    private Action? _xmbShow;
    private Action? _xmbDismiss;
    /// <summary>
    /// Pending one-shot timer that reinstalls the hook for priority. It is cancelled whenever input
    /// is reapplied.
    /// </summary>
    private IDisposable? _hookPriorityTimer;
    /// <summary>
    /// Last desktop id read from the OS or switched to. ResolveCurrentDesktopId uses it as a
    /// fallback.
    /// </summary>
    private Guid? _lastKnownDesktopId;
    private bool _disposed;

    public DesktopNavigationService(
        Action<string>? log = null,
        Action<DesktopNavigationDirection, Guid>? showNoDesktopOverlay = null,
        Func<Guid, DesktopMapSnapshot>? buildMapSnapshot = null,
        Action<DesktopSwitchInfo>? onLogicalDesktopSwitched = null,
        Core.Ui.IUiDispatcher? uiDispatcher = null)
    {
        _log = log;
        _showNoDesktopOverlay = showNoDesktopOverlay;
        _buildMapSnapshot = buildMapSnapshot;
        _onLogicalDesktopSwitched = onLogicalDesktopSwitched;
        _uiDispatcher = uiDispatcher;
        _windowPool = new WindowPoolSwitchService(log, uiDispatcher);
        _navigationHotKeys = new HotKeyService(log);

        // Settings are read once here. The text fields that follow replace their defaults only
        // when the saved values are non-blank.
        var loaded = _settingsStore.Load();
        _switchMode = loaded.SwitchMode;
        _navigationLayout = loaded.NavigationLayout;
        _workspaceOrientation = loaded.WorkspaceOrientation;
        _useLowLevelKeyboardHook = loaded.UseLowLevelKeyboardHook;
        _navigationModifiersText = ResolveSavedShortcutText(loaded.NavigationModifiers, "Ctrl+Alt");
        _xmbShortcutText = ResolveSavedShortcutText(loaded.XmbShortcut, "Ctrl+Alt+Space");
        // The parsed config is pushed to the hook right away, so the hook matches the saved
        // shortcuts even before Start.
        _shortcuts = ShortcutConfig.FromSettings(_navigationModifiersText, _xmbShortcutText, null);
        _keyboardHook.Shortcuts = _shortcuts;
        // Hook log lines go through ForwardKeyHookLogToUi so that _log runs on the UI thread when
        // a dispatcher is present.
        KeyboardHookLogger.UiSink = message => ForwardKeyHookLogToUi(message);
        // The hook always sees navigation as enabled. Whether its keys are acted on depends only
        // on whether the hook is installed.
        _keyboardHook.IsNavigationEnabled = () => true;
        _keyboardHook.NavigationRequested = QueueNavigate;
        _keyboardHook.ShortcutCaptureKeyReceived = OnShortcutCaptureKeyFromHook;
    }

    /// <summary>設定画面のショートカット録画用キーイベント。</summary>
    public event Action<ShortcutCaptureKeyEvent>? ShortcutCaptureKeyReceived;

    /// <summary>
    /// Calls _log directly with no dispatcher or when already on the UI thread. Otherwise it goes
    /// through the dispatcher at Background priority.
    /// </summary>
    private void ForwardKeyHookLogToUi(string message)
    {
        if (_log == null) return;
        if (_uiDispatcher == null || _uiDispatcher.CheckAccess())
        {
            _log(message);
            return;
        }

        _uiDispatcher.Invoke(() => _log(message), Core.Ui.UiDispatchPriority.Background);
    }

    private void OnShortcutCaptureKeyFromHook(ShortcutCaptureKeyEvent keyEvent)
    {
        // Keys from the hook are dropped unless capture mode is on. This guards against events
        // that arrive after capture has ended.
        if (!_shortcutCaptureActive) return;
        if (_uiDispatcher == null)
        {
            ShortcutCaptureKeyReceived?.Invoke(keyEvent);
            return;
        }

        _uiDispatcher.Invoke(() => ShortcutCaptureKeyReceived?.Invoke(keyEvent), Core.Ui.UiDispatchPriority.Normal);
    }

    public bool IsAvailable => _operations.IsAvailable;

    public string ConfigFilePath => _map.ConfigFilePath;

    public string WorkspaceConfigFilePath => _workspaceMap.ConfigFilePath;

    public string SettingsFilePath => _settingsStore.FilePath;

    public bool WorkspaceNavigationEnabled
    {
        get => _workspaceNavigationEnabled;
        set
        {
            // Assigning the same value does nothing. Turning the flag off may force the layout to
            // Map2D and save that change.
            if (_workspaceNavigationEnabled == value) return;
            _workspaceNavigationEnabled = value;
            EnsureNavigationLayoutAllowed();
        }
    }

    /// <summary>低レベルキーフックでショートカットを先に横取りします。</summary>
    public bool UseLowLevelKeyboardHook
    {
        get => _useLowLevelKeyboardHook;
        set
        {
            // Saves and logs the new input mode. The swap between hook and hotkeys happens only
            // after Start, with the same handle.
            if (_useLowLevelKeyboardHook == value) return;
            _useLowLevelKeyboardHook = value;
            PersistAppSettings();
            Log(DescribeNavigationInputMode(value, _shortcuts));

            if (_navigationStarted && _registeredHwnd != nint.Zero)
                ApplyNavigationInput(_registeredHwnd);
        }
    }

    public ShortcutConfig NavigationShortcuts => _shortcuts;

    public string NavigationModifiersText
    {
        get => _navigationModifiersText;
        // Assigning text does not change the active shortcuts; TryApplyShortcutSettings must
        // follow. Null is stored as an empty string.
        set => _navigationModifiersText = value ?? string.Empty;
    }

    public string XmbShortcutText
    {
        get => _xmbShortcutText;
        set => _xmbShortcutText = value ?? string.Empty;
    }

    /// <summary>
    /// Parses both texts. If either fails, the method returns false with the parser's error, and
    /// _shortcuts, the hook and the saved file stay unchanged.
    /// </summary>
    public bool TryApplyShortcutSettings(out string? error)
    {
        if (!ShortcutConfig.TryParseNavigationModifiers(
                _navigationModifiersText, out var nav, out error))
            return false;

        if (!ShortcutConfig.TryParseXmbShortcut(
                _xmbShortcutText, out var xmb, out var vk, out error))
            return false;

        // Built only from the three parsed values. Every other member of the config keeps its
        // default.
        _shortcuts = new ShortcutConfig
        {
            NavigationModifiers = nav,
            XmbModifiers = xmb,
            XmbVirtualKey = vk
        };

        // Rewrites the texts from the parsed config, so the saved form is whatever ToSettings*
        // produces rather than the user's raw input.
        _navigationModifiersText = ShortcutConfig.ToSettingsNavigationModifiers(_shortcuts);
        _xmbShortcutText = ShortcutConfig.ToSettingsXmbShortcut(_shortcuts);
        _keyboardHook.Shortcuts = _shortcuts;
        PersistAppSettings();

        Log(
            $"2D ナビゲーション: ショートカットを更新しました — ナビ={_shortcuts.FormatNavigation()}, XMB={_shortcuts.FormatXmb()}");

        // Re-registers hotkeys or refreshes the hook with the new combinations, but only once
        // Start has set a handle.
        if (_navigationStarted && _registeredHwnd != nint.Zero)
            ApplyNavigationInput(_registeredHwnd);

        error = null;
        return true;
    }

    /// <summary>ショートカット録画中は true にし、ホットキーを外してキー入力をキャプチャします。</summary>
    public void SetShortcutCaptureActive(bool active)
    {
        // Repeated calls with the same value do nothing, which keeps the install and uninstall
        // steps below paired.
        if (_shortcutCaptureActive == active) return;
        _shortcutCaptureActive = active;
        _keyboardHook.IsShortcutCaptureMode = active;

        // Entering capture unregisters hotkeys so the combinations reach the hook. If the hook is
        // not yet installed, it is installed here.
        if (active)
        {
            _navigationHotKeys.Unregister();
            if (!_keyboardHook.IsInstalled)
            {
                try
                {
                    _keyboardHook.Install();
                    // Marked capture-only when the low-level hook setting is off. If the setting
                    // is on, the hook is kept after capture because ApplyNavigationInput would
                    // install it anyway.
                    _captureOnlyHook = !_useLowLevelKeyboardHook;
                }
                catch (Exception ex)
                {
                    Log($"ショートカット入力: キャプチャ用キーフックの開始に失敗 — {ex.Message}");
                }
            }
            else
            {
                // A hook that is already running only has its transient key state cleared, so
                // half-pressed combinations do not carry into capture.
                _keyboardHook.ResetTransientState();
            }
            return;
        }

        // Leaving capture releases modifiers the hook may have left logically held, and clears its
        // key state.
        if (_keyboardHook.IsInstalled)
        {
            _keyboardHook.ReleaseStuckModifierKeys();
            _keyboardHook.ResetTransientState();
        }

        if (_captureOnlyHook && _keyboardHook.IsInstalled)
        {
            _keyboardHook.Uninstall();
            _captureOnlyHook = false;
        }

        // Runs after the flag is cleared, because ApplyNavigationInput returns early while capture
        // is active.
        if (_navigationStarted && _registeredHwnd != nint.Zero)
            ApplyNavigationInput(_registeredHwnd);
    }

    public NavigationLayoutMode NavigationLayout
    {
        get => _navigationLayout;
        set
        {
            // With workspaces disabled, asking for Workspace becomes Map2D. It is then saved only
            // if that differs from the current value.
            if (!_workspaceNavigationEnabled && value == NavigationLayoutMode.Workspace)
                value = NavigationLayoutMode.Map2D;

            if (_navigationLayout == value) return;

            _navigationLayout = value;
            PersistAppSettings();
            Log(DescribeNavigationLayout(value, _workspaceOrientation));
        }
    }

    /// <summary>ワークスペース方式の横並び／縦並び（2D マップ方式では無視）。</summary>
    public WorkspaceOrientation WorkspaceOrientation
    {
        get => _workspaceOrientation;
        set
        {
            if (_workspaceOrientation == value) return;

            _workspaceOrientation = value;
            PersistAppSettings();
            Log(DescribeNavigationLayout(_navigationLayout, value));
        }
    }

    /// <summary>ワークスペースを現在のデスクトップと同期し、一覧を返します。</summary>
    public IReadOnlyList<WorkspaceInfo> GetWorkspaces()
    {
        // Syncs first, so desktops created outside this class show up in the returned list.
        SyncWorkspaceMap();
        return _workspaceMap.Workspaces;
    }

    public DesktopSwitchMode SwitchMode
    {
        get => _switchMode;
        set
        {
            if (_switchMode == value) return;

            // The new mode is saved before preparation. If preparation fails, the pool is reset,
            // the previous mode is restored and saved again.
            var previous = _switchMode;
            _switchMode = value;
            PersistAppSettings();

            if (value == DesktopSwitchMode.WindowPool)
            {
                // Preparing the pool does not initialize it. Initialization waits for the first
                // switch; see TryActivateWindowPoolMode.
                if (!TryPrepareWindowPoolMode())
                {
                    _windowPool.Reset();
                    _switchMode = previous;
                    PersistAppSettings();
                    return;
                }
            }
            else if (previous == DesktopSwitchMode.WindowPool)
            {
                _windowPool.Reset();
                Log("ウィンドウプール: 無効化しました（既存の SwitchDesktop 方式に戻ります）。");
            }
        }
    }

    /// <summary>
    /// True only after the pool has been initialized by a first switch, not merely selected.
    /// </summary>
    public bool IsWindowPoolActive =>
        _switchMode == DesktopSwitchMode.WindowPool && _windowPool.IsInitialized;

    /// <summary>XMB 用に現在の 2D マップを論理座標付きで取得します。</summary>
    public DesktopMapSnapshot BuildMapSnapshot(Guid currentDesktopId)
    {
        // Both layouts are synced before the snapshot. The current id is the logical desktop when
        // the pool is initialized.
        SyncLayouts();
        var effectiveCurrent = ResolveEffectiveCurrentDesktopId(currentDesktopId);

        if (_navigationLayout == NavigationLayoutMode.Workspace)
        {
            var positions = _workspaceMap.GetPositions(_workspaceOrientation);
            return DesktopMapSnapshotBuilder.BuildWithWorkspaces(
                _workspaceMap.Workspaces,
                _workspaceOrientation,
                positions,
                _nameResolver,
                effectiveCurrent);
        }

        return DesktopMapSnapshotBuilder.Build(_map, _nameResolver, effectiveCurrent);
    }

    public Guid GetCurrentDesktopId()
        => ResolveEffectiveCurrentDesktopId(
            ResolveCurrentDesktopId());

    /// <summary>
    /// Returns true without switching when the target is already current. An empty target or an
    /// unavailable API gives false.
    /// </summary>
    public bool TrySwitchToDesktop(Guid targetId)
    {
        if (!_operations.IsAvailable || targetId == Guid.Empty) return false;

        SyncMap();
        var currentId = ResolveEffectiveCurrentDesktopId(ResolveCurrentDesktopId());
        if (targetId == currentId) return true;

        // The target is accepted if it is on the 2D map or in the active layout. Only the 2D map
        // was synced just before.
        if (!_map.Positions.ContainsKey(targetId) && !IsDesktopKnownInActiveLayout(targetId))
        {
            Log("XMB: 切り替え先がマップに存在しません。");
            return false;
        }

        if (_switchMode == DesktopSwitchMode.WindowPool)
            return TrySwitchWithWindowPool(currentId, targetId);

        if (!_operations.TrySwitchToDesktop(targetId, false, out var error))
        {
            Log($"XMB: 切り替え失敗 — {error}");
            return false;
        }

        // Recorded so that ResolveCurrentDesktopId can fall back to it if the next OS query fails.
        _lastKnownDesktopId = targetId;
        var name = _nameResolver.GetName(targetId);
        Log($"XMB: {name} に切り替えました (ID: {targetId})");
        return true;
    }

    public void ReleaseStuckModifierKeys()
    {
        // Does nothing in RegisterHotKey mode, because only the hook tracks modifier state.
        if (_useLowLevelKeyboardHook && _keyboardHook.IsInstalled) _keyboardHook.ReleaseStuckModifierKeys();
    }

    /// <summary>XMB オーバーレイを閉じた直後に、修飾キー状態をリセットします。</summary>
    public void NotifyXmbHidden()
    {
        // While the hook reports a Win+Tab hold, only the overlay shortcut state is reset, and
        // held modifiers are left untouched.
        if (_useLowLevelKeyboardHook && _keyboardHook.IsInstalled && _keyboardHook.IsWinTabHoldActive)
        {
            _keyboardHook.ResetOverlayShortcutState();
            return;
        }

        ReleaseStuckModifierKeys();
    }

    /// <summary>XMB の有効・無効変更に合わせて OS 側ショートカットを更新します。</summary>
    public void NotifyXmbEnabledChanged()
    {
        // Only hotkey mode after Start needs this. In hook mode the hook reads IsXmbEnabled itself
        // on each key.
        if (_useLowLevelKeyboardHook || !_navigationStarted) return;
        _navigationHotKeys.SetXmbShortcutEnabled(_xmbIsEnabled?.Invoke() ?? false);
    }

    public bool TryMoveDesktopPosition(Guid desktopId, int targetX, int targetY)
    {
        // Syncs first so that a newly created desktop has a position before it is moved.
        SyncMap();
        return _map.TryMoveDesktop(desktopId, targetX, targetY);
    }

    public bool TryMoveDesktopByDirection(Guid desktopId, DesktopNavigationDirection direction)
    {
        SyncMap();
        return _map.TryMoveDesktopByDirection(desktopId, direction);
    }

    public string GetDesktopName(Guid desktopId) => _nameResolver.GetName(desktopId);

    /// <summary>システム上の仮想デスクトップ総数。</summary>
    public int DesktopCount => _operations.GetAllDesktopIds().Count;

    /// <summary>
    /// Requires at least two desktops and an id that is currently in the system list. For example,
    /// with one desktop this is false for any id.
    /// </summary>
    public bool CanRemoveDesktop(Guid desktopId)
        => DesktopCount > 1
           && desktopId != Guid.Empty
           && _operations.GetAllDesktopIds().Contains(desktopId);

    /// <summary>仮想デスクトップを追加し、元のデスクトップに戻ってからレイアウトへ反映します。</summary>
    public bool TryCreateDesktop(out Guid desktopId, out string? error, Guid? targetWorkspaceId = null)
    {
        error = null;
        desktopId = Guid.Empty;

        if (!_operations.IsAvailable)
        {
            error = "内部 COM API が利用できません。";
            return false;
        }

        // Read before creation so that the user can be returned to it if creating the desktop
        // changes the current one.
        var originalDesktopId = _operations.GetCurrentDesktopId();
        if (!_operations.TryCreateDesktop(out desktopId, out error))
            return false;

        if (originalDesktopId != Guid.Empty && desktopId != originalDesktopId)
            _operations.TrySwitchToDesktop(originalDesktopId, out _);

        // The new desktop goes into the requested workspace, or else into the workspace of the
        // current desktop.
        SyncLayoutsAfterDesktopMutation(targetWorkspaceId);
        Log($"仮想デスクトップを追加しました: {_nameResolver.GetName(desktopId)}");
        return true;
    }

    public bool TryRemoveDesktop(Guid desktopId, out string? error)
    {
        error = null;

        if (!_operations.IsAvailable)
        {
            error = "内部 COM API が利用できません。";
            return false;
        }

        if (!CanRemoveDesktop(desktopId))
        {
            // The message depends on the count. With one desktop left, it reports the last-desktop
            // case; otherwise the id was not found.
            error = DesktopCount <= 1
                ? "最後の1枚のデスクトップは削除できません。"
                : "削除対象のデスクトップが見つかりません。";
            return false;
        }

        // The first other desktop in system order. CanRemoveDesktop guaranteed that at least two
        // exist.
        var fallbackId = _operations.GetAllDesktopIds().First(id => id != desktopId);
        var currentId = _operations.GetCurrentDesktopId();

        // Removing the current desktop first moves to the fallback. If that switch fails, nothing
        // is removed.
        if (desktopId == currentId && !_operations.TrySwitchToDesktop(fallbackId, out error))
            return false;

        if (!_operations.TryRemoveDesktop(desktopId, fallbackId, out error))
            return false;

        SyncLayoutsAfterDesktopMutation();
        Log($"仮想デスクトップを削除しました (ID: {desktopId})");
        return true;
    }

    public bool TryMoveDesktopInWorkspace(Guid desktopId, int indexDelta)
    {
        // Each workspace edit below syncs first, so the edit sees the current set of desktops.
        SyncWorkspaceMap();
        return _workspaceMap.TryMoveDesktopInWorkspace(desktopId, indexDelta);
    }

    public bool TryMoveDesktopToAdjacentWorkspace(Guid desktopId, int workspaceIndexDelta)
    {
        SyncWorkspaceMap();
        return _workspaceMap.TryMoveDesktopToAdjacentWorkspace(desktopId, workspaceIndexDelta);
    }

    public Guid AddWorkspace(string? name = null)
    {
        SyncWorkspaceMap();
        return _workspaceMap.AddWorkspace(name);
    }

    public bool TryRenameWorkspace(Guid workspaceId, string? name)
    {
        SyncWorkspaceMap();
        return _workspaceMap.TryRenameWorkspace(workspaceId, name);
    }

    public bool TryRenameDesktop(Guid desktopId, string? name)
    {
        name = name.Trim();
        string? error = null;
        bool success = false;

        // The rename runs on its own STA background thread with a fresh operations instance, and
        // the caller waits up to 5 seconds for it.
        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                var ops = new VirtualDesktopOperations();
                success = ops.TrySetDesktopName(desktopId, name, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
        })
        {
            IsBackground = true
        };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();

        // On timeout the thread keeps running. Because it is a background thread, it does not keep
        // the process alive.
        if (!thread.Join(TimeSpan.FromSeconds(5)))
        {
            this._log?.Invoke("デスクトップ名の変更がタイムアウトしました");
            return false;
        }

        // Join guarantees that success and error written on the worker thread are visible here.
        if (!success)
        {
            this._log?.Invoke($"デスクトップ名の変更に失敗しました: {error}");
            return false;
        }

        this._log?.Invoke($"デスクトップ名を「{name}」に変更しました。");
        return true;
    }

    public bool TryMoveWindowToDesktop(nint hwnd, Guid targetDesktopId)
    {
        if (targetDesktopId == Guid.Empty)
        {
            Log("XMB: 移動先デスクトップ ID が無効です。");
            return false;
        }

        // Moves the window without syncing layouts or checking availability here. The failure text
        // comes from the operations call.
        if (!_operations.TryMoveViewToDesktop(hwnd, targetDesktopId, out var error))
        {
            Log($"XMB: ウィンドウ移動失敗 — {error}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Must run before Start for XMB hotkeys to register, because ApplyNavigationInput reads
    /// _xmbIsEnabled at that moment. Later changes need NotifyXmbEnabledChanged.
    /// </summary>
    public void ConfigureXmbOverlay(
        Func<bool> isEnabled,
        Func<bool> isVisible,
        Action show,
        Action<DesktopNavigationDirection> navigate,
        Action dismiss,
        Action confirm,
        Func<bool>? isNameEditing = null)
    {
        _xmbIsEnabled = isEnabled;
        _xmbIsVisible = isVisible;
        _xmbShow = show;
        _xmbDismiss = dismiss;
        _keyboardHook.IsXmbEnabled = isEnabled;
        _keyboardHook.IsXmbOverlayVisible = isVisible;
        _keyboardHook.IsXmbNameEditing = isNameEditing;
        // Every action raised by the hook is passed through QueueXmbAction, so the overlay is
        // touched on the UI thread when a dispatcher exists.
        _keyboardHook.XmbShowRequested = () => QueueXmbAction(show);
        _keyboardHook.XmbNavigationRequested = direction => QueueXmbAction(() => navigate(direction));
        _keyboardHook.XmbDismissRequested = () => QueueXmbAction(dismiss);
        _keyboardHook.XmbConfirmRequested = () => QueueXmbAction(confirm);
    }

    private void QueueXmbAction(Action action)
    {
        // Without a dispatcher, the action runs on the caller's thread, which for hook events is
        // the hook's thread.
        if (_uiDispatcher == null)
        {
            action();
            return;
        }

        _uiDispatcher.Invoke(action, Core.Ui.UiDispatchPriority.Normal);
    }

    /// <summary>RegisterHotKey または低レベルキーフックを登録します（アプリケーション HWND）。</summary>
    public void Start(nint hwnd)
    {
        // On either failure, _navigationStarted stays false, so later setting changes never
        // register input.
        if (!_operations.IsAvailable)
        {
            Log("2D ナビゲーション: 内部 COM API が利用できないため無効です。");
            return;
        }

        if (hwnd == nint.Zero)
        {
            Log("2D ナビゲーション: ウィンドウハンドルが無効なため開始できません。");
            return;
        }

        // Layouts are synced before input is registered, so the first key press finds positions
        // for every desktop.
        SyncLayouts();
        _registeredHwnd = hwnd;
        _navigationStarted = true;

        ApplyNavigationInput(hwnd);
        LogNavigationHelp();
        Log($"2D ナビゲーション: マップ設定 → {ConfigFilePath}");
        Log($"2D ナビゲーション: ワークスペース設定 → {WorkspaceConfigFilePath}");
        Log($"2D ナビゲーション: アプリ設定 → {SettingsFilePath}");
        Log($"2D ナビゲーション: 切替方式 = {DescribeSwitchMode(_switchMode)}");

        // Only prepares the pool. Failure is logged, but the mode stays WindowPool and activation
        // is retried on navigation.
        if (_switchMode == DesktopSwitchMode.WindowPool)
            TryPrepareWindowPoolMode();

        LogMapSummary();
    }

    public bool TryNavigate(DesktopNavigationDirection direction)
    {
        if (!_operations.IsAvailable)
            return false;

        SyncLayouts();

        // Lazy pool initialization. If it fails here, TrySwitchWithWindowPool tries again before
        // switching.
        if (_switchMode == DesktopSwitchMode.WindowPool && !_windowPool.IsInitialized)
            TryActivateWindowPoolMode();

        var currentId = ResolveEffectiveCurrentDesktopId(ResolveCurrentDesktopId());
        if (currentId == Guid.Empty)
        {
            Log("2D ナビゲーション: 現在のデスクトップ ID を取得できません。");
            return false;
        }

        // A missing neighbour counts as handled. It shows the overlay and returns true, so true
        // means the key was consumed rather than that a switch happened.
        if (!TryResolveNavigationTarget(currentId, direction, out var targetId))
        {
            Log($"2D ナビゲーション: {DescribeNavigationTarget(direction)} がありません。");
            _showNoDesktopOverlay?.Invoke(direction, currentId);
            return true;
        }
        // The layout returned the current desktop itself, so there is nothing to switch.
        if (targetId == currentId)
            return false;

        if (!TrySwitchWithTransition(direction, currentId, targetId, out var error))
        {
            Log($"2D ナビゲーション: 切り替え失敗 — {error}");
            return false;
        }

        _lastKnownDesktopId = targetId;
        var fromName = _nameResolver.GetName(currentId);
        var toName = _nameResolver.GetName(targetId);
        Log($"2D ナビゲーション: {DescribeNavigationTarget(direction)} → {fromName} から {toName} " +
            $"(ID: {targetId})");
        return true;
    }

    private bool TryPrepareWindowPoolMode()
    {
        if (!_windowPool.TryPreparePoolDesktops(out var error))
        {
            Log($"ウィンドウプール: 準備失敗 — {error}");
            return false;
        }

        Log("ウィンドウプール: 準備完了（初回切り替え時にウィンドウを割り当てます）");
        return true;
    }

    /// <summary>
    /// Initialization uses the physical OS desktop as the starting logical desktop, together with
    /// the ids known in the active layout.
    /// </summary>
    private bool TryActivateWindowPoolMode()
    {
        if (!_operations.IsAvailable)
        {
            Log("ウィンドウプール: 内部 COM API が利用できません。");
            return false;
        }

        SyncMap();
        // Uses the raw id here, not the effective one, because the pool has no logical id until
        // TryInitialize succeeds.
        var currentId = ResolveCurrentDesktopId();
        if (currentId == Guid.Empty)
        {
            Log("ウィンドウプール: 現在の論理デスク ID を取得できません。");
            return false;
        }

        var knownDesktops = GetKnownDesktopIdsForActiveLayout();
        if (!_windowPool.TryInitialize(currentId, knownDesktops))
        {
            Log("ウィンドウプール: 初期化に失敗しました。");
            return false;
        }

        return true;
    }

    private bool TrySwitchWithWindowPool(Guid currentId, Guid targetId)
    {
        // Writes file log lines at each step so that a failing first switch can be traced.
        AppFileLogger.Info($"初回切替フロー開始 current={currentId} target={targetId} initialized={_windowPool.IsInitialized}", "Nav");

        if (!_windowPool.IsInitialized)
        {
            AppFileLogger.Info("TryActivateWindowPoolMode 呼び出し", "Nav");
            if (!TryActivateWindowPoolMode())
            {
                AppFileLogger.Warn("TryActivateWindowPoolMode 失敗", "Nav");
                return false;
            }
            AppFileLogger.Info("TryActivateWindowPoolMode 完了", "Nav");
        }

        AppFileLogger.Info("TrySwitchToLogicalDesktop 呼び出し", "Nav");
        if (!_windowPool.TrySwitchToLogicalDesktop(targetId, out var error))
        {
            Log($"ウィンドウプール: 切り替え失敗 — {error}");
            AppFileLogger.Warn($"TrySwitchToLogicalDesktop 失敗: {error}", "Nav");
            return false;
        }

        // Records the logical target. A later successful OS query in ResolveCurrentDesktopId
        // overwrites it with the physical id.
        _lastKnownDesktopId = targetId;
        AppFileLogger.Info("NotifyLogicalDesktopSwitch 呼び出し", "Nav");
        NotifyLogicalDesktopSwitch(currentId, targetId);
        AppFileLogger.Info("初回切替フロー完了", "Nav");
        return true;
    }

    /// <summary>
    /// Raised only from the window-pool path, always with the mode label "WindowPool".
    /// </summary>
    private void NotifyLogicalDesktopSwitch(Guid previousId, Guid currentId)
    {
        if (_onLogicalDesktopSwitched == null)
            return;

        var info = new DesktopSwitchInfo(
            previousId,
            currentId,
            _nameResolver.GetName(previousId),
            _nameResolver.GetName(currentId),
            "WindowPool");

        _onLogicalDesktopSwitched(info);
    }

    /// <summary>
    /// ウィンドウプールが有効なときは、OS の現在デスクトップではなく論理デスクトップを返します。
    /// </summary>
    private Guid ResolveEffectiveCurrentDesktopId(Guid physicalCurrentId)
    {
        // In pool mode, the OS desktop does not match what the user sees, so the pool's logical id
        // takes precedence.
        if (_switchMode == DesktopSwitchMode.WindowPool && _windowPool.IsInitialized)
            return _windowPool.CurrentLogicalDesktopId;

        return physicalCurrentId;
    }

    public void Dispose()
    {
        // A second call does nothing. The timer is disposed first so that it cannot reinstall the
        // hook after the hook is disposed.
        if (_disposed) return;

        _hookPriorityTimer?.Dispose();
        _hookPriorityTimer = null;
        _navigationHotKeys.Dispose();
        _keyboardHook.Dispose();

        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private void QueueNavigate(DesktopNavigationDirection direction)
    {
        // Without a dispatcher, navigation runs on whichever thread raised the key event.
        if (_uiDispatcher == null)
        {
            TryNavigate(direction);
            return;
        }

        _uiDispatcher.Invoke(() => TryNavigate(direction), Core.Ui.UiDispatchPriority.Normal);
    }

    private void ApplyNavigationInput(nint hwnd)
    {
        // Skipped during capture. SetShortcutCaptureActive(false) calls this again once capture
        // ends.
        if (_shortcutCaptureActive)
            return;

        // Cancels any pending priority reinstall, because this call may remove or replace the
        // hook.
        _hookPriorityTimer?.Dispose();
        _hookPriorityTimer = null;

        if (_useLowLevelKeyboardHook)
        {
            // Hook mode drops hotkey registrations and pushes the current shortcuts to the hook.
            // It installs the hook only if needed.
            _navigationHotKeys.Unregister();
            _keyboardHook.Shortcuts = _shortcuts;

            if (!_keyboardHook.IsInstalled)
            {
                try
                {
                    _keyboardHook.Install();
                    Log("2D ナビゲーション: 低レベルキーボードフック（PowerToys 方式）を有効にしました。");
                    // The priority refresh is scheduled only after a fresh install, not when the
                    // hook was already running.
                    ScheduleHookPriorityRefresh();
                }
                catch (Exception ex)
                {
                    Log($"2D ナビゲーション: キーフック登録失敗 — {ex.Message}");
                }
            }

            return;
        }

        // Hotkey mode removes the hook first, so that the same keys are not handled twice.
        if (_keyboardHook.IsInstalled)
        {
            _keyboardHook.Uninstall();
            Log("2D ナビゲーション: 低レベルキーボードフックを無効にしました。");
            KeyboardHookLogger.Info("低レベルキーフックをアンインストールしました");
        }

        KeyboardHookLogger.Info("RegisterHotKey モード（低レベルフック OFF）");

        // Hotkeys are bound to QueueNavigate and the XMB toggle. XMB is registered only if the
        // overlay reported itself enabled at this moment.
        if (!_navigationHotKeys.Register(hwnd, _shortcuts, direction => QueueNavigate(direction),
                _xmbIsVisible, HandleXmbShortcutHotKey, _xmbIsEnabled?.Invoke() ?? false))
        {
            Log("2D ナビゲーション: RegisterHotKey によるホットキー登録に失敗しました。");
            return;
        }

        Log("2D ナビゲーション: RegisterHotKey によるホットキー登録を有効にしました。");
        Log($"2D ナビゲーション: 登録数 = {_navigationHotKeys.RegisteredCount}");
    }

    /// <summary>
    /// Toggles the overlay. If it is visible, it is dismissed; otherwise it is shown. Missing
    /// callbacks become no-ops, and a disabled XMB ignores the key.
    /// </summary>
    private void HandleXmbShortcutHotKey()
    {
        if (_xmbIsEnabled?.Invoke() != true)
            return;

        if (_xmbIsVisible?.Invoke() == true)
            QueueXmbAction(_xmbDismiss ?? (static () => { }));
        else
            QueueXmbAction(_xmbShow ?? (static () => { }));
    }

    /// <summary>
    /// Without a dispatcher, the hook is reinstalled immediately. Otherwise a 1.5 second timer does
    /// it once and clears itself before reinstalling.
    /// </summary>
    private void ScheduleHookPriorityRefresh()
    {
        if (_uiDispatcher == null)
        {
            _keyboardHook.ReinstallForPriority();
            return;
        }

        _hookPriorityTimer?.Dispose();
        _hookPriorityTimer = _uiDispatcher.StartTimer(TimeSpan.FromSeconds(1.5), () =>
        {
            _hookPriorityTimer?.Dispose();
            _hookPriorityTimer = null;
            _keyboardHook.ReinstallForPriority();
            Log("2D ナビゲーション: キーフックの優先度を更新しました。");
        });
    }

    private bool TrySwitchWithTransition(
        DesktopNavigationDirection direction,
        Guid currentId,
        Guid targetId,
        out string? error)
    {
        error = null;

        // Window-pool mode ignores the direction. The OS path switches straight to the target.
        if (_switchMode == DesktopSwitchMode.WindowPool)
            return TrySwitchWithWindowPool(currentId, targetId);

        return _operations.TrySwitchToDesktop(targetId, false, out error);
    }

    private void EnsureNavigationLayoutAllowed()
    {
        // Acts only when workspaces are disabled while the Workspace layout is selected. It then
        // falls back to Map2D and saves.
        if (_workspaceNavigationEnabled || _navigationLayout != NavigationLayoutMode.Workspace)
            return;

        _navigationLayout = NavigationLayoutMode.Map2D;
        PersistAppSettings();
        Log("2D ナビゲーション: Closed Beta のため 2D マップ方式に固定しました。");
    }

    private void SyncLayouts()
    {
        SyncMap();
        SyncWorkspaceMap();
    }

    /// <summary>デスクトップの追加・削除後に 2D マップとワークスペースを同期します。</summary>
    private void SyncLayoutsAfterDesktopMutation(Guid? preferredWorkspaceId = null)
    {
        // One desktop list feeds both maps, so they agree after a creation or removal. Unlike
        // SyncMap, nothing is logged for added desktops.
        var desktops = _operations.GetAllDesktopIds();
        _map.SyncWithSystemDesktops(desktops);
        var workspacePreferred = preferredWorkspaceId ?? ResolvePreferredWorkspaceIdForNewDesktop();
        _workspaceMap.SyncWithSystemDesktops(desktops, workspacePreferred);
    }

    /// <summary>
    /// Returns the workspace that holds the current OS desktop. The result is null when the id is
    /// unknown or the index falls outside the list.
    /// </summary>
    private Guid? ResolvePreferredWorkspaceIdForNewDesktop()
    {
        var currentId = ResolveCurrentDesktopId();
        if (currentId == Guid.Empty)
            return null;

        if (!_workspaceMap.TryResolveLocation(currentId, out var wsIndex, out _))
            return null;

        var workspaces = _workspaceMap.Workspaces;
        return wsIndex >= 0 && wsIndex < workspaces.Count ? workspaces[wsIndex].Id : null;
    }

    private void SyncMap()
    {
        var desktops = _operations.GetAllDesktopIds();
        var added = _map.SyncWithSystemDesktops(desktops);

        foreach (var id in added)
        {
            if (_map.Positions.TryGetValue(id, out var pos))
            {
                Log($"2D ナビゲーション: 新規デスクトップ {_nameResolver.GetName(id)} を " +
                    $"({pos.X}, {pos.Y}) に配置しました。");
            }
        }
    }

    /// <summary>
    /// New desktops are placed in the workspace of the current desktop. Otherwise the workspace map
    /// decides where to put them.
    /// </summary>
    private void SyncWorkspaceMap()
    {
        var desktops = _operations.GetAllDesktopIds();
        Guid? currentWorkspaceId = null;
        var currentId = ResolveCurrentDesktopId();
        if (currentId != Guid.Empty &&
            _workspaceMap.TryResolveLocation(currentId, out var wsIndex, out _))
        {
            var workspaces = _workspaceMap.Workspaces;
            if (wsIndex >= 0 && wsIndex < workspaces.Count)
                currentWorkspaceId = workspaces[wsIndex].Id;
        }

        var added = _workspaceMap.SyncWithSystemDesktops(desktops, currentWorkspaceId);

        foreach (var id in added)
        {
            if (_workspaceMap.TryResolveLocation(id, out var newWsIndex, out var pos))
            {
                var wsName = _workspaceMap.Workspaces[newWsIndex].Name;
                // The index is zero-based, so a position of 0 is logged as the 1st entry.
                Log($"ワークスペース: 新規デスクトップ {_nameResolver.GetName(id)} を " +
                    $"「{wsName}」の {pos + 1} 番目に追加しました。");
            }
        }
    }

    /// <summary>
    /// The workspace map needs the orientation to know which axis moves between workspaces. The 2D
    /// map uses plain neighbours.
    /// </summary>
    private bool TryResolveNavigationTarget(
        Guid currentId,
        DesktopNavigationDirection direction,
        out Guid targetId)
    {
        if (_navigationLayout == NavigationLayoutMode.Workspace)
            return _workspaceMap.TryGetNavigationTarget(currentId, _workspaceOrientation, direction, out targetId);

        return _map.TryGetNeighbor(currentId, direction, out targetId);
    }

    private bool IsDesktopKnownInActiveLayout(Guid desktopId)
    {
        if (_navigationLayout == NavigationLayoutMode.Workspace)
        {
            return _workspaceMap.GetPositions(_workspaceOrientation).ContainsKey(desktopId);
        }

        return _map.Positions.ContainsKey(desktopId);
    }

    private IReadOnlyList<Guid> GetKnownDesktopIdsForActiveLayout()
    {
        if (_navigationLayout == NavigationLayoutMode.Workspace)
        {
            // ToList copies the keys, so the pool gets a list that does not change with later
            // syncs.
            return _workspaceMap.GetPositions(_workspaceOrientation).Keys.ToList();
        }

        return _map.Positions.Keys.ToList();
    }

    /// <summary>
    /// Writes all six settings every time, including shortcut texts that may not yet be applied.
    /// </summary>
    private void PersistAppSettings()
    {
        _settingsStore.Save(new AppSettingsStore.AppSettingsFile(
            _switchMode,
            _navigationLayout,
            _workspaceOrientation,
            _useLowLevelKeyboardHook,
            _navigationModifiersText,
            _xmbShortcutText));
    }

    /// <summary>
    /// For example, "  Ctrl+Shift " becomes "Ctrl+Shift". Null, empty or blank text yields the
    /// default.
    /// </summary>
    private static string ResolveSavedShortcutText(string? savedText, string defaultText)
    {
        if (!string.IsNullOrWhiteSpace(savedText))
            return savedText.Trim();
        return defaultText;
    }

    private void LogNavigationHelp()
    {
        Log(DescribeNavigationInputMode(_useLowLevelKeyboardHook, _shortcuts));
        Log($"2D ナビゲーション: ナビ = {_shortcuts.FormatNavigation()}");
        Log($"2D ナビゲーション: XMB = {_shortcuts.FormatXmb()}");
        Log(DescribeNavigationLayout(_navigationLayout, _workspaceOrientation));
    }

    private void LogMapSummary()
    {
        var desktops = _operations.GetAllDesktopIds();
        // Stops after one line when fewer than two desktops exist.
        if (desktops.Count < 2)
        {
            Log("2D ナビゲーション: 仮想デスクトップが 1 枚のみです。2 枚以上で切り替えが有効になります。");
            return;
        }

        var currentId = ResolveEffectiveCurrentDesktopId(ResolveCurrentDesktopId());
        if (currentId == Guid.Empty)
            return;

        if (_navigationLayout == NavigationLayoutMode.Workspace)
        {
            if (!_workspaceMap.TryResolveLocation(currentId, out var wsIndex, out var pos))
                return;

            var wsName = _workspaceMap.Workspaces[wsIndex].Name;
            Log($"ワークスペース: 現在「{wsName}」の {pos + 1} 番目 / " +
                $"全 {desktops.Count} デスクトップ");
            Log(_workspaceMap.DescribeLayout(_workspaceOrientation));
            return;
        }

        // In Map2D, a current desktop without a position is not logged.
        if (!_map.Positions.TryGetValue(currentId, out var map2dPos))
            return;

        Log($"2D ナビゲーション: 現在位置 ({map2dPos.X}, {map2dPos.Y}) / 全 {desktops.Count} デスクトップ");
    }

    private Guid ResolveCurrentDesktopId()
    {
        // On success the id is cached. On failure the cached id is used only if one of the layouts
        // still knows it, otherwise Guid.Empty.
        if (_operations.TryGetCurrentDesktopId(out var currentId, 5))
        {
            _lastKnownDesktopId = currentId;
            return currentId;
        }

        if (_lastKnownDesktopId is { } lastKnown && IsDesktopKnownInAnyLayout(lastKnown))
        {
            Log("2D ナビゲーション: 現在 ID 取得失敗のため最終既知デスクトップを使用します。");
            return lastKnown;
        }

        return Guid.Empty;
    }

    private void Log(string message) => _log?.Invoke(message);

    /// <summary>
    /// Unknown directions fall back to the enum member's name.
    /// </summary>
    private static string FormatDirection(DesktopNavigationDirection direction) => direction switch
    {
        DesktopNavigationDirection.Up => "上",
        DesktopNavigationDirection.Down => "下",
        DesktopNavigationDirection.Left => "左",
        DesktopNavigationDirection.Right => "右",
        _ => direction.ToString()
    };

    /// <summary>
    /// Checks both layouts, whichever one is active, so the fallback survives a change of layout.
    /// </summary>
    private bool IsDesktopKnownInAnyLayout(Guid desktopId) =>
        _map.Positions.ContainsKey(desktopId) ||
        _workspaceMap.GetPositions(_workspaceOrientation).ContainsKey(desktopId);

    private string DescribeNavigationLayout(NavigationLayoutMode layout, WorkspaceOrientation orientation)
    {
        // The text follows the current shortcuts, so it changes after TryApplyShortcutSettings.
        if (layout == NavigationLayoutMode.Map2D)
            return $"2D ナビゲーション: {_shortcuts.FormatNavigation()} で 2D マップに沿って切り替えます。";

        return orientation switch
        {
            WorkspaceOrientation.Horizontal =>
                $"ワークスペース (横並び): {_shortcuts.FormatNavigation()} のうち ←→ でワークスペース、" +
                "↑↓ でワークスペース内の仮想デスクトップを切り替えます。",
            WorkspaceOrientation.Vertical =>
                $"ワークスペース (縦並び): {_shortcuts.FormatNavigation()} のうち ↑↓ でワークスペース、" +
                "←→ でワークスペース内の仮想デスクトップを切り替えます。",
            _ => $"ワークスペース: {_shortcuts.FormatNavigation()} で切り替えます。"
        };
    }

    private string DescribeNavigationTarget(DesktopNavigationDirection direction)
    {
        if (_navigationLayout != NavigationLayoutMode.Workspace)
            return $"{FormatDirection(direction)} 方向の隣接デスクトップ";

        // A step moves between workspaces when the direction lies along the orientation axis. For
        // example, Left with Horizontal moves between workspaces, while Up with Horizontal stays
        // inside one.
        var isWorkspaceStep = (direction, _workspaceOrientation)
            is (DesktopNavigationDirection.Left or DesktopNavigationDirection.Right,
                WorkspaceOrientation.Horizontal)
            or (DesktopNavigationDirection.Up or DesktopNavigationDirection.Down,
                WorkspaceOrientation.Vertical);

        return isWorkspaceStep
            ? $"{FormatDirection(direction)} 方向の隣接ワークスペース"
            : $"{FormatDirection(direction)} 方向のワークスペース内デスクトップ";
    }

    /// <summary>
    /// Any mode other than WindowPool is described as the standard switch.
    /// </summary>
    private static string DescribeSwitchMode(DesktopSwitchMode mode) => mode switch
    {
        DesktopSwitchMode.WindowPool => "2 VD ウィンドウプール（テスト）",
        _ => "標準 SwitchDesktop"
    };

    /// <summary>
    /// Only the hook mode suppresses the shortcuts, so the two texts differ only in that note.
    /// </summary>
    private static string DescribeNavigationInputMode(
        bool useLowLevelKeyboardHook,
        ShortcutConfig shortcuts) =>
        useLowLevelKeyboardHook
            ? $"2D ナビゲーション: 入力方式 = 低レベルキーボードフック（{shortcuts.FormatNavigation()} / {shortcuts.FormatXmb()} を抑制）"
            : $"2D ナビゲーション: 入力方式 = RegisterHotKey（{shortcuts.FormatNavigation()} / {shortcuts.FormatXmb()}）";
}

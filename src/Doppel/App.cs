/*
 * Boots the WPF application. OnStartup either asks an already running instance to show its
 * settings and quits, or keeps the single-instance guard and carries on. It then sets the process
 * taskbar identity, shows a splash, builds the main window and tray icon, hooks global exception
 * logging and schedules the splash to close. The splash stays up for at least MinSplashDisplayMs,
 * then fades out and opens settings. RequestShutdown is handed to the tray icon as its exit
 * callback; it tears down the tray and window once, and OnExit releases the guard.
 */
using System.Windows;
using System.Windows.Threading;
using Doppel.Logging;

namespace Doppel;

/// <summary>
/// Doppel のアプリケーション本体（Closed Beta）。
/// 設定 UI の表示有無は AppBranding.ShowDeveloperFeatures の値で決まります。
/// このクラスは
///   - シングルインスタンス化 (SingleInstanceGuard)
///   - 最低表示時間の経過後にフェードアウトしてスプラッシュを閉じる処理
///   - MainWindow / TrayIcon のブートストラップと Dispose
///   を担当します。
/// </summary>
public partial class App : System.Windows.Application
{
    private const string AppUserModelId = "Doppel.ClosedBeta";
    /// <summary>
    /// Minimum splash time in milliseconds, counted from splash.Show(). Time spent in
    /// initialization counts toward it.
    /// </summary>
    private const int MinSplashDisplayMs = 2000;
    /// <summary>
    /// Stays null when a debugger is attached, because acquisition is skipped, so every use below
    /// is null-conditional.
    /// </summary>
    private SingleInstanceGuard _singleInstanceGuard;
    private MainWindow _mainWindow;
    private TrayIconService _trayIcon;

    /// <summary>
    /// shell32 entry points for the process-wide explicit AppUserModelID; both return an HRESULT.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentProcessExplicitAppUserModelID(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] out string appId);

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string appId);

    /// <summary>
    /// Set once by RequestShutdown so that repeated exit requests do nothing.
    /// </summary>
    public bool IsShuttingDown { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Debugger が接続されている時は単一インスタンス制約をバイパスする。
        if (!System.Diagnostics.Debugger.IsAttached
            && !SingleInstanceGuard.TryAcquire(out _singleInstanceGuard))
        {
            // The second instance only signals the first one and exits without creating any
            // windows.
            SingleInstanceGuard.TryNotifyExistingInstanceToShowSettings();
            Shutdown();
            return;
        }

        // Done before any window is shown, because Windows applies the explicit ID to windows
        // created after it is set.
        EnsureAppUserModelId();

        AppFileLogger.Info($"{AppBranding.FullProductName} v{AppBranding.VersionLabel} 起動 PID={Environment.ProcessId}", "App");
        AppFileLogger.Info($"ログファイル: {AppFileLogger.LogFilePath}", "App");

        var splash = new SplashWindow();
        splash.Show();
        // The start time is taken after Show, so the minimum counts from when the splash is
        // actually visible.
        var splashStartMs = Environment.TickCount64;

        // Runs synchronously on the UI thread, so its duration eats into the splash minimum. For
        // example, if it takes 1500 ms, only 500 ms remain.
        InitializeMainApplication();
        // Registered after initialization, so exceptions thrown inside InitializeMainApplication
        // are not seen by these handlers.
        RegisterGlobalExceptionHandlers();
        CloseSplashWhenReady(splash, splashStartMs);

        base.OnStartup(e);
    }

    private void CloseSplashWhenReady(SplashWindow splash, long splashStartMs)
    {
        // Example: if 2300 ms have elapsed, remaining is -300, and the splash closes at once with
        // no timer.
        var elapsed = Environment.TickCount64 - splashStartMs;
        var remaining = MinSplashDisplayMs - elapsed;

        // Settings opens only after the fade-out finishes and the splash has closed. _mainWindow
        // is null-checked because RequestShutdown clears it.
        void CloseAndShowSettings() => splash.PlayFadeOut(() =>
        {
            splash.Close();
            _mainWindow?.ShowSettings();
        });

        if (remaining <= 0)
        {
            CloseAndShowSettings();
            return;
        }

        // DispatcherTimer ticks on the UI thread, so the splash can be touched directly. Stopping
        // it in the first tick makes it fire only once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(remaining) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            CloseAndShowSettings();
        };
        timer.Start();
    }

    private void InitializeMainApplication()
    {
        _mainWindow = new MainWindow();
        // Dispatcher.Invoke makes ShowSettings run on the UI thread, whichever thread the guard
        // calls the handler on.
        _singleInstanceGuard?.SetShowSettingsHandler(() =>
            Dispatcher.Invoke(() => _mainWindow?.ShowSettings()));
        // The workspace-editor callback is null when AppBranding.SupportsWorkspaceNavigation is
        // false.
        _trayIcon = new TrayIconService(
            _mainWindow,
            RequestShutdown,
            () => _mainWindow.OpenMapEditor(),
            AppBranding.SupportsWorkspaceNavigation
                ? () => _mainWindow.OpenWorkspaceEditor()
                : null,
            () => _mainWindow.OpenWindowInspector(),
            AppBranding.ShowDeveloperFeatures);
        _mainWindow.StartMonitoring();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppFileLogger.Info("Doppel 終了", "App");
        _singleInstanceGuard?.Dispose();
        _singleInstanceGuard = null;
        base.OnExit(e);
    }

    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            AppFileLogger.Error(args.Exception, "DispatcherUnhandledException", "App");
            // Marking the exception handled keeps the app running after a UI-thread exception; it
            // is only logged.
            args.Handled = true;
        };

        // This handler cannot stop termination and only logs, including IsTerminating. Exception
        // objects that are not Exception instances are ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                AppFileLogger.Error(ex, $"UnhandledException IsTerminating={args.IsTerminating}", "App");
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppFileLogger.Error(args.Exception, "UnobservedTaskException", "App");
            // Marks the task exception as observed after logging it.
            args.SetObserved();
        };
    }

    public void RequestShutdown()
    {
        if (IsShuttingDown)
        {
            return;
        }

        IsShuttingDown = true;
        // The tray icon is disposed before the window is closed. Both fields are nulled so that
        // later callbacks see null.
        _trayIcon?.Dispose();
        _trayIcon = null;
        _mainWindow?.CloseForExit();
        _mainWindow = null;
        Shutdown();
    }

    private static void EnsureAppUserModelId()
    {
        try
        {
            // A non-negative HRESULT means success, and an existing non-blank ID is kept as is.
            var current = GetCurrentProcessExplicitAppUserModelID(out var existingId);
            if (current >= 0 && !string.IsNullOrWhiteSpace(existingId))
            {
                return;
            }

            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch
        {
            // AUMID の設定に失敗しても起動は継続する。
        }
    }
}

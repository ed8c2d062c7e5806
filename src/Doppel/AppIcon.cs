/*
 * Lazily loads and caches the app icon in three forms: a System.Drawing.Icon for the tray, a WPF
 * ImageSource for window icons built from a copy of that icon, and the PNG logo. The tray icon
 * comes from the embedded pack resource, or else Assets/Doppel.ico next to the executable, or else
 * the stock application icon. The caches use ??= without locking.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinFormsIcon = System.Drawing.Icon;

namespace Doppel;

/// <summary>
/// Doppel のアプリケーションアイコン。
///
/// 使い方:
///   - ウィンドウ Icon: <c>AppIcon.WindowIcon</c>
///   - ロゴ画像: <c>AppIcon.LogoImage</c>（Assets/Doppel.png）
///   - タスクトレイ: <c>AppIcon.CreateTrayIconCopy()</c>
/// </summary>
internal static class AppIcon
{
    private const string IconPackUri =
        "pack://application:,,,/Assets/Doppel.ico";

    private const string LogoPackUri =
        "pack://application:,,,/Assets/Doppel.png";

    /// <summary>
    /// Cached original icon. Callers get clones from CreateTrayIconCopy and dispose those clones,
    /// not this field.
    /// </summary>
    private static WinFormsIcon? _trayIcon;
    private static ImageSource? _windowIcon;
    private static ImageSource? _logoImage;

    /// <summary>タスクトレイ用の元アイコン（読み取り専用）。複製は CreateTrayIconCopy を使用する。</summary>
    public static WinFormsIcon TrayIcon => _trayIcon ??= LoadTrayIcon();

    /// <summary>タスクトレイへ渡す独立したアイコンインスタンス（破棄時は呼び出し側で Dispose）。</summary>
    public static WinFormsIcon CreateTrayIconCopy() => (WinFormsIcon)TrayIcon.Clone();

    /// <summary>Window.Icon 用。HICON から生成した BitmapSource をキャッシュ。</summary>
    public static ImageSource WindowIcon => _windowIcon ??= LoadWindowIcon();

    public static ImageSource LogoImage => _logoImage ??= LoadLogoImage();

    private static WinFormsIcon LoadTrayIcon()
    {
        // The stream is disposed when the method returns, after the Icon has been constructed from
        // it.
        using var stream = TryOpenResourceStream(IconPackUri);
        return stream is not null
            ? new WinFormsIcon(stream)
            : LoadTrayIconFromDisk();
    }

    private static WinFormsIcon LoadTrayIconFromDisk()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Doppel.ico");
        // Last fallback is SystemIcons.Application, so a missing icon file never makes this throw.
        return File.Exists(path) ? new WinFormsIcon(path) : SystemIcons.Application;
    }

    private static ImageSource LoadWindowIcon()
    {
        // Works on a disposable copy so the cached tray icon is left untouched. Int32Rect.Empty
        // takes the whole icon.
        using var handle = CreateTrayIconCopy();
        return Imaging.CreateBitmapSourceFromHIcon(handle.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    }

    private static ImageSource LoadLogoImage()
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(LogoPackUri, UriKind.Absolute);
        // OnLoad decodes the image fully at EndInit. Freeze then makes it immutable and usable
        // from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static Stream? TryOpenResourceStream(string packUri)
    {
        try
        {
            // A missing resource returns null or throws. Both cases become null, and the caller
            // then falls back to disk.
            var info = System.Windows.Application.GetResourceStream(new Uri(packUri, UriKind.Absolute));
            return info?.Stream;
        }
        catch
        {
            return null;
        }
    }
}

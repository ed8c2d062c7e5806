/*
 * Holds the build-time branding switches. IsClosedBeta is a compile-time constant that picks the
 * display strings and turns off developer features and workspace navigation.
 */
using System.Reflection;

namespace Doppel;

/// <summary>
/// 実行中アプリのブランディング情報。
/// Closed Beta のビルドフラグで切替。
/// </summary>
internal static class AppBranding
{
    /// <summary>
    /// Because this is a const, every IsClosedBeta ternary below is resolved at compile time.
    /// </summary>
    public const bool IsClosedBeta = true;

    public const string ProductName = "Doppel";
    public const string Tagline = "仮想デスクトップを2次元に";
    public const string PhaseLabel = "Closed Beta";

    /// <summary>
    /// Major.minor.build of the executing assembly, or "0.1.0" when the assembly has no version.
    /// </summary>
    public static string VersionLabel =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";

    public static string FullProductName =>
        IsClosedBeta ? $"{ProductName} (Closed Beta)" : ProductName;

    public static string SettingsWindowTitle =>
        IsClosedBeta ? $"{ProductName} — 設定 (Closed Beta)" : $"{ProductName} — 設定";

    public static string TrayTooltip =>
        IsClosedBeta ? $"{ProductName} — 仮想デスクトップを2次元に [Closed Beta]" : $"{ProductName} — 仮想デスクトップを2次元に";

    // 開発者向け UI は Closed Beta では無効。
    public static bool ShowDeveloperFeatures => !IsClosedBeta;

    /// <summary>
    /// ワークスペース切り替え機能。Closed Beta では無効。
    /// </summary>
    public static bool SupportsWorkspaceNavigation => !IsClosedBeta;
}

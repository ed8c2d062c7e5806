using System.Text.Json;
using System.Text.Json.Serialization;

namespace Doppel.Navigation;

/// <summary>
/// アプリ設定（切替方式・レイアウト・入力方式・ショートカット）を JSON で永続化する。
/// Enums are written as their names.
/// </summary>
internal sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Blank shortcut texts make DesktopNavigationService use its built-in defaults.</summary>
    private static readonly AppSettingsFile Defaults = new(
        DesktopSwitchMode.Standard,
        NavigationLayoutMode.Map2D,
        WorkspaceOrientation.Horizontal,
        false,
        null,
        null);

    public AppSettingsStore()
    {
        FilePath = AppDataDirectory.GetFilePath("settings.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// A missing or damaged file (bad JSON, an unknown enum name, the literal null) gives the
    /// defaults; properties absent from an older file take their type's default.
    /// </summary>
    public AppSettingsFile Load()
    {
        if (!File.Exists(FilePath))
            return Defaults;

        try
        {
            return JsonSerializer.Deserialize<AppSettingsFile>(File.ReadAllText(FilePath), JsonOptions) ?? Defaults;
        }
        catch
        {
            return Defaults;
        }
    }

    public void Save(AppSettingsFile settings)
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public sealed record AppSettingsFile(
        DesktopSwitchMode SwitchMode,
        NavigationLayoutMode NavigationLayout,
        WorkspaceOrientation WorkspaceOrientation,
        bool UseLowLevelKeyboardHook,
        string? NavigationModifiers,
        string? XmbShortcut);
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Doppel.Navigation;

/// <summary>
/// 2D マップ上のデスクトップ座標を JSON で永続化する。
/// </summary>
internal sealed class NavigationMapStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public NavigationMapStore()
    {
        FilePath = AppDataDirectory.GetFilePath("navigation-map.json");
    }

    public string FilePath { get; }

    // Set when the file is there but cannot be read or parsed, so the next save keeps it aside.
    private bool _unreadable;

    /// <summary>
    /// A missing, unreadable or damaged file, or the JSON literal null, reads as an empty map. An
    /// unreadable or damaged file is kept as navigation-map.json.bad by the next save.
    /// </summary>
    public MapFile LoadOrEmpty()
    {
        if (!File.Exists(FilePath))
            return new MapFile([]);

        try
        {
            var file = JsonSerializer.Deserialize<MapFile>(File.ReadAllText(FilePath), JsonOptions);
            return file?.Desktops is null ? new MapFile([]) : file;
        }
        catch
        {
            _unreadable = true;
            return new MapFile([]);
        }
    }

    public void Save(IReadOnlyList<DesktopEntry> desktops)
    {
        if (_unreadable && File.Exists(FilePath))
            File.Copy(FilePath, FilePath + ".bad", overwrite: true);
        _unreadable = false;
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new MapFile([.. desktops]), JsonOptions));
    }

    public sealed record DesktopEntry(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("x")] int X,
        [property: JsonPropertyName("y")] int Y);

    public sealed record MapFile(
        [property: JsonPropertyName("desktops")] List<DesktopEntry> Desktops);
}

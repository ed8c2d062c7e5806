namespace Doppel;

/// <summary>
/// Files live in %LOCALAPPDATA%\Doppel (on Linux $XDG_DATA_HOME/Doppel). The folder is created on
/// first use.
/// </summary>
internal static class AppDataDirectory
{
    public static string GetFilePath(string fileName)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Doppel");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, fileName);
    }
}

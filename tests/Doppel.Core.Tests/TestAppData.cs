using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Doppel.Core.Tests;

/// <summary>
/// Points the local application data folder ($XDG_DATA_HOME on Linux) at a temporary folder for
/// the whole run, so the stores and the log never touch the user's files.
/// </summary>
internal static class TestAppData
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), $"doppel-core-tests-{Guid.NewGuid():N}");

    /// <summary>The folder must exist: GetFolderPath gives an empty path for a missing one.</summary>
    [ModuleInitializer]
    internal static void Redirect()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    /// <summary>Empties the Doppel folder, so each test starts without saved files.</summary>
    public static void Clear()
    {
        var folder = Path.Combine(Root, "Doppel");
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
    }
}

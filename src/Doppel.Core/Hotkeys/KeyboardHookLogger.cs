using Doppel.Logging;

namespace Doppel.Hotkeys;

/// <summary>
/// Hook diagnostics go to the file log and, when UiSink is set, to the settings window's log.
/// UiSink may be called on the hook's thread, so the sink marshals on its own.
/// </summary>
internal static class KeyboardHookLogger
{
    public static Action<string>? UiSink { get; set; }

    public static void Info(string message)
    {
        AppFileLogger.Info(message, "KeyHook");
        UiSink?.Invoke($"キーフック: {message}");
    }
}

namespace Doppel.Logging;

/// <summary>
/// Appends lines to %LOCALAPPDATA%\Doppel\doppel.log from any thread. A failed write is dropped, so
/// logging never throws into the caller.
/// </summary>
public static class AppFileLogger
{
    private static readonly object Gate = new();
    private static string? _logFilePath;

    public static string LogFilePath => _logFilePath ??= AppDataDirectory.GetFilePath("doppel.log");

    public static void Info(string message, string category) => Write("INFO", category, message);

    public static void Warn(string message, string category) => Write("WARN", category, message);

    public static void Error(Exception exception, string message, string category) =>
        Write("ERROR", category, $"{message}{Environment.NewLine}{exception}");

    private static void Write(string level, string category, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}{Environment.NewLine}";
        try
        {
            lock (Gate)
                File.AppendAllText(LogFilePath, line);
        }
        catch
        {
            // ログ書き込みの失敗で本処理を止めない。
        }
    }
}

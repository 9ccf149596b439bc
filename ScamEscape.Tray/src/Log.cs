using ScamEscape.Core;

namespace ScamEscape.Tray;

/// <summary>
/// The tray's log: timed lines appended to tray.log in the user's ScamEscape folder. Logging never
/// throws, so a full disk or a locked file can't stop an escape.
/// </summary>
internal static class Log
{
    private static readonly Lock Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);

    private static void Write(string level, string message)
    {
        try
        {
            using (Gate.EnterScope())
            {
                Directory.CreateDirectory(AppPaths.UserDataDir);
                File.AppendAllText(Path.Combine(AppPaths.UserDataDir, "tray.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Nothing to do: the log is for the family's helper, never a reason to fail.
        }
    }
}

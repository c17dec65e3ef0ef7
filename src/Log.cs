/*
 * Appends timestamped, level-tagged lines to desk.log in the logs folder under the settings data
 * folder. Info, Error and Crash differ only in the tag and how much of the exception they write.
 * Write swallows every failure, so logging never throws to its callers.
 */
namespace EmailDesk;

using System.Text.Json;

public static class Log
{
    public static string Dir => Path.Combine(Settings.Dir, "logs");
    public static string FilePath => Path.Combine(Dir, "desk.log");
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO ", message);
    public static void Error(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string where = "") =>
        Write("ERROR", $"{where}: {ex.GetType().Name}: {ex.Message}");
    /// <summary>Writes the whole exception, stack included.</summary>
    public static void Crash(Exception ex, string where) => Write("CRASH", $"{where}: {ex}");

    private static void Write(string level, string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var info = new FileInfo(FilePath);
                // Once the log passes 1 MiB it becomes desk.old.log, replacing any earlier one, so
                // at most two log files exist.
                if (info.Exists && info.Length > 1_048_576)
                    File.Move(FilePath, Path.Combine(Dir, "desk.old.log"), true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}\r\n");
            }
            catch (Exception) { }
        }
    }
}

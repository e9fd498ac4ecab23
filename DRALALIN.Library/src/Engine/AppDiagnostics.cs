/*
 * Appends time-stamped, source-tagged exception reports to a daily log in the diagnostics
 * directory, swallowing any failure so writing diagnostics never throws.
 */
namespace DRALALIN.Engine;

public static class AppDiagnostics
{
    private static readonly object Gate = new();
    public static void Write(string source, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DiagnosticsDirectory);
            var file = Path.Combine(AppPaths.DiagnosticsDirectory, $"dralalin-{RuntimeClock.LocalNow.LocalDateTime:yyyyMMdd}.log");
            var text = $"[{RuntimeClock.LocalNow:O}] [{source}] {exception}\r\n\r\n";
            // The lock keeps concurrent writers in this process from interleaving entries.
            lock (Gate) File.AppendAllText(file, text);
        }
        catch { }
    }

    public static void Write(string source, string message) =>
        Write(source, new InvalidOperationException(message));
}

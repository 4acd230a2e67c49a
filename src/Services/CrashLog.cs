using System.IO;

namespace SheetExplorer.Services;

/// <summary>
/// The application log in the per-user data folder, which every local store also uses.
/// Exceptions are written at Error level and messages at Info level; both are skipped when
/// Level is below that. Safe to call from any thread, and it never throws.
/// </summary>
public static class CrashLog
{
    private static readonly object Gate = new();

    public static string FolderPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SheetExplorer");

    public static string FilePath { get; } = Path.Combine(FolderPath, "SheetExplorer.log");

    public static LogLevel Level { get; set; } = LogLevel.Verbose;

    public static void Write(string message) => Append(LogLevel.Info, message);

    public static void Write(Exception ex) => Append(LogLevel.Error, ex.ToString());

    private static void Append(LogLevel level, string text)
    {
        if (Level < level)
            return;

        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(FolderPath);
                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the caller down.
        }
    }
}

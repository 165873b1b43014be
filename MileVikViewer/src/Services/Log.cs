using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace MileVik.Viewer.Services;

/// <summary>
///     The viewer ships without a console, so failures are written to daily log files in the data directory. Writes
///     are serialised because they can come from more than one thread.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _directory;

    /// <summary>
    /// Must run before anything logs; until then Write silently drops messages. Cleanup failures
    /// are ignored.
    /// </summary>
    public static void Init(string dataDirectory)
    {
        _directory = Path.Combine(dataDirectory, "logs");

        try
        {
            Directory.CreateDirectory(_directory);
            // Logs older than two weeks are dropped.
            foreach (string file in Directory.GetFiles(_directory, "viewer-*.log").Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14)))
            {
                File.Delete(file);
            }
        }
        catch (IOException)
        {
        }
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        if (_directory is null)
        {
            return;
        }

        try
        {
            // Timestamps are local time, and the file name uses the local date, so one file per
            // local day.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{(ex is null ? "" : " :: " + ex)}{Environment.NewLine}";
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(_directory, $"viewer-{DateTime.Now:yyyyMMdd}.log"), line);
            }
        }
        catch (IOException)
        {
        }
    }
}

/*
 * Appends timestamped lines to one log file in the logs folder, with writes serialized by a single
 * lock; once the file passes 4 MB it is moved to a ".1" copy, replacing any older one, before the
 * next line is written, and write failures are swallowed.
 */
using System;
using System.IO;

namespace SeldaRia.Core.Util;

public static class Log
{
    private static readonly object Lock = new();
    private static string? _path;

    public static void Info(string area, string message) => Write("INFO", area, message);
    public static void Warn(string area, string message) => Write("WARN", area, message);
    public static void Error(string area, string message, Exception? e = null) =>
        Write("ERROR", area, e == null ? message : $"{message}: {e}");

    private static void Write(string level, string area, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{area}] {message}";
        try
        {
            lock (Lock)
            {
                // Resolved on the first write, which also creates the logs folder.
                _path ??= Path.Combine(AppPaths.Logs, "seldaria.log");
                var file = new FileInfo(_path);
                if (file.Exists && file.Length > 4 * 1024 * 1024) { File.Move(_path, _path + ".1", true); }
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }
        catch { /* a log line that cannot be written is not worth crashing for */ }
    }
}

/*
 * Resolves the app's folders under the per-user local application data directory, creating each
 * one on every access so callers can write to the returned path at once, and turns arbitrary names
 * into usable, non-colliding file paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeldaRia.Core.Util;

public static class AppPaths
{
    private static string? _root;
    public static string Root
    {
        // Created lazily on first read; assigning Root redirects every later Sub call and the
        // folders built on it.
        get => _root ??= Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaRia"));
        set => _root = Ensure(value);
    }
    public static string Sub(string name) => Ensure(Path.Combine(Root, name));
    public static string Offline => Sub("Offline");
    public static string Cache => Sub("Cache");
    public static string Logs => Sub("Logs");
    public static string PublicDownloads => Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SeldaRia"));

    private static string Ensure(string dir) { Directory.CreateDirectory(dir); return dir; }

    public static string UniquePath(string folder, string name)
    {
        var safe = SafeName(name);
        var path = Path.Combine(folder, safe);
        var stem = Path.GetFileNameWithoutExtension(safe);
        var ext = Path.GetExtension(safe);
        // Tries "a.txt", then "a (1).txt", "a (2).txt" and so on, until neither a file nor a
        // folder has that name.
        for (var n = 1; File.Exists(path) || Directory.Exists(path); n++)
        {
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
        }
        return path;
    }

    public static string SafeName(string name)
    {
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        // Control and reserved characters become '-', then whitespace and trailing dots are
        // stripped, so " ..." ends up empty and falls back to "download".
        var cleaned = new string(name.Select(c => invalid.Contains(c) || c < 32 ? '-' : c).ToArray()).Trim().TrimEnd('.');
        return cleaned.Length == 0 ? "download" : cleaned;
    }
}

using System.IO.Compression;
using System.Text;

namespace SeldaRia.Tests.Viewer;

/// <summary>Small files the viewer tests make for themselves.</summary>
internal static class Files
{
    public static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "seldaria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string name, byte[] data)
    {
        var path = Path.Combine(Dir(), name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>A zip of text parts, as an Office or EPUB package is.</summary>
    public static string Zip(string name, params (string Path, string Text)[] parts)
    {
        var path = Path.Combine(Dir(), name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (part, text) in parts)
        {
            using var stream = zip.CreateEntry(part).Open();
            stream.Write(Encoding.UTF8.GetBytes(text));
        }
        return path;
    }
}

using System.IO;

namespace SeldaRia.Core.Transfers;

/// <summary>What's to be uploaded: a file on disk.</summary>
public sealed record UploadSource(string Path, string Name, long Size, string Mime)
{
    public static UploadSource FromFile(string path)
    {
        var info = new FileInfo(path);
        // The size is taken once, here; FileInfo.Length throws if the file doesn't exist.
        return new UploadSource(info.FullName, info.Name, info.Length, MimeTypes.For(info.Name));
    }
}

using System.IO.Compression;
using System.Xml;

namespace SeldaRia.Viewer;

/// <summary>
/// An Office Open XML, OpenDocument or EPUB package: its parts by path, and the relationships
/// between them. With a folder given, the parts are also unpacked there, where the reader's
/// pictures and chapters are served from.
/// </summary>
public sealed class OfficeZip
{
    private readonly Dictionary<string, byte[]> _parts = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _dir;

    public OfficeZip(string zipPath, string? extractDir)
    {
        _dir = extractDir;
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.EndsWith('/')) continue;
                using var stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var name = entry.FullName.Replace('\\', '/').TrimStart('/');
                _parts[name] = buffer.ToArray();
                if (extractDir is null) continue;
                var target = Path.Combine(extractDir, ArchiveReader.SafeRelative(name));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, _parts[name]);
            }
        }
        catch (InvalidDataException e)
        {
            throw new OfficeException("This file isn't a valid package: " + e.Message);
        }
    }

    /// <summary>The part's bytes, or null when the package has no such part.</summary>
    public byte[]? Bytes(string part) => _parts.GetValueOrDefault(part.TrimStart('/'));

    /// <summary>The unpacked file of a part, or null when nothing was unpacked or there is no such part.</summary>
    public string? FilePath(string part) =>
        _dir is not null && _parts.ContainsKey(part.TrimStart('/')) ? Path.Combine(_dir, ArchiveReader.SafeRelative(part)) : null;

    /// <summary>
    /// The relationships of a part, by id: targets resolved to full part paths, or left as they
    /// are for external ones.
    /// </summary>
    public Dictionary<string, (string Target, bool External)> Rels(string part)
    {
        var rels = new Dictionary<string, (string Target, bool External)>();
        var dir = part.Contains('/') ? part[..part.LastIndexOf('/')] : "";
        var name = part[(part.LastIndexOf('/') + 1)..];
        if (Bytes((dir.Length > 0 ? dir + "/" : "") + "_rels/" + name + ".rels") is not { } xml) return rels;
        OfficeXml.Pull(xml, (r, ev) =>
        {
            if (ev != XmlNodeType.Element || r.LocalName != "Relationship") return;
            if (OfficeXml.Attr(r, "Id") is not { } id || OfficeXml.Attr(r, "Target") is not { } target) return;
            var external = OfficeXml.Attr(r, "TargetMode") == "External";
            rels[id] = (external ? target : Resolve(dir, Uri.UnescapeDataString(target)), external);
        });
        return rels;
    }

    /// <summary>A relative reference resolved against a folder of the package; "/x" starts at the root.</summary>
    public static string Resolve(string baseDir, string href)
    {
        var path = href.Split('#')[0];
        var parts = path.StartsWith('/') ? new List<string>() : baseDir.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (segment != ".") parts.Add(segment);
        }
        return string.Join('/', parts);
    }
}

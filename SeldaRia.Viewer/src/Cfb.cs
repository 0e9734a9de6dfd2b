using OpenMcdf;

namespace SeldaRia.Viewer;

/// <summary>
/// A Compound File (legacy .doc, .xls, .ppt and Outlook .msg), read whole through OpenMcdf: its
/// storages and streams as a tree, streams by "storage/stream" path.
/// </summary>
public sealed class Cfb
{
    private static readonly byte[] Magic = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>A storage (Type 1) with children, or a stream (Type 2) with data.</summary>
    public sealed class Entry
    {
        public string Name { get; init; } = "";
        public int Type { get; init; }
        public IEnumerable<Entry> Children { get; init; } = [];
        internal byte[]? Data { get; init; }
    }

    public Entry Root { get; }

    public Cfb(byte[] data)
    {
        try
        {
            using var root = RootStorage.Open(new MemoryStream(data, false));
            Root = Load(root, "Root Entry");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or ArgumentException)
        {
            throw new OfficeException("This file isn't a valid compound document: " + e.Message);
        }
    }

    public static bool IsCfb(byte[] data) => data.AsSpan().StartsWith(Magic);

    /// <summary>A stream's bytes by its path from the root, or null when there is none.</summary>
    public byte[]? Read(string path)
    {
        var entry = Root;
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            entry = entry.Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return null;
        }
        return entry.Data;
    }

    private static Entry Load(Storage storage, string name)
    {
        var children = new List<Entry>();
        foreach (var info in storage.EnumerateEntries())
        {
            if (info.Type == EntryType.Storage)
            {
                children.Add(Load(storage.OpenStorage(info.Name), info.Name));
                continue;
            }
            using var stream = storage.OpenStream(info.Name);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            children.Add(new Entry { Name = info.Name, Type = 2, Data = buffer.ToArray() });
        }
        return new Entry { Name = name, Type = 1, Children = children };
    }
}

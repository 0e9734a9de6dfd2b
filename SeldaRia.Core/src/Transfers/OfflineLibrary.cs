using System.Collections.ObjectModel;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Transfers;

/// Downloaded shares kept on this device.
///
/// • saved to a private directory of its own, deleted only on request,
/// • an index beside the files, read once on launch, so a corrupted index
///   cannot bring the app down.
public sealed class OfflineLibrary
{
    public ObservableCollection<Entry> Entries { get; } = [];

    readonly string _dir;
    readonly string _index;

    // One saved download; entries with the same `Id` replace each other.
    public sealed record Entry
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public long Size { get; init; }
        public string Mime { get; init; } = "";
        public DateTimeOffset SavedAt { get; init; }
        public string FileName { get; init; }
        public string ShareToken { get; init; }
        public string SharedBy { get; init; }
        public string Quality { get; init; }
    }

    public OfflineLibrary(string dir = null)
    {
        // A null argument falls back to `AppPaths.Offline`; the directory is created before the
        // index path is used.
        _dir = dir ?? AppPaths.Offline;
        Directory.CreateDirectory(_dir);

        _index = Path.Combine(_dir, "index.json");
        try
        {
            // Only entries whose file survived are worth showing —
            // a deletion that reached the file but not the index would
            // otherwise list something that isn't there.
            var loaded = ApiJson.Decode<List<Entry>>(File.ReadAllText(_index))
                         .Where(e => File.Exists(PathOf(e)));
            // Entries are added in file order, which `Add` keeps newest first.
            foreach (var e in loaded) Entries.Add(e);
        }
        catch { /* nothing saved yet, or unreadable */ }
    }

    public string PathOf(Entry entry) => Path.Combine(_dir, entry.FileName);

    /// The path a download is written to before `Add` records it.
    public string NewFile(string name)
    {
        var ext = Format.Extension(name);
        // The extension is capped at 10 characters; a random name means two downloads with the
        // same name never collide.
        if (ext.Length > 10) ext = ext[..10];
        return Path.Combine(_dir, Guid.NewGuid().ToString("N") + (ext.Length > 0 ? "." + ext : ""));
    }

    public void Add(Entry entry)
    {
        UiThread.Run(() =>
        {
            // Any earlier entries with the same `Id` are removed, and the new one goes to the
            // front.
            foreach (var old in Entries.Where(e => e.Id == entry.Id).ToList())
                Entries.Remove(old);
            Entries.Insert(0, entry);
            Save();
        });
    }

    public void Delete(Entry entry)
    {
        UiThread.Run(() =>
        {
            // The file is deleted before the entry is removed; a failed delete is ignored and the
            // entry is still removed from the index.
            try { File.Delete(PathOf(entry)); } catch { }
            foreach (var e in Entries.Where(e => e.Id == entry.Id).ToList()) Entries.Remove(e);
            Save();
        });
    }

    public void DeleteAll()
    {
        UiThread.Run(() =>
        {
            foreach (var e in Entries.ToList())
                try { File.Delete(PathOf(e)); } catch { }
            // Every entry is cleared, even those whose file could not be deleted.
            Entries.Clear();
            Save();
        });
    }

    public long TotalBytes => Entries.Sum(e => e.Size);

    // Save immediately. Every mutation goes through here, so a kill between
    // a download finishing and the next mutation cannot lose the entry.
    void Save()
    {
        // A failed write is ignored, so the on-disk index can lag behind `Entries` until the next
        // successful save.
        try { File.WriteAllText(_index, ApiJson.Encode(Entries.ToList())); }
        catch { }
    }
}

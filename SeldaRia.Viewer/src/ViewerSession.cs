using SeldaRia.Core.Media;
using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

/// <summary>
/// The files one viewer (and the viewers nested in it) downloads and unpacks: a folder of its own
/// under the app's cache, removed when the session is disposed.
/// </summary>
public sealed class ViewerSession : IDisposable
{
    private readonly string _root = Path.Combine(AppPaths.Cache, "viewer", Guid.NewGuid().ToString("N")[..12]);

    /// <summary>Where an item's whole file is kept; the item's own name, so its extension stays.</summary>
    public string PathFor(ViewerItem item) => Path.Combine(_root, "files", AppPaths.SafeName(item.Id), AppPaths.SafeName(item.Name));

    /// <summary>A folder, created now, for what a pane unpacks from an item (archive entries, attachments).</summary>
    public string Scratch(string itemId, string purpose) =>
        Directory.CreateDirectory(Path.Combine(_root, "scratch", AppPaths.SafeName(itemId), purpose)).FullName;

    public void Dispose()
    {
        try { if (Directory.Exists(_root)) Directory.Delete(_root, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("viewer", "cache cleanup: " + e.Message); }
    }
}

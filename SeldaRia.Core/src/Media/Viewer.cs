using SeldaRia.Core.Util;

namespace SeldaRia.Core.Media;

/// <summary>
/// One thing the viewer can show.
/// </summary>
/// <param name="ResolveUrl">
/// Turns the item into something the <c>VideoView</c> can play. Called again
/// on navigation, so a viewer can hand back a different source each time —
/// a status page, an error, a refreshed token, not merely a different URL.
/// </param>
// A plain class, not a record: `ResolveUrl` is a delegate, and record equality
// compares those by reference — so two equal items built from separate lambda
// instances would never compare equal.
public sealed class ViewerItem
{
    public ViewerItem(
        string id,
        string name,
        string? mime,
        long size,
        Func<CancellationToken, Task<string>> resolveUrl)
    {
        Id = id;
        Name = name;
        Mime = mime;
        Size = size;
        ResolveUrl = resolveUrl;
    }

    public string Id { get; }

    public string Name { get; }

    public string? Mime { get; }

    public long Size { get; }

    public Func<CancellationToken, Task<string>> ResolveUrl { get; }

    /// <summary>
    /// Derived from Name rather than Mime, so a renamed file changes how it routes even when its
    /// mime type stays the same.
    /// </summary>
    public string Ext => Format.Extension(Name);

    /// <summary>
    /// A file already on disk — a decrypted vault entry, a preview mirror. The
    /// source is a browser-reachable <c>file:</c> URI, which <c>libvlc</c>
    /// opens directly.
    /// </summary>
    public static ViewerItem Local(
        string path, string? id = null, string? name = null, string? mime = null)
    {
        // FileInfo does not touch the disk until a member is read, so a missing path still builds
        // an item; Exists is checked once, here.
        var info = new FileInfo(path);

        // The default id is the raw path, so two Local items for the same path compare as the same
        // item unless the caller passes an id.
        return new ViewerItem(
            id: id ?? $"local:{path}",
            name: name ?? info.Name,
            mime: mime,
            size: info.Exists ? info.Length : 0,
            resolveUrl: _ => Task.FromResult(new Uri(info.FullName).AbsoluteUri));
    }
}

/// <summary>
/// Built from signals rather than a boolean so the embedder's knob can grow
/// without breaking anyone. Each option the web viewer's interop wired is
/// gated on a signal being present, not opted into.
/// </summary>
/// <param name="AllowsExport">
/// Whether to offer download at all. The interop exposes this as two flags,
/// <c>hideExternal</c> and <c>hideDevice</c> — but their effect is a single
/// gate with a single dead branch, so one boolean carries it honestly here.
/// </param>
public sealed record ViewerOptions
{
    /// <summary>
    /// Defaults to true, so export stays offered unless the embedder turns it off explicitly; the
    /// handlers below can still be null.
    /// </summary>
    public bool AllowsExport { get; init; } = true;
    public Action? OnDownload { get; init; }
    public Action<ViewerItem>? OnDownloadItem { get; init; }
}

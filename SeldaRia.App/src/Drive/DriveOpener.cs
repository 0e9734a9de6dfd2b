using SeldaRia.Core.Api;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.Player;
using SeldaRia.Viewer;
using System.IO;

namespace SeldaRia.App.Drive;

/// Row/tile/gallery activation, opening the in-process fast-path viewer per
/// the media↔else convention (like-type neighbours only).
public static class DriveOpener
{
    /// Open one file immediately from the supplied listing snapshot. Metadata
    /// is already local; media source resolution happens when playback starts.
    public static void Open(Node node, IReadOnlyList<Node> view,
        Action<Node> download)
    {
        var api = AppModel.Shared.Api;
        // Neighbours come from the caller's listing snapshot with folders dropped; nothing is
        // fetched here.
        var files = view.Where(n => !n.IsFolder).ToList();
        if (ViewerSupport.IsMedia(node.Name, node.Mime))
        {
            // Blocked files are left out of browsing, except the activated one itself.
            var media = files.Where(n => ViewerSupport.IsMedia(n.Name, n.Mime)
                && (!n.Blocked || n.Id == node.Id)).ToList();
            // If the activated node isn't in the snapshot, it opens alone rather than at a wrong
            // index.
            if (media.All(n => n.Id != node.Id))
            {
                media = [node];
            }

            // Subtitle candidates come from every file in the listing, whatever the blocked flag.
            var subtitles = files.Where(n =>
                    ViewerSupport.SubtitleExtensions.Contains(Format.Extension(n.Name)))
                .ToList();
            var items = media.Select(m => MediaItemFor(api, m, subtitles)).ToList();
            // FindIndex gives -1 only when the node is missing, which the fallback above rules
            // out; Max keeps the start index valid anyway.
            var start = Math.Max(0, media.FindIndex(n => n.Id == node.Id));
            PlayerWindow.Open(items, start, new PlayerOptions { AutoplayNext = Account.Prefs.AutoplayNext, RememberPosition = Account.Prefs.RememberPosition });
            return;
        }

        var others = files.Where(n =>
                !ViewerSupport.IsMedia(n.Name, n.Mime) && (!n.Blocked || n.Id == node.Id))
            .ToList();
        if (others.All(n => n.Id != node.Id))
        {
            others = [node];
        }

        var otherItems = others.Select(n => ViewerItemFor(api, n)).ToList();
        ViewerWindow.Open(otherItems[Math.Max(0, others.FindIndex(n => n.Id == node.Id))],
            otherItems,
            new ViewerOptions
            {
                OnDownload = () => download(node),
                OnDownloadItem = shown => download(others.FirstOrDefault(n => n.Id == shown.Id) ?? node)
            });
    }

    /// Media descriptor: a lazily fetched playback URL (current signed-in
    /// session), optional cover, and the "same filename, other extension ⇒
    /// subtitle" rule against the cached listing.
    public static MediaItem MediaItemFor(ApiClient api,
        Node node, IReadOnlyList<Node> subtitles)
    {
        var stem = Path.GetFileNameWithoutExtension(node.Name);
        var tracks = subtitles.Where(s =>
                {
                    var subStem = Path.GetFileNameWithoutExtension(s.Name);
                    // Matching ignores case. With stem "movie", "Movie.srt" and "movie.en.srt"
                    // match, but "movies.srt" does not, because of the dot.
                    return subStem.Equals(stem, StringComparison.OrdinalIgnoreCase)
                        || subStem.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase);
                })
            .Select(s => new SubtitleSource(s.Id, s.Name,
                async ct => (await api.FileUrlAsync(s.Id, ct: ct)).Url))
            .ToList();
        return new MediaItem(node.Id, node.Name, node.Mime, api.Resolve(node.CoverUrl),
            async ct =>
            {
                var url = (await api.FileUrlAsync(node.Id, ct: ct)).Url;
                // A link on the API host is fetched with the session, as Transfers fetches it.
                return new PlaybackStart(url)
                {
                    Headers = api.IsApiHost(url) && api.Token is { } token
                        ? new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }
                        : new Dictionary<string, string>(),
                };
            })
        {
            Subtitles = tracks,
            Duration = node.Media?.DurationS
        };
    }

    /// Non-media item: a lazily fetched file URL from the backend.
    public static ViewerItem ViewerItemFor(ApiClient api, Node node)
    {
        return new ViewerItem(node.Id, node.Name, node.Mime, node.Size,
            async ct => (await api.FileUrlAsync(node.Id, ct: ct)).Url);
    }
}

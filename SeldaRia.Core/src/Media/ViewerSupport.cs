using SeldaRia.Core.Util;

namespace SeldaRia.Core.Media;

/// <summary>
/// Media formats for the viewer path, kept in step with the real viewer's
/// list so <see cref="SeldaRia.Core.Models.FileEntry.Opens"/> and the richer
/// viewer agree — only browser audio formats (mp3/m4a/wav/ogg) fall through
/// to the rich viewer, which is the point.
/// </summary>
public static class ViewerSupport
{
    /// <summary>
    /// Every entry in the video group must also appear in the IsVideo switch, or that extension
    /// plays as audio.
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new()
    {
        // Video.
        "mp4", "m4v", "mov", "mkv", "webm", "avi", "wmv", "flv", "ts",
        "m2ts", "mts", "mpg", "mpeg", "3gp", "ogv", "vob", "rm", "rmvb",
        "asf", "f4v",
        // Audio.
        "mp3", "m4a", "aac", "flac", "wav", "ogg", "oga", "opus", "wma",
        "aif", "aiff", "alac", "ape", "mka", "ac3", "dts", "amr",
    };

    /// <summary>
    /// Extensions that are externally-fetched subtitle tracks — excluded from
    /// media matching so a `.vtt`/`.srt` never shows the play badge or routes
    /// to the viewer, mirroring the web viewer's <c>SUBTITLE_EXT.test()</c>
    /// check in <c>marks-public.ts</c>.
    /// </summary>
    public static readonly HashSet<string> SubtitleExtensions = new()
    {
        "srt", "vtt", "ass", "ssa", "sub",
    };

    /// <summary>
    /// Whether the name-or-mime is a media item — a match implies the viewer
    /// path. A subtitle track is never media, even if its mime suggests
    /// otherwise.
    /// </summary>
    public static bool IsMedia(string name, string? mime)
    {
        string ext = Format.Extension(name);

        // Checked before the mime type, so "subs.srt" served as video/mp4 is still not media.
        if (SubtitleExtensions.Contains(ext))
        {
            return false;
        }

        // A null mime becomes an empty string and matches neither prefix, which leaves the
        // extension as the only signal.
        string type = mime ?? "";
        // StartsWith(string) here is culture-sensitive and case-sensitive, so "Video/mp4" does not
        // match and falls through to the extension check.
        if (type.StartsWith("video/") || type.StartsWith("audio/"))
        {
            return true;
        }

        return MediaExtensions.Contains(ext);
    }

    /// <summary>
    /// Whether the name-or-mime is video. The real viewer keeps its native
    /// full-window viewer for video — only audio and other-media types go
    /// through the rich <see cref="MediaViewerWindow"/> — so the Files screen
    /// routes on this rather than <see cref="IsMedia"/>.
    /// </summary>
    public static bool IsVideo(string name, string? mime)
    {
        bool isMedia = IsMedia(name, mime);
        if (!isMedia)
        {
            // isMedia is false on this path, so this always returns false.
            return isMedia;
        }

        // A video/ mime wins over the extension, so "clip.mp3" sent as video/mp4 counts as video.
        if ((mime ?? "").StartsWith("video/"))
        {
            return true;
        }

        // Audio extensions such as mka, and items admitted only by an audio/ mime, end up at false
        // here.
        return Format.Extension(name) switch
        {
            "mp4" or "m4v" or "mov" or "mkv" or "webm" or "avi" or "wmv" or "flv"
                or "ts" or "m2ts" or "mts" or "mpg" or "mpeg" or "3gp" or "ogv"
                or "vob" or "rm" or "rmvb" or "asf" or "f4v" => true,
            _ => false,
        };
    }
}

using System.Text.Json.Serialization;

namespace SeldaRia.Core.Api;

/// <summary>A stream rendition (mirrors <c>PlayVariant</c>).</summary>
public sealed record PlayVariant
{
    [JsonPropertyName("height")] public int Height { get; init; }
    [JsonPropertyName("bandwidth")] public long Bandwidth { get; init; }
    [JsonPropertyName("url")] public string? Url { get; init; }
    /// <summary>
    /// A locked rendition still deserializes with its height and bandwidth, so pickers can list it
    /// next to the playable ones.
    /// </summary>
    [JsonPropertyName("locked")] public bool Locked { get; init; }
}

/// <summary>The signed-in viewer's playback entitlement (mirrors <c>PlayQuality</c>).</summary>
public sealed record PlayQuality
{
    /// <summary>
    /// When the server omits the field, the limit stays at 480 rather than dropping to 0.
    /// </summary>
    [JsonPropertyName("max_free")] public int MaxFree { get; init; } = 480;
    [JsonPropertyName("viewer_premium")] public bool ViewerPremium { get; init; }
}

/// <summary>
/// A quick-qualify outcome (mirrors <c>/api/qualify</c>) — <c>cached</c> | <c>enqueued</c> |
/// <c>unqualifiable</c>.
/// </summary>
public sealed record QualifyResponse(
    [property: JsonPropertyName("outcome")] string Outcome);

/// <summary>
/// The opaque unlock token (mirrors <c>shares/unlock.js</c>) — appended to an item's links so
/// streaming bypasses the password prompt. <c>expires_in</c> is <c>null</c> for a persistent
/// unlock (a remembered-password grant).
/// </summary>
public sealed record ShareUnlock(
    [property: JsonPropertyName("unlock_token")] string UnlockToken,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn);

/// <summary>
/// The persisted-node view a folder-save (<c>/shares/save</c>) or file-save (<c>/files/copy</c>)
/// returns — just enough for the caller to navigate into / add the copy (mirrors <c>saveResp</c>).
/// </summary>
public sealed record SaveResponse
{
    /// <summary>The root node created for a folder save (empty for a file copy).</summary>
    [JsonPropertyName("node")] public Node Node { get; init; } = new();

    /// <summary>Files written.</summary>
    [JsonPropertyName("files")] public int Files { get; init; }

    /// <summary>Bytes copied (a per-file copy only).</summary>
    [JsonPropertyName("bytes")] public long Bytes { get; init; }
}

/// <summary>
/// The takedown bot's ticket envelope — a 201 carries <c>ticket</c> (mirrors what
/// <c>postReport</c> reads). Only a ticket request gets one; account deletion is instant.
/// </summary>
public sealed record ReportCreated(
    [property: JsonPropertyName("ticket")] string? Ticket);

/// <summary>The wire <c>reason</c> a takedown report is filed under.</summary>
public static class ReportReasons
{
    /// <summary>The wire string for a report reason.</summary>
    public static string Raw(this ReportReason r) => r switch
    {
        ReportReason.Copyright => "copyright",
        ReportReason.ChildSafety => "child_safety",
        ReportReason.Sexual => "sexual",
        ReportReason.Violence => "violence",
        ReportReason.Privacy => "privacy",
        ReportReason.Spam => "spam",
        _ => "other",
    };

    /// <summary>A human label for the shared report sheet.</summary>
    public static string Label(this ReportReason r) => r switch
    {
        ReportReason.Copyright => "Copyright infringement",
        ReportReason.ChildSafety => "Child safety",
        ReportReason.Sexual => "Sexual content",
        ReportReason.Violence => "Violence or abuse",
        ReportReason.Privacy => "Privacy violation",
        ReportReason.Spam => "Spam or scam",
        _ => "Something else",
    };

    /// <summary>The reasons in the order the shared report sheet offers them.</summary>
    public static readonly ReportReason[] All = Enum.GetValues<ReportReason>();
}

/// <summary>Classifying a file by icon — used by the UI and the preview gates.</summary>
public static class FileCategories
{
    /// <summary>A row's icon category.</summary>
    public static FileCategory Of(IFileItem item) => Of(item.Name, item.Mime, item.IsFolder);

    /// <summary>A row's icon category from the raw fields.</summary>
    public static FileCategory Of(string name, string? mime = null, bool isFolder = false)
    {
        // Folders short-circuit before name or MIME are read, so a folder never takes a file
        // category.
        if (isFolder) return FileCategory.Folder;
        // A null MIME becomes empty here, so the classification then rests on the extension alone
        // and never throws on the string checks.
        var m = mime ?? "";
        var ext = Util.Format.Extension(name);
        if (m.StartsWith("video/")) return FileCategory.Video;
        if (m.StartsWith("image/")) return FileCategory.Image;
        if (m.StartsWith("audio/")) return FileCategory.Audio;
        // Archive extensions are checked before the document tests, so a "zip" whose MIME mentions
        // "document" or "sheet" is still an Archive. Only the media MIME prefixes above win over
        // the extension.
        if (ArchiveExt.Contains(ext)) return FileCategory.Archive;
        // Contains matches loosely on purpose of the checks below: any MIME naming pdf, document,
        // sheet or presentation anywhere counts, e.g. "application/vnd.ms-excel.sheet" is a
        // Document.
        if (m.StartsWith("text/") || m.Contains("pdf") || m.Contains("document") || m.Contains("sheet")
            || m.Contains("presentation") || DocumentExt.Contains(ext))
            return FileCategory.Document;
        return FileCategory.Other;
    }

    /// <summary>Whether a category opens in the media viewer.</summary>
    public static bool IsPlayable(this FileCategory c) =>
        c is FileCategory.Video or FileCategory.Image or FileCategory.Audio;

    /// <summary>
    /// Both sets compare ordinally and case-sensitively, so an extension only matches if it arrives
    /// in lower case, e.g. "ZIP" falls through.
    /// </summary>
    private static readonly HashSet<string> ArchiveExt = ["zip", "rar", "7z", "tar", "gz", "bz2", "xz"];
    private static readonly HashSet<string> DocumentExt =
        ["pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "md", "rtf", "csv"];
}

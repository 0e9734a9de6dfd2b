using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

/// <summary>The kind a file should be viewed as.</summary>
public static class ViewerKinds
{
    /// <summary>The kinds offered when the person chooses to open a file as something else.</summary>
    public static readonly ViewerKind[] OpenAsChoices =
    [
        ViewerKind.Text, ViewerKind.Hex, ViewerKind.Image, ViewerKind.Pdf, ViewerKind.Markdown,
        ViewerKind.Json, ViewerKind.Xml, ViewerKind.Yaml, ViewerKind.Csv, ViewerKind.Html,
        ViewerKind.Archive, ViewerKind.Office, ViewerKind.Epub, ViewerKind.Font, ViewerKind.Model,
        ViewerKind.Sqlite, ViewerKind.Email, ViewerKind.Subtitle, ViewerKind.Certificate
    ];

    /// <summary>User-facing kind names — never exception messages or class names.</summary>
    public static string Title(this ViewerKind k) => k switch
    {
        ViewerKind.Image => "Image",
        ViewerKind.Svg => "SVG Image",
        ViewerKind.Pdf => "PDF Document",
        ViewerKind.Text => "Text",
        ViewerKind.Markdown => "Markdown",
        ViewerKind.Json => "JSON",
        ViewerKind.Plist => "Property List",
        ViewerKind.Xml => "XML",
        ViewerKind.Yaml => "YAML",
        ViewerKind.Csv => "Spreadsheet Data",
        ViewerKind.Office => "Document",
        ViewerKind.Rtf => "Rich Text",
        ViewerKind.Archive => "Archive",
        ViewerKind.Epub => "E-book",
        ViewerKind.Font => "Font",
        ViewerKind.Model => "3D Model",
        ViewerKind.Sqlite => "SQLite Database",
        ViewerKind.Html => "Web Page",
        ViewerKind.Email => "Email Message",
        ViewerKind.Subtitle => "Subtitles",
        ViewerKind.Certificate => "Certificate",
        ViewerKind.Hex => "Binary File",
        ViewerKind.Video => "Video",
        ViewerKind.Audio => "Audio",
        _ => k.ToString()
    };

    /// <summary>The Segoe MDL2 glyph for a kind — what a document or a save panel must have without a file on disk to hand the shell.</summary>
    public static string Glyph(this ViewerKind k) => k switch
    {
        ViewerKind.Image or ViewerKind.Svg => "\uEB9F",
        ViewerKind.Pdf => "\uEA90",
        ViewerKind.Text => "\uE8A5",
        ViewerKind.Markdown => "\uE8D2",
        ViewerKind.Json or ViewerKind.Xml or ViewerKind.Yaml or ViewerKind.Html => "\uE943",
        ViewerKind.Plist => "\uE8FD",
        ViewerKind.Csv or ViewerKind.Sqlite => "\uE80A",
        ViewerKind.Office or ViewerKind.Rtf => "\uE8A5",
        ViewerKind.Archive => "\uE7B8",
        ViewerKind.Epub => "\uE82D",
        ViewerKind.Font => "\uE8D2",
        ViewerKind.Model => "\uF158",
        ViewerKind.Email => "\uE715",
        ViewerKind.Subtitle => "\uE7F0",
        ViewerKind.Certificate => "\uEB95",
        ViewerKind.Video => "\uE714",
        ViewerKind.Audio => "\uE8D6",
        _ => "\uE9F9"
    };

    /// <summary>The tile tint a kind paints its glyph in, as packed RGB: a bright tone and a dark one.</summary>
    public static (uint Mid, uint Dim) Tint(this ViewerKind k) => k switch
    {
        ViewerKind.Image or ViewerKind.Svg => (0xC084FC, 0x2E1065),
        ViewerKind.Pdf => (0xFF6B6B, 0x4A0D0D),
        ViewerKind.Archive => (0xF472B6, 0x4A0D2B),
        ViewerKind.Text or ViewerKind.Markdown or ViewerKind.Json or ViewerKind.Plist or ViewerKind.Xml or ViewerKind.Yaml or ViewerKind.Html => (0x38BDF8, 0x082F49),
        ViewerKind.Csv or ViewerKind.Sqlite => (0x34D399, 0x022C22),
        ViewerKind.Office or ViewerKind.Rtf or ViewerKind.Epub or ViewerKind.Email => (0x60A5FA, 0x0C1E47),
        ViewerKind.Font => (0xFBBF24, 0x451A03),
        ViewerKind.Model => (0xA78BFA, 0x1E1B4B),
        ViewerKind.Subtitle or ViewerKind.Certificate => (0xF0ABFC, 0x3B0764),
        ViewerKind.Video => (0xFF7A18, 0x3A0A00),
        ViewerKind.Audio => (0x34D399, 0x022C22),
        _ => (0x9CA3AF, 0x1F2937),
    };

    /// <summary>True for the kinds that play rather than render — used where a playable item must never wait on a file being staged.</summary>
    public static bool IsMedia(this ViewerKind k) => k is ViewerKind.Video or ViewerKind.Audio;

    /// <summary>The modes that are worth offering for a kind, in the order the toolbar shows them.</summary>
    public static ViewerMode[] Modes(this ViewerKind k) => k switch
    {
        ViewerKind.Hex => [ViewerMode.Hex],
        ViewerKind.Text => [ViewerMode.Primary, ViewerMode.Hex],
        ViewerKind.Svg or ViewerKind.Markdown or ViewerKind.Json or ViewerKind.Xml or ViewerKind.Yaml
            or ViewerKind.Csv or ViewerKind.Rtf or ViewerKind.Html or ViewerKind.Email or ViewerKind.Subtitle or ViewerKind.Certificate
            => [ViewerMode.Primary, ViewerMode.Source, ViewerMode.Hex],
        _ => [ViewerMode.Primary, ViewerMode.Hex]
    };

    /// <summary>What a mode means for a kind — the same control on Markdown and on a certificate is not the same question.</summary>
    public static string Label(this ViewerKind k, ViewerMode mode) => mode switch
    {
        ViewerMode.Source => k is ViewerKind.Csv or ViewerKind.Subtitle ? "Text" : "Source",
        ViewerMode.Hex => "Hex",
        _ => k switch
        {
            ViewerKind.Svg or ViewerKind.Markdown or ViewerKind.Html => "Rendered",
            ViewerKind.Json or ViewerKind.Plist or ViewerKind.Xml or ViewerKind.Yaml => "Tree",
            ViewerKind.Csv or ViewerKind.Subtitle => "Table",
            ViewerKind.Image => "Image",
            ViewerKind.Text => "Text",
            ViewerKind.Pdf or ViewerKind.Office or ViewerKind.Rtf => "Document",
            ViewerKind.Archive => "Contents",
            ViewerKind.Epub => "Book",
            ViewerKind.Font => "Font",
            ViewerKind.Model => "Model",
            ViewerKind.Sqlite => "Database",
            ViewerKind.Email => "Message",
            ViewerKind.Certificate => "Details",
            _ => "Preview"
        }
    };

    /// <summary>True when the extension is a camera RAW format.</summary>
    public static bool IsRawPhoto(string ext) => RawExts.Contains(ext);

    /// <summary>The kind the name or the MIME type names; Hex when neither does, so the bytes are never hidden from the person.</summary>
    public static ViewerKind For(string name, string? mime = null)
    {
        var lower = name.ToLowerInvariant();
        var dot = lower.LastIndexOf('.');
        var ext = dot >= 0 ? lower[(dot + 1)..] : "";
        var m = (mime ?? "").ToLowerInvariant();

        // Double extensions are checked before ext, which would see only gz, xz, bz2 or zst.
        if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tar.xz") || lower.EndsWith(".tar.bz2") || lower.EndsWith(".tar.zst"))
            return ViewerKind.Archive;
        if (ext is "svg" or "svgz" || m == "image/svg+xml")
            return ViewerKind.Svg;
        // Images come before the switch and the tables below, so an image extension always wins
        // over any MIME.
        if (ImageExts.Contains(ext) || RawExts.Contains(ext))
            return ViewerKind.Image;
        // .ts is TypeScript or MPEG transport stream; a text MIME says TypeScript, the rest plays.
        if (ext == "ts" && (m.StartsWith("text/") || m.Contains("typescript")))
            return ViewerKind.Text;
        // A .ts without a text MIME falls through to Video here, since "ts" is not in VideoExts.
        if (VideoExts.Contains(ext) || ext == "ts")
            return ViewerKind.Video;
        if (AudioExts.Contains(ext))
            return ViewerKind.Audio;

        // Named extensions are matched before the MIME, so a wrong server MIME never overrides a
        // known extension.
        switch (ext)
        {
            // An AI file is a PDF underneath.
            case "pdf" or "ai": return ViewerKind.Pdf;
            case "md" or "mdx" or "rmd" or "markdown" or "mdown" or "mkd" or "mkdn": return ViewerKind.Markdown;
            case "json" or "geojson" or "jsonc" or "jsonl" or "ndjson" or "har" or "ipynb" or "webmanifest" or "topojson" or "json5": return ViewerKind.Json;
            case "yaml" or "yml": return ViewerKind.Yaml;
            case "plist" or "stringsdict" or "entitlements" or "mobileprovision": return ViewerKind.Plist;
            case "xml" or "rss" or "atom" or "opml" or "xslt" or "xaml" or "xib" or "storyboard"
                or "csproj" or "fsproj" or "vcxproj" or "props" or "targets" or "nuspec" or "pom" or "wsdl" or "xsd" or "xsl"
                or "gpx" or "kml" or "resx" or "manifest" or "appxmanifest": return ViewerKind.Xml;
            case "csv" or "tsv" or "tab" or "psv": return ViewerKind.Csv;
            case "rtf": return ViewerKind.Rtf;
            case "epub": return ViewerKind.Epub;
            case "html" or "htm" or "xhtml" or "mhtml" or "mht" or "shtml": return ViewerKind.Html;
            case "eml" or "msg" or "mbox" or "emlx": return ViewerKind.Email;
        }

        // Order matters for shared extensions: "key" and "pub" are in both OfficeExts and
        // CertExts, and Office is tested first, so they never reach Certificate.
        if (OfficeExts.Contains(ext))
            return ViewerKind.Office;
        if (ArchiveExts.Contains(ext))
            return ViewerKind.Archive;
        if (FontExts.Contains(ext))
            return ViewerKind.Font;
        if (ModelExts.Contains(ext))
            return ViewerKind.Model;
        if (SqliteExts.Contains(ext))
            return ViewerKind.Sqlite;
        if (SubtitleExts.Contains(ext))
            return ViewerKind.Subtitle;
        if (CertExts.Contains(ext))
            return ViewerKind.Certificate;

        // Any name a syntax highlighter knows is Text, ahead of every MIME-based rule.
        if (SyntaxLanguages.Detect(name) is not null)
            return ViewerKind.Text;

        if (m.StartsWith("image/"))
            return ViewerKind.Image;
        if (m.StartsWith("video/"))
            return ViewerKind.Video;
        if (m.StartsWith("audio/"))
            return ViewerKind.Audio;
        if (m == "application/pdf")
            return ViewerKind.Pdf;
        // The broad Contains tests run in this order, so a MIME that holds both "json" and "xml"
        // is JSON, and one holding "xml" is XML before the text/ test.
        if (m.Contains("json"))
            return ViewerKind.Json;
        if (m.Contains("yaml"))
            return ViewerKind.Yaml;
        if (m.Contains("xml"))
            return ViewerKind.Xml;
        if (m == "text/html")
            return ViewerKind.Html;
        if (m == "text/csv")
            return ViewerKind.Csv;
        if (m == "text/markdown")
            return ViewerKind.Markdown;
        if (m.StartsWith("text/") || m == "application/javascript")
            return ViewerKind.Text;
        if (m is "application/zip" or "application/x-7z-compressed" or "application/vnd.rar" || m.Contains("gzip") || m.Contains("x-tar"))
            return ViewerKind.Archive;
        if (m.Contains("font"))
            return ViewerKind.Font;
        if (m.Contains("officedocument") || m.Contains("msword") || m.Contains("ms-excel") || m.Contains("ms-powerpoint") || m.Contains("opendocument"))
            return ViewerKind.Office;
        if (m.Contains("sqlite"))
            return ViewerKind.Sqlite;
        if (m == "message/rfc822")
            return ViewerKind.Email;
        if (m == "application/epub+zip")
            return ViewerKind.Epub;
        if (m.StartsWith("model/"))
            return ViewerKind.Model;
        if (m.Contains("x509") || m.Contains("pkcs") || m.Contains("pem-file"))
            return ViewerKind.Certificate;

        // Extensionless files that are text in practice.
        if (ext.Length == 0 && lower is "readme" or "notice" or "license" or "licence" or "authors" or "copying" or "changelog" or "todo" or "contributing")
            return ViewerKind.Text;
        // Hex is the fallback, so For never returns a kind that hides the bytes.
        return ViewerKind.Hex;
    }

    /// <summary>Sharpens the name's kind with what the leading bytes say, where the bytes are worth more than the name.</summary>
    public static ViewerKind Refine(ViewerKind byName, FileSignature? sig, string name)
    {
        // No signature, or one that agrees with the name, keeps the name's kind.
        if (sig?.Kind is not { } bySig || bySig == byName)
            return byName;

        var ext = Format.Extension(name);

        if (sig.IsTextGuess)
            // A text guess is not evidence; it never downgrades a named kind and only lifts Hex.
            return byName == ViewerKind.Hex ? bySig : byName;

        // A ZIP says nothing about what is inside it; a name that already says which zip container it is wins.
        if (sig.IsZip && (byName is ViewerKind.Office or ViewerKind.Archive or ViewerKind.Epub or ViewerKind.Font or ViewerKind.Model))
            return byName;
        // Precedence makes this (Ext == "cfb" && Office) or Email, so an Email name is kept
        // against any signature that reaches here, not just a CFB one.
        if (sig.Ext == "cfb" && byName is ViewerKind.Office or ViewerKind.Email)
            return byName;
        // A certificate signature only overrides a text or hex name.
        if (bySig == ViewerKind.Certificate && byName is not (ViewerKind.Text or ViewerKind.Hex))
            return byName;

        // A .db is not always a database.
        if (byName == ViewerKind.Sqlite && bySig != ViewerKind.Sqlite && ext == "db")
            return bySig;
        // The name is kept when both agree on a family, since the name already carries the
        // subtype.
        if (byName == ViewerKind.Image && bySig == ViewerKind.Image)
            return byName;
        if (byName == ViewerKind.Font && bySig == ViewerKind.Font)
            return byName;
        // Any other disagreement trusts the bytes.
        return bySig;
    }

    static readonly HashSet<string> ImageExts = new()
    {
        "png", "jpg", "jpeg", "jpe", "jfif", "gif", "heic", "heif", "heics", "avif", "webp", "jxl",
        "tif", "tiff", "bmp", "dib", "ico", "icns", "cur", "tga", "psd", "exr", "hdr", "jp2", "j2k",
        "pbm", "pgm", "ppm", "pnm", "apng", "dds", "wdp", "jxr", "hdp"
    };

    static readonly HashSet<string> RawExts = new()
    {
        "cr2", "cr3", "crw", "nef", "nrw", "arw", "srf", "sr2", "dng", "raf", "orf", "rw2", "pef",
        "srw", "3fr", "erf", "kdc", "mos", "mrw", "x3f", "iiq", "rwl", "raw"
    };

    static readonly HashSet<string> OfficeExts = new()
    {
        "doc", "docx", "docm", "dot", "dotx", "dotm", "xls", "xlsx", "xlsm", "xlsb", "xlt", "xltx",
        "ppt", "pptx", "pptm", "pps", "ppsx", "pot", "potx", "pages", "numbers", "key", "odt",
        "ods", "odp", "ott", "ots", "otp", "vsdx", "vsd", "wpd", "wps", "pub", "one"
    };

    static readonly HashSet<string> ArchiveExts = new()
    {
        // .jar .apk .ipa .nupkg .vsix are zips under another name.
        "zip", "tar", "tgz", "gz", "gzip", "xz", "txz", "bz2", "tbz", "tbz2", "7z", "rar", "lz", "lzma", "zst",
        "jar", "apk", "aab", "ipa", "cbz", "cbr", "cb7", "war", "ear", "aar", "nupkg", "whl", "xpi",
        "crx", "vsix", "msix", "appx", "appxbundle", "msixbundle", "sketch", "cab"
    };

    static readonly HashSet<string> FontExts = new() { "ttf", "otf", "ttc", "otc", "woff", "woff2", "dfont", "fon", "fnt" };

    static readonly HashSet<string> ModelExts = new() { "gltf", "glb", "obj", "stl", "ply", "3ds", "dae", "fbx", "3mf", "usdz" };

    /// <summary>
    /// "db" is in this set, which is why Refine treats a .db name as weak evidence.
    /// </summary>
    static readonly HashSet<string> SqliteExts = new() { "sqlite", "sqlite3", "db", "db3", "s3db", "sqlitedb", "sdb" };

    static readonly HashSet<string> SubtitleExts = new() { "srt", "vtt", "webvtt", "ass", "ssa", "sbv", "sub", "lrc" };

    static readonly HashSet<string> CertExts = new() { "cer", "crt", "pem", "der", "key", "pub", "csr", "p7b", "p7c", "p12", "pfx", "spc" };

    static readonly HashSet<string> VideoExts = new()
    {
        "mp4", "m4v", "mov", "mkv", "webm", "avi", "wmv", "flv", "mpg", "mpeg", "m2ts", "mts", "3gp",
        "ogv", "vob", "rmvb", "rm", "asf", "f4v"
    };

    static readonly HashSet<string> AudioExts = new()
    {
        "mp3", "m4a", "aac", "wav", "flac", "ogg", "oga", "opus", "wma", "aiff", "aif", "alac", "mka", "caf",
        "mid", "midi", "amr", "ape", "ac3", "dts"
    };
}

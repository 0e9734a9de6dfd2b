/*
 * Identifies a file's type from its leading bytes and returns a record with a display name, the
 * viewer kind to open it with and a typical extension, or null. Detect copies at most the first
 * 4096 bytes, then tests binary signatures in a fixed order where the first match wins, so a
 * specific check must stay above any broader one sharing its prefix. If none matches, the first
 * 1024 bytes are treated as text unless they hold a NUL without a UTF-16 byte-order mark. The
 * decoded text is then matched by its leading markers, ending in a plain-text result flagged with
 * IsTextGuess.
 */
namespace SeldaRia.Viewer;

/// <summary>
/// Magic-byte based file type sniffing.
/// </summary>
public sealed record FileSignature(string Name, ViewerKind? Kind, string Ext, bool IsTextGuess = false)
{
    /// <summary>
    /// True for the plain archive and the three ZIP-based container extensions Detect can report;
    /// the values must match its Ext strings, so renaming an extension there changes this test.
    /// </summary>
    public bool IsZip => Ext is "zip" or "docx" or "odt" or "epub";

    public static FileSignature? Detect(ReadOnlySpan<byte> data)
    {
        // Empty input yields null rather than a plain-text guess.
        if (data.Length == 0) return null;
        // Copies at most 4096 bytes, so every offset test below, and the STL and ZIP name
        // searches, see only that window.
        var b = data[..Math.Min(data.Length, 4096)].ToArray();

        // Compares each char of s, cast to a byte, against b from offset, so only ASCII markers
        // can match; a window shorter than offset plus length returns false instead of throwing.
        bool Has(string s, int offset = 0)
        {
            if (b.Length < offset + s.Length) return false;
            for (int i = 0; i < s.Length; i++)
                if (b[offset + i] != (byte)s[i]) return false;
            return true;
        }
        // Same bounds-checked test for raw byte arrays, used where a signature holds non-ASCII
        // bytes.
        bool B(ReadOnlySpan<byte> bytes, int offset = 0) =>
            b.Length >= offset + bytes.Length && b.AsSpan(offset, bytes.Length).SequenceEqual(bytes);

        // Images
        if (B(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return new("PNG image", ViewerKind.Image, "png");
        if (B(new byte[] { 0xFF, 0xD8, 0xFF })) return new("JPEG image", ViewerKind.Image, "jpg");
        if (Has("GIF87a") || Has("GIF89a")) return new("GIF image", ViewerKind.Image, "gif");
        // WebP, WAV and AVI all start with the RIFF tag and differ only in the form type at offset
        // 8; a RIFF file with any other form type falls through to later checks.
        if (Has("RIFF") && Has("WEBP", 8)) return new("WebP image", ViewerKind.Image, "webp");
        if (Has("RIFF") && Has("WAVE", 8)) return new("WAV audio", ViewerKind.Audio, "wav");
        if (Has("RIFF") && Has("AVI ", 8)) return new("AVI video", ViewerKind.Video, "avi");
        if (B(new byte[] { 0x49, 0x49, 0x2A, 0x00 }) || B(new byte[] { 0x4D, 0x4D, 0x00, 0x2A })) return new("TIFF image (or camera RAW)", ViewerKind.Image, "tiff");
        // Besides the two-letter tag, requires a window over 14 bytes and zero bytes at offset 6,
        // the reserved header field, so text starting with those letters is not taken as a bitmap.
        if (Has("BM") && b.Length > 14 && B(new byte[] { 0x00, 0x00 }, 6)) return new("BMP image", ViewerKind.Image, "bmp");
        // Bytes 4 and 5 are the little-endian image count; requiring a nonzero low byte and a zero
        // high byte accepts only counts from 1 to 255.
        if (B(new byte[] { 0x00, 0x00, 0x01, 0x00 }) && b.Length > 6 && b[4] > 0 && b[5] == 0) return new("Windows icon", ViewerKind.Image, "ico");
        if (B(new byte[] { 0x00, 0x00, 0x02, 0x00 }) && b.Length > 6 && b[4] > 0 && b[5] == 0) return new("Windows cursor", ViewerKind.Image, "cur");
        if (Has("8BPS")) return new("Photoshop document", ViewerKind.Image, "psd");
        if (B(new byte[] { 0x76, 0x2F, 0x31, 0x01 })) return new("OpenEXR image", ViewerKind.Image, "exr");
        if (B(new byte[] { 0xFF, 0x0A }) || B(new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x4A, 0x58, 0x4C, 0x20 })) return new("JPEG XL image", ViewerKind.Image, "jxl");
        if (B(new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20 })) return new("JPEG 2000 image", ViewerKind.Image, "jp2");
        if (B(new byte[] { 0x49, 0x49, 0xBC })) return new("JPEG XR image", ViewerKind.Image, "jxr");
        if (Has("DDS ")) return new("DirectDraw surface", ViewerKind.Image, "dds");
        if (Has("icns")) return new("Apple icon", ViewerKind.Image, "icns");

        // ISO BMFF family (HEIF, AVIF, CR3, MP4, QuickTime)
        if (Has("ftyp", 4) && b.Length >= 12)
        {
            // In the ISO base media family, offset 4 holds the ftyp box tag and offsets 8 to 11
            // the major brand as four ASCII characters, trailing spaces included.
            var brand = System.Text.Encoding.ASCII.GetString(b, 8, 4);
            // Any brand not listed falls to MPEG-4 video, so once the ftyp tag is seen this branch
            // always returns and no later check runs.
            return brand switch
            {
                "heic" or "heix" or "mif1" or "msf1" or "heim" or "heis" or "hevc" or "hevx" => new("HEIF image", ViewerKind.Image, "heic"),
                "avif" or "avis" => new("AVIF image", ViewerKind.Image, "avif"),
                "crx " => new("Canon CR3 RAW", ViewerKind.Image, "cr3"),
                "qt  " => new("QuickTime movie", ViewerKind.Video, "mov"),
                "M4A " or "M4B " => new("MPEG-4 audio", ViewerKind.Audio, "m4a"),
                _ => new("MPEG-4 video", ViewerKind.Video, "mp4"),
            };
        }

        // PDF
        if (Has("%PDF")) return new("PDF document", ViewerKind.Pdf, "pdf");

        // SQLite
        if (Has("SQLite format 3\0")) return new("SQLite database", ViewerKind.Sqlite, "sqlite");

        // Archives
        if (Has("PK\x03\x04") || Has("PK\x05\x06"))
        {
            // ZIP local headers store entry names uncompressed, so the first 2000 bytes are read
            // as ASCII and searched for telltale names; non-ASCII bytes become question marks and
            // do not disturb the matches.
            var zipHead = System.Text.Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 2000));
            // An EPUB's first entry is named mimetype and stored uncompressed, so its name and
            // media type appear run together.
            if (zipHead.Contains("mimetypeapplication/epub+zip")) return new("EPUB e-book", ViewerKind.Epub, "epub");
            // Any of these names marks Office Open XML; the result is reported as docx even for
            // spreadsheets or presentations.
            if (zipHead.Contains("[Content_Types].xml") || zipHead.Contains("word/") || zipHead.Contains("xl/") || zipHead.Contains("ppt/")) return new("Office Open XML document", ViewerKind.Office, "docx");
            if (zipHead.Contains("mimetypeapplication/vnd.oasis")) return new("OpenDocument file", ViewerKind.Office, "odt");
            // Any other ZIP, including an empty archive that starts with the
            // end-of-central-directory record, is reported as a plain archive.
            return new("ZIP archive", ViewerKind.Archive, "zip");
        }
        if (B(new byte[] { 0x1F, 0x8B })) return new("Gzip-compressed data", ViewerKind.Archive, "gz");
        if (B(new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 })) return new("XZ-compressed data", ViewerKind.Archive, "xz");
        // The fourth byte must be an ASCII digit from 1 to 9, the block size, so text that merely
        // starts with those three letters is not misread.
        if (Has("BZh") && b.Length > 3 && b[3] >= 0x31 && b[3] <= 0x39) return new("Bzip2-compressed data", ViewerKind.Archive, "bz2");
        if (B(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C })) return new("7-Zip archive", ViewerKind.Archive, "7z");
        if (Has("Rar!")) return new("RAR archive", ViewerKind.Archive, "rar");
        if (Has("MSCF")) return new("Cabinet archive", ViewerKind.Archive, "cab");
        if (B(new byte[] { 0x28, 0xB5, 0x2F, 0xFD })) return new("Zstandard-compressed data", ViewerKind.Archive, "zst");
        if (Has("LZIP")) return new("Lzip-compressed data", ViewerKind.Archive, "lz");
        // The tar magic sits at offset 257; a 300-byte window passes the length test and has bytes
        // 257 to 261 compared, while a window of 262 bytes or fewer never matches.
        if (b.Length > 262 && Has("ustar", 257)) return new("TAR archive", ViewerKind.Archive, "tar");

        // Office (legacy CFB)
        if (B(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })) return new("Microsoft Office (legacy) document", ViewerKind.Office, "cfb");

        // RTF
        if (Has("{\\rtf")) return new("Rich Text document", ViewerKind.Rtf, "rtf");

        // Binary plist
        if (Has("bplist00")) return new("Binary property list", ViewerKind.Plist, "plist");

        // Fonts
        if (Has("wOFF")) return new("WOFF font", ViewerKind.Font, "woff");
        if (Has("wOF2")) return new("WOFF2 font", ViewerKind.Font, "woff2");
        if (Has("OTTO")) return new("OpenType font", ViewerKind.Font, "otf");
        if (B(new byte[] { 0x00, 0x01, 0x00, 0x00, 0x00 })) return new("TrueType font", ViewerKind.Font, "ttf");
        if (Has("ttcf")) return new("TrueType font collection", ViewerKind.Font, "ttc");

        // Audio
        if (Has("ID3") || B(new byte[] { 0xFF, 0xFB }) || B(new byte[] { 0xFF, 0xF3 })) return new("MP3 audio", ViewerKind.Audio, "mp3");
        if (Has("fLaC")) return new("FLAC audio", ViewerKind.Audio, "flac");
        if (Has("OggS")) return new("Ogg media", ViewerKind.Audio, "ogg");

        // Multimedia
        if (B(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 })) return new("Matroska / WebM video", ViewerKind.Video, "mkv");
        if (B(new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 })) return new("Windows Media file", ViewerKind.Video, "wmv");
        if (Has("FORM") && Has("AIFF", 8)) return new("AIFF audio", ViewerKind.Audio, "aiff");

        // Executables
        if (B(new byte[] { 0x7F, 0x45, 0x4C, 0x46 })) return new("ELF executable", null, null);
        // Covers the 64-bit and 32-bit little-endian Mach-O headers. Results in this group with a
        // null Kind name the type without choosing a viewer.
        if (B(new byte[] { 0xCF, 0xFA, 0xED, 0xFE }) || B(new byte[] { 0xCE, 0xFA, 0xED, 0xFE })) return new("Mach-O executable", null, null);
        // Fat Mach-O files and Java class files share this magic. In a fat binary bytes 4 to 7 are
        // a big-endian architecture count, while in a class file bytes 6 and 7 are the major
        // version; a byte 7 below 0x14 picks the fat binary, so a count of 2 gives fat and a class
        // version of 52 gives Java.
        if (B(new byte[] { 0xCA, 0xFE, 0xBA, 0xBE })) return b.Length > 7 && b[7] < 0x14 ? new("Universal (fat) Mach-O binary", null, null) : new("Java class file", null, "class");
        if (Has("MZ")) return new("Windows executable (PE)", null, "exe");
        if (B(new byte[] { 0x00, 0x61, 0x73, 0x6D })) return new("WebAssembly module", null, "wasm");
        if (Has("dex\n")) return new("Android DEX bytecode", null, "dex");
        if (Has("glTF")) return new("glTF binary model", ViewerKind.Model, "glb");
        if (Has("PAR1")) return new("Apache Parquet data", null, "parquet");
        if (Has("ARROW1")) return new("Apache Arrow data", null, "arrow");

        // STL model (ASCII variant starts with "solid ")
        if (Has("solid ") && b.AsSpan().IndexOf("facet"u8) > 0) return new("STL model (text)", ViewerKind.Model, "stl", IsTextGuess: true);

        // Text-based (PEM/ASCII, fallback)
        if (Has("-----BEGIN ")) return new("PEM certificate or key", ViewerKind.Certificate, "pem");
        // 0x30 0x82 opens an ASN.1 SEQUENCE with a two-byte length; the byte at offset 4 must open
        // a nested SEQUENCE, as a certificate's signed body does.
        if (B(new byte[] { 0x30, 0x82 }) && b.Length > 8 && b[4] == 0x30) return new("DER-encoded certificate (ASN.1)", ViewerKind.Certificate, "cer");

        // Last-resort textual check: NUL bytes without a UTF-16 BOM → binary, return null
        var head = b.AsSpan(0, Math.Min(b.Length, 1024));
        // Looks for NUL only in the first 1024 bytes; NUL without a UTF-16 byte-order mark means
        // binary, so unknown binary data yields null, while UTF-16 text, full of NULs for ASCII
        // characters, continues.
        if (head.IndexOf((byte)0x00) >= 0 && !B(new byte[] { 0xFF, 0xFE }) && !B(new byte[] { 0xFE, 0xFF })) return null;

        // Decode (handle BOMs)
        string decoded;
        // Skips the two-byte mark and masks the end to an even length so no half code unit is
        // decoded; a 1023-byte head decodes bytes 2 to 1021, giving 510 characters.
        if (B(new byte[] { 0xFF, 0xFE })) decoded = System.Text.Encoding.Unicode.GetString(head[2..(head.Length & ~1)]);
        else if (B(new byte[] { 0xFE, 0xFF })) decoded = System.Text.Encoding.BigEndianUnicode.GetString(head[2..(head.Length & ~1)]);
        else decoded = System.Text.Encoding.UTF8.GetString(head);
        // UTF-8 decoding keeps a leading byte-order mark as U+FEFF, so it is stripped here; the
        // trim also drops leading whitespace, so files beginning with blank lines still match the
        // prefix tests.
        decoded = decoded.TrimStart('\uFEFF').Trim();
        // Tag tests use this lower-cased copy so case does not matter; the later prefix tests use
        // decoded and are case-sensitive, apart from Message-ID.
        var lower = decoded.ToLowerInvariant();

        // Inside an XML prolog the root type is found by substring search over the head in the
        // order SVG, plist, XHTML, so an XHTML page containing an svg element is reported as SVG.
        if (lower.StartsWith("<?xml"))
        {
            if (lower.Contains("<svg")) return new("SVG image", ViewerKind.Svg, "svg", IsTextGuess: true);
            if (lower.Contains("<!doctype plist") || lower.Contains("<plist")) return new("XML property list", ViewerKind.Plist, "plist", IsTextGuess: true);
            if (lower.Contains("<html")) return new("XHTML document", ViewerKind.Html, "html", IsTextGuess: true);
            return new("XML document", ViewerKind.Xml, "xml", IsTextGuess: true);
        }
        if (lower.StartsWith("<svg")) return new("SVG image", ViewerKind.Svg, "svg", IsTextGuess: true);
        if (lower.StartsWith("<!doctype html") || lower.StartsWith("<html")) return new("HTML document", ViewerKind.Html, "html", IsTextGuess: true);
        // Tested before JSON because the section header also starts with a bracket.
        if (decoded.StartsWith("[Script Info]")) return new("ASS subtitles", ViewerKind.Subtitle, "ass", IsTextGuess: true);
        // Only the first character is tested, so any text starting with a brace or bracket counts
        // as JSON.
        if (decoded.StartsWith('{') || decoded.StartsWith('[')) return new("JSON data", ViewerKind.Json, "json", IsTextGuess: true);
        if (decoded.StartsWith("WEBVTT")) return new("WebVTT subtitles", ViewerKind.Subtitle, "vtt", IsTextGuess: true);
        // Needs a cue number line followed by a timestamp with a comma before the milliseconds,
        // such as 1, a line break, then 00:00:01,000 -->, anchored at the start of the trimmed
        // text.
        if (System.Text.RegularExpressions.Regex.IsMatch(decoded, @"^\d+\s*\r?\n\d\d:\d\d:\d\d,\d\d\d --> "))
            return new("SubRip subtitles", ViewerKind.Subtitle, "srt", IsTextGuess: true);
        // Any of these common header names at the very start, or any header beginning with X-,
        // marks an email message.
        if (decoded.StartsWith("From: ") || decoded.StartsWith("Return-Path:") || decoded.StartsWith("Received:") ||
            decoded.StartsWith("MIME-Version:") || decoded.StartsWith("Delivered-To:") || decoded.StartsWith("Message-ID:", StringComparison.OrdinalIgnoreCase) || decoded.StartsWith("X-"))
            return new("Email message", ViewerKind.Email, "eml", IsTextGuess: true);
        // A shebang line marks a script, reported with the sh extension whatever interpreter it
        // names.
        if (decoded.StartsWith("#!")) return new("Script", ViewerKind.Text, "sh", IsTextGuess: true);
        if (decoded.StartsWith("# ") || decoded.StartsWith("## ")) return new("Markdown text", ViewerKind.Markdown, "md", IsTextGuess: true);
        // Runs before the YAML test, so text starting with three dashes and a space is a diff even
        // when it contains a colon and space.
        if (decoded.StartsWith("diff --git") || decoded.StartsWith("--- ")) return new("Patch / diff", ViewerKind.Text, "diff", IsTextGuess: true);
        // Text starting with three dashes not followed by a space, such as --- then a line break
        // then name: x, reaches here and is YAML once a colon and space occur anywhere in the
        // head.
        if (decoded.StartsWith("%YAML") || (decoded.StartsWith("---") && decoded.Contains(": "))) return new("YAML document", ViewerKind.Yaml, "yaml", IsTextGuess: true);

        // Treat as plain text if nothing else matched
        return new("Plain text", ViewerKind.Text, "txt", IsTextGuess: true);
    }
}

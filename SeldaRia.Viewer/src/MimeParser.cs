/*
 * Turns raw RFC 822 / MIME bytes into a MailMessage with decoded headers, one text body, one HTML
 * body and a flat attachment list. Mbox files are first cut into per-message byte arrays with
 * SplitMbox, and .emlx files are unwrapped with FromEmlx, before each message goes to Parse. Parse
 * builds a tree of Part objects with ParsePart, which recurses through multipart boundaries and
 * undoes base64 or quoted-printable. Collect then walks that tree depth-first: the first eligible
 * HTML and plain-text leaves become the bodies, and other non-empty leaves become attachments.
 * Header values pass through DecodeWords and Parameters, and Charset maps declared charset names
 * to .NET encodings.
 */
namespace SeldaRia.Viewer;

using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SeldaRia.Core.Util;

/// <summary>Parsed RFC 822 / MIME message: headers, decoded text or HTML body, flat list of attachments.</summary>
public sealed record MailAttachment(
    string Name, string Mime, byte[] Data, string? ContentId, bool Inline);

/// <summary>
/// Filled in by MimeParser.Parse; Header returns decoded values, and the string fields are never
/// null because missing headers become "".
/// </summary>
public sealed class MailMessage
{
    /// <summary>
    /// Matches names case-insensitively and returns the first occurrence only; when nothing
    /// matches, FirstOrDefault yields a default tuple, so the result is null.
    /// </summary>
    public string? Header(string name) =>
        Headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    public List<(string Key, string Value)> Headers { get; } = [];
    public string Subject = "", From = "", To = "", Cc = "", Bcc = "", ReplyTo = "", Date = "";
    public string? TextBody, HtmlBody;
    public List<MailAttachment> Attachments { get; } = [];
    /// <summary>
    /// Defaults to "Email", but Parse overwrites it with "Email Message".
    /// </summary>
    public string Format = "Email";
}

/// <summary>
/// MIME multipart parser. Handles encoded headers, RFC 2231 parameters, nested
/// multipart (mixed/alternative/related), message/rfc822, base64 and quoted-printable.
/// </summary>
public static class MimeParser
{

    /// <summary>
    /// The groups hold the charset, the B or Q encoding letter, and the encoded text, as in
    /// =?utf-8?q?a_b?=.
    /// </summary>
    private static readonly Regex EncodedWord = new(@"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=", RegexOptions.Compiled);

    // ---------------- public API ----------------

    public static MailMessage Parse(byte[] data)
    {
        // Runs before any Charset or Encoding lookup that follows.
        TextEncodingDetector.Register();
        var root = ParsePart(data, 0);
        var msg = new MailMessage { Format = "Email Message" };
        // Decodes encoded words in every top-level header, so the Subject, From and other fields
        // copied below are already plain text.
        msg.Headers.AddRange(root.Headers.Select(h => (h.K, DecodeWords(h.V))));
        msg.Subject = msg.Header("Subject") ?? ""; msg.From = msg.Header("From") ?? "";
        msg.To = msg.Header("To") ?? "";  msg.Cc = msg.Header("Cc") ?? "";  msg.Bcc = msg.Header("Bcc") ?? "";
        // A missing Date gives "", and a Date that cannot be parsed is kept as the raw header
        // text.
        msg.ReplyTo = msg.Header("Reply-To") ?? ""; msg.Date = FormatDate(msg.Header("Date"));
        // Must run after the headers are filled, because it only adds bodies and attachments.
        Collect(root, msg);
        return msg;
    }

    /// <summary>Split a UNIX mbox into its messages (each "From &lt;sender&gt; &lt;date&gt;" separated block).</summary>
    public static List<byte[]> SplitMbox(byte[] data)
    {
        var starts = new List<int>();
        // A message starts wherever "From " begins the data or follows a newline; the bound keeps
        // data[i + 4] in range.
        for (int i = 0; i < data.Length - 5; i++)
            if ((i == 0 || data[i - 1] == '\n') && data[i] == 'F' && data[i + 1] == 'r' && data[i + 2] == 'o'
                && data[i + 3] == 'm' && data[i + 4] == ' ')
                starts.Add(i);
        // Input without any envelope line is treated as a single message.
        if (starts.Count == 0) return [data];
        var list = new List<byte[]>();
        for (int i = 0; i < starts.Count; i++)
        {
            // If the envelope line has no newline, IndexOf returns -1, line becomes 0, and the
            // check below drops that block.
            int line = Array.IndexOf(data, (byte)'\n', starts[i]) + 1;   // skip the envelope line
            int end = i + 1 < starts.Count ? starts[i + 1] : data.Length;
            if (line > 0 && end > line) list.Add(data[line..end]);
        }
        return list;
    }

    /// <summary>Apple .emlx: an ASCII byte-count line followed by exactly that many bytes of RFC 822 text, then a plist.</summary>
    public static byte[] FromEmlx(byte[] data)
    {
        int nl = Array.IndexOf(data, (byte)'\n');
        // Accepts only a first line of under 20 characters that parses as an int and whose count
        // fits in the data; for "1234\n…", 1234 bytes are returned starting at index 5.
        if (nl > 0 && nl < 20 && int.TryParse(Encoding.ASCII.GetString(data, 0, nl).Trim(), out int len) && nl + 1 + len <= data.Length)
            return data[(nl + 1)..(nl + 1 + len)];
        return data;
    }

    // ---------------- part parsing ----------------

    private sealed class Part
    {
        public List<(string K, string V)> Headers = [];
        public byte[] Body = [];
        public List<Part> Parts = [];
        public string Type = "text/plain";
        public Dictionary<string, string> Params = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns the first matching header, or null when none matches.
        /// </summary>
        public string? Header(string n) => Headers.FirstOrDefault(h => h.K.Equals(n, StringComparison.OrdinalIgnoreCase)).V;
    }

    /// <summary>
    /// Builds one Part and, for multipart types, its children; depth caps the nesting at 20 levels,
    /// beyond which a multipart is kept as a leaf body.
    /// </summary>
    private static Part ParsePart(byte[] b, int depth)
    {
        var part = new Part();
        // headerLen is the length of the header block without the blank line, and bodyStart is the
        // first byte after that blank line.
        int bodyStart, headerLen = HeaderEnd(b, out bodyStart);
        var header = Encoding.UTF8.GetString(b, 0, headerLen);

        // unfold continuation lines, split key: value pairs
        string? key = null;
        var val = new StringBuilder();
        // Decodes the header block as UTF-8 and folds any line starting with a space or tab onto
        // the previous value, joined by one space.
        foreach (var raw in header.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            if ((line[0] == ' ' || line[0] == '\t') && key != null) { val.Append(' ').Append(line.Trim()); continue; }
            if (key != null) part.Headers.Add((key, val.ToString().Trim()));
            int c = line.IndexOf(':');
            // A line without a colon clears the key, so continuation lines that follow it are
            // dropped.
            if (c <= 0) { key = null; continue; }
            key = line[..c].Trim();
            val.Clear().Append(line[(c + 1)..]);
        }
        if (key != null) part.Headers.Add((key, val.ToString().Trim()));

        // With no Content-Type the part defaults to text/plain, so Text later decodes it with the
        // default charset.
        var (t, p) = Parameters(part.Header("Content-Type") ?? "text/plain");
        part.Type = t.ToLowerInvariant(); part.Params = p;
        var raw2 = bodyStart < b.Length ? b[bodyStart..] : [];
        string enc = (part.Header("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant();

        // A multipart without a boundary parameter falls through and is stored as a decoded leaf
        // body.
        if (part.Type.StartsWith("multipart/") && p.TryGetValue("boundary", out var boundary) && depth < 20)
            foreach (var chunk in SplitMultipart(raw2, boundary))
                part.Parts.Add(ParsePart(chunk, depth + 1));
        else
            part.Body = enc switch
            {
                "base64" => Base64(raw2),
                "quoted-printable" => QuotedPrintable(raw2),
                _ => raw2,
            };
        return part;
    }

    /// <summary>End of the RFC 5322 header block, body start. Accepts LF and CRLF line endings.</summary>
    private static int HeaderEnd(byte[] b, out int bodyStart)
    {
        // A block that opens with an empty line has no headers, and its body starts right after
        // that line ending.
        if (b.Length > 0 && b[0] == '\n') { bodyStart = 1; return 0; }
        if (b.Length > 1 && b[0] == '\r' && b[1] == '\n') { bodyStart = 2; return 0; }
        // Finds "\n\n" or "\n\r\n"; for "A: b\n\nbody" it stops at i = 4, returning 4 with
        // bodyStart 6.
        for (int i = 0; i < b.Length - 1; i++)
        {
            if (b[i] == '\n' && b[i + 1] == '\n') { bodyStart = i + 2; return i; }
            if (b[i] == '\n' && i + 2 < b.Length && b[i + 1] == '\r' && b[i + 2] == '\n') { bodyStart = i + 3; return i; }
        }
        // Without a blank line, the whole input counts as headers and the body is empty.
        bodyStart = b.Length;
        return b.Length;
    }

    /// <summary>Mime header value plus its parameters, handling quotes and RFC 2231 *0=...;*1=... continuations.</summary>
    public static (string Value, Dictionary<string, string> Params) Parameters(string header)
    {
        var list = new List<string>(); var cur = new StringBuilder();
        bool q = false;
        // Splits on semicolons outside double quotes, so "a; name=\"x;y\"" yields the value "a"
        // and one parameter.
        foreach (char c in header)
        {
            if (c == '"') { q = !q; cur.Append(c); continue; }
            if (c == ';' && !q) { list.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(c);
        }
        list.Add(cur.ToString());

        var singles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var splits = new SortedDictionary<string, SortedDictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in list.Skip(1))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            string name = pair[..eq].Trim();
            string value = pair[(eq + 1)..].Trim();
            // Removes the surrounding quotes and unescapes \" inside them.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1].Replace("\\\"", "\"");
            int star = name.IndexOf('*');
            if (star > 0)
            {
                // For "filename*0*" the base name is "filename" and the rank text is "0"; a
                // trailing star marks the segment as percent-encoded.
                string baseName = name[..star]; string part = name[(star + 1)..].TrimEnd('*');
                if (name.EndsWith('*')) value = Rfc2231(value);
                if (!splits.TryGetValue(baseName, out var d)) splits[baseName] = d = [];
                // A rank that is missing or not numeric falls back to 0, so a plain "name*"
                // becomes rank 0.
                d[int.TryParse(part, out int rank) ? rank : 0] = value;
            }
            else singles[name] = value;
        }
        // The SortedDictionary puts segments in numeric order before joining them, and a split
        // value replaces any plain parameter of the same name.
        foreach (var (k, d) in splits) singles[k] = string.Concat(d.Values);
        return (list[0].Trim(), singles);
    }

    /// <summary>
    /// Decodes charset'language'%XX text; "utf-8''%C3%A9" gives bytes C3 A9, which decode to "é".
    /// </summary>
    private static string Rfc2231(string v)
    {
        int q1 = v.IndexOf('\''), q2 = q1 >= 0 ? v.IndexOf('\'', q1 + 1) : -1;
        // Without a charset prefix, such as a later continuation segment, the bytes are read as
        // UTF-8 and the whole string is treated as data.
        string charset = q1 > 0 ? v[..q1] : "utf-8";
        string data = q2 >= 0 ? v[(q2 + 1)..] : v;
        try
        {
            var bytes = new List<byte>();
            for (int i = 0; i < data.Length; i++)
                if (data[i] == '%' && i + 2 < data.Length && byte.TryParse(data.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b)) { bytes.Add(b); i += 2; }
                else bytes.Add((byte)data[i]);
            return Charset(charset).GetString([.. bytes]);
        }
        catch { return data; }
    }

    /// <summary>
    /// Returns the body of each part between the boundary lines; the preamble before the first
    /// boundary is skipped, and nothing after the "--boundary--" terminator is read.
    /// </summary>
    private static List<byte[]> SplitMultipart(byte[] b, string boundary)
    {
        byte[] delim = Encoding.ASCII.GetBytes("--" + boundary);
        var starts = new List<int>();
        for (int i = 0; i <= b.Length - delim.Length;)
        {
            int at = b.AsSpan(i).IndexOf(delim);
            if (at < 0) break;
            int abs = i + at;
            // Only a delimiter at the start of the data or directly after a newline counts, so the
            // same text inside a line is ignored.
            if (abs == 0 || b[abs - 1] == '\n') starts.Add(abs);   // only at a line start
            i = abs + delim.Length;
        }
        var parts = new List<byte[]>();
        for (int i = 0; i < starts.Count; i++)
        {
            int pos = starts[i] + delim.Length;
            // Stops at the closing delimiter, so an epilogue is never returned as a part.
            if (pos + 1 < b.Length && b[pos] == '-' && b[pos + 1] == '-') break;     // terminator "--"
            int nl = Array.IndexOf(b, (byte)'\n', pos); if (nl < 0) break;           // end of boundary line
            int end = i + 1 < starts.Count ? starts[i + 1] : b.Length;
            // Drops the line ending that belongs to the next boundary line, LF or CRLF, so part
            // bodies do not gain a trailing newline.
            if (end > 0 && b[end - 1] == '\n') end--;
            if (end > 0 && b[end - 1] == '\r') end--;
            parts.Add(end > nl + 1 ? b[(nl + 1)..end] : []);
        }
        return parts;
    }

    // ---------------- transfer encodings ----------------

    private static byte[] Base64(byte[] b)
    {
        // Keeps only base64 alphabet characters, which discards line breaks and existing "="
        // padding; the length is then padded back to a multiple of four.
        var clean = new StringBuilder(b.Length);
        foreach (byte c in b)
            if (c is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9' or (byte)'+' or (byte)'/')
                clean.Append((char)c);
        while (clean.Length % 4 != 0) clean.Append('=');
        // If decoding fails, the undecoded input is returned rather than an exception being
        // raised.
        try { return Convert.FromBase64String(clean.ToString()); } catch { return b; }
    }

    public static byte[] QuotedPrintable(byte[] b)
    {
        // Returns null for a byte that is not a hex digit, so "=" followed by anything else is
        // copied through.
        static int? Hex(byte c) => c is >= (byte)'0' and <= (byte)'9' ? c - '0'
            : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10
            : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10 : null;
        var o = new List<byte>(b.Length);
        for (int i = 0; i < b.Length; i++)
        {
            if (b[i] != '=') { o.Add(b[i]); continue; }
            // An "=" at the end of a line is a soft line break, and both the "=" and the line
            // ending are removed.
            if (i + 1 < b.Length && b[i + 1] == '\n') { i++; continue; }                              // soft break
            if (i + 2 < b.Length && b[i + 1] == '\r' && b[i + 2] == '\n') { i += 2; continue; }
            // "=C3" becomes the byte 12 * 16 + 3 = 195.
            if (i + 2 < b.Length && Hex(b[i + 1]) is { } hi && Hex(b[i + 2]) is { } lo) { o.Add((byte)(hi * 16 + lo)); i += 2; continue; }
            o.Add(b[i]);   // malformed, keep as-is
        }
        return [.. o];
    }

    /// <summary>RFC 2047 encoded words anywhere in a header value (Subject, filenames, names).</summary>
    public static string DecodeWords(string s)
    {
        // Some senders (Outlook) fold encoded words with a space: "=?utf-8?b?AAA?=\r\n =?utf-8?b?BBB?="; those
        // are one token, so the whitespace between adjacent encoded words must not appear in the output.
        s = Regex.Replace(s, @"(\?=)\s+(=\?)", "$1$2");
        // A failed decode leaves that encoded word as it was in the text.
        return EncodedWord.Replace(s, m =>
        {
            try
            {
                // Drops an RFC 2231 language suffix such as "utf-8*en", keeping only "utf-8".
                string charset = m.Groups[1].Value.Split('*')[0];
                string kind = m.Groups[2].Value, txt = m.Groups[3].Value;
                // In Q encoding an underscore stands for a space, so it is replaced before the =XX
                // escapes are decoded.
                var raw = kind is "B" or "b"
                    ? Base64(Encoding.ASCII.GetBytes(txt))
                    : QuotedPrintable(Encoding.ASCII.GetBytes(txt.Replace('_', ' ')));
                return Charset(charset).GetString(raw);
            }
            catch { return m.Value; }
        });
    }

    public static Encoding Charset(string? name)
    {
        TextEncodingDetector.Register();
        // A null, empty or blank charset, and any name Encoding.GetEncoding rejects, falls back to
        // UTF-8.
        if (string.IsNullOrWhiteSpace(name)) return Encoding.UTF8;
        string n = name.Trim().Trim('"').ToLowerInvariant();
        if (n is "utf8" or "utf-8") return new UTF8Encoding(false);
        if (n is "us-ascii" or "ascii") return Encoding.Latin1;   // superset; means ISO-8859-1 in practice
        try { return Encoding.GetEncoding(n); } catch { return Encoding.UTF8; }
    }

    private static string FormatDate(string? s)
    {
        if (s == null) return "";
        // Rewrites a numeric offset such as "+0200" as "+02:00" so it matches the zzz specifier in
        // the formats below.
        string t = Regex.Replace(s, @"\s*\([^)]*\)\s*$", "").Trim();   // drop "(CEST)"
        foreach (var fmt in new[] { "ddd, d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm zzz", "ddd, dd MMM yyyy HH:mm:ss zzz" })
            if (DateTimeOffset.TryParseExact(Regex.Replace(t, @"([+-]\d\d)(\d\d)$", "$1:$2"), fmt, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d))
                return d.ToLocalTime().ToString("f", CultureInfo.CurrentCulture);
        // Falls back to a general parse, and returns the original string if that also fails.
        return DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var any) ? any.ToLocalTime().ToString("f", CultureInfo.CurrentCulture) : s;
    }

    // ---------------- body + attachment collection ----------------

    private static string Text(Part p) => Charset(p.Params.GetValueOrDefault("charset")).GetString(p.Body);

    /// <summary>
    /// Depth-first walk; because the first qualifying text/html and text/plain leaves claim the
    /// bodies, later ones of the same type fall through to become attachments.
    /// </summary>
    private static void Collect(Part p, MailMessage m)
    {
        var (disp, dp) = Parameters(p.Header("Content-Disposition") ?? "");
        string fn = DecodeWords(dp.GetValueOrDefault("filename") ?? p.Params.GetValueOrDefault("name") ?? "");
        // A filename alone marks a part as an attachment only when the part is not text, so a
        // named text/plain part can still become the body.
        bool asAttachment = disp.Equals("attachment", StringComparison.OrdinalIgnoreCase) || (fn.Length > 0 && !p.Type.StartsWith("text/"));

        if (p.Type.StartsWith("multipart/"))
        {
            // alternative: only one alternative is "THE" body; everything else is an attachment
            if (p.Type == "multipart/alternative") { foreach (var sub in p.Parts) Collect(sub, m); return; }
            foreach (var sub in p.Parts) Collect(sub, m);
            return;
        }

        string? cid = p.Header("Content-ID")?.Trim().Trim('<', '>');
        if (p.Type == "message/rfc822")
        {
            // Parses the embedded message's headers only to name the attachment, using "message"
            // when it has no Subject.
            string sub = DecodeWords(ParsePart(p.Body, 0).Header("Subject") ?? "message");
            m.Attachments.Add(new MailAttachment(fn.Length > 0 ? fn : AppSafe(sub) + ".eml", "message/rfc822", p.Body, cid, false));
            return;
        }
        if (!asAttachment && p.Type == "text/html" && m.HtmlBody == null) { m.HtmlBody = Text(p); return; }
        if (!asAttachment && p.Type == "text/plain" && m.TextBody == null) { m.TextBody = Text(p); return; }
        if (!asAttachment && p.Type is "text/calendar" or "text/enriched" && m.TextBody == null) { m.TextBody = Text(p); return; }
        // Empty leaves that did not become a body are discarded instead of being listed as
        // attachments.
        if (p.Body.Length == 0) return;

        // An explicit inline disposition, or a Content-ID without an attachment disposition, makes
        // a part inline, but the stored flag stays false unless the part is an image.
        bool inline = disp.Equals("inline", StringComparison.OrdinalIgnoreCase) || (cid != null && !disp.Equals("attachment", StringComparison.OrdinalIgnoreCase));
        // Unnamed parts are numbered from the current attachment count, for example "part-3.pdf"
        // when two attachments already exist.
        string name = fn.Length > 0 ? fn : $"part-{m.Attachments.Count + 1}{ExtensionFor(p.Type)}";
        m.Attachments.Add(new MailAttachment(name, p.Type, p.Body, cid, inline && p.Type.StartsWith("image/")));
    }

    /// <summary>
    /// Trims to 60 characters before AppPaths.SafeName is applied.
    /// </summary>
    private static string AppSafe(string s) => AppPaths.SafeName(s.Length > 60 ? s[..60] : s);

    /// <summary>
    /// Unlisted MIME types fall back to ".bin".
    /// </summary>
    public static string ExtensionFor(string mime) => mime switch
    {
        "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/webp" => ".webp", "image/svg+xml" => ".svg",
        "application/pdf" => ".pdf", "text/plain" => ".txt", "text/html" => ".html", "text/calendar" => ".ics",
        "application/zip" => ".zip", "message/rfc822" => ".eml", "application/json" => ".json",
        _ => ".bin",
    };
}

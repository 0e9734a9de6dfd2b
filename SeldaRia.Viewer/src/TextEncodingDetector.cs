using System.Text;

namespace SeldaRia.Viewer;

/// <summary>
/// Charset detection + a binary-safe decode helper for the text viewer. Detection is ordered:
/// explicit BOM → BOM-less UTF-16 heuristic → strict UTF-8 validation → statistical
/// scoring over real code pages (so a JIS/GB/Big5 file won't be mistaken for Latin-1).
/// </summary>
public static class TextEncodingDetector
{
    // .NET Core exposes no Encoding.GetEncodings(); the picker list lives here.
    public static readonly (int Cp, string Name)[] Choices =
    {
        (65001, "UTF-8"),
        (1200, "UTF-16 LE"), (1201, "UTF-16 BE"), (12000, "UTF-32 LE"),
        (28591, "Western (ISO Latin 1)"), (1252, "Western (Windows 1252)"), (10000, "Mac Roman"),
        (932, "Japanese (Shift JIS)"), (51932, "Japanese (EUC)"), (50220, "Japanese (ISO 2022-JP)"),
        (54936, "Chinese (GB 18030)"), (950, "Chinese (Big 5)"), (949, "Korean (EUC-KR)"),
        (1251, "Cyrillic (Windows 1251)"), (20866, "Cyrillic (KOI8-R)"), (1253, "Greek (Windows 1253)"),
        (1254, "Turkish (Windows 1254)"), (1250, "Central European (Windows 1250)"),
        (1255, "Hebrew (Windows 1255)"), (1256, "Arabic (Windows 1256)"), (874, "Thai (Windows 874)"),
        (1258, "Vietnamese (Windows 1258)"), (20127, "ASCII"),
    };

    /// <summary>
    /// Prefers the picker's display name; a code page not in Choices falls back to the encoding's
    /// web name, and Get turns an unknown page into Latin-1.
    /// </summary>
    public static string Name(int codePage) => Choices.FirstOrDefault(c => c.Cp == codePage).Name ?? Get(codePage).WebName;

    // .NET Core ships a minimal code page set. Register the full set (incl. CJK) once.
    private static bool _registered;

    public static void Register()
    {
        // The flag is set before registering, so a provider that throws is never retried and later
        // lookups fall back to the built-in set.
        if (_registered) return;
        _registered = true;
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
    }

    public static Encoding Get(int codePage)
    {
        Register();
        try
        {
            // UTF-8 and UTF-16/32 are built without a BOM preamble and without throwing on invalid
            // bytes, so bad input decodes to U+FFFD rather than failing.
            return codePage switch
            {
                65001 => new UTF8Encoding(false, false),
                1200 => new UnicodeEncoding(false, false, false),
                1201 => new UnicodeEncoding(true, false, false),
                12000 => new UTF32Encoding(false, false, false),
                _ => Encoding.GetEncoding(codePage),
            };
        }
        catch { return Encoding.Latin1; }
    }

    /// <summary>Detect charset and BOM length. Mojibake-averse ordering.</summary>
    public static Result Detect(ReadOnlySpan<byte> data)
    {
        Register();
        // Detection only looks at the first 64 KiB, so a file whose non-ASCII content starts later
        // is judged on its ASCII head.
        var head = data[..Math.Min(data.Length, 64 * 1024)];

        // 1. BOM
        if (head.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return new Result(Get(65001), 3, "UTF-8 (BOM)");
        // The UTF-32 LE check must precede UTF-16 LE: FF FE 00 00 also starts with FF FE and would
        // otherwise be read as UTF-16.
        if (head.StartsWith(new byte[] { 0xFF, 0xFE, 0x00, 0x00 })) return new Result(Get(12000), 4, "UTF-32 LE");
        if (head.StartsWith(new byte[] { 0xFF, 0xFE })) return new Result(Get(1200), 2, "UTF-16 LE");
        if (head.StartsWith(new byte[] { 0xFE, 0xFF })) return new Result(Get(1201), 2, "UTF-16 BE");

        // 2. BOM-less UTF-16 heuristic: NUL bytes skewing hard to one side at even/odd positions.
        if (head.Length >= 8)
        {
            int even = 0, odd = 0;
            int scan = Math.Min(head.Length, 4096);
            for (int i = 0; i < scan; i++)
                if (head[i] == 0) { if (i % 2 == 0) even++; else odd++; }
            int pairs = scan / 2;
            // With 4096 scanned bytes there are 2048 pairs, so LE needs over 682 NULs at odd
            // offsets and fewer than 102 at even ones.
            if (odd > pairs / 3 && even < pairs / 20) return new Result(Get(1200), 0, "UTF-16 LE");
            if (even > pairs / 3 && odd < pairs / 20) return new Result(Get(1201), 0, "UTF-16 BE");
        }

        // 3. Valid UTF-8 (strict) → UTF-8, labelled by whether any non-ASCII byte occurs.
        if (IsValidUtf8(head))
        {
            bool nonAscii = false;
            foreach (var b in head) if (b >= 0x80) { nonAscii = true; break; }
            return new Result(Get(65001), 0, nonAscii ? "UTF-8" : "UTF-8 (ASCII)");
        }

        // 4. Statistical scoring across real code pages.
        var candidates = new List<int>();
        // The user's ANSI code page goes first, so it wins ties: later candidates only replace it
        // when they score strictly higher.
        try { candidates.Add(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage); } catch { }
        candidates.AddRange(new[] { 932, 54936, 950, 949, 51932, 1251, 1252 });
        double best = double.MinValue; int bestCp = 1252;
        foreach (var cp in candidates.Distinct())
        {
            double s = Score(head, cp);
            // The small epsilon keeps near-equal scores from flipping the choice toward a later
            // candidate.
            if (s > best + 0.0001) { best = s; bestCp = cp; }
        }
        return new Result(Get(bestCp), 0, Name(bestCp));
    }

    // Plausibility scoring: letters and CJK/kana/Hangul score up, control and C1 characters
    // and private-use output score down, and Latin/Cyrillic jumbled together is penalised.
    // A sample that does not decode strictly in the code page is rejected outright.
    private static double Score(ReadOnlySpan<byte> b, int codePage)
    {
        Encoding e;
        try
        {
            e = Encoding.GetEncoding(codePage,
                EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        }
        catch { return double.MinValue; }
        string s;
        try
        {
            // Ignore a cut multibyte sequence at the very end of the sample.
            int len = b.Length;
            // Dropping up to three trailing bytes, only when the whole sample fails, keeps a
            // sequence truncated by the 64 KiB cut from failing the strict decode; short samples
            // are decoded whole.
            int maxDrop = len > 16 ? 3 : 0;
            // String, not byte counting: CJK and Cyrillic must outweigh accented Latin, or it
            // wins simply by having more (wrong) bytes to decode.
            for (int drop = 0; ; drop++)
            {
                try { s = e.GetString(b[..(len - drop)]); break; }
                catch when (drop < maxDrop) { }
            }
        }
        catch { return double.MinValue; }
        double score = 0; int prevKind = 0;
        foreach (char c in s)
        {
            // 1: plain Latin. 2: accented Latin. 3: Cyrillic.
            int kind = c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' ? 1
                : c is >= '\u00C0' and <= '\u024F' ? 2
                : c is >= '\u0400' and <= '\u04FF' ? 3 : 0;
            // Ordered checks: control and C1 characters are penalised before any letter class is
            // considered.
            if (c < 0x20 && c != '\n' && c != '\r' && c != '\t') score -= 3;
            else if (c is >= '\u0080' and < '\u00A0') score -= 2;
            else if (c is >= '\u3040' and <= '\u30FF') score += (codePage is 932 or 51932 ? 2 : 1); // kana
            else if (c is >= '\u4E00' and <= '\u9FFF') score += 1;
            else if (c is >= '\uAC00' and <= '\uD7AF') score += (codePage is 949 ? 2 : 1);
            else if (kind == 3) score += prevKind == 1 ? -3 : 1;     // Cyrillic right after plain Latin
            else if (kind == 2) score += prevKind switch { 3 => -3, 1 => 1.5, _ => 0.2 };
            else if (kind == 1 && prevKind == 3) score -= 3;         // Latin run wedged into Cyrillic
            else if (c is >= '\uE000' and <= '\uF8FF') score -= 2;  // private use / symbol font output
            prevKind = kind;
        }
        // Averaging by decoded length keeps long and short samples comparable; Max guards an empty
        // decode.
        return score / Math.Max(1, s.Length);
    }

    public static bool IsValidUtf8(ReadOnlySpan<byte> b)
    {
        int i = 0, n = b.Length;
        while (i < n)
        {
            byte c = b[i];
            if (c < 0x80) { i++; continue; }
            // Lead bytes C0 and C1 would only form overlong two-byte forms, so they are rejected.
            int len; if ((c & 0xE0) == 0xC0) { len = 1; if (c < 0xC2) return false; }
            else if ((c & 0xF0) == 0xE0) len = 2;
            else if ((c & 0xF8) == 0xF0) { len = 3; if (c > 0xF4) return false; }
            else return false;
            // A sequence running past the end is accepted, since the 64 KiB head can cut a
            // character.
            if (i + len >= n) return true; // cut off mid-sequence at sample end
            for (int k = 1; k <= len; k++) if ((b[i + k] & 0xC0) != 0x80) return false;
            i += len + 1;
        }
        return true;
    }

    /// <summary>True for UTF-16 code pages. A cut or per-line decode here tears a surrogate
    /// pair into U+FFFD, so those must be decoded whole.</summary>
    public static bool IsUtf16(Encoding e) => e.CodePage is 1200 or 1201;

    /// <summary>Snap a chunk cut back to a safe byte boundary for the encoding: just after the
    /// last newline within the final 256 KiB where there is one, else to whole UTF-16/UTF-32 code
    /// units and never through a UTF-8 multibyte sequence. The bytes past the cut are left for
    /// the next chunk.</summary>
    public static int Cut(ReadOnlySpan<byte> b, Encoding encoding, bool isLast)
    {
        int n = b.Length;
        if (isLast || n == 0) return n;
        if (IsUtf16(encoding))
        {
            bool le = encoding.CodePage == 1200;
            // Starts at the last whole code unit pair and scans back at most 256 KiB for a newline
            // unit, e.g. LE "\n" is 0A 00.
            for (int i = n - (n % 2) - 2, min = Math.Max(0, n - 262144); i >= min; i -= 2)
                if (le ? b[i] == '\n' && b[i + 1] == 0 : b[i] == 0 && b[i + 1] == '\n') return i + 2;
            return n - (n % 2);
        }
        // UTF-32 has no newline search here; it is cut to whole four-byte units.
        if (encoding.CodePage == 12000) return n - (n % 4);
        for (int i = n - 1, min = Math.Max(0, n - 262144); i >= min; i--)
            if (b[i] == '\n') return i + 1;
        if (encoding.CodePage == 65001)
        {
            int cut = n;
            while (cut > 0 && cut > n - 4 && (b[cut - 1] & 0xC0) == 0x80) cut--;
            if (cut > 0 && b[cut - 1] >= 0xC0) cut--;
            return cut;
        }
        // Single-byte and other code pages without a newline in range are cut at the full length.
        return n;
    }

    public static string LineEnding(ReadOnlySpan<byte> b)
    {
        int lf = 0, crlf = 0, cr = 0;
        for (int i = 0; i < b.Length; i++)
        {
            if (b[i] == '\r')
            {
                // CRLF is counted once and its LF skipped, so it never also counts as a lone LF.
                if (i + 1 < b.Length && b[i + 1] == '\n') { crlf++; i++; } else cr++;
            }
            else if (b[i] == '\n') lf++;
        }
        var kinds = new List<string>();
        if (lf > 0) kinds.Add("LF");
        if (crlf > 0) kinds.Add("CRLF");
        if (cr > 0) kinds.Add("CR");
        return kinds.Count == 0 ? "—" : kinds.Count == 1 ? kinds[0] : "Mixed (" + string.Join("/", kinds) + ")";
    }

    public static string LineEnding(string s)
    {
        // Reports only the first style found by priority; unlike the byte overload it never
        // reports Mixed.
        if (s.Contains("\r\n")) return "CRLF";
        if (s.Contains('\n')) return "LF";
        if (s.Contains('\r')) return "CR";
        return "—";
    }

    public static string DecodeAll(byte[] data)
    {
        var enc = Detect(data);
        // Skips the BOM so it does not appear as a leading U+FEFF.
        return enc.Encoding.GetString(data, enc.BomLength, data.Length - enc.BomLength);
    }

    public sealed record Result(Encoding Encoding, int BomLength, string Name);
}

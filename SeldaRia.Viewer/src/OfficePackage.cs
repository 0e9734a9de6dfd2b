/*
 * Extracts plain content from legacy binary Office files held in a `Cfb` container. `DocReader`
 * recovers a Word document's character stream, strips fields and control codes in `Clean`, then
 * `Render` and `Lines` turn it into HTML paragraphs and tables plus a plain-text copy. `XlsReader`
 * splits the Workbook stream into records, attaching each 0x3C record's payload to the record
 * before it. It then reads workbook-wide settings (codepage, date system, shared strings, number
 * formats and the sheet list). Finally it walks each sheet's records up to its 0x0A record,
 * collecting cell text into a sorted row map that becomes dense rows. Both readers throw
 * `OfficeException` when the expected stream is missing or the file is password protected.
 */
using System.Buffers.Binary;

namespace SeldaRia.Viewer;

/// <summary>
/// Renders a Word document as simple HTML and a plain-text companion.
/// </summary>
public static class DocReader
{
    public static DocPage Read(Cfb cfb)
    {
        // A null stream means the container has no such entry, and that is reported rather than
        // treated as empty.
        byte[] main = cfb.Read("WordDocument")
                      ?? throw new OfficeException("This isn't a Word document (no WordDocument stream).");
        // The header must reach offset 426 because the last field read below is the 4-byte value
        // at 422. Its first two bytes must equal 0xA5EC.
        if (main.Length < 426
            || BinaryPrimitives.ReadUInt16LittleEndian(main) != 0xA5EC)
            throw new OfficeException("This Word document is in a format SeldaRia can't read.");

        // In the 16-bit flags word at offset 10, bit 8 marks a password-protected file. Bit 9
        // chooses which table stream holds the piece table.
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(main.AsSpan(10));
        if ((flags & (1 << 8)) != 0)
            throw new OfficeException("This Word document is protected with a password.");

        // This may be null; the guard before the piece-table walk handles that, and the fallback
        // range is then used instead.
        byte[] ts = cfb.Read((flags & (1 << 9)) != 0 ? "1Table" : "0Table");

        // fcMin/fcMax bound a fallback byte range of text. ccp caps the character count, and
        // clx/lcb give the offset and size of the piece-table area inside the table stream.
        int fcMin = BinaryPrimitives.ReadInt32LittleEndian(main.AsSpan(24));
        int fcMax = BinaryPrimitives.ReadInt32LittleEndian(main.AsSpan(28));
        int ccp = BinaryPrimitives.ReadInt32LittleEndian(main.AsSpan(76));
        int clx = BinaryPrimitives.ReadInt32LittleEndian(main.AsSpan(418));
        int lcb = BinaryPrimitives.ReadInt32LittleEndian(main.AsSpan(422));

        var ansi = System.Text.Encoding.GetEncoding(1252);
        var sb = new System.Text.StringBuilder();

        // The whole clx..clx+lcb region must lie inside the table stream before any entry in it is
        // read.
        if (ts != null && lcb > 0 && clx >= 0 && clx + lcb <= ts.Length)
        {
            // Entries tagged 1 are skipped by their 2-byte length plus the 3 header bytes. The
            // first entry tagged 2 is the piece table; any other tag stops the walk.
            for (int k = clx; k < clx + lcb;)
            {
                byte go = ts[k];
                if (go == 1)
                {
                    k += 3 + BinaryPrimitives.ReadUInt16LittleEndian(ts.AsSpan(k + 1));
                    continue;
                }

                if (go != 2)
                    break;

                // The piece table holds pieces+1 four-byte character positions followed by one
                // 8-byte descriptor per piece. For example, lcb2 = 28 gives (28 - 4) / 12 = 2
                // pieces: 3 positions (12 bytes) plus 2 descriptors (16 bytes).
                int lcb2 = BinaryPrimitives.ReadInt32LittleEndian(ts.AsSpan(k + 1));
                int p = k + 5;
                int pieces = (lcb2 - 4) / 12;

                for (int i = 0; i < pieces; i++)
                {
                    int cp0 = BinaryPrimitives.ReadInt32LittleEndian(ts.AsSpan(p + i * 4));
                    int cp1 = BinaryPrimitives.ReadInt32LittleEndian(ts.AsSpan(p + (i + 1) * 4));
                    // Descriptor i starts after the position array, and its 32-bit file offset
                    // sits 2 bytes into it.
                    int d = p + (pieces + 1) * 4 + i * 8;
                    uint fcv = BinaryPrimitives.ReadUInt32LittleEndian(ts.AsSpan(d + 2));
                    // When bit 30 is set, the piece is 8-bit text stored at fc/2; otherwise it is
                    // UTF-16 at fc, two bytes per character. For example, fcv = 0x40000800 gives
                    // an 8-bit piece at byte 1024.
                    bool ansiPiece = (fcv & 0x4000_0000) != 0;
                    int fc = (int)(fcv & 0x3FFF_FFFF);
                    int n = cp1 - cp0;

                    // Empty or reversed pieces contribute nothing.
                    if (n <= 0)
                        continue;

                    if (ansiPiece)
                    {
                        int bo = fc / 2;

                        // A piece that would run past the end of the stream is dropped whole, not
                        // truncated.
                        if (bo + n <= main.Length)
                            sb.Append(ansi.GetString(main, bo, n));
                    }
                    else if (fc + n * 2 <= main.Length)
                    {
                        sb.Append(System.Text.Encoding.Unicode.GetString(main, fc, n * 2));
                    }
                }

                // Only the first piece table is used.
                break;
            }
        }

        // This fallback runs only when the piece table yielded no text. It reads fcMin..fcMax as
        // code page 1252 text.
        if (sb.Length == 0 && fcMin > 0 && fcMax > fcMin && fcMax <= main.Length)
        {
            sb.Append(ansi.GetString(main, fcMin, fcMax - fcMin));
        }

        string raw = sb.ToString();

        // Characters past ccp are cut off. A zero, negative or too-large ccp leaves the text as it
        // is.
        if (ccp > 0 && ccp < raw.Length)
            raw = raw.Substring(0, ccp);

        // Clean must run first, since Render and Lines rely on the '\n', U+2028 and '\a' markers
        // it produces.
        return Render(Clean(raw));
    }

    /// <summary>Remove fields and other control characters from the char stream.</summary>
    private static string Clean(string s)
    {
        // Each open field has one stack entry: true while in its instruction part (after 0x13) and
        // false once 0x14 starts its result. For example, "\x13HYPERLINK x\x14Click\x15" yields
        // "Click".
        var o = new System.Text.StringBuilder(s.Length);
        var fieldInstr = new Stack<bool>();

        char[] skp = { '\x01', '\x02', '\x05', '\x08', '\x1F' };

        foreach (char c in s)
        {
            if (c == '\x13')
            {
                fieldInstr.Push(true);
                continue;
            }

            // A 0x14 or 0x15 with no open field is simply dropped.
            if (c == '\x14')
            {
                if (fieldInstr.Count > 0)
                {
                    fieldInstr.Pop();
                    fieldInstr.Push(false);
                }

                continue;
            }

            if (c == '\x15')
            {
                if (fieldInstr.Count > 0)
                    fieldInstr.Pop();

                continue;
            }

            // Only the innermost field decides. Text is hidden while it is in instructions, which
            // also hides any fields nested inside those instructions.
            if (fieldInstr.Count > 0 && fieldInstr.Peek())
                continue;

            // '\r' becomes a paragraph break. 0x0B becomes U+2028 so Lines will not split on it.
            // Cell marks '\a' are kept for Render to detect tables.
            switch (c)
            {
                case '\r':
                    o.Append('\n');
                    break;
                case '\x0B':
                    o.Append('\u2028');
                    break; // line break
                case '\x0C':
                    o.Append('\n');
                    break; // page break
                case '\a':
                    o.Append('\a');
                    break; // cell/row marks
                case '\x1E':
                    o.Append('-');
                    break; // non-breaking hyphen
                case '\u00A0':
                    o.Append(' ');
                    break;
                default:
                    // The listed codes and any other character below 0x20 except tab are dropped.
                    if (skp.Contains(c))
                        break;

                    if (c >= 0x20 || c == '\t')
                        o.Append(c);

                    break;
            }
        }

        return o.ToString();
    }

    /// <summary>By-the-book (\a-delimited) text becomes an HTML table.</summary>
    private static DocPage Render(string text)
    {
        var html = new System.Text.StringBuilder();
        var plain = new System.Text.StringBuilder();
        bool tbl = false;

        // `tbl` tracks whether a table element is open. It opens at the first row line and closes
        // at the next non-row line or at the end.
        foreach (string raw in Lines(text))
        {
            if (raw.Contains('\a'))
            {
                if (!tbl)
                {
                    html.Append("<table>");
                    tbl = true;
                }

                // For example, the row line "A\aB\a" splits into "A", "B" and "", and the trimming
                // below leaves 2 cells.
                var cells = raw.Split('\a').ToList();

                // Trailing empty cells, such as the one left by the last cell mark, are removed, but
                // at least one cell is kept.
                while (cells.Count > 1 && cells[^1].Length == 0)
                    cells.RemoveAt(cells.Count - 1);

                html.Append("<tr>");

                foreach (var c in cells)
                    html.Append("<td>").Append(Esc(c)).Append("</td>");

                html.Append("</tr>");
                // The plain copy separates cells with tabs, one row per line.
                plain.Append(string.Join("\t", cells)).Append('\n');
            }
            else
            {
                if (tbl)
                {
                    html.Append("</table>");
                    tbl = false;
                }

                // Trim also removes leading and trailing U+2028, since .NET counts it as
                // whitespace. Inner U+2028 becomes '\n' in the plain copy.
                var line = raw.Trim();
                plain.Append(line.Replace('\u2028', '\n')).Append('\n');
                // A blank line still produces a paragraph, filled with a non-breaking space so it
                // keeps its height.
                html.Append(line.Length == 0
                    ? "<p>&nbsp;</p>"
                    : "<p>" + Esc(line) + "</p>");
            }
        }

        if (tbl)
            html.Append("</table>");

        return new(html.ToString(), plain.ToString(),
            "Word 97–2003 document: text and tables only (no formatting or pictures).");
    }

    /// <summary>
    /// Splits text into lines; a cell mark right after another ends a table row, and paragraph
    /// marks inside a row stay in the cell as line breaks.
    /// </summary>
    private static List<string> Lines(string text)
    {
        var lines = new List<string>();
        var cur = new System.Text.StringBuilder();
        // `inRow` turns true once the current line contains a cell mark. While it is true,
        // paragraph marks become U+2028 so a multi-paragraph cell stays on one line.
        bool inRow = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (c == '\n' && inRow)
            {
                cur.Append('\u2028');
            }
            else if (c == '\n' || (c == '\a' && inRow && text[i - 1] == '\a'))
            {
                lines.Add(cur.ToString());
                cur.Clear();
                inRow = false;
            }
            else
            {
                cur.Append(c);

                if (c == '\a')
                    inRow = true;
            }
        }

        // The last line is always added, even when empty. Text ending in '\n' therefore gives
        // Render a final blank paragraph.
        lines.Add(cur.ToString());
        return lines;
    }

    /// <summary>
    /// OfficeXml.Esc runs first so that the `&lt;br&gt;` and span markup inserted afterwards is not
    /// itself escaped.
    /// </summary>
    private static string Esc(string s) => OfficeXml.Esc(s)
        .Replace("\u2028", "<br>")
        .Replace("\t", "<span class=\"tab\"></span>");
}

/// <summary>
/// Reads the Workbook stream's BIFF8 record stream into cell values, applying
/// number formats (dates, percentages, currency) the way spreadsheets do.
/// </summary>
public static class XlsReader
{
    /// <summary>
    /// Caps the number of distinct rows stored per sheet. Values for rows already stored are still
    /// accepted after the cap.
    /// </summary>
    const int MaxRows = 300_000;

    /// <summary>
    /// `Offset` is the byte position of the record header in the stream, which sheet entries point
    /// to. `Continues` holds the payloads of 0x3C records that followed this one.
    /// </summary>
    private sealed class Rec
    {
        public int Type;
        public byte[] Data; 
        public int Offset;
        public List<byte[]> Continues; 

        public Rec(int type, byte[] data, int offset)
        {
            Type = type;
            Data = data;
            Offset = offset;
            Continues = new();
        }
    }

    public static List<Sheet> Read(Cfb cfb)
    {
        // The "Book" stream name is tried when "Workbook" is absent.
        byte[] wb = cfb.Read("Workbook") ?? cfb.Read("Book")
                                         ?? throw new OfficeException(
                                             "This isn't an Excel workbook (no Workbook stream).");

        var recs = new List<Rec>();
        int p = 0;

        // Each record has a 2-byte type and 2-byte length header. A record whose length runs past
        // the stream ends parsing.
        while (p + 4 <= wb.Length)
        {
            ushort t = BinaryPrimitives.ReadUInt16LittleEndian(wb.AsSpan(p));
            ushort n = BinaryPrimitives.ReadUInt16LittleEndian(wb.AsSpan(p + 2));

            if (p + 4 + n > wb.Length)
                break;

            byte[] d = wb.AsSpan(p + 4, n).ToArray();

            // A 0x3C record with no earlier record is kept as a record of its own.
            if (t == 0x3C && recs.Count > 0)
                recs[^1].Continues.Add(d);
            else
                recs.Add(new(t, d, p));

            p += 4 + n;
        }

        // This flag is set only when the first record is type 0x809 whose first word is 0x0600. It
        // selects the string layout used for formats, sheet names and labels.
        bool biff8 = recs.Count > 0 && recs[0].Type == 0x809
                     && recs[0].Data.Length >= 2
                     && BinaryPrimitives.ReadUInt16LittleEndian(recs[0].Data) == 0x0600;
        var sst = new List<string>();
        var formats = new Dictionary<int, string>();
        var xfFormats = new List<int>();
        var bsheets = new List<(string Name, int Offset)>();
        bool date1904 = false;

        // Maps an XF index to its format id and format string. An unknown index uses id 0 and an
        // empty string. `date1904` is read when Fmt is called, so calls after the globals loop see
        // its final value.
        string Fmt(int xf, double v) => NumberFormat.Format(v,
            xf < xfFormats.Count ? xfFormats[xf] : 0,
            xf < xfFormats.Count && formats.TryGetValue(xfFormats[xf], out var fs) ? fs : "",
            date1904);

        int codepage = 1252;

        foreach (var r in recs)
        {
            // Workbook settings end at the first 0x809 record at or after the first sheet's
            // offset. Offset > 0 keeps the stream's own opening record from stopping the loop.
            if (r.Offset > 0 && r.Type == 0x809 && bsheets.Count > 0 && r.Offset >= bsheets[0].Offset)
                break;

            switch (r.Type)
            {
                case 0x2F:
                    throw new OfficeException("This workbook is protected with a password.");
                // Later 0x42 or 0x22 records overwrite earlier values, and a later 0xFC record
                // replaces the shared-string list.
                case 0x42:

                    if (r.Data.Length >= 2)
                        codepage = BinaryPrimitives.ReadUInt16LittleEndian(r.Data);

                    break;
                case 0x22:

                    if (r.Data.Length >= 2)
                        date1904 = BinaryPrimitives.ReadUInt16LittleEndian(r.Data) == 1;

                    break;
                case 0xFC:
                    sst = ReadSst(r);
                    break;
                case 0x1E:
                case 0x41E:

                    if (r.Data.Length >= 3)
                    {
                        ushort id = BinaryPrimitives.ReadUInt16LittleEndian(r.Data);

                        // The format id comes first. The string follows it, either in the BIFF8
                        // layout or as a 1-byte length plus Latin-1 bytes, clamped to the payload.
                        formats[id] = biff8
                            ? ReadXlString(r.Data, 2, out _)
                            : System.Text.Encoding.Latin1.GetString(r.Data, 3,
                                Math.Min(r.Data[2], r.Data.Length - 3));
                    }

                    break;
                case 0xE0:

                    // The XF's format id is at offset 2. The list position is the XF index used by
                    // Fmt.
                    if (r.Data.Length >= 4)
                        xfFormats.Add(BinaryPrimitives.ReadUInt16LittleEndian(r.Data.AsSpan(2)));

                    break;
                case 0x85:

                    if (r.Data.Length >= 8)
                    {
                        // The sheet entry holds a stream offset at 0, a type byte at 5 and the
                        // name at 6. Only entries of type 0 become sheets.
                        int off = BinaryPrimitives.ReadInt32LittleEndian(r.Data);
                        byte typ = r.Data[5];

                        string name = biff8
                            ? ReadShortString(r.Data, 6)
                            : System.Text.Encoding.Latin1.GetString(r.Data, 7,
                                Math.Min(r.Data[6], r.Data.Length - 7));

                        if (typ == 0)
                            bsheets.Add((name, off));
                    }

                    break;
            }
        }

        System.Text.Encoding Ansi()
        {
            try
            {
                // In .NET, 1200 is UTF-16, which cannot decode the single-byte text `ansi` is used
                // for, so 1252 is substituted. An unavailable codepage falls back to Latin-1.
                return System.Text.Encoding.GetEncoding(codepage == 1200 ? 1252 : codepage);
            }
            catch
            {
                return System.Text.Encoding.Latin1;
            }
        }

        var ansi = Ansi();
        var output = new List<Sheet>();

        foreach (var (name, offset) in bsheets)
        {
            // Rows are keyed by index in a sorted map so output rows come out in ascending order
            // whatever order the records used.
            var cells = new SortedDictionary<int, Dictionary<int, string>>();

            void Put(int row, int col, string value)
            {
                // Empty values and columns above 0x3FFF (16383) are never stored.
                if (value.Length == 0 || col > 0x3FFF)
                    return;

                if (!cells.TryGetValue(row, out var rowDict) && cells.Count >= MaxRows)
                    return;

                if (rowDict == null)
                    cells[row] = rowDict = new();

                rowDict[col] = value;
            }

            // A sheet whose offset matches no record still appears in the output, with no rows.
            int at = recs.FindIndex(r => r.Offset == offset);

            if (at < 0)
            {
                output.Add(new(name, new(), new(), 0));
                continue;
            }

            // Holds the row and column of a formula whose string result arrives in a later 0x207
            // record. (-1, -1) means none is pending.
            var pending = (-1, -1);

            for (int i = at + 1; i < recs.Count; i++)
            {
                var rc = recs[i];
                var d = rc.Data;

                if (rc.Type == 0x0A)
                    break;

                switch (rc.Type)
                {
                    case 0xFD:

                        if (d.Length >= 10)
                        {
                            int sj = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(6));
                            // An out-of-range shared-string index yields "", which Put discards.
                            Put(U16(d, 0), U16(d, 2), sj >= 0 && sj < sst.Count ? sst[sj] : "");
                        }

                        break;
                    case 0x203:

                        if (d.Length >= 14)
                            Put(U16(d, 0), U16(d, 2),
                                Fmt(U16(d, 4), BinaryPrimitives.ReadDoubleLittleEndian(d.AsSpan(6))));

                        break;
                    case 0x27E:

                        if (d.Length >= 10)
                            Put(U16(d, 0), U16(d, 2), Fmt(U16(d, 4), Rk(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(6)))));

                        break;
                    // After the row and first column come 6-byte (XF, RK) pairs, and the last 2
                    // bytes hold the last column. For example, an 18-byte payload gives two cells
                    // at c0 and c0+1.
                    case 0xBD:
                    { 
                        if (d.Length < 6)
                            break;

                        int rr = U16(d, 0);
                        int c0 = U16(d, 2);
                        int p2 = 4;

                        while (p2 + 6 <= d.Length - 2)
                        {
                            Put(rr, c0, Fmt(U16(d, p2), Rk(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p2 + 2)))));
                            p2 += 6;
                            c0++;
                        }

                        break;
                    }
                    case 0x204:

                        if (d.Length >= 8)
                            Put(U16(d, 0), U16(d, 2),
                                biff8 ? ReadXlString(d, 6, out _) : ansi.GetString(d, 8, Math.Min(U16(d, 6), d.Length - 8)));

                        break;
                    case 0xD6:

                        if (d.Length >= 8)
                            Put(U16(d, 0), U16(d, 2), ansi.GetString(d, 8, Math.Min(U16(d, 6), d.Length - 8)));

                        break;
                    case 0x205:

                        if (d.Length >= 8)
                            Put(U16(d, 0), U16(d, 2),
                                d[7] == 0 ? d[6] != 0 ? "TRUE" : "FALSE" : ErrorText(d[6]));

                        break;
                    case 0x06:
                    {
                        if (d.Length < 14)
                            break;

                        int rr = U16(d, 0);
                        int c0 = U16(d, 2);

                        // When bytes 12–13 are 0xFF, byte 6 gives the result kind: 0 means a
                        // string follows in a 0x207 record, 1 a boolean, 2 an error. Otherwise the
                        // 8 bytes at 6 are a double.
                        if (d[12] == 0xFF && d[13] == 0xFF)
                        {
                            switch (d[6])
                            {
                                case 0:
                                    pending = (rr, c0);
                                    break;
                                case 1:
                                    Put(rr, c0, d[8] != 0 ? "TRUE" : "FALSE");
                                    break;
                                case 2:
                                    Put(rr, c0, ErrorText(d[8]));
                                    break;
                            }
                        }
                        else
                        {
                            Put(rr, c0, Fmt(U16(d, 4), BinaryPrimitives.ReadDoubleLittleEndian(d.AsSpan(6))));
                        }

                        break;
                    }
                    case 0x207:

                        // A 0x207 with no pending formula is ignored, and the pending slot is
                        // cleared after one use.
                        if (pending.Item1 >= 0)
                        {
                            Put(pending.Item1, pending.Item2,
                                biff8 ? ReadXlString(d, 0, out _) : ansi.GetString(d, 2, Math.Min(U16(d, 0), d.Length - 2)));

                            pending = (-1, -1);
                        }

                        break;
                }
            }

            // Rows become dense arrays padded with "". `cols` holds each row's 1-based number in
            // parallel. For example, row index 4 with columns 0 and 2 gives ["a", "", "c"] and
            // number 5.
            var rows = new List<string[]>();
            var cols = new List<int>();
            int width = 0;

            foreach (var (r, rowDict) in cells)
            {
                int w = rowDict.Keys.Max() + 1;
                var arr = new string[w];

                for (int c = 0; c < w; c++)
                    arr[c] = rowDict.GetValueOrDefault(c) ?? "";

                rows.Add(arr);
                cols.Add(r + 1);
                width = Math.Max(width, w);
            }

            output.Add(new(name, rows, cols, width));
        }

        return output;
    }

    /// <summary>
    /// Returns 0 instead of throwing when fewer than two bytes remain.
    /// </summary>
    private static int U16(byte[] d, int at) =>
        at + 2 <= d.Length ? BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)) : 0;

    private static double Rk(uint rk)
    {
        // With bit 1 set, the top 30 bits are a signed integer; otherwise they are the high bits
        // of a double. Bit 0 divides by 100: 502 gives 125, and 503 gives 1.25.
        double v = (rk & 2) != 0 ? (int)rk >> 2 : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFC) << 32);
        return (rk & 1) == 0 ? v : v / 100;
    }

    /// <summary>
    /// Unrecognised error codes show as "#ERR".
    /// </summary>
    private static string ErrorText(byte code) => code switch
    {
        0x00 => "#NULL!",
        0x07 => "#DIV/0!",
        0x0F => "#VALUE!",
        0x17 => "#REF!",
        0x1D => "#NAME?",
        0x24 => "#NUM!",
        0x2A => "#N/A",
        _ => "#ERR"
    };

    /// <summary>
    /// Layout: 2-byte character count, a flag byte whose bit 0 means UTF-16, then the characters.
    /// The length is clamped to the payload, and `&amp; ~1` drops an odd trailing byte.
    /// </summary>
    private static string ReadXlString(byte[] d, int at, out int end)
    {
        end = at;

        if (at + 3 > d.Length)
            return "";

        int cch = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at));
        bool hi = (d[at + 2] & 1) != 0;
        int p = at + 3;
        int n = Math.Min(cch * (hi ? 2 : 1), d.Length - p);
        end = p + n;

        return hi
            ? System.Text.Encoding.Unicode.GetString(d, p, n & ~1)
            : System.Text.Encoding.Latin1.GetString(d, p, n);
    }

    /// <summary>
    /// Same as ReadXlString but with a 1-byte character count; no end position is reported.
    /// </summary>
    private static string ReadShortString(byte[] d, int at)
    {
        if (at + 2 > d.Length)
            return "";

        byte cch = d[at];
        bool hi = (d[at + 1] & 1) != 0;
        int p = at + 2;
        int n = Math.Min(cch * (hi ? 2 : 1), d.Length - p);

        return hi
            ? System.Text.Encoding.Unicode.GetString(d, p, n & ~1)
            : System.Text.Encoding.Latin1.GetString(d, p, n);
    }

    /// <summary>
    /// Shared strings are read across the record payload and its continuation payloads as one
    /// sequence of segments, starting after the 8 header bytes.
    /// </summary>
    private static List<string> ReadSst(Rec r)
    {
        var segs = new List<byte[]> { r.Data };
        segs.AddRange(r.Continues);

        int seg = 0, pos = Math.Min(8, r.Data.Length);

        bool Next()
        {
            seg++;
            pos = 0;
            return seg < segs.Count;
        }

        // Moves to the next segment only once the current one is fully consumed. It returns false
        // when a field of s bytes would straddle a boundary.
        bool Ensure(int s)
        {
            while (seg < segs.Count && pos + s > segs[seg].Length)
            {
                if (pos < segs[seg].Length)
                    return false;

                if (!Next())
                    return false;
            }

            return seg < segs.Count;
        }

        int ReadU16()
        {
            ushort v = BinaryPrimitives.ReadUInt16LittleEndian(segs[seg].AsSpan(pos));
            pos += 2;
            return v;
        }

        int ReadI32()
        {
            int v = BinaryPrimitives.ReadInt32LittleEndian(segs[seg].AsSpan(pos));
            pos += 4;
            return v;
        }

        void Skip(int n)
        {
            while (n > 0 && seg < segs.Count)
            {
                int k = Math.Min(n, segs[seg].Length - pos);
                pos += k;
                n -= k;

                if (n > 0 && !Next())
                    return;
            }
        }

        int count = r.Data.Length >= 8
            ? BinaryPrimitives.ReadInt32LittleEndian(r.Data.AsSpan(4))
            : 0;

        // Preallocation is capped at two million entries, but the loop still runs for the full
        // declared count.
        var strings = new List<string>(Math.Max(0, Math.Min(count, 2_000_000)));

        for (int n = 0; n < count; n++)
        {
            if (!Ensure(3))
                break;

            int cch = ReadU16();
            bool wide = (segs[seg][pos++] & 1) != 0;
            bool richflag = (segs[seg][pos - 1] & 0x08) != 0, ime = (segs[seg][pos - 1] & 0x04) != 0;
            int cRuns = 0, cbExt = 0;

            if (richflag)
            {
                if (!Ensure(2))
                    break;

                cRuns = ReadU16();
            }

            if (ime)
            {
                if (!Ensure(4))
                    break;

                cbExt = ReadI32();
            }

            var sb = new System.Text.StringBuilder(cch);
            int remaining = cch;

            while (remaining > 0)
            {
                if (pos >= segs[seg].Length)
                {
                    if (!Next())
                        break;

                    // A string continued in a new segment starts with a flag byte that restates
                    // whether its characters are 8-bit or UTF-16.
                    wide = (segs[seg][pos++] & 1) != 0;
                }

                int avail = segs[seg].Length - pos;
                int take = Math.Min(remaining, wide ? avail / 2 : avail);

                // A single leftover byte cannot hold a UTF-16 character, so it is skipped and
                // reading resumes in the next segment.
                if (take <= 0)
                {
                    pos = segs[seg].Length;
                    continue;
                }

                sb.Append(wide
                    ? System.Text.Encoding.Unicode.GetString(segs[seg], pos, take * 2)
                    : System.Text.Encoding.Latin1.GetString(segs[seg], pos, take));

                pos += take * (wide ? 2 : 1);
                remaining -= take;
            }

            strings.Add(sb.ToString());
            // Formatting runs take 4 bytes each, and `cbExt` bytes of extra data follow. Both are
            // skipped, possibly across segments.
            Skip(cRuns * 4 + cbExt);
        }

        return strings;
    }
}

/*
 * Reads an .xlsx workbook in stages that must run in this order. First, workbook.xml supplies the
 * sheet names, the 1904 date flag and the sheet paths, resolved through relationships. Next,
 * sharedStrings.xml and styles.xml build lookup tables. Finally, each sheet part is streamed and
 * its cells are turned into text using those tables. Each sheet becomes dense string rows plus
 * their original row numbers. A sheet whose part is absent still appears, empty.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace SeldaRia.Viewer;

/// <summary>Reads .xlsx — shared strings by index, sheets via r:id, formula fallback, cell styles through styles.xml cellXfs.</summary>
public static class XlsxReader
{
    /// <summary>
    /// Rows past this count in a sheet are left out of the result.
    /// </summary>
    private const int MaxRows = 300000;

    public static List<Sheet> Read(OfficeZip zip)
    {
        byte[] wb = zip.Bytes("xl/workbook.xml")
            ?? throw new OfficeException("This workbook has no xl/workbook.xml.");
        Dictionary<string, (string Target, bool External)> rels = zip.Rels("xl/workbook.xml");
        var list = new List<(string Name, string Path)>();
        bool date1904 = false;
        OfficeXml.Pull(wb, (p, ev) =>
        {
            if (ev != XmlNodeType.Element) return;
            if (p.LocalName == "sheet")
            {
                string name = OfficeXml.Attr(p, "name") ?? "Sheet";
                // A sheet whose r:id is missing or not among the relationships is left out
                // entirely.
                if (OfficeXml.Attr(p, "r:id") is { } rid && rels.TryGetValue(rid, out var r))
                    list.Add((name, r.Target));
            }
            // This flag moves the date epoch that NumberFormat uses for every date cell in the
            // workbook.
            if (p.LocalName == "workbookPr" && OfficeXml.Attr(p, "date1904") is "1" or "true") date1904 = true;
        });

        // Shared strings.
        var strings = new List<string>();
        byte[]? sst = zip.Bytes("xl/sharedStrings.xml");
        if (sst != null)
        {
            var cur = new StringBuilder();
            // Text inside rPh is excluded, so phonetic runs never join the shared string. Each
            // closing si adds one entry, whose index is its position in the list.
            bool inT = false, inRph = false;
            OfficeXml.Pull(sst, (p, ev) =>
            {
                switch (ev)
                {
                    case XmlNodeType.Element:
                        if (p.LocalName == "si") cur.Clear();
                        else if (p.LocalName == "t") inT = true;
                        else if (p.LocalName == "rPh") inRph = true;
                        break;
                    case XmlNodeType.Text: if (inT && !inRph) cur.Append(p.Value); break;
                    case XmlNodeType.EndElement:
                        if (p.LocalName == "t") inT = false;
                        else if (p.LocalName == "rPh") inRph = false;
                        else if (p.LocalName == "si") strings.Add(cur.ToString());
                        break;
                }
            });
        }

        // Styles → per-xf number format.
        var customFormats = new Dictionary<int, string>();
        var xfFormats = new List<int>();
        byte[]? styles = zip.Bytes("xl/styles.xml");
        if (styles != null)
        {
            // Only xf elements inside cellXfs are counted, so a cell's s attribute indexes this
            // list by position.
            bool inCellXfs = false;
            OfficeXml.Pull(styles, (p, ev) =>
            {
                if (ev == XmlNodeType.Element)
                {
                    switch (p.LocalName)
                    {
                        case "numFmt":
                            if (int.TryParse(OfficeXml.Attr(p, "numFmtId"), out int id))
                                customFormats[id] = OfficeXml.Attr(p, "formatCode") ?? "";
                            break;
                        case "cellXfs": inCellXfs = true; break;
                        case "xf" when inCellXfs:
                            xfFormats.Add(int.TryParse(OfficeXml.Attr(p, "numFmtId"), out int f) ? f : 0);
                            break;
                    }
                }
                else if (ev == XmlNodeType.EndElement && p.LocalName == "cellXfs") inCellXfs = false;
            });
        }

        // Maps a style index to its numFmtId and custom code. It falls back to id 0 when the index
        // is out of range, and to an empty code when no numFmt matches. Text that does not parse
        // as a number is returned unchanged.
        string Fmt(int style, string raw) => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? NumberFormat.Format(v, style < xfFormats.Count ? xfFormats[style] : 0, customFormats.GetValueOrDefault(style < xfFormats.Count ? xfFormats[style] : 0) ?? "", date1904)
            : raw;

        var output = new List<Sheet>();
        foreach ((string name, string path) in list)
        {
            byte[]? data = zip.Bytes(path);
            if (data == null) { output.Add(new Sheet(name, [], [], 0)); continue; }
            var rows = new List<string[]>();
            var numbers = new List<int>();
            int maxCol = 0, rowNum = 0, col = 0, style = 0, autoRow = 0, autoCol = 0;
            string type = "";
            var value = new StringBuilder();
            var formula = new StringBuilder();
            bool inV = false, inF = false, inIs = false;
            var cells = new Dictionary<int, string>();
            OfficeXml.Pull(data, (p, ev) =>
            {
                switch (ev)
                {
                    case XmlNodeType.Element:
                        switch (p.LocalName)
                        {
                            case "row":
                                // A row without an r attribute takes the number after the previous
                                // row's, and column counting restarts.
                                rowNum = int.TryParse(OfficeXml.Attr(p, "r"), out int r) ? r : autoRow + 1;
                                autoRow = rowNum; cells = new Dictionary<int, string>(); autoCol = 0; break;
                            case "c":
                                string? refAttr = OfficeXml.Attr(p, "r");
                                // A cell without r takes the column after the previous cell in the
                                // row.
                                col = refAttr != null ? ColIndex(refAttr) : autoCol;
                                autoCol = col + 1;
                                type = OfficeXml.Attr(p, "t") ?? "n";
                                style = int.TryParse(OfficeXml.Attr(p, "s"), out int s) ? s : 0;
                                value.Clear(); formula.Clear(); break;
                            case "v": inV = true; break;
                            case "f": inF = true; break;
                            case "is": inIs = true; break;
                            // A t element carries a value only inside is, the inline-string
                            // wrapper.
                            case "t": if (inIs) inV = true; break;
                        }
                        break;
                    case XmlNodeType.Text:
                        if (inV) value.Append(p.Value);
                        else if (inF) formula.Append(p.Value);
                        break;
                    case XmlNodeType.EndElement:
                        switch (p.LocalName)
                        {
                            case "v": inV = false; break;
                            case "f": inF = false; break;
                            case "t": if (inIs) inV = false; break;
                            case "is": inIs = false; break;
                            case "c":
                            {
                                string raw = value.ToString();
                                // An out-of-range shared-string index gives an empty string.
                                // Booleans become TRUE or FALSE, string and error types pass
                                // through raw, and anything else is formatted as a number.
                                string text = type switch
                                {
                                    "s" => int.TryParse(raw, out int i) && i < strings.Count ? strings[i] : "",
                                    "b" => raw == "1" ? "TRUE" : "FALSE",
                                    "str" or "inlineStr" or "e" => raw,
                                    _ => raw.Length == 0 ? "" : Fmt(style, raw),
                                };
                                // A cell with no displayable value but a formula shows the formula
                                // text behind an equals sign.
                                if (text.Length == 0 && formula.Length > 0) text = "=" + formula;
                                // Columns outside 0..16383 are dropped, including -1 from a
                                // reference with no letters. maxCol tracks the widest column
                                // across the whole sheet.
                                if (text.Length > 0 && col is >= 0 and < 16384) { cells[col] = text; if (col + 1 > maxCol) maxCol = col + 1; }
                                break;
                            }
                            case "row":
                                if (cells.Count > 0 && rows.Count < MaxRows)
                                {
                                    // The row array runs to the highest filled column, so gaps
                                    // become empty strings. Rows with no cells are skipped, while
                                    // numbers keeps the real row numbers of the stored rows.
                                    int width = cells.Keys.Max() + 1;
                                    var row = new string[width];
                                    for (int i = 0; i < width; i++) row[i] = cells.GetValueOrDefault(i) ?? "";
                                    rows.Add(row);
                                    numbers.Add(rowNum);
                                }
                                break;
                        }
                        break;
                }
            });
            output.Add(new Sheet(name, rows, numbers, maxCol));
        }
        return output;
    }

    /// <summary>
    /// Turns the leading letters of an A1-style reference into a zero-based column, stopping at the
    /// first non-letter. For "AB12", A gives 1, then 1 × 26 + 2 = 28, returned as 27. A reference
    /// with no letters gives -1.
    /// </summary>
    private static int ColIndex(string reference)
    {
        int n = 0;
        foreach (char c in reference)
        {
            if (!char.IsLetter(c)) break;
            n = n * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }
        return n - 1;
    }
}

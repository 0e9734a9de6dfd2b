/*
 * Reads every table in content.xml in a single streaming pass, with the current sheet, row and
 * cell held in variables the event callback captures. Each table start resets the sheet state, and
 * each table end emits a Sheet. Cell text is built from text:p, text:s and text:tab content. Typed
 * cells (percentage, date, boolean) instead take a preformatted value from their attributes.
 * Repeat counts on rows, cells and spaces are expanded but capped, so a small file cannot inflate
 * into huge tables.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace SeldaRia.Viewer;

/// <summary>Reads .ods — tables, repeated rows/cells (capped to stop repeat bombs), covered cells, formatted values.</summary>
public static class OdsReader
{
    public static List<Sheet> Read(OfficeZip zip)
    {
        byte[] content = zip.Bytes("content.xml")
            ?? throw new OfficeException("This OpenDocument file has no content.xml.");
        var output = new List<Sheet>();

        string name = "";
        var rows = new List<string[]>();
        var numbers = new List<int>();
        // inP counts open text:p elements, so only paragraph text is collected. annStart marks
        // where annotation text begins in the builder.
        int maxCol = 0, rowNum = 0, rowRepeat = 1, cellRepeat = 1, inP = 0, annStart = 0;
        var cells = new List<string>();
        string? cellValue = null;
        var text = new StringBuilder();
        bool inCell = false;

        OfficeXml.Pull(content, (p, ev) =>
        {
            switch (ev)
            {
                case XmlNodeType.Element:
                    switch (p.Name)
                    {
                        case "table:table":
                            name = OfficeXml.Attr(p, "table:name") ?? $"Sheet {output.Count + 1}";
                            // Row numbering and sheet width restart for each table.
                            rows = []; numbers = []; maxCol = 0; rowNum = 0; break;
                        case "table:table-row":
                            rowRepeat = int.TryParse(OfficeXml.Attr(p, "table:number-rows-repeated"), out int rr) ? rr : 1;
                            cells = []; break;
                        case "table:table-cell" or "table:covered-table-cell":
                            inCell = true;
                            cellRepeat = int.TryParse(OfficeXml.Attr(p, "table:number-columns-repeated"), out int cr) ? cr : 1;
                            text.Clear();
                            // For typed cells, the attribute value is used in place of the
                            // collected paragraph text when the cell closes. A percentage of 0.25
                            // becomes "25%".
                            cellValue = OfficeXml.Attr(p, "office:value-type") switch
                            {
                                "percentage" when double.TryParse(OfficeXml.Attr(p, "office:value"), NumberStyles.Float, CultureInfo.InvariantCulture, out double per) => NumberFormat.General(per * 100) + "%",
                                "date" when OfficeXml.Attr(p, "office:date-value") is { } d => NumberFormat.OdfDate(d),
                                "boolean" when OfficeXml.Attr(p, "office:boolean-value") is { } b => b.ToUpperInvariant(),
                                _ => null,
                            };
                            break;
                        case "text:p":
                            // A newline separates paragraphs after the first one in a cell.
                            if (inCell && text.Length > 0) text.Append('\n');
                            inP++; break;
                        // text:c gives the number of spaces, capped at 100. A missing or
                        // unparsable count means one space.
                        case "text:s" when inP > 0: text.Append(' ', int.TryParse(OfficeXml.Attr(p, "text:c"), out int sp) ? Math.Min(sp, 100) : 1); break;
                        case "text:tab" when inP > 0: text.Append('\t'); break;
                        case "office:annotation": annStart = text.Length; break;
                    }
                    break;
                case XmlNodeType.Text:
                    if (inP > 0) text.Append(p.Value);
                    break;
                case XmlNodeType.EndElement:
                    switch (p.Name)
                    {
                        case "text:p": inP--; break;
                        // Cutting the builder back to annStart drops the comment's text, so
                        // annotations never show as cell content.
                        case "office:annotation": text.Length = Math.Min(annStart, text.Length); break;
                        case "table:table-cell" or "table:covered-table-cell":
                            {
                                string s = cellValue ?? text.ToString();
                                // Empty repeated cells are capped at 64 copies and filled ones at
                                // 1024. A trailing run of empties is trimmed at row end anyway.
                                int n = s.Length == 0 ? Math.Min(cellRepeat, 64) : Math.Min(cellRepeat, 1024);
                                for (int i = 0; i < n; i++) cells.Add(s);
                                inCell = false;
                                break;
                            }
                        // Trailing empty cells are removed first, so padding repeats do not widen
                        // the sheet.
                        case "table:table-row":
                            while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
                            // Blank rows are not stored, but they still advance rowNum by their
                            // full repeat, so later rows keep their document numbers.
                            if (cells.Count > 0)
                            {
                                // Each repeated copy gets its own row number. Copies past 10000
                                // are dropped, and their numbers are not counted.
                                for (int i = 0; i < Math.Min(rowRepeat, 10000); i++)
                                {
                                    rows.Add([.. cells]);
                                    numbers.Add(++rowNum);
                                }
                                maxCol = Math.Max(maxCol, cells.Count);
                            }
                            else rowNum += rowRepeat;
                            break;
                        case "table:table":
                            output.Add(new Sheet(name, rows, numbers, maxCol));
                            break;
                    }
                    break;
            }
        });
        return output;
    }
}

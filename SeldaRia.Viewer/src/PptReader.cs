/*
 * Reads slide text from a legacy binary presentation in two phases. Walk recursively scans
 * records, each with an 8-byte header of version and instance, type and length, and files text
 * into three lists: slides, notes, and text found inside slide records. Rendering then builds one
 * HTML section per slide, falling back to the slide-record text when no slide list was found,
 * together with a plain-text copy.
 */
using System.Buffers.Binary;
using System.Text;

namespace SeldaRia.Viewer;

// Legacy binary .ppt (OLE compound): text is read from the "PowerPoint Document" stream's records —
// slide text and titles from the slide list, notes text from the notes list, plus text held in the slide records.
// Pictures, animations and layouts are ignored.
public static class PptReader {
    public static DocPage Read(Cfb cfb) {
        byte[] doc = cfb.Read("PowerPoint Document") ?? throw new OfficeException("This isn't a PowerPoint presentation.");
        // Each slide holds its shapes' texts paired with a placeholder type.
        var slides = new List<(List<(int phType, string text)> shapes, List<string> notes)>();
        var notes = new List<List<string>>();
        var drawingText = new List<List<string>>();
        // listInstance is the instance of the enclosing slide list, -2 inside a slide record and
        // -1 elsewhere; other containers pass it on unchanged. Recursion stops below depth 40.
        void Walk(int start, int end, int listInstance, int depth) {
            // Starts at 1 for each container, which renders as a bullet list; a 3999 record
            // changes it for the text records after it at this level.
            int phType = 1;
            for (int p = start; p + 8 <= end && depth < 40; ) {
                ushort ver = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(p));
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(p + 2));
                int len = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(p + 4));
                int body = p + 8;
                // A negative length or a record running past its container ends the scan at this
                // level.
                if (len < 0 || body + len > end) break;
                // A low nibble of 0xF marks a container; the upper 12 bits are the instance.
                bool container = (ver & 0xF) == 0xF;
                int inst = ver >> 4;
                if (container) {
                    if (type == 4080) Walk(body, body + len, inst, depth + 1);       // slide list (0 = slides, 2 = notes)
                    else if (type == 1006) {                                          // slide record
                        drawingText.Add(new List<string>());
                        Walk(body, body + len, -2, depth + 1);
                    }
                    else Walk(body, body + len, listInstance, depth + 1);
                    p = body + len;
                    continue;
                }
                switch (type) {
                    // Each 1011 record opens a new slide or notes entry; later text attaches to
                    // the last one opened.
                    case 1011: if (listInstance == 0) slides.Add((new(), new())); else if (listInstance == 2) notes.Add(new()); break;
                    case 3999: if (len >= 4) phType = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(body)); break;
                    case 4000: case 4008: case 4026: {
                        // Type 4008 is one byte per character in Latin-1; the others are UTF-16LE,
                        // with an odd length rounded down to whole characters.
                        string txt = type == 4008 ? Encoding.Latin1.GetString(doc, body, len) : Encoding.Unicode.GetString(doc, body, len & ~1);
                        txt = txt.Replace('\r', '\n').Replace('\v', '\n').Trim();
                        if (txt.Length == 0) break;
                        if (listInstance == 0 && slides.Count > 0)
                            slides[^1].shapes.Add((phType, txt));
                        else if (listInstance == 2 && notes.Count > 0)
                            notes[^1].Add(txt);
                        else if (listInstance == -2 && drawingText.Count > 0 && type != 4026)
                            drawingText[^1].Add(txt);
                        break;
                    }
                }
                p = body + len;
            }
        }
        Walk(0, doc.Length, -1, 0);
        // Fallback slides use type 4, so their text renders as paragraphs, not bullets.
        if (slides.Count == 0 && drawingText.Count > 0)
            // No slide list found but the slide records hold text — present it as slides.
            slides.AddRange(drawingText.Select(d => (d.Select(t => (4, t)).ToList(), new List<string>())));
        var body2 = new StringBuilder();
        var text = new StringBuilder();
        for (int i = 0; i < slides.Count; i++) {
            var shapes = slides[i].shapes;
            // Text held in the slide record isn't always in the slide list, so append any not already there.
            if (i < drawingText.Count)
                foreach (string t in drawingText[i]) if (!shapes.Any(x => x.text == t)) shapes.Add((4, t));
            // The title is the first shape of type 0 or 6; when there is none, the default tuple
            // gives a null text.
            string? title = shapes.FirstOrDefault(t => t.phType is 0 or 6).text;
            body2.Append($"<section class=\"pslide\"><div class=\"num\">Slide {i + 1}</div>");
            if (title != null) body2.Append("<h2>").Append(OfficeXml.Esc(title)).Append("</h2>");
            foreach (var (phType, txt) in shapes) {
                // Every shape whose text equals the title is skipped, duplicates included.
                if (txt == title) continue; // shown as heading above
                var lines = txt.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // Types 1, 7 and 8 render as a bullet list, one item per non-empty line; other
                // types give one p per line.
                if (phType is 1 or 7 or 8 && lines.Length > 0) {
                    body2.Append("<ul>"); foreach (var l in lines) body2.Append("<li>").Append(OfficeXml.Esc(l)).Append("</li>"); body2.Append("</ul>");
                } else foreach (var l in lines) body2.Append("<p>").Append(OfficeXml.Esc(l)).Append("</p>");
            }
            // Notes are matched by position: the i-th notes entry goes with the i-th slide.
            if (i < notes.Count && notes[i].Count > 0)
                body2.Append("<div class=\"notes\"><b>Notes</b><br>").Append(OfficeXml.Esc(string.Join("\n", notes[i])).Replace("\n", "<br>")).Append("</div>");
            body2.Append("</section>");
            // The plain-text copy includes the title and every shape, unescaped.
            text.Append($"Slide {i + 1}\n").Append(string.Join("\n", shapes.Select(t => t.text))).Append("\n\n");
        }
        if (slides.Count == 0) throw new OfficeException("No slide text was found in this presentation.");
        return new DocPage(body2.ToString(), text.ToString(), "PowerPoint 97–2003 presentation: slide text only (no layout or pictures).");
    }
}

/*
 * Converts a Word .docx package into an HTML fragment and a plain-text copy, returned together as
 * a DocPage. Parts are streamed in order: styles.xml shows which style ids are headings or list
 * members, numbering.xml shows which list levels are ordered, and document.xml is then walked by
 * one event callback whose paragraph, run and table state lives in captured locals. Run text is
 * buffered and flushed into the paragraph buffer at each run end. Each paragraph is written at its
 * end tag as a list item, heading or p, with a stack of open lists following ilvl changes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SeldaRia.Viewer;

public static class DocxReader {
    public static DocPage Read(OfficeZip zip) {
        byte[] xml = zip.Bytes("word/document.xml") ?? throw new OfficeException("This Word document has no word/document.xml.");
        var rels = zip.Rels("word/document.xml");
        var headings = new Dictionary<string, int>();        // styleId → 1..6 (Heading n), 0=Title, 2=Subtitle
        var styleNum = new Dictionary<string, (string numId, int ilvl)>(); // styleId → list it belongs to
        if (zip.Bytes("word/styles.xml") is { } stylesXml) {
            // Holds the style being read; it stays set for all child elements until the next
            // w:style.
            string? id = null;
            OfficeXml.Pull(stylesXml, (p, ev) => {
                if (ev != XmlNodeType.Element) return;
                switch (p.Name) {
                    case "w:style": id = OfficeXml.Attr(p, "w:styleId"); break;
                    case "w:name" when id != null: {
                        string nm = (OfficeXml.Attr(p, "w:val") ?? "").ToLowerInvariant();
                        // The name is lower-cased first, so "Heading 3" matches and maps to level
                        // 3.
                        var m = Regex.Match(nm, @"^heading (\d)"); if (m.Success) headings[id] = int.Parse(m.Groups[1].Value);
                        if (nm == "title") headings[id] = 0; if (nm == "subtitle") headings[id] = 2; break;
                    }
                    // outlineLvl is zero-based, so 0 gives level 1 and 5 gives 6; values of 6 or
                    // more are ignored. A style whose heading level is already known keeps it.
                    case "w:outlineLvl" when id != null && !headings.ContainsKey(id) && int.TryParse(OfficeXml.Attr(p, "w:val"), out int l) && l < 6: headings[id] = l + 1; break;
                    // A numId of "0" is ignored, and any ilvl already stored for the style is
                    // kept.
                    case "w:numId" when id != null: { string v = OfficeXml.Attr(p, "w:val"); if (v != null && v != "0") styleNum[id] = (v, styleNum.GetValueOrDefault(id).ilvl); break; }
                    // The ContainsKey guard means a level is stored only after the style's numId
                    // has been seen; an unparsable value becomes 0.
                    case "w:ilvl" when id != null && styleNum.ContainsKey(id): styleNum[id] = (styleNum[id].numId, int.TryParse(OfficeXml.Attr(p, "w:val"), out int l2) ? l2 : 0); break;
                }
            });
        }
        // numId → (abstract num, ilvl) → is the list numbered? numId maps via abstractNumId
        var abstractFmt = new Dictionary<string, Dictionary<int, bool>>(); // abstractNumId → ilvl → isOrdered
        // Maps each concrete numId to its abstractNumId.
        var numToAbstract = new Dictionary<string, string>();
        if (zip.Bytes("word/numbering.xml") is { } numXml) {
            // Setting abs clears num and the reverse, so numFmt elements inside w:num are not
            // recorded.
            string? abs = null, num = null; int lvl = 0;
            OfficeXml.Pull(numXml, (p, ev) => {
                if (ev != XmlNodeType.Element) return;
                switch (p.Name) {
                    case "w:abstractNum": abs = OfficeXml.Attr(p, "w:abstractNumId"); num = null; break;
                    // Remembers the level index that the following numFmt applies to.
                    case "w:lvl": lvl = int.TryParse(OfficeXml.Attr(p, "w:ilvl"), out int l) ? l : 0; break;
                    case "w:numFmt" when abs != null && num == null:
                        string v = OfficeXml.Attr(p, "w:val");
                        if (!abstractFmt.TryGetValue(abs, out var map)) abstractFmt[abs] = map = new();
                        // Any format other than bullet or none counts as ordered, for example
                        // decimal or lowerRoman.
                        map[lvl] = v is not ("bullet" or "none"); break;
                    case "w:num": num = OfficeXml.Attr(p, "w:numId"); abs = null; break;
                    case "w:abstractNumId" when num != null: { string a = OfficeXml.Attr(p, "w:val"); if (a != null) numToAbstract[num] = a; break; }
                }
            });
        }
        // output collects the HTML; text gets one line per paragraph.
        var output = new StringBuilder(); var text = new StringBuilder();
        string? pStyle = null, numIdP = null; int ilvl = 0; string? align = null;
        // A stack of open list elements, one per level from the outermost to the deepest, each
        // with its ol or ul tag.
        var lists = new List<(string tag, int ilvl)>();
        // Closes every open list deeper than toLevel, writing the pending li end tag with each;
        // the default of -1 closes all of them.
        void CloseListsTo(int toLevel = -1) { while (lists.Count > 0 && lists[^1].ilvl > toLevel) { output.Append("</li></").Append(lists[^1].tag).Append('>'); lists.RemoveAt(lists.Count - 1); } }
        // Returns false (bullet) when the numId, its abstract list or the level is unknown.
        bool OrderedFor(string numId, int level) => numToAbstract.TryGetValue(numId, out string? a) && abstractFmt.TryGetValue(a, out var m) && m.GetValueOrDefault(level);
        var runText = new StringBuilder(); var para = new StringBuilder();
        // inPPr keeps run formatting found inside paragraph properties from being applied; inText
        // limits text capture to w:t contents.
        bool inPPr = false, inRPr = false, inText = false;
        bool bold = false, italic = false, underline = false, strike = false; string? color = null, highlight = null;
        string? vert = null; int? size = null; string? link = null;
        int cellSpan = 1;
        // Wraps the buffered run in a span and formatting tags, closing them in reverse order so
        // they nest; with no buffered text it writes nothing.
        void FlushRun() {
            if (runText.Length == 0) return;
            var style = new StringBuilder(); string extraClass = "";
            // Colours that IsDark reports as dark also get the class dk.
            if (color != null) { style.Append("color:#").Append(color).Append(';'); if (OfficeXml.IsDark(color)) extraClass = " class=\"dk\""; }
            // w:sz is in half-points: 24 gives 12pt and 21 gives 10.5pt, formatted with the
            // invariant culture so the decimal separator is a dot.
            if (size != null) style.Append("font-size:").Append((size.Value / 2.0).ToString(CultureInfo.InvariantCulture)).Append("pt;");
            if (highlight != null) style.Append("background:").Append(HighlightColor(highlight)).Append(';');
            para.Append(style.Length > 0 ? $"<span{extraClass} style=\"{style}\">" : "<span>");
            if (bold) para.Append("<b>");
            if (italic) para.Append("<i>");
            if (underline) para.Append("<u>");
            if (strike) para.Append("<s>");
            if (vert == "superscript") para.Append("<sup>"); else if (vert == "subscript") para.Append("<sub>");
            para.Append(runText);
            if (vert == "superscript") para.Append("</sup>"); else if (vert == "subscript") para.Append("</sub>");
            if (strike) para.Append("</s>");
            if (underline) para.Append("</u>");
            if (italic) para.Append("</i>");
            if (bold) para.Append("</b>");
            para.Append("</span>");
            runText.Clear();
        }
        // Each start tag inside a skipped element adds one and each end tag removes one; normal
        // handling resumes once the count returns to 0.
        int skipDepth = 0; // 0 = normal, >0 = inside w:del / instrText etc.
        OfficeXml.Pull(xml, (p, ev) => {
            // Text events carry no element name to switch on.
            string lname = ev == XmlNodeType.Text ? "" : p.Name;
            if (skipDepth > 0 && ev == XmlNodeType.Element) { skipDepth++; return; }
            if (skipDepth > 0 && ev == XmlNodeType.EndElement) { skipDepth--; return; }
            if (skipDepth > 0) return;
            if (ev == XmlNodeType.Element) {
                switch (lname) {
                    // Deleted revisions, field instructions, compatibility fallbacks and footnote
                    // or comment markers are dropped along with all their contents.
                    case "w:del": case "w:instrText": case "mc:Fallback": case "w:delText": case "w:footnoteReference": case "w:commentReference": skipDepth = 1; return;
                    case "w:p": pStyle = null; numIdP = null; ilvl = 0; align = null; para.Clear(); break;
                    case "w:pPr": inPPr = true; break;
                    case "w:pStyle" when inPPr: pStyle = OfficeXml.Attr(p, "w:val"); break;
                    case "w:numId" when inPPr: { string v = OfficeXml.Attr(p, "w:val"); numIdP = v is null or "0" ? null : v; break; }
                    case "w:ilvl" when inPPr: ilvl = int.TryParse(OfficeXml.Attr(p, "w:val"), out int l) ? l : 0; break;
                    case "w:jc" when inPPr: { string v = OfficeXml.Attr(p, "w:val"); align = v switch { "center" => "center", "right" or "end" => "right", "both" => "justify", _ => null }; break; }
                    // Each run starts with no formatting; character formatting defined in styles
                    // is not applied.
                    case "w:r": bold = italic = underline = strike = false; color = highlight = vert = null; size = null; break;
                    case "w:rPr": inRPr = true; break;
                    // A bare element such as a w:b with no w:val counts as on, as IsOn shows.
                    case "w:b" when inRPr && !inPPr: bold = IsOn(OfficeXml.Attr(p, "w:val")); break;
                    case "w:i" when inRPr && !inPPr: italic = IsOn(OfficeXml.Attr(p, "w:val")); break;
                    case "w:u" when inRPr && !inPPr: underline = IsOn(OfficeXml.Attr(p, "w:val")); break;
                    case "w:strike" when inRPr && !inPPr: strike = IsOn(OfficeXml.Attr(p, "w:val")); break;
                    // Only a six-digit hex value is kept; "auto" and other values leave the run
                    // uncoloured.
                    case "w:color" when inRPr && !inPPr: { string v = OfficeXml.Attr(p, "w:val"); color = v is { Length: 6 } && v != "auto" && v.All(Uri.IsHexDigit) ? v : null; break; }
                    case "w:sz" when inRPr && !inPPr: size = int.TryParse(OfficeXml.Attr(p, "w:val"), out int s) ? s : null; break;
                    case "w:highlight" when inRPr && !inPPr: { string v = OfficeXml.Attr(p, "w:val"); highlight = v is not (null or "none") ? v : null; break; }
                    case "w:vertAlign" when inRPr && !inPPr: vert = OfficeXml.Attr(p, "w:val"); break;
                    case "w:t": inText = true; break;
                    // Tabs and breaks go into the run buffer as ready markup, so they pick up the
                    // run's formatting.
                    case "w:tab" when !inPPr: runText.Append("<span class=\"tab\"></span>"); break;
                    case "w:br" or "w:cr" when !inPPr: runText.Append("<br>"); break;
                    // The pending run is flushed first so earlier text stays outside the anchor.
                    // The target comes from the relationships and is filtered by LinkTarget; the
                    // anchor opens only for a non-null link, and the end handler checks the same
                    // value.
                    case "w:hyperlink": { FlushRun(); string? rid = OfficeXml.Attr(p, "r:id"); link = rid != null && rels.TryGetValue(rid, out var rel) ? LinkTarget(rel.Target) : null; if (link != null) para.Append("<a href=\"").Append(OfficeXml.Esc(link)).Append("\">"); break; }
                    // Only relationships that are not external produce an image, with src rooted
                    // at "/" plus the package path.
                    case "a:blip": { string? rid = OfficeXml.Attr(p, "r:embed"); if (rid != null && rels.TryGetValue(rid, out var i) && !i.External) { FlushRun(); para.Append("<img src=\"/").Append(OfficeXml.Esc(i.Target)).Append("\">"); } break; } // legacy v:imagedata
                    case "v:imagedata": { string? rid = OfficeXml.Attr(p, "r:id"); if (rid != null && rels.TryGetValue(rid, out var i) && !i.External) { FlushRun(); para.Append("<img src=\"/").Append(OfficeXml.Esc(i.Target)).Append("\">"); } break; }
                    // Table markup goes straight into output, while cell paragraphs are appended
                    // at their end tags, so cell content falls between the td tags.
                    case "w:tbl": CloseListsTo(); output.Append("<table>"); break;
                    case "w:tr": output.Append("<tr>"); break;
                    case "w:tc": cellSpan = 1; output.Append("<td>"); break;
                    case "w:gridSpan": cellSpan = int.TryParse(OfficeXml.Attr(p, "w:val"), out int cs) ? cs : 1; break;
                    // Every w:sym becomes a bullet, whatever character it names.
                    case "w:sym": runText.Append('•'); break; // symbols come out as wingdings letters otherwise
                }
                return;
            }
            // Text is escaped here so that markup already in the run buffer, such as tab spans and
            // br, stays raw.
            if (ev == XmlNodeType.Text) { if (inText) runText.Append(OfficeXml.Esc(p.Value)); return; }
            switch (lname) {
                case "w:t": inText = false; break;
                case "w:pPr": inPPr = false; break;
                case "w:rPr": inRPr = false; break;
                case "w:r": FlushRun(); break;
                case "w:hyperlink": FlushRun(); if (link != null) para.Append("</a>"); link = null; break;
                case "w:p": FlushRun();
                    string html = para.ToString();
                    // The plain-text line is the paragraph HTML with tags removed by StripTags.
                    text.Append(OfficeXml.StripTags(html)).Append('\n');
                    string attrs = align != null ? $" style=\"text-align:{align}\"" : "";
                    int? hl = pStyle != null && headings.TryGetValue(pStyle, out int h) ? h : null;
                    var style = pStyle != null && styleNum.TryGetValue(pStyle, out var sn) ? sn : ((string numId, int ilvl)?)null;
                    // A numId on the paragraph wins; otherwise the style's list applies and its
                    // level replaces ilvl.
                    string? numId = numIdP ?? style?.numId; if (numIdP == null && style != null) ilvl = style.Value.ilvl;
                    // A heading paragraph is never turned into a list item, even when its style
                    // belongs to a list.
                    if (numId != null && hl == null) {
                        string tag = OrderedFor(numId, ilvl) ? "ol" : "ul";
                        // With levels 0, 1 and 2 open, an item at level 1 closes level 2 here.
                        CloseListsTo(ilvl);
                        // switching list kind at a level just closes the other kind (nested sub-lists use a lower level, so this is safe)
                        if (lists.Count > 0 && lists[^1].ilvl == ilvl && lists[^1].tag != tag) CloseListsTo(ilvl - 1);
                        // The same list continues at this level, so the previous item is closed.
                        bool existing = lists.Count > 0 && lists[^1].ilvl == ilvl;
                        if (existing) output.Append("</li>");
                        // Opens one list per missing level from one past the deepest open level up
                        // to ilvl, all with this tag. For a level-2 item with nothing open, three
                        // lists are opened, and the two outer ones get a bullet-less li to hold
                        // the next list.
                        for (int lv = lists.Count != 0 ? lists[^1].ilvl + 1 : 0; lv <= ilvl; lv++) { output.Append('<').Append(tag).Append('>'); lists.Add((tag, lv)); if (lv < ilvl) output.Append("<li style=\"list-style:none\">"); }
                        // The li stays open until the next item at this level or CloseListsTo; an
                        // empty paragraph gets &nbsp; so the item is not empty.
                        output.Append("<li").Append(attrs).Append('>').Append(html.Length == 0 ? "&nbsp;" : html);
                    } else {
                        // Any paragraph that is not a list item ends all open lists.
                        CloseListsTo();
                        switch (hl) {
                            case 0: output.Append("<h1 class=\"title\"").Append(attrs).Append('>').Append(html).Append("</h1>"); break;
                            case { } n: output.Append($"<h{Math.Clamp(n, 1, 6)}{attrs}>{html}</h{Math.Clamp(n, 1, 6)}>"); break;
                            default: output.Append(html.Length == 0 ? "<p>&nbsp;</p>" : $"<p{attrs}>{html}</p>"); break;
                        }
                    }
                    break; // merged-cell output rewind (after tcPr), handled in tcPr below
                // The cell's properties come before its paragraphs, so the last "<td>" in output
                // is this cell's start tag; a gridSpan of 3 turns it into <td colspan="3">.
                case "w:tcPr": if (cellSpan > 1) { int at = output.ToString().LastIndexOf("<td>", StringComparison.Ordinal); if (at >= 0) output.Remove(at, 4).Insert(at, $"<td colspan=\"{cellSpan}\">"); } break;
                case "w:tc": CloseListsTo(); output.Append("</td>"); break;
                case "w:tr": output.Append("</tr>"); break;
                case "w:tbl": CloseListsTo(); output.Append("</table>"); break;
            }
        });
        // Lists still open at the end of the body are closed here.
        CloseListsTo();
        return new DocPage(output.ToString(), text.ToString(), null);
    }
    /// <summary>
    /// Maps Word highlight names to translucent backgrounds; unlisted names get a faint white.
    /// </summary>
    static string HighlightColor(string name) => name switch {
        "yellow" => "rgba(250,204,21,.35)", "green" or "darkGreen" => "rgba(74,222,128,.3)",
        "cyan" or "darkCyan" => "rgba(34,211,238,.3)", "magenta" or "darkMagenta" => "rgba(232,121,249,.3)",
        "blue" or "darkBlue" => "rgba(96,165,250,.3)", "darkRed" or "red" => "rgba(248,113,113,.3)",
        _ => "rgba(255,255,255,.12)",
    };
    /// <summary>
    /// A missing value means on; "0", "false" and "none" mean off; any other value means on.
    /// </summary>
    internal static bool IsOn(string? v) => v == null || v != "0" && v != "false" && v != "none";
    /// <summary>
    /// A relative target is kept unless it contains a colon. An absolute one is kept only for http,
    /// https, mailto, ftp or file, and any other result is null, so no anchor is written.
    /// </summary>
    static string? LinkTarget(string? target) {
        if (target == null || !Uri.TryCreate(target, UriKind.RelativeOrAbsolute, out var uri)) return null;
        if (!uri.IsAbsoluteUri) return target.Contains(':') ? null : target;
        string scheme = uri.Scheme;
        return scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps || scheme == Uri.UriSchemeMailto
            || scheme == Uri.UriSchemeFtp || scheme == Uri.UriSchemeFile ? target : null;
    }
}

/*
 * Converts an OpenDocument text package into an HTML fragment plus its plain text. Read first
 * gathers named styles and the names of numbered list styles from styles.xml and then content.xml,
 * then pull-parses content.xml once and emits markup only for elements under office:body. Each
 * element start inside the body pushes the end markup it owes onto a stack, and each later
 * non-text event inside the body pops one, so opening and closing markup stay paired even for
 * elements that write nothing. Text is copied only inside a paragraph or heading and never inside
 * notes, annotations or tracked changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace SeldaRia.Viewer;

public static class OdtReader
{
    /// <summary>
    /// Renders an OpenDocument text file's body as HTML along with its plain text.
    /// Paragraph styles named like "Heading 1" (or carrying an outline level)
    /// are rendered as headings.
    /// </summary>
    public static DocPage Read(OfficeZip zip)
    {
        byte[] content = zip.Bytes("content.xml") ?? throw new OfficeException("This OpenDocument file has no content.xml.");
        var styles = new Dictionary<string, Style>();
        // Names of list styles that have at least one numbered level; lists using any other style
        // become bullet lists.
        var numberedLists = new HashSet<string>();
        byte[]? stylesXml = zip.Bytes("styles.xml");
        // styles.xml is optional and read first, so a style of the same name in content.xml
        // replaces it.
        if (stylesXml != null) CollectStyles(stylesXml);
        CollectStyles(content);
        var output = new StringBuilder(); var text = new StringBuilder(); bool inBody = false;
        // The end tag each open element owes on its closing event.
        var closers = new List<string>();
        // How many paragraphs/headings the walk is inside; paragraph text is the page's text.
        int paraDepth = 0;
        OfficeXml.Pull(content, Walk);
        return new DocPage(output.ToString(), text.ToString(), null);

        // Walk styles.xml and content.xml styles, keeping name-to-style.
        void CollectStyles(byte[] xml)
        {
            // current is the most recent style:style, so the property elements that follow attach
            // to it.
            Style? current = null; string? listStyle = null;
            OfficeXml.Pull(xml, (p, ev) =>
            {
                if (ev != XmlNodeType.Element) return;
                switch (p.Name)
                {
                    case "style:style":
                        var style = new Style { Parent = OfficeXml.Attr(p, "style:parent-style-name") };
                        // The display name is preferred and lowercased, so "Heading 2" matches the
                        // pattern and gives Heading = 2, and "Heading_3" gives 3.
                        string disp = (OfficeXml.Attr(p, "style:display-name") ?? OfficeXml.Attr(p, "style:name") ?? "").ToLowerInvariant();
                        var m = System.Text.RegularExpressions.Regex.Match(disp, "heading[ _]?(\\d)");
                        if (m.Success) style.Heading = int.Parse(m.Groups[1].Value);
                        // A "title" style gets level 0, which Walk later clamps up to h1.
                        if (disp == "title") style.Heading = 0;
                        // An explicit default outline level overrides any level taken from the
                        // name.
                        if (int.TryParse(OfficeXml.Attr(p, "style:default-outline-level"), out int d)) style.Heading = d;
                        string? nm = OfficeXml.Attr(p, "style:name");
                        if (nm != null) styles[nm] = style;
                        current = style;
                        break;
                    case "style:text-properties" when current != null:
                        if (OfficeXml.Attr(p, "fo:font-weight") == "bold") current.Bold = true;
                        if (OfficeXml.Attr(p, "fo:font-style") == "italic") current.Italic = true;
                        // A missing underline or line-through attribute counts as "none".
                        if ((OfficeXml.Attr(p, "style:text-underline-style") ?? "none") != "none") current.Underline = true;
                        if ((OfficeXml.Attr(p, "style:text-line-through-style") ?? "none") != "none") current.Strike = true;
                        if (OfficeXml.Attr(p, "fo:color") is { } c) current.Color = c;
                        // Percentage sizes are ignored, and only absolute sizes such as "12pt" are
                        // kept.
                        if (OfficeXml.Attr(p, "fo:font-size") is { } s && !s.EndsWith('%')) current.Size = s;
                        break;
                    case "style:paragraph-properties" when current != null:
                        string? align = OfficeXml.Attr(p, "fo:text-align");
                        // "end" maps to CSS "right", and "start" clears alignment back to the
                        // default. Other values such as "center" or "justify" pass through
                        // unchanged.
                        if (align != null) current.Align = align == "end" ? "right" : align == "start" ? null : align;
                        break;
                    case "text:list-style": listStyle = OfficeXml.Attr(p, "style:name"); break;
                    case "text:list-level-style-number":
                        if (listStyle != null) numberedLists.Add(listStyle);
                        break;
                }
            });
        }

        // Folds a named style's formatting down its parent chain.
        Style? Resolve(string? name)
        {
            // An unknown or missing style name yields null, which Role turns into empty markup.
            if (name == null || !styles.TryGetValue(name, out var first)) return null;
            // Copies the style so that folding in the parents never changes the stored entry.
            var r = new Style { Bold = first.Bold, Italic = first.Italic, Underline = first.Underline,
                Strike = first.Strike, Color = first.Color, Size = first.Size, Align = first.Align, Heading = first.Heading };
            var cur = first; int guard = 0;
            // The walk stops after ten ancestors, so a cycle of parent names cannot loop forever.
            // Bold and Italic are OR'd up the chain, and Color, Size, Align and Heading take the
            // nearest defined value. Underline and Strike come only from the named style itself.
            while (cur.Parent != null && guard++ < 10 && styles.TryGetValue(cur.Parent, out var up))
            {
                cur = up;
                r.Bold |= cur.Bold; r.Italic |= cur.Italic;
                r.Color ??= cur.Color; r.Size ??= cur.Size; r.Align ??= cur.Align; r.Heading ??= cur.Heading;
            }
            return r;
        }

        void Walk(XmlReader p, XmlNodeType ev)
        {
            switch (ev)
            {
                case XmlNodeType.Element:
                    // Elements before office:body push no closers, because their end events also
                    // return early.
                    if (p.Name == "office:body") inBody = true;
                    if (!inBody) break;
                    switch (p.Name)
                    {
                        case "text:h":
                            // A missing or unparsable outline level becomes 1, and the result is
                            // clamped to 1–6, so level 9 renders as h6.
                            int lvl = Math.Clamp(int.TryParse(OfficeXml.Attr(p, "text:outline-level"), out int o) ? o : 1, 1, 6);
                            var hs = Resolve(OfficeXml.Attr(p, "text:style-name"));
                            // For an explicit heading, the style only supplies alignment. No
                            // character-format wrapper is added.
                            output.Append($"<h{lvl}{(hs?.Align != null ? " style=\"text-align:" + OfficeXml.Esc(hs.Align) + "\"" : "")}>");
                            closers.Add($"</h{lvl}>"); paraDepth++;
                            break;
                        case "text:p":
                            var ps = Resolve(OfficeXml.Attr(p, "text:style-name"));
                            // A paragraph whose style carries a heading level becomes a heading
                            // tag, so "Heading 2" gives h2 and a title gives h1.
                            string tag = ps?.Heading is { } hlv ? $"h{Math.Clamp(hlv, 1, 6)}" : "p";
                            output.Append($"<{tag}{(ps?.Align != null ? " style=\"text-align:" + OfficeXml.Esc(ps.Align) + "\"" : "")}>");
                            // Paragraphs rendered as headings get no character wrapper. For other
                            // paragraphs, pClose goes before the paragraph's end tag so the inner
                            // span closes first.
                            var (pOpen, pClose) = ps?.Heading == null ? Role(ps) : ("", "");
                            output.Append(pOpen);
                            closers.Add(pClose + "</" + tag + ">"); paraDepth++;
                            break;
                        case "text:span":
                            // Role(null) returns empty strings, so an unknown span style writes
                            // nothing but still pushes a closer.
                            var (sOpen, sClose) = Role(Resolve(OfficeXml.Attr(p, "text:style-name")));
                            output.Append(sOpen); closers.Add(sClose);
                            break;
                        case "text:a":
                            // A missing href gives an empty link target.
                            output.Append("<a href=\"").Append(OfficeXml.Esc(OfficeXml.Attr(p, "xlink:href") ?? "")).Append("\">");
                            closers.Add("</a>");
                            break;
                        case "text:list":
                            string? ld = OfficeXml.Attr(p, "text:style-name");
                            string lt = ld != null && numberedLists.Contains(ld) ? "ol" : "ul";
                            output.Append('<').Append(lt).Append('>'); closers.Add("</" + lt + ">");
                            break;
                        case "text:list-item" or "text:list-header":
                            output.Append("<li>"); closers.Add("</li>");
                            break;
                        case "text:s":   // a run of spaces
                            // The text:c count defaults to 1 and is capped at 100, so c="3" writes
                            // three &nbsp; entities.
                            int n = int.TryParse(OfficeXml.Attr(p, "text:c"), out int c) ? Math.Min(c, 100) : 1;
                            output.Append(string.Concat(Enumerable.Repeat("&nbsp;", n)));
                            // Pushes an empty closer so the stack stays aligned with this
                            // element's closing event.
                            closers.Add("");
                            break;
                        case "text:tab":
                            output.Append("<span class=\"tab\"></span>"); closers.Add("");
                            break;
                        case "text:line-break":
                            // Line breaks also go into the plain text as newlines.
                            output.Append("<br>"); text.Append('\n'); closers.Add("");
                            break;
                        case "table:table":
                            output.Append("<table>"); closers.Add("</table>");
                            break;
                        case "table:table-row":
                            output.Append("<tr>"); closers.Add("</tr>");
                            break;
                        case "table:table-cell":
                            int cs = int.TryParse(OfficeXml.Attr(p, "table:number-columns-spanned"), out int k) ? k : 1;
                            // A colspan is written only for spans above 1.
                            output.Append(cs > 1 ? $"<td colspan=\"{cs}\">" : "<td>"); closers.Add("</td>");
                            break;
                        case "draw:image":
                            string? src = OfficeXml.Attr(p, "xlink:href");
                            // Only package-relative images are shown. A leading "./" is dropped
                            // and "/" prefixed, so "./Pictures/a.png" becomes "/Pictures/a.png".
                            if (src != null && !src.Contains("://"))
                                output.Append("<img src=\"/").Append(OfficeXml.Esc(src.StartsWith("./") ? src[2..] : src)).Append("\">");
                            closers.Add("");
                            break;
                        case "text:note" or "office:annotation" or "text:tracked-changes":
                            // This sentinel suppresses all text while it is anywhere on the stack,
                            // and it writes nothing when popped.
                            closers.Add("\0skip");   // notes and annotations are not body text
                            break;
                        default:
                            // Unhandled elements still push an empty closer so later pops match
                            // their own elements.
                            closers.Add("");
                            break;
                    }
                    break;
                case XmlNodeType.Text:
                    // Text outside any paragraph or heading, such as whitespace between rows, is
                    // dropped from both outputs.
                    if (inBody && paraDepth > 0 && !closers.Contains("\0skip"))
                    {
                        output.Append(OfficeXml.Esc(p.Value));
                        text.Append(p.Value);
                    }
                    break;
                default:
                    // Leaving office:body stops the walk from emitting anything after it.
                    if (p.Name == "office:body") { inBody = false; break; }
                    if (!inBody) break;
                    // The count check keeps an unmatched closing event from popping an empty
                    // stack.
                    if (closers.Count > 0)
                    {
                        string cl = closers[^1];
                        closers.RemoveAt(closers.Count - 1);
                        if (cl != "\0skip") output.Append(cl);
                    }
                    switch (p.Name)
                    {
                        // Each finished paragraph or heading ends its plain text with a newline.
                        case "text:p" or "text:h": paraDepth--; text.Append('\n'); break;
                    }
                    break;
            }
        }
    }

    /// <summary>A named style's direct and inherited formatting.</summary>
    private sealed class Style
    {
        /// <summary>
        /// These flags only ever get switched on, both while collecting styles and while folding
        /// parents.
        /// </summary>
        public bool Bold, Italic, Underline, Strike;
        /// <summary>
        /// Parent holds the name of the parent style, which Resolve follows. Align uses CSS values.
        /// </summary>
        public string? Color, Size, Align, Parent;
        /// <summary>
        /// Null marks an ordinary paragraph style, and 0 comes from a "title" style.
        /// </summary>
        public int? Heading;
    }

    /// <summary>
    /// The open and close markup for a style's character formatting; class="dk"
    /// marks spans with a dark colour.
    /// </summary>
    private static (string Open, string Close) Role(Style? st)
    {
        if (st == null) return ("", "");
        var css = new StringBuilder();
        string cls = "";
        if (st.Color != null)
        {
            css.Append("color:").Append(st.Color).Append(';');
            // IsDark receives the colour without its leading '#'.
            if (OfficeXml.IsDark(st.Color.TrimStart('#'))) cls = " class=\"dk\"";
        }
        if (st.Size != null) css.Append("font-size:").Append(st.Size).Append(';');
        // A span is written even when there is no colour or size, so the close string always ends
        // with "</span>".
        string open = css.Length > 0 ? $"<span{cls} style=\"{OfficeXml.Esc(css.ToString())}\">" : "<span>";
        string close = "</span>";
        // Each tag is added to the end of open and the start of close, so the tags nest. Bold plus
        // italic gives "<span><b><i>" and "</i></b></span>".
        if (st.Bold) { open += "<b>"; close = "</b>" + close; }
        if (st.Italic) { open += "<i>"; close = "</i>" + close; }
        if (st.Underline) { open += "<u>"; close = "</u>" + close; }
        if (st.Strike) { open += "<s>"; close = "</s>" + close; }
        return (open, close);
    }
}

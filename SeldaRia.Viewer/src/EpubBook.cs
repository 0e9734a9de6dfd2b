using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SeldaRia.Viewer;

/// <summary>
/// An EPUB book opened only far enough to feed the reader: its package document, its reading
/// order, its contents list and where the cover is.
/// </summary>
public sealed class EpubBook
{
    public string Title = "", Author = "", Language = "", Publisher = "", Description = "";
    public string Root = "";
    public List<string> Chapters { get; } = [];
    public List<TocEntry> Toc { get; } = [];
    public string? Cover;

    public sealed record TocEntry(string Title, string Href, int Depth);

    static XDocument Load(string path)
    {
        XmlReaderSettings s = new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using XmlReader r = XmlReader.Create(path, s);
        return XDocument.Load(r);
    }

    // [local-name()="..."] traversal: OPF and container documents mean the same under any prefix.
    static IEnumerable<XElement> Find(XContainer c, string local) =>
        c.Descendants().Where(e => e.Name.LocalName == local);

    static string? Attr(XElement e, string local) =>
        e.Attributes().FirstOrDefault(a => a.Name.LocalName == local)?.Value;

    // ---- open -------------------------------------------------------------

    public static EpubBook Open(string root, string fallbackTitle)
    {
        EpubBook b = new() { Root = root };
        string container = Path.Combine(root, "META-INF", "container.xml");
        if (!File.Exists(container)) throw new ViewerException("This EPUB has no META-INF/container.xml.");
        string? opfRel = Find(Load(container), "rootfile").Select(r => Attr(r, "full-path")).FirstOrDefault(p => p is not null)
            ?? throw new ViewerException("This EPUB has no package document.");
        string opfPath = Path.Combine(root, opfRel.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(opfPath)) throw new ViewerException("This EPUB's package document is missing.");
        string baseRel = opfRel.Contains('/') ? opfRel[..opfRel.LastIndexOf('/')] : "";

        XDocument opf = Load(opfPath);
        string? Meta(string name) => Find(opf, name).Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length > 0);
        b.Title = Meta("title") ?? fallbackTitle;
        b.Author = string.Join(", ", Find(opf, "creator").Select(e => e.Value.Trim()).Where(v => v.Length > 0));
        b.Language = Meta("language") ?? "";
        b.Publisher = Meta("publisher") ?? "";
        b.Description = OfficeXml.StripTags(Meta("description") ?? "");

        var items = new Dictionary<string, (string Href, string Media, string Props)>();
        foreach (XElement it in Find(opf, "item"))
        {
            string? id = Attr(it, "id"), href = Attr(it, "href");
            if (id is not null && href is not null)
                items[id] = (OfficeZip.Resolve(baseRel, Uri.UnescapeDataString(href)),
                    Attr(it, "media-type") ?? "", Attr(it, "properties") ?? "");
        }

        foreach (XElement ir in Find(opf, "itemref"))
        {
            string? idref = Attr(ir, "idref");
            if (idref is null || !items.TryGetValue(idref, out var hit)) continue;
            if (Attr(ir, "linear") == "no") continue; // auxiliary documents stay out of the reading order
            b.Chapters.Add(hit.Href);
        }
        if (b.Chapters.Count == 0) // every spine itemref marked non-linear: fall back to the order itself
            foreach (XElement ir in Find(opf, "itemref"))
            { string? idref = Attr(ir, "idref"); if (idref is not null && items.TryGetValue(idref, out var hit)) b.Chapters.Add(hit.Href); }
        if (b.Chapters.Count == 0) throw new ViewerException("This EPUB has an empty reading order.");

        // Cover: the EPUB 3 properties flag wins, then EPUB 2's <meta name="cover"> → manifest item.
        var cover = items.Values.FirstOrDefault(v => v.Props.Contains("cover-image"));
        if (cover.Href is not null) b.Cover = cover.Href;
        else
        {
            XElement? meta = Find(opf, "meta").FirstOrDefault(e => Attr(e, "name") == "cover");
            if (meta is not null && Attr(meta, "content") is { } cid && items.TryGetValue(cid, out var ci))
                b.Cover = ci.Href;
        }

        // Contents list: EPUB 3 navigation document first (<nav epub:type="toc">), NCX as fallback
        // for EPUB 2 and for 3 documents that carry no nav markup at all.
        var nav = items.Values.FirstOrDefault(v => v.Props.Split(' ').Contains("nav"));
        if (nav.Href is not null && File.Exists(Path.Combine(root, nav.Href)))
            try
            {
                XDocument d = Load(Path.Combine(root, nav.Href));
                // The nav typed as toc is preferred; otherwise the document's first nav is used.
                var lists = Find(d, "nav").ToList();
                XElement? toc = lists.FirstOrDefault(n => (Attr(n, "type") ?? "").Contains("toc")) ?? lists.FirstOrDefault();
                string navBase = nav.Href.Contains('/') ? nav.Href[..nav.Href.LastIndexOf('/')] : "";
                if (toc is not null) WalkNav(toc, navBase, 0, b.Toc);
            }
            catch { }
        if (b.Toc.Count == 0)
        {
            var ncx = items.Values.FirstOrDefault(v => v.Media == "application/x-dtbncx+xml");
            if (ncx.Href is not null && File.Exists(Path.Combine(root, ncx.Href)))
                try
                {
                    XDocument d = Load(Path.Combine(root, ncx.Href));
                    string ncxBase = ncx.Href.Contains('/') ? ncx.Href[..ncx.Href.LastIndexOf('/')] : "";
                    XElement? map = Find(d, "navMap").FirstOrDefault();
                    if (map is not null) WalkNcx(map, ncxBase, 0, b.Toc);
                }
                catch { }
        }
        if (b.Toc.Count == 0)
            for (int i = 0; i < b.Chapters.Count; i++)
                b.Toc.Add(new TocEntry($"Section {i + 1}", b.Chapters[i], 0));
        return b;
    }

    // <a href>/Text pairs anywhere below a navigation element, nesting recorded as depth.
    static void WalkNav(XElement e, string baseDir, int depth, List<TocEntry> into)
    {
        foreach (XElement li in e.Elements())
        {
            // <ol> and <ul> are containers; only an <li> holds an entry.
            string n = li.Name.LocalName;
            if (n == "ol" || n == "ul") { WalkNav(li, baseDir, depth, into); continue; }
            if (n != "li") continue;
            XElement? link = li.Elements().FirstOrDefault(x => { string k = x.Name.LocalName; return k == "a" || k == "span"; });
            if (link is not null)
            {
                string? href = Attr(link, "href");
                string label = string.Join(" ", link.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                if (href is not null && label.Length > 0)
                    into.Add(new TocEntry(label, OfficeZip.Resolve(baseDir, Uri.UnescapeDataString(href)), depth));
            }
            foreach (XElement sub in li.Elements().Where(x => { string k = x.Name.LocalName; return k == "ol" || k == "ul"; }))
                WalkNav(sub, baseDir, depth + 1, into);
        }
    }

    static void WalkNcx(XElement e, string baseDir, int depth, List<TocEntry> into)
    {
        foreach (XElement p in e.Elements().Where(x => x.Name.LocalName == "navPoint"))
        {
            string label = Find(p, "text").FirstOrDefault()?.Value.Trim() ?? "";
            XElement? content = p.Elements().FirstOrDefault(x => x.Name.LocalName == "content");
            string? src = content is null ? null : Attr(content, "src");
            if (src is not null && label.Length > 0)
                into.Add(new TocEntry(label, OfficeZip.Resolve(baseDir, Uri.UnescapeDataString(src)), depth));
            WalkNcx(p, baseDir, depth + 1, into);
        }
    }

    /// <summary>
    /// Page CSS for the reader's chosen theme and type size. The !important rules are what change
    /// the result, since a book's own rules otherwise pin colour and size down.
    /// </summary>
    public static string ReaderCss(string theme, int fontSize)
    {
        var (bg, fg, rule, link) = theme switch
        {
            "sepia" => ("#f4ecd8", "#3b2f22", "#7a6a55", "#b4561b"),
            "light" => ("#ffffff", "#1d1d1f", "#6e6e73", "#d4500c"),
            _ => ("#121316", "#e3e2e6", "#aca4a1", "#ff8a50"),
        };
        return $"html{{background:{bg} !important}}" +
               $"body{{background:{bg} !important;color:{fg} !important;max-width:740px;margin:0 auto !important;padding:44px 40px 120px !important;font-size:{fontSize}px !important;line-height:1.7 !important;font-family:Georgia,\"Sitka Text\",\"Cambria\",serif}}" +
               $"p,li,div,span,td,blockquote,h1,h2,h3,h4,h5,h6{{color:{fg} !important;background-color:transparent !important}}" +
               $"h1,h2,h3,h4{{font-family:\"Segoe UI Variable Display\",\"Segoe UI\",sans-serif !important;line-height:1.25}}" +
               $"a{{color:{link} !important}}" +
               $"img,svg,video{{max-width:100% !important;height:auto !important}}" +
               $"hr{{border:0;height:1px;background:{rule};opacity:.4}}" +
               $"::selection{{background:rgba(255,87,8,.35)}}";
    }

    public static string Inject(string html, string css)
    {
        string style = "<style id=\"seldaria-reader\">" + css + "</style>";
        int head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (head >= 0) return html.Insert(head, style);
        int body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        return body >= 0 ? html.Insert(body, "<head>" + style + "</head>") : style + html;
    }
}

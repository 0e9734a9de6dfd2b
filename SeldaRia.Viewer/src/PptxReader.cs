/*
 * Turns a .pptx package into a Deck. Read walks presentation.xml for the slide size and slide
 * order, resolves each slide's layout and master through relationship files, and hands the slide
 * XML to Parse. Parse is one streaming pass: flags and counters track where the reader is
 * (background, shape, group, text body, paragraph, run), and it emits a SlideShape at each shape's
 * closing tag. Layouts and masters go through the same Parse in collect-only mode, which records
 * placeholder boxes by key instead of shapes. LayoutPack caches those results by part path, so
 * slides that share a layout read it once.
 */
using System.Globalization;
using System.Xml;

namespace SeldaRia.Viewer;

/// <summary>.pptx: page size from ppt/presentation.xml, slides in sldId order, and every
/// shape of a slide with placeholder boxes inherited from its layout and master.</summary>
public static class PptxReader
{
    /// <param name="Background">srgbClr val of the part's own p:bg.</param>
    private sealed record Parsed(List<SlideShape> Shapes, Dictionary<string, Xfrm> Placeholders, string? Background);

    /// <summary>sp/pic/cxnSp of each slide; a picture is kept only if its media file exists.
    /// Background is the slide's own bg, else its layout's, else its master's. Notes keep
    /// their lines that aren't bare numbers.</summary>
    public static Deck Read(OfficeZip zip)
    {
        // This is the only hard failure: without presentation.xml there is no slide list, so Read
        // throws OfficeException, while any later missing part only yields an empty or partial
        // slide.
        var bytes = zip.Bytes("ppt/presentation.xml")
            ?? throw new OfficeException("This presentation has no ppt/presentation.xml.");
        var rels = zip.Rels("ppt/presentation.xml");
        // Fallback slide size in EMU, kept when sldSz is absent or its attributes don't parse.
        float cx = 9144000f, cy = 6858000f;
        var slidePaths = new List<string>();
        // slidePaths grows in the order the sldId elements appear, which is the deck's slide
        // order; an sldId whose r:id has no relationship is skipped.
        OfficeXml.Pull(bytes, (p, ev) => {
            if (ev != XmlNodeType.Element)
                return;
            if (p.LocalName == "sldSz") {
                if (float.TryParse(OfficeXml.Attr(p, "cx"), NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
                    cx = x;
                if (float.TryParse(OfficeXml.Attr(p, "cy"), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    cy = y;
            } else if (p.LocalName == "sldId") {
                var v = OfficeXml.Attr(p, "r:id");
                if (v != null && rels.TryGetValue(v, out var r))
                    slidePaths.Add(r.Target);
            }
        });
        // Shared by every slide in the loop and keyed by part path, so layouts and masters go into
        // the same cache.
        var layoutCache = new Dictionary<string, (Dictionary<string, Xfrm> Ph, string? Bg)>();


        var slides = new List<Slide>();
        foreach (var path in slidePaths) {
            var b = zip.Bytes(path);
            if (b == null) {
                // A listed but missing slide part still yields an empty slide, so slide positions
                // stay aligned with sldId order.
                slides.Add(new Slide([], null, null));
                continue;
            }
            var slideRels = zip.Rels(path);
            // The rels values are tuples, so FirstOrDefault returns a default tuple whose Target
            // is null when nothing matches; layout, and then master, are null in that case and
            // LayoutPack returns empty results.
            var layout = slideRels.Values.FirstOrDefault(r => r.Target.Contains("slideLayout")).Target;
            var master = layout != null ? zip.Rels(layout).Values.FirstOrDefault(r => r.Target.Contains("slideMaster")).Target : null;
            var (phL, bgL) = LayoutPack(layout, zip, layoutCache);
            var (phM, bgM) = LayoutPack(master, zip, layoutCache);
            // Copying keeps the cached master dictionary untouched; layout entries then overwrite
            // master entries with the same key, so a layout box wins over the master's.
            var merged = new Dictionary<string, Xfrm>(phM);
            foreach (var kv in phL)
                merged[kv.Key] = kv.Value;
            var slide = Parse(zip, b, slideRels, merged, cx, cy, false);
            string? notes = null;
            var npath = slideRels.Values.FirstOrDefault(r => r.Target.Contains("notesSlide")).Target;
            // Notes text is gathered from a:t content only, with a newline at each paragraph end;
            // paragraphs "Intro", "3" and an empty one give "Intro\n3\n\n", which trims and
            // filters down to "Intro".
            if (npath != null && zip.Bytes(npath) is { } nb) {
                var sb = new System.Text.StringBuilder();
                var inT = false;
                OfficeXml.Pull(nb, (p, ev) => {
                    if (ev == XmlNodeType.Element && p.Name == "a:t")
                        inT = true;
                    else if (ev == XmlNodeType.Text && inT)
                        sb.Append(p.Value);
                    else if (ev == XmlNodeType.EndElement) {
                        if (p.Name == "a:t")
                            inT = false;
                        else if (p.Name == "a:p")
                            sb.Append('\n');
                    }
                });
                // Lines that are blank or parse as an int after trimming are dropped; if nothing
                // remains, notes stays null rather than an empty string.
                var lines = sb.ToString().Trim().Split('\n').Where(l => l.Trim().Length > 0 && !int.TryParse(l.Trim(), out _));
                var done = string.Join("\n", lines);
                notes = done.Length > 0 ? done : null;
            }
            // The background falls back from slide to layout to master; null from all three leaves
            // the slide without one.
            slides.Add(new Slide(slide.Shapes, slide.Background ?? bgL ?? bgM, notes));
        }
        return new Deck(cx, cy, slides, 12700f);
    }

    /// <summary>An srgbClr val, or null unless it has six characters.</summary>
    private static string? Color(string? hex) => hex is { Length: 6 } ? hex : null;

    /// <summary>An invariant float attribute, or <paramref name="d"/> when it is missing or unparsable.</summary>
    internal static float Ui(string? s, float d = 0f)
        => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;

    /// <summary>The parts of p:sp/p:pic/p:cxnSp.</summary>
    private static Parsed Parse(OfficeZip zip, byte[] b, Dictionary<string, (string Target, bool External)> rels, Dictionary<string, Xfrm> inherited, float cx, float cy, bool collectOnly)
    {
        // All parse state is closure locals changed by the Pull callback, so it relies on events
        // arriving in document order; shape fields reset when an outermost p:sp, p:pic or p:cxnSp
        // opens, paragraph fields at each a:p, and run fields at each a:r or a:fld.
        var shapes = new List<SlideShape>();
        var placeholders = new Dictionary<string, Xfrm>();
        string? background = null;
        var groups = new List<float[]>();           // off x, off y, scale x, scale y, chOff x, chOff y per open group
        // Depth of elements opened inside the current shape, so that only the
        // shape's own end tag closes it.
        var inShape = false;
        var shapeDepth = 0;
        var inBg = false;
        string? phKey = null;
        string? phType = null;
        float[]? xfrm = null;
        string? fill = null;
        string? imagePath = null;
        var paras = new List<SlidePara>();
        string? buChar = null;
        string? align = null;
        var grp = new float[8];
        var inGrpSpPr = false;
        var inSpPr = false;
        var runs = new List<SlideRun>();
        var level = 0;
        var buNone = false;
        // Paragraphs count only inside a text body.
        var inTxBody = false;
        // Default vertical anchor, reset to "t" at each shape start and replaced only by an
        // a:bodyPr anchor attribute.
        string? anchor = "t";
        var inPPr = false;
        var inRun = false;
        var inRPr = false;
        float? rSize = null;
        var rBold = false;
        var rItalic = false;
        var rUnder = false;
        string? rColor = null;
        var t = new System.Text.StringBuilder();
        var inT = false;

        var inLn = false;

        // Group transforms, innermost applied first.
        float GroupX(float x)
        {
            // Each group maps a child coordinate as off + (value - chOff) * scale; a group with
            // off 1000, chOff 0 and scale 2 maps child x 100 to 1000 + 100 * 2 = 1200, and any
            // outer group then maps that result again.
            for (var i = groups.Count - 1; i >= 0; i--)
                x = groups[i][0] + (x - groups[i][4]) * groups[i][2];
            return x;
        }
        float GroupY(float y)
        {
            for (var i = groups.Count - 1; i >= 0; i--)
                y = groups[i][1] + (y - groups[i][5]) * groups[i][3];
            return y;
        }
        float GroupW(float w)
        {
            // Sizes ignore offsets, so only the product of all open group scales matters and the
            // loop order makes no difference.
            foreach (var g in groups)
                w *= g[2];
            return w;
        }
        float GroupH(float h)
        {
            foreach (var g in groups)
                h *= g[3];
            return h;
        }

        OfficeXml.Pull(b, (p, ev) => {
            if (ev == XmlNodeType.Element) {
                var n = p.Name;
                // Depth is counted before the switch, so the shape's own start tag isn't counted
                // (inShape is still false then) while every element opened inside it is.
                if (inShape) shapeDepth++;
                switch (n) {
                    case "p:bg": inBg = true; break;
                    case "p:sp" or "p:pic" or "p:cxnSp":
                        // A shape tag seen while already inside a shape only adds to the depth and
                        // doesn't restart the shape's state.
                        if (!inShape) { inShape = true; shapeDepth = 0; phKey = phType = null; xfrm = null; fill = null; imagePath = null; paras.Clear(); anchor = "t"; } break;
                    case "p:grpSpPr": inGrpSpPr = true; break;
                    case "p:ph":
                        // A p:ph without a type counts as body. A body placeholder with idx is
                        // keyed "idx:N"; other types keep the type as key unless the inherited
                        // boxes lack it but have "idx:N", so type "pic" with idx "3" becomes
                        // "idx:3" when only "idx:3" was recorded.
                        phType = OfficeXml.Attr(p, "type") ?? "body";
                        var phIdx = OfficeXml.Attr(p, "idx");
                        phKey = phType;
                        if (phIdx != null && phType == "body") phKey = "idx:" + phIdx;
                        if (phIdx != null && (!inherited.ContainsKey(phKey) && inherited.ContainsKey("idx:" + phIdx))) phKey = "idx:" + phIdx;
                        break;
                    case "p:spPr": inSpPr = true; break;
                    case "a:ln": inLn = true; break;
                    case "a:off":
                        // Offsets inside p:grpSpPr describe the group; inside p:spPr a new
                        // four-slot box starts with zero size, which a:ext then fills in.
                        if (inGrpSpPr) { grp[0] = Ui(OfficeXml.Attr(p, "x")); grp[1] = Ui(OfficeXml.Attr(p, "y")); }
                        else if (inSpPr) xfrm = [Ui(OfficeXml.Attr(p, "x")), Ui(OfficeXml.Attr(p, "y")), 0, 0]; break;
                    case "a:ext":
                        // An extension list's a:ext carries no size and leaves the box as it is.
                        if (OfficeXml.Attr(p, "cx") == null) break;
                        // A shape size is stored only after an offset has created the box, so an
                        // a:ext without a preceding a:off leaves the shape boxless.
                        if (inGrpSpPr) { grp[2] = Ui(OfficeXml.Attr(p, "cx")); grp[3] = Ui(OfficeXml.Attr(p, "cy")); }
                        else if (inSpPr && xfrm != null) { xfrm[2] = Ui(OfficeXml.Attr(p, "cx")); xfrm[3] = Ui(OfficeXml.Attr(p, "cy")); } break;
                    case "a:chOff": if (inGrpSpPr) { grp[4] = Ui(OfficeXml.Attr(p, "x")); grp[5] = Ui(OfficeXml.Attr(p, "y")); } break;
                    // A missing chExt defaults to 1 rather than 0; at group end a zero or negative
                    // chExt still falls back to scale 1.
                    case "a:chExt": if (inGrpSpPr) { grp[6] = Ui(OfficeXml.Attr(p, "cx"), 1); grp[7] = Ui(OfficeXml.Attr(p, "cy"), 1); } break;
                    case "a:srgbClr": {
                        var v = Color(OfficeXml.Attr(p, "val"));
                        // Only the first valid color inside p:bg counts. Elsewhere an rPr color
                        // goes to the run, and the first spPr color outside a:ln becomes the fill;
                        // Color turns a value without six characters into null, so a later color
                        // can still fill the slot.
                        if (inBg) { if (background == null) background = v; }
                        else if (inRPr) rColor = v;
                        else if (inSpPr && !inLn && inShape && fill == null) fill = v;
                        break;
                    }
                    case "a:blip":
                        // Only internal relationships count; an external target never becomes
                        // imagePath.
                        var emb = OfficeXml.Attr(p, "r:embed");
                        if (emb != null && rels.TryGetValue(emb, out var ir) && !ir.External) imagePath = ir.Target;
                        break;
                    case "p:txBody": inTxBody = true; break;
                    case "a:bodyPr":
                        var anchr = OfficeXml.Attr(p, "anchor");
                        if (anchr != null) anchor = anchr;
                        break;
                    // A new list is assigned rather than cleared, because the finished paragraph
                    // still holds a reference to the previous list.
                    case "a:p": runs = []; level = 0; buNone = false; buChar = align = null; break;
                    case "a:pPr": inPPr = true; level = (int)Ui(OfficeXml.Attr(p, "lvl"), 0); align = OfficeXml.Attr(p, "algn"); break;
                    case "a:buNone": if (inPPr) buNone = true; break;
                    case "a:buChar": if (inPPr) buChar = OfficeXml.Attr(p, "char"); break;
                    case "a:buAutoNum": if (inPPr) buChar = "#"; break;
                    // Field runs are read like text runs; their formatting resets here so nothing
                    // carries over from the previous run.
                    case "a:fld" or "a:r": inRun = true; rSize = null; rBold = rItalic = rUnder = false; rColor = null; t.Clear(); break;
                    case "a:rPr":
                        if (inRun) {
                            inRPr = true;
                            var sz = OfficeXml.Attr(p, "sz");
                            // sz is in hundredths of a point, so sz="2400" gives 24, and a missing
                            // sz leaves the size null; any u value other than "none" counts as
                            // underlined.
                            rSize = sz != null ? Ui(sz) / 100f : null;
                            rBold = OfficeXml.Attr(p, "b") == "1"; rItalic = OfficeXml.Attr(p, "i") == "1"; rUnder = (OfficeXml.Attr(p, "u") ?? "none") != "none";
                        }
                        break;
                    case "a:t": inT = true; break;
                    // A line break becomes its own unformatted run holding a newline, so a
                    // paragraph with only breaks still counts as having runs.
                    case "a:br": runs.Add(new SlideRun("\n", null, false, false, false, null)); break;
                }
            } else if (ev == XmlNodeType.Text) {
                if (inT) t.Append(p.Value);
            } else {
                switch (p.Name) {
                    case "p:bg": inBg = false; break;
                    case "p:grpSpPr":
                        inGrpSpPr = false;
                        // Scale is ext over chExt, so ext 2000 over chExt 1000 gives 2. The group
                        // is pushed when its properties close, so the child shapes that follow use
                        // it.
                        var gsx = grp[6] > 0 ? grp[2] / grp[6] : 1;
                        var gsy = grp[7] > 0 ? grp[3] / grp[7] : 1;
                        groups.Add([grp[0], grp[1], gsx, gsy, grp[4], grp[5]]);
                        grp = new float[8];
                        break;
                    // Pops the innermost group once the group element closes; the guard keeps an
                    // unmatched close from throwing.
                    case "p:grpSp": if (groups.Count > 0) groups.RemoveAt(groups.Count - 1); break;
                    case "p:spPr": inSpPr = false; break;
                    case "a:ln": inLn = false; break;
                    case "a:fld" or "a:r":
                        if (t.Length > 0)
                            runs.Add(new SlideRun(t.ToString(), rSize, rBold, rItalic, rUnder, rColor));
                        inRun = false; break;
                    case "a:pPr": inPPr = false; break;
                    case "a:rPr": inRPr = false; break;
                    case "a:t": inT = false; break;
                    case "a:p":
                        // Paragraphs outside a text body aren't collected.
                        if (!inTxBody) break;
                        var isBody = (phType is "body" or "obj") || (phKey != null && phKey.StartsWith("idx:"));
                        var n = paras.Count(x => x.Level == level) + 1;
                        // There is no bullet for buNone or a paragraph without runs.
                        // Auto-numbering gives the position among this shape's paragraphs at the
                        // same level, so a third level-0 paragraph gets "3.". Otherwise the
                        // explicit character is used, or "•" for body, obj or idx placeholders.
                        var bullet = buNone || runs.Count == 0 ? null : buChar == "#" ? n + "." : buChar ?? (isBody ? "•" : null);
                        paras.Add(new SlidePara(runs, level, bullet, align));
                        break;
                    case "p:txBody": inTxBody = false; break;
                }
                if (!inShape) return;
                // Only the shape tag at depth zero ends the shape; deeper end tags just unwind the
                // depth.
                if (shapeDepth == 0 && (p.Name is "p:sp" or "p:pic" or "p:cxnSp")) {
                    inShape = false;
                    // A box counts only with a positive width and height.
                    var box = xfrm is { } x && x[2] > 0 && x[3] > 0 ? x : null;
                    // In collect-only mode the shape's own box, without group mapping, is stored
                    // under its placeholder key, and a later shape with the same key replaces it.
                    if (collectOnly) {
                        if (phKey != null && box != null) placeholders[phKey] = new Xfrm(box[0], box[1], box[2], box[3]);
                    } else {
                        Xfrm? at;
                        // The location is the shape's own box mapped through open groups, then the
                        // inherited box for its key, then for titles the inherited "title" or else
                        // "ctrTitle" box; if none applies the shape has no location and is
                        // dropped.
                        if (box != null) at = new Xfrm(GroupX(box[0]), GroupY(box[1]), GroupW(box[2]), GroupH(box[3]));
                        else if (phKey != null && inherited.TryGetValue(phKey, out var at0)) at = at0;
                        else at = phType is "title" or "ctrTitle" ? inherited.GetValueOrDefault("title") ?? inherited.GetValueOrDefault("ctrTitle") : null;
                        // A picture is kept only when the zip can give a file path for it.
                        var image = imagePath != null && zip.FilePath(imagePath) != null ? imagePath : null;
                        // Shapes with nothing to draw, meaning no run text, image or fill, are
                        // left out even when they have a box.
                        if (at != null && (paras.Any(x => x.Runs.Count > 0) || image != null || fill != null)) {
                            var big = phType is "title" or "ctrTitle";
                            // Default point size by placeholder type; ctrTitle and subTitle also
                            // force the anchor to "ctr".
                            var fontSize = phType switch { "ctrTitle" => 44f, "title" => 36f, "subTitle" => 24f, "body" or "obj" => 24f, _ => 18f };
                            // Positions and sizes are divided by the slide size, so they are
                            // fractions of the slide: x 914400 on a 9144000-wide slide gives 0.1.
                            // The paragraph list is copied because paras is cleared for the next
                            // shape.
                            shapes.Add(new SlideShape(at.X / cx, at.Y / cy, at.W / cx, at.H / cy, fill, [..paras], image, fontSize, big,
                                phType is "ctrTitle" or "subTitle" ? "ctr" : anchor,
                                phType is "ctrTitle" or "subTitle"));
                        }
                    }
                    imagePath = null;
                } else if (inShape) shapeDepth--;
            }
        });
        return new Parsed(shapes, placeholders, background);
    }

    /// <summary>A box in EMU.</summary>
    private sealed record Xfrm(float X, float Y, float W, float H);
    // A layout or master is read once; its placeholder boxes and background are cached.
    private static (Dictionary<string, Xfrm> Placeholders, string? Background) LayoutPack(string? path, OfficeZip zip, Dictionary<string, (Dictionary<string, Xfrm> Ph, string? Bg)> cache)
    {
        // A null path yields a fresh empty result that isn't cached.
        if (path == null)
            return (new Dictionary<string, Xfrm>(), null);
        if (cache.TryGetValue(path, out var hit))
            return hit;
        var b = zip.Bytes(path);
        if (b == null) {
            // A missing part is cached as empty, so it isn't looked up again.
            var empty = (new Dictionary<string, Xfrm>(), (string?)null);
            cache[path] = empty;
            return empty;
        }
        // The part is parsed with its own relationships and no inherited boxes; the size passed is
        // 1 by 1 because collect-only mode never normalizes.
        var parsed = Parse(zip, b, zip.Rels(path), new Dictionary<string, Xfrm>(), 1, 1, true);
        return cache[path] = (parsed.Placeholders, parsed.Background);
    }
}

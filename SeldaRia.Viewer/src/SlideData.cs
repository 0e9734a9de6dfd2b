/*
 * Models a presentation as slides of positioned shapes holding paragraphs of text runs, and
 * renders the whole deck as one HTML fragment styled by the Css constant. Shape geometry is held
 * as fractions of the slide and written out as percentages. Point font sizes are converted to cqw
 * units against the slide width, so text scales with the rendered slide. All source text, colours
 * and image paths pass through OfficeXml.Esc before being written into markup.
 */
using System.Globalization;
using System.Text;

namespace SeldaRia.Viewer;

/// <summary>A text paragraph: collection of runs, indent depth, and an optional bullet marker.</summary>
public sealed record SlidePara(List<SlideRun> Runs, int Level, string? Bullet, string Align);

/// <summary>A positioned shape with fill / image content and text frame.</summary>
public sealed record SlideShape(
    float X, float Y, float W, float H,
    string? Fill,
    List<SlidePara> Paragraphs,
    string? Image,
    float DefaultSizePt,
    bool Title,
    string Anchor = "t",
    bool Centered = false);

/// <summary>A slide: shapes, background colour, and speaker notes.</summary>
public sealed record Slide(List<SlideShape> Shapes, string? Background, string? Notes);

/// <summary>A complete presentation: dimensions, ordered slides and CSS for rendering.</summary>
public sealed record Deck(float Width, float Height, List<Slide> Slides, float UnitsPerPt = 12700f)
{
    /// <summary>
    /// The .slide rule declares container-type:inline-size, which makes the cqw font sizes emitted
    /// by Html resolve against each slide's rendered width.
    /// </summary>
    public const string Css =
        ".deck{max-width:1100px;margin:0 auto;padding:24px 28px 80px}\r\n" +
        ".slidewrap{margin:0 0 28px;position:relative}\r\n" +
        ".slidewrap .num{color:var(--muted);font-size:12px;margin:0 0 6px}\r\n" +
        ".slide{position:relative;width:100%;container-type:inline-size;overflow:hidden;border-radius:8px;" +
        "box-shadow:0 6px 30px rgba(0,0,0,.45);color:#111;font-family:Calibri,\"Segoe UI\",sans-serif}\r\n" +
        ".shape{position:absolute;display:flex;flex-direction:column;overflow:hidden;box-sizing:border-box;padding:.4cqw .8cqw}\r\n" +
        ".shape img{position:absolute;inset:0;width:100%;height:100%;object-fit:contain}\r\n" +
        ".shape p{margin:0 0 .3em;line-height:1.15;position:relative}\r\n" +
        ".shape .bu{display:inline-block;width:1.1em}\r\n" +
        ".notes{margin-top:10px;padding:10px 14px;background:var(--surface);border:1px solid var(--border);" +
        "border-radius:8px;color:var(--muted);font-size:13px}";

    public string Html()
    {
        // Formats with at most three decimals and the invariant culture, so CSS always gets a '.'
        // separator; 12.34567 becomes "12.346".
        static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        // Slide width in points. With the default 12700 units per point, a width of 12192000 gives
        // 960pt, and a 24pt font then becomes 24/960*100 = 2.5cqw.
        float pt = Width / UnitsPerPt;
        // The Math.Max floor avoids dividing by a zero Height; 12192000/6858000 gives "1.7778".
        string ratio = (Width / Math.Max(1f, Height)).ToString("0.####", CultureInfo.InvariantCulture);
        for (int i = 0; i < Slides.Count; i++)
        {
            var s = Slides[i];
            // The anchor ids and visible numbers are 1-based, so the first slide is "slide-1".
            sb.Append("<div class=\"slidewrap\" id=\"slide-" + (i + 1) + "\">").Append("<div class=\"num\">" + (i + 1) + "</div>")
              .Append("<section class=\"slide\" style=\"aspect-ratio:" + ratio + ";background:" + (s.Background is null ? "#fff" : "#" + OfficeXml.Esc(s.Background)) + "\">");
            foreach (SlideShape sh in s.Shapes)
            {
                // Multiplying the fractional geometry by 100 gives percentages of the slide box; X
                // = 0.25 becomes left:25%.
                string pos = "left:" + F(sh.X * 100f) + "%;top:" + F(sh.Y * 100f) + "%;width:" + F(sh.W * 100f) + "%;height:" + F(sh.H * 100f) + "%;";
                if (sh.Fill is not null) pos += "background:#" + OfficeXml.Esc(sh.Fill) + ";";
                // Shapes are flex columns, so the anchor sets vertical placement; any value other
                // than "ctr" or "b" pins text to the top.
                string justify = sh.Anchor switch { "ctr" => "center", "b" => "flex-end", _ => "flex-start" };
                sb.Append("<div class=\"shape\" style=\"" + pos + "justify-content:" + justify + "\">");
                if (sh.Image is not null) sb.Append("<img src=\"/" + OfficeXml.Esc(sh.Image) + "\">");
                foreach (SlidePara p in sh.Paragraphs)
                {
                    // An explicit paragraph alignment wins; otherwise the shape's Centered flag
                    // picks centre or left.
                    string align = p.Align switch { "ctr" => "center", "r" => "right", "just" => "justify", _ => sh.Centered ? "center" : "left" };
                    // The paragraph's size comes from its first explicitly sized run, falling back
                    // to the shape default.
                    float pp = p.Runs.FirstOrDefault(r => r.SizePt is not null)?.SizePt ?? sh.DefaultSizePt;
                    sb.Append("<p style=\"text-align:" + align + ";margin-left:" + (p.Level * 4).ToString(CultureInfo.InvariantCulture) + "%;font-size:" +
                              F(pp / pt * 100f) + "cqw" + (sh.Title ? ";font-weight:600" : "") + "\">");
                    if (p.Bullet is not null)
                        sb.Append("<span class=\"bu\">" + OfficeXml.Esc(p.Bullet) + "</span>");
                    foreach (SlideRun r in p.Runs)
                    {
                        // A run whose text is exactly a newline is emitted as a line break, not as
                        // a span.
                        if (r.Text == "\n") { sb.Append("<br>"); continue; }
                        string style = "";
                        // Runs matching the paragraph size inherit it, so only differing sizes get
                        // their own font-size.
                        if (r.SizePt is float rs && rs != pp) style += "font-size:" + F(rs / pt * 100f) + "cqw;";
                        if (r.Color is not null) style += "color:#" + OfficeXml.Esc(r.Color) + ";";
                        if (r.Bold) style += "font-weight:bold;";
                        if (r.Italic) style += "font-style:italic;";
                        if (r.Underline) style += "text-decoration:underline;";
                        sb.Append(style.Length > 0 ? "<span style=\"" + style + "\">" : "<span>")
                          .Append(OfficeXml.Esc(r.Text)).Append("</span>");
                    }
                    sb.Append("</p>");
                }
                sb.Append("</div>");
            }
            sb.Append("</section>");
            if (s.Notes is not null)
                sb.Append("<div class=\"notes\"><b>Notes</b><br>" + OfficeXml.Esc(s.Notes).Replace("\n", "<br>") + "</div>");
            sb.Append("</div>");
        }
        return sb.ToString();
    }
}

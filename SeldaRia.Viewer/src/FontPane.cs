/*
 * Reads a font file, parses it off the UI thread, and returns a grid with a script-enabled WebPane
 * showing a generated preview page beside a closed side panel of font details. BuildAsync uses the
 * first parsed face for both the page and the panel. It starts loading the page without awaiting
 * it, so the grid comes back before the page appears. The page's "copy:" messages go to the
 * clipboard. Handle and Release work through the _web field that BuildAsync sets, and it is null
 * before that.
 */
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;
namespace SeldaRia.Viewer;

/// Renders a font as a specimen page inside a WebPane, with a properties panel alongside.
/// The page does the rendering; everything else here is gathered data. The page reads the
/// font file through a mapping of its folder.
public sealed class FontPane : FilePane
{
    /// <summary>
    /// Null until BuildAsync gets past parsing; Handle and Release treat null as nothing to do.
    /// </summary>
    private WebPane? _web;

    public FontPane(ViewerContext ctx) : base(ctx, "Loading font")
    {
    }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        byte[] bytes = await File.ReadAllBytesAsync(path, ct);
        List<FontFace> faces;
        try
        {
            // Parsing runs on the thread pool; the token only stops it from starting, not once
            // FontReader.Read is running.
            faces = await Task.Run(() => FontReader.Read(bytes), ct);
        }
        catch (Exception ex)
        {
            // A parse failure becomes a message with an action that switches the viewer to hex
            // mode, and _web stays null.
            return VUi.Message("\uE8D2", "Couldn't read this font", ex.Message, ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
        }

        FontFace face = faces[0];
        Log.Info("viewer", $"font: {face.FullName}, {face.Glyphs} glyphs, {face.CodePoints.Count} characters, {face.Axes.Count} axes");

        _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport, Scripts = true });
        // For "copy:text" messages everything after the five-character prefix is used, e.g.
        // "copy:Ag" copies "Ag" and toasts "Copied Ag"; any other message is ignored.
        _web.Message += msg =>
        {
            if (msg.StartsWith("copy:"))
            {
                Shell.CopyText(msg[5..]);
                Ctx.Toast("Copied " + msg[5..]);
            }
        };

        string type = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // WOFF and WOFF2 formats are matched first, so the extension is not consulted for them;
        // otherwise an .otf extension or a format containing CFF gives "opentype", and e.g. format
        // "TrueType" in a .ttf file gives "truetype".
        string mime = face.Format switch
        {
            "WOFF" => "woff",
            "WOFF2" => "woff2",
            _ when type == "otf" || face.Format.Contains("CFF") => "opentype",
            _ => "truetype",
        };
        // Served from the mapped folder under the file's own name.
        string url = WebPane.FileUrl(Path.GetFileName(path));
        string html = FontPreviewPage.Html(url, mime, face);
        // Not awaited: the grid is returned while the folder mapping and page load go on, and
        // their errors are only logged by ShowAsync.
        _ = ShowAsync(path, html);

        var grid = new Grid();
        // The web pane fills the star column; the side panel takes the auto column at its own
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_web);
        // Opens closed.
        Border side = VUi.SidePanel(VUi.Scroll(Inspector(faces)), 300, open: false);
        Grid.SetColumn(side, 1);
        grid.Children.Add(side);
        return grid;
    }

    private async Task ShowAsync(string path, string html)
    {
        try
        {
            string folder = Path.GetDirectoryName(path)!;
            // The folder is mapped before the page is shown, since the page fetches the font
            // through that mapping.
            await _web!.MapFolderAsync(folder);
            await _web.ShowHtmlAsync(html, "index.html");
        }
        catch (Exception ex)
        {
            Log.Warn("viewer", "font page: " + ex.Message);
        }
    }

    private static UIElement Inspector(List<FontFace> faces)
    {
        // Only the first face is detailed; the rest appear as a count and, at the end, as a list
        // numbered from 1.
        FontFace face = faces[0];
        StackPanel panel = Ui.VStack(10);
        panel.Padding = new Thickness(12);

        // Values are looked up in the face's name table by numeric id; an id that is absent yields
        // the default value.
        panel.Children.Add(VUi.Section("Names", "\uE8D2", VUi.InfoList([
            ("Family", face.Family),
            ("Style", face.Style),
            ("Full name", face.FullName),
            ("PostScript", face.Names.GetValueOrDefault(6)),
            ("Version", face.Names.GetValueOrDefault(5)),
            ("Designer", face.Names.GetValueOrDefault(9)),
            ("Foundry", face.Names.GetValueOrDefault(8)),
            ("Copyright", face.Names.GetValueOrDefault(0)),
            ("Trademark", face.Names.GetValueOrDefault(7)),
            ("License", face.Names.GetValueOrDefault(13)),
            ("License URL", face.Names.GetValueOrDefault(14)),
            ("Vendor URL", face.Names.GetValueOrDefault(11)),
            ("Description", face.Names.GetValueOrDefault(10)),
        ])));

        // A zero weight class is treated as absent and passed as null; dates use the current
        // culture's short date pattern.
        panel.Children.Add(VUi.Section("Font", "\uE946", VUi.InfoList([
            ("Format", face.Format),
            ("Faces", faces.Count > 1 ? $"{faces.Count} (the first is shown)" : null),
            ("Glyphs", face.Glyphs.ToString("N0")),
            ("Characters", face.CodePoints.Count.ToString("N0")),
            ("Weight", face.WeightClass > 0 ? $"{face.WeightClass} ({WeightName(face.WeightClass)})" : null),
            ("Italic", face.Italic ? "Yes" : "No"),
            ("Monospaced", face.Monospace ? "Yes" : "No"),
            ("Variable", face.IsVariable ? "Yes" : "No"),
            ("Created", face.Created?.ToString("d")),
            ("Modified", face.Modified?.ToString("d")),
        ])));

        // A zero cap height or x-height is passed as null; the italic angle keeps at most one
        // decimal, e.g. -12.5 shows as "-12.5°" and 0 as "0°".
        panel.Children.Add(VUi.Section("Metrics", "\uF0E2", VUi.InfoList([
            ("Units / em", face.UnitsPerEm.ToString()),
            ("Ascent", face.Ascender.ToString()),
            ("Descent", face.Descender.ToString()),
            ("Line gap", face.LineGap.ToString()),
            ("Cap height", face.CapHeight != 0 ? face.CapHeight.ToString() : null),
            ("x-height", face.XHeight != 0 ? face.XHeight.ToString() : null),
            ("Italic angle", $"{face.ItalicAngle:0.#}°"),
        ])));

        if (face.Axes.Count > 0)
        {
            // Each axis row pairs its tag with range and default, e.g. "100 – 900 (default 400)".
            panel.Children.Add(VUi.Section("Axes", "\uE8CB", VUi.InfoList(
                face.Axes.Select(a => (a.Tag, $"{a.Min:0.#} – {a.Max:0.#} (default {a.Default:0.#})")).ToArray())));
        }

        if (face.Features.Count > 0)
        {
            panel.Children.Add(VUi.Section($"OpenType features ({face.Features.Count})", "\uE70F", Ui.With(
                Ui.Text(string.Join("  ", face.Features), 12, wrap: true),
                (TextBlock t) => t.FontFamily = VUi.Mono)));
        }

        panel.Children.Add(VUi.Section($"Tables ({face.Tables.Count})", "\uE8FD", Ui.With(
            Ui.Text(string.Join("  ", face.Tables), 12, wrap: true),
            (TextBlock t) => t.FontFamily = VUi.Mono)));

        if (faces.Count > 1)
        {
            panel.Children.Add(VUi.Section("Faces", "\uE8D2", VUi.InfoList(
                faces.Select((x, i) => ($"{i + 1}", x.FullName)).ToArray())));
        }

        return panel;
    }

    /// Names a weight class by the nearest of the nine standard weight values.
    private static string WeightName(int w) => w switch
    {
        <= 150 => "Thin",
        <= 250 => "Extra Light",
        <= 350 => "Light",
        <= 450 => "Regular",
        <= 550 => "Medium",
        <= 650 => "Semibold",
        <= 750 => "Bold",
        <= 850 => "Extra Bold",
        _ => "Black",
    };

    /// <summary>
    /// With no web pane yet, or after a parse failure, the command counts as not handled.
    /// </summary>
    public override bool Handle(ViewerCommand command) => _web?.Handle(command) ?? false;

    public override void Release() => _web?.Close();
}

using Microsoft.UI.Xaml;

namespace SeldaRia.Viewer;

/// <summary>Which pane shows a kind in a mode, and how big a file it takes before asking first.</summary>
public static class ViewerFactory
{
    private const long MiB = 1024 * 1024;

    /// <summary>
    /// The size above which the viewer asks before reading the whole file; 0 for none. Hex reads
    /// only what is on screen, the CSV pane reads its first 256 MiB, and archives, PDFs and
    /// databases are read in place.
    /// </summary>
    public static long SizeLimit(ViewerKind kind, ViewerMode mode) => mode switch
    {
        ViewerMode.Hex => 0,
        ViewerMode.Source => 64 * MiB,
        _ => kind switch
        {
            ViewerKind.Hex or ViewerKind.Archive or ViewerKind.Pdf or ViewerKind.Sqlite or ViewerKind.Csv
                or ViewerKind.Video or ViewerKind.Audio => 0,
            ViewerKind.Office or ViewerKind.Epub or ViewerKind.Model or ViewerKind.Image => 512 * MiB,
            _ => 64 * MiB,
        },
    };

    public static UIElement Create(ViewerContext ctx, ViewerKind kind, ViewerMode mode)
    {
        if (mode == ViewerMode.Hex) return new HexPane(ctx);
        if (mode == ViewerMode.Source) return new TextPane(ctx);
        return kind switch
        {
            ViewerKind.Image => new ImagePane(ctx),
            ViewerKind.Svg => new SvgPane(ctx),
            ViewerKind.Pdf => new PdfPane(ctx),
            ViewerKind.Text => new TextPane(ctx),
            ViewerKind.Markdown => new MarkdownPane(ctx),
            ViewerKind.Json or ViewerKind.Xml or ViewerKind.Yaml or ViewerKind.Plist => new TreePane(ctx),
            ViewerKind.Csv => new CsvPane(ctx),
            ViewerKind.Office => new OfficePane(ctx),
            ViewerKind.Rtf => new RtfPane(ctx),
            ViewerKind.Archive => new ArchivePane(ctx),
            ViewerKind.Epub => new EpubPane(ctx),
            ViewerKind.Font => new FontPane(ctx),
            ViewerKind.Model => new ModelPane(ctx),
            ViewerKind.Sqlite => new SqlitePane(ctx),
            ViewerKind.Html => new HtmlPane(ctx),
            ViewerKind.Email => new EmailPane(ctx),
            ViewerKind.Subtitle => new SubtitlePane(ctx),
            ViewerKind.Certificate => new CertificatePane(ctx),
            _ => new HexPane(ctx),
        };
    }
}

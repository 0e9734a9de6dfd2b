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
        return kind switch
        {
            ViewerKind.Svg when mode == ViewerMode.Primary => new SvgPane(ctx),
            ViewerKind.Pdf => new PdfPane(ctx),
            ViewerKind.Markdown when mode == ViewerMode.Primary => new MarkdownPane(ctx),
            ViewerKind.Csv when mode == ViewerMode.Primary => new CsvPane(ctx),
            ViewerKind.Archive => new ArchivePane(ctx),
            ViewerKind.Epub => new EpubPane(ctx),
            ViewerKind.Font => new FontPane(ctx),
            ViewerKind.Html when mode == ViewerMode.Primary => new HtmlPane(ctx),
            ViewerKind.Email when mode == ViewerMode.Primary => new EmailPane(ctx),
            ViewerKind.Certificate when mode == ViewerMode.Primary => new CertificatePane(ctx),
            _ => new HexPane(ctx),
        };
    }
}

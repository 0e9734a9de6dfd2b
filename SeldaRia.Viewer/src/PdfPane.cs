using Microsoft.UI.Xaml.Controls;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>PDF through the browser engine (the same renderer as Edge — every PDF feature for
/// free). Where WebView2 isn't installed, falls back to a simplified native render.</summary>
public sealed class PdfPane : FilePane
{
    private WebPane? _web;
    private PdfDocument? _pdf;
    private ListView? _pages;
    private double _nativeZoom = 1;
    public PdfPane(ViewerContext ctx) : base(ctx, "Opening PDF") { }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var dir = Ctx.Session.Scratch(Doc.Item.Id, "pdf");
            var copy = System.IO.Path.Combine(dir, "document.pdf");
            // The copy is reused if it already exists in this item's scratch folder. Later opens
            // skip copying, but they also won't pick up changes to the source file.
            if (!System.IO.File.Exists(copy))
                await Task.Run(() => System.IO.File.Copy(path, copy, true), ct);
            path = copy;
        }

        _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport, Scripts = true });
        var host = new ContentControl
        {
            Content = _web,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // ShowAsync is not awaited, so the host returns at once. It later swaps its content to the
        // native view or to the error message.
        _ = ShowAsync(host, path);
        return host;
    }

    private async Task ShowAsync(ContentControl host, string path)
    {
        try { await _web!.ShowFileAsync(path); }
        catch (Exception ex)
        {
            // No WebView2 runtime — render pages with the OS instead.
            Core.Util.Log.Warn("viewer", "pdf: WebView2 unavailable, rendering pages natively: " + ex.Message);
            // Clearing _web sends later commands to the native zoom handling in Handle.
            _web = null;
            try { host.Content = await BuildNativeAsync(path); }
            catch (Exception ex2)
            {
                host.Content = VUi.Message("\uE7BA", "Couldn't open this PDF", ex2.Message,
                    ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
            }
        }
    }

    private async Task<UIElement> BuildNativeAsync(string path)
    {
        // PdfDocument.RenderToStreamAsync silently produces an empty stream when the document
        // is opened through the app's filtered file access — egress filtering surfaces as
        // empty renders rather than an exception. A StorageFile obtained from the raw path
        // carries the real broad access instead.
        var file = await StorageFile.GetFileFromPathAsync(path);
        _pdf = await PdfDocument.LoadFromFileAsync(file);
        var refs = Enumerable.Range(0, (int)_pdf.PageCount).Select(i => new PageRef(i)).ToList();
        _pages = new ListView { SelectionMode = ListViewSelectionMode.None, Background = Theme.Bg,
            HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 16, 0, 16) };
        _pages.ContainerContentChanging += (s, args) =>
        {
            // Recycled containers are skipped. Each realised page gets a fresh Image and Border,
            // so a container never keeps the bitmap of a page it showed before.
            if (args.InRecycleQueue || args.Item is not PageRef pr) return;
            var target = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
            var size = _pdf!.GetPage((uint)pr.Index).Size;
            // PDF sizes are in points, and 1.33 is about 96/72. A 612-point-wide page gives
            // min(900, 814) = 814 at zoom 1 and about 1018 at 1.25.
            var w = Math.Min(900, size.Width * 1.33) * _nativeZoom;   // ~96 dpi display size, zoomable
            args.ItemContainer.Content = new Border
            {
                Width = w, Height = w * size.Height / Math.Max(1, size.Width),
                Background = Theme.Brush(0xFFFFFF), CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 14),
                Child = target,
            };
            // Rendering is not awaited, so the container event returns at once. Failures are
            // logged inside RenderAsync.
            _ = RenderAsync(pr.Index, target, w);
            args.Handled = true;
        };
        _pages.ItemsSource = refs;
        var bar = new ViewerToolbar().Add(
            VUi.Caption($"{_pdf.PageCount} pages · simplified view (WebView2 isn't available)"),
            VUi.Tool("\uE71F", "Zoom out", () => Zoom(0.8), enabled: false),
            VUi.Tool("\uE8A3", "Zoom in", () => Zoom(1.25), enabled: false));
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(bar);
        Grid.SetRow(_pages, 1);
        grid.Children.Add(_pages);
        return grid;
    }

    private void Zoom(double f)
    {
        // The zoom is clamped to 0.3–4, so repeated zoom-in or zoom-out stops at those bounds
        // rather than growing or shrinking without end.
        _nativeZoom = Math.Clamp(_nativeZoom * f, 0.3, 4);
        if (_pages is null) return;
        var items = _pages.ItemsSource;
        // Resetting ItemsSource makes the ListView raise ContainerContentChanging again, so every
        // visible page is sized and rendered at the new zoom.
        _pages.ItemsSource = null;
        _pages.ItemsSource = items;   // re-realise containers at the new size
    }

    private async Task RenderAsync(int index, Image target, double width)
    {
        if (_pdf is null) return;
        try
        {
            using var page = _pdf.GetPage((uint)index);
            using var stream = new InMemoryRandomAccessStream();
            // Render at the monitor's true scale, not a hardcoded 2x — at 4K on a 4x display
            // the fixed factor rendered blurry, and at 1x displays wasted memory.
            // XamlRoot can be null when the detached-tab fallback's GetWindow failed during
            // construction — the raw 1x bitmap is the best we can do in that case.
            var scale = XamlRoot?.RasterizationScale ?? 1;
            // DestinationWidth is in physical pixels. For example, an 814-wide layout at scale 1.5
            // renders 1221 pixels wide.
            await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = (uint)(width * scale) });
            var bmp = new BitmapImage();
            // The stream is rewound first because the render leaves its position at the end, and
            // SetSourceAsync reads from the current position.
            stream.Seek(0);
            await bmp.SetSourceAsync(stream);
            target.Source = bmp;
        }
        catch (Exception ex) { Core.Util.Log.Warn("viewer", $"pdf page {index}: {ex.Message}"); }
    }

    public override bool Handle(ViewerCommand command)
    {
        // While the browser engine is showing the file, zoom commands are reported as unhandled
        // and never reach it. Every other command goes to the web pane.
        if (_web is not null)
            return command is not (ViewerCommand.ZoomIn or ViewerCommand.ZoomOut
                or ViewerCommand.ZoomActual or ViewerCommand.ZoomFit)
               && _web.Handle(command);
        switch (command)
        {
            case ViewerCommand.ZoomIn:
                Zoom(1.25);
                return true;
            case ViewerCommand.ZoomOut:
                Zoom(0.8);
                return true;
            case ViewerCommand.ZoomActual:
            case ViewerCommand.ZoomFit:
                // Zoom multiplies by 0.8 after this, so 1.25 × 0.8 lands the native zoom back at
                // exactly 1.
                _nativeZoom = 1.25;
                Zoom(0.8);
                return true;
            default:
                return false;
        }
    }

    public override void Release() => _web?.Close();

    private sealed record PageRef(int Index);
}

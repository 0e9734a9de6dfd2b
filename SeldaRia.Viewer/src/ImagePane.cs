/*
 * Shows an image file in a zoomable ScrollViewer, with a toolbar and, when the file carries
 * metadata, a side panel listing it. BuildAsync reads the bytes, parses the metadata on a worker
 * thread, then gives the same bytes to a BitmapImage. A decode failure, whether it arrives as an
 * exception or as ImageFailed, puts a message with a switch to hex view in place of the picture.
 * The scroll viewer, the image and the body host are created once per pane and shared by the
 * toolbar buttons, Fit and Handle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>
/// A picture, to zoom and fit, with what its metadata says (camera, exposure, GPS) beside it. A
/// format WinUI can't decode says so and offers the bytes.
/// </summary>
public sealed class ImagePane : FilePane
{
    /// <summary>
    /// Zoom runs from 5% to 16 times. Zoom and Fit both clamp to these same bounds.
    /// </summary>
    private readonly ScrollViewer _scroll = new()
    {
        ZoomMode = ZoomMode.Enabled, MinZoomFactor = 0.05f, MaxZoomFactor = 16,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Auto,
    };
    /// <summary>
    /// Stretch None keeps the image at its pixel size, so the scroll viewer's zoom factor alone
    /// sets its scale.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.None };
    private readonly ContentControl _body = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };

    public ImagePane(ViewerContext ctx) : base(ctx, "Loading picture") { }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        var bytes = await File.ReadAllBytesAsync(path, ct);
        var meta = await Task.Run(() => ImageMetadata.Parse(bytes), ct);
        var bitmap = new BitmapImage();
        // Fit has to wait until the bitmap has opened and its pixel size is known. It is queued on
        // the dispatcher instead of running inside the event.
        bitmap.ImageOpened += (_, _) => DispatcherQueue.TryEnqueue(Fit);
        UIElement Undecodable() => VUi.Message("\uE91B", "This picture can't be shown here",
            "Windows has no decoder for this format. Its metadata is still listed, and the bytes are one click away.",
            ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
        bitmap.ImageFailed += (_, _) => _body.Content = Undecodable();
        try
        {
            using (var stream = new MemoryStream(bytes))
                await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            _image.Source = bitmap;
            _scroll.Content = _image;
            _body.Content = _scroll;
        }
        catch (Exception)
        {
            // No decoder for the format: SetSourceAsync throws rather than raising ImageFailed.
            _body.Content = Undecodable();
        }

        // The size caption is read once, right after decoding. A failed decode leaves PixelWidth
        // at 0 and the caption empty.
        var bar = new ViewerToolbar()
            .Add(VUi.Caption(bitmap.PixelWidth > 0 ? $"{bitmap.PixelWidth:N0} × {bitmap.PixelHeight:N0}" : ""))
            .AddRight(VUi.Tool("\uE71F", "Zoom out (Ctrl+-)", () => Zoom(0.8f)),
                      VUi.Tool("\uE8A3", "Zoom in (Ctrl++)", () => Zoom(1.25f)),
                      VUi.Tool("\uE71E", "Actual size (Ctrl+0)", () => _scroll.ChangeView(null, null, 1f)),
                      VUi.Tool("\uE9A6", "Fit (Ctrl+9)", Fit));
        // Row 0 holds the toolbar across both columns. Row 1 holds the picture in the star column
        // and, if there is one, the metadata panel in the auto-width column.
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumnSpan(bar, 2);
        root.Children.Add(bar);
        Grid.SetRow(_body, 1);
        root.Children.Add(_body);
        if (Facts(meta) is { } facts)
        {
            var side = VUi.SidePanel(VUi.Scroll(facts), 300);
            Grid.SetRow(side, 1);
            Grid.SetColumn(side, 1);
            root.Children.Add(side);
        }
        return root;
    }

    /// <summary>The metadata by group (Camera, Exposure, GPS…), or null when the file carries none.</summary>
    private static UIElement? Facts(ImageMetadata meta)
    {
        if (meta.All.Count == 0) return null;
        var stack = Ui.VStack(12);
        stack.Padding = new Thickness(14);
        foreach (var group in meta.All.GroupBy(f => f.Group))
            stack.Children.Add(VUi.Section(group.Key, null, VUi.InfoList(group.Select(f => (f.Name, (string?)f.Value)).ToArray())));
        // The map link is added only when both latitude and longitude were parsed. Invariant
        // formatting keeps a dot as the decimal separator in the URL whatever the culture.
        if (meta.Latitude is { } lat && meta.Longitude is { } lon)
            stack.Children.Add(Ui.Link("Show the place on a map", (_, _) =>
                Shell.OpenUrl(FormattableString.Invariant($"https://www.openstreetmap.org/?mlat={lat}&mlon={lon}&zoom=14"))));
        return stack;
    }

    /// <summary>
    /// At 12 times zoom, zooming in gives 15. A second press gives 18.75, which is clamped to 16.
    /// </summary>
    private void Zoom(float by) => _scroll.ChangeView(null, null, Math.Clamp(_scroll.ZoomFactor * by, _scroll.MinZoomFactor, _scroll.MaxZoomFactor));

    /// <summary>The whole picture in view, never enlarged past its own size.</summary>
    private void Fit()
    {
        // Does nothing until a decoded bitmap is in place and the scroll viewer has been laid out.
        if (_image.Source is not BitmapImage { PixelWidth: > 0 } b || _scroll.ActualWidth <= 0) return;
        // A 4000 × 3000 picture in an 800 × 500 viewer gives min(0.2, 0.1667) = 0.1667. The result
        // is capped at 1, and the view is scrolled back to the top left corner.
        var scale = Math.Min(1, Math.Min(_scroll.ActualWidth / b.PixelWidth, _scroll.ActualHeight / b.PixelHeight));
        _scroll.ChangeView(0, 0, (float)Math.Max(scale, _scroll.MinZoomFactor));
    }

    /// <summary>
    /// Returns true for the four zoom commands it handles and false for all others.
    /// </summary>
    public override bool Handle(ViewerCommand command)
    {
        switch (command)
        {
            case ViewerCommand.ZoomIn: Zoom(1.25f); return true;
            case ViewerCommand.ZoomOut: Zoom(0.8f); return true;
            case ViewerCommand.ZoomActual: _scroll.ChangeView(null, null, 1f); return true;
            case ViewerCommand.ZoomFit: Fit(); return true;
            default: return false;
        }
    }
}

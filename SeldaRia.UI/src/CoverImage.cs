/*
 * Shows a cover picture over a category-tinted gradient tile with an icon, and the tile stays
 * visible until the picture loads. Load resolves the URL, then either takes the bitmap from a
 * static cache shared by every instance or starts LoadAsync. LoadAsync downloads the bytes through
 * the API client for API-hosted URLs, and lets the bitmap fetch any other URL itself. The _url
 * field holds the current target, so a download that finishes for an earlier URL is dropped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Net.Http.Headers;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using UIGrid = Microsoft.UI.Xaml.Controls.Grid;

namespace SeldaRia.UI;

/// <summary>A cached cover image with a category-icon fallback while it loads.</summary>
public sealed class CoverImage : UIGrid
{
    const int CacheSize = 400;
    /// <summary>
    /// Cache and Order are static and shared by all instances; Order records insertion order for
    /// eviction.
    /// </summary>
    static readonly Dictionary<string, BitmapImage> Cache = new();
    static readonly LinkedList<string> Order = new();

    readonly Microsoft.UI.Xaml.Controls.Image _image;
    readonly UIGrid _fallback;
    string? _url;

    public CoverImage(FileCategory category, string? coverUrl, double cornerRadius = 12,
        Microsoft.UI.Xaml.Media.Stretch stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        double iconSize = 44)
    {
        CornerRadius = new CornerRadius(cornerRadius);
        var (a, b) = Theme.Tint(category);
        _fallback = new UIGrid { Background = Theme.Gradient(a, b) };
        _fallback.Children.Add(Ui.With(Ui.Icon(FileIcon.Glyph(category), iconSize, Theme.Brush(0xFFFFFF, 0.92)), i =>
        {
            i.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
            i.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        }));
        Children.Add(_fallback);
        _image = new Microsoft.UI.Xaml.Controls.Image { Stretch = stretch, Opacity = 0 };
        Children.Add(_image);
        Load(coverUrl);
    }

    public void Load(string? coverUrl)
    {
        // Falls back to the raw value when no API service is set or Resolve returns null.
        var url = UiServices.Api?.Resolve(coverUrl) ?? coverUrl;
        // Asking again for the URL already targeted does nothing, so an image that is showing or
        // still loading is neither reset nor fetched again.
        if (url == _url) return;
        _url = url;
        _image.Source = null;
        // Hiding the image uncovers the fallback tile until the new bitmap is ready.
        _image.Opacity = 0;
        if (url == null) return;

        if (Cache.TryGetValue(url, out var cached))
        {
            _image.Source = cached;
            _image.Opacity = 1;
            return;
        }
        _ = LoadAsync(url);
    }

    async Task LoadAsync(string url)
    {
        try
        {
            var bitmap = new BitmapImage();
            var api = UiServices.Api;
            if (api != null && api.IsApiHost(url))
            {
                using var request = api.RequestUrl(url);
                using var response = await api.Http.SendAsync(request);
                // On a failed status nothing is cached and the fallback stays visible.
                if (!response.IsSuccessStatusCode) return;
                var bytes = await response.Content.ReadAsByteArrayAsync();
                using var stream = new MemoryStream(bytes);
                await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            }
            else
            {
                bitmap.UriSource = new Uri(url);
            }
            if (_url != url) return; // the view re-targeted while loading
            Remember(url, bitmap);
            _image.Source = bitmap;
            // The image is shown either when the bitmap raises ImageOpened, or right away if it
            // already has a pixel width, as it can after SetSourceAsync.
            bitmap.ImageOpened += (_, _) => _image.Opacity = 1;
            if (bitmap.PixelWidth > 0) _image.Opacity = 1;
        }
        catch (Exception e) { Log.Warn("covers", $"{url}: {e.Message}"); }
    }

    static void Remember(string url, BitmapImage bitmap)
    {
        if (Cache.ContainsKey(url)) return;
        Cache[url] = bitmap;
        Order.AddLast(url);
        // Eviction follows insertion order, not use: with 400 entries stored, remembering a 401st
        // drops the first URL ever added.
        while (Order.Count > CacheSize)
        {
            Cache.Remove(Order.First!.Value);
            Order.RemoveFirst();
        }
    }
}

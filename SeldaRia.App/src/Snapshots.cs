/*
 * Once started, a timer on the given window's dispatcher queue saves a PNG of every open window
 * into a folder every two seconds. SaveAsync renders a window's content to pixels, encodes them as
 * PNG in memory and writes the file. A failure for one window is logged and does not stop the
 * others.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace SeldaRia.App;

/// <summary>Periodically PNG-dumps every window. Readback only, never interaction.</summary>
public static class Snapshots {
    public static void Start(AppWindowBase window, string folder) {
        Directory.CreateDirectory(folder);
        var timer = window.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(2);
        timer.Tick += async (_, _) => {
            // This iterates a copy, so windows opening or closing during the awaits don't break
            // the loop.
            foreach (var w in AppWindowBase.AllWindows.ToList()) {
                try { await SaveAsync(w, Path.Combine(folder, Name(w) + ".png")); }
                catch (Exception e) { Log.Warn("snapshots", e.Message); }
            }
        };
        timer.Start();
    }

    /// <summary>
    /// The title's non-alphanumeric characters become '-', edge dashes are trimmed, and the
    /// window's list index is added, so "Photo Viewer" at index 0 becomes "Photo-Viewer-0".
    /// </summary>
    private static string Name(AppWindowBase w) =>
        new string(w.Title.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-')
            + "-" + AppWindowBase.AllWindows.IndexOf(w);

    public static async Task SaveAsync(AppWindowBase window, string path) {
        if (window.Content == null) return;
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(window.Content);
        // A zero width means nothing was rendered, so there is no image to encode.
        if (bitmap.PixelWidth == 0) return;
        var pixels = await bitmap.GetPixelsAsync();
        byte[] bytes = pixels.ToArray();
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // The raw pixels are in premultiplied BGRA8 order, and the image is written at 96 DPI.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, bytes);
        await encoder.FlushAsync();
        // After encoding, the stream position is at the end, so it is rewound before the bytes are
        // read back.
        stream.Seek(0);
        var png = new byte[stream.Size];
        await stream.ReadAsync(png.AsBuffer(), (uint)stream.Size, InputStreamOptions.None);
        await File.WriteAllBytesAsync(path, png);
    }
}

/*
 * Turns image byte arrays into BitmapImage objects, caching one bitmap per array instance in a
 * weak table. Get returns an empty bitmap at once, while Load decodes into it and then runs the
 * callback.
 */
using System.Runtime.CompilerServices;
using SeldaRia.Core.Util;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SeldaRia.Player.Views;

/// <summary>把 byte[] 像素（截图、内嵌封面、缩略图）异步解码成 BitmapImage。
/// 用弱引用表按 byte[] 缓存：同一数组返回同一个 BitmapImage，数组被回收后缓存项随之消失。</summary>
static class ImageBytes
{
  private static readonly ConditionalWeakTable<byte[], BitmapImage> Cache = [];

  /// <param name="loaded">异步解码完成后的回调。首次返回时像素还没载入，可在此触发重绘。</param>
  public static BitmapImage Get(byte[] data, Action? loaded = null)
  {
    if(Cache.TryGetValue(data, out var cached)) return cached;
    var bmp = new BitmapImage();
    // Stored before decoding starts, so repeated calls during the decode reuse this bitmap.
    Cache.AddOrUpdate(data, bmp);
    _ = Load(bmp, data, loaded);
    return bmp;
  }

  private static async Task Load(BitmapImage bmp, byte[] data, Action? loaded)
  {
    try
    {
      var ms = new MemoryStream(data);
      try { await bmp.SetSourceAsync(ms.AsRandomAccessStream()); loaded?.Invoke(); }
      finally { ms.Dispose(); }
    }
    catch(Exception ex) { Log.Warn("player", "image decode: " + ex.Message); }
  }
}

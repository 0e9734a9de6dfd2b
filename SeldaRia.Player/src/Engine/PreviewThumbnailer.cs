/*
 * Builds seek-bar preview images by submitting native thumbnail tasks for time buckets of one
 * media URL and caching the PNG bytes per bucket. Only one task runs at a time, and only the
 * latest waiting bucket is kept. The native callback copies the picture and posts it, through a
 * weak reference, to the dispatcher queue. Finished then stores the image, raises Generated and
 * starts the waiting bucket. A failure counter blocks new requests at five.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SeldaRia.Player.Native;
using Microsoft.UI.Dispatching;

namespace SeldaRia.Player.Engine;

/// <summary>
/// シークバー上のプレビューを、解析エンジンのサムネール要求で作る。
/// 要求は一度に一つずつ処理し、待ちは最新の一件だけを残す。
/// 失敗は静かに数え、連続で失敗したら止める。
/// </summary>
internal sealed partial class PreviewThumbnailer
{
    private readonly Dictionary<int, byte[]> _images = [];
    private readonly string _url;
    private readonly DispatcherQueue _queue;
    /// <summary>
    /// Stays at 5 s until Configure sets ceil(duration / 150) with a floor of 2: 3600 s gives 24,
    /// 600 s gives 4, 100 s gives 2.
    /// </summary>
    private double _step = 5;
    /// <summary>
    /// _running is the bucket with a task in flight; _pending is a single slot that each newer
    /// request overwrites.
    /// </summary>
    private int? _running;
    private int? _pending;
    private int _failures;
    private static nint _thumbnailCallbacks;

    /// <summary><c>libvlc_thumbnailer_cbs</c>: version 0, on_ended.</summary>
    private static unsafe nint ThumbnailCallbacks => _thumbnailCallbacks != 0 ? _thumbnailCallbacks : _thumbnailCallbacks = PlayerCallbacks.Alloc(0,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&ThumbnailEnded);

    /// <summary>画像が新しく届いたことを通知する。</summary>
    public event Action? Generated;

    public PreviewThumbnailer(string url)
    {
        _url = url;
        _queue = DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>尺から取得間隔を決める。</summary>
    public void Configure(double duration) =>
        _step = Math.Max(2, Math.Ceiling(duration / 150));

    /// <summary>
    /// Negative times clamp to bucket 0; with a 4 s step, 9.5 s gives bucket 2.
    /// </summary>
    private int Bucket(double seconds) => (int)(Math.Max(0, seconds) / _step);

    /// <summary>要求位置の既存画像（未生成なら近くの位置のもの）。</summary>
    public byte[]? ImageNear(double seconds)
    {
        int bucket = Bucket(seconds);
        if (_images.TryGetValue(bucket, out byte[]? data)) return data;
        // Searches outward up to six buckets, trying the earlier neighbour before the later one at
        // each distance.
        for (int i = 1; i <= 6; i++)
        {
            if (_images.TryGetValue(bucket - i, out data)
                || _images.TryGetValue(bucket + i, out data))
                return data;
        }
        return null;
    }

    public void Request(double seconds)
    {
        // Five failures in a row, or the 99 written by Cancel or by a missing parser, stop new
        // requests.
        if (_failures >= 5) return;
        int bucket = Bucket(seconds);
        if (_images.ContainsKey(bucket) || _running == bucket) return;
        if (_running != null)
        {
            _pending = bucket;
            return;
        }
        Start(bucket);
    }

    private void Start(int bucket)
    {
        nint parser = LibVlcRuntime.Parser;
        if (parser == nint.Zero)
        {
            _failures = 99;
            return;
        }
        nint media = Uri.TryCreate(_url, UriKind.Absolute, out Uri? uri) && uri.IsFile
            ? Vlc.libvlc_media_new_path(uri.LocalPath)
            : Vlc.libvlc_media_new_location(_url);
        if (media == nint.Zero)
        {
            _failures++;
            return;
        }
        _running = bucket;
        // Seeks to the middle of the bucket, so bucket 2 with a 4 s step asks for 10 s; seek speed
        // 1 is chosen only when the step exceeds 2 s.
        var settings = new VlcThumbnailerRequest
        {
            Version = 0,
            Media = media,
            Width = 320,
            Height = 0,
            Crop = 0,
            Type = VlcPictureType.Png,
            SeekType = 1, // 時刻指定
            SeekTime = Vlc.Us((bucket + 0.5) * _step),
            SeekSpeed = _step > 2 ? 1 : 0, // 一番近いキーフレーム（連続取得は速度優先）
            HwDec = 1,
        };
        // Only a weak reference is captured, so an outstanding task does not keep this object
        // alive; a result for a collected thumbnailer is dropped.
        var weak = new WeakReference<PreviewThumbnailer>(this);
        DispatcherQueue queue = _queue;
        Action<byte[]?, double> completion = (data, time) => queue.TryEnqueue(() =>
        {
            if (weak.TryGetTarget(out PreviewThumbnailer? self)) self.Finished(bucket, data);
        });
        var handle = GCHandle.Alloc(new ThumbnailRequest(media, completion));
        nint task = Vlc.libvlc_parser_task_new_thumbnail(
            parser, ref settings, ThumbnailCallbacks, GCHandle.ToIntPtr(handle));
        // A failed creation or submission is undone and counted, and clearing _running lets the
        // next Request start.
        if (task == nint.Zero || Vlc.libvlc_parser_submit(parser, task) != 0)
        {
            if (task != nint.Zero) Vlc.libvlc_parser_task_release(task);
            handle.Free();
            Vlc.libvlc_media_release(media);
            _running = null;
            _failures++;
        }
    }

    private void Finished(int bucket, byte[]? data)
    {
        _running = null;
        if (data != null)
        {
            _images[bucket] = data;
            _failures = 0;
            Generated?.Invoke();
        }
        else
        {
            _failures++;
        }
        if (_pending is int next)
        {
            _pending = null;
            // The pending bucket may have been filled meanwhile; Start runs here without the
            // failure check done in Request.
            if (!_images.ContainsKey(next)) Start(next);
        }
    }

    /// <summary>待ちを捨て、以後の生成を止める。</summary>
    public void Cancel()
    {
        _pending = null;
        _failures = 99;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void ThumbnailEnded(nint opaque, nint task, nint picture)
    {
        try
        {
            if (opaque == nint.Zero) return;
            GCHandle handle = GCHandle.FromIntPtr(opaque);
            var start = handle.Target as ThumbnailRequest;
            handle.Free();
            byte[]? bytes = null;
            double time = 0;
            if (picture != nint.Zero)
            {
                nint buffer = Vlc.libvlc_picture_get_buffer(picture, out nuint size);
                // Bytes are copied only from a non-empty buffer under 16 MiB; otherwise the
                // completion receives null and Finished counts a failure.
                if (buffer != nint.Zero && size > 0 && size < 16 * 1024 * 1024)
                {
                    bytes = new byte[(int)size];
                    Marshal.Copy(buffer, bytes, 0, bytes.Length);
                }
                time = Vlc.Sec(Vlc.libvlc_picture_get_time(picture));
            }
            if (task != nint.Zero) Vlc.libvlc_parser_task_release(task);
            if (start == null) return;
            Vlc.libvlc_media_release(start.Media);
            start.Completion(bytes, time);
        }
        catch (Exception) { }
    }

    private sealed class ThumbnailRequest(nint media, Action<byte[]?, double> completion)
    {
        public readonly nint Media = media;
        public readonly Action<byte[]?, double> Completion = completion;
    }
}

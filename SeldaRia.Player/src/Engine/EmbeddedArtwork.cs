/*
 * Extracts cover art from an audio file by submitting a native parse task instead of using the
 * playback engine. Fetch opens the media and wraps it, with the completion, in a request held by a
 * GCHandle whose pointer is passed as the callback opaque value. Attachments may store the first
 * encoded picture. Parsed frees the handle, falls back to a local artwork file named in metadata,
 * releases the media and posts the bytes to the dispatcher queue captured by Fetch.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SeldaRia.Core.Util;
using SeldaRia.Player.Native;
using Microsoft.UI.Dispatching;

namespace SeldaRia.Player.Engine;

/// <summary>
/// 音声ファイルに埋め込まれたジャケット画像。
/// 再生エンジンとは別に、解析だけを行う経路で取り出す。
/// </summary>
internal static partial class EmbeddedArtwork
{
    private sealed class ArtworkRequest(nint media, Action<byte[]?> completion)
    {
        public readonly nint Media = media;
        public readonly Action<byte[]?> Completion = completion;
        public byte[]? Data;
    }
    /// <summary>
    /// Zero means the callback table is not built yet; the first read of Callbacks fills it and
    /// later reads reuse it.
    /// </summary>
    private static nint _callbacks;

    /// <summary><c>libvlc_parser_cbs</c>: version 0, on_parsed, on_attachments_added.</summary>
    private static unsafe nint Callbacks => _callbacks != 0 ? _callbacks : _callbacks = PlayerCallbacks.Alloc(0,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, void>)&Parsed,
        (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&Attachments);

    /// <summary>解析を始める。完了は UI 側へ戻して知らせる。</summary>
    public static void Fetch(string url, Action<byte[]?> completion)
    {
        // Captured on the calling thread so Parsed, invoked from native code, can post the result
        // back; the early failure paths below call completion directly and synchronously instead.
        DispatcherQueue queue = DispatcherQueue.GetForCurrentThread();
        void Complete(byte[]? data) => queue.TryEnqueue(() => completion(data));

        nint parser = LibVlcRuntime.Parser;
        if (parser == nint.Zero) { completion(null); return; }
        nint media = Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.IsFile
            ? Vlc.libvlc_media_new_path(uri.LocalPath)
            : Vlc.libvlc_media_new_location(url);
        if (media == nint.Zero) { completion(null); return; }

        var request = new ArtworkRequest(media, Complete);
        // Keeps the request reachable while native code holds only its pointer; it is freed in
        // Parsed or in the failure branch below.
        var handle = GCHandle.Alloc(request);
        var settings = new VlcParserRequest
        {
            Version = 0,
            Media = media,
            ParseFlags = 0x1 | 0x2, // ローカルとネットワークの解析を許す
        };
        nint task = Vlc.libvlc_parser_task_new_parse(
            parser, ref settings, Callbacks, GCHandle.ToIntPtr(handle));
        // When the task is not created or not submitted, the task, handle and media are released
        // here and completion gets null.
        if (task == nint.Zero || Vlc.libvlc_parser_submit(parser, task) != 0)
        {
            if (task != nint.Zero) Vlc.libvlc_parser_task_release(task);
            handle.Free();
            Vlc.libvlc_media_release(media);
            completion(null);
        }
    }

    /// <summary>添付から最初の画像を拾う。呼ばれないこともある。</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void Attachments(nint opaque, nint task, nint list)
    {
        try
        {
            if (opaque == nint.Zero || list == nint.Zero) return;
            // The null check keeps the first picture found if attachments arrive in more than one
            // batch.
            if (GCHandle.FromIntPtr(opaque).Target is ArtworkRequest request
                && request.Data == null)
                request.Data = PlayerCallbacks.FirstEncodedPicture(list);
        }
        catch { }
    }

    /// <summary>解析の完了。添付画像が無ければアートワークの URL から読む。</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void Parsed(nint opaque, nint task, int status)
    {
        try
        {
            if (opaque == nint.Zero) return;
            GCHandle handle = GCHandle.FromIntPtr(opaque);
            var request = handle.Target as ArtworkRequest;
            // The handle is freed as soon as the request is read from it, since this callback ends
            // the request.
            handle.Free();
            if (task != nint.Zero) Vlc.libvlc_parser_task_release(task);
            if (request == null) return;
            // 添付画像なしなら画像の URL を引く。
            if (request.Data == null)
            {
                // Used only when no attachment supplied data, and only for an artwork URL that is
                // a file URI naming an existing file; a read error leaves Data null.
                string? url = Vlc.TakeStr(Vlc.libvlc_media_get_meta(request.Media, VlcMeta.ArtworkUrl));
                if (url != null && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                    && uri.IsFile && File.Exists(uri.LocalPath))
                {
                    try { request.Data = File.ReadAllBytes(uri.LocalPath); } catch { }
                }
            }
            Vlc.libvlc_media_release(request.Media);
            request.Completion(request.Data);
        }
        catch (Exception ex) { Log.Warn("player", $"artwork parse callback: {ex.Message}"); }
    }
}

/*
 * Turns a native track structure, reached through a pointer, into an immutable MediaTrack record,
 * and declares a Chapter record for timeline stops. Read fills the fields common to every track
 * first. When the type-specific pointer is non-zero, it then reads the audio, video or text
 * structure and returns a copy with those fields added. Missing strings fall back in turn: the
 * codec description falls back to a four-character code, and the name falls back to the
 * description and then to a generic kind label.
 */
using System.Runtime.InteropServices;
using SeldaRia.Player.Native;
using static SeldaRia.Player.Native.Vlc;

namespace SeldaRia.Player.Engine;

/// <summary>An audio / video / subtitle track of the open media.</summary>
internal sealed record MediaTrack
{
    public required string Id { get; init; }
    public required TrackKind Kind { get; init; }
    public required string Name { get; init; }
    public string? Language { get; init; }
    public required string Codec { get; init; }
    public bool Selected { get; init; }
    public int Bitrate { get; init; }

    // video only
    public int Width { get; init; }
    public int Height { get; init; }
    public double Fps { get; init; }
    public bool Spherical { get; init; }
    public string Orientation { get; init; } = "Normal";

    // audio only
    public int Channels { get; init; }
    public int SampleRate { get; init; }

    // subtitles only
    /// <summary>Text encoding of a subtitle track.</summary>
    public string? Encoding { get; init; }

    public string Label => Name;

    /// <summary>
    /// p must address a live VlcMediaTrack, because it is dereferenced directly with no check.
    /// </summary>
    public static unsafe MediaTrack Read(IntPtr p)
    {
        var tr = *(VlcMediaTrack*)p;
        // Any type other than audio or video, including unknown ones, is treated as a text track.
        var kind = tr.Type == VlcTrackType.Audio ? TrackKind.Audio
                 : tr.Type == VlcTrackType.Video ? TrackKind.Video : TrackKind.Text;
        var codec = Str(libvlc_media_get_codec_description(tr.Type, tr.Codec)) ?? Fourcc(tr.Codec);
        string? lang = Str(tr.Language);
        // Empty and "und" language codes become null, so callers see either a real code or
        // nothing.
        if (lang is null or "" or "und") lang = null;
        var desc = Str(tr.Description);
        var kindName = kind switch { TrackKind.Audio => "Audio track", TrackKind.Video => "Video track", _ => "Subtitle track" };

        // Id prefers the string id and falls back to the numeric id as text. Bitrate is clamped to
        // int.MaxValue before the cast so a larger value cannot overflow.
        var t = new MediaTrack
        {
            Id = Str(tr.StringId) ?? tr.Id.ToString(), Kind = kind,
            Name = Str(tr.Name) ?? desc ?? kindName,
            Language = lang, Codec = codec, Selected = tr.Selected != 0, Bitrate = (int)Math.Min(int.MaxValue, tr.Bitrate),
        };
        // Without the type-specific block, only the common fields are returned.
        if (tr.U == IntPtr.Zero) return t;
        switch (kind)
        {
            case TrackKind.Audio:
                var au = *(VlcAudioTrack*)tr.U;
                return t with { Channels = (int)au.Channels, SampleRate = (int)au.Rate };
            case TrackKind.Video:
                var vi = *(VlcVideoTrack*)tr.U;
                // Fps divides the numerator by the denominator, so 30000/1001 gives about 29.97. A
                // zero denominator yields 0 instead of a division by zero.
                return t with
                {
                    Width = (int)vi.Width, Height = (int)vi.Height,
                    Fps = vi.FrameRateDen > 0 ? (double)vi.FrameRateNum / vi.FrameRateDen : 0,
                    Spherical = vi.Projection == 1 || vi.Projection >= 256,
                    Orientation = OrientationName(vi.Orientation),
                };
            default:
                return t with { Encoding = Str(Marshal.ReadIntPtr(tr.U)) };   // track struct is void*-first
        }
    }

    private static string Fourcc(uint code)
    {
        // Characters are taken low byte first, in memory order, and surrounding spaces are
        // trimmed, so bytes 'a','b','c',' ' give "abc".
        var s = new string(new[] { (char)(code & 0xff), (char)((code >> 8) & 0xff), (char)((code >> 16) & 0xff), (char)((code >> 24) & 0xff) }).Trim();
        // An empty result, or any character outside 32–126, yields "?".
        return s.Length > 0 && s.All(c => c >= 32 && c < 127) ? s : "?";
    }

    /// <summary>
    /// 4, 7 and any other unlisted value all map to "Transposed".
    /// </summary>
    private static string OrientationName(int o) => o switch
    {
        0 => "Normal", 1 => "Flipped horizontally", 2 => "Flipped vertically", 3 => "Rotated 180°",
        5 => "Rotated 90° clockwise", 6 => "Rotated 90° counter-clockwise", _ => "Transposed",
    };
}

/// <summary>A stop along the playback timeline.</summary>
internal sealed record Chapter(int Index, double Start, double Duration, string Name);

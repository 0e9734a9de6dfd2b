/*
 * Declares interop shapes for libVLC's media player API: an event sink interface, enums whose
 * numbers cross to native code as raw integers, named constants, and structs read from or written
 * to native memory. The sequential structs rely on default C packing, so field order and types
 * must track the native declarations. The explicit ones fix every offset and the total size
 * outright. Renumbering or reordering an enum member changes what libVLC receives or how its
 * values are read.
 */
using System.Runtime.InteropServices;
namespace SeldaRia.Player.Native;
/// <summary>
/// Receives libVLC media player events. Events arrive on libVLC's own thread;
/// the implementor must marshal to the UI thread.
/// </summary>
internal interface IVlcPlayerEvents
{
    void OnStopping(VlcStoppingReason reason);
    void OnState(VlcState state);
    void OnBuffering(float progress);
    void OnRate(float rate);
    void OnCapabilities(VlcCapability caps);
    void OnPosition(long timeUs, double position);
    void OnLength(long lengthUs);
    void OnTracksChanged();
    void OnProgramsChanged();
    void OnTitlesChanged();
    void OnTitleSelected(int index);
    void OnChapterSelected(int index);
    void OnRecording(bool recording, string? path);
    void OnScreenshot(string path);
    void OnMetaChanged();
    void OnArtwork(byte[]? encoded);
    void OnFrameStep(bool forward, int status);
    void OnVout(int count);
    void OnVolume(float volume);
    void OnMute(bool muted);
    void OnDevice(string? device);
}
internal enum VlcAbLoop { None = 0, A = 1, B = 2 }
// libVLC's adjust option enum — video_adjust_option_t in include/vlc/libvlc_media_player.h.
// Pinned explicitly: the declaration order is irrelevant as long as the values hold.
internal enum VlcAdjust : uint { Enable = 0, Contrast = 1, Brightness = 2, Hue = 3, Saturation = 4, Gamma = 5 }
/// <summary>
/// Values are implicit from 0, so reordering members changes the numbers sent.
/// </summary>
internal enum VlcFit { None, Smaller, Larger, Width, Height }
[Flags]
internal enum VlcCapability : uint { Seek = 1, Pause = 2, ChangeRate = 4, Rewind = 8 }
/// <summary>
/// Values follow declaration order from Title = 0, so Compilation is 26; inserting a member shifts
/// every later value.
/// </summary>
internal enum VlcMeta
{
    Title, Artist, Genre, Copyright, Album, TrackNumber, Description, Rating, Date, Setting,
    Url, Language, NowPlaying, Publisher, EncodedBy, ArtworkUrl, TrackId, TrackTotal,
    Director, Season, Episode, ShowName, Actors, AlbumArtist, DiscNumber, DiscTotal, Compilation
}
/// <summary>
/// Implicit values; D3D11 is 3.
/// </summary>
internal enum VlcVideoEngine { Disable, OpenGL, Gles2, D3D11, D3D9, Anw }
/// <summary>vlc_video_output_cfg_t — read by libVLC out of the engine callback.</summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct VlcOutputCfg
{
    /// <summary>
    /// Offsets 4 through 15 have no field here, so nothing in this struct sets those bytes.
    /// </summary>
    [FieldOffset(0)] public int DxgiFormat;
    [FieldOffset(16)] public byte FullRange;          // bool
    [FieldOffset(20)] public int Colorspace;
    [FieldOffset(24)] public int Primaries;
    [FieldOffset(28)] public int Transfer;
    [FieldOffset(32)] public int Orientation;
}
internal static class VlcConst
{
    public const int TitleMenu = 1 << 0;
    // libvlc_renderer_item_flags_t
    public const int RendererCanAudio = 0x01;
    public const int RendererCanVideo = 0x02;
    public const uint RoleMusic = 1;
    public const uint RoleVideo = 2;
    // libvlc_media_slave_type_t
    public const int SlaveSubtitle = 0;
    public const int SlaveAudio = 1;
    // video_projection_mode_t
    public const int ProjectionEquirectangular = 1;
    public const int ProjectionCubemapStandard = 0x100;
    /// <summary>
    /// Sets the two lowest bits, combining two parse flags in one value.
    /// </summary>
    public const int ParseLocal = 0x0003;
    public const int ThumbnailSeekTime = 1;
    public const int ThumbnailSeekPrecise = 0;
    public const int ThumbnailSeekFast = 1;
    public const int DxgiFormatR8G8B8A8Unorm = 28;       // DXGI_FORMAT_R8G8B8A8_UNORM
    public const int ColorspaceBt709 = 2;                // video_color_space_t
    public const int PrimariesBt709 = 3;                 // video_color_primaries_t
    public const int TransferSrgb = 2;                   // video_transfer_func_t
    public const int OrientTopLeft = 0;                  // video_orientation_t
}
[StructLayout(LayoutKind.Sequential)]
internal struct VlcAudioTrack { public uint Channels; public uint Rate; }
[StructLayout(LayoutKind.Sequential)]
internal struct VlcAudioOutputDevice { public nint Next; public nint Device; public nint Description; }
[StructLayout(LayoutKind.Sequential)]
internal struct VlcChapterDescription { public long TimeOffset; public long Duration; public nint Name; }
[StructLayout(LayoutKind.Sequential)]
internal struct VlcMediaStats
{
    public ulong ReadBytes;
    public float InputBitrate;
    public ulong DemuxReadBytes;
    public float DemuxBitrate;
    public ulong DemuxCorrupted;
    public ulong DemuxDiscontinuity;
    public ulong DecodedVideo;
    public ulong DecodedAudio;
    public ulong DisplayedPictures;
    public ulong LatePictures;
    public ulong LostPictures;
    public ulong PlayedAudioBuffers;
    public ulong LostAudioBuffers;
}
/// <summary>
/// Values 1 to 5 line up with MixMode's Stereo through Surround71, while MixMode.Original shares 0
/// with Unset.
/// </summary>
internal enum VlcMixMode
{
    Unset = 0,
    Stereo = 1,
    Binaural = 2,
    Quad = 3,
    Surround51 = 4,
    Surround71 = 5
}
/// <summary>
/// Value 6 is skipped and Mono is 7. These numbers do not line up with StereoMode, where Mono is 2,
/// so a plain cast between the two gives the wrong mode.
/// </summary>
internal enum VlcStereoMode
{
    Unset = 0,
    Stereo = 1,
    RStereo = 2,
    Left = 3,
    Right = 4,
    Dolbys = 5,
    Mono = 7
}
[StructLayout(LayoutKind.Sequential)]
internal struct VlcProgram { public int GroupId; public nint Name; public byte Selected; public byte Scrambled; }
[StructLayout(LayoutKind.Sequential)]
internal struct VlcRenderCfg
{
    public uint Width;
    public uint Height;
    public uint BitDepth;
    /// <summary>
    /// One byte, followed by three padding bytes before Colorspace. On 64-bit, Device lands at
    /// offset 32 after four more padding bytes following Transfer.
    /// </summary>
    public byte FullRange;
    public int Colorspace;
    public int Primaries;
    public int Transfer;
    public nint Device;
}
[StructLayout(LayoutKind.Sequential)]
internal struct VlcRendererDescription { public nint Name; public nint LongName; }
/// <summary>libVLC media parser configuration.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct VlcParserCfg
{
    public uint Version;
    public uint MaxParserThreads;
    public uint MaxThumbnailerThreads;
    public long Timeout;
}
[StructLayout(LayoutKind.Sequential)]
internal struct VlcParserRequest
{
    /// <summary>
    /// On 64-bit, Media starts at offset 8, after four padding bytes.
    /// </summary>
    public uint Version;
    public nint Media;
    public int ParseFlags;
}
internal enum VlcPictureType { Argb, Png, Jpg, WebP, Rgba }
[StructLayout(LayoutKind.Explicit, Size = 64)]
internal struct VlcThumbnailerRequest
{
    [FieldOffset(0)] public uint Version;
    /// <summary>
    /// Fixed at offset 8, so it does not move with pointer size the way a sequential field would.
    /// </summary>
    [FieldOffset(8)] public nint Media;
    [FieldOffset(16)] public uint Width;
    [FieldOffset(20)] public uint Height;
    [FieldOffset(24)] public byte Crop;
    /// <summary>
    /// The enum is int-sized and fills offsets 28 through 31.
    /// </summary>
    [FieldOffset(28)] public VlcPictureType Type;
    [FieldOffset(32)] public int SeekType;
    [FieldOffset(40)] public long SeekTime;
    [FieldOffset(48)] public int SeekSpeed;
    [FieldOffset(56)] public byte HwDec;                     // bool
}
/// <summary>libVLC media track descriptor.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct VlcMediaTrack
{
    public uint Codec;
    public uint OriginalFourcc;
    public int Id;
    public VlcTrackType Type;
    public int Profile;
    public int Level;
    /// <summary>
    /// Only a pointer is mapped; Type decides which per-type struct it points at, such as
    /// VlcVideoTrack for video.
    /// </summary>
    public nint U; // anonymous union
    public uint Bitrate;
    public nint Language;
    public nint Description;
    public nint StringId;
    public byte IdStable;
    public nint Name;
    public byte Selected;
}
internal enum VlcStoppingReason { Error = 0, Eos = 1, User = 2 }
/// <summary>
/// Members after NothingSpecial number on implicitly, so Error is 6.
/// </summary>
internal enum VlcState { NothingSpecial = 0, Opening, Playing, Paused, Stopped, Stopping, Error }
/// <summary>
/// C# structs default to sequential layout, so this struct is laid out like the others even without
/// the attribute.
/// </summary>
internal struct VlcSetupDeviceInfo { public nint DeviceContext; public nint ContextMutex; }
[StructLayout(LayoutKind.Sequential)]
internal struct VlcTitleDescription { public long Duration; public nint Name; public uint Flags; }
/// <summary>
/// Unknown is pinned to -1, and the others count up from Audio = 0.
/// </summary>
internal enum VlcTrackType { Unknown = -1, Audio = 0, Video = 1, Text = 2 }
[StructLayout(LayoutKind.Sequential)]
internal struct VlcVideoTrack
{
    public uint Height;
    public uint Width;
    public uint SarNum;
    public uint SarDen;
    public uint FrameRateNum;
    public uint FrameRateDen;
    public int Orientation;
    public int Projection;
    /// <summary>
    /// Embedded by value, so its four floats sit inline after Projection rather than behind a
    /// pointer.
    /// </summary>
    public VlcViewpoint Pose;
    public int Multiview;
}
[StructLayout(LayoutKind.Sequential)]
internal struct VlcViewpoint { public float Yaw; public float Pitch; public float Roll; public float FieldOfView; }

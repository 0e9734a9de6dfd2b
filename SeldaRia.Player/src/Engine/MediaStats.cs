/*
 * Immutable snapshot of playback counters set only through init accessors. Bitrates are doubles
 * and the rest are unsigned 64-bit totals covering input bytes, demux errors, decoded frames,
 * displayed, late and lost pictures, and played and lost audio buffers.
 */
namespace SeldaRia.Player.Engine;

/// <summary>
/// 接続・復号のカウンター類。サーバー送出ビットレートと突き合わせると、
/// 受信側のどこで詰まっているか（入力・分離・復号・描画）が切り分けられる。
/// </summary>
internal sealed record MediaStats
{
    public ulong ReadBytes { get; init; }
    public double InputBitrate { get; init; }
    public double DemuxBitrate { get; init; }
    public ulong DemuxCorrupted { get; init; }
    public ulong DemuxDiscontinuity { get; init; }
    public ulong DecodedVideo { get; init; }
    public ulong DecodedAudio { get; init; }
    public ulong DisplayedPictures { get; init; }
    public ulong LatePictures { get; init; }
    public ulong LostPictures { get; init; }
    public ulong PlayedAudioBuffers { get; init; }
    public ulong LostAudioBuffers { get; init; }
}

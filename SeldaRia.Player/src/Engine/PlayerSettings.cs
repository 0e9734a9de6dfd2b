/*
 * An immutable record bundling playback settings: volume, mute, speed, equalizer, stereo and mix
 * modes, video geometry and picture adjustments, subtitle scale and output device. Its init-only
 * properties mean a changed setting needs a new instance, such as one made with a with expression.
 */
using SeldaRia.Player.Native;

namespace SeldaRia.Player.Engine;

/// <summary>
/// The audio and video settings applied to playback, kept together in one object.
/// </summary>
internal sealed record PlayerSettings
{
    /// <summary>
    /// Volume, Rate and SubtitleScale start at 1.0. No range is enforced here.
    /// </summary>
    public double       Volume         { get; init; } = 1.0;
    public bool         Muted          { get; init; }
    public double       Rate           { get; init; } = 1.0;
    public EqualizerSettings Equalizer { get; init; } = new();
    public StereoMode   StereoMode     { get; init; }
    public MixMode      MixMode        { get; init; }

    /// <summary>
    /// AspectRatio, Crop and AudioDevice stay null unless set.
    /// </summary>
    public string? AspectRatio { get; init; }
    public string? Crop        { get; init; }
    public VideoZoom    Zoom       { get; init; }
    public Deinterlace  Deinterlace{ get; init; }
    public VideoAdjust  Adjust     { get; init; } = new();
    public int          Rotation   { get; init; }
    public bool         Flip       { get; init; }

    public double  SubtitleScale   { get; init; } = 1.0;
    public string? AudioDevice     { get; init; }
}

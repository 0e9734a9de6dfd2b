/*
 * Declares the engine's enums for playback settings, plus EngineChange, a flags set whose bits
 * mark which areas of player state changed.
 */
namespace SeldaRia.Player.Engine;
internal enum Deinterlace { Auto, Off, Blend, Bob, Discard, Linear, Mean, X, Yadif, Yadif2x, Phosphor, Ivtc }
[Flags]
internal enum EngineChange
{
    None = 0,
    Transport = 1 << 0,
    Position = 1 << 1,
    Duration = 1 << 2,
    Tracks = 1 << 3,
    Structure = 1 << 4,
    Meta = 1 << 5,
    Audio = 1 << 6,
    Tools = 1 << 7,
    Video = 1 << 8,
    /// <summary>
    /// All sets the low sixteen bits, so it also covers the unused bits above Video (1 &lt;&lt; 8).
    /// </summary>
    All = 0xFFFF
}
internal enum MixMode { Original, Stereo, Binaural, Quad, Surround51, Surround71 }
internal enum RepeatMode { Off, All, One }
internal enum StereoMode { Auto, Stereo, Mono, Left, Right, Reverse, Dolby }
internal enum TrackKind { Audio, Video, Text }
internal enum VideoZoom { Fit, Fill, Width, Height, Half, Original, Double }

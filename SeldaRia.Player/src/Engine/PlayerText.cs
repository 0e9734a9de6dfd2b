/*
 * Turns the engine's setting enums into text for the UI and into the native VLC enums, as
 * extension methods so callers write mode.Title() or mode.Vlc(). Each switch lists its named cases
 * and lets a discard arm take the rest, so any value outside the listed ones gets that final text
 * or mapping. The VideoAdjust record below holds the picture controls, and its defaults are what
 * IsDefault compares against.
 */
using SeldaRia.Player.Native;

namespace SeldaRia.Player.Engine;

// Presentations of the settings, kept off the engine types themselves.
internal static class PlayerText {
    /// <summary>
    /// Dolby has no arm of its own; the discard arm gives it, and any other unlisted value, "Dolby
    /// Surround".
    /// </summary>
    public static string Title(this StereoMode m) => m switch {
        StereoMode.Auto    => "Auto",
        StereoMode.Stereo  => "Stereo",
        StereoMode.Mono    => "Mono",
        StereoMode.Left    => "Left channel",
        StereoMode.Right   => "Right channel",
        StereoMode.Reverse => "Reverse stereo",
        _                  => "Dolby Surround",
    };

    /// <summary>
    /// Auto has no arm and maps to Unset, as does any value not listed.
    /// </summary>
    public static VlcStereoMode Vlc(this StereoMode m) => m switch {
        StereoMode.Stereo  => VlcStereoMode.Stereo,
        StereoMode.Mono    => VlcStereoMode.Mono,
        StereoMode.Left    => VlcStereoMode.Left,
        StereoMode.Right   => VlcStereoMode.Right,
        StereoMode.Reverse => VlcStereoMode.RStereo,
        StereoMode.Dolby   => VlcStereoMode.Dolbys,
        _                  => VlcStereoMode.Unset,
    };

    public static string Title(this MixMode m) => m switch {
        MixMode.Original   => "Original",
        MixMode.Stereo     => "Downmix to stereo",
        MixMode.Binaural   => "Binaural (headphones)",
        MixMode.Quad       => "4.0",
        MixMode.Surround51 => "5.1",
        _                  => "7.1",
    };

    /// <summary>
    /// Original has no arm, so it maps to Unset through the discard arm rather than to a channel
    /// layout.
    /// </summary>
    public static VlcMixMode Vlc(this MixMode m) => m switch {
        MixMode.Stereo     => VlcMixMode.Stereo,
        MixMode.Binaural   => VlcMixMode.Binaural,
        MixMode.Quad       => VlcMixMode.Quad,
        MixMode.Surround51 => VlcMixMode.Surround51,
        MixMode.Surround71 => VlcMixMode.Surround71,
        _                  => VlcMixMode.Unset,
    };

    public static string Title(this VideoZoom z) => z switch {
        VideoZoom.Fit      => "Fit to window",
        VideoZoom.Fill     => "Fill window",
        VideoZoom.Width    => "Fit width",
        VideoZoom.Height   => "Fit height",
        VideoZoom.Half     => "½× (50%)",
        VideoZoom.Original => "1:1 (100%)",
        _                  => "2:1 (200%)",
    };

    public static string Short(this VideoZoom z) => z switch {
        VideoZoom.Fit      => "Fit",
        VideoZoom.Fill     => "Fill",
        VideoZoom.Width    => "Width",
        VideoZoom.Height   => "Height",
        VideoZoom.Half     => "0.5×",
        VideoZoom.Original => "1×",
        _                  => "2×",
    };

    /// <summary>
    /// Values without a hand-written title fall back to the enum member's own name.
    /// </summary>
    public static string Title(this Deinterlace d) => d switch {
        Deinterlace.Auto    => "Automatic",
        Deinterlace.Off     => "Off",
        Deinterlace.Yadif2x => "Yadif (2×)",
        Deinterlace.Ivtc    => "IVTC (film)",
        Deinterlace.X       => "X",
        _                   => d.ToString(),
    };

    /// <summary>
    /// The mode string is the lower-cased member name, so Yadif2x yields "yadif2x" and Off yields
    /// "off".
    /// </summary>
    public static string Mode(this Deinterlace d) => d.ToString().ToLowerInvariant();

    /// <summary>
    /// Anything other than Off or All reads as "Repeat one".
    /// </summary>
    public static string Title(this RepeatMode r) => r switch {
        RepeatMode.Off => "Repeat off",
        RepeatMode.All => "Repeat all",
        _              => "Repeat one",
    };
}

// The picture controls, a whole at a time. The defaults are the identity, so "Brightness 1" means
// "whatever the file was authored at".
internal sealed record VideoAdjust {
    public double Brightness { get; init; } = 1;
    public double Contrast { get; init; } = 1;
    public double Saturation { get; init; } = 1;
    /// <summary>
    /// Hue alone defaults to 0; the other four controls default to 1.
    /// </summary>
    public double Hue { get; init; }
    public double Gamma { get; init; } = 1;

    /// <summary>
    /// Record equality compares each of the five values against a freshly built instance, so this
    /// is true only when every control sits at its default.
    /// </summary>
    public bool IsDefault => this == new VideoAdjust();
}

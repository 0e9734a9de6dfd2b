using SeldaRia.Player.Native;

namespace SeldaRia.Player.Engine;

// The full VLC equalizer: one pre-amp over ten bands. VLC names its presets ("Flat", "Pop",
// "Classical", ...); a setting may start from one.
// A flat ten-band with a zero pre-amp sounds exactly like no equalizer at all, which is why `Enabled`
// is carried rather than inferred from the bands.
// `Preset` remembers which ones were derived from a preset: it is the state the pick list reflects, and a
// hand-moved band clears it — enabled and flat, but no longer any preset's curve.
internal sealed record EqualizerSettings {
    public bool Enabled { get; init; }
    /// <summary>
    /// Starts at preset 0 rather than null, so a fresh setting counts as derived from the first
    /// preset.
    /// </summary>
    public int? Preset { get; init; } = 0;
    public double Preamp { get; init; }
    /// <summary>
    /// Ten zeroed bands, matching the ten-band layout; an array of another length never compares
    /// equal.
    /// </summary>
    public double[] Bands { get; init; } = new double[10];

    // Not the generated comparison: an array member compares as a reference, which means the early-out in
    // SetEqualizer never fired and every save of everything else read as an equalizer change.
    public bool Equals(EqualizerSettings? other) =>
        other is not null && Enabled == other.Enabled && Preset == other.Preset
        && Preamp == other.Preamp && Bands.AsSpan().SequenceEqual(other.Bands);

    /// <summary>
    /// Hashes the band count, not the band values, so two equal settings always share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Enabled, Preset, Preamp, Bands.Length);

    public static IReadOnlyList<string> PresetNames {
        get {
            var n = Vlc.libvlc_audio_equalizer_get_preset_count();
            // A preset with no name reads as "Preset N", numbered from 1.
            return Enumerable.Range(0, (int)n).Select(i => Vlc.Str(Vlc.libvlc_audio_equalizer_get_preset_name((uint)i)) ?? $"Preset {i + 1}").ToList();
        }
    }

    public static IReadOnlyList<double> Frequencies {
        get {
            var n = Vlc.libvlc_audio_equalizer_get_band_count();
            return Enumerable.Range(0, (int)n).Select(i => (double)Vlc.libvlc_audio_equalizer_get_band_frequency((uint)i)).ToList();
        }
    }

    // Starts from a preset: every band at its own curve's values, with the preset's pre-amp.
    public static EqualizerSettings FromPreset(int index) {
        var eq = Vlc.libvlc_audio_equalizer_new_from_preset((uint)index);
        // If VLC returns no equalizer for this index, the setting is still enabled and tagged with
        // the preset but stays flat.
        if (eq == nint.Zero) return new EqualizerSettings { Enabled = true, Preset = index };
        try {
            // Band count is read from VLC, so the array follows however many bands it reports.
            var n = (int)Vlc.libvlc_audio_equalizer_get_band_count();
            return new EqualizerSettings {
                Enabled = true, Preset = index,
                Preamp = Vlc.libvlc_audio_equalizer_get_preamp(eq),
                Bands = Enumerable.Range(0, n).Select(i => (double)Vlc.libvlc_audio_equalizer_get_amp_at_index(eq, (uint)i)).ToArray(),
            };
        } finally { Vlc.libvlc_audio_equalizer_release(eq); }
    }
}

namespace SeldaRia.Core.Media;

/// <summary>
/// A source of subtitle files for the player's picker — typically something
/// configured once per run (e.g. a subtitle-search provider), distinct from
/// the per-video subtitle rail. <c>id</c> is stable across items so an active
/// pick can carry over between videos. <c>resolve</c> downloads (and caches)
/// the chosen subtitle, returning a local file path.
/// </summary>
public sealed class SubtitleSource
{
    /// <summary>
    /// Nothing here checks the arguments, so a null or empty id or name passes straight through;
    /// carrying an active pick across videos works only if callers keep ids unique per source.
    /// </summary>
    public SubtitleSource(
        string id,
        string name,
        Func<CancellationToken, Task<string>> resolve)
    {
        Id = id;
        Name = name;
        Resolve = resolve;
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>
    /// Invoked only when the viewer picks this source; each call may download again unless the
    /// delegate caches on its own side.
    /// </summary>
    public Func<CancellationToken, Task<string>> Resolve { get; }
}

/// <summary>
/// What each quality level plays. <c>Label</c> is what the Quality panel
/// shows — "Original", or a height for an HLS ladder level (1080p, 720p, …).
/// </summary>
/// <param name="Locked">
/// Shown in the panel — so the option stays discoverable — but disabled
/// until the viewer registers (<c>levelsLocked</c> in the web viewer),
/// with a Register button that fires the viewer's signup flow.
/// </param>
public sealed record QualityOption(int? Height, string Label, string Url, bool Locked = false);

/// <param name="OnCurrentChanged">
/// Which item is on air ticks as auto-advance moves. The web viewer needs
/// it to swap the chrome title and the info-drawer metadata; a native
/// embedder that owns the surrounding chrome has no use for it. Named to
/// match the web viewer's interop detail it mirrors.
/// </param>
public sealed record PlayerOptions
{
    /// <summary>
    /// All flags default to on, so an embedder that builds a bare PlayerOptions gets the full
    /// behaviour and has to opt out of each one.
    /// </summary>
    public bool Autoplay { get; init; } = true;
    public bool AutoplayNext { get; init; } = true;
    public bool RememberPosition { get; init; } = true;
    public bool AllowsRecording { get; init; } = true;
    public bool ShowsTitle { get; init; } = true;
    /// <summary>
    /// Null means nobody listens; the int is the index of the item now playing.
    /// </summary>
    public Action<int>? OnCurrentChanged { get; init; }
}

/// <summary>
/// One entry of the player's queue. <c>resolve</c> runs when the item comes on air and names what
/// to play; a plain class, as <see cref="ViewerItem"/> is, since it holds a delegate.
/// </summary>
public sealed class MediaItem
{
    public MediaItem(string id, string title, string? mime, string? coverUrl,
        Func<CancellationToken, Task<PlaybackStart>> resolve)
    {
        Id = id;
        Title = title;
        Mime = mime;
        CoverUrl = coverUrl;
        Resolve = resolve;
    }

    public string Id { get; }
    public string Title { get; }
    public string? Mime { get; }
    public string? CoverUrl { get; }
    public Func<CancellationToken, Task<PlaybackStart>> Resolve { get; }
    public IReadOnlyList<SubtitleSource> Subtitles { get; init; } = [];
    public double? Duration { get; init; }
}

/// <summary>What a resolved <see cref="MediaItem"/> plays: the URL, its quality ladder and the hooks
/// the host wants called.</summary>
public sealed class PlaybackStart
{
    public PlaybackStart(string url) => Url = url;

    public string Url { get; }
    public IReadOnlyList<QualityOption> Qualities { get; init; } = [];
    /// <summary>Called when a locked quality is picked.</summary>
    public Action<QualityOption>? OnLockedQuality { get; init; }
    /// <summary>Position, playing, rate and duration, once a second.</summary>
    public Action<double, bool, double, double?>? OnProgress { get; init; }
    /// <summary>HTTP headers the media request needs; with any, the player reads the URL itself.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
}

/*
 * Holds the result of a playback request: a URL, optional expiry, session and quality values, and
 * an optional HLS master URL with its variants.
 */
using System.Collections.Generic;

namespace SeldaRia.Core.Api;

/// <summary>Response of a playback request.</summary>
public sealed record PlayResponse
{
    public string Url        { get; init; } = "";
    public int?   ExpiresIn  { get; init; }
    public string? SessionId { get; init; }
    public int? QualifyAfter { get; init; }
    public PlayHls? Hls      { get; init; }
    public PlayQuality? Quality { get; init; }
}

public sealed record PlayHls
{
    public string MasterUrl { get; init; } = "";
    /// <summary>
    /// Starts as an empty list when not set.
    /// </summary>
    public List<PlayVariant> Variants { get; init; } = new();
}

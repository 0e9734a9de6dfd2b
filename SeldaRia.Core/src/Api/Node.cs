/*
 * Records for a stored file or folder and its sharing, media and statistics data, with init-only
 * properties that System.Text.Json can fill. Properties marked JsonIgnore are computed on each
 * read and are never serialized. Node's Category passes the node itself to FileCategories.Of.
 */
using System.Text.Json.Serialization;

namespace SeldaRia.Core.Api;

public sealed record Node : IFileItem
{
    public string Id { get; init; } = "";
    public string? ParentId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Kind defaults to "file", and only the exact lowercase string "folder" makes IsFolder true.
    /// </summary>
    public string Kind { get; init; } = "file";
    public long Size { get; init; }
    public string? Mime { get; init; }
    public bool Starred { get; init; }
    public DateTimeOffset? TrashedAt { get; init; }
    public string? ShareToken { get; init; }
    public long Views { get; init; }
    public long Downloads { get; init; }
    public long Earnings { get; init; }
    public bool Blocked { get; init; }
    public string CoverStatus { get; init; } = "";
    public string? CoverSource { get; init; }
    public string? CoverUrl { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public long? ItemCount { get; init; }
    public long? TotalSize { get; init; }
    public ShareSettings? Share { get; init; }
    /// <summary>
    /// When the property is absent from JSON, Media stays a new MediaInfo with Status "pending" and
    /// empty Heights rather than null.
    /// </summary>
    public MediaInfo Media { get; init; } = new();

    [JsonIgnore] public bool IsFolder => Kind == "folder";
    /// <summary>
    /// IsShared and IsTrashed test only for null, so a ShareToken without Share settings still
    /// counts as shared.
    /// </summary>
    [JsonIgnore] public bool IsShared => ShareToken is not null;
    [JsonIgnore] public bool IsTrashed => TrashedAt is not null;
    [JsonIgnore] public FileCategory Category => FileCategories.Of(this);
}

public sealed record ShareSettings
{
    public bool HasPassword { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public long? MaxDownloads { get; init; }
    public long DownloadsUsed { get; init; }
}

public sealed record MediaInfo
{
    public string Status { get; init; } = "pending";
    public List<int> Heights { get; init; } = new();
    public double? DurationS { get; init; }
}

public sealed record ShareStats
{
    public long Opens { get; init; }
    public long Plays { get; init; }
    public long Downloads { get; init; }
    public List<ShareStatsDay> Daily { get; init; } = new();
}

public sealed record ShareStatsDay
{
    /// <summary>
    /// Day stays text rather than a date type, so deserialization parses no date here.
    /// </summary>
    public string Day { get; init; } = "";
    public long Opens { get; init; }
    public long Plays { get; init; }
    public long Downloads { get; init; }
}

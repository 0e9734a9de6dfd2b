/*
 * Immutable data records for API payloads: folder listings with breadcrumbs, signed and archive
 * links, storage usage by category, bulk-operation outcomes and upload part sizes. Lists and
 * strings default to empty rather than null when not set.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldaRia.Core.Api;

public sealed record Crumb(string Id, string Name);
public sealed record FolderListing
{
    /// <summary>
    /// Only Folder is nullable here, so a listing can hold breadcrumbs and items without a folder
    /// node.
    /// </summary>
    public Node?                  Folder      { get; init; }
    public List<Crumb>            Breadcrumbs { get; init; } = [];
    public List<Node>             Items       { get; init; } = [];
}

public sealed record SignedUrl
{
    public string Url       { get; init; } = "";
    /// <summary>
    /// Both are nullable, so an absent value stays distinct from zero or an empty string.
    /// </summary>
    public int?   ExpiresIn { get; init; }
    public string? Quality  { get; init; }
}

public sealed record Archive
{
    public string Url   { get; init; } = "";
    public string Name  { get; init; } = "";
    public int    Files { get; init; }
    /// <summary>
    /// Bytes is a long so totals above about 2.1 billion bytes still fit.
    /// </summary>
    public long   Bytes { get; init; }
}

public sealed record StorageBreakdown
{
    public long                  UsedBytes    { get; init; }
    public long                  QuotaBytes   { get; init; }
    public long                  TrashBytes   { get; init; }
    public List<StorageCategory> Categories   { get; init; } = [];
}
public sealed record StorageCategory(string Category, long Bytes, long Files);

public sealed record BulkResult
{
    public int              Done   { get; init; }
    /// <summary>
    /// Done is a count, while each failure keeps its Id, so a partial result reports both.
    /// </summary>
    public List<BulkFailure> Failed { get; init; } = [];
}
public sealed record BulkFailure(string Id, string Error);

public sealed record UploadPartInfo(int PartNumber, long Size);

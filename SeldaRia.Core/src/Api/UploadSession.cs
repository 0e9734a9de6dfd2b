using System.Collections.Generic;

namespace SeldaRia.Core.Api;

/// <summary>
/// State of a multipart upload: its id, the file size, the part size and count in effect,
/// and a snapshot of the parts confirmed so far.
/// </summary>
public sealed record UploadSession
{
    /// <summary>
    /// Defaults to empty rather than null so a session missing an id still deserializes; callers
    /// cannot rely on it being set.
    /// </summary>
    public string Id { get; init; } = "";
    public long? Size { get; init; }
    public long  PartSize { get; init; }
    public int   PartCount { get; init; }

    /// <summary>
    /// Starts as an empty list, so code can enumerate it without a null check when no parts are
    /// confirmed yet.
    /// </summary>
    public List<UploadPartInfo> UploadedParts { get; init; } = new();
}

using System.Collections.Generic;

namespace SeldaRia.Core.Api;

/// <summary>A signed URL for one upload part.</summary>
public sealed record SignedPart(int PartNumber, string Url);

public sealed record SignedParts
{
    public List<SignedPart> Parts { get; init; } = new();
    /// <summary>
    /// Nullable because the reply may omit it; absence leaves expiry unknown rather than zero.
    /// </summary>
    public int?              ExpiresIn { get; init; }
}

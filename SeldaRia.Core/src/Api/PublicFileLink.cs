using System;
using System.Collections.Generic;

namespace SeldaRia.Core.Api;

/// <summary>
/// One file or folder inside a shared folder.
/// </summary>
public sealed record PublicNode : IFileItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Any value other than exactly "folder", including casing differences, makes IsFolder false.
    /// </summary>
    public string Kind { get; init; } = "file";  // "folder" | "file"
    public long Size { get; init; }
    public string? Mime { get; init; }
    public long Views { get; init; }
    public string? CoverUrl { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Derived from Kind, so it is excluded from JSON to keep the wire shape to the raw fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFolder => Kind == "folder";

    /// <summary>The item's category, as <see cref="FileCategories.Of"/> determines it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public FileCategory Category => FileCategories.Of(this);
}

/// <summary>A shared folder as seen by a visitor.</summary>
public sealed record SharedView
{
    public string SharedBy { get; init; } = "";
    public string? OwnerKey { get; init; }
    /// <summary>
    /// Root and Folder default to fresh nodes, so they are never null even when absent from the
    /// reply.
    /// </summary>
    public PublicNode Root { get; init; } = new();
    public PublicNode Folder { get; init; } = new();
    public List<Crumb> Breadcrumbs { get; init; } = new();
    public List<PublicNode> Items { get; init; } = new();
}

namespace SeldaRia.Viewer;

/// <summary>What the pane permits. Scripts and Network are off by default.</summary>
public sealed record WebPaneOptions
{
    /// <summary>
    /// AllowsExport and FindBar default to on; a caller must opt out explicitly with an init.
    /// </summary>
    public bool AllowsExport { get; init; } = true;
    /// <summary>
    /// Scripts and Network default to false, so a plain new() gives the most restricted pane.
    /// </summary>
    public bool Scripts { get; init; }
    public bool Network { get; init; }
    public bool FindBar { get; init; } = true;
}

/// <summary>Bytes served to the web pane, with the content type they are served as.</summary>
/// <param name="Data">The stream's complete bytes.</param>
/// <param name="ContentType">The content type the bytes are served as.</param>
public sealed record WebResource(byte[] Data, string ContentType);

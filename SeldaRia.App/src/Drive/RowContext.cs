namespace SeldaRia.App.Drive;

/// <summary>
/// The per-row configuration every file-list surface supplies. Bundling these six
/// in one record keeps the row components' parameter lists short and equality-stable,
/// so a row only re-renders when something it actually displays changes.
/// </summary>
public sealed record RowContext(
    bool IsTrash,
    bool ShowLocation,
    bool ShowStar,
    bool ShowLinkSettings,
    Func<string, string> Location,
    Func<string, bool> IsCut);

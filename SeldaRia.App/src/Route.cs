namespace SeldaRia.App;

/// <summary>
/// A place in the main window: a drive listing (a folder, Recent, Starred, Shared, Trash, a search)
/// or one of the other screens. Records, so two routes to the same place are equal.
/// </summary>
public abstract record Route
{
    public sealed record Folder(string? Id) : Route;
    public sealed record Recent : Route;
    public sealed record Starred : Route;
    public sealed record Shared : Route;
    public sealed record Trash : Route;
    public sealed record Search(string Query) : Route;
    public sealed record Storage : Route;
    public sealed record Account : Route;
    public sealed record Settings : Route;
    public sealed record Admin : Route;
    public sealed record Downloads : Route;

    /// <summary>My Drive.</summary>
    public static Route Root { get; } = new Folder(null);

    /// <summary>Whether the drive page shows this route.</summary>
    public bool IsBrowser => this is Folder or Recent or Starred or Shared or Trash or Search;

    /// <summary>
    /// A route from text, in the form the drive page keys its views by: "folder:ID", "search:QUERY",
    /// or a screen's name in any case ("trash", "settings"). Null for empty or unknown text.
    /// </summary>
    public static Route? Parse(string? text)
    {
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        if (t.StartsWith("folder:", StringComparison.OrdinalIgnoreCase)) return t.Length > 7 ? new Folder(t[7..]) : Root;
        if (t.StartsWith("search:", StringComparison.OrdinalIgnoreCase)) return new Search(t[7..]);
        return t.ToLowerInvariant() switch
        {
            "folder" or "drive" => Root,
            "recent" => new Recent(),
            "starred" => new Starred(),
            "shared" => new Shared(),
            "trash" => new Trash(),
            "storage" => new Storage(),
            "account" => new Account(),
            "settings" => new Settings(),
            "admin" => new Admin(),
            "downloads" => new Downloads(),
            _ => null,
        };
    }
}

namespace SeldaRia.App;

/// <summary>
/// What the menu bar asks of the focused page — Upload, New folder, Select all, the file commands.
/// </summary>
public enum AppCommand
{
    Upload,
    UploadFolder,
    NewFolder,

    /// <summary>Reload the current drive.</summary>
    Refresh,
    SelectAll,
    Delete,
    Rename,
    Download,
    Share,
}

/// <summary>A page that can reload itself, which the menu's Refresh asks of whatever's on screen.</summary>
public interface IRefreshable
{
    /// <summary>
    /// Called from the menu's Refresh on the page currently on screen.
    /// </summary>
    void Refresh();
}

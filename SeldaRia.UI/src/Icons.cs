/*
 * Maps readable names to one-character strings, each a UTF-16 code unit in the Unicode Private Use
 * Area (U+E000 to U+F8FF), so UI code can choose an icon by name instead of a raw escape. The
 * glyph appears only when the text is drawn in a font that gives shapes to these code points; the
 * standard assigns them no meaning. Because the members are const, C# copies their values into
 * calling code at compile time, so other assemblies see a changed value only after they are
 * rebuilt.
 */
namespace SeldaRia.UI;

/// <summary>
/// Segoe Fluent Icons / Segoe MDL2 glyph code points.
/// </summary>
public static class Icons
{
    public const string Add = "\uE710";
    public const string Back = "\uE72B";
    public const string Forward = "\uE72A";
    public const string Up = "\uE74A";
    public const string ChevronDown = "\uE70D";
    public const string ChevronUp = "\uE70E";
    public const string ChevronRight = "\uE76C";
    public const string ChevronLeft = "\uE76B";
    public const string Refresh = "\uE72C";
    public const string Search = "\uE721";
    public const string Close = "\uE711";
    public const string More = "\uE712";
    public const string Settings = "\uE713";
    public const string Home = "\uE80F";
    public const string Drive = "\uEDA2";
    /// <summary>
    /// CloudDrive holds the same code point as CloudUpload below, so both render the same glyph,
    /// and editing one leaves the other as it was.
    /// </summary>
    public const string CloudDrive = "\uE753";
    public const string Recent = "\uE81C";
    public const string Star = "\uE734";
    public const string StarFilled = "\uE735";
    public const string Delete = "\uE74D";
    public const string Restore = "\uE777";
    public const string Download = "\uE896";
    public const string Upload = "\uE898";
    public const string CloudUpload = "\uE753";
    public const string Share = "\uE72D";
    public const string Link = "\uE71B";
    public const string Copy = "\uE8C8";
    public const string Cut = "\uE8C6";
    public const string Paste = "\uE77F";
    public const string Rename = "\uE8AC";
    public const string Move = "\uE8DE";
    public const string Folder = "\uE8B7";
    public const string FolderOpen = "\uE838";
    public const string NewFolder = "\uE8F4";
    public const string Document = "\uE8A5";
    public const string Page = "\uE7C3";
    public const string Picture = "\uE8B9";
    public const string Video = "\uE714";
    public const string Music = "\uE8D6";
    /// <summary>
    /// Archive, Grid, Block, Cube, SignOut and Offline use code points from U+F000 upward, while
    /// most entries start at U+E; both ranges lie inside the Private Use Area.
    /// </summary>
    public const string Archive = "\uF012";
    public const string Play = "\uE768";
    public const string Pause = "\uE769";
    public const string Stop = "\uE71A";
    public const string Previous = "\uE892";
    public const string Next = "\uE893";
    public const string Volume = "\uE767";
    public const string Mute = "\uE74F";
    public const string FullScreen = "\uE740";
    public const string BackToWindow = "\uE73F";
    public const string Subtitles = "\uED1E";
    public const string Pip = "\uEE49";
    public const string Camera = "\uE722";
    public const string List = "\uE8FD";
    public const string Grid = "\uF0E2";
    public const string Sort = "\uE8CB";
    public const string Info = "\uE946";
    public const string Warning = "\uE7BA";
    public const string Error = "\uE783";
    public const string Accept = "\uE8FB";
    public const string CheckMark = "\uE73E";
    public const string Lock = "\uE72E";
    public const string Unlock = "\uE785";
    public const string Shield = "\uEA18";
    public const string Contact = "\uE77B";
    public const string People = "\uE716";
    public const string Mail = "\uE715";
    /// <summary>
    /// Send and Telegram further down share this code point, so they draw the same glyph, yet each
    /// name can be changed on its own.
    /// </summary>
    public const string Send = "\uE724";
    /// <summary>
    /// Flag and Crown below hold the same code point and therefore show an identical glyph.
    /// </summary>
    public const string Flag = "\uE7C1";
    public const string Block = "\uF140";
    public const string Crown = "\uE7C1";
    public const string Diamond = "\uECA5";
    public const string PieChart = "\uEB05";
    public const string Chart = "\uE9D2";
    public const string Sync = "\uE895";
    public const string Globe = "\uE774";
    public const string Keyboard = "\uE765";
    public const string View = "\uE890";
    public const string Hide = "\uED1A";
    public const string Edit = "\uE70F";
    public const string Save = "\uE74E";
    public const string Print = "\uE749";
    public const string ZoomIn = "\uE8A3";
    public const string ZoomOut = "\uE71F";
    public const string Rotate = "\uE7AD";
    public const string OpenInNew = "\uE8A7";
    public const string OpenWith = "\uE7AC";
    public const string Pin = "\uE718";
    public const string SignOut = "\uF3B1";
    public const string Telegram = "\uE724";
    public const string Help = "\uE897";
    public const string Gavel = "\uE8D7";
    public const string Calendar = "\uE787";
    public const string Clock = "\uE823";
    public const string Filter = "\uE71C";
    public const string SelectAll = "\uE8B3";
    public const string ClearSelection = "\uE8E6";
    public const string Image = "\uEB9F";
    public const string Code = "\uE943";
    public const string Database = "\uEE94";
    public const string Font = "\uE8D2";
    public const string Cube = "\uF158";
    public const string Certificate = "\uEB95";
    public const string Book = "\uE82D";
    public const string Laptop = "\uE7F8";
    public const string Phone = "\uE8EA";
    public const string Wifi = "\uE701";
    public const string Offline = "\uF384";
    /// <summary>
    /// The class holds only constants and no state, so adding an icon takes one more const line
    /// with its escape.
    /// </summary>
    public const string Account = "\uE910";
}

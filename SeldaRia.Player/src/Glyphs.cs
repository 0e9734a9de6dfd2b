/*
 * Holds icon-font code points as string constants for the player's buttons, menus and indicators.
 * Several names share a code point, and callers refer to the names rather than the raw values.
 * Because they are constants, each value is fixed into the code that uses it at compile time.
 */
namespace SeldaRia.Player;
/// <summary>Segoe Fluent Icons code points used by the player.</summary>
internal static class Glyphs
{
    public const string Play = "\uE768";
    public const string Pause = "\uE769";
    public const string Previous = "\uE892";
    public const string Next = "\uE893";
    public const string Back = "\uEB9E";
    public const string Forward = "\uEB9D";
    public const string Replay = "\uE72C";
    public const string Volume = "\uE767";
    public const string Volume1 = "\uE993";
    public const string Volume2 = "\uE994";
    public const string Volume3 = "\uE995";
    public const string Mute = "\uE74F";
    public const string FullScreen = "\uE740";
    public const string ExitFullScreen = "\uE73F";
    public const string Subtitles = "\uED1E";
    public const string Audio = "\uE8D6";
    public const string Equalizer = "\uE9E9";
    public const string Video = "\uE714";
    /// <summary>
    /// Same code point as Equalizer; changing one constant leaves the other as it is.
    /// </summary>
    public const string VideoSettings = "\uE9E9";
    public const string Speed = "\uEC4A";
    public const string More = "\uE712";
    public const string Pip = "\uEE49";
    public const string Cast = "\uEC15";
    public const string Playlist = "\uE8FD";
    public const string Camera = "\uE722";
    public const string Record = "\uE7C8";
    public const string RepeatAll = "\uE8EE";
    public const string RepeatOne = "\uE8ED";
    public const string Shuffle = "\uE8B1";
    public const string Info = "\uE946";
    public const string Keyboard = "\uE765";
    public const string Lock = "\uE72E";
    public const string Pin = "\uE718";
    public const string Clock = "\uE823";
    public const string History = "\uE81C";
    public const string Warning = "\uE7BA";
    public const string Quality = "\uE93E";
    public const string Crop = "\uE7A8";
    public const string Rotate = "\uE7AD";
    public const string Check = "\uE73E";
    public const string Close = "\uE711";
    public const string Folder = "\uE8B7";
    public const string Add = "\uE710";
    public const string Laptop = "\uE7F8";
    public const string Tv = "\uE7F4";
    public const string Speaker = "\uE7F5";
    /// <summary>
    /// Shares its code point with Playlist.
    /// </summary>
    public const string Chapters = "\uE8FD";
    /// <summary>
    /// Shares its code point with Audio.
    /// </summary>
    public const string Music = "\uE8D6";
}

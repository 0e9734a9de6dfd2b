/*
 * Declares PlayerMenu, nine named menus, in the Views namespace.
 */
namespace SeldaRia.Player.Views;
#region Models
internal enum PlayerMenu { Audio, Subtitles, Video, Speed, More, Cast, Playlist, Help, Quality }
#endregion

/*
 * Fixed colours for the account sign-in screens, each built once from a hex value through
 * Theme.Hex when the class is first used, plus a helper that wraps any colour in a brush.
 */
using SeldaRia.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace SeldaRia.App.Account;

internal static class AuthPalette
{
    public static readonly Color Page = Theme.Hex(0x08080A);
    public static readonly Color SheetWide = Theme.Hex(0x0D0E11);
    public static readonly Color Field = Theme.Hex(0x1C1C1F);
    public static readonly Color FieldBorder = Theme.Hex(0x2A2A2E);
    public static readonly Color Soft = Theme.Hex(0xC9BDB8);
    public static readonly Color Placeholder = Theme.Hex(0x8F8A87);
    public static readonly Color Link = Theme.Hex(0xFF7A2E);
    public static readonly Color ErrorBg = Theme.Hex(0x3A1714);
    public static readonly Color ButtonText = Theme.Hex(0x3A0E00);
    /// <summary>
    /// Returns a new brush on every call, so a caller wanting one shared brush must keep it itself.
    /// </summary>
    public static SolidColorBrush Brush(Color c) => new(c);
}

/*
 * Builds a fixed-size circular badge: a gradient ellipse with a bold white initial centered over
 * it, whose font size scales with the badge.
 */
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using UIGrid = Microsoft.UI.Xaml.Controls.Grid;

namespace SeldaRia.UI;

/// <summary>Gradient circle with the first letter of the name (used for team members).</summary>
public sealed class Avatar : UIGrid
{
    public Avatar(string name, double size = 30)
    {
        Width = Height = size;
        Children.Add(new Ellipse
        {
            Fill = Theme.Gradient(Theme.AccentColor, Theme.Hex(0xC2410C, 1))
        });
        // A null, empty or whitespace name shows "?"; otherwise leading spaces are trimmed and the
        // first character is upper-cased, so " ana" gives "A".
        var letter = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[..1].ToUpperInvariant();
        Children.Add(Ui.With(Ui.Text(letter, size * 0.43, Ui.Bold, Theme.White), t =>
        {
            t.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
            t.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        }));
    }
}

/*
 * Draws a square tile with a rounded gradient background tinted for the category and a centered
 * white glyph, both sized in proportion to the tile. Glyph also serves CoverImage's fallback tile.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Api;
using UIGrid = Microsoft.UI.Xaml.Controls.Grid;

namespace SeldaRia.UI;

/// <summary>Rounded gradient tile with a Fluent glyph for the file's category.</summary>
public sealed class FileIcon : UIGrid
{
    public FileIcon(FileCategory category, double size = 36)
    {
        Width = Height = size;
        var (a, b) = Theme.Tint(category);
        // Corner radius and glyph size scale with the tile; at the default size of 36 the radius
        // is 9.36 and the glyph 16.56.
        Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new CornerRadius(size * 0.26),
            Background = Theme.Gradient(a, b)
        });
        Children.Add(Ui.With(Ui.Icon(Glyph(category), size * 0.46, Theme.White), i =>
        {
            i.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
            i.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        }));
    }

    /// <summary>The Segoe MDL2 glyph for a category.</summary>
    public static string Glyph(FileCategory category) => category switch
    {
        FileCategory.Folder => "\uE8B7",
        FileCategory.Video => "\uE714",
        FileCategory.Image => "\uE8B9",
        FileCategory.Audio => "\uE8D6",
        FileCategory.Document => "\uE8A5",
        FileCategory.Archive => "\uF012",
        _ => "\uE7C3"
    };
}

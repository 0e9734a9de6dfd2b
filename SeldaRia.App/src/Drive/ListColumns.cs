/*
 * Builds the five-column layout shared by the list header grid and each row grid: a star-sized
 * name column with a 160 minimum width, then fixed-width location, modified, size and trailing
 * columns.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.App.Drive;

/// <summary>
/// The file list's column layout — five tracks for the list header grid and every row grid.
/// </summary>
public static class ListColumns
{
    public const double Location = 170;
    public const double Modified = 150;
    public const double Size = 110;
    public const double More = 34;

    public static void Apply(Grid g, bool showLocation)
    {
        // Clearing first lets Apply run again on the same grid without stacking extra columns.
        g.ColumnDefinitions.Clear();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
        // Hiding location keeps this column at zero width rather than removing it, so the later
        // columns stay at indices 2 to 4 either way.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(showLocation ? Location : 0) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Modified) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Size) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(More) });
    }
}

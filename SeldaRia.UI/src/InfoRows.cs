/*
 * Lays out label/value pairs in a grid: the first column fits the widest label and the second
 * takes the remaining width, holding right-aligned, selectable, wrapping values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.UI;

/// <summary>Two-column label/value rows.</summary>
public sealed class InfoRows : Microsoft.UI.Xaml.Controls.Grid
{
    /// <summary>
    /// Index of the next row to fill; Add and Clear keep it equal to RowDefinitions.Count.
    /// </summary>
    int _rows;

    public InfoRows()
    {
        ColumnSpacing = 16;
        RowSpacing = 8;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    }

    public InfoRows Add(string label, string value)
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = Ui.Footnote(label, wrap: false);
        var v = Ui.With(Ui.Text(value, 13, Ui.Regular, Theme.Text, wrap: true), t =>
        {
            t.IsTextSelectionEnabled = true;
            t.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Right;
        });
        SetRow(l, _rows); SetColumn(l, 0);
        SetRow(v, _rows); SetColumn(v, 1);
        Children.Add(l); Children.Add(v);
        _rows++;
        // Returning this lets calls chain, as in rows.Add("Size", s).Add("Type", t).
        return this;
    }

    public void Clear()
    {
        Children.Clear();
        RowDefinitions.Clear();
        _rows = 0;
    }
}

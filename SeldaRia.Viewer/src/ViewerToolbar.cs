/*
 * Builds a bar with a bottom border, split into two clusters: Left sits in a star-width column
 * inside a horizontal scroller, and Right sits in an auto-width column. Right always keeps its
 * natural width, so when space runs short Left scrolls instead of squeezing the right cluster. Add
 * and AddRight append to their panel and return the toolbar, so calls can be chained.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SeldaRia.UI;
using static SeldaRia.UI.Ui;

namespace SeldaRia.Viewer;

/// <summary>A viewer toolbar: a left cluster (actions/pickers) and a right cluster (zoom/extras).</summary>
public sealed class ViewerToolbar : UserControl
{
    public StackPanel Left { get; } = HStack(4);
    public StackPanel Right { get; } = HStack(4);

    public ViewerToolbar()
    {
        var panel = new Border
        {
            MinHeight = 42,
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 4, 10, 4)
        };
        Content = panel;

        Left.VerticalAlignment = VerticalAlignment.Center;
        Right.VerticalAlignment = VerticalAlignment.Center;

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The scrollbar is hidden but scrolling stays enabled, so overflowing left items can still
        // be reached by panning without a visible bar.
        var scroller = new ScrollViewer
        {
            Content = Left,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        grid.Children.Add(scroller);
        Grid.SetColumn(Right, 1);
        grid.Children.Add(Right);
        panel.Child = grid;
    }

    /// <summary>
    /// Centres each element vertically so controls of different heights line up in the bar;
    /// elements that are not a FrameworkElement are added unchanged.
    /// </summary>
    public ViewerToolbar Add(params UIElement[] items)
    {
        foreach (UIElement item in items)
        {
            if (item is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
            }

            Left.Children.Add(item);
        }

        return this;
    }

    /// <summary>
    /// Mirrors Add for the right cluster, whose items are never scrolled and so always take their
    /// full width.
    /// </summary>
    public ViewerToolbar AddRight(params UIElement[] items)
    {
        foreach (UIElement item in items)
        {
            if (item is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
            }

            Right.Children.Add(item);
        }

        return this;
    }
}

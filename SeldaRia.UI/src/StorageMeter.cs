/*
 * Draws a rounded usage bar: a faint full-width track with a left-aligned fill whose width follows
 * used/quota. Set recomputes the fraction and the fill color, and Layout reapplies the width on
 * every size change.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace SeldaRia.UI;

/// <summary>Translucent storage bar with a gradient fill sized to the used fraction of the quota.</summary>
public sealed class StorageMeter : Grid
{
    private readonly Microsoft.UI.Xaml.Controls.Border _fill;
    private double _fraction;

    public StorageMeter(long used = 0, long quota = 0, double height = 8)
    {
        Height = height;
        Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new CornerRadius(height / 2),
            Background = Theme.Brush(0xFFFFFF, 0.08),
        });
        _fill = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new CornerRadius(height / 2), HorizontalAlignment = HorizontalAlignment.Left };
        Children.Add(_fill);
        SizeChanged += (_, _) => Layout();
        Set(used, quota);
    }

    public void Set(long used, long quota)
    {
        // Clamped to 1, and a zero or negative quota gives 0; for example, 5 used of 20 gives
        // 0.25.
        _fraction = quota > 0 ? Math.Min(1.0, (double)used / quota) : 0;
        // Above 90% used, the fill switches to a red gradient.
        _fill.Background = _fraction > 0.9
            ? Theme.Gradient(Theme.Hex(0xFF4D4D), Theme.Hex(0xC81E1E))
            : Theme.Gradient(Theme.AccentColor, Theme.Hex(0xFF2A00));
        Layout();
    }

    /// <summary>
    /// The width never drops below Height, so an empty bar still shows a round dot; for example,
    /// 200 wide at 0.25 gives 50, and at 0 gives 8.
    /// </summary>
    private void Layout() => _fill.Width = Math.Max(Height, ActualWidth * _fraction);
}

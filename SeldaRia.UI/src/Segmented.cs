/*
 * Renders a row of text buttons inside a bordered pill, with at most one of them highlighted.
 * Clicking a button sets Selected, and code can set it the same way; either path restyles every
 * button and raises SelectionChanged.
 */
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;
using UIControl = Microsoft.UI.Xaml.Controls.UserControl;

namespace SeldaRia.UI;

/// <summary>Segmented picker; raises SelectionChanged with the selected index.</summary>
public sealed class Segmented : UIControl
{
    readonly StackPanel _row;
    readonly List<Button> _buttons = new();
    /// <summary>
    /// -1 means nothing is selected; it stays that way only when there are no items, because the
    /// constructor selects index 0.
    /// </summary>
    int _selected = -1;

    public event Action<int>? SelectionChanged;

    public Segmented(params string[] items)
    {
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        _row = Ui.HStack(2);
        Content = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Theme.Surface2,
            BorderBrush = Theme.Border,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            Padding = new Microsoft.UI.Xaml.Thickness(3),
            Child = _row
        };
        for (int i = 0; i < items.Length; i++)
        {
            // Copying the loop variable gives each click handler its own index instead of the
            // shared counter.
            int index = i;
            var b = new Button
            {
                Content = Ui.Text(items[i], 13, Ui.Medium),
                Background = Theme.Transparent,
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                Padding = new Microsoft.UI.Xaml.Thickness(14, 5, 14, 6)
            };
            b.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
            b.Click += (_, _) => Selected = index;
            _buttons.Add(b);
            _row.Children.Add(b);
        }
        // Raised during construction, before anyone can subscribe, so no listener sees this
        // initial selection.
        Selected = 0;
    }

    public int Selected
    {
        get => _selected;
        set
        {
            // Out-of-range values and re-selecting the current index are ignored without raising
            // the event, so clicking the active segment does nothing.
            if (value == _selected || value < 0 || value >= _buttons.Count) return;
            _selected = value;
            for (int i = 0; i < _buttons.Count; i++)
            {
                _buttons[i].Background = i == value ? Theme.AccentSoft : Theme.Transparent;
                if (_buttons[i].Content is TextBlock t)
                {
                    t.Foreground = i == value ? Theme.Accent : Theme.Text;
                    t.FontWeight = i == value ? Ui.SemiBold : Ui.Medium;
                }
            }
            SelectionChanged?.Invoke(value);
        }
    }
}

/*
 * Implements a sidebar entry as a borderless button whose content is a padded border holding an
 * icon, a title and an optional trailing element. IsActive restyles that inner border, the icon
 * and the title to mark the current entry. The button's own hover and pressed backgrounds are
 * overridden through its resources. A click simply calls the supplied action.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;

namespace SeldaRia.UI;

/// <summary>Sidebar row: a rounded row with an icon, title and optional trailing control.</summary>
public sealed class NavRow : Button
{
    readonly FontIcon _icon;
    readonly TextBlock _title;
    readonly Microsoft.UI.Xaml.Controls.Border _bg;
    bool _active;

    public NavRow(string title, string glyph, Action onClick, UIElement? trailing = null)
    {
        Background = Theme.Transparent;
        BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        Padding = new Microsoft.UI.Xaml.Thickness(0);
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(9);
        // Overriding these resource keys changes the hover and pressed colors for this button
        // only.
        Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        Resources["ButtonBackgroundPressed"] = Theme.Border;

        _icon = Ui.Icon(glyph, 14, Theme.Muted);
        _title = Ui.Text(title, 13, Ui.Regular, Theme.Brush(Theme.TextColor, 0.85), false);

        var row = Ui.Row(new UIElement[] { _icon }, _title, trailing == null ? Array.Empty<UIElement>() : new[] { trailing }, 12);
        _bg = new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(10, 8, 10, 8),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(9),
            Child = row
        };
        Content = _bg;
        Click += (_, _) => onClick();
        // The automation name comes from the constructor title, so a later change through Title
        // does not update it.
        AutomationProperties.SetName(this, title);
    }

    public string Title { get => _title.Text; set => _title.Text = value; }

    public bool IsActive
    {
        get => _active;
        set
        {
            _active = value;
            // Setting false restores exactly the look the constructor gives; setting the same
            // value again just reapplies the styling.
            _bg.Background = value ? Theme.AccentSoft : Theme.Transparent;
            _icon.Foreground = value ? Theme.Accent : Theme.Muted;
            _title.FontWeight = value ? Ui.SemiBold : Ui.Regular;
            _title.Foreground = value ? Theme.Text : Theme.Brush(Theme.TextColor, 0.85);
        }
    }
}

/*
 * Static builders for the player window's dark overlay controls: round icon buttons, text pills,
 * menu rows, chip grids, steppers, labeled sliders and a scrolling flyout menu. Each builder
 * returns a finished WinUI element. Button visuals are tuned by overriding resource keys on the
 * button, and each click calls an action the caller supplies. SetGlyph, SetTip and SetPill change
 * buttons after they are built, and SetGlyph and SetPill only change content of the type they
 * check for. MenuFlyout builds its content each time it opens, and Refresh rebuilds an open flyout
 * while keeping its scroll position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using WinUIGrid = Microsoft.UI.Xaml.Controls.Grid;
using UIEvent = Microsoft.UI.Xaml.UIElement;
using Theme = SeldaRia.UI.Theme;
using Ui = SeldaRia.UI.Ui;

namespace SeldaRia.Player.Views;

internal static class PW
{
    /// <summary>
    /// Shorthands for translucent white and black brushes. Opacity is passed to Theme.Brush, and
    /// Black is fully opaque by default.
    /// </summary>
    public static SolidColorBrush White(double opacity) => Theme.Brush(0xFFFFFFu, opacity);
    public static SolidColorBrush Black(double opacity = 1) => Theme.Brush(0u, opacity);

    // MARK: Buttons ---------------------------------------------------------

    /// Circular overlay icon button.
    public static Button IconButton(
        string glyph, string tooltip, Action onClick, double size = 34, double glyphSize = 15)
    {
        // The icon is centered because the button has zero padding and is square, so the glyph
        // sits in the middle of the circle.
        var icon = Ui.Icon(glyph, glyphSize, White(0.9));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // A corner radius of half the size turns the square into a circle, so the default size 34
        // gives radius 17. IsTabStop false keeps overlay buttons out of the keyboard tab order.
        var b = new Button
        {
            Content = icon, Width = size, Height = size, Padding = new Thickness(0),
            Background = Theme.Transparent, BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(size / 2), IsTabStop = false,
        };
        // Setting these resource keys on the button itself changes its hover, pressed and disabled
        // look without a custom template, and affects only this button.
        b.Resources["ButtonBackgroundPointerOver"] = White(0.12);
        b.Resources["ButtonBackgroundPressed"] = White(0.20);
        b.Resources["ButtonBackgroundDisabled"] = Theme.Transparent;
        b.Resources["ButtonForegroundDisabled"] = White(0.35);
        // One string serves as both tooltip and accessible name, so screen readers announce what
        // the tooltip shows.
        ToolTipService.SetToolTip(b, tooltip);
        AutomationProperties.SetName(b, tooltip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// The glyph is assigned only when it differs, which avoids needless property changes. The
    /// foreground is set on every call, so passing active false turns the accent back to white.
    /// </summary>
    public static void SetGlyph(Button b, string glyph, bool active = false)
    {
        if (b.Content is FontIcon icon)
        {
            if (icon.Glyph != glyph) icon.Glyph = glyph;
            icon.Foreground = active ? Theme.Accent : White(0.9);
        }
    }

    /// <summary>
    /// Keeps the tooltip and automation name in step, matching how IconButton and Pill set both
    /// from one string.
    /// </summary>
    public static void SetTip(Button b, string tip)
    {
        ToolTipService.SetToolTip(b, tip);
        AutomationProperties.SetName(b, tip);
    }

    /// Capsule control with text.
    public static Button Pill(string text, string tooltip, Action onClick)
    {
        // Height 24 with corner radius 12 gives fully rounded ends. MinWidth 34 stops a one or two
        // letter label from making a sliver.
        var b = new Button
        {
            Content = Ui.Text(text, 11.5, Ui.Bold, White(0.9)),
            Height = 24, MinWidth = 34, Padding = new Thickness(9, 0, 9, 1),
            Background = White(0.08), BorderBrush = White(0.12),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center, IsTabStop = false,
        };
        b.Resources["ButtonBackgroundPointerOver"] = White(0.16);
        b.Resources["ButtonBackgroundPressed"] = White(0.22);
        b.Resources["ButtonBorderBrushPointerOver"] = White(0.2);
        ToolTipService.SetToolTip(b, tooltip);
        AutomationProperties.SetName(b, tooltip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Handles a bare TextBlock, as Pill creates, or a StackPanel whose first TextBlock is the
    /// label. Any other content keeps its text, but the border is still updated below.
    /// </summary>
    public static void SetPill(Button b, string text, bool active)
    {
        if (b.Content is TextBlock tb)
        {
            tb.Text = text;
            tb.Foreground = active ? Theme.Accent : White(0.9);
        }
        else if (b.Content is StackPanel sp)
        {
            var label = sp.Children.OfType<TextBlock>().FirstOrDefault();
            if (label is not null)
            {
                label.Text = text;
                label.Foreground = active ? Theme.Accent : White(0.9);
            }
        }
        // An active pill gets a 60% accent border, and an inactive one gets the faint white border
        // Pill starts with.
        b.BorderBrush = active ? Theme.Brush(Theme.AccentColor, 0.6) : White(0.12);
    }

    // MARK: Rows / chips ----------------------------------------------------

    public static StackPanel Section(string title, UIEvent? trailing = null, params UIEvent[] content)
    {
        // The title is uppercased and letter-spaced. With a trailing element, the header becomes a
        // row with the label and the trailing element 8 apart.
        var label = Ui.With<TextBlock>(Ui.Text(title.ToUpperInvariant(), 10, Ui.Bold, Theme.Muted),
            t => t.CharacterSpacing = 90);
        UIEvent header = trailing is null
            ? label
            : Ui.Row(Array.Empty<UIEvent>(), label, new[] { trailing }, 8);
        // Content follows the header in the order given. With no content, the section is just its
        // header.
        var stack = Ui.VStack(4, header);
        foreach (var c in content) stack.Children.Add(c);
        return stack;
    }

    /// Menu row: optional checkmark/glyph track, two-line label, trailing shortcut.
    public static Button Row(
        string title, Action onClick, string? detail = null, string? glyph = null,
        bool selected = false, string? shortcut = null, bool enabled = true, Brush? iconColor = null)
    {
        // Without a custom glyph the row falls back to a check-mark glyph at 11, which the opacity
        // line then shows only when selected is true.
        string symbol = glyph ?? "\uE73E";
        // Custom glyphs are drawn a little larger (13) than the built-in check mark (11).
        double size = glyph is null ? 11 : 13;
        // An explicit iconColor always wins. Otherwise an unselected row with a custom glyph uses
        // 85% text colour, and selected rows and the check mark use the accent.
        Brush color = iconColor ?? (!selected && glyph is not null ? Theme.Brush(Theme.TextColor, 0.85) : Theme.Accent);
        var left = Ui.Icon(symbol, size, color);
        // The fixed 18 width keeps titles lined up across rows whether or not an icon shows, since
        // a hidden icon still takes its space.
        left.Width = 18;
        left.Opacity = glyph is null && !selected ? 0 : 1;
        // The selected row is marked by its weight as well as its icon.
        var titleText = Ui.Text(title, 13, selected ? Ui.SemiBold : Ui.Regular, Theme.Text);
        var texts = Ui.VStack(1, titleText);
        if (detail is not null) texts.Children.Add(Ui.Text(detail, 11, Ui.Regular, Theme.Muted));
        texts.VerticalAlignment = VerticalAlignment.Center;

        var rightItems = new List<UIEvent>();
        // The shortcut is set in the monospace font and centered vertically, so key hints line up
        // at the right edge.
        if (shortcut is not null)
            rightItems.Add(Ui.With<TextBlock>(Ui.Text(shortcut, 11, Ui.Medium, Theme.Muted),
                t => { t.FontFamily = Theme.MonoFont; t.VerticalAlignment = VerticalAlignment.Center; }));

        var content = Ui.Row(new UIEvent[] { left }, texts, rightItems.ToArray(), 10);
        // The button and its content both stretch, so the row fills the menu width and the hover
        // fill spans the whole row.
        var b = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Theme.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(8),
            IsEnabled = enabled,
        };
        b.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        b.Resources["ButtonBackgroundPressed"] = Theme.Border;
        b.Resources["ButtonBackgroundDisabled"] = Theme.Transparent;
        b.Click += (_, _) => onClick();
        return b;
    }

    /// Compact grid of cells; selected = accent fill.
    public static Grid Chips<T>(IReadOnlyList<(string Label, T Value)> options, T selected, int columns, Action<T> onPick)
    {
        // Star columns share the width equally, so every chip in a grid is the same width.
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ceiling division finds the row count. For example, 7 options in 3 columns gives (7+2)/3
        // = 3 rows. A columns value of zero would divide by zero.
        int rows = (options.Count + columns - 1) / columns;
        for (int r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < options.Count; i++)
        {
            var (label, value) = options[i];
            // Selection uses the default equality comparer, so strings and value types match by
            // value. Duplicate values would mark several chips active.
            bool active = EqualityComparer<T>.Default.Equals(value, selected);
            var b = new Button
            {
                Content = Ui.Text(label, 11.5, active ? Ui.Bold : Ui.Medium, active ? Theme.White : Theme.Text),
                HorizontalAlignment = HorizontalAlignment.Stretch, Height = 28,
                Padding = new Thickness(4, 0, 4, 1),
                Background = active ? Theme.Accent : Theme.Surface2,
                BorderBrush = active ? Theme.Transparent : Theme.Border,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
            };
            // Active chips keep the accent on hover and press, so the selected fill does not
            // change while the pointer moves over it.
            b.Resources["ButtonBackgroundPointerOver"] = active ? Theme.Accent : Theme.Hover;
            b.Resources["ButtonBackgroundPressed"] = active ? Theme.Accent : Theme.Border;
            var v = value;
            b.Click += (_, _) => onPick(v);
            // Cells fill row by row. With 3 columns, index 4 goes to row 1, column 1.
            WinUIGrid.SetRow(b, i / columns);
            WinUIGrid.SetColumn(b, i % columns);
            grid.Children.Add(b);
        }
        return grid;
    }

    /// Small button with optional glyph.
    public static Button Chip(string text, Action onClick, string? glyph = null)
    {
        // Ui.Label receives the optional glyph, so a chip can show text alone or an icon with its
        // text.
        var b = new Button
        {
            Content = Ui.Label(text, glyph, Theme.Text, 11.5, Ui.Medium),
            Height = 28, Padding = new Thickness(10, 0, 10, 1),
            Background = Theme.Surface2, BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
        };
        b.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        b.Click += (_, _) => onClick();
        return b;
    }

    // MARK: Steppers / sliders ---------------------------------------------

    public static WinUIGrid Stepper(
        string title, string value, string? hint, Action minus, Action plus, Action? reset)
    {
        // Small builds the compact flat icon buttons used for minus, plus and reset, all sharing
        // one size and hover brush.
        Button Small(string glyph, Action a)
        {
            var x = new Button
            {
                Content = Ui.Icon(glyph, 10, Theme.Text),
                Width = 26, Height = 24, Padding = new Thickness(0),
                Background = Theme.Surface2, BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(6),
            };
            x.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
            x.Click += (_, _) => a();
            return x;
        }
        var labels = Ui.VStack(1, Ui.Text(title, 13, Ui.Regular, Theme.Text));
        if (hint is not null) labels.Children.Add(Ui.Text(hint, 10.5, Ui.Regular, Theme.Muted));
        labels.VerticalAlignment = VerticalAlignment.Center;
        // The value text has a minimum width of 70, so the plus button does not jump when the
        // formatted value changes length.
        var row = new List<UIEvent>
        {
            Small("\uE738", minus),
            Ui.With<TextBlock>(Ui.Text(value, 12, Ui.SemiBold, Theme.Text), t =>
            { t.MinWidth = 70; t.TextAlignment = TextAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }),
            Small("\uE710", plus),
        };
        // The reset button appears only when a reset action is given. It is transparent and
        // carries a tooltip, which sets it apart from the steppers.
        if (reset is not null)
        {
            var r = Small("\uE72C", reset);
            r.Background = Theme.Transparent;
            ToolTipService.SetToolTip(r, "Reset");
            row.Add(r);
        }
        return Ui.Row(Array.Empty<UIEvent>(), labels, row.ToArray(), 6);
    }

    public static StackPanel LabeledSlider(
        string title, double value, double min, double max, double step, double? detent,
        Func<double, string> format, Action<double> onChange)
    {
        // The value label shows the formatted starting value and is reformatted on every slider
        // change.
        var valueText = Ui.Text(format(value), 11.5, Ui.SemiBold, Theme.Muted);
        var slider = new SlimSlider(min, max, value, step, detent, null) { Height = 20 };
        // The label is updated before onChange runs, so the shown value matches the slider even if
        // the callback takes time.
        slider.ValueChanged += v => { valueText.Text = format(v); onChange(v); };
        return Ui.VStack(2,
            Ui.Row(Array.Empty<UIEvent>(), Ui.Text(title, 12.5, Ui.Regular, Theme.Text), new UIEvent[] { valueText }, 8),
            slider);
    }

    // MARK: Flyout / menu ---------------------------------------------------

    /// Menu flyout that builds its content on open inside a height-limited scroll host.
    public static Flyout MenuFlyout(Func<UIEvent> build, double width, Action? opened = null, Action? closed = null)
    {
        // The host limits height to 560 and turns off horizontal scrolling, so long menus scroll
        // vertically inside a fixed width.
        var host = new ScrollViewer
        {
            MaxHeight = 560, Width = width,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Not constraining to root bounds lets the menu extend outside the window when it opens
        // above its anchor.
        var flyout = new Flyout { Content = host, Placement = FlyoutPlacementMode.Top, ShouldConstrainToRootBounds = false };
        // The presenter's own vertical scrollbar is turned off so that only the host scrolls. Its
        // 620 height limit fits the 560 host plus 12 padding on each side (584). The dark theme is
        // forced to match the overlay.
        flyout.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, Theme.Surface),
                new Setter(Control.BorderBrushProperty, Theme.Border),
                new Setter(Control.PaddingProperty, new Thickness(12)),
                new Setter(FrameworkElement.MaxWidthProperty, 600.0),
                new Setter(FrameworkElement.MaxHeightProperty, 620.0),
                new Setter(FrameworkElement.RequestedThemeProperty, ElementTheme.Dark),
                new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
            },
        };
        // Content is rebuilt on every Opening, so the menu always shows current state and the old
        // tree is dropped.
        flyout.Opening += (_, _) => host.Content = build();
        flyout.Opened += (_, _) => opened?.Invoke();
        flyout.Closed += (_, _) => closed?.Invoke();
        return flyout;
    }

    /// Rebuild an open menu in place (updates selected dot etc.), preserving scroll.
    public static void Refresh(Flyout flyout, Func<UIEvent> build)
    {
        // A closed flyout is skipped, because its next Opening rebuilds the content anyway.
        if (!flyout.IsOpen) return;

        if (flyout.Content is ScrollViewer host)
        {
            // The offset is saved before the content is swapped. UpdateLayout measures the new
            // content so the scroll extent is known, then ChangeView restores the offset without
            // animation (the last argument disables animation), so the menu does not visibly jump
            // back to the top.
            var prevOffset = host.VerticalOffset;
            host.Content = build();
            host.UpdateLayout();
            host.ChangeView(null, prevOffset, null, true);
        }
    }
}

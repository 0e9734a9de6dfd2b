/*
 * Static factory methods that build and configure the WinUI controls viewers share, taking every
 * colour and font from Theme and the Ui helpers. Toolbar buttons keep their on/off state in Tag,
 * so SetActive and IsActive work as a pair and nothing else should write that Tag. MenuButton and
 * SetMenuLabel share a layout: SetMenuLabel finds the label as a TextBlock inside the button's
 * StackPanel. Menu turns label/action pairs into a MenuFlyout and is reused by InfoRow for its
 * copy menu. InfoList and Message drop empty optional text, and Message styles its first action
 * differently from the rest.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SeldaRia.UI;
using static SeldaRia.UI.Ui;

namespace SeldaRia.Viewer;

/// <summary>
/// UI building blocks shared by all viewers: the toolbar used at the top of every
/// document, toolbar buttons/menus, details side panels, and the empty/error states.
/// </summary>
public static class VUi
{
    /// <summary>
    /// Captured once when the type is first used; MonoText and InfoRow's monospace values both read
    /// it.
    /// </summary>
    public static readonly FontFamily Mono = Theme.MonoFont;

    // ---- toolbar ----

    public static Button Tool(string glyph, string tooltip, Action onClick, bool active = false, bool enabled = true)
    {
        // The click handler discards sender and event args and forwards to the caller's
        // parameterless action.
        Button b = IconButton(glyph, tooltip, (_, _) => onClick(), 15, null);
        b.IsEnabled = enabled;
        b.Padding = new Thickness(7);
        b.MinWidth = 32; b.MinHeight = 30;
        // Applied after sizing, so the button starts with the background, icon colour and Tag that
        // match the requested state.
        SetActive(b, active);
        return b;
    }

    public static void SetActive(Button b, bool active)
    {
        b.Background = active ? Theme.AccentSoft : Theme.Transparent;
        // Only FontIcon content is recoloured; any other content keeps its foreground, and only
        // the background changes.
        if (b.Content is FontIcon fi)
        {
            fi.Foreground = active ? Theme.Accent : Theme.Text;
        }

        // The boxed bool here is what IsActive reads back, so any other value written to Tag makes
        // IsActive report false.
        b.Tag = active;
    }

    /// <summary>
    /// A pattern match rather than a cast: a null or non-bool Tag, as on a button never passed to
    /// SetActive, yields false instead of throwing.
    /// </summary>
    public static bool IsActive(Button b) => b.Tag is true;

    /// <summary>A ghost dropdown button ("☰ File ▾") that opens the given flyout.</summary>
    public static Button MenuButton(string label, MenuFlyout menu, string? glyph = null, string? tooltip = null)
    {
        // Children are the optional glyph, then the label, then a small chevron; SetMenuLabel
        // relies on finding the label as a TextBlock in this panel.
        StackPanel content = HStack(6);
        if (glyph is not null)
        {
            content.Children.Add(Icon(glyph, 13, Theme.Text));
        }

        content.Children.Add(Text(label, 12, Medium, Theme.Text));
        content.Children.Add(Ui.With(Icon("\uE70D", 9, Theme.Muted), i => i.VerticalAlignment = VerticalAlignment.Center));

        var b = new Button { Content = content };
        b.Background = Theme.Transparent;
        b.BorderThickness = new Thickness(0);
        b.Padding = new Thickness(8, 5, 8, 6);
        b.CornerRadius = new CornerRadius(8);
        // Assigning Flyout makes a click open the menu without any Click handler.
        b.Flyout = menu;
        // Setting these resource keys on the button replaces the template's hover and pressed
        // backgrounds, which the transparent Background alone would not change.
        b.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        b.Resources["ButtonBackgroundPressed"] = Theme.Border;
        if (tooltip is not null)
        {
            ToolTipService.SetToolTip(b, tooltip);
        }

        return b;
    }

    /// <summary>Sets the text of a toolbar menu button created by <see cref="MenuButton"/>.</summary>
    public static void SetMenuLabel(Button b, string label)
    {
        // Does nothing if the content is not a StackPanel or has no TextBlock, and it stops at the
        // first TextBlock, so later text children are untouched.
        if (b.Content is StackPanel sp)
        {
            foreach (UIElement child in sp.Children)
            {
                if (child is TextBlock tb)
                {
                    tb.Text = label;
                    return;
                }
            }
        }
    }

    /// <summary>Builds a menu from (label, action) pairs. A null action adds a separator.</summary>
    public static MenuFlyout Menu(params (string Label, Action? Action)[] items)
    {
        var menu = new MenuFlyout();
        foreach ((string label, Action? action) in items)
        {
            // A null action marks a separator and its label is ignored, so ("-", null) and ("",
            // null) each add one divider.
            if (action is null)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                continue;
            }

            var item = new MenuFlyoutItem { Text = label };
            // Each iteration's deconstructed action is a fresh variable, so every item invokes the
            // action paired with its own label.
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        return menu;
    }

    public static MenuFlyoutItem MenuItem(string label, Action action, string? glyph = null)
    {
        var item = new MenuFlyoutItem { Text = label };
        if (glyph is not null)
        {
            // The theme icon font is needed for the glyph code point to render as a symbol.
            item.Icon = new FontIcon { Glyph = glyph, FontFamily = Theme.IconFont };
        }

        item.Click += (_, _) => action();
        return item;
    }

    public static Border ToolbarDivider()
        => new()
        {
            Width = 1,
            Height = 18,
            Background = Theme.Border,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

    public static TextBlock Caption(string text)
        => Ui.With(Text(text, 11.5, Medium, Theme.Muted), t => t.VerticalAlignment = VerticalAlignment.Center);

    public static TextBlock MonoText(string text, double size = 12.5, Brush? color = null)
        => new()
        {
            Text = text,
            FontFamily = Mono,
            FontSize = size,
            Foreground = color ?? Theme.Text,
            IsTextSelectionEnabled = true
        };

    // ---- details panel building blocks ----

    public static Border Chip(string text, Brush? color = null)
    {
        // Null falls back to the muted brush; the chip text then uses this brush unchanged.
        color ??= Theme.Muted;
        Brush tone = color;
        // Fill and outline are the brush's colour at 0.14 and 0.30 opacity. A brush that is not a
        // SolidColorBrush has no single colour, so these two fall back to MutedColor while the
        // text keeps the original brush. A CornerRadius of 999 exceeds half of any chip's height,
        // which gives fully rounded ends.
        return new Border
        {
            Background = Theme.Brush(color is SolidColorBrush s ? s.Color : Theme.MutedColor, 0.14),
            BorderBrush = Theme.Brush(color is SolidColorBrush s2 ? s2.Color : Theme.MutedColor, 0.30),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(7, 1, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Text(text, 10.5, SemiBold, tone)
        };
    }

    /// <summary>
    /// The border sits on the side facing the content: a start panel draws it on the right, a
    /// trailing one on the left.
    /// </summary>
    public static Border SidePanel(UIElement content, double width = 280, bool start = false, bool open = true)
        => new()
        {
            Width = width,
            Visibility = open ? Visibility.Visible : Visibility.Collapsed,
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = start
                ? new Thickness(0, 0, 1, 0)
                : new Thickness(1, 0, 0, 0),
            Child = content
        };

    public static Border Section(string title, string? glyph, UIElement content)
    {
        var header = HStack(6);
        if (glyph is not null)
        {
            header.Children.Add(Ui.With(Icon(glyph, 10, Theme.Accent), i => i.VerticalAlignment = VerticalAlignment.Center));
        }

        // ToUpperInvariant keeps the casing the same under any culture. CharacterSpacing is in
        // thousandths of an em, so 60 adds 0.06 em between letters.
        header.Children.Add(Ui.With(Text(title.ToUpperInvariant(), 10, Bold, Theme.Muted), t => t.CharacterSpacing = 60));
        return new Border
        {
            Background = Theme.Surface2,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = VStack(6, header, content)
        };
    }

    /// <summary>
    /// The label column has a fixed width (96 by default) and the value fills the rest and wraps,
    /// so rows in one list align their values.
    /// </summary>
    public static Grid InfoRow(string label, string value, bool mono = false, double labelWidth = 96)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var l = Text(label, 11.5, Medium, Theme.Muted, true);
        var v = new TextBlock
        {
            Text = value,
            FontSize = mono ? 11.5 : 12,
            FontFamily = mono ? Mono : Theme.TextFont,
            Foreground = Theme.Text,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };
        // Only the value needs a column; the label stays in column 0 by default.
        Grid.SetColumn(v, 1);
        grid.Children.Add(l);
        grid.Children.Add(v);
        // Right-clicking anywhere in the row offers Copy, which passes the full value to
        // Shell.CopyText whatever part of it is selected.
        grid.ContextFlyout = Menu(("Copy", () => Shell.CopyText(value)));
        return grid;
    }

    public static StackPanel InfoList(params (string Label, string? Value)[] rows)
    {
        var sp = VStack(4);
        foreach ((string label, string? value) in rows)
        {
            // Rows whose value is null or empty are dropped, so ("Author", null) adds nothing, and
            // input with only empty values returns an empty panel.
            if (!string.IsNullOrEmpty(value))
            {
                sp.Children.Add(InfoRow(label, value));
            }
        }

        return sp;
    }

    /// <summary>
    /// Vertical scrolling is always on. Horizontal scrolling is off unless requested, so by default
    /// content is measured against the viewport width.
    /// </summary>
    public static ScrollViewer Scroll(UIElement content, bool horizontal = false)
        => new()
        {
            Content = content,
            HorizontalScrollMode = horizontal ? ScrollMode.Auto : ScrollMode.Disabled,
            HorizontalScrollBarVisibility = horizontal ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

    // ---- empty / error states ----

    public static Grid Message(string glyph, string title, string? message, params (string Label, Action Action)[] actions)
    {
        // A 64×64 border with a corner radius of 32 (half its size) draws a full disc behind the
        // glyph.
        var circle = new Border
        {
            Width = 64, Height = 64,
            CornerRadius = new CornerRadius(32),
            Background = Theme.Brush(Theme.AccentSoftColor, 0.8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Ui.With(Icon(glyph, 26, Theme.Accent), i =>
            {
                i.HorizontalAlignment = HorizontalAlignment.Center;
                i.VerticalAlignment = VerticalAlignment.Center;
            })
        };
        var col = VStack(10, circle, Ui.With(Text(title, 15, SemiBold, Theme.Text, true), t =>
        {
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.TextAlignment = TextAlignment.Center;
        }));
        // The body text is optional: null or empty adds nothing. MaxWidth 460 keeps long messages
        // wrapping in a narrow, readable column.
        if (!string.IsNullOrEmpty(message))
        {
            col.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 12.5,
                Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 460,
                IsTextSelectionEnabled = true
            });
        }

        if (actions.Length > 0)
        {
            var row = HStack(8);
            row.HorizontalAlignment = HorizontalAlignment.Center;
            row.Margin = new Thickness(0, 6, 0, 0);
            for (int i = 0; i < actions.Length; i++)
            {
                (string label, Action action) = actions[i];
                // The first action gets the accent style and every later one a ghost style, so
                // ("Retry", …), ("Close", …) gives an accent Retry followed by a ghost Close.
                row.Children.Add(i == 0
                    ? AccentButton(label, null, true, (_, _) => action())
                    : GhostButton(label, null, true, (_, _) => action(), null));
            }

            col.Children.Add(row);
        }

        col.HorizontalAlignment = HorizontalAlignment.Center;
        col.VerticalAlignment = VerticalAlignment.Center;
        col.Padding = new Thickness(30);
        // The centred column sits in a grid filled with the app background, so the message covers
        // whatever area it is placed in.
        var grid = new Grid { Background = Theme.Bg };
        grid.Children.Add(col);
        return grid;
    }

    public static Border Banner(string glyph, UIElement text, params Button[] buttons)
    {
        var row = Row(new UIElement[] { Ui.With(Icon(glyph, 14, Theme.Accent), i => i.VerticalAlignment = VerticalAlignment.Center) }, text, buttons, 10);
        // Only a bottom border is drawn, which separates the banner from the content below it.
        return new Border
        {
            Background = Theme.Brush(Theme.AccentSoftColor, 0.7),
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 7, 14, 7),
            Child = row
        };
    }

    // ---- hex helpers ----

    public static Brush Hex(uint rgb, double opacity = 1) => Theme.Brush(rgb, opacity);

    /// <summary>
    /// Pads to at least the given number of upper-case hex digits and never truncates: 255 gives
    /// 0x000000FF, and wider values keep all their digits. A negative long prints its
    /// two's-complement form, which is 16 digits.
    /// </summary>
    public static string HexOffset(long v, int digits = 8) => "0x" + v.ToString("X" + digits);
}

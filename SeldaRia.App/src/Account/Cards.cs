/*
 * Builds the reusable layout pieces of the account pages on top of the Ui and Theme helpers:
 * headers, titled cards wrapping a padded panel, label and value rows, full-width link rows,
 * divider-separated lists, an icon tile, a danger button and a tinted note. Rows returns a stack
 * that can be passed as the body of Card. BusyAsync runs an async action behind a button, swapping
 * the button's content for a spinner while it runs and putting the original content back whatever
 * the outcome.
 */
using System;
using System.Threading.Tasks;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace SeldaRia.App.Account;

// Shared building blocks for the account pages.
public static class Cards
{
    /// <summary>
    /// A null subtitle leaves the stack holding only the title.
    /// </summary>
    public static StackPanel PageHeader(string title, string subtitle = null)
    {
        var header = Ui.VStack(4, Ui.Title2(title));
        if (subtitle != null)
        {
            header.Children.Add(Ui.Footnote(subtitle, null, true));
        }
        return header;
    }

    /// <summary>
    /// A null title or subtitle skips that label; the body is always wrapped in a panel with the
    /// given padding.
    /// </summary>
    public static StackPanel Card(string title, UIElement body, double padding = 18, string subtitle = null)
    {
        var card = Ui.VStack(8);
        if (title != null)
        {
            card.Children.Add(Ui.SectionLabel(title).With(t => t.Margin = new Thickness(4, 0, 0, 0)));
        }
        if (subtitle != null)
        {
            // The -4 top margin pulls the subtitle toward the title, so against the stack's
            // spacing of 8 the gap is effectively 4.
            card.Children.Add(Ui.Caption(subtitle, null, true).With(t => t.Margin = new Thickness(4, -4, 0, 0)));
        }
        card.Children.Add(Ui.Panel(body, padding, 14));
        return card;
    }

    /// <summary>
    /// Places the label on the left and pushes the value to the right edge with a spacer between
    /// them.
    /// </summary>
    public static Grid Row(string label, UIElement value)
    {
        var caption = Ui.Text(label, 13, Ui.Regular, Theme.Muted)
            .With(t => t.VerticalAlignment = VerticalAlignment.Center);
        // Only a FrameworkElement can be aligned; any other UIElement is placed as given.
        if (value is FrameworkElement element)
        {
            element.HorizontalAlignment = HorizontalAlignment.Right;
            element.VerticalAlignment = VerticalAlignment.Center;
        }
        var row = Ui.Row(new UIElement[] { caption }, Ui.Spacer(), new UIElement[] { value }, 12);
        row.Padding = new Thickness(18, 12, 18, 12);
        return row;
    }

    /// <summary>
    /// String values become selectable text so they can be copied.
    /// </summary>
    public static Grid Row(string label, string value)
        => Row(label, Ui.Text(value, 13).With(t => t.IsTextSelectionEnabled = true));

    /// <summary>
    /// Tint falls back to Theme.Accent and trailingGlyph to a fixed glyph when left null.
    /// </summary>
    public static Button LinkRow(string glyph, string title, Action onClick, string detail = null, Brush tint = null, string trailingGlyph = null)
    {
        var texts = Ui.VStack(2, Ui.Text(title, 13, Ui.Medium));
        if (detail != null)
        {
            texts.Children.Add(Ui.Caption(detail, null, true));
        }
        texts.VerticalAlignment = VerticalAlignment.Center;

        var leading = Ui.Icon(glyph, 15, tint ?? Theme.Accent).With(i =>
        {
            i.Width = 20;
            i.VerticalAlignment = VerticalAlignment.Center;
        });
        var chevron = Ui.Icon(trailingGlyph ?? "\uE76C", 10, Theme.Muted)
            .With(i => i.VerticalAlignment = VerticalAlignment.Center);

        var button = new Button
        {
            Content = Ui.Row(new UIElement[] { leading }, texts, new UIElement[] { chevron }, 12),
            Background = Theme.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(18, 12, 18, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Setting these keys in the button's own resources changes only this button's hover and
        // pressed backgrounds.
        button.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        button.Resources["ButtonBackgroundPressed"] = Theme.Border;
        // Gives assistive technology the title, because the content is a composed layout rather
        // than a string.
        AutomationProperties.SetName(button, title);
        // The sender and arguments are ignored; onClick is invoked directly, so it must be
        // supplied.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Puts a divider before every row except the first, so three rows get two dividers and no rows
    /// gives an empty stack.
    /// </summary>
    public static StackPanel Rows(params UIElement[] rows)
    {
        var list = Ui.VStack(0);
        for (var index = 0; index < rows.Length; index++)
        {
            if (index > 0)
            {
                list.Children.Add(Ui.Divider(false));
            }
            list.Children.Add(rows[index]);
        }
        return list;
    }

    /// <summary>
    /// Corner radius and icon scale with size: the default 40 gives a radius of 10.8 and an icon
    /// size of 16.8.
    /// </summary>
    public static Border PremiumTile(double size = 40) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size * 0.27),
        Background = Theme.Gradient(Theme.Hex(0xFF8A3D), Theme.Hex(0xC2410C), false, true),
        Child = Ui.Icon("\uECA5", size * 0.42, Theme.White).With(i =>
        {
            i.HorizontalAlignment = HorizontalAlignment.Center;
            i.VerticalAlignment = VerticalAlignment.Center;
        }),
    };

    /// <summary>
    /// A ghost button coloured with Theme.Danger; every other option passes straight through.
    /// </summary>
    public static Button DangerButton(string label, string glyph = null, bool compact = true, RoutedEventHandler onClick = null)
        => Ui.GhostButton(label, glyph, compact, onClick, Theme.Danger);

    /// <summary>
    /// The tint goes to Theme.Brush with 0.1 for the fill and 0.25 for the border, while color
    /// brushes only the icon, which is aligned to the top beside the text.
    /// </summary>
    public static Border Note(string glyph, string text, Brush color, Color tint)
    {
        var row = Ui.Row(
            new UIElement[] { Ui.Icon(glyph, 14, color).With(i => i.VerticalAlignment = VerticalAlignment.Top) },
            Ui.Text(text, 13, Ui.Regular, Theme.Text, true),
            Array.Empty<UIElement>(),
            10);
        return new Border
        {
            Background = Theme.Brush(tint, 0.1),
            BorderBrush = Theme.Brush(tint, 0.25),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Child = row,
        };
    }

    // Runs work with the button disabled and a spinner beside its content; failures
    // go to the error line when given, otherwise to a toast.
    public static async Task<bool> BusyAsync(Button button, Func<Task> work, TextBlock error = null, ToastHost toasts = null)
    {
        // Kept so the finally block can restore it.
        var content = button.Content;
        button.IsEnabled = false;
        // Content that is not a UIElement, such as a plain string, shows as empty text beside the
        // spinner but is still restored afterwards.
        button.Content = Ui.HStack(8,
            Ui.Spinner(14).With(s => s.Foreground = Theme.White),
            content as UIElement ?? Ui.Text("", 14));
        try
        {
            if (error != null)
            {
                // Clears any error left from an earlier attempt before running the work again.
                Ui.ShowError(error, null);
            }
            await work();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("account", ex.Message);
            // Only ApiException text reaches the user; any other exception shows a generic message
            // and its own text goes only to the log.
            var message = ex is ApiException ? ex.Message : "Something went wrong. Please try again.";
            if (error != null)
            {
                Ui.ShowError(error, message);
            }
            else
            {
                // With neither an error line nor a toast host, the failure is only logged and
                // reported through the false result.
                toasts?.Show(message, true, null, null, 4);
            }
            return false;
        }
        finally
        {
            // Emptying the busy panel detaches the original content first, because a XAML element
            // can have only one parent and could not be set as Content again while still inside
            // the panel.
            if (button.Content is StackPanel busy)
            {
                busy.Children.Clear();
            }
            button.Content = content;
            button.IsEnabled = true;
        }
    }
}

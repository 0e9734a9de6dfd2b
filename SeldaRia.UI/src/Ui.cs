/*
 * Builds WinUI controls in code so screens share one look, taking fonts, brushes and colours from
 * Theme and falling back to Theme defaults whenever an optional brush or weight is null. Composite
 * builders such as Label, Badge, Field, Loading and EmptyState are assembled from the lower-level
 * Text, Icon and VStack/HStack helpers. The With extension lets a caller adjust any returned
 * element inline before it is placed. ErrorText and ShowError work as a pair: the first creates a
 * collapsed message line, and the second fills it and switches its visibility.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using SysUri = System.Uri;

namespace SeldaRia.UI;

/// <summary>Builder helpers for the app's small component vocabulary.</summary>
public static class Ui
{
    /// <summary>
    /// Font weights are kept as fields so optional-weight parameters can fall back to them; Text
    /// uses Regular when given null, while Label and its callers fall back to Medium.
    /// </summary>
    public static readonly FontWeight Regular = FontWeights.Normal;
    public static readonly FontWeight Medium = FontWeights.Medium;
    public static readonly FontWeight SemiBold = FontWeights.SemiBold;
    public static readonly FontWeight Bold = FontWeights.Bold;

    /// <summary>Fluent initialiser: <c>new TextBlock().With(t => t.Text = ...)</c>.</summary>
    public static T With<T>(this T element, Action<T> configure) { configure(element); return element; }

    /// <summary>
    /// The wrap flag picks between one ellipsis-trimmed line and whole-word wrapping. A size of 20
    /// or more switches to Theme.DisplayFont, so Title3 (20) and larger use the display font while
    /// Headline (15) keeps Theme.TextFont.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, FontWeight? weight = null, Brush? color = null, bool wrap = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? Regular,
        Foreground = color ?? Theme.Text,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextWrapping = wrap ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
        FontFamily = size >= 20 ? Theme.DisplayFont : Theme.TextFont,
    };

    /// <summary>
    /// Caption and Footnote differ only in size (12 against 13); both default to the Muted brush
    /// and, unlike Body, do not wrap unless asked.
    /// </summary>
    public static TextBlock Caption(string text, Brush? color = null, bool wrap = false) =>
        Text(text, 12, Regular, color ?? Theme.Muted, wrap);

    public static TextBlock Footnote(string text, Brush? color = null, bool wrap = false) =>
        Text(text, 13, Regular, color ?? Theme.Muted, wrap);

    /// <summary>
    /// Body is the only text helper that wraps by default.
    /// </summary>
    public static TextBlock Body(string text, bool wrap = true) => Text(text, 14, Regular, Theme.Text, wrap);

    public static TextBlock Headline(string text) => Text(text, 15, SemiBold);

    public static TextBlock Title3(string text) => Text(text, 20, SemiBold);
    public static TextBlock Title2(string text) => Text(text, 22, Bold);
    public static TextBlock Title(string text) => Text(text, 28, Bold);
    public static TextBlock LargeTitle(string text) => Text(text, 34, Bold);

    /// <summary>
    /// Upper-cases with the invariant culture so the result does not vary with the user's locale;
    /// CharacterSpacing is in thousandths of an em, so 80 adds 0.08 em between letters.
    /// </summary>
    public static TextBlock SectionLabel(string text) =>
        Text(text.ToUpperInvariant(), 11, SemiBold, Theme.Muted).With(t => t.CharacterSpacing = 80);

    /// <summary>
    /// The glyph is a character rendered in Theme.IconFont; its size and colour follow the
    /// surrounding text when built through Label or Badge.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 16, Brush? color = null) => new()
    {
        Glyph = glyph,
        FontFamily = Theme.IconFont,
        FontSize = size,
        Foreground = color ?? Theme.Text,
    };

    /// <summary>
    /// Spacing precedes the params array, so callers must pass it before positional children, as in
    /// VStack(12, Spinner()); children are added in the order given.
    /// </summary>
    public static StackPanel VStack(double spacing = 8, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// Same as VStack but lays children out left to right.
    /// </summary>
    public static StackPanel HStack(double spacing = 8, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>Row with explicit leading, fill and trailing sections.</summary>
    /// <summary>A row with at most one element on either side of the fill; null leaves that side empty.</summary>
    public static Grid Row(UIElement? leading, UIElement fill, UIElement? trailing, double spacing = 8) =>
        Row(leading is null ? [] : [leading], fill, trailing is null ? [] : [trailing], spacing);

    /// <summary>The fill, then one element after it.</summary>
    public static Grid Row(UIElement fill, UIElement trailing, double gap = 8) => Row([], fill, [trailing], gap);

    /// <summary>
    /// Each leading and trailing element gets an Auto column sized to its content, and the fill
    /// gets the single star column that takes the remaining width. Example: one leading and one
    /// trailing element give columns Auto, *, Auto, with the fill in column 1. Every element must
    /// be a FrameworkElement, or the cast throws InvalidCastException. Empty arrays leave a
    /// one-column grid.
    /// </summary>
    public static Grid Row(UIElement[] leading, UIElement fill, UIElement[] trailing, double spacing = 8)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        int col = 0;
        foreach (var l in leading)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)l, col++);
            grid.Children.Add(l);
        }
        // The star column is added after the leading loop so that col matches the index of each
        // newly added definition.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn((FrameworkElement)fill, col++);
        grid.Children.Add(fill);
        foreach (var t in trailing)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)t, col++);
            grid.Children.Add(t);
        }
        return grid;
    }

    /// <summary>
    /// An empty Border with no size or content of its own; any space it takes comes from its
    /// container's layout.
    /// </summary>
    public static Border Spacer() => new();

    /// <summary>
    /// Uniform padding on all four sides inside a one-pixel Theme.Border outline.
    /// </summary>
    public static Border Panel(UIElement child, double padding = 16, double radius = 14) => new()
    {
        Background = Theme.Surface,
        BorderBrush = Theme.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(padding),
        Child = child,
    };

    /// <summary>
    /// NaN leaves that dimension unset, so a horizontal divider is one pixel tall and sized in
    /// width by its container; vertical reverses this.
    /// </summary>
    public static Border Divider(bool vertical = false) => new()
    {
        Background = Theme.Border,
        Height = vertical ? double.NaN : 1,
        Width = vertical ? 1 : double.NaN,
    };

    /// <summary>Accent-filled pill button.</summary>
    public static Button AccentButton(string label, string? glyph = null, bool compact = false, RoutedEventHandler? onClick = null)
    {
        // A radius of 999 is clamped to half the button's height, which gives pill ends at any
        // realistic size. The padding is one unit larger at the bottom in both modes.
        var b = new Button
        {
            Content = Label(label, glyph, Theme.White, compact ? 12 : 13, SemiBold),
            Background = Theme.Accent,
            Foreground = Theme.White,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Padding = compact ? new Thickness(12, 5, 12, 6) : new Thickness(16, 8, 16, 9),
        };
        // These keys are the brushes the default Button template reads for its visual states.
        // Setting them on this button's own Resources keeps the accent look on hover, press and
        // disable without changing other buttons.
        b.Resources["ButtonBackgroundPointerOver"] = Theme.Brush(0xFF6A24, 1);   // #ff6a24
        b.Resources["ButtonBackgroundPressed"] = Theme.Brush(0xE04A00, 1);       // #e04a00
        // The disabled background is built from Theme.AccentColor with a 0.4 factor through
        // Theme.Brush.
        b.Resources["ButtonBackgroundDisabled"] = Theme.Brush(Theme.AccentColor, 0.4);
        b.Resources["ButtonForegroundPointerOver"] = Theme.White;
        b.Resources["ButtonForegroundPressed"] = Theme.White;
        b.Resources["ButtonForegroundDisabled"] = Theme.Brush(0xFFFFFF, 0.7);
        b.Resources["ButtonBorderBrushPointerOver"] = Theme.Transparent;
        b.Resources["ButtonBorderBrushPressed"] = Theme.Transparent;
        // The handler is attached only when one is given; callers can still subscribe to Click
        // later.
        if (onClick != null) b.Click += onClick;
        return b;
    }

    /// <summary>
    /// Sets no state resources, so hover and press use the template's default brushes. The color
    /// argument changes only the label and glyph, not the background.
    /// </summary>
    public static Button GhostButton(string label, string? glyph = null, bool compact = false, RoutedEventHandler? onClick = null, Brush? color = null)
    {
        var b = new Button
        {
            Content = Label(label, glyph, color ?? Theme.Text, compact ? 12 : 13, Medium),
            Background = Theme.Surface2,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = compact ? new Thickness(12, 5, 12, 6) : new Thickness(16, 8, 16, 9),
        };
        if (onClick != null) b.Click += onClick;
        return b;
    }

    /// <summary>
    /// The content is just a glyph, so the tooltip text is also used as the automation name to give
    /// the button a readable label.
    /// </summary>
    public static Button IconButton(string glyph, string tooltip, RoutedEventHandler? onClick = null, double size = 16, Brush? color = null)
    {
        var b = new Button
        {
            Content = Icon(glyph, size, color ?? Theme.Text),
            Background = Theme.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
        };
        b.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
        b.Resources["ButtonBackgroundPressed"] = Theme.Border;
        b.Resources["ButtonBackgroundDisabled"] = Theme.Transparent;
        ToolTipService.SetToolTip(b, tooltip);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, tooltip);
        if (onClick != null) b.Click += onClick;
        return b;
    }

    /// <summary>
    /// NavigateUri and the click handler are independent; either, both or neither may be set.
    /// </summary>
    public static HyperlinkButton Link(string label, RoutedEventHandler? onClick = null, SysUri? navigateTo = null)
    {
        var h = new HyperlinkButton { Content = label, Foreground = Theme.Accent, Padding = new Thickness(0) };
        if (navigateTo != null) h.NavigateUri = navigateTo;
        if (onClick != null) h.Click += onClick;
        return h;
    }

    /// <summary>
    /// With no glyph this returns a bare TextBlock. With a glyph it returns an HStack of icon then
    /// text, where the icon uses the text's size and colour. An unset weight falls back to Medium,
    /// not Regular.
    /// </summary>
    public static UIElement Label(string text, string? glyph, Brush color, double size = 13, FontWeight? weight = null) =>
        glyph == null
            ? Text(text, size, weight ?? Medium, color)
            : HStack(8, Icon(glyph, size, color), Text(text, size, weight ?? Medium, color))
                .With(s => s.VerticalAlignment = VerticalAlignment.Center);

    /// <summary>Stacked field: small label above an input (Settings fields).</summary>
    public static StackPanel Field(string title, Control input, string? help = null)
    {
        // The help caption is added only for a non-null string, so an empty string still adds an
        // empty line below the input.
        var p = VStack(6, Text(title, 13, Medium, Theme.Muted), input);
        if (help != null) p.Children.Add(Caption(help, wrap: true));
        return p;
    }

    /// <summary>
    /// Inside this class the name TextBox is also this method's, and new() takes its type from the
    /// return type. MinHeight 40 matches PasswordBox so the two line up in forms.
    /// </summary>
    public static TextBox TextBox(string placeholder = "", string text = "") => new()
    {
        PlaceholderText = placeholder,
        Text = text,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 8, 12, 8),
        MinHeight = 40,
    };

    public static PasswordBox PasswordBox(string placeholder = "") => new()
    {
        PlaceholderText = placeholder,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 8, 12, 8),
        MinHeight = 40,
    };

    /// <summary>Small pill badge with an optional leading glyph.</summary>
    public static Border Badge(string text, Brush? background = null, Brush? foreground = null, string? glyph = null) => new()
    {
        Background = background ?? Theme.AccentSoft,
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(8, 2, 8, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Child = glyph == null
            ? Text(text, 11, SemiBold, foreground ?? Theme.Accent)
            : HStack(4, Icon(glyph, 10, foreground ?? Theme.Accent), Text(text, 11, SemiBold, foreground ?? Theme.Accent)),
    };

    /// <summary>Padded, scrollable page with a centred max-width column.</summary>
    public static ScrollViewer Page(UIElement content, double maxWidth = 860, double padding = 28)
    {
        // Only FrameworkElement content is capped to maxWidth; other elements are added
        // unconstrained.
        if (content is FrameworkElement fe) { fe.MaxWidth = maxWidth; fe.HorizontalAlignment = HorizontalAlignment.Stretch; }
        var outer = new Grid { Padding = new Thickness(padding) };
        outer.Children.Add(content);
        // This runs after the stretch above, so the content ends up centred within the padded
        // Grid, at most maxWidth wide.
        if (content is FrameworkElement inner) inner.HorizontalAlignment = HorizontalAlignment.Center;
        // Disabling horizontal scrolling makes the content lay out to the viewport width, so
        // wrapping text wraps instead of extending sideways. The vertical bar appears only when
        // the content overflows.
        return new ScrollViewer
        {
            Content = outer,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    /// <summary>
    /// IsActive is set so the ring animates as soon as it is shown.
    /// </summary>
    public static ProgressRing Spinner(double size = 28) => new()
    {
        IsActive = true,
        Width = size,
        Height = size,
        Foreground = Theme.Accent,
    };

    /// <summary>
    /// The Grid fills whatever space it is given, and the stack inside is centred both ways within
    /// it.
    /// </summary>
    public static Grid Loading(string? message = null)
    {
        var g = new Grid();
        var p = VStack(12, Spinner());
        // The message line appears under the spinner only when a message is passed.
        if (message != null) p.Children.Add(Footnote(message));
        p.HorizontalAlignment = HorizontalAlignment.Center;
        p.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(p);
        return g;
    }

    /// <summary>Centred icon + title (+ optional message and action) filling the page.</summary>
    public static StackPanel EmptyState(string glyph, string title, string? message = null, Button? action = null)
    {
        // A radius of half the 72-unit size turns the square Border into a circle.
        var circle = new Border
        {
            Width = 72, Height = 72,
            CornerRadius = new CornerRadius(36),
            Background = Theme.AccentSoft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Icon(glyph, 30, Theme.Accent).With(i =>
            {
                i.HorizontalAlignment = HorizontalAlignment.Center;
                i.VerticalAlignment = VerticalAlignment.Center;
            }),
        };
        var p = VStack(10, circle, Title3(title).With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.TextAlignment = TextAlignment.Center; }));
        // The message is capped at 420 wide so long text wraps into a centred block instead of
        // spanning the page.
        if (message != null) p.Children.Add(Footnote(message, wrap: true).With(t => { t.TextAlignment = TextAlignment.Center; t.HorizontalAlignment = HorizontalAlignment.Center; t.MaxWidth = 420; }));
        // The caller's button is modified in place: its alignment and margin are overwritten,
        // adding 8 above it on top of the stack's 10 spacing.
        if (action != null) { action.HorizontalAlignment = HorizontalAlignment.Center; action.Margin = new Thickness(0, 8, 0, 0); p.Children.Add(action); }
        p.HorizontalAlignment = HorizontalAlignment.Center;
        p.VerticalAlignment = VerticalAlignment.Center;
        // Padding keeps the content off the container's edges when space is tight.
        p.Padding = new Thickness(24);
        return p;
    }

    /// <summary>Error/info line, hidden until a message is assigned.</summary>
    public static TextBlock ErrorText() => Text("", 13, Regular, Theme.Danger, wrap: true)
        .With(t => t.Visibility = Visibility.Collapsed);

    /// <summary>
    /// A null message becomes empty text, and a null or empty message hides the line, so
    /// ShowError(null) clears a previous error.
    /// </summary>
    public static void ShowError(this TextBlock t, string? message)
    {
        t.Text = message ?? "";
        t.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Collapsed elements take no layout space, so hiding shifts neighbouring elements into the
    /// freed space.
    /// </summary>
    public static void SetVisible(this UIElement e, bool visible) =>
        e.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
}

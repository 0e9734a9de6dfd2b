/*
 * Provides the app's palette, brushes, fonts and gradients, and pushes the palette into a WinUI
 * resource dictionary so stock controls match custom-drawn ones. Colours are built once from
 * 0xRRGGBB integers through Hex. Named brushes wrap those colours lazily and are shared, while
 * Brush, Gradient, AccentGradient and Apply allocate new brushes on every call. Apply writes into
 * whatever dictionary it is given and does not read the cached brushes, so app code and restyled
 * controls use separate brush objects of the same colours.
 */
using System;
using SeldaRia.Core.Api;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace SeldaRia.UI;

/// <summary>
/// Design tokens for the app's colours, brushes and fonts.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Initialised at type load through Hex with the default opacity of 1, so every one of these
    /// colours has alpha 255.
    /// </summary>
    public static readonly Color BgColor = Hex(0x121316);
    public static readonly Color SurfaceColor = Hex(0x1B1B1F);
    public static readonly Color Surface2Color = Hex(0x1F1F23);
    public static readonly Color HoverColor = Hex(0x292A2D);
    public static readonly Color BorderColor = Hex(0x2C2D31);
    public static readonly Color TextColor = Hex(0xE3E2E6);
    public static readonly Color MutedColor = Hex(0xACA4A1);
    public static readonly Color AccentColor = Hex(0xFF5708);
    public static readonly Color AccentSoftColor = Hex(0x3A1A0C);
    public static readonly Color DangerColor = Hex(0xFFB4AB);
    public static readonly Color StarColor = Hex(0xFFBC7C);
    public static readonly Color GoodColor = Hex(0x6EE7B7);

    /// <summary>
    /// Backing caches for the brush properties below; each stays null until its property is first
    /// read.
    /// </summary>
    private static SolidColorBrush? _bg, _surface, _surface2, _hover, _border, _text, _muted,
        _accent, _accentSoft, _danger, _star, _good, _white, _clear;

    /// <summary>
    /// The ??= builds the brush on first read and returns that same instance afterwards, so every
    /// caller shares one object and a change to its Color or Opacity shows up everywhere it is
    /// used.
    /// </summary>
    public static SolidColorBrush Bg => _bg ??= new SolidColorBrush(BgColor);
    public static SolidColorBrush Surface => _surface ??= new SolidColorBrush(SurfaceColor);
    public static SolidColorBrush Surface2 => _surface2 ??= new SolidColorBrush(Surface2Color);
    public static SolidColorBrush Hover => _hover ??= new SolidColorBrush(HoverColor);
    public static SolidColorBrush Border => _border ??= new SolidColorBrush(BorderColor);
    public static SolidColorBrush Text => _text ??= new SolidColorBrush(TextColor);
    public static SolidColorBrush Muted => _muted ??= new SolidColorBrush(MutedColor);
    public static SolidColorBrush Accent => _accent ??= new SolidColorBrush(AccentColor);
    public static SolidColorBrush AccentSoft => _accentSoft ??= new SolidColorBrush(AccentSoftColor);
    public static SolidColorBrush Danger => _danger ??= new SolidColorBrush(DangerColor);
    public static SolidColorBrush Star => _star ??= new SolidColorBrush(StarColor);
    public static SolidColorBrush Good => _good ??= new SolidColorBrush(GoodColor);
    public static SolidColorBrush White => _white ??= new SolidColorBrush(Colors.White);
    public static SolidColorBrush Transparent => _clear ??= new SolidColorBrush(Colors.Transparent);

    /// <summary>
    /// Each string is a comma-separated fallback list: if the first family is not installed, text
    /// renders in the next one.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons,Segoe MDL2 Assets");
    public static readonly FontFamily TextFont = new("Segoe UI Variable Text,Segoe UI");
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display,Segoe UI");
    public static readonly FontFamily MonoFont = new("Cascadia Mono,Consolas");

    /// <summary>A solid brush from a 0xRRGGBB value and an opacity (0-1).</summary>
    public static SolidColorBrush Brush(uint rgb, double opacity = 1) => new(Hex(rgb, opacity));

    /// <summary>
    /// Opacity replaces the colour's own alpha instead of scaling it, and the cast truncates: 0.5
    /// gives 127.5 and alpha 127, whereas Hex rounds the same input to 128.
    /// </summary>
    public static SolidColorBrush Brush(Color color, double opacity) =>
        new(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B));

    /// <summary>
    /// Shifts and masks split the integer into bytes: 0x1B2C3D gives R 0x1B, G 0x2C, B 0x3D, and
    /// any bits above the low 24 are dropped. Math.Round rounds a midpoint to even, so opacity 0.5
    /// gives 127.5 and alpha 128.
    /// </summary>
    public static Color Hex(uint rgb, double opacity = 1) => Color.FromArgb(
        (byte)Math.Round(opacity * 255), (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));

    /// <summary>
    /// Returns a new horizontal brush on each call, running from the accent colour at the left to a
    /// lighter fixed shade at the right unless vertical is set.
    /// </summary>
    public static LinearGradientBrush AccentGradient(bool vertical = false) =>
        Gradient(AccentColor, Hex(0xFF7A2E), vertical, false);

    /// <summary>The gradient stops for a file category.</summary>
    public static (Color From, Color To) Tint(FileCategory category) => category switch
    {
        FileCategory.Folder => (Hex(0xFF9A3C), Hex(0x7A2400)),
        FileCategory.Video => (Hex(0xFF7A18), Hex(0x3A0A00)),
        FileCategory.Image => (Hex(0xC084FC), Hex(0x2E1065)),
        FileCategory.Audio => (Hex(0x34D399), Hex(0x022C22)),
        FileCategory.Document => (Hex(0x60A5FA), Hex(0x0C1E47)),
        FileCategory.Archive => (Hex(0xF472B6), Hex(0x4A0D2B)),
        _ => (Hex(0x9CA3AF), Hex(0x1F2937)),
    };

    /// <summary>
    /// Builds a new two-stop brush on each call, with from at offset 0 and to at offset 1, so
    /// nothing is shared between callers.
    /// </summary>
    public static LinearGradientBrush Gradient(Color from, Color to, bool vertical = false, bool diagonal = false)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0) };
        // Points are relative to the element's bounds, and diagonal is tested first so it wins
        // over vertical. With vertical true and diagonal false the end is (0,1), a top-to-bottom
        // fade; with both false it is (1,0), left to right.
        brush.EndPoint = diagonal ? new Point(1, 1) : vertical ? new Point(0, 1) : new Point(1, 0);
        brush.GradientStops.Add(new GradientStop { Color = from, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = to, Offset = 1 });
        return brush;
    }

    /// <summary>
    /// Overrides the WinUI theme-resource tokens so stock controls (fly-outs, dialogs,
    /// combo-boxes, toggles, check-boxes, scroll bars) follow the app's palette.
    /// </summary>
    public static void Apply(ResourceDictionary resources)
    {
        // Each call allocates a fresh brush and the indexer adds the key or replaces an existing
        // entry, so calling Apply twice simply overwrites the same keys.
        void Set(string key, Color c) => resources[key] = new SolidColorBrush(c);

        // Raw WinUI accent ramp: the base accent plus six shades.
        resources["SystemAccentColor"] = AccentColor;
        // The ramp entries are stored as Color values, not brushes, unlike the keys set through
        // Set below.
        resources["SystemAccentColorLight1"] = Hex(0xFF7A3A);
        resources["SystemAccentColorLight2"] = Hex(0xFF9A66);
        resources["SystemAccentColorLight3"] = Hex(0xFFB894);
        resources["SystemAccentColorDark1"] = Hex(0xE04A00);
        resources["SystemAccentColorDark2"] = Hex(0xB83C00);
        resources["SystemAccentColorDark3"] = Hex(0x8F2E00);

        // Page and base backgrounds take the darkest colour and cards take the surface colour,
        // keeping custom panels and stock controls on the same layers.
        Set("ApplicationPageBackgroundThemeBrush", BgColor);
        Set("SolidBackgroundFillColorBaseBrush", BgColor);
        Set("LayerFillColorDefaultBrush", SurfaceColor);
        Set("CardBackgroundFillColorDefaultBrush", SurfaceColor);
        Set("CardStrokeColorDefaultBrush", BorderColor);
        Set("ControlStrokeColorDefaultBrush", BorderColor);
        Set("TextFillColorPrimaryBrush", TextColor);
        Set("TextFillColorSecondaryBrush", MutedColor);

        // ContentDialog.
        Set("ContentDialogBackground", SurfaceColor);
        Set("ContentDialogBorderBrush", BorderColor);
        Set("ContentDialogTopOverlay", SurfaceColor);

        // Fly-outs, menus, text boxes, list items, tool tips.
        Set("FlyoutPresenterBackground", Surface2Color);
        Set("MenuFlyoutPresenterBackground", Surface2Color);
        Set("MenuFlyoutPresenterBorderBrush", BorderColor);
        Set("TextControlBackground", Surface2Color);
        Set("TextControlBackgroundPointerOver", HoverColor);
        Set("TextControlBackgroundFocused", Surface2Color);
        Set("TextControlBorderBrush", BorderColor);
        // Hover borders use a fixed shade that is not one of the named colours above, so it must
        // be edited here directly.
        Set("TextControlBorderBrushPointerOver", Hex(0x3A3B40));
        Set("TextControlBorderBrushFocused", AccentColor);
        Set("ListViewItemBackgroundPointerOver", HoverColor);
        Set("ListViewItemBackgroundSelected", AccentSoftColor);
        Set("ListViewItemBackgroundSelectedPointerOver", Hex(0x4A220F));
        Set("GridViewItemBackgroundPointerOver", HoverColor);
        Set("GridViewItemBackgroundSelected", AccentSoftColor);
        Set("ToolTipBackground", Surface2Color);
        Set("ToolTipBorderBrush", BorderColor);
        Set("ToolTipForeground", TextColor);

        // Buttons and combo-boxes.
        Set("ButtonBackground", Surface2Color);
        Set("ButtonBackgroundPointerOver", HoverColor);
        Set("ButtonBackgroundPressed", BorderColor);
        Set("ButtonBorderBrush", BorderColor);
        Set("ButtonBorderBrushPointerOver", Hex(0x3A3B40));
        Set("ButtonForeground", TextColor);
        Set("ComboBoxBackground", Surface2Color);
        Set("ComboBoxBackgroundPointerOver", HoverColor);
        Set("ComboBoxDropDownBackground", Surface2Color);
        Set("ComboBoxBorderBrush", BorderColor);

        // Progress bars and rings, toggles, check-boxes, radio buttons.
        Set("ProgressBarForeground", AccentColor);
        Set("ProgressRingForegroundThemeBrush", AccentColor);
        Set("ToggleSwitchFillOn", AccentColor);
        // Pointer-over accent states reuse the same value as SystemAccentColorLight1, keeping
        // hover shades consistent with the ramp.
        Set("ToggleSwitchFillOnPointerOver", Hex(0xFF7A3A));
        Set("CheckBoxCheckBackgroundFillChecked", AccentColor);
        Set("CheckBoxCheckBackgroundFillCheckedPointerOver", Hex(0xFF7A3A));
        Set("RadioButtonOuterEllipseCheckedFill", AccentColor);
        Set("RadioButtonOuterEllipseCheckedStroke", AccentColor);

        // Primary (accent) buttons: solid accent tokens.
        Set("AccentButtonBackground", AccentColor);
        // Pressed uses the same value as SystemAccentColorDark1, while pointer-over uses its own
        // shade between the base accent and Light1.
        Set("AccentButtonBackgroundPointerOver", Hex(0xFF6A24));
        Set("AccentButtonBackgroundPressed", Hex(0xE04A00));
        // Foregrounds stay white in all three states so text keeps the same contrast on each
        // accent background.
        Set("AccentButtonForeground", Colors.White);
        Set("AccentButtonForegroundPointerOver", Colors.White);
        Set("AccentButtonForegroundPressed", Colors.White);

        // Hyperlink-style accent text.
        Set("HyperlinkButtonForeground", AccentColor);
        Set("HyperlinkButtonForegroundPointerOver", Hex(0xFF7A3A));

        // NavigationView / TabView backgrounds use these.
        Set("NavigationViewDefaultPaneBackground", SurfaceColor);
        Set("NavigationViewExpandedPaneBackground", SurfaceColor);
        Set("TabViewBackground", SurfaceColor);
        // Sliders, the accent highlight brushes and the focus stroke.
        Set("SliderTrackValueFill", AccentColor);
        Set("SliderTrackValueFillPointerOver", Hex(0xFF7A3A));
        Set("SliderThumbBackground", AccentColor);
        Set("SliderThumbBackgroundPointerOver", Hex(0xFF7A3A));
        Set("SystemControlHighlightAccentBrush", AccentColor);
        Set("SystemControlForegroundAccentBrush", AccentColor);
        // The focus outline takes the accent colour, so keyboard focus shows in the same hue as
        // selected and checked controls.
        Set("FocusStrokeColorOuterBrush", AccentColor);

        // Stored as CornerRadius values rather than brushes: controls round their corners by 8 and
        // overlays by 12.
        resources["ControlCornerRadius"] = new CornerRadius(8);
        resources["OverlayCornerRadius"] = new CornerRadius(12);
    }
}

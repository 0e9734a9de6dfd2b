/*
 * Builds a purely decorative auth-page panel in code: a layered orange-to-black gradient
 * background, faint vertical stripes, a horizontal row of tilted binder blocks and two floating
 * file chips, with a caption at the bottom. Two SizeChanged handlers keep it responsive: one
 * redraws the stripes, the other rescales the binders, positions the chips, hides chips and
 * caption on small sizes and refreshes the rounded composition clip. Loaded starts two looping
 * storyboards, and Unloaded stops and forgets them, so each load starts a fresh pair.
 */
using System;
using System.Collections.Generic;
using Windows.UI.ViewManagement;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using SeldaRia.UI;

namespace SeldaRia.App.Account;

/// <summary>
/// Decorative 3D art panel for the auth page. Two layers:
/// 1. Binder stack — pure PlaneProjection, no textures. Six blocks with gradient faces and
///    label bands. The hottest binder (slot 3) carries a slow rocking animation.
/// 2. File chips — calm continuous float, on a storyboard independent from the binder motion.
/// </summary>
internal sealed class AuthArt : Grid
{
    /// <summary>
    /// Stripe rectangles are rebuilt from scratch on every resize by DrawStripes.
    /// </summary>
    readonly Canvas _stripes = new() { IsHitTestVisible = false };
    readonly Grid _stage = new();
    readonly StackPanel _binders;
    readonly UIElement _chipA, _chipB;
    readonly TextBlock _caption;
    /// <summary>
    /// Holds the running storyboards; a non-empty list makes Animate a no-op, and Unloaded empties
    /// it so the next Loaded can restart motion.
    /// </summary>
    readonly List<Storyboard> _animations = new();

    public AuthArt()
    {
        // Marked Raw so the decorative art and its sample text stay out of the control view of the
        // automation tree.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        CornerRadius = new CornerRadius(32);

        var bg = new LinearGradientBrush { StartPoint = new Point(0.4, 0), EndPoint = new Point(0.6, 1) };
        foreach (var (c, o) in new[] { (0xff7a18u, 0d), (0xd42c04u, 0.30d), (0x8a1200u, 0.58d), (0x2a0402u, 0.88d), (0x120101u, 1d) })
            bg.GradientStops.Add(new GradientStop { Color = Theme.Hex(c), Offset = o });
        Background = bg;

        Children.Add(new Border { Background = Radial(Theme.Hex(0xff8c3d, .35), .5, .40, .75, .55), IsHitTestVisible = false });
        Children.Add(new Border { Background = Radial(Theme.Hex(0xff7829, .45), .5, .46, .38, .28), IsHitTestVisible = false });
        Children.Add(_stripes);

        // Stripes depend on the full panel size, so they are rebuilt whenever it changes.
        SizeChanged += (_, e) => DrawStripes(e.NewSize.Width, e.NewSize.Height);

        _binders = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
        };
        _binders.Children.Add(Binder(240, colors: new[] { 0x232327u, 0x3a3a40u, 0x222226u }, rotate: -8, x: -6));
        _binders.Children.Add(Binder(262));
        // Third binder is the highlighted one; its rotate 10 and y -14 match the From values of
        // its storyboard, so motion starts without a jump.
        var hot = Binder(292, width: 74, hot: true, rotate: 10, y: -14, colors: new[] { 0xb3120au, 0xff3d1fu, 0xc4150bu }, label: 0xffe1d6u);
        _binders.Children.Add(hot);
        _binders.Children.Add(Binder(270));
        _binders.Children.Add(Binder(258));
        _binders.Children.Add(Binder(250));
        _stage.Children.Add(_binders);

        _chipA = Chip("PDF", "Quarter_Report.pdf", "2.5 MB", Theme.Hex(0x450a0a), Theme.Hex(0xf87171));
        ((FrameworkElement)_chipA).HorizontalAlignment = HorizontalAlignment.Left;
        ((FrameworkElement)_chipA).VerticalAlignment = VerticalAlignment.Top;
        _chipB = Chip("DOCX", "Proposal_v3.docx", "1.3 MB", Theme.Hex(0x172654), Theme.Hex(0x60a5fa));
        ((FrameworkElement)_chipB).HorizontalAlignment = HorizontalAlignment.Right;
        ((FrameworkElement)_chipB).VerticalAlignment = VerticalAlignment.Bottom;
        _stage.Children.Add(_chipA);
        _stage.Children.Add(_chipB);
        Children.Add(_stage);

        _caption = Ui.Text("1 TB free. Files of any size. One link to share anything.", 15, Ui.Medium,
            Theme.Brush(0xffffff, .85), wrap: true);
        _caption.VerticalAlignment = VerticalAlignment.Bottom;
        _caption.Margin = new Thickness(32, 0, 32, 28);
        Children.Add(_caption);

        // Layout and clip both need the new size; the clip geometry has a fixed Size, so it must
        // be refreshed on each resize.
        SizeChanged += (_, e) => { Layout(e.NewSize); ClipCorners(e.NewSize); };
        // The hot binder is passed in because it is not kept in a field.
        Loaded += (_, _) => Animate(hot);
        Unloaded += (_, _) =>
        {
            foreach (var storyboard in _animations) storyboard.Stop();
            _animations.Clear();
        };
    }

    void Layout(Size size)
    {
        // Scale follows the tighter of the two axes against a 620x640 reference, clamped to
        // 0.55..1.1; e.g. 310x640 gives min(0.5, 1) = 0.5, clamped up to 0.55, while 800x800 gives
        // 1.25, clamped down to 1.1.
        double k = Math.Clamp(Math.Min(size.Width / 620, size.Height / 640), .55, 1.1);
        _binders.RenderTransformOrigin = new Point(.5, .5);
        _binders.RenderTransform = new ScaleTransform { ScaleX = k, ScaleY = k };
        _binders.Margin = new Thickness(0, 0, 0, size.Height * .04);
        ((FrameworkElement)_chipA).Margin = new Thickness(size.Width * .09, size.Height * .16, 0, 0);
        ((FrameworkElement)_chipB).Margin = new Thickness(0, 0, size.Width * .08, size.Height * .22);

        // Chips need at least 520 in both dimensions; the caption only needs a height of 420, so
        // small panels keep the caption longer than the chips.
        bool showChips = size.Width >= 520 && size.Height >= 520;
        Ui.SetVisible(_chipA, showChips);
        Ui.SetVisible(_chipB, showChips);
        Ui.SetVisible(_caption, size.Height >= 420);
    }

    /// <summary>
    /// Clips the whole composition visual, children included, to a 32-radius rounded rectangle
    /// matching CornerRadius, so glow layers and stripes cannot show past the rounded corners.
    /// </summary>
    void ClipCorners(Size size)
    {
        var visual = ElementCompositionPreview.GetElementVisual(this);
        var compositor = visual.Compositor;
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.CornerRadius = new System.Numerics.Vector2(32f);
        geometry.Size = new System.Numerics.Vector2((float)size.Width, (float)size.Height);
        visual.Clip = compositor.CreateGeometricClip(geometry);
    }

    void DrawStripes(double width, double height)
    {
        _stripes.Children.Clear();
        var fill = Theme.Brush(0xffffff, .035);
        // One 2-px-wide line every 22 px across the width; e.g. width 100 gives lines at 0, 22,
        // 44, 66 and 88.
        for (double x = 0; x < width; x += 22)
        {
            var line = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 2, Height = height, Fill = fill };
            Canvas.SetLeft(line, x);
            _stripes.Children.Add(line);
        }
    }

    /// <summary>
    /// Center and GradientOrigin are the same point, and rx/ry are relative to the element's
    /// bounds.
    /// </summary>
    static RadialGradientBrush Radial(Color color, double cx, double cy, double rx, double ry)
    {
        var b = new RadialGradientBrush { Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = rx, RadiusY = ry };
        b.GradientStops.Add(new GradientStop { Color = color, Offset = 0 });
        // Fades to the same RGB at zero alpha rather than transparent black, so the glow edge
        // thins out without a darker fringe.
        b.GradientStops.Add(new GradientStop { Color = Color.FromArgb(0, color.R, color.G, color.B), Offset = 1 });
        return b;
    }

    /// <summary>
    /// colors must hold at least three entries (left, middle, right of the face gradient); label is
    /// the RGB of the label band.
    /// </summary>
    static Grid Binder(double height, double width = 64, uint[]? colors = null, uint label = 0xe9e6e3,
        bool hot = false, double rotate = 0, double x = 0, double y = 0)
    {
        colors ??= new[] { 0x2b2b30u, 0x45454cu, 0x2a2a2fu };
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        g.GradientStops.Add(new GradientStop { Color = Theme.Hex(colors[0]), Offset = 0 });
        g.GradientStops.Add(new GradientStop { Color = Theme.Hex(colors[1]), Offset = 0.45 });
        g.GradientStops.Add(new GradientStop { Color = Theme.Hex(colors[2]), Offset = 1 });

        // Pivot at bottom center so rotation tilts the block about its base; the PlaneProjection
        // adds the same perspective turn to every binder.
        var root = new Grid
        {
            Width = width, Height = height, VerticalAlignment = VerticalAlignment.Bottom,
            RenderTransformOrigin = new Point(.5, 1),
            RenderTransform = new CompositeTransform { Rotation = rotate, TranslateX = x, TranslateY = y },
            Projection = new PlaneProjection { RotationY = -18 }
        };
        // The hot binder gets a glow that extends 18 px past its bounds on every side.
        if (hot)
            root.Children.Add(new Border
            {
                Margin = new Thickness(-18), CornerRadius = new CornerRadius(26),
                Background = Radial(Theme.Hex(0xff3d1f, .45), .5, .5, .5, .5)
            });
        root.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8), Background = g,
            BorderBrush = Theme.Brush(0xffffff, hot ? .30 : .15), BorderThickness = new Thickness(0, .5, 0, 0)
        });
        root.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4), Background = Theme.Brush(label), Height = 92,
            Margin = new Thickness(12, 42, 12, 0), VerticalAlignment = VerticalAlignment.Top
        });
        root.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 12, Height = 12, Fill = Theme.Brush(0x18181b),
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18), Stroke = Theme.Brush(0x6b6b72), StrokeThickness = 2
        });
        return root;
    }

    /// <summary>
    /// Returns the card Border; the caller casts to FrameworkElement to set alignment and margins.
    /// </summary>
    static UIElement Chip(string badge, string name, string size, Color bg, Color fg)
    {
        var iconBack = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(217, bg.R, bg.G, bg.B)),
            Child = Ui.Text(badge, 10, Ui.Bold, new SolidColorBrush(fg)).With(t =>
            { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; t.CharacterSpacing = 40; })
        };
        var meta = Ui.VStack(1, Ui.Text(name, 13, Ui.SemiBold, Theme.Text), Ui.Text(size, 11, Ui.Regular, Theme.Brush(0xe5beb2)));
        meta.VerticalAlignment = VerticalAlignment.Center;
        var card = new Border { Background = Theme.Brush(0x121217, .78), BorderBrush = Theme.Brush(0xffffff, .1),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 8, 14, 8),
            Child = Ui.HStack(10, iconBack, meta), RenderTransform = new TranslateTransform() };
        return card;
    }

    void Animate(Grid hot)
    {
        // Guards against a second Loaded stacking duplicate storyboards.
        if (_animations.Count > 0) return;
        bool enabled;
        // If the system setting cannot be read, motion defaults to on; when the user disabled
        // animations, nothing runs and the list stays empty.
        try { enabled = new UISettings().AnimationsEnabled; }
        catch { enabled = true; }
        if (!enabled) return;

        var binder = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        // Rocks the hot binder between 10 and 14 degrees while lifting it from -14 to -26,
        // reversing every 2.5 s.
        AddAnimation(binder, hot, "(UIElement.RenderTransform).(CompositeTransform.Rotation)", 10, 14, 2.5);
        AddAnimation(binder, hot, "(UIElement.RenderTransform).(CompositeTransform.TranslateY)", -14, -26, 2.5);

        var float_ = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        AddAnimation(float_, _chipA, "(UIElement.RenderTransform).(TranslateTransform.Y)", 0, -8, 3.0);
        // The chips move in opposite phase: A rises from 0 to -8 while B settles from -8 to 0,
        // over 3 s each way.
        AddAnimation(float_, _chipB, "(UIElement.RenderTransform).(TranslateTransform.Y)", -8, 0, 3.0);

        binder.Begin();
        float_.Begin();
        _animations.Add(binder);
        _animations.Add(float_);
    }

    static void AddAnimation(Storyboard board, DependencyObject target, string property, double from, double to, double seconds)
    {
        var anim = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromSeconds(seconds)),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        // Only render-transform values are animated, which run as independent animations, so
        // dependent animation is left off.
        anim.EnableDependentAnimation = false;
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        board.Children.Add(anim);
    }
}

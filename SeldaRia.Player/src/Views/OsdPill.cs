/*
 * Provides three transient overlay cards for the player view: a feedback pill, a "saved" toast
 * with a link that reveals the file, and a resume prompt. Each card owns a one-shot dispatcher
 * timer created on the constructing thread. Each card's Stop method halts its own timer. OsdPill
 * and SavedToast restart their timer on every Show and collapse themselves when it fires.
 * ResumePill instead raises Dismiss when its timer fires and leaves hiding to its owner.
 */
using SeldaRia.Core.Util;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.UI;
using WUX = Microsoft.UI.Xaml;
using static SeldaRia.UI.Ui;

namespace SeldaRia.Player.Views;

/// <summary>Transient on-screen display pill used for seek/volume/mute/rate feedback.</summary>
internal sealed class OsdPill : Grid
{
    readonly FontIcon _icon;
    readonly TextBlock _text;
    readonly DispatcherQueueTimer _timer;

    public OsdPill()
    {
        _icon = Icon("\uE946", 14, Theme.Accent);
        _icon.VerticalAlignment = WUX.VerticalAlignment.Center;
        _text = Text("", 13.5, Ui.SemiBold, Theme.White);
        _text.VerticalAlignment = WUX.VerticalAlignment.Center;
        Children.Add(HStack(8, _icon, _text));
        Background = PW.Black(0.62);
        BorderBrush = PW.White(0.10);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(20);
        Padding = new Thickness(16, 8, 16, 9);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        // Pointer input passes through the pill to whatever lies beneath it.
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;

        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1.3);
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => Visibility = Visibility.Collapsed;
    }

    public void Show(string text, string? glyph)
    {
        _text.Text = text;
        // A null glyph hides the icon; the previous glyph stays set but is not shown.
        _icon.Visibility = glyph == null ? Visibility.Collapsed : Visibility.Visible;
        if (glyph != null) _icon.Glyph = glyph;
        Visibility = Visibility.Visible;
        // Stopping before starting resets the countdown, so rapid repeated calls keep the pill up.
        // Calls at 0 s and 1 s hide it at 2.3 s.
        _timer.Stop();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();
}

/// <summary>Non-blocking "item saved…" card with a "Show in folder" action.</summary>
internal sealed class SavedToast : Grid
{
    readonly TextBlock _text;
    readonly HyperlinkButton _reveal;
    readonly DispatcherQueueTimer _timer;

    public SavedToast()
    {
        _text = Text("", 13, Medium, Theme.Text);
        _text.VerticalAlignment = WUX.VerticalAlignment.Center;
        _reveal = new HyperlinkButton
        {
            Content = Text("Show in folder", 12.5, Ui.SemiBold, Theme.Accent),
            Padding = new Thickness(0),
            VerticalAlignment = WUX.VerticalAlignment.Center,
        };
        // _path is read at click time, so the link always opens the path from the most recent
        // Show.
        _reveal.Click += (_, _) => { if (_path != null) Shell.ShowInExplorer(_path); };
        var x = new Button
        {
            Content = Icon("\uE711", 10, Theme.Muted),
            Background = Theme.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
        };
        // Closing by hand leaves the timer running; when it fires later it only collapses the card
        // again.
        x.Click += (_, _) => Visibility = Visibility.Collapsed;
        var ok = Icon("\uE73E", 15, Theme.Good);
        ok.VerticalAlignment = WUX.VerticalAlignment.Center;
        Children.Add(HStack(10, ok, _text, _reveal, x));
        Background = Theme.Brush(Theme.SurfaceColor, 0.96);
        BorderBrush = Theme.Border;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(14, 8, 8, 8);
        HorizontalAlignment = HorizontalAlignment.Left;
        Visibility = Visibility.Collapsed;

        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(7);
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Set only by Show; when it is null, the reveal link is hidden.
    /// </summary>
    string? _path;

    public void Show(string text, string? path)
    {
        _text.Text = text;
        _path = path;
        _reveal.Visibility = path != null ? Visibility.Visible : Visibility.Collapsed;
        Visibility = Visibility.Visible;
        _timer.Stop();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();
}

/// <summary>"Resume from…" / "Start Over" pill, auto-dismisses.</summary>
internal sealed class ResumePill : Grid
{
    readonly Button _resume;
    readonly DispatcherQueueTimer _timer;

    public event Action? Resume, Dismiss;

    public ResumePill()
    {
        _resume = AccentButton("Resume", "\uE81C", true, (_, _) => Resume?.Invoke());
        var dismiss = GhostButton("Start Over", null, true, (_, _) => Dismiss?.Invoke());
        Children.Add(HStack(8, _resume, dismiss));
        Background = PW.Black(0.55);
        BorderBrush = PW.White(0.08);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(22);
        Padding = new Thickness(6);
        HorizontalAlignment = HorizontalAlignment.Left;
        Visibility = Visibility.Collapsed;

        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(12);
        _timer.IsRepeating = false;
        // Unlike the other cards, the timeout does not hide the pill; the owner must react to
        // Dismiss, for example by calling Set(null).
        _timer.Tick += (_, _) => Dismiss?.Invoke();
    }

    /// <summary>
    /// A null position hides the pill, and a value shows it with that position on the resume
    /// button.
    /// </summary>
    public void Set(double? at)
    {
        var show = at is not null;
        // The timeout starts only when the pill goes from hidden to shown. Repeated calls while
        // visible update the label but do not extend the 12 seconds.
        if (show && Visibility == Visibility.Collapsed) { _timer.Stop(); _timer.Start(); }
        if (at is double t)
            _resume.Content = Label("Resume from " + Format.Duration(t), "\uE81C", Theme.White, 12, Ui.SemiBold);
        Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Stop() => _timer.Stop();
}

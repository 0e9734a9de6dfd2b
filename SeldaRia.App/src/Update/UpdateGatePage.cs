/*
 * Shows a blocking page for a build that can no longer be used, offering only ways to update. The
 * constructor lays out an icon, title, message, a scrollable notes box and a state panel. Render
 * fills these from the shared updater's manifest, phase, progress and error. Render runs at
 * construction, again on load, and on every property change the updater raises while the page is
 * loaded. Loading also starts a check when no manifest is known yet.
 */
using System.ComponentModel;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

namespace SeldaRia.App.Update;

/// <summary>The gate: a build that may no longer be used offers the one way forward, taking the update. No dismissal.</summary>
public sealed class UpdateGatePage : UserControl
{
    /// <summary>
    /// The instance subscribed to on load and unsubscribed on unload; all text and buttons shown
    /// here come from its state.
    /// </summary>
    private readonly Updater _updater = Updater.Shared;
    private readonly TextBlock _message = Ui.Text("", 14, Ui.Regular, Theme.Muted, wrap: true);
    private readonly TextBlock _notesText = Ui.With(Ui.Text("", 13, Ui.Regular, Theme.Text, wrap: true), t => t.IsTextSelectionEnabled = true);
    private readonly Border _notes;
    private readonly StackPanel _state = Ui.VStack(12);

    public UpdateGatePage()
    {
        _message.TextAlignment = TextAlignment.Center;
        _message.HorizontalAlignment = HorizontalAlignment.Center;
        _message.MaxWidth = 460;
        _notes = new Border
        {
            Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new(1), CornerRadius = new(12), Padding = new(14),
            MaxWidth = 460, MaxHeight = 160, HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = new ScrollViewer { Content = _notesText, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        _state.HorizontalAlignment = HorizontalAlignment.Center;

        var content = Ui.VStack(18,
            new Image { Source = AppIcon.Small, Width = 84, Height = 66, HorizontalAlignment = HorizontalAlignment.Center },
            Ui.With(Ui.Title("Update SeldaRia to continue"), t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.TextAlignment = TextAlignment.Center; t.TextWrapping = TextWrapping.WrapWholeWords; }),
            _message,
            _notes,
            _state);
        content.MaxWidth = 520;
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        content.Padding = new(40);

        var backdrop = new RadialGradientBrush { Center = new(0.5, 0), GradientOrigin = new(0.5, 0), RadiusX = 0.6, RadiusY = 0.7 };
        backdrop.GradientStops.Add(new() { Color = Theme.Hex(0xFF5708, 0.18), Offset = 0 });
        backdrop.GradientStops.Add(new() { Color = Theme.Hex(0xFF5708, 0), Offset = 1 });
        var root = new Grid { Background = Theme.Bg };
        root.Children.Add(new Border { Background = backdrop, IsHitTestVisible = false });
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Subscribing on Loaded and removing the handler on Unloaded means the updater stops
        // re-rendering this page once it leaves the tree. Render runs again so changes made
        // between construction and load appear. The check is started without awaiting, and its
        // results arrive through OnChanged.
        Loaded += (_, _) =>
        {
            _updater.PropertyChanged += OnChanged;
            Render();
            if (_updater.Available == null) _updater.CheckAsync();
        };
        Unloaded += (_, _) => _updater.PropertyChanged -= OnChanged;
        // The first render happens before loading, so the page already has its message and buttons
        // when first shown.
        Render();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Render();

    private void Render()
    {
        var manifest = _updater.Available;
        _message.Text = manifest != null
            ? $"Version {manifest.Version} is ready. This version ({Updater.CurrentVersion}) can't be used anymore."
            : $"This version of SeldaRia ({Updater.CurrentVersion}) is out of date and can't be used anymore.";

        // Notes that are missing or only whitespace become empty, which hides the notes box.
        var notes = manifest?.Notes?.Trim();
        _notesText.Text = notes ?? "";
        Ui.SetVisible(_notes, !string.IsNullOrEmpty(notes));

        // The panel is rebuilt on each call, so repeated progress events replace the controls
        // instead of stacking them.
        _state.Children.Clear();
        switch (_updater.Phase)
        {
            case Updater.UpdatePhase.Downloading:
                // Progress is treated as a fraction scaled to a percentage, and at zero or below
                // the bar is indeterminate. For example, 0.427 gives a bar value of 42.7 and a
                // caption of 42%, because the int cast truncates.
                _state.Children.Add(new ProgressBar { Value = _updater.Progress * 100, Maximum = 100, Width = 300, IsIndeterminate = _updater.Progress <= 0 });
                _state.Children.Add(Ui.With(Ui.Caption($"Downloading… {(int)(_updater.Progress * 100)}%"), t => t.HorizontalAlignment = HorizontalAlignment.Center));
                break;
            case Updater.UpdatePhase.Installing:
                _state.Children.Add(Ui.HStack(8, Ui.Spinner(), Ui.Footnote("Installing — SeldaRia will reopen")));
                break;
            case Updater.UpdatePhase.Failed:
                _state.Children.Add(Ui.With(Ui.Text(_updater.Error ?? "The update failed.", 13, Ui.Regular, Theme.Danger, wrap: true), t => { t.TextAlignment = TextAlignment.Center; t.MaxWidth = 440; }));
                _state.Children.Add(Actions(retry: true));
                break;
            default:
                // The spinner shows only while a check runs and no manifest is known yet; once one
                // exists, the update button takes its place.
                if (_updater.Checking && manifest == null)
                    _state.Children.Add(Ui.With(Ui.HStack(8, Ui.Spinner(), Ui.Footnote("Looking for the new version…")), s => s.HorizontalAlignment = HorizontalAlignment.Center));
                _state.Children.Add(Actions(retry: false));
                break;
        }
    }

    /// <summary>
    /// The accent button needs an available manifest and reads "Try again" after a failure. The
    /// website button is added in every case, so a way forward stays even when no manifest was
    /// found.
    /// </summary>
    private UIElement Actions(bool retry) => Ui.With(Ui.HStack(12), s =>
    {
        s.HorizontalAlignment = HorizontalAlignment.Center;
        if (_updater.Available != null)
            s.Children.Add(Ui.AccentButton(retry ? "Try again" : "Update now", "\uE896", false, (_, _) => _updater.Install()));
        s.Children.Add(Ui.GhostButton("Download from the website", "\uE8A7", false, (_, _) => Updater.OpenDownloadPage()));
    });
}

/*
 * Builds a complete media player control in code and keeps it in step with a PlayerController. The
 * constructor stacks every layer in z-order, creates two one-shot timers and subscribes to the
 * controller's events. Those events, input handlers and window changes all end in Refresh or one
 * of its parts, which re-read controller and engine state and restyle the UI. Poke and AutoHide
 * share the hover, scrub and open-menu state that decides whether the bars fade out. OnLoaded
 * starts the controller once, and Shutdown runs at most once and tears everything down.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using SeldaRia.Core.Media;
using SeldaRia.Player.Engine;
using SeldaRia.Player.Rendering;
using SeldaRia.Player.Views;
using SeldaRia.UI;
using SeldaRia.Core.Util;
using SeldaRia.Core.Api;
using static System.Math;
using Log = SeldaRia.Core.Util.Log;

namespace SeldaRia.Player;

/// <summary>
/// A self-contained player control: video surface, overlays and transport bar.
/// It is a desktop media player, so drag, wheel and keyboard-shortcut
/// gestures exist too.
/// </summary>
public sealed class MediaPlayerView : UserControl
{
    /// <summary>
    /// Icon glyph strings passed to PW.IconButton, PW.SetGlyph and BigButton; BigButton also
    /// compares against GlyphPlay to choose its padding.
    /// </summary>
    private const string GlyphFloat = "\uE718";
    private const string GlyphInfo = "\uE946";
    private const string GlyphHelp = "\uE765";
    private const string GlyphPrevious = "\uE892";
    private const string GlyphBack10 = "\uEB9E";
    private const string GlyphPlay = "\uE768";
    private const string GlyphPause = "\uE769";
    private const string GlyphForward10 = "\uEB9D";
    private const string GlyphNext = "\uE893";
    private const string GlyphVolume = "\uE995";
    private const string GlyphSubtitles = "\uED1E";
    private const string GlyphAudio = "\uE8D6";
    private const string GlyphVideo = "\uE9E9";
    private const string GlyphCast = "\uEC15";
    private const string GlyphQueue = "\uE8FD";
    private const string GlyphMore = "\uE712";
    private const string GlyphMini = "\uEE49";
    private const string GlyphFullscreen = "\uE740";
    private const string GlyphFullscreenExit = "\uE73F";
    private const string GlyphRetry = "\uE72C";
    private const string GlyphError = "\uE7BA";

    /// <summary>
    /// Key codes cast from numbers so OnKey can use them as case labels; there, OemPlus acts only
    /// without Shift and OemQuestion only with it.
    /// </summary>
    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemQuestion = (VirtualKey)191;
    private const VirtualKey OemOpenBracket = (VirtualKey)219;
    private const VirtualKey OemCloseBracket = (VirtualKey)221;

    /// <summary>
    /// Every button, key and gesture delegates to this controller, and its Changed and
    /// EngineChanged events drive Refresh.
    /// </summary>
    private readonly PlayerController _c;
    private readonly VideoSurface _surface;
    /// <summary>
    /// Builds menu content on demand; the callbacks passed to it let menu items open menus, toggle
    /// modes and read window state back from this view.
    /// </summary>
    private readonly PlayerMenus _menus;
    /// <summary>
    /// Captured from the constructing thread; both timers and all deferred work (menu opening,
    /// unload checks) run on this queue.
    /// </summary>
    private readonly DispatcherQueue _queue;
    /// <summary>
    /// When set, Refresh hides the in-control title except in full screen or mini mode, and pushes
    /// the title to a PlayerWindow host instead.
    /// </summary>
    internal bool HostShowsTitle { get; set; }
    internal PlayerController Controller => _c;

    private readonly Grid _root, _videoHost, _poster, _gesture, _status, _topBar, _bar;
    private readonly Border _dropHint, _recBadge;
    private readonly Canvas _videoCanvas, _overlay;
    private readonly AudioOnlyView _audioView = new();
    private readonly TextBlock _title, _subline;
    private readonly FontIcon _floatingBadge;
    private readonly Button _infoButton, _helpButton, _prev, _back, _play, _fwd, _next,
        _mute, _abPill, _qualityPill, _speedPill, _mini, _full;
    private readonly OsdPill _osd;
    private readonly MediaInfoPanel _info;
    private readonly SavedToast _toast;
    private readonly ResumePill _resume;
    private readonly SeekBar _seek;
    private readonly SlimSlider _volume;
    private readonly TextBlock _volumeText;
    private readonly TextBlock _timeLeft;
    private readonly Button _timeRight;
    private readonly Flyout _helpFlyout;
    /// <summary>
    /// Maps each menu kind to its anchor button and flyout: Help plus the eight registered in the
    /// constructor loop. OpenMenu relies on the More entry being present as its fallback anchor.
    /// </summary>
    private readonly Dictionary<PlayerMenu, (Button Button, Flyout Flyout)> _menuButtons = [];
    private readonly DispatcherQueueTimer _hideTimer;
    private readonly DispatcherQueueTimer _clickTimer;
    /// <summary>
    /// _hoveringBar keeps the controls from hiding while the pointer is over the bar;
    /// _hoveringPlayer decides whether AutoHide may hide the cursor; _showRemaining switches the
    /// right-hand time label.
    /// </summary>
    private bool _hoveringBar, _hoveringPlayer, _showRemaining;
    /// <summary>
    /// Starts true so the controls are visible before the first Poke or AutoHide runs.
    /// </summary>
    private bool _controlsVisible = true;
    /// <summary>
    /// _openMenus counts flyouts between their opened and closed callbacks and can briefly exceed
    /// one when a new flyout opens before the old one reports closed; _openMenu is the kind opened
    /// most recently.
    /// </summary>
    private int _openMenus;
    private PlayerMenu? _openMenu;
    /// <summary>
    /// _started keeps _c.Start to a single call even if Loaded fires again; _shutdown makes
    /// Shutdown one-way and stops handlers from touching torn-down state.
    /// </summary>
    private bool _started, _shutdown;
    /// <summary>
    /// _cursorHidden mirrors the last Win32 request so ShowCursor calls stay balanced; _compact and
    /// _tiny are the bar width classes set by ApplyWidthClass.
    /// </summary>
    private bool _cursorHidden, _isMini, _compact, _tiny;
    /// <summary>
    /// Set while the left button is held on the gesture layer; holds the last point so each move
    /// applies only the delta since then.
    /// </summary>
    private Point? _dragLast;
    /// <summary>
    /// Found in OnLoaded by matching XamlRoot, unless AttachHost set it first.
    /// </summary>
    private AppWindowBase? _host;
    private SystemMedia? _smtc;
    private PlayerEngine? _engine;
    private PreviewThumbnailer? _thumbs;
    /// <summary>
    /// The cover URL currently shown in _poster, so Refresh rebuilds the poster image only when the
    /// item's cover changes.
    /// </summary>
    private string? _posterUrl;
    /// <summary>Plain Win32 cursor show/hide.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowCursor")]
    private static extern int Win32ShowCursor(bool show);

    /// <summary>
    /// The children added to _root are drawn in order: video, poster, audio view, gesture catcher,
    /// status, top bar, OSD, info panel, bottom stack, drop hint and finally the overlay canvas, so
    /// seek previews sit above everything. The queue and start index go to the controller
    /// unchanged.
    /// </summary>
    public MediaPlayerView(IReadOnlyList<MediaItem> queue, int startIndex = 0,
        PlayerOptions? options = null)
    {
        // Must run on a thread with a dispatcher queue; on any other thread this is null and
        // CreateTimer below throws.
        _queue = DispatcherQueue.GetForCurrentThread();
        _surface = new VideoSurface();
        _c = new PlayerController(queue, startIndex, options ?? new PlayerOptions(), _surface);
        // The trailing lambdas read _isMini, IsFloating and the host's full screen flag when
        // called, so menus always show the window state of the moment they are built.
        _menus = new PlayerMenus(_c,
            OpenMenu,
            RefreshMenu,
            PickSubtitleAsync,
            ToggleInfo,
            () => _ = JumpAsync(),
            ToggleMini,
            ToggleFullScreen,
            ToggleFloat,
            () => _isMini,
            () => IsFloating,
            () => _host?.IsFullScreen == true);

        // Tab-stop lets the control take focus, which PreviewKeyDown shortcuts need; Loaded, taps,
        // menu closes and the jump dialog all return focus here.
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        RequestedTheme = ElementTheme.Dark;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;

        _root = new Grid { Background = PW.Black() };
        // The whole player surface accepts drops; OnDragOver decides what is actually accepted.
        _root.AllowDrop = true;

        _videoCanvas = new Canvas();
        _videoCanvas.Children.Add(_surface.Panel);
        // Not hit-testable, so pointer input over the video falls through to the gesture layer
        // above.
        _videoHost = new Grid { IsHitTestVisible = false };
        _videoHost.Children.Add(_videoCanvas);
        _videoHost.SizeChanged += (_, _) => LayoutVideo();
        _root.Children.Add(_videoHost);

        // Stays collapsed until Refresh decides a cover should stand in for missing video.
        _poster = new Grid { IsHitTestVisible = false, Opacity = 0.4, Visibility = Visibility.Collapsed };
        _root.Children.Add(_poster);

        _root.Children.Add(_audioView);

        // A transparent brush, unlike no background, makes the empty grid receive pointer input.
        _gesture = new Grid { Background = Theme.Transparent };
        // A single tap only restarts the 240 ms click timer; if a double tap follows, it stops the
        // timer before play toggles, so a double click switches full screen without also pausing.
        _gesture.Tapped += (_, e) =>
        {
            Focus(FocusState.Pointer);
            _clickTimer.Stop();
            _clickTimer.Start();
            e.Handled = true;
        };
        _gesture.DoubleTapped += (_, e) =>
        {
            _clickTimer.Stop();
            ToggleFullScreen();
            e.Handled = true;
        };
        // Drag tracking begins only on a left-button press.
        _gesture.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(_gesture).Properties.IsLeftButtonPressed)
                _dragLast = e.GetCurrentPoint(_gesture).Position;
        };
        _gesture.PointerMoved += (_, e) =>
        {
            // Drag only steers the viewpoint of spherical video. Each pixel turns 0.25
            // degrees-units, negated: dragging 40 px right calls MoveViewpoint(-10, 0, 0).
            if (_dragLast is not { } last || _engine is not { IsSpherical: true }) return;
            var p = e.GetCurrentPoint(_gesture);
            // If the button was released where no PointerReleased arrived here, the drag ends on
            // the next move.
            if (!p.Properties.IsLeftButtonPressed) { _dragLast = null; return; }
            _engine.MoveViewpoint(-(p.Position.X - last.X) * 0.25, -(p.Position.Y - last.Y) * 0.25, 0);
            _dragLast = p.Position;
        };
        _gesture.PointerReleased += (_, _) => _dragLast = null;
        _root.Children.Add(_gesture);

        _status = new Grid { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        _root.Children.Add(_status);

        _title = Ui.Text("", 14, Ui.SemiBold, Theme.White);
        _subline = Ui.Text("", 11, Ui.Medium, PW.White(0.6));
        _floatingBadge = Ui.Icon(GlyphFloat, 11, Theme.Accent);
        _floatingBadge.VerticalAlignment = VerticalAlignment.Center;
        _floatingBadge.Visibility = Visibility.Collapsed;
        ToolTipService.SetToolTip(_floatingBadge, "Always on top");
        _infoButton = PW.IconButton(GlyphInfo, "Media info (I)", ToggleInfo, 30, 14);
        _helpButton = PW.IconButton(GlyphHelp, "Keyboard shortcuts (?)",
            () => OpenMenu(PlayerMenu.Help), 30, 14);
        // Menu content is built fresh on every opening; the opened and closed callbacks keep
        // _openMenus and _openMenu accurate.
        _helpFlyout = PW.MenuFlyout(() => _menus.Build(PlayerMenu.Help),
            PlayerMenus.Width(PlayerMenu.Help),
            () => MenuOpened(PlayerMenu.Help),
            MenuClosed);
        _helpFlyout.Placement = FlyoutPlacementMode.Bottom;
        _menuButtons[PlayerMenu.Help] = (_helpButton, _helpFlyout);
        var titles = Ui.VStack(2, [_title, _subline]);
        titles.VerticalAlignment = VerticalAlignment.Center;
        // Titles fill the row between an empty left side and the badge and buttons on the right.
        _topBar = Ui.Row([], titles, [_floatingBadge, _infoButton, _helpButton], 6);
        _topBar.VerticalAlignment = VerticalAlignment.Top;
        _topBar.Padding = new Thickness(16, 10, 10, 26);
        _topBar.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops = { new GradientStop { Color = Theme.Hex(0x000000, 0.7), Offset = 0 }, new GradientStop { Color = Theme.Hex(0x000000, 0), Offset = 1 } },
        };
        // Fades the top bar over 200 ms whenever ApplyControlsVisibility changes its opacity.
        _topBar.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(200) };
        _root.Children.Add(_topBar);

        // Top margin keeps OSD messages below the top bar.
        _osd = new OsdPill { Margin = new Thickness(0, 58, 0, 0) };
        _root.Children.Add(_osd);
        _info = new MediaInfoPanel(_c) { Margin = new Thickness(0, 54, 14, 130) };
        _info.CloseRequested += () => _info.SetOpen(false);
        _root.Children.Add(_info);
        _toast = new SavedToast();
        _resume = new ResumePill();
        // The resume pill's buttons go straight to the controller; Refresh feeds it the current
        // ResumeOffer.
        _resume.Resume += _c.AcceptResume;
        _resume.Dismiss += _c.DismissResume;

        _overlay = new Canvas { IsHitTestVisible = false };

        // The seek bar draws its preview into the overlay canvas; the lambda reads _thumbs when
        // called, so a thumbnailer swapped by OnEngineReplaced is picked up.
        _seek = new SeekBar(_overlay) { Thumbnailer = () => _thumbs };
        _seek.Seek += t => _c.Seek(t);
        // While scrubbing, the time labels follow the scrub position and Poke keeps the controls
        // from hiding mid-drag.
        _seek.Scrubbing += _ => { UpdateTimes(); Poke(); };

        _timeLeft = Ui.With(Ui.Text("0:00", 11.5, Ui.SemiBold, PW.White(0.9)), t =>
        {
            t.MinWidth = 44;
            t.TextAlignment = TextAlignment.Right;
            t.VerticalAlignment = VerticalAlignment.Center;
        });
        // A button so a click can toggle elapsed and remaining time; the resources keep its hover
        // and pressed backgrounds transparent.
        _timeRight = new Button
        {
            Content = Ui.With(Ui.Text("--:--", 11.5, Ui.SemiBold, PW.White(0.7)),
                t => t.MinWidth = 44),
            Background = Theme.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            IsTabStop = false,
            Resources = { ["ButtonBackgroundPointerOver"] = Theme.Transparent, ["ButtonBackgroundPressed"] = Theme.Transparent },
        };
        ToolTipService.SetToolTip(_timeRight, "Show elapsed / remaining");
        _timeRight.Click += (_, _) =>
        {
            _showRemaining = !_showRemaining;
            UpdateTimes();
        };
        var timeRow = Ui.Row([_timeLeft], _seek, [_timeRight], 10);

        _prev = PW.IconButton(GlyphPrevious, "Previous (P)", _c.Previous, 32, 13);
        _back = PW.IconButton(GlyphBack10, "Back 10 seconds (←)", () => _c.Skip(-10), 34, 15);
        _play = PW.IconButton(GlyphPlay, "Play/Pause (Space)", _c.TogglePlay, 40, 19);
        _fwd = PW.IconButton(GlyphForward10, "Forward 10 seconds (→)", () => _c.Skip(10), 34, 15);
        _next = PW.IconButton(GlyphNext, "Next (N)", _c.Next, 32, 13);
        _mute = PW.IconButton(GlyphVolume, "Mute (M)", _c.ToggleMute, 32, 14);
        // Range 0 to 1 in steps of 0.01. The slider passes false as SetVolume's second argument,
        // where the keyboard and wheel pass true.
        _volume = new SlimSlider(0, 1, _c.Settings.Volume, 0.01) { Width = 92, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        _volume.ValueChanged += v => _c.SetVolume(v, false);
        // Fixed width keeps the transport row from shifting as the percentage changes digit count.
        _volumeText = Ui.With(Ui.Text("100%", 10.5, Ui.SemiBold, PW.White(0.6)), t =>
        {
            t.Width = 34;
            t.VerticalAlignment = VerticalAlignment.Center;
        });
        var transport = Ui.HStack(2, [_prev, _back, _play, _fwd, _next, _mute, _volume, _volumeText]);
        transport.VerticalAlignment = VerticalAlignment.Center;
        _mute.Margin = new Thickness(6, 0, 0, 0);

        // Shown by UpdateControls only while the engine is recording; tapping it toggles
        // recording.
        _recBadge = new Border
        {
            Height = 24,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(12),
            Background = Theme.Brush(0xFF3B30, 0.22),
            BorderBrush = Theme.Brush(0xFF3B30, 0.6),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Child = Ui.HStack(5,
            [
                new Ellipse { Width = 7, Height = 7, Fill = Theme.Brush(0xFF3B30, 1), VerticalAlignment = VerticalAlignment.Center },
                Ui.With(Ui.Text("REC", 10.5, Ui.Bold, Theme.White), t => t.VerticalAlignment = VerticalAlignment.Center),
            ]),
        };
        ToolTipService.SetToolTip(_recBadge, "Recording — click to stop");
        _recBadge.Tapped += (_, e) =>
        {
            _c.ToggleRecording();
            e.Handled = true;
        };
        _abPill = PW.Pill("A–B", "A-B loop (B)", _c.ToggleAbLoop);
        _qualityPill = PW.Pill("Auto", "Quality", () => OpenMenu(PlayerMenu.Quality));
        _speedPill = PW.Pill("1×", "Playback speed", () => OpenMenu(PlayerMenu.Speed));
        var subtitlesButton = PW.IconButton(GlyphSubtitles, "Subtitles (V)",
            () => OpenMenu(PlayerMenu.Subtitles), 32, 14);
        var audioButton = PW.IconButton(GlyphAudio, "Audio",
            () => OpenMenu(PlayerMenu.Audio), 32, 14);
        var videoButton = PW.IconButton(GlyphVideo, "Video", () => OpenMenu(PlayerMenu.Video), 32, 14);
        var castButton = PW.IconButton(GlyphCast, "Cast to…", () => OpenMenu(PlayerMenu.Cast), 32, 14);
        var playlistButton = PW.IconButton(GlyphQueue, "Up next",
            () => OpenMenu(PlayerMenu.Playlist), 32, 14);
        var moreButton = PW.IconButton(GlyphMore, "More", () => OpenMenu(PlayerMenu.More), 32, 15);
        _mini = PW.IconButton(GlyphMini, "Mini player", ToggleMini, 32, 14);
        _full = PW.IconButton(GlyphFullscreen, "Full screen (F)",
            ToggleFullScreen, 32, 14);
        // Registers the remaining eight menus; each iteration's lambda captures its own kind, so
        // every flyout builds its own menu.
        foreach (var (kind, btn) in new (PlayerMenu, Button)[]
        {
            (PlayerMenu.Quality, _qualityPill), (PlayerMenu.Speed, _speedPill),
            (PlayerMenu.Subtitles, subtitlesButton), (PlayerMenu.Audio, audioButton),
            (PlayerMenu.Video, videoButton), (PlayerMenu.Cast, castButton),
            (PlayerMenu.Playlist, playlistButton), (PlayerMenu.More, moreButton),
        })
        {
            _menuButtons[kind] = (btn, PW.MenuFlyout(() => _menus.Build(kind),
                PlayerMenus.Width(kind),
                () => MenuOpened(kind),
                MenuClosed));
        }
        var actions = Ui.HStack(4, [_recBadge, _abPill, _qualityPill, _speedPill,
            subtitlesButton, audioButton, videoButton, castButton,
            playlistButton, moreButton, _mini, _full]);
        actions.VerticalAlignment = VerticalAlignment.Center;
        var secondRow = Ui.Row([transport], Ui.Spacer(), [actions], 8);

        // Capped at 1100 px wide and centered; its width drives the compact and tiny classes.
        _bar = new Grid
        {
            Background = PW.Black(0.62),
            BorderBrush = PW.White(0.09),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(14, 10, 10, 8),
            RowSpacing = 6,
            MaxWidth = 1100,
            Margin = new Thickness(14, 0, 14, 14),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _bar.Children.Add(timeRow);
        Grid.SetRow(secondRow, 1);
        _bar.Children.Add(secondRow);
        _bar.PointerEntered += (_, _) => _hoveringBar = true;
        // Leaving the bar restarts the hide countdown instead of hiding at once.
        _bar.PointerExited += (_, _) =>
        {
            _hoveringBar = false;
            Poke();
        };
        // Every bar resize reclassifies its width; UpdateControls runs only when a class actually
        // changes.
        _bar.SizeChanged += (_, _) => ApplyWidthClass();
        _bar.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(200) };

        // Toast and resume pill stack above the bar and stay visible when the bar fades.
        var bottom = Ui.VStack(10,
        [
            Ui.With(_toast, toast => toast.Margin = new Thickness(16, 0, 16, 0)),
            Ui.With(_resume, resume => resume.Margin = new Thickness(16, 0, 16, 0)),
            _bar,
        ]);
        bottom.VerticalAlignment = VerticalAlignment.Bottom;
        _root.Children.Add(bottom);

        // Shown by OnDragOver, hidden again on drag leave and drop.
        _dropHint = new Border
        {
            Margin = new Thickness(14),
            CornerRadius = new CornerRadius(18),
            BorderBrush = Theme.Accent,
            BorderThickness = new Thickness(2),
            Background = PW.Black(0.4),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = Ui.With(Ui.Label("Drop to load subtitles", GlyphSubtitles, Theme.White, 15,
                Ui.SemiBold), l =>
            {
                var label = (FrameworkElement)l;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;
            }),
        };
        _root.Children.Add(_dropHint);
        // Added last so seek previews draw above the drop hint and every other layer.
        _root.Children.Add(_overlay);

        Content = _root;

        // One-shot 2.5 s countdown; Poke restarts it, and on expiry AutoHide decides whether to
        // hide.
        _hideTimer = _queue.CreateTimer();
        _hideTimer.Interval = TimeSpan.FromSeconds(2.5);
        _hideTimer.IsRepeating = false;
        _hideTimer.Tick += (_, _) => AutoHide();

        _clickTimer = _queue.CreateTimer();
        _clickTimer.Interval = TimeSpan.FromMilliseconds(240);
        _clickTimer.IsRepeating = false;
        // A tap while a menu is open only closes the menus; otherwise it toggles play and shows
        // the controls.
        _clickTimer.Tick += (_, _) =>
        {
            if (_openMenus > 0) CloseMenus();
            else { _c.TogglePlay(); Poke(); }
        };

        _c.Changed += Refresh;
        _c.EngineReplaced += OnEngineReplaced;
        _c.EngineChanged += OnEngineChanged;
        // OSD and toast messages from the controller are passed through unchanged.
        _c.Osd += (text, glyph) => _osd.Show(text, glyph);
        _c.Toast += (text, path) => _toast.Show(text, path);

        // PreviewKeyDown sees keys before the focused child's KeyDown, so shortcuts work while a
        // transport button has focus.
        PreviewKeyDown += OnKey;
        _root.PointerMoved += (_, _) => { _hoveringPlayer = true; Poke(); };
        _root.PointerEntered += (_, _) => { _hoveringPlayer = true; Poke(); };
        // Leaving the player always brings the cursor back, even if AutoHide had hidden it.
        _root.PointerExited += (_, _) => { _hoveringPlayer = false; ShowCursor(true); };
        _root.PointerWheelChanged += OnWheel;

        _root.DragOver += OnDragOver;
        _root.DragLeave += (_, _) => _dropHint.Visibility = Visibility.Collapsed;
        _root.Drop += OnDrop;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Paints initial state before load; with no engine yet, most controls show their empty
        // forms.
        Refresh();
    }

    /// <summary>
    /// The host lookup and system media setup run once; _smtc doubles as the flag that
    /// AppWindow.Changed is already hooked, so reloading does not subscribe twice. Media Stop maps
    /// to Pause, and Next is ignored at the end of the queue.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_shutdown) return;
        // Keeps a host already given by AttachHost and otherwise takes the window whose content
        // shares this XamlRoot.
        _host ??= AppWindowBase.AllWindows.FirstOrDefault(w => w.Content?.XamlRoot == XamlRoot);
        if (_host != null && _smtc == null)
        {
            _host.AppWindow.Changed += OnAppWindowChanged;
            _smtc = new SystemMedia(_host.Hwnd)
            {
                Play = _c.Play,
                Pause = _c.Pause,
                Next = () => { if (_c.HasNext) _c.Next(); },
                Previous = _c.Previous,
                Stop = _c.Pause,
                SeekTo = t => _c.Seek(t),
            };
        }
        Focus(FocusState.Pointer);
        Poke();
        // Start runs only on the first load; later loads just refresh.
        if (!_started)
        {
            _started = true;
            _c.Start();
        }
        Refresh();
    }

    /// <summary>
    /// The check runs at low priority after the unload has settled, so a control removed and
    /// re-added in the same pass is loaded again and keeps running.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) =>
        _queue.TryEnqueue(DispatcherQueuePriority.Low, () => { if (!IsLoaded) Shutdown(); });

    internal void AttachHost(AppWindowBase host) => _host = host;

    /// <summary>Tear down timers, native renderers, discovery subscriptions and OS media integration.</summary>
    public void Shutdown()
    {
        if (_shutdown) return;
        _shutdown = true;
        try
        {
            CloseMenus();
            _hideTimer.Stop();
            _clickTimer.Stop();
            _osd.Stop();
            _toast.Stop();
            _resume.Stop();
            _info.Stop();
            _audioView.Stop();
            ShowCursor(true);
            _c.Changed -= Refresh;
            _c.EngineReplaced -= OnEngineReplaced;
            _c.EngineChanged -= OnEngineChanged;
            if (_thumbs != null) _thumbs.Generated -= _seek.ThumbnailsChanged;
            _c.Shutdown();
            _surface.Dispose();
            _smtc?.Dispose();
            _smtc = null;
            if (_host != null)
            {
                _host.AppWindow.Changed -= OnAppWindowChanged;
                if (_isMini) _host.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                if (IsFloating && _host.AppWindow.Presenter is OverlappedPresenter op)
                    op.IsAlwaysOnTop = false;
            }
            // Clears the keep-awake request with null, the same value Refresh passes when nothing
            // is playing.
            KeepAwake.Set(this, null);
        }
        catch (Exception ex) { Log.Error("player", "shutdown", ex); }
    }

    /// <summary>
    /// Moves the thumbnail subscription from the old thumbnailer to the new one; unsubscribing
    /// first keeps the old one from pushing into the seek bar. With no engine the surface is
    /// cleared so no stale frame remains.
    /// </summary>
    private void OnEngineReplaced()
    {
        if (_thumbs != null) _thumbs.Generated -= _seek.ThumbnailsChanged;
        _engine = _c.Engine;
        _thumbs = _c.Thumbnailer;
        if (_thumbs != null) _thumbs.Generated += _seek.ThumbnailsChanged;
        _seek.HidePreview();
        if (_engine == null) _surface.Clear();
        Refresh();
    }

    private void OnEngineChanged(EngineChange change)
    {
        // Position alone only needs the times and the OS media card updated;
        // repainting the overlays and the menu just for it wastes work.
        if (change == EngineChange.Position)
        {
            UpdateTimes();
            UpdateSystemMedia();
            return;
        }
        Refresh();
        // Transport changes such as play or pause bring the controls back into view.
        if (change.HasFlag(EngineChange.Transport)) Poke();
        // The open menu is rebuilt only for track, structure, audio or tools changes, and never
        // for the Help, Video or Speed menus.
        if (_openMenu is { } open && (change & (EngineChange.Tracks | EngineChange.Structure
            | EngineChange.Audio | EngineChange.Tools)) != 0
            && open != PlayerMenu.Help && open != PlayerMenu.Video && open != PlayerMenu.Speed)
            RefreshMenu();
    }

    /// <summary>
    /// Recomputes the whole visible state from the controller and engine; it runs on controller
    /// changes, engine changes, menu actions and window changes, and does nothing after shutdown.
    /// </summary>
    private void Refresh()
    {
        if (_shutdown) return;
        var e = _engine;
        _ = _c.Settings;
        var current = _c.Current;
        // Example: with ShowsTitle on and HostShowsTitle true, the title shows only in full screen
        // or mini mode; with HostShowsTitle false it always shows.
        var showsTitle = _c.Options.ShowsTitle && (!HostShowsTitle || _host?.IsFullScreen == true || _isMini);
        _title.Text = showsTitle ? _c.Title : "";
        _title.Visibility = showsTitle && _c.Title.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        var sub = "";
        // For a queue, the subline is the 1-based position plus modes: index 2 of 5 with shuffle
        // on and repeat off gives "3 of 5 · Shuffle". A single item instead shows the current
        // chapter name when there are at least two chapters and the index is in range.
        if (_c.Queue.Count > 1)
            sub = $"{_c.Index + 1} of {_c.Queue.Count}{(_c.Shuffle ? " · Shuffle" : "")}"
                + $"{(_c.Repeat != RepeatMode.Off ? " · " + PlayerText.Title(_c.Repeat) : "")}";
        else if (e?.CurrentChapter is { } c && e.Chapters.Count > 1 && c < e.Chapters.Count)
            sub = e.Chapters[c].Name;
        _subline.Text = sub;
        _subline.Visibility = sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _floatingBadge.Visibility = IsFloating ? Visibility.Visible : Visibility.Collapsed;
        PW.SetGlyph(_infoButton, GlyphInfo, _info.IsOpen);

        if (HostShowsTitle && _host is PlayerWindow pw && _c.Options.ShowsTitle && _c.Title.Length > 0)
            pw.WindowTitle = _c.Title;

        var hasVideo = e?.HasVideo == true;
        // Opacity rather than collapsing keeps the panel laid out, so its size is already correct
        // when video appears.
        _surface.Panel.Opacity = hasVideo ? 1 : 0;
        // Started and ready but without video: the audio view is shown and updated.
        var awaitingFirstFrame = e?.HasStarted == true && !hasVideo && _c.Phase == PlayerPhase.Ready;
        if (awaitingFirstFrame) _audioView.Update(_c, e!);
        _audioView.SetShown(awaitingFirstFrame);
        // The poster appears only when neither video nor the audio view is showing and the item
        // has a cover. A MIME type starting with "audio" selects the audio cover style; any other
        // or missing type selects the image style.
        var showPoster = !hasVideo && !awaitingFirstFrame && current?.CoverUrl != null;
        if (showPoster && current!.CoverUrl != _posterUrl)
        {
            _posterUrl = current.CoverUrl;
            _poster.Children.Clear();
            var kind = (current.Mime ?? "").StartsWith("audio")
                ? FileCategory.Audio : FileCategory.Image;
            _poster.Children.Add(new CoverImage(kind, current.CoverUrl, 0, Stretch.UniformToFill, 56));
        }
        _poster.Visibility = showPoster ? Visibility.Visible : Visibility.Collapsed;

        UpdateStatus();
        UpdateControls();
        UpdateTimes();
        LayoutVideo();
        _resume.Set(_c.ResumeOffer);
        UpdateSystemMedia();
        // While playing, passes whether there is video; otherwise null.
        KeepAwake.Set(this, e?.IsPlaying == true ? hasVideo : null);
    }

    /// <summary>
    /// Rebuilds the centered status from scratch each call. Resolving shows a spinner and title,
    /// Failed shows an error card, and otherwise the first match wins: big Play while awaiting
    /// play, Play again at an end that won't advance, or a buffering spinner. Without an engine
    /// those last three show nothing.
    /// </summary>
    private void UpdateStatus()
    {
        _status.Children.Clear();
        var e = _engine;

        switch (_c.Phase)
        {
            case PlayerPhase.Resolving:
            {
                var box = Ui.VStack(12,
                    [Ui.With(Ui.Spinner(36), r => { r.Foreground = Theme.White; r.HorizontalAlignment = HorizontalAlignment.Center; })]);
                if (_c.Current is { } item && _c.Options.ShowsTitle)
                    box.Children.Add(Ui.With(Ui.Text(item.Title, 13, Ui.Medium, PW.White(0.7)),
                        t =>
                        {
                            t.HorizontalAlignment = HorizontalAlignment.Center;
                            t.MaxWidth = 420;
                        }));
                // Not hit-testable, so taps on the spinner still reach the gesture layer below.
                box.IsHitTestVisible = false;
                _status.Children.Add(box);
                break;
            }
            case PlayerPhase.Failed:
            {
                var buttons = Ui.HStack(8,
                    [Ui.AccentButton("Try Again", GlyphRetry, true, (_, _) => _c.Retry())]);
                if (_c.HasNext)
                    buttons.Children.Add(Ui.GhostButton("Next", null, true,
                        (_, _) => _c.Next()));
                buttons.HorizontalAlignment = HorizontalAlignment.Center;
                var icon = Ui.Icon(GlyphError, 30, Theme.Danger);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                Border box = new()
                {
                    Background = PW.Black(0.6),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(24),
                    Child = Ui.VStack(14,
                    [
                        icon,
                        Ui.With(Ui.Text(_c.FailureMessage ?? "This file couldn't be played.", 14, Ui.Medium, Theme.White, wrap: true),
                            t => { t.TextAlignment = TextAlignment.Center; t.MaxWidth = 380; t.HorizontalAlignment = HorizontalAlignment.Center; }),
                        buttons,
                    ]),
                };
                _status.Children.Add(box);
                break;
            }
            default:
            {
                if (e == null) break;
                if (_c.AwaitingPlay)
                    _status.Children.Add(BigButton(GlyphPlay, 84, 30, "Play", _c.TogglePlay));
                else if (e.Ended && (!_c.HasNext || !_c.Options.AutoplayNext))
                    _status.Children.Add(BigButton(GlyphRetry, 72, 26, "Play again", _c.TogglePlay));
                else if (e.Buffering && !e.Failed && !e.Ended)
                    _status.Children.Add(Ui.With(Ui.Spinner(40),
                        r => { r.Foreground = Theme.White; r.IsHitTestVisible = false; }));
                break;
            }
        }
    }

    /// <summary>
    /// A circular accent button: corner radius is half the size. Only the play glyph gets 6 px of
    /// left padding, shifting it right in the circle. The tip is also its automation name.
    /// </summary>
    private static Button BigButton(string glyph, double size, double glyphSize, string tip,
        Action click)
    {
        var icon = Ui.Icon(glyph, glyphSize, Theme.White);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        Button b = new()
        {
            Content = icon,
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = Theme.Accent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(glyph == GlyphPlay ? 6 : 0, 0, 0, 0),
            Resources =
            {
                ["ButtonBackgroundPointerOver"] = Theme.Brush(0xFF6A24, 1),
                ["ButtonBackgroundPressed"] = Theme.Brush(0xE04A00, 1),
            },
        };
        ToolTipService.SetToolTip(b, tip);
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Applies visibility by queue size and width class, and highlights pills and buttons when
    /// their setting is non-default or their menu is open.
    /// </summary>
    private void UpdateControls()
    {
        var e = _engine;
        var s = _c.Settings;
        var multi = _c.Queue.Count > 1;
        Ui.SetVisible(_prev, multi);
        Ui.SetVisible(_next, multi);
        // At the end of the queue Next stays visible but disabled.
        _next.IsEnabled = _c.HasNext;
        Ui.SetVisible(_back, !_compact);
        Ui.SetVisible(_fwd, !_compact);
        PW.SetGlyph(_play, e?.IsPlaying == true ? GlyphPause : e?.Ended == true ? GlyphRetry : GlyphPlay);
        PW.SetTip(_play, e?.IsPlaying == true ? "Pause (Space)" : "Play (Space)");

        // Muted shows the slider and text at 0 while the glyph still gets the stored volume with
        // the muted flag. Example: volume 0.456 unmuted shows "46%".
        var shownVolume = s.Muted ? 0 : s.Volume;
        PW.SetGlyph(_mute, PlayerController.VolumeGlyph(s.Volume, s.Muted));
        _volume.Value = shownVolume;
        _volume.Width = _compact ? 64 : 92;
        _volumeText.Text = $"{(int)Round(shownVolume * 100)}%";
        Ui.SetVisible(_volumeText, !_compact);

        Ui.SetVisible(_recBadge, e?.Recording == true);
        // The pill shows only once point A is set and reads "A–" until B is set.
        Ui.SetVisible(_abPill, e?.AbLoop.A != null);
        if (e != null) PW.SetPill(_abPill, e.AbLoop.B == null ? "A–" : "A–B", true);
        Ui.SetVisible(_qualityPill, _c.Qualities.Count > 0);
        // A null SelectedQuality fails the pattern, so Auto is not highlighted; 720 or more is.
        PW.SetPill(_qualityPill, _c.QualityTitle, _c.SelectedQuality is >= 720
            || _openMenu == PlayerMenu.Quality);
        Ui.SetVisible(_speedPill, !_tiny);
        PW.SetPill(_speedPill, PlayerController.RateText(s.Rate), s.Rate != 1 || _openMenu == PlayerMenu.Speed);

        foreach (var (kind, (btn, _)) in _menuButtons)
        {
            switch (kind)
            {
                case PlayerMenu.Subtitles:
                    PW.SetGlyph(btn, GlyphSubtitles,
                        e?.TextTracks.Any(t => t.Selected) == true || _openMenu == kind);
                    break;
                case PlayerMenu.Video:
                    Ui.SetVisible(btn, e?.HasVideo == true && !_tiny);
                    PW.SetGlyph(btn, GlyphVideo, _openMenu == kind);
                    break;
                case PlayerMenu.Cast:
                    Ui.SetVisible(btn, !_compact || e?.RendererName != null);
                    PW.SetGlyph(btn, GlyphCast, e?.RendererName != null || _openMenu == kind);
                    break;
                case PlayerMenu.Playlist:
                    Ui.SetVisible(btn, multi && !_tiny);
                    PW.SetGlyph(btn, GlyphQueue, _openMenu == kind);
                    break;
                case PlayerMenu.Audio:
                    PW.SetGlyph(btn, GlyphAudio, _openMenu == kind);
                    break;
                case PlayerMenu.More:
                    PW.SetGlyph(btn, GlyphMore, _openMenu == kind);
                    break;
                case PlayerMenu.Help:
                    PW.SetGlyph(btn, GlyphHelp, _openMenu == kind);
                    break;
            }
            // Without an engine every menu button is disabled except Speed, Playlist and Help.
            btn.IsEnabled = e != null || kind is PlayerMenu.Speed or PlayerMenu.Playlist
                or PlayerMenu.Help;
        }
        // In compact width the mini button hides, unless mini mode is active, so the way out stays
        // reachable.
        Ui.SetVisible(_mini, !_compact || _isMini);
        PW.SetGlyph(_mini, GlyphMini, _isMini);
        PW.SetTip(_mini, _isMini ? "Exit mini player" : "Mini player");
        var full = _host?.IsFullScreen == true;
        PW.SetGlyph(_full, full ? GlyphFullscreenExit : GlyphFullscreen);
        PW.SetTip(_full, full ? "Exit full screen (Esc)" : "Full screen (F)");
        // The seek bar ignores pointer input unless the engine can seek.
        _seek.IsHitTestVisible = e?.CanSeek == true;
    }

    /// <summary>
    /// The left label shows the scrub position while dragging, else the engine position, else 0.
    /// The right label is "--:--" with no duration; in remaining mode duration 300 at t 95 shows
    /// "−" plus Format.Duration(205), and Max keeps it at zero past the end.
    /// </summary>
    private void UpdateTimes()
    {
        var e = _engine;
        var t = _seek.ScrubPosition ?? e?.Position ?? 0;
        _timeLeft.Text = Format.Duration(t);
        var d = e?.Duration;
        var right = d == null ? "--:--"
            : (_showRemaining ? "−" + Format.Duration(Max(0, d.Value - t)) : Format.Duration(d.Value));
        if (_timeRight.Content is TextBlock tb) tb.Text = right;
        if (e != null)
            _seek.SetState(e.Position, e.Duration, e.AbLoop,
                e.Chapters, e.CanSeek, e.HasVideo, e.SelectedVideo);
        else _seek.SetState(0, null, (null, null), [], false, false, null);
    }

    /// <summary>
    /// Runs on every position tick, so it returns immediately when no system media integration
    /// exists.
    /// </summary>
    private void UpdateSystemMedia()
    {
        if (_smtc == null) return;
        var e = _engine;
        var title = _c.Options.ShowsTitle ? _c.Title : "SeldaRia";
        // Without a title the system media card falls back to "SeldaRia". Before an engine exists,
        // whether the item counts as video is guessed from its MIME type.
        _smtc.Update(string.IsNullOrEmpty(title) ? "SeldaRia" : title,
            e?.HasVideo ?? !(_c.Current?.Mime ?? "").StartsWith("audio"),
            e?.IsPlaying == true, e != null, _c.HasNext, _c.Queue.Count > 1,
            e?.Position ?? 0, e?.Duration);
    }

    /// <summary>
    /// For 90 or 270 degrees the panel swaps its width and height, so after rotating about its
    /// center it covers the host. Example: a 1600×900 host at 90 gives a 900×1600 panel placed at
    /// left 350, top −350. The clip cuts off the unrotated parts outside the host.
    /// </summary>
    private void LayoutVideo()
    {
        var w = _videoHost.ActualWidth;
        var h = _videoHost.ActualHeight;
        // Returns before the first layout, when the host has no size.
        if (w <= 0 || h <= 0) return;
        var rotation = _c.Settings.Rotation;
        var flip = _c.Settings.Flip;
        var swap = rotation % 180 != 0;
        var contentW = swap ? h : w;
        var contentH = swap ? w : h;
        var panel = _surface.Panel;
        // Sizes are assigned only when they differ, so an unchanged layout adds no work.
        if (panel.Width != contentW) panel.Width = contentW;
        if (panel.Height != contentH) panel.Height = contentH;
        Canvas.SetLeft(panel, (w - contentW) / 2);
        Canvas.SetTop(panel, (h - contentH) / 2);
        panel.RenderTransformOrigin = new Point(0.5, 0.5);
        // The identity case uses no transform; flip mirrors horizontally with a negative X scale.
        panel.RenderTransform = rotation == 0 && !flip ? null
            : new Microsoft.UI.Xaml.Media.CompositeTransform
            {
                Rotation = rotation,
                ScaleX = flip ? -1 : 1,
            };
        _videoHost.Clip = new RectangleGeometry { Rect = new Rect(0, 0, w, h) };
    }

    /// <summary>
    /// Bars under 700 px are compact and under 520 px also tiny. Example: 600 px is compact but not
    /// tiny. Controls are restyled only when a class changes.
    /// </summary>
    private void ApplyWidthClass()
    {
        var w = _bar.ActualWidth;
        var compact = w < 700;
        var tiny = w < 520;
        if (compact == _compact && tiny == _tiny) return;
        _compact = compact;
        _tiny = tiny;
        UpdateControls();
    }

    /// <summary>
    /// Any condition keeps the bars visible; in particular nothing hides while paused or without an
    /// engine.
    /// </summary>
    private bool ShouldShowControls => _controlsVisible || _seek.ScrubPosition != null
        || _openMenus > 0 || _hoveringBar || _engine?.IsPlaying != true;

    /// <summary>
    /// Called for every input: shows the controls and cursor, then restarts the 2.5 s countdown
    /// from zero.
    /// </summary>
    private void Poke()
    {
        if (_shutdown) return;
        _controlsVisible = true;
        ShowCursor(true);
        ApplyControlsVisibility();
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    /// <summary>
    /// Checks the same conditions as ShouldShowControls apart from _controlsVisible; if one holds,
    /// the timer just lapses until the next Poke. The cursor is hidden only while the pointer is
    /// over the player.
    /// </summary>
    private void AutoHide()
    {
        if (_seek.ScrubPosition != null || _openMenus > 0 || _hoveringBar || _engine?.IsPlaying != true)
            return;
        _controlsVisible = false;
        _seek.HidePreview();
        ApplyControlsVisibility();
        if (_hoveringPlayer) ShowCursor(false);
    }

    private void ApplyControlsVisibility()
    {
        var show = ShouldShowControls;
        _bar.Opacity = show ? 1 : 0;
        _bar.IsHitTestVisible = show;
        // The top bar follows the controls unless mini mode has neither a visible title nor a
        // multi-item queue. Hidden bars stop hit-testing so taps reach the gesture layer.
        var topShow = show && (_title.Visibility == Visibility.Visible || _c.Queue.Count > 1 || !_isMini);
        _topBar.Opacity = topShow ? 1 : 0;
        _topBar.IsHitTestVisible = topShow;
    }

    /// <summary>
    /// Win32 ShowCursor adjusts a display counter; the guard sends only real changes, so each hide
    /// is matched by one show. Failures are ignored.
    /// </summary>
    private void ShowCursor(bool show)
    {
        if (show == !_cursorHidden) return;
        _cursorHidden = !show;
        try { Win32ShowCursor(show); } catch { }
    }

    // One menu open at a time: opening a menu closes any other, and opening
    // the one that was already open just closes it.
    private void OpenMenu(PlayerMenu? which)
    {
        var before = _openMenu;
        CloseMenus();
        if (which is not { } item || item == before) return;
        if (!_menuButtons.TryGetValue(item, out var entry)) return;
        var anchor = entry.Button;
        // A hidden button has no size to anchor to; fall back to the More button.
        if (anchor.Visibility != Visibility.Visible || anchor.ActualWidth <= 0)
            anchor = _menuButtons[PlayerMenu.More].Button;
        // ShowAt runs in a later dispatcher pass, after the Hide calls above; the shutdown check
        // covers teardown in between.
        _queue.TryEnqueue(() =>
        {
            if (_shutdown) return;
            try { entry.Flyout.ShowAt(anchor); }
            catch (Exception ex) { Log.Warn("player", "menu: " + ex.Message); }
        });
    }

    /// <summary>
    /// Hides only open flyouts; their closed callbacks update the counters.
    /// </summary>
    private void CloseMenus()
    {
        foreach (var (_, (_, flyout)) in _menuButtons)
            if (flyout.IsOpen) flyout.Hide();
    }

    /// <summary>
    /// Poke keeps the controls up while the menu is open, and UpdateControls highlights its button.
    /// </summary>
    private void MenuOpened(PlayerMenu kind)
    {
        _openMenus++;
        if (_openMenu == PlayerMenu.Cast)
            RendererDiscovery.Shared.Changed -= RefreshMenu;
        _openMenu = kind;
        // The cast menu listens for renderer discovery only while it is open. MenuClosed unhooks
        // it, or the next menu to open does so if it opens before the cast menu reports Closed.
        if (kind == PlayerMenu.Cast)
            RendererDiscovery.Shared.Changed += RefreshMenu;
        Poke();
        UpdateControls();
    }

    private void MenuClosed()
    {
        // Clamped so a stray close cannot make the count negative.
        _openMenus = Max(0, _openMenus - 1);
        if (_openMenu == PlayerMenu.Cast)
            RendererDiscovery.Shared.Changed -= RefreshMenu;
        // If menu B opened before menu A reported closed, the count is still one here and
        // _openMenu stays B.
        if (_openMenus == 0) _openMenu = null;
        if (_shutdown) return;
        // Focus returns to the view so keyboard shortcuts work again after the flyout.
        Focus(FocusState.Pointer);
        Poke();
        UpdateControls();
    }

    /// <summary>
    /// Rebuilds the content of the open flyout in place and restyles the buttons.
    /// </summary>
    private void RefreshMenu()
    {
        if (_openMenu is { } kind && _menuButtons.TryGetValue(kind, out var entry))
            PW.Refresh(entry.Flyout, () => _menus.Build(kind));
        UpdateControls();
    }

    /// <summary>Lets the user pick a subtitle file.</summary>
    private async Task<string?> PickSubtitleAsync()
    {
        if (_host == null) return null;
        try { return await Pickers.OpenFileAsync(_host, SubtitleExtensions); }
        catch (Exception ex) { Log.Warn("player", "subtitle picker: " + ex.Message); return null; }
    }

    /// <summary>
    /// The prompt starts at the current position and its validator returns null for text ParseTime
    /// accepts, or a message otherwise. Accepted text goes to Jump unchanged; an unknown length
    /// shows as zero.
    /// </summary>
    private async Task JumpAsync()
    {
        if (XamlRoot == null || _engine is not { } e) return;
        var target = await Dialogs.PromptAsync(XamlRoot, "Jump to time",
            "1:23:45, 12:34 or 95", Format.Duration(e.Position), "Go", false,
            t => PlayerController.ParseTime(t) != null
                ? null : "Enter a time like 1:05 or 1h5m.",
            "Length " + Format.Duration(e.Duration ?? 0));
        if (target != null) _c.Jump(target);
        Focus(FocusState.Pointer);
    }

    /// <summary>
    /// Refresh updates the info button's highlighted glyph.
    /// </summary>
    private void ToggleInfo()
    {
        _info.SetOpen(!_info.IsOpen);
        Refresh();
    }

    /// <summary>Whether the host window is pinned always-on-top.</summary>
    private bool IsFloating => _host?.AppWindow.Presenter is OverlappedPresenter { IsAlwaysOnTop: true };

    /// <summary>
    /// Leaves mini mode first, so full screen is never entered while _isMini is set.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (_host == null) return;
        if (_isMini) ToggleMini();
        _host.SetFullScreen(!_host.IsFullScreen);
        Refresh();
    }

    private void ExitFullScreen()
    {
        if (_host?.IsFullScreen == true) ToggleFullScreen();
    }

    /// <summary>
    /// Always-on-top works only with the overlapped presenter; in other presenters this does
    /// nothing.
    /// </summary>
    private void ToggleFloat()
    {
        if (_host?.AppWindow.Presenter is not OverlappedPresenter p) return;
        p.IsAlwaysOnTop = !p.IsAlwaysOnTop;
        _c.Flash(p.IsAlwaysOnTop ? "Always on top" : "Normal window", GlyphFloat);
        Refresh();
    }

    /// <summary>Switches the host window between its normal presenter and the
    /// compact overlay used as the mini player.</summary>
    private void ToggleMini()
    {
        if (_host == null) return;
        try
        {
            if (_isMini)
            {
                _host.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                _isMini = false;
            }
            else
            {
                if (_host.IsFullScreen) _host.SetFullScreen(false);
                _host.AppWindow.SetPresenter(AppWindowPresenterKind.CompactOverlay);
                // Read back from the window, so a presenter switch that did not take leaves
                // _isMini false.
                _isMini = _host.AppWindow.Presenter.Kind == AppWindowPresenterKind.CompactOverlay;
                if (_isMini) _c.Flash("Mini player", GlyphMini);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("player", "compact overlay: " + ex.Message);
            // On failure mini mode counts as off.
            _isMini = false;
        }
        Refresh();
    }

    /// <summary>Picks up presenter changes made outside ToggleMini/
    /// ToggleFullScreen so _isMini stays in sync.</summary>
    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidPresenterChange) return;
        _isMini = sender.Presenter.Kind == AppWindowPresenterKind.CompactOverlay;
        if (sender.Presenter.Kind != AppWindowPresenterKind.FullScreen
            && _host != null
            && !_isMini)
            _host.SetTitleBarVisible(true);
        Refresh();
    }

    /// <summary>
    /// Reads the live key state at the moment of the event.
    /// </summary>
    private static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>
    /// Keys typed into text boxes, password boxes and combo boxes are left alone. Shift wins over
    /// Ctrl on the arrows: Shift+Ctrl+Left skips −3 s, Ctrl+Left −60 s, Left alone −10 s. Volume
    /// steps are 0.05, delays 0.05 s. Any handled key also calls Poke.
    /// </summary>
    private void OnKey(object sender, KeyRoutedEventArgs args)
    {
        if (_shutdown) return;
        if (args.OriginalSource is TextBox or PasswordBox or ComboBox) return;
        var shift = Down(VirtualKey.Shift);
        var ctrl = Down(VirtualKey.Control);
        var e = _engine;
        var handled = true;
        switch (args.Key)
        {
            case VirtualKey.Space: _c.TogglePlay(); break;
            case VirtualKey.Left: _c.Skip(shift ? -3 : ctrl ? -60 : -10); break;
            case VirtualKey.Right: _c.Skip(shift ? 3 : ctrl ? 60 : 10); break;
            case VirtualKey.Up: _c.SetVolume(_c.Settings.Volume + 0.05, true); break;
            case VirtualKey.Down: _c.SetVolume(_c.Settings.Volume - 0.05, true); break;
            // Escape closes the info panel first, then full screen, then mini mode; otherwise it
            // stays unhandled and routes on.
            case VirtualKey.Escape:
                if (_info.IsOpen) ToggleInfo();
                else if (_host?.IsFullScreen == true) ExitFullScreen();
                else if (_isMini) ToggleMini();
                else handled = false;
                break;
            case VirtualKey.F: case VirtualKey.F11: ToggleFullScreen(); break;
            // Ctrl+J opens the jump dialog; plain J and K lower and raise audio delay, G and H
            // subtitle delay.
            case VirtualKey.J: if (ctrl) _ = JumpAsync(); else _c.SetAudioDelay((e?.AudioDelay ?? 0) - .05); break;
            case VirtualKey.M: _c.ToggleMute(); break;
            case OemOpenBracket: _c.SpeedStep(-1); break;
            case OemCloseBracket: _c.SpeedStep(1); break;
            case OemPlus when !shift: _c.SetSpeed(1); break;
            case OemQuestion when shift: OpenMenu(PlayerMenu.Help); break; // "?"
            // Without Shift E steps forward one frame, with Shift backward.
            case VirtualKey.E: _c.StepFrame(!shift); break;
            case VirtualKey.S: _c.Snapshot(); break;
            case VirtualKey.R: _c.ToggleRecording(); break;
            case VirtualKey.V: _c.CycleTrack(TrackKind.Text); break;
            case VirtualKey.A: _c.CycleTrack(TrackKind.Audio); break;
            case VirtualKey.B: _c.ToggleAbLoop(); break;
            case VirtualKey.G: _c.SetSubtitleDelay((e?.SubtitleDelay ?? 0) - .05); break;
            case VirtualKey.H: _c.SetSubtitleDelay((e?.SubtitleDelay ?? 0) + .05); break;
            case VirtualKey.K: _c.SetAudioDelay((e?.AudioDelay ?? 0) + .05); break;
            case VirtualKey.L: _c.CycleRepeat(); break;
            case VirtualKey.N: if (_c.HasNext) _c.Next(); break;
            case VirtualKey.P: _c.Previous(); break;
            case VirtualKey.I: ToggleInfo(); break;
            case VirtualKey.T: ToggleFloat(); break;
            default: handled = false; break;
        }
        if (handled) { args.Handled = true; Poke(); }
    }

    /// <summary>
    /// Ignored while a menu is open or without an engine. One notch is a delta of 120, so a delta
    /// of 30 counts as 0.25. The horizontal wheel, or the vertical wheel with Shift, seeks 5 s per
    /// notch; otherwise volume moves 0.05 per notch.
    /// </summary>
    private void OnWheel(object sender, PointerRoutedEventArgs args)
    {
        if (_openMenus > 0 || _engine == null) return;
        var p = args.GetCurrentPoint(_root).Properties;
        var notches = p.MouseWheelDelta / 120.0;
        if (notches == 0) return;
        if (p.IsHorizontalMouseWheel || Down(VirtualKey.Shift))
        {
            if (!_engine.CanSeek) return;
            // The vertical wheel is inverted for seeking: a Shift delta of −240 gives −2 notches
            // and seeks +10 s.
            var step = (p.IsHorizontalMouseWheel ? notches : -notches) * 5;
            _engine.Seek(_engine.Position + step);
            _c.Flash(Format.Duration(_engine.Position) + " / " + Format.Duration(_engine.Duration ?? 0),
                step > 0 ? GlyphForward10 : GlyphBack10);
        }
        else _c.SetVolume(_c.Settings.Volume + notches * 0.05, true);
        args.Handled = true;
        Poke();
    }

    // ----- drag & drop -----

    /// <summary>Subtitle file extensions accepted by drop and by the file picker.</summary>
    private static readonly HashSet<string> SubtitleExtensions =
        ["srt", "vtt", "ass", "ssa", "sub", "idx", "smi", "sami", "ttml", "usf",
         "txt", "mpl2", "jss", "dks", "pjs", "rt", "aqt"];

    /// <summary>
    /// Accepts a copy only for file drops while an engine exists; otherwise nothing is accepted and
    /// no hint shows.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs args)
    {
        if (!args.DataView.Contains(StandardDataFormats.StorageItems) || _engine == null) return;
        args.AcceptedOperation = DataPackageOperation.Copy;
        args.DragUIOverride.Caption = "Load subtitles";
        _dropHint.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The deferral holds the drop open until the async read of the items finishes and is always
    /// completed in finally. Every dropped file with a listed extension and a file system path is
    /// added, so a multi-file drop can add several subtitles.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs args)
    {
        _dropHint.Visibility = Visibility.Collapsed;
        if (!args.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var deferral = args.GetDeferral();
        try
        {
            foreach (var file in (await args.DataView.GetStorageItemsAsync()).OfType<Windows.Storage.StorageFile>())
                if (SubtitleExtensions.Contains(Format.Extension(file.Name))
                    && !string.IsNullOrEmpty(file.Path))
                    _c.AddSubtitleFile(file.Path);
        }
        catch (Exception ex) { Log.Warn("player", "drop: " + ex.Message); }
        finally { deferral.Complete(); }
    }
}

/*
 * Wires one sync engine into the app and gives developers a live view of it. SyncService creates a
 * single SyncEngine and subscribes to the app model, network, process exit and the main window. It
 * keeps a FileSystemWatcher on the engine's ActiveRoot that forwards changed paths to the engine,
 * and shows a tray icon only while the engine is on. Every engine change runs OnEngineChanged,
 * which re-points the watcher, updates the tray and raises Changed. SyncHarness opens one window
 * that starts the service, shows engine state and the trace log, refreshes on Changed and once a
 * second, and calls into the service from buttons. Stop detaches everything but keeps the engine
 * instance, so a later Start reattaches the same one.
 */
using System.IO;
using System.Net.NetworkInformation;
using SeldaRia.Core.Sync;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.App.Sync;

/// <summary>
/// Live view of the sync engine while developing: status, pair, queue contents and the raw
/// log.
/// </summary>
public static class SyncHarness
{
    /// <summary>
    /// Set only after the window is fully built and cleared by its Closed handler, so while a
    /// harness is open a second Open just focuses it.
    /// </summary>
    private static AppWindowBase? _window;

    /// <summary>Open (or focus) the harness window.</summary>
    public static void Open()
    {
        if (_window is not null) { _window.BringToFront(); return; }
        // Called on every open; when the service is already started this only tries to hook the
        // main window.
        SyncService.Start();
        var window = new AppWindowBase("Sync harness", 1180, 800, true);
        var state = new InfoRows();
        var log = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = Theme.MonoFont, FontSize = 11.5, MinHeight = 320
        };
        // TextWrapping is NoWrap, so the log needs scrolling in both directions.
        ScrollViewer.SetHorizontalScrollBarVisibility(log, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(log, ScrollBarVisibility.Auto);

        // Buttons.
        var actions = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemHeight = 38, ItemWidth = 150 };
        // Wraps each action so an exception becomes an error toast in this window instead of
        // escaping the click handler.
        Button Btn(string label, Action action)
            => Ui.GhostButton(label, null, true,
                (_, _) => { try { action(); } catch (Exception e) { window.Toasts.Error(e); } });
        // Engine actions go through Engine?., so clicking them while there is no engine does
        // nothing.
        foreach (var button in new[]
        {
            Btn("Sync now", SyncService.SyncNow),
            Btn("Check (no retry)", () => SyncService.Engine?.RequestSync("harness")),
            Btn("Pause / Resume", SyncService.TogglePause),
            Btn("Confirm plan", () => SyncService.Engine?.ConfirmPlan()),
            Btn("Stop engine", () => SyncService.Engine?.Stop()),
            Btn("Restart service", () => { SyncService.Stop(); SyncService.Start(); }),
            Btn("Open sync folder", SyncService.OpenLocalFolder),
            Btn("Open state folder", () => Shell.OpenFile(AppPaths.Sub("Sync"))),
            Btn("Clear activity", () => SyncService.Engine?.ClearActivity()),
            Btn("Reset everything", () => SyncService.Engine?.ResetAll()),
        }) actions.Children.Add(button);

        var engineView = Ui.VStack(12,
            Ui.SectionLabel("Engine"),
            Ui.Panel(state),
            Ui.SectionLabel("Actions"),
            actions,
            Ui.SectionLabel("Log (newest first)"),
            log);

        // Rebuilds every row from scratch on each call. When there is no engine it shows a single
        // "not started" row and leaves the log untouched.
        void Refresh()
        {
            var engine = SyncService.Engine;
            state.Clear();
            if (engine is null) { state.Add("Engine", "not started"); return; }
            state.Add("Status", $"{engine.Status.Kind} · {engine.Status.Label}")
                .Add("On / keeps running", $"{engine.IsOn} / {SyncService.KeepsRunning}")
                .Add("Enabled · paused", $"{engine.Config.Enabled} · {engine.Config.Paused}")
                .Add("Account (engine · config)", $"{engine.Account ?? "signed out"} · {engine.Config.UserId ?? "-"}")
                .Add("Local folder", engine.Pair?.LocalPath is { Length: > 0 } p ? p : "-")
                .Add("SeldaRia folder", engine.Pair?.RemoteFolderId is { Length: > 0 } ?
                    $"{engine.Pair.RemoteFolderName} ({engine.Pair.RemoteFolderId})" : "-")
                .Add("Mode", engine.Pair is null ? "-"
                    : SyncModes.Title(engine.Pair.Mode) + (engine.Pair.MirrorDeletions ? " + mirror deletions" : ""))
                .Add("Ignore", engine.Pair is null || engine.Pair.IgnorePatterns.Count == 0
                    ? "-" : string.Join(", ", engine.Pair.IgnorePatterns))
                .Add("First sync done", (engine.Pair?.InitialSyncDone ?? false).ToString())
                .Add("Watching", engine.ActiveRoot ?? "-")
                .Add("Records · blocked · skipped", $"{engine.RecordCount} · {engine.Blocked.Count} · {engine.Skipped.Count}")
                .Add("Pending upload sessions", engine.PendingUploadCount.ToString())
                .Add("Passes · pending", $"{engine.PassCount} · {engine.IsPassPending}")
                .Add("Last pass", $"{engine.LastPassWork} steps, {engine.LastPassErrors} errors" +
                    (engine.LastPassDeferred ? ", deferred" : ""))
                .Add("Last sync", engine.LastSync is { } last ? Format.FullDate(last) : "never")
                .Add("Local preview", engine.LocalPreview is { } pre ? $"{Format.Plural(pre.Item1, "file")}, {Format.Size(pre.Item2)}" : "-")
                .Add("Device name", engine.Options.DeviceName);
            // The progress row exists only while the status carries progress.
            if (engine.Status.Progress is { } progress)
                state.Add("Progress", $"{progress.Done}/{progress.Total} · {Format.Size(progress.BytesDone)}/" +
                    $"{Format.Size(progress.BytesTotal)} · {string.Join(", ", progress.Current)}");
            // Trace lines are reversed so the newest comes first, as the section label says.
            var lines = engine.TraceLines.Reverse();
            var text = string.Join("\n", lines);
            // Compared first so an unchanged log is not reassigned on every timer tick.
            if (log.Text != text) log.Text = text;
        }

        // Sync settings on the left, the engine view on the right.
        var view = new SyncSettingsView();
        var left = new ScrollViewer { Content = view, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 12, 0) };
        var right = new ScrollViewer { Content = engineView, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The left pane stays in the default column 0. The two star columns split the width
        // equally.
        Grid.SetColumn(right, 1);
        window.Body = new Grid
        {
            ColumnSpacing = 20,
            Padding = new Thickness(20),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
            Children = { left, right }
        };

        SyncService.Changed += Refresh;
        // The timer runs on this window's dispatcher queue and refreshes every second, even when
        // Changed is not raised.
        var timer = window.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // Unsubscribing and stopping the timer keeps Refresh from running for a closed window.
        // Clearing _window lets the next Open build a new one.
        window.Closed += (_, _) =>
        {
            SyncService.Changed -= Refresh;
            timer.Stop();
            _window = null;
        };
        // Filled before activation so the window first appears with data.
        Refresh();
        _window = window;
        window.Activate();
    }
}

/// <summary>
/// Process-wide singleton wiring <see cref="SyncEngine"/> to the app: the single instance, its
/// file watcher, the tray icon, and the shutdown hook.
/// </summary>
public static class SyncService
{
    /// <summary>
    /// Created once and never cleared by Stop, so restarts reuse the same engine and its state.
    /// </summary>
    private static SyncEngine? _engine;
    private static FileSystemWatcher? _watcher;
    private static string? _watchedRoot;
    private static TrayIcon? _tray;
    /// <summary>
    /// Pairs Start with Stop so event handlers are subscribed at most once per start.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// True only while OnRemoteChanged is notifying the app model, so OnDriveChanged can tell its
    /// own echo from a real drive change.
    /// </summary>
    private static bool _notifyingDrive;
    private static MainWindow? _hookedWindow;

    /// <summary>The engine, once started.</summary>
    public static SyncEngine? Engine => _engine;

    /// <summary>True while syncing after the main window is gone.</summary>
    public static bool KeepsRunning => _engine?.IsOn ?? false;

    /// <summary>Fires on any engine state change (including from the tray's own thread).</summary>
    public static event Action? Changed;

    /// <summary>Create the engine the first time; later calls re-attach to the same instance.</summary>
    public static void Start()
    {
        // Runs before the _started check, so a Start made before the main window existed can still
        // hook it on a later call.
        HookMainWindow();
        if (_started) return;
        _started = true;
        var model = AppModel.Shared;
        // State is stored under the app's "Sync" subfolder, the same folder the harness's "Open
        // state folder" button opens.
        if (_engine is null)
            _engine = new SyncEngine(model.Api, model.Transfers,
                new SyncStore(AppPaths.Sub("Sync"), Settings.Shared), Options());
        _engine.Changed += OnEngineChanged;
        _engine.RemoteChanged += OnRemoteChanged;
        model.PropertyChanged += OnModelChanged;
        model.DriveChanged += OnDriveChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        // A null id is passed when no user is signed in.
        _engine.SetAccount(model.User?.Id);
        // Runs the change handler once so the watcher and tray match the engine's current state
        // right away.
        OnEngineChanged();
    }

    /// <summary>Shut the engine down: file watcher, tray icon, hooks — everything but the state.</summary>
    public static void Stop()
    {
        // Calling Stop when not started does nothing.
        if (!_started) return;
        _started = false;
        var model = AppModel.Shared;
        model.PropertyChanged -= OnModelChanged;
        model.DriveChanged -= OnDriveChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        // Clearing the hooked window lets the next Start hook the main window again.
        if (_hookedWindow is not null) _hookedWindow.Closed -= OnMainWindowClosed;
        _hookedWindow = null;
        if (_engine is not null)
        {
            // Handlers are removed before the engine stops, so changes raised while it shuts down
            // do not reach OnEngineChanged.
            _engine.Changed -= OnEngineChanged;
            _engine.RemoteChanged -= OnRemoteChanged;
            _engine.Stop();
        }
        StopWatcher();
        _tray?.Dispose();
        _tray = null;
        // Raised by hand because the engine's own Changed is already detached, so listeners such
        // as the harness still see the stopped state.
        Changed?.Invoke();
    }

    private static void HookMainWindow()
    {
        if (_hookedWindow is not null) return;
        // Without an app or main window nothing is hooked, and a later Start will try again.
        if (App.Current?.MainWindow is not { } window) return;
        _hookedWindow = window;
        window.Closed += OnMainWindowClosed;
    }

    private static SyncOptions Options() => new();

    /// <summary>Sync now, if the engine exists.</summary>
    public static void SyncNow() => _engine?.SyncNow();

    /// <summary>Toggle pause.</summary>
    public static void TogglePause()
    {
        if (_engine is null) return;
        if (_engine.IsPaused) _engine.Resume();
        else _engine.Pause();
    }

    /// <summary>Show in Explorer.</summary>
    public static void OpenLocalFolder()
    {
        // Opens only a non-empty path that exists on disk.
        if (_engine?.Pair is { LocalPath: { Length: > 0 } path } && Directory.Exists(path))
            Shell.OpenFile(path);
    }

    /// <summary>Bring the main window back — from the tray. Optionally navigate.</summary>
    public static void ShowApp(Route? route = null)
    {
        if (App.Current?.MainWindow is not { } window) return;
        window.ShowFromTray();
        if (route is not null) AppModel.Shared.Navigate(route);
    }

    /// <summary>Status line for tray/menu surfaces.</summary>
    public static string StatusLine()
    {
        if (_engine is null) return "Off";
        var status = _engine.Status;
        var line = status.Label;
        // Details are appended only when idle. For example, an idle engine with a last sync and 2
        // blocked items gives "label · date · " followed by Format.Plural's text for 2 problems.
        if (status.Kind == SyncStatusKind.Idle && _engine.LastSync is { } last)
            line += " · " + Format.Date(last);
        if (status.Kind == SyncStatusKind.Idle && _engine.Blocked.Count > 0)
            line += " · " + Format.Plural(_engine.Blocked.Count, "problem");
        return line;
    }

    private static void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only a change to User matters here; the engine gets the new id, or null after sign-out.
        if (args.PropertyName == nameof(AppModel.User)) _engine?.SetAccount(AppModel.Shared.User?.Id);
    }

    private static void OnDriveChanged()
    {
        // Our own pushed snapshot must not re-trigger a check, or every push schedules one.
        if (!_notifyingDrive) _engine?.RequestSync("drive changed");
    }

    private static void OnRemoteChanged()
    {
        // Tell the UI the drive changed; the flag keeps our own notification from
        // requesting another check.
        _notifyingDrive = true;
        // The finally clears the flag even if the notification throws, so later drive changes
        // still trigger checks.
        try { AppModel.Shared.NotifyDriveChanged(); }
        finally { _notifyingDrive = false; }
    }

    private static void OnNetworkChanged(object? sender, NetworkAvailabilityEventArgs args)
    {
        // Coming back online is the moment to stop waiting.
        if (args.IsAvailable && _engine?.Status.Kind == SyncStatusKind.Offline) _engine.RequestSync("network back");
    }

    /// <summary>
    /// Closing the main window stops the whole service, tray icon included.
    /// </summary>
    private static void OnMainWindowClosed(object sender, WindowEventArgs args) => Stop();

    private static void OnProcessExit(object? sender, EventArgs args)
    {
        // Exceptions are ignored because the process is exiting anyway.
        try { _tray?.Dispose(); } catch { }
    }

    private static void OnEngineChanged()
    {
        // Ignores engine events that arrive after Stop.
        if (_engine is null || !_started) return;
        UpdateWatcher(_engine.ActiveRoot);
        UpdateTray();
        if (!KeepsRunning)
        {
            // Not on anymore: if the app was sent to the tray, there is no reason to stay there.
            if (App.Current?.MainWindow is { } window && !window.AppWindow.IsVisible)
                window.ShowFromTray();
        }
        Changed?.Invoke();
    }

    private static void UpdateWatcher(string? root)
    {
        // Same folder and already watched (or nothing to watch): nothing to do.
        if (root == _watchedRoot && (_watcher is not null || root is null)) return;
        StopWatcher();
        // With a missing folder, _watchedRoot stays null, so the next engine change tries again.
        if (root is null || !Directory.Exists(root)) return;
        try
        {
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                InternalBufferSize = 64 * 1024
            };
            watcher.Created += OnFileEvent;
            watcher.Changed += OnFileEvent;
            watcher.Deleted += OnFileEvent;
            // Renames forward both the old and the new path, so the engine sees both the removal
            // and the addition.
            watcher.Renamed += OnRenamed;
            watcher.Error += OnWatcherError;
            watcher.EnableRaisingEvents = true;
            // The fields are set only after watching succeeds. On failure they stay null and the
            // next change retries.
            _watcher = watcher;
            _watchedRoot = root;
        }
        catch (Exception e)
        {
            Log.Warn("sync", $"can't watch {root}: {e.Message}");
        }
    }

    private static void StopWatcher()
    {
        _watcher?.Dispose();
        _watcher = null;
        _watchedRoot = null;
    }

    /// <summary>
    /// Without a synchronizing object these events arrive on thread-pool threads. Each one forwards
    /// a single path.
    /// </summary>
    private static void OnFileEvent(object sender, FileSystemEventArgs args)
        => _engine?.LocalChanged(new[] { args.FullPath });

    private static void OnRenamed(object sender, RenamedEventArgs args)
        => _engine?.LocalChanged(new[] { args.OldFullPath, args.FullPath });

    private static void OnWatcherError(object sender, ErrorEventArgs args)
    {
        // Buffer overflow etc.: everything may have changed. Re-arm.
        Log.Warn("sync", $"watcher: {args.GetException().Message}");
        // Requests a full check first, because paths may have been missed.
        _engine?.RequestSync("watcher error");
        // StopWatcher must come first, since UpdateWatcher returns early for the same root while a
        // watcher exists.
        UiThread.Run(() =>
        {
            StopWatcher();
            if (_engine is not null) UpdateWatcher(_engine.ActiveRoot);
        });
    }

    private static void UpdateTray()
    {
        // The tray icon exists only while the engine is on.
        if (!KeepsRunning) { _tray?.Dispose(); _tray = null; return; }
        if (_tray is null)
        {
            try
            {
                _tray = new TrayIcon(AppIcon.IcoPath, "SeldaRia");
                _tray.Activated += () => ShowApp();
                // The menu is assigned as a function, so its items reflect the engine's state
                // whenever it is built.
                _tray.Menu = TrayMenu;
            }
            catch (Exception e)
            {
                Log.Error("sync", "tray icon", e);
                // _tray stays null, so the next UpdateTray tries to create the icon again.
                return;
            }
        }
        // The tooltip is refreshed on every engine change.
        _tray.Tooltip = $"SeldaRia · {StatusLine()}";
    }

    private static IReadOnlyList<TrayMenuItem> TrayMenu()
    {
        // While paused, "Sync now" gets a null action and the toggle reads "Resume sync". The
        // first item is a label built with a disabled flag.
        var paused = _engine?.IsPaused ?? false;
        return new List<TrayMenuItem>
        {
            new("Sync: " + StatusLine(), null, false),
            TrayMenuItem.Separator,
            new("Open SeldaRia", () => ShowApp(), true),
            new("Sync now", paused ? null : (Action)SyncNow),
            new(paused ? "Resume sync" : "Pause sync", TogglePause),
            new("Open sync folder", OpenLocalFolder),
            new("Sync settings…", () => ShowApp(new Route.Settings())),
            TrayMenuItem.Separator,
            new("Quit SeldaRia", () => App.Current?.MainWindow?.Quit())
        };
    }
}

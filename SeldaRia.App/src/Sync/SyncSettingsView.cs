/*
 * Builds the settings panel that pairs a folder on this PC with a remote folder and keeps it in
 * step with the shared sync engine at SyncService.Engine. The constructor creates every control
 * once and wires its events to engine calls. After any change, Refresh moves onto the UI thread
 * and runs Update, which reads the engine, its pair and config, and the signed-in user, then
 * rewrites text, colours, visibility and enablement. While Update runs, _updating is true, so
 * control events raised by these programmatic changes are not written back to the engine. The view
 * listens to SyncService.Changed and to the user property only between Loaded and Unloaded.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Sync;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;

namespace SeldaRia.App.Sync;

/// <summary>Sync folders section for the settings page.</summary>
public sealed class SyncSettingsView : UserControl
{
    /// <summary>
    /// Mirrors config.Enabled. Toggled calls SetEnabledAsync only when the change did not come from
    /// Update.
    /// </summary>
    readonly ToggleSwitch _toggle;
    readonly TextBlock _signedOut;
    readonly TextBlock _offNote;
    /// <summary>
    /// Gets four panels added after Content is assigned. Update shows it only when the user is
    /// signed in, an engine exists, and sync is either enabled or already has a pair.
    /// </summary>
    readonly StackPanel _details;

    // Folders.
    readonly TextBlock _localName;
    readonly TextBlock _localPath;
    readonly TextBlock _remoteName;
    readonly TextBlock _remoteHint;
    /// <summary>
    /// Hidden once a remote folder id is set. Disabled while UseDefaultRemoteAsync is awaiting.
    /// </summary>
    readonly Button _useDefault;
    readonly TextBlock _preview;
    /// <summary>
    /// Before the first sync, it shows used bytes plus the local folder's bytes against the quota.
    /// After that, it shows plain usage.
    /// </summary>
    readonly StorageMeter _meter;
    readonly TextBlock _folderError;

    // Confirmation.
    readonly Border _confirm;
    readonly TextBlock _confirmTitle;
    readonly TextBlock _confirmText;
    readonly InfoRows _confirmRows;
    readonly Button _confirmGo;

    // Status.
    readonly FontIcon _statusIcon;
    readonly TextBlock _statusLabel;
    readonly TextBlock _statusDetail;
    readonly ProgressBar _progress;
    readonly Button _syncNow;
    readonly Button _pause;
    /// <summary>
    /// Cleared and rebuilt by UpdateProblems on every Update.
    /// </summary>
    readonly StackPanel _problems;

    // How it works.
    readonly Segmented _mode;
    readonly TextBlock _modeHelp;
    readonly CheckBox _mirror;
    readonly TextBox _ignore;
    readonly StackPanel _activity;
    readonly Button _conflicts;
    readonly Button _openFolder;
    readonly Button _unlink;

    /// <summary>
    /// True only while Update runs inside Refresh. Every handler that writes to the engine checks
    /// it first, or assigning IsOn, Selected or IsChecked would echo back as a user change.
    /// </summary>
    bool _updating;
    /// <summary>
    /// Shared by both folder pickers, so only one picker can be open at a time. Each picker method
    /// resets it in a finally block.
    /// </summary>
    bool _picking;
    /// <summary>
    /// The '|'-joined ids of the activity rows last drawn. It starts null, so the first
    /// UpdateActivity always builds the list, even when the key is the empty string.
    /// </summary>
    string? _shownActivity;

    public SyncSettingsView()
    {
        // Empty On/Off content and zero MinWidth leave only the switch itself in the header row.
        _toggle = new ToggleSwitch { OnContent = "", OffContent = "", MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center };
        _signedOut = Ui.Footnote("Sign in to SeldaRia to set up sync.", null, true);
        _offNote = Ui.Caption("Sync is off until you turn it on. Before the first sync you'll see what " +
            "will be copied. Deleted files go to the Recycle Bin on this PC or the trash in SeldaRia, " +
            "so you can get them back.", wrap: true);

        _details = Ui.VStack(16);

        _localName = Ui.Text("Not chosen", 14, Ui.Medium);
        _localPath = Ui.Caption("");
        _remoteName = Ui.Text("Not chosen", 14, Ui.Medium);
        _remoteHint = Ui.Caption("");
        _useDefault = Ui.GhostButton("Use “PC Sync”", null);
        // The returned task is discarded. UseDefaultRemoteAsync reports its own failures through
        // _folderError.
        _useDefault.Click += (_, _) => _ = UseDefaultRemoteAsync();
        _preview = Ui.Caption("", wrap: true);
        _meter = new StorageMeter(0, 0, 6);
        _folderError = Ui.ErrorText();

        _confirmTitle = Ui.Headline("");
        _confirmText = Ui.Footnote("", null, true);
        _confirmRows = new InfoRows();
        _confirmGo = Ui.AccentButton("Start syncing", null);
        // With no engine, the null-conditional call makes the button do nothing.
        _confirmGo.Click += (_, _) => SyncService.Engine?.ConfirmPlan();
        _confirm = Ui.Panel(Ui.VStack(10,
            _confirmTitle, _confirmText, _confirmRows,
            Ui.Row(Array.Empty<UIElement>(), Ui.Spacer(),
                   new UIElement[]
                   {
                       Ui.GhostButton("Not now", null, onClick: (_, _) => SyncService.Engine?.CancelPlan()),
                       _confirmGo
                   }, spacing: 8)), 14, 12);
        _confirm.BorderBrush = Theme.Accent;

        // Status.
        _statusIcon = Ui.Icon("\uE895", 18, Theme.Muted);
        _statusLabel = Ui.Text("", 14, Ui.SemiBold);
        _statusDetail = Ui.Caption("", wrap: true);
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, Visibility = Visibility.Collapsed };
        _syncNow = Ui.GhostButton("Sync now", "\uE72C");
        _syncNow.Click += (_, _) => SyncService.SyncNow();
        _pause = Ui.GhostButton("Pause", "\uE769");
        _pause.Click += (_, _) => SyncService.TogglePause();
        _problems = Ui.VStack(6);

        // How it works.
        _mode = new Segmented(SyncModes.All.Select(SyncModes.Title).ToArray());
        // The index refers to SyncModes.All, the same array used to build the segment titles
        // above, so it maps straight to a mode. The guard matters because Update assigns
        // _mode.Selected.
        _mode.SelectionChanged += i =>
        {
            if (_updating) return;
            SyncService.Engine?.SetMode(SyncModes.All[i]);
            Refresh();
        };
        _modeHelp = Ui.Caption("", wrap: true);
        _mirror = new CheckBox { Content = Ui.Footnote(
            "Also move files to the SeldaRia trash when they're deleted on this PC") };
        // Update sets IsChecked, which raises Checked or Unchecked. The _updating check keeps that
        // from calling SetMirrorDeletions.
        _mirror.Checked += (_, _) => { if (!_updating) SyncService.Engine?.SetMirrorDeletions(true); };
        _mirror.Unchecked += (_, _) => { if (!_updating) SyncService.Engine?.SetMirrorDeletions(false); };
        _ignore = Ui.TextBox("For example: *.log, node_modules/, Drafts/*.psd");
        // Patterns are applied when focus leaves the box or Enter is pressed. Update leaves the
        // text alone while the box has focus.
        _ignore.LostFocus += (_, _) => ApplyIgnore();
        _ignore.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) ApplyIgnore(); };

        _activity = Ui.VStack(6);
        _conflicts = Ui.GhostButton("Show conflicts", "\uE7BA");
        _conflicts.Click += (_, _) => _ = ShowConflictsAsync();
        _openFolder = Ui.GhostButton("Open folder", "\uE838");
        _openFolder.Click += (_, _) => SyncService.OpenLocalFolder();
        _unlink = Ui.GhostButton("Stop syncing and unlink", "\uE711",
            color: Theme.Danger);
        _unlink.Click += (_, _) => _ = UnlinkAsync();

        Content = Ui.VStack(16,
            Ui.Panel(Ui.VStack(10,
                Ui.Row(new UIElement[] { Ui.With(Ui.Icon("\uE895", 20, Theme.Accent), i => i.VerticalAlignment = VerticalAlignment.Center) },
                    Ui.VStack(2,
                        Ui.Headline("Folder sync"),
                        Ui.Footnote("Keep a folder on this PC and a folder in SeldaRia in sync, in the " +
                            "background, while you're signed in.", null, true)),
                    new UIElement[] { _toggle }, spacing: 12),
                _signedOut, _offNote), 16, 14),
            _details);

        // First panel: the local row with its Choose button, the remote row with its default and
        // Choose buttons, then the preview text, storage meter and folder error.
        _details.Children.Add(Ui.Panel(Ui.VStack(14,
            Ui.VStack(12,
                Ui.Row(new UIElement[] { new FileIcon(FileCategory.Folder, 30) },
                    Ui.VStack(1, Ui.Caption("On this PC"), _localName, _localPath),
                    new UIElement[] { Ui.GhostButton("Choose…", null, onClick: (_, _) => _ = ChooseLocalAsync()) }, spacing: 12),
                Ui.Row(new UIElement[] { CloudBadge() },
                    Ui.VStack(1, Ui.Caption("In SeldaRia"), _remoteName, _remoteHint),
                    new UIElement[]
                    {
                        _useDefault,
                        Ui.GhostButton("Choose…", null, onClick: (_, _) => _ = ChooseRemoteAsync())
                    }, spacing: 12),
                _preview, _meter, _folderError)), 16, 14));

        // The confirmation panel sits between the folder panel and the status panel. Update
        // controls its visibility.
        _details.Children.Add(_confirm);

        _details.Children.Add(Ui.Panel(Ui.VStack(12,
            Ui.VStack(8,
                Ui.Row(new UIElement[] { Ui.With(_statusIcon, i => i.VerticalAlignment = VerticalAlignment.Center) },
                    Ui.VStack(1, _statusLabel, _statusDetail),
                    new UIElement[] { _syncNow, _pause }, spacing: 10),
                _progress,
                _problems),
            Ui.With(Ui.HStack(8, _conflicts, _openFolder, _unlink), s => s.Margin = new Thickness(0, 2, 0, 0))), 16, 14));

        _details.Children.Add(Ui.Panel(Ui.VStack(10,
            Ui.SectionLabel("Mode"),
            _mode,
            _modeHelp,
            _mirror,
            Ui.With(Ui.Divider(), d => d.Margin = new Thickness(0, 4, 0, 4)),
            Ui.Field("Don't sync", _ignore,
                "Names or paths to skip, separated by commas. Temporary and system files " +
                "(desktop.ini, Thumbs.db, ~$ files, partial downloads) are always skipped.")), 16, 14));

        _details.Children.Add(Ui.Panel(Ui.VStack(10,
            Ui.Row(Array.Empty<UIElement>(),
                Ui.SectionLabel("Recent activity"),
                new UIElement[] { Ui.Link("Clear", (_, _) => SyncService.Engine?.ClearActivity()) }, spacing: 8),
            _activity), 16, 14));

        // Toggled is wired after every control exists. The Refresh at the end of the constructor
        // sets IsOn with _updating raised, so it doesn't start SetEnabledAsync.
        _toggle.Toggled += (_, _) => { if (!_updating) _ = SetEnabledAsync(_toggle.IsOn); };

        // On load the view subscribes to both change sources. It asks the engine for a local
        // preview if none exists yet, so the size text can appear, then redraws.
        Loaded += (_, _) =>
        {
            SyncService.Changed += Refresh;
            AppModel.Shared.PropertyChanged += OnModelChanged;
            if (SyncService.Engine?.LocalPreview == null) SyncService.Engine?.PreviewLocal();
            Refresh();
        };
        // Unsubscribing here stops the shared event sources from calling Refresh on a view that
        // has left the tree.
        Unloaded += (_, _) =>
        {
            SyncService.Changed -= Refresh;
            AppModel.Shared.PropertyChanged -= OnModelChanged;
        };
        // Draws an initial state before Loaded. Loaded refreshes again once the subscriptions are
        // in place.
        Refresh();
    }

    static Border CloudBadge() => new()
    {
        Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
        Background = Theme.AccentSoft,
        Child = Ui.With(Ui.Icon("\uE753", 15, Theme.Accent),
            i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; })
    };

    /// <summary>
    /// Only a change of User matters here. It decides signed-in visibility and supplies the quota
    /// figures.
    /// </summary>
    void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppModel.User)) Refresh();
    }

    /// <summary>
    /// Picks the window whose content shares this control's XamlRoot, falling back to the app's
    /// main window. ChooseLocalAsync passes it to the folder picker and gives up if there is none.
    /// </summary>
    Window? OwnerWindow() => AppWindowBase.AllWindows.FirstOrDefault(w =>
        ((Window)w).Content?.XamlRoot == XamlRoot) ?? App.Current?.MainWindow;

    /// <summary>
    /// Clears any old error and sets the enabled flag before anything else. When turning on with an
    /// incomplete pair, it opens the missing pickers in order: local if there is no local path,
    /// then remote only once a local path exists and the remote id is empty. If the user cancels
    /// the local picker and no local path results, the remote picker is skipped.
    /// </summary>
    async Task SetEnabledAsync(bool on)
    {
        if (SyncService.Engine is not { } engine) return;
        Ui.ShowError(_folderError, null);
        engine.SetEnabled(on);
        if (on && engine.Pair is not { IsConfigured: true })
        {
            if (engine.Pair?.LocalPath is not { Length: > 0 }) await ChooseLocalAsync();
            if (engine.Pair is { LocalPath.Length: > 0, RemoteFolderId.Length: 0 }) await ChooseRemoteAsync();
        }
        Refresh();
    }

    /// <summary>
    /// Returns early while another picker is open, or when there is no window or engine. A chosen
    /// path is checked by SyncEngine.LocalFolderProblem first. Replacing a different existing
    /// folder (compared without case) needs a confirmation; picking the same path skips the dialog.
    /// The early returns inside try still pass through finally, so _picking is reset and Refresh
    /// runs on every path.
    /// </summary>
    async Task ChooseLocalAsync()
    {
        if (_picking || OwnerWindow() is not Window window || SyncService.Engine is not { } engine) return;
        _picking = true;
        try
        {
            if (await Pickers.FolderAsync(window) is { } path)
            {
                if (SyncEngine.LocalFolderProblem(path) is { } problem) { Ui.ShowError(_folderError, problem); return; }
                if (engine.Pair is { LocalPath.Length: > 0 } pair
                    && !string.Equals(pair.LocalPath, path, StringComparison.OrdinalIgnoreCase)
                    && !await Dialogs.ConfirmAsync(XamlRoot, "Sync a different folder?",
                        $"“{pair.LocalName}” stops syncing (nothing is deleted). The first sync with " +
                        $"“{Path.GetFileName(path)}” merges it with the SeldaRia folder.", "Use this folder")) return;
                engine.SetLocalFolder(path);
                Ui.ShowError(_folderError, null);
            }
        }
        catch (Exception e) when (e is ArgumentException or ApiException)
        {
            // Argument and API errors are shown with their own message. Any other error below gets
            // a generic prefix.
            Ui.ShowError(_folderError, e.Message);
        }
        catch (Exception e) { Ui.ShowError(_folderError, "Can't use that folder. " + e.Message); }
        finally { _picking = false; Refresh(); }
    }

    /// <summary>
    /// The current remote id, if any, is passed as the initial selection. A null result means the
    /// dialog was cancelled. A result with a null Id is rejected with the message below. API errors
    /// show their message, and anything else shows a generic retry text.
    /// </summary>
    async Task ChooseRemoteAsync()
    {
        if (_picking || XamlRoot is null || SyncService.Engine is not { } engine) return;
        _picking = true;
        try
        {
            var pick = await SeldaRia.App.Common.FolderPickerDialog.PickAsync(XamlRoot,
                "Choose the SeldaRia folder to sync", "Sync this folder", null,
                engine.Pair?.RemoteFolderId is { Length: > 0 } id ? id : null);
            if (pick is null) return;
            if (pick.Id is null)
            {
                Ui.ShowError(_folderError, "Choose or create a folder inside My Drive (syncing all of My Drive isn't supported).");
                return;
            }
            engine.SetRemoteFolder(pick.Id, pick.Name);
            Ui.ShowError(_folderError, null);
        }
        catch (Exception e) { Ui.ShowError(_folderError, e is ApiException ? e.Message : "Something went wrong. Please try again."); }
        finally { _picking = false; Refresh(); }
    }

    /// <summary>
    /// The button stays disabled until the awaited call finishes, so a second click can't start a
    /// second request. On success, the shared model is told the drive changed and the error text is
    /// cleared.
    /// </summary>
    async Task UseDefaultRemoteAsync()
    {
        if (SyncService.Engine is not { } engine) return;
        _useDefault.IsEnabled = false;
        try
        {
            await engine.UseRemoteFolderAsync("PC Sync");
            AppModel.Shared.NotifyDriveChanged();
            Ui.ShowError(_folderError, null);
        }
        catch (Exception e) { Ui.ShowError(_folderError, e is ApiException ? e.Message : "Something went wrong. Please try again."); }
        finally { _useDefault.IsEnabled = true; Refresh(); }
    }

    /// <summary>
    /// Splits on commas, semicolons and newlines, trims each entry and drops empty ones. For
    /// example, " *.log, ,node_modules/ " becomes "*.log" and "node_modules/". It runs on every
    /// focus loss, even if the text didn't change, but never during Update.
    /// </summary>
    void ApplyIgnore()
    {
        if (_updating || SyncService.Engine is not { } engine) return;
        engine.SetIgnorePatterns(_ignore.Text.Split(new[] { ',', ';', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// The engine unlinks only after the destructive confirmation is accepted. Cancelling leaves
    /// everything as it was.
    /// </summary>
    async Task UnlinkAsync()
    {
        if (SyncService.Engine is not { } engine || XamlRoot is null) return;
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Stop syncing and unlink these folders?",
            "No files are deleted. Everything stays on this PC and in SeldaRia; it just stops being kept in sync.",
            "Stop syncing", destructive: true)) return;
        engine.Unlink();
        Refresh();
    }

    /// <summary>
    /// Opens the dialog first with a spinner, without awaiting it, then awaits the engine's search
    /// and fills the list while the dialog is already showing. It lists at most 200 copies. It
    /// awaits the dialog's own task at the end, so the method finishes only when the dialog closes.
    /// </summary>
    async Task ShowConflictsAsync()
    {
        if (SyncService.Engine is not { } engine || XamlRoot is null) return;
        var list = Ui.VStack(6);
        var content = Ui.VStack(10,
            Ui.Footnote("When a file changed on this PC and in SeldaRia, sync keeps both: this PC's version gets " +
                "“(conflict from …)” in its name. Open both, keep what you need, and delete the other.", null, true),
            new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        content.Width = 480;
        list.Children.Add(Ui.Spinner(20));

        var dialog = Dialogs.Create(XamlRoot, "Conflicts", content, null, "Done");
        var show = Dialogs.ShowAsync(dialog);
        var copies = await engine.FindConflictCopiesAsync();
        list.Children.Clear();
        // With no pair, an empty base folder is used to build full paths.
        var folder = engine.Pair?.LocalPath ?? "";
        if (copies.Count == 0) list.Children.Add(Ui.Footnote("No conflict copies in the sync folder."));
        foreach (var relative in copies.Take(200))
        {
            // Each row keeps its own full path for its Show in Explorer link.
            var full = SyncPath.Full(folder, relative);
            var name = SyncPath.Name(relative);
            list.Children.Add(Ui.Row(new UIElement[] { new FileIcon(FileCategories.Of(name), 26) },
                Ui.VStack(0, Ui.Text(name), Ui.Caption(SyncPath.Parent(relative) is { Length: > 0 } p ? p : "Top of the sync folder")),
                new UIElement[] { Ui.Link("Show in Explorer", (_, _) => Shell.ShowInExplorer(full)) }, spacing: 10));
        }
        await show;
    }

    /// <summary>
    /// Change events may arrive off the UI thread. In that case the call is queued onto this
    /// control's dispatcher and runs there. The try/finally lowers _updating even if Update throws,
    /// so the handlers don't stay muted.
    /// </summary>
    void Refresh()
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(Refresh);
            return;
        }
        _updating = true;
        try { Update(); }
        finally { _updating = false; }
    }

    /// <summary>
    /// Reads the engine, config, pair and user once, then updates the sections from top to bottom:
    /// visibility, folders, preview, confirmation, status, problems, mode and activity.
    /// </summary>
    void Update()
    {
        var engine = SyncService.Engine;
        var model = AppModel.Shared;
        var signedIn = model.User is not null;
        // A default SyncConfig stands in when there is no engine, so the Enabled reads below still
        // work.
        var config = engine?.Config ?? new SyncConfig();
        var pair = engine?.Pair;

        _toggle.IsEnabled = signedIn && engine is not null;
        _toggle.IsOn = config.Enabled;
        // For example, a signed-in user with sync off and no pair sees the off note, and the
        // details stay hidden.
        Ui.SetVisible(_signedOut, !signedIn || engine is null);
        Ui.SetVisible(_offNote, signedIn && !config.Enabled && pair is null);
        Ui.SetVisible(_details, signedIn && engine is not null && (config.Enabled || pair is not null));
        // Everything after this point reads engine members, so nothing below runs without an
        // engine.
        if (engine is null) return;

        // Folders.
        _localName.Text = pair is { LocalPath.Length: > 0 } ? pair.LocalName : "Not chosen";
        _localName.Foreground = pair is { LocalPath.Length: > 0 } ? Theme.Text : Theme.Muted;
        _localPath.Text = pair?.LocalPath ?? "";
        Ui.SetVisible(_localPath, pair is { LocalPath.Length: > 0 });
        _remoteName.Text = pair is { RemoteFolderId.Length: > 0 } ? pair.RemoteFolderName : "Not chosen";
        _remoteName.Foreground = pair is { RemoteFolderId.Length: > 0 } ? Theme.Text : Theme.Muted;
        _remoteHint.Text = pair is { RemoteFolderId.Length: > 0 }
            ? "My Drive › " + pair.RemoteFolderName
            : "Choose a folder, or let SeldaRia make “PC Sync” in My Drive";
        Ui.SetVisible(_useDefault, pair is not { RemoteFolderId.Length: > 0 });

        // The preview needs a local summary, a local path and a signed-in user. Free space is
        // clamped at zero. Before the first sync, a quota above zero with more bytes than free
        // space triggers the warning. For example, a 10 GB quota with 8 GB used leaves 2 GB free,
        // so a 3 GB folder warns, and the meter shows 11 GB against 10 GB. A zero quota never
        // warns.
        if (engine.LocalPreview is { } summary && pair is { LocalPath.Length: > 0 } && model.User is { } user)
        {
            var free = Math.Max(0, user.QuotaBytes - user.UsedBytes);
            if (!pair.InitialSyncDone)
            {
                _preview.Text = $"This folder has {Format.Plural(summary.Files, "file")} ({Format.Size(summary.Bytes)}). " +
                                $"You have {Format.Size(free)} free in SeldaRia." +
                                (user.QuotaBytes > 0 && summary.Bytes > free ? " Not everything fits: files that don't fit are skipped and listed below." : "");
                _preview.Foreground = user.QuotaBytes > 0 && summary.Bytes > free ? Theme.Star : Theme.Muted;
                _meter.Set(user.UsedBytes + summary.Bytes, user.QuotaBytes);
            }
            else
            {
                _preview.Text = $"{Format.Plural(summary.Files, "file")} in this folder · " +
                                $"{Format.Size(user.UsedBytes)} of {Format.Size(user.QuotaBytes)} used in SeldaRia";
                _preview.Foreground = Theme.Muted;
                _meter.Set(user.UsedBytes, user.QuotaBytes);
            }
            Ui.SetVisible(_preview, true);
            Ui.SetVisible(_meter, true);
        }
        else { Ui.SetVisible(_preview, false); Ui.SetVisible(_meter, false); }

        // Confirmation.
        if (engine.Status is { Kind: SyncStatusKind.NeedsConfirmation } status && status.Summary is { } plan)
        {
            Ui.SetVisible(_confirm, true);
            _confirmTitle.Text = plan.FirstSync ? "Ready for the first sync" : "Sync wants to delete a lot of files";
            _confirmText.Text = plan.FirstSync
                ? "Both folders will be merged. Nothing is deleted: files that differ on each side are both kept."
                : "Many synced files were deleted on one side. Check this is what you want before they're " +
                  "moved to the trash on the other side.";
            _confirmRows.Clear();
            _confirmRows.Add("Upload to SeldaRia", Format.Plural(plan.Uploads, "file") + " · " + Format.Size(plan.UploadBytes));
            // Downloads and Compares are counted together under one row.
            _confirmRows.Add("Download to this PC", Format.Plural(plan.Downloads + plan.Compares, "file") +
                                                    " · " + Format.Size(plan.DownloadBytes));
            // These optional rows appear only when their count is above zero.
            if (plan.Folders > 0) _confirmRows.Add("New folders", Format.Number(plan.Folders));
            if (plan.Conflicts > 0) _confirmRows.Add("Different on each side (both kept)", Format.Number(plan.Conflicts));
            if (plan.RemoteDeletes > 0) _confirmRows.Add("Move to SeldaRia trash", Format.Plural(plan.RemoteDeletes, "item"));
            if (plan.LocalDeletes > 0) _confirmRows.Add("Move to the Recycle Bin", Format.Plural(plan.LocalDeletes, "item"));
            if (plan.FirstSync && model.User is { } u)
                _confirmRows.Add("Free in SeldaRia", Format.Size(Math.Max(0, u.QuotaBytes - u.UsedBytes)) +
                    " (uploads need " + Format.Size(plan.UploadBytes) + ")");
            _confirmGo.Content = Ui.Label(plan.FirstSync ? "Start syncing" : "Delete and sync", null,
                color: Theme.White, size: 12, weight: Ui.SemiBold);
        }
        else Ui.SetVisible(_confirm, false);

        // Status.
        var (icon, color) = config.Enabled && pair is { IsConfigured: true }
            ? engine.Status.Kind switch
            {
                SyncStatusKind.Idle => engine.Blocked.Count > 0 ? ("\uE7BA", Theme.Star) : ("\uE73E", Theme.Good),
                SyncStatusKind.Syncing or SyncStatusKind.Scanning => ("\uE895", Theme.Accent),
                SyncStatusKind.Paused => ("\uE769", Theme.Muted),
                SyncStatusKind.NeedsConfirmation => ("\uE946", Theme.Accent),
                SyncStatusKind.Offline => ("\uF384", Theme.Muted),
                SyncStatusKind.Error => ("\uE783", Theme.Danger),
                _ => ("\uE895", Theme.Muted)
            }
            : ("\uE895", Theme.Muted);
        // Precedence: Off, then the prompt to choose folders, and only then the engine's own
        // label.
        _statusLabel.Text = !config.Enabled ? "Off" : pair is not { IsConfigured: true } ? "Choose both folders to start" : engine.Status.Label;
        _statusIcon.Glyph = icon;
        _statusIcon.Foreground = color;

        var detail = new List<string>();
        // While syncing, detail shows bytes done of total (only when the total is above zero) and
        // the name of the first current item. Otherwise it shows last sync time, file count and
        // mode. All parts are joined with " · ".
        if (engine.Status.Progress is { } progress && engine.Status.Kind == SyncStatusKind.Syncing)
        {
            if (progress.BytesTotal > 0) detail.Add($"{Format.Size(progress.BytesDone)} of {Format.Size(progress.BytesTotal)}");
            if (progress.Current.Count > 0) detail.Add(SyncPath.Name(progress.Current[0]));
        }
        else
        {
            if (engine.LastSync is { } last) detail.Add("Last sync " + Format.Date(last));
            if (engine.LocalPreview is { } p && pair is { IsConfigured: true }) detail.Add(Format.Plural(p.Files, "file"));
            if (config.Enabled && pair is { IsConfigured: true }) detail.Add(SyncModes.Title(pair.Mode));
        }
        if (!config.Enabled && pair is { IsConfigured: true }) detail.Add("Files stay on this PC and in SeldaRia");
        _statusDetail.Text = string.Join(" · ", detail);
        Ui.SetVisible(_statusDetail, detail.Count > 0);

        Ui.SetVisible(_progress, engine.Status.Kind == SyncStatusKind.Syncing);
        // Fraction sets the bar's value within the 0 to 1 range given at construction, or 0 with
        // no progress.
        _progress.Value = engine.Status.Progress?.Fraction ?? 0;
        // Sync now needs sync enabled, both folders set, no pause, and a status that isn't busy.
        _syncNow.IsEnabled = config.Enabled && pair is { IsConfigured: true } && !config.Paused && !engine.Status.IsBusy;
        Ui.SetVisible(_pause, config.Enabled && pair is { IsConfigured: true });
        _pause.Content = Ui.Label(config.Paused ? "Resume" : "Pause", config.Paused ? "\uE768" : "\uE769",
            color: Theme.Text, size: 12, weight: Ui.SemiBold);
        _openFolder.IsEnabled = pair is { LocalPath.Length: > 0 };
        _conflicts.IsEnabled = pair is { LocalPath.Length: > 0 };
        Ui.SetVisible(_unlink, pair is not null);

        UpdateProblems(engine);

        // How it works.
        var mode = pair?.Mode ?? SyncMode.TwoWay;
        _mode.Selected = Array.IndexOf(SyncModes.All, mode);
        _modeHelp.Text = SyncModes.Explanation(mode);
        Ui.SetVisible(_mirror, mode == SyncMode.UploadOnly);
        _mirror.IsChecked = pair?.MirrorDeletions == true;
        // The text is replaced only while the box is unfocused, so a Refresh mid-edit doesn't
        // overwrite what the user is typing.
        if (_ignore.FocusState == FocusState.Unfocused)
            _ignore.Text = string.Join(", ", pair?.IgnorePatterns ?? new List<string>());

        UpdateActivity(engine);
    }

    /// <summary>
    /// Rebuilds the problem list from scratch on each call. It shows up to five blocked items plus
    /// an "and N more" line, then recent errors, then the skipped items behind a link.
    /// </summary>
    void UpdateProblems(SyncEngine engine)
    {
        _problems.Children.Clear();
        var blocked = engine.Blocked;
        var skipped = engine.Skipped;
        // Recent errors are error events at or after five minutes before the last sync. With no
        // LastSync, none match. Take(5) runs before the blocked-path filter below, so fewer than
        // five can be shown.
        var recent = engine.Activity.Where(a => a.Kind == SyncEventKind.Error &&
                                            engine.LastSync is { } last && a.Date >= last.AddMinutes(-5))
                                    .Take(5).ToList();
        foreach (var item in blocked.Take(5)) _problems.Children.Add(ProblemRow("\uE7BA", Theme.Star, item.Path, item.Message));
        // For example, 7 blocked items give five rows and a line for the remaining 2.
        if (blocked.Count > 5) _problems.Children.Add(Ui.Caption("and " + Format.Plural(blocked.Count - 5, "more file")));
        foreach (var e in recent.Where(e => blocked.All(b => b.Path != e.Path)))
            _problems.Children.Add(ProblemRow("\uE783", Theme.Danger, e.Path.Length > 0 ? e.Path : "Sync", e.Detail));
        if (skipped.Count > 0)
        {
            var list = Ui.VStack(4);
            foreach (var item in skipped.Take(100)) list.Children.Add(ProblemRow("\uED1A", Theme.Muted, item.Path, item.Reason));
            if (skipped.Count > 100) list.Children.Add(Ui.Caption("and " + Format.Plural(skipped.Count - 100, "more item")));
            var toggle = Ui.Link(Format.Plural(skipped.Count, "item") + " not synced");
            Ui.SetVisible(list, false);
            // The link flips the list between visible and collapsed. Because the list is rebuilt
            // on each Update, it starts collapsed again after every Refresh.
            toggle.Click += (_, _) => Ui.SetVisible(list, list.Visibility != Visibility.Visible);
            _problems.Children.Add(toggle);
            _problems.Children.Add(list);
        }
        // The whole section is hidden when none of the groups added a row.
        Ui.SetVisible(_problems, _problems.Children.Count > 0);
    }

    /// <summary>
    /// Builds one problem row: a small icon shifted down 3 px, the path, and the reason wrapped
    /// beneath it.
    /// </summary>
    static Grid ProblemRow(string glyph, Brush color, string path, string reason) => Ui.Row(
        new UIElement[] { Ui.With(Ui.Icon(glyph, 12, color), i => i.Margin = new Thickness(0, 3, 0, 0)) },
        Ui.VStack(0, Ui.Text(path), Ui.Caption(reason, wrap: true)), Array.Empty<UIElement>(), spacing: 8);

    /// <summary>
    /// Takes the first 12 events and builds a key from their ids. If the key matches the one last
    /// shown, the rebuild is skipped. An empty list yields key "" and a single "Nothing yet." line.
    /// </summary>
    void UpdateActivity(SyncEngine engine)
    {
        var rows = engine.Activity.Take(12).ToList();
        var key = string.Join("|", rows.Select(e => e.Id));
        if (key == _shownActivity) return;
        _shownActivity = key;
        _activity.Children.Clear();
        if (rows.Count == 0) _activity.Children.Add(Ui.Caption("Nothing yet."));
        foreach (var e in rows)
        {
            var (icon, color) = e.Kind switch
            {
                SyncEventKind.Uploaded => ("\uE898", Theme.Muted),
                SyncEventKind.Downloaded => ("\uE896", Theme.Muted),
                SyncEventKind.DeletedRemote or SyncEventKind.Moved => ("\uE74D", Theme.Muted),
                SyncEventKind.DeletedLocal or SyncEventKind.Renamed => ("\uE8DE", Theme.Muted),
                SyncEventKind.Conflict => ("\uE7BA", Theme.Star),
                SyncEventKind.Created => ("\uE8F4", Theme.Muted),
                SyncEventKind.Error => ("\uE783", Theme.Danger),
                _ => ("\uE946", Theme.Muted)
            };
            // Info events show "path: detail", or just the detail when the path is empty. Other
            // kinds show the verb followed by the path.
            var verb = e.Kind == SyncEventKind.Info ? (e.Path.Length > 0 ? e.Path + ": " + e.Detail : e.Detail)
                       : e.Verb + " " + e.Path;
            // For non-Info events, the detail (when present) comes before the date, joined by " ·
            // ". Info rows show only the date, since their detail is already on the first line.
            var detail = (e.Kind == SyncEventKind.Info ? "" : (e.Detail.Length > 0 ? e.Detail + " · " : "")) +
                         Format.Date(e.Date);
            _activity.Children.Add(Ui.Row(new UIElement[] { Ui.With(Ui.Icon(icon, 13, color), i => i.Margin = new Thickness(0, 3, 0, 0)) },
                Ui.VStack(0, Ui.Text(verb), Ui.Caption(detail)), Array.Empty<UIElement>(), spacing: 8));
        }
    }
}

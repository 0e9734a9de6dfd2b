/*
 * Keeps one folder on this PC and one folder in SeldaRia in step. Settings calls change the config
 * under `_lock`, save it at once, and then call `Reconcile`, which starts or stops the engine for
 * the signed-in account. Once started, timer polls, debounced local changes, retries and user
 * requests all go through `RequestSync`, which runs at most one pass at a time and folds every
 * request made during a pass into a single follow-up pass. A pass scans both sides, carries out
 * moves, plans, waits for confirmation when needed, runs the planned steps in phases, and writes
 * the results into `_state`, which is saved on a short delay. `_generation` is captured by each
 * pass and bumped whenever the state is replaced, so a pass that outlives a folder change writes
 * nothing into the new state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Sync;

/// <summary>Runs the sync pass: scan, plan, execute, record. One pair of folders.</summary>
public sealed partial class SyncEngine : IDisposable
{
    private readonly ApiClient _api;
    private readonly Transfers.Transfers _transfers;
    private readonly SyncStore _store;
    /// <summary>
    /// Replaced as a whole through `SaveConfigLocked`, never edited in place, and read only under
    /// `_lock`; the getters hand out the current instance.
    /// </summary>
    private SyncConfig _config;
    /// <summary>
    /// Sync records, pending upload sessions and blocked items for the one pair. Passes write to it
    /// only while their captured generation still matches `_generation`.
    /// </summary>
    private PairState _state;
    /// <summary>
    /// Newest entry first; `Log` trims it to 200 entries.
    /// </summary>
    private List<SyncEvent> _activity;
    private string? _account;
    /// <summary>
    /// True between `StartLocked` and `StopLocked`. While it is false, `RequestSyncLocked`,
    /// `LocalChanged` and `ScheduleRetry` do nothing.
    /// </summary>
    private bool _started;
    /// <summary>
    /// A pass loop is executing. Only `RequestSyncLocked` sets it and only `PassLoopAsync` clears
    /// it, which keeps passes from overlapping.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set when a pass is requested while another runs, or when a pass asks to be repeated.
    /// `PassLoopAsync` turns it into one more pass.
    /// </summary>
    private bool _pendingPass;
    /// <summary>
    /// One-shot approvals from `ConfirmPlan`. The first-sync flag is cleared after a pass completes
    /// or the state is reset; the mass-delete flag is cleared as soon as a pass gets past its gate,
    /// so each approval covers one pass.
    /// </summary>
    private bool _firstSyncConfirmed;
    private bool _massDeleteConfirmed;
    private bool _saveScheduled;
    private readonly object _lock = new();
    /// <summary>
    /// Incremented each time `_state` is replaced (folder change, unlink, reset). Every write from
    /// a pass first compares it with the value that pass captured.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Consecutive failed passes, which `BackOff` turns into a delay. A completed pass and
    /// `SyncNow` set it back to zero.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Passes repeated right away because files were still changing. It is capped at five in a row
    /// and reset by the first pass that doesn't need a repeat.
    /// </summary>
    private int _quickRepeats;
    /// <summary>
    /// Is 1 while a `Changed` notification is waiting for the UI thread. It is swapped with
    /// `Interlocked`, so no lock is needed.
    /// </summary>
    private int _notifyQueued;
    /// <summary>
    /// `_runCts` lives as long as the started state. The debounce and retry sources are linked to
    /// it, so stopping cancels all three timers.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _debounceCts;
    private CancellationTokenSource? _retryCts;
    private TaskCompletionSource? _nextPass; // What RequestSync() hands out while a pass runs: the pass after it
    private List<SkippedItem> _skipped = [];
    /// <summary>
    /// Capped at 400 lines by `TraceLine` and guarded by its own lock rather than `_lock`.
    /// </summary>
    private readonly LinkedList<string> _trace = new();
    /// <summary>
    /// Keys of files already logged as open in another app. The message is written once per file
    /// until it is unblocked or `SyncNow` clears the set.
    /// </summary>
    private readonly HashSet<string> _busyLogged = [];
    private SyncStatus _status = SyncStatus.Off;

    public SyncOptions Options { get; }
    public event Action? Changed;

    /// <summary>What's in the cloud changed. The app reloads the folder it's showing.</summary>
    public event Action? RemoteChanged;

    /// <summary>
    /// Loads saved config, activity and pair state but starts nothing. Starting waits until
    /// `SetAccount` supplies a user and `Reconcile` approves.
    /// </summary>
    public SyncEngine(ApiClient api, Transfers.Transfers transfers, SyncStore store, SyncOptions? options = null)
    {
        _api = api;
        _transfers = transfers;
        _store = store;
        Options = options ?? new SyncOptions();
        _config = store.LoadConfig();
        _activity = store.LoadActivity();
        // State is stored per pair id, so a config with no pair begins with empty state.
        _state = Pair is { } p ? store.LoadState(p.Id) : new PairState();
    }

    public SyncConfig Config { get { lock (_lock) return _config; } }

    /// <summary>The one pair, if there is one.</summary>
    public SyncPair? Pair { get { lock (_lock) return _config.Pairs.FirstOrDefault(); } }
    public bool IsEnabled => Config.Enabled;
    public bool IsPaused => Config.Paused;
    public SyncStatus Status { get { lock (_lock) return _status; } }
    public DateTimeOffset? LastSync { get { lock (_lock) return _state.LastSync; } }
    public IReadOnlyList<SyncEvent> Activity { get { lock (_lock) return _activity.ToList(); } }
    public IReadOnlyList<SkippedItem> Skipped { get { lock (_lock) return _skipped.ToList(); } }
    public IReadOnlyList<BlockedItem> Blocked { get { lock (_lock) return _state.Blocked.Values.OrderBy(b => b.Path, StringComparer.Ordinal).ToList(); } }
    public int RecordCount { get { lock (_lock) return _state.Records.Count; } }

    /// <summary>The local folder, scanned before any pass, so the start screen can say what's in it.</summary>
    public (int Files, long Bytes)? LocalPreview { get; private set; }
    public int PassCount { get; private set; }
    public int LastPassWork { get; private set; }
    public int LastPassErrors { get; private set; }
    public bool LastPassDeferred { get; private set; }

    /// <summary>One is running, or one is queued. Until this is false, any changes still to come are already planned.</summary>
    public bool IsPassPending { get { lock (_lock) return _running || _pendingPass; } }

    /// <summary>The local folder of the running sync, or null while stopped.</summary>
    public string? ActiveRoot { get; private set; }

    public string? Account { get { lock (_lock) return _account; } }

    /// <summary>Sync is on, for this account, and there's a folder to sync.</summary>
    public bool IsOn
    {
        get
        {
            // The same conditions `Reconcile` checks before starting, except for `Paused`, so this
            // stays true while sync is paused.
            lock (_lock)
                return _config.Enabled
                    && _config.Pairs.FirstOrDefault() is { IsConfigured: true }
                    && _account is not null
                    && (_config.UserId is null || _config.UserId == _account);
        }
    }

    /// <summary>What sync has done lately. For a bug report; never leaves the machine.</summary>
    public IReadOnlyList<string> TraceLines { get { lock (_trace) return _trace.ToList(); } }

    /// <summary>Called by the account when SeldaRia signs in or out.</summary>
    public void SetAccount(string? userId)
    {
        lock (_lock)
        {
            // Returns early when nothing would change. The same signed-in user is ignored once
            // started, but is reconciled again while stopped, for example after an error status.
            if (_account == userId && (_started || userId is null)) return;
            _account = userId;
        }
        Reconcile();
    }

    /// <summary>The account now has this user, or nobody has signed in.</summary>
    private void Reconcile()
    {
        // The checks run in order and the first failing one wins: disabled or unconfigured or
        // signed out gives Off, then a wrong account gives an error, then paused. Only when all
        // pass does sync start.
        lock (_lock)
        {
            var pair = _config.Pairs.FirstOrDefault();
            if (!_config.Enabled || pair is not { IsConfigured: true } || _account is null)
            {
                StopLocked();
                SetStatusLocked(SyncStatus.Off);
                return;
            }
            // The config is tied to the account that first reconciled it. Another user signed in
            // on this PC stops sync with an error instead of syncing into that user's cloud.
            if (_config.UserId is not null && _config.UserId != _account)
            {
                StopLocked();
                SetStatusLocked(SyncStatus.Error("Sync is set up for a different SeldaRia account."));
                return;
            }
            // A config without a user adopts the current account and saves it, so later sign-ins
            // are checked against it.
            if (_config.UserId is null) SaveConfigLocked(_config with { UserId = _account });
            if (_config.Paused)
            {
                StopLocked();
                SetStatusLocked(SyncStatus.Paused);
                return;
            }
            // A no-op if already started, so calling `Reconcile` again while running doesn't
            // restart polling or queue a pass.
            StartLocked(pair);
        }
    }

    private void StartLocked(SyncPair pair)
    {
        // Idempotent. The new `_runCts` token is the one every timer and pass of this run is tied
        // to.
        if (_started) return;
        _started = true;
        _runCts = new CancellationTokenSource();
        ActiveRoot = pair.LocalPath;
        TraceLine($"start {pair.LocalPath} <-> {pair.RemoteFolderName} ({pair.Mode})");
        // Fire-and-forget. The loop ends when `StopLocked` cancels `_runCts`.
        _ = PollLoopAsync(_runCts.Token);
        // Only replaces statuses that mean sync wasn't running. An Idle or NeedsConfirmation
        // status left from before is kept.
        if (_status.Kind is SyncStatusKind.Off or SyncStatusKind.Paused or SyncStatusKind.Error)
            SetStatusLocked(SyncStatus.Scanning);
        // The first pass is requested immediately rather than waiting a poll interval.
        RequestSyncLocked("start");
    }

    private void StopLocked()
    {
        // `_pendingPass` is dropped and `_nextPass` completed, so callers awaiting a queued pass
        // are released instead of waiting forever. A pass already running sees its token
        // cancelled.
        if (!_started) return;
        _started = false;
        TraceLine("stop");
        _runCts?.Cancel();
        _debounceCts?.Cancel();
        _retryCts?.Cancel();
        _runCts = _debounceCts = _retryCts = null;
        _pendingPass = false;
        _nextPass?.TrySetResult();
        _nextPass = null;
        ActiveRoot = null;
        // Writes state and activity straight away instead of waiting for a scheduled save.
        FlushLocked();
        Notify();
    }

    /// <summary>Stop watching and syncing. The folders stay, and sync starts again next time.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            StopLocked();
            // An error status is left in place so the reason stays visible after stopping.
            if (_status.Kind != SyncStatusKind.Error) SetStatusLocked(SyncStatus.Off);
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Asks for a pass every `PollInterval`. If a pass is running the request just queues, so polls
    /// never overlap passes. Cancellation of the token ends the loop quietly.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(Options.PollInterval, ct).ConfigureAwait(false);
                _ = RequestSync("poll");
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---- Settings ----

    public void SetEnabled(bool on)
    {
        // Turning sync on also clears Paused; turning it off keeps Paused as it was. Example:
        // on=true gives Paused=false; on=false with Paused=true keeps Paused=true.
        lock (_lock) SaveConfigLocked(_config with { Enabled = on, Paused = !on && _config.Paused });
        Reconcile();
    }

    /// <summary>Why this folder can't be synced from, or null if it can.</summary>
    public static string? LocalFolderProblem(string path)
    {
        try
        {
            // Trailing separators are trimmed so every comparison below sees one form, e.g.
            // "D:\Photos\" becomes "D:\Photos".
            var local = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(local)) return "That folder doesn't exist.";
            // A drive root trims to the same text as its root, e.g. "C:\" gives local "C:" and
            // root "C:", so whole drives are refused.
            if (Path.GetPathRoot(local)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) == local)
                return "Choose a folder, not a whole drive.";

            var data = Path.GetFullPath(AppPaths.Root).TrimEnd(Path.DirectorySeparatorChar);
            // Paths compare case-sensitively only on Linux.
            var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Refuses the app's data folder, anything inside it, and any folder that contains it.
            // The separator added before `StartsWith` keeps a sibling such as "Data2" from
            // counting as inside "Data".
            if (local.Equals(data, comparison)
                || local.StartsWith(data + Path.DirectorySeparatorChar, comparison)
                || data.StartsWith(local + Path.DirectorySeparatorChar, comparison))
                return "That folder holds SeldaRia's own data. Choose another one.";

            // Only the user profile folder itself is refused; folders inside it are allowed.
            if (local.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), comparison))
                return "Choose a folder inside your user folder, not the whole user folder.";
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>
    /// Throws `ArgumentException` carrying the text from `LocalFolderProblem` when the folder is
    /// refused.
    /// </summary>
    public void SetLocalFolder(string path)
    {
        var problem = LocalFolderProblem(path);
        if (problem is not null) throw new ArgumentException(problem);
        var local = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        lock (_lock)
        {
            var pair = _config.Pairs.FirstOrDefault() ?? new SyncPair();
            // A different folder (compared ignoring case) throws away all records and marks the
            // first sync as not done, so the first-sync confirmation is asked again.
            if (!string.Equals(pair.LocalPath, local, StringComparison.OrdinalIgnoreCase))
            {
                pair = pair with { InitialSyncDone = false };
                ResetStateLocked(pair.Id);
            }
            StopLocked();
            ReplacePairLocked(pair with { LocalPath = local });
        }
        // The preview runs before `Reconcile`, so the start screen can show the folder's size even
        // if sync doesn't start.
        PreviewLocal();
        Reconcile();
    }

    public void SetRemoteFolder(string id, string name)
    {
        lock (_lock)
        {
            var pair = _config.Pairs.FirstOrDefault() ?? new SyncPair();
            // A different remote folder id resets state the same way a new local folder does.
            // Choosing the same id again keeps the records.
            if (pair.RemoteFolderId != id)
            {
                pair = pair with { InitialSyncDone = false };
                ResetStateLocked(pair.Id);
            }
            StopLocked();
            // Binds the config to the current account, or keeps the existing binding when signed
            // out.
            SaveConfigLocked(_config with { UserId = _account ?? _config.UserId });
            ReplacePairLocked(pair with { RemoteFolderId = id, RemoteFolderName = name });
        }
        Reconcile();
    }

    /// <summary>Use the folder named here in SeldaRia, creating it at the top level unless it's there already.</summary>
    public async Task<Node> UseRemoteFolderAsync(string name = "PC Sync")
    {
        // Lists the top level (`ListAsync(null)`) and reuses the first folder with exactly this
        // name. A folder is created only when none exists.
        var top = (await _api.ListAsync(null).ConfigureAwait(false)).Items;
        var folder = top.FirstOrDefault(n => n.IsFolder && n.Name == name)
                     ?? await _api.CreateFolderAsync(name).ConfigureAwait(false);
        SetRemoteFolder(folder.Id, folder.Name);
        return folder;
    }

    public void SetMode(SyncMode mode)
    {
        lock (_lock)
        {
            // Nothing is saved or requested when there is no pair or the mode is unchanged.
            if (_config.Pairs.FirstOrDefault() is not { } pair || pair.Mode == mode) return;
            ReplacePairLocked(pair with { Mode = mode });
        }
        _ = RequestSync("mode changed");
    }

    /// <summary>
    /// No pass is requested; the new setting takes effect at the next pass.
    /// </summary>
    public void SetMirrorDeletions(bool on)
    {
        lock (_lock)
            if (_config.Pairs.FirstOrDefault() is { } pair)
                ReplacePairLocked(pair with { MirrorDeletions = on });
    }

    public void SetIgnorePatterns(IEnumerable<string> patterns)
    {
        // Patterns are trimmed and blanks dropped before comparing, so "  *.tmp " and "*.tmp"
        // count as the same rule.
        var clean = patterns.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        lock (_lock)
        {
            if (_config.Pairs.FirstOrDefault() is not { } pair
                || pair.IgnorePatterns.SequenceEqual(clean)) return;
            ReplacePairLocked(pair with { IgnorePatterns = clean });
        }
        _ = RequestSync("ignore rules changed");
    }

    /// <summary>
    /// A manual sync clears blocked files, the busy-message memory and the failure count, and
    /// cancels any retry timer, so everything is tried again now.
    /// </summary>
    public Task SyncNow()
    {
        bool started;
        lock (_lock)
        {
            _state.Blocked.Clear();
            _busyLogged.Clear();
            _failures = 0;
            _retryCts?.Cancel();
            started = _started;
        }
        // If `Reconcile` starts sync here, it has already started a pass, and the `RequestSync`
        // below queues one more after it. The returned task completes when that later pass ends.
        if (!started) Reconcile();
        return RequestSync("sync now");
    }

    public void Pause()
    {
        lock (_lock) SaveConfigLocked(_config with { Paused = true });
        Reconcile();
        Log(SyncEventKind.Info, "", "Sync paused");
    }

    public void Resume()
    {
        lock (_lock) SaveConfigLocked(_config with { Paused = false });
        Reconcile();
        Log(SyncEventKind.Info, "", "Sync resumed");
    }

    /// <summary>The first sync, or a run with a lot of deletions, waits for this.</summary>
    public Task ConfirmPlan()
    {
        lock (_lock)
        {
            // Only acts while a plan is waiting. A stale call at any other time returns a
            // completed task and changes nothing.
            if (_status is not { Kind: SyncStatusKind.NeedsConfirmation, Summary: { } s }) return Task.CompletedTask;
            // `Summary.FirstSync` tells which gate asked. `RunPassAsync` sets it to false before
            // showing the mass-deletion gate.
            if (s.FirstSync) _firstSyncConfirmed = true; else _massDeleteConfirmed = true;
            // Set to Idle rather than Scanning. `RunPassAsync` leaves Idle alone until progress is
            // published.
            SetStatusLocked(SyncStatus.Idle);
        }
        return RequestSync("confirmed");
    }

    public void CancelPlan()
    {
        // Declining the plan turns sync off entirely, and `SetEnabled` saves that.
        if (Status.Kind == SyncStatusKind.NeedsConfirmation) SetEnabled(false);
    }

    /// <summary>Stop syncing and forget what's been synced. Nothing on either side is deleted.</summary>
    public void Unlink()
    {
        // Unfinished upload sessions are cancelled in SeldaRia, saved records are removed, and the
        // generation is bumped so a pass still finishing writes nothing back. The config becomes
        // empty, so `Pair` is null afterwards.
        lock (_lock)
        {
            StopLocked();
            CancelAllSessionsLocked();
            if (_config.Pairs.FirstOrDefault() is { } pair) _store.RemoveState(pair.Id);
            _state = new PairState();
            _generation++;
            SaveConfigLocked(new SyncConfig());
            _skipped = [];
            LocalPreview = null;
            SetStatusLocked(SyncStatus.Off);
        }
        Log(SyncEventKind.Info, "", "Folders unlinked. No files were deleted.");
    }

    public void ClearActivity()
    {
        lock (_lock)
        {
            // The cleared list is saved at once rather than through `ScheduleSave`.
            _activity.Clear();
            _store.Save(_activity);
        }
        Notify();
    }

    /// <summary>The folder as it is now, before any pass has run: what it holds.</summary>
    public void PreviewLocal()
    {
        // Needs a pair with a non-empty local path.
        if (Pair is not { LocalPath: { Length: > 0 } root } pair) return;
        _ = Task.Run(() =>
        {
            // Runs on the thread pool with no cancellation token, so it keeps going even if sync
            // stops meanwhile.
            var snap = LocalScanner.Scan(pair.LocalPath, new IgnoreRules(pair.IgnorePatterns), default);
            // A missing folder leaves the previous preview in place; `Changed` is raised either
            // way.
            if (!snap.RootMissing) LocalPreview = (snap.FileCount, snap.TotalBytes);
            Notify();
        });
    }

    /// <summary>The folder on this PC as it is now: files whose names mark them as conflict copies.</summary>
    public Task<List<string>> FindConflictCopiesAsync()
    {
        return Task.Run(() =>
        {
            // Scans the folder fresh, with the pair's ignore rules, on every call; nothing is
            // cached.
            if (Pair is not { LocalPath: { Length: > 0 } root } pair) return new List<string>();
            var snap = LocalScanner.Scan(pair.LocalPath, new IgnoreRules(pair.IgnorePatterns), default);
            return snap.Items.Values
                .Where(i => !i.IsFolder && SyncPath.IsConflictCopy(SyncPath.Name(i.Path)))
                .Select(i => i.Path)
                .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        });
    }

    public void ResetAll()
    {
        lock (_lock)
        {
            // Unlike `Unlink`, this also discards the activity list and everything in the store,
            // through `_store.Reset`.
            StopLocked();
            CancelAllSessionsLocked();
            _store.Reset();
            _config = new SyncConfig();
            _state = new PairState();
            _activity = [];
            _generation++;
            _skipped = [];
            SetStatusLocked(SyncStatus.Off);
        }
    }

    private void ReplacePairLocked(SyncPair pair)
    {
        // The config only ever holds this one pair; any other pairs are replaced.
        SaveConfigLocked(_config with { Pairs = [pair] });
    }

    private void SaveConfigLocked(SyncConfig config)
    {
        // Each settings change is written to the store immediately and raises `Changed`.
        _config = config;
        _store.Save(config);
        Notify();
    }

    private void ResetStateLocked(string pairId)
    {
        // Callers use this when the folder pairing changes. It also clears the first-sync
        // approval, because the old approval was for other folders.
        CancelAllSessionsLocked();
        _state = new PairState();
        _generation++;
        _store.RemoveState(pairId);
        _firstSyncConfirmed = false;
        _skipped = [];
        LocalPreview = null;
    }

    /// <summary>A batch of paths changed on this PC. Wait for the writing to stop, then sync.</summary>
    public void LocalChanged(IEnumerable<string> fullPaths)
    {
        SyncPair? pair;
        CancellationToken started;
        lock (_lock)
        {
            // Changes reported while stopped are dropped; the first pass after starting scans
            // everything anyway.
            if (!_started || _runCts is null) return;
            pair = _config.Pairs.FirstOrDefault();
            // The run token is captured so the debounce timer below dies with this run if sync
            // stops.
            started = _runCts.Token;
        }
        if (pair is null) return;

        var rules = new IgnoreRules(pair.IgnorePatterns);
        // Drops the engine's own temporary files, named by `FetchAsync` and `MoveLocal`, and names
        // the ignore rules match. Rules are tested against the last path segment only, passed as
        // both name and path. If every path is dropped, no pass is requested.
        var any = fullPaths.Any(p =>
        {
            var name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar));
            return !name.StartsWith(".seldaria-sync-", StringComparison.Ordinal)
                   && !name.StartsWith("..seldaria-sync-", StringComparison.Ordinal)
                   && !rules.Ignores(name, name, false);
        });
        if (!any) return;
        CancellationTokenSource debounce;
        lock (_lock)
        {
            // Each new batch cancels the previous timer. A burst of writes therefore leads to one
            // pass, `DebounceDelay` after the last batch arrived.
            _debounceCts?.Cancel();
            debounce = _debounceCts = CancellationTokenSource.CreateLinkedTokenSource(started);
        }
        _ = Task.Delay(Options.DebounceDelay, debounce.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) _ = RequestSync("local change");
        }, TaskScheduler.Default);
    }

    // ---- The pass ----

    /// <summary>Start a pass now, unless one is running. While one runs, another is queued for after.</summary>
    public Task RequestSync(string reason)
    {
        lock (_lock) return RequestSyncLocked(reason);
    }

    private Task RequestSyncLocked(string reason)
    {
        // Stopped, paused or not yet started: nothing runs, and callers get a completed task.
        if (!_started || _config.Paused || _runCts is null) return Task.CompletedTask;
        // During a pass, any number of requests collapse into one pending flag and one shared
        // task, which completes when the next pass ends.
        if (_running)
        {
            _pendingPass = true;
            return (_nextPass ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
        _running = true;
        // A queued pass reuses the task handed out while it waited, so callers who queued are
        // released when this pass finishes.
        var tcs = _nextPass ?? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _nextPass = null;
        var ct = _runCts.Token;
        // The pass runs on the thread pool, so the lock held here is released immediately.
        _ = Task.Run(() => PassLoopAsync(reason, tcs, ct));
        return tcs.Task;
    }

    private async Task PassLoopAsync(string reason, TaskCompletionSource tcs, CancellationToken ct)
    {
        // A pass never throws to its caller. Anything that escapes `RunPassAsync` is only logged,
        // and the loop still clears `_running`.
        try { await RunPassAsync(reason, ct).ConfigureAwait(false); }
        catch (Exception e) { Util.Log.Error("sync", "pass crashed", e); }

        bool again;
        lock (_lock)
        {
            _running = false;
            PassCount++;
            // One pass at a time: anything queued while this ran is the next one. Only once stopped may it be dropped.
            if (again = _pendingPass && _started) _pendingPass = false;
            else if (!_started) { _nextPass?.TrySetResult(); _nextPass = null; }
        }
        // `Changed` is raised and this pass's task completed before the queued pass is requested.
        // That request then picks up `_nextPass` for the follow-up.
        Notify();
        tcs.TrySetResult();
        if (again) _ = RequestSync("pending");
    }

    /// <summary>Run again after a pause, without stopping local watching or remote polling.</summary>
    private void ScheduleRetry(TimeSpan after, string reason)
    {
        CancellationTokenSource timer;
        lock (_lock)
        {
            if (!_started || _runCts is null) return;
            // Only one retry timer exists at a time; a new one replaces the old one, even a
            // shorter one.
            _retryCts?.Cancel();
            _retryCts = timer = CancellationTokenSource.CreateLinkedTokenSource(_runCts.Token);
        }
        TraceLine($"retry in {after.TotalSeconds:0}s ({reason})");
        _ = Task.Delay(after, timer.Token).ContinueWith(t => { if (!t.IsCanceled) _ = RequestSync(reason); }, TaskScheduler.Default);
    }

    private void BackOff(string reason)
    {
        int tries;
        lock (_lock) tries = ++_failures;
        // Delay = 15 s × 2^(tries−1), with the exponent capped at 6 and the result at 600 s. Tries
        // 1 to 6 give 15, 30, 60, 120, 240 and 480 s. Try 7 gives 960 s, so it and later tries
        // wait 600 s.
        var seconds = Math.Min(600, 15 * Math.Pow(2, Math.Min(tries - 1, 6)));
        ScheduleRetry(TimeSpan.FromSeconds(seconds), reason);
    }

    private async Task RunPassAsync(string reason, CancellationToken ct)
    {
        SyncPair pair;
        int generation;
        lock (_lock)
        {
            // A pair that lost its configuration ends the pass silently, with no status change.
            if (_config.Pairs.FirstOrDefault() is not { IsConfigured: true } p) return;
            pair = p;
            // Captured once. Every state write in this pass compares against it.
            generation = _generation;
            // Idle and a waiting confirmation are kept so the screen doesn't flicker to Scanning
            // on routine polls. Progress later replaces Idle.
            if (_status.Kind is not (SyncStatusKind.Idle or SyncStatusKind.NeedsConfirmation))
                SetStatusLocked(SyncStatus.Scanning);
        }
        var root = pair.LocalPath;
        // This pass's world: its root, its remote folder and the generation of the state it writes to.
        var ctx = new PassContext(root, pair.RemoteFolderId, pair, generation, ct);
        TraceLine($"pass ({reason})");
        var rules = new IgnoreRules(pair.IgnorePatterns);

        try
        {
            var local = await Task.Run(() => LocalScanner.Scan(root, rules, ct), ct).ConfigureAwait(false);
            // A missing root (e.g. an unplugged drive) only shows an error and tries again in 60
            // s; nothing is planned, so nothing gets deleted.
            if (local.RootMissing)
            {
                SetStatus(SyncStatus.Error("The folder “" + pair.LocalName + "” is missing. Reconnect the drive or choose it again."));
                ScheduleRetry(TimeSpan.FromSeconds(60), "root missing");
                return;
            }
            CleanLeftovers(local);
            // Upload sessions for files that have since changed or gone are cancelled
            DropStaleSessions(local);

            var remote = await ScanRemoteAsync(pair.RemoteFolderId, rules, ct).ConfigureAwait(false);
            // Local hashes are computed only for the files `SyncPlanner.FilesToHash` picks from
            // the records and the scan.
            var hashes = await LocalScanner.HashAllAsync(root, SyncPlanner.FilesToHash(Records(), local), ct).ConfigureAwait(false);

            // After the first sync: moves and renames on either side are carried out as moves before planning.
            if (pair.InitialSyncDone && RecordCount > 0)
                foreach (var foldersOnly in new[] { true, false })
                {
                    // Folder moves are applied before file moves, with up to three rounds each.
                    // Each round rescans and rehashes both sides, so the next call to `Moves` sees
                    // what the previous round already did.
                    for (var round = 0; round < 3; round++)
                    {
                        var pre = SyncPlanner.Moves(BuildPlanInput(pair, local, remote, hashes), foldersOnly);
                        if (pre.Count == 0) break;
                        await ApplyMovesAsync(pre, local, remote, ctx).ConfigureAwait(false);
                        local = await Task.Run(() => LocalScanner.Scan(root, rules, ct), ct).ConfigureAwait(false);
                        remote = await ScanRemoteAsync(pair.RemoteFolderId, rules, ct).ConfigureAwait(false);
                        hashes = await LocalScanner.HashAllAsync(root, SyncPlanner.FilesToHash(Records(), local), ct).ConfigureAwait(false);
                    }
                }
            // Skipped items from both sides, sorted by path for the `Skipped` list.
            lock (_lock)
                _skipped = local.Skipped.Concat(remote.Skipped).OrderBy(s => s.Path, StringComparer.Ordinal).ToList();

            var plan = SyncPlanner.Plan(BuildPlanInput(pair, local, remote, hashes));
            // Refreshed from every pass's scan, not only before the first.
            LocalPreview = (local.FileCount, local.TotalBytes);
            TraceLine($"plan: {plan.Actions.Count(a => a.IsWork)} steps ({string.Join(", ", plan.Actions.Where(a => a.IsWork).GroupBy(a => a.Kind).Select(g => $"{g.Count()} {g.Key}"))}){(plan.Deferred ? ", some files settling" : "")}");

            // Safety gates
            bool firstConfirmed, massConfirmed;
            // Read once under the lock so both gates see one consistent pair of values.
            lock (_lock) { firstConfirmed = _firstSyncConfirmed; massConfirmed = _massDeleteConfirmed; }
            // An unconfirmed first sync stops here with a plan summary on screen. No retry is
            // scheduled; polls rerun the pass and stop here again, keeping NeedsConfirmation,
            // until `ConfirmPlan` or `CancelPlan`.
            if (!pair.InitialSyncDone && !plan.Summary.IsEmpty && !firstConfirmed && !Options.AutoConfirm)
            {
                SetStatus(SyncStatus.Confirm(plan.Summary));
                TraceLine("waiting for confirmation of the first sync");
                return;
            }
            // Counts every record the plan's trash steps would remove, descendants included.
            var deleted = DeletedRecordCount(plan);
            // Both limits must be met: at least the threshold, and at least half of all records.
            // Example: with 1000 records, 400 deletions never ask (400×2 < 1000), while 600 ask if
            // the threshold is 600 or less.
            if (pair.InitialSyncDone && deleted >= Options.MassDeleteThreshold && deleted * 2 >= RecordCount
                && !massConfirmed && !Options.AutoConfirm)
            {
                // Marks the summary so `ConfirmPlan` sets the mass-delete flag rather than the
                // first-sync one.
                plan.Summary.FirstSync = false;
                SetStatus(SyncStatus.Confirm(plan.Summary));
                TraceLine($"waiting for confirmation of {deleted} deletions");
                return;
            }
            // Getting past the gate uses up the approval; a later large deletion asks again.
            lock (_lock) _massDeleteConfirmed = false;

            ctx.Hashes = hashes;
            // The root is keyed by the empty path, and every scanned remote folder by its key.
            // `PassContext.ParentId` looks up parents here.
            ctx.FolderIds[""] = pair.RemoteFolderId;
            foreach (var (path, node) in remote.Items)
                if (node.IsFolder) ctx.FolderIds[path] = node.Id;

            await ExecuteAsync(plan, ctx).ConfigureAwait(false);

            lock (_lock)
            {
                // If the folders were relinked or reset during the pass, its outcome is not
                // recorded and status is left to whatever the change set.
                if (generation != _generation) return; // The folders were changed while this ran
                // The first sync is marked done only if the same pair is still configured.
                if (!pair.InitialSyncDone && _config.Pairs.FirstOrDefault() is { } unlinked && unlinked.Id == pair.Id)
                    ReplacePairLocked(unlinked with { InitialSyncDone = true });
                _firstSyncConfirmed = false;
                _state.LastSync = DateTimeOffset.UtcNow;
                FlushLocked();
                _failures = 0;
                LastPassWork = plan.Actions.Count(a => a.IsWork);
                LastPassErrors = ctx.Errors;
                LastPassDeferred = plan.Deferred;
                SetStatusLocked(SyncStatus.Idle);
            }
            // Raised on the UI thread, and only after the state above is saved, so the app reloads
            // what this pass did.
            if (ctx.RemoteChanged) UiThread.Run(() => RemoteChanged?.Invoke());
            TraceLine($"pass done: {LastPassWork} steps, {ctx.Errors} errors");

            // Files that were still arriving, or still held open, only need a little while before the
            // next try, not a minute. This is what makes it feel immediate.
            if (ctx.NeedsAnotherPass && _quickRepeats < 5)
            {
                _quickRepeats++;
                lock (_lock) _pendingPass = true;
                return;
            }
            _quickRepeats = 0;
            if (plan.Deferred)
            {
                ScheduleRetry(TimeSpan.FromSeconds(3), "files settling");
                return;
            }
            // A file held open by another app retries after `BusyRetry`, even when nothing else is
            // pending.
            if (ctx.Busy) ScheduleRetry(Options.BusyRetry, "files in use");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stopping cancels the token. Partial progress is saved and the status is left to
            // `Stop`.
            Flush();
        }
        catch (Exception e) when (IsOffline(e))
        {
            // No connection: Offline status and an exponential back-off. Local watching and
            // polling keep running.
            Flush();
            SetStatus(SyncStatus.Offline);
            TraceLine("offline: " + e.Message);
            BackOff("offline");
        }
        catch (ApiException e) when (e.Status == 404)
        {
            Flush();
            // Thrown for the root by the API or by `ScanRemoteAsync` when the folder is trashed.
            // No retry timer is set; polls keep retrying.
            SetStatus(SyncStatus.Error("The SeldaRia folder “" + pair.RemoteFolderName + "” was deleted or moved to the trash. Choose another folder."));
            TraceLine("remote folder missing");
        }
        catch (ApiException e) when (e.Status == 401)
        {
            Flush();
            // Sign-in expired: the error is shown, with no back-off.
            SetStatus(SyncStatus.Error("Sign in to SeldaRia again to keep syncing."));
        }
        catch (Exception e)
        {
            Flush();
            // A failure caused by stopping is not shown as an error.
            if (ct.IsCancellationRequested) return;
            var message = Describe(e);
            SetStatus(SyncStatus.Error(message));
            Log(SyncEventKind.Error, "", message);
            // API errors are already described by their message, so only other exceptions go to
            // the app log with a stack trace.
            if (e is not ApiException) Util.Log.Error("sync", "pass failed", e);
            BackOff("error");
        }
    }

    /// <summary>
    /// Records and blocked items are copied under the lock, so planning runs on a stable snapshot
    /// while steps elsewhere may still change the live state.
    /// </summary>
    private SyncPlanner.Input BuildPlanInput(SyncPair pair, LocalSnapshot local, RemoteSnapshot remote, Dictionary<string, string> hashes) => new()
    {
        Records = Records(),
        Local = local,
        Remote = remote,
        Mode = pair.Mode,
        MirrorDeletions = pair.MirrorDeletions,
        Hashes = hashes,
        Blocked = BlockedMap(),
        Now = DateTimeOffset.UtcNow,
        FirstSync = !pair.InitialSyncDone,
        SettleTime = Options.SettleTime,
    };

    /// <summary>
    /// Treated as a lost connection: status 0 from the API, HTTP transport errors, timeouts, and
    /// the cancellation `HttpClient` throws on timeout, whose inner exception is a
    /// `TimeoutException`.
    /// </summary>
    private static bool IsOffline(Exception e) =>
        e is ApiException { Status: 0 } or HttpRequestException or TimeoutException
        || (e is OperationCanceledException && e.InnerException is TimeoutException);

    /// <summary>
    /// Only API and file-system messages are shown to the user; anything else gets a generic line.
    /// </summary>
    private static string Describe(Exception e) => e switch
    {
        ApiException or IOException or UnauthorizedAccessException => e.Message,
        _ => "Something went wrong",
    };

    /// <summary>
    /// Example: trashing folder "a" while records exist for "a", "a/x" and "a/y" counts 3, not 1.
    /// </summary>
    private int DeletedRecordCount(SyncPlan plan)
    {
        var records = Records();
        var keys = records.Keys.ToList();
        // Each deletion counts every record at or below it.
        return plan.Actions
            .Where(a => a.Kind is SyncActionKind.TrashLocal or SyncActionKind.TrashRemote)
            .Sum(a => keys.Count(k => SyncPath.IsWithin(k, a.Key)));
    }

    private IReadOnlyDictionary<string, SyncRecord> Records()
    {
        // A copy, so callers can read it outside the lock.
        lock (_lock) return new Dictionary<string, SyncRecord>(_state.Records);
    }

    private IReadOnlyDictionary<string, BlockedItem> BlockedMap()
    {
        lock (_lock) return new Dictionary<string, BlockedItem>(_state.Blocked);
    }

    private void CleanLeftovers(LocalSnapshot local)
    {
        foreach (var temp in local.Leftovers)
        {
            // Only leftovers older than 10 minutes are deleted, since younger ones may belong to a
            // transfer still running. Any error just leaves the file for a later pass.
            try { if (File.GetLastWriteTimeUtc(temp) < DateTime.UtcNow.AddMinutes(-10)) File.Delete(temp); }
            catch { /* Still being written by another pass */ }
        }
    }

    /// <summary>The remote folder, a few folders at a time. Of items with the same name, one is kept.</summary>
    private async Task<RemoteSnapshot> ScanRemoteAsync(string rootId, IgnoreRules rules, CancellationToken ct)
    {
        // Breadth-first from the root, with up to four folder listings in flight per batch.
        var snap = new RemoteSnapshot();
        HashSet<string> knownIds;
        // Ids already in the records, used below to pick the copy that stays among same-name
        // items.
        lock (_lock) knownIds = _state.Records.Values.Select(r => r.RemoteId).ToHashSet();

        var queue = new Queue<(string Id, string Path)>();
        queue.Enqueue((rootId, ""));
        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var batch = new List<(string Id, string Path)>();
            while (batch.Count < 4 && queue.Count > 0) batch.Add(queue.Dequeue());
            var listings = batch.Select(f => _api.ListAsync(f.Id, ct)).ToList();

            for (var i = 0; i < batch.Count; i++)
            {
                var folder = batch[i];
                FolderListing listing;
                // A subfolder that disappeared during the scan is skipped. A 404 for the root
                // itself propagates, and `RunPassAsync` reports the folder as missing.
                try { listing = await listings[i].ConfigureAwait(false); }
                catch (ApiException e) when (e.Status == 404 && folder.Id != rootId) { continue; }

                if (folder.Id == rootId && listing.Folder?.TrashedAt is not null)
                    throw new ApiException(404, "The sync folder is in the SeldaRia trash", null);

                var byKey = new Dictionary<string, List<Node>>();
                foreach (var node in listing.Items)
                {
                    // Trashed items are left out, as if they were gone.
                    if (node.TrashedAt is not null) continue;
                    var path = SyncPath.Join(folder.Path, node.Name);
                    if (rules.Ignores(node.Name, path, node.IsFolder)) continue;
                    // Items whose paths give the same key are grouped. Only one per group is
                    // synced and the rest are reported as skipped.
                    var key = SyncPath.Key(path);
                    if (!byKey.TryGetValue(key, out var list)) byKey[key] = list = [];
                    list.Add(node);
                }

                // Example: two "Report.txt" where one id is already in the records. That one is
                // kept whatever its age; without a synced one, the earliest `CreatedAt` wins, and
                // ties go to the lower id.
                foreach (var (key, nodes) in byKey)
                {
                    // The one already synced wins, then the oldest.
                    var ordered = nodes
                        .OrderBy(n => knownIds.Contains(n.Id) ? 0 : 1)
                        .ThenBy(n => n.CreatedAt)
                        .ThenBy(n => n.Id, StringComparer.Ordinal)
                        .ToList();
                    var kept = ordered[0];
                    var path = SyncPath.Join(folder.Path, kept.Name);
                    foreach (var other in ordered.Skip(1))
                        snap.Skipped.Add(new SkippedItem(SyncPath.Join(folder.Path, other.Name) + " (SeldaRia)", "Another item in this SeldaRia folder has the same name"));

                    // Blocked or badly named items are skipped. For folders that means their
                    // contents are never listed either.
                    if (kept.Blocked)
                    {
                        snap.Skipped.Add(new SkippedItem(path + " (SeldaRia)", "Blocked in SeldaRia"));
                        continue;
                    }
                    if (Options.WindowsNames && IgnoreRules.WindowsNameProblem(kept.Name) is { } problem)
                    {
                        snap.Skipped.Add(new SkippedItem(path + " (SeldaRia)", problem));
                        continue;
                    }
                    snap.Items[key] = new RemoteItem(path, kept);
                    snap.ById[kept.Id] = key;
                    // Only kept folders are queued, so the scan descends just into what will be
                    // synced.
                    if (kept.IsFolder) queue.Enqueue((kept.Id, path));
                    else
                    {
                        snap.FileCount++;
                        snap.TotalBytes += kept.Size;
                    }
                }
            }
        }
        return snap;
    }

    private async Task ApplyMovesAsync(List<SyncMove> moves, LocalSnapshot local, RemoteSnapshot remote, PassContext ctx)
    {
        foreach (var move in moves)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            var record = move.Record;
            // `ToLocal` means the item was moved on this PC and the remote copy follows. The
            // remote node is found by its recorded id.
            if (move.ToLocal is { } item)
            {
                // Moved on this PC: move it in SeldaRia too.
                if (!remote.ById.TryGetValue(record.RemoteId, out var currentKey)
                    || !remote.Items.TryGetValue(currentKey, out var current)) continue;
                // The new parent must already exist in SeldaRia. If it doesn't, the move is
                // skipped and ordinary planning handles the item.
                var parentKey = SyncPath.Key(SyncPath.Parent(item.Path));
                var parentId = parentKey.Length == 0 ? ctx.RootId : remote.Items.GetValueOrDefault(parentKey)?.Id;
                if (parentId is null) continue;
                var newName = SyncPath.Name(item.Path);
                try
                {
                    var node = current.Node;
                    // A move and a rename are separate calls, each made only if needed. A move
                    // into a new folder under a new name makes both.
                    if (node.ParentId != parentId) node = await _api.MoveAsync(record.RemoteId, parentId).ConfigureAwait(false);
                    if (node.Name != newName) node = await _api.UpdateAsync(record.RemoteId, newName, null).ConfigureAwait(false);
                    Rekey(record.Path, item.Path, node, item, ctx);
                    ctx.RemoteChanged = true;
                    var renamed = SyncPath.Parent(record.Path) == SyncPath.Parent(item.Path);
                    Log(renamed ? SyncEventKind.Renamed : SyncEventKind.Moved, item.Path, "from " + record.Path + " (in SeldaRia)");
                }
                catch (ApiException e) when (e.Status is 0 or 401)
                {
                    throw;
                }
                catch (ApiException e)
                {
                    Log(SyncEventKind.Error, item.Path, "Couldn't move in SeldaRia: " + e.Message);
                }
            }
            else if (move.ToRemote is { } target && local.Items.TryGetValue(record.Key, out var source))
            {
                // Moved in SeldaRia: move it on this PC too.
                try
                {
                    var to = ctx.Full(target.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    MoveLocal(ctx.Full(source.Path), to, source.IsFolder);
                    // The moved item is stat'ed again so the record gets its new modification time
                    // and file id, falling back to the old ones if the stat fails.
                    var stat = LocalScanner.Stat(ctx.Root, target.Path);
                    var updated = source with { Path = target.Path, MTime = stat?.MTime ?? source.MTime, FileId = stat?.FileId ?? source.FileId };
                    Rekey(record.Path, target.Path, target.Node, updated, ctx);
                    var renamed = SyncPath.Parent(record.Path) == SyncPath.Parent(target.Path);
                    Log(renamed ? SyncEventKind.Renamed : SyncEventKind.Moved, target.Path, "from " + record.Path + " (on this PC)");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A file held open is retried later without logging an error.
                    if (LocalScanner.IsSharingViolation(e))
                    {
                        MarkBusy(target.Path, ctx);
                        continue;
                    }
                    Log(SyncEventKind.Error, target.Path, "Couldn't move on this PC: " + e.Message);
                }
            }
        }
        // One save is scheduled for the whole batch instead of one per move.
        ScheduleSave();
    }

    private static void MoveLocal(string from, string to, bool isFolder)
    {
        // Only the case changes: go through a temporary name first.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && from != to)
        {
            // The temporary name carries the prefix `LocalChanged` ignores, so this step doesn't
            // trigger a pass. Example: "notes.txt" becomes "Notes.txt" by way of
            // ".seldaria-sync-xxxxxxxx".
            var temp = Path.Combine(Path.GetDirectoryName(to)!, ".seldaria-sync-" + Guid.NewGuid().ToString("N")[..8]);
            if (isFolder) Directory.Move(from, temp);
            else File.Move(from, temp);
            from = temp;
        }
        if (isFolder)
        {
            Directory.Move(from, to);
            return;
        }
        File.Move(from, to);
    }

    /// <summary>The records at and below the old path now live at the new one.</summary>
    private void Rekey(string oldPath, string newPath, Node remote, LocalItem local, PassContext ctx)
    {
        lock (_lock)
        {
            // Nothing is written if the folders changed while the move ran.
            if (ctx.Generation != _generation) return;
            var oldKey = SyncPath.Key(oldPath);
            // Descendants keep their path segments beyond the old path. Example: old "a/b" (depth
            // 2), new "x/y", record "a/b/c/d.txt" becomes "x/y/c/d.txt".
            var depth = oldPath.Split('/').Length;
            var moved = _state.Records.Where(kv => SyncPath.IsWithin(kv.Key, oldKey)).ToList();
            // All matching keys are removed before any are re-added, so a new key can't collide
            // with a not-yet-moved old one.
            foreach (var (key, _) in moved) _state.Records.Remove(key);
            foreach (var (key, record) in moved)
            {
                // Only the moved item itself takes the new remote node and local identity. Folder
                // records keep their own modification time; descendants change only their path.
                var updated = key == oldKey
                    ? record with
                    {
                        Path = newPath,
                        FileId = local.FileId,
                        MTime = local.IsFolder ? record.MTime : local.MTime,
                        RemoteUpdatedAt = remote.UpdatedAt,
                        RemoteId = remote.Id,
                    }
                    : record with { Path = newPath + "/" + string.Join('/', record.Path.Split('/').Skip(depth)) };
                _state.Records[updated.Key] = updated;
            }
        }
    }

    private async Task ExecuteAsync(SyncPlan plan, PassContext ctx)
    {
        // `Total` counts only work steps, while `BytesTotal` adds up every action's bytes.
        var work = plan.Actions.Where(a => a.IsWork).ToList();
        ctx.Total = work.Count;
        ctx.BytesTotal = plan.Actions.Sum(a => a.Bytes);
        if (work.Count > 0) PublishProgress(ctx);

        // Phases run strictly in order. Phase 2 (transfers) runs in parallel and phase 3 is
        // trashing; every other phase runs its steps one at a time.
        for (var phase = 0; phase <= 4; phase++)
        {
            var steps = plan.Actions.Where(a => a.Phase == phase).ToList();
            if (steps.Count == 0) continue;
            switch (phase)
            {
                case 2:
                    // Transfers, several at once
                    var queue = new ConcurrentQueue<SyncAction>(steps);
                    // At least one worker runs even if `MaxConcurrentTransfers` is zero or
                    // negative. Workers take steps from a shared queue until it is empty or the
                    // pass aborts.
                    await Task.WhenAll(Enumerable.Range(0, Math.Max(1, Options.MaxConcurrentTransfers))
                        .Select(_ => DrainAsync(queue, ctx))).ConfigureAwait(false);
                    break;
                case 3:
                    await TrashAsync(steps, ctx).ConfigureAwait(false);
                    break;
                default:
                    foreach (var step in steps)
                    {
                        ctx.Ct.ThrowIfCancellationRequested();
                        if (ctx.Abort is not null) break;
                        await PerformAsync(step, ctx).ConfigureAwait(false);
                    }
                    break;
            }
            // A stored connection or sign-in failure is rethrown with its original stack after the
            // phase. `RunPassAsync` then handles it as offline or signed out.
            if (ctx.Abort is { } abort) ExceptionDispatchInfo.Capture(abort).Throw();
            ctx.Ct.ThrowIfCancellationRequested();
        }
    }

    private async Task DrainAsync(ConcurrentQueue<SyncAction> queue, PassContext ctx)
    {
        // Each worker stops taking new steps once the pass aborts or is cancelled; steps already
        // running finish.
        while (ctx.Abort is null && !ctx.Ct.IsCancellationRequested && queue.TryDequeue(out var step))
            await PerformAsync(step, ctx).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one planned step. Losing the connection or the sign-in stops the whole pass through
    /// <see cref="PassContext.Abort"/>; any other failure is counted and logged, and the pass goes on.
    /// </summary>
    private async Task PerformAsync(SyncAction step, PassContext ctx)
    {
        // The path shows as current in the progress until `Finish` runs in the finally block.
        Begin(step.Path, ctx);
        try
        {
            switch (step.Kind)
            {
                case SyncActionKind.TypeClash:
                    await ResolveTypeClashAsync(step.Local!, step.Remote!, ctx).ConfigureAwait(false);
                    break;
                case SyncActionKind.CreateLocalFolder:
                    Directory.CreateDirectory(ctx.Full(step.Path));
                    RecordFolder(step.Path, step.Remote!.Node, ctx);
                    Log(SyncEventKind.Created, step.Path, "on this PC");
                    break;
                case SyncActionKind.CreateRemoteFolder:
                    // The parent folder doesn't exist in SeldaRia yet, so this folder waits for
                    // another pass.
                    if (ctx.ParentId(step.Path) is not { } parent)
                    {
                        ctx.NeedsAnotherPass = true;
                        break;
                    }
                    var folder = await _api.CreateFolderAsync(SyncPath.Name(step.Path), parent).ConfigureAwait(false);
                    // Registered right away so later steps in this pass can find it as a parent.
                    ctx.FolderIds[step.Key] = folder.Id;
                    RecordFolder(step.Path, folder, ctx);
                    ctx.RemoteChanged = true;
                    Log(SyncEventKind.Created, step.Path, "in SeldaRia");
                    break;
                case SyncActionKind.LinkFolder:
                    RecordFolder(step.Path, step.Remote!.Node, ctx);
                    break;
                case SyncActionKind.Upload:
                    await UploadAsync(step.Local!, step.Replacing, ctx).ConfigureAwait(false);
                    break;
                case SyncActionKind.Download:
                    await DownloadAsync(step.Remote!, step.Path, step.Expect, ctx).ConfigureAwait(false);
                    break;
                case SyncActionKind.Compare:
                    await CompareAsync(step.Local!, step.Remote!, ctx).ConfigureAwait(false);
                    break;
                case SyncActionKind.Conflict:
                    await KeepBothAsync(step.Local!, step.Remote!, ctx, null).ConfigureAwait(false);
                    break;
                case SyncActionKind.Refresh:
                    Record(step.Record!, ctx);
                    break;
                case SyncActionKind.Forget:
                    // Removes only the exact key, not descendants, and only for the current
                    // generation.
                    lock (_lock)
                        if (ctx.Generation == _generation) _state.Records.Remove(step.Key);
                    ScheduleSave();
                    break;
            }
        }
        catch (OperationCanceledException) when (ctx.Ct.IsCancellationRequested)
        {
            // Cancellation from stopping passes through, ending the pass.
            throw;
        }
        catch (Exception e) when (IsOffline(e) || e is ApiException { Status: 401 })
        {
            // The first connection or sign-in failure is kept; later ones are ignored. The pass
            // ends at the end of the phase.
            lock (ctx.Lock) ctx.Abort ??= e;
        }
        catch (Exception e) when (LocalScanner.IsSharingViolation(e))
        {
            // A file held open is neither an error nor a failure; it is retried after `BusyRetry`.
            MarkBusy(step.Path, ctx);
        }
        catch (Exception e) when (e is ApiException or IOException or UnauthorizedAccessException)
        {
            // API and file errors cost only this step. Other exception types leave this method and
            // end the pass through `RunPassAsync`.
            Interlocked.Increment(ref ctx.Errors);
            Log(SyncEventKind.Error, step.Path, e.Message);
        }
        finally
        {
            Finish(step, ctx);
        }
    }

    private void RecordFolder(string path, Node remote, PassContext ctx)
    {
        // A folder missing locally gets zero for modification time and file id.
        var stat = LocalScanner.Stat(ctx.Root, path);
        Record(new SyncRecord
        {
            Path = path,
            IsFolder = true,
            RemoteId = remote.Id,
            MTime = stat?.MTime ?? 0,
            FileId = stat?.FileId ?? 0,
            RemoteUpdatedAt = remote.UpdatedAt,
        }, ctx);
    }

    private void PublishProgress(PassContext ctx)
    {
        SyncProgress progress;
        // Counters are copied under the pass lock because parallel transfers update them.
        lock (ctx.Lock)
            progress = new SyncProgress
            {
                Done = ctx.Done,
                Total = ctx.Total,
                BytesDone = ctx.BytesDone,
                BytesTotal = ctx.BytesTotal,
                Current = ctx.Current.ToList(),
            };
        SetStatus(SyncStatus.Syncing(progress));
    }

    private void Begin(string path, PassContext ctx)
    {
        lock (ctx.Lock) ctx.Current.Add(path);
        PublishProgress(ctx);
    }

    private void Finish(SyncAction step, PassContext ctx)
    {
        lock (ctx.Lock)
        {
            ctx.Current.Remove(step.Path);
            if (step.IsWork) ctx.Done++;
            // Bytes are added for every step, work or not. Progress is published only when a work
            // step finishes.
            ctx.BytesDone += step.Bytes;
        }
        if (step.IsWork) PublishProgress(ctx);
    }

    private void Record(SyncRecord r, PassContext ctx)
    {
        // Results from a pass whose generation is outdated are dropped, though a save is still
        // scheduled.
        lock (_lock)
            if (ctx.Generation == _generation) _state.Records[r.Key] = r;
        ScheduleSave();
    }

    /// <summary>Quota and used bytes, asked once per pass. Null if SeldaRia couldn't say.</summary>
    private async Task<(long Quota, long Used)?> QuotaAsync(PassContext ctx)
    {
        Task<(long Quota, long Used)?> quota;
        lock (ctx.Lock)
            quota = ctx.Quota ??= Task.Run<(long Quota, long Used)?>(async () =>
            {
                try
                {
                    var me = await _api.MeAsync(ctx.Ct).ConfigureAwait(false);
                    return (me.QuotaBytes, me.UsedBytes);
                }
                catch (ApiException) { return null; }
            });
        return await quota.ConfigureAwait(false);
    }

    private async Task UploadAsync(LocalItem local, string? replacing, PassContext ctx)
    {
        var full = ctx.Full(local.Path);
        var now = LocalScanner.Stat(ctx.Root, local.Path);
        // The file changed since it was scanned, so it is left for another pass rather than
        // uploaded half-written.
        if (now is null || now.IsFolder || now.Size != local.Size || now.MTime != local.MTime)
        {
            ctx.NeedsAnotherPass = true;
            return;
        }
        if (LocalScanner.IsLockedForReading(full))
        {
            MarkBusy(local.Path, ctx);
            return;
        }

        // Checked only when SeldaRia reports a positive quota. Bytes uploaded in this pass count
        // as used. Example: quota 10 GB, used 9.5 GB, 300 MB uploaded already: 200 MB is free, so
        // a 400 MB file is blocked.
        if (await QuotaAsync(ctx).ConfigureAwait(false) is { } quota && quota.Quota > 0)
        {
            long free;
            lock (ctx.Lock) free = quota.Quota - quota.Used - ctx.UploadedBytes;
            if (local.Size > free)
            {
                Block(local, $"Not enough storage in SeldaRia (needs {Format.Size(local.Size, 1)}, {Format.Size(Math.Max(0, free), 1)} free)", ctx);
                return;
            }
        }

        var parent = ctx.ParentId(local.Path);
        if (parent is null)
        {
            ctx.NeedsAnotherPass = true;
            return;
        }
        var name = SyncPath.Name(local.Path);
        var key = SyncPath.Key(local.Path);

        // An upload of the same file to the same folder that didn't finish carries on where it stopped.
        string? resume = null;
        PendingUpload? stale = null;
        lock (_lock)
        {
            // A saved session resumes only if size, modification time and target folder all match.
            // Otherwise it is dropped here and cancelled in SeldaRia.
            if (_state.Uploads.TryGetValue(key, out var pending))
            {
                if (pending.Size == local.Size && pending.MTime == local.MTime && pending.ParentId == parent)
                    resume = pending.UploadId;
                else
                {
                    stale = pending;
                    _state.Uploads.Remove(key);
                }
            }
        }
        if (stale is not null) CancelSession(stale.UploadId);
        if (resume is not null) TraceLine("resuming upload of " + local.Path);

        Node node;
        try
        {
            node = await _transfers.UploadAndWaitAsync(
                new UploadSource(full, name, local.Size, MimeTypes.For(name)), parent, false, ctx.Ct, resume,
                id =>
                {
                    lock (_lock)
                    {
                        if (ctx.Generation != _generation) return;
                        _state.Uploads[key] = new PendingUpload(local.Path, local.Size, local.MTime, parent, id);
                        // For files of 16 MiB or more the session is written at once instead of
                        // after the 2 s delay.
                        if (local.Size >= 16L * 1024 * 1024) FlushLocked();
                    }
                    ScheduleSave();
                }).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Status == 413 || e.Code == "quota_exceeded")
        {
            DropSession(key, true);
            Block(local, "Not enough storage in SeldaRia for this file (" + Format.Size(local.Size, 1) + ")", ctx);
            return;
        }
        catch (Exception e) when (e is not OperationCanceledException && !IsOffline(e))
        {
            DropSession(key, true);
            throw;
        }
        // On success the session is removed without a cancel call.
        DropSession(key, false);
        lock (ctx.Lock) ctx.UploadedBytes += local.Size;
        ctx.RemoteChanged = true;

        var after = LocalScanner.Stat(ctx.Root, local.Path);
        // Hashed only if the file hasn't changed since the upload and is at most 64 MiB; otherwise
        // the record has no hash.
        var hash = after is not null && after.Size == local.Size && after.MTime == local.MTime && local.Size <= 64L * 1024 * 1024
            ? await LocalScanner.HashAsync(full, ctx.Ct).ConfigureAwait(false)
            : null;

        // The older remote copy is trashed only after the new upload succeeded, and a failure
        // there is only a warning.
        if (replacing is not null && replacing != node.Id)
        {
            try { await _api.BulkAsync("trash", [replacing], null).ConfigureAwait(false); }
            catch (ApiException e) { Util.Log.Warn("sync", "trash replaced " + replacing + ": " + e.Message); }
        }

        Record(new SyncRecord
        {
            Path = local.Path,
            IsFolder = false,
            RemoteId = node.Id,
            Size = local.Size,
            MTime = local.MTime,
            FileId = local.FileId,
            Hash = hash,
            RemoteSize = node.Size,
            RemoteUpdatedAt = node.UpdatedAt,
        }, ctx);
        Unblock(local.Path);
        var detail = Format.Size(local.Size, 1) + (replacing is null ? "" : ", replaced the older copy") + (resume is not null ? ", resumed" : "");
        Log(SyncEventKind.Uploaded, local.Path, detail);
    }

    private void DropSession(string key, bool cancel)
    {
        PendingUpload? dropped;
        lock (_lock)
            if (_state.Uploads.Remove(key, out dropped)) ScheduleSave();
        if (cancel && dropped is not null) CancelSession(dropped.UploadId);
    }

    private void CancelSession(string uploadId)
    {
        TraceLine("cancel upload session " + uploadId);
        // Fire-and-forget. The continuation observes any failure, so nothing surfaces.
        _ = _api.CancelUploadAsync(uploadId).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    private void DropStaleSessions(LocalSnapshot local)
    {
        List<PendingUpload> stale;
        lock (_lock)
        {
            // Sessions whose file is gone, has become a folder, or has changed size or
            // modification time can't be resumed.
            stale = _state.Uploads
                .Where(kv => !local.Items.TryGetValue(kv.Key, out var item)
                             || item.IsFolder
                             || item.Size != kv.Value.Size
                             || item.MTime != kv.Value.MTime)
                .Select(kv => kv.Value)
                .ToList();
            foreach (var upload in stale) _state.Uploads.Remove(SyncPath.Key(upload.Path));
        }
        foreach (var upload in stale) CancelSession(upload.UploadId);
    }

    private void CancelAllSessionsLocked()
    {
        foreach (var upload in _state.Uploads.Values) CancelSession(upload.UploadId);
        _state.Uploads.Clear();
    }

    public int PendingUploadCount { get { lock (_lock) return _state.Uploads.Count; } }
    public IReadOnlyList<PendingUpload> PendingUploads { get { lock (_lock) return _state.Uploads.Values.ToList(); } }

    private void Block(LocalItem local, string message, PassContext ctx)
    {
        // Blocked items are skipped by planning until `SyncNow` clears them or the file is synced.
        // Each block also counts as an error.
        lock (_lock)
            if (ctx.Generation == _generation)
                _state.Blocked[SyncPath.Key(local.Path)] = new BlockedItem(local.Path, local.Size, local.MTime, message);
        Interlocked.Increment(ref ctx.Errors);
        Log(SyncEventKind.Error, local.Path, message);
    }

    private void Unblock(string path)
    {
        var key = SyncPath.Key(path);
        lock (_lock)
        {
            _state.Blocked.Remove(key);
            _busyLogged.Remove(key);
        }
    }

    private void MarkBusy(string path, PassContext ctx)
    {
        // Makes the pass end with a `BusyRetry` timer.
        ctx.Busy = true;
        bool first;
        // `HashSet.Add` is true only the first time, so the message is logged once per file.
        lock (_lock) first = _busyLogged.Add(SyncPath.Key(path));
        if (first) Log(SyncEventKind.Info, path, "Open in another app. SeldaRia will try again.");
    }

    /// <summary>Download into a temporary seldaria to where it goes. Returns that file.</summary>
    private async Task<string> FetchAsync(RemoteItem remote, string path, PassContext ctx)
    {
        var full = ctx.Full(path);
        var dir = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(dir);
        var link = await _api.FileUrlAsync(remote.Id, true, ctx.Ct).ConfigureAwait(false);
        var url = _api.Resolve(link.Url) ?? throw new ApiException(500, "SeldaRia sent a bad download link", null);
        // The temporary file sits next to the target, so placing it later is a move within one
        // folder. Its prefix keeps the file watcher quiet.
        var temp = Path.Combine(dir, ".seldaria-sync-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            await _transfers.DownloadAndWaitAsync(url, remote.Node.Name, remote.Node.Size, temp, false, ctx.Ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed or cancelled download leaves no temporary file behind.
            TryDelete(temp);
            throw;
        }
        return temp;
    }

    /// <summary>Put the downloaded file in place, unless the file there changed since it was planned.</summary>
    private bool Place(string temp, string path, LocalItem? expect, PassContext ctx)
    {
        var full = ctx.Full(path);
        try
        {
            var now = LocalScanner.Stat(ctx.Root, path);
            if (expect is not null)
            {
                // An existing file is overwritten only if it still has the planned size and
                // modification time; otherwise the download is discarded.
                if (now is null || now.IsFolder || now.Size != expect.Size || now.MTime != expect.MTime) return false;
                File.Move(temp, full, true);
            }
            else
            {
                // With nothing expected, the path must still be empty; a file that appeared
                // meanwhile is left alone.
                if (now is not null) return false;
                File.Move(temp, full);
            }
            return true;
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a refusal or
            // exception, it is deleted here.
            TryDelete(temp);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private async Task RecordDownloadedAsync(RemoteItem remote, string path, PassContext ctx)
    {
        // The record describes the file as it is on disk after placing. If it vanished already,
        // nothing is recorded.
        var now = LocalScanner.Stat(ctx.Root, path);
        if (now is null) return;
        var hash = now.Size <= 64L * 1024 * 1024
            ? await LocalScanner.HashAsync(ctx.Full(path), ctx.Ct).ConfigureAwait(false)
            : null;
        Record(new SyncRecord
        {
            Path = path,
            IsFolder = false,
            RemoteId = remote.Id,
            Size = now.Size,
            MTime = now.MTime,
            FileId = now.FileId,
            Hash = hash,
            RemoteSize = remote.Node.Size,
            RemoteUpdatedAt = remote.Node.UpdatedAt,
        }, ctx);
        Unblock(path);
    }

    private async Task DownloadAsync(RemoteItem remote, string path, LocalItem? expect, PassContext ctx)
    {
        var temp = await FetchAsync(remote, path, ctx).ConfigureAwait(false);
        // A refusal means the local file changed; the next pass decides again.
        if (!Place(temp, path, expect, ctx))
        {
            ctx.NeedsAnotherPass = true;
            return;
        }
        await RecordDownloadedAsync(remote, path, ctx).ConfigureAwait(false);
        Log(SyncEventKind.Downloaded, path, Format.Size(remote.Node.Size, 1));
    }

    /// <summary>Both sides have a file here. Same content: just record it. Otherwise keep both.</summary>
    private async Task CompareAsync(LocalItem local, RemoteItem remote, PassContext ctx)
    {
        var temp = await FetchAsync(remote, local.Path, ctx).ConfigureAwait(false);
        var theirs = await LocalScanner.HashAsync(temp, ctx.Ct).ConfigureAwait(false);
        // The hash from this pass's scan is used when there is one; otherwise the local file is
        // hashed now.
        var ours = ctx.Hashes.TryGetValue(SyncPath.Key(local.Path), out var known)
            ? known
            : await LocalScanner.HashAsync(ctx.Full(local.Path), ctx.Ct).ConfigureAwait(false);
        // A null remote hash never counts as equal, so the item goes on to be replaced or kept as
        // both.
        if (theirs is not null && theirs == ours)
        {
            TryDelete(temp);
            // Identical content: only a record is written; neither side is touched.
            Record(new SyncRecord
            {
                Path = local.Path,
                IsFolder = false,
                RemoteId = remote.Id,
                Size = local.Size,
                MTime = local.MTime,
                FileId = local.FileId,
                Hash = local.Size <= 64L * 1024 * 1024 ? ours : null,
                RemoteSize = remote.Node.Size,
                RemoteUpdatedAt = remote.Node.UpdatedAt,
            }, ctx);
            return;
        }
        // In upload-only mode this PC's version replaces SeldaRia's, passing the remote id so the
        // older copy is trashed after the upload.
        if (ctx.Mode == SyncMode.UploadOnly)
        {
            TryDelete(temp);
            await UploadAsync(local, remote.Id, ctx).ConfigureAwait(false);
            return;
        }
        await KeepBothAsync(local, remote, ctx, temp).ConfigureAwait(false);
    }

    /// <summary>This PC's file gets a conflict name, SeldaRia's version takes its place.</summary>
    private async Task KeepBothAsync(LocalItem local, RemoteItem remote, PassContext ctx, string? downloaded)
    {
        var now = LocalScanner.Stat(ctx.Root, local.Path);
        // The local file changed since planning, so nothing is renamed and the fetched copy is
        // deleted.
        if (now is null || now.IsFolder || now.Size != local.Size || now.MTime != local.MTime)
        {
            if (downloaded is not null) TryDelete(downloaded);
            ctx.NeedsAnotherPass = true;
            return;
        }
        // A copy already fetched by `CompareAsync` is reused instead of downloading again.
        var temp = downloaded ?? await FetchAsync(remote, local.Path, ctx).ConfigureAwait(false);
        var conflictName = SyncPath.ConflictName(SyncPath.Name(local.Path), Options.DeviceName, null);
        var conflictPath = SyncPath.Join(SyncPath.Parent(local.Path), conflictName);
        try
        {
            // The local file is renamed before SeldaRia's copy is placed. Place with no expectation
            // then requires the path to be empty and refuses if something appeared in between.
            File.Move(ctx.Full(local.Path), ctx.Full(conflictPath));
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
        if (!Place(temp, local.Path, null, ctx))
        {
            ctx.NeedsAnotherPass = true;
            return;
        }
        await RecordDownloadedAsync(remote, local.Path, ctx).ConfigureAwait(false);
        // Any record at the conflict path is removed so the renamed file counts as new.
        lock (_lock) _state.Records.Remove(SyncPath.Key(conflictPath));
        Log(SyncEventKind.Conflict, local.Path, "This PC's version is now “" + conflictName + "”");
        // In modes that upload, the conflict copy goes to SeldaRia as a new file, so both versions
        // exist on both sides.
        if (SyncModes.Uploads(ctx.Mode) && LocalScanner.Stat(ctx.Root, conflictPath) is { } copy)
            await UploadAsync(copy, null, ctx).ConfigureAwait(false);
    }

    /// <summary>A file on one side, a folder of the same name on the other.</summary>
    private async Task ResolveTypeClashAsync(LocalItem local, RemoteItem remote, PassContext ctx)
    {
        // The same conflict-name scheme is used whichever side gets renamed.
        var name = SyncPath.ConflictName(SyncPath.Name(local.Path), Options.DeviceName, null);
        if (!local.IsFolder)
        {
            // A local file is renamed aside so SeldaRia's folder can take its name.
            File.Move(ctx.Full(local.Path), ctx.Full(SyncPath.Join(SyncPath.Parent(local.Path), name)));
            lock (_lock) _state.Records.Remove(SyncPath.Key(local.Path));
            Log(SyncEventKind.Conflict, local.Path, "A folder in SeldaRia has the same name. Your file is now “" + name + "”");
        }
        else if (SyncModes.Uploads(ctx.Mode))
        {
            // A local folder wins in modes that upload: the remote file is renamed instead.
            await _api.UpdateAsync(remote.Id, name, null).ConfigureAwait(false);
            ctx.RemoteChanged = true;
            lock (_lock) _state.Records.Remove(SyncPath.Key(local.Path));
            Log(SyncEventKind.Conflict, local.Path, "A file in SeldaRia had the same name as this folder. It's now “" + name + "”");
        }
        else
        {
            // In modes that only download, neither side is changed and the clash is reported as an
            // error.
            Interlocked.Increment(ref ctx.Errors);
            Log(SyncEventKind.Error, local.Path, "A folder on this PC has the same name as a file in SeldaRia");
            return;
        }
        // The next pass syncs both items under their new names.
        ctx.NeedsAnotherPass = true;
    }

    /// <summary>Local deletions go to the Recycle Bin one by one; SeldaRia's trash takes them in batches.</summary>
    private async Task TrashAsync(List<SyncAction> steps, PassContext ctx)
    {
        var toTrash = new List<(string Path, string Id)>();
        foreach (var step in steps)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (step.Kind == SyncActionKind.TrashRemote)
            {
                toTrash.Add((step.Path, step.RemoteId!));
            }
            else if (step.Kind == SyncActionKind.TrashLocal)
            {
                var item = step.Local!;
                Begin(item.Path, ctx);
                try
                {
                    if (!item.IsFolder)
                    {
                        // Files must still have the planned size and modification time before
                        // being moved to the trash. Folders aren't checked.
                        var now = LocalScanner.Stat(ctx.Root, item.Path);
                        if (now is null || now.Size != item.Size || now.MTime != item.MTime)
                        {
                            ctx.NeedsAnotherPass = true;
                            continue;
                        }
                    }
                    // Returns a description of where the item went, used as the log detail.
                    var where = Options.Trash.MoveToTrash(ctx.Full(item.Path), ctx.Root);
                    ForgetWithin(item.Path, ctx);
                    Log(SyncEventKind.DeletedLocal, item.Path, where);
                }
                catch (Exception e) when (LocalScanner.IsSharingViolation(e))
                {
                    MarkBusy(item.Path, ctx);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Interlocked.Increment(ref ctx.Errors);
                    Log(SyncEventKind.Error, item.Path, "Couldn't move to the Recycle Bin: " + e.Message);
                }
                finally
                {
                    Finish(step, ctx);
                }
            }
        }

        // Remote trashing is sent 500 ids per bulk call.
        foreach (var chunk in toTrash.Chunk(500))
        {
            ctx.Ct.ThrowIfCancellationRequested();
            var result = await _api.BulkAsync("trash", chunk.Select(c => c.Id), null).ConfigureAwait(false);
            // Failures are keyed by id. Ids not listed as failed are counted as trashed.
            var failed = result.Failed.GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First().Error);
            ctx.RemoteChanged = true;
            foreach (var (path, id) in chunk)
            {
                // `Finish` isn't called for remote steps, so progress is counted here, one per
                // item.
                lock (ctx.Lock) ctx.Done++;
                if (failed.TryGetValue(id, out var error))
                {
                    Interlocked.Increment(ref ctx.Errors);
                    Log(SyncEventKind.Error, path, "Couldn't move to the SeldaRia trash: " + error);
                }
                else
                {
                    ForgetWithin(path, ctx);
                    Log(SyncEventKind.DeletedRemote, path, "");
                }
            }
            PublishProgress(ctx);
        }
    }

    private void ForgetWithin(string path, PassContext ctx)
    {
        var key = SyncPath.Key(path);
        lock (_lock)
        {
            // Removes the record at the path and every record below it, if the generation still
            // matches.
            if (ctx.Generation != _generation) return;
            foreach (var k in _state.Records.Keys.Where(k => SyncPath.IsWithin(k, key)).ToList())
                _state.Records.Remove(k);
        }
        ScheduleSave();
    }

    public void Log(SyncEventKind kind, string path, string detail = "")
    {
        var entry = new SyncEvent { Kind = kind, Path = path, Detail = detail };
        lock (_lock)
        {
            _activity.Insert(0, entry);
            // Keeps the 200 newest entries. Example: a 201st insert drops the oldest one.
            if (_activity.Count > 200) _activity.RemoveRange(200, _activity.Count - 200);
        }
        TraceLine($"{kind} {path} {detail}".TrimEnd());
        ScheduleSave();
        Notify();
    }

    private void TraceLine(string line)
    {
        Util.Log.Info("sync", line);
        lock (_trace)
        {
            // Stamped with local time. The list is trimmed to the latest 400 lines.
            _trace.AddLast($"{DateTimeOffset.Now:HH:mm:ss.fff} {line}");
            while (_trace.Count > 400) _trace.RemoveFirst();
        }
    }

    private void SetStatus(SyncStatus status)
    {
        lock (_lock) SetStatusLocked(status);
    }

    private void SetStatusLocked(SyncStatus status)
    {
        _status = status;
        Notify();
    }

    /// <summary>Raise Changed on the UI thread; while one is on its way, more don't queue up.</summary>
    private void Notify()
    {
        // Coalesces notifications: while one is waiting, further calls return at once.
        if (Interlocked.Exchange(ref _notifyQueued, 1) == 1) return;
        // `Post` is tried first; if it is missing or returns false, `UiThread.Run` is used.
        if (UiThread.Post is { } post && post(Raise)) return;
        UiThread.Run(Raise);

        void Raise()
        {
            // The flag is reset before the handlers run, so a change made during them queues
            // another notification.
            Interlocked.Exchange(ref _notifyQueued, 0);
            Changed?.Invoke();
        }
    }

    private void ScheduleSave()
    {
        lock (_lock)
        {
            // At most one save is pending. Changes made within the 2 s window go out with it.
            if (_saveScheduled) return;
            _saveScheduled = true;
        }
        _ = Task.Delay(2000).ContinueWith(_ =>
        {
            lock (_lock)
            {
                _saveScheduled = false;
                FlushLocked();
            }
        }, TaskScheduler.Default);
    }

    private void Flush()
    {
        lock (_lock) FlushLocked();
    }

    private void FlushLocked()
    {
        // State is saved under the current pair's id. Without a pair only the activity is written.
        if (_config.Pairs.FirstOrDefault() is { } pair) _store.Save(_state, pair.Id);
        _store.Save(_activity);
    }

    /// <summary>
    /// Everything one pass shares across its steps. Counters and the current-path list are guarded
    /// by `Lock`, except `Errors`, which uses `Interlocked`. The three flags are only ever set to
    /// true.
    /// </summary>
    private sealed class PassContext
    {
        public readonly object Lock = new();
        public int Done;
        public int Total;
        public int Errors;
        public long BytesDone;
        public long BytesTotal;
        public long UploadedBytes;
        public Exception? Abort;
        public bool NeedsAnotherPass;
        public bool RemoteChanged;
        public bool Busy;
        /// <summary>
        /// Created by the first `QuotaAsync` call of the pass and reused by every later one.
        /// </summary>
        public Task<(long Quota, long Used)?>? Quota;

        public PassContext(string root, string rootId, SyncPair pair, int generation, CancellationToken ct)
        {
            Root = root;
            RootId = rootId;
            Pair = pair;
            Generation = generation;
            Ct = ct;
        }

        public string Root { get; }
        public string RootId { get; }
        public SyncPair Pair { get; }
        public SyncMode Mode => Pair.Mode;
        public int Generation { get; }
        public CancellationToken Ct { get; }
        public IReadOnlyDictionary<string, string> Hashes { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Concurrent because parallel transfers and folder creation can use it at the same time.
        /// </summary>
        public ConcurrentDictionary<string, string> FolderIds { get; } = new();
        public List<string> Current { get; } = [];

        public string Full(string relative) => SyncPath.Full(Root, relative);

        /// <summary>
        /// A top-level item's parent key is the empty path, which maps to the root folder's id.
        /// </summary>
        public string? ParentId(string path) =>
            FolderIds.TryGetValue(SyncPath.Key(SyncPath.Parent(path)), out var id) ? id : null;
    }
}

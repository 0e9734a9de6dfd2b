namespace SeldaRia.Core.Sync;

/// <summary>Inputs and outputs of the pure planner. Everything the engine learned this
/// cycle goes in, one <see cref="SyncPlan"/> comes out; the engine does the remote work.
/// No HTTP, no disk IO - the whole sync strategy lives in <see cref="Plan"/> so it is
/// replayable in tests.</summary>
public static class SyncPlanner
{
    /// <summary>Which of the folder's files need content hashing before planning:
    /// files whose size matches their hashed record while the mtime differs (possibly an
    /// mtime-only change), and new local files whose size matches a hashed record whose
    /// file is gone (a possible move). Files above 64 MiB are never hashed.</summary>
    public static Dictionary<string, string> FilesToHash(
        IReadOnlyDictionary<string, SyncRecord> records, LocalSnapshot local)
    {
        var map = new Dictionary<string, string>();
        var knownMissingSizes = new HashSet<long>();
        // Sizes of hashed file records that are missing locally. A new local file of one of these
        // sizes might be that file moved, so it is worth hashing.
        foreach (var (key, record) in records)
            if (!record.IsFolder && record.Hash != null && !local.Items.ContainsKey(key))
                knownMissingSizes.Add(record.Size);
        foreach (var (key, item) in local.Items)
        {
            // Folders and files above 64 MiB, which is 67,108,864 bytes, are never hashed.
            if (item.IsFolder || item.Size > 64L * 1024 * 1024) continue;
            if (records.TryGetValue(key, out var record))
            {
                // Equal size with a different mtime may be a touch-only change, and the hash
                // decides. A size change already proves an edit, so no hash is needed.
                if (!record.IsFolder && record.Hash != null && record.Size == item.Size && record.MTime != item.MTime)
                    map[key] = item.Path;
            }
            else if (knownMissingSizes.Contains(item.Size))
            {
                map[key] = item.Path;
            }
        }
        return map;
    }

    /// <summary>Detects records that moved on one side, so the engine can replay the move
    /// on the other side instead of deleting and transferring again. Local moves are
    /// matched by file id (files also by unchanged size and mtime) or, for files, by size
    /// and content hash; remote moves by the record's remote id showing up at a new path.</summary>
    public static List<SyncMove> Moves(Input input, bool foldersOnly)
    {
        var moves = new List<SyncMove>();
        var claimedLocal = new HashSet<string>(); // destinations the file-rescue pass already bound
        var records = input.Records;
        var local = input.Local.Items;
        var remote = input.Remote;
        // Local-origin moves rename the remote, so they only run when the folder uploads.
        if (SyncModes.Uploads(input.Mode))
        {
            var newLocalByFileId = new Dictionary<ulong, List<string>>();
            foreach (var (key, item) in local)
            {
                // Only new local items, with no record and a non-zero file id, can be move
                // destinations. Zero is treated as "no id".
                if (records.ContainsKey(key) || item.IsFolder != foldersOnly || item.FileId == 0) continue;
                if (!newLocalByFileId.TryGetValue(item.FileId, out var bucket))
                    newLocalByFileId[item.FileId] = bucket = [];
                bucket.Add(key);
            }
            foreach (var (key, record) in records.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (record.IsFolder != foldersOnly) continue;
                var remoteItem = RemoteOf(record);
                if (remoteItem is null) continue;

                // Direct: the resident is still on disk under its key but with a different
                // path spelling - its own file id proves identity. Only while the remote
                // still holds the recorded path.
                if (local.TryGetValue(key, out var byIdItem))
                {
                    // The file id proves identity, so a differing path here is a re-spelling of
                    // the same item. It is replayed only while the remote still holds the recorded
                    // path, so the remote has not moved it as well.
                    if (byIdItem.FileId != 0 && byIdItem.FileId == record.FileId
                        && byIdItem.Path != record.Path && remoteItem.Path == record.Path
                        && byIdItem.IsFolder == record.IsFolder)
                        moves.Add(new SyncMove(record, byIdItem, null));
                    // A record whose key is still present locally is never matched to another
                    // local item below.
                    continue;
                }

                string? target = null;
                if (record.FileId != 0 && newLocalByFileId.TryGetValue(record.FileId, out var sameIdCandidates))
                    target = sameIdCandidates.FirstOrDefault(ResolvesMove);
                // The hash fallback applies only to files. It takes the ordinally first new,
                // unclaimed local file with equal size and hash, so ties resolve the same way
                // every run.
                if (target is null && !foldersOnly && record.Hash is { } recordHash)
                    target = local
                        .Where(kv => !records.ContainsKey(kv.Key) && !kv.Value.IsFolder
                                     && !claimedLocal.Contains(kv.Key)
                                     && kv.Value.Size == record.Size
                                     && input.Hashes.TryGetValue(kv.Key, out var h) && h == recordHash)
                        .Select(kv => kv.Key)
                        .OrderBy(static k => k, StringComparer.Ordinal)
                        .FirstOrDefault();

                if (target is not null && local.TryGetValue(target, out var newLocal))
                {
                    // The destination's parent must already exist as a folder on the remote.
                    var destParent = SyncPath.Key(SyncPath.Parent(newLocal.Path));
                    // An empty parent key means the destination sits at the root, which always
                    // exists.
                    if (destParent.Length == 0 || remote.Items.TryGetValue(destParent, out var dest) && dest.IsFolder)
                    {
                        // A move is skipped when the destination key is already occupied remotely,
                        // or when a folder would be moved into its own subtree.
                        if (!remote.Items.ContainsKey(target)
                            && !(record.IsFolder && SyncPath.IsWithin(target, key)))
                        {
                            // Claiming the destination stops a later record from binding to the
                            // same local item.
                            claimedLocal.Add(target);
                            moves.Add(new SyncMove(record, newLocal, null));
                        }
                    }
                }

                bool ResolvesMove(string k) =>
                    local.TryGetValue(k, out var candidate) && !claimedLocal.Contains(k)
                    && (candidate.IsFolder || candidate.Size == record.Size && candidate.MTime == record.MTime);
            }
        }
        // Remote-origin: an item moved or renamed on the server keeps its remote id at a
        // new path. Files are only followed while the local copy is unchanged (size and
        // mtime match the record); the local destination must be free and its parent must
        // exist as a local folder.
        if (SyncModes.Downloads(input.Mode))
        {
            // A record already moved from the local side is skipped here, so one record never gets
            // both a local and a remote move in the same cycle.
            var alreadyMoved = moves.Where(m => m.IsLocal).Select(m => m.Record.RemoteId).ToHashSet();
            foreach (var (key, record) in records.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (record.IsFolder != foldersOnly || alreadyMoved.Contains(record.RemoteId)) continue;
                if (!remote.ById.TryGetValue(record.RemoteId, out var remoteKey)
                    || !remote.Items.TryGetValue(remoteKey, out var remoteItem)) continue;
                if (remoteItem.IsFolder != record.IsFolder) continue;
                if (!local.TryGetValue(key, out var localItem) || localItem.IsFolder != record.IsFolder) continue;
                if (!record.IsFolder && !(localItem.Size == record.Size && localItem.MTime == record.MTime)) continue;
                // Same key but a different path means only the spelling changed remotely, for
                // example a case-only rename. The rename is followed only while the local path
                // still matches the record.
                if (remoteKey == key)
                {
                    if (remoteItem.Path != record.Path && localItem.Path == record.Path)
                        moves.Add(new SyncMove(record, null, remoteItem));
                    continue;
                }
                var destParent = SyncPath.Key(SyncPath.Parent(remoteItem.Path));
                // The local destination must be free; an existing local item at the remote key
                // blocks the move.
                if (local.ContainsKey(remoteKey)) continue;
                // The destination's parent must already be a local folder, unless it is the root.
                if (destParent.Length != 0 && !(local.TryGetValue(destParent, out var p) && p.IsFolder)) continue;
                // A folder is never moved into its own subtree.
                if (record.IsFolder && SyncPath.IsWithin(remoteKey, key)) continue;
                moves.Add(new SyncMove(record, null, remoteItem));
            }
        }

        // Folder subsumption: one folder move carries its whole subtree, so moves of items
        // beneath another moved folder are dropped.
        if (foldersOnly)
        {
            var movedKeys = moves.Select(m => m.Record.Key).ToList();
            // Only moves with no other moved key above them survive, so a folder move carries its
            // subtree. For example, moves of "a" and "a/b" leave just "a". Keys are compared
            // pairwise, which is quadratic in the number of moves.
            moves = moves.Where(m => !movedKeys.Any(k => k != m.Record.Key && SyncPath.IsWithin(m.Record.Key, k))).ToList();
        }
        return moves;

        RemoteItem? RemoteOf(SyncRecord r) =>
            remote.ById.TryGetValue(r.RemoteId, out var idKey) && remote.Items.TryGetValue(idKey, out var found)
                ? found
                : null;
    }

    /// <summary>Computes all actions for one syncroot.</summary>
    public static SyncPlan Plan(Input input)
    {
        var plan = new SyncPlan();
        var records = input.Records;
        var local = input.Local.Items;
        var remote = input.Remote.Items;
        var mode = input.Mode;
        // Every key seen in the record, local or remote state is planned once.
        var keys = new HashSet<string>(records.Keys);
        keys.UnionWith(local.Keys);
        keys.UnionWith(remote.Keys);

        var actions = new Dictionary<string, SyncAction>();
        foreach (var key in keys)
        {
            var b = records.GetValueOrDefault(key);
            var l = local.GetValueOrDefault(key);
            var r = remote.GetValueOrDefault(key);

            var ls = LocalSide(b, l, key, input.Hashes);
            var rs = RemoteSide(b, r);

            // Never act on a file the writer may still be in the middle of: a
            // modification inside the settle window means we may be seeing a partial
            // save - defer the whole folder instead of uploading garbage or later
            // overwriting the user's next save.
            if (l is { IsFolder: false } && (ls is Side.New or Side.Changed)
                && input.Now.UtcTicks - l.MTime is >= 0 and var ageTicks && ageTicks < input.SettleTime.Ticks)
            {
                plan.Deferred = true;
                continue;
            }

            // A new or changed local file that failed to upload stays parked while its
            // size and mtime are unchanged and the remote side is absent, unchanged or
            // deleted - retrying every cycle would hammer the failing endpoint forever.
            // A changed local file retries normally.
            if (l is not null && input.Blocked.TryGetValue(key, out var block) && ls is Side.New or Side.Changed
                && block.Size == l.Size && block.MTime == l.MTime && SyncModes.Uploads(mode)
                && rs is Side.Absent or Side.Same or Side.Deleted)
                continue;

            // A hash confirmed this exact content already: adopt it and move on. This never
            // suppresses a later size or mtime change, which would produce a different hash.
            if (ls == Side.Same && b is not null && l is { IsFolder: false }
                && (b.MTime != l.MTime || b.FileId != l.FileId))
            {
                actions[key] = SyncAction.Refresh(b with { MTime = l.MTime, FileId = l.FileId, Path = l.Path });
                // When the remote also changed, Decide still runs and may overwrite this refresh
                // action.
                if (rs == Side.Same) continue; // fully settled, nothing else to do
            }

            var action = Decide(key, b, l, r, ls, rs, input);
            if (action is not null) actions[key] = action;
        }
        CollapseFolders(actions, input);

        plan.Actions = [.. actions.Values];
        // Deterministic execution order: by phase, parents before children (phase 3
        // deepest-first), then path.
        plan.Actions.Sort((a, b) =>
        {
            if (a.Phase != b.Phase) return a.Phase.CompareTo(b.Phase);
            var da = SyncPath.Depth(a.Path);
            var db = SyncPath.Depth(b.Path);
            // Phase 3 sorts deepest-first so children are handled before their parent folder;
            // every other phase runs parents first, so a folder exists before anything is placed
            // inside it. Example: in phase 3, "a/b/c" at depth 3 runs before "a" at depth 1.
            if (da != db) return a.Phase == 3 ? db.CompareTo(da) : da.CompareTo(db);
            return string.CompareOrdinal(a.Path, b.Path);
        });
        plan.Summary = Summarize(plan.Actions, input);
        return plan;
    }

    /// <summary>How the local item differs from its record; Absent means neither exists.
    /// Size matching the record with a different mtime is resolved by hash when we have one.</summary>
    public static Side LocalSide(SyncRecord? b, LocalItem? l, string key, IReadOnlyDictionary<string, string> hashes)
    {
        // No record means the key was never synced: an item present on this side is New, otherwise
        // both are Absent.
        if (b is null) return l is null ? Side.Absent : Side.New;
        if (l is null) return Side.Deleted;
        if (l.IsFolder != b.IsFolder) return Side.Changed;
        if (l.IsFolder) return Side.Same;
        if (l.Size == b.Size && l.MTime == b.MTime) return Side.Same;

        // Reaching this point means size or mtime differs. Only an equal size with a matching
        // stored hash counts as unchanged.
        if (l.Size == b.Size && b.Hash is not null && hashes.TryGetValue(key, out var hash)
            && hash == b.Hash)
            return Side.Same; // mtime-only change: content identical
        return Side.Changed;
    }

    public static Side RemoteSide(SyncRecord? b, RemoteItem? r)
    {
        if (b is null) return r is null ? Side.Absent : Side.New;
        if (r is null) return Side.Deleted;
        if (r.IsFolder != b.IsFolder) return Side.Changed;
        // A file whose remote id differs from the record is counted as changed even when size and
        // path match.
        if (r.Id != b.RemoteId && !r.IsFolder)
            // A file whose remote id differs from the record changed remotely; folders
            // only count as changed when their type switches.
            return Side.Changed;
        return Side.Same;
    }

    private static SyncAction? Decide(
        string key, SyncRecord? b, LocalItem? l, RemoteItem? r,
        Side ls, Side rs, Input input)
    {
        var mode = input.Mode;
        // The display path prefers local, then record, then remote, then the raw key.
        var path = l?.Path ?? b?.Path ?? r?.Path ?? key; // display path when one is missing
        // A file on one side against a folder on the other is reported as a clash before any side
        // state is considered.
        if (l is not null && r is not null && l.IsFolder != r.IsFolder)
            return SyncAction.TypeClash(l, r);

        switch (ls, rs)
        {
            case (Side.Absent, Side.New):
                return SyncModes.Downloads(mode) && r is not null
                    ? (r.IsFolder ? SyncAction.CreateLocalFolder(r.Path, r) : SyncAction.Download(r, r.Path, null))
                    : null;
            case (Side.New, Side.Absent):
                return SyncModes.Uploads(mode) && l is not null
                    ? (l.IsFolder ? SyncAction.CreateRemoteFolder(l) : SyncAction.Upload(l, null))
                    : null;
            case (Side.New, Side.New):
                if (l is null || r is null) return null;
                if (l.IsFolder) return SyncAction.LinkFolder(l, r);
                // Same path and same size on both new sides means the content is unknown, so a
                // Compare hashes it rather than raising a conflict.
                return l.Size == r.Node.Size
                    ? SyncAction.Compare(l, r) // same path, same size: unknown content => hash
                    : mode == SyncMode.UploadOnly ? SyncAction.Upload(l, r.Id) : SyncAction.Conflict(l, r);
            case (Side.Same, Side.Same):
                // Attribute drift (move/rename without content change) heals quietly:
                // refresh the record so the next pass stops seeing phantom content.
                return b is not null && l is not null && r is not null
                       && (b.RemoteId != r.Id || b.Path != l.Path)
                    ? SyncAction.Refresh(b with { RemoteId = r.Id, Path = l.Path })
                    : null;
            case (Side.Same, Side.Changed):
                // A remote-only change to a folder needs no action; for a file, upload-only pushes
                // the local copy over the remote one.
                return l is null || r is null || l.IsFolder ? null
                    : mode == SyncMode.UploadOnly ? SyncAction.Upload(l, r.Id) : SyncAction.Download(r, l.Path, l);
            case (Side.Changed, Side.Same):
                return l is null || b is null ? null
                    : mode == SyncMode.DownloadOnly ? null : SyncAction.Upload(l, b.RemoteId);
            case (Side.Changed, Side.Changed):
                return l is null || r is null ? null
                    : mode == SyncMode.UploadOnly ? SyncAction.Upload(l, r.Id) : SyncAction.Conflict(l, r);
            // A delete on the other side of an unchanged item is propagated; an item that
            // changed on one side is restored on the other instead.
            case (Side.Same, Side.Deleted):
                // In upload-only mode a remote delete of an unchanged item is undone by recreating
                // it remotely, never by trashing the local copy.
                return l is null ? null
                    : mode == SyncMode.UploadOnly ? (l.IsFolder ? SyncAction.CreateRemoteFolder(l) : SyncAction.Upload(l, null))
                    : SyncAction.TrashLocal(l);
            case (Side.Changed, Side.Deleted):
                return l is null ? null
                    : mode == SyncMode.DownloadOnly ? SyncAction.Forget(key)
                    : l.IsFolder ? SyncAction.CreateRemoteFolder(l) : SyncAction.Upload(l, null);
            case (Side.Deleted, Side.Same):
                return b is null || r is null ? null
                    : mode switch
                    {
                        SyncMode.TwoWay => SyncAction.TrashRemote(r.Path, r.Id, r.IsFolder),
                        // Mirror semantics: an authoritative upload re-imposes the LOCAL state
                        // on the remote (deletes included); plain upload-only (the membership
                        // overlay) trusts the remote - forget and let the remote win.
                        SyncMode.UploadOnly => input.MirrorDeletions
                            ? SyncAction.TrashRemote(r.Path, r.Id, r.IsFolder)
                            : SyncAction.Forget(key),
                        _ => r.IsFolder ? SyncAction.CreateLocalFolder(b.Path, r) : SyncAction.Download(r, b.Path, null)
                    };
            case (Side.Deleted, Side.Deleted): return SyncAction.Forget(key);
            case (Side.Deleted, Side.Changed):
                return r is null ? null
                    : mode == SyncMode.UploadOnly ? SyncAction.Forget(key) // local gone: stays gone
                    : r.IsFolder ? SyncAction.CreateLocalFolder(path, r) : SyncAction.Download(r, path, null);
            default: return null;
        }
    }

    /// <summary>A folder delete whose subtree still holds items that are not being deleted
    /// becomes a recreate (when an action beneath needs the folder) or a forget; deletes
    /// nested under a deleted folder are folded into that folder's delete.</summary>
    private static void CollapseFolders(Dictionary<string, SyncAction> actions, Input input)
    {
        // Every remote key is listed here, not only folders; any surviving item under a deleted
        // folder keeps it alive.
        var remoteFolderKeys = input.Remote.Items.Keys.ToList();
        var localFolderKeys = input.Local.Items.Keys.ToList();
        // Folder deletes are visited deepest-first, so a child folder's delete has already been
        // rewritten to a recreate or a forget before its parent checks whether anything under it
        // survives.
        foreach (var key in actions
            .Where(static kv => kv.Value.Kind is SyncActionKind.TrashRemote or SyncActionKind.TrashLocal && kv.Value.IsFolder)
            .Select(static kv => kv.Key)
            .OrderByDescending(SyncPath.Depth)
            .ThenBy(static k => k, StringComparer.Ordinal)
            .ToList())
        {
            if (!actions.TryGetValue(key, out var action)) continue;
            if (action.Kind == SyncActionKind.TrashRemote)
            {
                // A surviving descendant is any remote key below this folder that is not itself
                // being trashed. If such a key exists, trashing the folder would take that item
                // with it.
                if (remoteFolderKeys.Any(k => k != key && SyncPath.IsWithin(k, key)
                    && !HasAction(k, SyncActionKind.TrashRemote)))
                {
                    // The folder is recreated locally only when some action beneath it needs it
                    // present locally. Otherwise the delete is dropped to a forget and the folder
                    // stays as it is.
                    if (actions.Any(kv => kv.Key != key && SyncPath.IsWithin(kv.Key, key)
                        && kv.Value.NeedsLocalPresence) && input.Remote.Items.TryGetValue(key, out var folder))
                        actions[key] = SyncAction.CreateLocalFolder(
                            input.Records.TryGetValue(key, out var record) ? record.Path : folder.Path, folder);
                    else actions[key] = SyncAction.Forget(key);
                }
            }
            else if (localFolderKeys.Any(k => k != key && SyncPath.IsWithin(k, key)
                && !HasAction(k, SyncActionKind.TrashLocal)))
            {
                var recreatesDescendant = actions.Any(kv => kv.Key != key && SyncPath.IsWithin(kv.Key, key)
                    && kv.Value.NeedsRemotePresence);
                actions[key] = recreatesDescendant ? SyncAction.CreateRemoteFolder(action.Local!)
                    : SyncAction.Forget(key);
            }
        }
        var remoteFolderDeletes = actions
            .Where(static kv => kv.Value.Kind == SyncActionKind.TrashRemote && kv.Value.IsFolder)
            .Select(static kv => kv.Key).ToList();
        var localFolderDeletes = actions
            .Where(static kv => kv.Value.Kind == SyncActionKind.TrashLocal && kv.Value.IsFolder)
            .Select(static kv => kv.Key).ToList();
        // Iterating over a snapshot lets entries be replaced while looping. Deletes nested under a
        // folder that is still being deleted become forgets, because deleting the parent covers
        // them.
        foreach (var (key, action) in actions.ToList())
        {
            if (action.Kind == SyncActionKind.TrashRemote && remoteFolderDeletes.Any(f => f != key && SyncPath.IsWithin(key, f)))
                actions[key] = SyncAction.Forget(key);
            else if (action.Kind == SyncActionKind.TrashLocal && localFolderDeletes.Any(f => f != key && SyncPath.IsWithin(key, f)))
                actions[key] = SyncAction.Forget(key);
        }

        bool HasAction(string k, SyncActionKind kind) =>
            actions.TryGetValue(k, out var existing) && existing.Kind == kind;
    }

    public static SyncSummary Summarize(IEnumerable<SyncAction> actions, Input input)
    {
        var s = new SyncSummary
        {
            FirstSync = input.FirstSync,
            LocalBytes = input.Local.TotalBytes, LocalFiles = input.Local.FileCount,
            RemoteFiles = input.Remote.FileCount
        };
        foreach (var a in actions)
            switch (a.Kind)
            {
                case SyncActionKind.Upload: s.Uploads++; s.UploadBytes += a.Local!.Size; break;
                // A Compare counts as download bytes because comparing needs the remote content.
                case SyncActionKind.Download: s.Downloads++; s.DownloadBytes += a.Remote!.Node.Size; break;
                case SyncActionKind.CreateLocalFolder or SyncActionKind.CreateRemoteFolder: s.Folders++; break;
                case SyncActionKind.TypeClash or SyncActionKind.Conflict: s.Conflicts++; break;
                // Compares are costed at the remote file size.
                case SyncActionKind.Compare: s.Compares++; s.DownloadBytes += a.Remote!.Node.Size; break;
                case SyncActionKind.TrashRemote: s.RemoteDeletes++; break;
                case SyncActionKind.TrashLocal: s.LocalDeletes++; break;
            }
        return s;
    }

    /// <summary>How one key looks on each side.</summary>
    public enum Side { Absent, New, Same, Changed, Deleted }

    /// <summary>Everything one decision cycle needs, gathered beforehand.</summary>
    public sealed record Input
    {
        /// <summary>The folder's replica: relative path key -> last synced state.</summary>
        public required IReadOnlyDictionary<string, SyncRecord> Records { get; init; }
        public required LocalSnapshot Local { get; init; }
        public required RemoteSnapshot Remote { get; init; }
        public SyncMode Mode { get; init; }
        public bool MirrorDeletions { get; init; }

        /// <summary>Content hashes of local files whose size matches the replica but whose
        /// mtime doesn't - touch-only change vs real edit decides here.</summary>
        public IReadOnlyDictionary<string, string> Hashes { get; init; } = new Dictionary<string, string>();

        /// <summary>New local files that failed to upload, parked while their
        /// size/mtime signature is unchanged; an edit clears the entry and retries.</summary>
        public IReadOnlyDictionary<string, BlockedItem> Blocked { get; init; } = new Dictionary<string, BlockedItem>();

        public DateTimeOffset Now { get; init; } = DateTimeOffset.UtcNow;

        /// <summary>First ever sync of this folder; carried into the summary.</summary>
        public bool FirstSync { get; init; }

        /// <summary>Settle window: a local file changed more recently than this defers
        /// the folder instead of acting.</summary>
        public TimeSpan SettleTime { get; init; } = TimeSpan.FromSeconds(2);
    }
}

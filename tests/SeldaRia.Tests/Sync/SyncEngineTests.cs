/*
 * Drives SyncEngine end to end against the StubServer fixture shared by the "server" collection,
 * with each test working in its own GUID-named folder under server.Temp. StartAsync sets the
 * engine up in a fixed order: account, local folder, remote folder, mode, ignore patterns, then
 * enabled. It then runs a first pass and confirms it if the engine stops for confirmation. Each
 * test changes files on disk or through ApiClient, calls SettleAsync to run a pass and wait for
 * it, and compares the local folder with RemoteAsync's flattened map of the remote tree.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Sync;
using SeldaRia.Core.Util;
using SeldaRia.Tests.Server;

namespace SeldaRia.Tests.Sync;

/// <summary>The engine as SyncService starts it, against the stand-in server and a temp folder.</summary>
[Collection("server")]
public class SyncEngineTests(StubServer server)
{
    /// <summary>
    /// Holds what a test needs after setup; Store is kept so the restart test can build a second
    /// engine over the same saved state.
    /// </summary>
    private sealed record Rig(SyncEngine Engine, ApiClient Api, string Local, string RemoteId, SyncStore Store);

    /// <summary>
    /// Each call gets a fresh folder, so two rigs in one test never share files. The seed callback
    /// writes files before the engine first looks at the folder, so they belong to the first sync
    /// and are uploaded only once the plan is confirmed below.
    /// </summary>
    private async Task<Rig> StartAsync(SyncMode mode = SyncMode.TwoWay, Action<string>? seed = null, params string[] ignore)
    {
        var dir = Path.Combine(server.Temp, Guid.NewGuid().ToString("N"));
        var local = Directory.CreateDirectory(Path.Combine(dir, "Synced")).FullName;
        seed?.Invoke(local);
        var api = server.SignedIn("sync");
        var store = new SyncStore(Path.Combine(dir, "Sync"), new Settings(Path.Combine(dir, "settings.json")));
        var engine = NewEngine(api, store, dir);
        engine.SetAccount((await api.MeAsync())!.Id);
        engine.SetLocalFolder(local);
        // The returned folder's Id becomes the root that RemoteAsync lists from and that
        // PutRemoteAsync uploads into by default.
        var remote = await engine.UseRemoteFolderAsync();
        engine.SetMode(mode);
        engine.SetIgnorePatterns(ignore);
        engine.SetEnabled(true);
        await SettleAsync(engine);
        // A first pass that finds local files stops at NeedsConfirmation, as the first test shows;
        // confirming and settling again means every rig starts fully synced.
        if (engine.Status.Kind == SyncStatusKind.NeedsConfirmation)
        {
            await engine.ConfirmPlan();
            await SettleAsync(engine);
        }
        return new Rig(engine, api, local, remote.Id, store);
    }

    /// <summary>
    /// SettleTime of zero lets a requested pass start at once. MassDeleteThreshold of 3 is what
    /// makes deleting three files trip the confirmation gate in the deletion test. Local deletions
    /// go to a Trash folder inside the test's own directory.
    /// </summary>
    private SyncEngine NewEngine(ApiClient api, SyncStore store, string dir) =>
        new(api, server.TransfersFor(api), store, new SyncOptions
        {
            SettleTime = TimeSpan.Zero,
            MassDeleteThreshold = 3,
            Trash = new LocalTrash(Path.Combine(dir, "Trash")),
        });

    private static async Task SettleAsync(SyncEngine engine)
    {
        await engine.RequestSync("test");
        // Polls every 50 ms while a pass is pending and stops after 200 polls, about ten seconds,
        // without failing; the assertions that follow catch a pass that never finished.
        for (var i = 0; engine.IsPassPending && i < 200; i++) await Task.Delay(50);
    }

    private static void Write(string root, string path, string text)
    {
        var full = Path.Combine(root, path);
        // Parent folders are created first so nested paths such as docs/b.txt can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    /// <summary>
    /// Flattens the remote tree into slash-joined relative paths by recursing into each folder. A
    /// folder is both its own key and the prefix of its children, so docs holding b.txt gives the
    /// keys "docs" and "docs/b.txt".
    /// </summary>
    private async Task<Dictionary<string, Node>> RemoteAsync(Rig rig, string? folder = null)
    {
        var items = (await rig.Api.ListAsync(folder ?? rig.RemoteId))!.Items;
        var all = new Dictionary<string, Node>();
        foreach (var n in items)
        {
            all[n.Name] = n;
            if (n.IsFolder)
                foreach (var (path, child) in await RemoteAsync(rig, n.Id)) all[n.Name + "/" + path] = child;
        }
        return all;
    }

    private async Task<Node> PutRemoteAsync(Rig rig, string name, string text, string? parent = null)
    {
        // The source file sits in its own GUID folder outside the synced folder, so the uploaded
        // node takes the given name and the engine never sees the file as a local change.
        var file = Path.Combine(server.Temp, Guid.NewGuid().ToString("N"), name);
        Write(Path.GetDirectoryName(file)!, name, text);
        return await server.TransfersFor(rig.Api).UploadAndWaitAsync(SeldaRia.Core.Transfers.UploadSource.FromFile(file), parent ?? rig.RemoteId, false);
    }

    [Fact]
    public async Task FirstSyncAsksThenUploadsFilesAndSubfolders()
    {
        // Setup is done by hand instead of through StartAsync, because StartAsync would confirm
        // the plan before the test could inspect it.
        var dir = Path.Combine(server.Temp, Guid.NewGuid().ToString("N"));
        var local = Directory.CreateDirectory(Path.Combine(dir, "Synced")).FullName;
        Write(local, "a.txt", "alpha");
        Write(local, "docs/b.txt", "bravo");
        var api = server.SignedIn("first");
        var engine = NewEngine(api, new SyncStore(Path.Combine(dir, "Sync"), new Settings(Path.Combine(dir, "s.json"))), dir);
        engine.SetAccount((await api.MeAsync())!.Id);
        engine.SetLocalFolder(local);
        var remote = await engine.UseRemoteFolderAsync();
        engine.SetEnabled(true);
        await SettleAsync(engine);

        Assert.Equal(SyncStatusKind.NeedsConfirmation, engine.Status.Kind);
        Assert.True(engine.Status.Summary!.FirstSync);
        // Two files and one subfolder are counted in the plan; the empty listing that follows
        // shows nothing is sent before ConfirmPlan.
        Assert.Equal((2, 1), (engine.Status.Summary.Uploads, engine.Status.Summary.Folders));
        Assert.Empty((await api.ListAsync(remote.Id))!.Items);

        await engine.ConfirmPlan();
        await SettleAsync(engine);
        // Store is null because only RemoteAsync uses this rig, and it never reads Store.
        var rig = new Rig(engine, api, local, remote.Id, null!);
        Assert.Equal(["a.txt", "docs", "docs/b.txt"], (await RemoteAsync(rig)).Keys.Order());
        Assert.Equal(SyncStatusKind.Idle, engine.Status.Kind);
    }

    [Fact]
    public async Task RemoteAdditionIsDownloaded()
    {
        var rig = await StartAsync();
        var folder = await rig.Api.CreateFolderAsync("photos", rig.RemoteId);
        await PutRemoteAsync(rig, "c.txt", "charlie", folder!.Id);
        await SettleAsync(rig.Engine);
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(rig.Local, "photos", "c.txt")));
    }

    [Fact]
    public async Task EditOnBothSidesKeepsBothCopies()
    {
        var rig = await StartAsync(seed: l => Write(l, "a.txt", "original"));
        var before = (await RemoteAsync(rig))["a.txt"];
        Write(rig.Local, "a.txt", "changed on this PC");
        await PutRemoteAsync(rig, "a.txt", "changed in the cloud, longer");
        // Uploading a new a.txt and trashing the old node makes the remote copy a different node
        // from the one last synced, while the local copy was also edited.
        await rig.Api.BulkAsync("trash", [before.Id]);
        await SettleAsync(rig.Engine);

        Assert.Equal("changed in the cloud, longer", File.ReadAllText(Path.Combine(rig.Local, "a.txt")));
        // The cloud version keeps the original name. The local edit survives as exactly one
        // conflict copy, which is also uploaded.
        var copy = Assert.Single(Directory.GetFiles(rig.Local), f => SyncPath.IsConflictCopy(Path.GetFileName(f)));
        Assert.Equal("changed on this PC", File.ReadAllText(copy));
        Assert.Contains(Path.GetFileName(copy), (await RemoteAsync(rig)).Keys);
    }

    [Fact]
    public async Task LocalRenameAndMoveAreReplayedRemotely()
    {
        var rig = await StartAsync(seed: l =>
        {
            Write(l, "a.txt", "alpha");
            Directory.CreateDirectory(Path.Combine(l, "docs"));
        });
        var id = (await RemoteAsync(rig))["a.txt"].Id;
        // Moves the file into another folder under a new name; the unchanged id checked below
        // shows the existing remote node was moved rather than a new one uploaded.
        File.Move(Path.Combine(rig.Local, "a.txt"), Path.Combine(rig.Local, "docs", "renamed.txt"));
        await SettleAsync(rig.Engine);

        var remote = await RemoteAsync(rig);
        Assert.Equal(id, remote["docs/renamed.txt"].Id);
        Assert.DoesNotContain("a.txt", remote.Keys);
    }

    [Fact]
    public async Task DeletionsInTwoWayAndTheLargeDeletionGate()
    {
        var rig = await StartAsync(seed: l =>
        {
            foreach (var name in new[] { "1.txt", "2.txt", "3.txt", "4.txt", "5.txt" }) Write(l, name, name);
        });
        File.Delete(Path.Combine(rig.Local, "1.txt"));
        // A single deletion stays under the threshold of 3 and is replayed remotely at once.
        await SettleAsync(rig.Engine);
        Assert.DoesNotContain("1.txt", (await RemoteAsync(rig)).Keys);

        var two = (await RemoteAsync(rig))["2.txt"];
        // In two-way mode a remote trash is replayed locally.
        await rig.Api.BulkAsync("trash", [two.Id]);
        await SettleAsync(rig.Engine);
        Assert.False(File.Exists(Path.Combine(rig.Local, "2.txt")));

        foreach (var name in new[] { "3.txt", "4.txt", "5.txt" }) File.Delete(Path.Combine(rig.Local, name));
        // Three deletions in one pass reach MassDeleteThreshold, so the pass waits with
        // RemoteDeletes at 3. Files 3, 4 and 5 stay remote until ConfirmPlan.
        await SettleAsync(rig.Engine);
        Assert.Equal(SyncStatusKind.NeedsConfirmation, rig.Engine.Status.Kind);
        Assert.Equal(3, rig.Engine.Status.Summary!.RemoteDeletes);
        Assert.Equal(3, (await RemoteAsync(rig)).Count);
        await rig.Engine.ConfirmPlan();
        await SettleAsync(rig.Engine);
        Assert.Empty(await RemoteAsync(rig));
    }

    [Fact]
    public async Task UploadOnlyAndDownloadOnlyMoveOneWay()
    {
        // Upload-only sends mine.txt but never pulls theirs.txt. Download-only is the mirror case,
        // so there the remote holds only theirs.txt.
        var up = await StartAsync(SyncMode.UploadOnly);
        Write(up.Local, "mine.txt", "mine");
        await PutRemoteAsync(up, "theirs.txt", "theirs");
        await SettleAsync(up.Engine);
        Assert.Contains("mine.txt", (await RemoteAsync(up)).Keys);
        Assert.False(File.Exists(Path.Combine(up.Local, "theirs.txt")));

        var down = await StartAsync(SyncMode.DownloadOnly);
        Write(down.Local, "mine.txt", "mine");
        await PutRemoteAsync(down, "theirs.txt", "theirs");
        await SettleAsync(down.Engine);
        Assert.Equal(["theirs.txt"], (await RemoteAsync(down)).Keys);
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(down.Local, "theirs.txt")));
    }

    [Fact]
    public async Task IgnorePatternsAreSkipped()
    {
        var rig = await StartAsync(seed: l =>
        {
            Write(l, "keep.txt", "k");
            Write(l, "debug.log", "d");
            Write(l, "node_modules/x.js", "x");
            Write(l, "Thumbs.db", "t");
        }, ignore: ["*.log", "node_modules/"]);
        // Only keep.txt reaches the remote. *.log matches debug.log, node_modules/ drops the whole
        // folder, and Thumbs.db is skipped even though no pattern names it.
        Assert.Equal(["keep.txt"], (await RemoteAsync(rig)).Keys);
    }

    [Fact]
    public async Task StateSurvivesARestartAndNothingIsUploadedTwice()
    {
        var rig = await StartAsync(seed: l => Write(l, "a.txt", "alpha"));
        var id = (await RemoteAsync(rig))["a.txt"].Id;
        // The first engine is disposed before a second one is built over the same SyncStore and
        // the same test folder, so the Trash path matches.
        rig.Engine.Dispose();

        var again = NewEngine(rig.Api, rig.Store, Path.GetDirectoryName(rig.Local)!);
        // A RecordCount of 1 shows that the record for a.txt was loaded from the store. Only
        // SetAccount is called on the new engine before the pass.
        Assert.Equal(1, again.RecordCount);
        again.SetAccount((await rig.Api.MeAsync())!.Id);
        await SettleAsync(again);
        // No pass work and the same single node id mean nothing was uploaded again.
        Assert.Equal(0, again.LastPassWork);
        Assert.Equal(id, Assert.Single(await RemoteAsync(rig)).Value.Id);
    }

    [Fact]
    public async Task PauseKeepsAPassFromStarting()
    {
        var rig = await StartAsync();
        // While paused, SettleAsync's request must not start a pass. PassCount stays put and
        // later.txt stays local until Resume lets the next request upload it.
        rig.Engine.Pause();
        var passes = rig.Engine.PassCount;
        Write(rig.Local, "later.txt", "later");
        await SettleAsync(rig.Engine);
        Assert.Equal(passes, rig.Engine.PassCount);
        Assert.Equal(SyncStatusKind.Paused, rig.Engine.Status.Kind);
        Assert.Empty(await RemoteAsync(rig));

        rig.Engine.Resume();
        await SettleAsync(rig.Engine);
        Assert.Contains("later.txt", (await RemoteAsync(rig)).Keys);
    }
}

/*
 * Runs uploads and downloads against an API client and its storage client, keeping each one as a
 * Transfer in an observable list that is changed on the UI thread. An upload either resumes an
 * existing session or opens a new one. It then signs part URLs in batches of 100, PUTs each part
 * with retries and backoff, and completes the session to get the node. A download resolves a URL,
 * streams it into a hidden .part file and moves that file over the destination. The queued entry
 * points (Upload, UploadFile, Download) share a three-slot semaphore, while the awaited variants
 * and shared downloads bypass it. Each queued transfer keeps a RetryAction that reruns its start
 * with a fresh CancellationTokenSource.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Transfers;

/// <summary>
/// One instance serves both directions and owns the transfer list and the gate that limits queued
/// transfers.
/// </summary>
public sealed class Transfers
{
    ApiClient api;
    public Transfers(ApiClient api, OfflineLibrary offline)
    {
        this.api = api;
        // Sized to ParallelFiles (3): a fourth queued transfer waits in WaitAsync until a running
        // one releases its slot in its finally block.
        _fileGate = new SemaphoreSlim(ParallelFiles);
        Items = new ObservableCollection<Transfer>();
        Offline = offline;
    }

    /// <summary>Source parts in flight per upload. Bounds the concurrent connections to Storage.</summary>
    const int ParallelParts = 4;
    /// <summary>Uploads and downloads in parallel.</summary>
    const int ParallelFiles = 3;
    readonly SemaphoreSlim _fileGate;
    /// <summary>
    /// Add and ClearFinished change this only through UiThread.Run, and Add inserts at index 0 so
    /// the newest transfer comes first.
    /// </summary>
    public ObservableCollection<Transfer> Items { get; }
    public OfflineLibrary Offline { get; }
    /// <summary>
    /// Read when each download starts; a null delegate or a null result falls back to
    /// AppPaths.PublicDownloads.
    /// </summary>
    public Func<string>? DownloadFolder { get; set; }
    /// <summary>Fires on the UI thread for each folder and queued file an upload creates.</summary>
    public event Action<Node>? Uploaded;
    public IEnumerable<Transfer> Active => Items.Where(t => t.IsActive);

    /// <summary>
    /// Example: two active transfers with 100 and 300 total bytes and 50 and 150 done give 200 /
    /// 400 = 0.5; with no active transfers, or totals of zero, it returns 0 instead of dividing by
    /// zero.
    /// </summary>
    public double OverallFraction
    {
        get
        {
            // Materialised once so both sums see the same set while other threads change states.
            var active = Active.ToList();
            var total = active.Sum(t => t.TotalBytes);
            return total > 0 ? (double)active.Sum(t => t.DoneBytes) / total : 0;
        }
    }

    public void ClearFinished() => UiThread.Run(() =>
    {
        // The snapshot from ToList lets items be removed without modifying the collection being
        // enumerated.
        foreach (var t in Items.Where(t => !t.IsActive).ToList()) Items.Remove(t);
    });

    void Add(Transfer t) => UiThread.Run(() => Items.Insert(0, t));

    /// <summary>
    /// Paths that are neither an existing directory nor an existing file are skipped silently;
    /// folder uploads are not awaited, so this returns before any remote folder exists.
    /// </summary>
    public void Upload(IEnumerable<string> paths, string? parent)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
                _ = UploadFolderAsync(path, parent);
            else if (File.Exists(path))
                UploadFile(UploadSource.FromFile(path), parent);
        }
    }

    /// <summary>
    /// Mirrors a local tree: it creates the remote folder, then walks the entries in sorted order,
    /// awaiting subfolders so each child folder has an Id before its files are queued under it,
    /// while files are only queued, not awaited.
    /// </summary>
    async Task UploadFolderAsync(string dir, string? parent)
    {
        try
        {
            // TrimEnd makes a path with a trailing separator such as "pics/" yield "pics" rather
            // than an empty name.
            var folder = await api.CreateFolderAsync(Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)), parent);
            // Before any contents go up: the folder shows as soon as it exists, the files in it arrive after.
            UiThread.Run(() => Uploaded?.Invoke(folder));
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir).Order())
            {
                var entryName = Path.GetFileName(entry);
                // Dotfiles and the desktop.ini and Thumbs.db metadata files are not uploaded.
                if (entryName.StartsWith('.') || entryName is "desktop.ini" or "Thumbs.db") continue;
                if (Directory.Exists(entry))
                    await UploadFolderAsync(entry, folder.Id);
                else
                    UploadFile(UploadSource.FromFile(entry), folder.Id);
            }
        }
        catch (Exception ex)
        {
            // Any failure, even after some files were already queued, appears as a single failed
            // zero-byte transfer named after the directory; files already queued keep running.
            var t = new Transfer(Path.GetFileName(dir), TransferDirection.Upload, 0);
            Add(t);
            t.Fail(ex);
        }
    }

    public Transfer UploadFile(UploadSource source, string? parent)
    {
        var transfer = new Transfer(source.Name, TransferDirection.Upload, source.Size);
        Add(transfer);
        // A retry reuses the same Transfer, whose UploadId was set by the first run, so
        // RunUploadAsync resumes that session instead of opening a new one.
        transfer.RetryAction = () => StartUpload(transfer, source, parent);
        StartUpload(transfer, source, parent);
        return transfer;
    }

    void StartUpload(Transfer transfer, UploadSource source, string? parent)
    {
        // Every start gets a new token source so that a retry after a cancellation does not begin
        // already cancelled.
        transfer.Cts = new CancellationTokenSource();
        var ct = transfer.Cts.Token;
        // Passing CancellationToken.None always schedules the task; cancellation is observed by
        // the gate wait and by the upload itself.
        _ = Task.Run(async () =>
        {
            await _fileGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var node = await RunUploadAsync(source, parent, transfer, ct).ConfigureAwait(false);
                // The transfer is done first, then the notice.
                UiThread.Run(() =>
                {
                    // Setting DoneBytes to the full size fills the bar even when the last
                    // throttled progress report was below it.
                    transfer.DoneBytes = source.Size;
                    transfer.State = TransferState.Done;
                    Uploaded?.Invoke(node);
                });
            }
            catch (OperationCanceledException)
            {
                UiThread.Run(() => transfer.State = TransferState.Cancelled);
            }
            catch (Exception ex)
            {
                transfer.Fail(ex);
            }
            finally { _fileGate.Release(); }
        }, CancellationToken.None);
    }

    /// <summary>Same pipeline as the queue, but awaited, and the uploaded node is the answer. A cancellation marks the item cancelled and propagates.</summary>
    /// <param name="visible">Whether the uploading UI lists it at all.</param>
    /// <param name="resumeUploadId">An unfinished session to resume: it is asked for and, if it is still there, carries on where it stopped instead of starting.</param>
    /// <param name="onSession">The session, as soon as the server has an id for it.</param>
    public async Task<Node> UploadAndWaitAsync(UploadSource source, string? parent, bool visible = true, CancellationToken ct = default,
        string? resumeUploadId = null, Action<string>? onSession = null)
    {
        // Seeding UploadId makes RunUploadAsync try to resume that session first.
        var t = new Transfer(source.Name, TransferDirection.Upload, source.Size) { UploadId = resumeUploadId };
        // Invisible transfers still track progress and state but never appear in Items.
        if (visible) Add(t);
        try
        {
            var node = await RunUploadAsync(source, parent, t, ct, onSession).ConfigureAwait(false);
            UiThread.Run(() => { t.DoneBytes = source.Size; t.State = TransferState.Done; });
            return node;
        }
        catch (OperationCanceledException)
        {
            UiThread.Run(() => t.State = TransferState.Cancelled);
            throw;
        }
        catch (Exception ex)
        {
            t.Fail(ex);
            throw;
        }
    }

    /// <summary><para>Parts are signed in batches of 100, and each batch is sent with at most <see cref="ParallelParts"/> parts in flight.</para>
    /// <para>Progress is kept per part rather than added up gross, so a retried part re-counts only itself. Storage gets one part-size request per part, streamed from the file positioned at its offset.</para></summary>
    async Task<Node> RunUploadAsync(UploadSource source, string? parent, Transfer transfer, CancellationToken ct, Action<string>? onSession = null)
    {
        UploadSession? upload = null;
        // A resume lookup that fails with ApiException, for example when the session is gone,
        // falls through to a new session; any other exception propagates.
        if (transfer.UploadId is { } wanted)
        {
            try { upload = await api.UploadStatusAsync(wanted, ct).ConfigureAwait(false); }
            catch (ApiException) { }
        }
        upload ??= await api.StartUploadAsync(source.Name, source.Size, parent, source.Mime, ct).ConfigureAwait(false);
        // Stored on the transfer so a later retry of this same item resumes this session.
        transfer.UploadId = upload.Id;
        onSession?.Invoke(upload.Id);
        // Cleared so per-part counts from an earlier attempt do not add to the new sum.
        transfer.PartBytes.Clear();
        var uploadId = upload.Id;
        // Captures the id so a cancel can end the session on the server; the result of the cancel
        // call is ignored.
        transfer.OnCancel = () => _ = api.CancelUploadAsync(uploadId).ContinueWith(_ => { }, TaskScheduler.Default);
        UiThread.Run(() => transfer.State = TransferState.Running);

        // Example: PartCount 5 with parts 1 and 3 reported as uploaded gives pending [2, 4, 5]; a
        // PartCount of 0 gives no parts, and the upload goes straight to completion.
        var done = upload.UploadedParts.Select(p => p.PartNumber).ToHashSet();
        var pending = upload.PartCount > 0
            ? Enumerable.Range(1, upload.PartCount).Where(n => !done.Contains(n)).ToList()
            : [];
        // Parts already on the server count at full length, so a resumed upload's progress starts
        // where it stopped.
        foreach (var n in done) transfer.PartBytes[n] = PartLength(n, upload, source.Size);
        transfer.Progress(transfer.PartBytes.Values.Sum());

        // Example: 250 pending parts become batches of 100, 100 and 50, each signed with a single
        // call before any of its parts are sent.
        foreach (var batch in pending.Chunk(100))
        {
            // Concurrent because parallel SendPartAsync calls replace entries when a 403 forces a
            // part to be signed again.
            var urls = new ConcurrentDictionary<int, string>(await SignedAsync(upload.Id, batch, ct).ConfigureAwait(false));
            // At most four parts are sent at a time; the first part that throws cancels the rest
            // of the batch and faults the loop.
            await Parallel.ForEachAsync(batch,
                new ParallelOptions { MaxDegreeOfParallelism = ParallelParts, CancellationToken = ct },
                async (n, token) => await SendPartAsync(n, upload, source, urls, transfer, token).ConfigureAwait(false)).ConfigureAwait(false);
        }
        // Checked again so a cancellation that arrives between batches never completes the
        // session.
        ct.ThrowIfCancellationRequested();
        return await api.CompleteUploadAsync(upload.Id, ct).ConfigureAwait(false);
    }

    /// <summary>Every part is the server's part size; the last one is what is left over.</summary>
    static long PartLength(int n, UploadSession upload, long size) =>
        n == upload.PartCount ? (upload.Size ?? size) - upload.PartSize * (upload.PartCount - 1) : upload.PartSize;

    /// <summary>
    /// Maps part number to URL; duplicate part numbers in the reply would make ToDictionary throw.
    /// </summary>
    async Task<Dictionary<int, string>> SignedAsync(string id, IEnumerable<int> parts, CancellationToken ct) =>
        (await api.SignPartsAsync(id, parts, ct).ConfigureAwait(false)).Parts
            .ToDictionary(p => p.PartNumber, p => p.Url);

    /// <summary>One request per attempt, exactly one attempt in flight per part: retries re-open the source at that part's offset. A 403 means the URL is no longer accepted, so the part is signed once more and retried on the fresh URL.</summary>
    async Task SendPartAsync(int n, UploadSession upload, UploadSource source, ConcurrentDictionary<int, string> urls, Transfer transfer, CancellationToken ct)
    {
        // The cast to long comes before the multiplication so large files do not overflow int.
        // Example: part 3 with 8 MiB parts starts at 16 MiB.
        var offset = (long)(n - 1) * upload.PartSize;
        // Example: with PartSize 8 MiB, PartCount 3 and a 20 MiB file, parts 1 and 2 are 8 MiB,
        // and part 3 is 20 − 16 = 4 MiB.
        var length = PartLength(n, upload, source.Size);
        var attempt = 0;

        // Overwrites only this part's count and re-sums all parts, so a retried part restarting
        // from 0 lowers the total instead of counting twice.
        void Report(long sent)
        {
            transfer.PartBytes[n] = sent;
            transfer.Progress(transfer.PartBytes.Values.Sum());
        }

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // A missing URL is not retried; it ends the part, and with it the upload.
            if (!urls.TryGetValue(n, out var url))
                throw new ApiException(0, $"Missing upload URL for part {n}");
            int status;
            try
            {
                // Unbuffered: PartContent reads the file in its own chunks.
                await using var stream = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 1, FileOptions.Asynchronous);
                stream.Seek(offset, SeekOrigin.Begin);
                using var content = new PartContent(stream, length, Report);
                using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
                // Only the status code is needed, so the body is never buffered.
                using var res = await api.Storage.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                status = (int)res.StatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                // After the fifth network failure the part gives up; otherwise -1 marks the
                // attempt as a network failure rather than an HTTP status.
                if (attempt >= 4) throw new ApiException(0, "Upload interrupted. Check your connection.");
                status = -1;
            }
            if (status is >= 200 and < 300)
            {
                Report(length);
                return;
            }
            // A 403 re-signs just this part and stores the fresh URL for the next attempt.
            if (status == 403)
                foreach (var (number, fresh) in await SignedAsync(upload.Id, [n], ct).ConfigureAwait(false)) urls[number] = fresh;
            // An HTTP error on the fifth attempt throws with its status; network failures stopped
            // earlier in the catch.
            if (attempt >= 4 && status > 0) throw new ApiException(status, $"Storage refused part {n} (HTTP {status})");
            // Resets this part's progress before retrying, since the next attempt resends from the
            // part's start.
            Report(0);
            // Waits (attempt + 1)² seconds, so 1, 4, 9 and 16 seconds between at most five
            // attempts; the wait itself is cancellable.
            await Task.Delay(TimeSpan.FromSeconds((attempt + 1) * (attempt + 1)), ct).ConfigureAwait(false);
            attempt++;
        }
    }

    /// <summary>
    /// Request body that writes exactly length bytes from the stream's current position and reports
    /// bytes sent along the way.
    /// </summary>
    sealed class PartContent : HttpContent
    {
        Stream source;
        long length;
        Action<long> onSent;
        public PartContent(Stream source, long length, Action<long> onSent) { this.source = source; this.length = length; this.onSent = onSent; }
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            // Reads are capped at what remains, so a part never reads into the next part's bytes.
            var buffer = new byte[128 * 1024];
            var left = length;
            long sent = 0, lastReport = 0;
            while (left > 0)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct).ConfigureAwait(false);
                // End of stream before length bytes means the file shrank; SendPartAsync treats
                // this IOException as retryable.
                if (read <= 0) throw new IOException("The file got shorter while it was uploading");
                await stream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                left -= read;
                sent += read;
                // Reports only after more than 256 KiB since the last report; the caller's
                // Report(length) records the final full count on success.
                if (sent - lastReport > 256 * 1024) { onSent(sent); lastReport = sent; }
            }
        }

        /// <summary>
        /// A known length lets the request carry a Content-Length header instead of chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long len)
        {
            len = length;
            return true;
        }
    }

    /// <summary>
    /// The URL is resolved inside the task after the gate is taken, and again on every retry,
    /// rather than once up front.
    /// </summary>
    public Transfer Download(string name, long size, Func<CancellationToken, Task<string>> resolve, string? destination = null, Action<string>? onSaved = null)
    {
        var transfer = new Transfer(name, TransferDirection.Download, size);
        Add(transfer);
        transfer.RetryAction = () => RunDownload(transfer, name, resolve, destination, onSaved);
        RunDownload(transfer, name, resolve, destination, onSaved);
        return transfer;
    }

    void RunDownload(Transfer transfer, string name, Func<CancellationToken, Task<string>> resolve, string? destination, Action<string>? onSaved)
    {
        transfer.Cts = new CancellationTokenSource();
        var ct = transfer.Cts.Token;
        _ = Task.Run(async () =>
        {
            await _fileGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var url = await resolve(ct).ConfigureAwait(false);
                UiThread.Run(() => transfer.State = TransferState.Running);
                // An explicit destination is used as given; otherwise AppPaths.UniquePath picks a
                // path for the name in the chosen folder.
                var target = destination ?? AppPaths.UniquePath(DownloadFolder?.Invoke() ?? AppPaths.PublicDownloads, name);
                await FetchToFileAsync(url, target, transfer, ct).ConfigureAwait(false);
                UiThread.Run(() =>
                {
                    transfer.SavedTo = target;
                    transfer.DoneBytes = transfer.TotalBytes;
                    transfer.State = TransferState.Done;
                    onSaved?.Invoke(target);
                });
            }
            catch (OperationCanceledException)
            {
                UiThread.Run(() => transfer.State = TransferState.Cancelled);
            }
            catch (Exception ex)
            {
                transfer.Fail(ex);
            }
            finally { _fileGate.Release(); }
        }, CancellationToken.None);
    }

    /// <summary>Downloads a file shared with the user instead of owned by them: <paramref name="resolve"/> names where it is, then it is fetched into the library's own folder rather than a Downloads one.</summary>
    /// <param name="onSaved">Called on the UI thread once the file is in the library, right after the transfer is marked Done.</param>
    public Transfer DownloadShared(string name, long size, string? mime, string shareToken, string? sharedBy, Func<CancellationToken, Task<(string Url, string? Quality)>> resolve, Action<OfflineLibrary.Entry>? onSaved = null)
    {
        // Private: it lands in the library, not a Downloads folder. This path never takes _fileGate,
        // so it is not counted against ParallelFiles.
        var transfer = new Transfer(name, TransferDirection.Download, size, isPrivate: true);
        Add(transfer);
        transfer.RetryAction = Start;
        Start();
        return transfer;

        // A local function, so RetryAction restarts with the same captured arguments and transfer.
        void Start()
        {
            transfer.Cts = new CancellationTokenSource();
            var ct = transfer.Cts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    var (url, quality) = await resolve(ct).ConfigureAwait(false);
                    UiThread.Run(() => transfer.State = TransferState.Running);
                    // The entry's Id and FileName below are both derived from this target path.
                    var target = Offline.NewFile(name);
                    await FetchToFileAsync(url, target, transfer, ct).ConfigureAwait(false);
                    // A 480p rendition gains the suffix unless the name already says so.
                    var renditionName = name;
                    // Example: "clip.mov" at 480p becomes "clip (480p).mp4", while "clip" without
                    // an extension becomes "clip (480p)".
                    if (quality == "480p" && !name.Contains("480p"))
                        renditionName = string.Concat(Path.GetFileNameWithoutExtension(name), " (480p)", Path.HasExtension(name) ? ".mp4" : "");
                    var entry = new OfflineLibrary.Entry
                    {
                        Id = Path.GetFileNameWithoutExtension(target),
                        Name = renditionName,
                        Size = new FileInfo(target).Length,
                        Mime = mime,
                        SavedAt = DateTimeOffset.UtcNow,
                        FileName = Path.GetFileName(target),
                        ShareToken = shareToken,
                        SharedBy = sharedBy,
                        Quality = quality
                    };
                    Offline.Add(entry);
                    UiThread.Run(() =>
                    {
                        transfer.OfflineEntry = entry;
                        transfer.SavedTo = target;
                        transfer.DoneBytes = transfer.TotalBytes;
                        transfer.State = TransferState.Done;
                        onSaved?.Invoke(entry);
                    });
                }
                catch (OperationCanceledException)
                {
                    UiThread.Run(() => transfer.State = TransferState.Cancelled);
                }
                catch (Exception ex)
                {
                    transfer.Fail(ex);
                }
            }, CancellationToken.None);
        }
    }

    /// <summary>Awaited download of <paramref name="remote"/> to <paramref name="destination"/>, listed in the UI only when <paramref name="visible"/>.</summary>
    public async Task DownloadAndWaitAsync(string remote, string name, long size, string destination, bool visible = true, CancellationToken ct = default)
    {
        // Starts as Running because this path takes no gate slot and begins fetching at once.
        var t = new Transfer(name, TransferDirection.Download, size) { State = TransferState.Running };
        if (visible) Add(t);
        try
        {
            await FetchToFileAsync(remote, destination, t, ct).ConfigureAwait(false);
            UiThread.Run(() =>
            {
                t.SavedTo = destination;
                t.DoneBytes = t.TotalBytes;
                t.State = TransferState.Done;
            });
        }
        catch (OperationCanceledException)
        {
            UiThread.Run(() => t.State = TransferState.Cancelled);
            throw;
        }
        catch (Exception ex)
        {
            t.Fail(ex);
            throw;
        }
    }

    /// <summary>Streams to a hidden .part file beside the destination and only replaces the destination once the stream is complete, so an interrupted download never leaves something that looks done.</summary>
    async Task FetchToFileAsync(string remote, string destination, Transfer transfer, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Example: "/d/movie.mp4" streams into "/d/.movie.mp4.part".
        var temp = Path.Combine(Path.GetDirectoryName(destination)!, "." + Path.GetFileName(destination) + ".part");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, remote);
            var client = api.Storage;
            // URLs on the API host go through api.Http with the bearer token when one is set;
            // other URLs use the Storage client without it.
            if (api.IsApiHost(remote))
            {
                client = api.Http;
                if (api.Token is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            using var res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A 410 gets its own message; any other non-success status reports its number.
            if (!res.IsSuccessStatusCode)
                throw new ApiException((int)res.StatusCode,
                    res.StatusCode == HttpStatusCode.Gone ? "This file is no longer available" : $"Download failed (HTTP {(int)res.StatusCode})");
            // A positive Content-Length replaces the size the caller gave; an absent or zero
            // length keeps that size.
            if (res.Content.Headers.ContentLength is { } len and > 0)
                UiThread.Run(() => transfer.TotalBytes = len);
            await using (var input = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[256 * 1024];
                long total = 0, lastReport = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, ct).ConfigureAwait(false);
                    if (read <= 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    total += read;
                    // Progress is throttled to one report per more than 256 KiB; the caller sets
                    // the full count when done.
                    if (total - lastReport > 256 * 1024) { lastReport = total; transfer.Progress(total); }
                }
            }
            // Overwrites an existing destination only after the whole body has been written and
            // the output closed.
            File.Move(temp, destination, true);
        }
        catch
        {
            // The partial file is removed on any failure, including cancellation; a failed delete
            // is ignored so the original exception is the one rethrown.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }
}

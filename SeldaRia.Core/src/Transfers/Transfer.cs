using System.Collections.Concurrent;
using System;
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Transfers;

/// <summary>A single download or upload. Bound by the UI; updated from background threads.</summary>
public sealed partial class Transfer : ObservableObject
{
    /// <summary>Cancellation for the in-flight request.</summary>
    internal CancellationTokenSource? Cts;

    /// <summary>Called when the transfer is aborted so the caller can tear down transport state
    /// (e.g. tell the server to discard pending upload parts).</summary>
    internal Action? OnCancel;

    /// <summary>Re-queues the operation behind a fresh Api call. Created by whoever started the
    /// transfer, since retry just means "do the same call again".</summary>
    internal Action? RetryAction;

    internal string? UploadId;

    /// <summary>
    /// Bytes done per part, for multipart uploads. Each part reports its absolute progress here; the
    /// total is the sum. A plain Progress(long) doesn't work because parts upload in parallel — reporting
    /// "part 7's bytes" would just bounce the bar between parts.
    /// </summary>
    internal readonly ConcurrentDictionary<int, long> PartBytes = new();
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Name { get; }
    public TransferDirection Direction { get; }

    // Uploads can be marked private.
    public bool IsPrivate { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Fraction))]
    private long totalBytes;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Fraction))]
    private long doneBytes;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Fraction), nameof(IsActive), nameof(CanRetry))]
    private TransferState state = TransferState.Waiting;
    [ObservableProperty] private string? error;
    [ObservableProperty] private string? savedTo;
    [ObservableProperty] private OfflineLibrary.Entry? offlineEntry;
    [ObservableProperty] private double speed; // bytes/sec, smoothed

    /// <summary>
    /// Done always shows full, even with an unknown total of zero; the clamp stops DoneBytes above
    /// TotalBytes from showing more than 100%.
    /// </summary>
    public double Fraction => State == TransferState.Done
        ? 1
        : TotalBytes > 0 ? Math.Clamp((double)DoneBytes / TotalBytes, 0, 1) : 0;

    public bool IsActive => State is TransferState.Waiting or TransferState.Running;

    public bool CanRetry =>
        State is TransferState.Failed or TransferState.Cancelled && RetryAction is not null;

    public Transfer(string name, TransferDirection direction, long totalBytes,
                    bool isPrivate = false)
    {
        Name = name;
        Direction = direction;
        TotalBytes = totalBytes;
        IsPrivate = isPrivate;
    }

    /// <summary>Runs the captured operation again from scratch (transfers aren't resumable).</summary>
    public void Retry()
    {
        if (!CanRetry)
        {
            return;
        }

        // Error is cleared before the new call starts, so a fresh failure replaces it instead of a
        // stale one lingering.
        State = TransferState.Waiting;
        Error = null;
        RetryAction?.Invoke();
    }

    // speed sampling — touched from background progress callbacks
    private long _speedBytes;
    private DateTimeOffset _speedAt = DateTimeOffset.UtcNow;

    public void Cancel()
    {
        if (!IsActive)
        {
            return;
        }

        // State is set before the token fires, so a failure from the aborted request finds it
        // already Cancelled.
        State = TransferState.Cancelled;
        Cts?.Cancel();
        OnCancel?.Invoke();
    }

    /// <summary>Called from background threads — marshals onto the UI dispatcher.</summary>
    internal void Progress(long done) => UiThread.Run(() =>
    {
        DoneBytes = done;

        // Speed sampling matters for every transfer type — multipart parts all resolve to the single
        // total here, so this is what gives the row a live speed readout.

        var now = DateTimeOffset.UtcNow;
        var seconds = (now - _speedAt).TotalSeconds;
        // Samples closer together than half a second are skipped so short bursts don't make the
        // readout jitter.
        if (seconds >= 0.5d)
        {
            // A negative delta, such as progress restarting from zero after a retry, counts as
            // zero speed rather than a negative reading.
            var inst = Math.Max(0L, done - _speedBytes) / seconds;
            // The first sample is taken as is, and later samples blend 60% old with 40% new: a
            // previous 1,000,000 B/s and a new 2,000,000 B/s give 1,400,000 B/s.
            Speed = Speed <= 0 ? inst : (Speed * 0.6) + (inst * 0.4); // smoothed
            _speedBytes = done;
            _speedAt = now;
        }
    });

    internal void Fail(Exception e) => UiThread.Run(() =>
    {
        // Once cancelled, the aborted request's resulting error must not turn the row into Failed.
        if (State == TransferState.Cancelled)
        {
            return;
        }

        State = TransferState.Failed;
        // Only API and I/O messages reach the user; anything else gets a generic message, with
        // full details going to the log.
        Error = e is ApiException or IOException ? e.Message : "Something went wrong";
        Log.Warn("transfers", $"{Direction} {Name} failed: {e}");
    });
}

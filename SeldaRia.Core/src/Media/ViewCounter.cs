using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Media;

/// <summary>
/// Counts watched time and meters it to the backend — a native port of the
/// web viewer's <c>ViewCounter</c>.
/// <para>
/// Only the time actually played accumulates — buffering, scrubbing, and
/// background-tab stalls alone never qualify. At the threshold (capped at
/// half the video for short clips) a single qualify is sent.
/// </para>
/// </summary>
public sealed partial class ViewCounter : ObservableObject
{
    private ApiClient _api;
    private string _token;
    private string _sessionId;
    /// <summary>
    /// Kept as a double so the Min with half the duration in Required does not truncate.
    /// </summary>
    private readonly double _qualifyAfter;

    // Time tracking — deltas between timer ticks. Scrubs and stalls never
    // count: a delta only accrues when it roughly matches the wall-clock
    // interval and the speed, so jumping around can't qualify.
    private double? _duration;
    private double? _lastPosition;
    /// <summary>
    /// Meaningful only while _lastPosition is set; the first playing tick after a pause accrues
    /// nothing.
    /// </summary>
    private long _lastAt; // Stopwatch ticks
    private bool _sent;

    public ViewCounter(ApiClient api, string token, string? sessionId, int qualifyAfter)
    {
        _api = api;
        _token = token;
        // With no caller-supplied session, every new counter reports as a fresh session.
        _sessionId = sessionId ?? Guid.NewGuid().ToString();
        _qualifyAfter = qualifyAfter;
    }

    /// <summary>
    /// Seconds of genuine playback accumulated this session.
    /// </summary>
    [ObservableProperty]
    public partial double Watched { get; private set; }

    [ObservableProperty]
    public partial string? Outcome { get; private set; }

    /// <summary>
    /// Seconds required: the server threshold, capped at half the video for
    /// short clips. Falls back to the plain threshold until duration is
    /// known.
    /// </summary>
    public double Required =>
        _duration is not null
            ? System.Math.Min(_qualifyAfter, System.Math.Max(5, _duration.Value / 2))
            : _qualifyAfter;

    /// <summary>
    /// Feed the current playback position every ~250ms. Accumulates only the
    /// wall-clock time that actually passed between ticks, so a stalled
    /// decoder or a background tab never counts as watching.
    /// </summary>
    public void Update(double position, bool playing, double rate, double? duration)
    {
        // A NaN or infinite position is dropped without updating _lastAt, so the next tick's
        // elapsed time covers both intervals.
        if (!double.IsFinite(position))
        {
            return;
        }

        // An unknown or zero duration leaves the last good value in place rather than clearing it.
        if (duration is { } d && double.IsFinite(d) && d > 0)
        {
            _duration = d;
        }

        long now = Stopwatch.GetTimestamp();

        if (playing && _lastPosition is { } last)
        {
            double delta = position - last;
            double realElapsed = Stopwatch.GetElapsedTime(_lastAt, now).TotalSeconds;

            // Accrue only plausible forward deltas; scrubbing and
            // buffering stalls fail this check and drop out.
            if (delta > 0 && delta <= realElapsed * System.Math.Max(1, rate) + 0.75)
            {
                Watched += delta;
            }
        }

        // Pausing clears the anchor, so time spent paused can never show up as a forward delta on
        // resume.
        _lastPosition = playing ? position : null;
        _lastAt = now;

        if (!_sent && Watched >= Required)
        {
            // Set before the call goes out, so ticks arriving during the request never send a
            // second qualify, and a failed send is not tried again.
            _sent = true;
            // Fire-and-forget; QualifyAsync catches its own exceptions, so nothing escapes
            // unobserved.
            _ = QualifyAsync(retry: true);
        }
    }

    private async Task QualifyAsync(bool retry)
    {
        try
        {
            var response = await _api.QualifyAsync(_token, _sessionId, _duration);

            if (response.Outcome == "too_early" && retry)
            {
                // The boundary second can land a beat before the server
                // clock; one deferred retry covers the jitter.
                await Task.Delay(2000);
                // With retry false, a second "too_early" falls through and is recorded as the
                // outcome.
                await QualifyAsync(retry: false);

                return;
            }

            // Outcome is observable and the request continues off the UI thread, so the assignment
            // is marshalled back.
            UiThread.Run(() => Outcome = response.Outcome);
            Log.Info("views", $"qualify {_sessionId}: {response.Outcome}");
        }
        catch (Exception ex)
        {
            UiThread.Run(() => Outcome = "error");
            Log.Warn("views", $"qualify failed: {ex.Message}");
        }
    }
}

using System;
using Microsoft.UI.Dispatching;
using SeldaRia.Core.Util;
using Windows.Foundation;
using Windows.Media;
using WinRT.Interop;

namespace SeldaRia.Player;

/// <summary>
/// OS media integration for the player — the flyout that appears over the
/// lock screen with transport buttons, hardware media keys, and Bluetooth
/// remotes that drive the focused app ("Now Playing").
///
/// Registered against our window explicitly via SMTC's window-association
/// interop because the app isn't a packaged UWP app (the function that
/// import builds on doesn't exist outside that context) and the main window
/// never has focus to claim implicitly. All events arrive on arbitrary
/// threads, so they marshal to the UI dispatcher before touching the player.
/// </summary>
internal sealed partial class SystemMedia : IDisposable
{
    private readonly SystemMediaTransportControls? _smtc;
    private readonly DispatcherQueue _queue;
    private string? _title;
    private bool _video;
    private MediaPlaybackStatus _status = MediaPlaybackStatus.Closed;
    private long _lastTimelineUpdate;

    public Action? Play, Pause, Next, Previous, Stop;
    public Action<double>? SeekTo;

    public SystemMedia(IntPtr hwnd)
    {
        // Captured on the constructing thread, so construct this on the UI thread; every OS event
        // is queued back onto it.
        _queue = DispatcherQueue.GetForCurrentThread();
        try
        {
            _smtc = SystemMediaTransportControlsInterop.GetForWindow(hwnd);
            // With no controls, every later Update and Dispose returns at once.
            if (_smtc == null) return;
            _smtc.IsEnabled = true;
            _smtc.IsPlayEnabled = true;
            _smtc.IsPauseEnabled = true;
            _smtc.IsStopEnabled = true;
            _smtc.ButtonPressed += OnButton;
            _smtc.PlaybackPositionChangeRequested += OnPositionRequested;
        }
        catch (Exception ex)
        {
            Log.Warn("player", "media transport controls unavailable: " + ex.Message);
            // Any failure in setup leaves the object inert rather than failing the window.
            _smtc = null;
        }
    }

    private void OnButton(SystemMediaTransportControls sender,
        SystemMediaTransportControlsButtonPressedEventArgs args)
    {
        // Only the button value is captured; the queued lambda runs later on the UI thread.
        var button = args.Button;
        _queue.TryEnqueue(() =>
        {
            // Buttons without a case are ignored.
            switch (button)
            {
                case SystemMediaTransportControlsButton.Play:
                    Play?.Invoke();
                    break;
                case SystemMediaTransportControlsButton.Pause:
                    Pause?.Invoke();
                    break;
                case SystemMediaTransportControlsButton.Stop:
                    Stop?.Invoke();
                    break;
                case SystemMediaTransportControlsButton.Next:
                    Next?.Invoke();
                    break;
                case SystemMediaTransportControlsButton.Previous:
                    Previous?.Invoke();
                    break;
            }
        });
    }

    private void OnPositionRequested(SystemMediaTransportControls sender,
        PlaybackPositionChangeRequestedEventArgs args)
    {
        var seconds = args.RequestedPlaybackPosition.TotalSeconds;
        _queue.TryEnqueue(() => SeekTo?.Invoke(seconds));
    }

    /// <summary>
    /// Pushes the current state to the OS. Status/metadata are change-driven
    /// (each call may fire once a frame, it's a cheap diff); the timeline only
    /// goes to the OS on a slow cadence — it drifts between pushes but the real
    /// controls move on their own.
    /// </summary>
    public void Update(string? title, bool video, bool playing, bool active,
        bool hasNext, bool hasPrevious, double position, double? duration)
    {
        if (_smtc == null) return;
        try
        {
            // An inactive player reports Closed whatever the playing flag says.
            var status = !active ? MediaPlaybackStatus.Closed
                : playing ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
            // _status starts at Closed, so an inactive first call sends nothing.
            if (status != _status)
            {
                _status = status;
                _smtc.PlaybackStatus = status;
            }

            // These two flags are set on every call, without a diff.
            _smtc.IsNextEnabled = hasNext;
            _smtc.IsPreviousEnabled = hasPrevious;

            // Fields start null and false, so an untitled music item sends no metadata until
            // something changes.
            if (title != _title || video != _video)
            {
                _title = title;
                _video = video;
                var updater = _smtc.DisplayUpdater;
                // ClearAll drops the previous item's properties, so a title of the other kind does
                // not linger.
                updater.ClearAll();
                updater.Type = video ? MediaPlaybackType.Video : MediaPlaybackType.Music;
                if (video) updater.VideoProperties.Title = title;
                else updater.MusicProperties.Title = title;
                updater.Update();
            }

            long now = Environment.TickCount64;
            // The timeline is sent only for a known positive duration, and at most once per 4000
            // ms.
            if (duration is > 0 && now - _lastTimelineUpdate > 4000)
            {
                _lastTimelineUpdate = now;
                var total = TimeSpan.FromSeconds((double)duration);
                var timeline = new SystemMediaTransportControlsTimelineProperties
                {
                    StartTime = TimeSpan.Zero,
                    MinSeekTime = TimeSpan.Zero,
                    EndTime = total,
                    MaxSeekTime = total,
                    Position = TimeSpan.FromSeconds(Math.Clamp(position, 0, (double)duration)),
                };
                _smtc.UpdateTimelineProperties(timeline);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("player", "media transport controls update: " + ex.Message);
        }
    }

    /// <summary>
    /// Handlers are removed first, then the overlay is set to Closed and emptied so no stale entry
    /// remains.
    /// </summary>
    public void Dispose()
    {
        if (_smtc == null) return;
        try
        {
            _smtc.ButtonPressed -= OnButton;
            _smtc.PlaybackPositionChangeRequested -= OnPositionRequested;
            _smtc.PlaybackStatus = MediaPlaybackStatus.Closed;
            _smtc.DisplayUpdater.ClearAll();
            _smtc.DisplayUpdater.Update();
            _smtc.IsEnabled = false;
        }
        catch { }
    }
}

using SeldaRia.Player.Native;
using Microsoft.UI.Dispatching;

namespace SeldaRia.Player.Engine;

// Native VLC callbacks arrive on VLC's own thread, and rapid ones — a burst of position updates while the
// user drags the seek slider, their callbacks fire back-to-back — arrived one hop each. The dispatcher drains
// FIFO, so by the time a late intermediate update is reached its player moved on, and only the last one was
// actually shown: the slider travelled and then leapt back. Position reports therefore fold into one latest
// value, with a single hop in flight. Every other event is a distinct transition and still queues in order.
internal sealed class EngineRelay : IVlcPlayerEvents {
    private readonly DispatcherQueue _queue;
    /// <summary>
    /// Volatile because callbacks on VLC's thread and hops on the interface thread both read it
    /// after Detach clears it.
    /// </summary>
    private volatile PlayerEngine? _engine;
    private long _timeUs;
    private double _fraction;
    private int _positionQueued;
    private float _buffering;
    private int _bufferingQueued;

    public EngineRelay(PlayerEngine engine, DispatcherQueue queue) { _queue = queue; _engine = engine; }

    // If the relay escaped the engine — a callback firing past this point, or a queued hop draining after it —
    // there's nothing left to do with it but drop it.
    public void Detach() => _engine = null;

    private void Post(Action<PlayerEngine> work) {
        // There is no player to relay to once the engine has fallen loose. A hop already waiting in the queue
        // reads the field again when it runs, so one queued before Detach drops itself as well.
        if (_engine is null) return;
        // The hop runs later on the interface thread, so it re-reads the engine there and also
        // skips one that has been released since posting.
        _queue.TryEnqueue(() => { var e = _engine; if (e is not null && !e.IsReleased) work(e); });
    }

    /// <summary>
    /// Transition events post one hop each, in arrival order, and are never folded.
    /// </summary>
    public void OnStopping(VlcStoppingReason reason) => Post(e => e.Stopping(reason));
    public void OnState(VlcState state) => Post(e => e.StateChanged(state));
    public void OnBuffering(float progress) {
        Volatile.Write(ref _buffering, progress);
        // Same folding as position: one hop in flight, carrying whichever progress value is latest
        // when it runs.
        if (Interlocked.Exchange(ref _bufferingQueued, 1) == 0)
            Post(e => { Volatile.Write(ref _bufferingQueued, 0); e.BufferingChanged(Volatile.Read(ref _buffering)); });
    }
    public void OnRate(float rate) => Post(e => e.RateChanged(rate));
    public void OnCapabilities(VlcCapability caps) => Post(e => e.CapabilitiesChanged(caps));

    public void OnPosition(long timeUs, double position) {
        // Interlocked writes keep the 64-bit values whole when read from the interface thread, on
        // any platform word size.
        Interlocked.Exchange(ref _timeUs, timeUs);
        Interlocked.Exchange(ref _fraction, position);
        // Only the report that flips the flag from 0 to 1 posts a hop; later reports just
        // overwrite the stored values, which that one hop will read.
        if (Interlocked.Exchange(ref _positionQueued, 1) == 0)
            Post(e => {
                // The flag is cleared before, not after, reading the values, so a report racing this hop re-queues one.
                Volatile.Write(ref _positionQueued, 0);
                e.PositionChanged(Vlc.Sec(Interlocked.Read(ref _timeUs)), Volatile.Read(ref _fraction));
            });
    }

    /// <summary>
    /// A length of zero or less is passed on as null rather than as a zero duration.
    /// </summary>
    public void OnLength(long lengthUs) => Post(e => e.LengthChanged(lengthUs > 0 ? Vlc.Sec(lengthUs) : null));

    public void OnTracksChanged() => Post(e => e.TracksChanged());
    public void OnProgramsChanged() => Post(e => e.ProgramsChanged());
    public void OnTitlesChanged() => Post(e => e.TitlesChanged());
    public void OnTitleSelected(int index) => Post(e => e.TitleSelected(index));
    public void OnChapterSelected(int index) => Post(e => e.ChapterSelected(index));
    public void OnRecording(bool recording, string path) => Post(e => e.RecordingChanged(recording, path));
    public void OnScreenshot(string path) => Post(e => e.SnapshotTaken(path));
    public void OnMetaChanged() => Post(e => e.MetaChanged());
    public void OnArtwork(byte[] encoded) => Post(e => e.ArtworkFound(encoded));
    public void OnFrameStep(bool forward, int status) => Post(e => e.FrameStepped(forward, status));
    public void OnVout(int count) => Post(e => e.VoutChanged(count));
    public void OnVolume(float volume) => Post(e => e.VolumeReported(volume));
    public void OnMute(bool muted) => Post(e => e.MuteReported(muted));
    public void OnDevice(string device) => Post(e => e.DeviceReported(device));
}

/*
 * Plays desktop audio received over a peer data channel. Enabling playback and attaching a peer
 * open at most one channel per attempt. The first message must be a host hello; after it, string
 * messages update the sync estimator and binary messages of up to 1024 bytes are parsed into
 * jitter-buffer packets. A 10 ms timer pulls frames from the buffer, sends them to the decoder and
 * records each frame's play time so the decoder callback can schedule the PCM. Protocol and
 * channel failures tear everything down through Stop, which reports the new state.
 */
namespace Prirovia.Desktop.Media;

public sealed record KernelDesktopSoundPcm(float[] Left, float[] Right);

/// <summary>
/// Factories and timer hooks supplied by the host. CreateDecoder receives the PCM callback and an
/// error callback, and SetInterval returns a handle that is later passed to ClearInterval.
/// </summary>
public sealed class KernelDesktopSoundDeps {
    public required Func<Action<KernelDesktopSoundPcm>, Action, IKernelDesktopSoundDecoder> CreateDecoder { get; init; }
    public required Func<IKernelDesktopSoundOutput> CreateOutput { get; init; }
    public required Func<Action, double, object?> SetInterval { get; init; }
    public required Action<object?> ClearInterval { get; init; }
}

public sealed class KernelDesktopSound {
    const double FrameSeconds = 0.02;
    public const double AheadSeconds = 0.04;
    const double TickMs = 10;
    readonly KernelDesktopSoundDeps deps;
    readonly Action<string> onState;
    /// <summary>
    /// One of off, connecting, on or unavailable; only SetState changes it.
    /// </summary>
    string state = "off";
    bool enabled;
    /// <summary>
    /// Set once a channel has been tried, so repeated Attach calls open no more channels until
    /// SetEnabled(true) clears it.
    /// </summary>
    bool attempted;
    bool hello;
    bool closed;
    IKernelSoundPeer? peer;
    IKernelSoundChannel? channel;
    int ticks;
    IKernelDesktopSoundDecoder? decoder;
    IKernelDesktopSoundOutput? output;
    object? timer;
    double nextTime;
    double decodeTimestampUs;
    readonly DesktopSoundJitterBuffer jitter = new();
    DesktopSoundSyncEstimator sync = new();
    /// <summary>
    /// Play times of frames sent to the decoder, oldest first. Decoded pairs each PCM result with
    /// the oldest entry.
    /// </summary>
    readonly List<double> slots = [];

    public KernelDesktopSound(KernelDesktopSoundDeps deps, Action<string>? onState = null) {
        this.deps = deps;
        this.onState = onState ?? (_ => { });
    }

    public string State => state;
    public void SetEnabled(bool value) {
        if (closed)
            return;
        enabled = value;
        if (enabled) {
            // Clearing attempted lets a re-enable retry a channel that failed earlier.
            attempted = false;
            Open();
        } else
            Stop("off");
    }
    public void Attach(IKernelSoundPeer value) {
        if (closed)
            return;
        peer = value;
        Open();
    }
    public void ObserveVideoDelay(double ms) {
        if (closed || !hello)
            return;
        sync.UpdateReceiverVideo(ms);
        jitter.SyncFrames = sync.SyncFrames;
    }
    public int SyncFrames => (int)jitter.SyncFrames;
    public void Close() {
        if (closed)
            return;
        // Stop runs before closed is set because Stop does not check closed itself. Afterwards
        // SetEnabled, Attach, ObserveVideoDelay and Close return early.
        Stop("off");
        closed = true;
        peer = null;
    }

    void SetState(string next) {
        if (state == next)
            return;
        state = next;
        // Exceptions from the listener are swallowed so that a failing callback cannot break the
        // caller's flow, such as Receive or Stop.
        try {
            onState(next);
        } catch { }
    }

    void Open() {
        if (!enabled || attempted || channel != null || peer == null || closed)
            return;
        attempted = true;
        IKernelSoundChannel c;
        try {
            c = peer.CreateDataChannel("prirovia-desktop-sound-v1", false, 0);
        } catch {
            SetState("unavailable");
            return;
        }
        c.BinaryType = "arraybuffer";
        channel = c;
        hello = false;
        // Both handlers compare against the captured channel, so events from a channel that Stop
        // has already cleared or replaced are ignored.
        c.OnClose = () => { if (channel == c) Stop(enabled ? "unavailable" : "off"); };
        c.OnMessage = data => { if (channel == c) Receive(data); };
        SetState("connecting");
    }

    void Receive(object? data) {
        if (!hello) {
            // Anything other than a valid hello string, or a failure to create the output and
            // decoder, ends the session as unavailable.
            if (data is not string hostHello || !DesktopSoundWire.IsHello(hostHello) || !StartPlayback()) {
                Stop("unavailable");
                return;
            }
            hello = true;
            SetState("on");
            return;
        }
        if (data is string text) {
            var value = DesktopSoundWire.ParseSync(text);
            if (value == null) {
                Stop("unavailable");
                return;
            }
            sync.UpdateHost(value);
            jitter.SyncFrames = sync.SyncFrames;
            return;
        }
        // Oversized binary messages end the session instead of being truncated.
        if (data is not byte[] bytes || bytes.Length > 1024) {
            Stop("unavailable");
            return;
        }
        DesktopSoundPacket packet;
        try {
            packet = DesktopSoundWire.ParsePacket(bytes);
        } catch {
            Stop("unavailable");
            return;
        }
        jitter.Push(packet);
    }

    bool StartPlayback() {
        try {
            output = deps.CreateOutput();
            decoder = deps.CreateDecoder(Decoded, () => {
                if (!closed)
                    Stop("unavailable");
            });
        } catch {
            // If the decoder factory throws after the output was created, the output is closed so
            // it is not left open.
            try {
                output?.Close();
            } catch { }
            output = null;
            decoder = null;
            return false;
        }
        nextTime = 0;
        slots.Clear();
        jitter.Reset();
        // Fresh timing state keeps an earlier session's slots, buffered packets and sync estimates
        // from affecting this one.
        sync = new DesktopSoundSyncEstimator();
        ticks = 0;
        timer = deps.SetInterval(Tick, TickMs);
        return true;
    }

    public void Tick() {
        var playback = output;
        var active = decoder;
        if (playback == null || active == null)
            return;
        var now = playback.Now();
        // If scheduling fell behind, it restarts one frame ahead of now. With now at 1.00 s and
        // nextTime at 0.50 s, nextTime becomes 1.02; the loop schedules one 20 ms frame because
        // 0.02 < 0.04 and stops at 1.04.
        if (nextTime < now + FrameSeconds)
            nextTime = now + FrameSeconds;
        // Every 50 ticks, about every 500 ms at the 10 ms interval, the output latency plus how
        // far ahead audio is queued is reported in milliseconds.
        if (++ticks % 50 == 0) {
            sync.UpdateAudioOutput((playback.Latency() + Math.Max(0, nextTime - now)) * 1000);
            jitter.SyncFrames = sync.SyncFrames;
        }
        while (nextTime - now < AheadSeconds) {
            var frame = jitter.Next();
            // Non-packet frames still advance nextTime, so nothing is scheduled for that 20 ms.
            if (frame.Kind == "packet") {
                slots.Add(nextTime);
                decodeTimestampUs += 20_000;
                try {
                    active.Decode(frame.Opus!, decodeTimestampUs);
                } catch {
                    // A failed decode yields no PCM, so its slot is removed to keep slots aligned
                    // with later callbacks.
                    slots.RemoveAt(slots.Count - 1);
                }
            }
            nextTime += FrameSeconds;
        }
    }

    void Decoded(KernelDesktopSoundPcm pcm) {
        if (slots.Count == 0)
            return;
        var time = slots[0];
        slots.RemoveAt(0);
        var playback = output;
        // The slot is consumed even when the PCM is discarded. Only 960 samples per channel are
        // accepted, and frames whose time has already passed are dropped rather than played late.
        if (playback == null || pcm.Left.Length != 960 ||
            pcm.Right.Length != 960)
            return;
        if (time >= playback.Now()) playback.Schedule(pcm, time);
    }

    void Stop(string next) {
        if (timer != null) deps.ClearInterval(timer);
        timer = null;
        try {
            decoder?.Close();
        } catch { }
        try {
            output?.Close();
        } catch { }
        decoder = null;
        output = null;
        slots.Clear();
        jitter.Reset();
        hello = false;
        var value = channel;
        channel = null;
        if (value != null) {
            // Handlers are detached before Close so the channel's own close event cannot run Stop
            // again.
            value.OnOpen = null;
            value.OnClose = null;
            value.OnMessage = null;
            try {
                value.Close();
            } catch { }
        }
        SetState(next);
    }
}

/*
 * Bridges a native media transport to channel and frame consumers through a peer-connection-like
 * surface. Incoming peer events are size-checked and routed by lane to the control, service or
 * sound channel; sound events that arrive before the sound channel has its token are buffered and
 * replayed once it does. Frames are age-checked, handed to OnFrame and then acknowledged
 * asynchronously with a freshness flag. Sound open and close steps run one at a time on a task
 * chain. Any exception calls Fail, which closes once and then reports OnFailure, while a 100 ms
 * timer keeps checking that the connection is still current.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Session;
namespace Prirovia.Desktop.Media;

public sealed class KernelNativeConnection : IKernelSoundPeer
{
    public sealed class Options
    {
        public required INativeMediaTransport Transport { get; init; }
        public required Func<bool> IsCurrent { get; init; }
        public required Func<NativeFrame, bool> OnFrame { get; init; }
        public required Action OnFailure { get; init; }
        public Func<double>? Now { get; init; }
        /// <summary>
        /// Receives a callback and a period in milliseconds and returns a cancel action; without
        /// it, the constructor requires the current SynchronizationContext to be a MediaLoop.
        /// </summary>
        public Func<Action, double, Action>? Interval { get; init; }
    }

    static KernelNativeConnection()
    {
        Warn = line => Trace.TraceWarning(line);
    }

    /// <summary>
    /// Static, so it is shared by every instance; it defaults to trace warnings and can be
    /// replaced.
    /// </summary>
    public static Action<string> Warn;
    private readonly Options options;
    private readonly Func<double> now;
    private readonly Action cancelTimer;
    private bool closed;
    private bool keyPending;
    private NativeDataChannel? sound;
    /// <summary>
    /// Sound events held until the sound channel gets its token, capped at 8 entries and 65,536
    /// payload bytes in total.
    /// </summary>
    private List<NativePeerEvent> soundWaiting = [];
    private long soundWaitingBytes;
    /// <summary>
    /// Highest retired sound token; later sound events at or below it are dropped, so stale traffic
    /// cannot reach a newer sound channel.
    /// </summary>
    private long lastRetiredSoundToken;
    private Task soundTail = Task.CompletedTask;
    /// <summary>
    /// Negative infinity lets the first age warning pass the 5000 ms throttle.
    /// </summary>
    private double lastAgeNotice = double.NegativeInfinity;
    public NativeDataChannel Control { get; }
    public NativeDataChannel Service { get; }
    internal INativeMediaTransport Transport => options.Transport;
    public string ConnectionState { get; private set; } = "new";
    public string IceConnectionState { get; private set; } = "new";
    public event Action? ConnectionStateChanged;
    public event Action? IceConnectionStateChanged;

    public KernelNativeConnection(Options options)
    {
        this.options = options;
        now = options.Now ?? (() => MonoClock.NowMs);
        Control = new NativeDataChannel(this, 0);
        Service = new NativeDataChannel(this, 1);
        // The timer fires every 100 ms, and a throw from Current, such as the connection no longer
        // being current, fails the whole connection.
        cancelTimer = (options.Interval ?? ((callback, period) =>
                (SynchronizationContext.Current as MediaLoop
                 ?? throw new InvalidOperationException("native-media-loop-required"))
                .Interval(callback, period).Cancel))(() =>
        {
            try
            {
                Current();
                Control.RefreshBuffered();
                Service.RefreshBuffered();
                sound?.RefreshBuffered();
            }
            catch
            {
                Fail();
            }
        }, 100);
    }

    public bool IsClosed => closed;

    private void Current()
    {
        if (closed || !options.IsCurrent())
        {
            throw NativeMediaException.InvalidError();
        }
    }

    public void Peer(NativePeerEvent value)
    {
        try
        {
            Current();
            // The service lane allows 64 KiB and the other lanes 16 KiB; an oversized payload
            // fails the connection instead of being dropped.
            if (value.Payload.Length > (value.Lane == 1 ? 64 * 1024 : 16 * 1024))
            {
                throw NativeMediaException.InvalidError();
            }

            // Kinds 2 and 3 set both states to the same value and raise the ICE event before the
            // connection event.
            if (value.Kind is 2 or 3)
            {
                ConnectionState = value.Kind == 2 ? "connected" : "disconnected";
                IceConnectionState = ConnectionState;
                IceConnectionStateChanged?.Invoke();
                ConnectionStateChanged?.Invoke();
                return;
            }
            if (value.Kind is not 4 and not 5)
            {
                throw NativeMediaException.InvalidError();
            }
            if (value.Lane == 2 && value.Channel <= lastRetiredSoundToken)
            {
                return;
            }
            var channel = value.Lane switch
            {
                0 => Control,
                1 => Service,
                2 => sound,
                _ => null
            };
            if (channel == null) return;
            // The limit check uses subtraction: with 60,000 bytes waiting, a 6,000-byte payload
            // exceeds the remaining 5,536 and fails.
            if (value.Lane == 2 && channel.Token == null)
            {
                if (soundWaiting.Count >= 8 || value.Payload.Length > 65_536 - soundWaitingBytes)
                    throw NativeMediaException.InvalidError();
                soundWaitingBytes += value.Payload.Length;
                soundWaiting.Add(value);
                return;
            }
            // Events that carry another channel's token are ignored.
            if (channel.Token is { } token && token != value.Channel) return;
            if (value.Kind == 4) channel.SetState(value.Channel, value.State);
            else channel.Deliver(value.Payload, value.Binary);
        }
        catch
        {
            Fail();
        }
    }

    public void Frame(NativeFrame frame)
    {
        try
        {
            Current();
            // The accepted window runs from -1 to 250 ms; for a frame received at 1000 and read at
            // 1300, the age is 300, so it is acked as rejected without calling OnFrame.
            var age = now() - frame.ReceivedAtMonoMs;
            if (age is < -1 or > 250)
            {
                NoteFrameAge(age);
                Ack(frame, false);
                return;
            }
            var accepted = false;
            try
            {
                accepted = options.OnFrame(frame);
            }
            finally
            {
                // The ack is still sent if OnFrame throws, unless the handler closed the
                // connection; the exception then reaches the outer catch and Fail.
                if (!closed)
                {
                    Ack(frame, accepted);
                }
            }
        }
        catch
        {
            Fail();
        }
    }

    private void Ack(NativeFrame frame, bool accepted)
    {
        Current();
        // The age is measured again because handler time counts: a frame accepted but now older
        // than 250 ms is acked as not fresh.
        var age = now() - frame.ReceivedAtMonoMs;
        if (accepted && age is < -1 or > 250) NoteFrameAge(age);
        var fresh = accepted && age >= -1 && age <= 250;
        _ = AcknowledgeAsync();

        async Task AcknowledgeAsync()
        {
            try
            {
                await options.Transport.AcknowledgeFrameAsync(frame.Sequence, fresh);
            }
            catch
            {
                Fail();
            }
        }
    }

    private void NoteFrameAge(double age)
    {
        var current = now();
        // Allows at most one warning per 5000 ms; the reported age is rounded and clamped to
        // ±60,000.
        if (current - lastAgeNotice < 5000) return;
        lastAgeNotice = current;
        Warn(
            new JsonObject
            {
                ["event"] = "desktop.native-frame-age",
                ["stage"] = "window",
                ["reason"] = age < -1 ? "future" : "stale",
                ["ageMs"] = Math.Max(-60_000d,
                    Math.Min(60_000d, JsNumber.Round(age)))
            }.ToJsonString());
    }

    public Task? RequestKeyFrame()
    {
        // Only one key-frame request may be outstanding; callers get null while one is pending or
        // after close.
        if (closed || keyPending) return null;
        keyPending = true;
        return RequestKeyFrameSlow();
    }

    private async Task RequestKeyFrameSlow()
    {
        try
        {
            await options.Transport.RequestKeyFrameAsync();
        }
        catch
        {
            Fail();
        }
        finally
        {
            keyPending = false;
        }
    }

    public IKernelSoundChannel CreateDataChannel(
        string label,
        bool ordered,
        int maxRetransmits)
    {
        Current();
        // Only an unordered, no-retransmit channel with this label is accepted, and a new one only
        // once the previous sound channel is closed.
        if (label != "prirovia-desktop-sound-v1" || ordered || maxRetransmits != 0 ||
            sound is { ReadyState: not "closed" })
            throw NativeMediaException.InvalidError();
        var channel = new NativeDataChannel(this, 2);
        sound = channel;
        // If the channel was closed or replaced while opening, the new token is retired at once;
        // otherwise the buffered events are replayed through Peer, where the token check now
        // applies.
        Chain(async () =>
        {
            if (closed || channel.ReadyState == "closed") return;
            var value = JsonShape.Integer(
                await options.Transport.OpenSoundAsync(), NativeMediaException.InvalidError);
            if (closed) return;
            channel.Token = value;
            if (channel.ReadyState == "closed" || !ReferenceEquals(sound, channel))
            {
                await RetireSound(channel);
                return;
            }
            var queued = soundWaiting;
            soundWaiting = [];
            soundWaitingBytes = 0;
            foreach (var row in queued) Peer(row);
        });
        return channel;
    }
    private void Chain(Func<Task> step)
    {
        var previous = soundTail;
        // Each step waits for the previous one, and Task.Yield keeps a step from running inline in
        // its caller.
        soundTail = ChainSlow(previous, step);
    }

    private async Task ChainSlow(Task previous, Func<Task> step)
    {
        await previous;
        await Task.Yield();
        try
        {
            await step();
        }
        catch
        {
            Fail();
        }
    }

    private async Task RetireSound(NativeDataChannel channel)
    {
        // A channel without a token is skipped here; its pending open step sees the closed state
        // and retires the token itself.
        if (closed || channel.Token is not { } token || channel.NativeRetired) return;
        channel.NativeRetired = true;
        lastRetiredSoundToken = Math.Max(lastRetiredSoundToken, token);
        // Buffered events for retired tokens are discarded, and the byte total is recomputed to
        // match.
        soundWaiting = soundWaiting.Where(row => row.Channel > lastRetiredSoundToken).ToList();
        soundWaitingBytes = soundWaiting.Sum(row => (long)row.Payload.Length);
        await options.Transport.CloseSoundAsync(token);
    }

    internal void CloseSound(NativeDataChannel channel) => Chain(() => RetireSound(channel));

    internal void CloseService(NativeDataChannel channel)
    {
        // Service channels are closed on the transport at most once, and only after they have a
        // token.
        if (closed || channel.Token is null || channel.NativeRetired) return;
        channel.NativeRetired = true;
        _ = CloseServiceAsync();

        async Task CloseServiceAsync()
        {
            try
            {
                await options.Transport.CloseServiceAsync(channel.Token.Value);
            }
            catch
            {
                Fail();
            }
        }
    }

    public void Fail()
    {
        if (closed) return;
        // Closing before OnFailure means the callback sees a closed connection, and later failures
        // return early, so OnFailure runs once.
        Close();
        options.OnFailure();
    }

    public void Close()
    {
        if (closed) return;
        // Set first so that re-entrant Fail or Close calls made during teardown return
        // immediately.
        closed = true;
        ConnectionState = "closed";
        IceConnectionState = "closed";
        cancelTimer();
        soundWaiting = [];
        soundWaitingBytes = 0;
        options.Transport.Close();
        Control.Retire();
        Service.Retire();
        sound?.Retire();
    }
}

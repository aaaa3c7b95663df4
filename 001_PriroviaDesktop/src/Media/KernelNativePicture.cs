/*
 * Drives one native video peer from lease check to teardown. BeginAsync applies the initial lease
 * and installs a 100 ms Tick timer. Attach wires up the control-channel and connection events,
 * AnswerAsync checks every negotiated codec and starts the decoder, and OnFrame feeds access units
 * to it. The decoder's Present callback draws each frame, finishes any pending source switch and
 * calls Reveal, which marks the peer live. Nearly every path re-checks Authorized(), and failures
 * funnel into Close, which acts once. Host DesktopChanged messages and caller SelectDisplay
 * requests share the single sourceSwitch slot, and each finishes when a frame of its new epoch is
 * presented.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Media;

/// The isolated kernel peer: dedicated control, WebRTC lifecycle, capability
/// tracking, keyframe recovery and source transitions.
/// Startup/transition deadlines belong to this instance. Source transitions are
/// sequential: one switch in flight, one reply per command, and the frames it
/// awaits bind to the active source epoch.
public sealed class KernelNativePicture<TFrame> where TFrame : class, IKernelPicture
{
    /// <summary>
    /// Dependencies and callbacks supplied by the owner. Now and Wall default to MonoClock, and
    /// Interval defaults to the current MediaLoop. Exceptions from OnTiming, OnDecoderObservation,
    /// OnSuperseded, OnFrameSize and Sound are caught and dropped, while an exception from OnLive
    /// closes the peer.
    /// </summary>
    public sealed class Options
    {
        public required KernelPreparedPicture Prepared { get; init; }
        public required Func<bool> IsCurrent { get; init; }
        public required Action OnLive { get; init; }
        public Action? OnSuspended { get; init; }
        public required Action<string> OnClosed { get; init; }
        /// <summary>
        /// When null, BeginAsync asks for no HEVC tiers and TryCodecFallback never sends a request.
        /// </summary>
        public Func<Task>? RequestH264Fallback { get; init; }
        public required DecoderSupport Support { get; init; }
        /// <summary>
        /// Called with a negotiated codec string. The factory it returns becomes the decoder's
        /// CreateDecoder, and SelectMainCodec calls it again when the codec changes mid-stream.
        /// </summary>
        public required Func<string, Func<Action<TFrame>, Action, IKernelDecoderInstance>> DecoderFactory { get; init; }
        public required Action<TFrame> Draw { get; init; }
        public required Action ClearSurface { get; init; }
        public Action<string, double>? OnTiming { get; init; }
        public Func<double>? Now { get; init; }
        public Func<double>? Wall { get; init; }
        /// <summary>
        /// Takes a callback and a period in milliseconds and returns the cancel action that is
        /// stored in cancelTimer.
        /// </summary>
        public Func<Action, double, Action>? Interval { get; init; }
        public KernelDesktopSound? Sound { get; init; }
        public Action<string, double>? OnDecoderObservation { get; init; }
        public Action? OnSuperseded { get; init; }
        public Action<int, int>? OnFrameSize { get; init; }
    }

    /// <summary>
    /// One in-flight source transition. Switches started by the host (HostDesktop true) count as
    /// acknowledged from the start, while a display selection waits for the host reply to set
    /// Acknowledged. Finished resolves true when a frame of Target's epoch is presented, and false
    /// when the switch is superseded or the peer closes. RunContinuationsAsynchronously stops
    /// awaiting code from running inside the TrySetResult caller.
    /// </summary>
    private sealed class DesktopSwitch
    {
        public DesktopSwitch(
            KernelCommandSource target,
            KernelFrameTransition transition,
            bool hostDesktop = true)
        {
            Target = target;
            Transition = transition;
            HostDesktop = hostDesktop;
            Acknowledged = hostDesktop;
            Finished = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public KernelCommandSource Target { get; }
        public KernelFrameTransition Transition { get; }
        public bool HostDesktop { get; }
        public TaskCompletionSource<bool> Finished { get; }
        /// <summary>
        /// Set by CommitSourceIfReady after the gate commits the transition. Until then, Present
        /// refuses every frame.
        /// </summary>
        public bool Committed;
        public bool Acknowledged;
    }

    /// <summary>
    /// Metadata attached to each submitted access unit and handed back in Present. ReceivedAtMonoMs
    /// is used for the video-delay measurement.
    /// </summary>
    private sealed record FrameTag(long? Rtp, double ReceivedAtMonoMs);

    private readonly Options options;
    private readonly Func<double> now;
    private readonly Func<double> wall;
    private KernelNativeConnection? connection;
    private KernelVideoDecoder<TFrame>? decoder;
    private KernelFrameSourceGate? gate;
    private readonly HashSet<string> timed = new();
    private Action? cancelTimer;
    /// <summary>
    /// closed is one-way. everLive separates startup, which is bounded by startupDeadline, from
    /// later suspensions, which are bounded by recoveryDeadline and raise OnSuspended.
    /// </summary>
    private bool closed, firstFrame, live, everLive, answered;
    private bool desktopNegotiated;
    /// <summary>
    /// expiry is in wall-clock milliseconds and deadline in monotonic milliseconds. A
    /// recoveryDeadline of 0 means no recovery is pending.
    /// </summary>
    private double expiry, deadline, lastWall, lastMono, startupDeadline, recoveryDeadline;
    /// <summary>
    /// codecFallbackPending marks an HEVC failure that is waiting to be sent.
    /// codecFallbackAttempted allows only one request. codecFallbackDeadline (monotonic, 0 when
    /// unset) is the time by which AVC output must appear.
    /// </summary>
    private bool hevcOutputObserved, codecFallbackPending, codecFallbackAttempted;
    private bool avcOutputObserved, nativeCodecFailed;
    private double codecFallbackDeadline;
    private KernelNativePicture<TFrame>.DesktopSwitch? sourceSwitch;

    IReadOnlyList<int> hevcTiers = Array.Empty<int>();
    public string? OfferedProfileLevelId { get; private set; }
    public IReadOnlyList<int> HevcTiers => hevcTiers;
    public IReadOnlyList<string> NegotiatedCodecs => negotiatedCodecs;
    public string DisplayCodec => displayCodec;

    // Why the session ended up on H.264 instead of HEVC.
    public string H264Reason()
    {
        // The checks run in priority order, so an observed HEVC output or an attempted fallback
        // outranks the capability explanations. For example, no tiers plus an attempted fallback
        // still yields "fallback".
        if (hevcOutputObserved || codecFallbackAttempted)
        {
            return "fallback";
        }
        if (hevcTiers.Count == 0)
        {
            return "viewer-no-hevc";
        }
        // negotiatedCodecs stays empty until AnswerAsync runs, so before the answer a viewer that
        // has tiers gets "host-no-hevc".
        if (!negotiatedCodecs.Any(codec =>
                codec.StartsWith("hev1.", StringComparison.Ordinal)))
        {
            return "host-no-hevc";
        }
        return "negotiated-avc";
    }
    IReadOnlyList<string> negotiatedCodecs = Array.Empty<string>();
    string displayCodec = "";

    public KernelNativePicture(Options options)
    {
        this.options = options;
        // Both clocks can be injected. lastWall and lastMono are seeded here, so the first
        // Authorized call compares against construction time.
        now = options.Now ?? (() => MonoClock.NowMs);
        wall = options.Wall ?? (() => MonoClock.WallMs);
        lastWall = wall();
        lastMono = now();
    }
    public bool IsClosed => closed;
    public bool Answered => answered;
    public bool Live => live;

    // Read content: the displayed frame's full command source.
    public KernelCommandSource Source => activeSource;
    /// <summary>
    /// Starts at epoch 1 on the primary screen, which matches the DesktopReady(1) sent when the
    /// control channel first opens.
    /// </summary>
    KernelCommandSource activeSource = new("screen:primary", 1);

    public bool SwitchingSource => sourceSwitch is not null;
    public KernelNativeConnection? Connection => connection;

    // The truth: compositor liveness — the UI gates dependent controls on it.
    public bool Connected
    {
        get
        {
            // All five conditions must hold. Authorized() has side effects: it moves the clock
            // baselines forward and may close the peer.
            return live
                && firstFrame
                && connection?.Control.ReadyState == "open"
                && connection.ConnectionState == "connected"
                && Authorized();
        }
    }

    /// <summary>
    /// "visual.view" needs only authorization. Every other capability also needs Connected, and any
    /// capability must be listed in the prepared capabilities.
    /// </summary>
    public bool HasCapability(string capability) =>
        Authorized()
        && (capability == "visual.view" || Connected)
        && options.Prepared.Capabilities.Contains(capability);

    bool Current()
    {
        try
        {
            // An exception from IsCurrent counts as not current.
            return !closed && options.IsCurrent() && !closed;
        }
        catch
        {
            return false;
        }
    }

    // Expiry compares with the wall clock while the lease budget is measured on the
    // monotonic clock: a clock step in either direction kills the lease.
    bool Authorized()
    {
        // Both clocks are sampled and stored as the new baselines. If wall time goes from 1000 to
        // 990 between calls, or either clock is NaN or infinite, the peer closes. Every later call
        // then returns false because Current() fails.
        var wall = this.wall();
        var mono = now();
        var monotonic = double.IsFinite(wall)
            && double.IsFinite(mono)
            && wall >= lastWall
            && mono >= lastMono;
        lastWall = wall;
        lastMono = mono;
        if (!monotonic)
        {
            // Close from inside the check: it is also called from control-event
            // handlers that must never swallow the throw.
            Close("unavailable");
            return false;
        }
        // Both bounds must hold. Before the first ApplyLease, expiry and deadline are 0, so this
        // is false.
        return Current() && wall < expiry && mono < deadline;
    }

    void RequireAuthorized()
    {
        if (!Authorized())
        {
            Close("unavailable");
            throw new InvalidOperationException("kernel-peer-lease-expired");
        }
    }

    /// <summary>
    /// Validates and installs a lease. The initial call skips authorization because expiry and
    /// deadline are still zero. The handle must match, the expiry must lie in the future and must
    /// not be earlier than the current one, and remainingLeaseMs must be a safe integer from 1 to
    /// 900000. An invalid lease throws without closing the peer, except inside BeginAsync, whose
    /// catch closes it.
    /// </summary>
    public void ApplyLease(string handle, string expiresAt, double remainingLeaseMs, bool initial = false)
    {
        if (!initial)
        {
            RequireAuthorized();
        }
        var parsed = RelayCredentialRefresh.ParseExpiryMs(expiresAt);
        var currentWall = wall();
        var mono = now();
        if (
            handle != options.Prepared.Handle
            || !double.IsFinite(parsed)
            || parsed <= currentWall
            || parsed < expiry
            || !JsNumber.IsSafeInteger(remainingLeaseMs)
            || remainingLeaseMs < 1
            || remainingLeaseMs > 900000
        )
        {
            throw new InvalidOperationException("kernel-peer-lease-invalid");
        }
        expiry = parsed;
        // The monotonic budget is the smaller of the remaining lease and the time left until
        // expiry. Example: wall 1000, expiry 61000, remaining 30000, mono 500 gives a deadline of
        // 30500.
        deadline = mono + Math.Min(remainingLeaseMs, parsed - currentWall);
    }

    /// Starts the lifecycle timer, applies the initial lease and resolves the
    /// offered profile level and the viewer's HEVC tiers.
    public async Task<(string level, IReadOnlyList<int> hevcTiers)> BeginAsync(bool uhd)
    {
        // A non-null cancelTimer marks BeginAsync as already called, so a second call throws here.
        if (cancelTimer is not null || closed)
        {
            throw new InvalidOperationException("kernel-peer-start-invalid");
        }
        // The peer has 60 s to go live for the first time. After that, Tick closes it while
        // everLive is still false.
        startupDeadline = now() + 60000;
        // With no injected Interval, the current SynchronizationContext must be a MediaLoop, or
        // the call throws native-media-loop-required.
        var install = options.Interval
            ?? ((callback, period) =>
                (SynchronizationContext.Current as MediaLoop
                    ?? throw new InvalidOperationException("native-media-loop-required")
                ).Interval(callback, period).Cancel);
        cancelTimer = install(Tick, 100);
        try
        {
            var prepared = options.Prepared;
            ApplyLease(prepared.Handle, prepared.ExpiresAt, prepared.RemainingLeaseMs, true);
            if (!prepared.Capabilities.Contains("visual.view"))
            {
                throw new InvalidOperationException("kernel-peer-view-denied");
            }
            // The gate starts bound to the prepared frame-binding tag and the initial source
            // epoch.
            gate = new KernelFrameSourceGate(KernelFrameSource.Identity(prepared.FrameBindingTag, activeSource.SourceEpoch));
            var level = await options.Support.ReceiveProfileAsync(uhd);
            // Checked again after each await, because the lease may lapse or the peer may close
            // while waiting.
            RequireAuthorized();
            // HEVC tiers are only offered when an H.264 fallback path exists.
            if (options.RequestH264Fallback is not null)
            {
                hevcTiers = await options.Support.HevcTiersAsync(level);
                RequireAuthorized();
            }
            OfferedProfileLevelId = level;
            return (level, hevcTiers);
        }
        catch
        {
            Close("unavailable");
            throw;
        }
    }
    /// <summary>
    /// Runs every 100 ms. It closes the peer when it is no longer current or authorized, when the
    /// startup deadline passes before the first live, or when a recovery deadline passes. Otherwise
    /// it retries a pending fallback and closes the peer if AVC output has not appeared by the
    /// fallback deadline.
    /// </summary>
    internal void Tick()
    {
        var at = now();
        if (
            !Current()
            || !Authorized()
            || (
                (!everLive && at > startupDeadline)
                || (recoveryDeadline > 0 && at > recoveryDeadline)
            )
        )
        {
            Close("unavailable");
        }
        else
        {
            TryCodecFallback();
            if (codecFallbackDeadline > 0 && !avcOutputObserved && at > codecFallbackDeadline)
            {
                Close("unavailable");
            }
        }
    }

    /// <summary>
    /// Allowed once, after authorization. A failure sending the initial DesktopReady on open closes
    /// the peer before Reveal is tried.
    /// </summary>
    public void Attach(KernelNativeConnection native)
    {
        RequireAuthorized();
        if (connection is not null)
        {
            throw new InvalidOperationException("kernel-peer-attach-invalid");
        }
        connection = native;
        native.Control.Message += DesktopMessage;
        // Any control-channel closure ends the peer.
        native.Control.Closed += () => Close("unavailable");
        native.Control.Open += () =>
        {
            try
            {
                if (!desktopNegotiated)
                {
                    DesktopReady(1);
                }
            }
            catch
            {
                Close("unavailable");
                return;
            }
            try
            {
                if (Authorized())
                {
                    TryCodecFallback();
                    Reveal();
                }
            }
            catch
            {
                Close("unavailable");
            }
        };
        native.ConnectionStateChanged += () =>
        {
            // Events from a replaced connection, or after the peer stopped being current, are
            // ignored.
            if (!ReferenceEquals(connection, native) || !Current())
            {
                return;
            }
            try
            {
                // After a failed or closed state, Close has already run, and neither of the
                // branches below matches that state.
                if (native.ConnectionState is "failed" or "closed")
                {
                    Close("unavailable");
                }
                if (native.ConnectionState == "disconnected")
                {
                    // A transient disconnect is handled like hidden suspension:
                    // preserved native state and a bounded recovery deadline.
                    live = false;
                    // Only the first disconnect sets the 8 s deadline. Repeated disconnects keep
                    // the original one, so a flapping link cannot extend the window. Reveal resets
                    // it to 0.
                    recoveryDeadline = recoveryDeadline == 0 ? now() + 8000 : recoveryDeadline;
                    options.OnSuspended?.Invoke();
                }
                else if (native.ConnectionState == "connected")
                {
                    Timing("dtls-connected", now());
                    Reveal();
                }
            }
            catch
            {
                Close("unavailable");
            }
        };
        native.IceConnectionStateChanged += () =>
        {
            if (ReferenceEquals(connection, native)
                && native.IceConnectionState is "connected" or "completed")
            {
                Timing("ice-connected", now());
            }
        };
    }

    /// <summary>
    /// Sends the ready handshake for an epoch. The control channel must be open with no more than
    /// 256 KiB buffered, or this throws, and the callers turn the throw into Close. Only epoch 1
    /// marks negotiation as done. FramePresented sends later epochs to acknowledge host desktop
    /// changes.
    /// </summary>
    void DesktopReady(long epoch)
    {
        RequireAuthorized();
        if (connection?.Control is not { ReadyState: "open" } control
            || control.BufferedAmount > 256 * 1024)
        {
            throw new InvalidOperationException("kernel-desktop-control-unavailable");
        }
        var prepared = options.Prepared;
        control.Send(new JsonObject
        {
            ["version"] = 1,
            ["type"] = "DesktopReady",
            ["sessionId"] = prepared.SessionId,
            ["generation"] = prepared.Generation,
            ["nonce"] = prepared.Nonce,
            ["sourceEpoch"] = epoch
        }.ToJsonString(Cdc1.Text));
        if (epoch == 1)
        {
            desktopNegotiated = true;
        }
    }

    void DesktopMessage(object? raw)
    {
        // Non-strings, messages over 16384 characters, unparsable JSON and other message types are
        // dropped without closing. Only a DesktopChanged message that fails validation closes the
        // peer.
        if (raw is not string data || data.Length > 16384)
        {
            return;
        }
        JsonObject? message;
        try
        {
            message = JsonNode.Parse(data) as JsonObject;
        }
        catch
        {
            return;
        }
        if (message is null || JsonShape.String(message["type"]) != "DesktopChanged")
        {
            return;
        }
        try
        {
            RequireAuthorized();
            var prepared = options.Prepared;
            var pending = sourceSwitch;
            var epochNode = JsonShape.Number(message["sourceEpoch"]);
            // The epoch must be exactly one past the pending target, or one past the active source
            // when nothing is pending. Example: active 3 with a pending display switch to 4
            // accepts 5, and also accepts 4 because the pending switch is not a host switch.
            bool AllowsAdvance(double candidate) =>
                candidate == (pending?.Target.SourceEpoch ?? activeSource.SourceEpoch) + 1
                // A pending display switch may still be answered by a host desktop
                // change that advances from the displayed source.
                || (pending is not null && !pending.HostDesktop
                    && candidate == activeSource.SourceEpoch + 1);
            if (
                !desktopNegotiated
                || gate is null
                || decoder is null
                || string.Join(",",
                        message.Select(entry => entry.Key).OrderBy(key => key, StringComparer.Ordinal))
                    != "generation,nonce,sessionId,sourceEpoch,type,version"
                || JsonShape.Number(message["version"]) != 1
                || JsonShape.String(message["sessionId"]) != prepared.SessionId
                || JsonShape.Number(message["generation"]) != prepared.Generation
                || JsonShape.String(message["nonce"]) != prepared.Nonce
                || epochNode is not { } acceptedEpoch
                || !JsNumber.IsSafeInteger(acceptedEpoch)
                || !AllowsAdvance(acceptedEpoch)
            )
            {
                throw new InvalidOperationException("kernel-desktop-transition-invalid");
            }
            var next = (long)acceptedEpoch;
            // A change for the epoch already pending rejects that transition and
            // starts it again; any earlier waiter resolves as not completed.
            var superseding = pending != null
                && pending.Target.SourceEpoch == next;
            if (superseding && pending != null)
            {
                gate.Reject(pending.Transition);
            }
            var transition = gate.BeginTransition(next, pending is not null && !superseding);
            pending?.Finished.TrySetResult(false);
            // Host-driven changes always target the primary screen.
            sourceSwitch = new(new("screen:primary", next), transition, hostDesktop: true);
            // Clearing the flags and arming an 8 s recovery deadline makes Tick close the peer if
            // no frame of the new epoch is presented in time. The decoder reset and keyframe
            // request restart decoding from the new source.
            firstFrame = false;
            live = false;
            recoveryDeadline = now() + 8000;
            decoder.Reset();
            connection?.RequestKeyFrame();
        }
        catch
        {
            Close("desktop-changed");
        }
    }

    // One render source, one display selection. A second display is chosen while the
    // desktop session is conceptually open: the new identity binds the next epoch, old
    // frames are rejected immediately, the decoder starts from the next admitted
    // keyframe, and the previous display remains restorable if the host refuses.
    public async Task<bool> SelectDisplay(
        string id,
        Func<KernelCommandSource, Task<KernelCommandReply>> send)
    {
        // Returns false with no side effects unless the peer is connected, no switch is pending,
        // the decoder exists and the id is a valid display id. Selecting the current display
        // returns true immediately.
        if (
            !Connected
            || sourceSwitch is not null
            || gate is null
            || decoder is null
            || !KernelDisplayContract.IsDisplaySourceId(id)
        )
        {
            return false;
        }
        var previous = activeSource;
        if (previous.SourceId == id)
        {
            return true;
        }
        // The transition is registered before the request is sent, so frames from the old epoch
        // are refused at once.
        var transition = gate.BeginTransition(previous.SourceEpoch + 1, false);
        var pending = new KernelNativePicture<TFrame>.DesktopSwitch(new(id, transition.Target.Epoch), transition, hostDesktop: false);
        sourceSwitch = pending;
        try
        {
            decoder.Reset();
            // The command carries the previous source. The reply must confirm the new epoch for
            // the requested id.
            var reply = await send(previous);
            // If the peer closed or another switch replaced this one during the await, return
            // without touching the newer state.
            if (closed || !ReferenceEquals(sourceSwitch, pending))
            {
                return false;
            }
            // An explicit refusal rejects the transition, resets the decoder and requests a
            // keyframe so the previous display resumes. The peer stays open.
            if (reply.Ok == false)
            {
                gate.Reject(transition);
                sourceSwitch = null;
                decoder.Reset();
                connection?.RequestKeyFrame();
                return false;
            }
            // A missing Ok or a mismatched epoch throws. The catch below closes the peer because
            // this switch is still the current one.
            if (reply.Ok != true
                || KernelDisplayContract.ReadSelection(
                        reply.Result,
                        id,
                        previous.SourceEpoch)
                    != pending.Target.SourceEpoch)
            {
                throw new InvalidOperationException("kernel-display-selection-invalid");
            }
            pending.Acknowledged = true;
            // If a frame of the new epoch already arrived, the commit happens now. Otherwise
            // OnFrameAvailable commits it later.
            CommitSourceIfReady();
            connection?.RequestKeyFrame();
            // Waits up to 5 s for presentation. A timeout throws into the catch, which closes the
            // peer if this switch is still pending.
            return await pending.Finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            if (ReferenceEquals(sourceSwitch, pending))
            {
                Close("unavailable");
            }
            return false;
        }
    }

    /// <summary>
    /// Commits only when both conditions hold: the switch is acknowledged, and the gate has emitted
    /// a frame for its target. Whichever of the host reply and OnFrameAvailable comes second
    /// performs the commit. Host switches are acknowledged from the start, so they commit on their
    /// first emitted frame.
    /// </summary>
    void CommitSourceIfReady()
    {
        var pending = sourceSwitch;
        if (pending is not { Acknowledged: true, Committed: false }
            || gate?.HasEmitted(pending.Transition.Target) != true)
        {
            return;
        }
        RequireAuthorized();
        gate.Commit(pending.Transition);
        pending.Committed = true;
        // An identical or deferred frame can already be latest. It still needs a
        // deliberate presentation decision after its new source epoch commits.
        if (decoder?.PresentLatest() != true)
        {
            connection?.RequestKeyFrame();
        }
    }

    /// Apply the remote answer. Every negotiated codec must be decodable; the first
    /// one starts the decoder.
    public async Task AnswerAsync(string sdp)
    {
        // Runs once, after Attach and BeginAsync.
        if (answered || connection is null || gate is null)
        {
            throw new InvalidOperationException("kernel-peer-answer-unexpected");
        }
        negotiatedCodecs = KernelNativeAnswer.Codecs(sdp, hevcTiers, OfferedProfileLevelId ?? "");
        // The first negotiated codec becomes the display codec.
        var codec = displayCodec = negotiatedCodecs[0];
        // A native failure reported before the answer is replayed here. CodecFailure can mark the
        // fallback pending, but TryCodecFallback waits for answered, so the final call below sends
        // it.
        if (nativeCodecFailed)
        {
            CodecFailure(codec);
        }
        foreach (var negotiated in negotiatedCodecs)
        {
            // Each codec is queried in turn. A query error is rethrown and an unsupported codec
            // throws, leaving the caller to handle the failure.
            var support = await options.Support.Query(DecoderSupport.AnswerConfig(negotiated), false);
            RequireAuthorized();
            if (support.Error is not null)
            {
                throw support.Error;
            }
            if (!support.Supported)
            {
                throw new InvalidOperationException("kernel-peer-decoder-unsupported");
            }
        }
        // Prepare the decoder for the active source; a failed preparation is not fatal.
        var identity = KernelFrameSource.Identity(options.Prepared.FrameBindingTag, activeSource.SourceEpoch);
        var decoder = StartDecoder(codec);
        // A failed Prepare is ignored. The decoder is still started and stored.
        try { decoder.Prepare(identity); } catch { }
        RequireAuthorized();
        answered = true;
        TryCodecFallback();
    }
    KernelVideoDecoder<TFrame> StartDecoder(string codec)
    {
        // Connects the decoder's callbacks back into this peer and stores the decoder in the
        // field.
        var decoder = new KernelVideoDecoder<TFrame>(new KernelVideoDecoderOptions<TFrame>
        {
            Gate = gate!,
            Codec = KernelNativeAnswer.Bitstream(codec),
            Now = now,
            IsAuthorized = _ => Authorized(),
            Observe = (stage, elapsed) =>
            {
                if (stage == "decoded")
                {
                    Timing("first-frame-decoded", now());
                }
                try
                {
                    options.OnDecoderObservation?.Invoke(stage, elapsed);
                }
                catch
                {
                }
            },
            OnSuperseded = () =>
            {
                try
                {
                    options.OnSuperseded?.Invoke();
                }
                catch
                {
                }
            },
            CreateDecoder = options.DecoderFactory(codec),
            Clear = () =>
            {
                options.ClearSurface();
                SurfaceCleared();
            },
            RequestKeyFrame = () => connection?.RequestKeyFrame(),
            OnFrameAvailable = _ =>
            {
                CodecOutput(displayCodec);
                CommitSourceIfReady();
            },
            OnCodecFailure = () => CodecFailure(displayCodec),
            Present = (frame, identity, tag) =>
            {
                RequireAuthorized();
                var pending = sourceSwitch;
                if (
                    identity.Epoch != (pending?.Target.SourceEpoch ?? activeSource.SourceEpoch)
                    || pending is { Committed: false }
                )
                {
                    throw new InvalidOperationException("kernel-source-frame-unconfirmed");
                }
                if (
                    frame.DisplayWidth is < 1
                    || frame.DisplayHeight is < 1
                    || frame.DisplayWidth > 8192
                    || frame.DisplayHeight > 8192
                )
                {
                    throw new InvalidOperationException("kernel-peer-size-invalid");
                }
                options.Draw(frame);
                try
                {
                    options.OnFrameSize?.Invoke(frame.DisplayWidth, frame.DisplayHeight);
                }
                catch
                {
                }
                var presented = now();
                // pending was captured before Draw, so FramePresented finishes exactly the switch
                // this frame was checked against.
                FramePresented(pending, presented);
                if (tag is FrameTag frameTag)
                {
                    FrameShown(frameTag.ReceivedAtMonoMs, presented);
                }
            },
        });
        this.decoder = decoder;
        return decoder;
    }

    public bool OnFrame(NativeFrame frame)
    {
        // An expired lease closes the peer and throws. Without a decoder, or for a codec that is
        // not accepted, this returns false. Otherwise it returns the result of Submit.
        RequireAuthorized();
        var current = decoder;
        if (current is null)
        {
            return false;
        }
        var type = frame.Key ? "key" : "delta";
        if (string.IsNullOrEmpty(frame.Codec)
            || !SelectMainCodec(frame.Codec, type, frame.Bytes, current))
        {
            // Unknown or not-yet-switchable codecs are logical drops, not proof
            // of faulty media.
            return false;
        }
        // Timing records only the first occurrence of each stage.
        Timing("first-frame-received", frame.ReceivedAtMonoMs);
        return current.Submit(type, frame.Bytes, new KernelAccessUnitMeta(null, new FrameTag(frame.RtpTimestamp, frame.ReceivedAtMonoMs), true));
    }

    public void OnNativeCodecFailure()
    {
        // This may arrive before the answer. The flag lets AnswerAsync replay the failure once
        // codecs are known.
        nativeCodecFailed = true;
        CodecFailure(displayCodec);
    }

    bool SelectMainCodec(string codec, string type, byte[] bytes, KernelVideoDecoder<TFrame> current)
    {
        // Only negotiated codecs are admitted, and the current display codec passes straight
        // through. A different codec is accepted only on a keyframe, when the switch is allowed
        // from the display codec, its header parses, and the gate accepts it. displayCodec is
        // updated before ReplaceCodec runs.
        if (!negotiatedCodecs.Contains(codec))
        {
            return false;
        }
        if (codec == displayCodec)
        {
            return true;
        }
        if (type != "key"
            || !KernelNativeAnswer.DisplayCodecSwitchAllowed(displayCodec, codec))
        {
            return false;
        }
        var bitstream = KernelNativeAnswer.Bitstream(codec);
        var header = KernelFrameSource.Parse(bytes, bitstream);
        if (header is null || !Authorized() || gate?.Accepts(header) != true)
        {
            return false;
        }
        var factory = options.DecoderFactory(codec);
        displayCodec = codec;
        return current.ReplaceCodec(bitstream, factory);
    }

    void CodecOutput(string codec)
    {
        // Runs when the decoder reports an available frame and records which codec family produced
        // output. AVC output cancels any pending fallback and clears the deadline Tick checks.
        if (!Authorized()
            || !negotiatedCodecs.Contains(codec)
            || (codec != displayCodec
                && !KernelNativeAnswer.DisplayCodecSwitchAllowed(displayCodec, codec)))
        {
            return;
        }
        displayCodec = codec;
        if (codec.StartsWith("hev1.", StringComparison.Ordinal))
        {
            hevcOutputObserved = true;
        }
        if (codec.StartsWith("avc1.", StringComparison.Ordinal))
        {
            avcOutputObserved = true;
            codecFallbackPending = false;
            codecFallbackDeadline = 0;
        }
    }

    void CodecFailure(string codec)
    {
        // Requests a fallback only when HEVC is both the failed codec and the displayed one, no
        // AVC output has been seen, no attempt has been made, and an avc1 codec was negotiated.
        if (!Authorized()
            || !codec.StartsWith("hev1.", StringComparison.Ordinal)
            || !negotiatedCodecs.Contains(codec)
            || !displayCodec.StartsWith("hev1.", StringComparison.Ordinal)
            || avcOutputObserved
            || codecFallbackAttempted
            || !negotiatedCodecs.Any(value =>
                value.StartsWith("avc1.", StringComparison.Ordinal)))
        {
            return;
        }
        codecFallbackPending = true;
        TryCodecFallback();
    }

    void TryCodecFallback()
    {
        // A null control gives -1, which fails the buffer check. The request is sent only with an
        // open control channel holding no more than 63 KiB. Otherwise it stays pending for the
        // next Tick, control open or answer. Once sent, a 8 s deadline is armed.
        var control = connection?.Control;
        var bufferedAmount = control?.BufferedAmount ?? -1;
        if (
            !codecFallbackPending
            || codecFallbackAttempted
            || !answered
            || !Authorized()
            || options.RequestH264Fallback is null
            || control is not { ReadyState: "open" }
            || bufferedAmount < 0
            || bufferedAmount > 63 * 1024
        )
        {
            return;
        }
        codecFallbackAttempted = true;
        codecFallbackPending = false;
        codecFallbackDeadline = now() + 8000;
        _ = RequestH264FallbackAsync();
    }

    async Task RequestH264FallbackAsync()
    {
        // Yield lets the request run after the caller returns. A failure closes the peer only
        // while it is still authorized and no AVC output has arrived.
        await Task.Yield();
        try
        {
            if (!Authorized())
            {
                throw new InvalidOperationException("kernel-peer-retired");
            }
            await options.RequestH264Fallback!();
        }
        catch
        {
            if (Authorized() && !avcOutputObserved)
            {
                Close("unavailable");
            }
        }
    }
    void FramePresented(KernelNativePicture<TFrame>.DesktopSwitch? pending, double presentedAt)
    {
        // A host switch re-sends DesktopReady with the new epoch. If that throws, the exception
        // leaves Present before activeSource changes. Otherwise the target becomes active and the
        // waiter resolves true.
        if (pending is not null)
        {
            if (pending.HostDesktop)
            {
                DesktopReady(pending.Target.SourceEpoch);
            }
            activeSource = pending.Target;
            sourceSwitch = null;
            pending.Finished.TrySetResult(true);
        }
        firstFrame = true;
        Timing("first-frame-presented", presentedAt);
        Reveal();
    }

    void FrameShown(double receivedAt, double presentedAt)
    {
        // The reported delay is presentedAt minus receivedAt. For example, received at 1000 and
        // presented at 1034 reports 34 ms. Non-finite or negative spans are skipped.
        if (closed || !double.IsFinite(presentedAt) || !double.IsFinite(receivedAt)
            || presentedAt < receivedAt)
        {
            return;
        }
        try
        {
            options.Sound?.ObserveVideoDelay(presentedAt - receivedAt);
        }
        catch
        {
        }
    }
    void SurfaceCleared()
    {
        // Before the first live, only the flags are reset. After it, a cleared surface is treated
        // like a disconnect: the first clear sets an 8 s recovery deadline and OnSuspended fires.
        firstFrame = false;
        live = false;
        if (!closed && everLive)
        {
            recoveryDeadline = recoveryDeadline == 0 ? now() + 8000 : recoveryDeadline;
            options.OnSuspended?.Invoke();
        }
    }
    void Timing(string stage, double monoMs)
    {
        // Each stage is recorded at most once per peer, into the registry keyed by the prepared
        // handle, and then passed to the listener.
        if (timed.Contains(stage) || !double.IsFinite(monoMs) || closed)
        {
            return;
        }
        timed.Add(stage);
        // The diagnostics recorder stays kernel-owned; listeners receive the
        // same stages.
        KernelConnectionTimeline.Registry.Record(stage, monoMs, options.Prepared.Handle);
        try
        {
            options.OnTiming?.Invoke(stage, monoMs);
        }
        catch
        {
        }
    }

    // Goes live once a frame is presented on an authorized, open and connected peer.
    void Reveal()
    {
        // Needs a presented frame, authorization, an open control channel and a connected peer.
        // The initial DesktopReady is sent here if the open handler has not sent it. Going live
        // clears the recovery deadline.
        if (
            live
            || !Authorized()
            || !firstFrame
            || connection?.Control is not { ReadyState: "open" } control
            || connection.ConnectionState != "connected"
        )
        {
            return;
        }
        if (!desktopNegotiated)
        {
            DesktopReady(1);
        }
        live = true;
        everLive = true;
        recoveryDeadline = 0;
        if (connection is { } sound)
        {
            try
            {
                options.Sound?.Attach(sound);
            }
            catch
            {
            }
        }
        // A fault in the application's live handler closes the peer.
        try
        {
            options.OnLive();
        }
        catch
        {
            Close("unavailable");
        }
    }
    public string? CloseReason { get; private set; }
    /// <summary>
    /// Only the first call acts, so the first reason wins. Pending waiters resolve false, then
    /// sound, gate, decoder, timer and connection are torn down, with OnClosed called last.
    /// connection is cleared before native.Close, so state events raised during the close fail the
    /// reference check, and a nested Control.Closed call returns early.
    /// </summary>
    public void Close(string reason = "cancelled")
    {
        if (closed)
        {
            return;
        }
        closed = true;
        live = false;
        firstFrame = false;
        CloseReason = reason;
        sourceSwitch?.Finished.TrySetResult(false);
        sourceSwitch = null;
        try
        {
            options.Sound?.Close();
        }
        catch
        {
        }
        gate?.Retire();
        decoder?.Retire();
        cancelTimer?.Invoke();
        cancelTimer = null;
        var native = connection;
        connection = null;
        native?.Close();
        options.Support.Clear();
        try
        {
            options.OnClosed(reason);
        }
        catch
        {
        }
    }
}

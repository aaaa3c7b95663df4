/*
 * Runs one remote-desktop picture session from start to close. Start first prepares a native
 * authority through the broker. It then builds a KernelNativePicture, negotiates a codec level,
 * starts native media, wires command channels and sends the offer. Broker events reach Receive
 * through the window owner; only events for the prepared handle are acted on, and answers are
 * applied one at a time through the answerTail chain. Opening the control channel or going live
 * triggers the host-timing and tier requests, each at most once. Close can run any number of times
 * but acts once, releasing commands, picture, media and the broker handle.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Kernel;

// One receiver/source-scoped peer. It retires its private native authority
// and broker independently; admitted signal events consume that authority
// and retire on the first invalid one.
public sealed class KernelPictureSession<TFrame> where TFrame : class, IKernelPicture {
    /// <summary>
    /// Settings and callbacks fixed at construction; Start, the picture, the connection and Close
    /// all read them, and each `required` member must be set.
    /// </summary>
    public sealed class Options {
        public required IDesktopKernelSessionBroker Service { get; init; }
        public required string SessionKey { get; init; }
        // Pickers override only this receiver-owned authority. Picture/peer
        // callbacks stay with the already-visible window until UI commits.
        public required string HostDeviceId { get; init; }
        public required Func<bool> WindowCurrent { get; init; }
        public required DecoderSupport Support { get; init; }
        public required Func<string, Func<Action<TFrame>, Action, IKernelDecoderInstance>> DecoderFactory { get; init; }
        public required Action<TFrame> Draw { get; init; }
        public required Action ClearSurface { get; init; }
        /// <summary>
        /// Read by Start to pick the offered fps and quality, and again by AskInitialTier to choose
        /// the tier request.
        /// </summary>
        public KernelMediaProfile MediaProfile { get; init; } = new("2k", 30);
        public bool MediaExperiment { get; init; }
        public KernelDesktopSound? Sound { get; init; }
        public Action? OnLive { get; init; }
        public Action? OnSuspended { get; init; }
        public required Action<string, string?> OnClosed { get; init; }
        public Action<string, double>? OnTiming { get; init; }
        public Action<string, long, double>? OnHostTiming { get; init; }
        public bool PrewarmedWindow { get; init; }
        public bool Takeover { get; init; }
        public Action<string, double>? OnDecoderObservation { get; init; }
        public Action? OnSuperseded { get; init; }
        public Action<int, int>? OnFrameSize { get; init; }
        // Called with the prepared authority before live coordinator binding,
        // so a replacement preserves standby handles even if peer startup
        // fails. Close after the later-winning session's handle setup.
        public Action<DesktopKernelPrepared>? OnPrepared { get; init; }
        public Action<string>? OnTierNotice { get; init; }
    }

    private readonly Options options;
    private readonly DesktopKernelWindowOwner owner;
    private KernelNativePicture<TFrame>? picture;
    private KernelNativeConnection? connection;
    private KernelCommandChannel? commands;
    private DesktopKernelPrepared? prepared;
    /// <summary>
    /// Count of answer SDPs queued in answerTail but not yet finished; Receive closes the picture
    /// once it passes 128.
    /// </summary>
    private int pendingSignalEvents;
    /// <summary>
    /// Tail of the serial answer chain; each answer awaits the previous one, so answers are applied
    /// in the order they arrived.
    /// </summary>
    private Task answerTail = Task.CompletedTask;
    /// <summary>
    /// started and closed make Start single-use; the two asked flags keep host-timing and tier
    /// requests to one each per session.
    /// </summary>
    private bool started, closed, hostTimingAsked, tierAsked;
    private string? closeReason;
    private readonly KernelTierState tier = new();
    public string RequestId { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// The owner's liveness check reads `closed` first, so a closed session is never current for
    /// the broker, even if the window still is.
    /// </summary>
    public KernelPictureSession(Options options) {
        this.options = options;
        owner = new DesktopKernelWindowOwner(
            options.SessionKey,
            () => !closed && options.WindowCurrent(),
            Receive);
    }

    public DesktopKernelPrepared? Prepared => prepared;
    public DesktopKernelPrepareTiming? PrepareTiming { get; private set; }
    public KernelNativePicture<TFrame>? Picture => picture;
    public KernelCommandChannel? Commands => commands;
    public KernelNativeConnection? Connection => connection;
    public IDesktopKernelNativeMedia? Media { get; private set; }
    public string? StandbyUse { get; private set; }
    // First native/open failure delivered through OnClosed when no owner
    // closes the session. Foreground popup callers can suppress operator
    // toasts without adding host-internal quality detail.
    public string? StartupFailure { get; private set; }
    // Explicit host reason/PC still bounded by remote takeover evidence;
    // whole-window pickers use these for cancellation-safe rollback without
    // attributing every later unexpected close to a new target.
    public string? EndedBy { get; private set; }
    public string? ContinuedOn { get; private set; }
    public bool Connected => picture?.Connected ?? false;
    /// <summary>
    /// Before Start creates a picture, this reports the primary screen with epoch 1.
    /// </summary>
    public KernelCommandSource Source => picture?.Source ?? new("screen:primary", 1);

    // Picker selections use the same broker as Head: server completion makes
    // the new source authoritative; no presented prefix remains current.
    public Task<bool> SelectDisplay(string id) {
        // Returns false until Start has created both the picture and the command channel; the
        // picture hands the previous source to the request callback.
        var p = picture; var broker = commands;
        if (p is null || broker is null) return Task.FromResult(false);
        return p.SelectDisplay(id, previous => broker.RequestAsync(new JsonObject {
            ["type"] = "ViewCommand", ["command"] = "select-display", ["sourceId"] = id }, previous));
    }

    /// <summary>
    /// A throwing WindowCurrent counts as not current, so every guard that uses this fails closed.
    /// </summary>
    private bool Current() {
        try { return !closed && options.WindowCurrent(); } catch { return false; }
    }

    private void Timing(string stage, double at) {
        try { options.OnTiming?.Invoke(stage, at); } catch { /* telemetry only */ }
    }

    /// <summary>
    /// The handle is null until Prepare completes, so marks recorded earlier carry no handle.
    /// </summary>
    private void Mark(string stage, double at) {
        KernelConnectionTimeline.Registry.Record(stage, at, prepared?.Handle);
        Timing(stage, at);
    }

    /// <summary>
    /// The profile is computed before the guard, but a second call or a call after Close still
    /// throws before any broker work. Any failure inside the try records the first error message,
    /// closes the session and rethrows.
    /// </summary>
    public async Task Start() {
        var shared = RemoteMediaTier.OfferProfile(options.MediaProfile);
        var profile = KernelPerformanceProfiles.Create(shared.MaxFps, options.MediaExperiment);
        var quality = shared.Quality;
        if (started || closed) throw new InvalidOperationException("kernel-peer-start-invalid");
        started = true;
        DesktopKernelPrepared value; DesktopKernelPrepareTiming prepareValue;
        try {
            options.Support.Overlap(profile.Uhd, true);
            // Close a private authority that completes after this session is
            // retired so a later alias reuse cannot release the wrong lease.
            (value, prepareValue) = await options.Service.Prepare(
                owner, options.HostDeviceId, null, options.PrewarmedWindow, options.Takeover);
            // Prepare may finish after the window or session was retired; the fresh handle is
            // closed right away and startup aborts.
            if (!Current()) {
                options.Service.Close(owner, value.Handle);
                throw new InvalidOperationException("kernel-peer-retired");
            }
            // prepared is set before OnPrepared so that Receive, Mark and Close can already use
            // the handle.
            prepared = value;
            PrepareTiming = prepareValue;
            // An owner callback that throws does not stop startup.
            try { options.OnPrepared?.Invoke(value); } catch { /* owner adoption only */ }
            var presentation = new KernelNativePicture<TFrame>(new() {
                Prepared = value.Picture,
                IsCurrent = Current,
                OnLive = Live,
                OnSuspended = () => { if (Current()) options.OnSuspended?.Invoke(); },
                OnClosed = Closed,
                RequestH264Fallback = async () => await (commands ?? throw new
                    KernelCommandException("unavailable")).RequestAsync(new JsonObject {
                    ["type"] = "ViewCommand", ["command"] = "codec-h264" }, picture!.Source),
                Support = options.Support,
                DecoderFactory = options.DecoderFactory,
                Draw = options.Draw, ClearSurface = options.ClearSurface,
                OnTiming = Timing, Sound = options.Sound, Interval = KernelLoop.Interval,
                OnDecoderObservation = options.OnDecoderObservation,
                OnSuperseded = options.OnSuperseded,
                OnFrameSize = options.OnFrameSize
            });
            picture = presentation;
            // The negotiated level and HEVC tiers from the picture decide what StartNative offers
            // to the host.
            var negotiated = await presentation.BeginAsync(profile.Uhd);
            // Peer and frame callbacks go through connection?, so any that arrive before
            // connection is assigned below are dropped.
            var answer = await options.Service.StartNative(
                owner, value.Handle, profile.Fps, quality, negotiated.level, negotiated.hevcTiers,
                e => connection?.Peer(e), frame => connection?.Frame(frame),
                () => presentation.OnNativeCodecFailure(), () => Mark("offer-sent", MonoClock.NowMs));
            var media = answer.Media;
            Media = media; StandbyUse = answer.StandbyUse;
            // A second retirement check after StartNative; the media already started is closed
            // before aborting.
            if (presentation.IsClosed || !Current()) {
                media.Close(); throw new InvalidOperationException("kernel-peer-retired");
            }
            // Closing the transport also releases the broker handle. Its reason is taken from the
            // session close reason, then the picture's, then "unavailable".
            var native = new KernelNativeConnection(new() {
                Transport = new OwnerClosingTransport(media.Transport,
                    () => options.Service.Close(owner, value.Handle, closeReason ?? presentation.CloseReason ?? "unavailable")),
                IsCurrent = () => Current() && !presentation.IsClosed,
                OnFrame = presentation.OnFrame,
                OnFailure = () => presentation.Close("unavailable"),
                Interval = KernelLoop.Interval
            });
            // The connection is attached and channel handlers are wired before OfferAsync, so
            // control-open and messages are never missed.
            connection = native; presentation.Attach(native); Channels(native, value);
            await media.OfferAsync();
            if (presentation.IsClosed) throw new InvalidOperationException("kernel-peer-retired");
        } catch (Exception error) {
            // Only the first failure is kept, cut to 2048 characters, and Close later passes it to
            // OnClosed.
            if (StartupFailure is null) {
                var message = error.Message.Length > 2048 ? error.Message[..2048] : error.Message;
                StartupFailure = message;
            }
            Close("unavailable");
            throw;
        }
    }

    /// <summary>
    /// Builds the command broker over the native control and service channels. A command is
    /// authorized only while the session is current, the picture has the capability and the source
    /// id and epoch match the picture's current source. A command aimed at a source that
    /// SelectDisplay has since replaced is therefore refused.
    /// </summary>
    private void Channels(KernelNativeConnection native, DesktopKernelPrepared value) {
        var broker = new KernelCommandChannel(new KernelCommandChannelOptions {
            Binding = new KernelCommandBinding(value.Binding.SessionId, value.Binding.Generation, value.Binding.Nonce),
            Control = new NativeCommandTransport(native.Control),
            Service = new NativeCommandTransport(native.Service),
            IsAuthorized = (capability, source) => Current()
                && (picture?.HasCapability(capability) ?? false)
                && source.SourceId == picture.Source.SourceId && source.SourceEpoch == picture.Source.SourceEpoch
        });
        commands = broker;
        native.Control.Message += raw => broker.Receive("control", raw);
        native.Service.Message += raw => broker.Receive("service", raw);
        // Control-open and Live both call the two Ask methods; their flags make sure only the
        // first caller sends requests.
        native.Control.Open += () => {
            if (!Current()) return;
            Mark("control-open", MonoClock.NowMs);
            AskHostTiming(); AskInitialTier();
        };
    }

    private void AskHostTiming() {
        if (hostTimingAsked || !Current() || commands is null || picture is null) return;
        // The flag is set before the request is sent, so a repeat call sends nothing even if the
        // first request later fails.
        hostTimingAsked = true;
        KernelHostTiming.RequestAsync(commands, picture.Source, Current,
            (e, age, at) => {
                KernelConnectionTimeline.Registry.RecordHost(e, 0, age, at, prepared?.Handle);
                try { options.OnHostTiming?.Invoke(e, age, at); } catch { /* telemetry */ }
            });
    }

    private void AskInitialTier() {
        if (tierAsked || !Current() || commands is null || picture is null) return;
        tierAsked = true;
        // 4K support holds only when the offered profile-level-id equals this exact string; any
        // other value leaves it false.
        tier.ReceiverSupports4K = picture.OfferedProfileLevelId == "42e034";
        var wanted = RemoteMediaTier.MediaTier(options.MediaProfile.Quality);
        // The plan's cap applies only when both maxVideoHeight and maxFps parse as numbers;
        // otherwise no cap is passed.
        var capped = RemoteMediaTier.PlanMediaRequest(
            wanted, options.MediaProfile.MaxFps,
            prepared?.Plan is { } plan && JsJson.Num(plan["maxVideoHeight"]) is { } height
                && JsJson.Num(plan["maxFps"]) is { } cap ? new(height, cap) : null);
        var send = KernelMediaProfileSender.Create(commands, picture.Source);
        // Adaptive always sends the capped request, and its notice is recorded.
        if (wanted == "adaptive") { _ = ObserveAsync(RequestCappedTier()); return; }
        // Quality affects the selected offer before media arrives; the tier
        // remains the later 4K/4K60 gate.
        if (capped.Tier != wanted || capped.MaxFps != options.MediaProfile.MaxFps) {
            _ = ObserveAsync(RemoteMediaTier.RequestTier(new() {
                Tier = capped.Tier, MaxFps = capped.MaxFps, State = tier, LegacyRetry = false,
                Send = send, Wait = ms => Task.Delay(ms), IsCurrent = Current
            }));
            return;
        }
        // Uncapped requests below 4K need nothing further, since quality already shaped the offer.
        if (wanted != "4k") return;
        // A receiver that lacks 4K gets the "receiver" notice and no request is sent.
        if (!tier.ReceiverSupports4K) { NoteTierNotice("receiver"); return; }
        _ = ObserveAsync(RequestWantedTier());

        async Task RequestWantedTier() {
            var result = await RemoteMediaTier.RequestTier(new() {
                Tier = wanted, MaxFps = options.MediaProfile.MaxFps, State = tier, LegacyRetry = false,
                Send = send, Wait = ms => Task.Delay(ms), IsCurrent = Current
            });
            // The notice is recorded only if the session is still current when the request
            // completes.
            if (Current()) NoteTierNotice(result.Notice!);
        }
        async Task RequestCappedTier() {
            var result = await RemoteMediaTier.RequestTier(new() {
                Tier = capped.Tier, MaxFps = capped.MaxFps, State = tier, LegacyRetry = false,
                Send = send, Wait = ms => Task.Delay(ms), IsCurrent = Current
            });
            if (Current()) NoteTierNotice(result.Notice!);
        }
    }

    // Private directional reader stats, not outbound commands or handles.
    public Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>>? GetStatsAsync()
        => Media is IDesktopKernelMediaStats stats && !Media.Closed ? stats.GetStatsAsync() : null;
    public KernelTierState Tier => tier;
    public string? TierNotice { get; set; }

    /// <summary>
    /// Stores the notice before calling the UI, so TierNotice stays set even if the callback
    /// throws.
    /// </summary>
    private void NoteTierNotice(string notice) {
        TierNotice = notice;
        try { options.OnTierNotice?.Invoke(notice); } catch { /* UI callback owns its failure */ }
    }

    /// <summary>
    /// Marks control-open as well as live, since the control channel may not have raised its own
    /// open event. A throwing OnLive closes the picture.
    /// </summary>
    private void Live() {
        if (!Current()) return;
        Mark("control-open", MonoClock.NowMs); Mark("live", MonoClock.NowMs);
        AskHostTiming(); AskInitialTier();
        try { options.OnLive?.Invoke(); } catch { picture?.Close("unavailable"); }
    }

    /// <summary>
    /// Events are ignored when the session is not current, before Prepare, or for any other handle.
    /// </summary>
    private void Receive(DesktopKernelEvent e) {
        if (!Current() || prepared is null || e.Handle != prepared.Handle) return;
        var p = picture;
        if (e.Type == "closed") {
            EndedBy = e.Reason ?? "unavailable";
            // ContinuedOn is kept only for a remote takeover and cleared for every other close
            // reason.
            ContinuedOn = e.Reason == "remote-taken-over" ? e.ContinuedOn : null;
            // Only "desktop-changed" and "cancelled" pass through to the picture; every other
            // reason becomes "unavailable".
            p?.Close(e.Reason == "desktop-changed" ? "desktop-changed"
                : e.Reason == "cancelled" ? "cancelled" : "unavailable");
            // Before a picture exists, the session itself is closed.
            if (p is null) Close(e.Reason == "desktop-changed" ? "desktop-changed" : "unavailable");
            return;
        }
        if (e.Type == "lease") {
            try {
                // A lease the picture rejects by throwing closes it.
                p?.ApplyLease(e.Handle, e.ExpiresAt, e.RemainingLeaseMs);
            } catch {
                p?.Close("unavailable");
            }
            return;
        }
        // Any event type other than closed, lease or answer closes the picture.
        if (e.Type != "answer") { p?.Close("unavailable"); return; }
        // For example, the 129th answer still outstanding closes the picture instead of being
        // queued.
        if (++pendingSignalEvents > 128) { p?.Close("unavailable"); return; }
        answerTail = Serialize(answerTail, e.Sdp);
    }

    /// <summary>
    /// Runs a task whose result nobody waits on and swallows its failure; the close paths report
    /// errors.
    /// </summary>
    internal static async Task ObserveAsync(Task task) { try { await task; } catch { /* private close reports */ } }

    // A new client-init waits for the predecessor's remote answer SDP; the old
    // retry offer remains valid and does not close this admitted authority.
    private async Task Serialize(Task previous, string sdp) {
        try {
            await previous;
            if (picture is null) throw new InvalidOperationException("kernel-peer-answer-unexpected");
            await picture.AnswerAsync(sdp);
        } catch { picture?.Close("unavailable"); }
        finally { --pendingSignalEvents; }
    }
    /// <summary>
    /// The picture's close callback retires commands first, so no command goes out while the
    /// session closes.
    /// </summary>
    private void Closed(string reason) { commands?.Retire(); Close(reason); }

    // The broker adds the matching native generation before native report.
    public void ReportQuality(JsonObject report) {
        // Quality reports are dropped before Prepare, and broker errors are ignored.
        if (prepared is null) return;
        try { options.Service.QualityReport(owner, prepared.Handle, report); } catch { /* diagnostic */ }
    }

    public void Close(string reason = "cancelled") {
        if (closed) return;
        // closeReason is kept only once and prefers the picture's own reason over the caller's.
        // OnClosed still receives the caller's reason.
        closed = true; closeReason ??= picture?.CloseReason ?? reason;
        commands?.Retire(); picture?.Close(reason); Media?.Close();
        // The handle is null if Close runs before Prepare completes.
        options.Service.Close(owner, prepared?.Handle, closeReason);
        try { options.OnClosed(reason, StartupFailure); } catch { /* native view owns its close failures */ }
    }
}

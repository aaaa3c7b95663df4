/*
 * Runs the operator side of one remote session window. StartAsync loads and normalizes the saved
 * per-host media profile, then starts a lazily built runtime, which calls CreateAttempt to wire a
 * fresh Attempt's sound, stats sampler, input surfaces, timers and session hooks. Each callback
 * captures its own Attempt and compares it with current, so a replaced attempt can still clean up
 * but cannot touch the view. When an attempt goes live, its service bridge, host cursor policy,
 * privacy screen and media lane start; a one-second timer then drives the network display and
 * media ticks, and each stats sample feeds lag hints, receiver performance and host status
 * polling. Closed tears the attempt down and clears current, and profile changes are sent to the
 * host first and saved only once the code accepts the answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Session;

// Per-session operator logic for a standalone controller window. The controller owns one
// session attempt at a time: input, media profile, cursor, sound and privacy-screen actions
// go through kernel commands on the attempt's own session channel, and per-host preferences
// are read and written through the window's preference callbacks.
public sealed class RemoteSessionController<TFrame> where TFrame : class, IKernelPicture
{
    /// <summary>
    /// Read once by the constructor and kept for the controller's lifetime; the required members
    /// must be set, and every nullable callback is null-checked before use.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Source of the interval and one-shot timers: the 250 ms sampler tick, the one-second
        /// network and media tick, the keyboard heartbeat and the lag-hint expiry.
        /// </summary>
        public required MediaLoop Loop { get; init; }
        /// <summary>
        /// Key for the saved media profile and for this host's entry in the shared performance-hint
        /// JSON document.
        /// </summary>
        public required string HostDeviceId { get; init; }
        public required IRemoteSessionView View { get; init; }
        // Builds a session attempt from the controller's hooks.
        public required Func<RemoteSessionHooks<TFrame>, KernelPictureSession<TFrame>> CreateAttempt { get; init; }
        // The persisted per-host media profile.
        public required IRemoteMediaPreferences Media { get; init; }
        // Per-host controller preferences (sound, lag hint, privacy screen, performance hint).
        public required Func<string, string?> ReadPreference { get; init; }
        /// <summary>
        /// Every caller swallows write failures, so a failed write leaves the in-memory setting
        /// changed but not saved.
        /// </summary>
        public required Action<string, string?> WritePreference { get; init; }
        // The session sound, when the shell can play it; the controller binds it
        // per attempt and applies the persisted enable.
        public Func<Action<string>, KernelDesktopSound>? CreateSound { get; init; }
        // Whether this window may hold the keyboard.
        public required Func<bool> WindowFocused { get; init; }
        // Whether the experimental frame rates are allowed.
        public bool MediaExperiment { get; init; }
        /// <summary>
        /// Millisecond clock; when null the constructor uses the monotonic clock, and every
        /// elapsed-time test here (5000 ms, 10000 ms) is measured against it.
        /// </summary>
        public Func<double>? Now { get; init; }
        // Session lifecycle diagnostics.
        public Action<string>? OnDiagnostic { get; init; }
        // The remote cursor snapshot, or null to drop it and keep the local arrow.
        public Action<KernelCursorSnapshot?>? OnCursor { get; init; }
        // The privacy-screen status, or null to hide the switch.
        public Action<bool?>? OnPrivacyScreen { get; init; }
        // The controller display size.
        public Func<ControllerDisplay>? LocalDisplay { get; init; }
        // The FPS the present lane actually runs.
        public Action<int>? OnAppliedFps { get; init; }
    }

    private readonly Options options;
    private readonly Func<double> now;

    /// <summary>
    /// Built on the first StartAsync and reused by every later start, retry and takeover.
    /// </summary>
    private KernelSessionWindowRuntime<TFrame>? runtime;
    private Attempt? current;                   // live session attempt; null while establishing or ended
    /// <summary>
    /// Set by CloseWindow and never cleared; after that StartAsync, RetryAsync, TakeOverAsync,
    /// Failed and the runtime's Started handler do nothing.
    /// </summary>
    private bool windowClosed;
    /// <summary>
    /// Makes the first StartAsync trace as "initial" and every later one as "retry".
    /// </summary>
    private bool hasTrace;
    private bool keyboardCaptured;            // operator owns local keyboard capture
    private IMediaTimer? heartbeat;           // keyboard capture heartbeat
    private bool soundEnabled;
    private KernelDesktopSound? boundSound;    // the active attempt's sound owner
    private bool lagHintEnabled;
    private bool localCursorShown;            // the operator view's own arrow visibility
    private string? lagHintText;               // the visible advisory, if any
    private IMediaTimer? lagHintTimer;         // hides the advisory after a fixed window
    /// <summary>
    /// Set once any attempt reports an adaptive-host notice; every later attempt's session tier
    /// starts out marked as not accepting adaptive.
    /// </summary>
    private bool hostLacksAdaptive;
    /// <summary>
    /// Limits the adaptive-host toast to one per controller, across all attempts.
    /// </summary>
    private bool adaptiveNoticeShown;
    /// <summary>
    /// Holds the wanted and confirmed privacy-screen state across attempts; its Menu value is what
    /// the switch shows, or null to hide it.
    /// </summary>
    private readonly PrivacyScreenLane privacy;
    /// <summary>
    /// Bumped when an attempt starts privacy, suspends or closes; a reply to a request sent under
    /// an older token is ignored.
    /// </summary>
    private long privacyToken;
    /// <summary>
    /// Consumed by the next CreateAttempt and cleared on failure, so a takeover applies to one
    /// attempt only.
    /// </summary>
    private bool pendingTakeover;
    /// <summary>
    /// Copied from the session when the current attempt closes and passed, with lastContinuedOn, to
    /// the failure page of a later failed start.
    /// </summary>
    private string? lastEndedBy;
    private string? lastContinuedOn;
    /// <summary>
    /// Forwarded to the media lane's Tick every second, and opening it triggers a v2 refresh.
    /// </summary>
    private bool networkPanelOpen;

    // the Host's automatic paste when it offers one, otherwise a plain Ctrl+V
    public const string ImagePasteAuto = "paste-auto";
    public const string ImagePasteStandard = "ctrl-v";
    public const string PerfHintStorageKey = "prirovia.controller.perfHint.v1";

    /// <summary>
    /// Reset on every StartAsync; it decides when a media ceiling change earns a toast.
    /// </summary>
    private readonly LanCeilingWatch lanCeilingWatch = new();
    private string soundState = "off";        // the last Host sound event
    /// <summary>
    /// Starts at the default, is replaced by the saved profile at each start, clamped to 15 fps
    /// when its rate is not allowed, and otherwise changed only by SetProfile and UsePerfHint.
    /// </summary>
    public KernelMediaProfile Profile { get; private set; } = ControllerMediaPreferences.Default;
    private string pendingAttempt = "initial"; // the trace label for the next start
    /// <summary>
    /// Rate-limits repeated pointer and text failure toasts by their text and the time.
    /// </summary>
    private readonly RepeatedToastGate inputFailureToasts = new();

    /// <summary>
    /// The three toggles are read through Read, so a throwing preference store yields null and
    /// SessionPresentation decides the value; the local arrow starts shown.
    /// </summary>
    public RemoteSessionController(Options options)
    {
        this.options = options;
        now = options.Now ?? (() => MonoClock.NowMs);
        soundEnabled = SessionPresentation.SoundEnabled(Read("prirovia.controller.remoteSound.v1"));
        lagHintEnabled = SessionPresentation.LagHintEnabled(Read("prirovia.controller.lagHint.v1"));
        localCursorShown = true;
        privacy = new PrivacyScreenLane(SessionPresentation.PrivacyScreenEnabled(Read("prirovia.controller.privacyScreen.v1")));
    }

    /// <summary>
    /// A preference read never throws to its caller; any failure reads as an absent value.
    /// </summary>
    private string? Read(string key)
    {
        try { return options.ReadPreference(key); }
        catch { return null; }
    }

    public bool KeyboardCaptured => keyboardCaptured;
    /// <summary>
    /// False while no attempt exists or before its session has been created.
    /// </summary>
    public bool Connected => current?.Session?.Connected ?? false;
    public bool SoundEnabled => soundEnabled;
    public bool LagHintEnabled => lagHintEnabled;
    public KernelPictureSession<TFrame>? Session => current?.Session;

    /// <summary>
    /// Asks the host for its displays only when the media lane reports display capability and the
    /// session is connected with a command broker; in every other case the list is empty.
    /// </summary>
    public async Task<IReadOnlyList<KernelDisplay>> Displays()
    {
        var attempt = current;
        if (attempt is null || attempt.Media?.State?.Caps.Displays != true
            || attempt.Session is not { Connected: true } session || session.Commands is not { } broker)
            return Array.Empty<KernelDisplay>();
        // The source is captured before the await so that a reply arriving after a source switch
        // is discarded below.
        var source = session.Source;
        try
        {
            var reply = await broker.RequestAsync(new JsonObject
            {
                ["type"] = "ViewCommand",
                ["command"] = "displays",
            }, source, null);
            // After the await the attempt, the source and a positive reply are checked again; a
            // stale or unparsable answer reads as no displays.
            if (current != attempt || session.Source != source || reply.Ok != true
                || KernelDisplayContract.ReadList(reply.Result) is not { } list)
                return Array.Empty<KernelDisplay>();
            // The primary display gets sort key 0; each other one is keyed by the integer parsed
            // from its id after the first seven characters, and a remainder that does not parse
            // throws into the catch, which returns an empty list.
            return list.OrderBy(value => value.Primary ? 0 : int.Parse(value.Id.Substring(7), CultureInfo.InvariantCulture)).ToArray();
        }
        catch { return Array.Empty<KernelDisplay>(); }
    }

    /// <summary>
    /// Releases keyboard and pointer capture before switching, and reports success only when the
    /// same attempt is still current after the session's select completes.
    /// </summary>
    public async Task<bool> SelectDisplay(string id)
    {
        var attempt = current;
        if (attempt is null || attempt.Media?.State?.Caps.Displays != true
            || attempt.Session is not { Connected: true } session) return false;
        ReleaseInput();
        bool selected = await session.SelectDisplay(id);
        return current == attempt && selected;
    }

    /// <summary>
    /// Zero until the runtime exists.
    /// </summary>
    public int Attempts => runtime?.Attempts ?? 0;

    /// <summary>
    /// Shows the connecting or takeover page, loads the saved profile, then starts the runtime;
    /// windowClosed is checked again after the await because the profile read can outlast a
    /// CloseWindow.
    /// </summary>
    public async Task StartAsync()
    {
        if (windowClosed) return;
        lanCeilingWatch.Reset();
        options.View.Page(pendingTakeover ? SessionPresentation.TakingOver : SessionPresentation.Connecting);
        EmitSound();
        try
        {
            var saved = await options.Media.ReadAsync(options.HostDeviceId);
            // The stored quality is normalized through MediaTier; a failed read keeps the previous
            // Profile and only shows a toast.
            Profile = saved with { Quality = RemoteMediaTier.MediaTier(saved.Quality) };
        }
        catch { options.View.Toast(SessionPresentation.ProfileReadFailed); }
        if (windowClosed) return;
        // A saved rate that FpsAllowed rejects, judged on the legacy projection and the experiment
        // flag, drops to 15 fps.
        if (!KernelPerformanceProfiles.FpsAllowed((double)ControllerMediaV2.Legacy(Profile).MaxFps, options.MediaExperiment))
            Profile = Profile with { MaxFps = 15 };
        runtime ??= CreateRuntime();
        // pendingAttempt carries this label into CreateAttempt's hooks; hasTrace makes every start
        // after the first one a retry.
        string trace = hasTrace ? "retry" : "initial";
        hasTrace = true;
        pendingAttempt = trace;
        await runtime.Start();
    }

    /// <summary>
    /// The runtime's factory ignores its first argument and hands its close callback to
    /// CreateAttempt; Failed shows the failure page and Started repaints the connecting or takeover
    /// page for the new current attempt.
    /// </summary>
    private KernelSessionWindowRuntime<TFrame> CreateRuntime()
    {
        var created = new KernelSessionWindowRuntime<TFrame>((_, onClosed) => CreateAttempt(onClosed), now);
        created.Failed += (reason, failure) => Failed(failure);
        created.Started += _ =>
        {
            if (!windowClosed)
                options.View.Page(current?.Takeover == true ? SessionPresentation.TakingOver : SessionPresentation.Connecting);
        };
        return created;
    }

    /// <summary>
    /// An attempt still held here or by the runtime is ended first, so the new start never runs
    /// next to it.
    /// </summary>
    public Task RetryAsync()
    {
        if (windowClosed) return Task.CompletedTask;
        if (current is not null || runtime?.Current is not null) EndLeftoverAttempt();
        return StartAsync();
    }

    /// <summary>
    /// Releases the keyboard without sending release-keys, closes the session and abandons the
    /// runtime's attempt, then runs Closed itself only if closing the session did not already clear
    /// current.
    /// </summary>
    private void EndLeftoverAttempt()
    {
        var attempt = current;
        options.OnDiagnostic?.Invoke("retry: ending a leftover attempt");
        ReleaseKeyboard("session-ended", true);
        attempt?.Session?.Close("cancelled");
        runtime?.Abandon();
        if (attempt is not null && current == attempt) Closed(attempt, "cancelled");
    }

    /// <summary>
    /// Ignored while an attempt is current; otherwise the takeover flag rides into the next
    /// CreateAttempt.
    /// </summary>
    public Task TakeOverAsync()
    {
        if (windowClosed || current is not null) return Task.CompletedTask;
        pendingTakeover = true;
        return StartAsync();
    }

    /// <summary>
    /// closing=true skips the release-keys input because the session is closed right after.
    /// </summary>
    public void Disconnect()
    {
        ReleaseKeyboard("user", true);
        current?.Session?.Close("cancelled");
    }

    /// <summary>
    /// The window is marked closed first, so the failure and start handlers that run during
    /// teardown no longer repaint the page.
    /// </summary>
    public void CloseWindow()
    {
        windowClosed = true;
        ReleaseKeyboard("session-ended", true);
        HideLagHint();
        runtime?.CloseWindow();
    }

    /// <summary>
    /// The takeover flag is dropped, so a later retry starts as a plain connect.
    /// </summary>
    private void Failed(string failure)
    {
        if (windowClosed) return;
        pendingTakeover = false;
        options.View.Page(SessionPresentation.AttemptFailed(failure, lastEndedBy, lastContinuedOn));
    }

    /// <summary>
    /// Builds a fresh Attempt, makes it current at once, wires every per-attempt resource and hook
    /// around it, and finally asks the window's factory for the session; every hook closes over
    /// this attempt, and any effect the view can see is gated on current == attempt.
    /// </summary>
    private KernelPictureSession<TFrame> CreateAttempt(Action<string, string> onClosed)
    {
        // The takeover flag is copied onto the attempt and then cleared, so only this attempt sees
        // it.
        var attempt = new Attempt { Statistics = new ConnectionNetworkStatistics(now()), Takeover = pendingTakeover };
        pendingTakeover = false;
        current = attempt;
        // The sound callback checks currency when it fires, and ObserveSound also ignores a sound
        // that is no longer the bound one.
        attempt.Sound = options.CreateSound?.Invoke(state =>
        {
            if (current == attempt) ObserveSound(attempt.Sound, state);
        });
        BindSound(attempt.Sound);
        // The sampler's query yields null until the session exists and returns stats; otherwise
        // each stats row is serialized to a JsonElement.
        attempt.Sampler = new KernelMediaSampler(
            () => attempt.Session?.GetStatsAsync() is { } query ? Convert(query) : null,
            now,
            (report, sample) => Sampled(attempt, report, sample),
            1000)
        {
            OnError = error => options.OnDiagnostic?.Invoke("session stats query failed: " + error.Message),
        };
        // The session receives the legacy projection of Profile, the trace label and the takeover
        // flag, and its lifecycle hooks route back into Live, Suspended and Closed for this
        // attempt.
        var hooks = new RemoteSessionHooks<TFrame>
        {
            MediaProfile = ControllerMediaV2.Legacy(Profile),
            Sound = attempt.Sound,
            Attempt = pendingAttempt,
            Takeover = attempt.Takeover,
            OnLive = () => Live(attempt),
            OnSuspended = () => Suspended(attempt),
            OnClosed = (reason, failure) =>
            {
                // This controller's cleanup runs before the runtime's own close callback.
                Closed(attempt, reason);
                onClosed(reason, failure);
            },
            OnDecoderObservation = (stage, elapsed) =>
            {
                attempt.Sampler?.ObserveDecoder(stage, elapsed);
                // Every decoder stage goes to the sampler; only the drawn stage also feeds the
                // quality measurement.
                if (stage == "drawn") attempt.Quality.Drawn(elapsed);
            },
            OnSuperseded = () => attempt.Sampler?.ObserveSuperseded(),
            OnFrameSize = (width, height) =>
            {
                attempt.Sampler?.ObserveFrameSize(width, height);
                attempt.FrameHeight = height;
                // The frame height is recorded even for a stale attempt, but only the current one
                // resizes the picture in the view.
                attempt.Quality.Frame(height, now());
                if (current == attempt) options.View.PictureSize(width, height);
            },
            OnPrepared = prepared =>
            {
                attempt.Plan = prepared.Plan;
                attempt.Policy = prepared.Media;
                attempt.Perf = prepared.Perf;
                attempt.Quality.Prepared(now());
            },
            OnTierNotice = notice => NoteTierNotice(attempt, notice),
        };
        // Set after the hooks copied the label, so any later attempt created without a new
        // StartAsync traces as a retry.
        pendingAttempt = "retry";
        // The resync's sender is a release-keys input on this attempt; SendInput notifies it
        // whenever the host does not apply an input.
        attempt.Resync = new KernelInputResync(() => SendInput(attempt, "release-keys", new()));
        // Pointer input counts only while this attempt is current, connected and its picture
        // reports input.control; a pointer focus requests keyboard capture.
        attempt.Pointer = new KernelPointerSurface(new KernelPointerSurface.Options
        {
            IsCurrent = () => current == attempt && Connected && HasCapability(attempt, "input.control"),
            Input = (kind, body) => SendInput(attempt, kind, body),
            OnFocus = () =>
            {
                if (current == attempt) SetKeyboardCapture(true, "video-focus");
            },
            OnFailure = _ =>
            {
                if (current == attempt) RepeatableToast(SessionPresentation.PointerFailed);
            },
        });
        attempt.Pointer.CaptureChanged += captured =>
        {
            if (current == attempt) options.View.PointerCapture(captured);
        };
        // Text input also needs the keyboard captured.
        attempt.Text = new KernelTextInputSurface(new KernelTextInputSurface.Options
        {
            IsCurrent = () => current == attempt && keyboardCaptured && Connected && HasCapability(attempt, "input.control"),
            OnText = async (text, signal) => await SendInput(attempt, "text", new() { ["text"] = text }, signal),
            OnComposition = async (text, signal) =>
            {
                // Composition text goes through the service bridge, not the Input command: a
                // fragment is opened for the session source, updated once, and cancelled in
                // finally whatever happens; any answer other than "applied" throws.
                var services = attempt.Services;
                if (current != attempt || services is null || !Connected)
                    throw new InvalidOperationException("kernel-composition-unavailable");
                var fragment = services.BeginComposition(attempt.Session!.Source);
                try
                {
                    if (await fragment.UpdateAsync(text, true, signal) != "applied")
                        throw new InvalidOperationException("kernel-composition-not-applied");
                }
                finally { fragment.Cancel(); }
                return null;
            },
            OnNonTextKey = async input =>
            {
                // A key the keyboard map cannot translate throws, as does any key sent while
                // capture is off or the attempt is stale.
                var code = RemoteKeyboard.MapPhysicalKeyCode(input.Code, false);
                if (current != attempt || !keyboardCaptured || code is null)
                    throw new InvalidOperationException("kernel-key-unavailable");
                return await SendInput(attempt, "physical-key", new()
                {
                    ["code"] = code,
                    ["action"] = input.Action,
                    ["repeat"] = input.Repeat,
                });
            },
            OnPasteImage = (files, signal) => PasteImage(attempt, files, signal),
            OnBlur = () =>
            {
                if (current == attempt && keyboardCaptured) SetKeyboardCapture(false, "text-blur");
            },
            OnFailure = _ =>
            {
                if (current == attempt) RepeatableToast(SessionPresentation.TextFailed);
            },
        });
        // Every 250 ms the sampler ticks, only for the current attempt and only once its picture
        // has answered.
        attempt.Ticker = options.Loop.Interval(() =>
        {
            if (current == attempt && attempt.Session?.Picture?.Answered == true) attempt.Sampler?.Tick();
        }, 250);
        // Once a second for the current attempt: take a statistics snapshot, derive an H.264
        // reason when the codec reads as H.264 and the picture has answered, log only reason
        // changes, publish the snapshot, then run the media tick.
        attempt.Second = options.Loop.Interval(() =>
        {
            if (current != attempt) return;
            double at = now();
            var snapshot = attempt.Statistics.Snapshot(at);
            var picture = attempt.Session?.Picture;
            string? reason = UserNetworkStatus.Codec(snapshot.Codec, attempt.Media?.State?.Applied.Codec) == "H.264"
                && picture?.Answered == true ? picture.H264Reason() : null;
            if (reason != attempt.LastH264Reason)
            {
                attempt.LastH264Reason = reason;
                if (reason is not null) options.OnDiagnostic?.Invoke("h264_reason=" + reason);
            }
            // Host status is shown only when it was fetched in the last 10000 ms; HostStatusAt
            // starts at negative infinity, so nothing shows before the first reply.
            options.View.Network(snapshot with { H264Reason = reason }, at - attempt.HostStatusAt <= 10000 ? attempt.HostStatus : null);
            MediaTick(attempt);
        }, 1000);
        var session = options.CreateAttempt(hooks);
        attempt.Session = session;
        // An earlier adaptive-host notice carries over: the new session's tier is told from the
        // start that the host does not accept adaptive.
        if (hostLacksAdaptive) session.Tier.HostAcceptsAdaptive = false;
        return session;
    }

    /// <summary>
    /// Turns each stats dictionary into a JsonElement so the sampler gets one row type.
    /// </summary>
    private static async Task<IReadOnlyList<JsonElement>> Convert(Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> query)
        => (await query).Select(row => JsonSerializer.SerializeToElement(row)).ToList();

    /// <summary>
    /// False while the session or its picture is missing.
    /// </summary>
    private static bool HasCapability(Attempt attempt, string capability)
        => attempt.Session?.Picture?.HasCapability(capability) ?? false;

    /// <summary>
    /// When the session goes live: marks the attempt live, records keyboard capability, builds the
    /// service bridge if none exists, clears the overlay page, then starts the cursor, privacy and
    /// media work.
    /// </summary>
    private void Live(Attempt attempt)
    {
        if (current != attempt) return;
        attempt.Live = true;
        attempt.PhysicalKeyboard = HasCapability(attempt, "input.control");
        var session = attempt.Session!;
        // The bridge needs the command broker, the service channel and the prepared binding;
        // without any of them, or when its constructor throws, Services stays null and composition
        // and image paste report unavailable.
        if (attempt.Services is null && session.Commands is { } broker
            && session.Picture?.Connection?.Service is { } service && session.Prepared is { } prepared)
        {
            try
            {
                // The bridge's currency check also requires the service channel to be open and the
                // expected source id and epoch to match the session's current source, so a call
                // made for an older source fails the check.
                attempt.Services = new KernelServiceBridge(new KernelServiceBridge.Options
                {
                    Binding = new KernelCommandBinding(prepared.Binding.SessionId, prepared.Binding.Generation, prepared.Binding.Nonce),
                    Broker = broker,
                    IsCurrent = (capability, expected) => current == attempt && HasCapability(attempt, capability)
                        && service.ReadyState == "open" && expected.SourceId == session.Source.SourceId
                        && expected.SourceEpoch == session.Source.SourceEpoch,
                });
            }
            catch { attempt.Services = null; }
        }
        // Null clears the connecting or failure page.
        options.View.Page(null);
        SyncHostCursor(attempt);
        PrivacyScreenLive(attempt);
        StartMedia(attempt);
    }

    /// <summary>
    /// Null while the switch must be hidden.
    /// </summary>
    public bool? PrivacyScreen => privacy.Menu;
    /// <summary>
    /// Asks the lane for the opposite of the shown value; a request goes out only when the lane
    /// returns one, and the switch is republished either way.
    /// </summary>
    public void TogglePrivacyScreen()
    {
        if (privacy.Menu is not { } value) return;
        var next = privacy.Want(!value);
        if (next is { } wanted && current is { } attempt) SendPrivacyScreen(attempt, wanted);
        PublishPrivacyScreen();
    }
    private void PublishPrivacyScreen() => options.OnPrivacyScreen?.Invoke(privacy.Menu);
    /// <summary>
    /// The first live of an attempt starts a new lane attempt and bumps the token; every live,
    /// including one after a suspension, sends whatever Frame reports as wanted.
    /// </summary>
    private void PrivacyScreenLive(Attempt attempt)
    {
        if (!attempt.PrivacyBegun)
        {
            attempt.PrivacyBegun = true;
            privacyToken++;
            privacy.BeginAttempt(HasCapability(attempt, "input.control"));
        }
        if (privacy.Frame() is { } wanted) SendPrivacyScreen(attempt, wanted);
        PublishPrivacyScreen();
    }
    /// <summary>
    /// Only the primary screen source of the current, connected attempt with a broker can carry the
    /// request; otherwise the lane is told it was not sent.
    /// </summary>
    private void SendPrivacyScreen(Attempt attempt, bool value)
    {
        // Captured now; any later bump makes the reply irrelevant.
        var token = privacyToken;
        var session = attempt.Session;
        if (current != attempt || session is null || !session.Connected
            || session.Commands is not { } broker || session.Source.SourceId != "screen:primary")
        { privacy.NotSent(value); return; }
        _ = Send();

        async Task Send()
        {
            PrivacyScreenLane.Outcome outcome;
            (bool Available, string? Refusal)? body = null;
            try
            {
                var reply = await broker.RequestAsync(SessionKernelPrivacyScreen.Request(session.Source, value),
                    session.Source, new KernelCommandRequestOptions { TimeoutMs = 5000 });
                body = reply.Ok == true ? SessionKernelPrivacyScreen.Parse(reply.Result) : null;
                // A refused reply or one that does not parse is reported to the lane as invalid, a
                // timeout as no answer; any other exception counts as not sent.
                outcome = reply.Ok != true ? PrivacyScreenLane.Outcome.Invalid
                    : body is null ? PrivacyScreenLane.Outcome.Invalid : PrivacyScreenLane.Outcome.Answer;
            }
            catch (KernelCommandException error) when (error.Code == "timeout")
            { outcome = PrivacyScreenLane.Outcome.NoAnswer; }
            catch
            {
                // Any exception other than a timeout reports not-sent, but only if no newer token
                // has started.
                if (token == privacyToken)
                {
                    privacy.NotSent(value);
                    PublishPrivacyScreen();
                }
                return;
            }
            // Replies for a superseded token or attempt are dropped.
            if (token != privacyToken || current != attempt) return;
            var (shown, refusal) = privacy.Answered(value, outcome, body);
            if (refusal is not null) options.View.Toast(SessionPresentation.PrivacyScreenRefused(refusal));
            // A value the lane returns is sent as a follow-up request through the same checks.
            if (shown is { } confirmed) SendPrivacyScreen(attempt, confirmed);
            PublishPrivacyScreen();
        }
    }

    // the local arrow's visibility also drives the host cursor policy and the cursor snapshots
    public void SetLocalCursorShown(bool shown)
    {
        localCursorShown = shown;
        // Hiding the arrow drops any remote cursor snapshot at once; showing it lets the next sync
        // restart polling.
        if (!shown) options.OnCursor?.Invoke(null);
        if (current is { Live: true } cursor) SyncHostCursor(cursor);
    }

    // The effective "host shows its cursor" answer: the captured policy, or true while
    // no attempt is current.
    public bool HostCursorCaptured => current?.HostCursor.Applied ?? true;

    /// <summary>
    /// Asks for host cursor capture exactly when the local arrow is hidden, starts cursor polling
    /// where it applies, then sends at most the one value the policy's Next returns; each completed
    /// reply runs this method again, so a change made in the meantime is picked up.
    /// </summary>
    private void SyncHostCursor(Attempt attempt)
    {
        if (current != attempt || !attempt.Live) return;
        var policy = attempt.HostCursor;
        policy.Request(!localCursorShown);
        if (attempt.Session is not { Connected: true } session || session.Commands is not { } broker) return;
        SyncCursorState(attempt);
        if (policy.Next() is not { } value) return;
        _ = Send();

        async Task Send()
        {
            bool? ok;
            try
            {
                var reply = await broker.RequestAsync(SessionKernelCaptureCursor.Request(value),
                    session.Source, new KernelCommandRequestOptions { TimeoutMs = 2000 });
                ok = reply.Ok == true && SessionKernelCaptureCursor.Acknowledged(reply.Result, value);
            }
            catch (KernelCommandException error) when (error.Code == "timeout") { ok = false; }
            catch { ok = null; }
            // A timeout counts as an unsupported answer (false), while any other exception leaves
            // the outcome unknown and abandons the request without recording support.
            if (ok is not { } result)
            {
                policy.Abandon();
                return;
            }
            policy.Completed(value, result);
            if (!result)
                options.OnDiagnostic?.Invoke("session capture-cursor unsupported by Host");
            SyncHostCursor(attempt);
        }
    }

    // Polls the Host cursor state while the local arrow shows and the Host does not draw its own;
    // a failed read drops the remote cursor.
    private void SyncCursorState(Attempt attempt)
    {
        // At most one poll loop runs per attempt, and once a cursor read is found unsupported it
        // stays off for that attempt.
        if (options.OnCursor is null || attempt.CursorPolling || attempt.CursorUnsupported
            || !localCursorShown || attempt.HostCursor.Applied || current != attempt || !attempt.Live
            || attempt.Session is not { Connected: true } session || session.Commands is not { } broker) return;
        var source = session.Source;
        // Cursor state is read only for the primary screen source.
        if (source.SourceId != "screen:primary") return;
        attempt.CursorPolling = true;
        _ = Poll();

        // The loop goes on only while the attempt, its liveness, the connection, the same source,
        // a shown arrow and no host capture all hold; any change ends it.
        bool Polling() => current == attempt && attempt.Live && localCursorShown && !attempt.HostCursor.Applied
            && session.Connected && session.Source == source;

        async Task Poll()
        {
            KernelCursorSnapshot? last = null;
            try
            {
                while (Polling())
                {
                    // Each request carries the last state id, or an empty string before the first
                    // reply.
                    var reply = await broker.RequestAsync(KernelCursorState.Request(source, last?.StateId ?? ""),
                        source, new KernelCommandRequestOptions { TimeoutMs = 2000 });
                    if (!Polling()) return;
                    var model = reply.Ok == true ? KernelCursorState.Parse(reply.Result, source, last?.StateId ?? "") : null;
                    if (model is null)
                    {
                        attempt.CursorUnsupported = true;
                        options.OnCursor?.Invoke(null);
                        return;
                    }
                    // The snapshot is replaced only when its state id changes, but it is
                    // republished on every poll; polls are 35 ms apart.
                    if (model.StateId != last?.StateId) last = model;
                    options.OnCursor?.Invoke(last);
                    await Task.Delay(35);
                }
            }
            catch (KernelCommandException error) when (error.Code == "timeout")
            {
                // A timeout marks the cursor unsupported for this attempt.
                if (Polling()) { attempt.CursorUnsupported = true; options.OnCursor?.Invoke(null); }
            }
            catch
            {
                // Any other failure drops the cursor but leaves CursorUnsupported unset, so a
                // later sync can poll again.
                if (Polling()) options.OnCursor?.Invoke(null);
            }
            finally { attempt.CursorPolling = false; }
        }
    }

    /// <summary>
    /// Tears down the live parts of the attempt without closing it: statistics become unavailable,
    /// lag and hints reset, pointer and service bridge are released, keyboard capture ends and the
    /// connecting page returns; Live turns false, so the next Live builds a new bridge.
    /// </summary>
    private void Suspended(Attempt attempt)
    {
        if (current != attempt) return;      // a stale session's suspension leaves the shell alone
        options.OnCursor?.Invoke(null);
        attempt.Statistics.Unavailable(now());
        attempt.Lag.Interrupt();
        HideLagHint();
        attempt.Pointer?.Release();
        attempt.Services?.Retire();
        attempt.Services = null;
        SetKeyboardCapture(false, "connection-suspended");
        attempt.Live = false;
        // The privacy lane is told of the interruption and the token is bumped, so replies from
        // before the suspension are ignored.
        if (attempt.PrivacyBegun)
        {
            privacyToken++;
            privacy.Recovered();
            PublishPrivacyScreen();
        }
        options.View.Page(SessionPresentation.Connecting);
    }

    /// <summary>
    /// Cleanup every attempt needs runs first, even for one that is no longer current; the shared
    /// state (privacy, cursor, network view, keyboard, current) is reset only for the current one.
    /// </summary>
    private void Closed(Attempt attempt, string reason)
    {
        attempt.Ticker?.Cancel();
        attempt.Second?.Cancel();
        attempt.Sampler?.Close();
        HideLagHint();
        // A performance hint that was shown is recorded in the per-host document as used or
        // ignored.
        if (attempt.PerfHintShown)
            RecordPerfHint(attempt.PerfHintUsed ? "used" : "ignored");
        // The bump makes any pending capture or release continuation for this attempt give up.
        attempt.CaptureRevision++;
        // Input cleanup is independent of current selection. Only the
        // current attempt may change visible UI.
        attempt.Text?.Dispose();
        attempt.Services?.Retire();
        attempt.Pointer?.Dispose();
        ReportQuality(attempt, reason);
        if (current != attempt) return;
        lastEndedBy = attempt.Session?.EndedBy;
        lastContinuedOn = attempt.Session?.ContinuedOn;
        privacyToken++;                   // stale answers from the dying attempt resolve nowhere
        // The lane restarts with its capability flag false until the next attempt goes live.
        privacy.BeginAttempt(false);
        PublishPrivacyScreen();
        options.OnCursor?.Invoke(null);
        options.View.Network(null, null);
        SetKeyboardCapture(false, "session-ended");
        // current is cleared only after the keyboard release, because that release works through
        // the current attempt.
        current = null;
        attempt.Live = false;
    }

    // The session quality report: only an attempt whose quality measurement is ready produces one.
    private void ReportQuality(Attempt attempt, string reason)
    {
        try
        {
            var session = attempt.Session;
            if (session is null) return;
            // The end record combines the close reason, the session's EndedBy and any startup
            // failure.
            var record = ControllerSessionQuality.EndReason(reason, session.EndedBy, session.StartupFailure);
            // The report uses the tier and frame rate of Profile as they are at close time.
            var carrier = attempt.Quality.Report(now(), RemoteMediaTier.MediaTier(Profile.Quality), Profile.MaxFps, record);
            if (carrier is not null) session.ReportQuality(carrier.ToJson());
        }
        catch { /* quality measurement never decides the session */ }
    }

    /// <summary>
    /// The gate decides, by text and time, whether a repeated failure is shown again.
    /// </summary>
    private void RepeatableToast(string text)
    { if (inputFailureToasts.Admit(text, now())) options.View.Toast(text); }

    /// <summary>
    /// Pointer moves count as accepted whatever the reply says; every other kind needs applied ==
    /// true. Example: ("text", null) is false, ("pointer-move", false) is true.
    /// </summary>
    public static bool InputAccepted(string kind, bool? applied) => applied == true || kind == "pointer-move";

    /// <summary>
    /// Wraps the body, with the source id and epoch, in an Input command. It throws when the
    /// attempt cannot send, when it went stale during the request, or when the host did not apply
    /// the input; a timeout or send failure also closes the session as unavailable before
    /// rethrowing.
    /// </summary>
    private async Task<bool?> SendInput(Attempt attempt, string kind, Dictionary<string, object?> body, CancellationToken signal = default)
    {
        if (current != attempt || attempt.Session is not { } session || !session.Connected
            || session.Commands is not { } broker) throw new InvalidOperationException("kernel-input-unavailable");
        try
        {
            var source = session.Source;
            var inner = new JsonObject();
            // Every body value goes through Node, so only strings, bools, ints, longs and doubles
            // are allowed.
            foreach (var (key, value) in body) inner[key] = Node(value);
            inner["sourceId"] = source.SourceId;
            inner["sourceEpoch"] = source.SourceEpoch;
            var reply = await broker.RequestAsync(new JsonObject
            {
                ["type"] = "Input",
                ["operation"] = new JsonObject { ["kind"] = kind, ["body"] = inner },
            }, source, new KernelCommandRequestOptions { Signal = signal });
            // Checked after the await: an answer that arrives after a replacement or disconnect is
            // reported as retired, not as accepted.
            if (current != attempt || !session.Connected) throw new InvalidOperationException("kernel-input-retired");
            if (!InputAccepted(kind, reply.Applied))
            {
                // A refusal notifies the resync before the exception is thrown.
                attempt.Resync?.Refused(kind);
                throw new InvalidOperationException("kernel-input-not-applied");
            }
            return true;
        }
        catch (KernelCommandException error) when (error.Code == "timeout" || error.Code == "send-failed")
        { session.Close("unavailable"); throw; }
    }

    /// <summary>
    /// Any other type, null included, falls to the last arm and throws ArgumentException.
    /// </summary>
    private static JsonNode Node(object? value) => value switch
    {
        string text => JsonValue.Create(text),
        bool flag => JsonValue.Create(flag),
        int number => JsonValue.Create(number),
        long large => JsonValue.Create(large),
        double real => JsonValue.Create(real),
        _ => throw new ArgumentException("kernel-input-body-invalid"),
    };

    /// <summary>
    /// Writes one image to the host clipboard through the service bridge, then sends a paste
    /// shortcut; Valid() checks cancellation, currency, connection, capture, the same bridge and
    /// the same source both before and after the clipboard write.
    /// </summary>
    private async Task<object?> PasteImage(Attempt attempt, IReadOnlyList<byte[]> files, CancellationToken signal)
    {
        var session = attempt.Session!;
        var source = session.Source;
        var services = attempt.Services;

        bool Valid() => !signal.IsCancellationRequested && current == attempt && session.Connected && keyboardCaptured
            && attempt.Services == services && session.Source == source;

        // Exactly one file of at most 8,388,608 bytes is accepted; zero files, several files or a
        // larger file throw.
        if (!Valid() || services is null || files.Count != 1 || files[0].Length > 8388608)
            throw new InvalidOperationException("kernel-clipboard-image-unavailable");
        await services.WriteClipboardImageAsync(files[0], source, signal);
        if (!Valid()) throw new InvalidOperationException("kernel-clipboard-image-retired");
        await SendInput(attempt, "shortcut", new() { ["action"] = ImagePasteAction(attempt.Media) }, signal);
        return null;
    }

    /// <summary>
    /// With no lane, or when the host does not offer automatic paste, the plain Ctrl+V action is
    /// used.
    /// </summary>
    public static string ImagePasteAction(ControllerMediaLane? media)
        => media?.HostPasteAuto == true ? ImagePasteAuto : ImagePasteStandard;

    public KernelPointerSurface? Pointer => current?.Pointer;
    public KernelTextInputSurface? Text => current?.Text;

    // clicking the stream may capture local keyboard; displayed focus remains a real window fact
    public void SetKeyboardCapture(bool enabled, string reason = "user")
    {
        // Enabling needs physical keyboard capability, a connection and a text surface, and the
        // window must report focus; each failed condition shows a toast instead of throwing.
        if (enabled && current is { } attempt)
        {
            if (!attempt.PhysicalKeyboard || !Connected || attempt.Text is null)
            { options.View.Toast(SessionPresentation.TextUnavailable); return; }
            // The bump marks this request; if anything bumps the revision before the checks below,
            // this request gives up.
            long revision = ++attempt.CaptureRevision;
            bool focused;
            // A throwing focus query counts as unfocused.
            try { focused = options.WindowFocused(); }
            catch { focused = false; }
            if (current != attempt || !Connected || attempt.CaptureRevision != revision) return;
            if (!focused)
            {
                options.View.Toast(SessionPresentation.ClickBack);
                return;
            }
            keyboardCaptured = true;
            // The heartbeat starts before the text surface is focused; if focusing fails, the
            // nested release stops it again.
            StartHeartbeat(attempt);
            if (!attempt.Text.Focus(() => true))
            { SetKeyboardCapture(false, "text-unavailable"); return; }
            options.View.KeyboardCapture(true);
        }
        else if (enabled) options.View.Toast(SessionPresentation.TextUnavailable);
        else ReleaseKeyboard(reason, false);
    }

    /// <summary>
    /// Always releases the pointer, blurs the text surface, bumps the revision, stops the heartbeat
    /// and reports capture off to the view; release-keys is sent in the background only when
    /// capture was on, the call is not part of closing, and the session is connected.
    /// </summary>
    private void ReleaseKeyboard(string reason, bool closing)
    {
        var attempt = current;            // the canvas's capture, never another window's
        attempt?.Pointer?.Release();      // the captured pointer never outlives its focus
        bool was = keyboardCaptured;
        keyboardCaptured = false;
        if (attempt is not null)
        {
            attempt.CaptureRevision++;
            attempt.Text?.Blur();
        }
        StopHeartbeat();
        if (was && attempt is not null && !closing && attempt.Session?.Connected == true)
        {
            long revision = attempt.CaptureRevision;
            _ = ReleaseKeysAsync();

            async Task ReleaseKeysAsync()
            {
                // The failure toast shows only if the attempt is still current and nothing has
                // recaptured or released since.
                try { await SendInput(attempt, "release-keys", new()); }
                catch { if (current == attempt && attempt.CaptureRevision == revision) options.View.Toast(UiL10n.Text("session.keyboard_release_failed")); }
            }
        }
        options.View.KeyboardCapture(false);
    }

    /// <summary>
    /// Restarts the heartbeat timer; each tick sends a keyboard-heartbeat input, and a failure that
    /// still belongs to the same attempt, capture revision and source epoch shows a toast and
    /// releases capture.
    /// </summary>
    private void StartHeartbeat(Attempt attempt)
    {
        StopHeartbeat();
        heartbeat = options.Loop.Interval(() =>
        {
            if (!keyboardCaptured || current != attempt) return;
            long revision = attempt.CaptureRevision;
            long? epoch = attempt.Session?.Source.SourceEpoch;
            _ = Heartbeat();

            async Task Heartbeat()
            {
                try { await SendInput(attempt, "keyboard-heartbeat", new()); }
                catch
                {
                    if (keyboardCaptured && current == attempt && attempt.CaptureRevision == revision
                        && attempt.Session?.Source.SourceEpoch == epoch)
                    {
                        options.View.Toast(SessionPresentation.KeyboardInterrupted);
                        SetKeyboardCapture(false, "heartbeat-failed");
                    }
                }
            }
        }, RemoteKeyboard.HeartbeatMs);
    }

    private void StopHeartbeat()
    {
        heartbeat?.Cancel();
        heartbeat = null;
    }

    /// <summary>
    /// Losing window focus releases pointer capture, keyboard capture if it is held, and text focus
    /// even when capture is not held.
    /// </summary>
    public void WindowBlurred()
    {
        current?.Pointer?.Release();
        if (keyboardCaptured) SetKeyboardCapture(false, "window-blur");
        current?.Text?.Blur();
    }

    // Local-control claim: release the keyboard this controller holds.
    public void ReleaseInput() => SetKeyboardCapture(false, "local-control");

    // bind the attempt's sound owner; its current enable and the last Host event land
    // in the view together with the persisted preference
    private void BindSound(KernelDesktopSound? sound)
    {
        // boundSound is what ObserveSound compares against, so setting it here silences every
        // earlier attempt's sound events.
        boundSound = sound;
        // Each new sound owner starts as off until its first host event.
        soundState = "off";
        // A failure applying the saved enable is ignored; the view still repaints.
        try { sound?.SetEnabled(soundEnabled); }
        catch { }
        EmitSound();
    }

    private void ObserveSound(KernelDesktopSound? sound, string state)
    {
        // Events from a sound that is no longer bound are dropped by reference comparison.
        if (sound is null || !ReferenceEquals(sound, boundSound)) return;
        soundState = state;               // old attempts never paint new UI
        EmitSound();
    }

    private void EmitSound() => options.View.Sound(SessionPresentation.Sound(soundEnabled, soundState));

    /// <summary>
    /// Flips the setting, saves it as on/off, applies it to the bound sound and repaints; a failing
    /// save and a failing apply are each ignored on their own.
    /// </summary>
    public void ToggleSound()
    {
        soundEnabled = !soundEnabled;
        try { options.WritePreference("prirovia.controller.remoteSound.v1", soundEnabled ? "on" : "off"); } catch { }
        try { boundSound?.SetEnabled(soundEnabled); } catch { }
        EmitSound();
    }

    /// <summary>
    /// Turning it off hides any visible advisory, and ShowLagHint checks the flag before showing
    /// another.
    /// </summary>
    public void ToggleLagHint()
    {
        lagHintEnabled = !lagHintEnabled;
        try { options.WritePreference("prirovia.controller.lagHint.v1", lagHintEnabled ? "on" : "off"); } catch { }
        if (!lagHintEnabled) HideLagHint();
    }

    // one advisory at a time, until it ages out or hides
    private void ShowLagHint(string kind)
    {
        // The kind must be a key of HintText; an unknown kind shows nothing, and nothing new shows
        // while any advisory text is up.
        if (!lagHintEnabled || lagHintText is not null
            || !LagHint.HintText.TryGetValue(kind, out var text)) return;
        lagHintText = text;
        options.View.LagHint(text);
        // Hides itself after 8000 ms; the performance hint uses the same slot with 12000 ms.
        lagHintTimer = options.Loop.Schedule(HideLagHint, 8000);
    }

    /// <summary>
    /// Cancels the timer even when nothing shows, and tells the view only when text was visible;
    /// the lag advisory and the performance hint share this slot and this method.
    /// </summary>
    public void HideLagHint()
    {
        lagHintTimer?.Cancel();
        lagHintTimer = null;
        if (lagHintText is null) return;
        lagHintText = null;
        options.View.LagHint(null);
    }

    /// <summary>
    /// For each stats sample of the current attempt: record statistics, feed quality and lag
    /// classification while connected, observe receiver performance, resync the host cursor, and
    /// fetch host network status at most every 5000 ms.
    /// </summary>
    private void Sampled(Attempt attempt, IReadOnlyList<JsonElement> report, KernelMediaSample sample)
    {
        if (current != attempt) return;
        var session = attempt.Session;
        // Live means the connection state is exactly "connected".
        bool live = session?.Picture?.Connection?.ConnectionState == "connected";
        // Only the first sample of each attempt is logged.
        if (!attempt.Sampled)
        {
            attempt.Sampled = true;
            options.OnDiagnostic?.Invoke(
                $"session first network sample: connected {live}, route {sample.Route}");
        }
        double at = now();
        attempt.Statistics.Sample(report, at, live,
            new NetworkPresentation(sample.DrawSubmittedFps, null, "Media Foundation",
                MedianLabel(sample.ReceivedToDrawSubmittedMs)));
        if (live) attempt.Quality.Sample(attempt.Statistics.Snapshot(at));
        // A sample taken while not connected interrupts the lag classifier instead of feeding it.
        if (!live) attempt.Lag.Interrupt();
        else
        {
            var host = at - attempt.HostStatusAt <= 10000 ? attempt.HostStatus : null;
            // Host encoder figures join the lag sample only while the last host status is under
            // 10000 ms old, and the setting tells the classifier the profile rate and whether the
            // chosen tier is 4k.
            string? shown = attempt.Lag.Observe(LagHint.DesktopSample(at, sample.LagMedia,
                host is null ? null : new DesktopLagHost(host.EncoderHardware, host.EncodeMs, host.SendQueueMs)),
                new LagSetting(Profile.MaxFps, RemoteMediaTier.MediaTier(Profile.Quality) == "4k"));
            if (shown is not null) ShowLagHint(shown);
            ObserveReceiverPerf(attempt, at, sample);
        }
        // a late-opening cursor channel lands on the next sample, no event needed
        if (live) SyncHostCursor(attempt);
        // At most one status request is in flight, and a new one starts only 5000 ms after the
        // last; HostRequestedAt starts at negative infinity, so the first live sample asks at
        // once.
        if (live && (session?.Commands is { } broker) && !attempt.HostStatusPending && (now() - attempt.HostRequestedAt) >= 5000)
        {
            attempt.HostStatusPending = true;
            attempt.HostRequestedAt = now();
            _ = QueryStatus();

            async Task QueryStatus()
            {
                try
                {
                    var reply = await broker.RequestAsync(new JsonObject
                    {
                        ["type"] = "ViewCommand",
                        ["command"] = "network-status",
                    }, session!.Source, new KernelCommandRequestOptions { TimeoutMs = 2000 });
                    if (current == attempt)
                    {
                        // A refused reply clears the status instead of keeping the old one.
                        attempt.HostStatus = reply.Ok == true ? SessionKernelNetworkStatus.Parse(reply.Result) : null;
                        attempt.HostStatusAt = now();
                    }
                }
                catch { if (current == attempt) attempt.HostStatus = null; }
                finally { attempt.HostStatusPending = false; }
            }
        }
    }

    // the median bucket of the lag histogram, as a coarse label
    public static string? MedianLabel(LagHistogram histogram)
    {
        if (histogram.Count == 0) return null;
        // The median rank is the ceiling of half the count, and the first bucket whose running
        // total reaches it names the label. Example: buckets [2, 3, 1], count 6, rank 3; the total
        // is 2 after bucket 0 and 5 after bucket 1, so the label is the second upper bound.
        double half = Math.Ceiling(histogram.Count / 2d);
        double seen = 0;
        for (int i = 0; i < histogram.Buckets.Count; i++)
        {
            seen += histogram.Buckets[i];
            if (seen < half) continue;
            // An index past the upper-bound list is the overflow bucket, labelled as greater than
            // the last bound.
            return i >= LagHint.BucketUpperMs.Count
                ? ">" + JsNumber.ToString(LagHint.BucketUpperMs[^1]) + " ms"
                : "≤" + JsNumber.ToString(LagHint.BucketUpperMs[i]) + " ms";
        }
        // Reached only when the buckets sum to less than the median rank.
        return null;
    }

    /// <summary>
    /// Parses the prepared plan JSON: maxVideoHeight and maxFps must both be numbers or there is no
    /// plan, and the relay bitrate is kept only when finite and positive, cut to an int (2500.7
    /// becomes 2500; 0 or missing becomes null).
    /// </summary>
    private static KernelMediaPlan? PlanOf(Attempt? attempt)
    {
        if (attempt?.Plan is not { } json || JsJson.Num(json["maxVideoHeight"]) is not { } height
            || JsJson.Num(json["maxFps"]) is not { } fps) return null;
        return new KernelMediaPlan(height, fps, JsJson.Str(json["tier"]))
        { RelayMaxBitrateKbps = JsJson.Num(json["relayMaxBitrateKbps"]) is { } kbps && double.IsFinite(kbps) && kbps > 0 ? (int)kbps : null };
    }

    // The menu preview asks for the configured plan; otherwise the plan for the active route.
    private static KernelMediaPlan? PlanFor(Attempt attempt, MediaState state, bool menu)
    {
        // Without a parsed plan there is neither a configured nor a route plan.
        if (PlanOf(attempt) is not { } media) return null;
        var (configured, route) = MediaLanCeiling.ControllerPlans(media, state?.Ceiling);
        return menu ? configured : route;
    }

    /// <summary>
    /// A missing or throwing display callback reads as Unknown.
    /// </summary>
    private ControllerDisplay Display()
    {
        try { return options.LocalDisplay?.Invoke() ?? ControllerDisplay.Unknown; }
        catch { return ControllerDisplay.Unknown; }
    }

    /// <summary>
    /// The media panels take this as their language flag.
    /// </summary>
    private static bool English => MediaPolicyCopy.Current == MediaPolicyCopy.En;

    /// <summary>
    /// Builds the performance menu model: the v2 path when the lane speaks v2, has state and a
    /// session exists; otherwise a model from the legacy projection of Profile, with a host note on
    /// the FPS row when the lane supplies one.
    /// </summary>
    public SessionPerformanceView PerformanceView(bool purchaseOpen = false, bool highFpsTrial = false)
    {
        var attempt = current;
        var media = PlanOf(attempt);
        var notice = SessionPresentation.TierNotice(attempt?.TierNotice);
        bool connected = Connected;
        // The tier notice shows under the "adaptive" row for an "adaptive-host" notice, otherwise under "4k".
        string chosenQuality = RemoteMediaTier.MediaTier(Profile.Quality), noticeFor = attempt?.TierNotice == "adaptive-host" ? "adaptive" : "4k";
        if (attempt?.Media is { V2: true } lane && lane.State is { } state && attempt.Session is { } session)
        {
            // A pending profile change previews ahead of Profile, and the choice callback lets the
            // menu rerun the same build for another selection.
            var result = BuildMedia(attempt, session, attempt.Pending ?? Profile, state, true);
            return SessionPresentation.PerformanceV2(Profile, result, state, attempt.Policy, PlanFor(attempt, state, true), highFpsTrial, notice,
                connected, AdaptiveLabel(chosenQuality, attempt), noticeFor, purchaseOpen, null,
                choice => BuildMedia(attempt, session, choice, state, true),
                Relayed(attempt));
        }
        var config = ControllerMediaV2.Legacy(Profile);
        var model = SessionPresentation.Performance(config.MaxFps, config.Quality, notice, connected, media,
            SessionPresentation.FpsOptions(KernelPerformanceProfiles.FpsOptions(options.MediaExperiment)),
            AdaptiveLabel(chosenQuality, attempt), noticeFor, purchaseOpen, false);
        return attempt?.Media is { } v1
            && ControllerMediaV2.LegacyHostNote(v1.Mode, Display(), MediaPolicyCopy.Current) is { } hostNote
            ? model with { FpsNote = hostNote } : model;
    }

    // the applied frame height labels an adaptive choice the Host accepted
    private static string AdaptiveLabel(string? quality, Attempt? attempt)
        => RemoteMediaTier.AdaptiveLabel(
            quality == "adaptive" && (attempt?.Session?.Tier.HostAcceptsAdaptive == true
                || attempt?.Media is { V2: true } live && live.LastSent?.Quality == "adaptive")
                ? attempt!.FrameHeight : null);

    /// <summary>
    /// Records the latest notice on the attempt even when it is stale. An adaptive-host notice
    /// marks future attempts and toasts once per controller; any other notice toasts once per
    /// attempt and only for the current one.
    /// </summary>
    private void NoteTierNotice(Attempt attempt, string? notice)
    {
        attempt.TierNotice = notice;
        if (notice == "adaptive-host")
        {
            hostLacksAdaptive = true;
            if (adaptiveNoticeShown || current != attempt) return;
            adaptiveNoticeShown = true;
            options.View.Toast(RemoteMediaTier.Copy.AdaptiveHost);
            return;
        }
        if (notice is null || attempt.TierNoticesShown.Contains(notice) || current != attempt) return;
        attempt.TierNoticesShown.Add(notice);
        if (SessionPresentation.TierNotice(notice) is { } text) options.View.Toast(text);
    }

    // opening the network panel refreshes the media state
    public void SetNetworkPanelOpen(bool open)
    {
        // Only a v2 lane is refreshed, and the refresh is not awaited.
        networkPanelOpen = open;
        if (open && current?.Media is { V2: true } panelLane) _ = panelLane.RefreshAsync();
    }

    /// <summary>
    /// Combines the profile, host state, session policy, plan, local display, receiver abilities
    /// and relay flag into one request; menu picks the configured plan instead of the route plan.
    /// </summary>
    private ControllerMediaRequest BuildMedia(Attempt attempt, KernelPictureSession<TFrame> session,
        KernelMediaProfile saved, MediaState state, bool menu = false)
        => ControllerMediaV2.Build(saved, state, attempt.Policy, PlanFor(attempt, state, menu), Display(), Receiver(session), Relayed(attempt));

    /// <summary>
    /// Judged from the route in the current statistics snapshot.
    /// </summary>
    private bool Relayed(Attempt attempt)
        => attempt.Statistics.Snapshot(now()).Route == "relay";

    /// <summary>
    /// Without a picture the receiver is taken as Level51; otherwise its flags come from the
    /// offered profile level and the displayed codec.
    /// </summary>
    private static ControllerReceiver Receiver(KernelPictureSession<TFrame> session)
    {
        var picture = session.Picture;
        return picture is null ? ControllerReceiver.Level51
            : new ControllerReceiver(picture.OfferedProfileLevelId == "42e034",
                ControllerReceiver.HevcLevelOf(picture.DisplayCodec));
    }

    // Probe media-state once; a v2 answer applies the saved profile, and a lane that fell
    // back sends the legacy profile instead.
    private void StartMedia(Attempt attempt)
    {
        // Runs once per attempt; a Live after a suspension finds the lane already set and keeps
        // it.
        if (attempt.Media is not null || attempt.Session is not { Commands: { } broker } session) return;
        var lane = new ControllerMediaLane(new ControllerMediaLane.Options
        {
            Broker = broker,
            Source = () => session.Source,
            IsCurrent = () => current == attempt && session.Connected,
            Now = now,
        });
        attempt.Media = lane;
        _ = Probe(lane);

        async Task Probe(ControllerMediaLane fresh)
        {
            try
            {
                bool v2 = await fresh.ProbeAsync();
                options.OnDiagnostic?.Invoke("session media-state: " + (v2 ? "v2" : "released Host"));
                // A host without v2 media-state, or a stale attempt, returns here without applying
                // anything.
                if (!v2 || current != attempt) return;
                var saved = Profile;
                string applied = await ApplyMedia(attempt, session, saved, true);
                // If the apply left the lane in fallback mode, the same saved profile is sent
                // again as a legacy request.
                if (fresh.Mode == ControllerMediaLane.LaneMode.Fallback && current == attempt)
                {
                    options.OnDiagnostic?.Invoke($"session v2 media-profile {applied}: released shape for this session");
                    await SendLegacy(attempt, session, saved);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Sends the profile through the lane, building the request from the state the lane passes in,
    /// and returns the lane's result, or "released" when there is no lane; for the current attempt
    /// it keeps the FPS limits of the last build and notes a tier notice only on "ok".
    /// </summary>
    private async Task<string> ApplyMedia(Attempt attempt, KernelPictureSession<TFrame> session,
        KernelMediaProfile saved, bool force)
    {
        var lane = attempt.Media;
        if (lane is null) return "released";
        ControllerMediaRequest? built = null;
        // built keeps the request from the last time the lane called the builder, and stays null
        // if it never did.
        var ok = await lane.ApplyAsync(state =>
            (built = BuildMedia(attempt, session, saved, state)).Profile, force);
        if (built is not null && current == attempt)
        {
            attempt.FpsLimits = built.Fps.Limits;    // the menu's choices clamp to the effective limit
            if (ok == "ok" && built.Notice is { } notice) NoteTierNotice(attempt, notice);
        }
        return ok;
    }

    // The legacy profile request; true only when the Host applied it for the current attempt.
    private async Task<bool> SendLegacy(Attempt attempt, KernelPictureSession<TFrame> session,
        KernelMediaProfile saved)
    {
        // Only a connected session with a broker and a picture can carry the legacy request.
        if (!session.Connected || session.Commands is not { } broker || session.Picture is not { } picture) return false;
        var legacy = ControllerMediaV2.Legacy(saved);
        // The tier state's receiver flag is set from the offered profile level before the request
        // is planned.
        session.Tier.ReceiverSupports4K = picture.OfferedProfileLevelId == "42e034";
        var request = RemoteMediaTier.PlanMediaRequest(legacy.Quality, legacy.MaxFps, PlanOf(attempt));
        // The tier request gets a delay helper and a currency check, so it stops counting for an
        // attempt that is no longer current or connected.
        var result = await RemoteMediaTier.RequestTier(new RemoteMediaTier.Request
        {
            Tier = request.Tier, MaxFps = request.MaxFps, State = session.Tier, LegacyRetry = true,
            Send = KernelMediaProfileSender.Create(broker, session.Source),
            Wait = ms => Task.Delay(ms),
            IsCurrent = () => current == attempt && session.Connected,
        });
        if (current != attempt || !session.Connected || !result.Applied) return false;
        // The applied rate is kept for the fallback panel and the present-FPS report.
        attempt.FallbackFps = request.MaxFps;
        // Only a 4k request surfaces the tier notice; any other quality clears it.
        NoteTierNotice(attempt, legacy.Quality == "4k" ? result.Notice : null);
        return true;
    }

    /// <summary>
    /// Every second for the current attempt: refreshes v2 state on a route change, ticks the lane,
    /// reapplies the profile when the last sent one no longer matches a fresh build, checks
    /// ceilings and performance, then publishes the media panel, and the present frame rate when it
    /// changed.
    /// </summary>
    private void MediaTick(Attempt attempt)
    {
        var lane = attempt.Media;
        var display = Display();
        SessionMediaPanel? panel = null;
        // The default present rate is the legacy rate of Profile, used with no lane or with a lane
        // that is neither v2 nor in fallback.
        int presentFps = ControllerMediaV2.Legacy(Profile).MaxFps;
        if (lane is not null && attempt.Session is { } session)
        {
            var route = attempt.Statistics.Snapshot(now()).Route;
            if (route != attempt.LastRoute)
            {
                // The first route seen is only recorded; each later change triggers a v2 refresh.
                bool first = attempt.LastRoute is null;
                attempt.LastRoute = route;
                if (!first && lane.V2) _ = lane.RefreshAsync();
            }
            lane.Tick(networkPanelOpen);
            if (lane is { V2: true, State: { } liveState, Sending: false, LastSent: { } sent } && session.Connected)
            {
                var expected = attempt.Pending ?? Profile;
                // Compares the request that would be built now with the last one sent; a
                // difference, from new host state or a pending change, reapplies without forcing.
                if (BuildMedia(attempt, session, expected, liveState).Profile != sent) _ = ApplyMedia(attempt, session, expected, false);
                CeilingNotice(attempt, liveState.Ceiling);
                PerfTick(attempt, session, liveState);
            }
            if (lane.V2)
            {
                var panelState = lane.State;
                // With no ceiling the panel shows the profile rate; with one it shows the rate a
                // menu build would choose.
                int panelFps = panelState?.Ceiling is null
                    ? Profile.MaxFps
                    : BuildMedia(attempt, session, attempt.Pending ?? Profile, panelState, true).Fps.Fps;
                panel = ControllerMediaV2.Panel(panelFps, lane.State, attempt.FpsLimits, display, English);
                // The present rate prefers the rate the host reports as applied, then the rate
                // last sent.
                presentFps = lane.State?.Applied.MaxFps
                    ?? lane.LastSent?.MaxFps
                    ?? presentFps;
            }
            else if (lane.Mode == ControllerMediaLane.LaneMode.Fallback)
            {
                presentFps = attempt.FallbackFps ?? presentFps;
                panel = ControllerMediaV2.FallbackPanel(Profile.MaxFps, presentFps,
                    lane.State?.Caps.DisplayHz, display, English);
            }
        }
        options.View.Media(panel);
        // OnAppliedFps fires only on change; PresentFps starts at 60, so a first value of 60 is
        // never reported.
        if (presentFps != attempt.PresentFps)
        {
            attempt.PresentFps = presentFps;
            try { options.OnAppliedFps?.Invoke(presentFps); } catch { }
        }
    }

    /// <summary>
    /// A 1080p profile boxed to 720p is reported to the watch as 720p, and the watch returns a
    /// notice only when it judges one due.
    /// </summary>
    private void CeilingNotice(Attempt attempt, MediaStateCeiling? next)
    {
        if (current != attempt) return;
        var pending = attempt.Pending ?? Profile;
        var chosen = pending.Box720p && RemoteMediaTier.MediaTier(pending.Quality) == "1080p"
            ? "720p" : RemoteMediaTier.MediaTier(pending.Quality);
        if (lanCeilingWatch.Observe(attempt, next, now(), chosen, pending.MaxFps) is { } notice)
            options.View.Toast(MediaLanCeiling.NoticeText(MediaLanCeiling.NoticeLanguage(DisplayLanguage.Resolved), notice));
    }

    /// <summary>
    /// The saved mute deadline is compared against wall-clock time, not the session clock.
    /// </summary>
    private static double WallNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // The per-host performance-hint record; an unreadable document reads as a fresh start.
    private MediaPerfHintRecord ReadPerfHint()
    {
        try
        {
            var raw = Read(PerfHintStorageKey);
            // The document is one JSON object keyed by host device id; a missing document, key or
            // non-object entry reads as a fresh start.
            if (raw is null || JsJson.Parse(raw) is not JsonObject root || root[options.HostDeviceId] is not JsonObject mine) return MediaPerfHintRecord.Start;
            // an out-of-range counter reads as zero
            return new MediaPerfHintRecord(
                JsJson.Num(mine["ignoredSessions"]) is { } ignored && ignored >= 0 && ignored < 3 ? (int)ignored : 0,
                JsJson.Num(mine["mutedUntilMs"]));
        }
        catch { return MediaPerfHintRecord.Start; }
    }

    /// <summary>
    /// Rewrites this host's entry from the current record and the outcome, keeping other hosts'
    /// entries. Removing it before adding it again moves the host to the end, and the oldest
    /// entries are trimmed first down to 64; for example, 65 entries after the write lose the first
    /// one.
    /// </summary>
    private void RecordPerfHint(string outcome)
    {
        try
        {
            var root = Read(PerfHintStorageKey) is { } raw && JsJson.Parse(raw) is JsonObject existing ? existing : new JsonObject();
            var moved = MediaPerf.RecordAfter(ReadPerfHint(), outcome, WallNow());
            root.Remove(options.HostDeviceId);
            root[options.HostDeviceId] = new JsonObject
            {
                ["ignoredSessions"] = moved.IgnoredSessions,
                ["mutedUntilMs"] = moved.MutedUntilMs,
            };
            while (root.Count > 64) root.Remove(root.First().Key);
            options.WritePreference(PerfHintStorageKey, JsJson.Stringify(root));
        }
        catch { }
    }

    /// <summary>
    /// Seeds the receiver state on the first sample, then steps it only with samples that carry an
    /// interval; PerfLast holds per-second rates, so 30 input frames over a 500 ms interval give 60
    /// fps.
    /// </summary>
    private void ObserveReceiverPerf(Attempt attempt, double at, KernelMediaSample sample)
    {
        attempt.ReceiverPerf ??= MediaPerf.ReceiverStart(at);
        if (sample.IntervalMs is not { } interval) return;
        // The count of the received-to-draw histogram serves as the received frame count.
        double received = sample.ReceivedToDrawSubmittedMs.Count;
        // Superseded frames (null reads as zero) and stale frames are summed into one count.
        var moved = new ReceiverPerfSample(at, interval, sample.InputFrames,
            received, (sample.SupersededFrames ?? 0) + sample.StaleFrames,
            sample.PacketLossPercent, sample.DecodeMsAvg, "nominal");
        attempt.ReceiverPerf = MediaPerf.ReceiverStep(attempt.ReceiverPerf, moved, attempt.Perf);
        attempt.PerfLast = (sample.InputFrames * 1000d / interval, received * 1000d / interval, sample.DecodeMsAvg);
    }

    /// <summary>
    /// Runs only for a v2 lane with state: handles applied-level changes, sends receiver feedback
    /// for adaptive profiles when the host takes feedback, and may show one performance hint.
    /// </summary>
    private void PerfTick(Attempt attempt, KernelPictureSession<TFrame> session, MediaState state)
    {
        double at = now();
        var level = (state.Applied.Height, state.Applied.MaxFps);
        if (level != attempt.PerfLevel)
        {
            // The first level, when both earlier values are null, is only recorded; each later
            // change tells the receiver state that the level moved.
            if ((attempt.PerfLevel.Height is not null || attempt.PerfLevel.MaxFps is not null)
                && attempt.ReceiverPerf is { } lowered)
                attempt.ReceiverPerf = MediaPerf.ReceiverLevelChanged(lowered, at, attempt.Perf);
            attempt.PerfLevel = level;
        }
        var perf = attempt.ReceiverPerf;
        var configured = attempt.Pending ?? Profile;
        bool adaptive = RemoteMediaTier.MediaTier(configured.Quality) == "adaptive";
        if (state.Caps.Feedback && adaptive && attempt.Perf.Enabled && session.Commands is { } broker)
        {
            var verdict = perf?.Overloaded == true ? "overloaded" : "ok";
            // Feedback goes out when the verdict changes, and otherwise once 5000 ms have passed
            // since the last send.
            if (verdict != attempt.FeedbackVerdict || at - attempt.FeedbackSentAt >= 5000)
                SendFeedback(attempt, session, broker, verdict, perf?.Reason, state);
        }
        // one performance hint per session, never while another advisory shows
        if (attempt.PerfHintShown || lagHintText is not null) return;

        // The same 720p boxing projection as CeilingNotice.
        var configShape = configured.Box720p && RemoteMediaTier.MediaTier(configured.Quality) == "1080p"
            ? "720p" : RemoteMediaTier.MediaTier(configured.Quality);
        var kind = MediaPerf.Hint(attempt.Perf, lagHintEnabled, configShape,
            state.Caps.Feedback, state.Caps.Adaptive, attempt.Policy.AdaptiveEntry, state.Applied.Height, state.Applied.MaxFps, perf?.Overloaded ?? false, perf?.Reason, state.Limits,
            attempt.PerfHintShown, ReadPerfHint().MutedUntilMs, WallNow());
        if (kind is null) return;
        attempt.PerfHintShown = true;
        attempt.PerfHintKind = kind;
        // Copy is picked by display language; a controller-kind hint uses the controller text, any
        // other kind the host text.
        var (controller, host, action) = MediaPerf.HintCopy[MediaPerf.CopyLanguage(DisplayLanguage.Resolved)];
        var text = kind == "controller" ? controller : host;
        // The hint takes the lagHintText slot, so lag advisories stay hidden while it shows, and
        // HideLagHint clears it after 12000 ms.
        lagHintText = text;
        options.View.PerfHint(text, action);
        lagHintTimer = options.Loop.Schedule(HideLagHint, 12000);
    }

    // One best-effort feedback request with the applied height, the fps floor and the
    // receiver measurement; an overloaded verdict needs both the height and the floor.
    private void SendFeedback(Attempt attempt, KernelPictureSession<TFrame> session, IKernelCommandRequester broker, string verdict, string? reason, MediaState state)
    {
        int? applied = state.Applied.Height, floor;
        // The fps floor is derived from the applied max frame rate.
        if (state.Applied.MaxFps is { } limit)
            floor = MediaPolicy.FloorMediaFps(limit);
        else floor = null;
        // Without both numbers an ok verdict is sent with neither, and an overloaded one is
        // skipped.
        if (applied is null || floor is null)
        {
            if (verdict == "overloaded") return;
            applied = null; floor = null;
        }
        JsonObject command;
        try
        {
            // An overloaded verdict with no reason defaults to decode.
            command = MediaPerf.Command(verdict, verdict == "overloaded" ? reason ?? "decode" : null,
                applied, floor,
                attempt.PerfLast?.Fps, attempt.PerfLast?.ReceivedFps, attempt.PerfLast?.DecodeMs);
        }
        catch { return; }
        // Time and verdict are recorded before the send, so the 5000 ms interval counts from the
        // attempt, not the answer.
        attempt.FeedbackSentAt = now();
        attempt.FeedbackVerdict = verdict;
        _ = Send();

        async Task Send()
        {
            try
            {
                await broker.RequestAsync(command, session.Source, new KernelCommandRequestOptions { TimeoutMs = 1000 });
            }
            catch { }          // best-effort; the next send will replace it
        }
    }

    // the operator accepted the performance hint: switch to the adaptive profile
    public void UsePerfHint()
    {
        // Marks the hint used so Closed records it and hides it; on a v2 lane with state it then
        // switches to adaptive with boxing and bitrate mode cleared, through Pending, and changes
        // and saves Profile only after an "ok" apply; a controller-kind hint also sends overloaded
        // decode feedback.
        var attempt = current;
        if (attempt is null || !attempt.PerfHintShown) return;
        attempt.PerfHintUsed = true;
        HideLagHint();
        if (attempt.Media is not { V2: true } lane || lane.State is not { } state
            || attempt.Session is not { } session) return;
        var next = Profile with { Quality = "adaptive", Box720p = false, BitrateMode = null };
        _ = Use();

        async Task Use()
        {
            try
            {
                attempt.Pending = next;
                string applied;
                try { applied = await ApplyMedia(attempt, session, next, false); }
                finally
                {
                    // Pending is cleared only if no newer change replaced it meanwhile.
                    if (attempt.Pending == next) attempt.Pending = null;
                }
                if (current != attempt || applied != "ok") return;
                Profile = next;
                try { await options.Media.WriteAsync(options.HostDeviceId, next); }
                catch
                {
                    if (current == attempt)
                        options.View.Toast(SessionPresentation.ProfileNotSaved(RemoteMediaTier.Copy.Adaptive));
                }
                if (attempt.PerfHintKind == "controller" && session.Commands is { } strainBroker && state.Caps.Feedback)
                    SendFeedback(attempt, session, strainBroker, "overloaded", "decode", state);
            }
            catch { }
        }
    }

    // A profile change: without a session it is only stored for the next one; with a
    // connected session it is applied first and saved only after the Host's answer.
    public void SetProfile(int fps, string quality, string? bitrateMode = null, int? customKbps = null, bool? fitScreen = null)
    {
        // An unknown quality or a rate not in the policy list is ignored.
        if (quality is not ("720p" or "1080p" or "2k" or "4k" or "adaptive") || !MediaPolicy.Fps.Contains(fps)) return;
        KernelMediaProfile next;
        // Without a bitrate mode only rate and quality change, judged on the legacy projection;
        // 720p and disallowed rates are ignored.
        if (bitrateMode is null)
        {
            // FPS-only change on the legacy projection of the profile
            if (quality == "720p" || !KernelPerformanceProfiles.FpsAllowed((double)fps, options.MediaExperiment))
                return;
            // A request equal to the legacy rate keeps Profile.MaxFps as it is, even where the
            // projection differs from it.
            var legacy = ControllerMediaV2.Legacy(Profile);
            next = Profile with { MaxFps = fps == legacy.MaxFps ? Profile.MaxFps : fps };
            // A quality change clears the 720p boxing.
            if (quality != legacy.Quality) next = next with { Quality = quality, Box720p = false };
        }
        else
        {
            if (bitrateMode is not ("standard" or "custom")) return;
            // With a live v2 lane the requested rate is replaced by the one the menu build would
            // choose; no choice drops the change.
            if (current is { Media: { V2: true, State: { } state }, Session: { } live } active)
            {
                if (ControllerMediaV2.ChosenFps(fps, Profile.MaxFps,
                        BuildMedia(active, live, active.Pending ?? Profile, state, true)) is not { } chosen)
                    return;
                fps = chosen;
            }
            int? nextCustom = Profile.CustomBitrateKbps;
            if (bitrateMode == "custom")
            {
                // Custom mode without an explicit rate takes a value derived from the profile's
                // custom rate and the session policy; outside 500 to 1000000 kbps the change is
                // dropped.
                nextCustom = customKbps ?? ControllerMediaV2.CustomValue(
                    Profile.CustomBitrateKbps, current?.Policy ?? SessionMediaPolicy.Default);
                if (nextCustom is < 500 or > 1000000) return;
            }
            // 720p is stored as 1080p boxed to 720p, and standard mode stores a null bitrate mode.
            next = Profile with
            {
                Quality = quality == "720p" ? "1080p" : quality,
                Box720p = quality == "720p",
                MaxFps = fps,
                BitrateMode = bitrateMode == "standard" ? null : bitrateMode,
                CustomBitrateKbps = nextCustom,
                FitScreen = fitScreen ?? Profile.FitScreen,
            };
        }
        // A change equal to Profile does nothing.
        if (next == Profile) return;
        var attempt = current;
        var session = attempt?.Session;
        // With no attempt or session, only Profile in memory changes; nothing is written to the
        // media store here.
        if (attempt is null || session is null) { Profile = next; return; }
        // An attempt that is not connected, or lacks commands or a picture, drops the change.
        if (!session.Connected || session.Commands is null || session.Picture is null) return;
        var changed = KernelPerformanceProfiles.ChangeLabel(Profile.Quality, Profile.MaxFps, next.Quality, next.MaxFps);
        _ = Change();

        async Task Change()
        {
            try
            {
                // A v2 lane tries the v2 apply first: "ok" saves, fallback saves and then resends
                // as legacy, and any result other than "released" throws into the failure toast;
                // "released", or no v2 lane, goes on to the legacy path below.
                var lane = attempt.Media;
                if (lane is { V2: true })
                {
                    attempt.Pending = next;
                    string applied;
                    try { applied = await ApplyMedia(attempt, session, next, false); }
                    finally
                    {
                        if (attempt.Pending == next) attempt.Pending = null;
                    }
                    if (current != attempt || !session.Connected) return;
                    if (applied == "ok")
                    {
                        await PersistProfileAsync();
                        return;
                    }
                    if (lane.Mode == ControllerMediaLane.LaneMode.Fallback)
                    {
                        options.OnDiagnostic?.Invoke($"session v2 media-profile {applied}: released shape for this session");
                        await PersistProfileAsync();
                        if (!await SendLegacy(attempt, session, next) && current == attempt)
                            options.View.Toast(SessionPresentation.ProfileSwitchFailed(changed));
                        return;
                    }
                    if (applied != "released") throw new InvalidOperationException("kernel-profile-failed");
                }
                // When the legacy projection is unchanged no request is needed and the profile is
                // only saved.
                if (ControllerMediaV2.Legacy(next) == ControllerMediaV2.Legacy(Profile))
                {
                    await PersistProfileAsync();
                    return;
                }
                // A legacy request the host did not apply throws, so Profile is neither changed
                // nor saved.
                if (!await SendLegacy(attempt, session, next)) throw new InvalidOperationException("kernel-profile-denied");
                await PersistProfileAsync();
            }
            catch
            {
                if (current == attempt) options.View.Toast(SessionPresentation.ProfileSwitchFailed(changed));
            }
        }

        // Profile changes before the write, so a failed write keeps the new profile in use and
        // only shows a toast.
        async Task PersistProfileAsync()
        {
            Profile = next;
            try { await options.Media.WriteAsync(options.HostDeviceId, next); }
            catch
            {
                if (current == attempt)
                    options.View.Toast(SessionPresentation.ProfileNotSaved(changed));
            }
        }
    }

    /// <summary>
    /// All state of one session attempt; callbacks close over an instance, so a replaced attempt
    /// keeps its own fields while the view paths read only current.
    /// </summary>
    private sealed class Attempt
    {
        public KernelPictureSession<TFrame>? Session;
        public KernelDesktopSound? Sound;
        public KernelMediaSampler? Sampler;
        public ConnectionNetworkStatistics Statistics;
        public KernelPointerSurface? Pointer;
        public KernelTextInputSurface? Text;
        public KernelServiceBridge? Services;
        public KernelInputResync? Resync;
        public IMediaTimer? Ticker;
        public IMediaTimer? Second;
        public SessionKernelNetworkStatus? HostStatus;
        public bool HostStatusPending;
        /// <summary>
        /// True from Live until Suspended or Closed.
        /// </summary>
        public bool Live;
        public bool PhysicalKeyboard;
        public bool Sampled;
        public string? LastH264Reason;
        public JsonObject? Plan;
        public string? TierNotice;
        public int? FrameHeight;
        /// <summary>
        /// Bumped by each capture request, release and close; async continuations compare it to
        /// decide whether they still apply.
        /// </summary>
        public long CaptureRevision;
        public bool CursorPolling;
        public bool CursorUnsupported;
        public bool PrivacyBegun;
        public bool Takeover;
        public ControllerMediaLane? Media;
        /// <summary>
        /// A profile change in flight; builds prefer it over Profile until it resolves.
        /// </summary>
        public KernelMediaProfile? Pending;
        public int? FallbackFps;
        public string? LastRoute;
        public ReceiverPerfState? ReceiverPerf;
        /// <summary>
        /// The last applied height and rate seen by PerfTick; both null until the first.
        /// </summary>
        public (int? Height, int? MaxFps) PerfLevel;
        public string? FeedbackVerdict;
        public bool PerfHintShown;
        public bool PerfHintUsed;
        public string? PerfHintKind;
        public (double Fps, double ReceivedFps, double? DecodeMs)? PerfLast;
        public readonly LagHintClassifier Lag = new();
        /// <summary>
        /// Negative infinity makes every freshness test fail until the first status arrives.
        /// </summary>
        public double HostStatusAt = double.NegativeInfinity;
        public double HostRequestedAt = double.NegativeInfinity;
        public readonly HashSet<string> TierNoticesShown = new();
        public readonly ControllerSessionQuality Quality = new();
        public readonly HostCursorCapturePolicy HostCursor = new();
        public SessionMediaPolicy Policy = SessionMediaPolicy.Default;
        public IReadOnlyList<string> FpsLimits = Array.Empty<string>();
        public int PresentFps = 60;
        public SessionMediaPerf Perf = SessionMediaPerf.Default;
        public double FeedbackSentAt = double.NegativeInfinity;
    }
}

/*
 * Connects a WPF session window to a remote-session controller that lives on a media loop thread.
 * Start wires window focus tracking, then posts to the loop to build a presenter on the surface's
 * window handle and a controller whose attempt factory creates kernel picture sessions drawing
 * into that presenter. UI calls for input, profile, sound and similar actions are marshalled
 * through Post onto the loop and skipped when no controller exists at run time. Focus, open and
 * privacy-screen state are shared across threads through volatile fields, and pointer mapping
 * reads the picture size recorded by the view wrapper. Disconnect is time-bounded so its UI
 * callback runs even when the loop does not answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prirovia.Desktop.App.Remote;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Session;

namespace Prirovia.Desktop.App.Ui;

public sealed class LiveSessionDriver : ISessionWindowDriver
{
    readonly MediaLoop loop;
    readonly IDesktopKernelSessionBroker broker;
    readonly string hostDeviceId;
    readonly IRemoteMediaPreferences media;
    readonly Func<string, string> readPreference;
    readonly Action<string, string> writePreference;
    /// <summary>
    /// Start hands this to the connection timeline as the click time; Retry and TakeOver overwrite
    /// it with the current clock.
    /// </summary>
    double clickAt;
    readonly Action<string> log;
    readonly Dispatcher ui;
    RemoteSessionController<DecodedPicture> controller;
    VideoSurfacePresenter presenter;
    /// <summary>
    /// Written by the window's Activated/Deactivated handlers, by WindowBlurred and by button
    /// presses in Pointer, and read by the controller through its WindowFocused callback.
    /// </summary>
    volatile bool focused = true;
    /// <summary>
    /// Cleared once by Close; cursor updates and each session's WindowCurrent check consult it.
    /// </summary>
    volatile bool open = true;
    bool lagHintEnabled;
    (int width, int height) pictureSize = (0, 0);
    readonly Func<bool> purchaseOpen;
    /// <summary>
    /// Static, so keys stay unique across every driver in the process: the first attempt gets
    /// "session-u-1", the next "session-u-2".
    /// </summary>
    static int nextKey;

    public LiveSessionDriver(MediaLoop loop, IDesktopKernelSessionBroker broker, string hostDeviceId,
        IRemoteMediaPreferences media, Func<string, string> readPreference, Action<string, string> writePreference,
        double clickAt, Action<string> log, Dispatcher ui, Func<bool> purchaseOpen = null,
        Func<bool> highFpsTrial = null)
    {
        this.loop = loop;
        this.broker = broker;
        this.hostDeviceId = hostDeviceId;
        this.media = media;
        this.readPreference = readPreference;
        this.writePreference = writePreference;
        this.clickAt = clickAt;
        this.log = log;
        this.ui = ui;
        // Null callbacks become constant false so Performance can call both without null checks.
        this.purchaseOpen = purchaseOpen ?? (() => false);
        this.highFpsTrial = highFpsTrial ?? (() => false);
        // Read once here; Safe turns a throwing preference store into null, which LagHintEnabled
        // then interprets.
        lagHintEnabled = SessionPresentation.LagHintEnabled(Safe("prirovia.controller.lagHint.v1"));
    }

    /// <summary>
    /// Returns null instead of propagating any exception from the preference reader.
    /// </summary>
    string Safe(string key)
    {
        try { return readPreference(key); } catch { return null; }
    }

    public int Presented { get; private set; }
    public bool Live { get; private set; }
    public RemoteSessionController<DecodedPicture> Controller => controller;

    public void Start(IRemoteSessionView view, VideoSurface surface)
    {
        // The handle and the window-ready time are captured on the calling thread before the
        // posted work runs on the loop.
        var hwnd = surface.Window;
        double windowReady = MonoClock.NowMs;
        var host = Window.GetWindow(surface);
        if (host != null)
        {
            host.Activated += (_, _) => focused = true;
            host.Deactivated += (_, _) => focused = false;
            // The handlers only catch later changes, so the current activation state seeds the
            // flag; with no host window it keeps its initial true.
            focused = host.IsActive;
        }
        // Wraps the view so pages and toasts are logged and picture sizes reach pictureSize.
        var observed = new ObservedView(view, this);
        loop.Post(() =>
        {
            // The presenter is created inside the loop work, and Close disposes it there as well.
            presenter = new VideoSurfacePresenter(hwnd);
            var support = new DecoderSupport(new MediaFoundationCapabilities());
            KernelConnectionTimeline.Registry.NoteSessionWindowReady(clickAt, windowReady);
            controller = new RemoteSessionController<DecodedPicture>(new RemoteSessionController<DecodedPicture>.Options
            {
                Loop = loop,
                HostDeviceId = hostDeviceId,
                View = observed,
                Media = media,
                ReadPreference = readPreference,
                WritePreference = writePreference,
                WindowFocused = () => focused,
                CreateSound = onState => WindowsDesktopSound.DecoderAvailable()
                    ? new KernelDesktopSound(WindowsDesktopSound.Deps(), onState)
                    : null,
                CreateAttempt = hooks => CreateAttempt(hooks, support),
                OnDiagnostic = log,
                OnCursor = value => ui.BeginInvoke(() => { if (open) surface.SetRemoteCursor(value); }),
                OnPrivacyScreen = value =>
                {
                    // Packs the nullable flag into one volatile int: null to -1, true to 1, false
                    // to 0; PrivacyScreen reverses the mapping.
                    privacyScreen = value == null ? -1 : value == true ? 1 : 0;
                },
                MediaExperiment = true,
                LocalDisplay = () => MonitorDisplay.Of(hwnd),
                OnAppliedFps = fps => presenter?.SetFrameRate(fps),
            });
            // The returned task is not awaited; startup continues asynchronously on the loop.
            controller.StartAsync();
        });
    }

    /// <summary>
    /// Called by the controller for each connection attempt; every attempt gets a fresh session key
    /// and timeline, counts drawn frames in Presented, and sets Live before forwarding the live and
    /// closed hooks.
    /// </summary>
    KernelPictureSession<DecodedPicture> CreateAttempt(RemoteSessionHooks<DecodedPicture> hooks, DecoderSupport support)
    {
        var key = "session-u-" + Interlocked.Increment(ref nextKey);
        var timeline = KernelConnectionTimeline.Registry.Begin(new KernelConnectionTimeline.Options
        {
            Attempt = hooks.Attempt,
            Fps = hooks.MediaProfile.MaxFps,
            Platform = "windows",
            Emit = row => log("timeline " + row)
        });
        double prepareRequested = MonoClock.NowMs;
        timeline.Mark("prepare-requested", prepareRequested);
        // Declared before construction so the OnTiming lambda can refer to it; session? covers
        // timing callbacks that arrive before the assignment.
        KernelPictureSession<DecodedPicture> session = null;
        var marked = false;
        // Captures the presenter current at attempt creation; later changes to the field do not
        // redirect this session's drawing or clearing.
        var target = presenter;
        session = new KernelPictureSession<DecodedPicture>(new KernelPictureSession<DecodedPicture>.Options
        {
            Service = broker,
            SessionKey = key,
            HostDeviceId = hostDeviceId,
            WindowCurrent = () => open,
            Support = support,
            DecoderFactory = codec => MediaFoundationDecoders.Factory(codec, true, target),
            Draw = picture =>
            {
                target.Present(picture);
                Presented++;
            },
            ClearSurface = target.Clear,
            MediaProfile = hooks.MediaProfile,
            Sound = hooks.Sound,
            MediaExperiment = true,
            Takeover = hooks.Takeover,
            OnLive = () =>
            {
                Live = true;
                log("session " + key + " live");
                hooks.OnLive();
            },
            OnSuspended = hooks.OnSuspended,
            OnClosed = (reason, failure) =>
            {
                Live = false;
                log("session " + key + " closed: " + reason);
                hooks.OnClosed(reason, failure);
            },
            OnDecoderObservation = hooks.OnDecoderObservation,
            OnSuperseded = hooks.OnSuperseded,
            OnFrameSize = hooks.OnFrameSize,
            OnPrepared = hooks.OnPrepared,
            OnTierNotice = hooks.OnTierNotice,
            OnTiming = (stage, at) =>
            {
                // Prepare details are written once, at the first timing event after PrepareTiming
                // is set; the marked flag blocks repeats and the marks are converted to doubles
                // for the JSON object.
                if (!marked && session?.PrepareTiming is { } prepare)
                {
                    marked = true;
                    timeline.Bind(session.Prepared.Handle);
                    timeline.MarkPrepare(new JsonObject
                    {
                        ["marks"] = new JsonObject(prepare.Marks.Select(entry =>
                            KeyValuePair.Create(entry.Key, (JsonNode)JsonValue.Create((double)entry.Value)))),
                        ["directoryCache"] = prepare.DirectoryCache,
                        ["sessionWindow"] = prepare.SessionWindow
                    }, prepareRequested);
                }
                // Helper standby use is recorded only for the offer-sent stage, before that
                // stage's own mark.
                if (stage == "offer-sent") timeline.NoteHelperStandby(session?.StandbyUse);
                timeline.Mark(stage, at);
            }
        });
        return session;
    }

    /// <summary>
    /// Checks the controller when the posted work runs on the loop, so calls made before Start's
    /// setup completes are dropped.
    /// </summary>
    void Post(Action<RemoteSessionController<DecodedPicture>> action) =>
        loop.Post(() => { if (controller is { } value) action(value); });

    /// <summary>Starts a new attempt on the loop.</summary>
    public void Retry()
    {
        clickAt = MonoClock.NowMs;
        Post(value => value.RetryAsync());
    }

    /// <summary>Takes the session over from another controller.</summary>
    public void TakeOver()
    {
        clickAt = MonoClock.NowMs;
        Post(value => value.TakeOverAsync());
    }

    /// <summary>Ends the live controller, then executes done on the UI dispatcher, at the latest after
    /// <see cref="DisconnectBound"/>.</summary>
    public void Disconnect(Action done)
    {
        // finish is only reached after value.Disconnect returns; with no controller Post drops the
        // action, so done runs when the 3-second bound fires, after the timeout log line.
        CompleteWithin(finish =>
        {
            Post(value =>
            {
                value.Disconnect();
                finish();
            });
        }, () => ui.BeginInvoke(done), DisconnectBound,
            () => log("disconnect: session loop did not answer within 3 s; ended page shown without it"));
    }

    /// <summary>Runs <paramref name="done"/> exactly once: when <paramref name="start"/>'s completion fires,
    /// after <paramref name="bound"/>, or on a synchronous exception out of <paramref name="start"/>.
    /// <paramref name="timedOut"/>, if present, runs first when the bound fires.</summary>
    internal static void CompleteWithin(Action<Action> start, Action done,
        TimeSpan bound, Action timedOut = null)
    {
        // 0 until completion; Interlocked.Exchange lets only the first of the completion, timer or
        // exception paths invoke done.
        var finished = 0;
        void Finish()
        {
            if (Interlocked.Exchange(ref finished, 1) == 0)
            {
                done();
            }
        }

        // The timer runs on the thread pool; the early flag check skips the timeout log when
        // completion already happened, and exceptions from timedOut are swallowed so done still
        // runs.
        _ = Task.Delay(bound).ContinueWith(_ =>
        {
            if (Volatile.Read(ref finished) != 0) return;
            try { timedOut?.Invoke(); } catch { }
            Finish();
        }, TaskScheduler.Default);
        // A synchronous throw from start completes at once; the timer later finds the flag set and
        // returns.
        try { start(Finish); } catch { Finish(); }
    }

    internal static readonly TimeSpan DisconnectBound = TimeSpan.FromSeconds(3);

    /// <summary>Closes the controller's window and disposes the presenter on the loop.</summary>
    public void Close()
    {
        // Cleared on the calling thread before posting, so cursor updates and WindowCurrent checks
        // see the window as closed before the loop work runs.
        open = false;
        loop.Post(() =>
        {
            // A failing CloseWindow is swallowed so the presenter is still disposed and released.
            try { controller?.CloseWindow(); } catch { /* still close locally */ }
            presenter?.Dispose();
            presenter = null;
        });
    }

    public void ToggleSound() => Post(value => value.ToggleSound());

    public void UsePerfHint() => Post(value => value.UsePerfHint());

    public bool LagHintEnabled => lagHintEnabled;

    public void ToggleLagHint()
    {
        // The local flag flips immediately so LagHintEnabled reports the new value before the loop
        // processes the toggle.
        lagHintEnabled = !lagHintEnabled;
        Post(value => value.ToggleLagHint());
    }

    public void HideLagHint() => Post(value => value.HideLagHint());

    volatile int privacyScreen = -1; // -1 unknown, 0 off, 1 on
    public bool? PrivacyScreen => privacyScreen == 0 ? false : privacyScreen == 1 ? true : null;
    public void TogglePrivacyScreen() => Post(value => value.TogglePrivacyScreen());

    readonly Func<bool> highFpsTrial;
    public SessionPerformanceView Performance()
    {
        bool open;
        bool trial;
        // Both callbacks run on the calling thread; a throwing callback counts as false. The local
        // open hides the field of the same name.
        try { open = purchaseOpen(); } catch { open = false; }
        try { trial = highFpsTrial(); } catch { trial = false; }
        // Blocks up to 1000 ms; a timeout or a null view, as when no controller exists, throws
        // InvalidOperationException.
        var task = loop.Invoke(() => controller?.PerformanceView(open, trial));
        return task.Wait(1000) && task.Result is { } view
            ? view
            : throw new InvalidOperationException("session-performance-unavailable");
    }

    public void SetProfile(int fps, string quality, string bitrateMode = null, int? customKbps = null, bool? fitScreen = null) =>
        Post(value => value.SetProfile(fps, quality, bitrateMode, customKbps, fitScreen));

    public void NetworkPanel(bool open) => Post(value => value.SetNetworkPanelOpen(open));

    public void ReleaseInput() => Post(value => value.ReleaseInput());

    // Host-reported remote displays for the switcher; resolves empty while no controller exists.
    public Task<IReadOnlyList<KernelDisplay>> Displays() =>
        loop.Run(() => controller?.Displays() ?? Task.FromResult<IReadOnlyList<KernelDisplay>>(Array.Empty<KernelDisplay>()));

    /// <summary>
    /// Resolves false when no controller exists.
    /// </summary>
    public Task<bool> SelectDisplay(string id) =>
        loop.Run(() => controller?.SelectDisplay(id) ?? Task.FromResult(false));

    public void WindowBlurred()
    {
        // Cleared immediately so the focus callback reports false before the loop handles the
        // blur.
        focused = false;
        Post(value => value.WindowBlurred());
    }

    /// <summary>
    /// x and y are window pixel coordinates inside a width by height surface; they are mapped onto
    /// the remote picture size, and messages not listed below are ignored.
    /// </summary>
    public void Pointer(uint message, int x, int y, int wheel, int width, int height)
    {
        Post(value =>
        {
            var point = value.Pointer;
            if (point == null) return;
            // Snapshots the size once so both mapped points use the same dimensions.
            var size = pictureSize;
            // The +0.5 samples the pixel centre; clamp selects a point limited to the picture
            // rather than one that may fall outside it.
            Func<bool, RemotePointerPoint?> pointAt = clamp =>
                RemotePointerMapping.PointAt(x + 0.5, y + 0.5, width, height, size.width, size.height, clamp);
            switch (message)
            {
                // Moves pass both the clamped and the unclamped point; presses and wheel use
                // unclamped points, releases clamped ones. Button codes are 0 left, 1 middle, 2
                // right; the wheel delta is negated before sending.
                case 0x0200 /*WM_MOUSEMOVE*/: point.Move(1, false, pointAt(true), pointAt(false)); break;
                case 0x0201 /*WM_LBUTTONDOWN*/: focused = true; point.Down(1, 0, false, pointAt(false)); break;
                case 0x0202 /*WM_LBUTTONUP*/: point.Up(1, 0, pointAt(true)); break;
                case 0x0204 /*WM_RBUTTONDOWN*/: focused = true; point.Down(1, 2, false, pointAt(false)); break;
                case 0x0205 /*WM_RBUTTONUP*/: point.Up(1, 2, pointAt(true)); break;
                case 0x0207 /*WM_MBUTTONDOWN*/: focused = true; point.Down(1, 1, false, pointAt(false)); break;
                case 0x0208 /*WM_MBUTTONUP*/: point.Up(1, 1, pointAt(true)); break;
                case 0x020A /*WM_MOUSEWHEEL*/: point.Wheel(-wheel, pointAt(false)); break;
                // A capture change drops the held grip on the host.
                case 0x0215 /*WM_CAPTURECHANGED*/: point.CancelPointer(1); break;
            }
        });
    }

    /// <summary>
    /// Text input is dropped while the controller exposes no text channel.
    /// </summary>
    public void Key(SinkKeyEvent e) => Post(value => value.Text?.Key(e));

    public void CompositionStart() => Post(value => value.Text?.CompositionStart());

    public void CompositionUpdate(string text) => Post(value => value.Text?.CompositionUpdate(text));

    public void CompositionEnd(string text) => Post(value => value.Text?.CompositionEnd(text));

    public void InsertText(string text) => Post(value => value.Text?.InsertText(text));

    public void Paste(IReadOnlyList<byte[]> files, string text) => Post(value => value.Text?.Paste(files, text));

    /// <summary>
    /// Forwards every call to the wrapped view; Page and Toast log first, and PictureSize stores
    /// the size on the owner before forwarding.
    /// </summary>
    sealed class ObservedView : IRemoteSessionView
    {
        readonly IRemoteSessionView inner;
        readonly LiveSessionDriver owner;
        public ObservedView(IRemoteSessionView inner, LiveSessionDriver owner) { this.inner = inner; this.owner = owner; }
        public void Page(SessionBootstrapView page)
        {
            // A null page is logged as "live".
            owner.log("session page: " + (page == null ? "live" : page.Tone + " " + page.Title));
            inner.Page(page);
        }
        public void Toast(string text)
        {
            owner.log("session toast: " + text);
            inner.Toast(text);
        }
        public void LagHint(string text) => inner.LagHint(text);
        public void PerfHint(string text, string action) => inner.PerfHint(text, action);
        public void Sound(SessionSoundPresentation presentation) => inner.Sound(presentation);
        public void Network(ConnectionNetworkSnapshot snapshot, SessionKernelNetworkStatus host) => inner.Network(snapshot, host);
        public void KeyboardCapture(bool captured) => inner.KeyboardCapture(captured);
        public void PictureSize(int width, int height) { owner.pictureSize = (width, height); inner.PictureSize(width, height); }
        public void PointerCapture(bool captured) => inner.PointerCapture(captured);
        public void Media(SessionMediaPanel panel) => inner.Media(panel);
    }
}

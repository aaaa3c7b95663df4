/*
 * Runs controller-side remote desktop session attempts. Prepare registers one Attempt per lane,
 * Begin sends its opening message over the shared signalling channel, and Receive routes the
 * host's replies to it by request id and generation. Once the key is ready, PrepareMedia fetches a
 * relay credential and resolves the attempt's task with a lease, ICE servers and permit identity.
 * The channel gets device access grants through Access, which keeps one scope per cancellation
 * token. A poll callback expires stale attempts, and every failure path ends in Retire, which
 * removes, cancels and reports an attempt only once.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Kernel;

/// <summary>
/// The constructor is private, so instances come only from Create, which refuses once the options
/// report that the caller is no longer current.
/// </summary>
public sealed class DesktopKernelController : IDisposable
{
    /// <summary>
    /// Dependencies supplied by the host. In the constructor, Now falls back to ServerClock.NowMs
    /// and MonotonicMilliseconds to DesktopKernelContract.Monotonic. SchedulePoll, ScheduleRewarm
    /// and CreateNativeMedia fall back to defaults at their points of use.
    /// </summary>
    public sealed class Options
    {
        public required string AccountId { get; init; }
        public required JsonObject Identity { get; init; }
        public required string SignalOrigin { get; init; }
        public required long NetworkGeneration { get; init; }
        /// <summary>
        /// RequireScope checks this on nearly every step. Once it returns false, operations throw
        /// and the next poll tick disposes the controller.
        /// </summary>
        public required Func<bool> IsCurrent { get; init; }
        public required Func<string, string> SignPayload { get; init; }
        public required HttpMessageHandler Fetch { get; init; }
        /// <summary>
        /// The constructor accepts only values from 1 to 10000 inclusive and throws otherwise.
        /// </summary>
        public int FetchTimeoutMs { get; init; } = 10_000;
        public required Func<KernelChannelTransportOptions, IKernelChannelTransport> CreateTransport { get; init; }
        public required Action<object, DesktopKernelEvent> OnEvent { get; init; }
        public Action<KernelPreparationDiagnostic>? OnPreparation { get; init; }
        public Action<object, string, double>? OnAttemptTiming { get; init; }
        public Action<object, string, string, SessionTunables, JsonObject>? OnSessionReady { get; init; }
        public Func<Action, double, Action>? ScheduleRewarm { get; init; }
        public Func<double>? Now { get; init; }
        public Func<double>? MonotonicMilliseconds { get; init; }
        public Func<Action, Action>? SchedulePoll { get; init; }
        public Func<NativeMediaProcessOptions, Task<IDesktopKernelNativeMedia>>? CreateNativeMedia { get; init; }
        public Func<Action, long, RelayCredentialRefresh.ITimer>? RelayRefreshTimer { get; init; }
        public double? NativeStartTimeoutMsOverride { get; init; }
        public bool AllowInsecureLoopbackForTests { get; init; }
    }

    /// <summary>
    /// Used by StartNativePicture unless Options.NativeStartTimeoutMsOverride is set.
    /// </summary>
    public const int NativeStartTimeoutMs = 2500;
    /// <summary>
    /// StartNativePicture's exception filter compares error messages against this value and
    /// rethrows a DesktopKernelException carrying the same code.
    /// </summary>
    public const string NativeStartFailed = "desktop-native-media-start-failed";
    /// <summary>
    /// ScheduleRewarm stops rescheduling once rapid consecutive rewarms reach this count.
    /// </summary>
    public const int ChannelRewarmLimit = 6;
    /// <summary>
    /// These are the stage names Timing reports, in the order they occur: Begin reports the first,
    /// Receive the next two, and PrepareMedia the last two.
    /// </summary>
    public static readonly string[] AttemptStages =
    [
        "signal-session-created", "host-authorized", "key-accepted", "turn-ready", "prepared"
    ];
    /// <summary>
    /// Maps host error codes to retire reasons. For the picture lane, Receive rewrites the two
    /// limit reasons to takeover variants when the message flags a takeover.
    /// </summary>
    private static readonly Dictionary<string, string> Refusals = new()
    {
        ["session-kernel-remote-session-limit"] = "remote-session-limit",
        ["session-kernel-terminal-in-use"] = "terminal-in-use",
        ["session-kernel-host-busy"] = "host-busy",
        ["session-kernel-takeover-rate-limited"] = "takeover-rate-limited",
        ["session-kernel-remote-account-limit"] = "remote-account-limit"
    };

    /// <summary>
    /// Keyed by lane ("terminal", "power", "picture" or "preview:" plus a host device id), so each
    /// lane holds at most one live attempt.
    /// </summary>
    private readonly Dictionary<string, Attempt> attempts = [];
    /// <summary>
    /// Native media state for a picture attempt. Local candidates wait in Candidates until the
    /// offer has been sent, then they are flushed in order.
    /// </summary>
    private sealed class NativePicture
    {
        public IDesktopKernelNativeMedia? Media;
        public bool Offered;
        public List<JsonObject> Candidates = [];
        /// <summary>
        /// UTF-8 byte total of the queued candidates. Peer keeps it at or below 512 KiB.
        /// </summary>
        public int CandidateBytes;
        public required KernelOfferProfile Profile;
        public RelayCredentialRefresh.ITimer? RelayRefresh;
    }
    private sealed class Attempt
    {
        public required object Owner;
        public required string Handle;
        /// <summary>
        /// Prepare assigns this right after constructing the attempt and before storing it, so
        /// every stored attempt has a negotiation.
        /// </summary>
        public SessionKernelNegotiation Negotiation = null!;
        public required string Lane;
        public required bool Takeover;
        public bool RemoteTakeover;
        public JsonObject? Plan;
        public PreviewAllowance? Preview;
        /// <summary>
        /// The caller's own currency check. RequireAttempt fails whenever it returns false.
        /// </summary>
        public required Func<bool> CurrentOwner;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting callers from running inline inside
        /// TrySetResult or TrySetException, while PrepareMedia or Retire are still partway through.
        /// </summary>
        public readonly TaskCompletionSource<DesktopKernelPrepared> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly CancellationTokenSource Abort = new();
        public bool Cancelled;
        public bool Preparing;
        public bool Prepared;
        /// <summary>
        /// Monotonic milliseconds, set 45 s after Prepare. The poll and PrepareMedia fail an
        /// attempt that reaches it before being prepared.
        /// </summary>
        public required double Deadline;
        public required string HostId;
        /// <summary>
        /// The relay credential task is cached, so a second PrepareMedia pass and
        /// StartNativePicture reuse one fetch.
        /// </summary>
        public Task<JsonObject>? Credential;
        /// <summary>
        /// Stages already reported to OnAttemptTiming, so each stage is reported at most once.
        /// </summary>
        public HashSet<string>? Timed;
        public NativePicture? Native;
        public SessionMediaPolicy Media = SessionMediaPolicy.Default;
        public SessionMediaPerf Perf = SessionMediaPerf.Default;
    }
    /// <summary>
    /// Binds access tokens and their HTTP client to one cancellation token given by the channel. A
    /// different token gets a fresh scope.
    /// </summary>
    private sealed class AccessScope
    {
        public required CancellationToken Signal;
        public required CancellationTokenSource Abort;
        public PublicDeviceAccessTokenManager Tokens = null!;
        /// <summary>
        /// Stays a no-op until Access registers on the channel's token.
        /// </summary>
        public Action Unlink = () => { };
    }
    private readonly Options options;
    private readonly SessionKernelControllerChannel channel;
    private readonly Func<double> now;
    private readonly Func<double> mono;
    /// <summary>
    /// Current access scope, or null after RetireAccess.
    /// </summary>
    private AccessScope? accessScope;
    private Action? cancelPoll;
    /// <summary>
    /// Increments once per accepted Prepare and becomes the binding generation that Receive matches
    /// messages against.
    /// </summary>
    private long generation;
    private bool disposed;
    /// <summary>
    /// Non-null while a rewarm timer is pending, which blocks a second schedule.
    /// </summary>
    private Action? rewarmCancel;
    /// <summary>
    /// Count of consecutive rewarms that each came within 30 s of the one before.
    /// </summary>
    private int rewarmFailures;
    private double? lastRewarmAt;

    private static DesktopKernelException Unavailable() => DesktopKernelContract.Unavailable();
    /// <summary>
    /// Read from the identity on each use. The null-forgiving operator assumes the identity has a
    /// deviceId.
    /// </summary>
    private string DeviceId => JsJson.Str(options.Identity["deviceId"])!;

    public static DesktopKernelController Create(Options options)
    {
        if (!options.IsCurrent())
            throw Unavailable();
        return new DesktopKernelController(options);
    }

    private DesktopKernelController(Options options)
    {
        this.options = options;
        // Clock fallbacks. now is wall-clock milliseconds compared with ISO expiry strings, and
        // mono is used for deadlines and durations.
        now = options.Now ?? ServerClock.NowMs;
        mono = options.MonotonicMilliseconds ?? DesktopKernelContract.Monotonic;
        if (options.FetchTimeoutMs is < 1 or > 10_000)
            throw Unavailable();
        // The channel treats itself as current only while the controller is undisposed and the
        // options are current. Its grants come from Access.
        channel = new SessionKernelControllerChannel(new()
        {
            BaseUrl = options.SignalOrigin,
            AccountId = options.AccountId,
            DeviceId = DeviceId,
            NetworkGeneration = options.NetworkGeneration,
            IsCurrent = () => !disposed && options.IsCurrent(),
            Now = now,
            MonotonicMilliseconds = mono,
            GetGrant = (force, signal) => Access(force, signal),
            CreateTransport = options.CreateTransport,
            OnMessage = (message, expiry) =>
            {
                // Receive is synchronous, so the handler returns an already completed task.
                Receive(message, expiry);
                return Task.CompletedTask;
            },
            OnRetired = _ =>
            {
                // When the channel is lost, the access scope is dropped and every attempt is
                // retired without a cancel message (the channel is gone) and with event reason
                // "channel-lost". A rewarm is then scheduled.
                RetireAccess(accessScope);
                foreach (var attempt in attempts.Values.ToArray())
                    Retire(attempt, "unavailable", false, eventReason: "channel-lost");
                ScheduleRewarm();
            },
            AllowInsecureLoopbackForTests = options.AllowInsecureLoopbackForTests
        });
        // By default this polls through KernelLoop.Interval with 100 ms. A tick that finds the
        // scope invalid disposes the whole controller.
        var cancel = (options.SchedulePoll ?? (callback => KernelLoop.Interval(callback, 100)))(() =>
        {
            if (disposed)
                return;
            try { RequireScope(); }
            catch
            {
                Dispose();
                return;
            }
            // Iterates a copy because Retire removes entries from the dictionary.
            foreach (var attempt in attempts.Values.ToArray())
            {
                try
                {
                    RequireAttempt(attempt);
                    // An unprepared attempt past its deadline expires. Any exception here,
                    // including one from Permit.Current, retires the attempt as "expired".
                    if (!attempt.Prepared && mono() >= attempt.Deadline)
                        throw Unavailable();
                    attempt.Negotiation.Permit?.Current(now(), mono());
                }
                catch { Retire(attempt, "expired"); }
            }
        });
        // If the scheduler ran the callback inline and that tick disposed the controller, Dispose
        // saw no cancelPoll yet. So the poll is cancelled here instead of being stored.
        if (disposed)
        {
            cancel();
            return;
        }
        cancelPoll = cancel;
    }

    private void RequireScope()
    {
        if (disposed || !options.IsCurrent() || disposed)
            throw Unavailable();
    }

    /// <summary>
    /// The field is cleared only while it still points at this scope, so retiring an old scope
    /// never drops a newer one. The scope is unlinked from its token, its tokens are cleared and
    /// its fetches are aborted. ObjectDisposedException from Cancel is ignored.
    /// </summary>
    private void RetireAccess(AccessScope? scope)
    {
        if (scope is null)
            return;
        if (ReferenceEquals(accessScope, scope))
            accessScope = null;
        scope.Unlink();
        scope.Tokens.Clear();
        try { scope.Abort.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Returns a grant for the channel. A new scope is built whenever the channel passes a
    /// different cancellation token than the current scope holds.
    /// </summary>
    private async Task<PublicDeviceAccessGrant> Access(bool force, CancellationToken signal)
    {
        RequireScope();
        signal.ThrowIfCancellationRequested();
        var scope = accessScope;
        if (scope is null || !scope.Signal.Equals(signal))
        {
            RetireAccess(scope);
            var created = new AccessScope
            {
                Signal = signal,
                Abort = new CancellationTokenSource()
            };
            // The handler receives the scope's abort token and a check that throws once this scope
            // is replaced or cancelled, or its token fires.
            var fetch = new ScopedFetchHandler(
                options.Fetch,
                created.Abort.Token,
                () =>
                {
                    RequireScope();
                    if (!ReferenceEquals(accessScope, created) ||
                        created.Abort.IsCancellationRequested || signal.IsCancellationRequested)
                    {
                        throw Unavailable();
                    }
                },
                options.FetchTimeoutMs);
            // HttpClient's own timeout is disabled, and FetchTimeoutMs is passed to the handler.
            var client = new HttpClient(fetch) { Timeout = Timeout.InfiniteTimeSpan };
            var access = new PublicDeviceAccessClient(
                options.SignalOrigin,
                DeviceId,
                value =>
                {
                    RequireScope();
                    if (!ReferenceEquals(accessScope, created) ||
                        created.Abort.IsCancellationRequested || signal.IsCancellationRequested)
                    {
                        throw Unavailable();
                    }
                    return options.SignPayload(value);
                },
                client);
            created.Tokens = new PublicDeviceAccessTokenManager(access, now, 60_000);
            accessScope = scope = created;
            // Cancelling the channel's token retires exactly this scope, not whichever scope is
            // current at that moment.
            var registration = signal.Register(() => PostToKernel(() => RetireAccess(created)));
            created.Unlink = () => registration.Dispose();
            // If the token was already cancelled, Register ran the callback inline and retired the
            // new scope, and this throws.
            signal.ThrowIfCancellationRequested();
        }
        // force discards cached tokens, so GetGrant has to obtain a fresh grant.
        if (force)
            scope.Tokens.Clear();
        var grant = await DesktopKernelContract.Measure(
            "device-access",
            () => scope.Tokens.GetGrant(),
            options.OnPreparation,
            mono);
        // The scope may have been replaced or cancelled during the await, so all checks are
        // repeated before the grant is handed out.
        RequireScope();
        if (!ReferenceEquals(accessScope, scope) || scope.Abort.IsCancellationRequested ||
            signal.IsCancellationRequested)
            throw Unavailable();
        // A grant for another account or device disposes the whole controller, not just this
        // scope.
        if (grant.AccountId != options.AccountId || grant.DeviceId != DeviceId)
        {
            Dispose();
            throw Unavailable();
        }
        return grant;
    }

    /// <summary>
    /// Runs the action inline, on the cancelling thread.
    /// </summary>
    private static void PostToKernel(Action action) => action();

    /// <summary>
    /// An attempt is valid only while it is the exact object stored under its lane, is not
    /// cancelled, and its owner is still current.
    /// </summary>
    private void RequireAttempt(Attempt attempt)
    {
        RequireScope();
        if (!attempts.TryGetValue(attempt.Lane, out var current) ||
            !ReferenceEquals(current, attempt) || attempt.Cancelled ||
            !attempt.CurrentOwner() || !attempts.TryGetValue(attempt.Lane, out current) ||
            !ReferenceEquals(current, attempt) || attempt.Cancelled)
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// Finds the attempt by owner reference and handle. An attempt that is found but no longer
    /// valid is retired as "owner-changed" before the throw.
    /// </summary>
    private Attempt Owned(object owner, string handle)
    {
        var attempt = attempts.Values.FirstOrDefault(attempt =>
            ReferenceEquals(attempt.Owner, owner) && attempt.Handle == handle) ??
            throw Unavailable();
        try { RequireAttempt(attempt); }
        catch
        {
            Retire(attempt, "owner-changed");
            throw Unavailable();
        }
        return attempt;
    }

    /// <summary>
    /// Validation failures throw, but a busy lane returns a faulted task with
    /// "desktop-kernel-session-busy". For example, Purpose "preview" for host "h1" gives lane
    /// "preview:h1", and a null Purpose gives "picture".
    /// </summary>
    public Task<DesktopKernelPrepared> Prepare(object owner, DesktopKernelPrepareInput input)
    {
        RequireScope();
        if (input.Purpose is not (null or "terminal" or "power" or "preview"))
            throw Unavailable();
        var lane = input.Purpose == "preview"
            ? PreviewLane(JsJson.Str(input.Host["deviceId"]) ?? "")
            : input.Purpose ?? "picture";
        // Takeover is allowed only on the terminal lane, and remote takeover only on the picture
        // lane.
        if (input.Takeover && lane != "terminal") throw Unavailable();
        if (input.RemoteTakeover && lane != "picture") throw Unavailable();
        if (attempts.ContainsKey(lane))
        {
            return Task.FromException<DesktopKernelPrepared>(new DesktopKernelException(
                "desktop-kernel-session-busy"));
        }
        var host = input.Host;
        // Requires all of the following: a matching account, a non-revoked host carrying the
        // "host" role that is not this device, requested capabilities including "visual.view" and
        // all active, a current caller, and room for generation to grow as a safe integer.
        if (JsJson.Str(input.Account["accountId"]) != options.AccountId ||
            !JsJson.IsNullProperty(host, "revokedAt") ||
            host["roles"] is not JsonArray roles ||
            !roles.Any(role => JsJson.Str(role) == "host") ||
            JsJson.Str(host["deviceId"]) == DeviceId ||
            !input.Capabilities.Contains("visual.view") ||
            !input.Capabilities.All(RemoteCapabilityPolicy.IsActive) ||
            !input.IsCurrent() || !JsJson.IsSafeInteger(generation + 1))
        {
            throw Unavailable();
        }
        // The busy check is repeated after code outside this class has run, such as the caller's
        // IsCurrent, in case that code registered an attempt on this lane.
        RequireScope();
        if (attempts.ContainsKey(lane))
        {
            return Task.FromException<DesktopKernelPrepared>(new DesktopKernelException(
                "desktop-kernel-session-busy"));
        }
        // The generation is incremented before the binding is built, so Receive ignores replies to
        // any earlier Prepare.
        var created = now();
        generation++;
        var binding = new SessionKernelBinding(
            "authreq_" + Guid.NewGuid().ToString("D"),
            generation,
            NodeBase64.RandomUrl(32),
            "publicsession_" + Guid.NewGuid().ToString("D"));
        // The authorization request expires 120000 ms (two minutes) after it is created.
        var request = AccountHostAuthorization.ValidateRequest(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["service"] = "prirovia-account-host-authorization",
            ["requestId"] = binding.RequestId,
            ["account"] = input.Account.DeepClone(),
            ["hostDeviceId"] = JsJson.Str(host["deviceId"]),
            ["controllerIdentity"] = options.Identity.DeepClone(),
            ["requestedCapabilities"] = new JsonArray([.. input.Capabilities.Select(item => JsonValue.Create(item))]),
            ["origin"] = "account",
            ["requestedAt"] = JsDate.ToIsoString(created),
            ["expiresAt"] = JsDate.ToIsoString(created + 120_000)
        }, created);
        var active = new Attempt
        {
            Owner = owner,
            Handle = Guid.NewGuid().ToString("D"),
            Lane = lane,
            Takeover = input.Takeover,
            RemoteTakeover = input.RemoteTakeover,
            CurrentOwner = input.IsCurrent,
            Deadline = mono() + 45_000,
            HostId = JsJson.Str(host["deviceId"])!
        };
        KernelLoop.Forget(active.Completion.Task);
        // The negotiation stays current only while this attempt is still stored under its lane and
        // both the controller and the caller are current.
        active.Negotiation = new SessionKernelNegotiation(new()
        {
            Binding = binding,
            Request = request,
            HostPublicKeySpkiBase64 = JsJson.Str(host["publicKeySpkiBase64"]),
            SignSerializedPayload = options.SignPayload,
            IsCurrent = () => !active.Cancelled && attempts.TryGetValue(lane, out var current) &&
                ReferenceEquals(current, active) && !disposed && options.IsCurrent() && input.IsCurrent(),
            Now = now,
            MonotonicMilliseconds = mono,
            Purpose = input.Purpose
        });
        RequireScope();
        if (attempts.ContainsKey(lane))
        {
            return Task.FromException<DesktopKernelPrepared>(new DesktopKernelException(
                "desktop-kernel-session-busy"));
        }
        // Only when no attempt is active and the channel has been silent for over 25 s is it
        // stopped as "stale". Begin's WarmChannel then starts a fresh one.
        if (attempts.Count == 0 && channel.SilentMs() is { } silent && silent > 25_000)
        {
            Liveness("stale-replaced");
            channel.Stop("stale");
            RequireScope();
            if (attempts.ContainsKey(lane))
            {
                return Task.FromException<DesktopKernelPrepared>(new DesktopKernelException(
                    "desktop-kernel-session-busy"));
            }
        }
        // The attempt is stored before Begin starts. BeginGuarded turns any failure into Retire,
        // which faults the returned task.
        attempts[lane] = active;
        _ = BeginGuarded(active);
        return active.Completion.Task;
    }

    private async Task BeginGuarded(Attempt active)
    {
        try
        {
            await Begin(active);
        }
        catch
        {
            Retire(active, "unavailable");
        }
    }

    /// <summary>
    /// Reports each stage once with a monotonic timestamp. Exceptions from the callback are
    /// swallowed. Nothing is recorded when no callback is set.
    /// </summary>
    private void Timing(Attempt active, string stage)
    {
        var timed = active.Timed ??= [];
        if (timed.Contains(stage) || options.OnAttemptTiming is null)
            return;
        timed.Add(stage);
        try { options.OnAttemptTiming(active.Owner, stage, mono()); }
        catch { }
    }

    /// <summary>
    /// Backoff: a rewarm within 30 s of the previous one increments rewarmFailures, otherwise it
    /// resets to 0. The delay is min(60000, 1000·2^n): n=0 gives 1000 ms and n=5 gives 32000 ms. At
    /// n=6 nothing is scheduled.
    /// </summary>
    private void ScheduleRewarm()
    {
        if (disposed || rewarmCancel is not null)
            return;
        bool current;
        try { current = options.IsCurrent(); }
        catch { current = false; }
        if (!current)
            return;
        var at = mono();
        rewarmFailures = lastRewarmAt is { } last && at - last < 30_000 ? rewarmFailures + 1 : 0;
        if (rewarmFailures >= ChannelRewarmLimit)
            return;
        var delay = Math.Min(60_000, 1000 * Math.Pow(2, rewarmFailures));
        // fired detects a scheduler that ran the callback inline, so a cancel for a timer that
        // already fired is not kept in rewarmCancel.
        var fired = false;
        Action? cancel = null;
        cancel = (options.ScheduleRewarm ??
            ((callback, ms) => KernelLoop.Timeout(callback, ms)))(() =>
        {
            fired = true;
            if (ReferenceEquals(rewarmCancel, cancel))
                rewarmCancel = null;
            // The rewarm is skipped while attempts exist, because Begin warms the channel itself.
            if (disposed || attempts.Count > 0)
                return;
            lastRewarmAt = mono();
            KernelLoop.Forget(WarmChannel());
        }, delay);
        if (!fired)
            rewarmCancel = cancel;
    }

    /// <summary>
    /// Starts the channel, reports it as the "channel" preparation diagnostic, and re-checks scope
    /// after the await.
    /// </summary>
    public async Task WarmChannel()
    {
        RequireScope();
        await DesktopKernelContract.Measure(
            "channel",
            () => channel.Start(),
            options.OnPreparation,
            mono);
        RequireScope();
    }

    /// <summary>
    /// Liveness events are reported with a zero duration, and callback exceptions are swallowed.
    /// </summary>
    private void Liveness(string state)
    {
        try { options.OnPreparation?.Invoke(new KernelPreparationDiagnostic("liveness", state, 0)); }
        catch { }
    }

    /// <summary>
    /// RequireAttempt follows each await or outside call, because the attempt can be retired
    /// meanwhile. That stops it from sending for a dead attempt.
    /// </summary>
    private async Task Begin(Attempt active)
    {
        await WarmChannel();
        RequireAttempt(active);
        // After more than 25 s of silence, a heartbeat must be confirmed before the session
        // message is sent.
        if (channel.SilentMs() is { } silent && silent > 25_000)
        {
            var alive = await channel.ConfirmAlive();
            Liveness(alive ? "heartbeat-confirmed" : "heartbeat-failed");
            if (!alive) throw Unavailable();
        }
        RequireAttempt(active);
        var grant = channel.CurrentGrant();
        var message = active.Negotiation.Begin(grant, active.Takeover, active.RemoteTakeover);
        RequireAttempt(active);
        channel.Send(message);
        Timing(active, "signal-session-created");
    }

    public static string PreviewLane(string hostDeviceId) => "preview:" + hostDeviceId;

    /// <summary>
    /// Messages are matched on both requestId and generation. A message that matches no attempt is
    /// dropped silently.
    /// </summary>
    private void Receive(JsonObject message, string expiry)
    {
        var active = attempts.Values.FirstOrDefault(attempt =>
            JsJson.Str(message["requestId"]) == attempt.Negotiation.Binding.RequestId &&
            JsJson.Num(message["generation"]) is { } number &&
            number == attempt.Negotiation.Binding.Generation);
        if (active is null)
            return;
        try
        {
            RequireAttempt(active);
            // This code is treated as a refusal only on preview lanes. On any other lane it falls
            // through to Negotiation.Accept.
            if (JsJson.Str(message["type"]) == "Error" &&
                JsJson.Str(message["code"]) == "session-kernel-preview-unsupported" &&
                active.Lane.StartsWith("preview:", StringComparison.Ordinal))
            {
                Retire(active, "preview-unsupported", false,
                    new DesktopKernelException("desktop-kernel-preview-unsupported"));
                return;
            }
            if (JsJson.Str(message["type"]) == "Error" &&
                JsJson.Str(message["code"]) is { } refusal &&
                Refusals.TryGetValue(refusal, out var reason))
            {
                // Occupant entries that are not strings become empty strings.
                var occupants = (message["occupants"] as JsonArray)?.Select(item => JsJson.Str(item) ?? "").ToArray() ?? [];
                if (reason == "remote-session-limit" && active.Lane == "picture" &&
                    JsJson.Bool(message["takeover"]) == true)
                {
                    reason = "remote-session-takeover";
                }
                if (reason == "remote-account-limit" && active.Lane == "picture" &&
                    JsJson.Bool(message["takeover"]) == true)
                {
                    reason = "remote-account-takeover";
                }
                Retire(active, reason, false, DesktopKernelContract.RefusalError(reason, occupants));
                return;
            }
            // Accept turns the message into a typed event, and the switch below acts on its Type.
            var e = active.Negotiation.Accept(message, expiry);
            RequireAttempt(active);
            // Plan is kept from an earlier event when this one carries none. Missing tunables fall
            // back to SessionTunables.Default.
            if (e.Type == "authorized")
            {
                Timing(active, "host-authorized");
                if (e.Plan is not null)
                    active.Plan = e.Plan;
                active.Preview = e.Preview;
                active.Media = (e.Tunables ?? SessionTunables.Default).Media;
                active.Perf = (e.Tunables ?? SessionTunables.Default).Perf;
                try { options.OnSessionReady?.Invoke(active.Owner, active.Handle, active.Lane, e.Tunables ?? SessionTunables.Default, e.Plan); }
                catch { }
            }
            // KeyReady is checked on every message, but Timing reports "key-accepted" only the
            // first time.
            if (active.Negotiation.KeyReady)
                Timing(active, "key-accepted");
            switch (e.Type)
            {
                case "authorized":
                case "key-ready":
                    // Not awaited. Only "authorized" passes the embedded TURN credential. If the
                    // key is not ready yet, PrepareMedia resets Preparing, so the later
                    // "key-ready" event runs it again and reuses the cached credential.
                    PrepareMediaGuarded(active, e.Type == "authorized" ? e.TurnCredential : null);
                    break;
                case "send":
                    channel.Send(e.Message!);
                    break;
                case "answer":
                    // With native media, the answer is applied to the media first, and
                    // AnswerNative emits the event only afterwards.
                    if (active.Native is { } state)
                        _ = AnswerNative(active, state, state.Media ?? throw Unavailable(), e.Sdp!);
                    else
                        Emit(active, new DesktopKernelEvent("answer", active.Handle) { Sdp = e.Sdp });
                    break;
                case "ice-candidate":
                    if (active.Native is { } nativeState)
                        _ = CandidateNative(active, nativeState, nativeState.Media ?? throw Unavailable(), e.Candidate!);
                    else
                        Emit(active, new DesktopKernelEvent("ice", active.Handle) { Candidate = e.Candidate });
                    break;
                // Native media gets no end-of-candidates event. Other owners receive an "ice"
                // event without a candidate.
                case "ice-complete":
                    if (active.Native is not null)
                        break;
                    Emit(active, new DesktopKernelEvent("ice", active.Handle));
                    break;
                // A renewal is reported as a "lease" event with freshly computed expiry and
                // remaining time.
                case "renewed":
                {
                    var lease = Lease(active);
                    Emit(active, new DesktopKernelEvent("lease", active.Handle)
                    {
                        ExpiresAt = lease.ExpiresAt,
                        RemainingLeaseMs = lease.RemainingLeaseMs
                    });
                    break;
                }
                // The host ended these sessions, so they retire without sending a cancel back.
                case "closed":
                    Retire(active, "unavailable", false, eventReason: "host-closed");
                    break;
                case "desktop-changed":
                    Retire(active, "desktop-changed", false);
                    break;
                case "preview-replaced":
                    Retire(active, "preview-replaced", false);
                    break;
                case "taken-over":
                    Retire(active, "taken-over", false, continuedOn: e.ContinuedOn);
                    break;
                case "remote-taken-over":
                    Retire(active, "remote-taken-over", false,
                        DesktopKernelContract.RefusalError("remote-taken-over", e.ContinuedOn is null ? [] : [e.ContinuedOn]),
                        e.ContinuedOn);
                    break;
            }
        }
        catch { Retire(active, "unavailable"); }
    }

    /// <summary>
    /// Not awaited by Receive, so failures must be caught here and turned into Retire.
    /// </summary>
    private async Task PrepareMediaGuarded(Attempt active, JsonObject? embedded)
    {
        try { await PrepareMedia(active, embedded); }
        catch { Retire(active, "unavailable"); }
    }

    /// <summary>
    /// NAT probe URLs, when present, form a first server with empty credentials. The relay URLs
    /// follow with the credential's username and password. For example, one probe URL and two relay
    /// URLs give two servers.
    /// </summary>
    private static IReadOnlyList<NativeIceServer> IceServers(JsonObject credential)
    {
        var servers = new List<NativeIceServer>();
        if (credential["natProbeUrls"] is JsonArray nat && nat.Count > 0)
            servers.Add(new([.. nat.Select(item => JsJson.Str(item))], "", ""));
        servers.Add(new(
            [.. ((JsonArray)credential["urls"]!).Select(item => JsJson.Str(item))],
            JsJson.Str(credential["username"]),
            JsJson.Str(credential["credential"])));
        return servers;
    }

    private async Task PrepareMedia(Attempt active, JsonObject? embedded)
    {
        RequireAttempt(active);
        // Guards against re-entry from the second event, against an attempt that is already
        // prepared, and against a negotiation without a permit.
        if (active.Preparing || active.Prepared || active.Negotiation.Permit is null)
            return;
        active.Preparing = true;
        var signal = SignalClient(active);
        // The relay credential is requested from the signal service only when the authorized event
        // carried none.
        var credential = active.Credential ??= DesktopKernelContract.Measure(
            "relay-credential",
            () =>
                embedded is null
                ? signal.RequestTurnCredential(active.Negotiation.Binding.SessionId)
                : Task.FromResult(embedded),
            options.OnPreparation,
            mono);
        var turn = await credential;
        RequireAttempt(active);
        Timing(active, "turn-ready");
        // The credential must name this controller, the attempt's host and the binding's session.
        // Any mismatch retires the attempt.
        if (JsJson.Str(turn["controllerDeviceId"]) != DeviceId ||
            JsJson.Str(turn["hostDeviceId"]) != active.HostId ||
            JsJson.Str(turn["sessionId"]) !=
            active.Negotiation.Binding.SessionId) { throw Unavailable(); }
        if (!active.Negotiation.KeyReady) { active.Preparing = false; return; }
        var permit = active.Negotiation.Permit!;
        var lease = Lease(active);
        // The deadline is checked again here, so a slow credential fetch cannot resolve an expired
        // attempt.
        if (mono() >= active.Deadline) throw Unavailable();
        active.Prepared = true;
        Timing(active, "prepared");
        // TrySetResult has no effect if Retire has already faulted the task.
        active.Completion.TrySetResult(new DesktopKernelPrepared(
            lease.Handle, lease.ExpiresAt, lease.RemainingLeaseMs,
            permit.Identity.Binding, permit.Identity.FrameBindingTag,
            [.. permit.Identity.Capabilities], IceServers(turn), active.Plan)
        {
            Media = active.Media,
            Perf = active.Perf,
            Preview = active.Preview
        });
    }

    /// <summary>
    /// Each call builds a client tied to the attempt's abort token. Its token provider re-validates
    /// the attempt and returns the channel's current grant token.
    /// </summary>
    private PublicSignalServiceClient SignalClient(Attempt active)
    {
        var fetch = new ScopedFetchHandler(
            options.Fetch,
            active.Abort.Token,
            () => RequireAttempt(active),
            options.FetchTimeoutMs);
        var client = new HttpClient(fetch) { Timeout = Timeout.InfiniteTimeSpan };
        return new PublicSignalServiceClient(
            options.SignalOrigin,
            options.AccountId,
            DeviceId,
            () =>
            {
                RequireAttempt(active);
                return Task.FromResult(channel.CurrentGrant().AccessToken);
            },
            client,
            10_000);
    }

    /// <summary>
    /// Does nothing when the media cannot refresh relay credentials. Refreshes stay live only while
    /// this attempt still owns this state and this open media.
    /// </summary>
    private void StartRelayRefresh(Attempt active, NativePicture state,
        IDesktopKernelNativeMedia media, JsonObject initial)
    {
        if (media.RefreshRelayCredential is not { } refresh)
            return;
        var sessionId = active.Negotiation.Binding.SessionId;
        state.RelayRefresh = RelayCredentialRefresh.Schedule(new()
        {
            Initial = new RelayCredential(
                JsJson.Str(initial["username"])!,
                JsJson.Str(initial["credential"])!,
                JsJson.Str(initial["expiresAt"])!),
            Live = () => !active.Cancelled &&
                ReferenceEquals(active.Native, state) &&
                ReferenceEquals(state.Media, media) && !media.Closed,
            Now = now,
            SetTimer = options.RelayRefreshTimer,
            Request = async () =>
            {
                // A refreshed credential must carry the same controller, host and session binding
                // as the first one, or the refresh fails.
                var value = await SignalClient(active)
                    .RequestTurnCredential(sessionId);
                if (JsJson.Str(value["controllerDeviceId"]) != DeviceId ||
                    JsJson.Str(value["hostDeviceId"]) != active.HostId ||
                    JsJson.Str(value["sessionId"]) != sessionId)
                {
                    throw new InvalidOperationException(
                        "relay-credential-binding-invalid");
                }
                return new RelayCredential(
                    JsJson.Str(value["username"])!,
                    JsJson.Str(value["credential"])!,
                    JsJson.Str(value["expiresAt"])!);
            },
            Apply = async next =>
            {
                // Re-checked after the request's await, because the attempt or media may have gone
                // away while it was pending.
                if (!(!active.Cancelled && ReferenceEquals(active.Native, state) &&
                    ReferenceEquals(state.Media, media) && !media.Closed))
                {
                    throw new InvalidOperationException(
                        "relay-credential-retired");
                }
                await refresh(next.Username, next.Credential);
            }
        });
    }

    /// <summary>
    /// RemainingLeaseMs is max(0, floor(min(permit.Deadline − mono, ExpiresAt − now))). For
    /// example, 30000.7 ms to the deadline and 12000.4 ms to expiry give 12000.
    /// </summary>
    private DesktopKernelLease Lease(Attempt active)
    {
        RequireAttempt(active);
        // Called only for its effect, and its result is discarded.
        _ = channel.CurrentGrant();
        var permit = active.Negotiation.Permit?.Current(now(), mono()) ?? throw Unavailable();
        return new(
            active.Handle,
            permit.ExpiresAt,
            Math.Max(0, Math.Floor(Math.Min(
                permit.Deadline - mono(),
                JsDate.Parse(permit.ExpiresAt) - now()))));
    }

    /// <summary>
    /// Only a prepared picture attempt with a cached credential, a ready key, a permit granting
    /// "visual.view" and no native media yet may start native media.
    /// </summary>
    public async Task<IDesktopKernelNativeMedia> StartNativePicture(
        object owner, string handle, DesktopKernelNativePictureInput input)
    {
        var active = Owned(owner, handle);
        if (active.Lane != "picture" || !active.Prepared || active.Native is not null ||
            active.Credential is null || !active.Negotiation.KeyReady ||
            active.Negotiation.Permit is not { } permit ||
            !permit.Identity.Capabilities.Contains("visual.view")) { throw Unavailable(); }
        Lease(active);
        var state = new NativePicture { Profile = input.Profile };
        // Native is set before the first await, so an overlapping call fails the Native check
        // above.
        active.Native = state;
        IDesktopKernelNativeMedia? media = null;
        try
        {
            var turn = await active.Credential;
            RequireAttempt(active);
            if (!ReferenceEquals(active.Native, state) || active.Negotiation.Permit is not { } current)
                throw Unavailable();
            var binding = SessionKernelMessages.ConnectionAttemptId(
                current.Identity.Binding, DeviceId, active.HostId);
            // Characters 8 to 39 of the connection attempt id must equal the permit's frame
            // binding tag. A shorter id throws, and the catch below retires the attempt.
            if (binding[8..40] != current.Identity.FrameBindingTag) throw Unavailable();
            var create = options.CreateNativeMedia ??
                (async created => new NativeKernelMedia(
                    await NativeMediaProcess.CreateAsync(created)));
            var iceServers = IceServers(turn);

            try
            {
                media = await NativePictureStart.StartAsync(new NativePictureStart.Options<IDesktopKernelNativeMedia>
                {
                    AttemptAbort = active.Abort.Token,
                    TimeoutMs = options.NativeStartTimeoutMsOverride ?? NativeStartTimeoutMs,
                    Schedule = (callback, delay) => KernelLoop.Timeout(callback, delay),
                    Eligible = () => !active.Cancelled && ReferenceEquals(active.Native, state) &&
                        !state.Offered && LeaseValid(active),
                    Create = (token, coldOnly) =>
                    {
                        // mine records the media from this particular creation. OnClosed then
                        // retires the attempt only when the adopted media closes, not a discarded
                        // one.
                        IDesktopKernelNativeMedia? mine = null;
                        var pending = create(new()
                        {
                            Executable = input.Executable,
                            BypassVpn = input.BypassVpn,
                            Binding = binding,
                            ProfileLevelId = input.ProfileLevelId,
                            HevcTiers = input.HevcTiers,
                            IceServers = iceServers,
                            Signal = token,
                            TakeStandby = coldOnly ? null : input.TakeStandby,
                            Authority = () =>
                            {
                                if (!ReferenceEquals(active.Native, state)) throw Unavailable();
                                var lease = Lease(active);
                                return new(lease.RemainingLeaseMs, lease.ExpiresAt);
                            },
                            OnPeer = value => Peer(active, state, input, value),
                            OnFrame = frame =>
                            {
                                // Frames and codec failures are forwarded only while the native
                                // state is current. A throwing handler retires the attempt.
                                if (NativeCurrent(active, state))
                                    try { input.OnFrame(frame); }
                                    catch { Retire(active, "unavailable"); }
                            },
                            OnCodecFailure = () =>
                            {
                                if (NativeCurrent(active, state))
                                    try { input.OnCodecFailure?.Invoke(); }
                                    catch { Retire(active, "unavailable"); }
                            },
                            OnClosed = () =>
                            {
                                if (state.Media is not null && ReferenceEquals(state.Media, mine))
                                    Retire(active, "unavailable");
                            }
                        });
                        return AwaitMedia(pending);

                        async Task<IDesktopKernelNativeMedia> AwaitMedia(Task<IDesktopKernelNativeMedia> task) =>
                            mine = await task;
                    }
                });
            }
            catch (Exception error) when (error.Message == NativeStartFailed)
            {
                Retire(active, "unavailable");
                throw new DesktopKernelException(NativeStartFailed);
            }
            RequireAttempt(active);
            // The media may have closed, or the state been replaced, during the start wait.
            if (!ReferenceEquals(active.Native, state) || media.Closed)
                throw Unavailable();
            state.Media = media;
            StartRelayRefresh(active, state, media, turn);
            return media;
        }
        catch
        {
            media?.Close();
            Retire(active, "unavailable");
            throw;
        }
    }

    /// <summary>
    /// Handles native peer events. An Offer is decoded as strict UTF-8 and sent once, then the
    /// queued candidates are flushed. Local candidates are validated and then sent or queued. Any
    /// error retires the attempt.
    /// </summary>
    private void Peer(Attempt active, NativePicture state,
        DesktopKernelNativePictureInput input, NativePeerEvent value)
    {
        if (!NativeCurrent(active, state))
            return;
        try
        {
            switch (value.Kind)
            {
                case NativePeerEventKind.Offer:
                    if (state.Offered || state.Media is null)
                        throw Unavailable();
                    var sdp = new UTF8Encoding(false, true).GetString(value.Payload);
                    var offer = active.Negotiation.Offer(sdp, state.Profile);
                    state.Offered = true;
                    channel.Send(offer);
                    try { input.OnOfferSent?.Invoke(); }
                    catch { }
                    // The queue is swapped out before sending, so candidates arriving during the
                    // flush go straight out because Offered is already true.
                    var queued = state.Candidates;
                    state.Candidates = [];
                    state.CandidateBytes = 0;
                    foreach (var candidate in queued)
                        SendNativeCandidate(active, state, candidate);
                    break;
                case NativePeerEventKind.LocalCandidate:
                    var native = new JsonObject
                    {
                        ["candidate"] = new UTF8Encoding(false, true).GetString(value.Payload),
                        ["sdpMid"] = string.IsNullOrEmpty(value.Mid) ? null : value.Mid,
                        ["sdpMLineIndex"] = value.MLine,
                        ["usernameFragment"] = value.UsernameFragment
                    };
                    var trickle = PublicSignalTransport.ValidateBody(new JsonObject
                    {
                        ["kind"] = "ice-candidate",
                        ["candidate"] = native
                    }, "ice-candidate");
                    if (JsJson.Str(trickle["kind"]) != "ice-candidate")
                        throw Unavailable();
                    var candidateValue = (JsonObject)trickle["candidate"]!;
                    if (state.Offered)
                    {
                        SendNativeCandidate(active, state, candidateValue);
                    }
                    else
                    {
                        var bytes = Encoding.UTF8.GetByteCount(JsJson.Stringify(candidateValue));
                        // At most 128 candidates and 512 KiB are held. For example, with 500 KiB
                        // already queued, a 20 KiB candidate exceeds the limit and retires the
                        // attempt.
                        if (state.Candidates.Count >= 128 || bytes > 512 * 1024 - state.CandidateBytes)
                            throw Unavailable();
                        state.CandidateBytes += bytes;
                        state.Candidates.Add(candidateValue);
                    }
                    break;
                case NativePeerEventKind.ConnectionClosed:
                    Retire(active, "unavailable");
                    break;
                default:
                    // Other peer event kinds pass through to the caller unchanged.
                    input.OnPeer(value);
                    break;
            }
        }
        catch { Retire(active, "unavailable"); }
    }

    /// <summary>
    /// Reports whether the lease is currently valid without retiring the attempt.
    /// </summary>
    private bool LeaseValid(Attempt active)
    {
        try { Lease(active); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Unlike LeaseValid, a failed lease check here retires the attempt.
    /// </summary>
    private bool NativeCurrent(Attempt active, NativePicture state)
    {
        try
        {
            Lease(active);
            return ReferenceEquals(active.Native, state);
        }
        catch
        {
            Retire(active, "unavailable");
            return false;
        }
    }

    /// <summary>
    /// Throws unless the state is current and the offer has been sent, so candidates never precede
    /// the offer.
    /// </summary>
    private void SendNativeCandidate(Attempt active, NativePicture state, JsonObject candidate)
    {
        if (!NativeCurrent(active, state) || !state.Offered)
            throw Unavailable();
        channel.Send(active.Negotiation.Candidate(candidate));
    }

    /// <summary>
    /// For callers handling media themselves. It is refused once native media exists, and a send
    /// failure retires the attempt.
    /// </summary>
    public void Offer(object owner, string handle, string sdp, KernelOfferProfile profile)
    {
        var active = Owned(owner, handle);
        if (!active.Prepared || active.Native is not null)
            throw Unavailable();
        try { channel.Send(active.Negotiation.Offer(sdp, profile)); }
        catch { Retire(active, "unavailable"); throw Unavailable(); }
    }

    private async Task AnswerNative(
        Attempt active, NativePicture state, IDesktopKernelNativeMedia media, string sdp)
    {
        try
        {
            await media.AnswerAsync(sdp);
            if (NativeCurrent(active, state))
                Emit(active, new DesktopKernelEvent("answer", active.Handle) { Sdp = sdp });
        }
        catch { Retire(active, "unavailable"); }
    }

    private async Task CandidateNative(
        Attempt active, NativePicture state, IDesktopKernelNativeMedia media,
        JsonObject candidate)
    {
        try
        {
            // A numeric sdpMLineIndex is truncated to int. Any other value passes null.
            await media.CandidateAsync(
                JsJson.Str(candidate["candidate"]),
                JsJson.Str(candidate["sdpMid"]),
                JsJson.Num(candidate["sdpMLineIndex"]) is { } value ? (int)value : null,
                JsJson.Str(candidate["usernameFragment"]));
        }
        catch { Retire(active, "unavailable"); }
    }

    /// <summary>
    /// Forwards a caller-produced candidate for non-native attempts. A send failure retires the
    /// attempt.
    /// </summary>
    public void Candidate(object owner, string handle, JsonObject candidate)
    {
        var active = Owned(owner, handle);
        if (active.Native is not null)
            throw Unavailable();
        try { channel.Send(active.Negotiation.Candidate(candidate)); }
        catch { Retire(active, "unavailable"); throw Unavailable(); }
    }

    /// <summary>
    /// A null handle cancels every attempt of the owner. failed sends the kernel reason
    /// "media-failed" instead of "user".
    /// </summary>
    public void Cancel(object owner, string? handle = null, bool failed = false)
    {
        foreach (var attempt in attempts.Values.ToArray())
        {
            if (ReferenceEquals(attempt.Owner, owner) &&
                (handle is null || attempt.Handle == handle))
            {
                Retire(attempt, "cancelled",
                    kernelCancelReason: failed ? "media-failed" : null);
            }
        }
    }

    /// <summary>
    /// Only a still-valid attempt emits events. A stale one throws instead of reaching the owner.
    /// </summary>
    private void Emit(Attempt active, DesktopKernelEvent value)
    {
        RequireAttempt(active);
        options.OnEvent(active.Owner, value);
    }

    /// <summary>
    /// Marking the attempt Cancelled first makes nested Retire calls from the callbacks below
    /// return at once. The kernel cancel reason is the explicit one, else "user" for "cancelled",
    /// else "media-failed".
    /// </summary>
    private void Retire(
        Attempt active,
        string reason,
        bool send = true,
        Exception? failure = null,
        string? continuedOn = null,
        string? eventReason = null,
        string? kernelCancelReason = null)
    {
        if (active.Cancelled)
            return;
        active.Cancelled = true;
        if (attempts.TryGetValue(active.Lane, out var current) &&
            ReferenceEquals(current, active))
        {
            attempts.Remove(active.Lane);
        }
        try { active.Abort.Cancel(); }
        catch (ObjectDisposedException) { }
        active.Native?.RelayRefresh?.Cancel();
        active.Native?.Media?.Close();
        if (active.Native is not null)
        {
            active.Native.Candidates = [];
            active.Native.CandidateBytes = 0;
        }
        JsonObject? cancel = null;
        try
        {
            cancel = active.Negotiation.Cancel(kernelCancelReason ??
                (reason == "cancelled" ? "user" : "media-failed"));
        }
        catch { active.Negotiation.Retire(); }
        // Faults with the given error, or "desktop-kernel-" plus the reason. It has no effect on
        // an already prepared attempt.
        active.Completion.TrySetException(
            failure ?? new DesktopKernelException("desktop-kernel-" + reason));
        if (send && cancel is not null)
        {
            try { channel.Send(cancel); }
            catch { }
        }
        // Takeover closures report the raw reason and where the session continued. Other closures
        // report eventReason when given, else reason.
        var terminal = (reason is "taken-over" or "remote-taken-over")
            ? new DesktopKernelEvent("closed", active.Handle)
            {
                Reason = reason,
                ContinuedOn = continuedOn
            }
            : new DesktopKernelEvent("closed", active.Handle)
            {
                Reason = eventReason ?? reason
            };
        try { options.OnEvent(active.Owner, terminal); }
        catch { }
    }

    /// <summary>
    /// disposed is set first, so the Retire callbacks and channel checks see the controller as
    /// gone. Attempts retire without cancel messages, then the poll, pending rewarm, channel and
    /// access scope are stopped.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var attempt in attempts.Values.ToArray())
            Retire(attempt, "owner-changed", false);
        cancelPoll?.Invoke();
        cancelPoll = null;
        var rewarm = rewarmCancel;
        rewarmCancel = null;
        rewarm?.Invoke();
        channel.Stop("owner-changed");
        RetireAccess(accessScope);
    }
}

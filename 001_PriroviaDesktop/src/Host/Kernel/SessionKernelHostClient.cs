/*
 * Runs the host side of a session-kernel connection. Create checks the server origin and host
 * identity, picks a grant source and derives the channel URL. Start, NetworkChanged and
 * ScheduleReconnect drive Connect, which opens a transport authenticated with a device access
 * grant. ScheduleChannelExpiry and RenewChannel keep that channel alive or close it at expiry. A
 * shared epoch counter and reference checks on `socket` and `active` make late async callbacks
 * from a superseded connection or session do nothing. The public queries and decisions all read
 * the single `active` session and recheck it after every await, because it can be replaced
 * meanwhile.
 */
namespace Prirovia.Desktop.Host.Kernel;

using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public sealed partial class SessionKernelHostClient
{
    private readonly Options options;
    private SessionKernelTvDisplay? tvDisplay;
    /// <summary>
    /// Source of device access grants; callers run Clear before GetGrant to force a fresh grant
    /// rather than a reused one.
    /// </summary>
    private readonly IHostDeviceAccess tokens;
    private readonly Func<KernelChannelTransportOptions, IKernelChannelTransport> createTransport;
    private readonly string channelUrl, hostDeviceId;
    /// <summary>
    /// The channel currently in use; Connect replaces it and Stop and NetworkChanged null it, and
    /// RenewChannel compares references to notice it was replaced.
    /// </summary>
    private Channel? socket;
    /// <summary>
    /// Test hook that sets channel expiry and installs an Active session directly; a non-null
    /// sessionGrant is copied into Decision.resolution, so PublishLocalDecisionAsync will then
    /// refuse to publish for it.
    /// </summary>
    internal void TestInstallActive(JsonObject intent, JsonObject? sessionGrant,
        double expiresAtMs, double channelExpires, string? localGrantExpiry = null,
        double renewalSequence = 0, JsonObject? renewal = null, bool ready = true, bool started = true)
    {
        channelExpiresAt = channelExpires;
        active = new Active
        {
            Intent = intent,
            Peer = null,
            KeyAcceptance = [],
            Decision = sessionGrant == null
                ? null : new() { ["resolution"] = new JsonObject { ["sessionGrant"] = sessionGrant.DeepClone() } },
            Ready = ready,
            Started = started,
            ExpiresAtMs = expiresAtMs,
            LocalGrantExpiry = localGrantExpiry,
            RenewalSequence = renewalSequence,
            Renewal = renewal
        };
    }
    internal Task TestAcceptRenewal(JsonObject message) => AcceptRenewal(message);
    internal void TestStartRelayRefresh(JsonObject initial) =>
        StartRelayRefresh(active!, initial);
    internal Func<long, bool, Task>? TestTvParentEnded { get; set; }
    /// <summary>
    /// Builds a minimal Active that carries only the plan, so PlanProfile can be run without a live
    /// session.
    /// </summary>
    internal static KernelMediaProfile TestPlanProfile(JsonObject plan, KernelMediaProfile profile) =>
        PlanProfile(new Active { Intent = [], Peer = null, KeyAcceptance = [], Plan = plan }, profile);
    /// <summary>
    /// The single hosted session; code that awaits compares it by reference afterwards to detect
    /// replacement.
    /// </summary>
    private Active? active;
    /// <summary>
    /// Bumped by Start, Stop and NetworkChanged; Current compares a captured value against it so
    /// work begun under an older cycle is dropped.
    /// </summary>
    private long epoch;
    private bool running;
    /// <summary>
    /// Each holds the callback from KernelLoop.Timeout for a pending timer; invoking it stops that
    /// timer and null means nothing is pending.
    /// </summary>
    private System.Action? reconnect, refresh, tokenRenew;
    private double channelExpiresAt;
    /// <summary>
    /// Pending Reauthenticate: request id, the new grant's expiry and the completion awaited by
    /// RenewChannel; only one exists at a time.
    /// </summary>
    private (string, string, TaskCompletionSource)? tokenReply;
    private long networkGeneration;
    private bool online;
    /// <summary>
    /// Reconnect delay in ms, doubled after each schedule up to 5000 (250, 500, 1000, 2000, 4000,
    /// 5000) and reset to 250 by NetworkChanged.
    /// </summary>
    private double retryMs = 250;
    /// <summary>
    /// How long a new channel may take to answer its Hello with ChannelReady.
    /// </summary>
    private const double OpenTimeoutMs = 12_000;
    private System.Action? stopNetworkObservation;
    private Task networkCleanup = Task.CompletedTask, mediaCleanup = Task.CompletedTask;
    private string? boundAccountId;
    private readonly Dictionary<string, double> seenRequests = new(StringComparer.Ordinal);
    private int turnPrefetchFailures;
    private double turnPrefetchSuppressedUntil;
    /// <summary>
    /// Milliseconds since the Unix epoch, or options.Now when one is supplied.
    /// </summary>
    private double Now() =>
        (options.Now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())).Invoke();
    private JsonArray? lastNatProbeUrls;
    private Prirovia.Desktop.Session.SessionQualityUploader? qualityUploader;
    private HttpClient? hostServiceHttp;
    private SessionKernelHostClient(Options options, IHostDeviceAccess tokens, string channelUrl)
    {
        this.options = options;
        this.tokens = tokens;
        this.channelUrl = channelUrl;
        hostDeviceId = JsJson.Str(options.Identity["deviceId"]);
        // A supplied CreateTransport replaces the default HostKernelSocket factory.
        createTransport = options.CreateTransport ?? HostKernelSocket.CreateFactory();
    }

    public static SessionKernelHostClient Create(Options options)
    {
        // The origin must parse and have no credentials, query or fragment, and its path must be
        // exactly "/". It must use https, or plain http to a loopback host only when
        // AllowLoopbackTestTransport is set.
        var origin = JsUrl.Parse(options.BaseUrl);
        if (origin is null ||
            origin.Username != "" || origin.Password != "" || origin.Search != "" || origin.Hash != "" ||
            origin.Pathname != "/" ||
            (origin.Protocol != "https:" && !(options.AllowLoopbackTestTransport &&
                origin.Protocol == "http:" &&
                (origin.Hostname is "127.0.0.1" or "localhost" or "[::1]"))))
        {
            throw new InvalidOperationException("session-kernel-host-secure-origin-required");
        }
        // The identity must carry exactly one role, "host".
        if (options.Identity["roles"] is not JsonArray roles || roles.Count != 1 ||
            JsJson.Str(roles[0]) != "host")
        {
            throw new InvalidOperationException("session-kernel-host-identity-required");
        }
        if (options.HostService == null && options.RequestTurnCredential == null)
        {
            throw new InvalidOperationException("session-kernel-host-turn-provider-required");
        }
        // The port is kept only when the origin names one explicitly; https maps to wss and http
        // to ws, and the fixed channel path is appended.
        var port = origin.Port == "" ? "" : ":" + origin.Port;
        var scheme = origin.Protocol == "https:" ? "wss://" : "ws://";
        var channelUrl = scheme + origin.Hostname + port + "/api/session-kernel/v1/channel";
        // A service delegation gets a HostServiceAccessClient rooted at this device's id and
        // public key; otherwise grants come from a public device access token manager. Either is
        // skipped when options.Access is given.
        if (options.HostService is ServiceDelegation delegation)
        {
            var hostAccess = options.Access ?? new HostServiceAccessClient(new HostServiceAccessClient.Options
            {
                BaseUrl = options.BaseUrl,
                Certificate = delegation.Certificate,
                TrustedHost = new HostServiceDelegation.HostRoot(
                    delegation.AccountId, JsJson.Str(options.Identity["deviceId"]),
                    JsJson.Str(options.Identity["publicKeySpkiBase64"])),
                SignChallenge = delegation.SignChallenge, Fetch = options.Fetch,
                AllowLoopbackTestTransport = options.AllowLoopbackTestTransport
            });
            return new SessionKernelHostClient(options, hostAccess, channelUrl);
        }
        var access = options.Access ?? new TokenAccess(new PublicDeviceAccessTokenManager(
            new PublicDeviceAccessClient(options.BaseUrl, JsJson.Str(options.Identity["deviceId"]),
                options.SignSerializedPayload, options.Fetch == null
                    ? AccountFetch.CreateClient() : new HttpClient(options.Fetch, false) { Timeout = Timeout.InfiniteTimeSpan }),
            null, 60000));
        return new SessionKernelHostClient(options, access, channelUrl);
    }

    private void Diagnostic(string stage, string? code = null) =>
        SessionKernelDiagnostics.Emit(options.OnDiagnostic, stage, code);

    public async Task Start()
    {
        // A second Start while running returns at once without connecting again.
        if (running) return;
        running = true;
        var startEpoch = ++epoch;
        // Network observation begins before the first connect, so a change during that connect
        // already triggers NetworkChanged.
        stopNetworkObservation =
            (options.ObserveNetwork ?? (changed => KernelNetworkWatch.Watch(changed)))
            (() => KernelLoop.Forget(NetworkChanged()));
        try
        {
            await Connect(startEpoch);
        }
        catch
        {
            // Only a still-current start rolls back and rethrows. If Stop or NetworkChanged
            // advanced the epoch meanwhile, the failure is swallowed and Start returns normally.
            if (Current(startEpoch))
            {
                running = false;
                Terminate(socket);
                stopNetworkObservation?.Invoke();
                stopNetworkObservation = null;
                throw;
            }
        }
    }

    public async Task Stop()
    {
        // Clearing running and advancing the epoch first makes every in-flight callback fail its
        // Current check.
        running = false;
        online = false;
        epoch++;
        stopNetworkObservation?.Invoke();
        stopNetworkObservation = null;
        reconnect?.Invoke();
        refresh?.Invoke();
        tokenRenew?.Invoke();
        tokenRenew = null;
        // Fails any pending reauthentication so RenewChannel stops waiting for it.
        if (tokenReply is not null) tokenReply.Value.Item3.TrySetException(
            new InvalidOperationException("session-kernel-refresh-stopped"));
        tokenReply = null;
        reconnect = refresh = null;
        var channel = socket;
        socket = null;
        Terminate(channel);
        // Clearing the grants and the bound account lets a later Start bind to a different
        // account.
        tokens.Clear();
        boundAccountId = null;
        // Ends the session without notifying, and waits for earlier network cleanup, ignoring
        // failures from either.
        await Task.WhenAll(EndSafe(false, "user", "app"), Swallow(networkCleanup));
    }

    private static async Task Swallow(Task task) { try { await task; } catch { } }
    /// <summary>
    /// Awaits in order, so chaining onto networkCleanup builds one task that covers every earlier
    /// cleanup.
    /// </summary>
    private static async Task SwallowBoth(Task first, Task second) { await Swallow(first); await Swallow(second); }

    private async Task EndSafe(bool notify, string reason = "user", string? quality = null) =>
        await End(notify, reason, quality);

    public async Task RevokeController(string deviceId)
    {
        // Ends the session only when the revoked device is its controller.
        if (active != null && active.ControllerDeviceId == deviceId) await End(true, "revoked");
    }

    /// <summary>
    /// Returns false when there is no session or its input boundary is unchanged. Otherwise returns
    /// true after recovering the desktop or ending the session.
    /// </summary>
    public async Task<bool> DesktopChanged()
    {
        var current = active;
        if (current == null || DesktopInputCurrent(current)) return false;
        if (current.DesktopTransition?.CanRecover() != true)
        {
            await End(true, "desktop-changed");
            return true;
        }
        var recover = "ok";
        try { await current.DesktopTransition.Recover(); }
        catch { recover = "failed"; }
        // After a failed recovery the session is ended only if it was not replaced during Recover.
        if (recover == "failed" && ReferenceEquals(active, current))
            await End(true, "desktop-changed");
        return true;
    }

    /// <summary>
    /// Captures the session active now; the returned callback acts only if that same session is
    /// still active when it runs.
    /// </summary>
    public Func<Task<bool>> CaptureDesktopTransition()
    {
        var observed = active;
        return async () =>
        {
            var current = observed != null && ReferenceEquals(active, observed);
            if (current) current = await DesktopChanged();
            return current;
        };
    }

    public async Task NetworkChanged()
    {
        if (!running || !options.IsCurrent()) return;
        // The new epoch invalidates any Connect, reconnect or renewal still running for the old
        // network.
        var changeEpoch = ++epoch;
        Diagnostic("kernel-network-changed");
        online = false;
        retryMs = 250;
        reconnect?.Invoke(); reconnect = null;
        refresh?.Invoke(); refresh = null;
        tokenRenew?.Invoke(); tokenRenew = null;
        // Fails a pending reauthentication so its RenewChannel call stops waiting.
        tokenReply?.Item3.TrySetException(
            new InvalidOperationException("session-kernel-refresh-network-changed"));
        tokenReply = null;
        var channel = socket;
        // End is started while socket still refers to the old channel, before it is cleared and
        // terminated.
        var cleanup = End(true, "network-changed");
        socket = null;
        Terminate(channel);
        // Chains this cleanup after earlier ones so Stop and later changes wait for all of them.
        networkCleanup = SwallowBoth(networkCleanup, cleanup);
        var cleanupComplete = networkCleanup;
        options.OnState?.Invoke("offline");
        await cleanupComplete;
        // Reconnects only if no newer Start, Stop or change arrived while cleanup ran.
        if (Current(changeEpoch)) ScheduleReconnect(changeEpoch);
    }

    public (bool Online, bool Authorized) Status() => (online, active?.Ready == true);
    public string? BoundAccountId => boundAccountId;
    /// <summary>
    /// Reports a session only once it is Ready.
    /// </summary>
    public (string SessionId, long Generation, string ControllerDeviceId)? CurrentSession() =>
        active is { Ready: true } current
            ? (current.Binding.SessionId, current.Binding.Generation, current.ControllerDeviceId)
            : null;
    public bool InputAuthorityActive(string sessionId, long generation) =>
        AuthorityActive(sessionId, generation, "input.control");
    public bool ViewAuthorityActive(string sessionId, long generation) =>
        AuthorityActive(sessionId, generation, "visual.view");
    /// <summary>
    /// Authority requires a matching session id and generation, a ready and started session, the
    /// capability in the grant, an unexpired session, and a current host. Input also needs the
    /// desktop input boundary unchanged. A null from AuthorizeSameAccountRequest counts as allowed;
    /// only false denies.
    /// </summary>
    private bool AuthorityActive(string sessionId, long generation, string capability) =>
        active is { } current &&
        current.Binding.SessionId == sessionId &&
        current.Binding.Generation == generation &&
        current.Ready && current.Started &&
        Includes(current.Grant?["capabilities"], capability) &&
        Now() < current.ExpiresAtMs && options.IsCurrent() &&
        (capability == "visual.view" || DesktopInputCurrent(current)) &&
        options.AuthorizeSameAccountRequest(current.Authorization) != false;
    /// <summary>
    /// The input-control test of AuthorityActive, but tied to one specific Active instance and
    /// without the desktop boundary check.
    /// </summary>
    private bool ControlGrantActive(Active current) =>
        ReferenceEquals(active, current) && current.Ready && current.Started &&
        Includes(current.Grant?["capabilities"], "input.control") &&
        Now() < current.ExpiresAtMs && options.IsCurrent() &&
        options.AuthorizeSameAccountRequest(current.Authorization) != false;
    private static bool Includes(JsonNode? array, string value) =>
        array is JsonArray values &&
        values.Any(item => JsJson.Str(item) == value);
    private bool DesktopInputCurrent(Active current)
    {
        // A desktop transition, when present, decides alone; otherwise the stored boundary must
        // equal the current one, and a throwing provider counts as not current.
        if (current.DesktopTransition != null) return current.DesktopTransition.Current();
        try { return current.InputBoundary == options.InputBoundary?.Invoke(); }
        catch { return false; }
    }
    public async Task<bool> DecidePendingPermission(string requestId, string kind)
    {
        var current = active;
        // Rechecked after each await, since the session, its permission token, connectivity or
        // expiry can change while waiting.
        bool IsRequestStillCurrent() =>
            current != null && ReferenceEquals(active, current) &&
            current.Binding.RequestId == requestId &&
            !current.Permission.IsCancellationRequested &&
            online && options.IsCurrent() && Now() < current.ExpiresAtMs;
        if (!IsRequestStillCurrent())
            return false;
        await options.RefreshSameAccountAuthority();
        if (!IsRequestStillCurrent())
            return false;
        var same = options.AuthorizeSameAccountRequest(current!.Authorization);
        // An explicit false from the same-account check turns any requested kind into "reject".
        var result = await options.Store.Decide(
            requestId, same == false ? "reject" : kind);
        return IsRequestStillCurrent() && await PublishLocalDecisionAsync(result);
    }
    public async Task<bool> DisconnectLocal(string sessionId, long generation)
    {
        if (active?.Binding.SessionId != sessionId || active.Binding.Generation != generation) return false;
        await End(true, "user");
        return true;
    }
    private void NotifySession(Active current, string state)
    {
        try
        {
            options.OnSession?.Invoke(new HostedKernelSession(
                current.Binding.SessionId, current.Binding.Generation,
                JsJson.Str(current.ControllerIdentity["displayName"]) ?? "",
                Includes(current.Grant?["capabilities"], "input.control")), state);
        }
        catch { }
    }
    /// <summary>
    /// Blocks the calling thread until the asynchronous publish finishes.
    /// </summary>
    public bool PublishLocalDecision(JsonObject result) =>
        PublishLocalDecisionAsync(result).GetAwaiter().GetResult();
    public async Task<bool> PublishLocalDecisionAsync(JsonObject result)   {
        var current = active;
        // Refuses when a decision already exists or one is being signed, when the request id
        // differs, or when offline, no longer current or expired.
        if (current == null || current.Decision != null || current.SigningDecision ||
            current.Binding.RequestId != JsJson.Str((result["decision"] as JsonObject)?["requestId"]) ||
            !online || !options.IsCurrent() || Now() >= current.ExpiresAtMs)  return false;
        // Builds a "decided" resolution whose updatedAt is the decision's decidedAt, validated
        // against the session's authorization.
        var resolution = AccountHostAuthorization.ValidateResolution(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["requestId"] = ((JsonObject)result["decision"]!)["requestId"]!.DeepClone(),
            ["state"] = "decided",
            ["decision"] = ((JsonObject)result["decision"]!).DeepClone(),
            ["sessionGrant"] = result["sessionGrant"]?.DeepClone(),
            ["updatedAt"] = ((JsonObject)result["decision"]!)["decidedAt"]!.DeepClone()
        }, current.Authorization);
        var grant = resolution["sessionGrant"] as JsonObject;
        // A grant must be unrevoked, unexpired, issued no earlier than requestedAt, and limited to
        // requested capabilities, and the account check must not be false; otherwise this throws.
        // For example, a request for ["visual.view"] with a grant for
        // ["visual.view","input.control"] fails.
        if (grant != null && !(grant["revokedAt"] == null &&
            !(JsDate.Parse(JsJson.Str(grant["expiresAt"])) <= Now()) &&
            !(JsDate.Parse(JsJson.Str(grant["issuedAt"])) <
              JsDate.Parse(JsJson.Str(current.Authorization["requestedAt"]))) &&
            !(((JsonArray)grant["capabilities"]!).Any(capability =>
                !Includes(current.Authorization["requestedCapabilities"],
                    JsJson.Str(capability)       )))  &&
            options.AuthorizeSameAccountRequest(current.Authorization)   != false))
            throw new InvalidOperationException(
                "session-kernel-host-local-decision-invalid");
        // Set before the signing await so a second call is refused while this one is still
        // signing.
        current.SigningDecision = true;
        var decision = await SignAsync(Bound(current.Intent, "HostDecision",
            new JsonObject
            {
                ["resolution"] = resolution,
                ["envelope"] = grant != null ? current.KeyAcceptance.DeepClone() : null
            }));
        // Signing awaited, so the session and its state are checked again before sending.
        if (!ReferenceEquals(active, current) || current.Permission.IsCancellationRequested ||
            !online || !options.IsCurrent() || Now() >= current.ExpiresAtMs)
            return false;
        Send(decision);
        Diagnostic("kernel-decision-sent");
        current.Decision = decision;
        return true;
    }
    private bool Current(long candidate) => running && epoch == candidate && options.IsCurrent();
    /// <summary>
    /// Cancels the abort token, then closes the transport, guarding each step so one failure does
    /// not skip the other; already closed channels are left alone.
    /// </summary>
    private void Terminate(Channel? channel)
    {
        if (channel is null || channel.Closed) return;
        try { channel.Abort.Cancel(); } catch { }
        try { channel.Transport?.Close(); } catch { }
    }
    private bool SocketOpen(Channel? channel) =>
        channel is { Open: true, Closed: false };
    private async Task Connect(long connectEpoch)
    {
        Diagnostic("kernel-token-started");
        PublicDeviceAccessGrant grant;
        try
        {
            // Waits at most TokenTimeoutMs for a grant, and reports failures before rethrowing.
            grant = await tokens.GetGrant().WaitAsync(
                TimeSpan.FromMilliseconds(options.TokenTimeoutMs));
        }
        catch { Diagnostic("kernel-token-failed", "kernel-token-failed"); throw; }
        // A superseded connect returns quietly instead of opening a channel.
        if (!Current(connectEpoch)) return;
        Diagnostic("kernel-token-ready");
        // The grant must name this device, and once an account is bound every later grant must
        // name that same account until Stop clears it.
        if (grant.DeviceId != hostDeviceId ||
            (boundAccountId != null && boundAccountId != grant.AccountId))
            throw new InvalidOperationException("session-kernel-host-account-rebound");
        boundAccountId = grant.AccountId;
        Diagnostic("kernel-channel-started");
        var channel = new Channel();
        socket = channel;
        networkGeneration++;
        var session = new ChannelSession
        {
            Host = this, connectEpoch = connectEpoch, channel = channel, grant = grant,
            ready = KernelLoop.Deferred<bool>()
        };
        // The open timeout is armed before the transport exists, so a transport that never opens
        // is still caught.
        session.ArmOpenTimeout();
        try
        {
            channel.Transport = createTransport(new KernelChannelTransportOptions
            {
                Url = channelUrl, AccessToken = grant.AccessToken, Signal = channel.Abort.Token,
                Features = ["session-plan-v2", "session-plan-v3", "session-tunables-v1", "cancel-code-v1"],
                OnOpen = session.OnOpen,
                OnMessage = session.OnMessage,
                OnClose = session.OnChannelClosed,
                OnRouted = session.CheckOpenTimeout,
                OnRejected = session.SetUpgradeRejection,
                OnError = session.OnChannelFailed
            });
        }
        catch
        {
            session.openTimeout?.Invoke(); Diagnostic("kernel-channel-failed", "kernel-channel-failed");
            session.OnChannelClosed(); throw new InvalidOperationException("session-kernel-host-channel-failed");
        }
        // Completes when the channel session signals ready.
        await session.ready.Task;
    }
    /// <summary>
    /// Closes the channel at its expiry and, when renewable, renews 120 s earlier. For example,
    /// 600000 ms left gives renewal at 480000 ms and close at 600000 ms; with under 120000 ms left,
    /// renewal fires after 1 ms.
    /// </summary>
    private void ScheduleChannelExpiry(Channel channel, long connectEpoch, string expiresAt, bool renewable)
    {
        channelExpiresAt = JsDate.Parse(expiresAt);
        refresh?.Invoke(); tokenRenew?.Invoke(); tokenRenew = null;
        refresh = KernelLoop.Timeout(() =>
        {
            Terminate(channel);
        }, Math.Max(1, channelExpiresAt - Now()));
        if (renewable)
            tokenRenew = KernelLoop.Timeout(() =>
                KernelLoop.Forget(RenewChannel(channel, connectEpoch)),
                Math.Max(1, channelExpiresAt - Now() - 120000));
    }
    private async Task RenewChannel(Channel channel, long connectEpoch)
    {
        tokenRenew = null;
        try
        {
            if (!Current(connectEpoch) || !ReferenceEquals(socket, channel) ||
                Now() >= channelExpiresAt) return;
            // Clears cached grants so GetGrant fetches a new one.
            tokens.Clear(); var next = await tokens.GetGrant();
            if (!Current(connectEpoch) || !ReferenceEquals(socket, channel)) return;
            // The new grant must be for the same device and account and must outlast the current
            // channel expiry.
            if (next.DeviceId != hostDeviceId ||
                next.AccountId != boundAccountId ||
                JsDate.Parse(next.ExpiresAt) <= channelExpiresAt)
                throw new InvalidOperationException(
                    "session-kernel-refresh-subject-invalid");
            var requestId = "refresh_" +
                Guid.NewGuid().ToString("D");
            var reply = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Fails the wait after 10 s, clearing tokenReply only if it still belongs to this
            // request.
            var timeout = KernelLoop.Timeout(() =>
            {
                if (tokenReply?.Item1 == requestId)
                    tokenReply = null;
                reply.TrySetException(new TimeoutException(
                    "session-kernel-refresh-timeout"));
            }, 10000);
            // Recorded before sending so a reply can be matched to this request id.
            tokenReply = (requestId, next.ExpiresAt, reply);
            try
            {
                channel.Transport!.Send(JsJson.Stringify(new JsonObject
                {
                    ["version"] = 1,
                    ["type"] = "Reauthenticate",
                    ["requestId"] = requestId,
                    ["generation"] = 0,
                    ["accessToken"] = next.AccessToken
                }));
                // Finishes when the completion in tokenReply is set, the timer fires, or Stop or
                // NetworkChanged fail it.
                await reply.Task;
                return;
            }
            finally { timeout(); }
        }
        catch
        {
            // Any failure retries after 5 s while the same channel is current and more than 10 s
            // of it remain.
            if (Current(connectEpoch) && ReferenceEquals(socket, channel) &&
                Now() + 10000 < channelExpiresAt)
                tokenRenew = KernelLoop.Timeout(() =>
                    KernelLoop.Forget(RenewChannel(channel, connectEpoch)),
                    5000);
        }
    }
    private void ScheduleReconnect(long connectEpoch)
    {
        // At most one reconnect is pending; further calls keep the existing timer and its delay.
        if (reconnect is not null) return;
        reconnect = KernelLoop.Timeout(() =>
        {
            reconnect = null;
            if (!Current(connectEpoch)) return;
            tokens.Clear();
            // A fresh grant is fetched for each attempt, and a failed attempt schedules the next
            // with the doubled delay.
            Then(Connect(connectEpoch), task =>
            {
                if (task.IsFaulted && Current(connectEpoch)) ScheduleReconnect(connectEpoch);
            });
        }, retryMs);
        retryMs = Math.Min(5000, retryMs * 2);
    }
    /// <summary>
    /// Matches "lease_" followed by 16 to 96 letters, digits or hyphens, and nothing else.
    /// </summary>
    [GeneratedRegex("^lease_[A-Za-z0-9-]{16,96}\\z")]
    private static partial Regex LeaseEpoch();
    /// <summary>
    /// Matches any line that begins with an audio or video media line, "m=audio" or "m=video".
    /// </summary>
    [GeneratedRegex("^m=(?:audio|video)\\b", RegexOptions.Multiline)]
    private static partial Regex MediaLine();
}

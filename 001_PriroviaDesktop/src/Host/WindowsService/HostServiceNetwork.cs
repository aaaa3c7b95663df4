/*
 * Builds the host-service session client from a verified delegation certificate and keeps its
 * session permissions in memory. Create checks the certificate against the device's public
 * identity at the current time. It derives one Current check that fails once the owner says so or
 * the certificate expires, and passes that check and a ServiceSessionAuthorization into
 * SessionKernelHostClient. The authorization store holds one pending request and one grant: Submit
 * stores a request, Decide turns it into a decision and an optional grant, Renew extends that
 * grant, and a closed session clears both.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.WindowsService;

/// <summary>Complete construction contract for service-owned signal and transport services.</summary>
public sealed class HostServiceNetworkOptions
{
    public required string BaseUrl { get; init; }
    public required JsonNode Identity { get; init; }
    public required JsonNode Certificate { get; init; }
    public required Func<string, CancellationToken, Task<string>> SignAccess { get; init; }
    public required Func<string, Task<string>> SignSession { get; init; }
    /// <summary>
    /// Combined with the certificate expiry into the single Current check used by the client and
    /// the authorization store.
    /// </summary>
    public required Func<bool> IsCurrent { get; init; }
    public required ISessionKernelNativeMedia Media { get; init; }
    public required Func<SessionKernelInputOperation, Func<bool>, Task<bool>> ApplyInput { get; init; }
    public Func<object?>? InputBoundary { get; init; }
    public Func<Task>? PrepareInputBoundary { get; init; }
    public Func<Func<double, Task>, Func<bool>, Task>? ReplaceDesktop { get; init; }
    public Func<string, Func<bool>, Task<JsonObject>>? InputContext { get; init; }
    public Action<string>? OnState { get; init; }
    public Action<string, string>? OnDiagnostic { get; init; }
    public Func<Action, Action>? ObserveNetwork { get; init; }
    public Action<HostedKernelSession, string>? OnSession { get; init; }
    public bool AllowLoopbackTestTransport { get; init; }
    public Func<KernelChannelTransportOptions, IKernelChannelTransport>? CreateTransport { get; init; }
    public HttpMessageHandler? Fetch { get; init; }
    public Func<double>? Now { get; init; }
}

/// <summary>Builds the only authority surface that may accompany a Windows service install.</summary>
public static class HostServiceNetwork
{
    /// <summary>
    /// Create runs before the task is built, so its validation errors are thrown by this call
    /// rather than returned in a faulted task.
    /// </summary>
    public static Task<IHostServiceNetworkClient> CreateClient(HostServiceNetworkOptions options)
    {
        return Task.FromResult<IHostServiceNetworkClient>(
            new ClientAdapter(Create(options)));
    }
    /// <summary>Connect the same native host-service authority that a network enrollment installed.</summary>
    public static SessionKernelHostClient Create(HostServiceNetworkOptions options)
    {
        // One clock serves certificate verification, the expiry check and the authorization store,
        // so all three agree on the time.
        var now = options.Now ?? ServerClock.NowMs;
        var identity = AccountDeviceContract.ValidateDeviceIdentityPublic(options.Identity)!;
        // The account id is read from the unverified payload; verification below then checks the
        // certificate against a root made from that account, this device id and its public key.
        var accountId = JsJson.Str((options.Certificate as JsonObject)?["payload"]?["accountId"])
            ?? throw new HostServiceDelegationException("host-service-delegation-invalid");
        var hostId = JsJson.Str(identity["deviceId"])!;
        var certificate = HostServiceDelegation.VerifyCertificate(
            options.Certificate,
            new HostServiceDelegation.HostRoot(
                accountId,
                hostId,
                JsJson.Str(identity["publicKeySpkiBase64"])!),
            now());
        var expiresAt = JsDate.Parse(JsJson.Str(certificate["payload"]!["expiresAt"])!);
        // Every authority decision goes through Current, so the client stops being authorised once
        // the owner reports it is no longer current or the certificate's expiresAt passes.
        bool Current() => options.IsCurrent() && now() < expiresAt;
        var authority = new ServiceSessionAuthorization(accountId, hostId, Current, now);
        return SessionKernelHostClient.Create(new SessionKernelHostClient.Options
        {
            BaseUrl = options.BaseUrl,
            Identity = identity,
            IsCurrent = Current,
            Store = authority,
            RenewLocalGrant = authority.Renew,
            HostService = new SessionKernelHostClient.ServiceDelegation
            {
                AccountId = accountId,
                Certificate = certificate,
                SignChallenge = options.SignAccess,
                SignSession = options.SignSession
            },
            SignSerializedPayload = _ => throw new InvalidOperationException("host-service-sync-signing-forbidden"),
            RefreshSameAccountAuthority = () => Current()
                ? Task.CompletedTask
                : Task.FromException(new InvalidOperationException("host-service-enrollment-retired")),
            AuthorizeSameAccountRequest = request => authority.Accepts(request),
            OnSession = (session, state) =>
            {
                // A closed session drops any pending request and grant before the caller's
                // callback sees the state.
                if (state == "closed") authority.Clear();
                options.OnSession?.Invoke(session, state);
            },
            Media = options.Media,
            ApplyInput = options.ApplyInput,
            InputBoundary = options.InputBoundary,
            PrepareInputBoundary = options.PrepareInputBoundary,
            ReplaceDesktop = options.ReplaceDesktop,
            InputContext = options.InputContext,
            OnState = options.OnState,
            OnDiagnostic = options.OnDiagnostic,
            ObserveNetwork = options.ObserveNetwork,
            AllowLoopbackTestTransport = options.AllowLoopbackTestTransport,
            ServiceProtocol = new HostServiceProtocol(),
            CreateTransport = options.CreateTransport,
            Fetch = options.Fetch,
            Now = now
        });
    }

    /// <summary>
    /// Nests the native client.
    /// </summary>
    private sealed class ClientAdapter : IHostServiceNetworkClient
    {
        private readonly SessionKernelHostClient client;

        public ClientAdapter(SessionKernelHostClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Every member forwards to the wrapped client unchanged.
        /// </summary>
        public Task Start() => client.Start();

        public Task Stop() => client.Stop();

        public (string SessionId, long Generation, string ControllerDeviceId)? CurrentSession() =>
            client.CurrentSession();

        public Task<bool> DesktopChanged() => client.DesktopChanged();
    }
}

/// <summary>
/// In-memory service-session permission store.
/// </summary>
public sealed class ServiceSessionAuthorization : ISessionKernelAuthorizationStore
{
    /// <summary>
    /// Holds at most one pending request and one grant in memory; Submit, Decide and Clear replace
    /// or drop them.
    /// </summary>
    private string accountId, hostId;
    private Func<bool> current;
    private readonly Func<double> now;
    private JsonObject? pending;
    private JsonObject? grant;

    public ServiceSessionAuthorization(string accountId, string deviceId, Func<bool> current, Func<double>? clock = null)
    {
        this.accountId = accountId; this.hostId = deviceId; this.current = current; now = clock ?? ServerClock.NowMs;
    }
    /// <summary>
    /// A request is accepted only while current, for this account and host, and from a controller
    /// whose device id differs from the host's own.
    /// </summary>
    public bool Accepts(JsonObject request) =>
        current()
        && JsJson.Str(request["account"]?["accountId"]) == accountId
        && JsJson.Str(request["hostDeviceId"]) == hostId
        && JsJson.Str(request["controllerIdentity"]?["deviceId"]) != hostId;

    /// <summary>
    /// Reports only the current grant, as a copy; pending requests, relationships and decisions are
    /// always listed empty.
    /// </summary>
    public JsonObject Status()
    {
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["pendingRequests"] = new JsonArray(),
            ["relationships"] = new JsonArray(),
            ["activeGrants"] = grant is null ? new JsonArray() : new JsonArray(grant.DeepClone()),
            ["recentDecisions"] = new JsonArray()
        };
    }

    /// <summary>
    /// A new valid request replaces any pending one and withdraws the existing grant, so only the
    /// latest request can be decided.
    /// </summary>
    public void Submit(JsonObject request)
    {
        var validated = AccountHostAuthorization.ValidateRequest(request, now());
        if (!Accepts(validated)) throw new InvalidOperationException("host-service-session-subject-invalid");
        pending = validated;
        grant = null;
    }

    /// <summary>
    /// No relationship is ever found, so every controller request needs a fresh decision.
    /// </summary>
    public JsonObject? FindEffectiveRelationship(string accountId, string controllerDeviceId, string fingerprint) => null;

    /// <summary>
    /// Decide succeeds only for the pending request with the same id, still accepted at decision
    /// time, and one of the three known kinds; the pending request is consumed even if later
    /// validation throws.
    /// </summary>
    public Task<JsonObject> Decide(string requestId, string kind)
    {
        var request = pending;
        if (request is null || JsJson.Str(request["requestId"]) != requestId || !Accepts(request)
            || (kind is not ("always-allow" or "allow-once" or "reject")))
            throw new InvalidOperationException("host-service-session-permission-unavailable");
        pending = null;
        var normalisedRequest = (JsonObject)request.DeepClone();
        // Only visual.view and input.control survive from the requested capabilities; any others
        // are dropped before planning.
        normalisedRequest["requestedCapabilities"] = new JsonArray(((JsonArray)request["requestedCapabilities"]!)
            .Where(capability => JsJson.Str(capability) is "visual.view" or "input.control")
            .Select(capability => capability!.DeepClone())
            .ToArray());
        // 18 random bytes encode to a 24-character base64 id.
        string Id() => NodeBase64.EncodeUrl(RandomNumberGenerator.GetBytes(18));
        // always-allow is planned as allow-once, so it yields the same decision and grant
        // lifetime; reject stays reject.
        var decision = AccountHostAuthorizationHostProtocol.PlanDecision(normalisedRequest, kind == "reject" ? "reject" : "allow-once", now());
        var controller = (JsonObject)request["controllerIdentity"]!;
        var capabilities = new JsonArray(decision.GrantedCapabilities
            .Select(capability => JsonValue.Create(capability)).ToArray());
        var decisionDocument = AccountHostAuthorization.ValidateDecision(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["decisionId"] = "authdecision_" + Id(),
            ["requestId"] = requestId,
            ["kind"] = decision.Kind,
            ["decidedAt"] = decision.DecidedAt,
            ["accountId"] = accountId,
            ["controllerDeviceId"] = controller["deviceId"]!.DeepClone(),
            ["capabilities"] = capabilities.DeepClone()
        });
        // A grant is stored only when the plan sets a grant expiry; otherwise grant stays null.
        grant = decision.GrantExpiresAt is null ? null : AccountHostAuthorization.ValidateSessionGrant(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["grantId"] = "accountgrant_" + Id(),
            ["requestId"] = requestId,
            ["accountId"] = accountId,
            ["hostDeviceId"] = hostId,
            ["controllerDeviceId"] = controller["deviceId"]!.DeepClone(),
            ["controllerDisplayName"] = controller["displayName"]!.DeepClone(),
            ["controllerPlatform"] = controller["platform"]!.DeepClone(),
            ["controllerPublicKeySpkiBase64"] = controller["publicKeySpkiBase64"]!.DeepClone(),
            ["controllerPublicKeyFingerprintSha256"] = controller["publicKeyFingerprintSha256"]!.DeepClone(),
            ["capabilities"] = capabilities.DeepClone(),
            ["confirmation"] = "local-user",
            ["issuedAt"] = decision.DecidedAt,
            ["expiresAt"] = decision.GrantExpiresAt,
            ["revokedAt"] = null
        });
        // The reply carries copies of the grant, so callers cannot change the stored one.
        return Task.FromResult(new JsonObject
        {
            ["status"] = Status(),
            ["decision"] = decisionDocument,
            ["sessionGrant"] = grant?.DeepClone(),
            ["relationship"] = null
        });
    }

    /// <summary>
    /// Renewal applies only to the current grant, named by id and by its exact current expiresAt
    /// string, while that grant is unexpired and the new expiry lies in the future and at most
    /// 900,000 ms (15 minutes) ahead.
    /// </summary>
    public Task<JsonObject> Renew(string id, string previous, string expiresAt)
    {
        var old = grant;
        var next = JsDate.Parse(expiresAt);
        var at = now();
        if (!current() || old is null || JsJson.Str(old["grantId"]) != id
            || JsJson.Str(old["expiresAt"]) != previous
            || JsDate.Parse(JsJson.Str(old["expiresAt"])) <= at || !double.IsFinite(next) || next <= at
            || next > at + 900_000)
            return Task.FromException<JsonObject>(
                new InvalidOperationException("host-service-session-renewal-unavailable"));
        // The expiry only moves forward: with the clock at 1,000,000 and the grant ending at
        // 1,300,000, a request for 1,800,000 is stored, while 1,200,000 passes the checks but
        // returns the grant unchanged.
        if (next > JsDate.Parse(JsJson.Str(old["expiresAt"])))
        {
            var renewed = (JsonObject)old.DeepClone();
            renewed["expiresAt"] = expiresAt;
            grant = AccountHostAuthorization.ValidateSessionGrant(renewed);
        }
        return Task.FromResult((JsonObject)grant!.DeepClone());
    }

    /// <summary>
    /// Called when a session closes, so the next session starts with no pending request or grant.
    /// </summary>
    public void Clear()
    {
        pending = null;
        grant = null;
    }
}

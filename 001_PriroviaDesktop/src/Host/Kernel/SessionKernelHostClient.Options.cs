/*
 * Holds the configuration and per-session state types for the kernel host client, plus the session
 * teardown, TURN credential and message signing and sending helpers. End takes the live session
 * out of the shared active field and cancels its timers, permission token, peer and services. It
 * then sends a signed Cancel when it can, and chains its media teardown after any earlier teardown
 * through the mediaCleanup task. PrefetchTurn starts a TURN credential request early, and
 * ReadyTurnCredential later takes that result or falls back to RequestTurn, which uses either the
 * RequestTurnCredential callback or the host-service HTTP endpoint. After each await, the code
 * compares active with the captured session and calls IsCurrent, so a retired session aborts
 * instead of continuing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Kernel;

public sealed partial class SessionKernelHostClient
{
    /// <summary>
    /// Init-only settings for the client; members marked required must be set when the object is
    /// built, while optional callbacks and handlers may be left null.
    /// </summary>
    public sealed class Options
    {
        public required string BaseUrl { get; init; }
        public required JsonObject Identity { get; init; }
        public required Func<string, string> SignSerializedPayload { get; init; }
        public required ISessionKernelAuthorizationStore Store { get; init; }
        public Func<string, string, string, Task<JsonObject>>? RenewLocalGrant { get; init; }
        public required Func<Task> RefreshSameAccountAuthority { get; init; }
        public Func<Task<string?>>? RefreshSameAccountAuthorityForAdmission { get; init; }
        public required Func<JsonObject, bool?> AuthorizeSameAccountRequest { get; init; }
        public required Func<bool> IsCurrent { get; init; }
        public Func<string, Task<JsonObject>>? RequestTurnCredential { get; init; }
        public ServiceDelegation? HostService { get; init; }
        /// <summary>
        /// When false, PrefetchTurn returns at once, and ReadyTurnCredential always makes a fresh
        /// request.
        /// </summary>
        public bool PrefetchTurnCredential { get; init; } = true;
        public double TokenTimeoutMs { get; init; } = 30_000;
        public Func<Action, long, RelayCredentialRefresh.ITimer>? RelayRefreshTimer { get; init; }
        public required ISessionKernelNativeMedia Media { get; init; }
        public KernelServiceHandlers? Services { get; init; }
        public required IKernelServiceProtocol ServiceProtocol { get; init; }
        public Action<double>? OnSourceClosed { get; init; }
        public Func<double, bool>? WasSecondaryDisplay { get; init; }
        public Func<Func<bool>, System.Collections.Generic.IReadOnlyList<KernelDisplay>>? ListDisplays { get; init; }
        public Func<string, Func<bool>, Task<(string Kind, long TargetId)>>? SelectDisplay { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>>? Thumbnail { get; init; }
        public Func<Func<bool>, Task<JsonArray>>? ListSources { get; init; }
        public Func<(string Kind, double TargetId)?>? CurrentDisplaySource { get; init; }
        public Func<KernelCommandSource, Func<bool>, Task<KernelCursorSnapshot>>? CursorState { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>>? FocusedInput { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>>? MagicButtonFocus { get; init; }
        public IKernelApplications? Applications { get; init; }
        public Func<string, Func<bool>, Task<(string Kind, double TargetId)>>? SelectSource { get; init; }
        public required Func<SessionKernelInputOperation, Func<bool>, Task<bool>> ApplyInput { get; init; }
        public Func<object?>? InputBoundary { get; init; }
        public Func<Task>? PrepareInputBoundary { get; init; }
        public Func<Func<double, Task>, Func<bool>, Task>? ReplaceDesktop { get; init; }
        public Func<string, Func<bool>, Task<JsonObject>>? InputContext { get; init; }
        public Func<SessionKernelInputBinding, bool, Func<bool>, Task<string?>>? PrivacyScreen { get; init; }
        public Action<JsonObject, CancellationToken>? OnPermissionRequired { get; init; }
        public Action<string>? OnState { get; init; }
        public Action<HostedKernelSession?, string>? OnSession { get; init; }
        public Action<string, string?>? OnDiagnostic { get; init; }
        public bool AllowLoopbackTestTransport { get; init; }
        /// <summary>
        /// Optional producer-token observer for controller-admission send gates.
        /// Native media installs it there; tests and non-native callers need not.
        /// </summary>
        public Func<Action, Action>? ObserveNetwork { get; init; }
        public string? Lane { get; init; }
        public Prirovia.Desktop.Host.Preview.HostPreviewOptions? Preview { get; init; }
        public IHostDeviceAccess? Access { get; init; }
        /// <summary>
        /// When set, HostServiceHttpClient wraps this handler without taking ownership of it
        /// (disposeHandler is false) and with no client timeout, so each call relies on its own
        /// cancellation token.
        /// </summary>
        public System.Net.Http.HttpMessageHandler? Fetch { get; init; }
        public Action<SessionQualityReport?, SessionTelemetryTunables?>? OnQualityReport { get; init; }
        public Func<KernelChannelTransportOptions, IKernelChannelTransport>? CreateTransport { get; init; }
        public Func<double>? Now { get; init; }
    }

    /// <summary>
    /// When supplied as HostService, TURN credentials come from the host-service HTTP endpoint, and
    /// SignAsync embeds Certificate before signing. A non-null SignSession also sends End's cancel
    /// through CancelSendAsync instead of inline.
    /// </summary>
    public sealed class ServiceDelegation
    {
        public required string AccountId { get; init; }
        public required JsonObject Certificate { get; init; }
        public required Func<string, CancellationToken, Task<string>> SignChallenge { get; init; }
        public Func<string, Task<string>>? SignSession { get; init; }
    }

    /// <summary>
    /// Per-socket state; Transport is assigned after construction, so it may be null until then.
    /// </summary>
    private sealed class Channel
    {
        public readonly CancellationTokenSource Abort = new();
        public IKernelChannelTransport Transport = null!;
        public bool Open;
        public bool Closed;
        public bool CancelCode;
        /// <summary>
        /// Reads 0 while Transport is still unset; Send compares this against its backlog limit.
        /// </summary>
        public double BufferedAmount => Transport?.BufferedAmount ?? 0;
    }

    /// <summary>
    /// Exposes the token manager through IHostDeviceAccess by passing GetGrant and Clear straight
    /// through.
    /// </summary>
    private sealed class TokenAccess(PublicDeviceAccessTokenManager manager) : IHostDeviceAccess
    {
        private PublicDeviceAccessTokenManager tokenManager = manager;
        public Task<PublicDeviceAccessGrant> GetGrant() => tokenManager.GetGrant();
        public void Clear() => tokenManager.Clear();
    }

    /// <summary>
    /// List needs only the caller's allowed check, but Frame and Fit also need canControl. The
    /// combined predicate is checked before the call and passed down, so the inner implementation
    /// can re-check it while it works.
    /// </summary>
    private sealed class GatedApplications(IKernelApplications inner, Func<bool> canControl) : IKernelApplications
    {
        private IKernelApplications innerApplications = inner;
        private Func<bool> canControl = canControl;
        public Task<JsonObject> List(KernelApplicationScope scope, Func<bool> allowed)
        {
            if (!allowed()) throw new InvalidOperationException("applications-unavailable");
            return innerApplications.List(scope, allowed);
        }
        public Task<JsonObject> Frame(KernelApplicationScope scope, string id, Func<bool> allowed)
        {
            bool IsAllowed() => allowed() && canControl();
            if (!IsAllowed()) throw new InvalidOperationException("applications-control-denied");
            return innerApplications.Frame(scope, id, IsAllowed);
        }
        public Task<JsonObject> Fit(KernelApplicationScope scope, string id, int viewWidth, int viewHeight, Func<bool> allowed)
        {
            bool IsAllowed() => allowed() && canControl();
            if (!IsAllowed()) throw new InvalidOperationException("applications-control-denied");
            return innerApplications.Fit(scope, id, viewWidth, viewHeight, IsAllowed);
        }
    }

    /// <summary>
    /// Adapts a plain cancel action to the relay refresh timer interface.
    /// </summary>
    private sealed class LoopTimer(Action cancel) : RelayCredentialRefresh.ITimer
    {
        private Action cancelAction = cancel;
        public void Cancel() => cancelAction();
    }

    /// <summary>
    /// Mutable state of the one live session; End clears the client's reference to it and then
    /// releases what it holds.
    /// </summary>
    private sealed class Active
    {
        public readonly CancellationTokenSource Permission = new();
        public Task Outbound = Task.CompletedTask;
        public required JsonObject Intent;
        public required PublicSignalPeerSession Peer;
        public required JsonObject KeyAcceptance;
        public JsonObject? Decision;
        public bool Ready;
        public bool Started;
        public bool OfferReceived;
        public double ExpiresAtMs;
        public Action? Deadline;
        public object? InputBoundary;
        public SessionKernelDesktopTransition? DesktopTransition;
        public Action? DisposeService;
        public double? RenewalSequence;
        public JsonObject? Renewal;
        public Action? RenewalTimer;
        public string? LocalGrantExpiry;
        public bool SigningDecision;
        public Task<JsonObject>? TurnPrefetch;
        public RelayCredentialRefresh.ITimer? RelayRefresh;
        public JsonObject? Plan;
        public bool PlanKnown;
        public SessionTunables Tunables = SessionTunables.Default;
        public double ReadyAtMono;
        public string NetworkType = "unknown";
        public bool QualityReported;
        public bool PrivacyRequested;
        public bool TvRestrictedForPrivacy;
        public string? CancelCode;
        public Preview.HostPreviewSession? Preview;
        public Preview.PreviewUsageReporter? Usage;
        public Action? PreviewPoll;

        /// <summary>
        /// Recomputed from Intent on each read; Authorization and ControllerIdentity cast directly,
        /// so a missing or non-object entry throws.
        /// </summary>
        public SessionKernelBinding Binding => SessionKernelBinding.From(Intent);
        public JsonObject Authorization => (JsonObject)Intent["authorization"]!;
        public JsonObject ControllerIdentity => (JsonObject)Authorization["controllerIdentity"]!;
        public string ControllerDeviceId => JsJson.Str(ControllerIdentity["deviceId"]);
        /// <summary>
        /// Stays null until Decision holds an object at resolution.sessionGrant.
        /// </summary>
        public JsonObject? Grant => (Decision?["resolution"]?["sessionGrant"]) as JsonObject;
    }

    /// <summary>
    /// Ends the live session once: active is cleared first so every later check sees no session and
    /// a second call only waits on media cleanup (and stops the TV display). Returns a task that
    /// completes after earlier cleanup, the media stop and the cancel notice settle.
    /// </summary>
    private Task End(bool notify, string reason = "user", string? quality = null, string? code = null, bool normalTvDisconnect = false)
    {
        var current = active;
        // Cleared before any teardown step runs, so a callback that re-enters End, or checks
        // active, sees no session.
        active = null;
        if (current == null)
        {
            // A repeat call with no session only waits on the existing cleanup chain, plus
            // stopping the TV display if one exists.
            if (tvDisplay == null) return mediaCleanup;
            return Task.WhenAll(mediaCleanup, tvDisplay.Stop());
        }
        // The first cancel code recorded wins; later calls do not overwrite it.
        if (current.CancelCode == null) current.CancelCode = code;
        ReportQuality(current, quality ?? QualityEndReason(notify, reason));
        // Cancelling this also cancels the linked timeout token in an in-flight
        // HostServiceTurnCredential request.
        current.Permission.Cancel();
        current.DesktopTransition?.Retire();
        try { current.Peer?.Dispose(); } catch { /* Hidden-surface shutdown cannot retain media. */ }
        current.DisposeService?.Invoke();
        if (current.PrivacyRequested && options.PrivacyScreen != null)
        {
            try
            {
                // Turns the privacy screen off without awaiting it; the predicate always returns
                // false, so the call can see that the session is no longer live.
                KernelLoop.Forget(options.PrivacyScreen(new SessionKernelInputBinding(
                    current.Binding.SessionId,
                    current.Binding.Generation,
                    current.Binding.Nonce), false, static () => false));
            }
            catch { /* Host-only work must not block owned teardown. */ }
        }
        Diagnostic("kernel-session-closed", null);
        // PreviewPoll, Deadline and RenewalTimer hold cancel actions for their scheduled work;
        // invoking each one stops that work.
        current.PreviewPoll?.Invoke();
        ReportPreviewUsage(current, true);
        current.Deadline?.Invoke();
        current.RenewalTimer?.Invoke();
        current.RelayRefresh?.Cancel();
        var closingSocket = socket;
        var cancelFields = new JsonObject { ["reason"] = reason };
        // A cancel code is only placed on the wire for a media failure on a socket marked
        // CancelCode, and only when no host service delegation is in use.
        if (reason == "media-failed" && closingSocket?.CancelCode == true && options.HostService == null)
            cancelFields["code"] = current.CancelCode ?? "other";
        if (notify && reason == "media-failed")
            Diagnostic("kernel-cancel-code", current.CancelCode ?? "other");
        Task closing = Task.CompletedTask;
        var state = new EndState
        {
            notify = notify, Host = this, closingSocket = closingSocket, current = current,
            cancelFields = cancelFields, normalTvDisconnect = normalTvDisconnect
        };
        // With a delegated session signer, signing is asynchronous, so the cancel goes through
        // CancelSendAsync; otherwise it is signed and sent inline.
        if (options.HostService?.SignSession != null)
        {
            closing = state.CancelSendAsync();
        }
        else if (notify && ReferenceEquals(socket, closingSocket) && SocketOpen(closingSocket!) && options.IsCurrent())
        {
            try
            {
                var request = Sign(Bound(current.Intent, "Cancel", cancelFields));
                // The conditions are checked again after signing, so a socket replaced or a new
                // session activated during signing does not get a stale cancel.
                if (ReferenceEquals(socket, closingSocket) && active == null && SocketOpen(closingSocket!) &&
                    options.IsCurrent())
                    Send(request);
            }
            catch
            {
                // If signing or sending throws, the socket is terminated, but only if it is still
                // the active socket and no new session has started.
                if (ReferenceEquals(socket, closingSocket) && active == null) Terminate(closingSocket);
            }
        }
        state.closing = closing;
        state.previous = mediaCleanup;
        // The new mediaCleanup task completes only after this teardown finishes, and the teardown
        // first awaits the previous cleanup, so teardowns chain in order. RunContinuationsAsynchronously
        // keeps waiters off the completing thread.
        state.completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        mediaCleanup = state.completion.Task;
        KernelLoop.Forget(mediaCleanup);
        return state.CloseSequenceAsync();
    }

    private void PrefetchTurn(Active current)
    {
        // Prefetch is skipped while Now is inside the suppression window set after repeated
        // failures.
        if (!options.PrefetchTurnCredential || Now() < turnPrefetchSuppressedUntil) return;
        Diagnostic("kernel-turn-prefetch-started", null);
        var request = RequestTurn(current);
        current.TurnPrefetch = request;
        Then(request, task =>
        {
            if (task.IsCompletedSuccessfully) { turnPrefetchFailures = 0; return; }
            // A success resets the counter. Two failures in a row suppress prefetch for 600,000
            // ms; for example, failures at t=0 and t=5,000 block it until t=605,000.
            if (++turnPrefetchFailures >= 2)
            {
                turnPrefetchFailures = 0;
                turnPrefetchSuppressedUntil = Now() + 600_000;
            }
        });
    }

    private async Task<JsonObject> ReadyTurnCredential(Active current)
    {
        // The prefetched task is taken once and cleared, so a second call always makes a fresh
        // request.
        var prefetched = current.TurnPrefetch;
        current.TurnPrefetch = null;
        if (prefetched != null)
        {
            try
            {
                var credential = await prefetched;
                // The prefetched credential is used only with more than 60 seconds left. One
                // expiring 45 seconds from now falls through to a fresh RequestTurn.
                if (JsDate.Parse(JsJson.Str(credential["expiresAt"])) - Now() > 60_000)
                {
                    if (ReferenceEquals(active, current)) Diagnostic("kernel-turn-prefetch-used", null);
                    return credential;
                }
            }
            catch { /* Remain live; the authoritative turn request decides certainty. */ }
            // Whether the prefetch failed or was too close to expiry, a session that retired while
            // it was awaited throws here instead of requesting again.
            if (!ReferenceEquals(active, current) || !options.IsCurrent())
                throw new InvalidOperationException("session-kernel-host-session-retired");
        }
        return await RequestTurn(current);
    }

    private Task<JsonObject> RequestTurn(Active current)
    {
        // Without a host service, RequestTurnCredential is required; the null-forgiving call
        // throws if it was left unset.
        if (options.HostService == null)
            return options.RequestTurnCredential!(current.Binding.SessionId);
        return HostServiceTurnCredential(current);
    }

    private async Task<JsonObject> HostServiceTurnCredential(Active current)
    {
        var grant = await tokens.GetGrant();
        // The grant fetch may take time, so the session is checked again before the HTTP request
        // is made.
        if (!ReferenceEquals(active, current) || !options.IsCurrent())
            throw new InvalidOperationException("session-kernel-host-session-retired");
        // The request is cancelled after 10 seconds, or earlier if End cancels the session's
        // Permission token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(current.Permission.Token);
        timeout.CancelAfter(10_000);
        // Only the origin of BaseUrl is kept, so any path in BaseUrl is dropped before the fixed
        // endpoint path is appended.
        var url = JsUrl.Parse(options.BaseUrl).Origin + "/v1/host-service/turn-credentials";
        var response = await HostServiceHttp.Post(HostServiceHttpClient, url,
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + grant.AccessToken,
                ["x-prirovia-kernel-features"] = "nat-probe-urls-v1" },
            new JsonObject { ["sessionId"] = current.Binding.SessionId },
            8192, timeout.Token);
        // The 8192 limit passed to Post is checked again here on the returned body length.
        if (response.Status != 200 || response.Body == null) throw new InvalidOperationException("session-kernel-host-turn-denied");
        if (response.Body.Length > 8192) throw new InvalidOperationException("session-kernel-host-turn-response-invalid");
        // The body must have exactly the keys credential and schemaVersion, with schemaVersion
        // equal to 1.
        if (JsJson.Parse(response.Body) is not JsonObject body ||
            !HostJs.Exact(body, ["credential", "schemaVersion"]) || !HostJs.Is(body["schemaVersion"], 1))
            throw new InvalidOperationException("session-kernel-host-turn-response-invalid");
        var credential = PublicSignalTransport.ValidateTurnCredential(body["credential"]);
        // The credential must name this session, this host device and the session's controller,
        // and must not be expired. The session must also still be the live one after the await.
        if (JsJson.Str(credential["sessionId"]) != current.Binding.SessionId ||
            JsJson.Str(credential["hostDeviceId"]) != grant.DeviceId ||
            JsJson.Str(credential["controllerDeviceId"]) != current.ControllerDeviceId ||
            JsDate.Parse(JsJson.Str(credential["expiresAt"])) <= Now() ||
            !ReferenceEquals(active, current) || !options.IsCurrent())
            throw new InvalidOperationException("session-kernel-host-turn-response-invalid");
        return credential;
    }

    /// <summary>
    /// Created once and cached in hostServiceHttp, then reused for every host-service call.
    /// </summary>
    private HttpClient HostServiceHttpClient =>
        hostServiceHttp ??= options.Fetch == null ? AccountFetch.CreateClient()
            : new HttpClient(options.Fetch, false) { Timeout = Timeout.InfiniteTimeSpan };

    private async Task<JsonObject> SignAsync(JsonObject value)
    {
        var delegation = options.HostService;
        if (delegation == null) return Sign(value);
        // Works on a clone so the caller's object is unchanged; the old signature is removed so
        // the transcript covers the unsigned message with the delegation certificate embedded.
        var delegated = (JsonObject)value.DeepClone();
        delegated.Remove("signatureBase64");
        delegated["hostServiceDelegation"] = delegation.Certificate.DeepClone();
        var transcript = HostServiceDelegation.SessionTranscript("kernel",
            SessionKernelMessages.Serialize(delegated));
        // A delegation without SignSession still signs the delegation transcript with the local
        // SignSerializedPayload.
        delegated["signatureBase64"] = delegation.SignSession == null
            ? options.SignSerializedPayload(transcript)
            : await delegation.SignSession(transcript);
        return delegated;
    }

    /// <summary>
    /// The continuation runs on the caller's synchronization context when one exists, otherwise on
    /// the default scheduler. Reading Exception marks a fault as observed before next runs.
    /// </summary>
    private static void Then(Task task, Action<Task> next) =>
        task.ContinueWith(settled =>
        {
            // Retrieve the expected exception.
            _ = settled.Exception;
            next(settled);
        }, CancellationToken.None, TaskContinuationOptions.None,
            SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Default);
    private static void Then(Task task, Action next) => Then(task, _ => next());

    private JsonObject Sign(JsonObject value) => SessionKernelMessages.Sign(value,
        options.SignSerializedPayload);

    private void Send(JsonObject message)
    {
        var current = socket;
        // Throws rather than queueing when the socket is missing, closed or not current, or when
        // more than 262,144 bytes are already buffered.
        if (current == null || !SocketOpen(current) || current.BufferedAmount > 262_144 || !options.IsCurrent())
            throw new InvalidOperationException("session-kernel-host-channel-unavailable");
        current.Transport.Send(JsJson.Stringify(message));
    }

    private static JsonObject Bound(JsonObject intent, string type, JsonObject fields)
    {
        // Identity fields are deep-cloned because a JsonNode can belong to only one parent.
        // Entries in fields are applied after type, so a field named type would replace it.
        var next = new JsonObject { ["version"] = 1, ["requestId"] = intent["requestId"]!.DeepClone(),
            ["generation"] = intent["generation"]!.DeepClone(), ["nonce"] = intent["nonce"]!.DeepClone(),
            ["sessionId"] = intent["sessionId"]!.DeepClone(), ["type"] = type };
        // A null value in fields is written as an explicit null entry.
        foreach (var (key, value) in fields) next[key] = value?.DeepClone();
        return next;
    }

    /// <summary>
    /// Two messages match when requestId, nonce and sessionId are equal as strings and generation
    /// is equal as a number; the message type is not compared.
    /// </summary>
    private static bool Matches(JsonObject left, JsonObject right) =>
        JsJson.Str(left["requestId"]) == JsJson.Str(right["requestId"]) &&
        JsJson.Num(left["generation"]) == JsJson.Num(right["generation"]) &&
        JsJson.Str(left["nonce"]) == JsJson.Str(right["nonce"]) &&
        JsJson.Str(left["sessionId"]) == JsJson.Str(right["sessionId"]);
}

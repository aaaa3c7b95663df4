/*
 * Runs the host side of a session-kernel connection, from a controller's signed connect intent
 * through admission, lease renewal and end-of-session reporting. AcceptIntent checks the intent,
 * completes the key exchange, creates the Active record, waits for input-boundary preparation and
 * an authority refresh, and then decides and publishes admission. ScheduleRenewal and
 * ProposeRenewal send a signed LeaseRenew ahead of expiry, and AcceptRenewal checks the
 * controller's confirmation before extending the grant, media and deadline. The epoch, socket and
 * active fields are shared, so the code checks them again after each await and drops or rejects
 * work that is no longer current. Helpers clamp media profiles to the account plan, send sealed
 * signals one at a time, refresh relay credentials and report preview usage and session quality.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Kernel;

public sealed partial class SessionKernelHostClient
{
    private async Task AcceptIntent(JsonObject raw)
    {
        Diagnostic("kernel-intent-received");
        // Capture the epoch and socket before any await, so the intent can be dropped if a
        // reconnect or epoch change happens while earlier media cleanup finishes.
        var intentEpoch = epoch;
        var intentSocket = socket;
        await mediaCleanup;
        if (!Current(intentEpoch) || !ReferenceEquals(socket, intentSocket)) return;
        var intent = SessionKernelMessages.ValidateClientMessage(raw, Now());
        var authorization = (JsonObject)intent["authorization"]!;
        // Only a ConnectIntent is accepted, and only while online with no active session,
        // addressed to this host device and signed by the bound account.
        if (JsJson.Str(intent["type"]) != "ConnectIntent" || !online || active is not null ||
            JsJson.Str(authorization["hostDeviceId"]) != hostDeviceId ||
            JsJson.Str(authorization["account"]?["accountId"]) != boundAccountId)
            throw new InvalidOperationException("session-kernel-host-intent-unavailable");
        // LaneOf gives null for purposes other than terminal and preview, so such a purpose
        // matches only a host whose Lane is null. The preview lane also needs a preview
        // configuration.
        if (LaneOf(JsJson.Str(intent["purpose"])) != options.Lane || (options.Lane == "preview" && options.Preview is null))
            throw new InvalidOperationException("session-kernel-host-lane-mismatch");
        var identity = (JsonObject)authorization["controllerIdentity"]!;
        var public_ = JsJson.Str(identity["publicKeySpkiBase64"]);
        // The claimed fingerprint must equal the URL-safe base64 of SHA-256 over the decoded SPKI
        // key, and that key then verifies the intent's signature.
        if (NodeBase64.EncodeUrl(SHA256.HashData(NodeBase64.Decode(public_))) != JsJson.Str(identity["publicKeyFingerprintSha256"]))
            throw new InvalidOperationException("session-kernel-host-fingerprint-invalid");
        SessionKernelMessages.Verify(intent, public_);
        // The replay cache drops expired entries first. While 8192 live entries remain, every new
        // request is rejected, which keeps the cache bounded.
        foreach (var (key, expiry) in seenRequests.ToArray()) if (expiry <= Now()) seenRequests.Remove(key);
        var requestId = JsJson.Str(intent["requestId"]);
        if (seenRequests.ContainsKey(requestId) || seenRequests.Count >= 8192)
            throw new InvalidOperationException("session-kernel-host-request-replayed");
        double intentExpiry = JsDate.Parse(JsJson.Str(authorization["expiresAt"]));
        // A request id stays remembered until 30 seconds past its authorization's expiry.
        seenRequests[requestId] = intentExpiry + 30000;
        var binding = SessionKernelBinding.From(intent);
        var controllerDeviceId = JsJson.Str(identity["deviceId"]);
        var peer = new PublicSignalPeerSession("host",
            new PublicSignalBinding(
                JsJson.Str(authorization["account"]!["accountId"]),
                binding.SessionId,
                SessionKernelMessages.ConnectionAttemptId(binding, controllerDeviceId, hostDeviceId),
                controllerDeviceId,
                hostDeviceId),
            public_,
            options.SignSerializedPayload,
            null,
            null,
            options.HostService?.Certificate,
            options.HostService?.SignSession);
        // Key acceptance is asynchronous, so the session state is checked again before the Active
        // record is created.
        var key_ = await peer.AcceptKeyInitAsync(intent["envelope"]!);
        if (!Current(intentEpoch) || !ReferenceEquals(socket, intentSocket) || active is not null) return;
        var created = new Active
        {
            Intent = intent,
            Peer = peer,
            KeyAcceptance = key_,
            ExpiresAtMs = Math.Min(intentExpiry, Now() + 30000)
        };
        // With a prepare callback, a fresh object is stored here and PrepareBoundary later
        // replaces it with the InputBoundary result once preparation finishes for this same
        // session.
        created.InputBoundary = options.PrepareInputBoundary is not null ? new object() : options.InputBoundary?.Invoke();
        active = created;
        // If the session is still the active one after 30 seconds, it ends as media-failed with
        // start-timeout. Deadline holds this timer so a renewal can replace it.
        created.Deadline = KernelLoop.Timeout(() =>
        {
            if (ReferenceEquals(active, created)) KernelLoop.Forget(End(true, "media-failed", null, "start-timeout"));
        }, 30000);
        PrefetchTurn(created);
        var prepare = options.PrepareInputBoundary;
        var boundaryReady = prepare is null ? Task.FromResult(true) : PrepareBoundary(prepare, created);
        Diagnostic("kernel-authority-refresh-started");
        var authorityRefresh = options.RefreshSameAccountAuthorityForAdmission;
        // Without an admission-specific refresh, the general refresh runs and reports null, which
        // is never "cached", so the retry on a cached denial further down is skipped.
        var authorityReady = authorityRefresh is null ? RefreshAdmissionAuthority(options.RefreshSameAccountAuthority) : authorityRefresh();
        // Faults are swallowed here so that each task can be checked on its own afterwards. A
        // boundary fault is rethrown before an authority fault, and a false boundary result ends
        // quietly.
        try { await Task.WhenAll(boundaryReady, authorityReady); } catch { }
        if (boundaryReady.IsFaulted) throw boundaryReady.Exception!.InnerException!;
        if (!boundaryReady.Result) return;
        if (authorityReady.IsFaulted)
        {
            Diagnostic("kernel-authority-refresh-failed", "kernel-authority-refresh-failed");
            throw authorityReady.Exception!.InnerException!;
        }
        if (!ReferenceEquals(active, created) || !options.IsCurrent()) return;
        Diagnostic("kernel-authority-refresh-ready");
        // phase names the step that is running, so the diagnostic in the catch block reports where
        // authorization failed before rethrowing.
        var phase = "kernel-auth-submit-failed";
        try
        {
            options.Store.Submit(authorization);
            phase = "kernel-auth-relationship-failed";
            var relationship = options.Store.FindEffectiveRelationship(
                JsJson.Str(authorization["account"]!["accountId"]), controllerDeviceId,
                JsJson.Str(identity["publicKeyFingerprintSha256"]));
            phase = "kernel-auth-check-failed";
            var permission = options.AuthorizeSameAccountRequest(authorization);
            // A denial based on cached authority gets one forced refresh and one second check.
            // After the refresh the session must still be current.
            if (permission is false && authorityReady.Result == "cached")
            {
                phase = "kernel-authority-refresh-failed";
                await options.RefreshSameAccountAuthority();
                if (!ReferenceEquals(active, created) || !options.IsCurrent()) return;
                phase = "kernel-auth-check-failed";
                permission = options.AuthorizeSameAccountRequest(authorization);
            }
            // An explicit denial rejects. A stored relationship admits as view-only or allow-once
            // only if it covers every required capability, and a view-only relationship needs just
            // visual.view. Without a relationship, an explicit grant means always-allow. Any other
            // case asks the user through OnPermissionRequired and leaves the session waiting.
            string decision;
            if (permission is false) decision = "reject";
            else if (relationship is not null)
            {
                JsonArray required = JsJson.Str(relationship["mode"]) == "view-only" ? new JsonArray("visual.view") : (JsonArray)authorization["requestedCapabilities"]!;
                if (required.Any(capability => !Includes(relationship["capabilities"], JsJson.Str(capability))))
                {
                    Diagnostic("kernel-permission-required");
                    options.OnPermissionRequired?.Invoke(authorization, created.Permission.Token);
                    return;
                }
                decision = JsJson.Str(relationship["mode"]) == "view-only"
                    ? "view-only" : "allow-once";
            }
            else if (permission is true) decision = "always-allow";
            else
            {
                Diagnostic("kernel-permission-required");
                options.OnPermissionRequired?.Invoke(authorization, created.Permission.Token);
                return;
            }
            phase = "kernel-auth-decide-failed";
            // Decide is asynchronous, so the session is checked again before the decision is
            // published.
            var admission = await options.Store.Decide(requestId, decision);
            if (!ReferenceEquals(active, created) || !options.IsCurrent()) return;
            phase = "kernel-auth-publish-failed";
            await PublishLocalDecisionAsync(admission);
        }
        catch
        {
            Diagnostic("kernel-authorization-failed", phase);
            throw;
        }
    }

    /// <summary>
    /// Without an admission callback, admission refreshes authority and reports no cached state.
    /// </summary>
    private static async Task<string?> RefreshAdmissionAuthority(Func<Task> refresh)
    {
        await refresh();
        return null;
    }

    /// <summary>
    /// Maps an intent purpose to the host lane that may serve it. Any other purpose yields null.
    /// </summary>
    internal static string? LaneOf(string purpose) => purpose switch
    {
        "terminal" => "terminal",
        "preview" => "preview",
        _ => null
    };

    private bool PreviewLane => options.Lane == "preview";

    /// <summary>
    /// Runs the preparation step and installs the real input boundary. It returns false, leaving
    /// the boundary untouched, when the session was replaced or the client stopped being current in
    /// the meantime.
    /// </summary>
    private async Task<bool> PrepareBoundary(Func<Task> prepare, Active current)
    {
        await prepare();
        if (!ReferenceEquals(active, current) || !options.IsCurrent()) return false;
        current.InputBoundary = options.InputBoundary?.Invoke();
        return true;
    }

    /// <summary>
    /// Only legacy profiles produce an explicit requested media state. V2 profiles yield null.
    /// </summary>
    private static MediaStateRequested? Requested(KernelMediaProfile profile)
    {
        if (profile.V2 is not null) return null;
        return new MediaStateRequested(profile.Quality, profile.MaxFps, null, null, null, null);
    }

    /// <summary>
    /// Limits come from the plan's maxVideoHeight and maxFps. Without a plan, ClampMediaProfile
    /// receives null limits and the adaptive height cap stays at 2160.
    /// </summary>
    private static KernelMediaProfile PlanProfile(Active current, KernelMediaProfile profile)
    {
        (int MaxVideoHeight, int MaxFps)? limits = current.Plan is { } plan
            ? ((int)JsJson.Num(plan["maxVideoHeight"])!.Value, (int)JsJson.Num(plan["maxFps"])!.Value)
            : null;
        // A V2 profile keeps "adaptive" untouched and otherwise clamps only the quality. It keeps
        // its own MaxFps and records the plan limits and whether the plan lowered the quality.
        // With a 1080-high plan, AdaptiveMaxHeight becomes 1080.
        if (profile.V2 is { } v2)
        {
            var quality = v2.Quality == "adaptive" ? v2.Quality : AccountPlans.ClampMediaProfile(v2.Quality, v2.MaxFps, limits).Item1;
            var planned = profile;
            planned.Quality = quality;
            planned.MaxFps = v2.MaxFps;
            planned.PlanMaxFps = limits?.MaxFps;
            planned.PlanMaxVideoHeight = limits?.MaxVideoHeight;
            planned.PlanLoweredQuality = quality != v2.Quality;
            planned.AdaptiveMaxHeight = limits is { } capped ? Math.Min(capped.MaxVideoHeight, 2160) : 2160;
            return planned;
        }
        var (clampedQuality, clampedFps) = AccountPlans.ClampMediaProfile(profile.Quality, profile.MaxFps, limits);
        // Legacy adaptive frame rates are bucketed down to 60, 30 or 15. For example, a clamped 45
        // becomes 30 and a clamped 10 becomes 15. Non-adaptive profiles keep the clamped rate as
        // it is.
        var adaptiveFps = clampedFps >= 60 ? 60 : clampedFps >= 30 ? 30 : 15;
        if (clampedQuality != "adaptive") return new KernelMediaProfile(clampedQuality, (int)clampedFps);
        var adaptive = new KernelMediaProfile(clampedQuality, adaptiveFps);
        adaptive.AdaptiveMaxHeight = limits is { } limit ? Math.Min(limit.MaxVideoHeight, 2160) : 2160;
        return adaptive;
    }

    private void StartRelayRefresh(Active current, JsonObject initial)
    {
        // Only one refresh schedule exists per session.
        if (current.RelayRefresh is not null) return;
        var refresher = new RelayCredentialRefresher { Host = this, current = current, initial = initial };
        current.RelayRefresh = RelayCredentialRefresh.Schedule(new()
        {
            Initial = new(JsJson.Str(initial["username"]), JsJson.Str(initial["credential"]), JsJson.Str(initial["expiresAt"])),
            Live = refresher.IsSessionActive,
            Now = Now,
            SetTimer = options.RelayRefreshTimer ?? ((callback, delay) => new LoopTimer(KernelLoop.Timeout(callback, delay))),
            Request = refresher.RequestRelayCredentialAsync,
            Apply = refresher.RefreshRelayCredentialAsync,
            OnResult = result => refresher.ReportCredentialRefresh(result.Outcome switch
            {
                RelayCredentialRefreshOutcome.Applied => RelayCredentialRefreshResult.Refreshed,
                RelayCredentialRefreshOutcome.Failed => RelayCredentialRefreshResult.Failed,
                _ => RelayCredentialRefreshResult.Stopped
            })
        });
    }

    private void ScheduleRenewal(Active current)
    {
        // The handle from the earlier KernelLoop.Timeout is invoked before the new one is stored.
        current.RenewalTimer?.Invoke();
        // The renewal fires 60 seconds before the lease expires and at least 1 ms from now. With
        // 15 minutes left it fires after 14 minutes. A failed proposal ends the still-active
        // session as revoked.
        current.RenewalTimer = KernelLoop.Timeout(() => Then(ProposeRenewal(current), task =>
        { if (task.IsFaulted && ReferenceEquals(active, current)) KernelLoop.Forget(End(true, "revoked")); }),
            Math.Max(1, current.ExpiresAtMs - Now() - 60000));
    }

    private async Task ProposeRenewal(Active current)
    {
        if (!ReferenceEquals(active, current) || !current.Started || !options.IsCurrent() || Now() >= current.ExpiresAtMs) return;
        await options.RefreshSameAccountAuthority();
        // Renewal is proposed only after a fresh authority check. If the session changed, expired
        // or lost permission during the refresh, the proposal fails and the timer's handler ends
        // the session.
        if (!ReferenceEquals(active, current) || !options.IsCurrent() || Now() >= current.ExpiresAtMs || options.AuthorizeSameAccountRequest(current.Authorization) is false) throw new InvalidOperationException("session-kernel-renewal-authority-changed");
        var grant = current.Grant;
        // The new grant id is "grant_" plus lowercase hex SHA-256 of the old grant id, a newline
        // and the connection attempt id. The same grant and attempt therefore always give the same
        // id.
        var grantId = "grant_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsJson.Str(grant["grantId"]) + "\n" + SessionKernelMessages.ConnectionAttemptId(current.Binding, current.ControllerDeviceId, hostDeviceId))));
        var issuedAt = Now();
        // Each proposal asks for 15 minutes (900000 ms) from issue and numbers itself one past the
        // last accepted sequence, so the first proposal is 1.
        var renewal = await SignAsync(Bound(current.Intent, "LeaseRenew",
            new JsonObject { ["sequence"] = (current.RenewalSequence ?? 0) + 1, ["grantId"] = grantId, ["previousExpiresAt"] = JsDate.ToIsoString(current.ExpiresAtMs), ["issuedAt"] = JsDate.ToIsoString(issuedAt), ["expiresAt"] = JsDate.ToIsoString(issuedAt + 900000) }));
        if (!ReferenceEquals(active, current) || current.Permission.IsCancellationRequested || !options.IsCurrent() || Now() >= current.ExpiresAtMs) return;
        // The signed proposal is kept so that AcceptRenewal can require the controller to echo it
        // exactly.
        current.Renewal = renewal;
        Send(renewal);
    }

    private async Task AcceptRenewal(JsonObject message)
    {
        // Renewal messages must carry exactly this set of fields.
        if (!HostJs.Exact(message, ["version", "type", "requestId", "generation", "nonce", "sessionId", "renewal", "confirmation", "expiresAt"])) throw new InvalidOperationException("session-kernel-renewal-message-invalid");
        var current = active; var pending = current?.Renewal;
        if (current is null || pending is null || !current.Ready || !current.Started || !Matches(current.Intent, message) || Now() >= current.ExpiresAtMs || !options.IsCurrent() || options.RenewLocalGrant is null)
            throw new InvalidOperationException("session-kernel-renewal-unavailable");
        var confirmation = SessionKernelMessages.ValidateClientMessage(message["confirmation"], Now());
        // Both the copy inside the signed confirmation and the outer copy must serialize
        // identically to the pending proposal and carry its signature. This binds the confirmation
        // to what this host signed.
        if (JsJson.Str(confirmation["type"]) != "LeaseConfirm" || !Matches(current.Intent, confirmation) || confirmation["renewal"] is not JsonObject renewal ||
            SessionKernelMessages.Serialize(renewal) != SessionKernelMessages.Serialize(pending) || JsJson.Str(renewal["signatureBase64"]) != JsJson.Str(pending["signatureBase64"]) ||
            message["renewal"] is not JsonObject messageRenewal || SessionKernelMessages.Serialize(messageRenewal) != SessionKernelMessages.Serialize(pending) || JsJson.Str(messageRenewal["signatureBase64"]) != JsJson.Str(pending["signatureBase64"]))
            throw new InvalidOperationException("session-kernel-renewal-proof-invalid");
        SessionKernelMessages.Verify(confirmation, JsJson.Str(current.ControllerIdentity["publicKeySpkiBase64"]));
        var expiry = JsDate.Parse(JsJson.Str(message["expiresAt"]));
        // The new expiry must be a finite time later than the current lease. It may not go past
        // the proposed expiry or the channel's expiry, and authority must still allow the request.
        if (!double.IsFinite(expiry) || expiry <= current.ExpiresAtMs || expiry > JsDate.Parse(JsJson.Str(pending["expiresAt"])) || expiry > channelExpiresAt || options.AuthorizeSameAccountRequest(current.Authorization) is false) throw new InvalidOperationException("session-kernel-renewal-expiry-invalid");
        var attempt = SessionKernelMessages.ConnectionAttemptId(current.Binding, current.ControllerDeviceId, hostDeviceId);
        var grant = await options.RenewLocalGrant(JsJson.Str(current.Grant["grantId"]), current.LocalGrantExpiry, JsJson.Str(message["expiresAt"]));
        if (!ReferenceEquals(active, current) || !options.IsCurrent() || Now() >= current.ExpiresAtMs) throw new InvalidOperationException("session-kernel-renewal-retired");
        var sequence = JsJson.Num(pending["sequence"])!.Value;
        // The media lease ends 250 ms before the new expiry, floored and at least 1 ms. With 15
        // minutes left this gives 899750 ms.
        await options.Media.Renew(current.Binding.Generation, attempt, sequence, Math.Max(1, Math.Floor(expiry - Now() - 250)));
        if (!ReferenceEquals(active, current) || !options.IsCurrent() || Now() >= current.ExpiresAtMs) throw new InvalidOperationException("session-kernel-renewal-retired");
        // The state is updated only after the grant and media renewals both succeed and the
        // session is still current, so a failure leaves the old lease in place.
        current.LocalGrantExpiry = JsJson.Str(grant["expiresAt"]);
        current.ExpiresAtMs = expiry;
        current.RenewalSequence = sequence;
        current.Renewal = null;
        current.Deadline?.Invoke();
        // The old deadline is replaced with one that revokes the session at the new expiry, and
        // the next renewal is then scheduled from that expiry.
        current.Deadline = KernelLoop.Timeout(() => { if (ReferenceEquals(active, current)) KernelLoop.Forget(End(true, "revoked")); }, Math.Max(1, expiry - Now()));
        ScheduleRenewal(current);
    }

    private Task<bool> SendBody(Active current, JsonObject body)
    {
        // Sends are chained on Outbound so that sealing and signing run one at a time per session,
        // in call order.
        var sent = ContinueAfter(current.Outbound, () => SendBodyNow(current, body));
        // Outbound is a continuation that never faults, so one failed send does not stop later
        // sends.
        current.Outbound = sent.ContinueWith(_ => { }, TaskScheduler.Default);
        return sent;
    }

    private static async Task<T> ContinueAfter<T>(Task previous, Func<Task<T>> next)
    {
        // The previous task's failure is ignored. Only the ordering matters here.
        try { await previous; } catch { }
        return await next();
    }

    private async Task<bool> SendBodyNow(Active current, JsonObject body)
    {
        await Task.CompletedTask;
        try
        {
            // Nothing is sent unless this session is current, ready and unexpired. The same checks
            // run again after the asynchronous seal and sign steps, together with a check that
            // permission has not been cancelled.
            if (!ReferenceEquals(active, current) || !current.Ready || !options.IsCurrent() || Now() >= current.ExpiresAtMs) return false;
            var envelope = await current.Peer.SealAsync(body);
            var signal = await SignAsync(Bound(current.Intent, "Signal", new JsonObject { ["envelope"] = envelope }));
            if (!ReferenceEquals(active, current) || current.Permission.IsCancellationRequested || !options.IsCurrent() || Now() >= current.ExpiresAtMs) return false;
            Send(signal);
            return true;
        }
        catch
        {
            Diagnostic("kernel-message-failed", "kernel-send-failed");
            // A failure while sealing, signing or sending ends the session as media-failed with
            // the signaling detail.
            if (ReferenceEquals(active, current)) KernelLoop.Forget(End(true, "media-failed", null, "signaling"));
            return false;
        }
    }

    /// <summary>
    /// When no notification is sent, the end reason is always unknown. Otherwise it maps, for
    /// example, revoked to auth and desktop-changed to error.
    /// </summary>
    internal static string QualityEndReason(bool notify, string reason) => !notify ? "unknown" : reason switch
    {
        "user" => "user",
        "revoked" => "auth",
        "network-changed" => "network",
        "media-failed" or "desktop-changed" => "error",
        _ => "unknown"
    };

    /// <summary>
    /// Quality is reported only when telemetry is enabled, there is no host service, the lane is
    /// neither terminal nor preview, and the purpose is not power.
    /// </summary>
    private bool QualityEligible(Active current) =>
        current.Tunables.Telemetry.Enabled && options.HostService is null &&
        options.Lane is not ("terminal" or "preview") &&
        JsJson.Str(current.Intent["purpose"]) != "power";

    private void ReportPreviewUsage(Active current, bool final)
    {
        var usage = current.Usage;
        if (usage is null || current.Preview is null || options.HostService is not null) return;
        var relayBytes = current.Preview.Status.RelayUsedBytes;
        // The final report sends whatever amount usage.Final returns. Before that, usage.Due
        // decides from bytes and time whether a report is due, and null means nothing is sent.
        var due = final ? usage.Final(relayBytes) : usage.Due(relayBytes, Now());
        if (due is not { } bytes || !SocketOpen(socket) || !options.IsCurrent()) return;
        try
        {
            Send(Sign(Bound(current.Intent, "PreviewUsage", new JsonObject { ["relayBytes"] = bytes })));
            // Sent is recorded only after Send returns without throwing. Any failure is swallowed,
            // so usage reporting never affects the session.
            usage.Sent(bytes, Now());
        }
        catch { }
    }

    private void ReportQuality(Active current, string endReason)
    {
        try
        {
            if (current.QualityReported || !current.Started || !QualityEligible(current)) return;
            // The flag is set before any work, so a session reports at most once, even when it
            // turns out to have no quality data or adaptive media was never used.
            current.QualityReported = true;
            var quality = options.Media.SessionQuality(current.Binding.Generation);
            if (quality is null || !quality.AdaptiveUsed) return;
            var report = new SessionQualityReport
            {
                Kind = "host",
                TunablesRevision = current.Tunables.Revision,
                Route = quality.Route,
                PlanTier = SessionQualityReport.PlanTierOf(current.Plan),
                NetworkType = current.NetworkType,
                Quality = "adaptive",
                MaxFps = quality.AdaptiveMaxFps,
                DurationSeconds = (long)Math.Floor(Math.Max(0, MonoClock.NowMs - current.ReadyAtMono) / 1000),
                RttAvgMs = quality.RttAvgMs,
                RttP90Ms = quality.RttP90Ms,
                BitrateKbpsAvg = quality.BitrateKbpsAvg,
                LossPercent = quality.LossPercent,
                ResolutionBuckets = quality.Resolutions,
                Switches = quality.Switches,
                EndReason = endReason
            };
            // A supplied callback takes the report. Otherwise a single uploader is created on
            // first use and reused for later reports.
            if (options.OnQualityReport is { } onReport) onReport(report, current.Tunables.Telemetry);
            else (qualityUploader ??= new Prirovia.Desktop.Session.SessionQualityUploader(options.BaseUrl, options.Fetch, null, null)).Submit(report, current.Tunables.Telemetry);
        }
        catch { }
    }
}

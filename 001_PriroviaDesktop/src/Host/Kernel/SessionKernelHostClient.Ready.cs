/*
 * AcceptReady takes the kernel's ready message for the pending request and checks it against that
 * request. The message must echo the same signed decision and a valid lease epoch, expire no later
 * than the local grant, and arrive while the host's authority still holds. It then records the
 * plan, tunables, preview and revocation deadline, and asks for a TURN credential. Input, view and
 * service gates are built around one shared ActiveRequestScope whose methods act as their
 * callbacks. Finally it starts native media with the collected ICE servers. After every await it
 * checks that the same request is still active and the options still current, and quietly abandons
 * the work if not.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

public sealed partial class SessionKernelHostClient
{
    private async Task AcceptReady(JsonObject message)
    {
        Diagnostic("kernel-ready-received");
        var current = active;
        // `Ready != false` rejects both a missing request and one already made ready. The echoed
        // decision must serialize byte-for-byte like the stored one and carry the same signature,
        // and leaseEpoch must be a string matching the LeaseEpoch pattern; every failure throws
        // the same binding error.
        if (current?.Ready != false || current.Decision is null ||
            !Matches(current.Intent, message) ||
            message["decision"] is not JsonObject decision ||
            SessionKernelMessages.Serialize(decision) !=
                SessionKernelMessages.Serialize(current.Decision) ||
            JsJson.Str(decision["signatureBase64"]) !=
                JsJson.Str(current.Decision["signatureBase64"]) ||
            JsJson.Str(message["leaseEpoch"]) is not { } leaseEpoch ||
            !LeaseEpoch().IsMatch(leaseEpoch)) {
            throw new InvalidOperationException(
                "session-kernel-host-ready-binding-invalid");
        }
        var grant = current.Grant;
        var expiry = JsDate.Parse(JsJson.Str(message["expiresAt"]));
        // The ready expiry must parse to a finite time, lie in the future and not exceed the
        // grant's own expiry. For example, a grant ending at 10:05 and a ready message saying
        // 10:10 is rejected.
        if (grant is null || !double.IsFinite(expiry) || expiry <= Now() ||
            expiry > JsDate.Parse(JsJson.Str(grant["expiresAt"]))) {
            throw new InvalidOperationException(
                "session-kernel-host-ready-expired");
        }
        // Only an explicit false from the same-account check rejects here; a stale options
        // instance also counts as changed authority.
        if (!options.IsCurrent() ||
            options.AuthorizeSameAccountRequest(current.Authorization) == false) {
            throw new InvalidOperationException(
                "session-kernel-host-authority-changed");
        }
        // The scope starts with the request, message and grant; later steps fill in binding, gates
        // and capabilities before its methods are used as callbacks.
        var scope = new ActiveRequestScope { Host = this, current = current, message = message, grant = grant };
        current.Ready = true;
        current.ExpiresAtMs = expiry;
        // Data-only sessions (terminal lane, preview lane or power purpose) get no media tunables,
        // plan ceiling or TV display relay, and advertise a fixed support mask.
        var dataOnly = options.Lane == "terminal" || PreviewLane ||
            JsJson.Str(current.Intent["purpose"]) == "power";
        if (PreviewLane) {
            PreviewAllowance? allowance = null;
            // With no preview key the allowance stays null; a key that is present but unreadable
            // throws.
            if (message.ContainsKey("preview")) {
                allowance = PreviewAllowance.Read(message["preview"]);
                if (allowance is null) {
                    throw new InvalidOperationException(
                        "session-kernel-host-ready-preview-invalid");
                }
            }
            // The closure carries this request's generation into the preview policy callback.
            var previewGeneration = new PreviewClosure { previewGeneration = current.Binding.Generation, Session = scope };
            current.Preview = new HostPreviewSession(
                options.Preview,
                allowance,
                previewGeneration.SetPreviewPolicy);
            // Usage is only reported when the kernel granted a preview allowance.
            if (allowance is not null) {
                current.Usage = new PreviewUsageReporter(Now());
            }
        }
        // A missing plan leaves Plan null and PlanKnown false, so consumers can tell "no plan
        // sent" from a validated plan.
        current.Plan = message.ContainsKey("plan") ?
            AccountPlans.ValidateSessionPlanLimits(message["plan"]) : null;
        current.PlanKnown = message.ContainsKey("plan");
        current.Tunables = SessionTunables.Remember(message.ContainsKey("tunables") ?
            SessionTunables.Read(message["tunables"]) : SessionTunables.Default);
        current.ReadyAtMono = MonoClock.NowMs;
        if (QualityEligible(current)) current.NetworkType = SessionQualityApp.NetworkType();
        current.LocalGrantExpiry = JsJson.Str(grant["expiresAt"]);
        current.RenewalSequence = 0;
        Diagnostic("kernel-session-ready");
        // Any earlier deadline is cancelled before a new one is set to revoke the request once the
        // ready expiry passes.
        current.Deadline?.Invoke();
        current.Deadline = KernelLoop.Timeout(scope.RevokeActive,
            expiry - Now());
        Diagnostic("kernel-turn-started");
        JsonObject? turn;
        // A failed TURN request is not fatal: the session continues without relay credentials and
        // falls back to cached NAT probe URLs.
        try {
            turn = await ReadyTurnCredential(current);
        } catch {
            Diagnostic("kernel-turn-failed", "kernel-turn-request-failed");
            turn = null;
        }
        // Another request may have become active during the await; in that case this one stops
        // without error.
        if (!ReferenceEquals(active, current) || !options.IsCurrent()) return;
        if (turn is not null) {
            // The credential must be bound to this session, this host device and this controller
            // device, and must still be unexpired.
            if (JsJson.Str(turn["sessionId"]) != current.Binding.SessionId ||
                JsJson.Str(turn["hostDeviceId"]) != hostDeviceId ||
                JsJson.Str(turn["controllerDeviceId"]) !=
                    current.ControllerDeviceId ||
                JsDate.Parse(JsJson.Str(turn["expiresAt"])) <= Now()) {
                Diagnostic("kernel-turn-failed",
                    "kernel-turn-binding-invalid");
                throw new InvalidOperationException(
                    "session-kernel-host-turn-binding-invalid");
            }
            // The probe list is cloned because a JsonNode can have only one parent; the copy is
            // kept for sessions whose TURN request fails.
            if (turn["natProbeUrls"] is JsonArray natProbeUrls)
                lastNatProbeUrls = (JsonArray)natProbeUrls.DeepClone();
            Diagnostic("kernel-turn-ready");
        }
        current.Started = true;
        var binding = new SessionKernelInputBinding(current.Binding.SessionId,
            current.Binding.Generation, current.Binding.Nonce);
        var generation = current.Binding.Generation;
        scope.binding = binding;
        scope.generation = generation;
        scope.dataOnly = dataOnly;
        // A desktop transition exists only when both an input boundary and a desktop replacer are
        // configured; it stays live only while this request is the active, ready one.
        if (options.InputBoundary is not null && options.ReplaceDesktop is not null) {
            current.DesktopTransition = new SessionKernelDesktopTransition(binding,
                new SessionKernelDesktopTransition.Options {
                    Boundary = options.InputBoundary,
                    Live = () => ReferenceEquals(active, current) && active?.Ready == true,
                    Replace = options.ReplaceDesktop,
                    Send = scope.SendControlReply
                });
        }
        var grantCapabilities = (JsonArray)grant["capabilities"]!;
        scope.grantCapabilities = grantCapabilities;
        scope.privacyScreen = options.PrivacyScreen!;
        scope.selected = options.CurrentDisplaySource!;
        // The TV display relay is offered only to a plain remote session on the native process
        // media, and only when the current display source can be read.
        scope.native = (options.Media as SessionKernelProcessMedia)!;
        var input = new SessionKernelInputGate(binding,
            scope.CanInput,
            options.ApplyInput,
            options.InputBoundary);
        scope.input = input;
        // Display listing is offered only when both list and select callbacks exist, and
        // applications are wrapped so they work only while a control grant is active.
        var view = new SessionKernelViewGate(binding,
            scope.IsViewAllowed, new SessionKernelViewGate.Options {
                List = scope.ListSourcesAsync,
                TvDisplay = options.Lane is null && !dataOnly &&
                    JsJson.Str(current.Intent["purpose"]) is null or "remote"
                    && options.CurrentDisplaySource is not null &&
                    scope.native is not null ? scope.ReceiveTvDisplay : null,
                CursorState = options.CursorState,
                Select = options.SelectSource,
                Displays = options.ListDisplays is null ||
                    options.SelectDisplay is null ? null :
                    (scope.ListDisplaysAsync, scope.SelectDisplayAsync),
                Thumbnail = options.Thumbnail,
                Profile = (profile, alive) => scope.ApplyMediaProfileAsync(alive, profile),
                FocusedInput = scope.FocusInputAsync,
                MagicButtonFocus = options.MagicButtonFocus is null ? null :
                    scope.FocusMagicButtonAsync,
                Applications = options.Applications is null ? null :
                    new GatedApplications(options.Applications, scope.IsControlGrantActive),
                InputContext = scope.GetInputContextAsync,
                Wallpaper = null,
                HostTiming = scope.GetHostTimingAsync,
                NetworkStatus = scope.GetNetworkStatusAsync,
                MediaState = scope.GetMediaState,
                MediaFeedback = scope.ReportMediaFeedback,
                CodecFallback = scope.RequestH264FallbackAsync,
                CaptureCursor = scope.SetCaptureCursorAsync,
                PrivacyScreen = options.PrivacyScreen is null ? null : scope.SetPrivacyScreenAsync
            });
        scope.view = view;
        var preview = current.Preview;
        // The scope checks grant capabilities against this list when deciding which service
        // features count.
        string[] serviceCapabilities = ["visual.view", "input.control", "transfer.upload",
            "transfer.download", "clipboard.write", "system.restart", "system.shutdown"];
        scope.serviceCapabilities = serviceCapabilities;
        // Without an external host service, power and terminal owners are created in-process from
        // the grant's account and controller key fingerprint. The terminal owner key is
        // sessionId:generation:nonce, and its limit comes from the plan's terminalsPerHost when
        // present, otherwise null.
        var service = new SessionKernelServiceGate(binding,
            options.ServiceProtocol,
            scope.IsCapabilityAllowed,
            options.Services ?? new KernelServiceHandlers(),
            options.HostService is null ? new KernelPowerOwner(JsJson.Str(grant["accountId"])!,
                JsJson.Str(grant["controllerPublicKeyFingerprintSha256"])!) : null,
            options.HostService is null ? new KernelTerminalOwner(
                $"{binding.SessionId}:{binding.Generation}:{binding.Nonce}",
                JsJson.Str(grant["accountId"])!,
                current.ControllerDeviceId,
                JsJson.Str(grant["controllerPublicKeyFingerprintSha256"])!,
                JsJson.Str(current.ControllerIdentity["displayName"]) ?? "",
                current.Plan is { } terminalPlan &&
                    JsJson.Num(terminalPlan["terminalsPerHost"]) is { } terminalLimit ?
                    (int)terminalLimit : null) : null,
            preview is null ? null : (request, alive) => preview.Handle(request, alive));
        scope.service = service;
        // Teardown uses this hook to dispose the service gate.
        current.DisposeService = service.Dispose;
        NotifySession(current, "preparing");
        // The support mask has bit 1 for view, 2 for input and 4 for services; preview uses 21 and
        // data-only uses 5. For example, with an external host service and input.control granted,
        // the mask is 1|2 = 3.
        var supports = PreviewLane ? 21 : dataOnly ? 5 :
            1 | (Includes(grantCapabilities, "input.control") ? 2 : 0) |
            (options.HostService is null && grantCapabilities.Any(scope.HasServiceCapability) ? 4 : 0);
        var attempt = SessionKernelMessages.ConnectionAttemptId(
            current.Binding,
            current.ControllerDeviceId,
            hostDeviceId);
        scope.attempt = attempt;
        var iceServers = new JsonArray();
        // NAT probe URLs come from the fresh credential or the cached list and carry empty
        // credentials, while each TURN URL shares the credential's username and password. Every
        // node is cloned because JSON nodes cannot be attached to two parents.
        var probe = (turn is null ? lastNatProbeUrls : turn["natProbeUrls"]) as JsonArray;
        if (probe is not null) {
            foreach (var url in probe)
                iceServers.Add(new JsonObject { ["url"] = url?.DeepClone(),
                    ["username"] = "", ["credential"] = "" });
        }
        if (turn is not null) {
            foreach (var url in (JsonArray)turn["urls"]!) iceServers.Add(new JsonObject {
                ["url"] = url?.DeepClone(), ["username"] = turn["username"]!.DeepClone(),
                ["credential"] = turn["credential"]!.DeepClone()
            });
        }
        // Media lifetime is clamped to 1–900000 ms. An expiry 20 minutes away (1,200,000 ms)
        // becomes 900000, and one already past becomes 1.
        await options.Media.Start(new SessionKernelNativeSession(generation,
            attempt, supports, Math.Max(1, Math.Min(900000,
            expiry - Now())), iceServers) {
            Tunables = dataOnly ? null : current.Tunables.Adaptive,
            MediaPolicy = dataOnly ? null : current.Tunables.Media,
            PlanCeiling = dataOnly ? null : current.Plan is { } rungPlan ?
                new MediaCeiling((int)JsJson.Num(rungPlan["maxVideoHeight"])!.Value,
                    (int)JsJson.Num(rungPlan["maxFps"])!.Value) : null,
            LanCeiling = dataOnly ? null : current.Tunables.LanCeiling,
            Perf = dataOnly ? null : current.Tunables.Perf
        }, new SessionKernelNativeEvents {
            TransportReady = scope.NotifyConnected,
            Answer = scope.SendAnswer,
            Ice = scope.SendIceCandidate,
            FailureCode = scope.SetCancelCode,
            Failed = scope.HandleDesktopInputFailure,
            Control = scope.RelayControlMessage,
            SourceClosed = scope.OnSourceClosed,
            PreviewStatus = scope.ObservePreviewStatus,
            Service = scope.RelayServiceMessage
        });
        // If the request was superseded while media started, this generation's media is stopped
        // before leaving.
        if (!ReferenceEquals(active, current) || !options.IsCurrent()) {
            await options.Media.Stop(generation);
            return;
        }
        var previewNow = current.Preview;
        scope.previewNow = previewNow!;
        // Preview starts after media and is then polled at the configured interval, with one more
        // liveness check after its start completes.
        if (previewNow is not null) {
            await previewNow.Start();
            if (!ReferenceEquals(active, current) || !options.IsCurrent()) return;
            current.PreviewPoll = KernelLoop.Interval(
                scope.RefreshPreview, options.Preview!.SettingPollMs);
        }
        // Relay refresh runs only when a TURN credential was obtained.
        if (turn is not null) StartRelayRefresh(current, turn);
        // A plan without relayMaxBitrateKbps passes null as the relay ceiling.
        if (current.Plan is { } plan && !dataOnly) options.Media.SetPlanRelayCeiling(
            generation, plan["relayMaxBitrateKbps"] is null ? null :
            (int)JsJson.Num(plan["relayMaxBitrateKbps"])!.Value);
        options.OnState?.Invoke("session-ready");
        // Local grant renewal is scheduled only for renewal version 1 and only when a renewer is
        // configured.
        if (HostJs.Is(message["renewalVersion"], 1) && options.RenewLocalGrant is not null)
            ScheduleRenewal(current);
    }
}

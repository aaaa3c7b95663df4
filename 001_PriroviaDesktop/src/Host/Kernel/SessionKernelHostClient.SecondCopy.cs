using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Kernel;

// Other forms of Connect, End, ReadyAsync, StartRelayRefresh, Active and Channel that differ from
// the ones built in the SessionKernelHostClient pieces. This file is not compiled.
public sealed partial class SessionKernelHostClient
{
    private async Task Connect(long connectEpoch)
    {
        Diagnostic("kernel-token-started");
        PublicDeviceAccessGrant grant;
        try
        {
            grant = await tokens.GetGrant().WaitAsync(
                TimeSpan.FromMilliseconds(options.TokenTimeoutMs));
        }
        catch { Diagnostic("kernel-token-failed", "kernel-token-failed"); throw; }
        // A superseded attempt returns quietly after the token wait; the newer epoch owns the
        // connection from here on.
        if (!Current(connectEpoch)) return;
        Diagnostic("kernel-token-ready");
        // The channel must stay bound to this device and to the first account it authenticated as;
        // a token for another account aborts rather than rebinding.
        if (grant.DeviceId != hostDeviceId ||
            (boundAccountId != null && boundAccountId != grant.AccountId))
            throw new InvalidOperationException("session-kernel-host-account-rebound");
        boundAccountId = grant.AccountId;
        Diagnostic("kernel-channel-started");
        var channel = new Channel();
        socket = channel;
        // Each new channel starts a new network generation, so state tied to an earlier channel
        // can be told apart.
        networkGeneration++;
        var ready = KernelLoop.Deferred<bool>();
        var chain = Task.CompletedTask;
        var queued = 0;
        System.Action? heartbeat = null, heartbeatPoll = null, openTimeout = null;
        string? helloRequestId = null, upgradeRejection = null;
        void ArmOpenTimeout() => openTimeout = KernelLoop.Timeout(CheckOpenTimeout, options.IdleTimeoutMs);
        void CheckOpenTimeout()
        {
            // Until the handshake completes, a timeout is recorded as an upgrade rejection and the
            // transport is closed; an earlier rejection code is kept.
            if (!ready.Task.IsCompleted) { upgradeRejection ??= SessionKernelV1.ErrorOpenTimeout; channel.Transport?.Close(); }
        }
        void Arm()
        {
            heartbeat?.Invoke();
            heartbeatPoll?.Invoke();
            heartbeatPoll = heartbeat = null;
            heartbeat = KernelLoop.Timeout(() =>
            {
                // The same idle timer also enforces the open deadline if it fires before the
                // channel is ready.
                if (!ready.Task.IsCompleted)
                {
                    upgradeRejection ??= SessionKernelV1.ErrorOpenTimeout;
                    channel.Transport?.Close();
                    return;
                }
                Terminate(channel); Fail(SessionKernelV1.ErrorIdleTimeout);
                var closing = EndSafe(true);
                if (Current(connectEpoch)) ScheduleReconnect(connectEpoch);
            }, options.IdleTimeoutMs);
            // Polled at half the idle timeout. A non-terminal status re-arms both timers, and a
            // terminal reason tears the channel down and reconnects. A failed or late poll is
            // ignored and leaves the idle timer to decide.
            async Task check()
            {
                JsonObject status;
                try
                {
                    status = await options.PollStatus().WaitAsync(
                        TimeSpan.FromMilliseconds(options.ProbeTimeoutMs));
                }
                catch { return; }
                if (!Current(connectEpoch) || !ReferenceEquals(socket, channel)) return;
                if (!SessionKernelV1.TerminalReasons.Contains(JsJson.Str(status["reason"])))
                { Arm(); return; }
                Terminate(channel); Fail(SessionKernelV1.ErrorTerminalStatus);
                var closing = EndSafe(true);
                if (Current(connectEpoch)) ScheduleReconnect(connectEpoch);
            }
            var pollTimer = KernelLoop.Timeout(() => KernelLoop.Forget(check()),
                options.IdleTimeoutMs / 2.0);
            heartbeatPoll = () => KernelLoop.Cancel(pollTimer);
        }
        void Fail(string code)
        {
            if (!ready.Task.IsCompleted) { upgradeRejection ??= code; channel.Transport?.Close(); }
            openTimeout?.Invoke();
            Terminate(channel); Diagnostic("kernel-channel-failed", code);
            TerminalLost();
        }
        async Task Exchange(JsonObject message)
        {
            // Bounds how many messages may wait behind the chain at once; the 65th concurrent
            // caller is rejected with the rate-limited code rather than queued.
            const int MaximumUnscheduledMessages = 64;
            if (queued >= MaximumUnscheduledMessages)
                throw new InvalidOperationException(SessionKernelV1.DiagnosticRateLimited);
            Interlocked.Increment(ref queued);
            try { await chain; }
            catch { }
            finally { Interlocked.Decrement(ref queued); }
            // Rechecked after waiting, because the epoch, the current socket or the open state may
            // all have changed while earlier messages ran.
            if (!Current(connectEpoch) || !ReferenceEquals(socket, channel) || !SocketOpen(channel))
                throw new InvalidOperationException(SessionKernelV1.ErrorHostNotReady);
            await Handle(message);
            Arm();
        }
        void TerminalLost()
        {
            // Before the channel is ready, the loss is reported as an exception to whoever is
            // waiting, not as a reconnect.
            if (!ready.Task.IsCompleted) throw new InvalidOperationException(SessionKernelV1.ErrorNotReady);
            // Only the channel that is still current goes offline and schedules a reconnect;
            // closes from replaced channels are ignored.
            if (ReferenceEquals(socket, channel))
            {
                Terminate(channel); socket = null; online = false;
                options.OnState?.Invoke("offline");
                stopNetworkObservation?.Invoke(); stopNetworkObservation = null;
                if (Current(connectEpoch)) ScheduleReconnect(connectEpoch);
            }
        }
        void OnOpen()
        {
            openTimeout?.Invoke(); heartbeat?.Invoke(); heartbeatPoll?.Invoke();
            online = true; retryMs = 250;
            options.OnState?.Invoke("online");
        }
        void OnMessage(string payload, bool binary)
        {
            // Messages are handled strictly one after another by chaining each onto the previous
            // task, so a slow handler delays later messages instead of running alongside them.
            chain = KernelLoop.Guard(chain, async () =>
            {
                try
                {
                    await Receive(connectEpoch, payload, binary, Exchange, TerminalLost, onOpen: null);
                }
                catch (Exception failure) when (IsKernelError(failure))
                {
                    Fail(((KernelProtocolException)failure).Code); throw;
                }
                catch { Fail(SessionKernelV1.ErrorInvalidMessage); throw; }
            });
            // Observes the chain's fault so it never surfaces as an unobserved task exception; the
            // failure was already reported through Fail inside the guarded step.
            _ = chain.ContinueWith(_ => { },
                TaskContinuationOptions.OnlyOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously);
        }
        void OnChannelClosed() { Terminate(channel); TerminalLost(); }
        void SetUpgradeRejection(string code) => upgradeRejection = code;
        void OnChannelFailed() => OnChannelClosed();
        ArmOpenTimeout();
        try
        {
            channel.Transport = createTransport(new KernelChannelTransportOptions
            {
                Url = channelUrl, AccessToken = grant.AccessToken, Signal = channel.Abort.Token,
                Features = ["session-plan-v2", "session-plan-v3", "session-tunables-v1", "cancel-code-v1"],
                OnOpen = OnOpen,
                OnMessage = OnMessage,
                OnClose = OnChannelClosed,
                OnRouted = CheckOpenTimeout,
                OnRejected = SetUpgradeRejection,
                OnError = OnChannelFailed
            });
        }
        catch
        {
            openTimeout?.Invoke(); Diagnostic("kernel-channel-failed", "kernel-channel-failed");
            OnChannelClosed(); throw new InvalidOperationException("session-kernel-host-channel-failed");
        }
        await ready.Task;
    }

    /// <summary>
    /// Ends the live session once: active is cleared first so every later check sees no session and
    /// a second call only waits on media cleanup (and stops the TV display). Returns a task that
    /// completes after the cancel notice, socket close and earlier cleanup settle.
    /// </summary>
    private Task End(bool notify, string reason = "user", string? quality = null, string? code = null, bool normalTvDisconnect = false)
    {
        var current = active;
        active = null;
        if (current == null)
        {
            if (tvDisplay == null) return mediaCleanup;
            return Task.WhenAll(mediaCleanup, tvDisplay.Stop());
        }
        // The first recorded cancel code wins; a later End cannot overwrite it.
        if (current.CancelCode == null) current.CancelCode = code;
        ReportQuality(current, quality ?? QualityEndReason(notify, reason));
        // Cancelling Permission aborts pending permission prompts and the host-service turn
        // request, whose timeout is linked to this token.
        current.Permission.Cancel();
        current.DesktopTransition?.Retire();
        // Peer disposal may throw; teardown continues so the remaining resources are still
        // released.
        try { current.Peer?.Dispose(); } catch { /* Hidden-surface shutdown cannot retain media. */ }
        current.DisposeService?.Invoke();
        if (current.PrivacyRequested && options.PrivacyScreen != null)
        {
            try
            {
                // The privacy screen is turned off with a binding whose allowed check always
                // returns false, so the host callback cannot act on the retired session.
                KernelLoop.Forget(options.PrivacyScreen(new SessionKernelInputBinding(
                    current.Binding.SessionId,
                    current.Binding.Generation,
                    current.Binding.Nonce), false, static () => false));
            }
            catch { /* Host-only work must not block owned teardown. */ }
        }
        Diagnostic("kernel-session-closed", null);
        current.PreviewPoll?.Invoke();
        ReportPreviewUsage(current, true);
        current.Deadline?.Invoke();
        current.RenewalTimer?.Invoke();
        current.RelayRefresh?.Cancel();
        // The socket is captured now; later checks compare against it so a cancel is never sent
        // on, or terminate, a socket opened after this call.
        var closingSocket = socket;
        var cancelFields = new JsonObject { ["reason"] = reason };
        // The code field is only attached for media-failed cancels when the channel negotiated
        // cancel codes and no host service is delegating; it defaults to "other".
        if (reason == "media-failed" && closingSocket?.CancelCode == true && options.HostService == null)
            cancelFields["code"] = current.CancelCode ?? "other";
        if (notify && reason == "media-failed")
            Diagnostic("kernel-cancel-code", current.CancelCode ?? "other");
        Task closing = Task.CompletedTask;
        // With a delegated session signer, signing is asynchronous, so the cancel goes through
        // CloseSessionAsync; otherwise it is signed and sent inline.
        if (options.HostService?.SignSession != null)
        {
            closing = CloseSessionAsync();
        }
        else if (notify && ReferenceEquals(socket, closingSocket) && SocketOpen(closingSocket!) && options.IsCurrent())
        {
            try
            {
                var request = Sign(Bound(current.Intent, "Cancel", cancelFields));
                // Signing may run long enough for the state to change, so socket identity, no new
                // active session, an open socket and currency are all rechecked before sending.
                if (ReferenceEquals(socket, closingSocket) && active == null && SocketOpen(closingSocket!) &&
                    options.IsCurrent())
                    Send(request);
            }
            catch
            {
                // A cancel that cannot be signed or sent closes this socket, but only if no newer
                // socket or session has replaced it.
                if (ReferenceEquals(socket, closingSocket) && active == null) Terminate(closingSocket);
            }
        }
        var previous = mediaCleanup;
        // The new mediaCleanup task completes only after this teardown finishes, and it then
        // awaits the previous cleanup, so teardowns chain in order. RunContinuationsAsynchronously
        // keeps waiters off the completing thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        mediaCleanup = completion.Task;
        KernelLoop.Forget(mediaCleanup);
        return CloseSessionNotifyAsync();

        async Task CloseSessionAsync()
        {
            try
            {
                // closing starts as the completed task, so the first await here continues
                // immediately.
                await closing.ConfigureAwait(false);
                if (!notify || !ReferenceEquals(socket, closingSocket) || active != null ||
                    !SocketOpen(closingSocket!) || !options.IsCurrent()) return;
                var request = await SignAsync(Bound(current.Intent, "Cancel", cancelFields)).ConfigureAwait(false);
                if (ReferenceEquals(socket, closingSocket) && active == null && SocketOpen(closingSocket!) && options.IsCurrent())
                    Send(request);
            }
            catch
            {
                if (ReferenceEquals(socket, closingSocket) && active == null) Terminate(closingSocket);
            }
        }

        async Task CloseSessionNotifyAsync()
        {
            if (options.HostService?.SignSession != null)
            {
                // Public live-session cancellation precedes socket teardown.
                await TimedClose(CloseSessionAsync(), "cancel");
            }
            // Closing runs on the thread pool so a blocking transport close does not stall the
            // caller.
            await Task.Run(() => closingSocket?.Transport.Close());
            if (normalTvDisconnect)
            {
                var display = tvDisplay;
                if (display != null)
                {
                    await TimedClose(display.Stop(), "tv-display");
                    // The TV display reference is only cleared if no new socket took over while it
                    // was stopping.
                    if (ReferenceEquals(socket, closingSocket)) tvDisplay = null;
                }
            }
            completion.TrySetResult();
            await Swallow(previous);
            // The relaunch is scheduled only for a normal TV disconnect without a delegated
            // session signer, and only when PrepareTeardownRelaunch agrees.
            if (normalTvDisconnect && this.options.HostService?.SignSession == null && PrepareTeardownRelaunch())
                KernelLoop.ScheduleTeardownRelaunch();
        }
    }

    private async Task ReadyAsync(JsonObject message)
    {
        Diagnostic("kernel-ready-received");
        var current = active;
        // Every binding check runs before any state changes. Ready must be exactly false, so a
        // missing session also fails. The decision must serialize identically to the stored one
        // and carry the same signature. The lease epoch must match its pattern.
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
        // The expiry must be finite and in the future, and it may not exceed the grant's own
        // expiry. A ready message therefore cannot extend the session past the grant. An
        // unparsable date gives a non-finite value and fails here.
        if (grant is null || !double.IsFinite(expiry) || expiry <= Now() ||
            expiry > JsDate.Parse(JsJson.Str(grant["expiresAt"]))) {
            throw new InvalidOperationException(
                "session-kernel-host-ready-expired");
        }
        // Authority is checked again here because account or options state may have changed since
        // the request was authorized.
        if (!options.IsCurrent() ||
            options.AuthorizeSameAccountRequest(current.Authorization) == false) {
            throw new InvalidOperationException(
                "session-kernel-host-authority-changed");
        }
        // Session state is mutated only after all validation above has passed.
        current.Ready = true;
        current.ExpiresAtMs = expiry;
        // Terminal and preview lanes and the power purpose carry no media. They get no tunables,
        // ceilings or plan relay cap when media starts.
        var dataOnly = options.Lane == "terminal" || PreviewLane ||
            JsJson.Str(current.Intent["purpose"]) == "power";
        if (PreviewLane) {
            PreviewAllowance? allowance = null;
            // A missing preview field leaves the allowance null, so no usage reporter is created.
            // A field that is present but unreadable throws instead.
            if (message.ContainsKey("preview")) {
                allowance = PreviewAllowance.Read(message["preview"]);
                if (allowance is null) {
                    throw new InvalidOperationException(
                        "session-kernel-host-ready-preview-invalid");
                }
            }
            // The generation is captured so later policy calls target this session's generation.
            var previewGeneration = current.Binding.Generation;
            current.Preview = new HostPreviewSession(
                options.Preview,
                allowance,
                async policy =>
                    await options.Media.SetPreviewPolicy(
                        previewGeneration,
                        policy));
            if (allowance is not null) {
                current.Usage = new PreviewUsageReporter(Now());
            }
        }
        current.Plan = message.ContainsKey("plan") ?
            AccountPlans.ValidateSessionPlanLimits(message["plan"]) : null;
        // This separates an absent plan from a present one.
        current.PlanKnown = message.ContainsKey("plan");
        current.Tunables = SessionTunables.Remember(message.ContainsKey("tunables") ?
            SessionTunables.Read(message["tunables"]) : SessionTunables.Default);
        current.ReadyAtMono = MonoClock.NowMs;
        if (QualityEligible(current)) current.NetworkType = SessionQualityApp.NetworkType();
        current.LocalGrantExpiry = JsJson.Str(grant["expiresAt"]);
        current.RenewalSequence = 0;
        Diagnostic("kernel-session-ready");
        // Any earlier deadline is cancelled first so only one expiry timer runs. The delay is the
        // time remaining: an expiry 60000 ms ahead arms a 60 s timer.
        current.Deadline?.Invoke();
        current.Deadline = KernelLoop.Timeout(() => _ = ExpireAsync(current),
            expiry - Now());
        Diagnostic("kernel-turn-started");
        JsonObject? turn;
        try {
            // A failed credential request does not end the session. It continues without relay
            // credentials.
            turn = await ReadyTurnCredential(current);
        } catch {
            Diagnostic("kernel-turn-failed", "kernel-turn-request-failed");
            turn = null;
        }
        // The credential request is awaited, so the session may have been replaced or authority
        // lost meanwhile. Returning here starts nothing for a stale session.
        if (!ReferenceEquals(active, current) || !options.IsCurrent()) return;
        if (turn is not null) {
            // The credential must name this session, host and controller, and must not be expired.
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
            // The array is cloned because a JSON node can belong to only one parent.
            if (turn["natProbeUrls"] is JsonArray natProbeUrls)
                lastNatProbeUrls = (JsonArray)natProbeUrls.DeepClone();
            Diagnostic("kernel-turn-ready");
        }
        current.Started = true;
        var binding = new SessionKernelInputBinding(current.Binding.SessionId,
            current.Binding.Generation, current.Binding.Nonce);
        var generation = current.Binding.Generation;
        // The desktop transition exists only when both the input boundary and the replace callback
        // are supplied.
        if (options.InputBoundary is not null && options.ReplaceDesktop is not null) {
            current.DesktopTransition = new SessionKernelDesktopTransition(binding,
                new SessionKernelDesktopTransition.Options {
                    Boundary = options.InputBoundary,
                    Live = () => ReferenceEquals(active, current) && active?.Ready == true,
                    Replace = options.ReplaceDesktop,
                    Send = async line => await current.Sender.SendAsync(line)
                });
        }
        var grantCapabilities = (JsonArray)grant["capabilities"]!;
        var input = new SessionKernelInputGate(binding,
            () => ReferenceEquals(active, current) && active?.Ready == true,
            options.ApplyInput,
            options.InputBoundary);
        var view = new SessionKernelViewGate(binding,
            () => ReferenceEquals(active, current) && active?.Ready == true, new SessionKernelViewGate.Options {
                List = async alive => await options.Media.ListSources(generation, alive),
                TvDisplay = options.Lane is null && !dataOnly &&
                    JsJson.Str(current.Intent["purpose"]) is null or "remote"
                    && options.CurrentDisplaySource is not null &&
                    options.Media is SessionKernelProcessMedia native ?
                    async (source, attempt, alive) => await native.TvDisplay(
                        generation,
                        attempt,
                        options.CurrentDisplaySource() == source ? "on" : "off",
                        alive) : null,
                CursorState = options.CursorState,
                Select = options.SelectSource,
                Displays = options.ListDisplays is null ||
                    options.SelectDisplay is null ? null :
                    (options.ListDisplays, (display, alive) =>
                        options.SelectDisplay(generation, display, alive)),
                Thumbnail = options.Thumbnail,
                Profile = async (profile, alive) =>
                    await options.Media.SetProfile(generation, profile, alive),
                FocusedInput = async (attempt, alive) => await options.Media
                    .FocusedInput(generation, attempt, alive),
                MagicButtonFocus = options.MagicButtonFocus is null ? null :
                    async (attempt, alive) =>
                        await options.MagicButtonFocus(generation, attempt, alive),
                Applications = options.Applications is null ? null :
                    new GatedApplications(options.Applications,
                        () => ReferenceEquals(active, current) && active.Ready),
                InputContext = async (attempt, alive) => await options.Media
                    .InputContext(generation, attempt, alive),
                Wallpaper = null,
                HostTiming = async alive => await options.Media.HostTiming(
                    generation, alive),
                NetworkStatus = async alive => await options.Media.NetworkStatus(
                    generation, alive),
                MediaState = alive => options.Media.MediaState(generation, alive),
                MediaFeedback = feedback => options.Media.MediaFeedback(generation, feedback),
                CodecFallback = async alive => await options.Media.CodecFallback(generation, alive),
                CaptureCursor = async (visible, alive) => await options.Media.CaptureCursor(
                    generation, visible, alive),
                PrivacyScreen = options.PrivacyScreen is null ? null : async (enabled, alive) =>
                    await options.PrivacyScreen(enabled, alive)
            });
        var preview = current.Preview;
        string[] serviceCapabilities = ["visual.view", "input.control", "transfer.upload",
            "transfer.download", "clipboard.write", "system.restart", "system.shutdown"];
        var service = new SessionKernelServiceGate(binding,
            options.ServiceProtocol,
            command => ReferenceEquals(active, current) && active?.Ready == true &&
                Includes((JsonArray?)grant["capabilities"], command),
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
        // The dispose callback is kept so the service gate is torn down with the session.
        current.DisposeService = service.Dispose;
        NotifySession(current, "preparing");
        // Worked example: a media lane whose grant has input.control and transfer.upload, with no
        // HostService, gives 1|2|4 = 7. Without input.control and with a HostService, it gives 1.
        var supports = PreviewLane ? 21 : dataOnly ? 5 :
            1 | (Includes(grantCapabilities, "input.control") ? 2 : 0) |
            (options.HostService is null && grantCapabilities.Any(capability =>
                serviceCapabilities.Contains(JsJson.Str(capability))) ? 4 : 0);
        var attempt = SessionKernelMessages.ConnectionAttemptId(
            current.Binding,
            current.ControllerDeviceId,
            hostDeviceId);
        var iceServers = new JsonArray();
        // If the credential fetch failed, probe URLs remembered from an earlier session are
        // reused. Probe entries carry an empty username and credential.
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
            TransportReady = () => _ = OfferAsync(current),
            Answer = sdp => _ = AnswerAsync(current, sdp),
            Ice = candidate => _ = current.Sender.CommandAsync(new JsonObject {
                ["type"] = SessionKernelMessages.HostIce,
                ["generation"] = current.Binding.Generation,
                ["nonce"] = current.Binding.Nonce,
                ["candidate"] = candidate
            }),
            FailureCode = code => _ = FailedAsync(current, code),
            Failed = () => _ = EndAsync(current),
            Control = detail => current.Sender.SendAsync(
                new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "control", ["params"] =
                    new JsonObject { ["detail"] = detail } }),
            SourceClosed = closed => _ = SourceClosedAsync(current, closed),
            PreviewStatus = status => _ = previewStatus(current, status),
            Service = line => _ = ServiceRpcAsync(current, line)
        });
        // Start is awaited, so the session can change meanwhile. In that case the media just
        // started for this generation is stopped rather than left running.
        if (!ReferenceEquals(active, current) || !options.IsCurrent()) {
            await options.Media.Stop(generation);
            return;
        }
        var previewNow = current.Preview;
        if (previewNow is not null) {
            await previewNow.Start();
            // Preview start is awaited, so the session is checked again before the poll is armed.
            if (!ReferenceEquals(active, current) || !options.IsCurrent()) return;
            current.PreviewPoll = KernelLoop.Interval(
                () => _ = previewSettings(current), options.Preview.SettingPollMs);
        }
        if (turn is not null) StartRelayRefresh(current, turn);
        // The relay ceiling is cleared when the plan omits relayMaxBitrateKbps.
        if (current.Plan is { } plan && !dataOnly) options.Media.SetPlanRelayCeiling(
            generation, plan["relayMaxBitrateKbps"] is null ? null :
            (int)JsJson.Num(plan["relayMaxBitrateKbps"])!.Value);
        options.OnState?.Invoke("session-ready");
        // Renewal is scheduled only when renewalVersion is 1 and a renewal callback exists.
        if (HostJs.Is(message["renewalVersion"], 1) && options.RenewLocalGrant is not null)
            ScheduleRenewal(current);
    }

    private void StartRelayRefresh(Active current, JsonObject initial)
    {
        // Only one refresh schedule exists per session. Unsupported clears it, which allows a
        // later restart.
        if (current.RelayRefresh is not null) return;
        current.RelayRefresh = RelayCredentialRefresh.Schedule(new()
        {
            Initial = new(JsJson.Str(initial["username"]), JsJson.Str(initial["credential"]), JsJson.Str(initial["expiresAt"])),
            Live = () => active == current && options.IsCurrent() && current.Started && initial == current.Grant,
            Now = Now, SetTimer = options.RelayRefreshTimer ?? RelayCredentialRefresh.SystemTimer,
            Request = async () =>
            {
                using var response = await Post(new { sessionId = current.Session.SessionId, releaseFingerprint = options.ReleaseFingerprint, accountBaseUrl = options.BaseUrl, grant = current.Grant });
                var root = await ReadObject(response) ?? throw new InvalidOperationException();
                var relay = (JsonObject)root["relay"]!;
                return new RelayCredential(JsJson.Str(relay["username"]), JsJson.Str(relay["credential"]), JsJson.Str(relay["expiresAt"]));
            },
            Apply = result =>
            {
                // Relay updates need the ready timestamp to compute elapsed time since media
                // became ready.
                if (current.ReadyAtMono is not { } ready) throw new InvalidOperationException();
                return current.Media.UpdateRelayIceServers(
                    RelayIceServerUpdate.Media(result.Username, result.Credential, result.ExpiresAt,
                        MonoClock.NowMs - ready));
            },
            OnResult = result => { if (result.Outcome == RelayCredentialRefreshOutcome.Applied) initial = result.Credential!.ToJsonObject(); if (result.Outcome == RelayCredentialRefreshOutcome.Unsupported) current.RelayRefresh = null; }
        });
    }

    private sealed class Active
    {
        public long Generation;
        public SessionKernelInputBinding Binding = null!;
        public HostGrant Grant = HostGrant.Empty;
        public long ExpiresAtMs;
        public bool Control;
        public bool OfferReceived;
        public bool Started;
        public ulong? NextSeq;
        public ulong InitialAck = 1;
        public string? Bootstrap;
        public Channel? Socket;
        public TaskCompletionSource? Stopped;
        public HostPreviewSession? Preview;
        public ulong PreviewEpoch;
        public int ResizeInFlight;
        public ResizeSnapshot? PendingResize;
        public ulong ResizeSeq;
        public bool PreviewUnsubscribeQueued;
        public bool Canceling;
        public string? CancelCode;
        public KernelDesktopTransition? DesktopTransition;
        public bool PrivacyRequested;
        public bool TvRestrictedForPrivacy;
        public KernelMediaProfile? HighestMediaProfile;
        public string? TransitionApprovalId;
        public ulong TransitionStateSeq;
        public long TransitionExpiresAt;
        public bool TransitionConfirmedForCancel;
    }
    private sealed class Channel : IDisposable
    {
        public WebSocket Socket = null!;
        public CancellationTokenSource Cancel = null!;
        public byte[][]? InitialPackets;
        public int InitialCount;
        public Task? Reader;
        public TaskCompletionSource? Stopped;
        public int Closed;
    }
}

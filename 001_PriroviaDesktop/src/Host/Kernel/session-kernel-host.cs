/*
 * Accepts signed signalling messages for the active host session and drives automatic restarts of
 * the session kernel after fatal failures. AcceptSignal checks that the active entry is still
 * usable, validates the client message, verifies its signature against the controller key and
 * opens the envelope through the peer, then routes the body by kind to the media layer or to End.
 * SessionKernelHostRecovery hands out one ticket at a time per claim key. A ticket's Fatal retires
 * the session, and Retry then waits a growing delay before calling restart. Each restart that does
 * not lead to a fresh claim counts as another failure.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

public sealed partial class SessionKernelHostClient
{
    private async Task AcceptSignal(JsonObject message)
    {
        // The entry is read into a local so that after each await the code can compare it with the
        // live field and notice if it was replaced.
        Active activeEntry = active;
        if (activeEntry == null || !activeEntry.Ready || !activeEntry.Started || !Matches(activeEntry.Intent, message) || Now() >= activeEntry.ExpiresAtMs || !options.IsCurrent())
            throw new InvalidOperationException("session-kernel-host-signal-unavailable");
        JsonObject signal = SessionKernelMessages.ValidateClientMessage(message, Now());
        if (JsJson.Str(signal["type"]) != "Signal")
            throw new InvalidOperationException("session-kernel-host-signal-required");
        // The steps run in a set order: the message is validated, then its signature is checked
        // with the controller's SPKI key, and only then is the envelope decrypted.
        SessionKernelMessages.Verify(signal, JsJson.Str(activeEntry.ControllerIdentity["publicKeySpkiBase64"]));
        JsonObject body = activeEntry.Peer.Open(signal["envelope"]);
        string kind = JsJson.Str(body["kind"]);
        // The generation is captured before any await, so every media call targets the binding
        // that was current when the signal arrived.
        long sessionGeneration = activeEntry.Binding.Generation;
        // The body kind selects the action: session-init, ice-candidate and session-close each
        // act, ice-complete is accepted with no action, and any other kind throws.
        if (kind == "session-init")
        {
            Diagnostic("kernel-offer-received");
            JsonObject grant = activeEntry.Grant;
            // An offer is refused if one was already received, if the source is not the primary
            // screen, if the nonce differs from the binding, if a requested capability is not
            // granted, or if it carries slotId or requiredFrameBinding.
            if (
                activeEntry.OfferReceived
                || JsJson.Str(body["sourceId"]) != "screen:primary"
                || JsJson.Str(body["controllerNonce"]) != activeEntry.Binding.Nonce
                || ((JsonArray)body["requestedCapabilities"])
                    .Any(new CapabilityDenialCheck { grant = grant }.IsCapabilityMissing)
                || body.ContainsKey("slotId")
                || body.ContainsKey("requiredFrameBinding")
            )
                throw new InvalidOperationException("session-kernel-host-offer-invalid");
            // The flag is set before the awaits below, so a duplicate offer that arrives during
            // them is rejected.
            activeEntry.OfferReceived = true;
            string offerSdp = JsJson.Str(body["offerSdp"]);
            string purpose = JsJson.Str(activeEntry.Intent["purpose"]);
            // The terminal lane, the preview lane and power sessions must carry no media, so any
            // SDP that matches MediaLine is refused.
            if (
                (options.Lane == "terminal" || PreviewLane || purpose == "power")
                && MediaLine().IsMatch(offerSdp)
            )
                throw new InvalidOperationException(
                    "session-kernel-host-terminal-media-refused"
                );
            JsonObject requestedProfile = body["profile"] as JsonObject;
            // An explicit profile is used as given. Without one, a plan with maxVideoHeight 1080
            // yields "auto" at 30 fps, while a plan at 2160 or no plan yields no profile, which
            // skips the block below.
            KernelMediaProfile? kernelMediaProfile =
                ((requestedProfile == null) ? (activeEntry.Plan is JsonObject plan && JsJson.Num(plan["maxVideoHeight"]) < 2160.0 ? new KernelMediaProfile("auto", 30) : (KernelMediaProfile?)null) : new KernelMediaProfile(JsJson.Str(requestedProfile["quality"]), (int)JsJson.Num(requestedProfile["maxFps"])));
            if (
                options.Lane != "terminal"
                && !PreviewLane
                && purpose != "power"
                && Includes(grant["capabilities"], "visual.view")
                && kernelMediaProfile.HasValue
            )
            {
                KernelMediaProfile profile = kernelMediaProfile.GetValueOrDefault();
                KernelMediaProfile planned = PlanProfile(activeEntry, profile);
                // Only a profile supplied by the controller is recorded as requested; the "auto"
                // fallback gets null.
                planned.Requested = body["profile"] is JsonObject ? Requested(profile) : null;
                await options.Media.SetInitialMediaProfile(sessionGeneration, planned);
                // SetInitialMediaProfile is awaited, so the session may have been replaced,
                // cancelled or expired in the meantime; the offer is not submitted in that case.
                if (
                    !ReferenceEquals(active, activeEntry)
                    || activeEntry.Permission.IsCancellationRequested
                    || !options.IsCurrent()
                    || Now() >= activeEntry.ExpiresAtMs
                )
                    throw new InvalidOperationException(
                        "session-kernel-initial-profile-retired"
                    );
            }
            await options.Media.Offer(sessionGeneration, offerSdp);
            if (ReferenceEquals(active, activeEntry))
                Diagnostic("kernel-offer-submitted");
        }
        else if (kind == "ice-candidate")
            await options.Media.Ice(sessionGeneration, (JsonObject)body["candidate"]);
        else if (kind == "session-close")
        {
            await End(true, "user", "peer", null, false);
        }
        else if (kind != "ice-complete")
            throw new InvalidOperationException(
                "session-kernel-host-signal-kind-invalid"
            );
    }
}

public sealed record SessionKernelInputBinding(string SessionId, long Generation, string Nonce);

public sealed record SessionKernelInputOperation(string Kind, JsonObject Body);

public sealed class SessionKernelHostRecovery
{
    private readonly Func<Task> restart;
    private readonly IReadOnlyList<double> delays;
    /// <summary>
    /// Claim key of the current recovery run; a claim with a different key wipes the failure count.
    /// </summary>
    private string key;
    private Ticket current;
    private int failures;
    /// <summary>
    /// Cancel action for the pending restart timer; Stop invokes it and drops it.
    /// </summary>
    private Action timer;
    private readonly Action<string, string> diagnostic;
    /// <summary>
    /// Allows one outstanding claim at a time. Stop reopens it, and so does the step just before
    /// each restart.
    /// </summary>
    private bool permitClaim = true;

    public SessionKernelHostRecovery(
        Func<Task> restart,
        IReadOnlyList<double>? delays = null,
        Action<string, string>? diagnostic = null
    )
    {
        this.restart = restart;
        this.delays = delays ?? new FixedList<double>(new double[] { 1000, 3000, 10000 });
        this.diagnostic = diagnostic;
    }

    private void Observe(string stage) => SessionKernelDiagnostics.Emit(diagnostic, stage);

    public void Stop()
    {
        timer?.Invoke();
        timer = null;
        current = null;
        permitClaim = true;
    }

    public void Reset()
    {
        Stop();
        key = null;
        failures = 0;
    }

    public ISessionKernelRecoveryTicket Claim(
        string claimKey,
        Func<bool> isCurrent,
        Func<Task> retire
    )
    {
        if (key != claimKey)
        {
            Reset();
            key = claimKey;
        }
        // With the three default delays, claims are refused after the fourth failure until Reset
        // is called or a new key is used.
        if (!permitClaim || failures > delays.Count || !isCurrent())
            throw new InvalidOperationException("session-kernel-recovery-unavailable");
        permitClaim = false;
        Ticket ticket = new(this, isCurrent, retire);
        current = ticket;
        return ticket;
    }

    private void Retry(Ticket ticket)
    {
        if (!ReferenceEquals(current, ticket) || !ticket.IsCurrent())
            return;
        // The failure count selects the delay: 1 waits delays[0] (1000 by default), 3 waits 10000,
        // and 4 stops with an exhaustion diagnostic.
        failures++;
        if (failures > delays.Count)
        {
            Observe("kernel-recovery-exhausted");
            return;
        }
        Observe("kernel-recovery-scheduled");
        timer = KernelLoop.Timeout(
            () =>
            {
                timer = null;
                if (!ReferenceEquals(current, ticket) || !ticket.IsCurrent())
                    return;
                // Claims are reopened before restart so that it can claim a new ticket. That new
                // ticket replaces current, and the continuation below then does not retry; a
                // restart that makes no new claim counts as a further failure.
                permitClaim = true;
                Observe("kernel-recovery-restarting");
                Task task;
                try
                {
                    task = restart();
                }
                catch
                {
                    task = Task.FromException(new InvalidOperationException("session-kernel-restart-failed"));
                }
                task.ContinueWith(task =>
                {
                    // Reading Exception marks the fault as observed; the outcome matters only
                    // through the current check.
                    _ = task.Exception;
                    if (ReferenceEquals(current, ticket))
                    {
                        permitClaim = false;
                        Retry(ticket);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
            },
            delays[failures - 1]
        );
    }

    private sealed class Ticket(
        SessionKernelHostRecovery owner,
        Func<bool> isCurrent,
        Func<Task> retire
    ) : ISessionKernelRecoveryTicket
    {
        public bool Failed;
        public readonly Func<bool> IsCurrent = isCurrent;
        public readonly Func<Task> Retire = retire;

        /// <summary>
        /// A ticket stays valid while it is the owner's current ticket, has not failed, and its own
        /// currency check passes.
        /// </summary>
        public bool Valid() => ReferenceEquals(owner.current, this) && !Failed && IsCurrent();

        /// <summary>
        /// A ticket acts at most once. Retry is scheduled only if retiring succeeds; if retire
        /// fails, recovery stops for this ticket and only a diagnostic is emitted.
        /// </summary>
        public void Fatal()
        {
            if (Failed || !ReferenceEquals(owner.current, this) || !IsCurrent())
                return;
            Failed = true;
            Task task;
            try
            {
                task = Retire();
            }
            catch
            {
                task = Task.FromException(new InvalidOperationException("session-kernel-retire-failed"));
            }
            task.ContinueWith(task =>
            {
                _ = task.Exception;
                if (task.IsCompletedSuccessfully)
                    owner.Retry(this);
                else
                    owner.Observe("kernel-recovery-retirement-unconfirmed");
            }, CancellationToken.None, TaskContinuationOptions.None, SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
        }
    }
}

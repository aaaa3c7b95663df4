/*
 * Runs host account enrollment: it signs account proofs, checks server receipts and verifies them
 * before storing an active authority, suspends or blocks the runtime when verification or
 * revalidation fails, and retires the account through a self-logout port. The store's generation
 * number is the shared token: async steps capture it and drop their result once it has moved. A
 * separate activation-proof fence counter rises on each signed activate proof, so logout and
 * reconcile work captured earlier stops counting as current. After a logout, a background
 * reconcile polls self status at set delays and repeats self-logout if the account still reports
 * active. Handler() exposes these operations to the channel, while StartRevalidation and Stop
 * drive a periodic revalidation timer.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

public sealed class HostAccountEnrollmentRuntime(
    HostAccountEnrollmentStore store,
    HostAccountEnrollmentRuntimePorts ports,
    IReadOnlyList<double>? verificationRetryDelaysMs = null,
    double? revalidationIntervalMs = null,
    IReadOnlyList<double>? postLogoutReconcileDelaysMs = null)
{
    public const string EmbeddedHostAccountChannelArgument = "--embedded-controller-host-account-channel";
    /// <summary>
    /// How many Logout calls SelfLogout makes while each returns "superseded" before it gives up
    /// with host-account-logout-superseded.
    /// </summary>
    private const int SelfLogoutRounds = 2;
    private readonly HostAccountEnrollmentRuntimePorts ports = ports;
    /// <summary>
    /// Defaults to waits of 1000 and 3000 ms, so VerifyWithRetry makes up to three Verify calls; a
    /// supplied list may hold at most 4 entries, each a safe integer from 0 to 30000, or
    /// construction throws.
    /// </summary>
    private readonly IReadOnlyList<double> retryDelays = CheckedDelays(verificationRetryDelaysMs ?? new FixedList<double>(new[] { 1000d, 3000d }), 4, 30000d, "invalid-host-account-enrollment-retry-delays");
    /// <summary>
    /// Defaults to status checks 15000 ms and then 75000 ms after a logout; at most 3 entries, each
    /// 0 to 180000. An empty list turns the reconcile off.
    /// </summary>
    private readonly IReadOnlyList<double> reconcileDelays = CheckedDelays(postLogoutReconcileDelaysMs ?? new FixedList<double>(new[] { 15000d, 75000d }), 3, 180000d, "invalid-host-account-enrollment-reconcile-delays");
    /// <summary>
    /// 900000 ms is 15 minutes; zero or a negative value keeps StartRevalidation from starting a
    /// timer.
    /// </summary>
    private readonly double revalidationIntervalMs = revalidationIntervalMs ?? 900000d;
    /// <summary>
    /// Disposer returned by KernelLoop.Interval; Stop invokes it to end the timer.
    /// </summary>
    private Action? revalidationTimer;
    /// <summary>
    /// In-flight revalidation that concurrent Revalidate callers share instead of starting another.
    /// </summary>
    private Task? revalidating;
    /// <summary>
    /// Logout and reconcile work capture this value and treat any later change as being superseded
    /// by a new activation.
    /// </summary>
    private int activationProofFence;
    /// <summary>
    /// Lets KnownAccountId name an account that got an activate proof even before the store records
    /// it as active or verifying.
    /// </summary>
    private string? lastActivationProofAccountId;
    private CancellationTokenSource? reconcileAbort;
    private Task? reconciling;

    public HostAccountEnrollmentStore Store { get; } = store;

    private static IReadOnlyList<double> CheckedDelays(IReadOnlyList<double> delays, int maxCount, double maxDelay, string error)
    {
        // The count is checked first; a list such as [500, 1.5] fails because 1.5 is not a safe
        // integer, and so does any negative delay.
        if (delays.Count > maxCount || delays.Any(delay => !JsJson.IsSafeInteger(delay) || delay < 0 || delay > maxDelay))
        {
            throw new InvalidOperationException(error);
        }
        return delays;
    }

    private static Exception ChannelError(string code) => new HostAccountEnrollmentChannelException(code);

    /// <summary>
    /// Compares device id, fingerprint and SPKI text; a null other counts as a different key.
    /// </summary>
    private static bool SameKey(JsonObject identity, JsonObject? other) =>
        other != null && JsJson.Str(identity["deviceId"]) == JsJson.Str(other["deviceId"]) && JsJson.Str(identity["publicKeyFingerprintSha256"]) == JsJson.Str(other["publicKeyFingerprintSha256"]) && JsJson.Str(identity["publicKeySpkiBase64"]) == JsJson.Str(other["publicKeySpkiBase64"]);

    /// <summary>
    /// Returns at once when already cancelled and swallows cancellation during the delay, so
    /// callers resume normally and must check the token themselves.
    /// </summary>
    private static async Task DefaultWait(double milliseconds, CancellationToken signal)
    {
        if (signal.IsCancellationRequested)
        {
            return;
        }
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)), signal);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A Wait supplied through the ports replaces real delays.
    /// </summary>
    private Task Wait(double milliseconds, CancellationToken signal) => (ports.Wait ?? DefaultWait)(milliseconds, signal);

    public HostAccountEnrollmentChannelHandler Handler() => new()
    {
        Read = _ => Task.FromResult(new HostAccountEnrollmentRead((JsonObject)(ports.Identity() ?? throw ChannelError("host-account-identity-unavailable")).DeepClone(), Store.Current())),
        SignProof = (accountId, challenge, _) => SignProof(accountId, challenge),
        Activate = Activate,
        Suspend = (reason, _) => Suspend(reason),
        RetireAccount = RetireAccount
    };

    public int LogoutFence() => activationProofFence;
    public Task Settled() => reconciling ?? Task.CompletedTask;

    private Task<string> SignProof(string accountId, JsonObject challengeValue)
    {
        JsonObject identity = ports.Identity() ?? throw ChannelError("host-account-identity-unavailable");
        string canonical;
        string operation;
        try
        {
            // The challenge must name this account and this device; any failure other than a
            // channel exception becomes host-account-proof-rejected.
            JsonObject challenge = HostAccountEnrollmentContract.ValidateChallenge(challengeValue, new HostAccountEnrollmentChallengeExpectation(accountId, JsJson.Str(identity["deviceId"])!, null, null));
            HostAccountEnrollmentLocalState local = Store.Current();
            // An activate proof for one account is refused while a different account is active or
            // still verifying.
            if (JsJson.Str(challenge["operation"]) == "activate" && local.Phase is "active" or "verifying" && local.AccountId != accountId)
            {
                throw ChannelError("host-account-other-account-active");
            }
            operation = JsJson.Str(challenge["operation"])!;
            canonical = HostAccountEnrollmentContract.SerializeHostProof(challenge, identity);
        }
        catch (HostAccountEnrollmentChannelException)
        {
            throw;
        }
        catch (Exception)
        {
            throw ChannelError("host-account-proof-rejected");
        }
        // Identity is read again after serialization, so a key that changed meanwhile stops the
        // signing instead of signing text built from the old key.
        if (!SameKey(identity, ports.Identity()))
        {
            throw ChannelError("host-account-identity-unavailable");
        }
        if (operation == "activate")
        {
            // Success invalidates every already-signed unsolicited logout result,
            // whether remote logout starts before or after the server receipt.
            activationProofFence++;
            lastActivationProofAccountId = accountId;
            CancelPostLogoutReconcile();
        }
        // The fence has already moved by the time the signature is returned, so the caller can
        // never hold an activate proof that older logout work still treats as current.
        return Task.FromResult(ports.Sign(canonical));
    }

    private async Task<HostAccountEnrollmentLocalState> Activate(string accountId, JsonObject receipt, CancellationToken signal)
    {
        JsonObject identity = ports.Identity() ?? throw ChannelError("host-account-identity-unavailable");
        string? enrollmentId = JsJson.Str(receipt["enrollmentId"]);
        // The receipt must be active, carry an enrollment id, and match this account, device id
        // and key fingerprint.
        if (JsJson.Str(receipt["accountId"]) != accountId || JsJson.Str(receipt["state"]) != "active" || enrollmentId == null || JsJson.Str(receipt["hostDeviceId"]) != JsJson.Str(identity["deviceId"]) || JsJson.Str(receipt["hostPublicKeyFingerprintSha256"]) != JsJson.Str(identity["publicKeyFingerprintSha256"]))
        {
            throw ChannelError("host-account-receipt-invalid");
        }

        HostAccountEnrollmentLocalState existing = Store.Current();
        HostAccountEnrollmentAuthority? previousAuthority = Store.ActiveAuthority();
        if ((previousAuthority != null && previousAuthority.AccountId != accountId) || (existing.Phase == "verifying" && existing.AccountId != accountId))
        {
            throw ChannelError("host-account-other-account-active");
        }
        double epoch = JsJson.Num(receipt["epoch"])!.Value;
        // A receipt for the same enrollment, epoch and key as the stored authority returns the
        // current state without verifying again.
        if (previousAuthority != null && previousAuthority.EnrollmentId == enrollmentId && previousAuthority.Epoch == epoch && previousAuthority.HostDeviceId == JsJson.Str(identity["deviceId"]) && previousAuthority.HostPublicKeyFingerprintSha256 == JsJson.Str(identity["publicKeyFingerprintSha256"]))
        {
            return existing;
        }
        // Read before BeginVerification changes the phase; it decides at the end whether a failed
        // check must also suspend the runtime.
        bool wasActive = existing.Phase == "active";

        HostEnrollmentVerificationExpectation expected = new(accountId, JsJson.Str(identity["deviceId"])!, JsJson.Str(identity["publicKeyFingerprintSha256"])!, enrollmentId, epoch);
        // The returned generation token goes stale as soon as another store transition happens,
        // which drops this activation's outcome.
        int token = Store.BeginVerification(accountId);
        string verdict = await VerifyWithRetry(expected, token, signal);
        // When superseded, the current state is returned untouched; when only the key changed,
        // this verification is abandoned as inactive.
        if (token != Store.Generation() || !SameKey(identity, ports.Identity()))
        {
            if (token == Store.Generation())
            {
                Store.Abandon(token, "inactive", "host-identity-unavailable");
            }
            return Store.Current();
        }
        if (verdict == "active")
        {
            // The Now port supplies Unix milliseconds when present, otherwise the system clock is
            // used.
            string confirmedAt = JsDate.ToIsoString(ports.Now?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (!Store.Confirm(token, new HostAccountEnrollmentAuthority(accountId, expected.HostDeviceId, expected.HostPublicKeyFingerprintSha256, JsJson.Str(receipt["controllerDeviceId"]), enrollmentId, epoch, confirmedAt)))
            {
                return Store.Current();
            }
            // Confirm() stores the active generation synchronously. A logout fired by
            // the runtime callback below observes the fresh OPEN generation.
            int committed = Store.Generation();
            HostAccountEnrollmentAuthority authority = Store.ActiveAuthority()!;
            // The runtime callback is the authority-bound transport-open; account,
            // enrollment, epoch, and public key cannot be supplied as caller payload.
            try
            {
                // The predicate lets the runtime check later that this committed generation is
                // still the active one.
                await ports.ActivateRuntime(authority, () => Store.Generation() == committed && Store.Current().Phase == "active");
            }
            catch (Exception)
            {
                // A runtime failure does not change the durable provider lifecycle.
            }
            return Store.Current();
        }
        else if (verdict == "inactive")
        {
            Store.Abandon(token, "blocked", "self-status-inactive");
        }
        else if (verdict == "mismatch")
        {
            Store.Abandon(token, "blocked", "self-status-mismatch");
        }
        else if (verdict == "account-mismatch")
        {
            Store.Abandon(token, "blocked", "authenticated-account-mismatch");
        }
        else
        {
            // "unavailable" and any unknown verdict leave the phase inactive; only the three
            // verdicts above block.
            Store.Abandon(token, "inactive", "verification-unavailable");
        }
        // Losing proof/clock confidence is a remote reconnect-revocation event.
        /* A connect already in flight may have crossed the previous proof boundary.
           Suspension marks the generation stopped and keeps that resolver unusable. */
        if (wasActive)
        {
            await SuspendQuietly("host-account-enrollment-verification-failed");
        }
        return Store.Current();
    }

    private async Task SuspendQuietly(string reason)
    {
        try
        {
            await ports.SuspendRuntime(reason);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Retries only "unavailable" (a thrown Verify counts as that). With the defaults: call, wait
    /// 1000, call, wait 3000, call; on the third failure attempt is 2, equal to Count, so
    /// "unavailable" is returned. Cancellation or a generation change returns "unavailable" before
    /// the next call.
    /// </summary>
    private async Task<string> VerifyWithRetry(HostEnrollmentVerificationExpectation expected, int token, CancellationToken signal)
    {
        int attempt = 0;
        for (;;)
        {
            if (signal.IsCancellationRequested || token != Store.Generation())
            {
                return "unavailable";
            }
            string verdict;
            try
            {
                verdict = await ports.Verify(expected, signal);
            }
            catch (Exception)
            {
                verdict = "unavailable";
            }
            if (verdict != "unavailable" || attempt >= retryDelays.Count)
            {
                return verdict;
            }
            await Wait(retryDelays[attempt], signal);
            attempt += 1;
        }
    }

    private string? KnownAccountId()
    {
        HostAccountEnrollmentLocalState local = Store.Current();
        // Falls back to the last account given an activate proof, so a logout soon after signing
        // can still reconcile that account.
        return local.Phase is "active" or "verifying" && local.AccountId != null ? local.AccountId : lastActivationProofAccountId;
    }

    private async Task<HostAccountEnrollmentLocalState> Suspend(string reason)
    {
        // Read account identity before the transition erases the bounded OPEN lease.
        string? accountId = KnownAccountId();
        Store.Suspend(reason);
        await SuspendQuietly($"host-account-enrollment-{reason}");
        // Only a logout schedules a status reconcile; any other reason cancels one already
        // pending.
        if (reason == "logout")
        {
            SchedulePostLogoutReconcile(accountId);
        }
        else
        {
            CancelPostLogoutReconcile();
        }
        return Store.Current();
    }

    private async Task<HostAccountEnrollmentRetirement> RetireAccount(string accountId, CancellationToken signal)
    {
        // Captured first so an activate proof signed during logout makes isCurrent false and the
        // logout ends as superseded.
        int fence = activationProofFence;
        CancelPostLogoutReconcile();
        Store.Suspend("logout");
        int suspended = Store.Generation();
        // An explicit, or local self-initiated, logout may still need this accepted
        // transport for server-acknowledged remote cleanup. Stop the locally bounded
        // resolver only after the typed retirement promise settles.
        try
        {
            HostAccountEnrollmentSelfPort self = ports.Self ?? throw ChannelError("host-account-self-logout-unavailable");
            string cleanup = await SelfLogout(self, accountId, () => activationProofFence == fence && !signal.IsCancellationRequested, signal);
            // Terminal host action trumps a delayed remote rejection. Preserve a
            // revocation complete through the retained accepted action.
            if (cleanup != "retirement-incomplete" && Store.Generation() == suspended)
            {
                Store.Suspend("host-logout");
            }
            return new HostAccountEnrollmentRetirement(cleanup, Store.Current());
        }
        finally
        {
            // Runs even when SelfLogout throws, but leaves the runtime alone if a new activation
            // has made the phase active meanwhile.
            if (Store.Current().Phase != "active")
            {
                await SuspendQuietly("host-account-enrollment-logout");
            }
            // An accepted result keeps a window for late device-mapping revocations
            // and server clock-skew.
            if (activationProofFence == fence)
            {
                SchedulePostLogoutReconcile(accountId);
            }
        }
    }

    /// <summary>
    /// A thrown Logout becomes host-account-logout-superseded if no longer current, otherwise
    /// host-account-operation-failed; any outcome other than "superseded", including
    /// "retirement-incomplete", is reported through a diagnostic and returned.
    /// </summary>
    private async Task<string> SelfLogout(HostAccountEnrollmentSelfPort self, string accountId, Func<bool> isCurrent, CancellationToken signal)
    {
        for (int round = 0; round < SelfLogoutRounds; round++)
        {
            string outcome;
            try
            {
                outcome = await self.Logout(accountId, isCurrent, signal);
            }
            catch (Exception)
            {
                if (!isCurrent())
                {
                    throw ChannelError("host-account-logout-superseded");
                }
                ports.Diagnostic?.Invoke("host.account-enrollment.self-logout-failed");
                throw ChannelError("host-account-operation-failed");
            }
            if (!isCurrent())
            {
                throw ChannelError("host-account-logout-superseded");
            }
            if (outcome != "superseded")
            {
                ports.Diagnostic?.Invoke($"host.account-enrollment.self-logout-{outcome}");
                return outcome;
            }
        }
        ports.Diagnostic?.Invoke("host.account-enrollment.self-logout-superseded");
        throw ChannelError("host-account-logout-superseded");
    }

    /// <summary>
    /// Both the channel's "logout" code and the host's own "host-logout" code count as logged out.
    /// </summary>
    private bool LoggedOut() => Store.Current() is { Phase: "suspended", Code: "logout" or "host-logout" };

    private void CancelPostLogoutReconcile()
    {
        // Cancelling wakes any pending Wait, which then returns, and the loop's IsStillCurrent
        // check ends the run.
        reconcileAbort?.Cancel();
        reconcileAbort = null;
    }

    private void SchedulePostLogoutReconcile(string? accountId)
    {
        CancelPostLogoutReconcile();
        HostAccountEnrollmentSelfPort? self = ports.Self;
        // Without a self port, a known account or any delay there is nothing to reconcile, so
        // nothing is scheduled.
        if (self == null || accountId == null || reconcileDelays.Count == 0)
        {
            return;
        }
        int fence = activationProofFence;
        CancellationTokenSource abort = new();
        reconcileAbort = abort;
        Task? run = null;
        run = ReconcileActivationCommitAfterLogout();
        // A run that already finished is not stored, so Settled never returns a completed task
        // left over from it.
        reconciling = run.IsCompleted ? null : run;

        // The run stops once it is cancelled, a new activation proof is signed, or the store
        // leaves the logged-out state.
        bool IsStillCurrent() => !abort.IsCancellationRequested && activationProofFence == fence && LoggedOut();

        async Task ReconcileActivationCommitAfterLogout()
        {
            try
            {
                try
                {
                    // With the defaults: wait 15 s and check status; if not active, wait 75 s and
                    // check once more; the loop ends after the last delay.
                    foreach (double delay in reconcileDelays)
                    {
                        await Wait(delay, abort.Token);
                        if (!IsStillCurrent())
                        {
                            break;
                        }
                        string state;
                        try
                        {
                            HostSelfStatus status = await self.Status(accountId, IsStillCurrent, abort.Token);
                            state = status.State;
                        }
                        catch (Exception)
                        {
                            if (!IsStillCurrent())
                            {
                                break;
                            }
                            // A failed status check only moves on to the next delay.
                            continue;
                        }
                        if (!IsStillCurrent())
                        {
                            break;
                        }
                        if (state != "active")
                        {
                            continue;
                        }
                        ports.Diagnostic?.Invoke("host.account-enrollment.post-logout-active");
                        // Generation is captured so a store change during the repeated logout
                        // keeps it from overwriting the newer state.
                        int suspended = Store.Generation();
                        try
                        {
                            string revoked = await SelfLogout(self, accountId, IsStillCurrent, abort.Token);
                            // "retirement-incomplete" leaves the store as it is; other outcomes
                            // record the host-logout code.
                            if (revoked != "retirement-incomplete" && Store.Generation() == suspended && IsStillCurrent())
                            {
                                Store.Suspend("host-logout");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Fields are cleared only if they still point at this run, since a newer schedule
                // may have replaced them.
                if (ReferenceEquals(reconcileAbort, abort))
                {
                    reconcileAbort = null;
                }
                if (reconciling != null && ReferenceEquals(reconciling, run))
                {
                    reconciling = null;
                }
            }
        }
    }

    /// <summary>
    /// Single-flight: a call made while a revalidation is running returns that same task.
    /// </summary>
    public Task Revalidate(CancellationToken signal = default)
    {
        if (revalidating != null)
        {
            return revalidating!;
        }
        Task task = RevalidateOnce();
        // A run that completed synchronously, such as one with no active authority, is returned
        // directly and never stored.
        if (task.IsCompleted)
        {
            return task;
        }
        revalidating = task;
        return Finish(task);

        async Task Finish(Task active)
        {
            try
            {
                await active;
            }
            finally
            {
                if (ReferenceEquals(revalidating, active))
                {
                    revalidating = null;
                }
            }
        }

        async Task RevalidateOnce()
        {
            HostAccountEnrollmentAuthority? authority = Store.ActiveAuthority();
            if (authority == null)
            {
                return;
            }
            int token = Store.Generation();
            string wished;
            try
            {
                wished = await ports.Verify(new HostEnrollmentVerificationExpectation(authority.AccountId, authority.HostDeviceId, authority.HostPublicKeyFingerprintSha256, authority.EnrollmentId, authority.Epoch), signal);
            }
            catch (Exception)
            {
                wished = "unavailable";
            }
            // The store is left alone when it changed during Verify or when the verdict is active
            // or unavailable; only definite negative verdicts block.
            if (token != Store.Generation() || wished is "active" or "unavailable")
            {
                return;
            }
            // "inactive" and "mismatch" map to their own codes; any other verdict, including
            // "account-mismatch", maps to authenticated-account-mismatch.
            Store.Block(wished == "inactive" ? "self-status-inactive" : wished == "mismatch" ? "self-status-mismatch" : "authenticated-account-mismatch");
            try
            {
                ports.Diagnostic?.Invoke($"host.account-enrollment.revalidation-{wished}");
            }
            catch (Exception)
            {
            }
            await SuspendQuietly("host-account-enrollment-revalidation-failed");
        }
    }

    public async Task RuntimeRevoked()
    {
        string current = Store.Current().Phase;
        // Only an active or verifying enrollment is blocked; other phases are left as they are.
        if (current is not ("active" or "verifying"))
        {
            return;
        }
        Store.Block("host-account-not-bound");
        await SuspendQuietly("host-account-enrollment-not-bound");
    }

    public void StartRevalidation()
    {
        if (revalidationTimer != null || revalidationIntervalMs <= 0)
        {
            return;
        }
        // Each tick starts Revalidate without awaiting it; a tick that arrives during a running
        // check joins that check.
        revalidationTimer = KernelLoop.Interval(() => KernelLoop.Forget(Revalidate()), revalidationIntervalMs);
    }

    public void Stop()
    {
        // Calling the disposer ends the interval; the post-logout reconcile is cancelled as well.
        revalidationTimer?.Invoke();
        revalidationTimer = null;
        CancelPostLogoutReconcile();
    }
}

/*
 * Enrolls this machine's host device into an account, cancels unfinished enrollments, and retires
 * the host, each through a signed challenge-and-answer exchange over HTTP. Each operation first
 * builds a context that pins the owner session and rechecks that the account and caller are still
 * current. It then asks the server for a challenge, gathers a host proof and a controller
 * signature, checks both locally against their public keys, and posts them. Activations in flight
 * are kept in an in-memory list keyed by challenge id. Logout uses that list to send signed
 * cancellations first, then retries deactivation on a fixed set of challenge codes and maps some
 * other codes to outcomes.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Enrollment;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Embedded;

/// Desktop-controller side of host account enrollment. It keeps the pending
/// activations of this process in memory so that a logout can cancel them
/// before the host is retired from the account.
public sealed class BundledHostAccountService(IBundledHostOwnerAccount owner)
{
    private IBundledHostOwnerAccount Owner { get; } = owner;
    /// <summary>
    /// When the list grows past this cap, TrackPending drops entries from the front, so the 17th
    /// tracked activation evicts the oldest one.
    /// </summary>
    private const int MaxPendingActivations = 16;
    /// <summary>
    /// Activate snapshots this value and treats its call as stale once the live value differs from
    /// the snapshot.
    /// </summary>
    private int activationGeneration;
    /// <summary>
    /// Insertion order matters: eviction removes index 0, and replacing a duplicate challenge id
    /// keeps its old position.
    /// </summary>
    private readonly List<(string ChallengeId, PendingActivation Activation)> pending = [];

    /// <summary>
    /// Holds everything CancelPending needs to build a signed cancellation later, without the
    /// caller having to supply the challenge again.
    /// </summary>
    private sealed record PendingActivation(
        string AccountId,
        string HostDeviceId,
        string HostPublicKeyFingerprintSha256,
        JsonObject Challenge);
    /// <summary>
    /// Challenge codes on which Logout calls DeactivateOnce again with a fresh challenge; the array
    /// length also caps the loop at three attempts.
    /// </summary>
    private static readonly string[] LogoutRetryCodes =
    [
        "host-account-enrollment-challenge-unavailable",
        "host-account-enrollment-challenge-expired",
        "host-account-enrollment-challenge-stale",
    ];
    /// <summary>
    /// Codes that LogoutFailure rewrites into a single owner-session-unavailable error.
    /// </summary>
    private static readonly string[] OwnerSessionFailureCodes =
    [
        "account-auth-required",
        "desktop-account-authentication-required",
        "native-oidc-access-token-missing",
        "host-account-enrollment-owner-session-unavailable",
    ];

    /// <summary>
    /// AssertCurrent throws the cancelled error as soon as the session pin, the account sign-in or
    /// the caller's guard no longer holds.
    /// </summary>
    private sealed record Context(
        HostAccountEnrollmentHttpClient Client,
        JsonObject Controller,
        Action AssertCurrent);

    private static Exception Fail(string code, string message) =>
        new AccountDeviceContractException(code, message);
    private static Exception Cancelled() => Fail(
        "host-account-enrollment-cancelled",
        "账号状态已变化，已停止本次电脑登记。");
    /// <summary>
    /// Any other exception type yields null, which Logout treats as a reason to stop retrying.
    /// </summary>
    private static string? Code(Exception error) {
        return error is AccountDeviceContractException contractError
            ? contractError.Code
            : null;
    }

    public int PendingActivations => pending.Count;

    /// <summary>
    /// Validates the host, pins the context, requests an "activate" challenge, gathers both
    /// signatures, tracks the attempt, then posts the activation.
    /// </summary>
    public async Task<JsonObject> Activate(BundledHostAccountCallOptions options) {
        var hostIdentity = HostAccountEnrollmentContract.ValidateHostIdentity(options.HostIdentity.DeepClone());
        var generation = activationGeneration;
        // A missing caller guard counts as current, so only the generation snapshot can mark the
        // call stale.
        bool CurrentContext() => generation == activationGeneration && (options.IsCurrent?.Invoke() ?? true);
        var context = await EnrollmentContext(options.AccountId, CurrentContext);
        // A platform mismatch is refused before any challenge is requested from the server.
        if (JsJson.Str(context.Controller["platform"]) != JsJson.Str(hostIdentity["platform"])) {
            throw Fail("host-account-enrollment-controller-unavailable", "桌面控制端与本机被控端平台不一致。");
        }
        var hostDeviceId = JsJson.Str(hostIdentity["deviceId"])!;
        var fingerprint = JsJson.Str(hostIdentity["publicKeyFingerprintSha256"])!;
        var challenge = await context.Client.RequestChallenge(new JsonObject {
            ["schemaVersion"] = 1,
            ["operation"] = "activate",
            ["hostDeviceId"] = hostDeviceId,
            ["controllerDeviceId"] = JsJson.Str(context.Controller["deviceId"]),
        }, options.Signal);

        // The host proof is taken before the controller signature. Each helper rechecks
        // AssertCurrent after signing, so a logout or account switch during signing stops the
        // call.
        var hostSignature = await HostProof(options.SignHostProof, challenge, hostIdentity, context.AssertCurrent);
        var controllerSignature = await ControllerSignature(
            HostAccountEnrollmentContract.SerializeControllerProof(challenge, fingerprint, context.Controller),
            context.Controller,
            context.AssertCurrent);
        // This final check keeps a stale call from adding an entry to the pending list.
        context.AssertCurrent();
        // The entry is tracked before the HTTP request, so a logout that runs while the request is
        // outstanding can find and cancel it.
        TrackPending(new PendingActivation(
            options.AccountId,
            hostDeviceId,
            fingerprint,
            challenge));
        var answer = await context.Client.Activate(new JsonObject {
            ["schemaVersion"] = 1,
            ["challenge"] = challenge.DeepClone(),
            ["hostIdentity"] = hostIdentity.DeepClone(),
            ["hostSignatureBase64"] = hostSignature,
            ["controllerSignatureBase64"] = controllerSignature,
        }, options.Signal);
        // This is reached only on success. It removes by account and host device instead of by
        // challenge id, so older entries for the same pair go too. A failed request leaves its
        // entry for later cancellation.
        pending.RemoveAll(item =>
            item.Activation.AccountId == options.AccountId &&
            item.Activation.HostDeviceId == hostDeviceId);
        return answer;
    }

    /// <summary>
    /// Cancels an activation whose challenge the caller supplies. The challenge must validate as an
    /// "activate" challenge for this account and host device, and CancelPending then requires that
    /// the current controller issued it.
    /// </summary>
    public Task<JsonObject> CancelActivation(
        string accountId,
        JsonObject hostIdentityValue,
        JsonObject challengeValue,
        Func<bool>? isCurrent = null,
        CancellationToken signal = default) {
        var hostIdentity = HostAccountEnrollmentContract.ValidateHostIdentity(hostIdentityValue.DeepClone());
        var challenge = HostAccountEnrollmentContract.ValidateChallenge(
            challengeValue.DeepClone(),
            new HostAccountEnrollmentChallengeExpectation(
                accountId,
                JsJson.Str(hostIdentity["deviceId"])!,
                null,
                "activate"
            )
        );
        // Freshness here depends only on the caller's guard, because no activation generation is
        // involved.
        return CancelPending(
            accountId,
            challenge,
            JsJson.Str(hostIdentity["publicKeyFingerprintSha256"])!,
            () => isCurrent?.Invoke() ?? true,
            signal
        );
    }

    /// Process-local cancellation for the activation calls that this owner
    /// process started.
    public async Task<List<JsonObject>> CancelInFlightActivations(
        string accountId,
        JsonObject hostIdentityValue,
        Func<bool>? isCurrent = null,
        CancellationToken signal = default) {
        var hostIdentity = HostAccountEnrollmentContract.ValidateHostIdentity(hostIdentityValue.DeepClone());
        var answers = new List<JsonObject>();
        // Iterating a copy is needed because CancelPending removes entries from pending while the
        // loop is still running.
        var snapshot = pending
            .Select(item => (item.ChallengeId, item.Activation))
            .ToList();
        // Never relax the account check: after an owner switch the old process
        // may also hold a same-device challenge for the next account.
        foreach (var item in snapshot) {
            var activation = item.Activation;
            if (activation.AccountId != accountId ||
                activation.HostDeviceId != JsJson.Str(hostIdentity["deviceId"])) {
                continue;
            }
            // Failures are swallowed only once the caller is stale. While it is current, the first
            // error is rethrown and the remaining entries are not attempted.
            try {
                var answer = await CancelPending(
                    accountId,
                    (JsonObject)activation.Challenge.DeepClone(),
                    activation.HostPublicKeyFingerprintSha256,
                    () => isCurrent?.Invoke() ?? true,
                    signal
                );
                answers.Add(answer);
            } catch {
                if (isCurrent?.Invoke() ?? true) {
                    throw;
                }
            }
        }
        return answers;
    }

    /// <summary>
    /// Cancels this process's in-flight activations for the account and host, then retires the
    /// host, retrying on challenge-timing codes.
    /// </summary>
    public async Task<BundledHostAccountLogoutOutcome> Logout(BundledHostAccountCallOptions options) {
        // Unlike the guard passed down to deactivation, this check also treats a cancelled token
        // as stale, and that decides between retrying and a cancelled failure.
        bool CurrentCaller() => (options.IsCurrent?.Invoke() ?? true) && !options.Signal.IsCancellationRequested;
        var hostIdentity = HostAccountEnrollmentContract.ValidateHostIdentity(options.HostIdentity.DeepClone());
        int cancelledActivations;
        try {
            // Cancel the activations this process still has in flight before
            // the host is retired.
            var cancelled = await CancelInFlightActivations(
                options.AccountId,
                hostIdentity,
                () => options.IsCurrent?.Invoke() ?? true,
                options.Signal
            );
            // Only answers whose outcome is exactly "cancelled" are counted; other outcomes are
            // ignored.
            cancelledActivations = cancelled.Count(answer =>
                JsJson.Str(answer["outcome"]) == "cancelled");
        } catch (Exception error) {
            // Any failure while cancelling aborts the logout before deactivation is attempted.
            throw LogoutFailure(error, options.AccountId, CurrentCaller);
        }
        Exception? lastError = null;
        for (var attempt = 0; attempt < LogoutRetryCodes.Length; attempt += 1) {
            try {
                bool RetireCurrent() => options.IsCurrent?.Invoke() ?? true;
                var retired = await DeactivateOnce(new BundledHostAccountCallOptions {
                    AccountId = options.AccountId,
                    HostIdentity = hostIdentity,
                    SignHostProof = options.SignHostProof,
                    IsCurrent = RetireCurrent,
                    Signal = options.Signal,
                });
                // If the answer's epoch equals the challenge's hostStateEpoch, the host state did
                // not advance. For example, challenge epoch 7 with answer epoch 7 gives
                // "already-inactive", while answer epoch 8 gives "deactivated".
                return new BundledHostAccountLogoutOutcome(
                    JsJson.Num(retired.Answer["epoch"]) == retired.Epoch
                        ? "already-inactive"
                        : "deactivated",
                    retired.Answer,
                    cancelledActivations
                );
            } catch (Exception error) {
                lastError = error;
                // A stale caller stops retrying, and LogoutFailure then turns the last error into
                // the cancelled error.
                if (!CurrentCaller()) {
                    break;
                }
                var code = Code(error);
                // These three codes end the logout with an outcome and a null answer instead of
                // throwing.
                if (code == "host-account-enrollment-host-unavailable") {
                    return new BundledHostAccountLogoutOutcome("absent", null, cancelledActivations);
                }
                if (code == "account-device-revoked") {
                    return new BundledHostAccountLogoutOutcome("revoked", null, cancelledActivations);
                }
                if (code == "host-account-enrollment-retirement-incomplete") {
                    return new BundledHostAccountLogoutOutcome("retirement-incomplete", null, cancelledActivations);
                }
                // Codeless errors and codes outside the retry list stop the loop. Retry codes loop
                // again, and each attempt requests a new challenge.
                if (code is null || !LogoutRetryCodes.Contains(code)) {
                    break;
                }
            }
        }
        // lastError is set here, because the loop runs at least once and every exit without a
        // return passes through the catch.
        throw LogoutFailure(lastError, options.AccountId, CurrentCaller);
    }

    /// `hostSignatureBase64` is null when the Host proof is unavailable.
    public async Task<JsonObject> Deactivate(BundledHostAccountCallOptions options) {
        return (await DeactivateOnce(options)).Answer;
    }

    /// <summary>
    /// Returns the server's answer together with the challenge epoch, which Logout compares to tell
    /// a real deactivation from a no-op.
    /// </summary>
    private async Task<(JsonObject Answer, double Epoch)> DeactivateOnce(
        BundledHostAccountCallOptions options
    ) {
        var hostIdentity = HostAccountEnrollmentContract.ValidateHostIdentity(options.HostIdentity.DeepClone());
        // The caller's guard is passed through unchanged; this path has no generation check.
        var context = await EnrollmentContext(
            options.AccountId,
            options.IsCurrent
        );
        var challenge = await context.Client.RequestChallenge(new JsonObject {
            ["schemaVersion"] = 1,
            ["operation"] = "deactivate",
            ["hostDeviceId"] = JsJson.Str(hostIdentity["deviceId"]),
            ["controllerDeviceId"] = JsJson.Str(context.Controller["deviceId"]),
        }, options.Signal);
        string? hostSignature = null;
        // The host proof is optional here. Any failure other than cancellation sends a null
        // signature, while cancellation is rethrown so that a stale call stops.
        if (options.SignHostProof is not null) {
            try {
                hostSignature = await HostProof(options.SignHostProof, challenge, hostIdentity, context.AssertCurrent);
            } catch (AccountDeviceContractException error) when (
                error.Code == "host-account-enrollment-cancelled"
            ) {
                throw;
            } catch {
                hostSignature = null;
            }
        }
        var hostFingerprint = JsJson.Str(hostIdentity["publicKeyFingerprintSha256"])!;
        var controllerSignature = await ControllerSignature(
            HostAccountEnrollmentContract.SerializeControllerProof(challenge, hostFingerprint, context.Controller),
            context.Controller,
            context.AssertCurrent
        );
        var answer = await context.Client.Deactivate(new JsonObject {
            ["schemaVersion"] = 1,
            ["challenge"] = challenge.DeepClone(),
            ["hostSignatureBase64"] = hostSignature,
            ["controllerSignatureBase64"] = controllerSignature,
        }, hostFingerprint, options.Signal);
        // The epoch comes from the challenge, not from the answer; a missing hostStateEpoch throws
        // at Value.
        var epoch = JsJson.Num(challenge["hostStateEpoch"])!.Value;
        return (answer, epoch);
    }

    /// <summary>
    /// Stores a deep copy of the challenge, so later changes by the caller cannot alter what a
    /// cancellation will sign.
    /// </summary>
    private void TrackPending(PendingActivation entry) {
        var id = JsJson.Str(entry.Challenge["challengeId"])!;
        var copy = entry with { Challenge = (JsonObject)entry.Challenge.DeepClone() };
        var existing = pending.FindIndex(item => item.ChallengeId == id);
        if (existing >= 0) {
            pending[existing] = (id, copy);
        } else {
            pending.Add((id, copy));
        }
        // Evicts from the front, so the oldest tracked activations are dropped first.
        while (pending.Count > MaxPendingActivations) {
            pending.RemoveAt(0);
        }
    }
    private void Remove(string challengeId) {
        pending.RemoveAll(item => item.ChallengeId == challengeId);
    }

    private async Task<JsonObject> CancelPending(
        string accountId, JsonObject challenge, string hostFingerprint, Func<bool> isCurrent, CancellationToken signal) {
        var context = await EnrollmentContext(accountId, isCurrent);
        // Only the controller that requested the challenge may cancel it, and the check runs
        // before any signing.
        if (JsJson.Str(context.Controller["deviceId"]) != JsJson.Str(challenge["controllerDeviceId"])) {
            throw Fail("host-account-enrollment-challenge-mismatch", "这次电脑登记不是由当前桌面控制端发起的。");
        }
        var controllerSignature = await ControllerSignature(
            HostAccountEnrollmentContract.SerializeCancellationProof(challenge, hostFingerprint, context.Controller),
            context.Controller,
            context.AssertCurrent);
        var answer = await context.Client.CancelActivation(new JsonObject {
            ["schemaVersion"] = 1,
            ["challenge"] = challenge.DeepClone(),
            ["hostPublicKeyFingerprintSha256"] = hostFingerprint,
            ["controllerSignatureBase64"] = controllerSignature,
        }, signal);
        // The entry is removed only after the server answers. If the request throws, the entry
        // stays tracked.
        Remove(JsJson.Str(challenge["challengeId"])!);
        return answer;
    }

    /// <summary>
    /// A stale caller maps to cancelled. HTTP 401 or an owner-session code maps to session
    /// unavailable, and so does a cancelled code once the owner is no longer signed in to the
    /// account. Any other error is returned unchanged.
    /// </summary>
    private Exception LogoutFailure(Exception? error, string accountId, Func<bool> callerCurrent) {
        if (!callerCurrent()) {
            return Fail("host-account-enrollment-cancelled", "账号状态已变化，已停止本次电脑退出。");
        }
        var code = Code(error!);
        var isSessionUnavailable = error is HostAccountEnrollmentRequestException requestError
            && requestError.HttpStatus == 401;
        if (code is not null && OwnerSessionFailureCodes.Contains(code)) {
            isSessionUnavailable = true;
        }
        if (!isSessionUnavailable && code == "host-account-enrollment-cancelled" && !Owner.IsSignedInTo(accountId)) {
            isSessionUnavailable = true;
        }
        return isSessionUnavailable
            ? Fail("host-account-enrollment-owner-session-unavailable", "Prirovia 账号会话不可用，服务端尚未确认本机电脑退出。")
            : error!;
    }

    /// Pin the exact account while calling identity/proof/HTTP. If the
    /// caller-provided freshness guard changes, recheck immediately afterwards;
    /// this closes switch/logout while a proof or request is outstanding.
    private async Task<Context> EnrollmentContext(
        string accountId,
        Func<bool>? callerIsCurrent
    ) {
        // Fails early when no device claim exists, before any sign-in check or network call.
        var claim = Owner.DeviceClaim
            ?? throw Fail("controller-device-identity-unavailable", "当前桌面控制身份不可用。");
        var baseUrl = Owner.AccountBaseUrl();
        // Checked before the controller identity is fetched, so a logout or account switch that
        // has already happened avoids that work.
        bool ControllerPinned() => Owner.IsSignedInTo(accountId) && (callerIsCurrent?.Invoke() ?? true);
        if (!ControllerPinned()) {
            throw Cancelled();
        }
        JsonObject? rawController;
        try {
            // Any failure to fetch the identity, whatever its cause, becomes the same
            // controller-unavailable error.
            rawController = (JsonObject)(await claim.Identity()).DeepClone();
        } catch {
            throw Fail("host-account-enrollment-controller-unavailable", "当前桌面控制身份不可用。");
        }
        var controllerIdentity = HostAccountEnrollmentContract.ValidateControllerIdentity(rawController!);

        BundledHostOwnerSessionPin pin;
        try {
            pin = await Owner.PinSession();
        } catch {
            // Only an explicit false from the guard reports cancellation; a missing guard reports
            // that the session is unavailable.
            if (callerIsCurrent?.Invoke() == false) {
                throw Cancelled();
            }
            throw Fail("host-account-enrollment-owner-session-unavailable", "Prirovia 账号会话暂时不可用。");
        }
        // Adds the session pin to the check. The same predicate gates the HTTP client and
        // AssertCurrent, so both react to a logout during a request.
        bool CurrentAccount() => pin.IsPinned() && Owner.IsSignedInTo(accountId) && (callerIsCurrent?.Invoke() ?? true);
        if (!CurrentAccount()) {
            throw Cancelled();
        }

        // The access token is read from the pin at each request, not captured once here.
        var client = new HostAccountEnrollmentHttpClient(
            baseUrl,
            accountId,
            () => Task.FromResult(pin.AccessToken()),
            CurrentAccount,
            Owner.Http
        );
        return new Context(client, controllerIdentity, () => {
            if (!CurrentAccount()) {
                throw Cancelled();
            }
        });
    }

    private static async Task<string> HostProof(
        Func<JsonObject, Task<string>> signHostProof,
        JsonObject challenge,
        JsonObject hostIdentity,
        Action assertCurrent
    ) {
        // Signs a clone of the challenge, then verifies the signature over the serialized host
        // proof with the host's public key before returning it.
        string signature;
        try {
            signature = await signHostProof((JsonObject)challenge.DeepClone());
        } catch (Exception) {
            // Freshness is checked before the proof failure is reported, so a stale call surfaces
            // as cancelled and not as a proof error.
            assertCurrent();
            throw Fail(
                "host-account-enrollment-host-proof-unavailable",
                "本机被控端暂时无法完成登记证明。"
            );
        }
        assertCurrent();
        var hostSigned = HostAccountEnrollmentContract.SerializeHostProof(
            challenge,
            hostIdentity
        );
        if (!HostAccountEnrollmentContract.VerifySignature(
            JsJson.Str(hostIdentity["publicKeySpkiBase64"])!,
            hostSigned,
            signature
        )) {
            throw Fail(
                "host-account-enrollment-host-signature-invalid",
                "本机被控端返回的登记证明与其公开身份不一致。"
            );
        }
        return signature;
    }

    private async Task<string> ControllerSignature(
        string serialized,
        JsonObject controller,
        Action assertCurrent
    ) {
        // Signs the serialized proof with the device claim and verifies the result against the
        // controller's public key, so a mismatched signing key fails here and not at the server.
        string signature;
        try {
            signature = await Owner.DeviceClaim!.SignSerializedProof(serialized);
        } catch (Exception) {
            // As in HostProof, a stale call surfaces as cancelled and not as a signing failure.
            assertCurrent();
            throw Fail(
                "host-account-enrollment-controller-unavailable",
                "当前桌面控制身份无法签名。"
            );
        }
        assertCurrent();
        if (!HostAccountEnrollmentContract.VerifySignature(
            JsJson.Str(controller["publicKeySpkiBase64"])!,
            serialized,
            signature
        )) {
            throw Fail(
                "host-account-enrollment-controller-signature-invalid",
                "当前桌面控制身份签名与公开身份不一致。"
            );
        }
        return signature;
    }
}

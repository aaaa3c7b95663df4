/*
 * Checks a SessionReady server message against the original request, the binding and the host key,
 * then issues a permit holding a lease with a wall-clock expiry and a deadline on the monotonic
 * clock. Live and Current recheck the lease on every use, and any failed check revokes the permit
 * for good. Renewal takes two steps. ConfirmProposal validates a LeaseRenew, signs a LeaseConfirm
 * and stores both as pending. ApplyRenewal then accepts a SessionRenewed only if it echoes exactly
 * those two messages, and installs a lease with the next sequence number. Every rejection throws
 * SessionKernelPermitException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Protocol.JsJson;

namespace Prirovia.Desktop.Kernel;

public sealed class SessionKernelPermit
{
    private SessionKernelLease lease;
    private bool revoked;
    /// <summary>
    /// Latest monotonic reading accepted by Live; a lower reading later counts as the clock going
    /// backwards and revokes the permit.
    /// </summary>
    private double lastMonotonic;
    private readonly string hostKey, controllerKey, serviceProof;
    private readonly (string AccountId, string HostDeviceId) serviceHost;
    /// <summary>
    /// Set by ConfirmProposal and consumed by ApplyRenewal, so at most one renewal is in flight;
    /// Revoke clears it.
    /// </summary>
    private (JsonObject Proposal, JsonObject Confirmation)? pending;

    public SessionKernelPermitIdentity Identity { get; }

    private SessionKernelPermit(SessionKernelPermitIdentity identity, SessionKernelLease lease,
        string hostKey, string controllerKey, (string AccountId, string HostDeviceId) serviceHost,
        string serviceProof)
    {
        Identity = identity; this.lease = lease; lastMonotonic = lease.IssuedMonotonic;
        this.hostKey = hostKey; this.controllerKey = controllerKey;
        this.serviceHost = serviceHost; this.serviceProof = serviceProof;
    }

    private static SessionKernelPermitException Fail() => new();
    private static string Proof(JsonNode value) => Stringify(value);
    /// <summary>
    /// Both the signature strings and the SessionKernelMessages serializations must match.
    /// </summary>
    private static bool ProofEqual(JsonObject a, JsonObject b) =>
        Str(a["signatureBase64"]) == Str(b["signatureBase64"])
        && SessionKernelMessages.Serialize(a) == SessionKernelMessages.Serialize(b);

    /// <summary>
    /// Turns the wall-clock expiry into a monotonic deadline: remaining = expiresAt − nowMs, which
    /// must be 1 ms to 15 minutes. For example, expiry 60,000 ms after nowMs with monotonic 5,000
    /// gives a deadline of 65,000. The safe-integer checks keep values within 2^53−1.
    /// </summary>
    private static double Deadline(string expiresAt, double nowMs, double monotonic)
    {
        var remaining = JsDate.Parse(expiresAt) - nowMs;
        if (!double.IsFinite(monotonic) || monotonic < 0 || !IsSafeInteger(Math.Ceiling(monotonic))
            || !IsSafeInteger(remaining) || remaining < 1 || remaining > 15 * 60 * 1000
            || !IsSafeInteger(Math.Ceiling(monotonic + remaining))) throw Fail();
        return monotonic + remaining;
    }

    public static SessionKernelPermit VerifyReady(
        JsonNode raw, SessionKernelBinding binding, JsonObject request,
        string hostPublicKeySpkiBase64, string tokenExpiresAt, double nowMs, double monotonic)
    {
        var trusted = AccountHostAuthorization.ValidateRequest(request, nowMs);
        var ready = SessionKernelMessages.ValidateServerMessage(raw, nowMs);
        if (Str(ready["type"]) != "SessionReady" || !binding.Matches(ready)
            || Str(trusted["requestId"]) != binding.RequestId) throw Fail();
        var accountId = Str(trusted["account"]["accountId"]);
        var hostDeviceId = Str(trusted["hostDeviceId"]);
        var controllerIdentity = (JsonObject)trusted["controllerIdentity"];
        var decision = (JsonObject)ready["decision"];
        SessionKernelMessages.Verify(
            decision, hostPublicKeySpkiBase64, (accountId, hostDeviceId), nowMs);
        // The delegation, stringified, is kept as serviceProof. If an envelope is present it must
        // carry the identical delegation, and later renewals are compared against the same proof.
        var serviceProof = Proof(decision["hostServiceDelegation"]);
        if (decision["envelope"] is JsonObject envelope
            && Proof(envelope["hostServiceDelegation"]) != serviceProof) throw Fail();
        var resolution = AccountHostAuthorization.ValidateResolution(
            decision["resolution"], trusted);
        var grant = resolution["sessionGrant"] as JsonObject;
        var requested = ((JsonArray)trusted["requestedCapabilities"])
            .Select(Str).ToHashSet();
        var tokenExpiry = JsDate.Parse(tokenExpiresAt);
        // The grant is accepted only if every condition holds. The resolution is decided and not a
        // reject, and the grant is not revoked. It includes visual.view and nothing beyond the
        // requested capabilities. It was issued no more than 30 s in the future, and the ready
        // expiry is no later than the earlier of the grant and token expiries. Any miss falls
        // through to the throw below.
        if (Str(resolution["state"]) == "decided" && resolution["decision"] is JsonObject result
            && Str(result["kind"]) != "reject" && grant is not null
            && IsNullProperty(grant, "revokedAt")
            && grant["capabilities"] is JsonArray capabilities
            && capabilities.Any(item => Str(item) == "visual.view")
            && !capabilities.Any(item => !requested.Contains(Str(item)))
            && !(JsDate.Parse(Str(grant["issuedAt"])) > nowMs + 30_000)
            && double.IsFinite(tokenExpiry)
            && !(JsDate.Parse(Str(ready["expiresAt"]))
                 > Math.Min(JsDate.Parse(Str(grant["expiresAt"])), tokenExpiry)))
        {
            var deadline = Deadline(Str(ready["expiresAt"]), nowMs, monotonic);
            var readyBinding = SessionKernelBinding.From(ready);
            var attemptId = SessionKernelMessages.ConnectionAttemptId(
                readyBinding, Str(controllerIdentity["deviceId"]), hostDeviceId);
            // The delivery id ties this grant to this connection attempt: "grant_" plus the
            // lowercase hex SHA-256 of grantId, a newline and attemptId.
            var delivery = "grant_" + Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes(Str(grant["grantId"]) + "\n" + attemptId)));
            // The first lease has sequence 0, the ready expiry and its monotonic deadline, and it
            // records the current monotonic reading as its issue time. Only renewalVersion 1 sets
            // the final identity flag.
            return new SessionKernelPermit(new(readyBinding, [.. capabilities.Select(Str)],
                delivery, attemptId.Substring("attempt_".Length, 32), Str(ready["leaseEpoch"]),
                Num(ready["renewalVersion"]) == 1),
                new(0, Str(ready["expiresAt"]), deadline, monotonic),
                hostPublicKeySpkiBase64, Str(controllerIdentity["publicKeySpkiBase64"]),
                (accountId, hostDeviceId), serviceProof);
        }
        throw Fail();
    }

    public bool Live(double nowMs, double monotonic)
    {
        if (revoked) return false;
        // A deadline of 65,000 with monotonic 65,000 already fails, because the comparison is >=.
        // Revocation is sticky: the revoked flag is never reset.
        if (!double.IsFinite(nowMs) || !double.IsFinite(monotonic)
            || monotonic < lastMonotonic || monotonic < lease.IssuedMonotonic
            || monotonic >= lease.Deadline
            || nowMs >= JsDate.Parse(lease.ExpiresAt)) { Revoke(); return false; }
        lastMonotonic = monotonic;
        return true;
    }

    public SessionKernelLease Current(double nowMs, double monotonic)
    {
        if (!Live(nowMs, monotonic)) throw Fail();
        return lease;
    }

    public void Revoke()
    {
        revoked = true;
        pending = null;
    }

    private JsonObject ValidateProposal(JsonNode raw, double nowMs, double monotonic)
    {
        var current = Current(nowMs, monotonic);
        var renewal = SessionKernelMessages.ValidateClientMessage(raw, nowMs);
        // The sequence must be exactly current + 1; for current 0, the renewal must carry 1. The
        // 2^53−1 cap stops the count from passing the safe-integer range. previousExpiresAt must
        // match the current expiry text exactly.
        if (!Identity.SupportsRenewal || Str(renewal["type"]) != "LeaseRenew"
            || !Identity.Binding.Matches(renewal)
            || current.Sequence >= 9007199254740991L
            || Num(renewal["sequence"]) != current.Sequence + 1
            || Str(renewal["grantId"]) != Identity.GrantId
            || Str(renewal["previousExpiresAt"]) != current.ExpiresAt) throw Fail();
        if (Proof(renewal["hostServiceDelegation"]) != serviceProof) throw Fail();
        SessionKernelMessages.Verify(renewal, hostKey, serviceHost, nowMs);
        return renewal;
    }

    public JsonObject ConfirmProposal(
        JsonNode raw, Func<string, string> signSerializedPayload, double nowMs, double monotonic)
    {
        if (pending is not null) throw Fail();
        // Holds the lease reference so the recheck below can detect a lease that changed while the
        // external signer ran.
        var expectedLease = lease;
        var renewal = ValidateProposal(raw, nowMs, monotonic);
        var payload = Identity.Binding.ToJson();
        // The signature covers the serialized payload without signatureBase64 and is then added to
        // a copy. The copy is validated and verified with the controller key, so a wrong signer
        // fails here.
        payload["type"] = "LeaseConfirm"; payload["renewal"] = renewal.DeepClone();
        var confirmation = (JsonObject)payload.DeepClone();
        confirmation["signatureBase64"] = signSerializedPayload(SessionKernelMessages.Serialize(payload));
        SessionKernelMessages.ValidateClientMessage(confirmation, nowMs);
        SessionKernelMessages.Verify(confirmation, controllerKey);
        // The signing callback runs outside this class and could revoke, renew or start another
        // confirmation, so every state condition is checked again before pending is set.
        if (!ReferenceEquals(lease, expectedLease) || !Live(nowMs, monotonic) || pending is not null)
            throw Fail();
        pending = (renewal, confirmation);
        // Returns a copy so the caller cannot alter the stored confirmation that ApplyRenewal
        // compares against.
        return (JsonObject)confirmation.DeepClone();
    }

    public SessionKernelLease ApplyRenewal(
        JsonNode raw, string tokenExpiresAt, double nowMs, double monotonic)
    {
        var current = Current(nowMs, monotonic);
        if (pending is not (var pendingRenewal, var pendingConfirmation)) throw Fail();
        var renewed = SessionKernelMessages.ValidateServerMessage(raw, nowMs);
        if (Str(renewed["type"]) != "SessionRenewed" || !Identity.Binding.Matches(renewed)
            || !ProofEqual((JsonObject)renewed["renewal"], pendingRenewal)
            || !ProofEqual((JsonObject)renewed["confirmation"], pendingConfirmation)) throw Fail();
        // Revalidates the echoed renewal against the current lease, which still requires sequence
        // current + 1 and the current expiry.
        ValidateProposal(renewed["renewal"], nowMs, monotonic);
        SessionKernelMessages.Verify((JsonObject)renewed["confirmation"], controllerKey);
        var token = JsDate.Parse(tokenExpiresAt);
        var expires = JsDate.Parse(Str(renewed["expiresAt"]));
        // The new expiry must fall strictly after the current one and no later than the token
        // expiry.
        if (!double.IsFinite(token) || expires > token || expires <= JsDate.Parse(current.ExpiresAt))
            throw Fail();
        var deadline = Deadline(Str(renewed["expiresAt"]), nowMs, monotonic);
        if (deadline <= current.Deadline) throw Fail();
        // The new IssuedMonotonic is this reading, so Live rejects any earlier monotonic value
        // from now on.
        lease = new(current.Sequence + 1, Str(renewed["expiresAt"]), deadline, monotonic);
        pending = null;
        return lease;
    }
}

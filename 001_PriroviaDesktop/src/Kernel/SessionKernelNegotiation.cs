/*
 * Runs the controller side of a session negotiation as a phase machine: idle, awaiting-grant,
 * authorized, offered, live, and closed. The constructor checks the binding, the authorization
 * request and the host key, then builds the PublicSignalPeerSession that seals and opens signal
 * envelopes. Begin, Offer and Candidate produce signed outgoing messages, and Accept handles
 * server messages, moving the phase and returning a KernelNegotiationEvent. Every public step
 * except Cancel and Retire runs inside Operation, so any failure closes the whole negotiation.
 * Steps that need a lease first need the Permit that a verified SessionReady supplies.
 */
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Kernel;

public sealed class SessionKernelNegotiation
{
    /// <summary>
    /// These are the only values Offer accepts for profile.Quality; any other string fails the
    /// offer.
    /// </summary>
    private static readonly string[] Qualities
        = ["auto", "smooth", "clear", "2k", "4k", "1080p"];

    private readonly JsonObject request;
    private readonly SessionKernelNegotiation.Options options;
    private PublicSignalPeerSession? peer;
    /// <summary>
    /// This is the re-entrancy guard that Operation sets and clears; a nested call on the same
    /// instance fails.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Wraps the binding in a SessionClosed message and passes it through server-message
    /// validation, so a malformed binding fails here. The request's requestId must equal the
    /// binding's, and the host key must yield a raw Ed25519 key; otherwise the constructor throws.
    /// The connection attempt id comes from the binding and both device ids.
    /// </summary>
    public SessionKernelNegotiation(SessionKernelNegotiation.Options options)
    {
        var closed = options.Binding.ToJson();
        closed["type"] = "SessionClosed";
        closed["reason"] = "user";
        SessionKernelMessages.ValidateServerMessage(closed, options.Now());
        Binding = options.Binding;
        request = AccountHostAuthorization.ValidateRequest(options.Request, options.Now());
        if (JsJson.Str(request["requestId"]) != Binding.RequestId) throw Fail();
        if (Curve25519Ct.Ed25519RawFromSpki(NodeBase64.Decode(options.HostPublicKeySpkiBase64)) == null) throw Fail();
        this.options = options;
        var controllerDeviceId = JsJson.Str(request["controllerIdentity"]!["deviceId"]);
        var hostDeviceId = JsJson.Str(request["hostDeviceId"]);
        peer = new(
            "controller",
            new PublicSignalBinding(
                AccountId: JsJson.Str(request["account"]!["accountId"]),
                SessionId: Binding.SessionId,
                ConnectionAttemptId: SessionKernelMessages.ConnectionAttemptId(
                    Binding,
                    controllerDeviceId,
                    hostDeviceId),
                FromDeviceId: controllerDeviceId,
                ToDeviceId: hostDeviceId),
            options.HostPublicKeySpkiBase64,
            options.SignSerializedPayload,
            options.Now,
            options.Random);
    }

    private static SessionKernelNegotiationException Fail()
        => new();

    public SessionKernelBinding Binding { get; }
    public string Phase { get; private set; } = "idle";
    public bool KeyReady { get; private set; }
    public SessionKernelPermit? Permit { get; private set; }

    /// <summary>
    /// These are read again from the request on each access; the constructor has already used the
    /// non-null forms of the same paths.
    /// </summary>
    private string AccountId => JsJson.Str(request["account"]?["accountId"]);
    private string ControllerDeviceId => JsJson.Str(request["controllerIdentity"]?["deviceId"]);
    private string HostDeviceId => JsJson.Str(request["hostDeviceId"]);
    private string ControllerKey => JsJson.Str(request["controllerIdentity"]?["publicKeySpkiBase64"]);

    /// <summary>
    /// Fails once the phase is closed or options.IsCurrent() returns false. With lease set, it also
    /// requires a Permit and passes wall-clock and monotonic time to Permit.Current, which checks
    /// the lease.
    /// </summary>
    private void Current(bool lease = false)
    {
        if (Phase == "closed" || !options.IsCurrent() || Phase == "closed") throw Fail();
        if (lease)
        {
            if (Permit == null) throw Fail();
            Permit.Current(options.Now(), options.MonotonicMilliseconds());
        }
    }

    /// <summary>
    /// Any exception from the action, including a failed currency check, retires the negotiation
    /// before it is rethrown. A failed step therefore leaves this instance closed, and no later
    /// call can succeed on it.
    /// </summary>
    private T Operation<T>(Func<T> action)
    {
        if (busy || Phase == "closed") throw Fail();
        busy = true;
        try { Current(); return action(); }
        catch { Retire(); throw; }
        finally { busy = false; }
    }

    /// <summary>
    /// The signature covers the serialization of raw, before signatureBase64 is added. The signed
    /// copy is validated as a client message and verified against the controller's own key from the
    /// request before it is returned. The serialized size is capped at 98304 UTF-8 bytes. Cancel
    /// passes checkCurrent false because it has already set the phase to closed.
    /// </summary>
    private JsonObject Signed(JsonObject raw, bool checkCurrent = true)
    {
        var signed = raw.DeepClone().AsObject();
        signed["signatureBase64"] = options.SignSerializedPayload(SessionKernelMessages.Serialize(raw));
        SessionKernelMessages.ValidateClientMessage(signed, options.Now());
        SessionKernelMessages.Verify(signed, ControllerKey, null, null);
        if (Encoding.UTF8.GetByteCount(JsJson.Stringify(signed)) > 98304) throw Fail();
        if (checkCurrent) Current();
        return signed;
    }

    private JsonObject Message(string type)
    {
        var message = Binding.ToJson();
        message["type"] = type;
        return message;
    }

    /// <summary>
    /// This is allowed only from idle. remoteTakeover excludes both takeover and any purpose, and
    /// takeover requires the purpose "terminal". The grant must belong to the request's account and
    /// controller device. The phase moves to awaiting-grant before the key-init envelope is
    /// created. For a remote takeover, the signed ConnectIntent is wrapped by TakeoverIntent and
    /// signed a second time.
    /// </summary>
    public JsonObject Begin(PublicDeviceAccessGrant rawAccess, bool takeover = false, bool remoteTakeover = false)
    {
        return Operation(() =>
        {
            if (remoteTakeover && (takeover || options.Purpose != null)) throw Fail();
            if (Phase != "idle") throw Fail();
            var access = PublicDeviceAccess.ValidateGrant(new JsonObject
            {
                ["schemaVersion"] = 1,
                ["accountId"] = rawAccess.AccountId,
                ["deviceId"] = rawAccess.DeviceId,
                ["accessToken"] = rawAccess.AccessToken,
                ["expiresAt"] = rawAccess.ExpiresAt,
            }, options.Now());
            if (access.AccountId != AccountId || access.DeviceId != ControllerDeviceId) throw Fail();
            Phase = "awaiting-grant";
            var keyInit = peer!.CreateKeyInit();
            if (takeover && options.Purpose != "terminal") throw Fail();
            var message = Message("ConnectIntent");
            message["authorization"] = request.DeepClone();
            message["envelope"] = keyInit;
            if (options.Purpose != null) message["purpose"] = options.Purpose;
            if (takeover) message["takeover"] = true;
            var signed = Signed(message);
            if (!remoteTakeover) return signed;
            return Signed(SessionKernelMessages.TakeoverIntent(signed));
        });
    }

    /// <summary>
    /// Requires a live lease, the authorized phase and an accepted key. The SDP must start with
    /// "v=0" and MaxFps must be 15, 30 or 60. The requested capabilities are copied from the permit
    /// identity, so session-accept can later compare against the same list.
    /// </summary>
    public JsonObject Offer(string sdp, KernelOfferProfile? profile = null)
    {
        return Operation(() =>
        {
            Current(true);
            profile ??= KernelOfferProfile.Default;
            if (Phase != "authorized" || !KeyReady
                || !sdp.StartsWith("v=0", StringComparison.Ordinal)
                || !Qualities.Contains(profile.Quality)
                || profile.MaxFps is not (15 or 30 or 60))
                throw Fail();
            Phase = "offered";
            return SignalMessage(new JsonObject
            {
                ["kind"] = "session-init",
                ["sourceId"] = "screen:primary",
                ["offerSdp"] = sdp,
                ["requestedCapabilities"] = new JsonArray(Permit!.Identity.Capabilities.Select(item => (JsonNode?)item).ToArray()),
                ["controllerNonce"] = Binding.Nonce,
                ["iceTransportPolicy"] = "all",
                ["profile"] = new JsonObject { ["quality"] = profile.Quality, ["maxFps"] = profile.MaxFps },
            });
        });
    }

    /// <summary>
    /// A null value signals the end of candidates and becomes ice-complete. Otherwise the candidate
    /// is deep-cloned into an ice-candidate body.
    /// </summary>
    public JsonObject Candidate(JsonObject? value)
    {
        return Operation(() =>
        {
            if (Phase is not ("offered" or "live")) throw Fail();
            return SignalMessage(value == null
                ? new JsonObject { ["kind"] = "ice-complete" }
                : new JsonObject { ["kind"] = "ice-candidate", ["candidate"] = value.DeepClone() });
        });
    }

    /// <summary>
    /// The lease is checked both before and after Seal, so a lapse or loss of currency during
    /// sealing fails before a message is returned.
    /// </summary>
    private JsonObject SignalMessage(JsonObject body)
    {
        Current(true);
        var signal = peer!.Seal(body);
        Current(true);
        var message = Message("Signal");
        message["envelope"] = signal;
        return Signed(message);
    }

    /// <summary>
    /// The key is accepted only once, only in the authorized phase, and only with a Permit.
    /// KeyReady is set only after the lease check that follows the peer's acceptance.
    /// </summary>
    private void AcceptKey(JsonObject envelope)
    {
        if (Phase != "authorized" || KeyReady || Permit == null) throw Fail();
        peer!.AcceptKeyAccept(envelope);
        Current(true);
        KeyReady = true;
    }

    /// <summary>
    /// Compares two nodes by their JsJson serialization.
    /// </summary>
    private static string Proof(JsonNode? value) => JsJson.Stringify(value);

    /// <summary>
    /// Returns "ignored" for an Error addressed to another request or generation. An Error matching
    /// this request and generation throws and so retires the negotiation. Non-error messages
    /// without a nonce, or not matching the binding, are ignored. Unknown message types throw.
    /// </summary>
    public KernelNegotiationEvent Accept(JsonNode? raw, string tokenExpiresAt)
    {
        return Operation(() =>
        {
            if (Phase == "idle") throw Fail();
            var message = SessionKernelMessages.ValidateServerMessage(raw, options.Now());
            var type = JsJson.Str(message["type"]);
            if (type == "Error")
            {
                if (JsJson.Str(message["requestId"]) == Binding.RequestId
                    && JsJson.Num(message["generation"]) == Binding.Generation)
                    throw Fail();
                return new KernelNegotiationEvent("ignored");
            }
            if (!message.ContainsKey("nonce") || !Binding.Matches(message)) return new KernelNegotiationEvent("ignored");

            switch (type)
            {
                case "SessionReady":
                {
                    // The permit is verified against the binding, the request, the host key and
                    // tokenExpiresAt. If the decision carries a key envelope, the key is accepted
                    // now; otherwise a later Signal key-accept does it. Default tunables are used
                    // when the message has none.
                    if (Phase != "awaiting-grant" || Permit != null) throw Fail();
                    var permit = SessionKernelPermit.VerifyReady(
                        message, Binding, request,
                        options.HostPublicKeySpkiBase64, tokenExpiresAt, options.Now(),
                        options.MonotonicMilliseconds());
                    Permit = permit;
                    Phase = "authorized";
                    if (message["decision"]!["envelope"] is JsonObject key) AcceptKey(key);
                    Current(true);
                    var ready = SessionKernelMessages.ReadyTurnCredential(
                        message, Binding.SessionId,
                        ControllerDeviceId, HostDeviceId,
                        options.Now(), 30000);
                    return new KernelNegotiationEvent("authorized")
                    {
                        Permit = permit,
                        TurnCredential = ready,
                        Plan = message["plan"] as JsonObject,
                        Preview = PreviewAllowance.Read(message["preview"]),
                        Tunables = SessionTunables.Remember(
                            message.ContainsKey("tunables")
                                ? SessionTunables.Read(message["tunables"])
                                : SessionTunables.Default),
                    };
                }
                case "Signal":
                {
                    // The Signal must be signed by the host for this account and host device. Its
                    // top-level hostServiceDelegation must serialize identically to the one inside
                    // the envelope.
                    SessionKernelMessages.Verify(
                        message, options.HostPublicKeySpkiBase64,
                        (AccountId, HostDeviceId), options.Now());
                    var signal = (JsonObject)message["envelope"]!;
                    if (Proof(message["hostServiceDelegation"]) != Proof(signal["hostServiceDelegation"])) throw Fail();
                    // A key-accept envelope goes to AcceptKey without Open.
                    if (JsJson.Str(signal["payload"]!["kind"]) == "key-accept")
                    {
                        AcceptKey(signal);
                        return new KernelNegotiationEvent("key-ready");
                    }
                    Current(true);
                    var payload = peer!.Open(signal);
                    Current(true);
                    var kind = JsJson.Str(payload["kind"]);
                    switch (kind)
                    {
                        case "session-accept":
                        {
                            if (Phase != "offered") throw Fail();
                            var identity = Permit!.Identity;
                            var capabilities = payload["grantedCapabilities"] as JsonArray;
                            var answer = JsJson.Str(payload["answerSdp"]);
                            // The granted set must equal the requested set. Duplicates are caught
                            // by comparing serialized items, then the counts must match and each
                            // item must be a requested capability. Non-strings fall back to "\0",
                            // so they never match. With requested [a, b], the grant [a, a] fails
                            // the duplicate check and [a] fails the count check. grantExpiresAt
                            // must equal the current lease's ExpiresAt.
                            if (!JsJson.HasExactKeys(payload, "kind", "answerSdp", "grantId", "grantedCapabilities", "grantExpiresAt", "hostNonce")
                                || JsJson.Str(payload["grantId"]) != identity.GrantId
                                || answer is null || !answer.StartsWith("v=0", StringComparison.Ordinal)
                                || JsJson.Str(payload["grantExpiresAt"]) != Permit.Current(options.Now(), options.MonotonicMilliseconds()).ExpiresAt
                                || capabilities == null
                                || capabilities.Select(item => JsJson.Stringify(item)).Distinct(StringComparer.Ordinal).Count() != capabilities.Count
                                || capabilities.Count != identity.Capabilities.Count
                                || capabilities.Any(item => !identity.Capabilities.Contains(JsJson.Str(item) ?? "\0")))
                                throw Fail();
                            Phase = "live";
                            return new KernelNegotiationEvent("answer") { Sdp = answer };
                        }
                        case "session-close":
                            Retire();
                            return new KernelNegotiationEvent("closed");
                        case "ice-candidate":
                            if (Phase is not ("offered" or "live")) throw Fail();
                            return new KernelNegotiationEvent("ice-candidate") { Candidate = (JsonObject)payload["candidate"]!.DeepClone() };
                        case "ice-complete":
                            if (Phase is not ("offered" or "live")) throw Fail();
                            return new KernelNegotiationEvent("ice-complete");
                        default: throw Fail();
                    }
                }
                // The reply is built by Permit.ConfirmProposal and returned as a "send" event for
                // the caller to transmit.
                case "LeaseRenew":
                    if (Phase != "live" || Permit == null) throw Fail();
                    return new KernelNegotiationEvent("send")
                    {
                        Message = Permit.ConfirmProposal(
                            message, options.SignSerializedPayload,
                            options.Now(), options.MonotonicMilliseconds()),
                    };
                case "SessionRenewed":
                    if (Phase != "live" || Permit == null) throw Fail();
                    Permit.ApplyRenewal(message, tokenExpiresAt, options.Now(), options.MonotonicMilliseconds());
                    return new KernelNegotiationEvent("renewed");
                // Any reason not listed below is reported as "closed".
                case "SessionClosed":
                {
                    if (Phase == "closed") return new KernelNegotiationEvent("ignored");
                    Retire();
                    var reason = JsJson.Str(message["reason"]);
                    if (reason == "terminal-taken-over")
                        return new KernelNegotiationEvent("taken-over") { ContinuedOn = JsJson.Str(message["continuedOn"]) };
                    if (reason == "remote-taken-over")
                        return new KernelNegotiationEvent("remote-taken-over") { ContinuedOn = JsJson.Str(message["continuedOn"]) };
                    if (reason == "preview-replaced") return new KernelNegotiationEvent("preview-replaced");
                    return new KernelNegotiationEvent(reason == "desktop-changed" ? "desktop-changed" : "closed");
                }
                default: throw Fail();
            }
        });
    }

    /// <summary>
    /// Not wrapped in Operation. From idle, it retires and returns null because nothing has been
    /// sent. From any later phase, it returns a signed Cancel carrying the reason. After closed, it
    /// returns null.
    /// </summary>
    public JsonObject? Cancel(string reason = "user")
    {
        if (Phase == "closed") return null;
        var wasClean = Phase == "idle";
        Retire();
        if (wasClean) return null;
        var message = Message("Cancel");
        message["reason"] = reason;
        return Signed(message, false);
    }

    /// <summary>
    /// The peer field is cleared before Dispose, so no later call can reach a disposed peer. The
    /// permit is revoked when present.
    /// </summary>
    public void Retire()
    {
        Phase = "closed";
        KeyReady = false;
        Permit?.Revoke();
        var old = peer;
        peer = null;
        old?.Dispose();
    }

    /// <summary>
    /// Now supplies the wall-clock time passed to validation, and MonotonicMilliseconds feeds the
    /// lease checks. A Purpose of "terminal" is the only value that permits takeover in Begin.
    /// </summary>
    public sealed class Options
    {
        public required SessionKernelBinding Binding { get; init; }
        public required JsonObject Request { get; init; }
        public required string HostPublicKeySpkiBase64 { get; init; }
        public required Func<string, string> SignSerializedPayload { get; init; }
        public required Func<bool> IsCurrent { get; init; }
        public required Func<double> Now { get; init; }
        public required Func<double> MonotonicMilliseconds { get; init; }
        public string? Purpose { get; init; }
        public IProtocolRandom? Random { get; init; }
    }
}

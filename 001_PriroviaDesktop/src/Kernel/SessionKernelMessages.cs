/*
 * Checks and builds the JSON control messages on the session-kernel websocket.
 * ValidateClientMessage and ValidateServerMessage check the version, the request id, the
 * generation and an exact key set for each message type, then return a deep copy. Session-bound
 * types also need a nonce, a session id and a signature, and nested messages are validated
 * recursively and must repeat the outer binding. Serialize produces the signed text: a fixed
 * prefix plus canonical JSON without the signature. Sign and Verify both use it. ParseFeatures
 * reads the features header, ReadyTurnCredential takes a relay credential out of SessionReady, and
 * ConnectionAttemptId hashes a binding into a stable id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Kernel;

/// <summary>Typed validators for the canonical session-kernel websocket.</summary>
public static partial class SessionKernelMessages
{
    /// <summary>Same-origin websocket path.</summary>
    public const string ChannelPath = "/api/session-kernel/v1/channel";

    /// <summary>Raw byte cap for one control frame.</summary>
    public const int MaxMessageBytes = 98_304;
    /// <summary>
    /// ParseFeatures reads this header and ignores it whole when its joined text is longer than
    /// FeaturesHeaderMaxLength characters.
    /// </summary>
    public const string FeaturesHeader = "x-prirovia-kernel-features";
    public const int FeaturesHeaderMaxLength = 256;
    /// <summary>
    /// Each feature name fits FeatureToken, so ParseFeatures can accept it.
    /// </summary>
    public const string FeatureControllerTurnCredential = "controller-turn-credential-v1";
    public const string FeatureNatProbeUrls = "nat-probe-urls-v1";
    public const string FeatureSessionPlanV2 = "session-plan-v2";
    public const string FeatureSessionPlanV3 = "session-plan-v3";
    public const string FeatureSessionTunables = "session-tunables-v1";
    public const string FeatureRemoteTakeover = "remote-takeover-v1";
    public const string FeatureCancelCode = "cancel-code-v1";
    /// <summary>
    /// Used as a Hello lane, as a ConnectIntent purpose and as the optional preview key of
    /// SessionReady.
    /// </summary>
    public const string PreviewPurpose = "preview";
    public const string PreviewStreamLabel = "prirovia-preview-stream-v1";
    public const string PreviewUnsupportedCode = "session-kernel-preview-unsupported";
    public const string PreviewReplacedReason = "preview-replaced";
    public const int PreviewMaxStreams = 32;
    /// <summary>
    /// 1_048_576 is 1 MiB and 262_144 is 256 KiB; the two interval values below are in
    /// milliseconds.
    /// </summary>
    public const long PreviewDefaultRelayBytesPerSecond = 1_048_576;
    public const long PreviewUsageReportBytes = 262_144;
    public const double PreviewUsageMinIntervalMs = 1_000;
    public const double PreviewUsageIntervalMs = 10_000;

    /// <summary>
    /// Every message carries these four keys; each type's allowed key set starts from them.
    /// </summary>
    private static readonly string[] Base = ["version", "type", "requestId", "generation"];
    /// <summary>
    /// A Cancel reason must be one of these; only "media-failed" may carry a code.
    /// </summary>
    private static readonly string[] CancelReasons = ["user", "revoked", "network-changed", "media-failed", "desktop-changed"];
    /// <summary>
    /// Only these message types may carry a hostServiceDelegation, in validation and in Verify.
    /// </summary>
    private static readonly string[] DelegatedTypes = ["HostDecision", "Signal", "Cancel", "LeaseRenew"];
    /// <summary>
    /// The character codes that JavaScript's String.prototype.trim removes, so JsTrim trims feature
    /// tokens the way a JavaScript peer would.
    /// </summary>
    private static readonly char[] JsWhitespace = new[]
    {
        9, 10, 11, 12, 13, 32, 160, 5760, 8192, 8193, 8194, 8195, 8196, 8197, 8198, 8199,
        8200, 8201, 8202, 8232, 8233, 8239, 8287, 12288, 65279
    }.Select(code => (char)code).ToArray();

    /// <summary>
    /// Each pattern ends in \z, not $, so a trailing newline cannot pass.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}\\z")] private static partial Regex FeatureToken();
    [GeneratedRegex("^[A-Za-z0-9_-]{8,96}\\z")] private static partial Regex RequestIdPattern();
    [GeneratedRegex("^authreq_[A-Za-z0-9_-]{8,80}\\z")] private static partial Regex SessionRequestId();
    [GeneratedRegex("^[A-Za-z0-9_-]{32,96}\\z")] private static partial Regex NoncePattern();
    [GeneratedRegex("^publicsession_[A-Za-z0-9_-]{8,96}\\z")] private static partial Regex SessionIdPattern();
    /// <summary>
    /// 86 base64 characters plus "==" is 88 characters, which decodes to exactly 64 bytes, the size
    /// of an Ed25519 signature.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9+/]{86}==\\z")] private static partial Regex SignaturePattern();
    /// <summary>
    /// 64 lowercase hex characters, the text form of a 32-byte value.
    /// </summary>
    [GeneratedRegex("^grant_[a-f0-9]{64}\\z")] private static partial Regex GrantIdPattern();
    [GeneratedRegex("^[A-Za-z0-9_-]{16,96}\\z")] private static partial Regex ChannelIdPattern();
    [GeneratedRegex("^lease_[A-Za-z0-9-]{16,96}\\z")] private static partial Regex LeaseEpochPattern();
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:-]{0,159}\\z")] private static partial Regex CodePattern();
    /// <summary>
    /// Matches any control character, space or DEL; one such match is enough to reject an access
    /// token.
    /// </summary>
    [GeneratedRegex("[\\u0000-\\u0020\\u007f]")] private static partial Regex TokenForbidden();
    [GeneratedRegex("^[a-z][a-z0-9-]{0,39}\\z")] private static partial Regex CancelCodePattern();

    /// <summary>
    /// Every validation failure throws the same code, so a caller cannot tell which check failed.
    /// </summary>
    private static SessionKernelMessageException Fail() => new("session-kernel-invalid-message");

    /// <summary>
    /// Joins several key lists into one array for Exact.
    /// </summary>
    private static string[] Keys(params IEnumerable<string>[] parts)
        => parts.SelectMany(part => part).ToArray();

    /// <summary>
    /// True only when the object has exactly these keys, so an unknown extra key fails as surely as
    /// a missing one.
    /// </summary>
    private static bool Exact(JsonObject value, string[] keys)
        => JsJson.HasExactKeys(value, keys);

    /// <summary>
    /// A node that is not a string gives null and fails, so a number never matches a string
    /// pattern.
    /// </summary>
    private static bool Test(Regex regex, JsonNode? node)
    {
        var value = JsJson.Str(node);
        return value is not null && regex.IsMatch(value);
    }

    /// <summary>
    /// Time turns an ISO string into epoch milliseconds; callers first check the format with
    /// Timestamp.
    /// </summary>
    private static double Time(JsonNode? node) => JsDate.Parse(JsJson.Str(node));
    private static bool Timestamp(JsonNode? node) => AccountRules.IsIso(node);

    private static bool Code(JsonNode? node) => Test(CodePattern(), node);

    private static bool Defined(JsonObject value, string key) => value.ContainsKey(key);

    /// <summary>
    /// Gives [key] only when the key is present, so an optional field is allowed by Exact without
    /// being required.
    /// </summary>
    private static string[] Optional(JsonObject value, string key)
        => value.ContainsKey(key) ? [key] : Array.Empty<string>();

    /// <summary>
    /// Compares only JSON scalars, by their canonical text. Two nulls are equal, but an object or
    /// array on either side is never equal, even to itself.
    /// </summary>
    internal static bool StrictEquals(JsonNode? a, JsonNode? b)
    {
        if (a is not JsonValue || b is not JsonValue) return a is null && b is null;
        return JsJson.Canonical(a) == JsJson.Canonical(b);
    }

    /// <summary>
    /// Accepts one string or a list of header values, which are joined with commas. For example
    /// "nat-probe-urls-v1, BAD ,cancel-code-v1" gives the two lowercase tokens and skips "BAD"
    /// because the pattern allows lowercase only.
    /// </summary>
    public static IReadOnlySet<string> ParseFeatures(object? value)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        var raw = value is IEnumerable<string> values ? string.Join(",", values) : value as string;
        // A missing or too-long header gives an empty set rather than an error.
        if (raw is null || raw.Length > FeaturesHeaderMaxLength) return result;
        foreach (var piece in raw.Split(','))
        {
            var token = JsTrim(piece);
            if (FeatureToken().IsMatch(token)) result.Add(token);
            // No more than 8 accepted tokens are kept; tokens after that are ignored.
            if (result.Count >= 8) break;
        }
        return result;
    }

    internal static string JsTrim(string value) => value.Trim(JsWhitespace);

    /// <summary>
    /// nowMs is epoch milliseconds. It is handed to nested validators and used for lease and
    /// delegation time windows.
    /// </summary>
    public static JsonObject ValidateClientMessage(JsonNode? node, double nowMs)
    {
        // The generation must be a safe integer here; each type then narrows its range.
        if (node is not JsonObject value || JsJson.Num(value["version"]) != 1
            || !Test(RequestIdPattern(), value["requestId"])
            || !JsJson.IsSafeInteger(JsJson.Num(value["generation"])))
            throw Fail();
        switch (JsJson.Str(value["type"]))
        {
            case "Hello":
                // The lane is allowed only for a host. Because && binds tighter than ||,
                // generation must be 0 whether or not renewalVersion is present, and
                // networkGeneration must be a safe integer of at least 1.
                if (!Exact(value, Keys(Base, ["role", "networkGeneration"], Optional(value, "renewalVersion"), Optional(value, "lane")))
                    || (Defined(value, "lane") && (JsJson.Str(value["lane"]) is not ("terminal" or PreviewPurpose) || JsJson.Str(value["role"]) != "host"))
                    || (Defined(value, "renewalVersion") && JsJson.Num(value["renewalVersion"]) != 1 || JsJson.Num(value["generation"]) != 0.0)
                    || JsJson.Str(value["role"]) is not ("host" or "controller")
                    || !JsJson.IsSafeInteger(JsJson.Num(value["networkGeneration"])) || JsJson.Num(value["networkGeneration"]) < 1)
                    throw Fail();
                break;
            case "Heartbeat":
                // Channel-level messages such as Heartbeat and Reauthenticate always use
                // generation 0.
                if (!Exact(value, Base) || JsJson.Num(value["generation"]) != 0.0) throw Fail();
                break;
            case "Reauthenticate":
            {
                var token = JsJson.Str(value["accessToken"]);
                // The token must be 32 to 512 characters long and must contain no whitespace or
                // control characters.
                if (!Exact(value, Keys(Base, ["accessToken"])) || JsJson.Num(value["generation"]) != 0.0
                    || token is null || token.Length is < 32 or > 512 || TokenForbidden().IsMatch(token))
                    throw Fail();
                break;
            }
            // Any other type is treated as session-bound. It must carry the nonce, session id and
            // signature binding, and then its own fields.
            default:
            {
                List<string> bindingKeys = [.. Base, "nonce", "sessionId", "signatureBase64"];
                // A delegation is checked before the binding fields, and only adds its key to the
                // allowed set when its shape and payload pass.
                if (Defined(value, "hostServiceDelegation"))
                {
                    if (!DelegatedTypes.Contains(JsJson.JsString(value["type"]))) throw Fail();
                    if (value["hostServiceDelegation"] is not JsonObject delegation
                        || !Exact(delegation, ["payload", "signatureAlgorithm", "signatureBase64"])
                        || JsJson.Str(delegation["signatureAlgorithm"]) != "ed25519"
                        || !Test(SignaturePattern(), delegation["signatureBase64"])) throw Fail();
                    HostServiceDelegation.ValidatePayload(delegation["payload"], nowMs);
                    bindingKeys.Add("hostServiceDelegation");
                }
                // Session messages need an authreq_ request id and a generation of 1 or more,
                // unlike the generation-0 channel messages above.
                if (!Test(SessionRequestId(), value["requestId"]) || JsJson.Num(value["generation"]) < 1
                    || !Test(NoncePattern(), value["nonce"]) || !Test(SessionIdPattern(), value["sessionId"])
                    || !Test(SignaturePattern(), value["signatureBase64"])) throw Fail();
                switch (JsJson.Str(value["type"]))
                {
                    case "LeaseRenew":
                    {
                        // The sequence must be a safe integer of at least 1, and the grant id must
                        // be a grant_ hex id.
                        if (!Exact(value, Keys(bindingKeys, ["sequence", "grantId", "previousExpiresAt", "issuedAt", "expiresAt"]))
                            || !JsJson.IsSafeInteger(JsJson.Num(value["sequence"])) || JsJson.Num(value["sequence"]) < 1
                            || !Test(GrantIdPattern(), value["grantId"]))
                            throw Fail();
                        string[] times = ["previousExpiresAt", "issuedAt", "expiresAt"];
                        foreach (var key in times) if (!Timestamp(value[key])) throw Fail();
                        var issued = Time(value["issuedAt"]);
                        var expires = Time(value["expiresAt"]);
                        // issuedAt must lie within 30 s either side of now, and the new expiry
                        // must be after issuedAt, no more than 15 minutes later, and after the
                        // previous expiry. For example, now = 1,000,000 and issued = 1,010,000
                        // passes; an expiresAt of 1,911,000 fails because it is 901,000 ms after
                        // issuedAt.
                        if (issued > nowMs + 30_000 || nowMs - issued > 30_000
                            || expires <= issued || expires - issued > 900_000 || expires <= Time(value["previousExpiresAt"]))
                            throw Fail();
                        break;
                    }
                    case "LeaseConfirm":
                        if (!Exact(value, Keys(bindingKeys, ["renewal"])) || value["renewal"] is not JsonObject renewal || JsJson.Str(renewal["type"]) != "LeaseRenew")
                            throw Fail();
                        // The inner LeaseRenew is fully checked, time window included. The loop
                        // then requires it to carry the same request id, generation, nonce and
                        // session id as the outer confirmation.
                        ValidateClientMessage(renewal, nowMs);
                        foreach (var key in new[] { "requestId", "generation", "nonce", "sessionId" })
                            if (!StrictEquals(value[key], renewal[key])) throw Fail();
                        break;
                    case "TakeoverIntent":
                        // The wrapped ConnectIntent may not set purpose, takeover or a delegation
                        // itself; those belong only to a direct ConnectIntent.
                        if (!Exact(value, Keys(bindingKeys, ["intent"])) || value["intent"] is not JsonObject intent
                            || JsJson.Str(intent["type"]) != "ConnectIntent" || Defined(intent, "purpose")
                            || Defined(intent, "takeover") || Defined(intent, "hostServiceDelegation")) throw Fail();
                        ValidateClientMessage(intent, nowMs);
                        foreach (var key in new[] { "requestId", "generation", "nonce", "sessionId" })
                            if (!StrictEquals(value[key], intent[key])) throw Fail();
                        break;
                    case "ConnectIntent":
                        // takeover may appear only as true and only with purpose "terminal".
                        if (!Exact(value, Keys(bindingKeys, ["authorization", "envelope"], Optional(value, "purpose"), Optional(value, "takeover")))
                            || (Defined(value, "purpose") && JsJson.Str(value["purpose"]) is not ("terminal" or "power" or PreviewPurpose))
                            || (Defined(value, "takeover") && (JsJson.Bool(value["takeover"]) != true || JsJson.Str(value["purpose"]) != "terminal")))
                            throw Fail();
                        AccountHostAuthorization.ValidateRequest(value["authorization"], nowMs);
                        PublicSignalTransport.ValidateEnvelope(value["envelope"]);
                        break;
                    case "HostDecision":
                        if (!Exact(value, Keys(bindingKeys, ["resolution", "envelope"])))
                            throw Fail();
                        AccountHostAuthorization.ValidateResolution(value["resolution"]);
                        // A HostDecision envelope may be JSON null; only a non-null envelope is
                        // validated.
                        if (!JsJson.IsNullProperty(value, "envelope")) PublicSignalTransport.ValidateEnvelope(value["envelope"]);
                        break;
                    case "Signal":
                        if (!Exact(value, Keys(bindingKeys, ["envelope"])))
                            throw Fail();
                        PublicSignalTransport.ValidateEnvelope(value["envelope"]);
                        break;
                    case "Cancel":
                        if (!Exact(value, Keys(bindingKeys, ["reason"], Optional(value, "code")))
                            || !CancelReasons.Contains(JsJson.JsString(value["reason"]))
                            || (Defined(value, "code") && (JsJson.Str(value["reason"]) is not "media-failed"
                                || !Test(CancelCodePattern(), value["code"]))))
                            throw Fail();
                        break;
                    case "PreviewUsage":
                        // relayBytes must be a non-negative safe integer; the JsonValue check
                        // turns away objects and arrays first.
                        if (!Exact(value, Keys(bindingKeys, ["relayBytes"])) || value["relayBytes"] is not JsonValue
                            || !JsJson.IsSafeInteger(JsJson.Num(value["relayBytes"])) || JsJson.Num(value["relayBytes"]) < 0)
                            throw Fail();
                        break;
                    default:
                        throw Fail();
                }
                break;
            }
        }
        // The caller gets a detached copy, so later changes to the input do not touch the
        // validated result.
        return (JsonObject)value.DeepClone();
    }

    /// <summary>
    /// Server messages share the base checks but allow generation 0. Client types that the server
    /// relays are sent to ValidateClientMessage, and the result may differ from the input in the
    /// two ways handled at the end.
    /// </summary>
    public static JsonObject ValidateServerMessage(JsonNode? node, double nowMs)
    {
        var value = node as JsonObject;

        // Requires a nested message to match the outer message on version, request id, generation,
        // nonce and session id.
        void SameBinding(JsonObject other)
        {
            foreach (var key in new[] { "version", "requestId", "generation", "nonce", "sessionId" })
                if (!StrictEquals(value![key], other[key])) throw Fail();
        }
        if (value is null || JsJson.Num(value["version"]) != 1 || !Test(RequestIdPattern(), value["requestId"])
            || JsJson.Num(value["generation"]) < 0 || !JsJson.IsSafeInteger(JsJson.Num(value["generation"])))
            throw Fail();
        // renewalVersion, if present, must be 1. Only ChannelReady and SessionReady include it in
        // their allowed keys, so on other types its presence fails Exact.
        var renewalBound = Optional(value, "renewalVersion");
        if (Defined(value, "renewalVersion") && JsJson.Num(value["renewalVersion"]) != 1) throw Fail();
        var omitControllerCredential = false;
        switch (JsJson.Str(value["type"]))
        {
            case "ConnectIntent":
            case "Signal":
            case "LeaseRenew":
                // These relayed types go through the stricter client rules, which need generation
                // 1 or more for session types.
                return ValidateClientMessage(value, nowMs);
            case "ChannelReady":
            {
                if (!Exact(value, Keys(Base, ["channelId", "expiresAt"], renewalBound, Optional(value, "cancelCodeVersion")))
                    || (Defined(value, "cancelCodeVersion") && JsJson.Num(value["cancelCodeVersion"]) != 1)
                    || JsJson.Num(value["generation"]) != 0.0
                    || !Test(ChannelIdPattern(), value["channelId"]) || !Timestamp(value["expiresAt"]))
                    throw Fail();
                break;
            }
            case "ChannelRefreshed":
            {
                if (!Exact(value, Keys(Base, ["expiresAt"]))
                    || JsJson.Num(value["generation"]) != 0.0 || !Timestamp(value["expiresAt"])) throw Fail();
                break;
            }
            case "HeartbeatAck":
            {
                if (!Exact(value, Base) || JsJson.Num(value["generation"]) != 0.0) throw Fail();
                break;
            }
            case "Error":
                // takeover is allowed only as true on the two remote-limit error codes; occupants
                // must be 1 to 4 device labels.
                if (!Exact(value, Keys(Base, ["code"], Optional(value, "occupants"), Optional(value, "takeover")))
                    || !Code(value["code"])
                    || (Defined(value, "takeover") && (JsJson.Bool(value["takeover"]) != true
                        || JsJson.Str(value["code"]) is not "session-kernel-remote-session-limit" and not "session-kernel-remote-account-limit")))
                    throw Fail();
                if (Defined(value, "occupants"))
                {
                    if (value["occupants"] is not JsonArray occupants || occupants.Count is < 1 or > 4
                        || occupants.Any(item => !AccountPlans.IsDeviceLabel(JsJson.Str(item)))) throw Fail();
                }
                break;
            case "SessionClosed" or "SessionReady" or "SessionRenewed":
            {
                if (!Test(SessionRequestId(), value["requestId"]) || JsJson.Num(value["generation"]) < 1
                    || !Test(NoncePattern(), value["nonce"]) || !Test(SessionIdPattern(), value["sessionId"])) throw Fail();
                string[] bindingKeys = [.. Base, "nonce", "sessionId"];
                if (JsJson.Str(value["type"]) == "SessionClosed")
                {
                    // continuedOn is allowed only with the two taken-over reasons, and it must be
                    // a valid device label.
                    if (!Exact(value, Keys(bindingKeys, ["reason"], Optional(value, "continuedOn")))
                        || !Code(value["reason"])
                        || (Defined(value, "continuedOn") && JsJson.Str(value["reason"]) is not "terminal-taken-over" and not "remote-taken-over"
                            || (Defined(value, "continuedOn") && !AccountPlans.IsDeviceLabel(JsJson.Str(value["continuedOn"])))))
                        throw Fail();
                    break;
                }
                if (JsJson.Str(value["type"]) == "SessionReady")
                {
                    var credential = Optional(value, "controllerTurnCredential");
                    var plan = Optional(value, "plan");
                    var tunables = Optional(value, "tunables");
                    var preview = Optional(value, PreviewPurpose);
                    // The preview allowance and the plan limits are checked before the key-set
                    // test. A plan that throws is reported as the usual invalid-message failure.
                    if (preview.Length != 0 && PreviewAllowance.Read(value[PreviewPurpose]) is null) throw Fail();
                    if (plan.Length != 0)
                        try { AccountPlans.ValidateSessionPlanLimits(value["plan"]); } catch { throw Fail(); }
                    // The embedded decision must itself be a valid HostDecision, and it must
                    // belong to this very session by SameBinding.
                    if (!Exact(value, Keys(bindingKeys, ["decision", "leaseEpoch", "expiresAt"], renewalBound, credential, plan, tunables, preview))
                        || value["decision"] is not JsonObject decision || JsJson.Str(decision["type"]) != "HostDecision"
                        || !Test(LeaseEpochPattern(), value["leaseEpoch"]) || !Timestamp(value["expiresAt"]))
                        throw Fail();
                    ValidateClientMessage(decision, nowMs);
                    SameBinding(decision);
                    // A credential that is present but malformed, or bound to another session,
                    // does not reject the message; it is only dropped from the returned copy.
                    if (credential.Length != 0
                        && TurnCredentialShape(value["controllerTurnCredential"], JsJson.JsString(value["sessionId"])) is null)
                        omitControllerCredential = true;
                }
                else
                {
                    // The rest of this branch is the SessionRenewed case.
                    if (!Exact(value, Keys(bindingKeys, ["renewal", "confirmation", "expiresAt"]))
                        || !Timestamp(value["expiresAt"])
                        || value["renewal"] is not JsonObject renewal || JsJson.Str(renewal["type"]) != "LeaseRenew"
                        || value["confirmation"] is not JsonObject confirmation || JsJson.Str(confirmation["type"]) != "LeaseConfirm")
                        throw Fail();
                    ValidateClientMessage(renewal, nowMs);
                    ValidateClientMessage(confirmation, nowMs);
                    SameBinding(renewal);
                    SameBinding(confirmation);
                    // The confirmation already passed as a LeaseConfirm, so its renewal is known
                    // to be an object.
                    var nested = (JsonObject)confirmation["renewal"]!;
                    // Serialize leaves out the signature, so the signatures are compared
                    // separately; together this proves the confirmation embeds this exact signed
                    // renewal.
                    if (Serialize(renewal) != Serialize(nested) || JsJson.Str(renewal["signatureBase64"]) != JsJson.Str(nested["signatureBase64"]))
                        throw Fail();
                    // The renewed session may not outlive the lease renewal that granted it.
                    if (Time(value["expiresAt"]) > Time(renewal["expiresAt"])) throw Fail();
                }
                break;
            }
            default:
                throw Fail();
        }
        var returned = (JsonObject)value.DeepClone();
        if (omitControllerCredential)
        {
            returned.Remove("controllerTurnCredential");
        }
        if (JsJson.Str(value["type"]) == "SessionReady" && returned.ContainsKey("tunables"))
            returned["tunables"] = SessionTunables.Read(returned["tunables"]).ToJson();
        return returned;
    }

    /// <summary>
    /// Expects {schemaVersion: 1, credential}. Any failure, including an exception from the
    /// transport validator, gives null instead of throwing.
    /// </summary>
    private static JsonObject? TurnCredentialShape(JsonNode? node, string sessionId)
    {
        if (node is not JsonObject value || !Exact(value, ["schemaVersion", "credential"])
            || JsJson.Num(value["schemaVersion"]) != 1) return null;
        JsonObject shape;
        try { shape = PublicSignalTransport.ValidateTurnCredential(value["credential"]); }
        catch { return null; }
        return JsJson.Str(shape["sessionId"]) == sessionId ? shape : null;
    }

    /// <summary>READY must bind THIS kernel session, the verified peer and a
    /// lifetime covering the credential-service clock bound; anything else must
    /// cleanly omit the object (a malformed READY never becomes relay proof).</summary>
    public static JsonObject? ReadyTurnCredential(
        JsonObject message,
        string sessionId,
        string controllerDeviceId,
        string hostDeviceId,
        double nowMs,
        double minimumRemainingMs = 30_000)
    {
        // Returns null rather than throwing, so a bad credential simply leaves the caller without
        // one.
        if (JsJson.Str(message["type"]) != "SessionReady" || JsJson.Str(message["sessionId"]) != sessionId
            || !Defined(message, "controllerTurnCredential")) return null;
        var credential = TurnCredentialShape(message["controllerTurnCredential"], sessionId);
        if (credential is null) return null;
        var expires = Time(credential["expiresAt"]);
        // The credential must name both expected devices and still have at least
        // minimumRemainingMs to live. For example, now = 100,000 and expiresAt = 125,000 leaves
        // 25,000 < 30,000, so null. An issuedAt more than 30 s ahead, or a non-finite time, also
        // gives null.
        return JsJson.Str(credential["controllerDeviceId"]) != controllerDeviceId
            || JsJson.Str(credential["hostDeviceId"]) != hostDeviceId
            || !double.IsFinite(nowMs) || !double.IsFinite(expires) || expires - nowMs < minimumRemainingMs
            || Time(credential["issuedAt"]) > nowMs + 30_000
                ? null
                : credential;
    }

    /// <summary>
    /// This is the exact signed text: a fixed domain prefix, a newline and canonical JSON of a copy
    /// without signatureBase64. The input object is left unchanged.
    /// </summary>
    public static string Serialize(JsonObject value)
    {
        var payload = (JsonObject)value.DeepClone();
        payload.Remove("signatureBase64");
        return "prirovia-session-kernel/v1\n" + JsJson.Canonical(payload);
    }

    /// <summary>Wrap a signed <c>ConnectIntent</c> in a <c>TakeoverIntent</c>
    /// envelope carrying the same session binding.</summary>
    public static JsonObject TakeoverIntent(JsonObject signedIntent)
    {
        // The outer message takes its binding fields from the signed intent, so the two match the
        // way ValidateClientMessage requires. The envelope is not signed here.
        var envelope = SessionKernelBinding.From(signedIntent).ToJson();
        envelope["type"] = "TakeoverIntent";
        envelope["intent"] = signedIntent.DeepClone();
        return envelope;
    }

    /// <summary>
    /// Works on a copy, so the caller's object keeps its state. Any old signature is removed first,
    /// and the callback gets the Serialize text and returns the base64 signature.
    /// </summary>
    public static JsonObject Sign(JsonObject unsigned, Func<string, string> signSerializedPayload)
    {
        var value = (JsonObject)unsigned.DeepClone();
        value.Remove("signatureBase64");
        value["signatureBase64"] = signSerializedPayload(Serialize(value));
        return value;
    }

    public static JsonObject Sign(JsonObject unsigned, ReadOnlySpan<byte> seed)
    {
        // A span cannot be captured by a lambda, so the seed is copied into an array before the
        // closure uses it.
        var copy = seed.ToArray();
        return Sign(unsigned, serialized => Convert.ToBase64String(Curve25519Ct.Ed25519Sign(copy,
            System.Text.Encoding.UTF8.GetBytes(serialized))));
    }

    /// <summary>Verify a portable kernel message.</summary>
    public static void Verify(JsonObject value, string publicKeySpkiBase64, (string Scope, string DeviceId)? serviceHost = null,
        double? nowMs = null)
    {
        var serialized = System.Text.Encoding.UTF8.GetBytes(Serialize(value));
        // Messages with a non-null delegation are checked against the service host's root key
        // through the delegation chain; all others are checked as a plain Ed25519 signature by the
        // given SPKI key.
        if (Defined(value, "hostServiceDelegation") && value["hostServiceDelegation"] is not null)
        {
            // Without a serviceHost, or on a type that may not be delegated, the message is
            // rejected instead of falling back to the direct key check.
            if (serviceHost is null || !DelegatedTypes.Contains(JsJson.JsString(value["type"])))
                throw new InvalidOperationException("session-kernel-service-host-required");
            HostServiceDelegation.VerifySessionSignature(
                "kernel",
                Serialize(value),
                JsJson.Str(value["signatureBase64"]) ?? "",
                value["hostServiceDelegation"],
                new HostServiceDelegation.HostRoot(serviceHost.Value.Scope, serviceHost.Value.DeviceId, publicKeySpkiBase64),
                nowMs ?? ServerClock.NowMs());
            return;
        }
        var spki = NodeBase64.Decode(publicKeySpkiBase64);
        var raw = Curve25519Ct.Ed25519RawFromSpki(spki);
        var signatureText = JsJson.Str(value["signatureBase64"]);
        var signature = signatureText is null ? null : NodeBase64.Decode(signatureText);
        // Ed25519 signatures are exactly 64 bytes; any other length is rejected.
        if (raw is null || signature is null || signature.Length != 64
            || !Curve25519Ct.Ed25519Verify(raw, serialized, signature))
            throw new InvalidOperationException("session-kernel-signature-invalid");
    }

    /// <summary>
    /// The id is deterministic: the same binding and device pair always give the same value.
    /// Canonical JSON of [1, requestId, generation, nonce, sessionId, controller, host] is hashed
    /// with SHA-256, giving "attempt_" plus 64 lowercase hex characters.
    /// </summary>
    public static string ConnectionAttemptId(SessionKernelBinding binding, string controllerDeviceId, string hostDeviceId)
    {
        var canonical = JsJson.Stringify(new JsonArray(
            (JsonNode)1,
            binding.RequestId,
            binding.Generation,
            binding.Nonce,
            binding.SessionId,
            controllerDeviceId,
            hostDeviceId));
        return "attempt_" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
    }
}

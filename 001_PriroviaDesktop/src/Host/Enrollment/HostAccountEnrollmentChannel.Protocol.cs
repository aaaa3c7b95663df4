/*
 * Validates and normalizes the JSON messages of the host account channel: requests, responses with
 * their typed results, and state events. Each parser checks schema version 1, the expected service
 * name, a well-formed request id and an exact key set, then builds a fresh object from the checked
 * values instead of returning the input node. Every rejection surfaces as the one protocol-error
 * exception from Fail. Local state validation is shared by results and events, and Owner resolves
 * the synchronization context that the channel's callbacks run on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

public static partial class HostAccountEnrollmentChannel
{
    public const string Argument = "--embedded-controller-host-account-channel";
    public const string Protocol = "prirovia-embedded-host-account-v1";
    public const int MaxFrameBytes = 8192;
    public const int MaxPending = 4;
    public const int MaxProofsPerMinute = 12;
    internal const string RequestService = "prirovia-embedded-host-account-request";
    internal const string ResponseService = "prirovia-embedded-host-account-response";
    internal const string EventService = "prirovia-embedded-host-account-event";
    /// <summary>
    /// Reasons a suspend request may carry; SuspendedCodes below accepts all of these plus
    /// "host-logout", which a reported state may hold but a request cannot ask for.
    /// </summary>
    public static readonly IReadOnlyList<string> SuspendReasons =
    [
        "logout",
        "account-change",
        "session-ended",
        "controller-retired"
    ];
    /// <summary>
    /// The code lists below are checked per phase in ValidateLocalState: inactive allows one of
    /// these or null, while suspended and blocked require a listed code.
    /// </summary>
    private static readonly string[] InactiveCodes =
    {
        "verification-unavailable",
        "host-identity-unavailable"
    };
    private static readonly string[] SuspendedCodes =
    {
        "logout",
        "account-change",
        "session-ended",
        "controller-retired",
        "host-logout"
    };
    private static readonly string[] BlockedCodes =
    {
        "self-status-inactive",
        "self-status-mismatch",
        "authenticated-account-mismatch",
        "host-account-not-bound"
    };
    private static readonly string[] RetirementOutcomes =
    {
        "deactivated",
        "already-inactive",
        "retirement-incomplete"
    };
    /// <summary>
    /// ParseResponse rejects an error response whose errorCode is not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> ErrorCodes =
    [
        "host-account-channel-busy",
        "host-account-identity-unavailable",
        "host-account-proof-rejected",
        "host-account-proof-rate-limited",
        "host-account-other-account-active",
        "host-account-receipt-invalid",
        "host-account-self-logout-unavailable",
        "host-account-logout-superseded",
        "host-account-operation-failed"
    ];
    /// <summary>
    /// Keyed by the same operation names that ParseRequest accepts.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> DefaultTimeouts =
        new Dictionary<string, double>
        {
            ["read"] = 8000,
            ["sign-proof"] = 15000,
            ["activate"] = 90000,
            ["suspend"] = 30000,
            ["retire-account"] = 60000
        };
    /// <summary>
    /// Maps each operation to the result kind ParseResult accepts for it; activate and suspend both
    /// yield a "state" result.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> ResultKind =
        new Dictionary<string, string>
        {
            ["read"] = "identity",
            ["sign-proof"] = "proof",
            ["activate"] = "state",
            ["suspend"] = "state",
            ["retire-account"] = "retirement"
        };

    /// <summary>
    /// Accepts 22 to 64 letters, digits, underscores or hyphens; \z anchors at the true end, so a
    /// trailing newline fails where $ would allow it.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{22,64}\\z")]
    private static partial Regex RequestIdPattern();

    internal static Exception Fail() =>
        new HostAccountEnrollmentChannelException("host-account-channel-protocol-error");

    private static string? S(JsonNode? node) => JsJson.Str(node);

    internal static bool IsRequestId(JsonNode? value)
    {
        var text = S(value);
        return text is not null && RequestIdPattern().IsMatch(text);
    }

    internal static bool IsAccountId(JsonNode? value)
    {
        var text = S(value);
        return text is not null && HostAccountEnrollmentContract.AccountIdPattern().IsMatch(text);
    }

    internal static bool IsAccountId(string? value) =>
        value is not null && HostAccountEnrollmentContract.AccountIdPattern().IsMatch(value);

    /// <summary>
    /// Ordinal, case-sensitive match; a value that S cannot turn into a string never matches.
    /// </summary>
    private static bool Includes(IEnumerable<string> values, JsonNode? value)
    {
        var text = S(value);
        return text is not null && values.Contains(text, StringComparer.Ordinal);
    }

    internal static bool IsErrorCode(string code) => ErrorCodes.Contains(code, StringComparer.Ordinal);
    public static bool IsSignature(JsonNode? value) =>
        HostAccountEnrollmentContract.StrictSignature(value) is not null;

    public static JsonObject StateJson(HostAccountEnrollmentLocalState state) => new()
    {
        ["phase"] = state.Phase,
        ["accountId"] = state.AccountId,
        ["code"] = state.Code
    };

    /// <summary>
    /// The object must hold exactly phase, accountId and code. Verifying and active need a valid
    /// account id and a null code; every other phase needs a null account id. For example
    /// {phase:"suspended", accountId:null, code:"logout"} passes, but the same object with code
    /// null fails, whereas inactive with code null passes.
    /// </summary>
    public static HostAccountEnrollmentLocalState ValidateLocalState(JsonNode? value)
    {
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "phase", "accountId", "code")) throw Fail();
        var phase = S(obj["phase"]);
        var code = obj["code"];
        var ok = phase switch
        {
            "verifying" => IsAccountId(obj["accountId"]) && code is null,
            "active" => IsAccountId(obj["accountId"]) && code is null,
            "inactive" => obj["accountId"] is null &&
                (code is null || Includes(InactiveCodes, code)),
            "suspended" => obj["accountId"] is null && Includes(SuspendedCodes, code),
            "blocked" => obj["accountId"] is null && Includes(BlockedCodes, code),
            _ => false
        };
        if (!ok) throw Fail();
        return new HostAccountEnrollmentLocalState(phase!, S(obj["accountId"]), S(code));
    }

    /// <summary>
    /// Round-trips a typed state through StateJson so that typed values obey the same rules as
    /// received JSON.
    /// </summary>
    public static HostAccountEnrollmentLocalState ValidateLocalState(HostAccountEnrollmentLocalState state) =>
        ValidateLocalState(StateJson(state));

    /// <summary>
    /// Envelope fields are checked before the operation is looked at, and each operation then needs
    /// its own exact key set, so an extra or missing field fails even when everything else is
    /// valid.
    /// </summary>
    public static JsonObject ParseRequest(JsonNode? value)
    {
        if (value is not JsonObject shell || JsJson.Num(shell["schemaVersion"]) != 1 ||
            S(shell["service"]) != RequestService || !IsRequestId(shell["requestId"])) throw Fail();
        var normalized = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["service"] = RequestService,
            ["requestId"] = S(shell["requestId"])
        };
        // Channel exceptions pass through unchanged, while any other exception, such as one thrown
        // by the contract validators, becomes the protocol error, so callers only ever see one
        // failure type.
        try
        {
            switch (S(shell["operation"]))
            {
                case "read":
                    if (!JsJson.HasExactKeys(shell, "schemaVersion", "service", "requestId", "operation")) throw Fail();
                    normalized["operation"] = "read";
                    return normalized;
                case "sign-proof":
                    if (!JsJson.HasExactKeys(shell, "schemaVersion", "service", "requestId", "operation",
                            "accountId", "challenge") || !IsAccountId(shell["accountId"])) throw Fail();
                    // The challenge expectation is given only the request's account id; the
                    // normalized challenge is what gets stored, not the raw node.
                    var challenge = HostAccountEnrollmentContract.ValidateChallenge(
                        shell["challenge"], new HostAccountEnrollmentChallengeExpectation(
                            S(shell["accountId"]), null, null, null));
                    normalized["operation"] = "sign-proof";
                    normalized["accountId"] = S(shell["accountId"]);
                    normalized["challenge"] = challenge;
                    return normalized;
                case "activate":
                    if (!JsJson.HasExactKeys(shell, "schemaVersion", "service", "requestId", "operation",
                            "accountId", "receipt") || !IsAccountId(shell["accountId"])) throw Fail();
                    // The receipt expectation is built from the account id and "active", and the
                    // validated receipt replaces the raw one.
                    var receipt = HostAccountEnrollmentContract.ValidateReceipt(
                        shell["receipt"], new HostAccountEnrollmentReceiptExpectation(
                            S(shell["accountId"])!, null, null, null, "active", null));
                    normalized["operation"] = "activate";
                    normalized["accountId"] = S(shell["accountId"]);
                    normalized["receipt"] = receipt;
                    return normalized;
                case "suspend":
                    if (!JsJson.HasExactKeys(shell, "schemaVersion", "service", "requestId", "operation", "reason") ||
                        !Includes(SuspendReasons, shell["reason"])) throw Fail();
                    normalized["operation"] = "suspend";
                    normalized["reason"] = S(shell["reason"]);
                    return normalized;
                case "retire-account":
                    if (!JsJson.HasExactKeys(shell, "schemaVersion", "service", "requestId", "operation", "accountId") ||
                        !IsAccountId(shell["accountId"])) throw Fail();
                    normalized["operation"] = "retire-account";
                    normalized["accountId"] = S(shell["accountId"]);
                    return normalized;
                default: throw Fail();
            }
        }
        catch (HostAccountEnrollmentChannelException)
        {
            throw;
        }
        catch (Exception)
        {
            throw Fail();
        }
    }

    /// <summary>
    /// Proof, state and retirement results return from inside the switch; only identity breaks out
    /// to the validation after it. Every branch requires an exact key set for its kind.
    /// </summary>
    internal static JsonObject ParseResult(JsonNode? value)
    {
        if (value is not JsonObject obj) throw Fail();
        switch (S(obj["kind"]))
        {
            case "identity":
                if (!JsJson.HasExactKeys(obj, "kind", "identity", "state")) throw Fail();
                break;
            case "proof":
                // The proof needs a challenge id matching the contract pattern and a signature
                // that StrictSignature accepts.
                if (!JsJson.HasExactKeys(obj, "kind", "challengeId", "signatureBase64") ||
                    S(obj["challengeId"]) is not { } challengeId ||
                    !HostAccountEnrollmentContract.ChallengeIdPattern().IsMatch(challengeId) ||
                    !IsSignature(obj["signatureBase64"])) throw Fail();
                return new JsonObject
                {
                    ["kind"] = "proof",
                    ["challengeId"] = S(obj["challengeId"]),
                    ["signatureBase64"] = S(obj["signatureBase64"])
                };
            case "state":
                if (!JsJson.HasExactKeys(obj, "kind", "state")) throw Fail();
                return new JsonObject { ["kind"] = "state", ["state"] = StateJson(ValidateLocalState(obj["state"])) };
            case "retirement":
                if (!JsJson.HasExactKeys(obj, "kind", "outcome", "state") || !Includes(RetirementOutcomes, obj["outcome"])) throw Fail();
                return new JsonObject
                {
                    ["kind"] = "retirement",
                    ["outcome"] = S(obj["outcome"]),
                    ["state"] = StateJson(ValidateLocalState(obj["state"]))
                };
            default: throw Fail();
        }
        // Any failure from the identity validator becomes the protocol error; the state is
        // validated only after the identity passes.
        JsonObject identity;
        try
        {
            identity = HostAccountEnrollmentContract.ValidateHostIdentity(obj["identity"]);
        }
        catch (Exception)
        {
            throw Fail();
        }
        return new JsonObject
        {
            ["kind"] = "identity",
            ["identity"] = identity,
            ["state"] = StateJson(ValidateLocalState(obj["state"]))
        };
    }

    /// <summary>
    /// An ok response must hold a result and an error response must hold a listed errorCode. Any
    /// other shape throws, including an ok status paired with errorCode or an unknown status.
    /// </summary>
    public static JsonObject ParseResponse(JsonNode? value)
    {
        if (value is not JsonObject obj || JsJson.Num(obj["schemaVersion"]) != 1 ||
            S(obj["service"]) != ResponseService || !IsRequestId(obj["requestId"])) throw Fail();
        if (S(obj["status"]) == "ok" && JsJson.HasExactKeys(obj, "schemaVersion", "service", "requestId", "status", "result"))
        {
            return new JsonObject
            {
                ["schemaVersion"] = 1,
                ["service"] = ResponseService,
                ["requestId"] = S(obj["requestId"]),
                ["status"] = "ok",
                ["result"] = ParseResult(obj["result"])
            };
        }
        if (S(obj["status"]) == "error" &&
            JsJson.HasExactKeys(obj, "schemaVersion", "service", "requestId", "status", "errorCode") &&
            Includes(ErrorCodes, obj["errorCode"]))
        {
            return new JsonObject
            {
                ["schemaVersion"] = 1,
                ["service"] = ResponseService,
                ["requestId"] = S(obj["requestId"]),
                ["status"] = "error",
                ["errorCode"] = S(obj["errorCode"])
            };
        }
        throw Fail();
    }

    /// <summary>
    /// The sequence must be a safe integer of at least 1, so 0, negative numbers and 1.5 all fail.
    /// It is returned as a double, together with the validated state.
    /// </summary>
    public static (double Sequence, HostAccountEnrollmentLocalState State) ParseEvent(JsonNode? value)
    {
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "schemaVersion", "service", "sequence", "state") ||
            JsJson.Num(obj["schemaVersion"]) != 1 || S(obj["service"]) != EventService ||
            JsJson.Num(obj["sequence"]) is not { } sequence || !JsJson.IsSafeInteger(sequence) || sequence < 1) throw Fail();
        return (sequence, ValidateLocalState(obj["state"]));
    }

    /// <summary>
    /// An explicit owner wins, otherwise the caller's current context is used; a caller on a thread
    /// with no context that passes null gets an exception.
    /// </summary>
    internal static SynchronizationContext Owner(SynchronizationContext? owner) =>
        owner ?? SynchronizationContext.Current ??
        throw new InvalidOperationException("host-account-channel-owner-loop-required");
}

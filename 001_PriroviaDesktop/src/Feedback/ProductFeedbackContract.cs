/*
 * Defines the product-feedback contract: request paths, limits and codes. Its validators turn
 * parsed JSON into ProductFeedbackSubmission, ProductFeedbackIdentity and ProductFeedbackReceipt
 * values. Each validator requires an exact key set and schema version 1, and reads strings through
 * Text. On failure it throws a ProductFeedbackContractException from InvalidRequest for request
 * bodies or InvalidResponse for receipts. The text rules come from FeedbackText. ToJson and
 * SerializeContent write data in the other direction. OutcomeForReceipt and OutcomeForHttpError
 * reduce a server reply to a ProductFeedbackClientOutcome holding a status, a retry flag and an
 * error code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Feedback;

public static partial class ProductFeedbackContract
{
    /// <summary>
    /// IsSchemaOne compares against this value and ToJson writes it, so changing it changes both
    /// what is accepted and what is sent.
    /// </summary>
    public const int SchemaVersion = 1;
    public const string SubmitPath = "/v1/account/product-feedback";
    public const string ResultPath = "/v1/account/product-feedback/result";
    public const int RequestTimeoutMs = 25_000;
    /// <summary>
    /// The raw limits cap UTF-16 length before trimming or normalizing, which bounds the work done
    /// on oversized input. The other limits apply afterwards, in code points or UTF-8 bytes.
    /// </summary>
    public static class Limits
    {
        public const int DetailsMaxCodePoints = 2_000;
        public const int DetailsMaxUtf8Bytes = 8_000;
        public const int RawDetailsMaxLength = 20_000;
        public const int RawReplyEmailMaxLength = 320;
        public const int EmailMaxLength = 254;
        public const int EmailLocalMaxLength = 64;
        public const int EmailDomainMaxLength = 253;
        public const int PlatformMaxCodePoints = 40;
        public const int AppVersionMaxCodePoints = 40;
        public const int SupportIdentityMaxCodePoints = 64;
        public const int RawIdentityMaxLength = 256;
        public const int MaxRequestBytes = 32_768;
        public const int MaxResponseBytes = 16_384;
    }
    /// <summary>
    /// Maps server error codes to their HTTP status. Several codes share a status; three map to
    /// 503. IsErrorCode looks only at the keys.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> HttpStatus = new Dictionary<string, int>
    {
        ["invalid-product-feedback-request"] = 400,
        ["product-feedback-request-conflict"] = 409,
        ["product-feedback-rate-limited"] = 429,
        ["product-feedback-busy"] = 429,
        ["product-feedback-capacity"] = 503,
        ["product-feedback-storage-unavailable"] = 503,
        ["product-feedback-unavailable"] = 503
    };
    /// <summary>
    /// These codes are not in HttpStatus. InvalidResponse uses the first one, and
    /// OutcomeForHttpError falls back to account-auth-required on a 401.
    /// </summary>
    public static readonly IReadOnlyList<string> ClientErrorCodes =
    [
        "product-feedback-response-invalid",
        "product-feedback-network-failed",
        "product-feedback-configuration-invalid",
        "account-auth-required",
        "account-provider-not-configured"
    ];
    /// <summary>
    /// ValidateReceipt accepts only these statuses. OutcomeForHttpError produces further statuses,
    /// such as limited or signed-out, that are never valid in a receipt.
    /// </summary>
    public static readonly IReadOnlyList<string> DeliveryStatuses =
    [
        "accepted",
        "sending",
        "failed",
        "unknown"
    ];

    public static bool IsKind(string? value) => value is "suggestion" or "problem";

    /// <summary>
    /// Matches a lowercase version-4 UUID with variant 8, 9, a or b. It ends in \z rather than $,
    /// so a trailing newline is rejected; uppercase ids also fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RequestIdPattern();

    /// <summary>
    /// One to 80 lowercase letters, digits or hyphens, starting with a letter or digit. It limits
    /// the form of the code ResponseErrorCode passes on, not whether that code is known.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,79}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ErrorCodePattern();

    public static bool IsRequestId(string? value) => value is not null && RequestIdPattern().IsMatch(value);

    public static bool IsErrorCode(string code) => HttpStatus.ContainsKey(code);

    public static string Trim(string value) => FeedbackText.Trim(value);

    public static string NormalizeDetails(string raw) => FeedbackText.NormalizeDetails(raw);

    /// <summary>
    /// Expects text that has already passed through NormalizeDetails. Empty details fail, as do
    /// more than 2,000 code points or 8,000 UTF-8 bytes.
    /// </summary>
    public static bool DetailsWithinLimits(string normalizedDetails)
    {
        var codePoints = FeedbackText.CodePoints(normalizedDetails);
        return codePoints.Length != 0
            && codePoints.Length <= Limits.DetailsMaxCodePoints
            && FeedbackText.Utf8ByteLength(codePoints) <= Limits.DetailsMaxUtf8Bytes;
    }

    /// <summary>
    /// Uses non-strict mode, so the local part may contain the other atext symbols and the last
    /// label may be an xn-- label.
    /// </summary>
    public static bool IsValidReplyEmail(string? value) => value is not null && FeedbackText.IsValidAddress(
        value,
        strict: false,
        Limits.EmailMaxLength,
        Limits.EmailLocalMaxLength,
        Limits.EmailDomainMaxLength);

    private static ProductFeedbackContractException InvalidRequest() => new(
        "invalid-product-feedback-request",
        "反馈内容无效。");

    private static ProductFeedbackContractException InvalidResponse() => new(
        "product-feedback-response-invalid",
        "账号服务没有返回有效的反馈结果。");

    /// <summary>
    /// platform and appVersion must be strings that PublicIdentityText accepts. supportIdentity is
    /// in the exact key set, but its value may be JSON null or blank; both are stored as null. Any
    /// other value must be a string that passes the 64 code point limit, or the whole request
    /// fails.
    /// </summary>
    public static ProductFeedbackIdentity ValidateClientIdentity(JsonNode? value)
    {
        if (value is not JsonObject node || !JsJson.HasExactKeys(node,
                "platform", "appVersion", "supportIdentity")
            || node["platform"] is not JsonValue platformValue
            || !platformValue.TryGetValue<string>(out var platformRaw)
            || FeedbackText.PublicIdentityText(platformRaw, Limits.PlatformMaxCodePoints,
                Limits.RawIdentityMaxLength) is not { } platform
            || node["appVersion"] is not JsonValue appVersionValue
            || !appVersionValue.TryGetValue<string>(out var appVersionRaw)
            || FeedbackText.PublicIdentityText(appVersionRaw, Limits.AppVersionMaxCodePoints,
                Limits.RawIdentityMaxLength) is not { } appVersion)
        {
            throw InvalidRequest();
        }
        string? supportIdentity = null;
        var supportRaw = node["supportIdentity"];
        if (supportRaw is not null)
        {
            if (supportRaw is not JsonValue supportValue
                || !supportValue.TryGetValue<string>(out var candidateRaw)
                || candidateRaw.Length > Limits.RawIdentityMaxLength)
            {
                throw InvalidRequest();
            }
            // Whitespace-only input counts as no identity, rather than failing the non-empty rule
            // in PublicIdentityText.
            if (FeedbackText.Trim(candidateRaw) != "")
            {
                supportIdentity = FeedbackText.PublicIdentityText(candidateRaw,
                    Limits.SupportIdentityMaxCodePoints, Limits.RawIdentityMaxLength);
                if (supportIdentity is null)
                {
                    throw InvalidRequest();
                }
            }
        }
        return new ProductFeedbackIdentity(platform, appVersion, supportIdentity);
    }

    /// <summary>
    /// Checks run in this order: key set and schema, request id, kind, details, reply email,
    /// client. The first failure throws. Details are capped at 20,000 UTF-16 units before
    /// NormalizeDetails runs, and the limits are then checked on the normalized text, so dropped
    /// controls don't count toward them.
    /// </summary>
    public static ProductFeedbackSubmission ValidateSubmission(JsonNode? value)
    {
        if (value is not JsonObject node || !JsJson.HasExactKeys(node,
                "schemaVersion", "requestId", "kind", "details", "replyEmail", "client")
            || !IsSchemaOne(node["schemaVersion"]))
        {
            throw InvalidRequest();
        }
        var requestId = Text(node["requestId"]);
        if (!IsRequestId(requestId))
        {
            throw InvalidRequest();
        }
        var kind = Text(node["kind"]);
        if (!IsKind(kind))
        {
            throw InvalidRequest();
        }
        var rawDetails = Text(node["details"]);
        if (rawDetails is null || rawDetails.Length > Limits.RawDetailsMaxLength)
        {
            throw InvalidRequest();
        }
        var details = NormalizeDetails(rawDetails);
        if (!DetailsWithinLimits(details))
        {
            throw InvalidRequest();
        }
        string? replyEmail = null;
        var rawEmail = node["replyEmail"];
        if (rawEmail is not null)
        {
            var rawValue = Text(rawEmail);
            if (rawValue is null || rawValue.Length > Limits.RawReplyEmailMaxLength)
            {
                throw InvalidRequest();
            }
            // The trimmed address is what gets validated and stored. A null or blank replyEmail
            // leaves the field null.
            var candidate = Trim(rawValue);
            if (candidate != "")
            {
                if (!IsValidReplyEmail(candidate))
                {
                    throw InvalidRequest();
                }
                replyEmail = candidate;
            }
        }
        var client = ValidateClientIdentity(node["client"]);
        return new ProductFeedbackSubmission(requestId, kind, details, replyEmail, client);
    }

    public static string ValidateResultRequest(JsonNode? value)
    {
        if (value is not JsonObject node || !JsJson.HasExactKeys(node, "schemaVersion", "requestId")
            || !IsSchemaOne(node["schemaVersion"]))
        {
            throw InvalidRequest();
        }
        var requestId = Text(node["requestId"]);
        if (!IsRequestId(requestId))
        {
            throw InvalidRequest();
        }
        // IsRequestId returned true, which it does only for a non-null string.
        return requestId!;
    }

    /// <summary>
    /// Builds a positional array that starts with a fixed tag, so the field order and the tag are
    /// part of the output. A null ReplyEmail or SupportIdentity becomes a JSON null entry, and
    /// RequestId is not included.
    /// </summary>
    public static string SerializeContent(ProductFeedbackSubmission submission) => JsJson.Stringify(new JsonArray(
        "prirovia-product-feedback-content-v1",
        submission.Kind,
        submission.Details,
        submission.ReplyEmail,
        submission.Client.Platform,
        submission.Client.AppVersion,
        submission.Client.SupportIdentity));

    /// <summary>
    /// Throws unless all of these hold: requestId is a valid id equal to expectedRequestId; status
    /// is in DeliveryStatuses; retryable is a JSON boolean that is true only with failed;
    /// JsDate.FixedTime gives a non-null result for updatedAt. For example, status "sending" with
    /// retryable true is rejected, and a null expectedRequestId never matches.
    /// </summary>
    public static ProductFeedbackReceipt ValidateReceipt(JsonNode? value, string? expectedRequestId)
    {
        if (value is not JsonObject node || !JsJson.HasExactKeys(node,
                "schemaVersion", "requestId", "status", "retryable", "updatedAt")
            || !IsSchemaOne(node["schemaVersion"]))
        {
            throw InvalidResponse();
        }
        var requestId = Text(node["requestId"]);
        var status = Text(node["status"]);
        var retryable = node["retryable"] is JsonValue retryableValue
                       && retryableValue.TryGetValue<bool>(out var retryableRaw)
            ? (bool?)retryableRaw
            : null;
        var updatedAt = Text(node["updatedAt"]);
        if (!IsRequestId(requestId) || requestId != expectedRequestId || status is null
            || !DeliveryStatuses.Contains(status) || retryable is null
            || retryable.Value && status != "failed" || JsDate.FixedTime(updatedAt) is null)
        {
            throw InvalidResponse();
        }
        return new ProductFeedbackReceipt(requestId, status, retryable.Value, updatedAt);
    }

    private static ProductFeedbackClientOutcome Outcome(
        string requestId,
        string status,
        bool retryable,
        string? errorCode,
        ProductFeedbackReceipt? receipt = null) => new(
        requestId,
        status,
        retryable,
        errorCode,
        receipt);

    /// <summary>
    /// The retry flag is worked out here, not copied: sending is always retryable, failed only when
    /// the receipt says so, and accepted and unknown never.
    /// </summary>
    public static ProductFeedbackClientOutcome OutcomeForReceipt(ProductFeedbackReceipt receipt) => Outcome(
        receipt.RequestId,
        receipt.Status,
        receipt.Status == "sending" || (receipt.Status == "failed" && receipt.Retryable),
        null,
        receipt);

    /// <summary>
    /// Returns null unless the body parses as a schema-1 envelope with an error object whose code
    /// is a string matching ErrorCodePattern. A well-formed code that is not in HttpStatus is still
    /// returned.
    /// </summary>
    private static string? ResponseErrorCode(string raw)
    {
        if (!JsJson.TryParse(System.Text.Encoding.UTF8.GetBytes(raw), out var parsed)
            || parsed is not JsonObject envelope || !IsSchemaOne(envelope["schemaVersion"])
            || envelope["error"] is not JsonObject error)
        {
            return null;
        }
        var code = Text(error["code"]);
        return code is not null && ErrorCodePattern().IsMatch(code) ? code : null;
    }

    /// <summary>
    /// A 401 or 404 takes precedence over any code in the body. Next, a known body code decides the
    /// outcome. Otherwise the status decides: 429 is limited, 500 and above is unknown and
    /// retryable, and anything else is invalid. For example, 502 with an empty body gives unknown,
    /// retryable, account-operation-http-502, while 400 carrying product-feedback-busy gives
    /// limited.
    /// </summary>
    public static ProductFeedbackClientOutcome OutcomeForHttpError(
        string requestId, int httpStatus, string rawBody)
    {
        var errorCode = ResponseErrorCode(rawBody);
        if (httpStatus == 401)
        {
            return Outcome(requestId, "signed-out", false, errorCode ?? "account-auth-required");
        }
        if (httpStatus == 404)
        {
            return Outcome(requestId, "unavailable", false,
                errorCode ?? "account-operation-unavailable");
        }
        switch (errorCode)
        {
            case "invalid-product-feedback-request":
                return Outcome(requestId, "invalid", false, errorCode);
            case "product-feedback-request-conflict":
                return Outcome(requestId, "conflict", false, errorCode);
            case "product-feedback-rate-limited":
            case "product-feedback-busy":
                return Outcome(requestId, "limited", true, errorCode);
            case "product-feedback-unavailable":
                return Outcome(requestId, "unavailable", false, errorCode);
            case "product-feedback-storage-unavailable":
            case "product-feedback-capacity":
                return Outcome(requestId, "failed", true, errorCode);
            default:
                break;
        }
        var code = errorCode ?? $"account-operation-http-{httpStatus}";
        if (httpStatus == 429)
        {
            return Outcome(requestId, "limited", true, code);
        }
        return httpStatus >= 500
            ? Outcome(requestId, "unknown", true, code)
            : Outcome(requestId, "invalid", false, code);
    }

    /// <summary>
    /// Every status except accepted keeps the draft, sending and unknown included.
    /// </summary>
    public static bool OutcomeKeepsDraft(ProductFeedbackClientOutcome outcome)
        => outcome.Status != "accepted";

    internal static bool IsSchemaOne(JsonNode? node)
        => JsJson.Num(node) == SchemaVersion;

    /// <summary>
    /// Only JSON string values give text; numbers, booleans, objects, arrays and JSON null give
    /// null.
    /// </summary>
    internal static string? Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Writes the same six keys that ValidateSubmission requires. Null fields are written as JSON
    /// null, so those keys are still present.
    /// </summary>
    public static JsonObject ToJson(ProductFeedbackSubmission submission) => new()
    {
        ["schemaVersion"] = SchemaVersion,
        ["requestId"] = submission.RequestId,
        ["kind"] = submission.Kind,
        ["details"] = submission.Details,
        ["replyEmail"] = submission.ReplyEmail,
        ["client"] = new JsonObject
        {
            ["platform"] = submission.Client.Platform,
            ["appVersion"] = submission.Client.AppVersion,
            ["supportIdentity"] = submission.Client.SupportIdentity
        }
    };
}

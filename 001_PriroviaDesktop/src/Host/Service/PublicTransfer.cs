/*
 * Validates public transfer request and response frames as plain JSON and returns deep copies,
 * throwing PublicTransferException with a stable code when a frame fails. Each frame must have
 * exactly the expected envelope keys, schema version 1, a positive safe-integer request id and one
 * of four operations. A request also needs an operation-specific payload, and the whole serialized
 * frame must fit in 64 KiB. Helpers report the decoded byte count of an upload or download chunk,
 * and Failure builds a failure response bound to a request. PublicTransferRequestGate hands out
 * one lease at a time, so the caller must Finish its lease before TryBegin succeeds again.
 */
using System.Buffers.Binary;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Service;

/// <summary>Stable host error signalled by private public-transfer validation and binding logic.</summary>
public sealed class PublicTransferException(string code, string message) : ContractException(code, message);

/// <summary>
/// Public transfer request/response validation. Kept free
/// of WebView, worker, watcher, and on-demand file-provider dependencies.
/// </summary>
public static partial class PublicTransfer
{
    public const int SchemaVersion = 1;
    public const int MaxFrameBytes = 64 * 1024;
    /// <summary>
    /// A full 45,056-byte chunk encodes to 60,076 base64 characters, which leaves 5,460 bytes of
    /// the 64 KiB frame for the rest of the envelope.
    /// </summary>
    public const int MaxChunkBytes = 44 * 1024;
    public const int MaxPageEntries = 32;

    public static readonly IReadOnlyList<string> Operations = ["list", "upload.create", "upload.chunk", "download.chunk"];
    /// <summary>
    /// Checked only against the errorCode of failure responses in ValidateResponse; the codes
    /// thrown through Fail are not drawn from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> ErrorCodes =
    [
        "session-expired", "capability-required", "channel-mismatch", "workspace-unavailable",
        "invalid-transfer-request", "transfer-not-found", "transfer-conflict", "transfer-too-large", "transfer-failed",
    ];

    /// <summary>
    /// Exact key sets: a request may carry no extra keys, and the two response sets differ only by
    /// result on success or errorCode on failure.
    /// </summary>
    private static readonly string[] RequestKeys = ["type", "schemaVersion", "requestId", "operation", "payload"];
    private static readonly string[] SuccessKeys = ["type", "schemaVersion", "requestId", "operation", "ok", "result"];
    private static readonly string[] FailureKeys = ["type", "schemaVersion", "requestId", "operation", "ok", "errorCode"];
    /// <summary>
    /// Each pattern ends with \z, which, unlike $, rejects a trailing newline. Sha256 takes
    /// lowercase hex only, Uuid requires a version digit 1 to 5 and a variant of 8, 9, a or b, and
    /// Base64 accepts only padded groups of four.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)] private static partial Regex Sha256();
    [GeneratedRegex("^[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[1-5][a-fA-F0-9]{3}-[89abAB][a-fA-F0-9]{3}-[a-fA-F0-9]{12}\\z", RegexOptions.CultureInvariant)] private static partial Regex Uuid();
    [GeneratedRegex("^[A-Za-z0-9_.:-]{1,128}\\z", RegexOptions.CultureInvariant)] private static partial Regex FileId();
    [GeneratedRegex("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?\\z", RegexOptions.CultureInvariant)] private static partial Regex Base64();
    [GeneratedRegex("^[A-Za-z]:", RegexOptions.CultureInvariant)] private static partial Regex DriveLetter();

    private static PublicTransferException Fail(string code, string message) => new(code, message);

    /// <summary>
    /// Requires a safe integer above zero; ValidInteger below applies the same test with a floor
    /// that defaults to 0.
    /// </summary>
    private static bool ValidRequestId(JsonNode? value)
    {
        var n = JsJson.Num(value);
        return n is { } v && JsJson.IsSafeInteger(v) && v > 0;
    }

    private static bool ValidInteger(JsonNode? value, double minimum = 0)
    {
        var n = JsJson.Num(value);
        return n is { } v && JsJson.IsSafeInteger(v) && v >= minimum;
    }

    /// <summary>
    /// Accepts a relative, slash-separated path of at most 1024 characters with no NUL, backslash,
    /// leading slash or drive prefix, and no empty, "." or ".." segment. Example: "docs/a.txt"
    /// passes, while "docs//a.txt", "docs/" and "docs/../x" fail; "" passes only when allowEmpty is
    /// true.
    /// </summary>
    private static bool ValidPath(JsonNode? node, bool allowEmpty = true)
    {
        var value = JsJson.Str(node);
        if (value is null || value.Length > 1024 || value.Contains('\0') || value.Contains('\\')
            || value.StartsWith('/') || DriveLetter().IsMatch(value))
            return false;
        if (value.Length == 0) return allowEmpty;
        return value.Split('/').All(part => part.Length > 0 && part is not ("." or ".."));
    }

    /// <summary>
    /// Returns the byte count that canonical padded base64 decodes to, or -1 when the text is not
    /// in that form. Example: "QUJD" gives 3, "QUI=" gives 2 and "QQ==" gives 1; "" matches with
    /// zero groups and gives 0, which callers reject as below 1.
    /// </summary>
    private static int DecodedBase64Bytes(string value)
    {
        if (!Base64().IsMatch(value)) return -1;
        var padding = value.EndsWith("==", StringComparison.Ordinal) ? 2
            : value.EndsWith('=') ? 1 : 0;
        return value.Length / 4 * 3 - padding;
    }

    /// <summary>
    /// Throws with the caller's code when the value is not a string or its decoded size falls
    /// outside 1 to MaxChunkBytes, so requests and responses each report their own kind of error.
    /// </summary>
    private static int RequireApplicationChunkBytes(JsonNode? value, string code)
    {
        var encoded = JsJson.Str(value);
        if (encoded is null) throw Fail(code, "Public transfer application chunk is invalid.");
        var decoded = DecodedBase64Bytes(encoded);
        if (decoded < 1 || decoded > MaxChunkBytes)
            throw Fail(code, "Public transfer application chunk size is invalid.");
        return decoded;
    }

    /// <summary>
    /// Measures the UTF-8 length of the serialized node. A node that cannot be serialized counts as
    /// infinitely large, so the 64 KiB check rejects it instead of letting a different exception
    /// escape.
    /// </summary>
    private static double SerializedBytes(JsonNode value)
    {
        try { return JsJson.StringifyUtf8(value).Length; }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        { return double.PositiveInfinity; }
    }

    private static void ValidatePayload(string operation, JsonObject payload)
    {
        if (operation == "list")
        {
            // && binds tighter than ||, so the cursor fails only when it is neither null nor a
            // non-negative safe integer.
            if (!JsJson.HasExactKeys(payload, "path", "cursor")
                || !ValidPath(payload["path"])
                || !JsJson.IsNullProperty(payload, "cursor") && !ValidInteger(payload["cursor"]))
                throw Fail("invalid-public-transfer-request", "Public transfer list payload is invalid.");
            return;
        }
        if (operation == "upload.create")
        {
            var name = JsJson.Str(payload["name"]);
            var sha256 = JsJson.Str(payload["sha256"]);
            // Size may be 0 up to 268,435,456 bytes (256 MiB). The null-forgiving read of size
            // runs only after ValidInteger has confirmed a number, because || stops at the first
            // true condition.
            if (!JsJson.HasExactKeys(payload, "name", "relativePath", "size", "sha256")
                || name is null || name.Length is < 1 or > 255 || name.Contains('/') || name.Contains('\\')
                || !ValidPath(payload["relativePath"], allowEmpty: false)
                || !ValidInteger(payload["size"]) || JsJson.Num(payload["size"])! > 268_435_456
                || sha256 is null || !Sha256().IsMatch(sha256))
                throw Fail("invalid-public-transfer-request", "Public upload creation payload is invalid.");
            return;
        }
        if (operation == "upload.chunk")
        {
            var transferId = JsJson.Str(payload["transferId"]);
            var data = JsJson.Str(payload["dataBase64"]);
            if (!JsJson.HasExactKeys(payload, "transferId", "offset", "dataBase64")
                || transferId is null || !Uuid().IsMatch(transferId)
                || !ValidInteger(payload["offset"]) || data is null)
                throw Fail("invalid-public-transfer-request", "Public upload chunk payload is invalid.");
            // Same bound of 1 to MaxChunkBytes as RequireApplicationChunkBytes, but always
            // reported as invalid-public-transfer-request.
            var decoded = DecodedBase64Bytes(data);
            if (decoded < 1 || decoded > MaxChunkBytes)
                throw Fail("invalid-public-transfer-request", "Public upload chunk size is invalid.");
            return;
        }
        // Reached only for download.chunk, since ValidateRequest has already limited the operation
        // to the four known names. The length must be 1 to MaxChunkBytes.
        var fileId = JsJson.Str(payload["fileId"]);
        if (!JsJson.HasExactKeys(payload, "fileId", "offset", "length")
            || fileId is null || !FileId().IsMatch(fileId)
            || !ValidInteger(payload["offset"]) || !ValidInteger(payload["length"], 1)
            || JsJson.Num(payload["length"])! > MaxChunkBytes)
            throw Fail("invalid-public-transfer-request", "Public download chunk payload is invalid.");
    }

    /// <summary>Validate and defensively copy one inbound request.</summary>
    public static JsonObject ValidateRequest(JsonNode? node)
    {
        // The envelope is checked first, then the whole-frame size, then the payload, so an
        // oversized frame that also has a bad payload reports frame-too-large.
        if (node is not JsonObject request || !JsJson.HasExactKeys(request, RequestKeys)
            || JsJson.Str(request["type"]) != "public-transfer-request"
            || JsJson.Num(request["schemaVersion"]) != 1
            || !ValidRequestId(request["requestId"])
            || JsJson.Str(request["operation"]) is not { } operation || !Operations.Contains(operation)
            || request["payload"] is not JsonObject payload)
            throw Fail("invalid-public-transfer-request", "Public transfer request envelope is invalid.");
        if (SerializedBytes(request) > MaxFrameBytes)
            throw Fail("public-transfer-frame-too-large", "Public transfer request exceeds 64 KiB.");
        ValidatePayload(operation, payload);
        // Returns a deep copy, so later changes to the caller's node cannot alter the validated
        // result.
        return (JsonObject)request.DeepClone();
    }

    /// <summary>Validate and defensively copy one outbound response for optional request binding.</summary>
    public static JsonObject ValidateResponse(JsonNode? node, (double RequestId, string Operation)? expected = null)
    {
        // When expected is given, the response must carry exactly that request id and operation;
        // without it, any well-formed response passes.
        if (node is not JsonObject response || JsJson.Str(response["type"]) != "public-transfer-response"
            || JsJson.Num(response["schemaVersion"]) != 1
            || !ValidRequestId(response["requestId"])
            || JsJson.Str(response["operation"]) is not { } operation || !Operations.Contains(operation)
            || expected is { } e && (JsJson.Num(response["requestId"]) != e.RequestId || operation != e.Operation))
            throw Fail("invalid-public-transfer-response", "Public transfer response envelope is invalid.");
        // ok must be a JSON boolean. True requires the success key set and an object result, false
        // requires the failure key set and a listed errorCode, and anything else throws.
        if (JsJson.Bool(response["ok"]) is true)
        {
            if (!JsJson.HasExactKeys(response, SuccessKeys)
                || response["result"] is not JsonObject)
                throw Fail("invalid-public-transfer-response", "Public transfer success response is invalid.");
        }
        else if (JsJson.Bool(response["ok"]) is false)
        {
            if (!JsJson.HasExactKeys(response, FailureKeys)
                || JsJson.Str(response["errorCode"]) is not { } error || !ErrorCodes.Contains(error))
                throw Fail("invalid-public-transfer-response", "Public transfer failure response is invalid.");
        }
        else throw Fail("invalid-public-transfer-response", "Public transfer response has no exact outcome.");
        if (SerializedBytes(response) > MaxFrameBytes)
            throw Fail("public-transfer-frame-too-large", "Public transfer response exceeds 64 KiB.");
        return (JsonObject)response.DeepClone();
    }

    /// <summary>Build the canonical failure for one already-bound request.</summary>
    public static JsonObject Failure(JsonObject request, string errorCode) => new()
    {
        ["type"] = "public-transfer-response",
        ["schemaVersion"] = SchemaVersion,
        ["requestId"] = request["requestId"]?.DeepClone(),
        ["operation"] = request["operation"]?.DeepClone(),
        ["ok"] = false,
        ["errorCode"] = errorCode,
    };

    /// <summary>Exact application-base64 byte count for bounded public transfer chunks.</summary>
    public static int RequestApplicationBytes(JsonNode? value)
    {
        // Returns 0 for every operation except upload.chunk, which yields its decoded chunk size.
        var request = ValidateRequest(value);
        return JsJson.Str(request["operation"]) != "upload.chunk" ? 0
            : RequireApplicationChunkBytes(((JsonObject)request["payload"]!)["dataBase64"], "invalid-public-transfer-request");
    }

    /// <summary>Exact application-base64 byte count for one bounded successful download chunk.</summary>
    public static int ResponseApplicationBytes(JsonNode? value)
    {
        // ValidateResponse does not look inside result, so the dataBase64 of a successful
        // download.chunk is checked here; other responses give 0.
        var response = ValidateResponse(value);
        return JsJson.Bool(response["ok"]) != true || JsJson.Str(response["operation"]) != "download.chunk"
            ? 0
            : RequireApplicationChunkBytes(((JsonObject)response["result"]!)["dataBase64"], "invalid-public-transfer-response");
    }
}

/// <summary>At most one in-flight parent-owned public transfer request.</summary>
public sealed class PublicTransferRequestLease
{
    internal PublicTransferRequestLease(double token, double channelId)
    {
        Token = token;
        ChannelId = channelId;
    }

    public double Token { get; }
    public double ChannelId { get; }
}

/// <summary>
/// Allows one outstanding request lease; a new lease is refused until the current one is finished.
/// </summary>
public sealed class PublicTransferRequestGate
{
    /// <summary>
    /// Equals 2^53 - 1. Token numbering restarts at 1 before reaching it, so every token stays an
    /// exact double.
    /// </summary>
    private const double MaxSafeInteger = 9_007_199_254_740_991;
    private double nextToken = 1;
    private PublicTransferRequestLease? active;
    public bool IsInFlight => active is not null;

    public PublicTransferRequestLease? TryBegin(double channelId)
    {
        // Refuses channel ids that are not positive safe integers, and refuses any request while a
        // lease is outstanding.
        if (!JsJson.IsSafeInteger(channelId) || channelId <= 0 || active is not null) return null;
        if (nextToken >= MaxSafeInteger) nextToken = 1;
        var lease = new PublicTransferRequestLease(nextToken++, channelId);
        active = lease;
        return lease;
    }

    public bool Finish(PublicTransferRequestLease lease)
    {
        // Matches by reference, so a lease from an earlier TryBegin cannot finish the current one.
        if (!ReferenceEquals(active, lease)) return false;
        active = null;
        return true;
    }
}

/*
 * Validates the JSON frames of a chunked PNG clipboard transfer: begin, chunk, commit, cancel and
 * result. ParseFrameText checks the UTF-8 size of raw text, parses it and hands the node to
 * ParseFrame. ParseFrame checks the serialized size, the shared envelope fields, then the fields
 * of the frame's type, and returns a deep copy only after any expected binding matches. Binding
 * pulls the request, transfer and source triple out of an accepted frame so later frames can be
 * compared against it. PublicClipboardImageReceiverOutcome carries the three kinds of result a
 * receiver can report.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Service;

/// <summary>
/// The identity triple that ties every frame to one transfer. RequestId is a double because
/// JsJson.Num yields JSON numbers as doubles.
/// </summary>
public sealed record PublicClipboardImageBinding(double RequestId, string TransferId, string SourceId);

public static partial class PublicClipboardImage
{
    public const int SchemaVersion = 1;
    public const string MimeType = "image/png";
    public const int MinBytes = 8;
    public const int MaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// 45056 bytes encode to 60076 base64 characters (15019 groups of four), which leaves room for
    /// the envelope keys inside MaxFrameBytes.
    /// </summary>
    public const int MaxChunkBytes = 45056;
    /// <summary>
    /// 256 full chunks could carry 11534336 bytes, so MaxBytes is the tighter limit. The largest
    /// image needs only 187 chunks, since 8388608 / 45056 rounds up to 187.
    /// </summary>
    public const int MaxChunks = 256;
    public const int MaxFrameBytes = 65536;
    public const int MaxSourceIdLength = 512;

    /// <summary>
    /// Cancel, error and frame-type strings are matched by exact list membership, so any other
    /// spelling is rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> CancelCodes =
    [
        "sender-cancelled", "sender-timeout", "sender-replaced"
    ];
    public static readonly IReadOnlyList<string> ErrorCodes =
    [
        "clipboard-write-required", "session-expired", "source-unavailable",
        "binding-mismatch", "transfer-conflict", "transfer-not-found",
        "transfer-limit-exceeded", "chunk-out-of-order", "chunk-invalid",
        "size-mismatch", "hash-mismatch", "invalid-png", "transfer-timeout",
        "transfer-cancelled", "clipboard-write-failed"
    ];
    public static readonly IReadOnlyList<string> FrameTypes =
    [
        "clipboard-image-begin", "clipboard-image-chunk",
        "clipboard-image-commit", "clipboard-image-cancel",
        "clipboard-image-result"
    ];
    /// <summary>
    /// Key lists for JsJson.HasExactKeys, one per frame type. The cancel, success and failure lists
    /// each extend the commit list by one key.
    /// </summary>
    private static readonly string[] BeginKeys =
    [
        "type", "schemaVersion", "requestId", "transferId", "sourceId",
        "mimeType", "totalBytes", "totalChunks", "sha256"
    ];
    private static readonly string[] ChunkKeys =
    [
        "type", "schemaVersion", "requestId", "transferId", "sourceId",
        "chunkIndex", "dataBase64"
    ];
    private static readonly string[] CommitKeys =
    [
        "type", "schemaVersion", "requestId", "transferId", "sourceId"
    ];
    private static readonly string[] CancelKeys =
        [.. CommitKeys, "cancelCode"];
    private static readonly string[] SuccessResultKeys =
        [.. CommitKeys, "ok"];
    private static readonly string[] FailureResultKeys =
        [.. SuccessResultKeys, "errorCode"];
    /// <summary>
    /// A character's position here is its 6-bit value, which CanonicalBase64DecodedBytes uses to
    /// inspect the unused bits of the last data character.
    /// </summary>
    private const string Base64Alphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    /// <summary>
    /// \z anchors at the true end of the string, so a trailing newline fails where $ would allow
    /// it. The id needs 12 to 96 characters after the prefix.
    /// </summary>
    [GeneratedRegex("^clipboard_[A-Za-z0-9_-]{12,96}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex TransferIdPattern();

    /// <summary>
    /// The longest match is "screen:" plus 496 characters, 503 in all.
    /// </summary>
    [GeneratedRegex("^(?:window|screen):[A-Za-z0-9_.:-]{1,496}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SourceIdPattern();

    [GeneratedRegex("^[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    /// <summary>
    /// Accepts only whole groups of four, with at most one padded group at the end. Whitespace,
    /// URL-safe characters and missing padding all fail.
    /// </summary>
    [GeneratedRegex("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?\\z", RegexOptions.CultureInvariant)]
    private static partial Regex CanonicalBase64();

    /// <summary>
    /// Only builds the exception; callers throw it themselves.
    /// </summary>
    private static PublicClipboardImageException Fail(string code, string message) => new(code, message);

    private static bool IsPositiveSafeInteger(JsonNode? value)
    {
        return JsJson.Num(value) is { } number && JsJson.IsSafeInteger(number) && number > 0;
    }

    internal static bool IsTransferId(string? value) =>
        value is not null && TransferIdPattern().IsMatch(value);

    internal static bool IsSourceId(string? value) =>
        value is not null && value.Length <= MaxSourceIdLength && SourceIdPattern().IsMatch(value);

    /// <summary>
    /// Returns null rather than throwing when the node cannot be serialized, so ParseFrame can
    /// report it with its own invalid-frame code.
    /// </summary>
    private static int? SerializedBytes(JsonNode? value)
    {
        try { return JsJson.StringifyUtf8(value).Length; }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Returns the decoded length only for canonical base64. For example, "QQ==" has two pads and
    /// 'Q' has value 16, whose low four bits are zero, so the result is 4 / 4 * 3 - 2 = 1. "QR=="
    /// fails because 'R' (17) leaves a stray bit. An empty string or a non-string node returns
    /// null.
    /// </summary>
    private static int? CanonicalBase64DecodedBytes(JsonNode? node)
    {
        string? value = JsJson.Str(node);
        if (value is not { Length: > 0 } || !CanonicalBase64().IsMatch(value)) return null;
        int padding = value.EndsWith("==", StringComparison.Ordinal) ? 2 : value.EndsWith('=') ? 1 : 0;
        int lengthExceptPadding = value.Length - padding;
        int lastIndex = Base64Alphabet.IndexOf(value[lengthExceptPadding - 1], StringComparison.Ordinal);
        // Before two pads, the last data character carries only 2 real bits, so its low 4 bits
        // must be zero. Before one pad it carries 4 real bits, so its low 2 bits must be zero.
        if (lastIndex < 0 || padding == 2 && (lastIndex & 0x0F) != 0 || padding == 1 && (lastIndex & 0x03) != 0)
            return null;
        return value.Length / 4 * 3 - padding;
    }

    /// <summary>
    /// The envelope test every frame type must pass: schema version exactly 1, a positive
    /// safe-integer requestId, and well-formed transfer and source ids.
    /// </summary>
    private static bool HasValidCommonBinding(JsonObject value) =>
        JsJson.Num(value["schemaVersion"]) == SchemaVersion &&
        IsPositiveSafeInteger(value["requestId"]) &&
        IsTransferId(JsJson.Str(value["transferId"])) &&
        IsSourceId(JsJson.Str(value["sourceId"]));

    /// <summary>
    /// A null expectation skips the check. The expectation itself is validated first, so a
    /// malformed binding throws its own code instead of a mismatch code. The three fields are then
    /// compared for exact equality.
    /// </summary>
    private static void AssertExpectedBinding(JsonObject frame, PublicClipboardImageBinding? expected)
    {
        if (expected is null) return;
        if (!JsJson.IsSafeInteger(expected.RequestId) || expected.RequestId <= 0 ||
            !IsTransferId(expected.TransferId) || !IsSourceId(expected.SourceId))
            throw Fail("invalid-public-clipboard-image-binding", "Expected public clipboard image transfer binding is invalid.");
        if (JsJson.Num(frame["requestId"]) != expected.RequestId ||
            JsJson.Str(frame["transferId"]) != expected.TransferId ||
            JsJson.Str(frame["sourceId"]) != expected.SourceId)
            throw Fail("public-clipboard-image-binding-mismatch", "Public clipboard image frame does not match the active transfer binding.");
    }

    public static JsonObject ParseFrame(JsonNode? value, PublicClipboardImageBinding? expectedBinding = null)
    {
        // Size is measured on the serialized node before anything else, so oversized input is
        // rejected before its fields are read.
        int? byteCount = SerializedBytes(value);
        if (byteCount is null)
            throw Fail("invalid-public-clipboard-image-frame", "Public clipboard image frame is not serializable JSON.");
        if (byteCount.Value > MaxFrameBytes)
            throw Fail("public-clipboard-image-frame-too-large", "Public clipboard image frame exceeds the 64 KiB wire limit.");
        if (value is not JsonObject frame ||
            JsJson.Str(frame["type"]) is not { } frameType ||
            !FrameTypes.Contains(frameType) ||
            !HasValidCommonBinding(frame))
            throw Fail("invalid-public-clipboard-image-frame", "Public clipboard image frame envelope is invalid.");

        if (frameType == "clipboard-image-begin")
        {
            double? totalBytes = JsJson.Num(frame["totalBytes"]);
            double? totalChunks = JsJson.Num(frame["totalChunks"]);
            // The fewest chunks that can hold totalBytes at full chunk size. For example, 100000 /
            // 45056 = 2.22, which rounds up to 3. A missing totalBytes becomes infinity, so no
            // real chunk count passes.
            double requiredChunks = totalBytes is null ? double.PositiveInfinity : Math.Ceiling(totalBytes.Value / MaxChunkBytes);
            // Requiring totalChunks <= totalBytes means every chunk can hold at least one byte.
            if (!JsJson.HasExactKeys(frame, BeginKeys) ||
                JsJson.Str(frame["mimeType"]) != MimeType ||
                !JsJson.IsSafeInteger(totalBytes) ||
                totalBytes < MinBytes ||
                totalBytes > MaxBytes ||
                !JsJson.IsSafeInteger(totalChunks) ||
                totalChunks < requiredChunks ||
                totalChunks > MaxChunks ||
                totalChunks > totalBytes ||
                JsJson.Str(frame["sha256"]) is not { } hash ||
                !Sha256Pattern().IsMatch(hash))
                throw Fail("invalid-public-clipboard-image-begin", "Public clipboard image begin frame is invalid.");
        }
        else if (frameType == "clipboard-image-chunk")
        {
            // Each chunk must decode to between 1 and 45056 bytes, and its index must lie from 0
            // to 255. Here the index is checked only against MaxChunks.
            int? decodedBytes = CanonicalBase64DecodedBytes(frame["dataBase64"]);
            double? index = JsJson.Num(frame["chunkIndex"]);
            if (!JsJson.HasExactKeys(frame, ChunkKeys) ||
                !JsJson.IsSafeInteger(index) ||
                index < 0 ||
                index >= MaxChunks ||
                decodedBytes is null ||
                decodedBytes < 1 ||
                decodedBytes > MaxChunkBytes)
                throw Fail("invalid-public-clipboard-image-chunk", "Public clipboard image chunk frame is invalid.");
        }
        else if (frameType == "clipboard-image-commit")
        {
            if (!JsJson.HasExactKeys(frame, CommitKeys))
                throw Fail("invalid-public-clipboard-image-commit", "Public clipboard image commit frame is invalid.");
        }
        else if (frameType == "clipboard-image-cancel")
        {
            string? cancelCode = JsJson.Str(frame["cancelCode"]);
            if (!JsJson.HasExactKeys(frame, CancelKeys) ||
                cancelCode is null ||
                !CancelCodes.Contains(cancelCode))
                throw Fail("invalid-public-clipboard-image-cancel", "Public clipboard image cancel frame is invalid.");
        }
        else
        {
            // ok must be a JSON boolean. Any other value, or its absence, takes the final branch
            // and throws.
            bool? ok = JsJson.Bool(frame["ok"]);
            if (ok == true)
            {
                if (!JsJson.HasExactKeys(frame, SuccessResultKeys))
                    throw Fail("invalid-public-clipboard-image-result", "Public clipboard image success result is invalid.");
            }
            else if (ok == false)
            {
                if (!JsJson.HasExactKeys(frame, FailureResultKeys) ||
                    JsJson.Str(frame["errorCode"]) is not { } errorCode ||
                    !ErrorCodes.Contains(errorCode))
                    throw Fail("invalid-public-clipboard-image-result", "Public clipboard image failure result is invalid.");
            }
            else
            {
                // Reached when ok is missing or is not a boolean, for example the string "true".
                throw Fail("invalid-public-clipboard-image-result", "Public clipboard image result must contain an exact boolean outcome.");
            }
        }

        // The binding is compared on the clone, after all type checks, so a mismatch is reported
        // only for frames that are otherwise well formed. The caller gets a node independent of
        // the input.
        var result = (JsonObject)frame.DeepClone();
        AssertExpectedBinding(result, expectedBinding);
        return result;
    }

    public static JsonObject ParseFrameText(string serialized, PublicClipboardImageBinding? expectedBinding = null)
    {
        if (string.IsNullOrEmpty(serialized))
            throw Fail("invalid-public-clipboard-image-frame", "Public clipboard image wire frame must be non-empty JSON text.");
        // Checking the raw text's UTF-8 length before parsing keeps oversized text out of the
        // parser. ParseFrame then measures the serialized node again.
        if (Encoding.UTF8.GetByteCount(serialized) > MaxFrameBytes)
            throw Fail("public-clipboard-image-frame-too-large", "Public clipboard image wire frame exceeds the 64 KiB limit.");
        JsonNode? value;
        // Parser and decoding exceptions are converted into the single invalid-frame code.
        try { value = JsJson.Parse(serialized); }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException or InvalidOperationException or ArgumentException)
        {
            throw Fail("invalid-public-clipboard-image-frame", "Public clipboard image wire frame is not valid JSON.");
        }
        return ParseFrame(value, expectedBinding);
    }

    /// <summary>
    /// Missing fields become NaN or empty strings. Empty ids fail IsTransferId and IsSourceId, so
    /// such a binding throws invalid-public-clipboard-image-binding when passed back as an expected
    /// binding.
    /// </summary>
    public static PublicClipboardImageBinding Binding(JsonObject frame) => new(
        JsJson.Num(frame["requestId"]) ?? double.NaN,
        JsJson.Str(frame["transferId"]) ?? "",
        JsJson.Str(frame["sourceId"]) ?? "");
}

/// <summary>
/// Session-level identity for a transfer: the session, the control and selected sources, and
/// whether a clipboard write is granted.
/// </summary>
public sealed record PublicClipboardImageSessionBinding(
    string SessionId,
    string ControlSourceId,
    string SelectedSourceId,
    bool ClipboardWriteGranted);

/// <summary>
/// The receiver's reply to one frame. "accepted" carries no data, "commit" carries the binding and
/// PNG bytes, and "result" carries a result frame.
/// </summary>
public sealed class PublicClipboardImageReceiverOutcome
{
    /// <summary>
    /// Private so that instances come only from Accepted, Commit and ForResult, which keep Kind and
    /// the filled fields consistent.
    /// </summary>
    private PublicClipboardImageReceiverOutcome(string kind, PublicClipboardImageBinding? binding, byte[]? png, JsonObject? result)
    {
        Kind = kind;
        Binding = binding;
        Png = png;
        Result = result;
    }
    public string Kind { get; }
    public PublicClipboardImageBinding? Binding { get; }
    public byte[]? Png { get; }
    public JsonObject? Result { get; }
    /// <summary>
    /// A single shared instance, since an accepted outcome has no payload.
    /// </summary>
    internal static readonly PublicClipboardImageReceiverOutcome Accepted = new("accepted", null, null, null);
    internal static PublicClipboardImageReceiverOutcome Commit(PublicClipboardImageBinding binding, byte[] png) => new("commit", binding, png, null);
    internal static PublicClipboardImageReceiverOutcome ForResult(JsonObject result) => new("result", null, null, result);
}

/*
 * Validates and builds the JSON payloads exchanged with surface children. Strict scalar readers
 * turn any malformed, missing or out-of-range field into the single surface-broker-invalid error.
 * Paired writer and reader methods serialize kernel events, prepared sessions and data-prepared
 * replies using the same field names. Readers deep-clone nested objects such as plan and
 * candidate, so the returned values hold their own nodes rather than pieces of the incoming
 * message. DataPrepared also ties the media binding to the frame binding tag, which is the same
 * tag the hub extracts when routing media requests.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Processes;

/// <summary>
/// Exact child-payload grammar for DesktopKernel payloads crossing the surface broker.
/// </summary>
public static partial class SurfaceBrokerProtocol
{
    public const int MaxOfferBytes = 96 * 1024;
    public const int MaxCandidateBytes = 4 * 1024;
    /// <summary>
    /// Accepts 1 to 128 characters drawn from letters, digits, '.', '_', ':' and '-'. The \z anchor
    /// matches only at the true end of the input, so a trailing newline, which $ would allow, is
    /// rejected.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._:-]{1,128}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SessionKeyPattern();
    public static string SessionKey(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue<string>(out var text) &&
            SessionKeyPattern().IsMatch(text) ? text : throw Invalid();
    /// <summary>Every broker failure is collapsed into one opaque error.</summary>
    public static SurfaceBrokerException Invalid() => new("surface-broker-invalid");
    /// <summary>
    /// Yields null both when the key has no text and when the text exceeds max characters, so an
    /// overlong optional field is dropped rather than rejected. RequiredText turns either case into
    /// an error.
    /// </summary>
    public static string? Text(JsonObject message, string key, int max) =>
        SurfaceChannel.Text(message, key) is { } text && text.Length <= max ? text : null;
    public static string RequiredText(JsonObject message, string key, int max) =>
        Text(message, key, max) ?? throw Invalid();
    /// <summary>
    /// Reads the value as a double and requires it to be whole and within [min, max]: 3.0 returns
    /// 3, while 3.5 throws.
    /// </summary>
    public static long Integer(JsonNode? node, long min, long max)
    {
        if (node is not JsonValue value ||
            !value.TryGetValue(out double number) ||
            Math.Floor(number) != number || number < min || number > max) throw Invalid();
        return (long)number;
    }
    public static double Number(JsonNode? node)
    {
        // NaN and the infinities are rejected; no range limit is applied.
        if (node is not JsonValue value || !value.TryGetValue(out double number) ||
            !double.IsFinite(number)) throw Invalid();
        return number;
    }
    public static bool Boolean(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue(out bool result)) throw Invalid();
        return result;
    }
    public static string[] Strings(JsonNode? node, int maxCount, int maxLength)
    {
        // The array's count is checked before any element is read. Each element must be a string
        // of at most maxLength characters, and a null element fails.
        if (node is not JsonArray values || values.Count > maxCount) throw Invalid();
        return [.. values.Select(item =>
        {
            if (item is not JsonValue value || !value.TryGetValue(out string? text) ||
                text.Length > maxLength) throw Invalid();
            return text;
        })];
    }
    public static int[] Integers(JsonNode? node, int maxCount)
    {
        if (node is not JsonArray values || values.Count > maxCount) throw Invalid();
        // Each element must be exactly 0 or 1, so this reads an array of flags as ints.
        return [.. values.Select(item => (int)Integer(item, 0, 1))];
    }
    public static JsonObject Event(DesktopKernelEvent value) =>
        new()
        {
            ["type"] = value.Type,
            ["handle"] = value.Handle,
            ["sdp"] = value.Sdp,
            ["candidate"] = value.Candidate?.DeepClone(),
            ["expiresAt"] = value.ExpiresAt,
            ["remainingLeaseMs"] = value.RemainingLeaseMs,
            ["reason"] = value.Reason,
            ["continuedOn"] = value.ContinuedOn
        };
    public static DesktopKernelEvent Event(JsonObject value)
    {
        string type = RequiredText(value, "type", 16);
        // Only four event kinds are accepted: answer, ice, lease and closed. The type itself may
        // be at most 16 characters.
        if (type != "answer" && type != "ice" && type != "lease" && type != "closed")
            throw Invalid();
        // The handle is required, while sdp, reason and the other strings are optional and are
        // dropped to null when too long. A missing remainingLeaseMs reads as 0, but a present
        // non-numeric or infinite value throws.
        return new(type, RequiredText(value, "handle", 64))
        {
            Sdp = Text(value, "sdp", MaxOfferBytes),
            Candidate = value["candidate"] is JsonObject candidate
                ? (JsonObject)candidate.DeepClone()
                : null,
            ExpiresAt = Text(value, "expiresAt", 64),
            RemainingLeaseMs = value["remainingLeaseMs"] is null
                ? 0
                : Number(value["remainingLeaseMs"]),
            Reason = Text(value, "reason", 64),
            ContinuedOn = Text(value, "continuedOn", 256)
        };
    }
    /// <summary>
    /// Writes the shape that the Prepared(JsonObject) reader below expects. Ice servers are not
    /// written, and that reader fills them with an empty array.
    /// </summary>
    public static JsonObject Prepared(
        DesktopKernelPrepared value,
        DesktopKernelPrepareTiming timing) =>
        new()
        {
            ["prepared"] = new JsonObject
            {
                ["handle"] = value.Handle,
                ["expiresAt"] = value.ExpiresAt,
                ["remainingLeaseMs"] = value.RemainingLeaseMs,
                ["binding"] = new JsonObject
                {
                    ["requestId"] = value.Binding.RequestId,
                    ["generation"] = value.Binding.Generation,
                    ["nonce"] = value.Binding.Nonce,
                    ["sessionId"] = value.Binding.SessionId
                },
                ["frameBindingTag"] = value.FrameBindingTag,
                ["capabilities"] = new JsonArray(value.Capabilities.Select(item =>
                    (JsonNode?)JsonValue.Create(item)).ToArray()),
                ["plan"] = value.Plan?.DeepClone(),
                ["media"] = value.Media.ToJson(),
                ["perf"] = value.Perf.ToJson()
            },
            ["timing"] = new JsonObject
            {
                ["marks"] = new JsonObject([.. timing.Marks.Select(entry =>
                    KeyValuePair.Create<string, JsonNode?>(
                        entry.Key,
                        JsonValue.Create(entry.Value)))]),
                ["directoryCache"] = timing.DirectoryCache,
                ["sessionWindow"] = timing.SessionWindow
            }
        };
    public static (DesktopKernelPrepared Prepared, DesktopKernelPrepareTiming Timing)
        Prepared(JsonObject reply)
    {
        if (reply["prepared"] is not JsonObject preparedJson ||
            preparedJson["binding"] is not JsonObject bindingJson ||
            reply["timing"] is not JsonObject timingJson) throw Invalid();
        // Each timing mark needs a key of at most 64 characters and a whole value from 0 to
        // 120000. The 32-entry limit is checked only after the whole dictionary is built.
        var marks = (timingJson["marks"] as JsonObject ?? throw Invalid()).ToDictionary(
            entry => entry.Key is { Length: <= 64 } key ? key : throw Invalid(),
            entry => Integer(entry.Value, 0, 120000));
        if (marks.Count > 32) throw Invalid();
        string handle = DesktopKernelContract.Handle(Text(preparedJson, "handle", 64));
        string expires = RequiredText(preparedJson, "expiresAt", 64);
        double lease = Number(preparedJson["remainingLeaseMs"]);
        // Generation must be from 1 up to 2^53 − 1, the largest integer a JSON number carried as a
        // double represents exactly, so the cast to long in Integer stays exact.
        var binding = new SessionKernelBinding(
            RequiredText(bindingJson, "requestId", 128),
            Integer(bindingJson["generation"], 1, JsNumberLimits.MaxSafeInteger),
            RequiredText(bindingJson, "nonce", 128),
            RequiredText(bindingJson, "sessionId", 128));
        string tag = RequiredText(preparedJson, "frameBindingTag", 64);
        var capabilities = Strings(preparedJson["capabilities"], 16, 64);
        // The prepared reply carries no ice servers, so the value is built with an empty list.
        var servers = Array.Empty<NativeIceServer>();
        JsonObject? plan = preparedJson["plan"] is JsonObject planNode
            ? (JsonObject)planNode.DeepClone()
            : null;
        // MediaPerf.Read receives a wrapper object that holds a copy of the perf node under a
        // "perf" key.
        DesktopKernelPrepared value = new(handle, expires, lease, binding, tag,
            capabilities, servers, plan)
        {
            Media = MediaPolicy.ReadPolicy(preparedJson["media"]),
            Perf = MediaPerf.Read(new JsonObject { ["perf"] = preparedJson["perf"]?.DeepClone() }),
        };
        return (value, new DesktopKernelPrepareTiming(marks,
            RequiredText(timingJson, "directoryCache", 16),
            RequiredText(timingJson, "sessionWindow", 16)));
    }
    /// <summary>
    /// Unlike Prepared, this writes iceServers and the optional preview allowance. It also writes
    /// executable and mediaBinding alongside the prepared object.
    /// </summary>
    public static JsonObject DataPrepared(KernelDataPrepared value)
    {
        return new JsonObject
        {
            ["prepared"] = new JsonObject
            {
                ["handle"] = value.Prepared.Handle,
                ["expiresAt"] = value.Prepared.ExpiresAt,
                ["remainingLeaseMs"] = value.Prepared.RemainingLeaseMs,
                ["binding"] = new JsonObject
                {
                    ["requestId"] = value.Prepared.Binding.RequestId,
                    ["generation"] = value.Prepared.Binding.Generation,
                    ["nonce"] = value.Prepared.Binding.Nonce,
                    ["sessionId"] = value.Prepared.Binding.SessionId
                },
                ["frameBindingTag"] = value.Prepared.FrameBindingTag,
                ["capabilities"] = new JsonArray(value.Prepared.Capabilities.Select(item =>
                    (JsonNode?)JsonValue.Create(item)).ToArray()),
                ["iceServers"] = IceServers(value.Prepared.IceServers),
                ["plan"] = value.Prepared.Plan?.DeepClone(),
                ["preview"] = value.Prepared.Preview is { } preview
                    ? new JsonObject
                    {
                        ["relayBudgetBytes"] = preview.RelayBudgetBytes,
                        ["relayDailyLimitBytes"] = preview.RelayDailyLimitBytes,
                        ["relayBytesPerSecond"] = preview.RelayBytesPerSecond,
                        ["resetsAt"] = preview.ResetsAt
                    }
                    : null
            },
            ["executable"] = value.Executable,
            ["mediaBinding"] = value.MediaBinding
        };
    }
    /// <summary>
    /// Matches "attempt_" followed by exactly 64 lowercase hex digits, 72 characters in all, which
    /// is the same length SurfaceBrokerHub checks before routing.
    /// </summary>
    [GeneratedRegex("^attempt_[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex MediaBindingPattern();
    public static KernelDataPrepared DataPrepared(JsonObject reply)
    {
        if (reply["prepared"] is not JsonObject preparedJson ||
            preparedJson["binding"] is not JsonObject bindingJson) throw Invalid();
        string mediaBinding = RequiredText(reply, "mediaBinding", 72);
        string frameTag = RequiredText(preparedJson, "frameBindingTag", 64);
        // The binding's first 32 hex digits, characters 8 to 39, must equal the frame binding tag.
        // For example, "attempt_" followed by 32 digits T and then 32 more digits passes only when
        // frameBindingTag is T.
        if (!MediaBindingPattern().IsMatch(mediaBinding) ||
            mediaBinding[8..40] != frameTag) throw Invalid();
        var prepared = new DesktopKernelPrepared(
            DesktopKernelContract.Handle(Text(preparedJson, "handle", 64)),
            RequiredText(preparedJson, "expiresAt", 64),
            Number(preparedJson["remainingLeaseMs"]),
            new SessionKernelBinding(
                RequiredText(bindingJson, "requestId", 128),
                Integer(bindingJson["generation"], 1, JsNumberLimits.MaxSafeInteger),
                RequiredText(bindingJson, "nonce", 128),
                RequiredText(bindingJson, "sessionId", 128)),
            frameTag,
            Strings(preparedJson["capabilities"], 16, 64),
            IceServers(preparedJson["iceServers"]),
            preparedJson["plan"] is JsonObject planNode
                ? (JsonObject)planNode.DeepClone()
                : null)
        { Preview = PreviewAllowance.Read(preparedJson["preview"]) };
        // executable may be up to 1024 characters; a missing or longer value rejects the whole
        // reply.
        return new(prepared, RequiredText(reply, "executable", 1024), mediaBinding);
    }
    /// <summary>
    /// Writes each server's urls, username and credential in the shape that IceServers(JsonNode)
    /// reads back.
    /// </summary>
    public static JsonArray IceServers(IReadOnlyList<NativeIceServer> servers) =>
        new(servers.Select(server => (JsonNode?)new JsonObject
        {
            ["urls"] = new JsonArray([.. server.Urls.Select(url => (JsonNode?)JsonValue.Create(url))]),
            ["username"] = server.Username,
            ["credential"] = server.Credential
        }).ToArray());
    public static IReadOnlyList<NativeIceServer> IceServers(JsonNode? node)
    {
        // Allows at most four servers. Each must be an object with up to 16 urls of at most 512
        // characters, plus a required username and credential of at most 512 characters each.
        if (node is not JsonArray values || values.Count > 4)
            throw Invalid();
        return [.. values.Select(item =>
        {
            if (item is not JsonObject value) throw Invalid();
            return new NativeIceServer(Strings(value["urls"], 16, 512),
                RequiredText(value, "username", 512),
                RequiredText(value, "credential", 512));
        })];
    }
    /// <summary>
    /// MaxSafeInteger is 2^53 − 1, the JavaScript Number.MAX_SAFE_INTEGER limit.
    /// </summary>
    internal static class JsNumberLimits
    {
        public const long MaxSafeInteger = 9007199254740991L;
    }
}

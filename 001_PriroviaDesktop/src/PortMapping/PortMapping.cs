/*
 * Defines the messages of the "preview" lane, which exposes loopback ports, and parses every reply
 * strictly. ListRequest and StatusRequest build JSON ops whose results go to PortList and Status.
 * OpenMessage builds the UTF-8 bytes that open a port, and the bytes that come back go to
 * OpenReply or StreamError. Every parser throws FormatException on any deviation instead of
 * returning partial data. PortMappingMemory is a separate immutable record with a shared Empty
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.PortMapping;

/// <summary>One loopback port on the owner's computer, by its own read-only facts.</summary>
public sealed record PreviewPort(int Port, string Process, string? Hint);

public sealed record PreviewPortList(bool Enabled, IReadOnlyList<PreviewPort> Ports);

/// <summary>Sanitized state only: byte counts and enum tags, never a device IP.</summary>
public sealed record PreviewStatus(
    bool Enabled,
    string? Route,
    long RelayUsedBytes,
    long RelayBudgetBytes,
    int Streams)
{
    /// <summary>
    /// Clamps at zero, so a budget of 100 with 150 used reports 0 rather than -50.
    /// </summary>
    public long RelayRemainingBytes => Math.Max(0, RelayBudgetBytes - RelayUsedBytes);
}

public sealed record PreviewOpenReply(bool Accepted, string? Code);

public static partial class PortMappingContract
{
    public const string Lane = "preview";
    public const int OpenTimeoutMs = 12_000;
    /// <summary>
    /// 1024 × 1024 × 1024 bytes.
    /// </summary>
    public const long ProDailyRelayBytes = 1_073_741_824;
    /// <summary>
    /// 200 × 1 MiB = 209,715,200 bytes.
    /// </summary>
    public const long FreeDailyRelayBytes = 200L * 1_048_576;

    public const string PreviewDisabled = "preview-disabled";
    public const string PortInvalid = "port-invalid";
    public const string PortNotAllowed = "port-not-allowed";
    public const string ConnectFailed = "connect-failed";
    public const string RelayQuotaExhausted = "relay-quota-exhausted";
    public const string TooManyStreams = "too-many-streams";
    public const string ProxyRefused = "proxy-refused";
    public const string ChannelFailed = "channel-failed";
    public const string OpenTimeout = "open-timeout";
    public const string Protocol = "protocol";
    public const string SessionGone = "session-gone";
    public const string LocalOverflow = "local-overflow";

    /// <summary>
    /// A code is 1 to 64 characters and starts with a lowercase letter or digit. \z is used instead
    /// of $, so a trailing newline is rejected.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();

    public static bool ValidPort(int port) => port is >= 1 and <= 65535;

    public static JsonObject ListRequest() => new() { ["op"] = "list" };
    public static JsonObject StatusRequest() => new() { ["op"] = "status" };

    public static byte[] OpenMessage(int port)
    {
        if (!ValidPort(port)) throw new ArgumentOutOfRangeException(nameof(port));
        // Port 8080 yields {"v":1,"port":8080}.
        return Encoding.UTF8.GetBytes($"{{\"v\":1,\"port\":{port}}}");
    }

    /// <summary>
    /// No BOM, and it throws on invalid bytes, so malformed UTF-8 fails instead of turning into
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, true);

    private static JsonObject Object(byte[] bytes)
    {
        // Empty or oversized payloads are rejected before decoding. JSON that parses to anything
        // but an object fails the same way.
        if (bytes.Length > 65536 || bytes.Length == 0) throw new FormatException("preview-message-invalid");
        return JsJson.Parse(Strict.GetString(bytes)) as JsonObject ?? throw new FormatException("preview-message-invalid");
    }

    private static string? Code(JsonNode? value)
    {
        var text = JsJson.Str(value);
        return text is not null && CodePattern().IsMatch(text) ? text : null;
    }

    /// <summary>
    /// Requires the node to be a JSON value whose number equals 1.
    /// </summary>
    private static bool One(JsonNode? value) => value is JsonValue && JsJson.Num(value) == 1;

    public static PreviewOpenReply? OpenReply(byte[] bytes)
    {
        var json = Object(bytes);
        // v must be 1 and ok must be a boolean before the two reply shapes are checked.
        if (!(One(json["v"]) && JsJson.Bool(json["ok"]) is { } ok)) throw new FormatException("preview-open-reply-invalid");
        if (ok)
        {
            // A success reply may carry no keys beyond v and ok.
            if (!JsJson.HasExactKeys(json, "v", "ok")) throw new FormatException("preview-open-reply-invalid");
            return new PreviewOpenReply(true, null);
        }
        // A failure reply must have exactly v, ok and a pattern-valid error. For example,
        // {"v":1,"ok":false,"error":"port-not-allowed"} gives (false, "port-not-allowed").
        if (JsJson.HasExactKeys(json, "v", "ok", "error") && Code(json["error"]) is { } errorCode) return new PreviewOpenReply(false, errorCode);
        throw new FormatException("preview-open-reply-invalid");
    }

    public static string StreamError(byte[] bytes)
    {
        var json = Object(bytes);
        if (JsJson.HasExactKeys(json, "v", "error") && One(json["v"]) && Code(json["error"]) is { } errorCode) return errorCode;
        throw new FormatException("preview-stream-text-invalid");
    }

    private static long? Integer(JsonNode? value)
    {
        if (value is not JsonValue) return null;
        var number = JsJson.Num(value);
        // Fractional numbers, and numbers that IsSafeInteger rejects, become null instead of being
        // truncated.
        return number is { } n && JsJson.IsSafeInteger(n) ? (long)n : null;
    }

    /// <summary>
    /// Removes control characters, trims, then cuts to 64 characters, so " node\n" becomes "node".
    /// </summary>
    private static string Clean(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (!char.IsControl(ch)) builder.Append(ch);
        }
        var trimmed = builder.ToString().Trim();
        return trimmed.Length <= 64 ? trimmed : trimmed[..64];
    }

    public static PreviewPortList PortList(JsonObject result)
    {
        if (JsJson.Bool(result["enabled"]) is not { } enabled || result["ports"] is not JsonArray raw) throw new FormatException("preview-list-invalid");
        var entries = new List<PreviewPort>();
        foreach (var entry in raw)
        {
            // The value is clamped before the int cast so a huge number cannot wrap into a valid
            // port; 4294967376 would otherwise wrap to 80. The hint may be absent, but if present
            // it must be a string.
            if (entry is not JsonObject item || Integer(item["port"]) is not { } port || !ValidPort((int)Math.Min(port, int.MaxValue))
                || JsJson.Str(item["process"]) is not { } processName || (item["hint"] is not null && JsJson.Str(item["hint"]) is null)) throw new FormatException("preview-list-invalid");
            // A hint that is empty after cleaning becomes null.
            var hint = JsJson.Str(item["hint"]) is { } hintText ? Clean(hintText) : null;
            entries.Add(new PreviewPort((int)port, Clean(processName), string.IsNullOrEmpty(hint) ? null : hint));
        }
        // Keeps the first entry for each port, sorts ascending and keeps at most 20.
        var ports = entries.GroupBy(port => port.Port).Select(group => group.First()).OrderBy(port => port.Port).Take(20).ToArray();
        // A disabled list is still fully validated, but its ports are dropped.
        return new PreviewPortList(enabled, enabled ? ports : []);
    }

    public static PreviewStatus Status(JsonObject result)
    {
        if (JsJson.Bool(result["enabled"]) is not { } enabled
            || JsJson.Str(result["route"]) is not "direct" and not "relay" and not "unknown") throw new FormatException("preview-status-invalid");
        if (Integer(result["relayUsedBytes"]) is not { } relayUsedBytes || relayUsedBytes < 0
            || Integer(result["relayBudgetBytes"]) is not { } relayBudgetBytes || relayBudgetBytes < 0
            || Integer(result["streams"]) is not { } streams || streams < 0 || streams > 1000) throw new FormatException("preview-status-invalid");
        return new PreviewStatus(enabled, JsJson.Str(result["route"]), relayUsedBytes, relayBudgetBytes, (int)streams);
    }
}

public sealed record PortMappingMemory(
    IReadOnlyList<int> Manual,
    IReadOnlyDictionary<int, int> LocalPorts,
    IReadOnlyList<int> On)
{
    /// <summary>
    /// A shared starting value with no entries in any collection.
    /// </summary>
    public static readonly PortMappingMemory Empty = new([], new Dictionary<int, int>(), []);
}

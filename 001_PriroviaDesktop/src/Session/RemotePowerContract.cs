/*
 * Validates the JSON messages of a remote power protocol and builds Wake-on-LAN packets. It covers
 * restart, shutdown and sleep requests and results, availability queries, power extras and
 * wake-send. Each Parse method returns the object it was given when version, type, key set and
 * field values all match, and null otherwise. The checks share a few helpers: Keys demands an
 * exact key set, In tests membership in the public string tables, and the Uuid, Token and Control
 * regexes check identifiers. The sleep variants reuse the restart/shutdown parsers by validating a
 * cloned copy whose action is rewritten to "restart".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

public sealed class RemotePowerContractException(string code) : InvalidOperationException(code)
{
    /// <summary>
    /// Carries the same code string that is passed to the base exception as its message, so callers
    /// can switch on Code rather than parse Message.
    /// </summary>
    public string Code { get; } = code;
}

public static partial class RemotePowerContract
{
    public static readonly string[] Actions = ["restart", "shutdown"];
    public static readonly string[] States =
    [
        "prepared",
        "cancelled",
        "rejected",
        "dispatching",
        "accepted",
        "outcome-unknown"
    ];
    public static readonly string[] Reasons =
    [
        "none",
        "unsupported",
        "capability-required",
        "scope-retired",
        "operation-conflict",
        "operation-not-found",
        "prepare-expired",
        "prepare-mismatch",
        "journal-unavailable",
        "provider-rejected",
        "permission-denied",
        "shutdown-in-progress",
        "system-not-ready",
        "dispatch-unknown"
    ];
    public static readonly string[] UnavailableReasons =
    [
        "permission-required",
        "permission-denied"
    ];
    public const int PrepareTtlMs = 30000;

    /// <summary>
    /// Operation ids must be UUID text with a version digit of 1–5 and a variant nibble of 8, 9, a
    /// or b, in either case; \z stops a trailing newline from passing.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Uuid();
    /// <summary>
    /// Prepare tokens are exactly 43 characters from the URL-safe base64 alphabet, with no padding.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Token();
    /// <summary>
    /// Matches any C0 control character or DEL; source ids that contain one are rejected.
    /// </summary>
    [GeneratedRegex("[\\u0000-\\u001f\\u007f]", RegexOptions.CultureInvariant)]
    private static partial Regex Control();

    /// <summary>
    /// Compares key sets, not order: both sides are sorted ordinally and joined with commas, so
    /// {"b":1,"a":2} matches ("a","b"). Any missing or extra key makes it false. A duplicate in
    /// expected also makes it false, because JSON object keys are unique.
    /// </summary>
    internal static bool Keys(JsonObject value, params string[] expected) =>
        string.Join(",", value.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal))
        == string.Join(",", expected.OrderBy(key => key, StringComparer.Ordinal));

    /// <summary>
    /// False when JsJson.Str yields null, so non-string and absent fields fail the membership test
    /// without a separate check.
    /// </summary>
    private static bool In(JsonNode? value, string[] list)
    {
        var s = JsJson.Str(value);
        return s is not null && list.Contains(s);
    }

    public static string Capability(string action) => action switch
    {
        "restart" => "system.restart",
        "shutdown" => "system.shutdown",
        _ => throw new RemotePowerContractException("unknown-power-action")
    };

    /// <summary>
    /// Base checks shared by all four operation types come first. The type then chooses the exact
    /// key set: prepare and status have five keys, commit and cancel add prepareToken, and any
    /// other type is rejected. Sleep is not in Actions, so this method alone rejects it;
    /// ParseExtendedRequest handles that case.
    /// </summary>
    public static JsonObject? ParseRequest(JsonNode? raw)
    {
        if (raw is not JsonObject value || JsJson.Num(value["version"]) != 1 ||
            JsJson.Str(value["operationId"]) is not { } operation || !Uuid().IsMatch(operation) ||
            !In(value["action"], Actions) ||
            JsJson.Str(value["sourceId"]) is not { } source ||
            source.Length is < 1 or > 256 || Control().IsMatch(source))
            return null;
        var keys = new[] { "version", "type", "operationId", "action", "sourceId" };
        var type = JsJson.Str(value["type"]);
        var shaped = type is "power.prepare" or "power.status"
            ? Keys(value, keys)
            : type is "power.commit" or "power.cancel"
              ? Keys(value, [.. keys, "prepareToken"])
                && JsJson.Str(value["prepareToken"]) is { } token && Token().IsMatch(token)
              : false;
        return shaped ? value : null;
    }

    // availability

    public static JsonObject? ParseAvailabilityRequest(JsonNode? raw)
    {
        // The availability request has exactly three keys, and its source id follows the same
        // 1–256 character, no-control-character rule as ParseRequest.
        if (raw is not JsonObject value || !Keys(value, "version", "type", "sourceId") ||
            JsJson.Num(value["version"]) != 1 ||
            JsJson.Str(value["type"]) != "power.availability" ||
            JsJson.Str(value["sourceId"]) is not { } source ||
            source.Length is < 1 or > 256 || Control().IsMatch(source))
            return null;
        return value;
    }

    public static JsonObject? ParseAvailabilityResult(JsonNode? raw)
    {
        // `actions` is a subset of Actions with no duplicates.
        if (raw is not JsonObject value || JsJson.Num(value["version"]) != 1 ||
            JsJson.Str(value["type"]) != "power.availability-result" ||
            value["actions"] is not JsonArray actions)
            return null;
        // Each action must be a known string with no repeats, so with two Actions the array holds
        // at most two entries. An empty array is allowed here.
        if (actions.Count > Actions.Length || !actions.All(action => In(action, Actions)) ||
            actions.Select(JsJson.Str).Distinct(StringComparer.Ordinal).Count() != actions.Count)
            return null;
        // With no unavailableReason, the three base keys are enough and actions may hold any valid
        // subset. With one, actions must be empty and the reason must come from
        // UnavailableReasons.
        if (!value.ContainsKey("unavailableReason"))
        {
            if (!Keys(value, "version", "type", "actions"))
                return null;
        }
        else if (!Keys(value, "version", "type", "actions", "unavailableReason")
                 || actions.Count != 0 || !In(value["unavailableReason"], UnavailableReasons))
        {
            return null;
        }
        return value;
    }

    public static JsonObject? ParseResult(JsonNode? raw)
    {
        if (raw is not JsonObject value || JsJson.Num(value["version"]) != 1 ||
            JsJson.Str(value["type"]) != "power.result" ||
            JsJson.Str(value["operationId"]) is not { } operation || !Uuid().IsMatch(operation) ||
            !In(value["action"], Actions) || !In(value["state"], States) ||
            !In(value["reason"], Reasons))
            return null;
        // Only the "prepared" state carries expiresAtMs and may carry prepareToken. Every other
        // state must have exactly the six base keys, so a stray expiresAtMs on an accepted result
        // fails.
        var prepared = JsJson.Str(value["state"]) == "prepared";
        var extra = prepared
            ? value.ContainsKey("prepareToken") ? new[] { "expiresAtMs", "prepareToken" } : new[] { "expiresAtMs" }
            : [];
        if (!Keys(value, [.. new[] { "version", "type", "operationId", "action", "state", "reason" }, .. extra]))
            return null;
        // A prepared result needs reason "none", a well-formed token when one is present, and an
        // expiry that is a positive safe integer. For example, expiresAtMs 0 or 1.5 rejects the
        // message.
        if (prepared && (JsJson.Str(value["reason"]) != "none"
                         || value.ContainsKey("prepareToken")
                            && (JsJson.Str(value["prepareToken"]) is not { } token || !Token().IsMatch(token))
                         || !JsJson.IsSafeInteger(JsJson.Num(value["expiresAtMs"])) || JsJson.Num(value["expiresAtMs"]) <= 0))
            return null;
        return value;
    }

    public const string SleepCapability = "system.sleep";
    public const string WakeCapability = "system.wake";
    public static readonly string[] ExtendedActions = ["restart", "shutdown", "sleep"];
    public static readonly string[] SleepUnavailableReasons =
        ["unsupported", "permission-required", "permission-denied"];
    public static readonly string[] WakeCheckStates = ["pass", "fail", "unknown"];
    public static readonly string[] WakeCheckNames =
    [
        "wired",
        "adapter-wake",
        "fast-startup-off",
        "no-modern-standby",
        "wake-for-network-access",
        "on-power"
    ];
    public static readonly string[] WakeSendReasons =
        ["none", "capability-required", "unsupported", "invalid-target",
         "no-interface", "rate-limited", "send-failed"];
    public static readonly int[] WakePorts = [9, 7];
    public const int SleepDelayMs = 2000;
    public const int WakeMaxTargets = 4;
    public const int WakeMaxChecks = 8;
    public const int WakeMaxInterfaces = 16;
    public const int WakeSendMaxPerMinute = 10;
    /// <summary>
    /// One Wake-on-LAN magic packet: 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC, which
    /// is 102 bytes in all.
    /// </summary>
    public const int WakePacketBytes = 6 + 16 * 6;
    public const int WakeRounds = 3;
    public const int WakeRoundIntervalMs = 100;
    public const string WakeLimitedBroadcast = "255.255.255.255";
    public const string ExtrasRequestType = "power.extras";
    public const string ExtrasResultType = "power.extras-result";
    public const string WakeSendRequestType = "power.wake-send";
    public const string WakeSendResultType = "power.wake-send-result";
    public const string ExtrasCapsKey = "powerExtras";

    /// <summary>
    /// Only lowercase hex is accepted, because this pattern has no IgnoreCase. This differs from
    /// the Uuid pattern.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{2}(:[0-9a-f]{2}){5}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex MacPattern();
    [GeneratedRegex("^(0|[1-9][0-9]{0,2})(\\.(0|[1-9][0-9]{0,2})){3}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Pattern();
    /// <summary>
    /// Group 1 is loose digit-and-dot text that Ipv4 re-validates later. Group 2 allows a prefix of
    /// 1–99, which WakeNetworkBroadcast narrows to 8–30.
    /// </summary>
    [GeneratedRegex("^([0-9.]+)/([1-9][0-9]?)\\z", RegexOptions.CultureInvariant)]
    private static partial Regex NetworkPattern();
    [GeneratedRegex("^[a-z][a-z0-9-]{0,31}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex CheckName();

    public static string ExtendedCapability(string action) => action switch
    {
        "restart" => "system.restart",
        "shutdown" => "system.shutdown",
        "sleep" => SleepCapability,
        _ => throw new RemotePowerContractException("unknown-power-action")
    };

    /// <summary>
    /// A sleep request is validated as if its action were "restart", and the original object with
    /// "sleep" is returned. Any other action falls through to ParseRequest on the untouched input.
    /// </summary>
    public static JsonObject? ParseExtendedRequest(JsonNode? raw) =>
        raw is JsonObject value && JsJson.Str(value["action"]) == "sleep"
        && value["action"] is JsonValue
            && ParseRequest(Replace(value)) is not null
            ? value
            : ParseRequest(raw);

    /// <summary>
    /// Results use the same trick: a sleep result is accepted when its restart-rewritten clone
    /// passes ParseResult.
    /// </summary>
    public static JsonObject? ParseExtendedResult(JsonNode? raw) =>
        raw is JsonObject value && JsJson.Str(value["action"]) == "sleep"
        && ParseResult(Replace(value)) is not null ? value : ParseResult(raw);

    private static JsonObject Replace(JsonObject value)
    {
        // The copy is deep so that rewriting the action never alters the caller's object, which is
        // what the extended parsers return.
        var copy = (JsonObject)value.DeepClone();
        copy["action"] = "restart";
        return copy;
    }

    private static bool SourceIdValid(JsonNode? value) =>
        JsJson.Str(value) is { } source && source.Length is >= 1 and <= 256 && !Control().IsMatch(source);

    /// <summary>
    /// Rejects the all-zero address and any MAC whose first octet has its low bit set, the group
    /// (multicast) bit. For example, "01:00:5e:00:00:01" fails because 0x01 &amp; 1 is 1.
    /// </summary>
    public static bool IsWakeMac(string? value) =>
        value is not null && MacPattern().IsMatch(value)
        && value != "00:00:00:00:00:00"
        && (Convert.ToInt32(value[..2], 16) & 1) == 0;

    private static long? Ipv4(string? value)
    {
        if (value is null || !Ipv4Pattern().IsMatch(value))
            return null;
        var parts = value.Split('.').Select(part => long.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        return parts.All(static part => part <= 255) ? parts.Aggregate(0L, static (sum, part) => sum * 256 + part) : null;
    }

    private static string Ipv4Text(long value) => string.Join('.',
        new[] { 24, 16, 8, 0 }.Select(shift => (value >> shift) & 255));

    /// <summary>
    /// Accepts 10/8, 172.16/12, 192.168/16 and the 169.254/16 link-local range; anything unparsable
    /// is false.
    /// </summary>
    public static bool IsWakePrivateIpv4(string? value)
    {
        var address = Ipv4(value);
        if (address is not { } ip)
            return false;
        var first = ip >> 24;
        var second = (ip >> 16) & 255;
        return first == 10
               || first == 172 && second is >= 16 and <= 31
               || first == 192 && second == 168
               || first == 169 && second == 254;
    }

    public static string? WakeNetworkBroadcast(string? network)
    {
        var match = network is null ? null : NetworkPattern().Match(network);
        if (match is null || !match.Success)
            return null;
        var address = Ipv4(match.Groups[1].Value);
        var bits = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (address is not { } ip || bits is < 8 or > 30 || !IsWakePrivateIpv4(match.Groups[1].Value))
            return null;
        var size = 1L << (32 - bits);
        return ip % size != 0 ? null : Ipv4Text(ip + size - 1);
    }

    public static string WakeNetwork(string address, int bits)
    {
        if (Ipv4(address) is not { } ip)
            throw new ArgumentException("invalid-ipv4", nameof(address));
        var size = 1L << (32 - bits);
        return $"{Ipv4Text(ip - ip % size)}/{bits}";
    }

    /// <summary>
    /// Throws for an invalid MAC instead of returning null, so callers must pass a value that
    /// IsWakeMac accepts.
    /// </summary>
    public static byte[] WakeMagicPacket(string mac)
    {
        if (!IsWakeMac(mac))
            throw new ArgumentException("invalid-wake-mac", nameof(mac));
        var bytes = mac.Split(':').Select(part => Convert.ToByte(part, 16)).ToArray();
        var packet = new byte[WakePacketBytes];
        for (var i = 0; i < 6; i++)
            packet[i] = 0xff;
        for (var i = 0; i < 16; i++)
            bytes.CopyTo(packet, 6 + i * 6);
        return packet;
    }

    public static JsonObject? ParseExtrasRequest(JsonNode? raw) =>
        raw is JsonObject value && Keys(value, "version", "type", "sourceId")
        && JsJson.Num(value["version"]) == 1 && JsJson.Str(value["type"]) == ExtrasRequestType
        && SourceIdValid(value["sourceId"]) ? value : null;

    private static bool WakeTargetValid(JsonNode? raw)
    {
        if (raw is not JsonObject value || !Keys(value, "mac", "wired", "network", "broadcast")
            || !IsWakeMac(JsJson.Str(value["mac"])) || JsJson.Bool(value["wired"]) is null
            || JsJson.Str(value["broadcast"]) is not { } broadcast)
            return false;
        return WakeNetworkBroadcast(JsJson.Str(value["network"])) == broadcast;
    }

    public static JsonObject? ParseExtrasResult(JsonNode? raw)
    {
        if (raw is not JsonObject value || !Keys(value, "version", "type", "sleep", "wake")
            || JsJson.Num(value["version"]) != 1 || JsJson.Str(value["type"]) != ExtrasResultType
            || value["sleep"] is not JsonObject sleep || value["wake"] is not JsonObject wake)
            return null;
        if (JsJson.Bool(sleep["available"]) is not { } available)
            return null;
        // The sleep object is either {available} alone or {available:false, reason}. A reason
        // beside available:true is rejected.
        if (!sleep.ContainsKey("reason") ? !Keys(sleep, "available")
                : !Keys(sleep, "available", "reason") || available || !In(sleep["reason"], SleepUnavailableReasons))
            return null;
        if (!Keys(wake, "supported", "relay", "targets", "checks")
            || JsJson.Bool(wake["supported"]) is not { } supported
            || JsJson.Bool(wake["relay"]) is null
            || wake["targets"] is not JsonArray targets || targets.Count > WakeMaxTargets
            || wake["checks"] is not JsonObject checks)
            return null;
        // MACs must be distinct across targets, and supported must be true exactly when at least
        // one target is listed.
        if (!targets.All(WakeTargetValid)
            || targets.Select(target => JsJson.Str(target!["mac"])).Distinct(StringComparer.Ordinal).Count() != targets.Count
            || supported != targets.Count > 0)
            return null;
        // Up to eight checks are allowed, matching WakeMaxChecks. Check names only need the
        // lowercase pattern and are not limited to WakeCheckNames.
        if (checks.Count > 8 || !checks.All(pair => CheckName().IsMatch(pair.Key) && In(pair.Value, WakeCheckStates)))
            return null;
        return value;
    }

    public static JsonObject? ParseWakeSendRequest(JsonNode? raw)
    {
        if (raw is not JsonObject value || !Keys(value, "version", "type", "operationId", "sourceId", "targets")
            || JsJson.Num(value["version"]) != 1 || JsJson.Str(value["type"]) != WakeSendRequestType
            || JsJson.Str(value["operationId"]) is not { } operation || !Uuid().IsMatch(operation)
            || !SourceIdValid(value["sourceId"]) || value["targets"] is not JsonArray targets
            || targets.Count is < 1 or > WakeMaxTargets)
            return null;
        // Each send target is just {mac, broadcast}. The broadcast only has to be a private IPv4
        // address; no network is supplied here to check it against. MACs must not repeat.
        if (!targets.All(target => target is JsonObject entry && Keys(entry, "mac", "broadcast")
                                    && IsWakeMac(JsJson.Str(entry["mac"])) && IsWakePrivateIpv4(JsJson.Str(entry["broadcast"])))
            || targets.Select(target => JsJson.Str(target!["mac"])).Distinct(StringComparer.Ordinal).Count() != targets.Count)
            return null;
        return value;
    }

    public static JsonObject? ParseWakeSendResult(JsonNode? raw)
    {
        if (raw is not JsonObject value || !Keys(value, "version", "type", "operationId", "sent", "interfaces", "reason")
            || JsJson.Num(value["version"]) != 1 || JsJson.Str(value["type"]) != WakeSendResultType
            || JsJson.Str(value["operationId"]) is not { } operation || !Uuid().IsMatch(operation)
            || JsJson.Bool(value["sent"]) is not { } sent || JsJson.Num(value["interfaces"]) is not { } interfaces
            || !JsJson.IsSafeInteger(interfaces) || interfaces is < 0 or > WakeMaxInterfaces
            || !In(value["reason"], WakeSendReasons))
            return null;
        var reasonNone = JsJson.Str(value["reason"]) == "none";
        // The fields must agree. sent=true needs reason "none" and at least one interface.
        // sent=false needs a failure reason and zero interfaces. For example, sent=false with
        // reason "none" is rejected.
        if (sent ? !reasonNone || interfaces < 1 : reasonNone || interfaces != 0)
            return null;
        return value;
    }
}

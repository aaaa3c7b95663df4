using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

/// <summary>Switch counts per reason class. The JSON view uses the optional-key rule of the wire:
/// `receiver` is written only when the count is > 0, appearing immediately after `rejected`.</summary>
public sealed record SessionQualitySwitches(
    int Up,
    int Down,
    IReadOnlyDictionary<string, int> Reasons)
{
    public static readonly string[] ReasonKeys = { "bandwidth", "loss", "rtt", "cpu", "relay", "alias", "rejected" };
    public static readonly string[] OptionalReasonKeys = { "receiver" };

    /// <summary>Wire view: the 7 required keys in this exact order, then `receiver`
    /// only when the count is > 0. Every count is capped at 1000.</summary>
    public JsonObject ToJson()
    {
        var reasons = new JsonObject();
        // A required reason with no entry is still written as 0, so the receiver always sees all
        // seven keys.
        foreach (var key in ReasonKeys) reasons[key] = Math.Min(1000, Reasons.GetValueOrDefault(key));
        foreach (var key in OptionalReasonKeys)
            if (Reasons.GetValueOrDefault(key) > 0) reasons[key] = Math.Min(1000, Reasons[key]);
        return new JsonObject { ["up"] = Math.Min(1000, Up), ["down"] = Math.Min(1000, Down), ["reasons"] = reasons };
    }
}

/// <summary>The `session_quality` product event report and /v1/telemetry/session-quality wire.
/// Resolutions use the short bounded vocabulary of <see cref="Resolution"/>.</summary>
public sealed record SessionQualityReport
{
    public const int SchemaVersion = 1;
    public const string Path = "/v1/telemetry/session-quality";
    /// <summary>
    /// A serialized report must stay within 4096 bytes, which is why every counter and number is
    /// clamped.
    /// </summary>
    public const int MaxBodyBytes = 4096;

    public static readonly string[] Keys =
    {
        "schemaVersion", "kind", "platform", "appVersion", "build", "tunablesRevision", "route", "planTier",
        "networkType", "quality", "maxFps", "durationSeconds", "firstFrameMs", "rttAvgMs", "rttP90Ms", "fpsAvg",
        "bitrateKbpsAvg", "lossPercent", "frameDelayMsAvg", "resolutions", "switches", "endReason"
    };

    public static readonly string[] EndReasons = { "user", "peer", "network", "auth", "error", "app", "unknown" };

    /// <summary>The encoded-resolution buckets.</summary>
    private static readonly string[] Resolutions = { "lt1080", "1080p", "2k", "4k" };

    public required string Kind { get; init; }
    public string Platform { get; init; } = "windows";
    public string AppVersion { get; init; } = SessionQualityApp.Version;
    public int? Build { get; init; } = SessionQualityApp.Build;
    public int? TunablesRevision { get; init; }
    public string Route { get; init; } = "unknown";
    public string PlanTier { get; init; } = "unknown";
    public string NetworkType { get; init; } = "unknown";
    public string Quality { get; init; } = "unknown";
    public int? MaxFps { get; init; }
    public long DurationSeconds { get; init; }
    public long? FirstFrameMs { get; init; }
    public long? RttAvgMs { get; init; }
    public long? RttP90Ms { get; init; }
    public double? FpsAvg { get; init; }
    public long? BitrateKbpsAvg { get; init; }
    public double? LossPercent { get; init; }
    public long? FrameDelayMsAvg { get; init; }
    public IReadOnlyCollection<string> ResolutionBuckets { get; init; } = Array.Empty<string>();
    public SessionQualitySwitches? Switches { get; init; }
    public string EndReason { get; init; } = "unknown";

    /// <summary>
    /// The thresholds go by height alone, so 1440 maps to "2k", 1080 to "1080p" and 999 to
    /// "lt1080".
    /// </summary>
    public static string Resolution(double height) =>
        height >= 2000 ? "4k" : height >= 1300 ? "2k" : height >= 1000 ? "1080p" : "lt1080";

    /// <summary>
    /// Null means the route is unknown when either side is missing; relay wins over everything, and
    /// only host on both sides counts as "lan".
    /// </summary>
    public static string? RouteOf(string? localType, string? remoteType) =>
        localType is null || remoteType is null ? null
            : localType == "relay" || remoteType == "relay" ? "relay"
            : localType == "host" && remoteType == "host" ? "lan" : "direct";

    /// <summary>
    /// Any tier outside the three known names, including a missing plan, becomes "unknown".
    /// </summary>
    public static string PlanTierOf(JsonObject? plan) =>
        JsJson.Str(plan?["tier"]) is "free" or "pro" or "flagship" ? JsJson.Str(plan!["tier"])! : "unknown";

    /// <summary>Wire view: every key of <see cref="Keys"/> in that order, a missing value as null,
    /// each number clamped so the body stays within <see cref="MaxBodyBytes"/>.</summary>
    public JsonObject ToJson() => new()
    {
        ["schemaVersion"] = SchemaVersion,
        ["kind"] = Kind,
        ["platform"] = Platform,
        ["appVersion"] = AppVersion,
        ["build"] = CreateLongNode(Build, int.MaxValue),
        ["tunablesRevision"] = CreateLongNode(TunablesRevision, int.MaxValue),
        ["route"] = Route,
        ["planTier"] = PlanTier,
        ["networkType"] = NetworkType,
        ["quality"] = Quality,
        ["maxFps"] = CreateLongNode(MaxFps, 240),
        ["durationSeconds"] = CreateLongNode(DurationSeconds, 604_800),
        ["firstFrameMs"] = CreateLongNode(FirstFrameMs, 60_000),
        ["rttAvgMs"] = CreateLongNode(RttAvgMs, 60_000),
        ["rttP90Ms"] = CreateLongNode(RttP90Ms, 60_000),
        ["fpsAvg"] = CreateDoubleNode(FpsAvg, 240),
        ["bitrateKbpsAvg"] = CreateLongNode(BitrateKbpsAvg, 10_000_000),
        ["lossPercent"] = CreateDoubleNode(LossPercent, 100),
        ["frameDelayMsAvg"] = CreateLongNode(FrameDelayMsAvg, 60_000),
        ["resolutions"] = new JsonArray([.. Resolutions.Where(ResolutionBuckets.Contains).Select(bucket => (JsonNode?)bucket)]),
        ["switches"] = Switches?.ToJson(),
        ["endReason"] = EndReasons.Contains(EndReason) ? EndReason : "unknown",
    };

    /// <summary>Reads the wire view back; null unless it has exactly <see cref="Keys"/>, schema
    /// version 1, a known kind and end reason, and known resolution buckets. Switches are not
    /// read back.</summary>
    public static SessionQualityReport? FromJson(JsonNode? value)
    {
        if (value is not JsonObject o || o.Count != Keys.Length || !Keys.All(o.ContainsKey)
            || JsJson.Num(o["schemaVersion"]) != SchemaVersion
            || JsJson.Str(o["kind"]) is not ("controller" or "host") || o["resolutions"] is not JsonArray buckets
            || !EndReasons.Contains(JsJson.Str(o["endReason"])) || ParseLong(o["durationSeconds"]) is not { } duration)
            return null;
        var resolutions = buckets.Select(JsJson.Str).ToArray();
        if (!resolutions.All(Resolutions.Contains)) return null;
        string Text(string key) => JsJson.Str(o[key]) ?? "unknown";
        return new SessionQualityReport
        {
            Kind = Text("kind"),
            Platform = Text("platform"),
            AppVersion = Text("appVersion"),
            Build = (int?)ParseLong(o["build"]),
            TunablesRevision = (int?)ParseLong(o["tunablesRevision"]),
            Route = Text("route"),
            PlanTier = Text("planTier"),
            NetworkType = Text("networkType"),
            Quality = Text("quality"),
            MaxFps = (int?)ParseLong(o["maxFps"]),
            DurationSeconds = duration,
            FirstFrameMs = ParseLong(o["firstFrameMs"]),
            RttAvgMs = ParseLong(o["rttAvgMs"]),
            RttP90Ms = ParseLong(o["rttP90Ms"]),
            FpsAvg = ParseDouble(o["fpsAvg"]),
            BitrateKbpsAvg = ParseLong(o["bitrateKbpsAvg"]),
            LossPercent = ParseDouble(o["lossPercent"]),
            FrameDelayMsAvg = ParseLong(o["frameDelayMsAvg"]),
            ResolutionBuckets = resolutions!,
            EndReason = Text("endReason"),
        };
    }

    /// <summary>Null for a missing or negative value; otherwise the value clamped to
    /// <paramref name="max"/>. JsonValue.Create returns a fresh unparented node, so callers embed it
    /// without cloning.</summary>
    internal static JsonNode? CreateLongNode(long? value, long max) =>
        value is >= 0 ? JsonValue.Create(Math.Min(max, value.Value)) : null;

    /// <summary>Null for a missing, negative or non-finite value; otherwise the value rounded to one
    /// decimal and clamped to <paramref name="max"/>.</summary>
    internal static JsonNode? CreateDoubleNode(double? value, double max) =>
        value is >= 0 && double.IsFinite(value.Value)
            ? JsonValue.Create(Math.Min(max, Math.Round(value.Value, 1, MidpointRounding.AwayFromZero))) : null;

    /// <summary>A safe integer JSON number, null when absent or not a safe integer.</summary>
    internal static long? ParseLong(JsonNode? item) =>
        JsJson.Num(item) is { } value && JsJson.IsSafeInteger(value) ? (long)value : null;

    /// <summary>A finite JSON number, null when absent or non-finite.</summary>
    internal static double? ParseDouble(JsonNode? item) =>
        JsJson.Num(item) is { } value && double.IsFinite(value) ? value : null;
}

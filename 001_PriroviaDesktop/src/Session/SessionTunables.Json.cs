/*
 * Turns a versioned JSON document into an immutable SessionTunables record and writes one back
 * out, with Remember and Latest sharing the most recent instance between threads. Read first
 * checks the schema version and falls back to Default on any mismatch. It then reads the revision
 * and telemetry itself and hands the adaptive block to ReadAdaptive, which relies on Scalar and
 * Row. Missing or non-finite adaptive numbers become defaults, and the rest are clamped to fixed
 * ranges. The media node is passed to three separate readers.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

public sealed partial record SessionTunables(
    int Revision,
    SessionAdaptiveTunables Adaptive,
    SessionTelemetryTunables Telemetry)
{
    public const string Feature = "session-tunables-v1";
    public const int SchemaVersion = 1;
    public const int RevisionMax = int.MaxValue;
    public const int BitrateMinKbps = 500;
    public const int BitrateMaxKbps = 200_000;
    public static readonly string[] Qualities = ["1080p", "2k", "4k"];
    /// <summary>
    /// Each key maps to (min, max, round), which Scalar applies: a value is clamped into [min, max]
    /// and then rounded to a whole number when the flag is true. For example, settleMs 75000.4
    /// becomes 60000, and congestedSamples 2.5 becomes 3.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (double, double, bool)> Bounds = new Dictionary<string, (double, double, bool)>
    {
        ["settleMs"] = (0, 60_000, true),
        ["evaluateIntervalMs"] = (0, 60_000, true),
        ["downFraction"] = (0.05, 0.95, false),
        ["severeFraction"] = (0.05, 0.9, false),
        ["upFraction"] = (0.1, 1.5, false),
        ["lossCongested"] = (0.01, 1, false),
        ["lossSevere"] = (0.01, 1, false),
        ["lossClean"] = (0, 0.5, false),
        ["rttCongestedMs"] = (50, 5_000, true),
        ["rttCongestedFactor"] = (1, 10, false),
        ["rttCleanMs"] = (20, 5_000, true),
        ["rttCleanMarginMs"] = (0, 1_000, true),
        ["congestedSamples"] = (1, 10, true),
        ["upHoldMs"] = (0, 600_000, true),
        ["probeWindowMs"] = (0, 600_000, true),
        ["backoffStartMs"] = (0, 3_600_000, true),
        ["backoffMaxMs"] = (0, 3_600_000, true),
        ["backoffResetMs"] = (0, 3_600_000, true),
    };
    public static readonly SessionTunables Default = new(0, SessionAdaptiveTunables.Default, SessionTelemetryTunables.Disabled);
    /// <summary>
    /// Starts as Default, so Latest never returns null even before any Remember call.
    /// </summary>
    private static SessionTunables latest = Default;
    public SessionMediaPolicy Media { get; init; } = SessionMediaPolicy.Default;
    public SessionLanCeiling LanCeiling { get; init; }
    public SessionMediaPerf Perf { get; init; } = SessionMediaPerf.Default;
    /// <summary>
    /// The volatile read pairs with the volatile write in Remember, so a reader on another thread
    /// sees the most recently published reference.
    /// </summary>
    public static SessionTunables Latest => Volatile.Read(ref latest);

    /// <summary>
    /// Returns its argument so a caller can publish and use a value in one expression, e.g.
    /// Remember(Read(node)).
    /// </summary>
    public static SessionTunables Remember(SessionTunables value)
    {
        Volatile.Write(ref latest, value);
        return value;
    }

    /// <summary>
    /// The \z anchor rejects a trailing newline that $ would accept. The middle segment must be
    /// exactly one 'c' or 'h'.
    /// </summary>
    [GeneratedRegex(@"^sq1\.[A-Za-z0-9_-]{22}\.[0-9]{10}\.[ch]\.[A-Za-z0-9_-]{43}\z", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();
    public static bool IsToken(string? value) => value is not null && TokenPattern().IsMatch(value);
    public static SessionTunables Read(JsonNode value)
    {
        var root = value as JsonObject;
        // Anything other than an object whose schemaVersion is exactly 1 yields Default as a
        // whole, which discards the revision, telemetry and media values too.
        if (root is null || JsJson.Num(root["schemaVersion"]) is not 1.0) return Default;
        // An out-of-range or rejected revision becomes 0 instead of failing; for example, -1 gives
        // 0.
        var revision = JsJson.Num(root["revision"]) is { } n && JsJson.IsSafeInteger(n) && n >= 0 && n <= RevisionMax ? (int)n : 0;
        var telemetry = root["telemetry"] as JsonObject;
        var token = JsJson.Str(telemetry?["token"]);
        // Telemetry is enabled only when the flag is true and the token matches TokenPattern, so
        // an enabled flag with a malformed token silently becomes Disabled. IsToken returning true
        // also rules out a null token, which is why token! is used below.
        var enabled = telemetry is not null && JsJson.Bool(telemetry["enabled"]) == true && IsToken(token);
        return new(revision, ReadAdaptive(root["adaptive"]), enabled ? new(true, token!) : SessionTelemetryTunables.Disabled)
        {
            Media = MediaPolicy.ReadPolicy(root["media"]),
            LanCeiling = MediaLanCeiling.Read(root["media"]),
            Perf = MediaPerf.Read(root["media"]),
        };
    }

    private static double? Finite(JsonNode? node)
    {
        // Returns null for a missing or non-numeric node, and for NaN or infinity, so callers
        // treat all of these the same way.
        if (JsJson.Num(node) is not { } n || !double.IsFinite(n)) return null;
        return n;
    }
    private static double Scalar(JsonObject value, string key, double fallback)
    {
        var (min, max, round) = Bounds[key];
        // The fallback is returned without clamping or rounding.
        if (Finite(value[key]) is not { } number) return fallback;
        var clamped = Math.Min(max, Math.Max(min, number));
        return round ? Math.Round(clamped, MidpointRounding.AwayFromZero) : clamped;
    }
    private static SessionTunableBitrateRow Row(JsonNode? node, SessionTunableBitrateRow fallback)
    {
        var array = node as JsonArray;
        // array! cannot be null here, because Item is only called after the Count == 4 check
        // below.
        int Item(int index) => Finite(array![index]) is { } n
            ? (int)Math.Round(Math.Min(BitrateMaxKbps, Math.Max(BitrateMinKbps, n)), MidpointRounding.AwayFromZero)
            : fallback[index];
        // Anything but a four-element array keeps the whole fallback row. Within a valid array,
        // each bad element falls back on its own, and each good one is clamped to 500..200000 kbps
        // and rounded; for example, 1234.5 gives 1235.
        return array is { Count: 4 } ? new(Item(0), Item(1), Item(2), Item(3)) : fallback;
    }
    private static SessionAdaptiveTunables ReadAdaptive(JsonNode? node)
    {
        if (node is not JsonObject value) return SessionAdaptiveTunables.Default;
        var defaults = SessionAdaptiveTunables.Default;
        // Only the keys listed in Qualities are read, so other keys are ignored. Missing entries
        // keep each quality's default rows.
        var rows = value["levelBitratesKbps"] as JsonObject;
        var levels = new Dictionary<string, SessionTunableLevelBitrates>();
        foreach (var quality in Qualities)
        {
            var defaultsLevel = SessionAdaptiveTunables.DefaultLevels[quality];
            var row = rows?[quality] as JsonObject;
            levels[quality] = new(Row(row?["fps30"], defaultsLevel.Fps30), Row(row?["fps60"], defaultsLevel.Fps60));
        }
        var result = new SessionAdaptiveTunables
        {
            SettleMs = Scalar(value, "settleMs", defaults.SettleMs),
            EvaluateIntervalMs = Scalar(value, "evaluateIntervalMs", defaults.EvaluateIntervalMs),
            DownFraction = Scalar(value, "downFraction", defaults.DownFraction),
            SevereFraction = Scalar(value, "severeFraction", defaults.SevereFraction),
            UpFraction = Scalar(value, "upFraction", defaults.UpFraction),
            LossCongested = Scalar(value, "lossCongested", defaults.LossCongested),
            LossSevere = Scalar(value, "lossSevere", defaults.LossSevere),
            LossClean = Scalar(value, "lossClean", defaults.LossClean),
            RttCongestedMs = Scalar(value, "rttCongestedMs", defaults.RttCongestedMs),
            RttCongestedFactor = Scalar(value, "rttCongestedFactor", defaults.RttCongestedFactor),
            RttCleanMs = Scalar(value, "rttCleanMs", defaults.RttCleanMs),
            RttCleanMarginMs = Scalar(value, "rttCleanMarginMs", defaults.RttCleanMarginMs),
            CongestedSamples = Scalar(value, "congestedSamples", defaults.CongestedSamples),
            UpHoldMs = Scalar(value, "upHoldMs", defaults.UpHoldMs),
            ProbeWindowMs = Scalar(value, "probeWindowMs", defaults.ProbeWindowMs),
            BackoffStartMs = Scalar(value, "backoffStartMs", defaults.BackoffStartMs),
            BackoffMaxMs = Scalar(value, "backoffMaxMs", defaults.BackoffMaxMs),
            BackoffResetMs = Scalar(value, "backoffResetMs", defaults.BackoffResetMs),
            LevelBitratesKbps = levels,
        };
        // If Consistent() fails, every value read here is discarded together, including valid
        // ones, and the defaults are used instead.
        if (!result.Consistent()) return SessionAdaptiveTunables.Default;
        return result;
    }
    public JsonObject ToJson()
    {
        var telemetry = new JsonObject { ["enabled"] = Telemetry.Enabled };
        // The token is written only when telemetry is enabled, which mirrors Read's rule that an
        // enabled state needs a valid token.
        if (Telemetry.Enabled) telemetry["token"] = Telemetry.Token;
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["revision"] = Revision,
            ["adaptive"] = Adaptive.ToJson(),
            ["telemetry"] = telemetry,
            ["media"] = Media.ToJson(),
        };
    }
    public override string ToString() => $"session tunables r{Revision}, {Telemetry}";
}

namespace Prirovia.Desktop.Session;

using System.Collections.Generic;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

/// <summary>Every adaptive-bitrate threshold and timer, bundled together.</summary>
public sealed record SessionAdaptiveTunables {
    public double SettleMs { get; init; } = 6_000;
    public double EvaluateIntervalMs { get; init; } = 2_000;

    // ── goodput thresholds ───────────────────────────────────────────────────
    public double DownFraction { get; init; } = 0.4;
    public double SevereFraction { get; init; } = 0.2;
    public double UpFraction { get; init; } = 0.85;

    // ── loss / RTT thresholds ────────────────────────────────────────────────
    public double LossCongested { get; init; } = 0.1;
    public double LossSevere { get; init; } = 0.2;
    public double LossClean { get; init; } = 0.02;
    public double RttCongestedMs { get; init; } = 400;
    public double RttCongestedFactor { get; init; } = 2;
    public double RttCleanMs { get; init; } = 250;
    public double RttCleanMarginMs { get; init; } = 50;
    public double CongestedSamples { get; init; } = 2;

    // ── probe / backoff timers ───────────────────────────────────────────────
    public double UpHoldMs { get; init; } = 20_000;
    public double ProbeWindowMs { get; init; } = 30_000;
    public double BackoffStartMs { get; init; } = 40_000;
    public double BackoffMaxMs { get; init; } = 320_000;
    public double BackoffResetMs { get; init; } = 60_000;

    /// <summary>level → fps → bitrate row. Missing entries fall back to <see cref="DefaultLevels"/>.</summary>
    public IReadOnlyDictionary<string, SessionTunableLevelBitrates> LevelBitratesKbps { get; init; } = DefaultLevels;

    /// <summary>
    /// A level holds a 30 fps row then a 60 fps row, in kbps. For example, 1080p at 60 fps starts
    /// at 5500.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SessionTunableLevelBitrates> DefaultLevels =
        new Dictionary<string, SessionTunableLevelBitrates> {
            ["1080p"] = new(new(3500, 5500, 5500, 5500), new(5500, 7500, 7500, 7500)),
            ["2k"] = new(new(8000, 10000, 12000, 12000), new(10000, 14000, 16000, 16000)),
            ["4k"] = new(new(10000, 20000, 30000, 40000), new(20000, 30000, 40000, 50000)),
        };

    /// <summary>The out-of-box tunables.</summary>
    public static readonly SessionAdaptiveTunables Default = new();

    /// <summary>
    /// Resolves the <c>(quality, fps)</c> bitrate row in effect for this tunables bundle —
    /// override if present, otherwise <see cref="DefaultLevels"/>.
    /// </summary>
    public SessionTunableBitrateRow Row(string quality, int fps) {
        // An override replaces the whole level, both fps rows. A quality in neither map throws
        // KeyNotFoundException rather than falling back further.
        SessionTunableLevelBitrates levels =
            LevelBitratesKbps.TryGetValue(quality, out SessionTunableLevelBitrates? overridden)
                ? overridden
                : DefaultLevels[quality];
        // Any rate above 30 takes the 60 fps row, so 31 and 50 both map to Fps60. Zero and
        // negative rates take Fps30.
        return fps > 30 ? levels.Fps60 : levels.Fps30;
    }

    /// <summary>
    /// True when the thresholds are ordered sensibly (not, e.g., inverted).
    /// </summary>
    public bool Consistent() =>
        SevereFraction <= DownFraction && DownFraction < UpFraction
        && LossClean < LossCongested && LossCongested <= LossSevere
        && RttCleanMs <= RttCongestedMs
        && BackoffStartMs <= BackoffMaxMs;

    // JSON-roundtrip comparison instead of the record `Equals` — the latter
    // rejects sameness when the two `LevelBitratesKbps` values are equal as maps but
    // aren't the same reference.
    public bool SameAs(SessionAdaptiveTunables other) =>
        JsJson.Stringify(ToJson()) == JsJson.Stringify(other.ToJson());

    /// <summary>All scalars plus the per-level bitrate rows, as a JSON object.</summary>
    public JsonObject ToJson() {
        JsonObject levelBitrates = new();
        // Only the listed qualities are exported, so override keys outside that list never reach
        // the JSON and are ignored by SameAs.
        foreach (string quality in SessionTunables.Qualities) {
            SessionTunableLevelBitrates row =
                LevelBitratesKbps.TryGetValue(quality, out SessionTunableLevelBitrates? overridden)
                    ? overridden
                    : DefaultLevels[quality];
            // Each level is always written in full, default or overridden, so an explicit override
            // equal to the defaults serialises the same as no override.
            levelBitrates[quality] = new JsonObject { ["fps30"] = row.Fps30.ToJson(), ["fps60"] = row.Fps60.ToJson() };
        }

        JsonObject obj = new();
        // Scalars come first in a fixed order, which keeps the stringified output stable for
        // SameAs.
        foreach ((string key, double v) in Scalars())
            obj[key] = v;
        obj["levelBitratesKbps"] = levelBitrates;
        return obj;
    }

    /// <summary>
    /// Every scalar property must appear here, or it is left out of both the JSON and the SameAs
    /// comparison.
    /// </summary>
    internal IEnumerable<(string Key, double Value)> Scalars() => [
        ("settleMs", SettleMs),
        ("evaluateIntervalMs", EvaluateIntervalMs),
        ("downFraction", DownFraction),
        ("severeFraction", SevereFraction),
        ("upFraction", UpFraction),
        ("lossCongested", LossCongested),
        ("lossSevere", LossSevere),
        ("lossClean", LossClean),
        ("rttCongestedMs", RttCongestedMs),
        ("rttCongestedFactor", RttCongestedFactor),
        ("rttCleanMs", RttCleanMs),
        ("rttCleanMarginMs", RttCleanMarginMs),
        ("congestedSamples", CongestedSamples),
        ("upHoldMs", UpHoldMs),
        ("probeWindowMs", ProbeWindowMs),
        ("backoffStartMs", BackoffStartMs),
        ("backoffMaxMs", BackoffMaxMs),
        ("backoffResetMs", BackoffResetMs),
    ];
}

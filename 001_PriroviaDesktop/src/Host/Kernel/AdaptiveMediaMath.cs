using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

public readonly record struct AdaptiveMediaLevel(string Quality, int Fps)
{
    /// <summary>
    /// Any quality other than "4k" or "2k" maps to 1080.
    /// </summary>
    public int Height => Quality switch { "4k" => 2160, "2k" => 1440, _ => 1080 };
    public override string ToString() => $"{Quality}/{Fps}";
}

/// <summary>Failed-level memory.</summary>
public sealed record AdaptiveCapacityMemory(AdaptiveMediaLevel Target, double NeedBps, int Failures, double Until)
{
    public double FailedAt { get; init; }
}

/// <summary>Per-track ICE path-change detector.</summary>
public sealed class AdaptivePathWatch
{
    public static (string Local, string Remote, string Protocol)? PairIdentity(JsonObject sample)
    {
        // Only the selected pair (selected_pair equal to 1) with both candidate types present
        // gives an identity; the protocol may still be null.
        if (JsJson.Num(sample["selected_pair"]) != 1 ||
            JsJson.Str(sample["local_type"]) is not { } local ||
            JsJson.Str(sample["remote_type"]) is not { } remote)
            return null;
        return (local, remote, JsJson.Str(sample["protocol"]));
    }

    (string Local, string Remote, string Protocol)? pair;
    double? restarts, sequence;
    bool previousHadSequence;

    /// <summary>
    /// True when the selected path moved: another candidate pair, a new selection sequence where
    /// both samples carry one, or one more completed NAT restart. The first selected pair only sets
    /// the baseline, and samples without a selected pair say nothing.
    /// </summary>
    public bool Observe(JsonObject sample)
    {
        if (PairIdentity(sample) is not { } identity) return false;
        var nextSequence = JsJson.Num(sample["selected_pair_seq"]);
        var nextRestarts = JsJson.Num(sample["nat_restart_complete"]);
        var changed = pair is { } previous && (previous != identity ||
            previousHadSequence && nextSequence is { } next && next != sequence ||
            restarts is { } before && nextRestarts is { } after && after > before);
        pair = identity;
        sequence = nextSequence;
        previousHadSequence = nextSequence is not null;
        restarts = nextRestarts ?? restarts;
        return changed;
    }
}

/// <summary>What one path sample tells that track's controller.</summary>
public readonly record struct AdaptiveMediaSample(
    double? EstimateBps, double? LossFraction, double? RttSeconds, string? LimitedBy,
    int? Width, int? Height, bool? Relay)
{
    public bool NetworkEstimate { get; init; } = true;

    /// <summary>
    /// Delivery feedback is a network estimate, a loss report or a round-trip time; a sample with
    /// only the encoder's own target rate carries none.
    /// </summary>
    public bool HasFeedback => NetworkEstimate || LossFraction is not null || RttSeconds is not null;

    public static AdaptiveMediaSample From(JsonObject sample)
    {
        // Frame sizes outside 2 to 16384 are dropped as null rather than clamped; fractional
        // values are truncated.
        int? Size(string key) => ReadFiniteNonNegative(sample[key]) is double value and >= 2 and <= 16384 ? (int)value : null;
        // Only a positive outgoing-bandwidth reading counts as a network estimate; a zero or
        // missing value falls back to target_bps, and NetworkEstimate is then false.
        var path = ReadFiniteNonNegative(sample["available_outgoing_bps"]) is > 0 ? ReadFiniteNonNegative(sample["available_outgoing_bps"]) : null;
        var estimate = path ?? ReadFiniteNonNegative(sample["target_bps"]);
        var loss = ReadFiniteNonNegative(sample["remote_fraction_lost"]);
        // A zero local round-trip time is treated as absent, so the remote round-trip time is used
        // instead.
        var rtt = ReadFiniteNonNegative(sample["rtt_seconds"]) is > 0 ? ReadFiniteNonNegative(sample["rtt_seconds"]) : ReadFiniteNonNegative(sample["remote_rtt_seconds"]);
        var relay = RelayOf(sample);
        return new AdaptiveMediaSample(
            estimate,
            loss is <= 1 ? loss : null,
            rtt,
            JsJson.Str(sample["limited_by"]),
            Size("width"),
            Size("height"),
            relay) { NetworkEstimate = path is not null };
    }

    public static bool? RelayOf(JsonObject sample)
    {
        if (JsJson.Num(sample["selected_pair"]) != 1) return null;
        var local = JsJson.Str(sample["local_type"]);
        var remote = JsJson.Str(sample["remote_type"]);
        // Either side being relay is enough for true; false needs both candidate types known,
        // otherwise the result is null.
        return local == "relay" || remote == "relay" ? true : local is not null && remote is not null ? false : null;
    }

    internal static double? ReadFiniteNonNegative(JsonNode? node) =>
        JsJson.Num(node) is { } value && double.IsFinite(value) && value >= 0 ? value : null;
}

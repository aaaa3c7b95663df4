/*
 * Two immutable records that turn media settings into JSON objects: a set of performance
 * thresholds and retry timings with a ready-made default, and a receiver's feedback report whose
 * optional fields are written only when present.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Session;

/// <summary>Media performance thresholds and retry timings.</summary>
public sealed record SessionMediaPerf(
    bool Enabled, int MinActiveFps, int ReceiverShownPercent, int ReceiverDropPercent,
    int ReceiverDecodeGuardPercent, int NetLossPercent, int WindowSeconds, int BadSeconds,
    int ClearSeconds, int WarmupSeconds, int SettleSeconds, int ThermalHoldSeconds,
    int HostBusyPercent, int HostEncodePercent, int HostBadSamples, int HostClearSamples,
    int RetryMs, int RetryMaxMs, int ProbeMs)
{
    /// <summary>
    /// Arguments map to the constructor parameters in order, so RetryMs is 600000 ms (10 minutes),
    /// RetryMaxMs is 1800000 ms (30 minutes) and ProbeMs is 60000 ms (one minute).
    /// </summary>
    public static readonly SessionMediaPerf Default = new(
        true, 20, 85, 15, 50, 2, 15, 12, 60, 30, 10, 10, 10, 200, 2, 12, 600000, 1800000, 60000);

    /// <summary>
    /// Every field is written on each call, with camelCase keys.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["enabled"] = Enabled, ["minActiveFps"] = MinActiveFps,
        ["receiverShownPercent"] = ReceiverShownPercent, ["receiverDropPercent"] = ReceiverDropPercent,
        ["receiverDecodeGuardPercent"] = ReceiverDecodeGuardPercent, ["netLossPercent"] = NetLossPercent,
        ["windowSeconds"] = WindowSeconds, ["badSeconds"] = BadSeconds, ["clearSeconds"] = ClearSeconds,
        ["warmupSeconds"] = WarmupSeconds, ["settleSeconds"] = SettleSeconds,
        ["thermalHoldSeconds"] = ThermalHoldSeconds, ["hostBusyPercent"] = HostBusyPercent,
        ["hostEncodePercent"] = HostEncodePercent, ["hostBadSamples"] = HostBadSamples,
        ["hostClearSamples"] = HostClearSamples, ["retryMs"] = RetryMs,
        ["retryMaxMs"] = RetryMaxMs, ["probeMs"] = ProbeMs,
    };
}

public sealed record MediaReceiverFeedback(
    string State, string? Reason = null, int? Height = null, int? Fps = null,
    int? ReceivedFps = null, int? ShownFps = null, int? DecodeMs = null)
{
    /// <summary>
    /// Comparison is exact and case-sensitive, so "Overloaded" yields false.
    /// </summary>
    public bool Overloaded => State == "overloaded";

    public JsonObject ToJson()
    {
        var json = new JsonObject { ["state"] = State };
        // Null optional values are left out of the object rather than written as JSON null.
        if (Reason != null) json["reason"] = Reason;
        // Height and fps are written only as a pair: with Height 720 and Fps null, neither key
        // appears.
        if (Height is { } h && Fps is { } f) { json["height"] = h; json["fps"] = f; }
        if (ReceivedFps is { } r) json["receivedFps"] = r;
        if (ShownFps is { } s) json["shownFps"] = s;
        if (DecodeMs is { } d) json["decodeMs"] = d;
        return json;
    }
}

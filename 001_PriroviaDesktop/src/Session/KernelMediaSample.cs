/*
 * Carries one interval's media measurements for a route, with most values nullable, and projects
 * the network and lag figures into a DesktopLagMedia.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Prirovia.Desktop.Session;

public sealed record KernelMediaSample(
    string Route,
    double? CandidatePairRttMs,
    double? PacketLossPercent,
    double? LatenessP95Ms,
    double? SupersededFrames,
    LagHistogram? ReceivedToDecodedMs,
    LagHistogram? ReceivedToDrawSubmittedMs,
    double? DecodedFps,
    double? DrawSubmittedFps,
    int? DecodedWidth,
    int? DecodedHeight)
{
    public double? IntervalMs { get; init; }

    // ───── Per-interval activity ─────
    public double InputFrames { get; init; }
    public double StaleFrames { get; init; }
    public double? DecodeMsAvg { get; init; }

    /// <summary>
    /// Builds a new DesktopLagMedia on every read from six of the constructor values; frame rates,
    /// decoded size and the per-interval properties are left out.
    /// </summary>
    public DesktopLagMedia LagMedia => new(
        CandidatePairRttMs,
        PacketLossPercent,
        LatenessP95Ms,
        SupersededFrames,
        ReceivedToDecodedMs,
        ReceivedToDrawSubmittedMs);
}

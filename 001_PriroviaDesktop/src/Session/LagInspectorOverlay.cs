/*
 * Immutable data records for lag measurements: timestamped samples whose metrics may each be
 * absent, a frame-rate and quality setting, histograms, and separate media-side and host-side
 * readings.
 */
using System.Collections.Generic;

namespace Prirovia.Desktop.Session;

public sealed record LagSample
{
    /// <summary>
    /// The only required member, so every sample must be created with a timestamp while the
    /// nullable metrics below may stay unset.
    /// </summary>
    public required double AtMs
    {
        get;
        init;
    }

    public double? RttMs
    {
        get;
        init;
    }

    public double? LossPercent
    {
        get;
        init;
    }

    public double? NetworkLatencyMs
    {
        get;
        init;
    }

    public double? Jank
    {
        get;
        init;
    }

    public double? TotalDelayMs
    {
        get;
        init;
    }

    public double? DecodeMs
    {
        get;
        init;
    }

    public double? HostSendMs
    {
        get;
        init;
    }

    public string? HostEncoder
    {
        get;
        init;
    }
};

/// <summary>
/// Being nullable, Fps can leave the frame rate unspecified.
/// </summary>
public readonly record struct LagSetting(double? Fps, bool HighQuality);

/// <summary>
/// Count and the bucket values are doubles, and nothing here ties Count to the bucket contents.
/// </summary>
public sealed record LagHistogram(double Count, IReadOnlyList<double> Buckets);

public sealed record DesktopLagMedia(
    double? CandidatePairRttMs,
    double? PacketLossPercent,
    double? LatenessP95Ms,
    double? SupersededFrames,
    LagHistogram? ReceivedToDecodedMs,
    LagHistogram? ReceivedToDrawSubmittedMs);

public sealed record DesktopLagHost(bool? EncoderHardware, double? EncodeMs, double? SendQueueMs);

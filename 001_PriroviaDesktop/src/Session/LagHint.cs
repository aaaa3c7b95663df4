/*
 * Turns timed lag samples from a streaming session into a lag category and, at most once per
 * cooldown, a localized hint key. LagHintClassifier.Observe gates each sample by time, keeps a
 * rolling window and hands it to LagHint.Classify, then maps the result through LagHint.HintFor.
 * LagHint.DesktopSample builds those samples from media and host statistics, reducing latency
 * histograms to median bucket floors. The classifier's window, timestamps and current Lag are
 * instance state; Interrupt resets all of them except the last hint time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Session;

public sealed class LagHintClassifier
{
    private const double WarmupMs = LagHint.WarmupMs;
    private const int Window = LagHint.Window;
    private const double GapClearMs = LagHint.GapClearMs;
    private const double HintCooldownMs = LagHint.HintCooldownMs;

    /// <summary>
    /// firstAt starts warmup, lastAt enforces strictly increasing times and gap detection, and
    /// hintAt drives the hint cooldown.
    /// </summary>
    private double? firstAt, lastAt, hintAt;
    private List<LagSample> window = [];
    public string Lag { get; private set; } = LagHint.None;

    public string? Observe(LagSample sample, LagSetting setting)
    {
        double at = sample.AtMs;
        // Non-finite or non-increasing timestamps are dropped without touching state, so a
        // repeated sample is ignored.
        if (!double.IsFinite(at) || lastAt is not null && at <= lastAt) return null;
        // The first accepted sample only starts the warmup clock and is not added to the window.
        if (firstAt is null || at < firstAt)
        {
            firstAt = at;
            return null;
        }
        // Samples in the first 10 s after firstAt are skipped, so a first sample at 1000 ms admits
        // samples from 11000 ms on.
        if (at - firstAt.Value < WarmupMs) return null;
        // A silence longer than 2 s discards older samples, so classification restarts with a full
        // 10-sample window.
        if (lastAt is not null && at - lastAt.Value > GapClearMs) window = [];
        lastAt = at;
        window.Add(sample);
        if (window.Count > Window) window.RemoveAt(0);
        Lag = LagHint.Classify(window, setting);
        string? text = LagHint.HintFor(Lag, setting);
        // Lag is still updated during cooldown; only the returned text is held back for 60 s after
        // the last hint.
        if (text is null || hintAt is not null && at - hintAt.Value < HintCooldownMs) return null;
        hintAt = at;
        return text;
    }

    public void Interrupt()
    {
        window = [];
        // hintAt survives an interrupt, so the cooldown still applies afterwards.
        lastAt = firstAt = null;
        Lag = LagHint.None;
    }
}
public static class LagHint
{
    public const double WarmupMs = 10000, GapClearMs = 2000, HintCooldownMs = 60000, HintVisibleMs = 8000;
    public const int Window = 10, Votes = 8;
    public const string None = "none", Network = "network", NetworkHigh = "network-high", PerformanceHigh = "performance-high",
        SoftwareEncoder = "software-encoder", Controller = "controller", Host = "host";
    public static IReadOnlyDictionary<string, string> HintText => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [Network] = UiL10n.Text("lag.unstable"),
        ["network-lower-fps"] = UiL10n.Text("lag.network_fps"),
        ["network-lower-quality"] = UiL10n.Text("lag.network_quality"),
        ["performance-lower-fps"] = UiL10n.Text("lag.processing_fps"),
        ["performance-lower-quality"] = UiL10n.Text("lag.processing_quality"),
        ["update-driver"] = UiL10n.Text("lag.driver"),
        ["controller-busy"] = UiL10n.Text("lag.controller"),
        ["host-busy"] = UiL10n.Text("lag.host")
    };

    /// <summary>
    /// Nine upper edges give ten histogram buckets, the last being open-ended above 250 ms.
    /// </summary>
    public static readonly IReadOnlyList<double> BucketUpperMs = new FixedList<double>(new double[] { 2, 4, 8, 16, 25, 33, 50, 100, 250 });
    private static bool Known(double? value) => value is >= 0 && double.IsFinite(value.Value);
    private static bool IsHigh(LagSetting setting) => setting.HighQuality || Known(setting.Fps) && setting.Fps > 30;

    /// <summary>
    /// Needs a full window of 10 samples; each rule needs 8 agreeing votes, except the total-delay
    /// rule, which needs all 10.
    /// </summary>
    public static string Classify(IReadOnlyList<LagSample> samples, LagSetting setting)
    {
        if (samples.Count < Window) return None;
        LagSample[] recent = samples.Skip(samples.Count - Window).ToArray();
        var high = IsHigh(setting);
        if (recent.Count(s => Known(s.RttMs) && s.RttMs >= 100 ||
            Known(s.LossPercent) && s.LossPercent >= 7 ||
            Known(s.NetworkLatencyMs) && s.NetworkLatencyMs >= 120) >= Votes)
            return high ? NetworkHigh : Network;
        if (recent.Count(s => Known(s.Jank) && s.Jank > 0) < Votes)
        {
            // Without sustained jank, only consistently high total delay counts, and decode time
            // above 100 ms then points to the controller.
            if (!recent.All(s => Known(s.TotalDelayMs) && s.TotalDelayMs > 150)) return None;
            if (high) return PerformanceHigh;
            if (!Known(recent[^1].DecodeMs)) return None;
            return recent[^1].DecodeMs > 100 ? Controller : Host;
        }
        if (high) return PerformanceHigh;
        // With sustained jank, a software host encoder wins before host send time is checked.
        if (recent[^1].HostEncoder == "software") return SoftwareEncoder;
        if (!Known(recent[^1].HostSendMs)) return None;
        return recent[^1].HostSendMs > 100 ? Host : Controller;
    }

    public static string? HintFor(string lag, LagSetting setting)
    {
        // Only the frame rate decides between the lower-fps and lower-quality advice here, so
        // NetworkHigh at 60 fps gives "network-lower-fps".
        var high = Known(setting.Fps) && setting.Fps > 30;
        return lag switch
        {
            Network => Network,
            NetworkHigh => high ? "network-lower-fps" : "network-lower-quality",
            PerformanceHigh => high ? "performance-lower-fps" : "performance-lower-quality",
            SoftwareEncoder => "update-driver",
            Controller => "controller-busy",
            Host => "host-busy",
            _ => null
        };
    }

    /// <summary>
    /// Returns the lower edge of the bucket holding the median: Count 10 gives target 5, and
    /// buckets 2,2,4 reach 8 at bucket 2, returning 4.
    /// </summary>
    public static double? HistogramMedianFloorMs(LagHistogram histogram)
    {
        if (histogram is null || !JsNumber.IsSafeInteger(histogram.Count) || histogram.Count <= 0 ||
            histogram.Buckets.Count != BucketUpperMs.Count + 1) return null;
        double target = Math.Ceiling(histogram.Count / 2), seen = 0;
        for (int bucket = 0; bucket < histogram.Buckets.Count; bucket++)
        {
            seen += histogram.Buckets[bucket];
            if (seen >= target) return bucket == 0 ? 0 : BucketUpperMs[bucket - 1];
        }
        return null;
    }

    public static LagSample DesktopSample(double atMs, DesktopLagMedia media, DesktopLagHost? host)
    {
        double? encode = host is not null && Known(host.EncodeMs) ? host.EncodeMs : null;
        double? queue = host is not null && Known(host.SendQueueMs) ? host.SendQueueMs : null;
        // Unknown parts count as zero only if the other is known: encode 5 with no queue gives 5,
        // and both unknown give null.
        double? sendMs = encode is not null || queue is not null ? (encode ?? 0) + (queue ?? 0) : null;
        double? decodeMs = HistogramMedianFloorMs(media.ReceivedToDrawSubmittedMs);
        return new LagSample
        {
            AtMs = atMs,
            RttMs = media.CandidatePairRttMs,
            LossPercent = media.PacketLossPercent,
            NetworkLatencyMs = media.LatenessP95Ms,
            Jank = media.SupersededFrames,
            DecodeMs = HistogramMedianFloorMs(media.ReceivedToDecodedMs),
            TotalDelayMs = decodeMs is null ? null : decodeMs + (sendMs ?? 0),
            HostSendMs = sendMs,
            HostEncoder = host?.EncoderHardware == true ? "hardware" : host?.EncoderHardware == false ? "software" : null
        };
    }
}

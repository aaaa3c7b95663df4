/*
 * Accumulates one session's WebRTC measurements (RTT, frame rate, bitrate, frame delay, packet
 * counts, loss fractions, routes and frame heights) through recording methods that silently drop
 * null, non-finite or out-of-range values. Most metrics keep only a running sum and count, so
 * their averages are computed on read and stay null until a first valid value arrives. RTT also
 * keeps individual samples for a 90th percentile, and routes and resolutions keep tallies and
 * distinct labels. Getters can be read at any point, and no member clears the state.
 */
namespace Prirovia.Desktop.Session;

using Prirovia.Desktop.Protocol;

/// <summary>
/// Folds raw WebRTC inbound-rtp / candidate-pair / remote-inbound-rtp
/// reports into a few summary values. Built fresh per session; runtimes
/// feed in what they already poll rather than opening a second stats pass.
/// </summary>
public sealed class SessionQualityStats
{
    /// <summary>
    /// Caps only the stored sample list; the RTT average keeps counting every accepted value.
    /// </summary>
    public const int MaxRttSamples = 50_000;

    private readonly List<double> rtts = [];
    private double rttSum;
    private long rttCount;
    private double fpsSum, bitrateSum, delaySum;
    private long fpsCount, bitrateCount, delayCount;
    private double packets, lost;
    private double lossFractionSum;
    private long lossFractionCount;
    private readonly Dictionary<string, long> routes = [];
    private readonly HashSet<string> resolutions = [];

    public void Rtt(double? ms)
    {
        if (ms is not { } v || !double.IsFinite(v) || v < 0 || v > 60_000) return;
        rttSum += v;
        rttCount++;
        // Past the cap, new values still reach the average but not the percentile, so RttP90Ms
        // reflects only the first 50,000 samples.
        if (rtts.Count < MaxRttSamples) rtts.Add(v);
    }

    public void Fps(double? value)
    {
        if (value is { } v && double.IsFinite(v) && v >= 0 && v <= 240)
        {
            fpsSum += v; fpsCount++;
        }
    }

    public void BitrateKbps(double? value)
    {
        if (value is { } v && double.IsFinite(v) && v >= 0 && v <= 10_000_000)
        {
            bitrateSum += v; bitrateCount++;
        }
    }

    public void FrameDelay(double? ms)
    {
        if (ms is { } v && double.IsFinite(v) && v >= 0 && v <= 60_000)
        {
            delaySum += v; delayCount++;
        }
    }

    /// <summary>
    /// Cumulative packets over the whole session; fold the final snapshot.
    /// </summary>
    public void Packets(double? received, double? lostPackets)
    {
        if (received is not { } r || lostPackets is not { } l
            || !double.IsFinite(r) || !double.IsFinite(l)
            || r < 0 || l < 0) return;
        // Each call adds to running totals rather than replacing them.
        packets += r;
        lost += l;
    }

    /// <summary>
    /// remote-inbound-rtp fractionLost (0..1). Averaged into the loss
    /// percentage only when no packet counts were folded.
    /// </summary>
    public void LossFraction(double? fraction)
    {
        if (fraction is not { } v || !double.IsFinite(v) || v < 0 || v > 1) return;
        lossFractionSum += v;
        lossFractionCount++;
    }

    public void Route(string route)
    {
        if (route is "direct" or "lan" or "relay")
        {
            // Any other route string is ignored and does not count toward the tally.
            routes[route] = routes.GetValueOrDefault(route) + 1;
        }
    }

    public void Height(double? height)
    {
        if (height is { } v && double.IsFinite(v) && v >= 1 && v <= 16_384)
        {
            // The set keeps each label once, so repeated heights that map to the same label add
            // nothing.
            resolutions.Add(SessionQualityReport.Resolution(v));
        }
    }

    public long? RttAvgMs =>
        rttCount == 0 ? null : (long)Math.Round(rttSum / rttCount, MidpointRounding.AwayFromZero);

    public long? RttP90Ms
    {
        get
        {
            if (rtts.Count == 0) return null;
            var sorted = rtts.Order().ToArray();
            // This is the nearest-rank index: 10 samples give ceil(9) - 1 = 8, the ninth smallest,
            // and 1 sample gives ceil(0.9) - 1 = 0.
            var index = Math.Max(0, (int)Math.Ceiling(0.9 * sorted.Length) - 1);
            return (long)Math.Round(sorted[index], MidpointRounding.AwayFromZero);
        }
    }

    public double? FpsAvg => fpsCount == 0 ? null : fpsSum / fpsCount;

    public long? BitrateKbpsAvg =>
        bitrateCount == 0 ? null : (long)Math.Round(bitrateSum / bitrateCount, MidpointRounding.AwayFromZero);

    public long? FrameDelayMsAvg =>
        delayCount == 0 ? null : (long)Math.Round(delaySum / delayCount, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Percentage 0..100; null without packet counts or loss fractions.
    /// </summary>
    public double? LossPercent =>
        packets + lost > 0 ? lost * 100.0 / (packets + lost)
            : lossFractionCount > 0
                ? lossFractionSum / lossFractionCount * 100.0
                : null;

    /// <summary>
    /// The most frequent route wins, and ties go to relay, then direct, then lan. For example,
    /// relay 3 and direct 3 returns "relay".
    /// </summary>
    public string Route() =>
        routes.Count == 0
            ? "unknown"
            : routes.OrderByDescending(entry => entry.Value)
                .ThenBy(entry => entry.Key switch
                {
                    "relay" => 0,
                    "direct" => 1,
                    _ => 2
                })
                .First().Key;

    /// <summary>
    /// This returns the live set itself, so later Height calls change what a caller already holds.
    /// </summary>
    public IReadOnlyCollection<string> Resolutions => resolutions;
}

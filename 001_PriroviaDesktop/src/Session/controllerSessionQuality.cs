/*
 * Gathers quality statistics for one controller session, starting only once Prepared is called,
 * and builds a single report at the end. Frame, Drawn and Sample feed the stats, and EndReason
 * turns end details into a coarse category for the report.
 */
namespace Prirovia.Desktop.Session;

public sealed class ControllerSessionQuality
{
    private readonly SessionQualityStats stats = new();
    private double? readyAt;
    private double? firstFrameAt;
    private bool reported;
    public void Prepared(double at) { readyAt ??= at; }
    /// <summary>
    /// The first frame after Prepared fixes firstFrameAt; later frames only add their height.
    /// </summary>
    public void Frame(int height, double at) { if (readyAt == null) return; firstFrameAt ??= at; stats.Height(height); }
    public void Drawn(double elapsedMs) { if (readyAt != null) stats.FrameDelay(elapsedMs); }
    public void Sample(ConnectionNetworkSnapshot snapshot)
    {
        // Samples without a route are skipped, and fps is only counted after the first frame so
        // startup zeros do not drag the average down.
        if (readyAt == null || snapshot.Route == null) return;
        stats.Route(SessionQualityReport.RouteOf(snapshot.LocalType, snapshot.RemoteType)); stats.Rtt(snapshot.Rtt); if (firstFrameAt != null) stats.Fps(snapshot.Fps); stats.BitrateKbps(snapshot.VideoKbps); stats.Packets(snapshot.VideoPackets, snapshot.VideoLost);
    }
    /// <summary>
    /// When endedBy matches no listed value, reason decides instead, e.g. "unavailable" with no
    /// startup failure gives "network", otherwise "error".
    /// </summary>
    public static string EndReason(string reason, string endedBy, string startupFailure) => endedBy switch { "taken-over" or "remote-taken-over" or "host-closed" or "desktop-changed" => "peer", "expired" or "owner-changed" => "auth", "channel-lost" => "network", "cancelled" => "user", null => reason switch { "cancelled" => "user", "desktop-changed" => "peer", "unavailable" => startupFailure == null ? "network" : "error", _ => "unknown" }, _ => "error" };
    public SessionQualityReport? Report(double at, string quality, int maxFps, string endReason)
    {
        // Returns null before Prepared or after a first report, so at most one report is produced.
        if (readyAt is not { } start || reported) return null; reported = true;
        // Duration is floored to whole seconds, e.g. 2500 ms gives 2, while first-frame time is
        // rounded half away from zero.
        return new SessionQualityReport { Kind = "controller", Route = stats.Route(), Quality = quality, MaxFps = maxFps, DurationSeconds = (long)Math.Floor(Math.Max(0, at - start) / 1000), FirstFrameMs = firstFrameAt is { } first ? (long)Math.Round(Math.Max(0, first - start), MidpointRounding.AwayFromZero) : null, RttAvgMs = stats.RttAvgMs, RttP90Ms = stats.RttP90Ms, FpsAvg = stats.FpsAvg, BitrateKbpsAvg = stats.BitrateKbpsAvg, LossPercent = stats.LossPercent, FrameDelayMsAvg = stats.FrameDelayMsAvg, ResolutionBuckets = stats.Resolutions.ToArray(), EndReason = endReason };
    }
}

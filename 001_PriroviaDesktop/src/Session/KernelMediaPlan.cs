namespace Prirovia.Desktop.Session;

// Advisory display budget received before media setup.  The host clamps an
// explicit request to this plan and treats it as a ceiling, not a demand for a
// higher tier.  Bitrate is optional.
public readonly record struct KernelMediaPlan(
    double MaxVideoHeight,
    double MaxFps,
    string? Tier = null)
{
    /// <summary>
    /// Kilobits per second; null when the plan sets no bitrate cap.
    /// </summary>
    public int? RelayMaxBitrateKbps { get; init; }
}

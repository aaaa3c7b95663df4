namespace Prirovia.Desktop.Session;

/// <summary>
/// A session's media settings: the legacy quality and frame rate, the stored V2 choices
/// (720p box, bitrate mode, custom ceiling, fit to screen), the V2 profile the host applies, and
/// the plan limits the host planned it against.
/// </summary>
public record struct KernelMediaProfile(string Quality, int MaxFps)
{
    public MediaProfileV2? V2 { get; set; }
    public bool Box720p { get; set; }
    public string? BitrateMode { get; set; }
    public int? CustomBitrateKbps { get; set; }
    public bool FitScreen { get; set; }
    public int? PlanMaxFps { get; set; }
    public int? PlanMaxVideoHeight { get; set; }
    public bool PlanLoweredQuality { get; set; }
    public int AdaptiveMaxHeight { get; set; }
    public MediaStateRequested? Requested { get; set; }
}

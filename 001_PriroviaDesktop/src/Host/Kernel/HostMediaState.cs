using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// The host's answer to a media-state query: the profile the controller asked for, what the
/// encoder was asked to do, what the native sampler reports it doing, and the reasons it does
/// less. Revision counts the accepted profile requests of the session.
/// </summary>
public sealed class HostMediaState
{
    private int revision;
    private MediaStateRequested? requested;
    private int? askedFps;
    private int askedCapKbps;
    private bool relayBound;
    private JsonObject? profile;
    private int? encoderFps;
    private bool? hardwareEncoder;
    private bool cadenceLimited;

    /// <summary>The limits the last resolved request carried, before observed ones are added.</summary>
    public IReadOnlyList<string> Resolved { get; private set; } = [];

    public static MediaStateRequested RequestedOf(KernelMediaProfile profile) => profile.V2 is { } v2
        ? new MediaStateRequested(v2.Quality, v2.MaxFps, v2.BitrateMode, v2.MaxBitrateKbps, v2.MaxWidth, v2.MaxHeight)
        : new MediaStateRequested(profile.Quality, profile.MaxFps);

    /// <summary>What the encoder was told: frame rate, bitrate cap (0 for none) and why they are lower.</summary>
    public void Asked(int fps, int capKbps, IReadOnlyList<string> limits, bool relayBound)
    {
        askedFps = fps;
        askedCapKbps = capKbps;
        Resolved = limits;
        this.relayBound = relayBound;
    }

    public void Applied(MediaStateRequested request)
    {
        requested = request;
        revision++;
    }

    /// <summary>The sampler's one-second profile line, as KernelMediaQuality.ParseProfile reads it.</summary>
    public void ObserveProfile(JsonObject observed) => profile = observed;

    public void ObserveSample(JsonObject sample)
    {
        if (Whole(sample["encoder_fps"]) is { } fps) encoderFps = fps;
        if (JsJson.Num(sample["encoder_hardware"]) is 0 or 1) hardwareEncoder = JsJson.Num(sample["encoder_hardware"]) == 1;
        if (JsJson.Num(sample["cadence_limited"]) is 0 or 1) cadenceLimited = JsJson.Num(sample["cadence_limited"]) == 1;
    }

    /// <summary>
    /// Observed values win; before the first profile line the frame rate and cap fall back to
    /// what was asked.
    /// </summary>
    public MediaStateApplied AppliedState() => new(
        Whole(profile?["width"]),
        Whole(profile?["height"]),
        Whole(profile?["applied_fps"]) ?? askedFps,
        encoderFps,
        Whole(profile?["cap_kbps"]) is > 0 and var cap ? cap : askedCapKbps > 0 ? askedCapKbps : null,
        JsJson.Num(profile?["codec"]) switch { 264 => "h264", 265 => "h265", _ => null });

    public MediaState State(int? displayHz = null, bool adaptive = false, MediaStateCeiling? ceiling = null,
        (bool Host, bool Controller) performance = default, bool rasterBox = false, bool feedback = false)
    {
        var applied = AppliedState();
        var limits = MediaPerf.StateLimits(
            MediaPolicy.HostMediaLimits(Resolved, relayBound, askedFps, applied.MaxFps, hardwareEncoder, cadenceLimited),
            performance.Host, performance.Controller);
        return new MediaState(revision, requested, applied, limits,
            new MediaStateCaps(displayHz, MediaPolicy.HostFpsCaps(displayHz, hardwareEncoder == true), MediaPolicy.BitrateModes,
                rasterBox, adaptive, Feedback: feedback),
            ceiling);
    }

    private static int? Whole(JsonNode? value) =>
        JsJson.Num(value) is { } number && JsJson.IsSafeInteger(number) && number >= 0 && number <= int.MaxValue ? (int)number : null;
}

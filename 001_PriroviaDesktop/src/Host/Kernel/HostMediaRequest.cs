using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// The media request handed to the Host: quality, fps, bitrate cap,
/// dimensions, the limits that applied and whether the cap is relay-bound.
/// </summary>
public sealed record HostMediaRequest(
    string Quality,
    int Fps,
    int CapKbps,
    int? MaxWidth,
    int? MaxHeight,
    IReadOnlyList<string> Limits,
    bool RelayBound)
{
    /// <summary>The profile members together with the native generation.</summary>
    public JsonObject KernelBody(long nativeGeneration)
    {
        // Generation is written first. A profile member with the same key would replace it.
        var body = new JsonObject { ["generation"] = nativeGeneration };
        foreach (var (key, value) in ProfileJson())
        {
            // JsonNode instances can belong to only one parent, so each value is deep-cloned
            // before it is attached.
            body![key] = value?.DeepClone();
        }
        return body;
    }

    /// <summary>
    /// Quality and fps always; the bitrate cap only when positive; the
    /// dimensions only when both are known.
    /// </summary>
    public JsonObject ProfileJson()
    {
        var profile = new JsonObject { ["quality"] = Quality, ["maxFps"] = Fps };
        if (CapKbps > 0) profile["maxBitrateKbps"] = CapKbps;
        // Both dimensions must be present, or neither is written.
        if (MaxWidth is { } width && MaxHeight is { } height)
        {
            profile["maxWidth"] = width;
            profile["maxHeight"] = height;
        }
        return profile;
    }

    /// <summary>
    /// The effective profile: current ceilings -> adaptive level -> resolved
    /// fps -> bitrate cap. The limits are those of the unreacted tier fps when
    /// a level applies, and gain "plan" when the plan lowered the quality.
    /// </summary>
    public static HostMediaRequest Resolve(
        KernelMediaProfile profile,
        AdaptiveMediaLevel? level,
        bool relay,
        int? planRelayMaxBitrateKbps,
        int? displayHz,
        SessionMediaPolicy policy,
        SessionLanCeiling? lanCeiling = null,
        bool lan = false)
    {
        // Clamp the tiers against the current ceilings before reacting.
        profile = Effective(profile, lanCeiling, lan);
        // Effective returns a profile without V2 unchanged, so this check is where such a profile
        // is rejected.
        var v2 = profile.V2
            ?? throw new InvalidOperationException("session-kernel-profile-not-v2");

        var quality = level?.Quality ?? profile.Quality;
        var reacted = level?.Fps ?? v2.MaxFps;
        var fps = MediaPolicy.ResolveMediaFps(
            reacted, profile.PlanMaxFps, relay, displayHz, policy);
        // When an adaptive level has lowered fps, the reported limits come from the tier's own
        // fps. That way they describe plan, relay and display limits, not the adaptation.
        var limits = level is null
            ? fps.Limits
            : MediaPolicy.ResolveMediaFps(v2.MaxFps, profile.PlanMaxFps, relay, displayHz, policy).Limits;
        if (profile.PlanLoweredQuality && !limits.Contains("plan"))
        {
            limits = [.. limits, "plan"];
        }
        // The tier key comes from the effective quality but the tier's dimensions. The cap uses
        // the resolved fps, not the requested one.
        var cap = MediaPolicy.ResolveMediaBitrateCap(
            v2.BitrateMode,
            v2.MaxBitrateKbps,
            MediaPolicy.MediaTierKey(quality, v2.MaxWidth, v2.MaxHeight),
            fps.Fps,
            relay,
            planRelayMaxBitrateKbps,
            policy);

        return new HostMediaRequest(
            MediaPolicy.KernelQualityForV2(quality, profile.PlanMaxVideoHeight, policy.Ultrawide2k),
            fps.Fps,
            cap.CapKbps,
            v2.MaxWidth,
            v2.MaxHeight,
            limits,
            cap.RelayBound);
    }

    /// <summary>
    /// Plan + LAN clamping of the live profile. Without a v2 profile or a
    /// plan height and fps the profile is returned unchanged; otherwise the
    /// plan ceilings are clamped, a non-adaptive quality is clamped to them,
    /// PlanLoweredQuality is re-derived, and the adaptive height is capped at
    /// 2160.
    /// </summary>
    public static KernelMediaProfile Effective(
        KernelMediaProfile profile,
        SessionLanCeiling? lanCeiling,
        bool lan)
    {
        var v2 = profile.V2;
        if (v2 is null || profile.PlanMaxVideoHeight is not { } height || profile.PlanMaxFps is not { } fps)
        {
            return profile;
        }

        // The plan ceilings go through the LAN ceiling first. Both the quality clamp and the
        // stored plan limits use the clamped values.
        var clamped = MediaLanCeiling.Effective(new MediaCeiling(height, fps), lanCeiling, lan)!.Value;
        (int Height, int Fps) requested = (clamped.MaxVideoHeight, clamped.MaxFps);
        // Adaptive is never clamped here; the adaptive height cap limits it instead.
        var quality = v2.Quality == "adaptive"
            ? v2.Quality
            : AccountPlans.ClampMediaProfile(v2.Quality, v2.MaxFps, requested).Quality;
        return profile with
        {
            Quality = quality,
            PlanMaxFps = clamped.MaxFps,
            PlanMaxVideoHeight = clamped.MaxVideoHeight,
            PlanLoweredQuality = quality != v2.Quality,
            AdaptiveMaxHeight = Math.Min(clamped.MaxVideoHeight, 2160),
        };
    }

    /// <summary>
    /// The bitrate cap for a mode change at the given adaptive level, resolved
    /// without relay and without a plan relay cap; null when there is no
    /// positive cap.
    /// </summary>
    public static int? ModeCapKbps(
        KernelMediaProfile profile,
        AdaptiveMediaLevel level,
        int? displayHz,
        SessionMediaPolicy policy)
    {
        // Unlike Resolve, this assumes the caller passes a profile with V2; a null V2 throws
        // NullReferenceException here.
        var v2 = profile.V2!;
        var fps = MediaPolicy.ResolveMediaFps(
            level.Fps, profile.PlanMaxFps, false, displayHz, policy).Fps;
        var cap = MediaPolicy.ResolveMediaBitrateCap(
            v2.BitrateMode,
            v2.MaxBitrateKbps,
            MediaPolicy.MediaTierKey(level.Quality, v2.MaxWidth, v2.MaxHeight),
            fps,
            false,
            null,
            policy);
        // A zero or negative cap is returned as null, so the caller sends no cap at all.
        return cap.CapKbps > 0 ? cap.CapKbps : null;
    }
}

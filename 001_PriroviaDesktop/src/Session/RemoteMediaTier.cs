/*
 * Turns a chosen quality tier into the profile sent to the host, and runs that send.
 * PlanMediaRequest can first clamp the tier and frame rate to an optional display plan.
 * RequestTier then picks a wire quality through WireQuality and sends it through the caller's Send
 * hook, retrying once after a busy denial. When the host gives no reply, it falls back to "auto"
 * or to the 1080p adaptive start. What it learns about the host is cached in the shared
 * KernelTierState, so later calls on the same state choose their wire, or skip the adaptive probe,
 * from it.
 */
using System;
using System.Threading.Tasks;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Session;

/// <summary>
/// Remote-session quality policy: the user-facing tier ladder, the acceptance
/// gate, and the tier request/capability-probe state machine.
/// </summary>



// The outcome of one request: Applied reports whether the host (or the legacy
// 2K fallback) now runs the requested tier; Wire is the quality that is now in
// force; Notice is a notice token for the UI (null for no note).
public readonly record struct KernelTierResult(
    bool Applied,
    string? Wire,
    string? Notice);

// What the session has learned about the two peers: whether the host accepts named tiers and
// adaptive (null while unprobed), and whether this receiver can take 4K.
public sealed class KernelTierState
{
    /// <summary>
    /// Set true only when a tiered wire (not "auto") gets SendOk, and false when one gets no reply.
    /// While false, WireQuality sends "auto" for every tier except 1080p and a receiver-supported
    /// 4K.
    /// </summary>
    public bool HostAcceptsTiers { get; set; }
    /// <summary>
    /// Stays null until an adaptive probe answers ok (true) or gets no reply (false). Once false,
    /// RequestAdaptive goes straight to the fallback without sending "adaptive" again.
    /// </summary>
    public bool? HostAcceptsAdaptive { get; set; }
    public bool ReceiverSupports4K { get; set; }
}

// A tier and frame rate after the plan's ceiling.
public readonly record struct KernelMediaRequest(string Tier, int MaxFps);

public static class RemoteMediaTier
{
    public const string Tier1080p = "1080p";
    public const string Tier2K = "2k";
    public const string Tier4K = "4k";
    public const string TierAdaptive = "adaptive";

    /// <summary>
    /// Serves as the compile-time default for EntryTier's adaptiveEntry parameter.
    /// </summary>
    public const bool AdaptiveQualityEntryEnabled = true;

    public const string WireAuto = "auto";
    public const string DefaultTier = Tier2K;
    public const string OfferQuality = WireAuto;

    /// <summary>
    /// Delay before the single retry that follows a SendDenied answer.
    /// </summary>
    public const int BusyRetryMs = 500;

    /// <summary>
    /// Each property calls UiL10n.Text on every read, so no string is cached here.
    /// </summary>
    public static class Copy
    {
        public static string Label => UiL10n.Text("remote.quality_short");
        public static string FullHD => UiL10n.Text("remote.full_hd");
        public static string TwoK => UiL10n.Text("remote.two_k");
        public static string FourK => UiL10n.Text("remote.four_k");
        public static string FourKHint => UiL10n.Text("remote.four_k_hint");
        public static string Receiver => UiL10n.Text("remote.receiver_fallback");
        public static string Host => UiL10n.Text("remote.host_fallback");
        public static string Adaptive => UiL10n.Text("remote.adaptive");
        public static string AdaptiveHost => UiL10n.Text("remote.adaptive_fallback");
    }

    /// <summary>
    /// "1080p", "4k" and "adaptive" pass through. Everything else, including null, "auto", "2k" and
    /// non-strings, becomes 2K.
    /// </summary>
    public static string MediaTier(object? value) => value is string s
        && s is Tier1080p or Tier4K or TierAdaptive
            ? s
            : Tier2K;

    /// <summary>
    /// With adaptive entry disabled, an "adaptive" choice becomes 1080p; every other tier is
    /// returned unchanged.
    /// </summary>
    public static string EntryTier(
        string tier,
        bool adaptiveEntry = AdaptiveQualityEntryEnabled)
        => !adaptiveEntry && tier == TierAdaptive ? Tier1080p : tier;

    /// <summary>
    /// A 60 fps request starts adaptive at 1080p/30, while a 24 fps request stays at 1080p/24.
    /// </summary>
    public static KernelMediaProfile AdaptiveStart(int maxFps)
        => new(Tier1080p, Math.Min(maxFps, 30));

    /// <summary>
    /// 2K, 4K and unrecognised stored values are all offered as "auto" with the stored frame rate.
    /// </summary>
    public static KernelMediaProfile OfferProfile(KernelMediaProfile stored)
        => MediaTier(stored.Quality) switch
        {
            TierAdaptive => AdaptiveStart(stored.MaxFps),
            Tier1080p => new(Tier1080p, stored.MaxFps),
            _ => new(WireAuto, stored.MaxFps),
        };

    /// <summary>
    /// A height of 2000 or more reads 4K, 1300 to 1999 reads 2K (1440 gives 2K), and anything lower
    /// reads Full HD. A null or non-positive height shows only the adaptive label.
    /// </summary>
    public static string AdaptiveLabel(int? measuredHeight)
        => measuredHeight is > 0
            ? UiL10n.Format(
                "remote.auto_quality",
                Copy.Adaptive,
                measuredHeight is >= 2000 ? Copy.FourK :
                    measuredHeight is >= 1300 ? Copy.TwoK : Copy.FullHD)
            : Copy.Adaptive;

    /// <summary>
    /// A 4K request without receiver support drops to the 2K rung. 2K goes out as "2k" only once
    /// the host has accepted a tiered wire, otherwise as "auto".
    /// </summary>
    public static string WireQuality(string tier, KernelTierState state) =>
        tier == Tier1080p ? Tier1080p
        : tier == Tier4K && state.ReceiverSupports4K ? Tier4K
        : state.HostAcceptsTiers ? Tier2K
        : WireAuto;

    /// <summary>
    /// With no plan, both values are returned unchanged. A frame rate above the plan's drops to 30
    /// if the plan allows at least 30, else to 15, not to the plan's own value: 60 fps under a 45
    /// fps plan gives 30, under a 24 fps plan gives 15.
    /// </summary>
    public static KernelMediaRequest PlanMediaRequest(
        string tier,
        int maxFps,
        KernelMediaPlan? plan)
    {
        if (plan is not { } media)
            return new KernelMediaRequest(tier, maxFps);

        if (tier == TierAdaptive)
        {
            var immediateFps = maxFps > media.MaxFps
                ? media.MaxFps >= 30d ? 30 : 15
                : maxFps;
            return new KernelMediaRequest(tier, immediateFps);
        }

        // Any tier other than 1080p and 4K counts as 1440 lines. A tier taller than the plan
        // becomes 2K if the plan reaches 1440, else 1080p, so 4K under a 1440 plan becomes 2K.
        var height = tier == Tier1080p ? 1080
            : tier == Tier4K ? 2160
            : 1440;
        var retainedFps = maxFps > media.MaxFps
            ? media.MaxFps >= 30d ? 30 : 15
            : maxFps;

        return new KernelMediaRequest(
            height <= media.MaxVideoHeight ? tier
                : media.MaxVideoHeight >= 1440d ? Tier2K : Tier1080p,
            retainedFps);
    }

    public sealed class Request
    {
        public required string Tier { get; init; }
        public required int MaxFps { get; init; }
        public required KernelTierState State { get; init; }
        /// <summary>
        /// When false, a host that gives no reply yields only a notice and the cached capability,
        /// with no fallback send.
        /// </summary>
        public required bool LegacyRetry { get; init; }

        // Transport hook: sends the profile and resolves a per-peer answer
        // token (SendOk/SendDenied/SendNoReply/SendFailed).
        public required Func<KernelMediaProfile, Task<string>> Send { get; init; }

        // Timer hook: resolves after the given delay (BusyRetryMs).
        public required Func<int, Task> Wait { get; init; }

        // Supersede guard: the request is stale when this returns false.
        public required Func<bool> IsCurrent { get; init; }
    }

    private static readonly KernelTierResult NotApplied = new(false, null, null);

    public static async Task<KernelTierResult> RequestTier(Request request)
    {
        if (request.Tier == TierAdaptive)
            return await RequestAdaptive(request);

        var tier = request.Tier;
        var maxFps = request.MaxFps;
        var state = request.State;
        // Computed up front so the notice also rides on success results.
        var receiverNotice = tier == Tier4K && !state.ReceiverSupports4K
            ? NoticeReceiver
            : null;
        var wire = WireQuality(tier, state);
        // False means "auto" is being sent, so success says nothing about tier support and no
        // reply leaves no lower rung.
        var tierValue = wire != WireAuto;

        var result = await request.Send(new KernelMediaProfile(wire, maxFps));
        // Retries at most once, and only if the request is still current both before and after the
        // wait. A stale request keeps the denial and ends NotApplied.
        if (result == SendDenied && request.IsCurrent())
        {
            await request.Wait(BusyRetryMs);
            if (request.IsCurrent())
                result = await request.Send(new KernelMediaProfile(wire, maxFps));
        }

        switch (result)
        {
            case SendOk when tierValue:
                state.HostAcceptsTiers = true;
                return new KernelTierResult(true, wire, receiverNotice);
            case SendOk:
                return new KernelTierResult(true, wire, receiverNotice);
            // Denied, failed or any unknown token ends the attempt without touching the state. No
            // reply also ends it when "auto" was already sent or the tier is 1080p.
            case not SendNoReply:
            case SendNoReply when !tierValue || tier == Tier1080p:
                return NotApplied;
            default:
                // No answer to the tiered profile: an old host. Cache the
                // capability result and serve this attempt on the 2K rung.
                state.HostAcceptsTiers = false;
                var legacyNotice = tier == Tier4K ? NoticeHost : null;
                if (!request.LegacyRetry)
                    return new KernelTierResult(false, null, legacyNotice);
                if (!request.IsCurrent())
                    return NotApplied;
                // The fallback is sent once, with no busy retry.
                return await request.Send(new KernelMediaProfile(WireAuto, maxFps)) == SendOk
                    ? new KernelTierResult(true, WireAuto, legacyNotice)
                    : NotApplied;
        }
    }

    private static async Task<KernelTierResult> RequestAdaptive(Request request)
    {
        var maxFps = request.MaxFps;
        var state = request.State;
        // A null or true capability still probes with the "adaptive" wire.
        if (state.HostAcceptsAdaptive != false)
        {
            var result = await SendWithBusyRetry(
                request,
                new KernelMediaProfile(TierAdaptive, maxFps));
            if (result == SendOk)
            {
                state.HostAcceptsAdaptive = true;
                return new KernelTierResult(true, TierAdaptive, null);
            }
            // Only no reply marks the host as lacking adaptive; a denial or failure leaves the
            // capability as it was.
            if (result != SendNoReply)
                return NotApplied;

            state.HostAcceptsAdaptive = false;
        }

        if (!request.LegacyRetry)
            return new KernelTierResult(false, null, NoticeAdaptiveHost);
        if (!request.IsCurrent())
            return NotApplied;

        // Reports "1080p" as the wire, with the adaptive-host notice attached.
        var start = AdaptiveStart(maxFps);
        return await SendWithBusyRetry(request, start) == SendOk
            ? new KernelTierResult(true, start.Quality, NoticeAdaptiveHost)
            : NotApplied;
    }

    /// <summary>
    /// Applies the same single busy retry that RequestTier performs inline.
    /// </summary>
    private static async Task<string> SendWithBusyRetry(
        Request request,
        KernelMediaProfile profile)
    {
        var result = await request.Send(profile);
        if (result == SendDenied && request.IsCurrent())
        {
            await request.Wait(BusyRetryMs);
            if (request.IsCurrent())
                result = await request.Send(profile);
        }

        return result;
    }

    /// <summary>
    /// Any token Send returns other than SendOk or SendNoReply ends a request NotApplied.
    /// </summary>
    public const string SendOk = "ok";
    public const string SendDenied = "denied";
    public const string SendNoReply = "no-reply";
    public const string SendFailed = "failed";

    // Stable notice tokens; the backend maps these to its own localized copy.
    public const string NoticeReceiver = "receiver";
    /// <summary>
    /// NoticeHost is attached only to a 4K request that got no reply, and NoticeReceiver only to 4K
    /// successes when the receiver lacks 4K.
    /// </summary>
    public const string NoticeHost = "host";
    public const string NoticeAdaptiveHost = "adaptive-host";
}

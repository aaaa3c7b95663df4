namespace Prirovia.Desktop.Host.Kernel;

using System.Text.Json;
using Prirovia.Desktop.Session;

/// <summary>
/// Adaptive ladder: 1080p at 15/30 up to the frame-rate cap, then 2k
/// and 4k at that rate. Up-steps are rate-limited AND candidate-checked
/// (twice the observed estimate must cover the larger rung's share
/// of its ceiling). An up-step whose larger frame never materializes is
/// an alias failure: that height is banned. An up-step that congests
/// within the probe window backs off exponentially and is remembered.
/// Congestion (loss / RTT / throughput) steps down.
/// </summary>
public sealed class AdaptiveMediaQuality {
    // Shipped defaults; the live policy rides SessionAdaptiveTunables.
    public const string Quality = "adaptive";
    public const double SettleMs = 6000;
    public const double DownFraction = 0.4;
    public const double SevereFraction = 0.2;
    public const double UpFraction = 0.85;
    public const double LossCongested = 0.10;
    public const double LossSevere = 0.20;
    public const double LossClean = 0.02;
    public const double RttCongestedSeconds = 0.4;
    public const double RttCleanSeconds = 0.25;
    public const double RttCleanMarginSeconds = 0.05;
    public const int CongestedSamples = 2;
    public const double UpHoldMs = 20000;
    public const double ProbeWindowMs = 30000;
    public const double BackoffStartMs = 40000;
    public const double BackoffMaxMs = 320000;
    public const double BackoffResetMs = 60000;
    public const double SampleGapMs = 15000;
    public const double UpgradeProbeHeadroom = 2.0;

    // Capacity memory. An early failure remembers the failed target and
    // the demand it needs; a retry is held back, doubling with each early
    // failure, unless saturation has been held long enough. Clean time
    // below saturation for EarlyResetHoldMs clears the early-failure count.
    public const double SaturationFraction = 0.95;
    public const double SaturationHoldMs = 60000;
    public const double EarlyResetHoldMs = 300000;

    readonly int capHeight;
    readonly int capFps;
    readonly int? relayCapKbps;
    readonly int? relayMaxFps;
    readonly Func<AdaptiveMediaLevel, int?>? modeCapKbps;
    readonly SessionAdaptiveMemory memoryPolicy;
    readonly SessionAdaptiveTunables t;
    readonly bool cpuIsDevice;
    AdaptiveCapacityMemory? memory;
    double? saturatedSince;
    double? cleanAtTargetSince;
    double? unsaturatedSince;
    int earlyFailures;
    double? lastEvaluatedAt;
    double? lastSampleAt;
    int ups;
    int downs;
    bool relay;
    double changedAt;
    double backoffMs;
    double? lastUpAt;
    double? goodSince;
    double? minRtt;
    int congestedStreak;
    long? lastPixels;
    long? pixelsBeforeStep;
    bool aliasCheck;
    AdaptiveMediaLevel? previous;

    // The full ladder: 1080p at 15 and 30 below the floored frame rate,
    // then 1080p, 2k and 4k at that rate. Caps are applied in Ladder().
    public static IReadOnlyList<AdaptiveMediaLevel> FullLadder(int maxFps) {
        var cap = MediaPolicy.FloorMediaFps(maxFps);
        var levels = new List<AdaptiveMediaLevel>();
        // Only rates below the cap are added separately, so the cap never appears twice. A cap of
        // 60 gives 15, 30 and 60; a cap of 30 gives 15 and 30.
        foreach (var h in new[] { 15, 30 })
            if (h < cap) levels.Add(new AdaptiveMediaLevel("1080p", h));
        levels.Add(new AdaptiveMediaLevel("1080p", cap));
        levels.Add(new AdaptiveMediaLevel("2k", cap));
        levels.Add(new AdaptiveMediaLevel("4k", cap));
        return levels;
    }

    public AdaptiveMediaLevel Current { get; private set; }
    public MediaCeiling Top => new(capHeight, relay && relayMaxFps is { } relayCeiling ? Math.Min(capFps, relayCeiling) : capFps);
    // Move below the rungs the device cannot currently admit.
    public AdaptiveMediaLevel? SetDeviceCeiling(MediaDeviceCeiling? ceiling, double now, string reason) {
        deviceHeight = ceiling?.MaxVideoHeight ?? int.MaxValue;
        deviceFps = ceiling?.MaxFps ?? int.MaxValue;
        var ladder = Ladder();
        // Nothing moves if the current rung is still on the ladder or still within every height
        // and frame-rate cap.
        if (ladder.Contains(Current) || Current.Height <= deviceHeight && Current.Height <= capHeight && Current.Fps <= EffectiveFps)
            return null;
        // The target is the highest rung no taller and no faster than the current one, then the
        // cheapest admissible rung below it. The bottom rung is used when none fits.
        var target = ladder.LastOrDefault(level =>
            level.Height <= Current.Height && level.Fps <= Current.Fps, ladder[0]);
        if (!Admissible(target))
            target = ladder.TakeWhile(level => level != target)
                .Where(Admissible)
                .DefaultIfEmpty(ladder[0])
                .Last();
        lastUpAt = null;
        return Move(target, now, up: false, reason: reason);
    }
    public string? LastReason { get; private set; }
    readonly Dictionary<string, int> reasons = [];
    int aliasHeight = int.MaxValue;
    double backoffUntil = double.NegativeInfinity;
    int deviceHeight = int.MaxValue;
    int deviceFps = int.MaxValue;

    public AdaptiveMediaQuality(
        int maxHeight,
        int maxFps,
        int? relayCapKbps,
        bool relayRoute,
        double now,
        SessionAdaptiveTunables? tunables = null,
        int? relayMaxFps = null,
        Func<AdaptiveMediaLevel, int?>? modeCapKbps = null,
        SessionAdaptiveMemory? memory = null,
        bool cpuIsDevice = false
    ) {
        this.cpuIsDevice = cpuIsDevice;
        capHeight = maxHeight;
        capFps = maxFps;
        this.relayCapKbps = relayCapKbps;
        relay = relayRoute;
        this.relayMaxFps = relayMaxFps;
        this.modeCapKbps = modeCapKbps;
        memoryPolicy = memory ?? SessionAdaptiveMemory.Default;
        t = tunables ?? SessionAdaptiveTunables.Default;
        // The start rung is replaced by the highest admissible rung when the relay price excludes
        // it.
        Current = Start(maxHeight, Math.Min(maxFps, EffectiveFps));
        if (!Admissible(Current))
            Current = Ladder().LastOrDefault(Admissible, Ladder()[0]);
        changedAt = now;
    }

    public AdaptiveCapacityMemory? Memory => memory;
    public int EarlyFailures => earlyFailures;

    public void NetworkChanged() => Forget();

    // A network change means the older estimate is no longer about the
    // same path. Keep the normal probe and backoff machinery, but remove
    // the previous network's worked capacity and failure lesson.
    void Forget() {
        memory = null;
        earlyFailures = 0;
        cleanAtTargetSince = null;
    }

    // A level covers a target at a greater height, or at the same height
    // with at least its frame rate.
    static bool AtLeast(AdaptiveMediaLevel level, AdaptiveMediaLevel target) =>
        level.Height > target.Height ||
        level.Height == target.Height && level.Fps >= target.Fps;

    /// <summary>The frame-rate cap: the machine's, the relay's while the
    /// path is relayed, and the device's.</summary>
    public int EffectiveFps =>
        Math.Min(relay && relayMaxFps is { } relayCeiling ? Math.Min(capFps, relayCeiling) : capFps, deviceFps);

    // Start from 1080p30 (1080p15 below 30fps).
    public static AdaptiveMediaLevel Start(int maxHeight, int maxFps) =>
        new("1080p", maxFps >= 30 ? 30 : 15);

    /// <summary>
    /// An adaptive profile is replaced by the fixed start rung; any other profile passes through
    /// unchanged.
    /// </summary>
    public static KernelMediaProfile Fixed(KernelMediaProfile profile) =>
        profile.Quality != Quality
            ? profile
            : Start(profile.AdaptiveMaxHeight, profile.MaxFps) is var level
                ? new KernelMediaProfile(level.Quality, level.Fps)
                : profile;

    public IReadOnlyList<AdaptiveMediaLevel> Ladder() {
        // Rungs within the height cap and the device ceiling, and below
        // any height banned by an alias failure; 1080p15 when none remain.
        var levels = FullLadder(EffectiveFps)
            .Where(level => level.Height <= capHeight
                && level.Height <= deviceHeight
                && level.Height < aliasHeight)
            .ToList();
        // The result is never empty, so ladder[0] can always be indexed.
        return levels.Count > 0 ? levels : [new AdaptiveMediaLevel("1080p", 15)];
    }

    // The table row for the rung, picked by pixel tier. Without measured
    // pixels the rung's nominal frame size decides the tier.
    public static double BaseBps(AdaptiveMediaLevel level, long? pixels = null) =>
        BaseBps(SessionAdaptiveTunables.Default, level, pixels);
    public static double BaseBps(SessionAdaptiveTunables tunables, AdaptiveMediaLevel level, long? pixels = null) {
        var hostPixels = pixels ?? (level.Height == 2160 ? 3840L * 2160
            : level.Height == 1440 ? 2560L * 1440
            : 1920L * 1080);
        // The bounds are the 1080p, 2k and 4k frame areas. A nominal 1080p frame of exactly
        // 2,073,600 pixels falls in tier 1, not tier 0. Only a smaller measured frame reaches tier
        // 0.
        var tier = hostPixels < 2_073_600 ? 0 : hostPixels < 3_686_400 ? 1 : hostPixels < 8_294_400 ? 2 : 3;
        var resolutionName = level.Height == 2160 ? "4k" : level.Height == 1440 ? "2k" : "1080p";
        return tunables.Row(resolutionName, level.Fps)[tier] * 1000.0;
    }
    /// <summary>The admin's budget for the rung, in bits/s.</summary>
    public double SessionBaseBps(AdaptiveMediaLevel level, long? pixels = null) =>
        BaseBps(t, level, pixels);
    public SessionAdaptiveTunables Tunables => t;

    public SessionQualitySwitches Switches => new(ups, downs, new Dictionary<string, int>(reasons));

    // A level whose cheapest accepted profile still cannot fit the relay
    // price is not on the ladder at all — not "on it but expensive".
    public bool Admissible(AdaptiveMediaLevel level) =>
        !relay || relayCapKbps is not { } cap || t.DownFraction * SessionBaseBps(level) <= cap * 1000.0;
    private double ModeCeilingBps(AdaptiveMediaLevel level) =>
        modeCapKbps?.Invoke(level) is { } kbps ? kbps * 1000.0 : double.PositiveInfinity;

    // Largest bitrate we are willing to have kept streaming: the
    // resolution table, the per-mode allowance, and the relay cap while
    // the path terminates at a media relay.
    public double CeilingBps(AdaptiveMediaLevel level, long? pixels) {
        var cap = Math.Min(SessionBaseBps(level, pixels), ModeCeilingBps(level));
        return relay
            ? relayCapKbps is { } relayCap ? Math.Min(cap, relayCap * 1000.0) : cap
            : cap;
    }

    // One observation in, at most one level out.
    public AdaptiveMediaLevel? Observe(AdaptiveMediaSample sample, double now) {
        // Never age the ladder across a hole. The first summary after a
        // real gap cannot move the session using the stale elapsed time as
        // if continuous evidence had existed for that period.
        if (lastSampleAt is { } sampledAt && now - sampledAt > SampleGapMs) {
            // After a gap of more than SampleGapMs, every hold timer restarts, so no up-step or
            // reset can count the silent period as clean time.
            saturatedSince = unsaturatedSince = cleanAtTargetSince = goodSince = null;
        }
        lastSampleAt = now;
        // The relay/direct price is a property of the path, not of one frame
        // rate. Re-ground the ladder before this sample is judged: a relay
        // change that moves the frame-rate cap also moves the current rung.
        if (sample.Relay is { } sampleRelay && sampleRelay != relay) {
            Forget();
            var previousFps = EffectiveFps;
            relay = sampleRelay;
            // A change of path moves the current rung only if it was sitting exactly at the old
            // frame-rate cap. A rung below that cap is still valid on the new path.
            if (EffectiveFps != previousFps && Current.Fps == previousFps) {
                var ladderAtCurrent = Ladder();
                var target = ladderAtCurrent.LastOrDefault(level =>
                    level.Height <= Current.Height && level.Fps <= EffectiveFps, ladderAtCurrent[0]);
                if (!Admissible(target))
                    target = ladderAtCurrent.TakeWhile(level => level != target)
                        .Where(Admissible)
                        .DefaultIfEmpty(ladderAtCurrent[0])
                        .Last();
                if (target != Current)
                    return Move(target, now, up: EffectiveFps > previousFps, reason: "relay");
            }
        }
        var ladder = Ladder();
        // If the current point is inadmissible, take the cheapest
        // admissible point below it.
        if (!Admissible(Current))
            return Move(ladder.Take(Index(ladder))
                .Where(Admissible).DefaultIfEmpty(ladder[0]).Last(),
                now, up: false, reason: "relay");
        // An up-step that survives BackoffResetMs clears the backoff. The next failure then starts
        // again from BackoffStartMs.
        if (lastUpAt is { } forgetAt && now - forgetAt >= t.BackoffResetMs) {
            backoffMs = 0;
            lastUpAt = null;
        }
        // No decision is made until SettleMs has passed since the last move, so samples taken
        // under the old rung do not judge the new one.
        if (now - changedAt < t.SettleMs) return null; // one decision at a time
        // The fixed cadence below is a brake, not the sampling clock:
        // deciding only every EvaluateIntervalMs keeps the ladder off the
        // per-sample ripple.
        if (t.EvaluateIntervalMs > 0 && lastEvaluatedAt is { } lastEvaluated &&
            now - lastEvaluated < t.EvaluateIntervalMs) return null;
        lastEvaluatedAt = now;

        // The host-side source pixel count for this observation, when
        // the client supplied the encoded picture's dimensions.
        // null = unknown → the resolution table ceiling (never tightens).
        var pixels = sample.Width is { } sampleWidth && sample.Height is { } sampleHeight
            ? (long?)sampleWidth * sampleHeight : null;

        // Alias verification: did the big frame measurably cost bits?
        if (aliasCheck && pixels is { } pixelsNow) {
            aliasCheck = false;
            // The frame size did not grow after stepping to a taller rung. That height is then
            // excluded at every frame rate, because Ladder() filters on aliasHeight before the
            // fallback below is chosen.
            if (pixelsBeforeStep is { } pixelsBefore && pixelsNow <= pixelsBefore) {
                // No pixels materialized: the step was fake. Fall
                // back and ban this rung from every fps.
                aliasHeight = Current.Height;
                var fps = Current.Fps;
                var ladderBefore = Ladder();
                lastUpAt = null;
                // This falls back to the highest rung still allowed at or below the current frame
                // rate, and moves quietly.
                return Move(ladderBefore.LastOrDefault(level => level.Fps <= fps, ladderBefore[0]),
                    now, up: false, quiet: true, reason: "alias");
            }
        }
        if (pixels is { } pixelsNow2) lastPixels = pixelsNow2;

        if (sample.RttSeconds is > 0 and var rttNow)
            minRtt = minRtt is { } floor ? Math.Min(floor, rttNow) : rttNow;
        // Without delivery feedback the samples carry no judgement: the
        // ladder must not climb on a blind base rate, nor drift down on
        // blind re-bases. Blind resets the timers only.
        if (!sample.HasFeedback) {
            // These timers restart so that clean time before a blind stretch cannot be added to
            // clean time after it.
            saturatedSince = unsaturatedSince = cleanAtTargetSince = goodSince = null;
            return null;
        }

        var observedBps = sample.EstimateBps;
        var loss = sample.LossFraction ?? 0;
        // The down decision is measured against the table and mode allowance, without the relay
        // cap. The ceiling on the next line does include the relay cap and is used for the clean
        // and saturation checks.
        var provenCeiling = Math.Min(SessionBaseBps(Current, pixels), ModeCeilingBps(Current));
        double ceiling = CeilingBps(Current, pixels);

        var cpuLimited = sample.LimitedBy == "cpu";
        // A CPU token counts as congestion only where the host is not the
        // device: there the peer's device can manufacture a frame-rate
        // token from decode timing.
        var contextualCpu = cpuLimited && !cpuIsDevice;
        var severe = observedBps is { } observed0 && observed0 < t.SevereFraction * provenCeiling || loss >= t.LossSevere;
        var rttCongested = sample.RttSeconds is { } rttSample && minRtt is { } rttFloor
            && rttSample >= t.RttCongestedMs / 1000.0 && rttSample >= t.RttCongestedFactor * rttFloor;
        // Any one of these signals counts as congestion. Only a severe one steps down at once; the
        // others must repeat CongestedSamples times in a row.
        if (severe || observedBps is { } observed && observed < t.DownFraction * provenCeiling || loss >= t.LossCongested || rttCongested || contextualCpu) {
            saturatedSince = unsaturatedSince = cleanAtTargetSince = goodSince = null;
            congestedStreak++;
            var index = Index(ladder);
            if (severe || congestedStreak >= t.CongestedSamples) {
                if (index > 0) {
                    // Congestion within ProbeWindowMs of an up-step is charged to that step. Later
                    // congestion steps down without growing the backoff or the memory.
                    if (lastUpAt is { } upAt && now - upAt <= t.ProbeWindowMs) {
                        // The up-step failed: this rung is
                        // currently unreachable.
                        backoffMs = backoffMs == 0 ? t.BackoffStartMs : Math.Min(t.BackoffMaxMs, backoffMs * 2);
                        backoffUntil = now + backoffMs;
                        // Failures accumulate only while the same rung keeps failing; a failure at
                        // a different target restarts the count at 1.
                        var failures = memory is { } earlier && earlier.Target == Current
                            ? earlier.Failures + 1
                            : 1;
                        // The remembered demand is the floor this rung needed, DownFraction of its
                        // ceiling. Its retry window grows as StartMs * 2^(failures-1) and is
                        // capped at MaxMs, so the third failure at a rung holds four times as long
                        // as the first.
                        memory = new AdaptiveCapacityMemory(Current, t.DownFraction * CeilingBps(Current, pixels), failures,
                            now + Math.Min(memoryPolicy.MaxMs, memoryPolicy.StartMs * Math.Pow(2, failures - 1))) {
                            FailedAt = now,
                        };
                        earlyFailures++;
                    }
                    lastUpAt = null;
                    // When several signals fire together, the reason is picked in this order:
                    // loss, bandwidth, rtt, and cpu last.
                    var step = loss >= t.LossCongested ? "loss"
                        : observedBps is { } observed2 && observed2 < t.DownFraction * provenCeiling ? "bandwidth"
                        : rttCongested ? "rtt"
                        : "cpu";
                    return Move(ladder[index - 1], now, up: false, reason: step);
                }
            }
            return null;
        }
        congestedStreak = 0;

        // A clean link: the estimate fills most of the ceiling, loss is
        // low, the CPU is not limiting, and RTT is low or near its floor.
        var cleanLink = observedBps is { } observedNow
            && observedNow >= t.UpFraction * ceiling
            && loss < t.LossClean
            && !cpuLimited
            && (sample.RttSeconds is not { } rttClean || rttClean < t.RttCleanMs / 1000.0
                || minRtt is { } cleanFloor && rttClean <= cleanFloor + t.RttCleanMarginMs / 1000.0);
        if (!cleanLink) { saturatedSince = unsaturatedSince = cleanAtTargetSince = goodSince = null; return null; }

        // Saturation: the measured estimate reaches most of its allowance.
        if (observedBps is { } observed3 && observed3 >= SaturationFraction * ceiling) {
            saturatedSince ??= now;
            unsaturatedSince = null;
        } else {
            saturatedSince = null;
            unsaturatedSince ??= now;
            // Continuous clean evidence below saturation proves an
            // early-failure penalty obsolete.
            if (now - unsaturatedSince is { } unsaturatedMs && unsaturatedMs >= EarlyResetHoldMs)
                earlyFailures = 0;
        }

        // Clean time at or above the remembered target for BackoffResetMs
        // discards the memory.
        if (memory is { } remembered && AtLeast(Current, remembered.Target)) {
            cleanAtTargetSince ??= now;
            // Holding clean at or above the remembered target for BackoffResetMs discards both the
            // memory and earlyFailures.
            if (now - cleanAtTargetSince is { } cleanMs && cleanMs >= t.BackoffResetMs) Forget();
        } else
            cleanAtTargetSince = null;

        goodSince ??= now;
        var index2 = Index(ladder);
        if (now - goodSince < t.UpHoldMs) return null;
        // The next rung must exist and be admissible on this path.
        if (index2 >= ladder.Count - 1 || !Admissible(ladder[index2 + 1])) return null;
        var next = ladder[index2 + 1];
        // The candidate's own allowance from the table, compared against
        // the observed estimate with probe headroom. Measured pixels apply
        // only when the height does not change.
        double? candidateBps = observedBps is { } observed5
            ? observed5 * UpgradeProbeHeadroom
            : null;
        // With probe headroom of 2, an estimate of 4 Mbit/s admits a candidate only if 8 Mbit/s is
        // at least DownFraction (0.4) of that candidate's ceiling, so the ceiling can be at most
        // 20 Mbit/s. Measured pixels belong to the current frame size, so the nominal size is used
        // for a taller rung.
        if (candidateBps is null || candidateBps < t.DownFraction *
            CeilingBps(next, next.Height == Current.Height ? pixels : null)) return null;
        // Only a sufficiently remembered configuration may bypass the
        // exponential backoff, and only inside its own bounded window.
        var allowByMemory = false;
        if (memory is { } retry && AtLeast(next, retry.Target) && now < retry.Until) {
            var predictedDemand = retry.NeedBps;
            // Below the remembered demand, only saturation held past the
            // failure's retry time earns the bypass.
            if (!(observedBps is { } observed4 && observed4 >= predictedDemand * memoryPolicy.MarginPercent / 100.0)) {
                var waited = saturatedSince is { } saturatedMs && now - saturatedMs >= SaturationHoldMs
                    && now - retry.FailedAt >= backoffMs;
                if (!waited) return null;
                allowByMemory = true;
            }
        }
        if (now < backoffUntil && !allowByMemory) return null;
        // The frame size seen before the step is saved, so the first sample after a taller rung
        // can be compared with it. The check is armed only when the height grows.
        pixelsBeforeStep = lastPixels;
        aliasCheck = next.Height > Current.Height;
        lastUpAt = now;
        return Move(next, now, up: true);
    }

    /// <summary>Called after the peer rejected a switch: revert to the
    /// previous level and hold the maximum backoff before any new
    /// up-step.</summary>
    public AdaptiveMediaLevel? Rejected(double now) {
        if (previous is not { } reverted) return null;
        // After a rejection the full maximum backoff applies at once, whatever the earlier
        // doubling had reached.
        backoffMs = t.BackoffMaxMs;
        backoffUntil = now + t.BackoffMaxMs;
        lastUpAt = null;
        aliasCheck = false;
        var result = Move(reverted, now, up: false, reason: "rejected");
        // Clearing previous allows only one revert per switch; a second call returns null.
        previous = null;
        return result;
    }

    // Position of the current level in a model ladder: exact match if
    // present, otherwise the closest level at or below our height.
    int Index(IReadOnlyList<AdaptiveMediaLevel> ladder) {
        var index = -1;
        // The last exact match wins. When there is no exact match, the fallback treats any frame
        // rate below 15 as 15, and an empty result maps to index 0.
        for (var i = 0; i < ladder.Count; i++) if (ladder[i] == Current) index = i;
        if (index >= 0) return index;
        for (var i = 0; i < ladder.Count; i++)
            if (ladder[i].Height <= Current.Height &&
                ladder[i].Fps <= Math.Max(Current.Fps, 15)) index = i;
        return Math.Max(0, index);
    }

    // Ladder is height-major, fps-minor: 1080p30 < 1080p60 < 2k60 < 4k60.
    private static int Rank(AdaptiveMediaLevel level) => level.Height * 1000 + level.Fps;
    private AdaptiveMediaLevel? Move(
        AdaptiveMediaLevel next,
        double now,
        bool up,
        bool quiet = false,
        string? reason = null
    ) {
        congestedStreak = 0;
        goodSince = saturatedSince = cleanAtTargetSince = null;
        // Only an up-step waits for its alias verification.
        if (!up) aliasCheck = false;
        // Switches are counted by direction; downs also by reason.
        if (next == Current) return null;
        // A move flagged as up counts as up even when its rank does not rise, for example when a
        // relay change lifts the frame rate.
        if (up || Rank(next) > Rank(Current)) ups++;
        else if (Rank(next) < Rank(Current))
        {
            downs++;
            var why = reason ?? "bandwidth";
            reasons[why] = reasons.GetValueOrDefault(why) + 1;
        }
        previous = Current;
        Current = next;
        changedAt = now;
        LastReason = Rank(next) > Rank(previous.Value) || up ? "up" : reason ?? "bandwidth";
        return next;
    }
}

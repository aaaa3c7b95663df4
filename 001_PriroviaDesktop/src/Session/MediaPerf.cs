using System.Globalization;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

public static class MediaPerf
{
    internal static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// A gap this long means no receiver second completed, so the window restarts rather
    /// than scoring a second of silence.
    public const double SampleGapMs = 2 * 1000;
    /// Receiver feedback is sent at most once per interval for the whole session...
    public const double FeedbackIntervalMs = 5 * 1000;
    /// ...with this floor between any two consecutive sends...
    public const double FeedbackMinSpacingMs = 1 * 1000;
    /// ...and is discarded once neither schedule has produced one for this long.
    public const double FeedbackStaleMs = 15 * 1000;
    /// A device ceiling never steps twice within this window.
    public const double StepSpacingMs = 15 * 1000;
    public const double HintShowMs = 12 * 1000;
    /// The per-IP hint mute length once the cap is spent.
    public const double HintMuteMs = 30 * 24 * 3600 * 1000.0;
    /// Consecutive ignored sessions before the per-IP mute.
    public const int HintIgnoredSessions = 3;
    public const string FeedbackCommand = "media-feedback";
    /// Inclusive integer bounds operator settings clamp into.
    public static readonly IReadOnlyDictionary<string, (int Minimum, int Maximum)> Bounds = new Dictionary<string, (int Minimum, int Maximum)>
    {
        ["minActiveFps"] = (1, 144), ["receiverShownPercent"] = (1, 100), ["receiverDropPercent"] = (1, 100),
        ["receiverDecodeGuardPercent"] = (0, 1000), ["netLossPercent"] = (0, 100),
        ["windowSeconds"] = (2, 120), ["badSeconds"] = (1, 120), ["clearSeconds"] = (1, 600),
        ["warmupSeconds"] = (0, 600), ["settleSeconds"] = (0, 120), ["thermalHoldSeconds"] = (1, 600),
        ["hostBusyPercent"] = (1, 100), ["hostEncodePercent"] = (50, 1_000),
        ["hostBadSamples"] = (1, 20), ["hostClearSamples"] = (1, 120),
        ["retryMs"] = (60_000, 7_200_000), ["retryMaxMs"] = (60_000, 7_200_000),
        ["probeMs"] = (10_000, 600_000),
    };

    static bool SafeInt(JsonNode? node, double min, double max, out int value)
    {
        value = 0;
        // Only safe integers inside the inclusive bounds pass. Fractions, NaN and non-numbers
        // fail, leaving value at 0.
        if (JsJson.Num(node) is not { } number || !JsJson.IsSafeInteger(number) || number < min || number > max)
            return false;
        value = (int)number;
        return true;
    }

    static int Get(SessionMediaPerf perf, string key) => key switch
    {
        "minActiveFps" => perf.MinActiveFps, "receiverShownPercent" => perf.ReceiverShownPercent,
        "receiverDropPercent" => perf.ReceiverDropPercent, "receiverDecodeGuardPercent" => perf.ReceiverDecodeGuardPercent,
        "netLossPercent" => perf.NetLossPercent, "windowSeconds" => perf.WindowSeconds,
        "badSeconds" => perf.BadSeconds, "clearSeconds" => perf.ClearSeconds, "warmupSeconds" => perf.WarmupSeconds,
        "settleSeconds" => perf.SettleSeconds, "thermalHoldSeconds" => perf.ThermalHoldSeconds,
        "hostBusyPercent" => perf.HostBusyPercent, "hostEncodePercent" => perf.HostEncodePercent,
        "hostBadSamples" => perf.HostBadSamples, "hostClearSamples" => perf.HostClearSamples,
        "retryMs" => perf.RetryMs, "retryMaxMs" => perf.RetryMaxMs, "probeMs" => perf.ProbeMs,
        _ => throw new ArgumentOutOfRangeException(nameof(key)),
    };

    static SessionMediaPerf Build(bool enabled, Func<string, int> number) => new(
        enabled, number("minActiveFps"), number("receiverShownPercent"), number("receiverDropPercent"),
        number("receiverDecodeGuardPercent"), number("netLossPercent"), number("windowSeconds"),
        number("badSeconds"), number("clearSeconds"), number("warmupSeconds"), number("settleSeconds"),
        number("thermalHoldSeconds"), number("hostBusyPercent"), number("hostEncodePercent"),
        number("hostBadSamples"), number("hostClearSamples"), number("retryMs"), number("retryMaxMs"),
        number("probeMs"));


    /// The bad seconds fit in the window and the retry wait never exceeds its maximum.
    public static bool Consistent(SessionMediaPerf perf) =>
        perf.BadSeconds <= perf.WindowSeconds && perf.RetryMs <= perf.RetryMaxMs;

    public static SessionMediaPerf Read(JsonNode? media)
    {
        if (media is not JsonObject mediaObject || mediaObject["perf"] is not JsonObject input) return SessionMediaPerf.Default;
        // Enabled is an independent switch: a boolean that is present is authoritative,
        // absent/non-boolean keeps the default. Each finite number is clamped into its bounds
        // and rounded; anything else keeps its default.
        var enabled = JsJson.Bool(input["enabled"]) ?? SessionMediaPerf.Default.Enabled;
        var perf = Build(enabled, key =>
        {
            var (minimum, maximum) = Bounds[key];
            // Values are clamped and then rounded away from zero, for example 2.5 becomes 3. NaN,
            // infinities and non-numbers keep the default.
            return JsJson.Num(input[key]) is { } number && double.IsFinite(number)
                ? (int)Math.Round(Math.Min(maximum, Math.Max(minimum, number)), MidpointRounding.AwayFromZero)
                : Get(SessionMediaPerf.Default, key);
        });
        // An inconsistent block falls back to the defaults, keeping the switch.
        return Consistent(perf) ? perf : SessionMediaPerf.Default with { Enabled = enabled };
    }

    /// The receiver's bad-second rule. Every comparison is exact rational algebra over the
    /// measured second. A second without a loss figure, or with loss >= netLossPercent, is never
    /// overloaded here; otherwise a receiver-underrun or drop condition over its threshold,
    /// together with the throughput floor and the decode guard, makes an overloaded second.
    public static bool ReceiverSecondOverloaded(ReceiverPerfSample sample, SessionMediaPerf perf)
    {
        var (elapsed, received, shown, dropped) = (sample.ElapsedMs, sample.Received, sample.Shown, sample.Dropped);
        // Multiplying the received count by 1000 compares frames per second without dividing: 20
        // frames over 500 ms gives 20,000 against 30 × 500 = 15,000 at a 30 FPS floor, so the
        // second counts. A zero, negative or NaN elapsed time is never scored.
        if (!(elapsed > 0) || received * FeedbackMinSpacingMs < perf.MinActiveFps * elapsed) return false;
        if (sample.LossPercent is not { } lossPercent || lossPercent >= perf.NetLossPercent) return false;
        // The second is healthy only when the shown share is above its threshold and the dropped
        // share is below its own. Failing either one moves on to the decode guard.
        if (shown * 100 > perf.ReceiverShownPercent * received && dropped * 100 < perf.ReceiverDropPercent * received) return false;
        // Decode time per received frame is compared with the elapsed time scaled by the guard
        // percent, all in integer-free products. A second with no decode figure is never
        // overloaded.
        return sample.DecodeMs is { } decodeMs && decodeMs * received * 100 >= perf.ReceiverDecodeGuardPercent * elapsed;
    }

    /// <summary>
    /// Started and last times both begin at the start instant. The window is empty and nothing is
    /// held.
    /// </summary>
    public static ReceiverPerfState ReceiverStart(double atMs) => new(atMs, atMs, null, Array.Empty<(double, bool)>(), null, null, false, null);

    /// After a level change measurement restarts: settle from the change instant, an empty
    /// window, all streaks clear. The settle interval is a contract -- the window's first
    /// samples describe the old level.
    public static ReceiverPerfState ReceiverLevelChanged(ReceiverPerfState state, double atMs, SessionMediaPerf perf) =>
        ReceiverStart(state.StartedAtMs) with { LastAtMs = state.LastAtMs, SettleUntilMs = atMs + perf.SettleSeconds * 1000.0 };

    /// The receiver's measurement step. Samples are cumulative about the currently applied
    /// level: a gap means no complete second passed, so that interval and any thermal memory
    /// from it are discarded rather than scored.
    public static ReceiverPerfState ReceiverStep(ReceiverPerfState state, ReceiverPerfSample sample, SessionMediaPerf perf)
    {
        if (!perf.Enabled)
            // a disabled knob issues nothing and clears any leftover state.
            return state with { LastAtMs = sample.AtMs, Window = Array.Empty<(double, bool)>(), ThermalSinceMs = null, HeldAtMs = null, Overloaded = false, Reason = null };
        // the warmup and settle assume a contiguous receiver clock.
        var gap = state.LastAtMs is { } last && sample.AtMs - last > SampleGapMs;
        var window = gap ? new List<(double At, bool Overloaded)>() : state.Window.ToList();
        var thermalSince = gap ? null : state.ThermalSinceMs;
        // During warmup or settle the sample is not scored, but LastAtMs still advances so that
        // gap detection stays continuous.
        if (sample.AtMs < state.StartedAtMs + perf.WarmupSeconds * 1000 || sample.AtMs < state.SettleUntilMs)
            return state with { LastAtMs = sample.AtMs, Window = window, ThermalSinceMs = thermalSince };
        // Only samples newer than WindowSeconds are kept. With a 10 s window at 50,000 ms, a
        // sample at exactly 40,000 ms is dropped.
        window = window.Where(item => item.At > sample.AtMs - perf.WindowSeconds * 1000).ToList();
        window.Add((sample.AtMs, ReceiverSecondOverloaded(sample, perf)));
        // The thermal clock starts at the first serious or critical sample and resets on any
        // milder one.
        thermalSince = sample.Thermal is "serious" or "critical" ? thermalSince ?? sample.AtMs : null;
        var bad = window.Count(item => item.Overloaded) >= perf.BadSeconds;
        var thermal = thermalSince is { } since && sample.AtMs - since >= perf.ThermalHoldSeconds * 1000;
        var held = state.Overloaded;
        string? reason = state.Reason;
        var heldAt = state.HeldAtMs;
        // A bad window takes precedence over thermal when both hold. Each bad sample moves heldAt
        // forward, so clearing needs ClearSeconds without a bad or thermal verdict.
        if (bad || thermal) { held = true; reason = bad ? "decode" : "thermal"; heldAt = sample.AtMs; }
        else if (held && heldAt is { } cleared && sample.AtMs - cleared >= perf.ClearSeconds * 1000)
        { held = false; reason = null; heldAt = null; }
        return state with { LastAtMs = sample.AtMs, Window = window, ThermalSinceMs = thermalSince, HeldAtMs = heldAt, Overloaded = held, Reason = reason };
    }

    /// The host's per-interval verdict: an interval below the throughput floor is never
    /// overloaded; busy drops, a CPU limit or slow encoding make it overloaded.
    public static bool HostSampleOverloaded(HostPerfSample sample, SessionMediaPerf perf)
    {
        var (elapsed, submitted) = (sample.ElapsedMs, sample.Submitted);
        // The same fps floor applies here. An interval with no submitted frames is never judged.
        if (!(elapsed > 0) || submitted <= 0 || submitted * FeedbackMinSpacingMs < perf.MinActiveFps * elapsed) return false;
        if (sample.BusyDropped * 100 >= perf.HostBusyPercent * submitted) return true;
        if (sample.LimitedBy == "cpu") return true;
        var encoded = sample.Encoded;
        // Encode time per encoded frame is compared with elapsed time per submitted frame, scaled
        // by the percent. Cross-multiplying avoids division.
        return encoded > 0 && sample.EncodeMs * 100 * submitted >= perf.HostEncodePercent * elapsed * encoded;
    }

    public static HostPerfState HostStep(HostPerfState state, HostPerfSample sample, SessionMediaPerf perf)
    {
        // A disabled switch resets the runs and the verdict.
        if (!perf.Enabled) return HostPerfState.Start;
        if (HostSampleOverloaded(sample, perf))
        {
            var badRun = state.BadRun + 1;
            // Once overloaded, the state stays overloaded through bad samples. It becomes
            // overloaded after HostBadSamples consecutive bad intervals.
            return new HostPerfState(badRun, 0, state.Overloaded || badRun >= perf.HostBadSamples);
        }
        var goodRun = state.GoodRun + 1;
        // The state clears only after HostClearSamples consecutive good intervals. Any bad
        // interval resets the good run to zero.
        return new HostPerfState(0, goodRun, state.Overloaded && goodRun < perf.HostClearSamples);
    }

    /// The response height class a signal's measured height answers to -- 2160 from 2000,
    /// 1440 from 1300, else 1080.
    public static int HeightClass(double height) => height >= 2000 ? 2160 : height >= 1300 ? 1440 : 1080;

    /// The profile one notch below the measured ceiling: throughput is the overload and
    /// dominates, so a signal above 60 FPS steps to 60; a height above 1080 drops a class; else
    /// 30 FPS applies; never below 1080p30.
    public static MediaDeviceCeiling? Below(double height, int fps)
    {
        var heightClass = HeightClass(height);
        // Frame rate is cut before height. At 2160p120 the first step is 2160p60, then 1440p60.
        if (fps > 60) return new MediaDeviceCeiling(heightClass, 60);
        if (heightClass > 1080) return new MediaDeviceCeiling(heightClass == 2160 ? 1440 : 1080, fps);
        // Only 1080p remains here, so frame rate above 30 drops to 30.
        if (fps > 30) return new MediaDeviceCeiling(1080, 30);
        return null;
    }

    public static DeviceCeilingState CeilingStart(SessionMediaPerf perf) => new(
        Array.Empty<(MediaDeviceCeiling Profile, string Cause)>(), perf.RetryMs, null, null, null, null, null, false, false);

    /// The applied device ceiling: the top of the step ladder, else nothing.
    public static MediaDeviceCeiling? CeilingOf(DeviceCeilingState state) =>
        state.Steps.Count == 0 ? null : state.Steps[^1].Profile;

    /// The ladder's evidence evaluation. A downward step is one notch below the level the
    /// cause reports. One notch per qualified sample, two guards: a cause steps at most once
    /// within StepSpacingMs, and a step that would land on the current top is absorbed.
    /// `cause` is `receiver` (its report) or `host` (its live state).
    public static DeviceCeilingState CeilingStep(DeviceCeilingState state, DeviceCeilingEvent e, SessionMediaPerf perf)
    {
        // A disabled switch freezes the ladder as it is rather than clearing it.
        if (!perf.Enabled) return state;
        var at = e.AtMs;
        var steps = state.Steps;
        var retryMs = state.RetryWaitMs;
        var okSinceMs = state.OkSinceMs;
        var restoredAtMs = state.RestoredAtMs;
        var receiverStepAtMs = state.ReceiverStepAtMs;
        var hostStepAtMs = state.HostStepAtMs;
        void TryStep(string cause, double height, int fps)
        {
            // Each cause has its own spacing clock, so a receiver step does not delay a host step
            // or the other way round.
            if ((cause == "receiver" ? receiverStepAtMs : hostStepAtMs) is { } lastAt && at - lastAt < StepSpacingMs) return;
            if (Below(height, fps) is not { } profile) return;
            var lastProfile = steps.Count == 0 ? (MediaDeviceCeiling?)null : steps[^1].Profile;
            // The target is capped by the current top in both dimensions, so the ladder never
            // climbs on a downward step.
            var target = lastProfile is { } top
                ? new MediaDeviceCeiling(Math.Min(top.MaxVideoHeight, profile.MaxVideoHeight), Math.Min(top.MaxFps, profile.MaxFps))
                : profile;
            // Record equality: if taking the minimum with the current top changes neither
            // dimension, the step would repeat the top, so it is absorbed without stamping the
            // cause's spacing clock.
            if (lastProfile == target) return;
            // A new step within probeMs of the last restore means the restore failed, so the wait
            // before the next restore doubles up to retryMaxMs, for example 60,000 to 120,000 ms.
            if (restoredAtMs is { } restored && at - restored <= perf.ProbeMs) retryMs = Math.Min(retryMs * 2, perf.RetryMaxMs);
            restoredAtMs = null;
            steps = [.. steps, (target, cause)];
            if (cause == "receiver") receiverStepAtMs = at; else hostStepAtMs = at;
        }
        var receiverAtMs = state.ReceiverAtMs;
        var receiverOverloaded = state.ReceiverOverloaded;
        var hostOverloaded = state.HostOverloaded;
        if (e.Kind == "receiver" && e.Feedback is { } feedback)
        {
            receiverAtMs = at;
            receiverOverloaded = feedback.Overloaded;
            if (receiverOverloaded && feedback.Height is { } fbHeight && feedback.Fps is { } fbFps) TryStep("receiver", fbHeight, fbFps);
        }
        else if (e.Kind == "host")
        {
            hostOverloaded = e.Overloaded;
            if (e.Overloaded) TryStep("host", e.Height, e.Fps);
        }
        // Feedback older than FeedbackStaleMs blocks a restore, but so does a receiver that has
        // never reported. A null receiverAtMs simply leaves receiverStale false.
        var receiverStale = receiverAtMs is { } atMs && at - atMs > FeedbackStaleMs;
        var clean = !hostOverloaded && !receiverOverloaded && !receiverStale;
        okSinceMs = clean ? okSinceMs ?? at : null;
        // Only one step is removed per restore, and okSinceMs restarts at the restore instant, so
        // the next removal needs another full retry wait.
        if (clean && steps.Count > 0 && okSinceMs is { } okSince && at - okSince >= retryMs)
        {
            steps = steps.Take(steps.Count - 1).ToArray();
            restoredAtMs = at;
            okSinceMs = at;
        }
        return new DeviceCeilingState(steps, retryMs, okSinceMs, restoredAtMs, receiverStepAtMs, hostStepAtMs, receiverAtMs, receiverOverloaded, hostOverloaded);
    }

    /// The performance limits attributed to the host and to this controller.
    public static (bool Host, bool Controller) HostLimits(SessionMediaPerf perf, bool hostOverloaded,
        bool adaptive, DeviceCeilingState? ceiling, MediaCeiling? top)
    {
        if (!perf.Enabled) return (false, false);
        var deviceCeiling = ceiling is null ? null : CeilingOf(ceiling);
        // The device ceiling is compared with the height class of the top, so a top of 1200 counts
        // as 1080 and a 1080 device ceiling is not treated as descended.
        var descended = deviceCeiling is { } c && top is { } t && (c.MaxVideoHeight < HeightClass(t.MaxVideoHeight) || c.MaxFps < t.MaxFps);
        var hasReceiverStep = ceiling is not null && ceiling.Steps.Any(step => step.Cause == "receiver");
        // Only a receiver-caused step under adaptive quality counts against the controller.
        // Host-only steps do not count.
        return (hostOverloaded, adaptive && descended && hasReceiverStep);
    }

    /// Adds the performance limits to the given ones and returns them in vocabulary order.
    public static IReadOnlyList<string> StateLimits(IEnumerable<string> limits, bool hostPerformance, bool controllerPerformance)
    {
        var present = limits.ToHashSet(StringComparer.Ordinal);
        if (hostPerformance) present.Add("host-performance");
        if (controllerPerformance) present.Add("controller-performance");
        // The output follows StateLimitReasons order, and duplicates collapse. Inputs outside that
        // vocabulary are dropped.
        return StateLimitReasons.Where(present.Contains).ToArray();
    }

    /// The one-time lag hint's show condition; the decision is surface-independent.
    public static string? Hint(SessionMediaPerf perf, bool lagHintEnabled, string quality, bool capsFeedback,
        bool capsAdaptive, bool adaptiveEntry, int? appliedHeight, int? appliedMaxFps, bool receiverOverloaded,
        string? receiverReason, IReadOnlyCollection<string> hostLimits, bool shownThisSession, double? mutedUntilMs, double nowMs)
    {
        if (!perf.Enabled || !lagHintEnabled || quality == "adaptive") return null;
        if (!capsFeedback || !capsAdaptive || !adaptiveEntry) return null;
        // The hint needs a level above 1080p or above 30 FPS, since Below offers nothing lower
        // than 1080p30.
        if (appliedHeight is not > 1080 && appliedMaxFps is not > 30) return null;
        if (shownThisSession || mutedUntilMs is { } until && nowMs < until) return null;
        // A receiver overload blames the controller only for a decode reason. A thermal overload
        // falls through to the host check.
        if (receiverOverloaded && receiverReason == "decode") return "controller";
        return hostLimits.Contains("host-performance") ? "host" : null;
    }

    /// The hint's per-IP record across sessions: `used` resets it, any other outcome counts
    /// an ignored session, and reaching the cap mutes the hint.
    public static MediaPerfHintRecord RecordAfter(MediaPerfHintRecord record, string outcome, double nowMs)
    {
        // A used hint clears both the count and any mute.
        if (outcome == "used") return MediaPerfHintRecord.Start;
        var ignored = record.IgnoredSessions + 1;
        // The third consecutive ignored session sets a 30-day mute and resets the count to zero.
        // Below the cap, any earlier mute is kept.
        return ignored < HintIgnoredSessions
            ? new MediaPerfHintRecord(ignored, record.MutedUntilMs)
            : new MediaPerfHintRecord(0, nowMs + HintMuteMs);
    }

    public static string CopyLanguage(string displayLanguage) => MediaLanCeiling.NoticeLanguage(displayLanguage);

    /// The stable reason strings' user-facing words; null for an unknown reason.
    public static string? ReasonText(string reason, string language) =>
        ReasonCopy.TryGetValue(language, out var words) && words.TryGetValue(reason, out var text) ? text : null;

    public static readonly IReadOnlyList<string> FeedbackStates = ["ok", "overloaded"];
    public static readonly IReadOnlyList<string> FeedbackReasons = ["decode", "thermal"];
    public static readonly IReadOnlyList<string> LimitReasons = ["host-performance", "controller-performance"];
    public static readonly IReadOnlyList<string> StateLimitReasons = [.. MediaPolicy.LimitReasons, .. LimitReasons];

    /// Response heights of the ceiling ladder.
    public static readonly IReadOnlyList<int> DeviceCeilingHeights = [1080, 1440, 2160];

    public static readonly IReadOnlyDictionary<string, (string Title, string Consequence, string Action)> HintCopy = new Dictionary<string, (string, string, string)>
    {
        ["zh-Hans"] = ("本机跟不上当前画质", "被控电脑跟不上当前画质", "改用自动"),
        ["zh-Hant-TW"] = ("本機跟不上目前畫質", "被控電腦跟不上目前畫質", "改用自動"),
        ["zh-Hant-HK"] = ("本機跟不上目前畫質", "被控電腦跟不上目前畫質", "改用自動"),
        ["en"] = ("This device can't keep up with this quality", "The remote computer can't keep up with this quality", "Use Auto"),
    };

    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ReasonCopy =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["zh-Hans"] = new Dictionary<string, string> { ["host-performance"] = "被控电脑性能", ["controller-performance"] = "本机性能" },
            ["zh-Hant-TW"] = new Dictionary<string, string> { ["host-performance"] = "被控電腦效能", ["controller-performance"] = "本機效能" },
            ["zh-Hant-HK"] = new Dictionary<string, string> { ["host-performance"] = "被控電腦效能", ["controller-performance"] = "本機效能" },
            ["en"] = new Dictionary<string, string> { ["host-performance"] = "the remote computer's performance", ["controller-performance"] = "this device's performance" },
        };

    /// Session's explicit media.perf configuration, or null when media.perf is absent.
    public static SessionMediaPerf? ParseConfiguration(JsonNode? value, bool present)
    {
        if (!present) return null;
        if (value is not JsonObject input) throw new FormatException("media.perf");
        // Every key is checked before any numeric default is produced. The enabled boolean is
        // independent of numeric presence and absence, and is the returned record's switch.
        var numbers = new Dictionary<string, int>();
        var enabled = SessionMediaPerf.Default.Enabled;
        // Unknown keys and out-of-range values throw rather than being clamped, unlike Read.
        foreach (var (key, node) in input)
        {
            if (key == "enabled")
            {
                if (JsJson.Bool(node) is not { } parsed) throw new FormatException("media.perf.enabled");
                enabled = parsed;
            }
            else if (!Bounds.TryGetValue(key, out var limit) || !SafeInt(node, limit.Minimum, limit.Maximum, out var number))
                throw new FormatException($"media.perf.{key}");
            else numbers[key] = number;
        }
        var perf = Build(enabled, key => numbers.TryGetValue(key, out var number) ? number : Get(SessionMediaPerf.Default, key));
        // An explicit block can still be inconsistent with the defaults that fill it, for example
        // badSeconds above the default window.
        if (!Consistent(perf)) throw new FormatException("media.perf");
        return perf;
    }

    /// Parses a receiver feedback object; null when it is invalid.
    public static MediaReceiverFeedback? ParseReceiver(JsonNode? node)
    {
        var value = node as JsonObject;
        bool Has(string key) => value!.ContainsKey(key);
        // -1 marks a present but invalid member. Absent members yield null, and the final check
        // treats -1 as a rejection of the whole report.
        int? Optional(string key, int max) => !Has(key) ? new int?() : SafeInt(value![key], 0, max, out var number) ? number : -1;

        if (value is null) return null;
        if (JsJson.Str(value["state"]) is not { } state || !FeedbackStates.Contains(state)) return null;
        string? reason = null;
        // A reason that is present must be a known feedback reason. Only after that check is it
        // copied below.
        if (Has("reason")) { if (JsJson.Str(value["reason"]) is not { } raw || !FeedbackReasons.Contains(raw)) return null; }
        if (Has("reason")) reason = JsJson.Str(value["reason"]);
        // Height and fps travel as a pair, so a report with one of them is invalid.
        if (Has("height") != Has("fps")) return null;
        int? height = null, fps = null;
        if (Has("height"))
        {
            // fps must be an allowed profile rate and a plain JSON value before it is cast. Height
            // must be a safe integer from 2 to 16384.
            if (!SafeInt(value["height"], 2, 16384, out var parsedHeight) || !MediaPolicy.IsProfileFps(JsJson.Num(value["fps"])) || value["fps"] is not JsonValue) return null;
            height = parsedHeight; fps = (int)JsJson.Num(value["fps"])!.Value;
        }
        // An overloaded report must say why and at what level, because CeilingStep steps only from
        // a height and an fps.
        if (state == "overloaded" && (!Has("reason") || !Has("height"))) return null;
        // Optional rates and a decode detail may be absent; a present but malformed or
        // out-of-range one invalidates the report.
        int? receivedFps = Optional("receivedFps", 1_000);
        int? shownFps = Optional("shownFps", 1_000);
        int? decodeMs = Optional("decodeMs", 60_000);
        return receivedFps == -1 || shownFps == -1 || decodeMs == -1
            ? null
            : new MediaReceiverFeedback(state, reason, height, fps, receivedFps, shownFps, decodeMs);
    }

    /// { type:ViewCommand, command:media-feedback, receiver } is the whole wire shape.
    public static MediaReceiverFeedback? ParseCommand(JsonNode? node) =>
        node is JsonObject o && o.Count == 3 && JsJson.Str(o["type"]) == "ViewCommand" && JsJson.Str(o["command"]) == FeedbackCommand && o.ContainsKey("receiver")
        ? ParseReceiver(o["receiver"])
        : null;

    /// Re-parse this exact model against the same sender and receiver allow-lists.
    public static JsonObject Command(MediaReceiverFeedback receiver)
    {
        // Round-tripping through ParseReceiver makes the emitted command obey the same allow-lists
        // as incoming ones. A model that would not parse throws instead of being sent.
        var parsed = ParseReceiver(receiver.ToJson()) ?? throw new InvalidOperationException("invalid-media-feedback");
        return new JsonObject { ["type"] = "ViewCommand", ["command"] = FeedbackCommand, ["receiver"] = parsed.ToJson() };
    }

    /// Valid optional numbers round floor(+0.5); invalid optional members disappear. State remains mandatory.
    public static JsonObject Command(string state, string? reason, int? height, int? fps, double? receivedFps, double? shownFps, double? decodeMs)
    {
        // Rounds half up and clamps at zero: 29.5 becomes 30, 29.49 becomes 29 and -3 becomes 0.
        // NaN and infinities are dropped, so the member disappears.
        int? Round(double? value) => value is not { } number || !double.IsFinite(number) ? null : (int)Math.Max(0, Math.Floor(number + 0.5));
        return Command(new MediaReceiverFeedback(state, reason, height, fps, Round(receivedFps), Round(shownFps), Round(decodeMs)));
    }
    /// <summary>
    /// The first feedback is always accepted. After that, at least FeedbackMinSpacingMs must pass.
    /// </summary>
    public static bool Accept(double? lastAcceptedAtMs, double nowMs) => lastAcceptedAtMs is not { } last || nowMs - last >= FeedbackMinSpacingMs;
}

/*
 * Turns loosely typed JSON and device facts into bounded media settings and user-facing text.
 * ReadPolicy builds a SessionMediaPolicy, falling back per field on bad input; that policy then
 * drives the bitrate-cap and custom-bitrate helpers. ParseProfileV2 and ParseMediaState reject
 * malformed input by returning null. The frame-rate resolvers lower a requested rate step by step
 * and record why, and Ordered puts those reasons in a fixed order. The only state is the static
 * tables below, and the rate-picking loops rely on them being sorted ascending.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

public static class MediaPolicy
{
    /// <summary>
    /// Rates above this count as high frame rate: they need the plan's HighFps flag and, on the
    /// host and controller, a display tier and decoder that reach them.
    /// </summary>
    public const int StandardMaxFps = 60;

    /// <summary>
    /// Kept ascending: FloorMediaFps, DisplayFpsTier and ControllerRequestFps keep the last match,
    /// and Fps[0] is their fallback floor.
    /// </summary>
    public static readonly IReadOnlyList<int> Fps = [15, 30, 60, 90, 120, 144];

    /// <summary>
    /// Its order also sets the order of the bitrate modes that ParseMediaState reports from a host.
    /// </summary>
    public static readonly IReadOnlyList<string> BitrateModes = ["saver", "standard", "high", "custom"];

    /// <summary>
    /// Inclusive bounds for raster box sides in profiles, media-state requests and
    /// ControllerScreenBox.
    /// </summary>
    public const int BoxMin = 320;

    public const int BoxMax = 8192;

    public const int Box720pWidth = 1280;
    public const int Box720pHeight = 720;

    /// <summary>
    /// Lowest cap that the saver and standard rows can produce after frame-rate scaling.
    /// </summary>
    public const int BitrateCapMinKbps = 500;

    /// <summary>
    /// Upper bound on a profile's maxBitrateKbps; ResolveMediaBitrateCap later clamps that value
    /// into the policy's own custom range.
    /// </summary>
    public const int CustomKbpsMax = 1000000;

    /// <summary>
    /// A tier's index here is the column it reads in each four-entry cap row, and MediaTierKey
    /// returns one of these keys.
    /// </summary>
    public static readonly IReadOnlyList<string> TierKeys = ["720p", "1080p", "2k", "4k"];

    public const string MediaStateCommand = "media-state";
    public const string MediaStateReplyKey = "state";
    public const int MediaStateRevisionMax = int.MaxValue;
    public const double MediaStateMinIntervalMs = 500;
    public const double MediaStateProbeTimeoutMs = 3_000;
    public const double MediaProfileRejectRetryMs = 1_000;
    public const double MediaStatePollPanelMs = 1_000;
    public const double MediaStatePollBackgroundMs = 5_000;

    /// <summary>
    /// Fixed output order for controller-side limit reasons; Ordered drops anything not listed.
    /// </summary>
    public static readonly IReadOnlyList<string> LimitReasons =
        ["plan", "relay", "host-display", "host-encoder", "codec", "congestion", "controller-display", "controller-decoder", "thermal", "power-saver"];

    /// <summary>
    /// Output order for host-side reasons, which is also the order in which ResolveMediaFps can add
    /// them.
    /// </summary>
    public static readonly IReadOnlyList<string> HostLimitReasons =
        ["plan", "relay", "host-display", "host-encoder", "codec", "congestion"];

    /// <summary>
    /// 720p is not a quality of its own here; PictureChoiceQuality expresses it as 1080p plus a
    /// 720p box.
    /// </summary>
    public static readonly IReadOnlyList<string> V2Qualities = ["adaptive", "1080p", "2k", "4k"];

    /// <summary>
    /// Inclusive ranges for ClampInt, in kbps, percent or milliseconds depending on the field.
    /// </summary>
    public static readonly (int Floor, int NCeiling) CapsBounds = (500, 200000);
    public static readonly (int Floor, int NCeiling) ScaleBounds = (25, 400);
    public static readonly (int Floor, int NCeiling) CustomBounds = (500, 200000);
    public static readonly (int Floor, int NCeiling) MemoryStartBounds = (10_000, 3_600_000);
    public static readonly (int Floor, int NCeiling) MemoryMaxBounds = (60_000, 7_200_000);
    public static readonly (int Floor, int NCeiling) MemoryMarginBounds = (100, 300);

    /// <summary>
    /// Whole Mbps steps; CustomBitrateChoicesKbps converts them to kbps and filters them by the
    /// policy's custom range.
    /// </summary>
    public static readonly IReadOnlyList<int> CustomBitrateChoicesMbps = [2, 4, 6, 8, 12, 16, 20, 30, 50];

    public static readonly IReadOnlyList<string> PictureChoices = ["adaptive", "720p", "1080p", "2k", "4k", "custom"];
    public static readonly IReadOnlyList<string> CustomResolutions = ["720p", "1080p", "2k", "4k"];

    /// <summary>
    /// The value must be an exact integer in Fps: 60.5 casts to 60, but 60 != 60.5, so it is
    /// rejected; null is rejected too.
    /// </summary>
    public static bool IsProfileFps(double? value) =>
        value is { } v && Fps.Contains((int)v) && (int)v == v;

    /// <summary>
    /// Returns the largest listed rate not above value, or 15 when value is below every rate: 100
    /// gives 90 and 10 gives 15.
    /// </summary>
    public static int FloorMediaFps(double value)
    {
        var floor = Fps[0];
        foreach (var fps in Fps)
        {
            if (fps <= value)
            {
                floor = fps;
            }
        }
        return floor;
    }

    /// <summary>
    /// Allows 1 Hz of slack, so a 59 Hz display counts as 60 and 143.9 Hz as 144; 75 Hz stays at
    /// 60.
    /// </summary>
    public static int DisplayFpsTier(double hz)
    {
        if (!double.IsFinite(hz))
        {
            return Fps[0];
        }
        var tier = Fps[0];
        foreach (var fps in Fps)
        {
            if (hz >= fps - 1)
            {
                tier = fps;
            }
        }
        return tier;
    }

    /// <summary>
    /// Rounds halves upward: 2.5 gives 3 and -2.5 gives -2, whereas Math.Round's default to-even
    /// rounding gives 2 for 2.5.
    /// </summary>
    private static int JsRound(double value) => (int)Math.Floor(value + 0.5);

    /// <summary>
    /// Clamps first, then rounds, so the result always lies in the range: 10 with ScaleBounds gives
    /// 25, and 250.4 gives 250.
    /// </summary>
    private static int ClampInt(double value, (int Floor, int NCeiling) b) =>
        JsRound(Math.Min(b.NCeiling, Math.Max(b.Floor, value)));

    /// <summary>
    /// Reduces a node to a finite number; non-finite results become null, so callers fall back
    /// instead of clamping infinity.
    /// </summary>
    private static double? Finite(JsonNode? node)
    {
        var n = JsJson.Num(node);
        return n is { } v && double.IsFinite(v) ? v : null;
    }

    /// <summary>
    /// A row needs exactly four finite numbers, one per tier, or the whole fallback row is used. It
    /// is then forced non-decreasing: [3000, 2000, 8000, 7000] becomes [3000, 3000, 8000, 8000].
    /// </summary>
    private static IReadOnlyList<int> CapRow(JsonNode? node, IReadOnlyList<int> fallback)
    {
        if (node is not JsonArray arr || arr.Count != 4 || arr.Any(item => Finite(item) is null))
        {
            return fallback;
        }
        var raw = arr.Select(item => ClampInt(Finite(item)!.Value, CapsBounds)).ToArray();
        for (var i = 1; i < 4; i++)
        {
            raw[i] = Math.Max(raw[i], raw[i - 1]);
        }
        return raw;
    }

    /// <summary>
    /// Every field falls back to SessionMediaPolicy.Default on its own, so a partial or partly
    /// invalid object still yields a complete policy.
    /// </summary>
    public static SessionMediaPolicy ReadPolicy(JsonNode? value)
    {
        if (value is not JsonObject obj)
        {
            return SessionMediaPolicy.Default;
        }
        var caps = obj["capsKbps"] as JsonObject;
        var scale = obj["fpsScalePercent"] as JsonObject;
        var fpsScale = new Dictionary<int, int>();
        // Keys are the rates written in invariant culture ("15", "30" …); a missing or non-finite
        // entry keeps that rate's default percentage.
        foreach (var fps in Fps)
        {
            fpsScale[fps] = Finite(scale?[fps.ToString(CultureInfo.InvariantCulture)]) is { } raw
                ? ClampInt(raw, ScaleBounds)
                : SessionMediaPolicy.Default.FpsScalePercent[fps];
        }
        // The custom range is taken only as a whole: both ends are clamped, and an inverted pair
        // such as [8000, 2000] is discarded in favour of both defaults.
        var (minKbps, maxKbps) = (SessionMediaPolicy.Default.CustomMinKbps, SessionMediaPolicy.Default.CustomMaxKbps);
        if (obj["customKbps"] is JsonArray pair && pair.Count == 2 &&
            Finite(pair[0]) is { } lo && Finite(pair[1]) is { } hi)
        {
            var low = ClampInt(lo, CustomBounds);
            var high = ClampInt(hi, CustomBounds);
            if (low <= high)
            {
                (minKbps, maxKbps) = (low, high);
            }
        }
        // Only 15, 30 or 60 are accepted; 90 or 60.5 fall back to the default.
        var relayMaxFps = JsJson.Num(obj["relayMaxFps"]) is 15 or 30 or 60
            ? (int)JsJson.Num(obj["relayMaxFps"])!.Value
            : SessionMediaPolicy.Default.RelayMaxFps;
        var memoryInput = obj["adaptiveMemory"] as JsonObject;
        var memoryFallback = SessionAdaptiveMemory.Default;
        // Start and max are clamped separately, then reset together if they cross, so the pair
        // stays ordered; the margin is clamped on its own.
        var startMs = ClampedMemory("startMs", MemoryStartBounds, memoryFallback.StartMs);
        var maxMs = ClampedMemory("maxMs", MemoryMaxBounds, memoryFallback.MaxMs);
        if (startMs > maxMs)
        {
            (startMs, maxMs) = (memoryFallback.StartMs, memoryFallback.MaxMs);
        }
        var memory = new SessionAdaptiveMemory(
            startMs,
            maxMs,
            ClampedMemory("marginPercent", MemoryMarginBounds, memoryFallback.MarginPercent));
        return new SessionMediaPolicy(
            ReadBoolOrFallback(obj["highFps"], SessionMediaPolicy.Default.HighFps),
            relayMaxFps,
            ReadBoolOrFallback(obj["adaptiveEntry"], SessionMediaPolicy.Default.AdaptiveEntry),
            ReadBoolOrFallback(obj["ultrawide2k"], SessionMediaPolicy.Default.Ultrawide2k),
            CapRow(caps?["saver"], SessionMediaPolicy.Default.SaverCapsKbps),
            CapRow(caps?["standard"], SessionMediaPolicy.Default.StandardCapsKbps),
            fpsScale,
            minKbps,
            maxKbps)
        {
            AdaptiveMemory = memory
        };

        static bool ReadBoolOrFallback(JsonNode? node, bool fallback) =>
            JsJson.Bool(node).GetValueOrDefault(fallback);

        // Captures memoryInput, so a missing adaptiveMemory object makes every memory field use
        // its fallback.
        double ClampedMemory(string key, (int Floor, int NCeiling) bounds, double fallback) =>
            Finite(memoryInput?[key]) is { } raw ? ClampInt(raw, bounds) : fallback;
    }

    /// <summary>
    /// Only detects the shape by the bitrateMode key; ParseProfileV2 does the actual validation.
    /// </summary>
    public static bool IsProfileV2Shape(JsonNode? value) =>
        value is JsonObject obj && obj.ContainsKey("bitrateMode");

    /// <summary>
    /// Requires a number that passes JsJson.IsSafeInteger and lies in the inclusive range; a
    /// missing node fails.
    /// </summary>
    private static bool SafeInt(JsonNode? node, double min, double max)
    {
        var v = JsJson.Num(node);
        return v is { } n && JsJson.IsSafeInteger(n) && n >= min && n <= max;
    }

    /// <summary>
    /// Strict parse: an unknown key or any bad value returns null rather than a partly filled
    /// profile.
    /// </summary>
    public static MediaProfileV2? ParseProfileV2(JsonNode? value)
    {
        if (value is not JsonObject obj)
        {
            return null;
        }
        string[] allowed = ["quality", "maxFps", "bitrateMode", "maxBitrateKbps", "maxWidth", "maxHeight"];
        if (obj.Any(pair => !allowed.Contains(pair.Key)))
        {
            return null;
        }
        if (JsJson.Str(obj["quality"]) is not { } quality || !V2Qualities.Contains(quality))
        {
            return null;
        }
        if (!IsProfileFps(JsJson.Num(obj["maxFps"])) || JsJson.Str(obj["bitrateMode"]) is not { } mode || !BitrateModes.Contains(mode))
        {
            return null;
        }
        var custom = mode == "custom";
        // Custom mode must carry maxBitrateKbps and other modes must not: "standard" with a
        // bitrate key is rejected.
        if (custom != obj.ContainsKey("maxBitrateKbps"))
        {
            return null;
        }
        if (custom && !SafeInt(obj["maxBitrateKbps"], 500, CustomKbpsMax))
        {
            return null;
        }
        // Width and height go together: either key present requires both to be valid, so a lone
        // maxWidth rejects the profile.
        var hasWidth = obj.ContainsKey("maxWidth") || obj.ContainsKey("maxHeight");
        if (hasWidth && (!SafeInt(obj["maxWidth"], BoxMin, BoxMax) || !SafeInt(obj["maxHeight"], BoxMin, BoxMax)))
        {
            return null;
        }
        return new MediaProfileV2(
            quality,
            (int)JsJson.Num(obj["maxFps"])!.Value,
            mode,
            custom ? (int)JsJson.Num(obj["maxBitrateKbps"])!.Value : null,
            hasWidth ? (int)JsJson.Num(obj["maxWidth"])!.Value : null,
            hasWidth ? (int)JsJson.Num(obj["maxHeight"])!.Value : null);
    }

    /// <summary>
    /// De-duplicates reasons and sorts them by position in order, dropping unknown ones: ["relay",
    /// "plan", "x"] with LimitReasons gives ["plan", "relay"].
    /// </summary>
    private static IReadOnlyList<string> Ordered(IEnumerable<string> reasons, IReadOnlyList<string> order)
    {
        var set = reasons.ToHashSet(StringComparer.Ordinal);
        return order.Where(set.Contains).ToArray();
    }

    /// <summary>
    /// Each step can only lower fps, and AddLimit keeps the first occurrence of a reason. Requested
    /// 144 with plan 100 gives 90 ("plan"); without highFps it then drops to 60 and "plan" is not
    /// repeated. The display check applies only above 60, using a tier of at least 60: a 119 Hz
    /// host gives 120 with "host-display", and an unknown Hz gives 60.
    /// </summary>
    public static MediaFpsResolution ResolveMediaFps(
        int requested, int? planMaxFps, bool relay, int? displayHz,
        bool highFps, int relayMaxFps)
    {
        var limits = new List<string>();
        void AddLimit(string reason)
        {
            if (!limits.Contains(reason))
            {
                limits.Add(reason);
            }
        }
        var fps = requested;
        if (planMaxFps is { } plan && fps > plan)
        {
            fps = FloorMediaFps(plan); AddLimit("plan");
        }
        if (fps > StandardMaxFps && !highFps)
        {
            fps = StandardMaxFps; AddLimit("plan");
        }
        if (relay && fps > relayMaxFps)
        {
            fps = relayMaxFps; AddLimit("relay");
        }
        if (fps > StandardMaxFps)
        {
            var reported = displayHz is { } hz
                ? Math.Max(StandardMaxFps, DisplayFpsTier(hz))
                : StandardMaxFps;
            if (fps > reported)
            {
                fps = reported; AddLimit("host-display");
            }
        }
        return new MediaFpsResolution(fps, limits);
    }

    /// <summary>
    /// Takes HighFps and RelayMaxFps from the policy.
    /// </summary>
    public static MediaFpsResolution ResolveMediaFps(
        int requested, int? planMaxFps, bool relay, int? displayHz, SessionMediaPolicy policy) =>
            ResolveMediaFps(requested, planMaxFps, relay, displayHz, policy.HighFps, policy.RelayMaxFps);

    /// <summary>
    /// Quality alone sets the rank, with 1080p as 1, 4k as 3 and anything else as 2. A box can only
    /// lower it, by its shorter side: 4k with a 1920×1080 box becomes "1080p", and a 1280×720 box
    /// gives "720p", which no quality alone produces.
    /// </summary>
    public static string MediaTierKey(string quality, int? maxWidth = null, int? maxHeight = null)
    {
        var rank = quality == "1080p" ? 1 : quality == "4k" ? 3 : 2;
        if (maxWidth is { } mw && maxHeight is { } mh)
        {
            var minSide = Math.Min(mw, mh);
            rank = Math.Min(rank, minSide <= 720 ? 0 : minSide <= 1080 ? 1 : minSide <= 1440 ? 2 : 3);
        }
        return TierKeys[rank];
    }

    /// <summary>
    /// Saver and standard read the tier's column (an unknown tier reads column 0), scale it by the
    /// rate's percentage (100 if absent), and floor the result at 500: 8000 at 150 % gives 12000.
    /// Custom clamps into the policy range; other modes leave no base. The flag is true only when
    /// the relay cap is strictly lower: base 12000 with relay 8000 gives (8000, true), and with
    /// relay 15000 gives (12000, false).
    /// </summary>
    public static MediaBitrateCap ResolveMediaBitrateCap(
        string mode, int? customKbps, string tier, int fps, bool relay,
        int? planRelayMaxBitrateKbps, SessionMediaPolicy policy)
    {
        int? base_ = null;
        if (mode is "saver" or "standard")
        {
            var row = policy.CapsKbps(mode);
            var raw = row[Math.Max(0, TierKeys.IndexOf(tier))];
            var scale = policy.FpsScalePercent.TryGetValue(fps, out var pct) ? pct : 100;
            base_ = Math.Max(BitrateCapMinKbps, JsRound(raw * scale / 100.0));
        }
        else if (mode == "custom" && customKbps is { } c)
        {
            base_ = Math.Min(policy.CustomMaxKbps, Math.Max(policy.CustomMinKbps, c));
        }
        int? relayCap = relay && planRelayMaxBitrateKbps is { } r ? r : null;
        if (base_ is null && relayCap is null)
        {
            return new MediaBitrateCap(0, false);
        }
        if (base_ is null)
        {
            return new MediaBitrateCap(relayCap!.Value, true);
        }
        if (relayCap is null)
        {
            return new MediaBitrateCap(base_.Value, false);
        }
        var cap = Math.Min(base_.Value, relayCap.Value);
        return new MediaBitrateCap(cap, relayCap.Value < base_.Value);
    }

    /// <summary>
    /// Ordinal equality; returns -1 when absent, which the caller raises to 0.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<string> list, string value)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == value)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// "2kw" is returned only for 2k with ultrawide2k when the plan has no height limit or allows
    /// at least 1440 lines; otherwise the quality passes through unchanged.
    /// </summary>
    public static string KernelQualityForV2(string quality, int? planMaxVideoHeight, bool ultrawide2k)
    {
        const int k2560x1440Height = 1440;
        return quality == "2k" && ultrawide2k && (planMaxVideoHeight is null || planMaxVideoHeight >= k2560x1440Height)
            ? "2kw"
            : quality;
    }

    /// <summary>
    /// The display tier counts as at least 60, and without a hardware encoder the top is 60: 144 Hz
    /// with hardware gives all six rates, and 75 Hz gives [15, 30, 60].
    /// </summary>
    public static IReadOnlyList<int> HostFpsCaps(int? displayHz, bool hardwareEncoder)
    {
        var supportedDisplayCap = displayHz is { } hz
            ? Math.Max(StandardMaxFps, DisplayFpsTier(hz))
            : StandardMaxFps;
        var top = hardwareEncoder ? supportedDisplayCap : StandardMaxFps;
        return Fps.Where(fps => fps <= top).ToArray();
    }

    /// <summary>
    /// A frame-rate shortfall is blamed on "host-encoder" only when hardwareEncoder is explicitly
    /// false; true or unknown gives "codec". The output follows HostLimitReasons.
    /// </summary>
    public static IReadOnlyList<string> HostMediaLimits(
        IEnumerable<string> resolved, bool relayBound, int? askedFps, int? appliedFps,
        bool? hardwareEncoder, bool cadenceLimited)
    {
        var set = resolved.ToHashSet(StringComparer.Ordinal);
        if (relayBound)
        {
            set.Add("relay");
        }
        if (askedFps is { } asked && appliedFps is { } applied && applied < asked)
        {
            set.Add(hardwareEncoder == false ? "host-encoder" : "codec");
        }
        if (cadenceLimited)
        {
            set.Add("congestion");
        }
        return Ordered(set, HostLimitReasons);
    }

    /// <summary>
    /// The key must exist. An explicit JSON null is accepted, since TryGetPropertyValue then yields
    /// a null node; otherwise the value must be a safe integer in range.
    /// </summary>
    private static bool NullableInt(JsonObject value, string key, double min, double max) =>
        value.TryGetPropertyValue(key, out var node) && (node is null || SafeInt(node, min, max));

    /// <summary>
    /// Truncates by cast; callers use it only on fields that were already range-checked or
    /// validated as nullable.
    /// </summary>
    private static int? IntOrNull(JsonNode? node) => JsJson.Num(node) is { } n ? (int)n : null;

    /// <summary>
    /// Returns null unless revision, applied, caps, limits and the requested key are all valid;
    /// requested may be JSON null.
    /// </summary>
    public static MediaState? ParseMediaState(JsonNode? node)
    {
        if (node is not JsonObject obj ||
            !SafeInt(obj["revision"], 0, int.MaxValue))
        {
            return null;
        }
        if (obj["applied"] is not JsonObject apply || obj["caps"] is not JsonObject caps || obj["limits"] is not JsonArray limitsIn)
        {
            return null;
        }
        if (!obj.ContainsKey("requested"))
        {
            return null;
        }
        MediaStateRequested? requested = null;
        if (obj["requested"] is { } reqNode)
        {
            // A non-null request needs a 1–16 character quality and a profile rate. Its other
            // fields are optional: invalid ones become null instead of rejecting the state.
            if (reqNode is not JsonObject reqObj ||
                JsJson.Str(reqObj["quality"]) is not { } quality ||
                quality.Length is < 1 or > 16 ||
                !IsProfileFps(JsJson.Num(reqObj["maxFps"])))
            {
                return null;
            }
            // Both sides must be valid or both are dropped.
            var hasRequestWidth = SafeInt(reqObj["maxWidth"], BoxMin, BoxMax) &&
                SafeInt(reqObj["maxHeight"], BoxMin, BoxMax);
            requested = new MediaStateRequested(
                quality,
                (int)JsJson.Num(reqObj["maxFps"])!.Value,
                JsJson.Str(reqObj["bitrateMode"]) is { } requestMode && BitrateModes.Contains(requestMode)
                    ? requestMode
                    : null,
                SafeInt(reqObj["maxBitrateKbps"], 500, CustomKbpsMax)
                    ? (int)JsJson.Num(reqObj["maxBitrateKbps"])!.Value
                    : null,
                hasRequestWidth ? (int)JsJson.Num(reqObj["maxWidth"])!.Value : null,
                hasRequestWidth ? (int)JsJson.Num(reqObj["maxHeight"])!.Value : null);
        }
        // Every applied key must be present, though any may be null; a codec, if given, must be
        // "h264" or "h265".
        if (!NullableInt(apply, "width", 2, 16384) || !NullableInt(apply, "height", 2, 16384) ||
            !NullableInt(apply, "maxFps", 1, 240) || !NullableInt(apply, "encoderFps", 0, 240) ||
            !NullableInt(apply, "bitrateCapKbps", 1, 1_000_000) || !apply.TryGetPropertyValue("codec", out var codec) ||
            (codec is not null && JsJson.Str(codec) is not ("h264" or "h265")))
        {
            return null;
        }
        if (!NullableInt(caps, "displayHz", 1, 1000) ||
            caps["fps"] is not JsonArray fpsList ||
            caps["bitrateModes"] is not JsonArray modes ||
            JsJson.Bool(caps["rasterBox"]) is not { } supportsRasterBox ||
            JsJson.Bool(caps["adaptive"]) is not { } supportsAdaptive)
        {
            return null;
        }
        // Keeps only known rates, in Fps order: [60, 30, 15, 144, 75] gives [15, 30, 60, 144], and
        // the baseline rates must all be present.
        var hostFps = Fps.Where(rate => fpsList.Any(entry => JsJson.Num(entry) == rate)).ToArray();
        if (!hostFps.Contains(15) || !hostFps.Contains(30) || !hostFps.Contains(StandardMaxFps))
        {
            return null;
        }
        // Non-string entries are dropped before Ordered sorts the rest by
        // MediaPerf.StateLimitReasons.
        IEnumerable<string> hostLimits = limitsIn.Select(JsJson.Str).OfType<string>();
        var revision = (int)JsJson.Num(obj["revision"])!.Value;
        var mediaRequest = requested;
        var applied = new MediaStateApplied(
            IntOrNull(apply["width"]), IntOrNull(apply["height"]), IntOrNull(apply["maxFps"]),
            IntOrNull(apply["encoderFps"]), IntOrNull(apply["bitrateCapKbps"]), JsJson.Str(codec));
        return new MediaState(
            revision,
            mediaRequest,
            applied,
            Ordered(hostLimits, MediaPerf.StateLimitReasons),
            new MediaStateCaps(
                IntOrNull(caps["displayHz"]),
                hostFps,
                BitrateModes.Where(mode => modes.Any(entry => JsJson.Str(entry) == mode)).ToArray(),
                supportsRasterBox,
                supportsAdaptive,
                JsJson.Bool(caps["pasteAuto"]) is true,
                JsJson.Bool(caps["feedback"]) is true,
                false,
                JsJson.Bool(caps["displays"]) is true),
            MediaLanCeiling.ParseStateCeiling(obj["ceiling"]));
    }

    /// <summary>
    /// Returns the first blocking reason in a fixed order, or null; rates of 60 or less are never
    /// blocked. An unknown controller display or decoder limit counts as 60.
    /// </summary>
    private static string? ControllerFpsBlock(
        int fps, IReadOnlyCollection<int>? hostFps, double? displayHz, int? decoderMaxFps,
        int? relayMaxFps, bool highFps)
    {
        if (fps <= StandardMaxFps)
        {
            return null;
        }
        if (hostFps is null)
        {
            return "legacy-host";
        }
        if (!highFps)
        {
            return "plan";
        }
        if (!hostFps.Contains(fps))
        {
            return "host-display";
        }
        if (fps > (displayHz is { } hz ? DisplayFpsTier(hz) : StandardMaxFps))
        {
            return "controller-display";
        }
        if (fps > (decoderMaxFps ?? StandardMaxFps))
        {
            return "controller-decoder";
        }
        if (relayMaxFps is { } relay && fps > relay)
        {
            return "relay";
        }
        return null;
    }

    /// <summary>
    /// A blocked rate is "unavailable"; otherwise it is "plan" when above the plan maximum, so with
    /// plan 30 the rate 60 is "plan", not "available".
    /// </summary>
    public static IReadOnlyList<ControllerFpsOption> ControllerFpsOptions(
        IReadOnlyCollection<int>? hostFps, int? planMaxFps, double? displayHz, int? decoderMaxFps,
        int? relayMaxFps = null, bool highFps = true)
    {
        var options = new List<ControllerFpsOption>();
        foreach (var fps in Fps)
        {
            var state = ControllerFpsBlock(fps, hostFps, displayHz, decoderMaxFps, relayMaxFps, highFps) is not null
                ? "unavailable"
                : planMaxFps is { } plan && fps > plan ? "plan" : "available";
            options.Add(new ControllerFpsOption(fps, state));
        }
        return options;
    }

    /// <summary>
    /// Picks the highest available option not above the floored saved rate, or 15 if there is none.
    /// A shortfall is explained by that target option's state, and "legacy-host" is not reported.
    /// </summary>
    public static ControllerFpsRequest ControllerRequestFps(
        double saved, IReadOnlyList<ControllerFpsOption> options, IReadOnlyCollection<int>? hostFps,
        double? displayHz, int? decoderMaxFps, string? thermal, bool powerSaver,
        int? relayMaxFps = null, bool highFps = true)
    {
        var limits = new List<string>();
        var wanted = FloorMediaFps(saved);
        var fps = Fps[0];
        foreach (var option in options)
        {
            if (option.State == "available" && option.Fps <= wanted)
            {
                fps = option.Fps;
            }
        }
        if (fps < wanted)
        {
            var target = options.FirstOrDefault(option => option.Fps == wanted);
            if (target?.State == "plan")
            {
                limits.Add("plan");
            }
            else if (target?.State == "unavailable")
            {
                var block = ControllerFpsBlock(wanted, hostFps, displayHz, decoderMaxFps, relayMaxFps, highFps);
                if (block is not null && block != "legacy-host")
                {
                    limits.Add(block);
                }
            }
        }
        // Thermal and power-saver caps apply only above 60. Once thermal has set 60, the
        // power-saver check no longer matches: saved 144 with 120 available and serious thermal
        // gives 60 with ["thermal"].
        if (fps > StandardMaxFps && thermal is "serious" or "critical")
        {
            fps = StandardMaxFps;
            limits.Add("thermal");
        }
        if (fps > StandardMaxFps && powerSaver)
        {
            fps = StandardMaxFps;
            limits.Add("power-saver");
        }
        return new ControllerFpsRequest(fps, Ordered(limits, LimitReasons));
    }

    /// <summary>
    /// Returns (long side, short side) whatever the orientation, each rounded and clamped:
    /// 1080×2400 gives (2400, 1080), and 10000×200 gives (8192, 320).
    /// </summary>
    public static (int, int)? ControllerScreenBox(double? widthPx, double? heightPx)
    {
        static int Clamp(double value) => Math.Min(BoxMax, Math.Max(BoxMin, JsRound(value)));

        if (widthPx is not { } width || heightPx is not { } height ||
            !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            return null;
        }
        return (Clamp(Math.Max(width, height)), Clamp(Math.Min(width, height)));
    }

    /// <summary>
    /// A policy range of 4000–20000 kbps yields [4000, 6000, 8000, 12000, 16000, 20000].
    /// </summary>
    public static IReadOnlyList<int> CustomBitrateChoicesKbps(SessionMediaPolicy policy) =>
        CustomBitrateChoicesMbps
            .Select(value => value * 1000)
            .Where(value => value >= policy.CustomMinKbps && value <= policy.CustomMaxKbps)
            .ToArray();

    /// <summary>
    /// Anchors on the standard cap for the "2k" column and picks the first choice at or above it,
    /// else the largest choice. For example, an anchor of 10000 gives 12000; an empty list returns
    /// the policy minimum.
    /// </summary>
    public static int DefaultCustomBitrateKbps(SessionMediaPolicy policy)
    {
        var choices = CustomBitrateChoicesKbps(policy);
        if (choices.Count == 0)
        {
            return policy.CustomMinKbps;
        }
        var anchor = policy.StandardCapsKbps[2];
        return choices.FirstOrDefault(value => value >= anchor, choices[choices.Count - 1]);
    }

    /// <summary>
    /// Adaptive takes precedence over custom, and 720p is stored as 1080p plus the box flag; an
    /// unrecognized quality shows as "1080p".
    /// </summary>
    public static string PictureChoiceFromStored(string quality, bool box720p, string bitrateMode) =>
        quality == "adaptive" ? "adaptive"
            : bitrateMode == "custom" ? "custom"
                : quality == "1080p" ? (box720p ? "720p" : "1080p")
                    : quality is "2k" or "4k" ? quality : "1080p";

    public static string PictureCustomResolutionFromStored(string quality, bool box720p) =>
        quality == "1080p" ? (box720p ? "720p" : "1080p")
            : quality is "2k" or "4k" ? quality : "1080p";

    /// <summary>
    /// Every non-custom choice maps to "standard", so saver and high never come from a picture
    /// choice.
    /// </summary>
    public static string PictureChoiceBitrateMode(string choice) => choice == "custom" ? "custom" : "standard";

    /// <summary>
    /// The reverse of PictureChoiceFromStored: "720p" becomes ("1080p", true), and custom uses
    /// customResolution.
    /// </summary>
    public static (string Quality, bool Box720p) PictureChoiceQuality(string choice, string customResolution)
    {
        var target = choice == "custom" ? customResolution : choice;
        if (target == "adaptive")
        {
            return ("adaptive", false);
        }
        return target == "720p" ? ("1080p", true) : (target, false);
    }

    public static int PictureChoiceCapKbps(string quality, int? maxWidth, int? maxHeight, string mode, int? customKbps, int fps, bool relay, int? planRelayMaxBitrateKbps, SessionMediaPolicy policy) =>
        ResolveMediaBitrateCap(mode, customKbps, MediaTierKey(quality, maxWidth, maxHeight), fps, relay, planRelayMaxBitrateKbps, policy).CapKbps;

    /// <summary>
    /// kbps × 60 is kilobits per minute, and dividing by 8000 gives megabytes; the + 4000 rounds
    /// halves up: 5000 kbps is 37.5 MB and becomes 38, and negative input counts as 0.
    /// </summary>
    public static int TrafficMbPerMinute(double capKbps) =>
        (int)Math.Floor((Math.Max(0, JsRound(capKbps)) * 60 + 4000) / 8000.0);

    /// <summary>
    /// Rounds to tenths of a Mbps and drops a trailing ".0": 12340 gives "12.3" and 8000 gives "8".
    /// </summary>
    public static string MediaMbpsText(double kbps)
    {
        var tenths = (long)Math.Floor(kbps / 100.0 + 0.5);
        if (tenths % 10 != 0)
        {
            return $"{(long)Math.Floor(tenths / 10.0)}.{tenths % 10}";
        }
        return (tenths / 10).ToString(CultureInfo.InvariantCulture);
    }

    public static string PictureCapText(int kbps, MediaPolicyCopy copy) =>
        copy.PictureCap.Replace("{0}", MediaMbpsText(kbps));

    /// <summary>
    /// Shared MediaPerf text wins. The two display reasons fill in the Hz value or use an "unknown"
    /// variant, and every other reason is looked up directly.
    /// </summary>
    public static string MediaLimitReasonText(
        string reason, int? hostDisplayHz, int? controllerDisplayHz, bool english = false)
    {
        var copy = english ? MediaPolicyCopy.En : MediaPolicyCopy.ZhHans;
        var shared = MediaPerf.ReasonText(reason, english ? "en" : "zh-Hans");
        if (shared is not null)
        {
            return shared;
        }
        if (reason == "host-display")
        {
            return hostDisplayHz is { } host
                ? copy.Reasons[reason].Replace("{0}", host.ToString(CultureInfo.InvariantCulture))
                : copy.ReasonHostDisplayUnknown;
        }
        if (reason == "controller-display")
        {
            return controllerDisplayHz is { } controller
                ? copy.Reasons[reason].Replace("{0}", controller.ToString(CultureInfo.InvariantCulture))
                : copy.ReasonControllerDisplayUnknown;
        }
        return copy.Reasons[reason];
    }

    /// <summary>
    /// No reduction gives the "same" template; otherwise the selected → applied summary is
    /// returned, followed by the reason labels joined by the copy's separator when there are any.
    /// </summary>
    public static string AppliedFpsText(
        int selected, int applied, IReadOnlyList<string> reasons,
        int? hostDisplayHz, int? controllerDisplayHz, bool english = false)
    {
        var copy = english ? MediaPolicyCopy.En : MediaPolicyCopy.ZhHans;
        var invariant = CultureInfo.InvariantCulture;
        if (applied >= selected)
        {
            return copy.AppliedFpsSame.Replace("{0}", applied.ToString(invariant));
        }
        var summary = copy.AppliedFps
            .Replace("{0}", selected.ToString(invariant))
            .Replace("{1}", applied.ToString(invariant));
        var labels = reasons
            .Select(reason =>
                MediaLimitReasonText(reason, hostDisplayHz, controllerDisplayHz, english))
            .ToArray();
        if (labels.Length == 0)
        {
            return summary;
        }
        return copy.WithReasons
            .Replace("{0}", summary)
            .Replace("{1}", string.Join(copy.ReasonSeparator, labels));
    }
}

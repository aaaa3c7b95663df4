using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Session;

/// <summary>
/// The receiver (decoder) ceiling: its HEVC level — read at the codec setup, exactly as the host
/// caps its own encode levels — or the Level 5.1 floor when the decoder reports none.
/// </summary>
public readonly record struct ControllerReceiver(bool Level52, int? HevcLevel)
{
    public static readonly ControllerReceiver Level51 = new(false, null);

    /// <summary>
    /// Maximum luma samples per second for each HEVC level number; the level is the encoded level
    /// value, so 150 is level 5.0.
    /// </summary>
    static double? HevcLumaRate(int level) => level switch
    {
        30 => 552_960,
        60 => 3_686_400,
        63 => 7_372_800,
        90 => 16_588_800,
        93 => 33_177_600,
        120 => 66_846_720,
        123 => 133_693_440,
        150 => 267_386_880,
        153 => 534_773_760,
        156 => 1_069_547_520,
        180 => 1_069_547_520,
        183 => 2_139_095_040,
        186 => 4_278_190_080,
        _ => null,
    };

    /// Max FPS at a pixel area — same `MaxFPSAtHevcLevel(width, height)` splitRateFps uses.
    public double MaxRate(int width, int height)
    {
        if (HevcLevel is { } level)
        {
            // A level missing from the table gives 0, so an unrecognized level reports 0 fps
            // rather than falling back to the macroblock rule. Example: level 150 at 2560x1440
            // gives 267,386,880 / 3,686,400, about 72.5 fps.
            return HevcLumaRate(level).GetValueOrDefault() / ((double)width * height);
        }

        var mbs = Math.Ceiling(width / 16.0) * Math.Ceiling(height / 16.0);
        // Without an HEVC level, the rate is macroblocks per second over 16x16 blocks, rounded up
        // per axis. Example: 1920x1080 is 120 x 68 = 8160 blocks, so 2,073,600 / 8160 gives about
        // 254 fps with Level52 and 983,040 / 8160 gives about 120 fps without it.
        return (Level52 ? 2_073_600d : 983_040d) / mbs;
    }

    /// Parse an `hev1.1.6.L<level>.B0` codec string, as the host reports it in MediaApplied.
    public static int? HevcLevelOf(string? codec)
    {
        const string prefix = "hev1.1.6.";
        // The length check rejects codec strings too short to hold a tier letter, a level and a
        // ".B0" suffix, before any slicing happens.
        if (codec is null || !codec.StartsWith(prefix, StringComparison.Ordinal) ||
            codec.Length < $"{prefix}L30.B0".Length)
        {
            return null;
        }

        // Only the segment after the fixed prefix and before the next dot is read. For
        // "hev1.1.6.L153.B0" that segment is "L153", which yields 153.
        var tier = codec[prefix.Length..].Split('.')[0];
        // The segment must be H or L followed by digits only. NumberStyles.None refuses signs,
        // spaces and separators, so "L+93" gives null.
        if (tier.Length < 2 || (tier[0] is not ('H' or 'L')) ||
            !int.TryParse(tier[1..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        return value;
    }
}

/// One controller media request — tier + target fps + bitrate mode + box — with the request it was
/// built from (the host keys fits/refusals by it).
public sealed record ControllerMediaRequest(
    MediaProfileV2 Profile,
    ControllerFpsRequest Fps,
    IReadOnlyList<ControllerFpsOption> Options,
    string? Notice);

/// The v2 Play-screen media panel: `state fps · limits · raster box`.
public sealed record SessionMediaPanel(
    string? FpsLimit,
    string? BitrateCap,
    int? Width,
    int? Height,
    string? Codec = null);

/// <summary>
/// The v2 controller media model (kMediaShellRevision >= 8): the legacy `{quality, box720p,
/// maxFps, fitScreen, bitrateMode, customBitrateKbps}` entities decode in, normalize through the
/// receiver/buffer/network caps, and encode onto the v2 fast path. Mirrors src/controller-media.js.
/// The panel only reads.
/// </summary>
public static class ControllerMediaV2
{
    public const string Thermal = "nominal";
    public const bool PowerSaver = false;

    /// <summary>
    /// How fast the controller pipeline can DECODE, in fps: the decoder's HEVC level against a
    /// control-safe 2k luma budget (the adaptive rung at known displays, else the 1080p80
    /// worst case). Absent = no known ceiling.
    /// </summary>
    public const int DecoderCeilingFps = 144;

    public static int? DecoderMaxFps(double? displayHz, string? quality, ControllerReceiver receiver,
        (int Width, int Height)? box = null)
    {
        // Adaptive is sized as its 2k rung, so the decoder budget is worked out for 2560x1440.
        var tier = quality == "adaptive" ? "2k" : quality;
        var key = MediaPolicy.MediaTierKey(tier, box?.Width, box?.Height);
        if (key == "4k")
        {
            // The decoder pacer clamps at 60.
            return 60;
        }

        // 720p and 1080p are both measured at 1920x1080, and every other key at 2560x1440. This
        // keeps the ceiling conservative for any box inside the tier.
        var (width, height) = key is "720p" or "1080p" ? (1920, 1080) : (2560, 1440);
        // The level-derived rate never drops below 60, so even a weak decoder reports at least the
        // 60 fps rail.
        var byLevel = Math.Max(60, MediaPolicy.FloorMediaFps(receiver.MaxRate(width, height)));
        // No usable display rate (null / NaN / infinite / <= 0): the raw FloorMediaFps result for the
        // design tier, above 60 — same rule the host's MaxFps cap uses.
        if (displayHz is not { } hz || !double.IsFinite(hz) || hz <= 0)
        {
            // With no known display, the decoder's level rate is the ceiling, never below the 60
            // floor.
            return byLevel;
        }

        // The result is the smallest of the display's fps tier, the fixed 144 ceiling and the
        // decoder's level rate.
        return Math.Min(Math.Min(MediaPolicy.DisplayFpsTier(hz), DecoderCeilingFps), byLevel);
    }

    public static bool AdaptiveAllowed(SessionMediaPolicy policy, MediaState state) =>
        policy.AdaptiveEntry && state.Caps.Adaptive;

    /// <summary>Legacy `{quality, box720p, maxFps, fitScreen}` -> kernel media profile (60 max).</summary>
    public static KernelMediaProfile Legacy(KernelMediaProfile saved) =>
        new(RemoteMediaTier.EntryTier(RemoteMediaTier.MediaTier(saved.Quality), false),
            Math.Min(saved.MaxFps, 60));

    public static IReadOnlyList<int> CustomChoices(SessionMediaPolicy policy)
    {
        var choices = MediaPolicy.CustomBitrateChoicesKbps(policy);
        // An empty ladder still yields one choice, the policy minimum, so CustomValue can always
        // index choices[0].
        return choices.Count > 0 ? choices : new[] { policy.CustomMinKbps };
    }

    /// Parse a stored custom bitrate: an exact ladder rung stays; otherwise clamp-down to the
    /// highest rung below it (stores round-trip).
    public static int CustomValue(int? saved, SessionMediaPolicy policy)
    {
        var choices = CustomChoices(policy);
        if (saved is { } value)
        {
            if (choices.Contains(value))
            {
                return value;
            }

            var at = choices.Where(choice => choice < value).ToArray();
            // A value below every rung falls back to the lowest rung. For example, with rungs
            // {5000, 8000, 12000} a saved 10000 becomes 8000 and a saved 3000 becomes 5000.
            return at.Length == 0 ? choices[0] : at[^1];
        }

        return MediaPolicy.DefaultCustomBitrateKbps(policy);
    }

    /// Effective controller bitrate mode: custom survives only with a normalized ladder rung.
    public static string BitrateMode(KernelMediaProfile saved, MediaState state) =>
        MediaPolicy.PictureChoiceBitrateMode(
            MediaPolicy.PictureChoiceFromStored(saved.Quality, saved.Box720p, saved.BitrateMode)) ==
        "custom" && state.Caps.BitrateModes.Contains("custom")
            ? "custom"
            : "standard";

    /// The v2 raster box: 720p box, clamped down to the controller's screen box (image.js
    /// resolvedRasterSizeFor — the changing-window resize loop is gone; the box is bounded).
    public static (int Width, int Height)? Box(bool box720p, bool fitScreen, ControllerDisplay display,
        bool rasterBox)
    {
        if (!rasterBox)
        {
            return null;
        }

        (int Width, int Height)? whole = box720p ? (1280, 720) : null;
        var fit = fitScreen
            ? MediaPolicy.ControllerScreenBox(display.Width, display.Height)
            : null;
        var screen = fit is { } fitBox ? ((int Width, int Height)?)(fitBox.Item1, fitBox.Item2) : null;
        if (whole is not { } w)
        {
            return screen;
        }

        if (screen is not { } s)
        {
            return w;
        }

        // The smaller area wins, so the 720p box never exceeds the screen box. The areas are
        // compared as long to avoid int overflow.
        return (long)w.Width * w.Height <= (long)s.Width * s.Height ? w : s;
    }

    /// The controller's v2 media request: saved tier + design cap normalized through the
    /// receiver/buffer/network ends, target fps bounded to the ladder, bitrate mode + raster box,
    /// the cause note. The tier no longer degrades with the chosen fps — the host paces (scope (2)).
    public static ControllerMediaRequest Build(
        KernelMediaProfile saved,
        MediaState state,
        SessionMediaPolicy policy,
        KernelMediaPlan? plan,
        ControllerDisplay display,
        ControllerReceiver receiver,
        bool relayed = false)
    {
        var adaptive = AdaptiveAllowed(policy, state);
        var tier = RemoteMediaTier.EntryTier(RemoteMediaTier.MediaTier(saved.Quality), adaptive);
        string? notice = null;
        if (tier != "adaptive")
        {
            var requested = RemoteMediaTier.PlanMediaRequest(tier, 60, plan).Tier;
            // A 4k plan is dropped to 2k when the receiver lacks Level52, and the notice records
            // "receiver" as the cause.
            if (requested == "4k" && !receiver.Level52)
            {
                requested = "2k";
                notice = "receiver";
            }

            tier = requested;
        }

        // The 720p box is applied only on the 1080p tier, so a stored box720p flag has no effect
        // once the tier has moved elsewhere.
        var box = Box(saved.Box720p && tier == "1080p", saved.FitScreen, display, state.Caps.RasterBox);
        // The decoder ceiling: level against the 1080p80 worst case at an UNKNOWN display, the
        // adaptive 2k rung when the display is known.
        var decoderMaxFps = DecoderMaxFps(display.Hz, tier, receiver, box);
        var plannedMaxFps = plan is { } p ? (int?)p.MaxFps : null;
        // A relayed connection caps fps at the policy relay limit; a direct one passes no extra
        // limit.
        var limit = relayed ? (int?)policy.RelayMaxFps : null;
        var options = MediaPolicy.ControllerFpsOptions(state.Caps.Fps, plannedMaxFps, display.Hz,
            decoderMaxFps, limit, policy.HighFps);
        var fps = MediaPolicy.ControllerRequestFps(saved.MaxFps, options, state.Caps.Fps,
            display.Hz, decoderMaxFps, Thermal, PowerSaver, limit, policy.HighFps);
        var bitrateMode = BitrateMode(saved, state);
        return new ControllerMediaRequest(
            new MediaProfileV2(
                tier,
                fps.Fps,
                bitrateMode,
                bitrateMode == "custom" ? CustomValue(saved.CustomBitrateKbps, policy) : null,
                box?.Width,
                box?.Height),
            fps,
            options,
            notice);
    }

    /// The request-only NEW-high control's v2 options: ladder rungs above the 60 safety rail.
    public static IReadOnlyList<ControllerFpsOption> LegacyHighFpsOptions()
    {
        var options = new List<ControllerFpsOption>();
        options.AddRange(MediaPolicy.ControllerFpsOptions(null, null, null, null, null, highFps: true)
            .Where(option => option.Fps > 60));
        return options;
    }

    /// The v2 media FPS choice -> the saved canonical choice. Saving the already-shown canonical
    /// object records its store fps — one saved element, whether fps arrives as a 120 choice or a
    /// 121 custom entry. A state-aware host save must first surface the applied rung in the options
    /// shown for this request.
    public static int? ChosenFps(int chosen, int savedFps, ControllerMediaRequest shown)
    {
        if (chosen == savedFps)
        {
            return savedFps;
        }

        // A saved fallback that fits the CURRENT options (e.g. 90 Hz while the panel has since risen to
        // 120) must record itself, not be coerced to the nearest 120/121 canonical element.
        string? VerdictFor(int fps) => shown.Options.FirstOrDefault(option => option.Fps == fps)?.State;
        // The saved fps is kept when it is not an available option now but the chosen value is the
        // rung currently shown, so accepting the shown choice does not overwrite the stored
        // preference.
        if (VerdictFor(savedFps) != "available" && chosen == shown.Fps.Fps)
        {
            return savedFps;
        }

        // A choice that is not "available" in the shown options returns null rather than being
        // saved.
        return VerdictFor(chosen) == "available" ? chosen : null;
    }

    public static string? LegacyHostNote(
        ControllerMediaLane.LaneMode mode,
        ControllerDisplay display,
        MediaPolicyCopy copy)
    {
        // Null/NaN/infinite/<= 0 Hz is the policy's own "no known display" case: no 60 Hz limit note.
        return mode == ControllerMediaLane.LaneMode.Released &&
               display.Hz is { } hz && MediaPolicy.DisplayFpsTier(hz) > 60
            ? copy.LegacyHost
            : null;
    }

    /// Kernel-style Mbps text for the bitrate row.
    public static string Mbps(int kbps) => MediaPolicy.MediaMbpsText(kbps);

    /// The changeable custom row: `<|11 Mbps|>`.
    public static string BitrateOption(int kbps, MediaPolicyCopy copy) =>
        copy.CustomBitrateOption.Replace("{0}", Mbps(kbps));

    public static string BitrateCapText(int kbps, bool relay, MediaPolicyCopy copy)
    {
        var cap = BitrateOption(kbps, copy);
        return relay ? copy.WithReasons.Replace("{0}", cap).Replace("{1}", copy.Reasons["relay"]) : cap;
    }

    /// Union of controller and host limit reasons, in wire order.
    public static IReadOnlyList<string> Reasons(
        IEnumerable<string> controller,
        IEnumerable<string> host)
    {
        // Controller and host reasons are de-duplicated ordinally. The output then follows
        // MediaPolicy.LimitReasons order, so reasons outside that list are dropped.
        var limits = controller.Concat(host).ToHashSet(StringComparer.Ordinal);
        return MediaPolicy.LimitReasons.Where(limits.Contains).ToArray();
    }

    /// The v2 panel: state fps (+ reasons) · limits · raster box. Entities the host lacks fall back
    /// to the kernel's "instead of" fallback copy; entities the controller hides show "not offered".
    public static SessionMediaPanel? Panel(
        int selectedFps,
        MediaState? state,
        IReadOnlyList<string> controllerLimits,
        ControllerDisplay display,
        bool english)
    {
        switch (state)
        {
            case null:
                return null;
            default:
            {
                var copy = english ? MediaPolicyCopy.En : MediaPolicyCopy.ZhHans;
                // The fps text appears only when the host reported an applied max fps.
                string? fpsLimit = state.Applied.MaxFps is { } applied
                    ? MediaPolicy.AppliedFpsText(
                        selectedFps,
                        applied,
                        Reasons(controllerLimits, state.Limits),
                        state.Caps.DisplayHz,
                        display.RoundedHz,
                        english)
                    : null;
                // The relay reason is added to the bitrate text only when the host lists "relay"
                // among its limits.
                string? bitrateCap = state.Applied.BitrateCapKbps is { } kbps
                    ? BitrateCapText(kbps, state.Limits.Contains("relay"), copy)
                    : null;
                return new SessionMediaPanel(fpsLimit, bitrateCap, state.Applied.Width, state.Applied.Height,
                    state.Applied.Codec);
            }
        }
    }

    /// Fallback panel when only MediaApplied arrived (host exactly at the W5 shell; state fps =
    /// applied fps + "applied 60 instead of 120", design copy #2).
    public static SessionMediaPanel FallbackPanel(
        int selectedFps,
        int requestedFps,
        int? hostDisplayHz,
        ControllerDisplay display,
        bool english) =>
        new(
            MediaPolicy.AppliedFpsText(
                selectedFps,
                requestedFps,
                Array.Empty<string>(),
                hostDisplayHz,
                display.RoundedHz,
                english),
            null,
            null,
            null);
}

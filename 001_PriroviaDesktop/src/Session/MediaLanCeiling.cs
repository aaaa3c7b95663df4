/*
 * Reads a LAN-direct media ceiling from session JSON and combines it with a resolved plan ceiling.
 * It also decides whether an ICE candidate pair counts as local-network. Read and
 * ParseStateCeiling check the JSON. Effective and StateCeiling build the current and LAN-direct
 * ceilings, which ControllerPlans then applies to a kernel plan. PairScope parses both addresses
 * and compares their address classes. LanCeilingWatch keeps state for each attempt and calls
 * Notice when a connection drops from LAN-direct to non-LAN, so a lowered quality and frame rate
 * can be reported.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

/// <summary>非局域网直连时按这份顶降级，并译出 <see cref="Notice"/></summary>
public static class MediaLanCeiling
{
    /// <summary>
    /// Only these heights pass IsHeight, so 720 is never accepted as a ceiling even though
    /// SavedHeight knows it.
    /// </summary>
    public static readonly IReadOnlyList<int> VideoHeights = [1080, 1440, 2160];
    public const string PairScopeKey = "pair_scope";
    public static readonly IReadOnlyList<string> PairScopes = ["lan", "other"];
    /// <summary>
    /// The keys match VideoHeights, so Notice can index by a clamped ceiling height; 720 is named
    /// separately there.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> QualityNames =
        new Dictionary<int, string> { [1080] = "1080p", [1440] = "2K", [2160] = "4K" };

    /// <summary>
    /// The keys are exactly the outputs of NoticeLanguage; NoticeText fills {0} with the quality
    /// name and {1} with the fps.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NoticeCopy = new Dictionary<string, string>
    {
        ["zh-Hans"] = "当前不是局域网直连，画面已调整为 {0}·{1} 帧",
        ["zh-Hant-TW"] = "目前不是區域網路直連，畫面已調整為 {0}·{1} 幀",
        ["zh-Hant-HK"] = "目前不是區域網絡直連，畫面已調整為 {0}·{1} 幀",
        ["en"] = "Not a local-network connection now. Picture set to {0} · {1} fps.",
    };

    /// <summary>
    /// The (int)h == h check rejects fractions such as 1080.5, which would truncate to 1080 and
    /// pass Contains.
    /// </summary>
    static bool IsHeight(JsonNode? node) => JsJson.Num(node) is { } h && VideoHeights.Contains((int)h) && (int)h == h;

    static bool IsFps(JsonNode? node) => MediaPolicy.IsProfileFps(JsJson.Num(node));

    public static SessionLanCeiling? Read(JsonNode? media)
    {
        if (media is not JsonObject mediaObject || mediaObject["lanCeiling"] is not JsonObject ceiling)
            return null;
        if (!IsHeight(ceiling["maxVideoHeight"]) || !IsFps(ceiling["maxFps"]))
            return null;
        // Num cannot be null here because IsHeight and IsFps already succeeded on the same nodes.
        return new SessionLanCeiling(
            (int)JsJson.Num(ceiling["maxVideoHeight"])!.Value,
            (int)JsJson.Num(ceiling["maxFps"])!.Value
        );
    }

    /// <summary>局域网直连时决议结果与局域网顶取大，非局域网就是原决议</summary>
    public static MediaCeiling? Effective(MediaCeiling? plan, SessionLanCeiling? lanCeiling, bool lan)
    {
        // A missing plan stays null whatever the route.
        if (plan is not { } p)
            return null;
        if (!lan || lanCeiling is not { } l)
            return p;
        // Each field takes its maximum independently: plan 1440/30 with LAN ceiling 1080/60 gives
        // 1440/60.
        return new MediaCeiling(Math.Max(p.MaxVideoHeight, l.MaxVideoHeight), Math.Max(p.MaxFps, l.MaxFps));
    }

    /// <summary>一条决议的 state 顶：当前顶是 <see cref="Effective"/>，局域网直连顶是 lan 下的 <see cref="Effective"/></summary>
    public static MediaStateCeiling? StateCeiling(MediaCeiling? plan, SessionLanCeiling? lanCeiling, bool lan)
    {
        // Both the plan and the LAN ceiling are required; a missing LAN ceiling gives no state at
        // all.
        if (plan is not { } p || lanCeiling is not { } l)
            return null;
        var effectiveCeiling = Effective(plan, l, lan)!.Value;
        // The LAN values are always computed with lan set to true, so they are never below the
        // current ones, which ParseStateCeiling also requires.
        var effectiveLan = Effective(plan, l, true)!.Value;
        return new MediaStateCeiling(
            effectiveCeiling.MaxVideoHeight, effectiveCeiling.MaxFps, lan,
            effectiveLan.MaxVideoHeight, effectiveLan.MaxFps
        );
    }

    public static MediaStateCeiling? ParseStateCeiling(JsonNode? node)
    {
        if (node is not JsonObject value)
            return null;
        // All five fields must be present and valid, and lan must be a boolean.
        if (!IsHeight(value["maxVideoHeight"]) || !IsFps(value["maxFps"]) || JsJson.Bool(value["lan"]) is not { } lan
            || !IsHeight(value["lanMaxVideoHeight"]) || !IsFps(value["lanMaxFps"]))
            return null;
        int integer(string key) => (int)JsJson.Num(value[key])!.Value;
        var mediaHeight = integer("maxVideoHeight"); var mediaFps = integer("maxFps");
        var lanHeight = integer("lanMaxVideoHeight"); var lanFps = integer("lanMaxFps");
        // LAN maxima may not be below the current maxima, and with lan true the two pairs must be
        // equal, exactly as StateCeiling produces them.
        if (lanHeight < mediaHeight || lanFps < mediaFps || (lan && (mediaHeight != lanHeight || mediaFps != lanFps)))
            return null;
        return new MediaStateCeiling(mediaHeight, mediaFps, lan, lanHeight, lanFps);
    }

    /// <returns>(plan.maxVideoHeight, lanPlan.lanMaxVideoHeight)，各自带着各自的顶</returns>
    public static (KernelMediaPlan Plan, KernelMediaPlan LanPlan) ControllerPlans(
        KernelMediaPlan plan, MediaStateCeiling? ceiling)
    {
        // With no ceiling, both plans are the unchanged input.
        if (ceiling is not { } c)
            return (plan, plan);
        var bounded = plan with { MaxVideoHeight = c.MaxVideoHeight, MaxFps = c.MaxFps };
        var lanBounded = plan with { MaxVideoHeight = c.LanMaxVideoHeight, MaxFps = c.LanMaxFps };
        return (bounded, lanBounded);
    }

    /// <summary>
    /// Unknown names fall back to 1080; adaptive is infinite, so it always exceeds a finite ceiling
    /// and gets clamped.
    /// </summary>
    static double SavedHeight(string quality) => quality switch
    {
        "720p" => 720,
        "1080p" => 1080,
        "2k" => 1440,
        "4k" => 2160,
        "adaptive" => double.PositiveInfinity,
        _ => 1080,
    };

    /// <summary>从局域网直连切到非局域网且顶变严时，已存档位或帧率超出新顶就返回调整后的档名与帧率；否则 null</summary>
    public static (string QualityName, int Fps)? Notice(
        MediaStateCeiling? previous, MediaStateCeiling? next, string savedQuality, int savedFps)
    {
        // Only a LAN-direct to non-LAN transition can produce a notice.
        if (previous is not { Lan: true } || next is not { Lan: false })
            return null;
        // At least one of height or fps must have dropped.
        if (next.MaxVideoHeight >= previous.MaxVideoHeight && next.MaxFps >= previous.MaxFps)
            return null;
        double saved = SavedHeight(savedQuality);
        // Saved settings that already fit the new ceiling need no notice.
        if (saved <= next.MaxVideoHeight && savedFps <= next.MaxFps)
            return null;
        // Example: saved 4k at 60 fps with a new ceiling of 1440/30 gives min(2160, 1440) = 1440,
        // named 2K, with fps FloorMediaFps(30). A saved 720p stays 720, named directly because
        // QualityNames lacks it.
        int restoredHeight = (int)Math.Min(saved, next.MaxVideoHeight);
        return (restoredHeight == 720 ? "720p" : QualityNames[restoredHeight], MediaPolicy.FloorMediaFps(Math.Min(savedFps, next.MaxFps)));
    }

    /// <summary>
    /// The language must be a NoticeCopy key, such as an output of NoticeLanguage; invariant
    /// formatting keeps the fps digits independent of culture.
    /// </summary>
    public static string NoticeText(string language, (string Quality, int Fps) notice) =>
        NoticeCopy[language].Replace("{0}", notice.Quality).Replace("{1}", notice.Fps.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Any display language not listed gets English.
    /// </summary>
    public static string NoticeLanguage(string displayLanguage) => displayLanguage switch
    {
        "zh-Hans" => "zh-Hans", "zh-TW" => "zh-Hant-TW", "zh-HK" => "zh-Hant-HK", _ => "en"
    };

    /// <summary>
    /// A null selectedPair or any scope other than lan counts as not LAN.
    /// </summary>
    public static bool LanRouteFromSample(bool? selectedPair, string? pairScope) =>
        selectedPair == true && pairScope == "lan";

    /// <summary>
    /// A numeric selected_pair of 1 means selected, any other number means not selected, and a
    /// missing or non-numeric value becomes null.
    /// </summary>
    public static bool LanRouteOf(JsonObject sample) =>
        LanRouteFromSample(
            JsJson.Num(sample["selected_pair"]) is { } native ? native == 1 : null,
            JsJson.Str(sample[PairScopeKey])
        );

    internal static List<int>? ParseIpv6Groups(string part)
    {
        var words = new List<int>();
        if (part.Length == 0)
            return words;
        var fields = part.Split(':');
        for (int i = 0; i < fields.Length; i++)
        {
            var f = fields[i];
            if (i == fields.Length - 1 && f.Contains('.'))
            {
                var v4 = Ipv4(f);
                if (v4 is null)
                    return null;
                words.Add((v4[0] << 8) | v4[1]);
                words.Add((v4[2] << 8) | v4[3]);
            }
            else
            {
                if (f.Length is >= 1 and <= 4 && f.All(Uri.IsHexDigit))
                    words.Add(int.Parse(f, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                else
                    return null;
            }
        }
        return words;
    }

    /// <summary>
    /// Detects ::ffff:a.b.c.d, with five zero words then 0xFFFF; words 0xC0A8 and 0x0102 give 192,
    /// 168, 1, 2. Expects an eight-word array.
    /// </summary>
    internal static int[]? ExtractEmbeddedIpv4(int[] v6) =>
        v6[..5].All(word => word == 0) && v6[5] == 0xFFFF
            ? [v6[6] >> 8, v6[6] & 0xFF, v6[7] >> 8, v6[7] & 0xFF]
            : null;

    /// <summary>
    /// At most one side of the result is non-null, and mapped IPv6 is returned as IPv4 so it
    /// compares with plain IPv4 peers.
    /// </summary>
    internal static (int[]? V4, int[]? V6)? ParseAddress(string text)
    {
        if (Ipv4(text) is { } v4)
            return (v4, null);
        if (Ipv6(text) is not { } v6)
            return null;
        return ExtractEmbeddedIpv4(v6) is { } mapped
            ? (mapped, null)
            : (null, v6);
    }

    static int[]? Ipv4(string text)
    {
        var fields = text.Split('.');
        if (fields.Length != 4)
            return null;
        var values = new int[4];
        for (int i = 0; i < 4; i++)
        {
            var f = fields[i];
            // Strict dotted decimal: one to three digits per field and no leading zero, so "01"
            // and "256" are both rejected.
            if (f.Length < 1 || f.Length > 3 || (f.Length > 1 && f[0] == '0')
                || !f.All(c => c is >= '0' and <= '9'))
                return null;
            values[i] = int.Parse(f, CultureInfo.InvariantCulture);
            if (values[i] > 255)
                return null;
        }
        return values;
    }

    static int[]? Ipv6(string text)
    {
        // Strips enclosing brackets and any zone id after % before parsing.
        var body = text.Length >= 2 && text[0] == '[' && text[^1] == ']' ? text[1..^1] : text;
        var z = body.IndexOf('%');
        if (z >= 0)
            body = body[..z];
        if (body.Length is 0 or > 45)
            return null;
        var halves = body.Split("::");
        if (halves.Length > 2)
            return null;
        var left = ParseIpv6Groups(halves[0]);
        var right = halves.Length == 2 ? ParseIpv6Groups(halves[1]) : new List<int>();
        if (left is null || right is null)
            return null;
        // Without "::" exactly eight words are required.
        if (halves.Length == 1)
            return left.Count == 8 ? left.ToArray() : null;
        // Example: "fe80::1" has left [0xFE80] and right [1], so six zero words go between them.
        if (left.Count + right.Count > 7)
            return null;
        // 双冒号吞掉的字一律至少补一个零字
        return [.. left, .. new int[8 - left.Count - right.Count], .. right];
    }

    /// <summary>
    /// Covers 10/8, 172.16/12, 192.168/16 and link-local 169.254/16.
    /// </summary>
    static bool PrivateIpv4(int[] a) =>
        a[0] == 10 || (a[0] == 172 && a[1] is >= 16 and <= 31)
        || (a[0] == 192 && a[1] == 168) || (a[0] == 169 && a[1] == 254);

    /// <summary>
    /// 1 is link-local fe80::/10, 2 is unique-local fc00::/7, 3 is global 2000::/3 except
    /// 2001:0::/32, and 0 is anything else.
    /// </summary>
    static int Ipv6Class(int[] w) =>
        (w[0] & 0xFFC0) == 0xFE80 ? 1
        : (w[0] & 0xFE00) == 0xFC00 ? 2
        : (w[0] & 0xE000) == 0x2000 && (w[0] != 0x2001 || w[1] != 0) ? 3
        : 0;

    /// <summary>两端都是 <c>host</c> 候选且同属私网（或同类、全局地址同一前缀）时为 <c>lan</c>，其余一律 <c>other</c></summary>
    public static string PairScope(string? localType, string? localAddress, string? remoteType, string? remoteAddress)
    {
        if (localType != "host" || remoteType != "host" || localAddress is null || remoteAddress is null)
            return "other";
        // An unparsable address on either side counts as other; v4/v6 belong to the local address
        // and lv4/lv6 to the remote one.
        if (ParseAddress(localAddress) is not (var v4, var v6) || ParseAddress(remoteAddress) is not (var lv4, var lv6))
            return "other";
        // Each IPv4 address only has to be private on its own, so no shared subnet is checked.
        if (v4 is not null && lv4 is not null)
            return PrivateIpv4(v4) && PrivateIpv4(lv4) ? "lan" : "other";
        if (v6 is not null && lv6 is not null)
        {
            var cls = Ipv6Class(v6);
            if (cls == 0 || cls != Ipv6Class(lv6))
                return "other";
            // Link-local and unique-local match on class alone, while global addresses must share
            // their first four words, a /64 prefix.
            return cls != 3 || v6.Take(4).SequenceEqual(lv6.Take(4)) ? "lan" : "other";
        }
        // Mixed families, IPv4 against IPv6, are never LAN.
        return "other";
    }
}

/// <summary>局域网直连转非局域网时的通知，换一次尝试后等 <see cref="SettleMs"/> 再判</summary>
public sealed class LanCeilingWatch
{
    public const double SettleMs = 10000;
    /// <summary>
    /// The attempt key is compared by reference, so the caller must pass the same instance for the
    /// whole attempt.
    /// </summary>
    object? attempt; double startedAt;
    MediaStateCeiling? last, carried;

    public void Reset() { attempt = null; last = null; carried = null; }

    public (string QualityName, int Fps)? Observe(
        object? attemptKey, MediaStateCeiling? ceiling, double now, string savedQuality, int savedFps)
    {
        // A new attempt restarts the settle clock and carries the last ceiling forward if it was
        // LAN, otherwise keeping any earlier carried one. It also clears last so no comparison
        // spans attempts.
        if (attemptKey != attempt)
        {
            attempt = attemptKey; startedAt = now;
            carried = last is { Lan: true } ? last : carried;
            last = null;
        }
        if (carried is { } pending)
        {
            // Returning to LAN, or losing the ceiling, drops the pending notice.
            if (ceiling is null || ceiling.Lan)
            { carried = null; last = ceiling; return null; }
            // Still non-LAN but inside the settle window, so the carried ceiling is kept and the
            // check is repeated on a later call.
            if (now - startedAt < SettleMs)
                return null;
            carried = null; last = ceiling;
            // Notice may still return null if the saved settings fit the new ceiling.
            return MediaLanCeiling.Notice(pending, ceiling, savedQuality, savedFps);
        }
        // Within one attempt, consecutive ceilings are compared directly.
        var result = MediaLanCeiling.Notice(last, ceiling, savedQuality, savedFps);
        last = ceiling;
        return result;
    }
}

/*
 * Holds the on-screen text for media settings (frame rate, bitrate, resolution, trial badges and
 * limit reasons) as one Chinese and one English instance, and picks one from the display language.
 * ToJson copies the chosen set into a JsonObject with camelCase keys, reading the two dictionaries
 * through key lists kept in MediaPolicy. Those lists and the dictionaries here must therefore
 * agree. A separate small record carries a relay credential and its own JSON form.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Session;

public sealed record RelayCredential(string Username, string Credential, string ExpiresAt)
{
    /// <summary>
    /// Values are passed through unchanged, so ExpiresAt keeps whatever string format the caller
    /// supplied.
    /// </summary>
    public JsonObject ToJsonObject() => new() { ["username"] = Username, ["credential"] = Credential, ["expiresAt"] = ExpiresAt };
}

public sealed record MediaPolicyCopy(
    string FpsOption,
    string FpsRow,
    string BitrateRow,
    IReadOnlyDictionary<string, string> BitrateModes,
    string CustomBitrateOption,
    string Quality720p,
    string FitScreen,
    string TrialBadge,
    string TrialNote,
    string PremiumBadge,
    string AppliedFps,
    string AppliedFpsSame,
    string AppliedResolution,
    string BitrateCapRow,
    string WithReasons,
    string ReasonSeparator,
    string LegacyHost,
    IReadOnlyDictionary<string, string> Reasons,
    string ReasonHostDisplayUnknown,
    string ReasonControllerDisplayUnknown)
{
    /// <summary>
    /// These init-only texts sit outside the positional constructor, so an instance that leaves one
    /// unset falls back to the default shown here rather than failing to compile.
    /// </summary>
    public string PictureCap { get; init; } = "{0}M";
    public string CustomOption { get; init; } = "";
    public string ResolutionRow { get; init; } = "";
    public string TrafficCellular { get; init; } = "";

    /// <summary>
    /// The property re-reads DisplayLanguage.IsChinese on each access instead of caching a choice,
    /// and always returns one of the two shared static instances.
    /// </summary>
    public static MediaPolicyCopy Current => DisplayLanguage.IsChinese ? ZhHans : En;

    public JsonObject ToJson()
    {
        var modes = new JsonObject();
        // The loop is driven by MediaPolicy.BitrateModes rather than by the dictionary. Output
        // keys follow that list, and extra dictionary entries are dropped. A listed key missing
        // from a Dictionary-backed map throws KeyNotFoundException.
        foreach (var key in MediaPolicy.BitrateModes)
        {
            modes[key] = BitrateModes[key];
        }
        var reasons = new JsonObject();
        // The same rule applies to the reasons: every key in MediaPolicy.LimitReasons needs an
        // entry in Reasons, or the indexer throws.
        foreach (var key in MediaPolicy.LimitReasons)
        {
            reasons[key] = Reasons[key];
        }
        // Placeholders stay unformatted for the consumer to fill. For example,
        // string.Format("Selected {0} fps → limit in effect {1} fps", 60, 30) yields "Selected 60
        // fps → limit in effect 30 fps", and "{0} ({1})" with "30 fps" and "plan limit" yields "30
        // fps (plan limit)".
        return new JsonObject
        {
            ["fpsOption"] = FpsOption,
            ["fpsRow"] = FpsRow,
            ["bitrateRow"] = BitrateRow,
            ["bitrateModes"] = modes,
            ["customBitrateOption"] = CustomBitrateOption,
            ["quality720p"] = Quality720p,
            ["pictureCap"] = PictureCap,
            ["customOption"] = CustomOption,
            ["resolutionRow"] = ResolutionRow,
            ["trafficCellular"] = TrafficCellular,
            ["fitScreen"] = FitScreen,
            ["trialBadge"] = TrialBadge,
            ["trialNote"] = TrialNote,
            ["premiumBadge"] = PremiumBadge,
            ["appliedFps"] = AppliedFps,
            ["appliedFpsSame"] = AppliedFpsSame,
            ["appliedResolution"] = AppliedResolution,
            ["bitrateCapRow"] = BitrateCapRow,
            ["withReasons"] = WithReasons,
            ["reasonSeparator"] = ReasonSeparator,
            ["legacyHost"] = LegacyHost,
            ["reasons"] = reasons,
            ["reasonHostDisplayUnknown"] = ReasonHostDisplayUnknown,
            ["reasonControllerDisplayUnknown"] = ReasonControllerDisplayUnknown,
        };
    }

    /// <summary>
    /// The host-display and controller-display reasons carry a {0} slot. The two *Unknown strings
    /// repeat the same wording without it, for use when no value is available.
    /// </summary>
    public static readonly MediaPolicyCopy ZhHans = new(
        FpsOption: "{0} 帧",
        FpsRow: "帧率上限",
        BitrateRow: "码率",
        BitrateModes: new Dictionary<string, string>
        {
            ["saver"] = "省流",
            ["standard"] = "标准",
            ["high"] = "高画质",
            ["custom"] = "自定义",
        },
        CustomBitrateOption: "{0} Mbps",
        Quality720p: "流畅",
        FitScreen: "按本机屏幕缩小画面",
        TrialBadge: "限时体验",
        TrialNote: "专业版目前限时体验更高帧率",
        PremiumBadge: "专业版",
        AppliedFps: "已选 {0} 帧 → 实际上限 {1} 帧",
        AppliedFpsSame: "{0} 帧",
        AppliedResolution: "{0}×{1}",
        BitrateCapRow: "码率上限",
        WithReasons: "{0}（{1}）",
        ReasonSeparator: "、",
        LegacyHost: "被控电脑更新后可用更高帧率和码率选项",
        Reasons: new Dictionary<string, string>
        {
            ["plan"] = "套餐上限",
            ["relay"] = "中转线路",
            ["host-display"] = "被控显示器 {0}Hz",
            ["host-encoder"] = "被控电脑编码器",
            ["codec"] = "编码档次",
            ["congestion"] = "网络拥塞，临时降帧",
            ["controller-display"] = "本机屏幕 {0}Hz",
            ["controller-decoder"] = "本机解码器",
            ["thermal"] = "设备发热",
            ["power-saver"] = "省电模式",
        },
        ReasonHostDisplayUnknown: "被控显示器",
        ReasonControllerDisplayUnknown: "本机屏幕")
    {
        // PictureCap is set explicitly to the same value as the property default, so the two must
        // be changed together.
        PictureCap = "{0}M",
        CustomOption = "自定义",
        ResolutionRow = "分辨率",
        TrafficCellular = "使用流量时，最多约 {0} MB/分钟",
    };

    /// <summary>
    /// The English set uses the same dictionary keys as ZhHans, so ToJson succeeds for either
    /// instance that Current returns.
    /// </summary>
    public static readonly MediaPolicyCopy En = new(
        FpsOption: "{0} fps",
        FpsRow: "Frame rate limit",
        BitrateRow: "Bitrate",
        BitrateModes: new Dictionary<string, string>
        {
            ["saver"] = "Data saver",
            ["standard"] = "Standard",
            ["high"] = "High quality",
            ["custom"] = "Custom",
        },
        CustomBitrateOption: "{0} Mbps",
        Quality720p: "Smooth",
        FitScreen: "Shrink picture to this screen",
        TrialBadge: "Trial",
        TrialNote: "Higher frame rates are on trial for Pro for a limited time",
        PremiumBadge: "Pro",
        AppliedFps: "Selected {0} fps → limit in effect {1} fps",
        AppliedFpsSame: "{0} fps",
        AppliedResolution: "{0}×{1}",
        BitrateCapRow: "Bitrate limit",
        WithReasons: "{0} ({1})",
        ReasonSeparator: ", ",
        LegacyHost: "Update the remote computer for higher frame rates and bitrate options",
        Reasons: new Dictionary<string, string>
        {
            ["plan"] = "plan limit",
            ["relay"] = "relayed connection",
            ["host-display"] = "remote display {0}Hz",
            ["host-encoder"] = "remote computer's encoder",
            ["codec"] = "codec level",
            ["congestion"] = "network congestion, frame rate reduced for now",
            ["controller-display"] = "this screen {0}Hz",
            ["controller-decoder"] = "this device's decoder",
            ["thermal"] = "device is hot",
            ["power-saver"] = "power saving mode",
        },
        ReasonHostDisplayUnknown: "remote display",
        ReasonControllerDisplayUnknown: "this screen")
    {
        // ReasonSeparator differs per language: ", " here and "、" in ZhHans. Any text joined with
        // it therefore follows the language of the chosen instance.
        PictureCap = "{0}M",
        CustomOption = "Custom",
        ResolutionRow = "Resolution",
        TrafficCellular = "On mobile data: up to about {0} MB/min",
    };
}

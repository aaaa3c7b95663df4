/*
 * Holds the client's account-plan contract: tier defaults and bounds, strict validators that turn
 * plan and plan-catalog JSON into AccountPlanLimits, AccountPlanResponse and AccountPlanCatalog
 * records, and localized text for limits, takeovers, reminders and purchase pages. Validation goes
 * through Exact, which demands exactly the listed keys, plus range checks built on JsJson, and any
 * mismatch throws AccountPlanContractException instead of returning partial data. ValidateResponse
 * picks a shape by schemaVersion, and WithHighFpsPolicy and ClampMediaProfile then adjust
 * validated limits for a session. Text properties call UiL10n on each read, so their dictionaries
 * and strings follow the current language.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Account;

/// <summary>用户主账号套餐契约。</summary>
public static partial class AccountPlans
{
    /// <summary>
    /// Endpoint paths; the V2Query and V3Query strings request the newer response shapes that
    /// ValidateResponse accepts.
    /// </summary>
    public const string PlanPath = "/v1/account/plan";
    public const string CatalogPath = "/v1/account/plan-catalog";
    /// <summary>
    /// Version 1 is the plan-only response, 2 adds purchaseOpen, 3 adds highFpsTrial;
    /// ValidateCatalog accepts only version 3.
    /// </summary>
    public const int SchemaVersion = 1;
    public const int SchemaVersionV2 = 2;
    public const string V2Query = "schemaVersion=2";
    public const int SchemaVersionV3 = 3;
    public const string V3Query = "schemaVersion=3";
    /// <summary>
    /// Naming DefaultProTrialMaxFps before its declaration compiles because it is a const, so the
    /// list ends at 144.
    /// </summary>
    public static readonly IReadOnlyList<int> FpsCeilings = [15, 30, 60, 90, 120, DefaultProTrialMaxFps];
    public const int StandardFpsCeiling = 60, DefaultProTrialMaxFps = 144;
    public static readonly IReadOnlyList<int> VideoHeights = [1080, 1440, 2160];
    /// <summary>
    /// MaxTerminalsPerHost is both the flagship default and the upper end of TerminalsBounds.
    /// </summary>
    public const int MaxTerminalsPerHost = 16, DefaultTrialDays = 7;
    public const string AppleAppStoreProvider = "apple-app-store";
    // Code / result sentinels
    public const string RemoteSessionLimitCode = "session-kernel-remote-session-limit";
    public const string TerminalInUseCode = "session-kernel-terminal-in-use";
    public const string TerminalTakenOverCode = "terminal-taken-over";
    public const string HostBusyCode = "session-kernel-host-busy";
    public const string RemoteTakenOverCode = "remote-taken-over";
    public const string TakeoverRateLimitedCode = "session-kernel-takeover-rate-limited";
    public const string RemoteAccountLimitCode = "session-kernel-remote-account-limit";
    /// <summary>
    /// OccupantNameMax is the length limit shared by IsDeviceLabel and DeviceLabel.
    /// </summary>
    public const int MaxOccupants = 4, OccupantNameMax = 64;
    /// <summary>
    /// Reminder windows in days used by RenewalReminder: 5 during an introductory trial, 7
    /// otherwise.
    /// </summary>
    public const int RenewalReminderDays = 7, TrialReminderDays = 5;
    /// <summary>
    /// Positional arguments follow the order used by Limits: tier, maxHosts,
    /// maxConcurrentRemoteSessions, maxVideoHeight, maxFps, relayMaxBitrateKbps, terminalsPerHost,
    /// taskNotifications.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AccountPlanLimits> Defaults = new Dictionary<string, AccountPlanLimits>
    {
        ["free"] = new("free", 200, 1, 1080, 30, 2500, 2, true),
        ["pro"] = new("pro", 600, 1, 2160, StandardFpsCeiling, 8000, 8, true),
        ["flagship"] = new("flagship", 600, 1, 2160, StandardFpsCeiling, 20000, MaxTerminalsPerHost, true)
    };
    public static readonly IReadOnlyList<string> Tiers = ["free", "pro", "flagship"];
    /// <summary>
    /// Inclusive integer ranges checked by Within; ConcurrentBounds pins
    /// maxConcurrentRemoteSessions to exactly 1.
    /// </summary>
    public static readonly (int Min, int Max) MaxHostsBounds = (1, 800);
    public static readonly (int Min, int Max) ConcurrentBounds = (1, 1);
    public static readonly (int Min, int Max) RelayBounds = (500, 1_000_000);
    public static readonly (int Min, int Max) TerminalsBounds = (1, MaxTerminalsPerHost);
    public static readonly IReadOnlyList<string> BillingKinds = ["annual", "monthly-auto", "monthly-once"];
    /// <summary>
    /// Offers are (billing, priceMinor, trialDays, recommended) with prices in minor units, so 9900
    /// formats as 99 via FormatYuan.
    /// </summary>
    public static readonly AccountPlanCatalogEntry DefaultProEntry = new("pro", new[]
    {
        new AccountPlanOffer("annual", 9900, 7, true),
        new AccountPlanOffer("monthly-auto", 1290, 7, false)
    });
    /// <summary>
    /// monthly-once carries null trialDays, matching the catalog rule that rejects trial days on
    /// that billing kind.
    /// </summary>
    public static readonly AccountPlanOffer DefaultProMonthOnceOffer = new("monthly-once", 1990, null, false);
    public static readonly AccountPlanCatalogEntry DefaultFlagshipEntry = new("flagship", new[]
    {
        new AccountPlanOffer("annual", 29900, 7, true),
        new AccountPlanOffer("monthly-auto", 2990, 7, false)
    });
    /// <summary>
    /// The default catalog is version 3 in CNY and lists only the Pro entry.
    /// </summary>
    public static readonly AccountPlanCatalog DefaultCatalog = new(
        SchemaVersionV3, "CNY", [DefaultProEntry]);
    /// <summary>
    /// Domains read by PlanFpsInDomain: legacy allows 30 and 60, standard adds 15, high adds 90,
    /// 120 and 144.
    /// </summary>
    public const string FpsDomainLegacy = "legacy";
    public const string FpsDomainStandard = "standard";
    public const string FpsDomainHigh = "high";
    /// <summary>
    /// Key sets grow by extension: 5 session keys, 7 for version 1 accounts, and 8 (adding
    /// taskNotifications) for versions 2 and 3.
    /// </summary>
    private static readonly string[] SessionKeys =
        ["tier", "maxVideoHeight", "maxFps", "relayMaxBitrateKbps", "terminalsPerHost"];
    private static readonly string[] AccountKeysV1 =
    [.. SessionKeys, "maxHosts", "maxConcurrentRemoteSessions"];
    private static readonly string[] AccountKeysV2 = [.. AccountKeysV1, "taskNotifications"];
    /// <summary>
    /// Pixel height each quality needs; auto, smooth and clear count as 1440, and names not listed
    /// here are refused by AllowsMediaOption.
    /// </summary>
    private static readonly Dictionary<string, int> QualityHeight = new()
    {
        ["auto"] = 1440, ["smooth"] = 1440, ["clear"] = 1440, ["1080p"] = 1080, ["2k"] = 1440, ["4k"] = 2160
    };
    public static readonly IReadOnlyList<string> ForbiddenPriceWords =
        ["原价", "划线", "倒计时", "优惠券", "立即抢", "仅剩"];
    public const string ComparisonAbsent = "—";
    public const int ComparisonMaxRows = 11;
    public static readonly AccountPlanPublishedFree PublishedFree = new(200, 1080, 30, 2, true);
    public static readonly IReadOnlyList<string> ContentForbiddenWords =
        ["保证", "承诺", "1 路", "一路", "主控", "连接记录", "批量命令", "SSH", "MCP", "电脑键盘"];

    /// <summary>档位展示名。</summary>
    public static IReadOnlyDictionary<string, string> Names => new Dictionary<string, string>
    {
        ["free"] = UiL10n.Text("plan.name.free"), ["pro"] = UiL10n.Text("plan.name.pro"),
        ["flagship"] = UiL10n.Text("plan.name.flagship")
    };

    public static string MediaUpgradeHint => UiL10n.Text("plan.media_upgrade");

    /// <summary>
    /// With purchase closed the hint is empty, so no upgrade wording appears.
    /// </summary>
    public static string MediaLimitHint(bool purchaseOpen) => purchaseOpen ? MediaUpgradeHint : "";

    public static string AutoRenewNotice => UiL10n.Text("plan.auto_renew");
    public static string StatusTrial => UiL10n.Text("plan.status.trial");
    public static string StatusMember => UiL10n.Text("plan.status.member");

    /// <summary>
    /// Rebuilt on every access so labels follow the active UiL10n language.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BillingNames => new Dictionary<string, string>
    {
        ["annual"] = UiL10n.Text("plan.billing.annual"),
        ["monthly-auto"] = UiL10n.Text("plan.billing.monthly_auto"),
        ["monthly-once"] = UiL10n.Text("plan.billing.monthly_once")
    };
    /// <summary>
    /// Both monthly kinds share the month unit; OfferPriceText and OfferPriceYen index this
    /// directly, so a billing kind outside the three throws KeyNotFoundException.
    /// </summary>
    private static Dictionary<string, string> Unit => new()
    {
        ["annual"] = UiL10n.Text("plan.unit.year"),
        ["monthly-auto"] = UiL10n.Text("plan.unit.month"), ["monthly-once"] = UiL10n.Text("plan.unit.month")
    };

    /// <summary>
    /// The count check rejects extra keys and the All check rejects missing ones; a key present
    /// with a JSON null value still counts as present.
    /// </summary>
    private static bool Exact(JsonObject value, params string[] keys) =>
        value.Count == keys.Length && keys.All(value.ContainsKey);
    /// <summary>
    /// Passes only when JsJson.Num yields a safe integer inside the inclusive bounds; a missing or
    /// non-numeric value fails.
    /// </summary>
    private static bool Within(JsonNode? value, (int Min, int Max) bounds) =>
        JsJson.Num(value) is { } raw && JsJson.IsSafeInteger(raw) && raw >= bounds.Min && raw <= bounds.Max;

    public static bool IsTier(string? value) => value is not null && Tiers.Contains(value);
    /// <summary>
    /// For example 15 passes standard and high but not legacy, 90 passes only high, and 45 or a
    /// non-number fails everywhere.
    /// </summary>
    public static bool PlanFpsInDomain(JsonNode? value, string domain)
    {
        return JsJson.Num(value) switch
        {
            30 or 60 => true,
            15 => domain != FpsDomainLegacy,
            90 or 120 or 144 => domain == FpsDomainHigh,
            _ => false
        };
    }
    /// <summary>
    /// Checks shared by session and account shapes; the Floor test rejects a fractional height such
    /// as 1080.5, which the int cast alone would turn into an accepted 1080. A JSON null relay rate
    /// is allowed, otherwise it must lie in 500..1,000,000.
    /// </summary>
    private static bool SessionFieldsValid(JsonObject value, string domain) =>
        IsTier(JsJson.Str(value["tier"])) && JsJson.Num(value["maxVideoHeight"]) is { } height &&
        VideoHeights.Contains((int)height) && height == Math.Floor(height) &&
        PlanFpsInDomain(value["maxFps"], domain) &&
        (value["relayMaxBitrateKbps"] is null || Within(value["relayMaxBitrateKbps"], RelayBounds)) &&
        Within(value["terminalsPerHost"], TerminalsBounds);
    /// <summary>
    /// Returns a deep clone detached from the input tree; legacy wins when both flags are set, and
    /// with neither flag the high domain applies.
    /// </summary>
    public static JsonObject ValidateSessionPlanLimits(JsonNode? value,
        bool legacy = false, bool standard = false) =>
        value is JsonObject source && Exact(source, SessionKeys) &&
        SessionFieldsValid(source, legacy ? FpsDomainLegacy : standard ? FpsDomainStandard : FpsDomainHigh)
        ? (JsonObject)source.DeepClone() : throw new AccountPlanContractException();
    /// <summary>
    /// Returns the same object, not a copy; the last condition applies only to the eight-key set
    /// and requires taskNotifications to be a boolean.
    /// </summary>
    private static JsonObject AccountFields(JsonNode? value, string[] keys, string domain) =>
        value is JsonObject source && Exact(source, keys) && SessionFieldsValid(source, domain) &&
        Within(source["maxHosts"], MaxHostsBounds) &&
        Within(source["maxConcurrentRemoteSessions"], ConcurrentBounds) &&
        !(keys.Length == AccountKeysV2.Length && JsJson.Bool(source["taskNotifications"]) is null)
        ? source : throw new AccountPlanContractException();
    /// <summary>
    /// The null-forgiving reads rely on AccountFields or SessionFieldsValid having already checked
    /// every field; a JSON null relay rate stays null.
    /// </summary>
    private static AccountPlanLimits Limits(JsonObject obj, bool taskNotifications) => new(
        JsJson.Str(obj["tier"])!, (int)JsJson.Num(obj["maxHosts"])!.Value,
        (int)JsJson.Num(obj["maxConcurrentRemoteSessions"])!.Value,
        (int)JsJson.Num(obj["maxVideoHeight"])!.Value, (int)JsJson.Num(obj["maxFps"])!.Value,
        obj["relayMaxBitrateKbps"] is null ? null : (int)JsJson.Num(obj["relayMaxBitrateKbps"])!.Value,
        (int)JsJson.Num(obj["terminalsPerHost"])!.Value, taskNotifications);

    // v3 eight-field account snapshot
    public static AccountPlanLimits ValidateLimits(JsonNode? value, bool standard = false)
    {
        // The standard domain caps fps at 60 for version 2 responses; otherwise the high domain
        // allows up to 144.
        var obj = AccountFields(value, AccountKeysV2, standard ? FpsDomainStandard : FpsDomainHigh);
        return Limits(obj, JsJson.Bool(obj["taskNotifications"])!.Value);
    }
    // 账号默认任务提醒（免费 false，付费档 true）
    public static bool DefaultTaskNotifications(string tier) => tier != "free";
    public static AccountPlanResponse ValidateResponse(JsonNode? value)
    {
        if (value is not JsonObject root) throw new AccountPlanContractException();
        // Version 1: the plan uses the seven-key shape and legacy fps, taskNotifications comes
        // from the tier, and both flags are reported false.
        if (JsJson.Num(root["schemaVersion"]) is { } ver && ver == SchemaVersion &&
            Exact(root, "schemaVersion", "plan"))
        {
            var plan = AccountFields(root["plan"], AccountKeysV1, FpsDomainLegacy);
            return new AccountPlanResponse(
                Limits(plan, DefaultTaskNotifications(JsJson.Str(plan["tier"])!)), false, false);
        }
        // Version 2: purchaseOpen must be a boolean, the plan uses eight keys in the standard
        // domain, and no high-fps trial is reported.
        if ((JsJson.Num(root["schemaVersion"]) is { } v2 && v2 == SchemaVersionV2 &&
             Exact(root, "schemaVersion", "plan", "purchaseOpen")) &&
            JsJson.Bool(root["purchaseOpen"]) is { } p2)
            return new AccountPlanResponse(ValidateLimits(root["plan"], standard: true), p2, false);
        // Version 3: the trial flag survives only if maxFps exceeds 60, so highFpsTrial true with
        // maxFps 60 is reported as false.
        if ((JsJson.Num(root["schemaVersion"]) is { } v3 && v3 == SchemaVersionV3 &&
                Exact(root, "schemaVersion", "plan", "purchaseOpen", "highFpsTrial")) &&
            JsJson.Bool(root["purchaseOpen"]) is { } p3 && JsJson.Bool(root["highFpsTrial"]) is { } highFpsTrialFlag)
        {
            var plan = ValidateLimits(root["plan"]);
            return new AccountPlanResponse(plan, p3,
                highFpsTrialFlag && plan.MaxFps > StandardFpsCeiling);
        }
        // Reached for an unknown version, a known version with the wrong key set, or a non-boolean
        // flag.
        throw new AccountPlanContractException();
    }

    /// <summary>
    /// Below 60 becomes 30 and anything else 60, so 15 maps to 30 and 144 to 60.
    /// </summary>
    public static int LegacyFps(int fps) => fps < 60 ? 30 : 60;
    /// <summary>
    /// Caps at 60 while keeping 15 and 30 as they are.
    /// </summary>
    public static int StandardFps(int fps) => fps <= 60 ? fps : 60;
    /// <summary>
    /// Any wire value other than v3 or v2 gets the legacy mapping.
    /// </summary>
    public static int SessionPlanFps(int fps, string wire) => wire switch
    {
        "v3" => fps, "v2" => StandardFps(fps), _ => LegacyFps(fps)
    };
    public static (AccountPlanLimits Effective, bool HighFpsTrial) WithHighFpsPolicy(
        AccountPlanLimits plan, bool highFps, int proTrialMaxFps)
    {
        // Without high fps, a plan above 60 is cut to 60 and no trial is reported.
        if (!highFps)
            return (plan.MaxFps <= 60 ? plan : plan with { MaxFps = 60 }, false);
        // Raises only a pro plan already at 60 or more when the ceiling exceeds both 60 and its
        // current max: pro at 60 with ceiling 144 gives (144, true), pro already at 144 does not.
        if (plan.Tier == "pro" && proTrialMaxFps > 60 && proTrialMaxFps > plan.MaxFps && plan.MaxFps >= 60)
            return (plan with { MaxFps = proTrialMaxFps }, true);
        // Plans that don't qualify come back unchanged, so a non-pro plan may keep maxFps above 60
        // with no trial.
        return (plan, false);
    }

    public static bool AllowsMediaOption(int maxVideoHeight, int planMaxFps, string quality, double maxFps)
    {
        // Unknown quality names are refused; otherwise both height and fps must fit, so 4k (2160)
        // is refused on a 1440 plan.
        if (!QualityHeight.TryGetValue(quality, out var requested)) return false;
        return requested <= maxVideoHeight && maxFps <= planMaxFps;
    }

    public static (string Quality, double MaxFps) ClampMediaProfile(
        string quality, double maxFps, (int MaxVideoHeight, int MaxFps)? plan)
    {
        // No plan means no clamping at all.
        if (plan is null) return (quality, maxFps);
        // A too-high known quality drops to 2k when the plan allows 1440 or more, else to 1080p;
        // 4k on a 1440 plan becomes 2k, and unknown names pass through.
        var cappedQuality = QualityHeight.TryGetValue(quality, out var req) && req > plan.Value.MaxVideoHeight
            ? (plan.Value.MaxVideoHeight >= 1440 ? "2k" : "1080p") : quality;
        // Fps is capped at the plan max, so 90 under a 60 plan becomes 60.
        return (cappedQuality, maxFps > plan.Value.MaxFps ? plan.Value.MaxFps : maxFps);
    }

    // ── 续接冲突文案 ──
    private static string QuotedNames(IEnumerable<string> occupants)
    {
        // Each name is wrapped in curly double quotes and joined with the localized separator.
        return string.Join(UiL10n.Text("plan.names_separator"),
            occupants.Select(name => $"“{name}”"));
    }
    public static string RemoteSessionLimitMessage(IReadOnlyList<string> occupants)
    {
        // An empty occupant list selects the unnamed wording instead of formatting an empty name
        // list.
        return occupants.Count > 0 ? UiL10n.Format("plan.remote_limit", QuotedNames(occupants))
            : UiL10n.Text("plan.remote_limit_unknown");
    }
    public static string HostBusyMessage(IReadOnlyList<string> occupants)
    {
        return occupants.Count > 0 ? UiL10n.Format("plan.host_busy", QuotedNames(occupants))
            : UiL10n.Text("plan.host_busy_unknown");
    }
    public static string TerminalInUsePrompt(string occupant)
    {
        // A null or empty name selects the unnamed wording; the takeover messages below follow the
        // same rule.
        return !string.IsNullOrEmpty(occupant) ? UiL10n.Format("plan.terminal_in_use", occupant)
            : UiL10n.Text("plan.terminal_in_use_unknown");
    }
    public static string TerminalTakenOverMessage(string continuedOn)
    {
        return !string.IsNullOrEmpty(continuedOn) ? UiL10n.Format("plan.terminal_taken_over", continuedOn)
            : UiL10n.Text("plan.terminal_taken_over_unknown");
    }
    public static string RemoteHostBusyTitle => UiL10n.Text("takeover.busy_title");
    public static string RemoteHostBusyMessage(string occupant)
    {
        return !string.IsNullOrEmpty(occupant) ? UiL10n.Format("takeover.busy_named", occupant)
            : UiL10n.Text("takeover.busy_unnamed");
    }
    public static string RemoteAccountBusyTitle => UiL10n.Text("takeover.account_busy_title");
    public static string RemoteAccountBusyMessage(string occupant)
    {
        return !string.IsNullOrEmpty(occupant) ? UiL10n.Format("takeover.account_busy_named", occupant)
            : UiL10n.Text("takeover.account_busy_unnamed");
    }
    public static string RemoteTakeoverAction => UiL10n.Text("takeover.action");
    public static string RemoteTakeoverProgress => UiL10n.Text("takeover.progress");
    public static string RemoteTakenOverTitle => UiL10n.Text("takeover.taken_over_title");
    public static string RemoteTakenOverMessage(string continuedOn)
    {
        return !string.IsNullOrEmpty(continuedOn) ? UiL10n.Format("takeover.taken_over_named", continuedOn)
            : UiL10n.Text("takeover.taken_over_unnamed");
    }
    public static string RemoteTakeoverRateLimitedMessage => UiL10n.Text("takeover.rate_limited");
    public static string RemoteAccountLimitMessage => UiL10n.Text("takeover.account_limit");
    // ── 设备上限提示 ──
    public static string DeviceLimitUpgradeHint(string tier, string code, bool purchaseOpen = false)
    {
        // Only a free tier with the account-host-limit-reached code gets text; purchaseOpen picks
        // the upgrade wording, and every other case is empty.
        return tier == "free" && code == "account-host-limit-reached"
            ? (purchaseOpen ? UiL10n.Text("plan.device_limit_upgrade") : UiL10n.Text("plan.device_limit")) : "";
    }
    // ── 设备标签 ──
    // 拒绝控制/分隔字符；显示前清理并截断到 64。
    [GeneratedRegex("[\\u0000-\\u001f\\u007f-\\u009f\\u2028\\u2029]")]
    private static partial Regex LabelForbidden();
    /// <summary>
    /// Matches runs of the characters JavaScript counts as whitespace so each run collapses to one
    /// space.
    /// </summary>
    [GeneratedRegex(@"[\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]+")]
    private static partial Regex JsWhitespaceRun();
    /// <summary>
    /// A stored label must be 1..64 UTF-16 units, have no leading or trailing JS whitespace per
    /// LoginDevicesContract.JsTrimmed, and contain no control, line or paragraph separator
    /// characters.
    /// </summary>
    public static bool IsDeviceLabel(string? value) =>
        value is not null && value.Length >= 1 && value.Length <= OccupantNameMax &&
        LoginDevicesContract.JsTrimmed(value) && !LabelForbidden().IsMatch(value);
    // 显示前清理 + 截断
    public static string DeviceLabel(string value)
    {
        var cleaned = JsTrim(JsWhitespaceRun().Replace(
            LabelForbidden().Replace(value, " "), " "));
        var builder = new System.Text.StringBuilder();
        var count = 0;
        // count advances once per loop pass, so a kept surrogate pair counts as one character
        // toward the limit of 64.
        for (var i = 0; i < cleaned.Length && count < OccupantNameMax; i++, count++)
        {
            builder.Append(cleaned[i]);
            if (char.IsHighSurrogate(cleaned[i]) && i + 1 < cleaned.Length && char.IsLowSurrogate(cleaned[i + 1]))
                builder.Append(cleaned[++i]); // 不撕裂代理对
        }
        var truncated = builder.ToString();
        // Kept pairs can push the builder past 64 UTF-16 units, so it is cut back to 64.
        if (truncated.Length > OccupantNameMax) truncated = truncated[..OccupantNameMax];
        // Trimmed again because the cut can leave whitespace at the end.
        truncated = JsTrim(truncated);
        // An empty result falls back to the fixed Chinese placeholder text.
        return truncated.Length > 0 ? truncated : "另一台设备";
    }

    /// <summary>
    /// Uses LoginDevicesContract.IsJsSpace instead of string.Trim so the whitespace set follows
    /// JavaScript rules.
    /// </summary>
    private static string JsTrim(string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && LoginDevicesContract.IsJsSpace(value[start])) start++;
        while (end > start && LoginDevicesContract.IsJsSpace(value[end - 1])) end--;
        return value[start..end];
    }
    // ── 目录与报价 ──
    public static readonly AccountPlanCatalogEntry AppleAppStoreProEntry = new("pro", new[]
    {
        new AccountPlanOffer("annual", 9900, 7, true),
        new AccountPlanOffer("monthly-auto", 1280, 7, false)
    });
    /// <summary>App Store 渠道仅 Pro 使用静态目录；其余渠道按目录档位查找报价。
    /// null 表示报价不存在。</summary>
    public static AccountPlanOffer? ChannelOffer(AccountPlanCatalog? catalog, string? provider,
        string tier, string billing) =>
        (provider == AppleAppStoreProvider
            ? tier == "pro" ? AppleAppStoreProEntry : null
            : catalog?.Plans.FirstOrDefault(plan => plan.Tier == tier))?.Offers
        .FirstOrDefault(offer => offer.Billing == billing);
    /// <summary>
    /// A price must be a safe integer from 1 to 1,000,000 minor units.
    /// </summary>
    private static bool Price(JsonNode? value) =>
        JsJson.Num(value) is { } raw && JsJson.IsSafeInteger(raw) && raw >= 1 && raw <= 1_000_000;
    public static AccountPlanCatalog ValidateCatalog(JsonNode? value)
    {
        // The envelope needs exactly three keys, version 3, currency CNY and one or two plan
        // entries.
        if (value is not JsonObject source || !Exact(source, "schemaVersion", "currency", "plans") ||
            JsJson.Num(source["schemaVersion"]) != 3 || JsJson.Str(source["currency"]) != "CNY" ||
            source["plans"] is not JsonArray plans || plans.Count is < 1 or > 2)
            throw new AccountPlanContractException();
        var tiers = new HashSet<string>();
        var entries = new List<AccountPlanCatalogEntry>();
        foreach (var item in plans)
        {
            // Each entry needs exactly tier and offers, a pro or flagship tier not already seen,
            // and one to three offers.
            if (item is not JsonObject plan || !Exact(plan, "tier", "offers") ||
                JsJson.Str(plan["tier"]) is not ("pro" or "flagship") ||
                tiers.Contains(JsJson.Str(plan["tier"])!) ||
                plan["offers"] is not JsonArray offers || offers.Count is < 1 or > 3)
                throw new AccountPlanContractException();
            tiers.Add(JsJson.Str(plan["tier"])!);
            var billings = new HashSet<string?>();
            // Counts offers flagged recommended within this entry; a second one makes the entry
            // invalid.
            var recommended = 0;
            var entryOffers = new List<AccountPlanOffer>();
            foreach (var offerNode in offers)
            {
                // Counted before the shape check so that recommended > 1 below already includes
                // the current offer.
                if (offerNode is JsonObject o0 && JsJson.Bool(o0["recommended"]) == true) recommended++;
                // Each offer needs exactly four keys, a boolean recommended, a known billing kind
                // not repeated in the entry, a valid price, and trialDays as JSON null or an
                // integer 1..31; monthly-once must have null trialDays.
                if (offerNode is not JsonObject offer || !Exact(offer,
                        "billing", "priceMinor", "trialDays", "recommended") ||
                    JsJson.Bool(offer["recommended"]) is null || recommended > 1 ||
                    JsJson.Str(offer["billing"]) is not { } billing || !BillingKinds.Contains(billing) ||
                    billings.Contains(JsJson.JsString(offer["billing"])) || !Price(offer["priceMinor"]) ||
                    (offer["trialDays"] is not null &&
                     (JsJson.Str(offer["billing"]) == "monthly-once" ||
                      JsJson.Num(offer["trialDays"]) is not { } trial ||
                      !JsJson.IsSafeInteger(trial) || trial < 1 || trial > 31)))
                    throw new AccountPlanContractException();
                // Duplicate billing kinds are tracked through JsJson.JsString of the billing
                // value.
                billings.Add(JsJson.JsString(offer["billing"]));
                entryOffers.Add(new AccountPlanOffer(
                    JsJson.Str(offer["billing"])!, (int)JsJson.Num(offer["priceMinor"])!.Value,
                    offer["trialDays"] is null ? null : (int)JsJson.Num(offer["trialDays"])!.Value,
                    (bool)JsJson.Bool(offer["recommended"])!));
            }
            entries.Add(new AccountPlanCatalogEntry(JsJson.Str(plan["tier"])!, entryOffers));
        }
        // Version and currency are fixed here because any other values were rejected above.
        return new AccountPlanCatalog(SchemaVersionV3, "CNY", entries);
    }
    public static string FormatYuan(long minor)
    {
        // Integer division and remainder split minor units into yuan and fen.
        var yuan = minor / 100;
        var fen = minor % 100;
        if (fen == 0) return yuan.ToString(System.Globalization.CultureInfo.InvariantCulture);   // 9900 → "99"
        if (fen % 10 != 0) return $"{yuan}.{fen:D2}";   // 9908 → "99.08"
        return $"{yuan}.{fen / 10}";   // 9990 → "99.9"
    }
    /// <summary>
    /// Localized price plus billing unit; 1290 on monthly-auto formats its amount as 12.9 with the
    /// month unit.
    /// </summary>
    public static string OfferPriceText(AccountPlanOffer offer) =>
        UiL10n.Format("plan.price", FormatYuan(offer.PriceMinor), Unit[offer.Billing]);

    /// <summary>JS Math.round(m/12)（半数向 +∞）。</summary>
    internal static long JsRoundDiv12(int minor) => (long)Math.Floor(minor / 12d + 0.5);

    // ── 状态/续费提醒 ──
    private static string ChinaDay(double untilMs)
    {
        // Shifts the instant by 8 hours so month and day match UTC+8; 16:00 UTC already shows the
        // next day.
        var date = DateTime.UnixEpoch.AddMilliseconds(untilMs + 8 * 3_600_000);
        // Chinese display writes month and day with Chinese markers; other languages use "MMM d"
        // in the UI culture.
        return DisplayLanguage.IsChinese
            ? $"{date.Month} 月 {date.Day} 日" : date.ToString("MMM d", UiL10n.Culture);
    }
    public static string RenewalReminder(
        PlanSubscriptionFacts subscription, double nowMs, string? priceText = null)
    {
        // JsDate.Parse returns milliseconds, with NaN for an unparsable date.
        var until = JsDate.Parse(subscription.ValidUntil);
        // Window in milliseconds: 432,000,000 (5 days) for a trial, 604,800,000 (7 days)
        // otherwise.
        var window = (subscription.IntroductoryTrial == true ? TrialReminderDays : RenewalReminderDays) * 86_400_000;
        // Empty unless expiry is ahead, inside the window, and the state is active, grace or
        // billing-retry; 3 days left outside a trial shows text, 6 days left in a trial does not.
        if (double.IsNaN(until) || double.IsNaN(nowMs) || until <= nowMs || until - nowMs > window ||
            subscription.State is not ("active" or "grace" or "billing-retry")) return "";
        var day = ChinaDay(until);
        var price = !string.IsNullOrEmpty(priceText);
        // In a trial, manual wording applies unless auto-renew is known true; the price variant is
        // used only for non-empty priceText.
        if (subscription.IntroductoryTrial == true)
        {
            if (subscription.AutoRenewEnabled != true)
                return price
                    ? UiL10n.Format("plan.reminder.trial_manual_price", day, priceText)
                    : UiL10n.Format("plan.reminder.trial_manual", day);
            return price
                ? UiL10n.Format("plan.reminder.trial_auto_price", day, priceText)
                : UiL10n.Format("plan.reminder.trial_auto", day);
        }
        // Outside a trial, auto-renew true gives auto wording, while false or null fall to manual
        // wording.
        if (subscription.AutoRenewEnabled == true)
            return price
                ? UiL10n.Format("plan.reminder.auto_price", day, priceText)
                : UiL10n.Format("plan.reminder.auto", day);
        return price
            ? UiL10n.Format("plan.reminder.manual_price", day, priceText)
            : UiL10n.Format("plan.reminder.manual", day);
    }

    // ── 购买界面文案 ──
    public static string PageTitle => UiL10n.Text("plan.page_title");
    // 比较表：行名、免费档、付费档。
    public static IReadOnlyList<(string Row, string Free, string Pro)> ComparisonRows => new[]
    {
        (UiL10n.Text("plan.comparison.quality"), UiL10n.Text("plan.comparison.quality_free"),
            UiL10n.Text("plan.comparison.quality_pro")),
        (UiL10n.Text("plan.comparison.lan_quality"), UiL10n.Text("plan.comparison.lan_quality_value"),
            UiL10n.Text("plan.comparison.lan_quality_value")),
        (UiL10n.Text("plan.comparison.computers"), UiL10n.Text("plan.comparison.one_computer"),
            UiL10n.Text("plan.comparison.max_computers")),
        (UiL10n.Text("plan.comparison.terminals"), UiL10n.Text("plan.comparison.free_terminals"),
            UiL10n.Text("plan.comparison.eight_terminals")),
        (UiL10n.Text("plan.comparison.relay"), UiL10n.Text("plan.comparison.relay_free"),
            UiL10n.Text("plan.comparison.relay_pro")),
        (UiL10n.Text("plan.comparison.notifications"), null, null),
        (UiL10n.Text("plan.comparison.voice"), null, null),
        (UiL10n.Text("plan.comparison.replies"), null, null),
        (UiL10n.Text("plan.comparison.audio"), null, null),
        (UiL10n.Text("plan.comparison.power"), null, null),
        (UiL10n.Text("plan.comparison.handoff"), null, null),
    };
    public static string QualityFootnote => UiL10n.Text("plan.quality_footnote");
    public static string BetaNotice => UiL10n.Text("plan.beta");

    /// <summary>
    /// Same amount as OfferPriceText but with a literal yen sign, so annual 29900 gives ¥299
    /// followed by the year unit.
    /// </summary>
    public static string OfferPriceYen(AccountPlanOffer offer) =>
        "¥" + FormatYuan(offer.PriceMinor) + "/" + Unit[offer.Billing];
    /// <summary>
    /// A trial offer shows trial-days wording and ignores priceYen; only offers without trial show
    /// the price.
    /// </summary>
    public static string PurchaseButton(int? trialDays, string priceYen) => trialDays is int days
        ? UiL10n.Format("plan.purchase_trial", days)
        : UiL10n.Format("plan.purchase_subscribe", priceYen);
    /// <summary>
    /// Auto-renew channels show the post-trial price note for trials and cancel wording otherwise;
    /// other channels show no-charge trial or one-time wording.
    /// </summary>
    public static string PurchaseNote(int? trialDays, string priceYen,
        bool autoRenewChannel = true) => autoRenewChannel
            ? (trialDays is null
                ? UiL10n.Text("plan.renew_cancel")
                : UiL10n.Format("plan.purchase_note", priceYen))
            : (trialDays is null
                ? UiL10n.Text("plan.once_no_renew")
                : UiL10n.Text("plan.trial_no_charge"));

    public static (string Membership, string Countdown, string Continuation) Status(
        PlanSubscriptionFacts? subscription, double nowMs, string? priceText = null,
        string? billingName = null, bool autoRenewChannel = true)
    {
        // A null subscription counts as member, not trial, and returns empty countdown and
        // continuation.
        var trial = subscription?.IntroductoryTrial == true;
        var membership = trial ? StatusTrial : StatusMember;
        var until = subscription is null ? double.NaN : JsDate.Parse(subscription.ValidUntil);
        // An unparsable ValidUntil likewise yields only the membership label.
        if (subscription is null || double.IsNaN(until))
            return (membership, "", "");
        var date = ChinaDay(until);
        var price = !string.IsNullOrEmpty(priceText);
        if (trial)
        {
            // 剩余天数向上取整，不小于 0；+ 0d 消去 -0。
            var days = Math.Max(0, Math.Ceiling((until - nowMs) / 86_400_000)) + 0d;
            // Auto-renew true gives auto wording; otherwise auto-renew channels separate
            // explicitly false (no renewal) from unknown (trial ends), and other channels use
            // manual wording with optional price.
            var continuation = subscription.AutoRenewEnabled != true
                ? (autoRenewChannel
                    ? (subscription.AutoRenewEnabled == false
                        ? UiL10n.Format("plan.status.trial_no_renew", date)
                        : UiL10n.Format("plan.status.trial_end", date))
                    : (price
                        ? UiL10n.Format("plan.status.trial_manual_price", date, priceText)
                        : UiL10n.Format("plan.status.trial_manual", date)))
                : (price
                    ? UiL10n.Format("plan.status.trial_auto_price", date, priceText)
                    : UiL10n.Format("plan.status.trial_auto", date));
            // Days left round up and never go below zero, so 1.2 days shows 2 and an expired trial
            // shows 0.
            return (membership, UiL10n.Format("plan.days_left", days.ToString(System.Globalization.CultureInfo.InvariantCulture)), continuation);
        }
        // Outside a trial, billing-retry overrides everything; otherwise false, null and true
        // auto-renew pick no-renew, valid-until and auto wording, and the middle slot carries
        // billingName.
        var expiry = subscription.State == "billing-retry"
            ? UiL10n.Text("plan.billing_retry")
            : subscription.AutoRenewEnabled != true
            ? UiL10n.Format(subscription.AutoRenewEnabled == false
                ? "plan.status.no_renew" : "plan.status.valid_until", date)
            : (price
                ? UiL10n.Format("plan.status.auto_price", date, priceText)
                : UiL10n.Format("plan.status.auto", date));
        return (membership, billingName ?? "", expiry);
    }

    /// <summary>
    /// Limit 1 uses fixed wording and other limits format the number; the upgrade variant needs
    /// free tier with purchase open.
    /// </summary>
    public static string TerminalLimitMessage(int limit, string tier, bool purchaseOpen = false) => limit == 1
        ? UiL10n.Text(tier == "free" && purchaseOpen
            ? "plan.terminal_limit_upgrade_one" : "plan.terminal_limit_one")
        : UiL10n.Format(tier == "free" && purchaseOpen
            ? "plan.terminal_limit_upgrade" : "plan.terminal_limit", limit);
}

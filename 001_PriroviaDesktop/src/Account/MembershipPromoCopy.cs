/*
 * Validates and holds server-supplied upgrade banner text in Simplified Chinese and English, and
 * fills its price placeholders for display. Validate checks the JSON body's shape and revision,
 * then runs each language object through Language, which applies PlainText, placeholder and
 * per-language length limits. ToJson writes the shape Validate reads. At display time For picks a
 * language and Fill substitutes values, rechecking length because the filled values count toward
 * the limit.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed partial record MembershipPromoCopy(
    long Revision,
    PromoBannerText ZhHans,
    PromoBannerText En)
{
    public const string Path = "/v1/membership/promo";
    public const int SchemaVersion = 1;
    public const int MaxResponseBytes = 16 * 1024;
    public const string ZhHansKey = "zh-Hans";
    public const string EnKey = "en";
    public const string SavePercent = "{savePercent}";
    public const string YearlyPrice = "{yearlyPrice}";
    public const string MonthlyEquivalent = "{monthlyEquivalent}";
    public const int ZhHeadlineMax = 24;
    public const int EnHeadlineMax = 40;
    public const int ZhActionMax = 6;
    public const int EnActionMax = 14;
    private const int MaxLanguages = 16;

    /// <summary>
    /// Needs a lowercase two- or three-letter code with up to two hyphenated subtags, such as
    /// "zh-Hans"; "EN" fails because case is not ignored.
    /// </summary>
    [GeneratedRegex(@"^[a-z]{2,3}(?:-[A-Za-z0-9]{2,8}){0,2}\z")]
    private static partial Regex LanguageKey();

    [GeneratedRegex(@"\{savePercent\}|\{yearlyPrice\}|\{monthlyEquivalent\}")]
    private static partial Regex KnownPlaceholder();

    [GeneratedRegex(
        @"://|www\.|(?:^|[^a-z0-9-])[a-z0-9-]+\.(?:com|cn|net|org|io|app|dev|me|co|top|xyz|info|link|site|cc|tv)(?:$|[^a-z0-9])",
        RegexOptions.IgnoreCase)]
    private static partial Regex LinkLike();

    public static readonly MembershipPromoCopy Defaults = new(
        1,
        new PromoBannerText("专业版年付立省{savePercent}%", "升级专业版，解锁更多电脑和终端", "马上开通"),
        new PromoBannerText("Pro yearly: save {savePercent}%", "Upgrade to Pro", "Get Pro"));

    // Known-language accessor. Unknown languages choose English.
    public PromoBannerText For(string language) => IsChinese(language) ? ZhHans : En;
    /// <summary>
    /// Any prefix "zh" in any case, including "zh-Hant", counts as Chinese.
    /// </summary>
    public static bool IsChinese(string language) => language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    // Text-element count, never UTF-16 code units.
    public static int Length(string text) => new StringInfo(text).LengthInTextElements;

    public static int HeadlineMax(string language) => IsChinese(language) ? ZhHeadlineMax : EnHeadlineMax;

    public static bool PlainText(string text)
    {
        // Null, empty, or text with leading or trailing whitespace fails before the character
        // scan.
        if (string.IsNullOrEmpty(text) || text.Trim() != text)
        {
            return false;
        }
        // Each UTF-16 unit is tested alone, so any surrogate pair, such as an emoji, fails the
        // Surrogate check.
        foreach (var ch in text)
        {
            var category = char.GetUnicodeCategory(ch);
            var control = char.IsControl(ch) ||
                category is UnicodeCategory.Control or UnicodeCategory.Surrogate or
                    UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
                    UnicodeCategory.Format or UnicodeCategory.OtherNotAssigned or UnicodeCategory.PrivateUse;
            if (control || ch is '<' or '>' or '‹' or '›' or '＜' or '＞')
            {
                return false;
            }
        }
        return !LinkLike().IsMatch(text);
    }

    /// <summary>
    /// Known placeholders are stripped before the brace and length checks, so an unknown "{x}"
    /// fails while the known ones count as zero: "Pro yearly: save {savePercent}%" counts 18
    /// elements against 40.
    /// </summary>
    public static bool ValidHeadline(string text, string language) =>
        PlainText(text) &&
        !KnownPlaceholder().Replace(text, "").Any(c => c is '{' or '}') &&
        Length(KnownPlaceholder().Replace(text, "")) <= HeadlineMax(language);

    private static bool ValidFixed(string text, int max) =>
        PlainText(text) && !text.Any(c => c is '{' or '}') && Length(text) <= max;

    private static PromoBannerText? Language(JsonNode? node, string language)
    {
        if (node is not JsonObject obj || !JsJson.HasExactKeys(obj, ["headline", "fallbackHeadline", "action"]))
        {
            return null;
        }
        var headline = JsJson.Str(obj["headline"]);
        var fallback = JsJson.Str(obj["fallbackHeadline"]);
        var action = JsJson.Str(obj["action"]);
        var zh = IsChinese(language);
        // Fallback headline and action allow no braces at all; the fallback shares the headline
        // limit (24 or 40), the action gets 6 or 14.
        return ValidHeadline(headline, language) &&
            ValidFixed(fallback, zh ? ZhHeadlineMax : EnHeadlineMax) &&
            ValidFixed(action, zh ? ZhActionMax : EnActionMax)
            ? new PromoBannerText(headline, fallback, action)
            : null;
    }

    public static MembershipPromoCopy? Validate(JsonNode? value)
    {
        // Every banner key must match LanguageKey with an object value, even for languages other
        // than zh-Hans and en, which are then ignored.
        if (value is not JsonObject root ||
            !JsJson.HasExactKeys(root, ["schemaVersion", "revision", "banner"]) ||
            JsJson.Num(root["schemaVersion"]) != SchemaVersion ||
            JsJson.Num(root["revision"]) is not { } revision ||
            !JsJson.IsSafeInteger(revision) || revision < 1 ||
            root["banner"] is not JsonObject banner || banner.Count > MaxLanguages ||
            banner.Any(pair => !LanguageKey().IsMatch(pair.Key) || pair.Value is not JsonObject))
        {
            return null;
        }
        var defaults = Defaults;
        // An absent language falls back to Defaults, but a present one failing Language makes the
        // whole result null.
        var zh = banner.ContainsKey(ZhHansKey) ? Language(banner[ZhHansKey], ZhHansKey) : defaults.ZhHans;
        var en = banner.ContainsKey(EnKey) ? Language(banner[EnKey], EnKey) : defaults.En;
        return zh is null || en is null ? null :
            new MembershipPromoCopy((long)revision, zh, en);
    }

    public JsonObject ToJson() => new()
    {
        ["schemaVersion"] = SchemaVersion,
        ["revision"] = Revision,
        ["banner"] = new JsonObject
        {
            [ZhHansKey] = new JsonObject
            {
                ["headline"] = ZhHans.Headline,
                ["fallbackHeadline"] = ZhHans.FallbackHeadline,
                ["action"] = ZhHans.Action
            },
            [EnKey] = new JsonObject
            {
                ["headline"] = En.Headline,
                ["fallbackHeadline"] = En.FallbackHeadline,
                ["action"] = En.Action
            }
        }
    };

    public bool HeadlineHasPercent(string language) => For(language).Headline.Contains(SavePercent, StringComparison.Ordinal);

    // Shared `{savePercent}`, `{yearlyPrice}`, and derived `{monthlyEquivalent}` only.
    public static string? Fill(string headline, string language, int percent, long yearlyMinor)
    {
        // Prices get a "¥" prefix; the monthly figure rounds up, so 1000 minor units become (1000
        // + 11) / 12 = 84, and zero or less gives 0.
        var label = headline
            .Replace(SavePercent, percent.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace(YearlyPrice, "¥" + AccountPlans.FormatYuan(yearlyMinor), StringComparison.Ordinal)
            .Replace(MonthlyEquivalent, "¥" + AccountPlans.FormatYuan(MonthlyEquivalentMinor(yearlyMinor)), StringComparison.Ordinal);
        // Returns null when filling pushes past the limit: percent 25 turns the default English
        // headline into "Pro yearly: save 25%", 20 elements.
        return Length(label) <= HeadlineMax(language) ? label : null;
    }

    // One twelfth of the yearly price, rounded up to whole minor units.
    public static long MonthlyEquivalentMinor(long yearlyMinor) =>
        yearlyMinor > 0 ? (yearlyMinor + 11) / 12 : 0;

    /// <summary>
    /// Both languages must fit, so one overlong fill rejects the values.
    /// </summary>
    public bool FillsWithin(int percent, long yearlyMinor) =>
        Fill(ZhHans.Headline, ZhHansKey, percent, yearlyMinor) is not null &&
        Fill(En.Headline, EnKey, percent, yearlyMinor) is not null;
}

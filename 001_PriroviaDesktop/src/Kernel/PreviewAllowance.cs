/*
 * Turns a JSON object into a preview allowance, or returns null unless it has exactly the four
 * keys, safe-integer relay figures with a budget from zero to the daily limit, a rate of at least
 * one, and a reset string the date checks accept.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Kernel;

// Usage facts the kernel currently allows for preview. All byte counts integral.
public sealed record PreviewAllowance(
    long RelayBudgetBytes,
    long RelayDailyLimitBytes,
    long RelayBytesPerSecond,
    string ResetsAt)
{
    public static PreviewAllowance? Read(JsonNode? node)
    {
        if (node is not JsonObject o || !JsJson.HasExactKeys(o, "relayBudgetBytes", "relayDailyLimitBytes",
                "relayBytesPerSecond", "resetsAt")) return null;
        double? Integer(string key) => o[key] is JsonValue ? JsJson.Num(o[key]) is { } n && JsJson.IsSafeInteger(n) ? n : null : null;
        if (Integer("relayBudgetBytes") is not { } budget || Integer("relayDailyLimitBytes") is not { } cap ||
            Integer("relayBytesPerSecond") is not { } bps || budget < 0 || budget > cap || bps < 1) return null;
        var resets = JsJson.Str(o["resetsAt"]);
        // The round trip rejects a reset string that parses but differs from its own ISO
        // rendering.
        if (resets is null || JsDate.FixedTime(resets) is null || JsDate.ToIsoString(JsDate.Parse(resets)) != resets) return null;
        return new PreviewAllowance((long)budget, (long)cap, (long)bps, resets);
    }
}

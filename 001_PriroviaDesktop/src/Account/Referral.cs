/*
 * Turns referral JSON into ReferralStatus values and back, and builds the bind request body. Parse
 * reads a server reply and needs schemaVersion 1. ToJson and FromJson round-trip a status in a
 * flat shape with no schema field. A bad state, remaining-day count or binding turns the whole
 * status into Unavailable, while a bad perk day count falls back to 0.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed record ReferralBinding(string PartnerName, string Code, int PerkDays);
public sealed record ReferralStatus(bool Available, string? State = null, int? RemainingDays = null, int PerkDays = 0,
    ReferralBinding? Binding = null)
{
    public bool CanBind => Available && State == Referral.CanBind;
    /// <summary>
    /// A status in the bound state with no binding still reports false here.
    /// </summary>
    public bool Bound => Available && State == Referral.BoundState && Binding != null;
    public static readonly ReferralStatus Unavailable = new(false);
}
public sealed record ReferralBindResult(ReferralBinding? Binding, string? ErrorCode)
{ public bool Ok => Binding != null; }

public static partial class Referral
{
    public const string Platform = "windows";
    public const string MePath = "/v1/referral/me?platform=windows";
    public const string BindPath = "/v1/referral/bind";
    public const string CanBind = "can-bind", BoundState = "bound", Expired = "expired";
    public const string AuthRequiredCode = "referral-auth-required";
    public const string FailedCode = "referral-bind-failed";
    public const string DisabledCode = "referral-disabled";
    public const int MaxCodeLength = 24;
    // Uppercase A-Z/0-9 plus hyphen, 4..24 after normalization.
    public static string NormalizeCode(string text) => new(text.ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z'
        || c is >= '0' and <= '9' || c == '-').Take(MaxCodeLength).ToArray());
    /// <summary>
    /// NormalizeCode only trims to 24 characters, so this sets the lower bound: "ab-1" becomes
    /// "AB-1" and passes, but "a1" becomes "A1" and fails for being shorter than 4.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Z0-9-]{4,24}\\z")]
    public static partial System.Text.RegularExpressions.Regex CodeFormat();
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9._:-]{16,128}\\z")]
    public static partial System.Text.RegularExpressions.Regex DeviceIdFormat();
    /// <summary>
    /// Error codes must start with a lowercase letter or digit and be at most 64 characters in all.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}\\z")]
    private static partial System.Text.RegularExpressions.Regex ErrorCodeFormat();

    /// <summary>
    /// Returns null unless the node passes JsJson's number and safe-integer checks and lies within
    /// min..max inclusive. For remainingDays, 366 is kept and 367 gives null.
    /// </summary>
    private static int? Integer(JsonNode? node, int min, int max)
    {
        var n = JsJson.Num(node); if (n == null || !JsJson.IsSafeInteger(n) || n < min || n > max) return null; return (int)n;
    }
    /// <summary>
    /// Length is checked after trimming, so whitespace-only text gives null and padding does not
    /// count toward max.
    /// </summary>
    private static string? Name(JsonNode? node, int max)
    {
        var raw = JsJson.Str(node)?.Trim();
        return raw is { Length: > 0 } && raw.Length <= max ? raw : null;
    }
    public static ReferralBinding? ParseBinding(JsonNode? node)
    {
        if (node is not JsonObject binding) return null;
        var name = Name(binding["partnerName"], 64);
        var code = Name(binding["code"], 64);
        if (name == null || code == null) return null;
        // A missing or JSON-null perkDays means 0 days. A value that is present but out of range
        // rejects the whole binding.
        int? days = binding["perkDays"] == null ? 0 : Integer(binding["perkDays"], 0, 3660);
        if (days is not { } resolved) return null; return new ReferralBinding(name, code, resolved);
    }
    public static ReferralStatus Parse(JsonNode? value)
    {
        // Both checks are strict: schemaVersion must be exactly 1 and available must be the
        // boolean true.
        if (value is not JsonObject root || JsJson.Num(root["schemaVersion"]) != 1 || JsJson.Bool(root["available"]) != true)
            return ReferralStatus.Unavailable;
        switch (JsJson.Str(root["state"])) {
            case CanBind:
                var days = Integer(root["remainingDays"], 1, 366);
                var perkObject = root["perk"] as JsonObject;
                var offered = perkObject != null && JsJson.Bool(perkObject["offered"]) == true;
                // Perk days count only when perk.offered is true. An invalid day count then
                // becomes 0 rather than failing the status.
                var perkDays = offered ? (Integer(perkObject!["days"], 1, 3660) ?? 0) : 0;
                // A can-bind status with no valid 1..366 remaining-day count is reported as
                // Unavailable.
                return days == null ? ReferralStatus.Unavailable : new(true, CanBind, days, perkDays);
            case BoundState:
                var binding = ParseBinding(root["binding"]); return binding == null ? ReferralStatus.Unavailable
                    : new(true, BoundState, null, 0, binding);
            case Expired: return new(true, Expired);
            default: return ReferralStatus.Unavailable;
        }
    }
    public static JsonObject BindBody(string code, string? clientBuild, string? deviceId)
    {
        var body = new JsonObject { ["code"] = code, ["platform"] = Platform };
        // clientBuild is sent only as 1 to 16 ASCII digits, and deviceId only when it matches
        // DeviceIdFormat. Either one is left out otherwise. The code itself is not checked here.
        if (clientBuild is { Length: > 0 and <= 16 } build && build.All(char.IsAsciiDigit))
            body["clientBuild"] = build;
        if (deviceId != null && DeviceIdFormat().IsMatch(deviceId)) body["deviceId"] = deviceId;
        return body;
    }
    public static string? ErrorCode(JsonNode? value)
    {
        // Reads error.code from a failure body and gives null if the shape is wrong or the code
        // fails ErrorCodeFormat.
        var error = (value as JsonObject)?["error"] as JsonObject;
        var code = error == null ? null : JsJson.Str(error["code"]);
        return code != null && ErrorCodeFormat().IsMatch(code) ? code : null;
    }
    /// <summary>
    /// No schemaVersion is written and perkDays sits at the top level, so Parse rejects this output
    /// and it must be read back with FromJson.
    /// </summary>
    public static JsonObject ToJson(ReferralStatus status) => new JsonObject {
        ["available"] = status.Available, ["state"] = status.State,
        ["remainingDays"] = status.RemainingDays, ["perkDays"] = status.PerkDays,
        ["binding"] = ToJson(status.Binding) };
    public static JsonObject? ToJson(ReferralBinding? binding) => binding == null ? null : new JsonObject {
        ["partnerName"] = binding.PartnerName, ["code"] = binding.Code, ["perkDays"] = binding.PerkDays };

    public static ReferralStatus FromJson(JsonNode? node)
    {
        // Unlike Parse, perkDays is read from the top level, and an invalid value becomes 0.
        if (node is not JsonObject root || JsJson.Bool(root["available"]) != true) return ReferralStatus.Unavailable;
        switch (JsJson.Str(root["state"])) {
            case CanBind:
                return Integer(root["remainingDays"], 1, 366) is { } days
                    ? new(true, CanBind, days, Integer(root["perkDays"], 0, 3660) ?? 0)
                    : ReferralStatus.Unavailable;
            case BoundState: return ParseBinding(root["binding"]) is { } bound ? new(true, BoundState, null, 0, bound) : ReferralStatus.Unavailable;
            case Expired: return new(true, Expired);
            default: return ReferralStatus.Unavailable;
        }
    }
}

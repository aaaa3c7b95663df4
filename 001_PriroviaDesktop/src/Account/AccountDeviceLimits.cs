using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Account;

/// <summary>
/// The account's device-limit refusals of a device claim: which codes they are, how a refusal body
/// names its limit, and the line shown for it.
/// </summary>
public static class AccountDeviceLimits
{
    private static readonly string[] LimitCodes =
    [
        "account-host-limit-reached",
        "account-device-directory-full",
        "account-device-directory-account-full"
    ];

    public static bool IsLimitCode(string? code) => code is not null && LimitCodes.Contains(code, StringComparer.Ordinal);

    /// <summary>
    /// Reads a schemaVersion-1 error body whose code is a limit code; the limit in force is kept
    /// only when it is a whole number from 1 to 10,000. Any other body gives null.
    /// </summary>
    public static (string Code, int? Current)? ParseFailure(string raw)
    {
        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(raw), out var document)
            || document is not JsonObject obj || JsJson.Num(obj["schemaVersion"]) != 1
            || obj["error"] is not JsonObject error || JsJson.Str(error["code"]) is not { } code || !IsLimitCode(code))
            return null;
        var limit = JsJson.Num(error["limit"]);
        return (code, JsJson.IsSafeInteger(limit) && limit is >= 1 and <= 10_000 ? (int)limit!.Value : null);
    }

    public static string Message(string code, int? limit) => limit is { } count
        ? UiL10n.Format("device.limit_reached_count", count)
        : UiL10n.Text("device.limit_reached");
}

/// <summary>A device claim refused because the account is at its device limit.</summary>
public sealed class AccountDeviceLimitException(string code, int? limit)
    : AccountDeviceContractException(code, "账号设备数量已达上限。")
{
    /// <summary>The account's device limit, when the refusal named one.</summary>
    public int? Limit { get; } = limit;
}

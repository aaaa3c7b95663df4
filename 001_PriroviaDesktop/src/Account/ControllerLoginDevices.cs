using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Account;

/// <summary>
/// The controller's login-device helpers: the input gates, the failure classification with
/// attempts left and retry seconds, the desktop osVersion label for the client-info report, and
/// the merge that carries a pending account-device removal notice into a view.
/// </summary>
public static partial class ControllerLoginDevices
{
    [GeneratedRegex(@"^[0-9]{6}\z")]
    private static partial Regex Code6();

    /// <summary>True for a well-formed device id.</summary>
    public static bool IsLoginDeviceId(string? value) =>
        value is not null && AccountRules.DeviceId().IsMatch(value);

    public static bool IsLoginDeviceCode(string? value) =>
        value is not null && Code6().IsMatch(value);

    /// <summary>The contract error code (or a generic fallback) plus attemptsLeft and
    /// retryAfterSeconds, each only when the error is a LoginDeviceRequestException and the value
    /// is in range.</summary>
    public static (string Code, int? AttemptsLeft, int? RetryAfterSeconds) Failure(Exception error)
    {
        // Any ContractException whose code fits the service-code pattern keeps that code; every
        // other exception becomes the generic code.
        var code = error is Prirovia.Desktop.Protocol.ContractException contract
            && AccountRules.ServiceCode().IsMatch(contract.Code)
            ? contract.Code : "login-device-operation-failed";
        var failure = (error as LoginDeviceRequestException)?.Failure;
        int? attempts = ((failure?.AttemptsLeft) is { } a && a >= 0 && a <= 5) ? a : null;
        // Unlike ParseFailure this accepts 0 seconds, so a zero retry that arrives here unparsed
        // is kept.
        int? retry = ((failure?.RetryAfterSeconds) is { } r && r >= 0 && r <= 3600) ? r : null;
        return (code, attempts, retry);
    }

    /// <summary>The client-info osVersion label: "win32" tells Windows 10 from 11 by build
    /// number, "darwin" derives the macOS major version from the Darwin kernel release,
    /// "linux" reports "Linux", and any other platform reports none.</summary>
    public static string? DesktopOsVersion(string platform, string release)
    {
        var parts = release.Split('.').Select(ParseIntPrefix).ToArray();
        switch (platform)
        {
            case "win32":
                // Windows 11 still reports major version 10 and is told apart only by its build
                // number: release "10.0.22631" gives "Windows 11", and "10.0.19045" gives "Windows
                // 10".
                if (parts.Length > 0 && parts[0] == 10 && parts.Length > 2 && parts[2] is { } build)
                    return build >= 22000 ? "Windows 11" : "Windows 10";
                return "Windows";
            case "darwin":
            {
                // A null or missing major is treated as 0, which falls into the bare "macOS"
                // label.
                var major = parts.Length > 0 ? parts[0] ?? 0 : 0;
                // Darwin major minus 9 gives the macOS major: kernel 23.x gives "macOS 14". The 20
                // to 60 window covers releases from macOS 11 on.
                return major is >= 20 and <= 60 ? $"macOS {major - 9}" : "macOS";
            }
            case "linux":
                return "Linux";
            default:
                return null;
        }
    }

    /// <summary>JS parseInt's longest leading integer of a dotted build component.</summary>
    private static int? ParseIntPrefix(string part)
    {
        var trimmed = part.TrimStart();
        var sign = 1;
        // One leading sign is honoured, as parseInt does; "-5" parses to -5.
        if (trimmed.StartsWith('-')) { sign = -1; trimmed = trimmed[1..]; }
        else if (trimmed.StartsWith('+')) trimmed = trimmed[1..];
        var digits = new string(trimmed.TakeWhile(char.IsAsciiDigit).ToArray());
        // At most nine digits so int.Parse cannot overflow; longer runs give null instead of a
        // truncated value.
        return digits.Length is > 0 and <= 9 ? sign * int.Parse(digits, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>The desktop's client-info: desktop form factor, osVersion derived from the host
    /// platform, no model.</summary>
    public static JsonObject DesktopClientInfo(string platform, string release) => new()
    {
        ["formFactor"] = "desktop",
        ["osVersion"] = DesktopOsVersion(platform, release),
        ["model"] = null,
    };

    /// <summary>
    /// Carries a pending removal notice into a view that is not signed in and has none of its
    /// own; a view already holding a notice is kept as it is.
    /// </summary>
    public static DesktopAccountView ViewWithRemovalNotice(
        DesktopAccountView view, (bool, JsonObject?) notice)
    {
        // A view that already holds a removal notice keeps it, even when a newer notice is
        // pending.
        if (view.DeviceRemoved.Item1) return view;
        if (!notice.Item1 || view.Status == "signed-in") return view;
        // The notice is cloned so the view does not share a JSON node with the caller's copy.
        return view with { DeviceRemoved = (true, (JsonObject?)notice.Item2?.DeepClone()) };
    }
}

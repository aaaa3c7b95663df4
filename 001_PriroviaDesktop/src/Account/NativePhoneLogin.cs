/*
 * Gathers the phone login helpers. Source-generated regexes check phone numbers, six-digit codes,
 * client ids, OIDC issuer paths and token characters. The class also builds phone-login failures
 * and maps failure codes to localized messages. The login client calls these while it is built,
 * when it sends a code and when it verifies one.
 */
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Account;

public sealed record NativePhoneLoginView(string Step, string MaskedPhone, bool Busy, double ResendAt);

public static partial class PhoneLogin
{
    public const string Scope = "openid profile phone offline_access";

    private static Regex Mainland() => MainlandRegex();

    /// <summary>
    /// Matches eleven digits: a 1, then a digit from 3 to 9, then nine more. The \z anchor sits at
    /// the very end, so a trailing newline is refused.
    /// </summary>
    [GeneratedRegex("^1[3-9][0-9]{9}\\z")]
    private static partial Regex MainlandRegex();

    private static Regex Code6() => Code6Regex();

    [GeneratedRegex("^[0-9]{6}\\z")]
    private static partial Regex Code6Regex();

    /// <summary>
    /// Every failure shares one generic message, so only the code tells them apart.
    /// </summary>
    public static AccountDeviceContractException Failure(string code) =>
        new(code, "手机号登录未完成。");

    /// <summary>
    /// Returns the delay only for the rate-limited exception type; any other error, or null, gives
    /// null.
    /// </summary>
    public static int? RetryAfterSeconds(Exception? error) => error is PhoneLoginRateLimitedException rate
        ? rate.RetryAfterSeconds
        : null;

    public static string NormalizePhone(string? value)
    {
        // The 32-character cap applies to the raw input, before separators are removed.
        if (value is null || value.Length > 32)
        {
            throw Failure("phone-login-invalid-number");
        }
        // Spaces and hyphens are removed before the +86 prefix is checked, so "+86 138-0000-0000"
        // becomes 13800000000.
        var normalized = value.Replace(" ", "").Replace("-", "");
        if (normalized.StartsWith("+86", StringComparison.Ordinal))
        {
            normalized = normalized[3..];
        }
        if (normalized.Length != 11 || !Mainland().IsMatch(normalized))
        {
            throw Failure("phone-login-invalid-number");
        }
        return normalized;
    }

    public static bool IsSixDigitCode(string? code) =>
        code is { Length: 6 } && Code6().IsMatch(code);

    internal static Regex ClientIdPattern() => ClientIdRegex();

    [GeneratedRegex("^[A-Za-z0-9._~-]{8,160}\\z")]
    private static partial Regex ClientIdRegex();

    internal static Regex OidcPath() => OidcPathRegex();

    [GeneratedRegex("^/oidc/?\\z")]
    private static partial Regex OidcPathRegex();

    internal static Regex SecretForbidden() => SecretForbiddenRegex();

    /// <summary>
    /// Matches any whitespace or control character; IsPlausibleToken rejects any token that
    /// contains one.
    /// </summary>
    [GeneratedRegex("[\\s\\u0000-\\u001f\\u007f]")]
    private static partial Regex SecretForbiddenRegex();

    public static string? ErrorMessage(string code, int? deviceLimit = null, int? retryAfterSeconds = null)
    {
        // Device-limit codes are handed off first, so they never reach the switch below.
        if (AccountDeviceLimits.IsLimitCode(code))
        {
            return AccountDeviceLimits.Message(code, deviceLimit);
        }
        // Delays of 1 to 60 seconds are shown in seconds. Longer ones, up to an hour, round up to
        // whole minutes: 61 seconds gives (61 + 59) / 60 = 2. Missing or out-of-range delays fall
        // through to the plain rate-limited text.
        if (code == "phone-login-rate-limited" && retryAfterSeconds is { } seconds && seconds >= 1 && seconds <= 3600)
        {
            return seconds <= 60
                ? Ui.UiL10n.Format("login.error.rate_limited_seconds", seconds)
                : Ui.UiL10n.Format("login.error.rate_limited_minutes", (seconds + 59) / 60);
        }
        // Any code not listed gets the generic unavailable message.
        return code switch
        {
            "phone-login-invalid-number" => Ui.UiL10n.Text("login.error.invalid_number"),
            "phone-login-invalid-code" => Ui.UiL10n.Text("login.error.invalid_code"),
            "phone-login-rate-limited" => Ui.UiL10n.Text("login.error.rate_limited"),
            "phone-login-code-rejected" => Ui.UiL10n.Text("login.error.code_rejected"),
            "phone-login-signin-rejected" => Ui.UiL10n.Text("login.error.signin_rejected"),
            "phone-login-invalid-response" => Ui.UiL10n.Text("login.error.invalid_response"),
            "phone-login-expired" => Ui.UiL10n.Text("login.error.expired"),
            "phone-login-cancelled" => Ui.UiL10n.Text("login.error.cancelled"),
            "phone-login-send-rejected" => Ui.UiL10n.Text("login.error.send_rejected"),
            "phone-login-sms-unavailable" => Ui.UiL10n.Text("login.error.sms_unavailable"),
            "phone-login-network" => Ui.UiL10n.Text("login.error.network"),
            "phone-login-busy" => Ui.UiL10n.Text("login.error.busy"),
            "phone-login-account-conflict" => Ui.UiL10n.Text("login.error.account_conflict"),
            "phone-login-account-deleting" => Ui.UiL10n.Text("login.error.account_deleting"),
            _ => Ui.UiL10n.Text("login.error.unavailable")
        };
    }
}

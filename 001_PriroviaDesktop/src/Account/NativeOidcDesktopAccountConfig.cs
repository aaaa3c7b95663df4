/*
 * Builds the desktop OIDC account configuration from environment variables, returning null when
 * none of the five required keys is set. Those required keys are all-or-nothing, so a partial set
 * throws. Optional keys then refine the result: prompt, max age and loopback port are validated
 * and rejected through contract exceptions, and empty optional values become null or defaults.
 */
using System.Globalization;

namespace Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

public sealed record NativeOidcDesktopAccountConfig(
    string AccountBaseUrl,
    NativeOidcConfig Oidc,
    int CallbackPort,
    string? CallbackPath = null)
{
    /// <summary>
    /// FromEnvironment reads these by index, so the order matters: parsed[0] is the account base
    /// URL and parsed[4] is the client id.
    /// </summary>
    private static readonly string[] Keys =
    [
        "AICODING_ACCOUNT_BASE_URL",
        "AICODING_OIDC_ISSUER",
        "AICODING_OIDC_AUTHORIZATION_ENDPOINT",
        "AICODING_OIDC_TOKEN_ENDPOINT",
        "AICODING_OIDC_CLIENT_ID"
    ];

    public static NativeOidcDesktopAccountConfig? FromEnvironment(IReadOnlyDictionary<string, string> environment)
    {
        // Missing or null values read as empty and present ones are trimmed, so a value of only
        // whitespace counts as unset.
        string Read(string key)
        {
            if (!environment.TryGetValue(key, out var raw) || raw is null)
            {
                return "";
            }

            return raw.Trim();
        }

        var parsed = Keys.Select(Read).ToArray();
        if (parsed.All(value => value == ""))
        {
            return null;
        }

        if (parsed.Any(value => value == ""))
        {
            throw new AccountDeviceContractException(
                "incomplete-native-oidc-environment",
                "桌面 OIDC 环境配置必须完整提供。");
        }

        var accountBaseUrl = parsed[0];
        var revocationEndpoint = Read("AICODING_OIDC_REVOCATION_ENDPOINT");
        var prompt = Read("AICODING_OIDC_PROMPT");
        // An empty prompt means none. Otherwise the value must be exactly consent or login, in
        // that letter case.
        if (prompt != "" && prompt != "consent" && prompt != "login")
        {
            throw new AccountDeviceContractException(
                "invalid-native-oidc-prompt",
                "桌面 OIDC prompt 只允许 consent 或 login。");
        }

        // Only 0 or an absent value is accepted. 0 becomes MaxAgeSeconds 0 and absent becomes
        // null.
        var maxAgeText = Read("AICODING_OIDC_MAX_AGE_SECONDS");
        if (maxAgeText != "" && maxAgeText != "0")
        {
            throw new AccountDeviceContractException(
                "invalid-native-oidc-max-age",
                "桌面 OIDC 主动登录的 max_age 目前只允许 0。");
        }

        var callbackPortText = Read("AICODING_OIDC_LOOPBACK_PORT");
        // Empty means 0, which asks for a random port. Non-numeric text parses to NaN. For
        // example, 80 is refused by the under-1024 rule, while 8080 passes.
        var callbackPort = callbackPortText == "" ? 0 : JsNumber(callbackPortText);
        if (!JsJson.IsSafeInteger(callbackPort) || callbackPort < 0 || callbackPort > 65535
                                                || callbackPort > 0 && callbackPort < 1024)
        {
            throw new AccountDeviceContractException(
                "invalid-native-oidc-loopback-port",
                "桌面 OIDC loopback 端口必须为 1024 至 65535；留空使用随机端口。");
        }

        var providerId = Read("AICODING_OIDC_PROVIDER_ID");
        var resource = Read("AICODING_OIDC_RESOURCE");
        // This flag is read raw rather than through Read, so it is not trimmed, and only the exact
        // value 1 turns it on.
        _ = environment.TryGetValue("AICODING_OIDC_ALLOW_INSECURE_LOOPBACK", out var insecureLoopback);
        int? maxAgeValue = maxAgeText == "0" ? 0 : null;
        var oidc = new NativeOidcConfig
        {
            ProviderId = providerId == "" ? "prirovia" : providerId,
            Issuer = parsed[1],
            AuthorizationEndpoint = parsed[2],
            TokenEndpoint = parsed[3],
            RevocationEndpoint = revocationEndpoint == "" ? null : revocationEndpoint,
            ClientId = parsed[4],
            Scopes = ["openid", "profile", "phone", "offline_access"],
            Resource = resource == "" ? null : resource,
            Prompt = prompt == "" ? null : prompt,
            MaxAgeSeconds = maxAgeValue,
            AllowInsecureLoopback = insecureLoopback == "1"
        };
        return new NativeOidcDesktopAccountConfig(accountBaseUrl, oidc, (int)callbackPort);
    }

    /// <summary>
    /// Parses with the invariant culture and returns NaN instead of throwing on bad text.
    /// </summary>
    private static double JsNumber(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : double.NaN;
}

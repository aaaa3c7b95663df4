/*
 * Gathers constants and helpers for phone and QR login: grant and token-type URIs, the issued_via
 * values, format checks for request ids, client instance ids, masked phones and app versions, and
 * request limits. MaskedFromDisplayName and MaskPhone reduce a display name to the masked phone
 * form, and LoadOrCreateClientInstanceId keeps a per-install client id on disk. The records at the
 * end carry client details and a phone-code challenge, and PriroviaLegacyFallbackException carries
 * UseLegacyCode as its message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public static partial class PriroviaLogin
{
    public const string PhoneOtpGrant = "urn:prirovia:params:oauth:grant-type:phone-otp";
    public const string TokenExchangeGrant = "urn:ietf:params:oauth:grant-type:token-exchange";
    public const string AccessTokenType = "urn:ietf:params:oauth:token-type:access_token";
    // issued_via 只能是这两个值。
    public const string PhoneLogin = "phone-login";
    public const string QrLogin = "qr-login";
    public const string UseLegacyCode = "phone-login-use-legacy";
    [GeneratedRegex(@"^plr_[A-Za-z0-9_-]{43}\z")]
    internal static partial Regex RequestId();
    [GeneratedRegex(@"^client_[A-Za-z0-9_-]{16,80}\z")]
    public static partial Regex ClientInstanceId();
    /// <summary>
    /// Masked form is 1, a digit from 3 to 9, any digit, four asterisks and then four digits.
    /// </summary>
    [GeneratedRegex(@"^1[3-9][0-9]\*{4}[0-9]{4}\z")]
    public static partial Regex MaskedPhone();
    /// <summary>
    /// Each part holds 1 to 4 digits, so a five-digit component is refused.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,4}(\.[0-9]{1,4}){1,3}\z")]
    private static partial Regex AppVersion();
    public static bool IsIssuedVia(string value) => value is PhoneLogin or QrLogin;

    /// <summary>
    /// Expects an 11-digit number that has already been validated; keeps the first three and last
    /// four digits and puts four asterisks between them.
    /// </summary>
    public static string MaskPhone(string mainland)
        => mainland[..3] + "****" + mainland[^4..];

    [GeneratedRegex(@"^1[3-9][0-9]{9}\z")]
    private static partial Regex Mainland();
    [GeneratedRegex(@"[\s()-]")]
    private static partial Regex Separators();

    public static string? MaskedFromDisplayName(string? displayName)
    {
        if (displayName is null) return null;
        // Spaces, parentheses and hyphens are removed and a leading +86 is dropped before
        // matching, so a formatted number with a country code still matches; an already masked
        // value is returned unchanged and anything else gives null.
        string normalized = Separators().Replace(displayName, "");
        if (normalized.StartsWith("+86", StringComparison.Ordinal)) normalized = normalized[3..];
        if (MaskedPhone().IsMatch(normalized)) return normalized;
        if (!Mainland().IsMatch(normalized)) return null;
        return MaskPhone(normalized);
    }

    // 读磁盘 id, 缺失或无效时生成 client_ + Base64URL(16 字节), 写磁盘失败也返回该 id。
    public static string LoadOrCreateClientInstanceId(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                string id = File.ReadAllText(path).Trim();
                if (id is not null && ClientInstanceId().IsMatch(id))
                    return id;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Reached when the file is missing, cannot be read, or holds text that fails
        // ClientInstanceId.
        string next = "client_" + NodeBase64.EncodeUrl(RandomNumberGenerator.GetBytes(16));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // If saving fails the new id is still returned but not kept, so the next call creates
            // a different one.
            File.WriteAllText(path, next);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return next;
    }

    private const int TimeoutMs = 10_000;
    public const int MaxResponseBytes = 65_536;

    internal static int Timeout => TimeoutMs;

    // X.Y / X.Y.Z / X.Y.Z.W
    public static bool ValidAppVersion(string value) => AppVersion().IsMatch(value);
}

/// <summary>
/// ClientInstanceId is a delegate, so the id is produced each time it is invoked rather than fixed
/// when the record is built.
/// </summary>
public sealed record PriroviaLoginClientInfo(
    string Platform, string DeviceName, string AppVersion, Func<string> ClientInstanceId);
// 要求改走旧验证码登录的错误。
public sealed class PriroviaLegacyFallbackException() : Exception(PriroviaLogin.UseLegacyCode);

public sealed record PriroviaPhoneCode(string RequestId, double ExpiresAtMs, int RetryAfterSeconds);

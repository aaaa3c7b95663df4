/*
 * Checks a public-connection grant's id formats and expiry timestamp, then builds a Lease whose
 * usable deadline is capped at ten minutes from now. RemainingMs counts down from that capped
 * deadline, and Same compares leases by their identifying fields.
 */
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

/// <summary>
/// 公网直连 GRANT 生命周期的纯函数支撑：授权既限定连接尝试可用的剩余时间上限，也按会话、尝试、授权与过期时间精确比对身份。
/// </summary>
public static class PublicSessionGrantLifetime
{
    public const string ExpiredCode = "public-grant-expired";
    public const double MaxTtlMs = 600_000;
    public const double MaxClockSkewMs = 30_000;
    private static readonly Regex SessionId = new(@"^publicsession_[A-Za-z0-9_-]{12,96}\z", RegexOptions.Compiled);
    private static readonly Regex AttemptId = new(@"^attempt_[A-Za-z0-9_-]{12,96}\z", RegexOptions.Compiled);
    private static readonly Regex GrantId = new(@"^(grant|session)_[A-Za-z0-9_-]{8,128}\z", RegexOptions.Compiled);

    public sealed record Lease(
        string SessionId,
        string ConnectionAttemptId,
        string GrantId,
        string GrantExpiresAt,
        double GrantExpiresAtMs);

    public static Lease? Create(string sessionId, string connectionAttemptId, string grantId, string grantExpiresAt, double nowMs)
    {
        var expiresAtMs = JsDate.Parse(grantExpiresAt);
        var ttlMs = expiresAtMs - nowMs;
        // The expiry string must format back identically from its parsed value. The remaining time
        // may reach MaxTtlMs plus the skew allowance, which is 630000 ms.
        if (!SessionId.IsMatch(sessionId) || !AttemptId.IsMatch(connectionAttemptId) || !GrantId.IsMatch(grantId)
            || double.IsNaN(expiresAtMs) || JsDate.ToIsoString(expiresAtMs) != grantExpiresAt
            || expiresAtMs <= nowMs || ttlMs > MaxTtlMs + MaxClockSkewMs)
        {
            return null;
        }

        // With now 0 and expiry 620000, the grant passes the check, but the stored deadline is
        // clamped to 600000.
        return new Lease(
            sessionId,
            connectionAttemptId,
            grantId,
            grantExpiresAt,
            Math.Min(expiresAtMs, nowMs + MaxTtlMs));
    }

    /// <summary>
    /// This never returns a negative value. A lapsed lease yields 0.
    /// </summary>
    public static double RemainingMs(Lease lease, double nowMs) => Math.Max(0, lease.GrantExpiresAtMs - nowMs);

    /// <summary>
    /// Two nulls count as the same, while one null never matches. The capped millisecond deadline
    /// is not compared, but the original expiry string is.
    /// </summary>
    public static bool Same(Lease? left, Lease? right) => left is null || right is null
        ? ReferenceEquals(left, right)
        : left.SessionId == right.SessionId &&
        left.ConnectionAttemptId == right.ConnectionAttemptId &&
        left.GrantId == right.GrantId &&
        left.GrantExpiresAt == right.GrantExpiresAt;

    public static string FailureMessage(string code) => code == ExpiredCode
        ? "公网短时会话授权已过期，请重新连接。"
        : "公网会话授权无效，请重新连接。";
}

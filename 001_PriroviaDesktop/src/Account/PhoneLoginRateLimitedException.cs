namespace Prirovia.Desktop.Account;

/// <summary>
/// The account service refused to send another login code for now; RetryAfterSeconds is the wait it
/// named (1 to 3600), or null when it named none.
/// </summary>
public sealed class PhoneLoginRateLimitedException(int? retryAfterSeconds)
    : AccountDeviceContractException("phone-login-rate-limited", "手机号登录未完成。")
{
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}

/// <summary>
/// A Prirovia login refusal with the service's own code and, when it sent them, the headline and
/// detail to show.
/// </summary>
public sealed class PriroviaLoginException(string code, string? headline = null, string? detail = null)
    : Exception(code)
{
    public string Code { get; } = code;
    public string? Headline { get; } = headline;
    public string? Detail { get; } = detail;
    public bool HasCopy => Headline is not null && Detail is not null;
}

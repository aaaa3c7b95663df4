using Prirovia.Desktop.Account;

namespace Prirovia.Desktop.Ui.Contracts;

/// <summary>
/// ErrorCode, AttemptsLeft and RetryAfterSeconds default to null, so a caller may build a result
/// from the outcome alone.
/// </summary>
public sealed record DeviceDeleteResult(
    DeviceDeleteOutcome Outcome,
    string? ErrorCode = null,
    int? AttemptsLeft = null,
    int? RetryAfterSeconds = null
);

public sealed record PowerResult(PowerOutcome Outcome, string? Message = null);

public sealed record UpdateView(
    string StateLabel,
    string Tone,
    string Copy,
    bool CheckEnabled,
    string ActionLabel,
    UpdatePrompt? Prompt,
    bool Checking = false,
    bool ActionEnabled = true
);

/// <summary>
/// Version and Notes may be null, and ConfirmEnabled defaults to true.
/// </summary>
public sealed record UpdatePrompt(
    string Kind,
    string? Version,
    string Title,
    string Body,
    string? Notes,
    string ConfirmLabel,
    string DismissLabel,
    bool ConfirmEnabled = true
);

public sealed record AboutIdentity(string Version, string? CandidateId, string Platform);

public interface IAccountState
{
    AccountSnapshot Account { get; }
    LocalHostView LocalHost { get; }
    bool DeviceRemoved { get; }
    event EventHandler? Changed;

    Task<PhoneLoginStepResult> RequestPhoneCodeAsync(string phone, CancellationToken cancellation = default);

    /// <summary>
    /// ErrorCode is null on a successful sign-in; ErrorLimit may be absent even on a failure, so
    /// callers must handle null.
    /// </summary>
    Task<(string? ErrorCode, int? ErrorLimit)> SignInAsync(string code, CancellationToken cancellation = default);

    Task SignOutAsync();

    Task RetryLocalHostAsync();

    Task RestartLocalHostAsync();

    Task RefreshCommerceAsync();

    Task<string> RequestAccountDeletionAsync();

    Task<string> CancelAccountDeletionAsync();

    /// <summary>Remote access after restart; null by default.</summary>
    RemoteAfterRestartView? RemoteAfterRestart => null;

    /// <summary>
    /// The default completes at once without doing anything, so callers may await it on any
    /// implementation.
    /// </summary>
    Task RefreshRemoteAfterRestartAsync() => Task.CompletedTask;

    Task AuthorizeRemoteAfterRestartAsync() => Task.CompletedTask;

    /// <summary>Read the current referral binding.</summary>
    Task<ReferralStatus> ReadReferralAsync()
        => Task.FromResult(ReferralStatus.Unavailable);

    /// <summary>Bind a referral by its code.</summary>
    Task<ReferralBindResult> BindReferralAsync(string code)
        => Task.FromResult(new ReferralBindResult(null, "referral-bind-failed"));
}

public interface IDeviceDirectory
{
    IReadOnlyList<AccountDevice> Devices { get; }
    bool RefreshFailed { get; }
    event EventHandler? Changed;

    Task RefreshAsync();

    /// <summary>
    /// Beyond Outcome, every field of the result may be null, and AttemptsLeft and
    /// RetryAfterSeconds are only set when the service supplies them.
    /// </summary>
    Task<DeviceDeleteResult> DeleteAsync(string deviceId);

    /// <summary>The device-limit code and limit when the newest read was at capacity, or null.</summary>
    (string Code, int? Limit)? RefreshLimit => null;

    /// <summary>Device aliases; null by default.</summary>
    Task<IReadOnlyList<DeviceAliasEntry>?> ReadAliasesAsync() => Task.FromResult<IReadOnlyList<DeviceAliasEntry>?>(null);

    /// <summary>Set or clear (empty <paramref name="alias"/>) the name of one computer.
    /// Returns the refreshed aliases on success; null by default.</summary>
    Task<IReadOnlyList<DeviceAliasEntry>?> SetAliasAsync(string deviceId, string alias)
        => Task.FromResult<IReadOnlyList<DeviceAliasEntry>?>(null);
}

using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Ui.Contracts;

public interface ILoginDevices
{
    IReadOnlyList<JsonObject> Devices { get; }
    string VerifiedUntil { get; }
    string MaskedPhone { get; }
    bool RefreshFailed { get; }
    event EventHandler Changed;
    Task RefreshAsync();
    Task<LoginDeviceCallResult> SendVerificationAsync();

    /// <summary>
    /// When true, the caller must send a phone number through
    /// <see cref="SendVerificationAsync(string)"/> before the confirmation
    /// step. Defaults to false.
    /// </summary>
    bool PhoneEntryRequired => false;

    /// <summary>
    /// Guidance for the phone entry step; null when unused.
    /// </summary>
    string? PhoneEntryHint => null;

    Task<LoginDeviceCallResult> ConfirmVerificationAsync(string code);
    Task<LoginDeviceCallResult> RemoveAsync(string deviceId, string origin);

    /// <summary>
    /// Default overload ignores the phone number and calls the parameterless send, so
    /// implementations that never require phone entry work unchanged.
    /// </summary>
    Task<LoginDeviceCallResult> SendVerificationAsync(string phoneNumber) =>
        SendVerificationAsync();
}

/// <summary>
/// Only Ok is required; every other field stays null or default unless the call sets it. SignedIn
/// defaults to true, so a result reports signed out only when built with false.
/// </summary>
public sealed record LoginDeviceCallResult(
    bool Ok,
    string? Code = null,
    int? AttemptsLeft = null,
    int? RetryAfterSeconds = null,
    string? MaskedPhone = null,
    int? ResendAfterSeconds = null,
    string? VerifiedUntil = null,
    bool DeviceRemoved = false,
    bool SignedIn = true)
{
    /// <summary>
    /// Shared instance with every optional field at its default.
    /// </summary>
    public static readonly LoginDeviceCallResult Success = new(true);
}

/*
 * Static helpers that guard login-device removal behind phone verification. RunAsync checks
 * eligibility and gets a verification window from EnsureVerifiedAsync, which refreshes device
 * state and opens a phone verification dialog only when the window is still closed. It then
 * rechecks the account and eligibility and shows a danger confirmation whose busy callback runs
 * the removal and maps the outcome to inline text. After the dialog it shows a toast for the
 * outcome, and it starts over when the server reports that verification is required.
 */
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>Protected login-device removal, same-dialog verification, and completion presentation.</summary>
public static class LoginDeviceRemoval
{
    /// <summary>Publishable normal transport-recovery message.</summary>
    public static string CameOnlineToast => UiL10n.Text("account.security.came_online");

    /// <summary>The remote removal ended the current session.</summary>
    public static string SignedOutStatus => UiL10n.Text("account.security.signed_out");

    /// <summary>Ensures verified permission or completes same-dialog native step-up for `purpose`.</summary>
    public static async Task<bool> EnsureVerifiedAsync(
        UiServices services,
        IUiHost host,
        string purpose = "remove-device")
    {
        // Fast path: a window that is still open skips both the refresh and the dialog.
        if (LoginDevicesPresentation.VerificationMinutesLeft(
                services.LoginDevices.VerifiedUntil,
                services.Now.ToUnixTimeMilliseconds()) is not null)
            return true;

        // Refresh failures other than cancellation are ignored, and the existing VerifiedUntil is
        // checked again below.
        try
        {
            await services.LoginDevices.RefreshAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }

        if (LoginDevicesPresentation.VerificationMinutesLeft(
                services.LoginDevices.VerifiedUntil,
                services.Now.ToUnixTimeMilliseconds()) is not null)
            return true;

        // Without a signed-in account no verification dialog is opened and the caller is refused.
        if (services.Account.Account.AccountId is null)
            return false;

        // The account id is passed as a delegate so the dialog reads the live value on every send
        // and confirm and can close itself if the account changes.
        var scope = new PhoneVerificationViewModel(
            services.LoginDevices,
            () => services.Account.Account.AccountId,
            purpose,
            services.Clock);
        return await host.VerifyPhoneAsync(scope);
    }

    /// <summary>
    /// Codes that start with login-device- or account-phone-, and qr-session-requires-phone, are
    /// worded by LoginDevicesPresentation with attempts and retry data; any other code, null
    /// included, goes to the device-delete copy.
    /// </summary>
    public static string? FailureText(string? code, int? attemptsLeft, int? retryAfterSeconds) =>
        code is not null && (code.StartsWith("login-device-", StringComparison.Ordinal) ||
            code.StartsWith("account-phone-", StringComparison.Ordinal) ||
            code == "qr-session-requires-phone")
            ? LoginDevicesPresentation.FailureMessage(code, attemptsLeft, retryAfterSeconds)
            : UiPresentation.DeviceDeleteFailureCopy(code);

    /// <summary>
    /// Arm order matters: DeviceRemoved wins over a sign-out, a sign-out wins over the Ok check,
    /// and any Ok result that matches neither counts as Deleted. This mapping never yields
    /// CameOnline.
    /// </summary>
    public static DeviceDeleteResult Outcome(LoginDeviceCallResult result) => result switch
    {
        { DeviceRemoved: true } => new(DeviceDeleteOutcome.SelfRemoved, result.Code),
        { SignedIn: false } => new(DeviceDeleteOutcome.SignedOut, result.Code),
        { Ok: false, Code: "login-device-verification-required" } =>
            new(DeviceDeleteOutcome.VerificationRequired, result.Code),
        { Ok: false } => new(
            DeviceDeleteOutcome.Failed,
            result.Code,
            result.AttemptsLeft,
            result.RetryAfterSeconds),
        _ => new(DeviceDeleteOutcome.Deleted),
    };

    public static async Task RunAsync(
        UiServices services,
        IUiHost host,
        string displayName,
        string kind,
        Func<bool> eligible,
        Func<Task<DeviceDeleteResult>> remove)
    {
        var accountId = services.Account.Account.AccountId;
        // The account is captured before any awaiting so every later step can detect a sign-out or
        // account switch.
        if (accountId is null || !eligible())
            return;
        if (!await EnsureVerifiedAsync(services, host))
            return;
        // Verification can take a long time, so the account and eligibility are checked again
        // before confirming.
        if (services.Account.Account.AccountId != accountId || !eligible())
            return;

        var confirmation = LoginDevicesPresentation.RemoveConfirmation(displayName, kind);
        // Set inside the busy callback. If the dialog is cancelled before that callback runs, it
        // stays Failed and no toast is shown.
        var outcome = DeviceDeleteOutcome.Failed;
        // This returns when the dialog was not confirmed, or when the account changed, unless this
        // device removed itself, which changes the account as a result of the removal.
        if (!await host.ConfirmAsync(new ConfirmOptions(
                confirmation.title,
                confirmation.details,
                confirmation.confirmLabel,
                Danger: true,
                Busy: LoginDevicesPresentation.Copy.Removing),
                async _ =>
                {
                    DeviceDeleteResult result;
                    try
                    {
                        result = await remove();
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // The exception message becomes the error code, and FailureText sends it
                        // to the device-delete copy because it matches none of the login-device
                        // prefixes.
                        result = new(DeviceDeleteOutcome.Failed, exception.Message);
                    }
                    outcome = result.Outcome;
                    // Only the SignedOut and failure outcomes return text for the dialog; the
                    // others return null and are handled after the dialog closes.
                    return result.Outcome switch
                    {
                        DeviceDeleteOutcome.Deleted => null,
                        DeviceDeleteOutcome.CameOnline => null,
                        DeviceDeleteOutcome.SignedOut => SignedOutStatus,
                        DeviceDeleteOutcome.VerificationRequired => null,
                        DeviceDeleteOutcome.SelfRemoved => null,
                        _ => FailureText(result.ErrorCode, result.AttemptsLeft, result.RetryAfterSeconds),
                    };
                }) || (services.Account.Account.AccountId != accountId &&
                       outcome != DeviceDeleteOutcome.SelfRemoved))
            return;

        // Each success-like outcome gets its own toast; SignedOut and SelfRemoved end silently
        // here.
        if (outcome == DeviceDeleteOutcome.Deleted)
            host.Toast(LoginDevicesPresentation.RemovedToast(displayName));
        else if (outcome == DeviceDeleteOutcome.CameOnline)
            host.Toast(CameOnlineToast);
        else if (outcome == DeviceDeleteOutcome.VerificationRequired)
        {
            host.Toast(LoginDevicesPresentation.Copy.VerificationExpired);
            // The flow restarts from scratch and asks for verification again; it repeats for as
            // long as the server keeps answering that verification is required.
            await RunAsync(services, host, displayName, kind, eligible, remove);
        }
    }
}

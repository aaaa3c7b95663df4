/*
 * Holds the state of a two-step phone verification dialog: send a code, then confirm it.
 * SubmitAsync routes to SendAsync or ConfirmAsync using PhoneEntry, Step and CodeSent. Both
 * capture the account id before awaiting the source and close the dialog instead of applying the
 * result if the id differs afterwards or the device was removed. Status and phone-error texts are
 * stored as delegates so they are evaluated again on every read. Every change raises Changed,
 * Finish raises Finished exactly once with the outcome, and Tick re-raises Changed while the
 * cooldown runs.
 */
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>Phone verification dialog state with a surrogate/account-guarded send.</summary>
public sealed partial class PhoneVerificationViewModel(
    ILoginDevices source,
    Func<string?> accountId,
    string purpose = "remove-device",
    Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// The clock drives the resend cooldown and defaults to the local current time.
    /// </summary>
    private readonly Func<DateTimeOffset> now = clock ?? (() => DateTimeOffset.Now);
    /// <summary>
    /// Set from the last successful send and used in place of the source's masked phone once
    /// present.
    /// </summary>
    private string? maskedPhone;
    /// <summary>
    /// MinValue means there is no cooldown: ResendSecondsLeft rounds the remaining time up and
    /// clamps it at zero, so 59.2 seconds left shows 60 and any past time shows 0.
    /// </summary>
    private DateTimeOffset resendAt = DateTimeOffset.MinValue;
    private bool finished;
    /// <summary>
    /// Stored as delegates instead of strings, so the text is produced again on each read of
    /// PhoneError or Status.
    /// </summary>
    private Func<string?>? phoneErrorCopy;
    /// <summary>
    /// Separates a send from a confirm while Busy is set, so only the send label changes to its
    /// sending text.
    /// </summary>
    private bool sending;
    private Func<string?>? statusCopy;

    /// <summary>Step-up dialog title.</summary>
    public static string Title => LoginDevicesPresentation.Copy.VerifyTitle;

    /// <summary>Window title hint.</summary>
    public static string WindowHint => LoginDevicesPresentation.Copy.VerifyWindowHint;

    /// <summary>Code field placeholder.</summary>
    public static string CodePlaceholder => UiL10n.Text("account.security.code_placeholder");

    /// <summary>Whether this phone-login session needs the user's number.</summary>
    public bool PhoneEntry { get; private set; } = source.PhoneEntryRequired;

    /// <summary>User-entered number text.</summary>
    public string PhoneNumber { get; private set; } = "";

    /// <summary>Current publishable failure.</summary>
    public string? PhoneError => phoneErrorCopy?.Invoke();

    /// <summary>Phone field label.</summary>
    public string PhoneLabel => UiL10n.Text("login.phone");

    /// <summary>Phone field placeholder.</summary>
    public string PhonePlaceholder => source.PhoneEntryHint is {} hint
        ? UiL10n.Format("account.security.phone_hint", hint)
        : UiL10n.Text("login.phone_placeholder");

    /// <summary>Send-code label while the user's number is still being entered.</summary>
    public string InlineSendLabel => sending
        ? UiL10n.Text("login.sending_short")
        : ResendSecondsLeft > 0
            ? UiL10n.Format("login.resend_wait_short", ResendSecondsLeft)
            : CodeSent
                ? LoginDevicesPresentation.Copy.Resend
                : LoginDevicesPresentation.Copy.SendCode;

    /// <summary>Whether the send button can start.</summary>
    public bool InlineSendEnabled => !Busy && ResendSecondsLeft <= 0;

    /// <summary>Whether a code has already been sent.</summary>
    public bool CodeSent { get; private set; }

    /// <summary>Adopts a bounded valid-number input draft.</summary>
    public void SetPhone(string text)
    {
        // Keeps only ASCII digits, spaces, plus signs and hyphens, up to 20 of them; for example,
        // a+1 (23)x becomes +1 23. Any earlier phone error is cleared.
        PhoneNumber = new(text.Where(static c => char.IsAsciiDigit(c) || c is ' ' or '+' or '-').Take(20).ToArray());
        phoneErrorCopy = null;
        Raise();
    }

    /// <summary>
    /// Only these two codes count as phone problems. Null for every other code sends SendAsync down
    /// its general failure path.
    /// </summary>
    private static string? PhoneFailure(string? code) => code switch
    {
        "login-device-phone-mismatch" => UiL10n.Text("account.security.phone_mismatch"),
        "login-device-phone-required" => UiL10n.Text("login.phone_placeholder"),
        _ => null,
    };

    /// <summary>State change notification.</summary>
    public event EventHandler? Changed;

    /// <summary>Completion notification.</summary>
    public event EventHandler<bool>? Finished;

    /// <summary>Pending protected-action purpose.</summary>
    public string Purpose { get; } = purpose;

    /// <summary>Whether a request is active.</summary>
    public bool Busy { get; private set; }

    /// <summary>Current publishable status message.</summary>
    public string? Status => statusCopy?.Invoke();

    /// <summary>Whether the dialog ended.</summary>
    public bool IsFinished => finished;

    /// <summary>
    /// Prefers the mask returned by the last send over the mask the source already holds; either
    /// may be null.
    /// </summary>
    private string? Phone => maskedPhone ?? source.MaskedPhone;

    /// <summary>Send prompt.</summary>
    public string SendPrompt => LoginDevicesPresentation.SendPrompt(Phone, Purpose);

    /// <summary>Code prompt.</summary>
    public string CodePrompt => Phone is null
        ? UiL10n.Text("account.security.code_sent")
        : LoginDevicesPresentation.CodePrompt(Phone);

    /// <summary>Remaining resend cooldown.</summary>
    public int ResendSecondsLeft => Math.Max(0, (int)Math.Ceiling((resendAt - now()).TotalSeconds));

    /// <summary>Resend label.</summary>
    public string ResendLabel => LoginDevicesPresentation.ResendLabel(ResendSecondsLeft);

    /// <summary>Whether resend can start.</summary>
    public bool ResendEnabled => !Busy && ResendSecondsLeft <= 0;

    /// <summary>Submit label.</summary>
    public string SubmitLabel => Busy
        ? Step == "send" ? UiL10n.Text("account.security.sending") : LoginDevicesPresentation.Copy.Verifying
        : Step == "send" ? LoginDevicesPresentation.Copy.SendCode : LoginDevicesPresentation.Copy.Verify;

    /// <summary>Whether submit can start.</summary>
    public bool SubmitEnabled => !Busy && (Step != "code" || SixDigits().IsMatch(Code)) &&
        (!PhoneEntry || CodeSent);

    /// <summary>Whether cancel can close.</summary>
    public bool CancelEnabled => !Busy;

    /// <summary>Whether resend cooldown should tick.</summary>
    public bool Ticking { get; private set; }

    /// <summary>Current platform-owned step.</summary>
    public string Step { get; private set; } = source.PhoneEntryRequired ? "code" : "send";

    /// <summary>User code.</summary>
    public string Code { get; private set; } = "";

    /// <summary>Adopts a bounded digit input draft.</summary>
    public void SetCode(string text)
    {
        // Keeps the first six ASCII digits, so 12-34 56 7 becomes 123456, and clears the status so
        // an old error does not stay next to new input.
        Code = new string(text.Where(char.IsAsciiDigit).Take(6).ToArray());
        statusCopy = null;
        Raise();
    }

    /// <summary>Performs the current step.</summary>
    public Task SubmitAsync()
    {
        // Without phone entry the Step decides. With phone entry Step already starts at code, so
        // CodeSent decides instead.
        if (!PhoneEntry)
            return Step == "send" ? SendAsync() : ConfirmAsync();
        return CodeSent ? ConfirmAsync() : SendAsync();
    }

    /// <summary>Sends only while the submitted account remains current.</summary>
    public async Task SendAsync()
    {
        // Prevents overlapping requests and any send after the dialog has ended.
        if (Busy || finished)
            return;
        string? inputPhone = null;
        if (PhoneEntry)
        {
            try
            {
                // A number that fails normalization shows a blank-versus-invalid message and
                // returns before Busy is set, so no request is made.
                inputPhone = PhoneLogin.NormalizePhone(PhoneNumber);
            }
            catch (AccountDeviceContractException)
            {
                phoneErrorCopy = () => PhoneNumber.Trim().Length == 0
                    ? UiL10n.Text("login.phone_placeholder")
                    : UiL10n.Text("login.error.invalid_number");
                Raise();
                return;
            }
        }

        // Captured before the await so a result that arrives after an account switch is not
        // applied to the new account.
        var account = accountId();
        Busy = true;
        sending = true;
        phoneErrorCopy = null;
        Raise();
        try
        {
            var result = PhoneEntry
                ? await source.SendVerificationAsync(inputPhone)
                : await source.SendVerificationAsync();
            // Busy is cleared before the checks below, so a Close or Raise on any path reports a
            // dialog that is not busy.
            Busy = false;
            sending = false;
            if (accountId() != account)
            {
                Close();
                return;
            }
            if (!result.Ok)
            {
                // A removed device ends the dialog as unverified instead of showing an error.
                if (result.Code == "account-device-removed" || result.DeviceRemoved)
                {
                    Close();
                    return;
                }
                // A rate limit with a delay starts the cooldown and still falls through to show a
                // message.
                if (result.Code == "login-device-verification-rate-limited" &&
                    result.RetryAfterSeconds is {} delay)
                {
                    resendAt = now().AddSeconds(delay);
                    Ticking = true;
                }
                // A phone-related failure switches the dialog into phone entry on the code step;
                // CodeSent is unchanged, so the next submit sends again.
                if (PhoneFailure(result.Code) is not null)
                {
                    if (!PhoneEntry)
                    {
                        PhoneEntry = true;
                        Step = "code";
                    }
                    // Copied into a local so the delegate keeps this code after result goes out of
                    // scope.
                    var code = result.Code!;
                    phoneErrorCopy = () => PhoneFailure(code);
                    statusCopy = null;
                    Raise();
                    return;
                }
                // A null code is passed as an empty string to the failure wording.
                statusCopy = () => LoginDevicesPresentation.FailureMessage(
                    result.Code ?? "",
                    result.AttemptsLeft,
                    result.RetryAfterSeconds);
                Raise();
                return;
            }
            // A reply without a mask keeps the earlier one.
            maskedPhone = result.MaskedPhone ?? maskedPhone;
            // When the server gives no resend delay, the cooldown defaults to 60 seconds.
            resendAt = now().AddSeconds(result.ResendAfterSeconds ?? 60);
            Step = "code";
            // A new code invalidates any digits typed for the previous one.
            Code = "";
            CodeSent = true;
            statusCopy = null;
            Ticking = true;
            Raise();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Errors other than cancellation show a network message and leave the step and code
            // unchanged, so the user can retry.
            Busy = false;
            sending = false;
            statusCopy = () => LoginDevicesPresentation.Copy.NetworkUnavailable;
            Raise();
        }
    }

    /// <summary>Verifies the current code without accepting a changed account's result.</summary>
    public async Task ConfirmAsync()
    {
        // Confirming requires exactly six digits, which matches the SubmitEnabled check on the
        // code step.
        if (Busy || finished || !SixDigits().IsMatch(Code))
            return;
        var account = accountId();
        Busy = true;
        Raise();
        try
        {
            var result = await source.ConfirmVerificationAsync(Code);
            Busy = false;
            if (accountId() != account)
            {
                Close();
                return;
            }
            if (!result.Ok)
            {
                if (result.Code == "account-device-removed" || result.DeviceRemoved)
                {
                    Close();
                    return;
                }
                // When the code has expired or no attempts are left, the code is cleared and the
                // cooldown is reset so a new code can be requested at once.
                if (result.Code == "login-device-verification-expired" ||
                    (result.Code == "login-device-verification-rejected" && result.AttemptsLeft == 0))
                {
                    Code = "";
                    resendAt = DateTimeOffset.MinValue;
                }
                statusCopy = () => LoginDevicesPresentation.FailureMessage(
                    result.Code ?? "",
                    result.AttemptsLeft,
                    result.RetryAfterSeconds);
                Raise();
                return;
            }
            // Only a confirmed code finishes the dialog as verified.
            Finish(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Busy = false;
            statusCopy = () => LoginDevicesPresentation.Copy.NetworkUnavailable;
            Raise();
        }
    }

    /// <summary>Closes only when not busy.</summary>
    public void Cancel()
    {
        // Cancel is ignored while a request is running, so an in-flight result is never applied
        // after the dialog has closed.
        if (!Busy)
            Close();
    }

    private void Close() => Finish(false);

    private void Finish(bool verified)
    {
        // Finish is idempotent, so Finished fires at most once even if Close and success happen
        // close together.
        if (finished)
            return;
        finished = true;
        Ticking = false;
        Raise();
        Finished?.Invoke(this, verified);
    }

    /// <summary>Countdown tick.</summary>
    public void Tick()
    {
        // Tick only re-raises Changed; the remaining seconds are recomputed from the clock on each
        // read. Ticking is cleared only by Finish, not when the cooldown ends.
        if (Ticking)
            Raise();
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The \z anchor, unlike $, also rejects six digits followed by a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{6}\z")]
    private static partial Regex SixDigits();
}

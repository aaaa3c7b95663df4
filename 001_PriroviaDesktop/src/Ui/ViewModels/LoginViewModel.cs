using System;
using System.Threading.Tasks;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>The login screen. Two steps: phone, then code.</summary>
public sealed class LoginViewModel
{
    /// <summary>Requests and signs in through the shared account session.</summary>
    private readonly IAccountState account;

    /// <summary>Injected clock for the resend countdown.</summary>
    private readonly Func<DateTimeOffset> now;

    /// <summary>Bumped whenever a response is no longer the one on screen (back to Change, cancelled)
    /// so a late result cannot move a screen that has already gone elsewhere.</summary>
    private int generation;

    /// <summary>One error line, formatted when it is shown.</summary>
    private Func<string> status;

    /// <param name="account">The account session.</param>
    /// <param name="clock">Injected clock; tests pass a fixed one.</param>
    public LoginViewModel(IAccountState account, Func<DateTimeOffset> clock = null)
    {
        this.account = account;
        // With no clock given the local wall clock is used; WaitSeconds re-reads it on every call,
        // e.g. 4.2 s left shows 5.
        now = clock ?? (() => DateTimeOffset.Now);
        Phone = "";
        Code = "";
    }

    /// <summary>Any presented state changed — re-render.</summary>
    public event EventHandler Changed;

    /// <summary>Sign-in finished and the account is logged in.</summary>
    public event EventHandler SignedIn;

    /// <summary>Step 2 (entering the code) vs step 1 (entering the phone).</summary>
    public bool CodeStep { get; private set; }

    /// <summary>The masked sent-to number for the code-step hint; null before step 2.</summary>
    public string MaskedPhone { get; private set; }

    /// <summary>The moment the resend button re-enables.</summary>
    public DateTimeOffset ResendAt { get; private set; }

    /// <summary>Whether a step is in flight — both steps lock while it is.</summary>
    public bool Busy { get; private set; }

    /// <summary>Whether the line just shown was a failure rather than guidance.</summary>
    public bool Failed { get; private set; }

    /// <summary>One line of guidance or a failure, never a stack trace.</summary>
    public string Status => status?.Invoke() ?? "";

    /// <summary>The phone number.</summary>
    public string Phone { get; set; }

    /// <summary>The received code.</summary>
    public string Code { get; set; }

    /// <summary>The agreement checkbox. Unchecked, the request does nothing.</summary>
    public bool AgreementChecked { get; set; }

    /// <summary>Whole seconds left on the resend gate — derived from the clock, never a timer.</summary>
    public int WaitSeconds =>
        Math.Max(0, (int)Math.Ceiling((ResendAt - now()).TotalSeconds));

    /// <summary>The presented copy and enabled states for the current step.</summary>
    private (string Title, string ContinueLabel, bool ContinueEnabled, string RetryLabel, bool RetryEnabled) Form =>
        UiPresentation.PhoneLoginForm(CodeStep, Busy, WaitSeconds, AgreementChecked, Phone, Code);

    /// <summary>The screen title.</summary>
    public string Title => Form.Title;
    /// <summary>Primary button copy.</summary>
    public string ContinueLabel => Form.ContinueLabel;
    /// <summary>Whether the primary action may run.</summary>
    public bool ContinueEnabled => Form.ContinueEnabled;
    /// <summary>Middle action label.</summary>
    public string RetryLabel => Form.RetryLabel;
    /// <summary>Whether the middle action may run.</summary>
    public bool RetryEnabled => Form.RetryEnabled;

    /// <summary>The instruction line over the code box.</summary>
    public string Recipient
    {
        get
        {
            // Before the first send there is no masked number, so no hint is shown.
            if (!CodeStep || MaskedPhone == null)
            {
                return "";
            }
            return UiL10n.Format("login.code_sent", MaskedPhone);
        }
    }

    /// <summary>Abandon any in-flight response so a late answer cannot fire events or touch the screen.</summary>
    public void Cancel() => generation++;

    /// <summary>"Change" on the code step → step 1 with the code and error cleared.</summary>
    public void ChangePhone()
    {
        generation++;
        CodeStep = false;
        Code = "";
        status = null;
        Failed = false;
        Raise();
    }

    /// <summary>The primary action / resend:
    /// step 1 → send code → step 2; step 2 → sign in, or resend when <paramref name="resend"/> is set.</summary>
    public async Task ContinueAsync(bool resend = false)
    {
        // Busy blocks a second tap while a request runs, and step 1 needs the agreement ticked;
        // both mirror the disabled button states.
        if (Busy || (!CodeStep && !AgreementChecked))
        {
            return; // disabled states
        }

        // The generation is captured before any await; ChangePhone or Cancel bumps it, and every
        // result checks it so a late response is dropped instead of moving the screen.
        int run = generation;
        Busy = true;
        Failed = false;
        status = null;
        Raise();
        try
        {
            if (!CodeStep || resend)
            {
                // A resend passes null instead of the phone, since the phone box is cleared after
                // the first send and the account session already knows the number.
                PhoneLoginStepResult result = await account.RequestPhoneCodeAsync(resend ? null : Phone);
                if (run != generation)
                {
                    return;
                }
                // Step, mask and resend time are copied even when an error comes back, so a limit
                // error can still move to step 2 or carry a new countdown.
                CodeStep = result.CodeStep;
                MaskedPhone = result.MaskedPhone;
                ResendAt = result.ResendAt;
                if (result.ErrorCode != null)
                {
                    Fail(() => PhoneLogin.ErrorMessage(result.ErrorCode, result.ErrorLimit, result.RetryAfterSeconds));
                    return;
                }
                // The fields are cleared only on success; on failure the typed phone stays for
                // another try.
                Phone = "";
                Code = "";
                return;
            }

            // The code is taken and the box cleared before the await, so a failed attempt always
            // asks for a fresh code and a second tap cannot resend the same value.
            string codeAtStart = Code;
            Code = "";
            (string error, int? limit) = await account.SignInAsync(codeAtStart);
            if (run != generation)
            {
                return;
            }
            if (error == null)
            {
                SignedIn?.Invoke(this, EventArgs.Empty);
                return;
            }
            // The message is built lazily so plan tier and purchase state are read when the line
            // is shown, not when the sign-in failed.
            Fail(() => UiPresentation.DeviceLimitWithPlanHint(
                PhoneLogin.ErrorMessage(error, limit), account.Account.PlanTier, error, account.Account.PurchaseOpen));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Last resort for unexpected failures.
            if (run == generation)
            {
                Fail(() => UiL10n.Text("login.failed"));
            }
        }
        finally
        {
            // Busy is cleared and the screen re-rendered on every path, including the stale and
            // cancelled ones.
            Busy = false;
            Raise();
        }
    }

    private void Fail(Func<string> message)
    {
        Failed = true;
        status = message;
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

}

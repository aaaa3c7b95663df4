/*
 * Runs the account deletion flow. RunAsync either cancels a pending deletion after a confirm
 * dialog, or collects a typed DELETE confirmation and submits a request. SubmitAsync retries once
 * after step-up verification when the server requires reauthentication. Every outcome is shown as
 * a host toast built from the localized properties and FailureText. The account id captured at the
 * start is checked again before each request, so a change of account mid-flow stops it.
 */
using Prirovia.Desktop.Ui.Contracts;
namespace Prirovia.Desktop.Ui.ViewModels;

public static class AccountDeletion
{
    public static string CreatedToast => UiL10n.Text("account.security.deletion_created");
    public static string CancelledToast => UiL10n.Text("account.security.deletion_cancelled");
    public static string UnavailableToast => UiL10n.Text("account.security.deletion_unavailable");
    public static string UnsupportedTitle => UiL10n.Text("account.security.deletion_unavailable_title");
    /// <summary>
    /// Maps a server error code to a localized message; any unlisted code falls back to a generic
    /// failure whose wording depends on whether a cancellation or a new request failed.
    /// </summary>
    public static string FailureText(string? code, bool cancelling) => code switch
    {
        "account-deletion-reauthentication-required" => UiL10n.Text("account.security.deletion_verify"),
        "account-deletion-unavailable" => UiL10n.Text("account.security.deletion_unavailable_detail"),
        "account-deletion-not-cancellable" => UiL10n.Text("account.security.deletion_executing"),
        "qr-session-requires-phone" => UiL10n.Text("account.security.on_phone"),
        "account-provider-auth-required" or "desktop-account-authentication-required" => UiL10n.Text("account.security.signed_out"),
        _ => UiL10n.Text(cancelling ? "account.security.cancel_failed" : "account.security.request_failed")
    };

    public static string ButtonLabel(AccountSnapshot account)
        => account.AccountDeletionPending ? UiL10n.Text("account.security.cancel_deletion") : UiL10n.Text("account.security.delete_account");
    public static ConfirmOptions CancelConfirmation => new(
        UiL10n.Text("account.security.cancel_title"),
        [UiL10n.Text("account.security.keep_data")],
        UiL10n.Text("account.security.cancel_confirm"),
        UiL10n.Text("account.security.back"));

    /// <summary>
    /// MaxLength 6 fits exactly the word DELETE, and the validator uses ordinal, case-sensitive
    /// equality, so lower-case input is rejected.
    /// </summary>
    public static FormOptions TypedConfirmation => new(
        UiL10n.Text("account.security.confirm_deletion"),
        [UiL10n.Text("account.security.deletion_delay"), UiL10n.Text("account.security.deletion_renewal")],
        [new("", "", UiL10n.Text("account.security.type_delete"), MaxLength: 6)],
        UiL10n.Text("account.security.delete_confirm"),
        values => values.Count == 1 && values[0] == "DELETE", Danger: true);

    public static async Task RunAsync(UiServices services, IUiHost host)
    {
        var account = services.Account.Account;
        // Only a signed-in account with an id proceeds; that id is captured for the later identity
        // checks in SubmitAsync.
        if (!account.SignedIn || account.AccountId is not { } accountId) return;
        // Any exception other than OperationCanceledException becomes the generic unavailable
        // toast, while cancellation propagates to the caller.
        try
        {
            if (account.AccountDeletionPending)
            {
                if (!await host.ConfirmAsync(CancelConfirmation)) return;
                var cancelError = await services.Account.CancelAccountDeletionAsync();
                host.Toast(cancelError is null ? CancelledToast : FailureText(cancelError, true));
                return;
            }
            var values = await host.FormAsync(TypedConfirmation);
            // A null result, or any value other than exactly one DELETE, ends the flow without
            // submitting.
            if (values is not { Count: 1 } || values[0] != "DELETE") return;
            await SubmitAsync(services, host, accountId, false);
        }
        catch (Exception error) when (error is not OperationCanceledException) { host.Toast(UnavailableToast); }
    }

    private static async Task SubmitAsync(UiServices services, IUiHost host, string accountId, bool afterVerification)
    {
        if (services.Account.Account.AccountId != accountId) return;
        var error = await services.Account.RequestAccountDeletionAsync();
        // The afterVerification flag allows only one retry, so a second reauthentication error
        // falls through to FailureText instead of looping.
        if (error == "account-deletion-reauthentication-required" && !afterVerification)
        {
            if (!await LoginDeviceRemoval.EnsureVerifiedAsync(services, host, "delete-account")) return;
            if (services.Account.Account.AccountId != accountId) return;
            await SubmitAsync(services, host, accountId, true);
            return;
        }
        host.Toast(error is null ? CreatedToast : FailureText(error, false));
    }
}

using System;
using System.Net.Http;
using System.Threading.Tasks;
using Prirovia.Desktop.Account;

namespace Prirovia.Desktop.Feedback;

// The composer account boundary: bearer-owner HTTP through an owner session
// when one is offered, otherwise a read access token. The signed-in account, the call and
// the session pin are re-checked before every credential action so an account switch cannot
// redirect credentials. Authentication, transport and configuration outcomes stay distinct.
public sealed class ProductFeedbackService : IProductFeedbackAccountPort
{
    private readonly ProductFeedbackServiceOptions _options;

    public ProductFeedbackService(ProductFeedbackServiceOptions options)
    {
        _options = options;
    }

    // Refused authentication subcode of the product-feedback endpoints.
    public const string AuthRefusedCode = "product-feedback-auth-refused";

    public Task<ProductFeedbackClientOutcome> SubmitAsync(
        ProductFeedbackAccountCall call, ProductFeedbackSubmission submission) =>
        Run(call, ProductFeedbackContract.IsRequestId(submission.RequestId) ? submission.RequestId : null,
            client => client.Submit(submission, call.Signal));

    public Task<ProductFeedbackClientOutcome> ResultAsync(ProductFeedbackAccountCall call, string requestId) =>
        Run(call, ProductFeedbackContract.IsRequestId(requestId) ? requestId : null,
            client => client.Result(requestId, call.Signal));

    // The session-ending answer for a determinate non-200 answer: the
    // account registry's session-ending answer first, then refused product-feedback
    // authentication (401); everything else stays ordinary delivery state. Raising
    // ProductFeedbackSessionRefusal keeps the outcome with it.
    internal static System.Exception? SessionAnswer(
        int status, string raw, ProductFeedbackClientOutcome outcome)
    {
        var code = HttpAccountDeviceProvider.SessionEndingAnswer(status, raw);
        if (code is not null)
            return new ProductFeedbackSessionRefusal(code, outcome);
        if (status == 401)
            return new ProductFeedbackSessionRefusal(AuthRefusedCode, outcome);
        return null;
    }

    /// <summary>
    /// A throwing account lookup counts as signed out, so a broken identity source never lets a
    /// credential action proceed.
    /// </summary>
    private bool SignedInTo(string accountId)
    {
        try { return _options.SignedInAccountId() == accountId; }
        catch (Exception) { return false; }
    }

    private async Task<ProductFeedbackClientOutcome> Run(
        ProductFeedbackAccountCall call, string? requestId,
        Func<ProductFeedbackHttpClient, Task<ProductFeedbackClientOutcome>> action)
    {
        string? token = null;
        ProductFeedbackClientOutcome MakeOutcome(
            string status, string? code, bool retryable = false) =>
            new ProductFeedbackClientOutcome(requestId, status, retryable, code, null);
        bool IsCallCurrent()
        {
            try { return call.IsCurrent(); } catch (Exception) { return false; }
        }
        // Superseded wins whenever the call is stale or another account is now signed in;
        // signed-out is reported only when no different account replaced this one.
        ProductFeedbackClientOutcome SignedOutOutcome()
        {
            if (!IsCallCurrent())
                return MakeOutcome("superseded", null);
            string? current;
            try { current = _options.SignedInAccountId(); } catch (Exception) { current = null; }
            if (current is not null && current != call.AccountId)
                return MakeOutcome("superseded", null);
            return MakeOutcome("signed-out", "account-auth-required");
        }

        if (_options.AccountBaseUrl is null)
            return MakeOutcome("unavailable", "account-provider-not-configured");
        // Snapshot identity comes first (no session read, no network); the pin snapshot
        // is compared again before every credential action.
        if (!SignedInTo(call.AccountId) || !IsCallCurrent())
            return SignedOutOutcome();
        // The pin is read once here; every later check compares against this snapshot, so any
        // session change after this point stops the call.
        var pin = _options.SessionPin?.Invoke();
        // When no pin source is configured, only the account and call checks apply.
        bool IsStillSignedIn() => SignedInTo(call.AccountId) && IsCallCurrent()
            && (_options.SessionPin is null || Equals(_options.SessionPin(), pin));

        async Task<ProductFeedbackClientOutcome> RunWithToken(string ownerToken)
        {
            // The owner session may have taken time to open, so identity is checked again before
            // building a client with its token.
            if (!IsStillSignedIn())
                return SignedOutOutcome();
            ProductFeedbackHttpClient ownerClient;
            try
            {
                // Only the owner path passes SessionAnswer, so session-ending and 401 answers
                // become refusals that the owner access catch turns back into outcomes.
                ownerClient = new ProductFeedbackHttpClient(_options.AccountBaseUrl,
                    () => Task.FromResult(ownerToken), IsStillSignedIn,
                    _options.Http, _options.TimeoutMs, SessionAnswer);
            }
            catch (ProductFeedbackContractException)
            {
                return MakeOutcome("unavailable", "product-feedback-configuration-invalid");
            }
            return await action(ownerClient);
        }

        // Read lazily, so the client sees the token assigned below rather than the null held at
        // creation.
        Task<string> GetToken() => Task.FromResult(token!);

        var ownerAccess = _options.OwnerAccess;
        if (ownerAccess is not null)
        {
            try
            {
                return await ownerAccess(RunWithToken);
            }
            catch (ProductFeedbackSessionRefusal refusal) when (IsStillSignedIn())
            {
                return refusal.Outcome;
            }
            catch (Exception) when (IsStillSignedIn())
            {
                // Any other exception while still signed in is treated as a retryable network
                // failure.
                return MakeOutcome("failed", "product-feedback-network-failed", true);
            }
            catch (Exception)
            {
                // If shared state switched during the live read, treat it as the previous
                // caller's stale outcome rather than changing the current account or wording.
                return SignedOutOutcome();
            }
        }

        try
        {
            // A token read that throws is reported as signed out, not as a network failure.
            token = await _options.AccessToken();
        }
        catch (Exception)
        {
            return SignedOutOutcome();
        }
        // The token read is asynchronous, so the account may have switched before the token is
        // used.
        if (!IsStillSignedIn())
            return SignedOutOutcome();
        ProductFeedbackHttpClient client;
        try
        {
            client = new ProductFeedbackHttpClient(_options.AccountBaseUrl, GetToken, IsStillSignedIn,
                _options.Http, _options.TimeoutMs, null);
        }
        catch (ProductFeedbackContractException)
        {
            return MakeOutcome("unavailable", "product-feedback-configuration-invalid");
        }
        return await action(client);
    }
}

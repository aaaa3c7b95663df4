using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed record NativePhoneLoginResult(NativeOidcTokenSet Tokens, string? PriroviaMaskedPhone)
{ public bool Prirovia => PriroviaMaskedPhone != null; }

// Native phone login step machine. Cancel bumps the revision, so an in-flight
// send/verify can no longer mutate or complete the session after return.
public sealed class NativePhoneLoginFlow
{
    AuthingPhoneLoginClient? client;
    readonly Func<double> now;
    PriroviaSessionClient? prirovia;
    string? phone; double resendAt, expiresAt;
    string? priroviaRequestId;
    int generation;
    bool busy;

    public NativePhoneLoginFlow(AuthingPhoneLoginClient? client, Func<double> now, PriroviaSessionClient? prirovia = null) 
    { this.client = client; this.now = now; this.prirovia = prirovia; }

    /// <summary>
    /// The mask keeps the first 3 and last 4 digits, so a number must have at least 4 characters or
    /// the slicing throws.
    /// </summary>
    public NativePhoneLoginView View() => new NativePhoneLoginView(phone == null ? "phone" : "code",
        phone == null ? null : phone[..3] + " **** " + phone[^4..], busy, resendAt);

    /// <summary>
    /// Cancel clears the number and expiry, so the view returns to the phone step and any later
    /// Verify fails as expired until a new code is requested.
    /// </summary>
    public void Cancel() { generation++; phone = null; priroviaRequestId = null; expiresAt = 0; }
    public int Revision() => generation;
    public void Check(int revision) {
        if (revision != generation) throw PhoneLogin.Failure("phone-login-cancelled");
    }

    public async Task<NativePhoneLoginView> RequestCode(string input)
    {
        var number = PhoneLogin.NormalizePhone(input);
        var local = generation;
        if (prirovia != null) {
            // Times are Unix milliseconds. The resend timer is set before the await, so a failed
            // request still starts the 60-second cooldown. Check after the await drops a reply that
            // arrives after Cancel.
            try { resendAt = now() + 60_000; var challenge = await prirovia.SendCode(number).ConfigureAwait(false); Check(local);
                priroviaRequestId = challenge.RequestId; phone = number;
                // The server lifetime is clamped to 60..600 seconds, with 600 used when it is
                // non-positive. For example, a code expiring in 30 s gives 60 s and one expiring in
                // 900 s gives 600 s.
                var lifetime = challenge.ExpiresAtMs - now();
                expiresAt = now() + Math.Clamp(lifetime > 0 ? lifetime : 600_000, 60_000, 600_000); }
            catch (PriroviaLoginException e) when (e.Code is "not_enrolled" or "coming_soon") {
                // An unenrolled or not-yet-open number resets the flow before the failure is raised.
                Cancel();
                var prefix = e.Code == "coming_soon" ? "prirovia-registration-coming-soon" : "prirovia-not-enrolled";
                throw PhoneLogin.Failure(e.HasCopy ? $"{prefix}:{e.Headline}\n{e.Detail}" : prefix); }
            return View();
        }
        await client!.SendCode(number).ConfigureAwait(false);
        // If the flow was cancelled while the code was being sent, the sent code is not taken up.
        if (local != generation) throw PhoneLogin.Failure("phone-login-cancelled");
        phone = number; resendAt = now() + 60_000; expiresAt = now() + 600_000;
        return View();
    }

    public async Task<NativeOidcTokenSet> VerifyCode(string code) => (await Verify(code).ConfigureAwait(false)).Tokens;

    public async Task<NativePhoneLoginResult> Verify(string code)
    {
        if (busy) throw PhoneLogin.Failure("phone-login-busy");
        if (phone == null || now() >= expiresAt) throw PhoneLogin.Failure("phone-login-expired");
        // The number and request id are captured before awaiting, so a concurrent Cancel cannot
        // swap them mid-verify. The busy flag is always cleared in finally.
        busy = true; var revision = generation; var number = phone; var req = priroviaRequestId;
        try {
            if (req != null && prirovia != null) {
                var result = await prirovia.VerifyCode(req, number, code).ConfigureAwait(false);
                Check(revision);
                return new NativePhoneLoginResult(result, PriroviaLogin.MaskPhone(number));
            }
            if (client == null) throw PhoneLogin.Failure("phone-login-expired");
            var verified = await client.VerifyCode(number, code).ConfigureAwait(false); Check(revision);
            return new NativePhoneLoginResult(verified, null);
        }
        finally { busy = false; }
    }
}

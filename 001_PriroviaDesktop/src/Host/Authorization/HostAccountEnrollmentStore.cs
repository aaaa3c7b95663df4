/*
 * Tracks this device's account-enrollment phase and holds an authority record that is exposed only
 * while the phase is "active". A caller starts with BeginVerification, which bumps a generation
 * counter and returns it as a token. Confirm or Abandon act only on that latest token while the
 * phase is still "verifying", so a late answer from a superseded attempt is ignored. Suspend and
 * Block bump the generation and drop the authority unconditionally. Every phase change goes
 * through Set, which notifies subscribed listeners.
 */
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// Current-device account enrollment state. `verifying` is an uncertain,
/// memory-only bootstrap result, never confirmed persistence or authority.
/// </summary>
public sealed partial class HostAccountEnrollmentStore
{
    public static readonly HostAccountEnrollmentLocalState Inactive =
        new("inactive", null, null);

    private HostAccountEnrollmentLocalState state = Inactive;
    private HostAccountEnrollmentAuthority? authority;
    private readonly List<Action<HostAccountEnrollmentLocalState>> listeners = [];
    /// <summary>
    /// Token counter: every transition except Confirm increments it, so older tokens stop working;
    /// after Confirm the token stays equal but Abandon still fails because the phase is no longer
    /// "verifying".
    /// </summary>
    private int generationValue;

    [GeneratedRegex(@"^account_[A-Za-z0-9_-]{8,80}\z")]
    private static partial Regex AccountIdPattern();
    [GeneratedRegex(@"^device_[A-Za-z0-9_-]{8,80}\z")]
    private static partial Regex DeviceIdPattern();
    [GeneratedRegex(@"^[A-Za-z0-9_-]{43}\z")]
    private static partial Regex FingerprintPattern();
    [GeneratedRegex(@"^hostenroll_[A-Za-z0-9_-]{43}\z")]
    private static partial Regex EnrollmentIdPattern();

    /// <summary>
    /// All four id formats must match, the controller and host device ids must differ, Epoch must
    /// pass JsJson.IsSafeInteger and be at least 1, and VerifiedAt must not parse to NaN through
    /// JsDate.Parse.
    /// </summary>
    private static bool ValidAuthority(HostAccountEnrollmentAuthority value) =>
        AccountIdPattern().IsMatch(value.AccountId) &&
        DeviceIdPattern().IsMatch(value.HostDeviceId) &&
        DeviceIdPattern().IsMatch(value.ControllerDeviceId) &&
        value.ControllerDeviceId != value.HostDeviceId &&
        FingerprintPattern().IsMatch(value.HostPublicKeyFingerprintSha256) &&
        EnrollmentIdPattern().IsMatch(value.EnrollmentId) &&
        JsJson.IsSafeInteger(value.Epoch) && value.Epoch >= 1 &&
        !double.IsNaN(JsDate.Parse(value.VerifiedAt));

    public HostAccountEnrollmentLocalState Current() => state;
    public int Generation() => generationValue;
    public HostAccountEnrollmentAuthority? ActiveAuthority() =>
        state.Phase == "active" ? authority : null;

    /// <summary>
    /// Returns the account id only while active and when both the device id and the fingerprint
    /// equal the authority's exactly; a null fingerprint never equals a validated one.
    /// </summary>
    public string? AdmittedAccountId(
        string? deviceId,
        string? publicKeyFingerprintSha256)
    {
        var authority = ActiveAuthority();
        return authority is not null &&
               deviceId is not null &&
               authority.HostDeviceId == deviceId &&
               authority.HostPublicKeyFingerprintSha256 == publicKeyFingerprintSha256
            ? authority.AccountId
            : null;
    }

    public int BeginVerification(string accountId)
    {
        if (!AccountIdPattern().IsMatch(accountId))
            throw new InvalidOperationException(
                "host-account-enrollment-account-invalid");
        // Incrementing first invalidates any outstanding token: if token 3 is pending, this call
        // returns 4 and a later Confirm(3, ...) returns false.
        generationValue++;
        authority = null;
        Set(new("verifying", accountId, null));
        return generationValue;
    }

    public bool Confirm(int token, HostAccountEnrollmentAuthority value)
    {
        // The confirmed authority must belong to the same account that verification started for.
        if (token != generationValue || state.Phase != "verifying" ||
            state.AccountId != value.AccountId || !ValidAuthority(value))
            return false;
        authority = value;
        Set(new("active", value.AccountId, null));
        return true;
    }

    public bool Abandon(int token, string phase, string code)
    {
        if (token != generationValue || state.Phase != "verifying") return false;
        generationValue++;
        authority = null;
        // The resulting phase is whatever the caller passes; the account id is cleared and the
        // code is kept.
        Set(new(phase, null, code));
        return true;
    }

    public void Suspend(string reason)
    {
        generationValue++;
        authority = null;
        Set(new("suspended", null, reason));
    }

    public void Block(string code)
    {
        generationValue++;
        authority = null;
        Set(new("blocked", null, code));
    }

    public Action Subscribe(
        Action<HostAccountEnrollmentLocalState> listener)
    {
        // A duplicate listener is not added twice; the returned action removes it.
        if (!listeners.Contains(listener)) listeners.Add(listener);
        return () => listeners.Remove(listener);
    }

    private void Set(HostAccountEnrollmentLocalState next)
    {
        state = next;
        // Iterating a copy lets a listener unsubscribe during notification, and exceptions are
        // swallowed so the remaining listeners still run.
        foreach (var listener in listeners.ToList())
        {
            try { listener(state); } catch { /* listener cannot weaken state */ }
        }
    }
}

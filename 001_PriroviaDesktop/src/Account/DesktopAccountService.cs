/*
 * Keeps the desktop's account session state and runs account actions against it: phone-code and QR
 * sign-in, refresh, sign-out, device claim and directory loading, login-device management, data
 * rights and deletion. Interactive work goes through Run, which allows one named operation at a
 * time and records its error code and limit for View to report. Shared state is guarded by an
 * integer account revision: async steps capture it and CheckRevision rejects their results once it
 * has moved, while TryAdvanceRevision and TryForgetSession move it under operationGate.
 * Session-ending failures are routed through ObserveAsync and EndLocalSession, which revoke a
 * stored Prirovia credential, mark the lifecycle revoked and drop cached account state.
 */
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Protocol.JsJson;

namespace Prirovia.Desktop.Account;

public sealed class DesktopAccountService : IDesktopKernelDirectoryService
{
    private DesktopAccountServiceOptions options;
    /// <summary>
    /// Redirect URI handed to each coordinator this class creates; the phone, QR, refresh and
    /// sign-out paths all pass this same value.
    /// </summary>
    private const string PhoneRedirectUri = "http://127.0.0.1:1/oauth/callback";
    private readonly NativeOidcDesktopAccountConfig? config;
    private NativeOidcAccountSessionCoordinator? coordinator;
    private JsonObject? loginDevicesValue;
    /// <summary>
    /// Whether this device was removed from the account, plus the server's removal details if any.
    /// MarkDeviceRemoved sets it, and a new sign-in or a successful device claim resets it.
    /// </summary>
    private (bool Removed, JsonObject? Snapshot) deviceRemovedValue;
    /// <summary>
    /// Device access source built lazily by LoginDevicesClient and reused. It is cleared and nulled
    /// when the session is forgotten or a different controller identity is selected, so the next
    /// call builds one for the current identity.
    /// </summary>
    private IAccountDeviceAccessProvider? deviceAccessSource;
    private NativePhoneLoginFlow? phoneLogin;
    /// <summary>
    /// Name of the operation Run is executing, or "idle"; Run changes it only under operationGate
    /// and refuses to start another operation until it returns to idle.
    /// </summary>
    private string operation = "idle";
    private readonly object operationGate = new();
    /// <summary>
    /// Account revision counter. Async work reads it first and CheckRevision compares it
    /// afterwards, so any increment (a new sign-in or sign-out, a claimed session end, a forget)
    /// makes older in-flight results fail with account-identity-selection-changed.
    /// </summary>
    private int accountRevision;
    private JsonObject? remoteSnapshot;
    private JsonObject? directory;
    private JsonObject? localDeviceRegistration;
    private string? lastErrorCode;
    private int? lastErrorLimit;
    /// <summary>
    /// Code and limit from the last device claim refused for a device limit; View reports it only
    /// while signed in, and a successful claim clears it.
    /// </summary>
    private (string Code, int? Limit)? claimLimit;
    private JsonObject? dataRights;
    private JsonObject? deletionStatus;
    private PriroviaSessionClient? priroviaClient;
    /// <summary>
    /// Kind and issuing flow of the stored credential, reloaded from the vault at the end of each
    /// Run while configured; NeedsPhoneEntry reads both.
    /// </summary>
    private string? credentialKind, credentialIssuedVia;
    private string? localMaskedPhone;

    public DesktopAccountService(DesktopAccountServiceOptions options)
    {
        this.options = options;
        config = options.Config;
    }

    /// <summary>
    /// Anything that is not an account-device contract failure is reported under the generic
    /// operation-failed code, so lastErrorCode holds a stable code string.
    /// </summary>
    private static string ErrorCode(Exception error) => error is AccountDeviceContractException value ? value.Code : "desktop-account-operation-failed";
    public const string AuthingRetiredCode = "account-session-authing-retired";

    public const string CredentialInvalidCode = "native-oidc-credential-invalid";
    public const string AccountDeletedCode = "account-deleted";
    private static int? ErrorLimit(Exception error) => (error as AccountDeviceLimitException)?.Limit;
    private string NowIso() => JsDate.ToIsoString(this.options.Clock.NowMs());
    /// <summary>
    /// The stored limit is reported only while the last error code is a device-limit code; with any
    /// other code it is hidden even if lastErrorLimit still holds a value.
    /// </summary>
    private int? ReportedErrorLimit() => AccountDeviceLimits.IsLimitCode(this.lastErrorCode) ? this.lastErrorLimit : null;

    public DesktopAccountView View()
    {
        string now = NowIso();
        // Without provider configuration the view is a fixed local-only signed-out snapshot in the
        // "disabled" state; the lifecycle, directory and device caches are not consulted.
        if (config is null)
        {
            JsonObject value = new()
            {
                ["schemaVersion"] = 1,
                ["mode"] = "local-only",
                ["status"] = "signed-out",
                ["account"] = null,
                ["refreshedAt"] = now,
                ["diagnosticCode"] = "account-provider-not-configured"
            };
            return new("disabled", operation, value, null, null, lastErrorCode, ReportedErrorLimit(), null, (false, null), null, null);
        }
        AccountSessionLifecycleState? state = options.Lifecycle.Current();
        // Until LoadRemoteState stores a server snapshot, the summary is built from the local
        // lifecycle. The account id doubles as display name and appears only when the id is
        // non-empty and the lifecycle's provider status is signed-in.
        JsonObject remote = remoteSnapshot ?? new()
        {
            ["schemaVersion"] = 1,
            ["mode"] = "account",
            ["status"] = state is null ? "unavailable" : AccountSessionLifecycle.ProviderStatus(state),
            ["account"] = state?.AccountId is { Length: > 0 } id && AccountSessionLifecycle.ProviderStatus(state) == "signed-in" ? new JsonObject { ["accountId"] = id, ["displayName"] = id } : null,
            ["refreshedAt"] = now,
            ["diagnosticCode"] = state?.DiagnosticCode
        };
        bool signedIn = Str(remote["status"]) == "signed-in";
        // Each retained object is deep-cloned, so a caller that edits the returned view cannot
        // change the cached state.
        return new("ready", operation, (JsonObject)remote.DeepClone(), (JsonObject?)directory?.DeepClone(), localDeviceRegistration is null ? null : (JsonObject)localDeviceRegistration.DeepClone(), lastErrorCode, ReportedErrorLimit(), loginDevicesValue is null ? null : (JsonObject)loginDevicesValue.DeepClone(), (deviceRemovedValue.Removed, deviceRemovedValue.Snapshot is null ? null : (JsonObject)deviceRemovedValue.Snapshot.DeepClone()), dataRights is null ? null : (JsonObject)dataRights.DeepClone(), deletionStatus is null ? null : (JsonObject)deletionStatus.DeepClone())
        {
            // Credential details and the claim-limit result are withheld unless the reported
            // status is signed-in, so a signed-out view does not carry them.
            CredentialKind = signedIn ? credentialKind : null,
            CredentialIssuedVia = signedIn ? credentialIssuedVia : null,
            LocalMaskedPhone = signedIn ? localMaskedPhone : null,
            ClaimLimit = signedIn ? claimLimit : null
        };
    }

    /// <summary>
    /// Built once on first use and reused afterwards; RequireConfig makes this throw
    /// account-provider-not-configured when there is no configuration.
    /// </summary>
    private PriroviaSessionClient PriroviaClient() => priroviaClient ??= new(RequireConfig().AccountBaseUrl, options.Http, options.Clock, options.PriroviaClient);

    private async Task RememberCredential()
    {
        try
        {
            // A missing record, or any load failure, clears all three values so the view does not
            // keep details of an earlier credential.
            AccountSessionSecretRecord? stored = await options.Vault.Load().ConfigureAwait(false);
            (credentialKind, credentialIssuedVia, localMaskedPhone) = (stored?.CredentialKind, stored?.IssuedVia, stored?.MaskedPhone);
        }
        catch (Exception) { (credentialKind, credentialIssuedVia, localMaskedPhone) = (null, null, null); }
    }

    public async Task<T> WithAccessToken<T>(Func<string, Task<T>> action)
    {
        // The revision captured here lets StillCurrent tell whether a later failure still belongs
        // to this account. A session-ending failure is observed, which may end the local session;
        // a renewable refusal gets one Prirovia renewal and one retry.
        SessionTicket session = CurrentSession();
        int revision = session.Revision;
        if (View().Status != "signed-in") throw new AccountDeviceContractException("desktop-account-authentication-required", "Prirovia 账号尚未登录。");
        NativeOidcAccountSessionCoordinator current = await ObservedCoordinatorWithAccessToken(session).ConfigureAwait(false);
        try { return await action(current.AccessToken()).ConfigureAwait(false); }
        catch (Exception error) when (StillCurrent() && EndsSession(error) is not null) { throw await ObserveAsync(error, session).ConfigureAwait(false); }
        catch (Exception error) when (StillCurrent() && RenewableRefusal(error))
        {
            try { await RenewPrirovia(current).ConfigureAwait(false); }
            catch (Exception reason) { throw await ObserveAsync(reason, session).ConfigureAwait(false); }
            // Checked again after the renewal await, so the retry does not run against an account
            // switched in the meantime.
            CheckRevision(revision);
            try { return await action(current.AccessToken()).ConfigureAwait(false); }
            catch (Exception reason) when (StillCurrent()) { throw await ObserveAsync(reason, session).ConfigureAwait(false); }
        }

        // True while the revision is unchanged, the field still holds this coordinator and it is
        // not superseded. When false, the failure propagates unobserved so it cannot end or forget
        // a newer account.
        bool StillCurrent() =>
            Volatile.Read(ref this.accountRevision) == revision && ReferenceEquals(coordinator, current) && !current.Superseded;
    }

    public readonly record struct SessionTicket(int Revision, long Generation);

    public SessionTicket CurrentSession()
    {
        // Read under operationGate so the ticket sees the revision consistently with a Run that is
        // starting or a session being forgotten.
        lock (operationGate) return new(accountRevision, options.Lifecycle.Generation);
    }

    /// <summary>
    /// Compare-and-increment: succeeds only if nobody moved the counter since the caller read it,
    /// and writes the new value back so the caller holds the claim. Example: caller holds 4 and the
    /// counter is 4, so both become 5; if the counter were 6 it returns false and nothing changes.
    /// </summary>
    private bool TryAdvanceRevision(ref int revision)
    {
        lock (operationGate)
        {
            if (accountRevision != revision) return false;
            revision = ++accountRevision;
            return true;
        }
    }

    /// <summary>
    /// Only these three contract codes count as an auth refusal worth one renewal and retry; any
    /// other failure is not retried by WithAccessToken.
    /// </summary>
    internal static bool RenewableRefusal(Exception error) =>
        error is ContractException value
        && value.Code is "commerce-auth-required" or "desktop-account-plan-auth-refused" or "product-feedback-auth-refused";

    /// <summary>
    /// The current authenticator plus its continuity witness, for a remote
    /// action that must be able to check, after every suspension point, that
    /// the account it started against is still the one in charge.
    /// </summary>
    public async Task<(Func<string> AccessToken, Func<bool> Current)> PinOwnerSession()
    {
        // The returned witness compares the coordinator field and its superseded flag only; unlike
        // StillCurrent in WithAccessToken it does not check the account revision.
        NativeOidcAccountSessionCoordinator current = await ObservedCoordinatorWithAccessToken(CurrentSession()).ConfigureAwait(false);
        return (current.AccessToken, () => ReferenceEquals(coordinator, current) && !current.Superseded);
    }

    private NativePhoneLoginFlow PhoneLoginFlow()
    {
        // Created on first use; RequireConfig makes this throw when unconfigured. A Prirovia
        // client is passed only when options supplies one.
        if (phoneLogin is null)
        {
            RequireConfig();
            phoneLogin = new(null, options.Clock.NowMs, options.PriroviaClient is null ? null : PriroviaClient());
        }
        return phoneLogin;
    }

    public async Task<NativePhoneLoginView> RequestPhoneCode(string phone)
    {
        // A code can be requested only while no operation is running and no account is signed in.
        if (operation != "idle" || View().Status == "signed-in") throw PhoneLogin.Failure("phone-login-busy");
        return await PhoneLoginFlow().RequestCode(phone).ConfigureAwait(false);
    }

    public NativePhoneLoginView PhoneLoginView() => PhoneLoginFlow().View();

    public void CancelPhoneLogin() => phoneLogin?.Cancel();

    public async Task<DesktopAccountView> SignInWithPhoneCode(string code)
    {
        if (View().Status == "signed-in") return View();
        return await Run("authenticating", async () =>
        {
            NativePhoneLoginFlow flow = PhoneLoginFlow();
            // The flow revision is captured before verifying and checked afterwards and again
            // inside CompleteSignIn, so a phone login cancelled or restarted mid-verify fails
            // instead of being committed.
            int current = flow.Revision();
            NativePhoneLoginResult result = await flow.Verify(code).ConfigureAwait(false);
            flow.Check(current);
            NativeOidcAccountSessionCoordinator created = CreateCoordinator(PhoneRedirectUri);
            // A credential that never committed must not survive as an
            // unrevoked one-device credential.
            await CompleteSignIn(created, result.Tokens, () => flow.Check(current), result.Prirovia ? new("phone-login", result.PriroviaMaskedPhone) : null).ConfigureAwait(false);
            // The coordinator is adopted only after CompleteSignIn succeeded; the removed flag is
            // reset because this is a new sign-in.
            coordinator = created; this.deviceRemovedValue = (false, null);
            flow.Cancel();
            // signingIn true lets EnsureAccountDeviceClaim replace a removed device identity
            // instead of surfacing the removed state.
            await LoadRemoteState(created, true, true).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task<DesktopAccountView> SignInWithQrTokens(string accessToken, string refreshToken, int expiresIn, string? scope, Action? checkCurrent = null)
    {
        checkCurrent ??= () => { };
        bool stale = false;
        // checkCurrent throwing means the QR attempt was cancelled or replaced, so the tokens are
        // treated as stale.
        try { checkCurrent(); } catch (Exception) { stale = true; }
        if (stale || View().Status == "signed-in")
        {
            // The credential was not adopted, so it is revoked here.
            if (config is not null) TryPriroviaClient()?.Revoke(refreshToken, "qr-login");
            // The returned view reports cancellation or a busy account; its limit is cleared so an
            // old device limit is not shown with it.
            return View() with { ErrorCode = stale ? "qr-login-cancelled" : "desktop-account-operation-in-progress", ErrorLimit = null };
        }
        bool ran = false;
        DesktopAccountView out_ = await Run("authenticating", async () =>
        {
            ran = true;
            // Token lifetime must lie between 1 and 86400 seconds. Example: expiresIn 3600 gives
            // an expiry of now plus 3,600,000 ms, formatted as an ISO string.
            if (expiresIn < 1 || expiresIn > 86400) throw NativeOidcRules.Fail("invalid-native-oidc-response", "扫码登录令牌响应无效。");
            string access = NativeOidcRules.RequireSecret(accessToken, "invalid-native-oidc-response"), refresh = NativeOidcRules.RequireSecret(refreshToken, "invalid-native-oidc-response");
            string expires = NativeOidcRules.FixedIso(options.Clock.NowMs() + expiresIn * 1000.0);
            // Scope is split on spaces with empty entries dropped; a null or blank scope becomes
            // the single scope "openid".
            string[]? parts = scope?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            NativeOidcTokenSet tokens = new(access, refresh, expires, parts is { Length: > 0 } ? parts : ["openid"]);
            NativeOidcAccountSessionCoordinator created = CreateCoordinator(PhoneRedirectUri);
            await CompleteSignIn(created, tokens, checkCurrent, new("qr-login", null)).ConfigureAwait(false);
            coordinator = created; this.deviceRemovedValue = (false, null); phoneLogin?.Cancel();
            await LoadRemoteState(created, true, true).ConfigureAwait(false);
        }).ConfigureAwait(false);
        // ran is still false when Run refused to start because another operation was in progress;
        // the refresh token was never adopted, so it is revoked.
        if (!ran && config is not null) TryPriroviaClient()?.Revoke(refreshToken, "qr-login");
        return out_;
    }

    /// <summary>
    /// Completes sign-in with verified tokens. When it fails and the lifecycle is left without a
    /// live session, a Prirovia refresh token is revoked before rethrowing, so a credential that
    /// never committed cannot stay usable.
    /// </summary>
    private async Task CompleteSignIn(NativeOidcAccountSessionCoordinator created, NativeOidcTokenSet tokens, Action checkCurrent, NativeOidcAccountSessionCoordinator.PriroviaCredential? prirovia)
    {
        // Revokes only for a Prirovia credential, and only when the lifecycle was left signed out,
        // in recovery, unavailable or absent; if a live session exists the token is kept. The
        // original exception is rethrown after the revoke.
        try { await created.CompleteVerifiedProviderTokens(tokens, checkCurrent, prirovia).ConfigureAwait(false); }
        catch (Exception) when (prirovia is not null && options.Lifecycle.Current()?.Phase is "signed-out" or "recovery-required" or "unavailable" or null) { PriroviaClient().Revoke(tokens.RefreshToken, prirovia.IssuedVia); throw; }
    }

    public Task<DesktopAccountView> Refresh() => Run("refreshing", async () =>
    {
        // Dropped first so a failed refresh does not keep showing the previous registration.
        localDeviceRegistration = null;
        // A live coordinator is reused; otherwise a new one is built and the renewal below
        // restores the session from the stored credential.
        NativeOidcAccountSessionCoordinator current = coordinator is { Superseded: false } active ? active : CreateCoordinator(PhoneRedirectUri);
        coordinator = current;
        await RenewPrirovia(current).ConfigureAwait(false);
        // Stored again after the await so the field names the coordinator that was just renewed
        // before remote state is loaded.
        coordinator = current;
        await LoadRemoteState(current).ConfigureAwait(false);
    });

    private async Task RenewPrirovia(NativeOidcAccountSessionCoordinator current)
    {
        // A record that is still an Authing credential is retired instead of renewed.
        SessionTicket ticket = CurrentSession();
        AccountSessionSecretRecord? stored = null;
        // An unreadable vault leaves stored null and renewal falls through to the coordinator.
        try { stored = await options.Vault.Load().ConfigureAwait(false); }
        catch (AccountDeviceContractException) { /* an unreadable vault renews (and recovers) normally */ }
        // A stored record that is not Prirovia is retired and AuthingRetiredCode is thrown so the
        // user signs in again; the coordinator is not asked to refresh it.
        if (stored is not null && !stored.IsPrirovia)
        {
            await RetireAuthing(ticket).ConfigureAwait(false);
            throw new AccountDeviceContractException(AuthingRetiredCode, "请重新登录。");
        }
        await current.Refresh().ConfigureAwait(false);
    }

    /// <summary>
    /// Retires an account authorized by an abandoned credential type (Authing)
    /// without ending a provisional login a newer attempt already owns.
    /// </summary>
    private async Task RetireAuthing(SessionTicket session)
    {
        // The ticket's revision is claimed first; if another operation moved it, retirement throws
        // superseded without touching the lifecycle.
        int claimed = session.Revision;
        if (!TryAdvanceRevision(ref claimed)) throw AccountSessionLifecycleCoordinator.Superseded();
        try
        {
            string? phase = options.Lifecycle.Current()?.Phase;
            // An active lifecycle is signed out, while a signed-out one only has its stored record
            // cleared. Both pass the ticket's generation, so a newer login rejects them as
            // superseded.
            if (phase is not null && phase != "signed-out")
                await options.Lifecycle.SignOut(NowIso(), session.Generation).ConfigureAwait(false);
            else
                await options.Lifecycle.ClearStored(session.Generation).ConfigureAwait(false);
        }
        catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error)) { /* a fresh login already owns the seat */ }
        finally
        {
            // Forgetting uses the claimed revision and runs whether retirement finished or was
            // superseded; it declines if the revision moved again meanwhile.
            TryForgetSession(claimed);
        }
    }

    private void ClearAccountState()
    {
        // Clears cached account data but not deviceRemovedValue, lastErrorCode or the credential
        // fields; TryForgetSession additionally clears the device access source.
        this.coordinator = null;
        this.remoteSnapshot = null;
        this.directory = null;
        this.localDeviceRegistration = null;
        this.dataRights = null;
        this.deletionStatus = null;
        this.loginDevicesValue = null;
        this.claimLimit = null;
    }

    public Task<DesktopAccountView> RefreshDirectory() => RefreshDirectory(true);

    /// <summary>
    /// includeDataRights false skips the data-rights fetch inside LoadRemoteState.
    /// </summary>
    public Task<DesktopAccountView> RefreshDirectory(bool includeDataRights) => Run("refreshing", async () =>
    {
        localDeviceRegistration = null;
        NativeOidcAccountSessionCoordinator current = await CoordinatorWithAccessToken().ConfigureAwait(false);
        // An account-provider-auth-required failure gets one Prirovia renewal and one retry; a
        // second failure propagates to Run.
        try { await LoadRemoteState(current, includeDataRights).ConfigureAwait(false); }
        catch (AccountDeviceContractException error) when (error.Code == "account-provider-auth-required")
        {
            localDeviceRegistration = null;
            await RenewPrirovia(current).ConfigureAwait(false);
            await LoadRemoteState(current, includeDataRights).ConfigureAwait(false);
        }
    });

    public Task<DesktopAccountView> RefreshDataRights() => Run("refreshing-data-rights", async () => await LoadDataRights(await CoordinatorWithAccessToken().ConfigureAwait(false)).ConfigureAwait(false));

    public Task<DesktopAccountView> RequestDeletion(string confirmation) => Run("requesting-deletion", async () =>
    {
        AccountDataRights.HttpClientV1 client = await DataRightsClient().ConfigureAwait(false);
        JsonObject rights = await client.FetchRights().ConfigureAwait(false);
        // Rights are fetched first and the request is refused with account-deletion-unavailable
        // unless deletion.supported is true.
        if (Bool(rights["deletion"]?["supported"]) != true) throw new AccountDeviceContractException("account-deletion-unavailable", "账号注销尚未配置。");
        this.dataRights = rights;
        try { this.deletionStatus = await client.RequestDeletion(confirmation).ConfigureAwait(false); }
        catch (AccountDeviceContractException error) when (error.Code == "account-deletion-reauthentication-required")
        {
            // When the data-rights service demands reauthentication, the request is sent once more
            // through the login-devices client, with its revision checks and 401 renewal.
            this.deletionStatus = await WithLoginDevicesClient(devices => devices.RequestAccountDeletion(confirmation)).ConfigureAwait(false);
        }
    });

    public Task<DesktopAccountView> CancelDeletion(string requestId) => Run("cancelling-deletion", async () =>
        this.deletionStatus = await (await DataRightsClient().ConfigureAwait(false)).CancelDeletion(requestId).ConfigureAwait(false));

    private async Task<AccountDataRights.HttpClientV1> DataRightsClient()
    {
        NativeOidcAccountSessionCoordinator current = await CoordinatorWithAccessToken().ConfigureAwait(false);
        var configuration = RequireConfig();
        // The token delegate calls AccessToken on each request instead of capturing a token now.
        return new(configuration.AccountBaseUrl, () => Task.FromResult(current.AccessToken()), options.Http);
    }

    private async Task LoadDataRights(NativeOidcAccountSessionCoordinator current)
    {
        AccountDataRights.HttpClientV1 client = new(RequireConfig().AccountBaseUrl, () => Task.FromResult(current.AccessToken()), options.Http);
        this.dataRights = await client.FetchRights().ConfigureAwait(false);
        // Deletion status is fetched only when the rights report deletion as supported; otherwise
        // it is cleared to null.
        this.deletionStatus = Bool(this.dataRights["deletion"]?["supported"]) == true
            ? await client.DeletionStatus().ConfigureAwait(false)
            : null;
    }

    public async Task<JsonObject> LoginDevices()
    {
        // Captured before the call so a result from an account switched meanwhile is rejected
        // instead of cached.
        int revision = Volatile.Read(ref this.accountRevision);
        JsonObject value = await WithLoginDevicesClient(client => client.List()).ConfigureAwait(false);
        CheckRevision(revision);
        this.loginDevicesValue = value;
        return (JsonObject)value.DeepClone();
    }

    public Task<IReadOnlyList<DeviceAliasEntry>> DeviceAliases() =>
        WithLoginDevicesClient(client => client.DeviceAliases());

    public Task<IReadOnlyList<DeviceAliasEntry>> SetDeviceAlias(string deviceId, string? alias) =>
        WithLoginDevicesClient(client => client.SetDeviceAlias(deviceId, alias));

    /// <summary>
    /// Only phone-login Prirovia credentials send a typed number; any invalid number is reported as
    /// a missing phone.
    /// </summary>
    public Task<JsonObject> SendLoginDeviceVerification(string? phoneNumber = null)
    {
        string? number = null;
        if (NeedsPhoneEntry)
        {
            // A missing or invalid number becomes login-device-phone-required; for other
            // credentials number stays null and no number is sent.
            try { number = PhoneLogin.NormalizePhone(phoneNumber ?? ""); }
            catch (AccountDeviceContractException) { throw new AccountDeviceContractException("login-device-phone-required", "请输入手机号。"); }
        }
        return WithLoginDevicesClient(client => client.SendVerification(number));
    }

    /// <summary>
    /// True when verification needs the account's phone number typed in,
    /// because the current credential is a Prirovia credential issued by phone login.
    /// </summary>
    public bool NeedsPhoneEntry => credentialKind == "prirovia" && credentialIssuedVia == "phone-login";

    public async Task<JsonObject> ConfirmLoginDeviceVerification(string code)
    {
        int revision = Volatile.Read(ref this.accountRevision);
        if (!ControllerLoginDevices.IsLoginDeviceCode(code)) throw new AccountDeviceContractException("invalid-login-device-request", "请输入 6 位短信验证码。");
        JsonObject value = await WithLoginDevicesClient(client => client.ConfirmVerification(code)).ConfigureAwait(false);
        CheckRevision(revision);
        // Only an existing cached device list receives the new verifiedUntil; without one nothing
        // is cached.
        if (loginDevicesValue is not null)
        {
            JsonObject updated = (JsonObject)loginDevicesValue.DeepClone();
            updated["verification"] = new JsonObject { ["verifiedUntil"] = Str(value["verifiedUntil"]) };
            this.loginDevicesValue = updated;
        }
        return value;
    }

    public void ForgetLoginDeviceVerification()
    {
        // Forgets only the cached verification; the server is not contacted. verifiedUntil is set
        // to null on a copy.
        if (this.loginDevicesValue is null) return;
        JsonObject value = (JsonObject)this.loginDevicesValue.DeepClone();
        value["verification"] = new JsonObject { ["verifiedUntil"] = null };
        this.loginDevicesValue = value;
    }

    public async Task<JsonObject> RemoveLoginDevice(string deviceId)
    {
        int revision = Volatile.Read(ref this.accountRevision);
        if (!ControllerLoginDevices.IsLoginDeviceId(deviceId)) throw new AccountDeviceContractException("invalid-login-device-request", "要删除的设备无效。");
        JsonObject value = await WithLoginDevicesClient(client => client.Remove(deviceId)).ConfigureAwait(false);
        CheckRevision(revision);
        // The cached list is replaced with the server's. Example: removedDeviceIds ["b"] with
        // directory devices a, b, c leaves a and c in the directory copy.
        this.loginDevicesValue = (JsonObject)value["loginDevices"].DeepClone();
        HashSet<string> removed = ((JsonArray)value["removedDeviceIds"]).Select(Str).ToHashSet();
        if (this.directory is not null && removed.Count > 0)
        {
            JsonObject updated = (JsonObject)this.directory.DeepClone();
            updated["devices"] = new JsonArray([.. ((JsonArray)this.directory["devices"]).Where(device => !removed.Contains(Str(device["deviceId"]))).Select(device => device!.DeepClone())]);
            this.directory = updated;
        }
        return value;
    }

    private async Task<T> WithLoginDevicesClient<T>(Func<LoginDevicesHttpClient, Task<T>> action)
    {
        SessionTicket session = CurrentSession();
        int revision = session.Revision;
        // Refused while signed out or while a sign-out is running.
        if (View().Status != "signed-in" || operation == "signing-out") throw new AccountDeviceContractException("desktop-account-authentication-required", "Prirovia 账号尚未登录。");
        NativeOidcAccountSessionCoordinator current = await ObservedCoordinatorWithAccessToken(session).ConfigureAwait(false);
        CheckRevision(revision);
        LoginDevicesHttpClient client = LoginDevicesClient(current);
        try
        {
            T value = await action(client).ConfigureAwait(false);
            CheckRevision(revision);
            return value;
        }
        catch (Exception error)
        {
            // The revision is checked first, so a failure from a switched account surfaces as
            // identity-changed instead of being observed against the new one.
            CheckRevision(revision);
            // A 401 that does not end the session and whose code lacks the "account-device-"
            // prefix gets one renewal and one retry with the same client; every other failure goes
            // straight to ObserveAsync.
            if (EndsSession(error) is null && error is LoginDeviceRequestException { Failure.Status: 401 } request && !request.Code.StartsWith("account-device-", StringComparison.Ordinal))
            {
                try { await RenewPrirovia(current).ConfigureAwait(false); }
                catch (Exception retireError) { throw await ObserveAsync(retireError, session).ConfigureAwait(false); }
                CheckRevision(revision);
                try
                {
                    T value = await action(client).ConfigureAwait(false);
                    CheckRevision(revision);
                    return value;
                }
                catch (Exception retryError) { CheckRevision(revision); throw await ObserveAsync(retryError, session).ConfigureAwait(false); }
            }
            throw await ObserveAsync(error, session).ConfigureAwait(false);
        }
    }

    private async Task<Exception> ObserveAsync(Exception error, SessionTicket session)
    {
        // Decide under the operation gate whether this observation still belongs
        // to its session: a superseded account's failure must neither emit
        // AccountDeviceRemoved nor forget the live account.
        lock (operationGate) { if (accountRevision != session.Revision) return error; Observe(error); }
        string? reason = EndsSession(error);
        if (reason is not null)
        {
            // Failures here are swallowed so the caller receives the original error.
            try { await EndLocalSession(reason, session).ConfigureAwait(false); }
            catch (Exception) { /* A corrupt local record cannot extend trust. */ }
        }
        else
            ForgetIfSessionEnded(session.Revision);
        return error;
    }

    internal static string? EndsSession(Exception error) =>
        error is AccountDeviceContractException or CommerceReadContractException or DesktopPaymentContractException &&
        !((error as LoginDeviceRequestException)?.Failure is { Status: >= 500 or 429 }) ? SessionEndReason(((ContractException)error).Code) : null;

    /// <summary>
    /// Folds aliases into one reason: a revoked device counts as removed and either stale code as a
    /// stale session; unknown codes give null.
    /// </summary>
    public static string? SessionEndReason(string code) => code switch
    {
        "account-device-removed" or "account-device-revoked" => "account-device-removed",
        "oidc-account-auth-stale" or "account-session-stale" => "account-session-stale",
        CredentialInvalidCode => CredentialInvalidCode,
        AccountDeletedCode => AccountDeletedCode,
        _ => null
    };

    private async Task EndLocalSession(string reason, SessionTicket session)
    {
        int claimed = session.Revision;
        // When a claim succeeds the finally forgets with the reason, moving the revision again.
        // Example: ticket revision 7 is claimed as 8, then TryForgetSession raises it to 9 and
        // sets lastErrorCode to the reason.
        try
        {
            string? phase = options.Lifecycle.Current()?.Phase;
            // Only a live lifecycle (not absent, signed out or in recovery) goes through revoke
            // and mark-revoked; otherwise the revision is just claimed and forgotten.
            if (phase is not null && phase != "signed-out" && phase != "recovery-required")
            {
                // A reconnect or sign-out may supersede this call while the stored
                // credential is being read from the vault; only the claimed revision
                // is permitted to mark the old account credential revoked.
                AccountSessionSecretRecord? record = null;
                try { record = await options.Vault.Load().ConfigureAwait(false); }
                catch (Exception) { /* An unreadable record prevents a credential revoke, not the local fail-closed end. */ }
                // The claim comes after the vault read because a reconnect or sign-out may have
                // moved the revision during that await.
                if (!TryAdvanceRevision(ref claimed)) return;
                // Only a Prirovia record is revoked remotely; a null or unreadable record skips
                // the revoke but still lets the lifecycle be marked revoked below.
                if (record?.IsPrirovia is true) TryPriroviaClient()?.Revoke(record.RefreshCredential, record.IssuedVia);
                // Uses the ticket's generation so a newer lifecycle owner rejects it as
                // superseded.
                try { await options.Lifecycle.MarkCredentialRevoked(JsDate.ToIsoString(options.Clock.NowMs()), reason, session.Generation).ConfigureAwait(false); }
                catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error)) { /* The same lifecycle owner already ended or replaced the account. */ }
                return;
            }
            if (!TryAdvanceRevision(ref claimed)) return;
        }
        finally
        {
            // Still idempotent for a recovery handoff: TryForgetSession declines
            // when a newer account revision has superseded the failed request.
            if (claimed != session.Revision) TryForgetSession(claimed, reason);
        }
    }

    private bool TryForgetSession(int revision, string? reason = null)
    {
        // Forgets only when the caller still holds the current revision, then increments it so
        // older in-flight work fails CheckRevision.
        lock (operationGate)
        {
            if (accountRevision != revision) return false;
            accountRevision++;
            ClearAccountState();
            deviceAccessSource?.Clear();
            deviceAccessSource = null;
            if (reason is not null) lastErrorCode = reason;
            return true;
        }
    }

    private void ForgetIfSessionEnded(int? revision = null)
    {
        lock (operationGate)
        {
            string? phase = options.Lifecycle.Current()?.Phase;
            // Acts only when the lifecycle has ended and some account data is still cached. lock
            // is reentrant, so the nested lock in TryForgetSession does not block.
            if (phase is "recovery-required" or "signed-out"
                && (remoteSnapshot ?? directory ?? loginDevicesValue ?? localDeviceRegistration) is not null)
                TryForgetSession(revision ?? accountRevision);
        }
    }

    private async Task<NativeOidcAccountSessionCoordinator> ObservedCoordinatorWithAccessToken(SessionTicket session)
    {
        try { return await CoordinatorWithAccessToken().ConfigureAwait(false); }
        catch (Exception error) { throw await ObserveAsync(error, session).ConfigureAwait(false); }
    }

    private void CheckRevision(int expected)
    {
        if (expected != Volatile.Read(ref this.accountRevision)) throw new AccountDeviceContractException("account-identity-selection-changed", "账号已切换，请重新操作。");
    }

    private Exception Observe(Exception error)
    {
        // Only the device-removed reason marks the device removed; other session-ending reasons
        // leave the flag alone.
        if (EndsSession(error) == "account-device-removed")
            MarkDeviceRemoved((error as LoginDeviceRequestException)?.Failure.Removal);
        return error;
    }

    private void MarkDeviceRemoved(JsonObject? removal)
    {
        this.deviceRemovedValue = (true, (JsonObject?)removal?.DeepClone());
        this.loginDevicesValue = null;
        this.localDeviceRegistration = null;
        this.deviceAccessSource?.Clear();
        this.lastErrorCode = "account-device-removed";
    }

    private LoginDevicesHttpClient LoginDevicesClient(NativeOidcAccountSessionCoordinator current)
    {
        // The identity selector's current claim takes precedence over the fixed device claim; with
        // neither, controller-device-identity-unavailable is thrown.
        DesktopDeviceClaim claim = options.AccountIdentities?.CurrentClaim() ?? options.DeviceClaim ?? throw new AccountDeviceContractException("controller-device-identity-unavailable", "当前桌面控制身份不可用。");
        NativeOidcDesktopAccountConfig configuration = RequireConfig();
        // Created once and cached; later calls reuse it even with a different coordinator until it
        // is cleared.
        deviceAccessSource ??= options.DeviceAccessFactory(new(
            configuration.AccountBaseUrl,
            async () => Str((await claim.Identity().ConfigureAwait(false))["deviceId"]) ?? "",
            claim.SignSerializedProof,
            options.Http,
            options.Clock));
        return new(configuration.AccountBaseUrl, () => Task.FromResult(current.AccessToken()), deviceAccessSource, options.Http);
    }

    public Task<DesktopAccountView> SignOut() => SignOut(null);

    /// <summary>
    /// Run has already advanced the revision for signing-out. The ticket's generation is replaced
    /// by the clicked one, so the sign-out targets the account the dialog was opened over.
    /// </summary>
    public Task<DesktopAccountView> SignOut(SessionTicket? clicked) => Run("signing-out", async started =>
    {
        // The user's own sign-out names the account the dialog was opened over
        // even if a sibling session already superseded the generation.
        SessionTicket session = started with { Generation = clicked?.Generation ?? started.Generation };
        // Without configuration only the lifecycle is signed out; a superseded sign-out is
        // finished by FinishEndedSignOut before forgetting.
        if (config is null)
        {
            try { await options.Lifecycle.SignOut(NowIso(), session.Generation).ConfigureAwait(false); }
            catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error))
            {
                // A fresh login already advanced the lifecycle generation.
                await FinishEndedSignOut(session).ConfigureAwait(false);
            }
            TryForgetSession(session.Revision);
            return;
        }
        // A generation mismatch means a sibling session already ended the clicked account.
        if (options.Lifecycle.Generation != session.Generation)
        {
            // The click was over an account a sibling session already ended.
            await FinishEndedSignOut(session).ConfigureAwait(false);
            return;
        }
        NativeOidcAccountSessionCoordinator current = coordinator is { Superseded: false } active ? active : CreateCoordinator(PhoneRedirectUri);
        // Verification is cleared best-effort only when the device was not removed, a coordinator
        // exists and a fixed device claim is configured.
        if (!deviceRemovedValue.Removed && coordinator is not null && options.DeviceClaim is not null)
        {
            try { await LoginDevicesClient(coordinator).ClearVerification().ConfigureAwait(false); }
            catch (Exception) { /* Sign-out proceeds even if the daemon is unavailable. */ }
        }
        // Read the stored record itself, so an Authing record is retired
        // instead of signed out.
        AccountSessionSecretRecord? stored = null;
        // An unreadable vault leaves stored null, so the coordinator signs out.
        try { stored = await options.Vault.Load().ConfigureAwait(false); }
        catch (AccountDeviceContractException) { /* nothing revocable to clear */ }
        try
        {
            // Checked again after the awaits above, since the generation may have moved meanwhile.
            if (options.Lifecycle.Generation != session.Generation)
                // A second sign-out over the same click must see the account as already gone.
                throw AccountSessionLifecycleCoordinator.Superseded();
            // An Authing record is retired rather than signed out through the coordinator, which
            // only handles Prirovia credentials.
            if (stored is not null && !stored.IsPrirovia)
                await RetireAuthing(session).ConfigureAwait(false);
            else
                await current.SignOut(session.Generation).ConfigureAwait(false);
        }
        catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error))
        {
            // A concurrent sign-in already owns the lifecycle and vault; do not
            // overwrite that newer generation or clear the new session in memory.
            await FinishEndedSignOut(session).ConfigureAwait(false);
            return;
        }
        // Reached only when the sign-out was not superseded.
        TryForgetSession(session.Revision);
    });

    /// <summary>
    /// A sibling session ended the account while a sign-out was in flight:
    /// finish signing out a session left in recovery and forget this caller's session.
    /// </summary>
    private async Task FinishEndedSignOut(SessionTicket session)
    {
        // The current generation is used, not the ticket's, because the sibling already advanced
        // it.
        long generation = options.Lifecycle.Generation;
        // Only a session left in recovery needs finishing; any other phase returns at once without
        // forgetting.
        if (options.Lifecycle.Current()?.Phase != "recovery-required") return;
        try { await options.Lifecycle.SignOut(NowIso(), generation).ConfigureAwait(false); }
        catch (Exception error) when (AccountSessionLifecycleCoordinator.IsSuperseded(error)) { return; }
        TryForgetSession(session.Revision);
    }

    private Task<DesktopAccountView> Run(string name, Func<Task> action) => Run(name, _ => action());

    private async Task<DesktopAccountView> Run(string name, Func<SessionTicket, Task> action)
    {
        SessionTicket session;
        lock (operationGate)
        {
            // Busy callers get the current view with a stable in-progress code and no limit,
            // without running anything.
            if (operation != "idle") return View() with { ErrorCode = "desktop-account-operation-in-progress", ErrorLimit = null };
            operation = name;
            // An interactive attempt changes who is being acted on, so it claims
            // a new account revision before doing any work.
            if (name is "authenticating" or "signing-out") ++accountRevision;
            // Sign-in and sign-out bump the revision before work starts, so this ticket already
            // carries the new revision.
            session = CurrentSession();
        }
        // Cleared before the action runs, so a success leaves no error code behind.
        lastErrorCode = null;
        try
        {
            try { await action(session).ConfigureAwait(false); }
            catch (Exception failure)
            {
                // Sign-in or refresh failures drop the registration so a partial result is not
                // shown.
                if (name is "authenticating" or "refreshing") this.localDeviceRegistration = null;
                // Sign-in failures do not end the local session here; other operations end it when
                // the failure carries a session-ending code.
                if (name != "authenticating" && EndsSession(failure) is { } reason)
                {
                    try { await EndLocalSession(reason, session).ConfigureAwait(false); }
                    catch (Exception) { /* a corrupt record cannot extend the stale trust */ }
                }
                // Code and limit are recorded together so View reports the limit only alongside a
                // limit code.
                this.lastErrorCode = ErrorCode(failure);
                this.lastErrorLimit = ErrorLimit(failure);
            }
        }
        finally
        {
            // A gone credential clears the retained account from the view.
            ForgetIfSessionEnded();
            // Credential details are reloaded after each operation while configured, before the
            // operation returns to idle.
            if (config is not null) await RememberCredential().ConfigureAwait(false);
            // Reset only after cleanup, so no other operation starts while state is still being
            // cleared.
            lock (operationGate) operation = "idle";
        }
        return View();
    }

    private NativeOidcDesktopAccountConfig RequireConfig() => config ?? throw new AccountDeviceContractException("account-provider-not-configured", "桌面账号服务尚未配置。");

    /// <summary>Creates a coordinator that resolves the signed-in account id from the account service snapshot.</summary>
    private NativeOidcAccountSessionCoordinator CreateCoordinator(string redirectUri)
    {
        NativeOidcDesktopAccountConfig cfg = RequireConfig();
        // The OIDC config is copied with the given redirect URI; the stored config is not changed.
        NativeOidcPkceClient oidc = new(cfg.Oidc with { RedirectUri = redirectUri }, options.Http, options.Clock);
        // The callback resolves the account id by fetching the snapshot with the new access token
        // and requires mode account, status signed-in and an account object.
        return new(oidc, options.Lifecycle, options.Vault, async accessToken =>
        {
            JsonObject snapshot = await new HttpAccountDeviceProvider(cfg.AccountBaseUrl, () => Task.FromResult(accessToken), options.Http).FetchSnapshot().ConfigureAwait(false);
            if (Str(snapshot["mode"]) != "account" || Str(snapshot["status"]) != "signed-in" || snapshot["account"] is not JsonObject account) throw new AccountDeviceContractException("invalid-native-oidc-account", "Prirovia 账号服务未返回已登录账号摘要。");
            return Str(account["accountId"])!;
        }, options.Clock, options.RandomBytes, null, TryPriroviaClient());
    }

    private PriroviaSessionClient? TryPriroviaClient()
    {
        // Returns null instead of throwing when unconfigured, so revocation paths can skip
        // quietly.
        try { return PriroviaClient(); }
        catch (AccountDeviceContractException) { return null; }
    }

    private async Task LoadRemoteState(NativeOidcAccountSessionCoordinator current, bool includeDataRights = true, bool signingIn = false)
    {
        NativeOidcDesktopAccountConfig cfg = RequireConfig();
        HttpAccountDeviceProvider provider = new(cfg.AccountBaseUrl, () => Task.FromResult(current.AccessToken()), options.Http);
        // At least one device identity source must be configured before any remote call.
        if (options.DeviceClaim is null && options.AccountIdentities is null) throw new AccountDeviceContractException("account-device-directory-unavailable", "已登录账号没有返回设备目录。");
        JsonObject snapshot = AccountDeviceContract.ValidateSnapshot(await provider.FetchSnapshot().ConfigureAwait(false));
        AccountSessionLifecycleState? state = options.Lifecycle.Current();
        // For account-mode snapshots the server's status and account id must match the local
        // lifecycle; a mismatch throws before anything is cached.
        if (Str(snapshot["mode"]) == "account" && state is not null)
        {
            if (Str(snapshot["status"]) != AccountSessionLifecycle.ProviderStatus(state))
                throw new AccountDeviceContractException("account-provider-lifecycle-status-mismatch", "账号服务公告状态与本地安全会话状态不一致。");
            if (Str(snapshot["status"]) == "signed-in" && Str(snapshot["account"]?["accountId"]) != state.AccountId)
                throw new AccountDeviceContractException("account-provider-lifecycle-account-mismatch", "账号服务公告账号与本地安全会话账号不一致。");
        }
        // The snapshot is kept even if the device claim below fails; the directory and
        // registration are cleared until the claim succeeds.
        remoteSnapshot = snapshot;
        directory = null;
        localDeviceRegistration = null;
        if (Str(snapshot["status"]) != "signed-in" || snapshot["account"] is not JsonObject account) throw new AccountDeviceContractException("account-device-directory-unavailable", "已登录账号没有返回设备目录。");
        try
        {
            AccountDeviceClaimResult claimed = await EnsureAccountDeviceClaim(current, cfg.AccountBaseUrl, Str(account["accountId"])!, signingIn).ConfigureAwait(false);
            if (Str(claimed.Directory["accountId"]) != Str(account["accountId"])) throw new AccountDeviceContractException("account-directory-mismatch", "账号状态与设备目录不属于同一账号。");
            directory = claimed.Directory;
            localDeviceRegistration = claimed.SelfRegistration;
            deviceRemovedValue = (false, null);
            claimLimit = null;
        }
        catch (AccountDeviceLimitException error)
        {
            // The limit is kept for View, then rethrown so Run records the failure.
            claimLimit = (error.Code, error.Limit);
            throw;
        }
        catch (LoginDeviceRequestException error) when (error.Code == "account-device-removed")
        {
            // A removed device is recorded, then rethrown as a plain contract failure carrying the
            // same code.
            MarkDeviceRemoved(error.Failure.Removal);
            throw new AccountDeviceContractException("account-device-removed", "这台设备已在账号的登录设备里被删除。");
        }
        catch (AccountDeviceContractException error) when (error.Code is "account-device-claim-exchange-forbidden" or "account-device-claim-not-authorized")
        {
            // Present a stable authorization result for a claim the backend refuses.
            throw new AccountDeviceContractException("account-device-claim-forbidden", "当前设备暂不能认领。");
        }
        // Data-rights failures are swallowed and clear both values, so they never fail the load.
        if (includeDataRights)
        {
            try { await LoadDataRights(current).ConfigureAwait(false); }
            catch (Exception) { this.dataRights = null; this.deletionStatus = null; }
        }
    }

    private async Task<NativeOidcAccountSessionCoordinator> CoordinatorWithAccessToken()
    {
        int revision = Volatile.Read(ref this.accountRevision);
        NativeOidcAccountSessionCoordinator? current = coordinator;
        // With no usable coordinator a new one is created and renewed from the stored credential
        // before use.
        if (current is null || current.Superseded)
        {
            current = CreateCoordinator(PhoneRedirectUri);
            this.coordinator = current;
            await RenewPrirovia(current).ConfigureAwait(false);
            CheckRevision(revision);
            this.coordinator = current; return current;
        }
        AccountSessionLifecycleState? state = options.Lifecycle.Current();
        // Renews once the lifecycle's RefreshAfter time has passed, without waiting for the token
        // to fail.
        if (state?.RefreshAfter is not null && JsDate.Parse(state.RefreshAfter) <= options.Clock.NowMs())
        {
            await RenewPrirovia(current).ConfigureAwait(false);
            CheckRevision(revision);
            return current;
        }
        // AccessToken throwing a contract failure is treated as needing renewal.
        try { current.AccessToken(); }
        catch (AccountDeviceContractException) { await RenewPrirovia(current).ConfigureAwait(false); }
        CheckRevision(revision);
        return current;
    }

    private async Task<AccountDeviceClaimResult> EnsureAccountDeviceClaim(NativeOidcAccountSessionCoordinator current, string baseUrl, string accountId, bool signingIn)
    {
        IAccountControllerIdentity? identities = options.AccountIdentities;
        // Without an identity selector the fixed device claim is used directly.
        if (identities is null) return await EnsureDeviceClaim(current, baseUrl, options.DeviceClaim!).ConfigureAwait(false);
        string? localDeviceId = Str((await identities.CurrentClaim().Identity().ConfigureAwait(false))["deviceId"]);
        AccountControllerIdentitySelection selected = identities.SelectAccount(accountId);
        // An identity other than the local one needs a fresh device access source.
        if (selected.DeviceId != localDeviceId) ResetIdentityAccessSource();
        // A selected identity other than the local one has already reset the access source above,
        // so requests sign with the selected claim.
        AccountDeviceClaimResult claimed;
        try { claimed = await EnsureDeviceClaim(current, baseUrl, selected.Claim).ConfigureAwait(false); }
        catch (AccountDeviceContractException error) when (selected.UsesUnassignedLegacy && error.Code == "account-device-claim-not-authorized")
        {
            // A refused unassigned legacy identity is replaced by one compatibility
            // identity before the failure surfaces.
            selected = identities.ResolveLegacyConflict(selected);
            // The replaced identity needs a fresh access source before the second attempt.
            ResetIdentityAccessSource();
            claimed = await EnsureDeviceClaim(current, baseUrl, selected.Claim).ConfigureAwait(false);
        }
        catch (LoginDeviceRequestException error) when (signingIn && error.Code == "account-device-removed")
        {
            // A deliberate new account login must not resurrect an account's memory
            // of an older removed registration of the same physical computer. A
            // same-account restart keeps the original identity and gets the normal
            // removed terminal.
            selected = identities.ReplaceRemoved(selected);
            // A fresh identity is claimed only during a deliberate sign-in; outside sign-in the
            // removed failure propagates.
            ResetIdentityAccessSource();
            claimed = await EnsureDeviceClaim(current, baseUrl, selected.Claim).ConfigureAwait(false);
        }
        // The directory must belong to the signed-in account before the selection is confirmed.
        if (Str(claimed.Directory["accountId"]) != accountId) throw new AccountDeviceContractException("account-directory-mismatch", "账号设备目录不一致。");
        identities.ConfirmClaim(selected);
        return claimed;
    }

    private async Task<AccountDeviceClaimResult> EnsureDeviceClaim(NativeOidcAccountSessionCoordinator current, string baseUrl, DesktopDeviceClaim claim)
    {
        JsonObject identity;
        // Identity is read once and deep-cloned so the claim request uses a stable copy; any
        // failure becomes account-local-device-identity-unavailable.
        try { identity = (JsonObject)(await claim.Identity().ConfigureAwait(false)).DeepClone(); }
        catch (Exception) { throw new AccountDeviceContractException("account-local-device-identity-unavailable", "当前设备身份不可用，账号设备认领已关闭。"); }
        string platform = Str(identity["platform"])!;
        // Client info from options takes precedence over the default derived from the identity's
        // platform.
        return await new AccountDeviceClaimHttpClient(baseUrl, () => Task.FromResult(current.AccessToken()), () => Task.FromResult(identity), claim.SignSerializedProof, options.Http, () => Task.FromResult(options.DeviceClientInfo?.Invoke() ?? DefaultDesktopClientInfo(platform)), options.Clock).Claim().ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown platforms get a null osVersion; model is always null.
    /// </summary>
    public static JsonObject DefaultDesktopClientInfo(string platform) => new()
    {
        ["formFactor"] = "desktop", ["osVersion"] = platform switch { "windows" => "Windows", "macos" => "macOS", "linux" => "Linux", _ => null }, ["model"] = null
    };

    public async Task<JsonObject> ConnectionRecords(string? before, string? hostDeviceId)
    {
        // Captured before the call so a result from an account switched meanwhile is rejected.
        int revision = Volatile.Read(ref this.accountRevision);
        JsonObject value = await WithLoginDevicesClient(client => client.ConnectionRecords(before, hostDeviceId)).ConfigureAwait(false);
        CheckRevision(revision);
        return value;
    }

    /// <summary>
    /// Clears the cached source and nulls it, so LoginDevicesClient builds a new one for the
    /// current identity.
    /// </summary>
    private void ResetIdentityAccessSource() { deviceAccessSource?.Clear(); deviceAccessSource = null; }
}

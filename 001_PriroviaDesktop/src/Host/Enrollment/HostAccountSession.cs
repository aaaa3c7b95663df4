/*
 * Builds a host's account session on first use: encrypted file storage under the user data root, a
 * vault, a lifecycle coordinator that is bootstrapped, and then a desktop account service.
 * Initialize shares one in-flight build among concurrent callers. A successful build publishes
 * Lifecycle, Service, Phase and DirectoryClaimStatus. A failed build clears Lifecycle and Service
 * and records which stage failed, so a later call can try again. RefreshDirectoryForAuthorization
 * runs only against a published service whose view is signed in.
 */
using System.Text.Json.Nodes;

using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

public sealed class HostAccountSessionOptions
{
    public required string UserDataRoot { get; init; }
    public required Account.IAccountSessionSecretProtector Protector { get; init; }
    public required Func<Prirovia.Desktop.Account.NativeOidcDesktopAccountConfig> Config { get; init; }
    public required Prirovia.Desktop.Account.DesktopDeviceClaim DeviceClaim { get; init; }
    public required HttpClient Http { get; init; }
    public IClock Clock { get; init; } = SystemClock.Instance;
    public required Func<Prirovia.Desktop.Account.AccountDeviceAccessSourceOptions, Prirovia.Desktop.Account.IAccountDeviceAccessProvider> DeviceAccessFactory { get; init; }
    public Action<string>? Log { get; init; }
}

public sealed class HostAccountSession
{
    private readonly HostAccountSessionOptions options;
    /// <summary>
    /// Holds the running build while it is in progress and is null otherwise, so concurrent callers
    /// share one build.
    /// </summary>
    private Task<bool>? initialization;

    public HostAccountSession(HostAccountSessionOptions options)
    {
        this.options = options;
    }

    public Prirovia.Desktop.Account.AccountSessionLifecycleCoordinator? Lifecycle { get; private set; }
    public Prirovia.Desktop.Account.DesktopAccountService? Service { get; private set; }
    public string Phase { get; private set; }
    public string DiagnosticCode { get; private set; }

    /// <summary>The device-directory claim status: "not-configured" without a native OIDC configuration,
    /// "not-signed-in" when the session is signed out, otherwise "deferred-until-secure-runtime-reconciliation".</summary>
    public string DirectoryClaimStatus { get; private set; }

    public Task<bool> Initialize()
    {
        // In the shown code Lifecycle is cleared only by a failed build, so after a success later
        // calls return true without rebuilding.
        if (Lifecycle is not null) return Task.FromResult(true);
        // Concurrent callers share the one in-flight task. InitializeCore clears it when done, and a
        // task that finished at once is cleared here, so after a failure the next call retries.
        var task = initialization ?? (initialization = InitializeCore());
        if (task.IsCompleted) initialization = null;
        return task;
    }

    /// <summary>Returns the currently signed-in account identifier, or null (signed out or unavailable).</summary>
    public string? SignedInAccountId()
    {
        var view = Service?.View();
        // Any status other than exactly "signed-in" yields null, even when the view still carries
        // an account id.
        return view is not null && view.Status == "signed-in" ? view.AccountId : null;
    }

    /// <summary>Refreshes the device directory of the signed-in account. Fails when the service, the account epoch or the
    /// account changed during the refresh, or when the refresh reported an error. If afterRefresh is given it runs after
    /// a successful refresh; its failure propagates.</summary>
    public async Task RefreshDirectoryForAuthorization(Func<int> accountEpoch, Func<Task>? afterRefresh = null)
    {
        // The service is captured once, so the reference check after the await can detect that it
        // was replaced in the meantime.
        var service = Service;
        var view = service?.View();
        // With no service or no signed-in view this returns quietly, and afterRefresh does not
        // run.
        if (service is null || view?.Status != "signed-in") return;
        var signedInAccount = view.AccountId ?? throw new InvalidOperationException("host-account-directory-refresh-unavailable");
        // The epoch is read before the await and read again after it. For example, 3 before and 4
        // after means the context changed.
        var epoch = accountEpoch();
        var refreshed = await service.RefreshDirectory();
        // A reported ErrorCode becomes the exception message. If there is none, any context change
        // throws "host-account-directory-refresh-context-changed", even when the refresh itself
        // succeeded.
        if (!ReferenceEquals(this.Service, service) || accountEpoch() != epoch || refreshed.Status != "signed-in" || refreshed.AccountId != signedInAccount || refreshed.ErrorCode is not null) throw new InvalidOperationException(refreshed.ErrorCode ?? "host-account-directory-refresh-context-changed");
        if (afterRefresh is not null) await afterRefresh();
    }

    private async Task<bool> InitializeCore()
    {
        // failureCode moves forward before each stage, so the catch reports the last stage
        // reached. Failures while building storage, vault or coordinator keep this first value.
        var failureCode = "protocol-node-import-failed";
        try
        {
            var storage = new Prirovia.Desktop.Account.EncryptedFileAccountSessionStorage(
                Path.Combine(options.UserDataRoot, "account", "session.encrypted.json"),
                options.Protector);
            var vault = new Prirovia.Desktop.Account.AccountSessionVault(storage);
            var coordinator = new Prirovia.Desktop.Account.AccountSessionLifecycleCoordinator(vault);
            failureCode = "account-session-vault-bootstrap-failed";
            var state = await coordinator.Bootstrap(JsDate.ToIsoString(options.Clock.NowMs()));
            // Lifecycle is published right after bootstrap. If service construction then throws,
            // the catch clears it again.
            Lifecycle = coordinator;
            Prirovia.Desktop.Account.NativeOidcDesktopAccountConfig? loginConfig = null;
            // A configuration that throws is logged and is not fatal: the service is built with a
            // null config.
            try { loginConfig = options.Config(); }
            catch (Exception)
            {
                options.Log?.Invoke("{\"event\":\"host.account.configuration-invalid\",\"reason\":\"incomplete-native-oidc-environment\"}");
            }
            failureCode = "account-service-construction-failed";
            Service = new Prirovia.Desktop.Account.DesktopAccountService(new Prirovia.Desktop.Account.DesktopAccountServiceOptions
            {
                Config = loginConfig, Lifecycle = coordinator, Vault = vault, Http = options.Http, Clock = options.Clock, DeviceClaim = options.DeviceClaim, DeviceAccessFactory = options.DeviceAccessFactory
            });
            Phase = state.Phase;
            // For example, a null config gives "not-configured" whatever the phase. A config with
            // phase "signed-out" gives "not-signed-in", and any other phase gives the deferred
            // status.
            DirectoryClaimStatus = loginConfig is null ? "not-configured"
                : (state.Phase == "signed-out" ? "not-signed-in" : "deferred-until-secure-runtime-reconciliation");
            options.Log?.Invoke(JsJson.Stringify(new JsonObject
            {
                ["event"] = "host.account-session.ready",
                ["phase"] = state.Phase,
                ["directoryClaimStatus"] = DirectoryClaimStatus,
                ["secretStorage"] = "platform-safe-storage"
            }));
            DiagnosticCode = "account-session-unavailable";
            return true;
        }
        catch (Exception)
        {
            // Clearing both properties keeps Initialize from short-circuiting on a half-built
            // session, so the next call rebuilds from the start.
            Lifecycle = null;
            Service = null;
            // The code names the stage that threw, which the unavailable log event also carries.
            DiagnosticCode = failureCode;
            options.Log?.Invoke(JsJson.Stringify(new JsonObject
            {
                ["event"] = "host.account-session.unavailable",
                ["reason"] = failureCode
            }));
            return false;
        }
        finally { initialization = null; }
    }
}

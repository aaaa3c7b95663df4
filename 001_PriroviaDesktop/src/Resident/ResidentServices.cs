/*
 * Keeps the resident desktop app's account state and the services that depend on it. Each account
 * transition goes through Observe. Observe stores the new view and clears per-account state when
 * the signed-in id changes: purchase, commerce, login-device verification and device channels. It
 * then raises change events on the nested facades that the UI contracts read. StartAsync runs
 * first: it restores the durable session, marks the state settled and starts the feedback, update
 * and reminder services. Commerce, plan, purchase-gate and referral reads run asynchronously and
 * publish only if the signed-in id, plus a request counter for commerce, still matches when they
 * finish.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Diagnostics;
using Prirovia.Desktop.Feedback;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Reminders;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Release;
using Prirovia.Desktop.Signal;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.QrLogin;
using Prirovia.Desktop.Ui.ViewModels;

namespace Prirovia.Desktop.Resident;

/// <summary>
/// Each nested facade holds a back-reference to this instance and reads its private fields
/// directly, so an account change made here is visible to every facade as soon as Observe raises
/// their events.
/// </summary>
public sealed class ResidentServices
{
    /// <summary>
    /// Created on first read of AccountSecurity, not in the constructor.
    /// </summary>
    private ResidentServices.AccountSecurityService? accountSecurity;
    private ReleaseUpdateService? update;
    private ProductFeedbackDesktop? feedback;
    /// <summary>
    /// Replaced whenever the account-and-device scope in reminderIdentityScope changes; null while
    /// no scope has a runtime, in which case the hook receivers answer "inactive".
    /// </summary>
    private ClaudeCodeNotificationRuntime? reminders;
    private AgentReminderSetup? agentSetup;
    /// <summary>
    /// The signed client whose grant callbacks feed the current reminder runtime; cleared and
    /// dropped before that runtime is replaced.
    /// </summary>
    private PublicSignalAuthenticatedClient? reminderSignal;
    /// <summary>
    /// Key of the form "&lt;account id or signed-out&gt;|&lt;device id&gt;", for example
    /// "acct-7|dev-1"; a different key forces a new reminder runtime.
    /// </summary>
    private string? reminderIdentityScope;
    /// <summary>
    /// Set by StopAsync; ReconcileRemindersAsync checks it before and after draining an old
    /// runtime, so no new runtime starts once stopping has begun.
    /// </summary>
    private bool appStopping;
    /// <summary>
    /// Cached feedback account port, reused while feedbackPortAccount equals the current signed-in
    /// id.
    /// </summary>
    private ProductFeedbackService? feedbackPort;
    private string? feedbackPortAccount;
    private readonly DesktopAccountService? account;
    private readonly AccountSessionLifecycleCoordinator? lifecycle;
    /// <summary>
    /// Invoked on every Observe rather than stored, because the kernel session service may appear
    /// or disappear over the app's life; it may return null.
    /// </summary>
    private readonly Func<DesktopKernelSessionService?> sessions;
    private readonly HttpClient http;
    private readonly string? accountBase;
    private readonly AboutIdentity about;
    /// <summary>One cohort-scoped account cache across devices and commerce.</summary>
    private readonly DesktopAccountPlanCache planCache;
    /// <summary>
    /// Lazy creation: the first read builds the service and later reads return the same instance.
    /// </summary>
    public ResidentServices.AccountSecurityService AccountSecurity =>
        accountSecurity ?? (accountSecurity = new ResidentServices.AccountSecurityService(this));
    /// <summary>
    /// The last account view passed to Observe; SignedInAccountId and every facade read from it.
    /// </summary>
    private DesktopAccountView? view;
    /// <summary>False until the first durable restore finished - account state reads Unsettled until then.</summary>
    private bool settled;
    /// <summary>Commerce read for the signed-in account: the product catalog, monthly quotas and live
    /// subscription - reconciled after every sign-in, sign-out, plan change and scope change.</summary>
    private DesktopCommerceView? commerce;
    /// <summary>Operator-authored membership copy, or null while unset.</summary>
    private MembershipPromoCopy? promoCopy;
    /// <summary>
    /// Last campaign read; a failed read that is not a definite "no campaign" answer returns this
    /// value so it survives.
    /// </summary>
    private MembershipCampaign? campaign;
    /// <summary>
    /// True from the start of a commerce load until it publishes; also cleared by a scope change,
    /// which stops Observe and plan reconciliation from starting duplicate loads while it is set.
    /// </summary>
    private bool commerceLoading;
    /// <summary>
    /// Account id the stored commerce, promo and campaign belong to; SynchronizeCommerceScope
    /// compares it with the signed-in id.
    /// </summary>
    private string? commerceAccount;
    /// <summary>Incremented on every read AND on every scope change: a result lands only when its
    /// snapshot still matches - a slow read cannot publish the departed account's commerce.</summary>
    private int commerceRequest;
    /// <summary>
    /// The verifiedUntil time from a confirmation made in this session. It is cleared when the
    /// account changes, when deletion demands reauthentication and when removal reports that
    /// verification is required.
    /// </summary>
    private string? verifiedOverride;
    /// <summary>
    /// Set only when a login-device list read fails while the same account is still signed in;
    /// cleared on success and on account change.
    /// </summary>
    private bool loginDevicesFailed;
    /// <summary>
    /// Wraps the settings store so each write also runs ReconcileReminders; this wrapper, not the
    /// raw store, is handed to the UI in Contracts.
    /// </summary>
    private readonly ISettingsStore served;
    /// <summary>
    /// Created on first use through the Purchase property.
    /// </summary>
    private DesktopPurchaseSession? purchase;
    /// <summary>
    /// The purchase gate, tagged with the account it was read for. Products null or empty means
    /// nothing is offered; a gate for another account is ignored and dropped.
    /// </summary>
    private (string Account, IReadOnlyList<DesktopPurchaseProduct>? Products, bool Trial)? purchaseGate;
    /// <summary>
    /// Until this millisecond time, payment capability queries pass false. It starts at zero, so
    /// the first query passes true. After a refusal at t = 1,000,000 it becomes 4,600,000, one hour
    /// later.
    /// </summary>
    private double plainCapabilitiesUntilMs;
    /// <summary>Published after each durable remote transition. Native code must stop its local surface
    /// if the account can no longer be authorised for local control.</summary>
    public Action<DesktopAccountView>? AccountObserved { get; set; }
    public Func<Prirovia.Desktop.Ui.Contracts.LocalHostView?>? LocalHostSource { get; set; }
    public Action? LocalHostRetry { get; set; }
    /// <summary>Ask the launcher to restart its local-service process.</summary>
    public Func<bool>? LocalHostRestart { get; set; }
    public Func<RemoteAfterRestartView?>? RemoteAfterRestartSource { get; set; }
    public Func<Task>? RemoteAfterRestartRefresh { get; set; }
    public Func<Task>? RemoteAfterRestartAuthorize { get; set; }
    /// <summary>Runs after an interactive sign-in durably succeeds (never on refreshes or
    /// session recovery).</summary>
    public Action? SessionAuthenticated { get; set; }
    /// <summary>
    /// Lets the host wrap the sign-out call, for example to run its own teardown before the
    /// delegate that actually signs out.
    /// </summary>
    public Func<Func<Task<DesktopAccountView>>, Task<DesktopAccountView>>? SignOutGate { get; set; }
    /// <summary>
    /// Null for every status other than "signed-in", so a signed-in view carrying an error still
    /// counts as signed in.
    /// </summary>
    private string? SignedInAccountId => view is { Status: "signed-in" } body ? body.AccountId : null;
    /// <summary>
    /// The most recently started commerce load; Observe, plan reconciliation and purchase
    /// completion replace it, so awaiting it waits for the latest load.
    /// </summary>
    public Task CommerceRead { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Prefers the environment's data root and falls back to the file store's root; null when
    /// neither exists, which disables updates and diagnostic export.
    /// </summary>
    private string? UserDataRoot => Environment?.UserDataRoot ?? (Settings as FileSettingsStore)?.Root;
    /// <summary>
    /// Runs the action inline when no context was captured or when already on it; otherwise queues
    /// it to the captured context without waiting.
    /// </summary>
    private void Post(Action action)
    {
        if (owner == null || SynchronizationContext.Current == owner) action();
        else owner.Post(_ => action(), null);
    }
    /// <summary>
    /// One slot shared by reminder reconciliation and StopAsync, so a reconcile and a stop never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim reminderReconcileGate = new(1, 1);
    /// <summary>
    /// The context current on the constructing thread. When it is null, Post runs every action
    /// inline on the caller's thread.
    /// </summary>
    private readonly SynchronizationContext? owner = SynchronizationContext.Current;
    /// <summary>
    /// Called from StartAsync after settlement. Feedback and the update service are created once
    /// each; the update service only when a user data root exists. Agent reminders then start and
    /// reminders are reconciled on every call.
    /// </summary>
    private void StartApp()
    {
        if (feedback == null)
        {
            // Account and Service are passed as delegates, so feedback always reads the signed-in
            // id and the current account port at the moment it needs them.
            feedback = new ProductFeedbackDesktop(new ProductFeedbackDesktopOptions
            {
                Configuration = ProductFeedbackDesktop.CreateConfiguration("win32", about.Version),
                Account = () => SignedInAccountId,
                Service = () => FeedbackPort(),
                OpenExternal = Environment?.OpenExternal ?? (url =>
                {
                    var start = new ProcessStartInfo(url) { UseShellExecute = true };
                    Process.Start(start)?.Dispose();
                    return Task.CompletedTask;
                }),
                WriteClipboard = Environment?.WriteClipboard ?? Win32Clipboard.SetText,
                OnChange = _ => Post(App.RaiseFeedback)
            });
        }
        var root = UserDataRoot;
        // The update service needs a data root for its state; without one it is never created and
        // AppServices reports the manual-update view.
        if (root != null && update == null)
        {
            update = new ReleaseUpdateService(new ReleaseUpdateServiceOptions
            {
                Http = Environment?.Handler ?? new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    UseProxy = false
                },
                UserDataRoot = root,
                Environment = Environment?.Runtime?.Values,
                Config = Environment?.UpdateConfig,
                CurrentVersion = about.Version,
                CurrentBuild = ReleaseUpdatePresentation.CandidateBuildNumber(about.CandidateId),
                Schedule = Environment?.Schedule,
                Post = Post,
                Launch = Environment?.LaunchInstaller ?? ShellOpen,
                VerifySignature = Environment?.VerifyInstallerSignature,
                Quit = App.QuitAction,
                ReadStorage = Settings.ReadRendererValue,
                WriteStorage = Settings.WriteRendererValue,
                OnDiagnostic = OnDiagnostic
            });
            // Update state changes are forwarded as app update events, and notices become toasts.
            update.Changed += (_, _) => App.RaiseUpdate();
            update.Notice += (_, text) => Notifications.Toast(text);
            // Started without awaiting; the update service runs in the background.
            update.StartAsync();
        }
        // Agent setup runs before the reminder reconcile so a freshly built runtime receives the
        // setup object.
        StartAgentReminders();
        ReconcileReminders();
    }
    private void StartAgentReminders()
    {
        // Runs at most once and needs a resident environment; without one, agentSetup stays null
        // and the reminder view reports unavailable.
        if (agentSetup != null || Environment is not { } environment) return;
        // Hooks count as supported in release builds or when explicit hook locations were
        // injected; otherwise the per-user default locations are used.
        var supported = environment.Release || environment.AgentHooks != null;
        var locations = environment.AgentHooks ?? AgentHookLocations.ForCurrentUser();
        agentSetup = new AgentReminderSetup(environment.UserDataRoot, supported,
            new ClaudeCodeHookInstaller(locations.ClaudeConfigDirectory, environment.ExecutablePath, locations.ClaudeManagedSettings),
            new CodexHookInstaller(locations.CodexHome, environment.ExecutablePath, locations.CodexRequirements));
        // A reconcile failure is logged by exception type only, and the setup object is still kept
        // so the status line below and later choices can use it.
        try { agentSetup.Reconcile(); } catch (Exception error) { OnDiagnostic?.Invoke("agent-reminders: reconcile failed " + error.GetType().Name); }
        OnDiagnostic?.Invoke($"agent-reminders: {AgentReminderPreferences.Name(agentSetup.Consent)}; claude-code {agentSetup.Claude?.Status ?? "untouched"}; codex {agentSetup.Codex?.Status ?? "untouched"}");
    }
    /// <summary>A two-option choice (not "enable agent reminders"). Detection is never
    /// consent - only this choice sits behind either file hook.</summary>
    private Prirovia.Desktop.Ui.Contracts.AgentRemindersView ChooseAgentReminders(bool enabled)
    {
        // Tries to build the setup on demand; when it still cannot exist, the choice is not
        // recorded and Unavailable is returned.
        if (agentSetup == null) StartAgentReminders();
        if (agentSetup is not { } choice) return Prirovia.Desktop.Ui.Contracts.AgentRemindersView.Unavailable;
        // Records the user's choice, then announces it. Reconciling afterwards lets the reminder
        // runtime act on the new consent before the updated view is returned.
        choice.Choose(enabled);
        OnDiagnostic?.Invoke($"agent-reminders: chose {(enabled ? "enabled" : "declined")}; claude-code {choice.Claude?.Status ?? "untouched"}; codex {choice.Codex?.Status ?? "untouched"}");
        AgentReminders.Raise();
        ReconcileReminders();
        return AgentReminders.View;
    }
    /// <summary>
    /// The fence returned here is settled by SignOutAsync in a finally block, whether or not
    /// sign-out succeeds.
    /// </summary>
    private ProductFeedbackDesktop.LogoutFence? BeginFeedbackLogout() => feedback?.EndSession();
    /// <summary>
    /// Run by Observe only after settlement, so feedback observation and reminder reconciliation
    /// follow every account change once StartApp has run.
    /// </summary>
    private void ObserveApp()
    {
        feedback?.Observe();
        ReconcileReminders();
    }
    /// <summary>
    /// Returns an empty string when the shell accepted the path and the exception type name when it
    /// threw; the installer runs as its own process, so nothing waits on it.
    /// </summary>
    private static async Task<string> ShellOpen(string path)
    {
        // The shell starts a separate process - the exit path still answers at once.
        try
        {
            var start = new ProcessStartInfo(path) { UseShellExecute = true };
            Process.Start(start)?.Dispose();
            await Task.CompletedTask;
            return "";
        }
        catch (Exception error) { return error.GetType().Name; }
    }
    /// <summary>The single login-device port: rebuilt on an account change so the
    /// owner-token closure always names the account it serves.</summary>
    private IProductFeedbackAccountPort? FeedbackPort()
    {
        if (account == null) return null;
        var id = SignedInAccountId;
        if (feedbackPort == null || feedbackPortAccount != id)
        {
            var service = account;
            feedbackPort = new ProductFeedbackService(new ProductFeedbackServiceOptions
            {
                AccountBaseUrl = accountBase,
                Http = http,
                SignedInAccountId = () => SignedInAccountId,
                AccessToken = () => service.WithAccessToken(token => Task.FromResult(token)),
                OwnerAccess = WithOwnerAccess<ProductFeedbackClientOutcome>
            });
            feedbackPortAccount = id;
        }
        return feedbackPort;
    }
    /// <summary>Project the current durable truth into the hook + renderer. Public because the launcher
    /// adapter runs it on startup and behind the authenticated local notification control.</summary>
    public void ReconcileReminders() => _ = ReconcileRemindersAsync();
    private async Task ReconcileRemindersAsync()
    {
        // Waits for its turn; StopAsync takes the same slot, so a reconcile never overlaps a stop.
        await reminderReconcileGate.WaitAsync();
        try
        {
            // Nothing to do while stopping or when the environment has no signal origin.
            if (appStopping || Environment?.SignalOrigin is not { } signal)
                return;
            // Prefer the device-scoped identity of the active local controller surface; the
            // environment callbacks are the fallback.
            var identity = Environment.ControllerIdentity?.Invoke();
            // The controller identity's device id wins. The signer comes from the controller when
            // an identity exists, even if its device id was null, otherwise from the environment.
            var deviceId = identity?.DeviceId ?? Environment.DeviceId;
            var sign = identity is not null ? identity.SignPayload : Environment.SignPayload;
            // Both a device id and a signer are required; without them no runtime is built or
            // reconciled.
            if (deviceId is null || sign is null) return;
            var scope = (SignedInAccountId ?? "signed-out") + "|" + deviceId;
            // The scope moved: either the signed-in account or the device changed since the
            // current runtime was built.
            if (reminderIdentityScope != scope)
            {
                // The field is cleared before the old runtime drains, so hook handoffs arriving
                // during the drain return "inactive" instead of reaching a runtime being stopped.
                var previousRuntime = reminders;
                reminders = null;
                reminderSignal?.Clear();
                reminderSignal = null;
                // The old runtime drains before a runtime for the new scope is created.
                if (previousRuntime is not null)
                    await previousRuntime.StopAsync(true);
                // StopAsync may have started during the drain; a stopping app must not get a new
                // runtime.
                if (appStopping) return;

                // The identity is read again because the drain awaited, and the controller, device
                // id or account may have changed meanwhile. The recomputed scope is what gets
                // stored, so it matches the runtime actually built.
                identity = Environment.ControllerIdentity?.Invoke();
                deviceId = identity?.DeviceId ?? Environment.DeviceId;
                sign = identity is not null ? identity.SignPayload : Environment.SignPayload;
                if (deviceId is null || sign is null) return;
                scope = (SignedInAccountId ?? "signed-out") + "|" + deviceId;
                // The signed client is bound to this device id and signer; its grant and clear
                // methods become the runtime's grant callbacks.
                var client = new PublicSignalAuthenticatedClient(signal, deviceId, sign, http);
                reminderSignal = client;
                reminders = new ClaudeCodeNotificationRuntime(new ClaudeCodeNotificationOptions
                {
                    UserDataRoot = Environment.UserDataRoot,
                    ExecutablePath = Environment.ExecutablePath,
                    HookSupported = Environment.Release,
                    CurrentAccount = () => SignedInAccountId,
                    SourceDeviceId = deviceId,
                    SignalBaseUrl = signal,
                    Grant = client.Grant,
                    ClearGrant = client.Clear,
                    Http = http,
                    DesktopRemindersEnabled = Settings.ReadDesktopReminders,
                    Protector = Environment.Protector,
                    Timers = Environment.ReminderTimers,
                    AgentSetup = agentSetup,
                    CodexAllowed = Settings.ReadProgramNotifications,
                    OnDiagnostic = OnDiagnostic
                });
                // Recorded only after the runtime exists; the early returns above leave the stored
                // scope untouched.
                reminderIdentityScope = scope;
            }
            // Runs on every pass, whether or not the runtime was just created.
            if (reminders != null) await reminders.ReconcileAsync(false);
        }
        catch (Exception error) { OnDiagnostic?.Invoke("reminders: reconcile failed " + error.GetType().Name); }
        finally { reminderReconcileGate.Release(); }
    }
    /// <summary>
    /// Hands a hook payload to the current runtime; "inactive" when no runtime exists, for example
    /// during a scope change.
    /// </summary>
    public string ReceiveClaudeCodeHook(JsonNode handoff)
        => reminders?.Receive(handoff) ?? "inactive";
    public string ReceiveCodexHook(JsonNode handoff)
        => reminders?.ReceiveCodex(handoff) ?? "inactive";
    /// <summary>
    /// Sets the stopping flag first, so queued reconciles return early. It disposes the update
    /// service, waits for any running reconcile to finish, and only then stops the reminder
    /// runtime.
    /// </summary>
    public async Task StopAsync()
    {
        appStopping = true;
        update?.Dispose();
        await reminderReconcileGate.WaitAsync();
        try { if (reminders != null) await reminders.StopAsync(false); }
        catch (Exception error) { OnDiagnostic?.Invoke("reminders: stop failed " + error.GetType().Name); }
        finally { reminderReconcileGate.Release(); }
    }
    /// <summary>
    /// Local host state is read through AccountState.LocalHost, so an account change event is what
    /// makes the UI re-read it.
    /// </summary>
    public void RaiseLocalHost() => Account.Raise();
    /// <summary>
    /// Order matters here. planCache and the facades exist before QrLogin is created, because its
    /// availability callback raises Account. Settings is assigned before served wraps it.
    /// </summary>
    public ResidentServices(DesktopAccountService? account, AccountSessionLifecycleCoordinator? lifecycle,
        ISettingsStore settings, Func<DesktopKernelSessionService?> sessions, HttpClient http, string? accountBase,
        AboutIdentity about, Action requestQuit)
    {
        this.account = account;
        this.lifecycle = lifecycle;
        this.sessions = sessions;
        this.http = http;
        this.accountBase = accountBase;
        this.about = about;
        // The clock is wrapped in a lambda because Clock is an init property, set only after this
        // constructor returns.
        planCache = new DesktopAccountPlanCache(() => Now());
        Account = new AccountState(this);
        Devices = new DeviceDirectory(this);
        Launcher = new PowerLauncher();
        Notifications = new NotificationCenter();
        App = new AppServices(this, requestQuit);
        LoginDevices = new LoginDeviceList(this);
        Plans = new PlanSource(this);
        AgentReminders = new AgentReminderService(this);
        Settings = settings;
        served = new ObservedSettingsStore(settings, ReconcileReminders);
        QrLogin = CreateQrLogin();
    }
    /// <summary>Only present when the release enables QR login AND this build is linked to the account
    /// service (accountBase known).</summary>
    public IQrLoginClient? QrLogin { get; }
    /// <summary>
    /// Returns null when the feature is off, no account service or base URL exists, the base URL is
    /// not absolute, or building the QR flow throws ArgumentException.
    /// </summary>
    private IQrLoginClient? CreateQrLogin()
    {
        if (!QrLoginFeature.Enabled || account == null || accountBase == null
            || !Uri.TryCreate(accountBase, UriKind.Absolute, out var baseUri))
            return null;
        try
        {
            // The device name is derived from the machine name, and the version is passed through
            // QrAppVersion.
            var flow = new QrLoginDesktop("windows", HttpQrLoginClient.DeviceName(System.Environment.MachineName), QrAppVersion(about.Version));
            return new QrLoginAvailabilityTracker(
                new HttpQrLoginClient(http, baseUri, flow, (tokens, ct) => SignInWithQrAsync(tokens, ct)),
                null, () => Account.Raise());
        }
        catch (ArgumentException) { return null; }
    }
    /// <summary>
    /// Only a plain three-part numeric version passes: "1.4.2" stays "1.4.2", while "1.4.2-beta" or
    /// "1.4" become "0.0.0".
    /// </summary>
    private static string QrAppVersion(string version) => Regex.IsMatch(version, @"^[0-9]+\.[0-9]+\.[0-9]+\z") ? version : "0.0.0";
    /// <summary>
    /// Returns null when the QR tokens produced a real sign-in, otherwise an error code. The
    /// resulting view is published through Observe either way.
    /// </summary>
    internal async Task<string?> SignInWithQrAsync(QrLoginTokens tokens, CancellationToken cancellation)
    {
        if (account == null) return "account-provider-not-configured";
        // Taken before the sign-in request so Observe can hand the directory cache the time the
        // refresh began.
        var started = MonoClock.NowMs;
        var next = await account.SignInWithQrTokens(tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresIn, tokens.Scope, cancellation.ThrowIfCancellationRequested);
        // A "signed-in" status still counts as failure when it carries these codes, because the
        // view may be the earlier session left in place rather than the QR sign-in.
        var signedIn = next.Status == "signed-in" && next.ErrorCode is not ("desktop-account-operation-in-progress" or "qr-login-cancelled");
        // Fired before Observe and only for a successful interactive sign-in, matching the
        // SessionAuthenticated contract.
        if (signedIn) SessionAuthenticated?.Invoke();
        await Observe(next, started);
        // Failure always yields a code; a view without one maps to the generic operation-failed
        // code.
        return signedIn ? null : next.ErrorCode ?? "desktop-account-operation-failed";
    }
    public DesktopRuntimeConfiguration? Runtime => Environment?.Runtime;
    public ResidentEnvironment? Environment { get; init; }
    public Func<double>? Clock { get; init; }
    /// <summary>
    /// Unix milliseconds: the injected clock when set, otherwise the system UTC clock.
    /// </summary>
    private double Now() => Clock?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public Action<string>? OnDiagnostic { get; set; }
    public AccountState Account { get; }
    public DeviceDirectory Devices { get; }
    public PowerLauncher Launcher { get; }
    public NotificationCenter Notifications { get; }
    public AppServices App { get; }
    public LoginDeviceList LoginDevices { get; }
    public PlanSource Plans { get; }
    public AgentReminderService AgentReminders { get; }
    public ISettingsStore Settings { get; }
    public DesktopAccountService? AccountService => account;
    public ReleaseUpdateService? Update => update;
    public ClaudeCodeNotificationRuntime? Reminders => reminders;
    public AgentReminderSetup? AgentSetup => agentSetup;
    /// <summary>
    /// Builds a new contract bundle on each call. It hands the UI the observed settings store, so
    /// settings writes from the UI trigger reminder reconciliation.
    /// </summary>
    public Prirovia.Desktop.Ui.ViewModels.UiServices Contracts() => new(
        Account, Devices, Launcher, Notifications, App, served, LoginDevices, Plans,
        null, null, QrLogin, null, AgentReminders, AccountSecurity);
    /// <summary>
    /// The startup sequence. It restores the durable session, refreshes it remotely when one
    /// survives, then marks the state settled and starts the app services. Any failure still leads
    /// to settlement.
    /// </summary>
    public async Task StartAsync()
    {
        try
        {
            if (account != null && lifecycle != null)
            {
                // ISO time with whole milliseconds, built from the floored current Unix time.
                var now = JsDate.ToIsoString(Math.Floor((double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                var state = await lifecycle.Bootstrap(now);
                // The startup preference governs local restore as well as remote validation. Doing this
                // before AccountService.Refresh prevents a remote result from creating a recoverable
                // session the startup policy itself declined to use.
                if (!Settings.ReadStartup().AutomaticAccountRestore && state.Phase != "signed-out")
                    state = await lifecycle.SignOut(now);
                // Only a session the lifecycle kept is refreshed remotely; a signed-out bootstrap
                // skips the network.
                if (state.Phase != "signed-out")
                {
                    var snapshot = await account.Refresh();
                    await Observe(snapshot);
                }
            }
        }
        catch (Exception) { }
        // Until this flag is set AccountState reports Unsettled. The view falls back to the
        // service's current view when no refresh was observed.
        settled = true;
        view ??= account?.View();
        // Started after settlement and after the first Observe, so feedback and reminders see the
        // restored account.
        StartApp();
        // The first durable settlement is rendered at once.
        Account.Raise();
        Devices.Raise();
    }
    /// <summary>
    /// The single funnel for account views. It stores the view, warms the device channel, resets
    /// per-account state when the signed-in id changes, reconciles commerce and the app services,
    /// notifies the host, and raises every facade. refreshStartedAt is passed only by callers whose
    /// view came from a timed refresh.
    /// </summary>
    private async Task Observe(DesktopAccountView next, double? refreshStartedAt = null)
    {
        // Both values are captured before view is replaced, because they describe the previous
        // account and its claim limit.
        var before = SignedInAccountId;
        var hadDirectory = view is { Status: "signed-in" } body && body.ClaimLimit is not null;
        view = next;
        OnDiagnostic?.Invoke($"account: {next.Configuration} {next.Status}; error {next.ErrorCode ?? "none"}; directory devices {(next.Directory?["devices"] is JsonArray devices ? devices.Count : 0)}");
        // One live device channel per signed-in account; dropped when the account changes. Warmed only
        // from the same refresh as the display.
        var session = sessions();
        // The device channel is warmed only from a clean signed-in view; a signed-in view with an
        // error code does not warm it.
        if (session != null && account != null && next.Status == "signed-in" && next.ErrorCode == null)
        {
            // The directory cache is fed only when the caller knows when the refresh started, so
            // it can judge how fresh the result is.
            if (refreshStartedAt is { } started) session.DirectoryCache.Observe(account, next, started);
            session.WarmDeviceChannel(next);
        }
        var same = SignedInAccountId;
        // The signed-in id changed: sign-in, sign-out, or a switch between accounts.
        if (same != before)
        {
            // An in-flight login-list read from the departed account must not land.
            verifiedOverride = null;
            // Clears the failure flag so the new account does not inherit the previous account's
            // failed login-device read.
            loginDevicesFailed = false;
            // The departed account's device channels and transfer routes must go too.
            if (before != null) session?.Reset();
            // On sign-out the end reason comes from the error code, so the purchase session can
            // report why the session ended. On a switch it is discarded for the new account.
            SynchronizePurchaseScope(same, same == null ? DesktopAccountService.SessionEndReason(next.ErrorCode) : null);
            // The deletion toast appears only for a signed-in account whose session ended with
            // "account-deleted".
            if (before != null && same == null && next.ErrorCode == "account-deleted")
                Notifications.Toast(UiL10n.Text("account.deleted_signed_out"));
        }
        // Runs on every observe, not just on transitions, so commerce for a departed account is
        // dropped as soon as the id differs.
        SynchronizeCommerceScope();
        // Before settlement StartApp has not run, so there are no app services to update yet.
        if (settled) ObserveApp();
        // Exceptions from the host callback are swallowed so they cannot stop the events raised
        // below.
        try { AccountObserved?.Invoke(next); } catch (Exception) { }
        // The same account had a claim limit and now has a directory with no limit, so a device
        // slot was freed; the local host is retried. For example, a full account removes a device
        // and the refreshed directory arrives with ClaimLimit null.
        if (hadDirectory && same is not null && same == before && next is { ClaimLimit: null, Directory: not null })
        { try { LocalHostRetry?.Invoke(); } catch (Exception) { } }
        Account.Raise();
        Devices.Raise();
        LoginDevices.Raise();
        // Commerce reads after every sign-in transition, and whenever none is cached or loading.
        if (same != null && (same != before || (commerce == null && !commerceLoading)))
            CommerceRead = LoadCommerceAsync();
        // No awaits precede this, so the method finishes synchronously; it stays a Task so callers
        // can await it.
        await Task.CompletedTask;
    }
    /// <summary>
    /// When the signed-in id differs from the stored commerce owner, clears commerce and bumps the
    /// request counter so any in-flight load fails its publish check.
    /// </summary>
    private void SynchronizeCommerceScope()
    {
        var current = SignedInAccountId;
        if (current == commerceAccount) return;
        commerceAccount = current;
        commerceRequest++;
        commerce = null;
        commerceLoading = false;
    }
    /// <summary>
    /// Loads commerce for the signed-in account together with promo copy, the campaign and the
    /// account plan. It publishes only if no newer load or scope change happened meanwhile, and
    /// completes after the plan read.
    /// </summary>
    internal async Task LoadCommerceAsync()
    {
        SynchronizeCommerceScope();
        var accountId = SignedInAccountId;
        // reconcileCommerce is false so the plan read cannot start another commerce load while
        // this one runs.
        var planRead = ReadAccountPlanAsync(reconcileCommerce: false);
        // Signed out or no account service: only the plan read, for example the catalog, is
        // completed.
        if (accountId == null || account == null) { await planRead; return; }
        // Captures a fresh request number. If the load numbered 5 is in flight and a sign-out
        // raises the counter to 6, load 5 no longer matches and publishes nothing.
        var request = ++commerceRequest;
        // The loading flag and the Raise let the account snapshot show a loading state while the
        // reads run.
        commerceLoading = true;
        Account.Raise();
        var promoRead = ReadPromoCopyAsync();
        var campaignRead = ReadCampaignAsync();
        DesktopCommerceView next;
        try { next = await ReadCommerceAsync(); }
        catch (Exception) { next = DesktopCommerce.Failure(null); }
        // Promo and campaign reads catch their own errors, so these awaits do not throw.
        var promo = await promoRead;
        var live = await campaignRead;
        // Both checks are needed: the counter catches a newer load or a scope change, and the id
        // catches an account switch that happened before SynchronizeCommerceScope ran.
        if (request == commerceRequest && accountId == SignedInAccountId)
        {
            commerce = next;
            promoCopy = promo;
            campaign = live;
            commerceLoading = false;
            Account.Raise();
            Plans.Raise();
        }
        // Awaited last, so a caller awaiting CommerceRead also waits for plan settlement.
        await planRead;
    }
    /// <summary>
    /// Returns Unavailable when no commerce base URL is configured, Idle when nobody is signed in,
    /// and otherwise the catalog, entitlement and resource policy read in parallel with one owner
    /// token.
    /// </summary>
    private async Task<DesktopCommerceView> ReadCommerceAsync()
    {
        var baseUrl = Runtime?.CommerceBaseUrl?.Trim();
        if (string.IsNullOrEmpty(baseUrl)) return DesktopCommerce.Unavailable;
        if (account == null || view?.Status != "signed-in") return DesktopCommerce.Idle;
        try
        {
            return await WithOwnerAccess(async token =>
            {
                var read = new CommerceReadHttpClient(baseUrl, () => Task.FromResult(token), http, 10000);
                var catalog = read.Catalog();
                var entitlement = read.Entitlement();
                var policy = read.ResourcePolicy();
                await Task.WhenAll(catalog, entitlement, policy);
                // The snapshot is stamped with the current time from Now, so time-based facts in
                // the view are judged against the read moment.
                return DesktopCommerce.Present(catalog.Result, entitlement.Result, policy.Result, Now());
            });
        }
        catch (Exception error) { return DesktopCommerce.Failure(FirstCode(error)); }
    }
    /// <summary>Operator membership copy from the server. Only a definite answer of no configured
    /// copy erases a previously good one.</summary>
    private async Task<MembershipPromoCopy?> ReadPromoCopyAsync()
    {
        var baseUrl = Runtime?.CommerceBaseUrl?.Trim();
        if (string.IsNullOrEmpty(baseUrl)) { return null; }
        try
        {
            // The promo read is sent without the owner's access token.
            return await new CommerceReadHttpClient(baseUrl, () => Task.FromResult(""), http, 10000).MembershipPromo();
        }
        catch (Exception error)
        {
            var code = FirstCode(error);
            var definitive = CommerceReadHttpClient.PromoDefinitive(code);
            OnDiagnostic?.Invoke("commerce: promo copy " + (code ?? error.GetType().Name)
                + (definitive ? "; built-in copy" : "; last copy kept"));
            // A definite "no copy" code clears the copy back to built-in text; any other failure
            // keeps the last good copy.
            return definitive ? null : promoCopy;
        }
    }
    /// <summary>Live membership campaign from the server. Only a definite no-campaign answer erases a
    /// previously good one; any other failure keeps the last read.</summary>
    private async Task<MembershipCampaign?> ReadCampaignAsync()
    {
        var baseUrl = Runtime?.CommerceBaseUrl?.Trim();
        if (string.IsNullOrEmpty(baseUrl)) return null;
        try
        {
            return await new CommerceReadHttpClient(baseUrl, () => Task.FromResult(""), http, 10000).Campaign();
        }
        catch (Exception error)
        {
            var code = FirstCode(error);
            var definitive = CommerceReadHttpClient.CampaignDefinitive(code);
            OnDiagnostic?.Invoke("commerce: campaign " + (code ?? error.GetType().Name)
                + (definitive ? "; none" : "; last read kept"));
            // As with promo copy, only a definite code clears the campaign; transport or unknown
            // errors keep the last read.
            return definitive ? null : campaign;
        }
    }
    /// <summary>First contract code inside any exception chain.</summary>
    private static string? FirstCode(Exception error) => error switch
    {
        AggregateException { InnerExceptions: { Count: > 0 } each } => FirstCode(each[0]),
        ContractException contract => contract.Code,
        _ => null
    };
    /// <summary>
    /// Refreshes the catalog and the signed-in account's plan in parallel. If the same account is
    /// still signed in, it reads subscriptions and the purchase gate, and may reload commerce when
    /// the tier changed. It always ends by raising the account and plan facades unless no account
    /// base URL exists.
    /// </summary>
    internal async Task ReadAccountPlanAsync(bool reconcileCommerce = true)
    {
        var accountId = SignedInAccountId;
        // Without an account base URL there is nothing to read, and no events are raised.
        if (accountBase == null) return;
        // Read from the cache before fetching, so a tier change can be detected afterwards.
        var tierBefore = accountId == null ? null : planCache.Plan(accountId)?.Tier;
        // Per-operation failure isolation: one failed read stops nothing else.
        var catalogRead = planCache.CatalogFresh()
            ? Task.CompletedTask
            : FetchCatalogAsync();
        var planRead = account == null || accountId == null
            ? Task.CompletedTask
            : RefreshPlanAsync();
        // Each helper swallows its own errors, so a failed catalog fetch does not stop the plan
        // refresh, and the reverse.
        await Task.WhenAll(catalogRead, planRead);
        // Later steps apply only if the account this read started with is still signed in.
        if (accountId != null && SignedInAccountId == accountId)
        {
            var tierAfter = planCache.Plan(accountId)?.Tier;
            // One-shot reconcile when the plan changes after the settlement fetch, so the commerce view
            // never keeps showing the previous tier.
            if (reconcileCommerce && tierBefore != null && tierAfter != null
                && tierAfter != tierBefore && !commerceLoading)
                CommerceRead = LoadCommerceAsync();
            var subscriptions = await ReadSubscriptionsAsync();
            // Subscription facts are stored only when the read succeeded and the account did not
            // change during it.
            if (subscriptions is { } payload && SignedInAccountId == accountId)
            {
                planCache.RememberReminder(accountId, DesktopCommerce.RenewalReminder(payload.Subscriptions, planCache.Catalog(), Now()));
                // The server's latest truth decides the trial control.
                planCache.RememberTrialAvailable(accountId, payload.TrialAvailable);
                planCache.RememberSubscriptions(accountId, payload.Subscriptions);
            }
            // The purchase gate follows plan settlement: the tier can change with no account transition.
            await ReadPurchaseGateAsync(accountId);
        }
        Account.Raise();
        Plans.Raise();

        async Task FetchCatalogAsync()
        {
            // Catalog fetch errors leave the cached catalog as it was.
            try { planCache.RememberCatalog(await DesktopAccountPlan.FetchCatalog(accountBase, http)); } catch (Exception) { }
        }
        async Task RefreshPlanAsync()
        {
            // The response is stored only if the same account is still signed in when it arrives,
            // so a slow read cannot write a departed account's plan.
            try { var response = await WithOwnerAccess(token => DesktopAccountPlan.FetchPlan(accountBase, token, http)); if (SignedInAccountId == accountId) planCache.RememberPlan(accountId, response); }
            catch (Exception) { }
        }
    }
    /// <summary>
    /// Returns the live subscriptions and the trial flag, or null when the runtime flag is not
    /// exactly "true", commerce is not configured, nobody is signed in, or either read fails.
    /// </summary>
    private async Task<(IReadOnlyList<JsonObject> Subscriptions, bool TrialAvailable)?> ReadSubscriptionsAsync()
    {
        var baseUrl = Runtime?.CommerceBaseUrl?.Trim();
        if (Runtime?.Values.GetValueOrDefault("PRIROVIA_DESKTOP_SUBSCRIPTION_STATUS_ENABLED") != "true"
            || string.IsNullOrEmpty(baseUrl) || account == null || view?.Status != "signed-in") return null;
        try
        {
            return await WithOwnerAccess(async token =>
            {
                var read = new CommerceReadHttpClient(baseUrl, () => Task.FromResult(token), http, 10000);
                // One fetch each: the subscription facts and the trial-card gate.
                var subscriptions = read.Subscriptions();
                var eligibility = read.PurchaseEligibility();
                await Task.WhenAll(subscriptions, eligibility);
                // The subscriptions are deep-cloned so the cached objects no longer belong to the
                // response's JSON tree; items that are not objects are skipped.
                return ((IReadOnlyList<JsonObject> Subscriptions, bool TrialAvailable)?)(
                    Subscriptions: ((JsonArray)subscriptions.Result["subscriptions"]!).OfType<JsonObject>()
                        .Select(item => (JsonObject)item.DeepClone()).ToList(),
                    TrialAvailable: JsJson.Bool(eligibility.Result["eligibility"]?["accountTrialAvailable"]) ?? false);
            });
        }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Formats a mainland mobile number for display. "+86 (139) 0000-1234" loses spaces, brackets,
    /// dashes and the +86 prefix, giving "13900001234", shown as "139 0000 1234". A masked
    /// "139****1234" becomes "139 **** 1234"; anything else yields an empty string.
    /// </summary>
    public static string AccountDisplayLabel(string displayName)
    {
        var body = Regex.Replace(displayName.Trim(), @"[\s()-]", "");
        var national = body.StartsWith("+86", StringComparison.Ordinal) ? body[3..] : body;
        return Regex.IsMatch(national, @"^1[3-9]\d{9}\z") || Regex.IsMatch(national, @"^1[3-9]\d\*{4}\d{4}\z")
            ? $"{national[..3]} {national[3..7]} {national[7..]}"
            : "";
    }
    /// <summary>
    /// Returns a +86-prefixed masked number: full "13900001234" gives "+86139****1234", an already
    /// masked value is kept with the prefix added, and null input or any other shape returns null.
    /// </summary>
    public static string? AccountMaskedPhone(string? displayName)
    {
        if (displayName == null) return null;
        var body = Regex.Replace(displayName, @"[\s()-]", "");
        var national = body.StartsWith("+86", StringComparison.Ordinal) ? body[3..] : body;
        if (Regex.IsMatch(national, @"^1[3-9]\d\*{4}\d{4}\z")) return "+86" + national;
        if (Regex.IsMatch(national, @"^1[3-9]\d{9}\z"))
            return $"+86{national[..3]}****{national[^4..]}";
        return null;
    }
    /// <summary>
    /// Contract failures keep their code; any other exception maps to the generic operation-failed
    /// code.
    /// </summary>
    private static string ErrorCode(Exception error) => error is ContractException contract ? contract.Code : "desktop-account-operation-failed";
    /// <summary>
    /// Any kind not listed here, including null, is shown as Standard.
    /// </summary>
    private static MembershipKind Kind(string? kind) => kind switch
    {
        "vip" => MembershipKind.Vip,
        "pending" => MembershipKind.Pending,
        "attention" => MembershipKind.Attention,
        "failed" => MembershipKind.Failed,
        "unavailable" => MembershipKind.Unavailable,
        _ => MembershipKind.Standard
    };
    /// <summary>
    /// Refreshes the directory only for a signed-in account with no operation running, and
    /// publishes the result through Observe. Failures are ignored, since this runs unawaited after
    /// a login-device removal.
    /// </summary>
    private async Task RefreshDirectoryInBackground()
    {
        if (account == null || view?.Status != "signed-in" || view.Operation != "idle") return;
        try
        {
            var started = MonoClock.NowMs;
            var fresh = await account.RefreshDirectory(false);
            await Observe(fresh, started);
        }
        catch (Exception) { }
    }
    /// <summary>
    /// When OpenPaymentPage is not set, the purchase session opens pages with ShellOpenPaymentPage.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task>? PurchaseDelay { get; init; }
    public Func<string, bool>? OpenPaymentPage { get; init; }
    /// <summary>
    /// Opens only URLs the payment check accepts and returns false for any other URL. The started
    /// process handle is disposed at once, and a null handle is allowed by the using statement.
    /// </summary>
    private static bool ShellOpenPaymentPage(string url)
    {
        if (!DesktopPayment.IsAlipayPayUrl(url)) return false;
        var start = new ProcessStartInfo(url) { UseShellExecute = true };
        using (Process.Start(start)) return true;
    }
    /// <summary>The purchase session for the signed-in account, created on first use.</summary>
    internal DesktopPurchaseSession Purchase
    {
        get
        {
            if (purchase != null) return purchase;
            purchase = new DesktopPurchaseSession(
                PaymentGateway, () => SignedInAccountId,
                () => DateTimeOffset.FromUnixTimeMilliseconds((long)Now()),
                PurchaseDelay, null,
                OpenPaymentPage ?? ShellOpenPaymentPage);
            // State changes refresh the plan view; a completed purchase starts a fresh commerce
            // load so the new entitlement appears.
            purchase.Changed += (_, _) => Plans.Raise();
            purchase.Completed += (_, _) => CommerceRead = LoadCommerceAsync();
            return purchase;
        }
    }

    /// <summary>
    /// The trimmed commerce base URL, or null when it is missing or blank.
    /// </summary>
    private string? CommerceBase => Runtime?.CommerceBaseUrl?.Trim() is { Length: > 0 } value ? value : null;
    private IDesktopPaymentGateway? PaymentGateway()
    {
        var baseUrl = CommerceBase;
        // No gateway without commerce configuration or an account service; the purchase session
        // then has nothing to prepare orders against.
        return baseUrl == null || account == null ? null : new OwnerPaymentGateway(this, baseUrl);
    }
    /// <summary>
    /// A gate read for another account is dropped. On sign-out with a known end reason, the session
    /// is told why it ended. Otherwise the session is told to discard any state that does not
    /// belong to the new account id.
    /// </summary>
    private void SynchronizePurchaseScope(string? current, string? endedBy = null)
    {
        if (purchaseGate is { } gate && gate.Account != current) purchaseGate = null;
        if (current == null && endedBy != null)
        {
            purchase?.SessionEnded(endedBy);
            return;
        }
        purchase?.Discard(current);
    }
    /// <summary>
    /// Runs the action with the account's access token. If it fails after the account stopped being
    /// signed in, the new signed-out view is observed before the exception is rethrown, so the UI
    /// shows the sign-out before the error.
    /// </summary>
    private async Task<T> WithOwnerAccess<T>(Func<string, Task<T>> action)
    {
        // With no account service the call fails with the authentication-required contract code,
        // which callers map like any other auth loss.
        var service = account ?? throw new AccountDeviceContractException("desktop-account-authentication-required", "Prirovia 账号尚未登录。");
        try { return await service.WithAccessToken(action); }
        // A session that ended during the operation is published before the failure surfaces.
        catch (Exception) when (SignedInAccountId != null && service.View().Status != "signed-in")
        { await Observe(service.View()); throw; }
    }

    /// <summary>The purchase gate for the signed-in account: the payment capabilities, the purchase
    /// eligibility (with the trial truth) and the catalog.</summary>
    internal async Task ReadPurchaseGateAsync(string accountId)
    {
        if (SignedInAccountId != accountId) return;
        // With purchase closed or commerce unconfigured, the account gets an empty gate at once,
        // so stale products are never offered.
        if (!planCache.PurchaseOpen(accountId) || CommerceBase is not { } baseUrl || account == null)
            { purchaseGate = (accountId, null, false); return; }
        (IReadOnlyList<DesktopPurchaseProduct>? Products, bool Trial) gate;
        try
        {
            gate = await WithOwnerAccess<(IReadOnlyList<DesktopPurchaseProduct>? Products, bool Trial)>(async token =>
            {
                var payments = new DesktopPaymentHttpClient(baseUrl, () => Task.FromResult(token), http, 15000);
                var commerce = new CommerceReadHttpClient(baseUrl, () => Task.FromResult(token), http, 10000);
                // Passes true unless a refusal within the last hour set the plain-capabilities
                // window.
                var capabilities = payments.Capabilities(Now() >= plainCapabilitiesUntilMs);
                var eligibility = commerce.PurchaseEligibility();
                var catalogRead = commerce.Catalog();
                try { await Task.WhenAll(capabilities, eligibility, catalogRead); }
                finally { if (payments.QueryRefused) plainCapabilitiesUntilMs = Now() + PlainCapabilitiesFor.TotalMilliseconds; }
                return (
                    DesktopPayment.Offered(true, true, baseUrl, capabilities.Result,
                        eligibility.Result, catalogRead.Result),
                    JsJson.Bool(eligibility.Result["eligibility"]?["accountTrialAvailable"]) ?? false);
            });
        }
        catch (Exception error) { OnDiagnostic?.Invoke("purchase: gate " + (FirstCode(error) ?? error.GetType().Name)); gate = (null, false); }
        // An account change or a closed purchase discards the result.
        if (SignedInAccountId == accountId && planCache.PurchaseOpen(accountId))
            purchaseGate = (accountId, gate.Products, gate.Trial);
    }
    /// <summary>Purchase facts for the signed-in account, or null when there is nothing to offer
    /// and no purchase in progress.</summary>
    private DesktopPurchaseFacts? PurchaseFacts(string? accountId)
    {
        var products = accountId != null && purchaseGate is { } gate && gate.Account == accountId
            && planCache.PurchaseOpen(accountId) ? gate.Products ?? Array.Empty<DesktopPurchaseProduct>() : Array.Empty<DesktopPurchaseProduct>();
        var state = purchase?.State ?? DesktopPurchaseState.Idle;
        if (products.Count == 0 && state.Phase == DesktopPurchasePhase.Idle) return null;
        return new DesktopPurchaseFacts(products, products.Count > 0 && purchaseGate!.Value.Trial, state);
    }

    /// <summary>
    /// Cancel works with or without a signed-in account. Other actions need one and act only on the
    /// gate's products for that account.
    /// </summary>
    private async Task PurchaseActionAsync(PurchaseAction action, string? productId, string? channel = null)
    {
        if (action == PurchaseAction.Cancel) { purchase?.Cancel(); return; }
        // A click with no signed-in account does nothing.
        if (SignedInAccountId is not { } accountId) return;
        var products = purchaseGate is { } gate && gate.Account == accountId
            && planCache.PurchaseOpen(accountId) ? gate.Products ?? Array.Empty<DesktopPurchaseProduct>() : Array.Empty<DesktopPurchaseProduct>();
        switch (action)
        {
            case PurchaseAction.Start:
                // The channel must be one the product lists; without one it is taken only when unambiguous.
                if (products.FirstOrDefault(p => p.ProviderProductId == productId)
                    is { } product && (channel ?? (product.PayChannels.Count == 1 ? product.PayChannels[0] : null))
                    is { } wallet && product.PayChannels.Contains(wallet))
                    Purchase.Start(product.ProviderProductId, product.AmountMinor, wallet);
                else OnDiagnostic?.Invoke("purchase: start refused");
                break;
            case PurchaseAction.ConfirmPaid: purchase?.ConfirmPaid(); break;
            case PurchaseAction.Regenerate: purchase?.Regenerate(); break;
            case PurchaseAction.Retry: purchase?.Retry(); break;
            case PurchaseAction.ReopenPage: purchase?.ReopenPage(); break;
            case PurchaseAction.StartTrial:
                OnDiagnostic?.Invoke("purchase: trial trial-unavailable");
                break;
        }
        await Task.CompletedTask;
    }
    /// <summary>
    /// Returns the signed-in account's referral status, or Unavailable when commerce or the account
    /// is missing, the read fails, or the account changed during the read.
    /// </summary>
    internal async Task<ReferralStatus> ReadReferralAsync()
    {
        var accountId = SignedInAccountId;
        if (accountId == null || CommerceBase is not { } baseUrl || account == null) return ReferralStatus.Unavailable;
        try
        {
            var status = await WithOwnerAccess(token =>
                new CommerceReadHttpClient(baseUrl, () => Task.FromResult(token), http, 10000).ReferralMe());
            return SignedInAccountId == accountId ? status : ReferralStatus.Unavailable;
        }
        catch (Exception error)
        {
            OnDiagnostic?.Invoke("referral: read " + (FirstCode(error) ?? error.GetType().Name));
            return ReferralStatus.Unavailable;
        }
    }
    /// <summary>
    /// Binds a referral code for the signed-in account. The code is normalised and its format
    /// checked before any network call. Failures are reduced to auth-required or bind-failed.
    /// </summary>
    internal async Task<ReferralBindResult> BindReferralAsync(string code)
    {
        var accountId = SignedInAccountId;
        if (accountId == null || account == null) return new ReferralBindResult(null, "referral-auth-required");
        var baseUrl = CommerceBase;
        if (baseUrl == null) return new ReferralBindResult(null, "referral-bind-failed");
        var normalized = Referral.NormalizeCode(code);
        if (!Referral.CodeFormat().IsMatch(normalized)) return new ReferralBindResult(null, "invalid-referral-code");
        // The candidate build number as an invariant-culture string, or null when the candidate id
        // yields none.
        var build = ReleaseUpdatePresentation.CandidateBuildNumber(about.CandidateId)?.ToString(CultureInfo.InvariantCulture);
        string? deviceId = null;
        // The installation id is optional; a failure is logged and the bind goes ahead without it.
        try { deviceId = Environment?.InstallationId?.Invoke(); }
        catch (Exception error) { OnDiagnostic?.Invoke("referral: installation id " + error.GetType().Name); }
        try
        {
            var result = await WithOwnerAccess(token =>
                new CommerceReadHttpClient(baseUrl, () => Task.FromResult(token), http, 10000).BindReferral(normalized, build, deviceId));
            // A result arriving after an account change is reported as an auth loss, not handed to
            // the new account.
            if (SignedInAccountId != accountId) return new ReferralBindResult(null, "referral-auth-required");
            OnDiagnostic?.Invoke("referral: bind " + (result.ErrorCode ?? "ok"));
            return result;
        }
        catch (Exception error)
        {
            var failure = FirstCode(error);
            OnDiagnostic?.Invoke("referral: bind " + (failure ?? error.GetType().Name));
            // Auth loss covers an account change, the three token or auth codes, and any code the
            // account service treats as a session end; every other failure is a plain bind
            // failure.
            var authLost = SignedInAccountId != accountId
                || failure is "commerce-auth-required" or "desktop-account-authentication-required" or "invalid-commerce-token"
                || DesktopAccountService.SessionEndReason(failure) != null;
            return new ReferralBindResult(null, authLost ? "referral-auth-required" : "referral-bind-failed");
        }
    }
    public static readonly string[] NotPorted = { "terminal panel session" };
    /// <summary>
    /// Length of the window after a payment capability refusal during which queries pass false; see
    /// plainCapabilitiesUntilMs.
    /// </summary>
    internal static readonly TimeSpan PlainCapabilitiesFor = TimeSpan.FromHours(1);
    /// <summary>Owns account authentication and truthful report publication.</summary>
    public sealed class AccountSecurityService : IAccountSecurity
    {
        private ResidentServices owner = null!;
        public AccountSecurityService(ResidentServices owner) => this.owner = owner;
        /// <summary>
        /// Results carry Ok, value or failure code, limit and retry. After each call, DeviceRemoved
        /// and SignedIn are overwritten from the service's current view, so the caller learns
        /// whether the call ended the session.
        /// </summary>
        private async Task<AccountSecurityResult> Call(string name, Func<DesktopAccountService, Task<JsonObject>> action)
        {
            var service = owner.account;
            if (service == null) return AccountSecurityResult.Failure("login-device-unavailable");
            // Signed out returns auth-required without touching the service or observing anything.
            if (owner.SignedInAccountId == null) return new AccountSecurityResult(false, null, "account-auth-required", null, null, false, false);
            AccountSecurityResult result;
            try { var value = await action(service); result = new AccountSecurityResult(true, value, null, null, null, false, true); }
            catch (Exception error) { var (code, limit, retry) = ControllerLoginDevices.Failure(error); result = new AccountSecurityResult(false, null, code, limit, retry, false, true); }
            var after = service.View();
            owner.OnDiagnostic?.Invoke("account-security: " + name + " " + (result.Ok ? "ok" : result.Code));
            await owner.Observe(after);
            return result with { DeviceRemoved = after.DeviceRemoved.Item1, SignedIn = after.Status == "signed-in" };
        }
        public Task<AccountSecurityResult> ConnectionRecordsAsync(string? before, string? hostDeviceId)
            => Call("records", service => service.ConnectionRecords(before, hostDeviceId));
    }
    /// <summary>One two-option choice; unavailable when setup is unavailable.</summary>
    public sealed class AgentReminderService : IAgentReminders
    {
        private ResidentServices owner = null!;
        public AgentReminderService(ResidentServices owner) => this.owner = owner;
        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Built fresh on each read: consent name, whether either agent was detected, and any setup
        /// problem.
        /// </summary>
        public Prirovia.Desktop.Ui.Contracts.AgentRemindersView View
        {
            get
            {
                var setup = owner.agentSetup;
                return setup == null
                    ? Prirovia.Desktop.Ui.Contracts.AgentRemindersView.Unavailable
                    : new Prirovia.Desktop.Ui.Contracts.AgentRemindersView(
                        AgentReminderPreferences.Name(setup.Consent),
                        setup.ClaudeDetected || setup.CodexDetected,
                        setup.Problem);
            }
        }
        public Task<Prirovia.Desktop.Ui.Contracts.AgentRemindersView> ChooseAsync(bool enabled)
            => Task.FromResult(owner.ChooseAgentReminders(enabled));
    }
    /// <summary>
    /// App-level services for the UI: update state and actions, feedback flows, diagnostic export
    /// and quit. Each is a thin pass-through to the owner's services and answers neutrally when a
    /// service does not exist.
    /// </summary>
    public sealed class AppServices : IAppServices
    {
        private ResidentServices owner; private Action quit;
        public AppServices(ResidentServices owner, Action quit) { this.owner = owner; this.quit = quit; }
        /// <summary>
        /// Shown when no update service exists; it points the user to manual updates.
        /// </summary>
        private static UpdateView NotConfigured => new(UiL10n.Text("updates.manual"), "neutral", UiL10n.Text("updates.website_hint"), false, null, null, false, true);
        public event EventHandler? UpdateChanged;
        public event EventHandler? FeedbackChanged;
        internal void RaiseUpdate() => UpdateChanged?.Invoke(this, EventArgs.Empty);
        internal void RaiseFeedback() => FeedbackChanged?.Invoke(this, EventArgs.Empty);
        internal Action QuitAction => quit;
        public AboutIdentity About => owner.about;
        /// <summary>
        /// Overlays the service's live checking, action and prompt-confirm flags on its last view;
        /// a view without a prompt keeps its prompt null.
        /// </summary>
        public UpdateView Update => owner.update is { } service
            ? service.View with { Checking = service.Checking, ActionEnabled = service.ActionEnabled,
                Prompt = service.View.Prompt is { } prompt ? prompt with { ConfirmEnabled = service.PromptConfirmEnabled } : null }
            : NotConfigured;
        public async Task CheckForUpdateAsync() { if (owner.update is { } service) await service.CheckAsync(); }
        public Task InstallUpdateAsync() => owner.update?.InstallAsync() ?? Task.CompletedTask;
        /// <summary>
        /// Raises the update event after recording that the prompt was shown, so the UI re-reads
        /// the view that reflects it.
        /// </summary>
        public void UpdatePromptShown() { owner.update?.PromptShown(); RaiseUpdate(); }
        public void DismissUpdatePrompt() => owner.update?.DismissPrompt();
        public Task ConfirmUpdatePromptAsync() => owner.update?.ConfirmPromptAsync() ?? Task.CompletedTask;
        public void QuitForCriticalUpdate() => owner.update?.QuitForCriticalUpdate();
        public ProductFeedbackDesktopView? Feedback => owner.feedback?.Get();
        /// <summary>
        /// Dispatches a feedback action by name. It returns null when feedback has not started.
        /// "update" and "submit" require a draft, and an unknown action throws the feedback request
        /// exception.
        /// </summary>
        public async Task<ProductFeedbackDesktopView?> FeedbackAsync(string action, string scope = "",
            ProductFeedbackDraft? draft = null)
        {
            var feedback = owner.feedback;
            if (feedback is null) return null;
            return action switch
            {
                "get" => feedback.Get(),
                "update" => feedback.UpdateDraft(scope, draft ?? throw new ProductFeedbackDesktopRequestException()),
                "submit" => await feedback.SubmitAsync(scope, draft ?? throw new ProductFeedbackDesktopRequestException()),
                "retry" => await feedback.RetryAsync(scope),
                "refresh" => await feedback.RefreshAsync(scope),
                "new" => feedback.StartNew(scope),
                "leave" => feedback.Leave(scope),
                _ => throw new ProductFeedbackDesktopRequestException()
            };
        }
        /// <summary>
        /// Mail and copy answer Blocked when feedback has not started.
        /// </summary>
        public async Task<ProductFeedbackMailResult> FeedbackMailAsync(string scope, ProductFeedbackDraft draft)
            => owner.feedback is { } feedback
                ? await feedback.OpenMailAsync(scope, draft)
                : ProductFeedbackMailResult.Blocked;
        public Task<ProductFeedbackCopyResult> FeedbackCopyAsync(string scope, string target,
            ProductFeedbackDraft draft)
            => Task.FromResult(owner.feedback is { } feedback
                ? feedback.Copy(scope, target, draft)
                : ProductFeedbackCopyResult.Blocked);
        /// <summary>
        /// Writes a diagnostic package to a fully qualified path, then tries to reveal it. Relative
        /// or blank paths, or a missing data root, throw before anything is written.
        /// </summary>
        public async Task<bool> ExportDiagnosticsAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                throw new InvalidOperationException("invalid-diagnostic-export-path");
            var root = owner.UserDataRoot ?? throw new InvalidOperationException("invalid-diagnostic-export-path");
            // The summary records platform, version, build, support code and the state of both
            // diagnostic switches.
            var package = DiagnosticPackage.ControllerSummary(
                owner.about.Platform,
                owner.about.Version,
                UiPresentation.CandidateBuild(owner.about.CandidateId),
                UiPresentation.SupportCode(owner.about.CandidateId),
                DiagnosticSwitchFrom(owner.Settings.ReadDiagnostic(DiagnosticSwitch.ConnectionDiagnostics)),
                DiagnosticSwitchFrom(owner.Settings.ReadDiagnostic(DiagnosticSwitch.ConnectionStatsOverlay)));
            await DiagnosticPackage.WriteAsync(
                path,
                package,
                DiagnosticPackage.LogPaths(Path.Combine(root, "logs"), "main.log", 3),
                DiagnosticPackage.ControllerFiles(root),
                owner.Environment?.CrashDumpsDirectory,
                DateTimeOffset.Now,
                default,
                DiagnosticPackage.HostFiles(owner.Environment?.HostDataRoot));
            // A reveal failure cannot turn the completed export into an export failure.
            try
            {
                // The environment's reveal callback wins; Explorer selection is the fallback, used
                // only when an environment exists.
                if (owner.Environment?.ShowItemInFolder is { } reveal)
                {
                    reveal(path);
                }
                else if (owner.Environment is not null)
                {
                    var startInfo = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false };
                    Process.Start(startInfo)?.Dispose();
                }
            }
            catch (Exception) { }
            // Reached only when the package was written; reveal failures above are swallowed.
            return true;
        }

        /// <summary>
        /// Converts an opt-in to its switch state: an expiry becomes absolute Unix milliseconds as
        /// a double, and no expiry stays null.
        /// </summary>
        internal static DiagnosticSwitchState DiagnosticSwitchFrom(DiagnosticOptIn value)
        {
            long? absoluteMs = value.ExpiresAt is { } expiry ? expiry.ToUnixTimeMilliseconds() : null;
            return new(value.Enabled, absoluteMs is null ? null : (double)absoluteMs.Value);
        }
        public void Quit() => quit();
    }
    /// <summary>
    /// Minimal native clipboard writer used when the environment supplies none; 13 is the Unicode
    /// text format and 2 the movable global-memory flag.
    /// </summary>
    internal static class Win32Clipboard
    {
        private const uint UnicodeText = 13;
        private const uint Moveable = 2;
        [DllImport("user32.dll", EntryPoint = "OpenClipboard", SetLastError = true)]
        private static extern bool OpenClipboard(nint owner);
        [DllImport("user32.dll", EntryPoint = "CloseClipboard")]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll", EntryPoint = "EmptyClipboard")]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll", EntryPoint = "SetClipboardData")]
        private static extern nint SetClipboardData(uint format, nint memory);
        [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc")]
        private static extern nint GlobalAlloc(uint flags, nuint bytes);
        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        private static extern nint GlobalLock(nint memory);
        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        private static extern bool GlobalUnlock(nint memory);
        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        private static extern nint GlobalFree(nint memory);
        /// <summary>
        /// Opens the clipboard with up to ten attempts 20 ms apart, replaces its content with the
        /// text, and always closes it. Every failure throws "clipboard-unavailable".
        /// </summary>
        public static void SetText(string text)
        {
            var opened = false;
            for (var attempt = 0; attempt < 10 && !(opened = OpenClipboard(0)); attempt++)
                Thread.Sleep(20);
            if (!opened) throw new InvalidOperationException("clipboard-unavailable");
            try
            {
                if (!EmptyClipboard()) throw new InvalidOperationException("clipboard-unavailable");
                // UTF-16 bytes plus a two-byte terminator: "abc" needs 8 bytes, with the
                // terminator written at offset 6.
                var size = (text.Length + 1) * 2;
                var memory = GlobalAlloc(Moveable, (nuint)size);
                if (memory == 0) throw new InvalidOperationException("clipboard-unavailable");
                var target = GlobalLock(memory);
                // The block is freed here because it was never handed to the clipboard.
                if (target == 0)
                {
                    GlobalFree(memory);
                    throw new InvalidOperationException("clipboard-unavailable");
                }
                try
                {
                    Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
                    Marshal.WriteInt16(target, text.Length * 2, 0);
                }
                finally { GlobalUnlock(memory); }
                // After a successful SetClipboardData the system owns the block, so it is freed
                // only when the call fails.
                if (SetClipboardData(UnicodeText, memory) == 0)
                {
                    GlobalFree(memory);
                    throw new InvalidOperationException("clipboard-unavailable");
                }
            }
            finally { CloseClipboard(); }
        }
    }
    /// <summary>
    /// The UI's view of the account. It projects the owner's view, plan cache, commerce and
    /// purchase facts into snapshots, and runs sign-in, sign-out, deletion and local-host actions
    /// through Observe.
    /// </summary>
    public sealed class AccountState : IAccountState
    {
        private ResidentServices owner;
        public AccountState(ResidentServices owner) => this.owner = owner;
        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Checked in order: no account service means signed out and unconfigured; before
        /// settlement or without a view it is Unsettled; a disabled configuration means signed out
        /// and unconfigured; any non-signed-in status means signed out. Otherwise a full signed-in
        /// snapshot is built.
        /// </summary>
        public AccountSnapshot Account
        {
            get
            {
                if (owner.account == null) return new AccountSnapshot(AccountStatus.SignedOut) { Configured = false };
                var value = owner.view;
                if (!owner.settled || value == null) return AccountSnapshot.Unsettled;
                if (value.Configuration == "disabled") return new AccountSnapshot(AccountStatus.SignedOut) { Configured = false };
                if (value.Status != "signed-in") return new AccountSnapshot(AccountStatus.SignedOut);
                var displayName = JsJson.Str(value.Snapshot["account"]?["displayName"]) ?? "";
                var cachedPlan = owner.planCache.Plan(value.AccountId);
                var membershipTier = cachedPlan?.Tier;
                var commerce = owner.commerce;
                // Membership identity combines the commerce view, which may be null, with the
                // cached plan tier.
                var identity = DesktopCommerce.Identity(commerce, membershipTier);
                var label = AccountDisplayLabel(displayName);
                // Without a displayable account name, the locally verified phone is used.
                if (label == "" && value.LocalMaskedPhone is { } verifiedMasked)
                    label = AccountDisplayLabel(verifiedMasked);
                return new AccountSnapshot(AccountStatus.SignedIn, value.AccountId, label, commerce?.Phase,
                        Kind(identity.Kind),
                        commerce?.Products.Select(product => new CommerceProduct(product.Item1, product.Item2)).ToList() ?? new List<CommerceProduct>(),
                        membershipTier, DesktopCommerce.SettingsDetail(commerce, identity),
                        AccountDataRights.CancellablePending(value.DeletionStatus))
                {
                    MembershipLabel = identity.Label,
                    CommerceLoading = owner.commerceLoading,
                    AccountDeletionSupported = value.DataRights == null || JsJson.Bool(value.DataRights["deletion"]?["supported"]) != false,
                    PurchaseOpen = owner.planCache.PurchaseOpen(value.AccountId),
                    HighFpsTrial = owner.planCache.HighFpsTrial(value.AccountId),
                    TaskNotifications = cachedPlan?.TaskNotifications,
                    PromoCopy = owner.promoCopy,
                    PurchaseHere = owner.PurchaseFacts(value.AccountId) is { Products.Count: > 0 }
                };
            }
        }
        /// <summary>
        /// A signed-in account with a host source gets the source's view, adjusted for claim
        /// limits. Signed in without a source reads "failed", signed out reads "signed-out", and an
        /// unsettled state returns null.
        /// </summary>
        public Prirovia.Desktop.Ui.Contracts.LocalHostView? LocalHost
        {
            get
            {
                if (owner.LocalHostSource is { } read && Account.Status == AccountStatus.SignedIn)
                    return ClaimLimited(read(), owner.view);
                return Account.Status switch
                {
                    AccountStatus.SignedIn => new Prirovia.Desktop.Ui.Contracts.LocalHostView("failed", null, null, "windows", false, null, false),
                    AccountStatus.SignedOut => new Prirovia.Desktop.Ui.Contracts.LocalHostView("signed-out", null, null, "windows", false, null, false),
                    _ => null
                };
            }
        }

        /// <summary>
        /// When the account is at its device limit, a host that is not "ready" is reported as
        /// blocked with "account-full" and marked retryable. For example, a "starting" host with
        /// ClaimLimit set becomes "blocked"; a "ready" host is left as it is.
        /// </summary>
        internal static Prirovia.Desktop.Ui.Contracts.LocalHostView? ClaimLimited(Prirovia.Desktop.Ui.Contracts.LocalHostView? host, DesktopAccountView? view)
            => host is { Phase: not "ready" } && view is { Status: "signed-in", ClaimLimit: not null }
                ? host with { Phase = "blocked", Code = "account-full", Retryable = true } : host;
        public bool DeviceRemoved => owner.view?.DeviceRemoved.Item1 ?? false;
        /// <summary>
        /// Asks the service for a phone code. On failure the service's phone-login view supplies
        /// the step, masked phone and resend time, together with the error code and retry-after
        /// seconds. A missing account service throws instead.
        /// </summary>
        public async Task<PhoneLoginStepResult> RequestPhoneCodeAsync(string phone, CancellationToken cancellation = default)
        {
            var service = owner.account ?? throw new AccountDeviceContractException("account-provider-not-configured", "桌面账号服务尚未配置。");
            try
            {
                var result = await service.RequestPhoneCode(phone);
                return new(result.Step == "code", result.MaskedPhone, DateTimeOffset.FromUnixTimeMilliseconds((long)result.ResendAt), null);
            }
            catch (Exception error)
            {
                var result = service.PhoneLoginView();
                return new(result.Step == "code", result.MaskedPhone, DateTimeOffset.FromUnixTimeMilliseconds((long)result.ResendAt),
                    ErrorCode(error), null, PhoneLogin.RetryAfterSeconds(error));
            }
        }
        /// <summary>
        /// Signs in with the phone code, fires SessionAuthenticated only on success, observes the
        /// result either way, and returns the failure code and limit, or a null pair on success.
        /// </summary>
        public async Task<(string? ErrorCode, int? ErrorLimit)> SignInAsync(string code, CancellationToken cancellation = default)
        {
            var service = owner.account;
            if (service == null) return ("account-provider-not-configured", null);
            var started = MonoClock.NowMs;
            var result = await service.SignInWithPhoneCode(code);
            if (result.Status == "signed-in") owner.SessionAuthenticated?.Invoke();
            await owner.Observe(result, started);
            return result.Status == "signed-in" ? (null, null) : (result.ErrorCode ?? "desktop-account-operation-failed", result.ErrorLimit);
        }
        /// <summary>
        /// Ends the session the user saw when they clicked. The optional gate wraps the service
        /// call, the result is observed, and the feedback logout fence settles even when sign-out
        /// throws.
        /// </summary>
        public async Task SignOutAsync()
        {
            if (owner.account == null) return;
            // Captured here, at the click: the gate may run its teardown before the account
            // credential is destroyed, and the sign-out still ends the session the user saw.
            var service = owner.account;
            var clicked = service.CurrentSession();
            var feedbackLogout = owner.BeginFeedbackLogout();
            try
            {
                var next = owner.SignOutGate is { } gate
                    ? await gate(() => service.SignOut(clicked))
                    : await service.SignOut(clicked);
                await owner.Observe(next);
            }
            finally { feedbackLogout?.Settle(); }
        }
        /// <summary>An account at its device limit refreshes the directory; otherwise the local host
        /// is retried.</summary>
        public async Task RetryLocalHostAsync()
        {
            if (owner.view is { Status: "signed-in" } signed && signed.ClaimLimit.HasValue)
            {
                await owner.Devices.RefreshAsync();
                return;
            }
            owner.LocalHostRetry?.Invoke();
        }
        /// <summary>
        /// Asks the launcher to restart the local service. When that is unavailable, returns false
        /// or throws, it falls back to a plain local-host retry. Both outcomes are logged.
        /// </summary>
        public Task RestartLocalHostAsync()
        {
            bool requested = false;
            try { requested = owner.LocalHostRestart?.Invoke() == true; }
            catch (Exception error) { owner.OnDiagnostic?.Invoke("local-host: restart failed " + error.GetType().Name); }
            owner.OnDiagnostic?.Invoke("local-host: restart " + (requested ? "requested" : "unavailable"));
            if (!requested) owner.LocalHostRetry?.Invoke();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Remote-after-restart state is exposed only while signed in.
        /// </summary>
        public RemoteAfterRestartView? RemoteAfterRestart => Account.Status == AccountStatus.SignedIn ? owner.RemoteAfterRestartSource?.Invoke() : null;
        public Task RefreshRemoteAfterRestartAsync() => owner.RemoteAfterRestartRefresh?.Invoke() ?? Task.CompletedTask;
        public Task AuthorizeRemoteAfterRestartAsync() => owner.RemoteAfterRestartAuthorize?.Invoke() ?? Task.CompletedTask;
        public Task RefreshCommerceAsync()
            => owner.SignedInAccountId != null ? owner.LoadCommerceAsync() : Task.CompletedTask;
        public Task<ReferralStatus> ReadReferralAsync() => owner.ReadReferralAsync();
        public Task<ReferralBindResult> BindReferralAsync(string code) => owner.BindReferralAsync(code);
        /// <summary>
        /// Requests deletion. A reauthentication demand clears both the session override and the
        /// service's login-device verification, and reports the refreshed view with the original
        /// code. The result is observed and its error code returned.
        /// </summary>
        public async Task<string?> RequestAccountDeletionAsync()
        {
            if (owner.account == null) return "account-provider-not-configured";
            var next = await owner.account.RequestDeletion("DELETE");
            // A reauthentication demand drops the login-device verification and keeps its error code.
            if (next.ErrorCode == "account-deletion-reauthentication-required")
            {
                owner.verifiedOverride = null;
                owner.account.ForgetLoginDeviceVerification();
                next = owner.account.View() with { ErrorCode = next.ErrorCode };
            }
            await owner.Observe(next);
            return next.ErrorCode;
        }
        /// <summary>
        /// Cancels the pending deletion named in the current view; a missing or malformed request
        /// id is refused before any call.
        /// </summary>
        public async Task<string?> CancelAccountDeletionAsync()
        {
            if (owner.account == null) return "account-provider-not-configured";
            var id = JsJson.Str(owner.view?.DeletionStatus?["requestId"]);
            if (id is null || !AccountDataRights.RequestId().IsMatch(id)) return "invalid-account-deletion-request";
            var next = await owner.account.CancelDeletion(id);
            await owner.Observe(next);
            return next.ErrorCode;
        }
    }
    /// <summary>
    /// The UI's device list. It projects the signed-in view's directory and runs refresh, removal
    /// and alias edits, publishing directory reads through Observe.
    /// </summary>
    public sealed class DeviceDirectory : IDeviceDirectory
    {
        private ResidentServices owner;
        public DeviceDirectory(ResidentServices owner) => this.owner = owner;
        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);
        public IReadOnlyList<AccountDevice> Devices => Project(owner.view);
        /// <summary>The signed-in account's directory entries with their effective presence at the
        /// directory's generation time.</summary>
        public static IReadOnlyList<AccountDevice> Project(DesktopAccountView? view)
        {
            if (view is not { Status: "signed-in" } || view.Directory?["devices"] is not JsonArray entries) return Array.Empty<AccountDevice>();
            // Presence is judged at the directory's generation time, not at the current time.
            var now = AccountRules.ParseTime(view.Directory["generatedAt"]);
            // Display labels only - unknown platforms and presences read "unknown".
            return entries.OfType<JsonObject>().Select(device => new AccountDevice(
                JsJson.Str(device["deviceId"]) ?? "",
                JsJson.Str(device["displayName"]) ?? "",
                JsJson.Str(device["platform"]) ?? "unknown",
                device["presence"] is JsonObject presence ? AccountDeviceContract.EffectivePresence(presence, now) : "unknown",
                device["roles"] is JsonArray roles && roles.Any(role => JsJson.Str(role) == "host"),
                !JsJson.IsNullProperty(device, "revokedAt"), false, null, false)).ToList();
        }
        /// <summary>
        /// A signed-in view that still carries an error code means the latest refresh failed.
        /// </summary>
        public bool RefreshFailed => owner.view is { Status: "signed-in", ErrorCode: not null };
        /// <summary>(code, limit) when the signed-in account's newest read was at capacity;
        /// null otherwise.</summary>
        public (string Code, int? Limit)? RefreshLimit
            => owner.view is { Status: "signed-in" } signed ? signed.ClaimLimit : null;
        public async Task RefreshAsync()
        {
            if (owner.account == null || owner.view is not { Status: "signed-in" }) return;
            var started = MonoClock.NowMs;
            await owner.Observe(await owner.account.RefreshDirectory(), started);
        }
        /// <summary>Removal, confirmed against a fresh directory read: a host that came online is
        /// not removed.</summary>
        public async Task<DeviceDeleteResult> DeleteAsync(string deviceId)
        {
            if (owner.account == null) return new(DeviceDeleteOutcome.Failed, "account-provider-not-configured");
            var accountId = owner.SignedInAccountId;
            if (accountId == null) return new(DeviceDeleteOutcome.SignedOut, "account-auth-required");
            var started = MonoClock.NowMs;
            var fresh = await owner.account.RefreshDirectory();
            await owner.Observe(fresh, started);
            if (owner.SignedInAccountId != accountId) return new(DeviceDeleteOutcome.SignedOut);
            var target = Project(fresh).FirstOrDefault(device => device.DeviceId == deviceId && !device.Revoked && device.IsHost);
            if (target != null && UiPresentation.AccountHostOnline(target))
                return new(DeviceDeleteOutcome.CameOnline);
            // Delegates to the shared login-device removal.
            var result = await owner.LoginDevices.RemoveAsync(deviceId, "device-page");
            return LoginDeviceRemoval.Outcome(result);
        }
        /// <summary>
        /// Returns null when signed out or when the read fails for any reason other than running
        /// out of memory; the failure is logged with its contract code when it has one.
        /// </summary>
        public async Task<IReadOnlyList<DeviceAliasEntry>?> ReadAliasesAsync()
        {
            if (owner.account == null || owner.SignedInAccountId == null) return null;
            try { return await owner.account.DeviceAliases(); }
            catch (Exception error) when (error is not OutOfMemoryException)
            { owner.OnDiagnostic?.Invoke("device-alias: read " + (error is AccountDeviceContractException contract ? contract.Code : error.GetType().Name)); return null; }
        }
        /// <summary>
        /// Returns the alias list the service answered, or null on failure. A directory refresh
        /// failure afterwards is logged and does not change the returned list.
        /// </summary>
        public async Task<IReadOnlyList<DeviceAliasEntry>?> SetAliasAsync(string deviceId, string alias)
        {
            if (owner.account == null || owner.SignedInAccountId == null) return null;
            IReadOnlyList<DeviceAliasEntry> result;
            try { result = await owner.account.SetDeviceAlias(deviceId, alias); }
            catch (Exception error) when (error is not OutOfMemoryException)
            { owner.OnDiagnostic?.Invoke("device-alias: set " + (error is AccountDeviceContractException contract ? contract.Code : error.GetType().Name)); return null; }
            try { await RefreshAsync(); }
            catch (Exception error) when (error is not OutOfMemoryException) { owner.OnDiagnostic?.Invoke("device-alias: directory " + error.GetType().Name); }
            return result;
        }
    }
    public sealed class PowerLauncher : ISessionLauncher
    {
        public void OpenRemoteSession(string hostDeviceId) { }
        public void OpenTerminal(string hostDeviceId) { }
        public Task<PowerResult> RequestPowerAsync(string hostDeviceId, bool shutdown)
            => Task.FromResult(new PowerResult(PowerOutcome.Failed, "未能连接电脑，操作未执行"));
    }
    /// <summary>
    /// Relays the hosted-control strip and toasts between the host and the UI; disconnect answers
    /// false when the host has wired no handler.
    /// </summary>
    public sealed class NotificationCenter : INotificationCenter
    {
        /// <summary>Supplies the renderer's remote-access strip.</summary>
        public Func<HostedControlView?>? HostedControlSource { get; set; }
        public Func<string, Task<bool>>? HostedControlDisconnect { get; set; }
        public HostedControlView? HostedControl => HostedControlSource?.Invoke();
        public event EventHandler? HostedControlChanged;
        public void RaiseHostedControl() => HostedControlChanged?.Invoke(this, EventArgs.Empty);
        public event EventHandler<string>? ToastRequested;
        public void Toast(string text) => ToastRequested?.Invoke(this, text);
        public Task<bool> DisconnectHostedControlAsync(string token)
            => HostedControlDisconnect?.Invoke(token) ?? Task.FromResult(false);
    }
    /// <summary>
    /// The UI's login-device list and phone verification flow. Every call observes the service's
    /// view afterwards and reports whether the call removed this device or ended the session.
    /// </summary>
    public sealed class LoginDeviceList : ILoginDevices
    {
        private ResidentServices owner;
        public LoginDeviceList(ResidentServices owner) => this.owner = owner;
        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// The list is read only from a signed-in view; otherwise Devices is empty.
        /// </summary>
        private JsonObject? List => owner.view?.Status == "signed-in" ? owner.view.LoginDevices : null;
        public IReadOnlyList<JsonObject> Devices
            => (List?["devices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        /// <summary>The listed verification while it is still valid, else a confirmation made in this
        /// session while that is still valid.</summary>
        public string? VerifiedUntil
        {
            get
            {
                var listed = JsJson.Str(List?["verification"]?["verifiedUntil"]);
                var now = owner.Now();
                if (LoginDevicesPresentation.VerificationMinutesLeft(listed, now).HasValue) return listed;
                if (owner.SignedInAccountId == null || !LoginDevicesPresentation.VerificationMinutesLeft(owner.verifiedOverride, now).HasValue)
                    return listed;
                return owner.verifiedOverride;
            }
        }
        public string? MaskedPhone
        {
            get
            {
                if (owner.view?.Status != "signed-in") return null;
                return AccountMaskedPhone(JsJson.Str(owner.view.Snapshot["account"]?["displayName"]))
                    ?? AccountMaskedPhone(owner.view.LocalMaskedPhone);
            }
        }
        public bool RefreshFailed => owner.loginDevicesFailed;
        /// <summary>
        /// Refreshes the list and always observes the service view afterwards. A "device removed"
        /// answer is absorbed without setting the failure flag, leaving the observed view to report
        /// the removal. Any other failure sets the flag only if the same account is still signed
        /// in.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (owner.account == null || owner.view?.Status != "signed-in") return;
            var accountId = owner.SignedInAccountId;
            try
            {
                await owner.account.LoginDevices();
                owner.loginDevicesFailed = false;
            }
            catch (LoginDeviceRequestException error) when (error.Code == "account-device-removed") { }
            catch (Exception error)
            {
                owner.loginDevicesFailed = owner.SignedInAccountId == accountId;
                owner.OnDiagnostic?.Invoke("login-devices: list " + ControllerLoginDevices.Failure(error).Item1);
            }
            await owner.Observe(owner.account.View());
        }
        /// <summary>
        /// Shared wrapper for the verification and removal calls: maps exceptions to failure
        /// results, logs the outcome, observes the view, and stamps DeviceRemoved and SignedIn from
        /// it.
        /// </summary>
        private async Task<LoginDeviceCallResult> Call(string name, Func<DesktopAccountService, Task<LoginDeviceCallResult>> action)
        {
            var service = owner.account;
            if (service == null) return new LoginDeviceCallResult(false, "login-device-unavailable", null, null, null, null, null, false, true);
            LoginDeviceCallResult result;
            try { result = await action(service); }
            catch (Exception error)
            {
                var (code, limit, retry) = ControllerLoginDevices.Failure(error);
                result = new LoginDeviceCallResult(false, code, limit, retry, null, null, null, false, true);
            }
            var after = service.View();
            owner.OnDiagnostic?.Invoke("login-devices: " + name + " " + (result.Ok ? "ok" : result.Code));
            await owner.Observe(after);
            return result with { DeviceRemoved = after.DeviceRemoved.Item1, SignedIn = after.Status == "signed-in" };
        }
        /// <summary>
        /// True only for a phone-login session whose credential kind is "prirovia".
        /// </summary>
        public bool PhoneEntryRequired => owner.view is { Status: "signed-in", CredentialKind: "prirovia", CredentialIssuedVia: "phone-login" };
        public string? PhoneEntryHint
        {
            get
            {
                if (owner.view?.Status != "signed-in") return null;
                // Prefers the locally verified masked phone and falls back to a mask derived from
                // the display name.
                return owner.view.LocalMaskedPhone
                    ?? PriroviaLogin.MaskedFromDisplayName(JsJson.Str(owner.view.Snapshot["account"]?["displayName"]));
            }
        }
        public Task<LoginDeviceCallResult> SendVerificationAsync() => SendVerificationAsync(null);
        /// <summary>
        /// A null phone number lets the service choose which number to send to. The resend delay is
        /// truncated to whole seconds; for example, 59.7 becomes 59.
        /// </summary>
        public Task<LoginDeviceCallResult> SendVerificationAsync(string? phoneNumber)
            => Call("send", async service =>
            {
                var sent = await service.SendLoginDeviceVerification(phoneNumber);
                var resend = JsJson.Num(sent["resendAfterSeconds"]);
                return new LoginDeviceCallResult(true, null, null, null, JsJson.Str(sent["maskedPhone"]),
                    resend is { } seconds ? (int)seconds : null, null, false, true);
            });
        /// <summary>
        /// The code format is checked before the request; a confirmed verification is kept as the
        /// session override until the account changes or verification is demanded again.
        /// </summary>
        public Task<LoginDeviceCallResult> ConfirmVerificationAsync(string code)
            => Call("confirm", async service =>
            {
                if (!ControllerLoginDevices.IsLoginDeviceCode(code))
                    throw new AccountDeviceContractException("invalid-login-device-request", "请输入 6 位短信验证码。");
                var confirmed = await service.ConfirmLoginDeviceVerification(code);
                owner.verifiedOverride = JsJson.Str(confirmed["verifiedUntil"]);
                return new LoginDeviceCallResult(true, null, null, null, null, null, owner.verifiedOverride, false, true);
            });
        /// <summary>
        /// Validates the device id and that the origin is one of the two known pages, and requires
        /// a signed-in account. A verification-required answer clears both stored verifications
        /// before it is rethrown.
        /// </summary>
        public Task<LoginDeviceCallResult> RemoveAsync(string deviceId, string origin)
            => Call("remove", async service =>
            {
                if (!ControllerLoginDevices.IsLoginDeviceId(deviceId) || origin is not ("login-devices" or "device-page"))
                    throw new AccountDeviceContractException("invalid-login-device-request", "要删除的设备无效。");
                if (owner.SignedInAccountId == null)
                    throw new AccountDeviceContractException("account-auth-required", "账号登录已失效，请重新登录。");
                try { await service.RemoveLoginDevice(deviceId); }
                catch (LoginDeviceRequestException error) when (error.Code == "login-device-verification-required")
                {
                    owner.verifiedOverride = null;
                    service.ForgetLoginDeviceVerification();
                    throw;
                }
                // The directory refresh is not awaited, so the removal result returns at once and
                // the device list updates when the refresh lands.
                _ = owner.RefreshDirectoryInBackground();
                return LoginDeviceCallResult.Success;
            });
    }
    /// <summary>
    /// The UI's plan view. It reads the cached plan, catalog, subscriptions, renewal facts,
    /// purchase facts and campaign, and routes refresh and purchase actions back to the owner.
    /// </summary>
    public sealed class PlanSource : IPlanSource
    {
        private ResidentServices owner;
        public PlanSource(ResidentServices owner) => this.owner = owner;
        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);
        /// <summary>LOCAL read of the last truthful plan response. Tier stays unknown until that
        /// account's first successful read.</summary>
        public PlanFacts Plan
        {
            get
            {
                var accountId = owner.SignedInAccountId;
                var catalog = owner.planCache.Catalog();
                var subscription = DesktopCommerce.LiveSubscription(owner.planCache.Subscriptions(accountId), owner.Now());
                return new(owner.planCache.Plan(accountId)?.Tier, catalog,
                    subscription == null ? null : DesktopCommerce.Facts(subscription),
                    JsJson.Str(subscription?["provider"]),
                    JsJson.Str(subscription?["providerProductId"]),
                    owner.planCache.TrialAvailable(accountId), owner.planCache.Reminder(accountId),
                    owner.planCache.PurchaseOpen(accountId),
                    DesktopCommerce.RenewalNotice(owner.planCache.Subscriptions(accountId), catalog, owner.Now()),
                    owner.PurchaseFacts(accountId),
                    owner.campaign);
            }
        }
        public Task RefreshAsync() => owner.ReadAccountPlanAsync();
        public Task PurchaseAsync(PurchaseAction action, string? productId = null, string? channel = null)
            => owner.PurchaseActionAsync(action, productId, channel);
    }
    /// <summary>
    /// Payment gateway bound to one commerce base URL. Each order call gets a fresh owner token
    /// through WithOwnerAccess, so a session that ends mid-payment is observed before the failure
    /// reaches the purchase session.
    /// </summary>
    private sealed class OwnerPaymentGateway : IDesktopPaymentGateway
    {
        private ResidentServices owner;
        private string baseUrl;
        public OwnerPaymentGateway(ResidentServices owner, string baseUrl) { this.owner = owner; this.baseUrl = baseUrl; }
        private DesktopPaymentHttpClient Client(string token) => new(baseUrl, () => Task.FromResult(token), owner.http, 15000);
        public Task<DesktopNativeOrder> PrepareAsync(string channel, string? providerProductId, string idempotencyKey, CancellationToken cancel)
            => owner.WithOwnerAccess(token => Client(token).PrepareAsync(channel, providerProductId, idempotencyKey, cancel));
        public Task<string> ConfirmAsync(string channel, string orderId, CancellationToken cancel)
            => owner.WithOwnerAccess(token => Client(token).ConfirmAsync(channel, orderId, cancel));
    }
}

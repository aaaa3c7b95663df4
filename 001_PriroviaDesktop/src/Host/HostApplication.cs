/*
 * Wires together the desktop host process. It takes inherited streams by index to bind a
 * controller lifecycle pipe, a hosted control channel, a settings channel and an account
 * enrollment channel, then opens the device trust store, claims network ownership and starts
 * public remote access. Remote access is scoped by an account epoch counter that teardown,
 * ownership loss and retirement increment, and async steps re-check ScopeCurrent so work begun
 * under an older epoch clears its authenticated client instead of installing it. Quit closes the
 * channels once, and Retire stops the runtime's parts under a time limit before calling Exit with
 * a code.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Embedded;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Host.Lan;
using Prirovia.Desktop.Host.LoginScreen;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Signaling;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Processes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host;

public sealed class HostApplication
{
    /// <summary>
    /// Everything the host takes from its embedder; CreateEnrollment, CreateSettingsServer and
    /// CreateOwnership may be null, and then account enrollment, the settings channel and the
    /// ownership check are skipped.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Marshals callbacks onto the owning loop; the ownership-loss handler and the channels run
        /// their work through it.
        /// </summary>
        public required Action<Action> Post { get; init; }
        public required HostEntry.Arguments Arguments { get; init; }
        public required string UserData { get; init; }
        public required string ResourcesPath { get; init; }
        public required string Version { get; init; }
        public required bool Packaged { get; init; }
        public required PackagedKernelComponent Kernel { get; init; }
        public required string HelperPath { get; init; }
        public required string SignalBaseUrl { get; init; }
        public string? AccountBaseUrl { get; init; }
        public required HttpMessageHandler Fetch { get; init; }
        public bool AllowLoopbackTestTransport { get; init; }
        public Func<KernelChannelTransportOptions, IKernelChannelTransport>? CreateTransport { get; init; }
        /// <summary>
        /// Returns the inherited stream at an index, or null when it is absent; readers are
        /// requested with true and writers with false.
        /// </summary>
        public required Func<int, bool, Stream?> TakeDescriptor { get; init; }
        public Func<HostEnrollmentContext, IHostEnrollmentPort>? CreateEnrollment { get; init; }
        public Func<HostSettingsChannelContext, Stream, Stream, IDisposable>? CreateSettingsServer { get; init; }
        public Func<Action, IHostNetworkOwnership>? CreateOwnership { get; init; }
        public Func<HostRuntimeOptions, HostRuntimeOptions>? ConfigureRuntime { get; init; }
        public Action<string>? Log { get; init; }
        /// <summary>
        /// Receives 0 after a confirmed retirement, an EmbeddedHostRecoveryExit.ByKind code when a
        /// recovery kind was recorded, or 78 when retirement throws.
        /// </summary>
        public required Action<int> Exit { get; init; }
        public HostSignalingRoute? SignalingRoute { get; init; }
        public bool LockEvents { get; init; } = true;
    }

    private readonly Options options;
    private readonly HostConnectionDiagnosticJournal journal;
    private readonly SessionKernelLifecycleJournal kernelJournal;
    private readonly HostSignalingRoute signalingRoute;
    private readonly HttpMessageHandler publicFetch;
    /// <summary>
    /// Requested after startup and whenever the kernel host stops outside shutdown; disposed at the
    /// start of Retire.
    /// </summary>
    private readonly IdleMemoryTrim idleTrim = new(10_000);
    /// <summary>
    /// Set only by Quit and never cleared, so each check after an await ends startup or setup work
    /// once shutdown has begun.
    /// </summary>
    private bool shutdownStarted;
    /// <summary>
    /// Incremented by account teardown, ownership loss and Retire; setup captures it, and a
    /// mismatch makes the stale run stop without touching newer state.
    /// </summary>
    private long accountEpoch;
    private HostDeviceTrustStore? trust;
    private AccountHostAuthorizationStore? authorizationStore;
    private IHostEnrollmentPort? enrollment;
    private IDisposable? settingsServer;
    private IHostNetworkOwnership? ownership;
    /// <summary>
    /// When set, Retire exits with the mapped recovery code rather than releasing ownership and
    /// exiting with 0.
    /// </summary>
    private string? recoveryKind;
    private HostedControlChannelServer? hostedControl;
    /// <summary>
    /// Last non-closed session state reported by the runtime, replayed into a hosted control
    /// channel when one is created.
    /// </summary>
    private (HostedControlView.Session Session, string State)? latestHostedControl;
    private HostRuntime? runtime;
    private AccountHostAuthorizationCoordinator? accountAuthorizations;
    private PublicSignalAuthenticatedClient? authorizationClient;
    /// <summary>
    /// The in-flight remote access setup, shared so concurrent callers await one run instead of
    /// starting another.
    /// </summary>
    private Task? publicSetup;
    private Action? lifecycle;
    private SessionLockEvents? lockEvents;

    // Account-end reasons that also retire remote terminals: sign-in, restore,
    // enrollment revocation, active-session binding removal, host-owner sign-out.
    public static readonly IReadOnlySet<string> RemoteTerminalAccountEndReasons =
        new HashSet<string>
        {
            "host-account-sign-out",
            "host-account-sign-in-started",
            "host-account-context-changed",
            "account-host-binding-invalidated",
            "host-account-session-cleared",
            "host-account-directory-refresh-invalid",
            "host-account-restored-reconciliation-failed",
            "host-account-enrollment-logout",
            "host-account-enrollment-account-change",
            "host-account-enrollment-session-ended",
            "host-account-enrollment-controller-retired",
            "host-account-enrollment-verification-failed",
            "host-account-enrollment-revalidation-failed",
            "host-account-enrollment-not-bound",
        };

    public HostApplication(Options options)
    {
        this.options = options;
        // The default route reads the VPN bypass setting from the trust store on every call, so it
        // answers false until the store opens and follows later setting changes.
        signalingRoute = options.SignalingRoute
            ?? new HostSignalingRoute(new HostSignalingRoute.Options
            {
                HelperPath = () => options.HelperPath,
                BaseUrl = options.SignalBaseUrl,
                BypassVpn = () => trust is { } store
                    && (JsJson.Bool(store.Settings["connection"]?["bypassVpnForRemoteTraffic"]) ?? false),
                Log = line => options.Log?.Invoke(line),
            });
        // Runtime and authenticated signal traffic go through this wrapped handler; enrollment
        // receives the unwrapped options.Fetch.
        publicFetch = new ServerClockHandler(
            signalingRoute.Handler(options.Fetch),
            ServerClockHandler.Origins(options.SignalBaseUrl, options.AccountBaseUrl));
        // Connection diagnostics are on when the environment variable equals "1" or when the user
        // data shows an earlier opt-in.
        journal = new HostConnectionDiagnosticJournal(
            options.UserData,
            Environment.GetEnvironmentVariable("AICODING_HOST_CONNECTION_DIAGNOSTICS") == "1"
            || HostConnectionDiagnosticJournal.OptedIn(options.UserData));
        kernelJournal = new SessionKernelLifecycleJournal(options.UserData);
    }

    public HostConnectionDiagnosticJournal Journal => journal;

    // Durable session-lifecycle trace.
    public void RecordKernelDiagnostic(string stage, string code)
    {
        try { journal.RecordLifecycle(stage, code); }
        catch { }
        kernelJournal.Record(stage, code);
        Log("kernel " + stage + " " + code);
    }

    public HostRuntime? Runtime => runtime;
    public HostDeviceTrustStore? Trust => trust;
    public long AccountEpoch => accountEpoch;
    public bool ShuttingDown => shutdownStarted;
    private void Log(string line) => options.Log?.Invoke(line);

    private static void KernelLoopForget(Task<bool> task)
    {
        KernelLoop.Forget(task);
    }
    public async Task Start()
    {
        // A startup failure is logged and retires the host; there is no retry.
        try
        {
            // Ownership failures are rethrown by StartCore after recording a recovery kind, so
            // Quit below leads Retire to exit with that recovery code.
            await StartCore();
        }
        catch (Exception error)
        {
            Log("host.desktop-build-identity.invalid " + error.GetType().Name + " " + error.Message);
            Quit();
        }
    }

    /// <summary>
    /// The order matters: the lifecycle pipe is bound first so a controller that ends mid-startup
    /// can quit the host, trust opens before the enrollment channel that needs it, and ownership is
    /// confirmed before any remote access starts.
    /// </summary>
    private async Task StartCore()
    {
        HostEntry.Arguments arguments = options.Arguments;
        if (arguments.Lifecycle &&
            options.TakeDescriptor(0, true) is { } lifecycleEvents)
        {
            lifecycle = EmbeddedControllerLifecycle.Bind(
                lifecycleEvents,
                options.Post,
                reason =>
                {
                    Log("host.controller-lifecycle-ended " + reason);
                    Quit();
                });
        }
        // The lifecycle binding can already have called Quit, so startup stops here.
        if (shutdownStarted)
            return;
        if (arguments.HostedControlChannel &&
            options.TakeDescriptor(5, true) is { } hostedReader &&
            options.TakeDescriptor(6, false) is { } hostedWriter)
        {
            // The disconnect callback answers false when no runtime client exists yet.
            hostedControl = new HostedControlChannelServer(
                hostedReader,
                hostedWriter,
                options.Post,
                async (sessionId, generation) =>
                {
                    SessionKernelHostClient? kernel = runtime?.Client;
                    return kernel is not null
                        && await kernel.DisconnectLocal(sessionId, generation);
                });
            // Replays the stored session as "preparing" and then its recorded state.
            if (latestHostedControl is { } latest)
            {
                hostedControl.Update(latest.Session, "preparing");
                hostedControl.Update(latest.Session, latest.State);
            }
        }
        if (arguments.HostServiceSettings
            && options.CreateSettingsServer is not null
            && options.TakeDescriptor(7, true) is { } settingsReader
            && options.TakeDescriptor(8, false) is { } settingsWriter)
        {
            // The context passes lambdas rather than values, so the settings server reads the
            // current trust store, epoch and service state at each call.
            settingsServer = options.CreateSettingsServer(
                new HostSettingsChannelContext
                {
                    Trust = () => trust,
                    Post = options.Post,
                    ShuttingDown = () => shutdownStarted,
                    AccountEpoch = () => accountEpoch,
                    ServiceState = () => ownership?.GetServiceState() ?? "unavailable",
                    RequireNetworkOwnership = RequireHostNetworkOwnership,
                    Packaged = options.Packaged,
                    UserData = options.UserData,
                    ResourcesPath = options.ResourcesPath,
                },
                settingsReader,
                settingsWriter);
        }
        bool secureStorageReady = InitializeSecureStorage();
        if (shutdownStarted)
            return;
        StartEmbeddedHostAccountChannel();
        try
        {
            // On failure the first recovery kind is kept (??=), the reason is logged and the
            // exception reaches Start, which quits the host.
            await RequireHostNetworkOwnership();
        }
        catch
        {
            recoveryKind ??= EmbeddedHostRecoveryExit.StartupKind(
                ownership?.IsStartupServiceNotReady ?? false,
                ownership?.StartupFailure);
            Log(
                "host.service-ownership.startup-failed " +
                (ownership?.StartupFailure ?? "not-classified") + " " +
                (recoveryKind ?? "none"));
            throw;
        }
        if (shutdownStarted)
            return;
        signalingRoute.Prewarm();
        Log("host.embedded-agent.ready surfaces none");
        idleTrim.Request();
        if (options.LockEvents)
            lockEvents = new SessionLockEvents(options.Post, locked => runtime?.DesktopLocked(locked));
        // Without secure storage the host stays up but neither account authorization nor remote
        // access is started.
        if (!secureStorageReady)
            return;
        await InitializeAccountHostAuthorization();
        if (shutdownStarted)
            return;
        await SyncPublicRemoteAccess();
    }

    /// <summary>
    /// Returns false and leaves trust null when the store cannot be opened; callers treat a null
    /// store as no account features.
    /// </summary>
    private bool InitializeSecureStorage()
    {
        try
        {
            trust = HostDeviceTrustStore.Open(
                options.UserData,
                new HostDeviceTrustOptions { AppVersion = options.Version });
            Log("host.secure-storage ready");
            return true;
        }
        catch (Exception error)
        {
            Log("host.secure-storage unavailable " + error.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Runs once per process; on failure the store stays null, which later makes remote access
    /// setup throw the authority-unavailable error.
    /// </summary>
    private async Task InitializeAccountHostAuthorization()
    {
        if (authorizationStore is not null || trust is null)
            return;
        try
        {
            authorizationStore = await AccountHostAuthorizationStore.Create(
                Path.Combine(options.UserData, "account-authorization"),
                JsJson.Str(trust.Identity["deviceId"]));
            Log("account-host-authorization.ready");
        }
        catch (Exception error)
        {
            authorizationStore = null;
            Log("account-host-authorization.unavailable " + error.GetType().Name);
        }
    }

    private void StartEmbeddedHostAccountChannel()
    {
        if (!options.Arguments.AccountChannel || enrollment is not null
            || shutdownStarted || options.CreateEnrollment is null || trust is null)
            return;
        Stream? reader = options.TakeDescriptor(3, true);
        Stream? writer = options.TakeDescriptor(4, false);
        // A half-present pair is released, so neither stream is left open when the channel cannot
        // start.
        if (reader is null || writer is null)
        {
            reader?.Dispose();
            writer?.Dispose();
            Log("host.account-enrollment-channel.unavailable");
            return;
        }
        // The enrollment port drives remote access: activation re-runs the sync, and suspension
        // maps onto account authority teardown with its reason.
        enrollment = options.CreateEnrollment(new HostEnrollmentContext
        {
            Trust = trust,
            Post = options.Post,
            Fetch = options.Fetch,
            AccountBaseUrl = options.AccountBaseUrl,
            DeviceAccessBaseUrl = options.SignalBaseUrl,
            ShuttingDown = () => shutdownStarted,
            ActivateRuntime = async isCurrent =>
            {
                if (!isCurrent() || shutdownStarted)
                    return;
                if (!isCurrent() || shutdownStarted)
                    return;
                await SyncPublicRemoteAccess();
            },
            SuspendRuntime = TeardownHostAccountAuthority,
            Diagnostic = Log,
        });
        enrollment.StartChannel(reader, writer);
    }

    /// <summary>
    /// Throws once shutdown has begun; without an ownership factory it succeeds at once.
    /// </summary>
    public async Task RequireHostNetworkOwnership()
    {
        if (shutdownStarted)
            throw new InvalidOperationException("host-runtime-retired");
        if (options.CreateOwnership is null)
            return;
        // Created once; on ownership loss the callback is posted to the loop, bumps the epoch to
        // invalidate setup, marks the recovery kind and quits.
        ownership ??= options.CreateOwnership(() => options.Post(() =>
        {
            accountEpoch++;
            recoveryKind = "ownershipLostRetired";
            Quit();
        }));
        await ownership.Ensure();
        // Ownership acquisition is awaited, and shutdown may have started meanwhile, so the check
        // is repeated.
        if (shutdownStarted)
            throw new InvalidOperationException("host-runtime-retired");
    }

    public async Task SyncPublicRemoteAccess()
    {
        if (publicSetup is not null)
        {
            await publicSetup;
            return;
        }
        journal.RecordLifecycle("setup-started");
        Task setup = SyncPublicRemoteAccessForEpoch(accountEpoch);
        publicSetup = setup;
        try { await setup; journal.RecordLifecycle("setup-returned"); }
        catch
        {
            journal.RecordLifecycle("setup-failed", "setup-failed");
            throw;
        }
        finally { if (ReferenceEquals(publicSetup, setup)) publicSetup = null; }
    }

    /// <summary>
    /// Work for a setup stays valid only while the epoch is unchanged, the same trust store is
    /// installed and shutdown has not begun.
    /// </summary>
    private bool ScopeCurrent(long epoch, HostDeviceTrustStore store) =>
        epoch == accountEpoch && ReferenceEquals(trust, store) && !shutdownStarted;

    /// <summary>
    /// Steps: confirm ownership, stop the kernel host when no account is admitted, refresh the host
    /// release version, start or reuse the runtime, then start the authorization coordinator; each
    /// await is followed by a scope check.
    /// </summary>
    private async Task SyncPublicRemoteAccessForEpoch(long epoch)
    {
        await RequireHostNetworkOwnership();
        if (epoch != accountEpoch) return;
        HostDeviceTrustStore? store = trust;
        if (enrollment?.AdmittedAccountId() is null || store is null)
        {
            await StopSessionKernelHost();
            if (epoch != accountEpoch) return;
            journal.RecordLifecycle("remote-access-disabled");
            return;
        }
        // Identity is snapshotted so the release refresh uses fixed values, and the appVersion
        // compared below detects a store change during the refresh.
        JsonObject identity = (JsonObject)store.Identity.DeepClone();
        // The client does not own publicFetch, so disposing it leaves the shared handler usable;
        // the infinite timeout leaves time limits to the handler chain.
        var authHttp = new HttpClient(publicFetch, false) { Timeout = Timeout.InfiniteTimeSpan };
        var authenticated = new PublicSignalAuthenticatedClient(
            options.SignalBaseUrl,
            JsJson.Str(identity["deviceId"])!,
            payload => !ScopeCurrent(epoch, store)
                ? throw new InvalidOperationException("host-public-connection-scope-retired")
                : store.SignDevicePayload(payload),
            authHttp);
        journal.RecordLifecycle("release-refresh-started");
        try
        {
            await (await authenticated.Client()).RefreshOwnHostReleaseVersion(
                JsJson.Str(identity["appVersion"])!);
            journal.RecordLifecycle("release-refresh-ready");
        }
        catch (Exception error)
        {
            journal.RecordLifecycle("release-refresh-failed", "release-refresh-failed");
            Log(
                "public-host-session." +
                "release-refresh-failed " +
                ((error as ContractException)?.Code ?? "account-host-release-refresh-failed"));
            // A stale run only clears its client; stopping the kernel host belongs to the run that
            // owns the current epoch.
            if (!ScopeCurrent(epoch, store))
            {
                authenticated.Clear();
                return;
            }
            // The refresh fails closed: the session kernel host is stopped
            // before the authenticated client is cleared.
            await StopSessionKernelHost();
            authenticated.Clear();
            return;
        }
        // Installing proceeds only if the scope survived and the stored app version still matches
        // the one just refreshed.
        if (!ScopeCurrent(epoch, store)
            || JsJson.Str(store.Identity["appVersion"]) !=
                JsJson.Str(identity["appVersion"]))
        {
            authenticated.Clear();
            return;
        }
        // A runtime that is already running keeps its existing client and coordinator; the new
        // client is dropped.
        if (runtime?.Started == true)
        {
            authenticated.Clear();
            return;
        }
        // Admitted accounts without the authorization store, a usable kernel component or an
        // enrollment port fail here, and the caller records setup-failed.
        if (authorizationStore is null || !options.Kernel.Usable || enrollment is null)
            throw new InvalidOperationException(
                "session-kernel-native-host-authority-unavailable");
        IHostEnrollmentPort port = enrollment;
        var runtimeOptions = new HostRuntimeOptions
        {
            UserDataRoot = options.UserData,
            BaseUrl = options.SignalBaseUrl,
            AllowLoopbackTestTransport = options.AllowLoopbackTestTransport,
            Fetch = publicFetch,
            CreateTransport = options.CreateTransport,
            SignalingRoute = signalingRoute,
            KernelExecutable = options.Kernel.Executable!,
            KernelSha256 = options.Kernel.Sha256!,
            HelperPath = options.HelperPath,
            Trust = store,
            AuthorizationStore = new HostAuthorizationStorePort(authorizationStore),
            RenewLocalGrant = (id, previous, expiry) =>
                authorizationStore.RenewActiveSessionGrant(id, previous, expiry),
            Authority = port.Authority,
            AdmittedAccountId = port.AdmittedAccountId,
            // Composed once per process: a runtime restart after a startup
            // failure must not open a second lock-screen composition.
            LoginScreen = runtime is null
                ? NativeHostMediaAddon.CreateComposition(
                    options.Packaged,
                    options.ResourcesPath,
                    code => journal.RecordLifecycle("desktop-input-result", code),
                    RecordKernelDiagnostic)
                : null,
            OnDiagnostic = RecordKernelDiagnostic,
            OnSession = (session, state) =>
            {
                var view = new HostedControlView.Session(
                    session.SessionId,
                    session.Generation,
                    session.DeviceName,
                    session.Controlling);
                // A close clears the stored state only for the same session and generation, so a
                // late close of an older generation keeps a newer one's state.
                if (state == "closed")
                {
                    if (latestHostedControl is { } latest
                        && latest.Session.SessionId == session.SessionId
                        && latest.Session.Generation == session.Generation)
                        latestHostedControl = null;
                }
                else latestHostedControl = (view, state);
                hostedControl?.Update(view, state);
            },
            Log = options.Log,
        };
        // The runtime is created once and reused across stop and restart, so ConfigureRuntime
        // applies only to the first options.
        runtime ??= new HostRuntime(options.ConfigureRuntime?.Invoke(runtimeOptions) ?? runtimeOptions);
        // The runtime receives the epoch and the scope check so it can abandon its own startup
        // when the scope retires.
        await runtime.Start(epoch, () => ScopeCurrent(epoch, store));
        if (!ScopeCurrent(epoch, store))
        {
            authenticated.Clear();
            return;
        }
        // Stored so StopAccountAuthorizations can clear it with the coordinator.
        authorizationClient = authenticated;
        AccountHostAuthorizationCoordinator coordinator = new(
            authenticated,
            authorizationStore,
            new AccountHostAuthorizationCoordinatorOptions
            {
                EventWaitMs = Environment.GetEnvironmentVariable("PRIROVIA_FAST_CONNECT_EXPERIMENT") == "1"
                    ? 25_000
                    : 0,
                DiagnosticSink = (stage, code) => journal.RecordLifecycle(stage, code),
                RefreshSameAccountAuthority = port.Authority.Refresh,
                AuthorizeSameAccountRequest = request =>
                    ScopeCurrent(epoch, store)
                    && SameAccountControllerAuthorization.MatchesEnrolledHostAccountAuthorizationRequest(
                        port.AdmittedAccountId(),
                        authenticated.Status().AccountId,
                        store.Identity,
                        request),
                OnHostBindingInvalidated = _ => ScopeCurrent(epoch, store)
                    ? port.RuntimeRevoked()
                    : Task.CompletedTask,
            });
        accountAuthorizations = coordinator;
        // The coordinator starts without being awaited; RunGuarded receives any failure under the
        // given label.
        _ = PriroviaTaskSafety.RunGuarded("host.account-authorization-start", async () =>
        {
            await coordinator.Start();
        });
    }

    private void StopAccountAuthorizations()
    {
        accountAuthorizations?.Stop();
        accountAuthorizations = null;
        authorizationClient?.Clear();
        authorizationClient = null;
    }

    /// <summary>
    /// The runtime reference is kept after Stop so the next setup can restart the same instance;
    /// idle trim is skipped during shutdown because Retire disposes it.
    /// </summary>
    private async Task StopSessionKernelHost()
    {
        StopAccountAuthorizations();
        HostRuntime? current = runtime;
        if (current is not null)
            await current.Stop();
        if (!shutdownStarted)
            idleTrim.Request();
    }

    /// <summary>
    /// Bumping the epoch invalidates any in-flight setup, and nulling publicSetup lets the next
    /// sync start fresh rather than await the stale run.
    /// </summary>
    public async Task TeardownHostAccountAuthority(string reason)
    {
        accountEpoch++;
        publicSetup = null;
        Log("host.account-authority-teardown " + reason);
        signalingRoute.Reset();
        // Only an account-end reason retires the attached remote terminals.
        if (RemoteTerminalAccountEndReasons.Contains(reason))
        {
            RemoteTerminalService? terminals = runtime?.Terminals;
            if (terminals is not null)
                KernelLoopForget(terminals.RetireWhere(_ => true, "retired"));
        }
        await StopSessionKernelHost();
    }

    /// <summary>
    /// Runs once; channels and listeners close synchronously, then Retire continues without being
    /// awaited.
    /// </summary>
    public void Quit()
    {
        if (shutdownStarted)
            return;
        shutdownStarted = true;
        signalingRoute.Close();
        lifecycle?.Invoke();
        lifecycle = null;
        lockEvents?.Dispose();
        lockEvents = null;
        hostedControl?.Close();
        hostedControl = null;
        settingsServer?.Dispose();
        settingsServer = null;
        enrollment?.Stop();
        _ = Retire();
    }

    /// <summary>
    /// Stopping the kernel begins first and is awaited at most wait before terminals and discovery
    /// close; it is then awaited again for up to wait. With 7 seconds and a kernel needing 10,
    /// terminals close at 7 seconds and the kernel still finishes inside the second window; past 14
    /// seconds WaitAsync throws TimeoutException into retirement.Run.
    /// </summary>
    internal static async Task RetireResources(
        HostRuntimeRetirement retirement,
        Func<Task> stopKernel,
        Func<Task> stopTerminals,
        Func<Task> closeDiscovery,
        Func<Task> disposeHelpers,
        TimeSpan wait)
    {
        Task kernel;
        // A synchronous throw becomes a faulted task so it takes the same timed path as an
        // asynchronous failure.
        try { kernel = stopKernel(); }
        catch (Exception error) { kernel = Task.FromException(error); }
        await Task.WhenAny(kernel, Task.Delay(wait));
        await retirement.Run("kernel", stopTerminals);
        await retirement.Run("discovery", closeDiscovery);
        await retirement.Run("kernel", () => kernel.WaitAsync(wait));
        await retirement.Run("helpers", disposeHelpers);
    }

    /// <summary>
    /// Exits with 0 after releasing ownership, with a recovery code when a recovery kind was
    /// recorded, or 78 when any retirement step throws.
    /// </summary>
    private async Task Retire()
    {
        accountEpoch++;
        idleTrim.Dispose();
        StopAccountAuthorizations();
        var retirement = new HostRuntimeRetirement(
            (stage, result) => RecordKernelDiagnostic(
                "host-retirement-" + stage,
                "host-retirement-" + result));
        try
        {
            HostRuntime? current = runtime;
            // The field is cleared before stopping so no other path can reach or restart the
            // retiring runtime.
            runtime = null;
            await retirement.Run("input", () => Task.CompletedTask);
            await RetireResources(
                retirement,
                () => current?.StopForShutdown() ?? Task.CompletedTask,
                async () =>
                {
                    RemoteTerminalService? terminals = current?.Terminals;
                    if (terminals is not null && !await terminals.Shutdown())
                        throw new InvalidOperationException(
                            "host-terminal-exit-unconfirmed");
                },
                async () =>
                {
                    HostLanDiscovery? discovery = current?.Lan;
                    if (discovery is not null)
                        await discovery.Close();
                },
                async () =>
                {
                    if (current is not null)
                        await current.DisposeAsync();
                },
                TimeSpan.FromSeconds(7));
            // A throw here skips the ownership release and exit below, and the catch exits with
            // 78.
            retirement.AssertConfirmed();
            try
            {
                // Journal flush failures are ignored so they cannot change the exit code.
                await journal.Flush();
                await kernelJournal.Flush();
            }
            catch { }
            if (recoveryKind is not null)
            {
                // On recovery the failed owner's retirement is awaited and ownership is not
                // released before the mapped exit code.
                if (ownership is not null)
                    await ownership.WaitForFailedOwnerRetirement();
                options.Exit(EmbeddedHostRecoveryExit.ByKind[recoveryKind]);
                return;
            }
            if (ownership is not null)
                await ownership.Release();
            options.Exit(0);
        }
        catch (Exception error)
        {
            Log(
                "host-shutdown-retirement-unconfirmed " +
                (recoveryKind ?? "none") + " " + error.GetType().Name);
            options.Exit(78);
        }
    }
}

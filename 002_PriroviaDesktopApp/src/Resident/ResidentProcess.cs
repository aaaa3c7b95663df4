/*
 * Runs the desktop controller's resident process and the short-lived launches that only hand work
 * to it. Run reads the command line and picks one role: reject the arguments, remove agent hooks,
 * forward a Claude Code or Codex hook, forward a maintenance quit, forward a second launch to the
 * running resident, or become that resident. The resident builds its account, session,
 * media-standby and bundled-host services inside Compose on a MediaLoop, then blocks in the tray.
 * Tray commands, second-instance messages, timers and surface-exit handling reach the shared
 * fields through that loop. The UI surface is a child process started on demand over a pipe that
 * checks a secret, and each one gets a generation number. Quit moves through ResidentQuit and
 * FinishQuit, and Shutdown disposes the sessions and the standby pool. Several async calls are
 * started without being awaited, which is why the unawaited-call warning is turned off.
 */
#pragma warning disable CS4014

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Diagnostics;
using Prirovia.Desktop.Host;
using Prirovia.Desktop.Host.Embedded;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Processes;
using Prirovia.Desktop.Reminders;
using Prirovia.Desktop.Resident;
using Prirovia.Desktop.Signal;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.QrLogin;
using Prirovia.Desktop.Ui.Remote;
using HostedControlView = Prirovia.Desktop.Host.Embedded.HostedControlView;

namespace Prirovia.Desktop.App.Resident;

/// <summary>
/// Holds all resident state. An instance is created only in Run, after this process has taken the
/// instance channel, so at most one exists for each data root.
/// </summary>
sealed class ResidentProcess
{
    /// <summary>
    /// Exit code for an interactive launch whose data root DesktopDataLocation.Resolve refuses.
    /// Hook launches exit with zero in that case.
    /// </summary>
    public const int RefusedDataRootExitCode = 78;
    readonly string executable;
    readonly DesktopDataLocation location;
    readonly ResidentDiagnosticLog log;
    /// <summary>
    /// The loop that runs Compose, Shutdown, tray commands, second-instance messages, supervisor
    /// callbacks and every timer in this class.
    /// </summary>
    readonly MediaLoop loop = new("prirovia-resident");
    /// <summary>
    /// Broker hub shared by every surface. Compose sets its Broker to the session service and its
    /// AdmitNewSession check, and SecondInstance reads its maintenance status.
    /// </summary>
    readonly SurfaceBrokerHub hub = new();
    /// <summary>
    /// Decides how to answer a maintenance quit hand-off, given the current connection status. It
    /// is handed Quit as the action to run.
    /// </summary>
    readonly ControllerMaintenance.QuitGate quitGate = new();
    /// <summary>
    /// Tracks the hosted-control connected notice for each surface generation. When NeedsSurface is
    /// true, a surface is started even if no window was requested.
    /// </summary>
    readonly ConnectedNoticeState connectedNotice = new();
    /// <summary>
    /// Null until Compose builds it. Callbacks that can run earlier use null-conditional access.
    /// </summary>
    ResidentServices services;
    /// <summary>
    /// Stays null unless both the runtime configuration and the controller identity were available
    /// in Compose.
    /// </summary>
    DesktopKernelSessionService sessions;
    NativeMediaStandbyPool<NativeMediaProcess> standby;
    /// <summary>
    /// Null when the identity store could not be created. CanLaunch and HostServiceSettingsOwnerFor
    /// then refuse to proceed.
    /// </summary>
    AccountControllerIdentityStore identity;
    /// <summary>
    /// The live surface, or null. SurfaceClosed clears it only when the closing surface is still
    /// this one.
    /// </summary>
    Surface surface;
    /// <summary>
    /// True from EnsureSurface until SpawnSurface succeeds or fails. It keeps a second spawn from
    /// starting while one is in flight.
    /// </summary>
    bool spawning;
    /// <summary>
    /// Records a Show request made while no open surface exists. SpawnSurface delivers it once the
    /// new link has started.
    /// </summary>
    bool pendingShow;
    /// <summary>
    /// OR-accumulated across pending requests. For example, Show(false) and then Show(true) during
    /// one spawn open the new surface on settings.
    /// </summary>
    bool pendingSettings;
    /// <summary>
    /// Set by Shutdown or by ResidentQuit's MarkShuttingDown port. Once set, no surface is shown or
    /// spawned, standby stops prewarming and the host may not launch.
    /// </summary>
    bool shuttingDown;
    IMediaTimer idleCollect;
    IMediaTimer warmupTrim;
    /// <summary>
    /// Incremented for each admitted surface. An idle collection scheduled for an older generation
    /// does nothing.
    /// </summary>
    int surfaceGeneration;
    /// <summary>Quiet delay after the surface closes before process memory is compacted.</summary>
    public static readonly TimeSpan IdleCollectDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A single working-set trim is scheduled this long after startup.
    /// </summary>
    static readonly TimeSpan WarmupTrimDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Period of the repeating remote-after-restart reconcile, used only for packaged hosts.
    /// </summary>
    static readonly TimeSpan RemoteAfterRestartCheckInterval = TimeSpan.FromHours(12);
    BundledHostSupervisor host;
    /// <summary>
    /// Current settings-channel client and the child it belongs to. Both are replaced together by
    /// AttachSettings and cleared together when that child ends.
    /// </summary>
    HostServiceSettingsClient hostServiceSettings;
    BundledHostChild hostServiceSettingsChild;
    BundledHostAccountEnrollment hostEnrollment;
    DesktopHostServiceSettingsAccount hostServiceSettingsAccount;
    RemoteAfterRestartAutomation remoteAfterRestart;
    IMediaTimer remoteAfterRestartTimer;
    /// <summary>
    /// The last enrollment readiness seen, so LocalHostAccountChanged acts only when readiness
    /// flips.
    /// </summary>
    bool hostAccountWasReady;
    /// <summary>
    /// Created on the first Quit. Later calls reuse it.
    /// </summary>
    ResidentQuit quit;

    /// <summary>Test-only host channels; production leaves both delegates unset.</summary>
    internal static class HostChannels
    {
        /// <summary>Attach a fully handshaken, authenticated account channel to the supervisor.</summary>
        public static Func<BundledHostChild, Stream, Stream, Action> AttachAccount { get; set; }
        /// <summary>Attach a fully handshaken, authenticated service-settings channel to the supervisor.</summary>
        public static Func<BundledHostChild, Stream, Stream, Action> AttachSettings { get; set; }
        /// <summary>Replace the Windows service observer; test readers must not query the machine's real service.</summary>
        public static Func<System.Threading.CancellationToken, Task<HostServiceReadiness>> ReadService { get; set; }
    }

    /// <summary>Adapts the synchronous protector to the asynchronous contract the session vault expects.</summary>
    sealed class SessionProtector(ISecretProtector inner) : IAccountSessionSecretProtector
    {
        /// <summary>
        /// Each call runs the inner protector synchronously and returns a completed task. An
        /// exception from the inner protector is therefore thrown from the call itself instead of
        /// being stored in a faulted task.
        /// </summary>
        public Task<bool> IsAvailable() => Task.FromResult(inner.IsAvailable());
        public Task<byte[]> EncryptString(string value) => Task.FromResult(inner.EncryptString(value));
        public Task<string> DecryptString(byte[] value) => Task.FromResult(inner.DecryptString(value));
    }

    /// <summary>
    /// Honored only when it is the single command-line argument.
    /// </summary>
    public const string AgentHooksRemoveArgument = "--prirovia-agent-hooks-remove";
    /// <summary>
    /// Renderer setting key. Any non-empty value means the close-to-tray tip has already been
    /// shown.
    /// </summary>
    const string CloseTipKey = "prirovia.controller.closeToTrayTipShown.v1";

    /// <summary>
    /// Private, so only Run creates a resident, and only after it owns the instance channel.
    /// </summary>
    ResidentProcess(string executable, DesktopDataLocation location)
    {
        this.executable = executable;
        this.location = location;
        // Logs are written under the controller root's logs folder. The PRIROVIA_NATIVE_LOG
        // variable is passed to the logger unchanged.
        log = new ResidentDiagnosticLog(Path.Combine(location.ControllerRoot, "logs"),
                                        Environment.GetEnvironmentVariable("PRIROVIA_NATIVE_LOG"));
        // Broker hand-off trace; the logger serializes concurrent rows.
        hub.OnDiagnostic = (string line) => log.Write("broker| " + line);
    }

    /// <summary>
    /// Returns the process exit code. It is 64 for rejected arguments, 78 for a refused interactive
    /// data root, and 0 for hand-offs and hook launches.
    /// </summary>
    public static int Run(string[] args, string executable)
    {
        // One local command decides the process role; incompatible combinations are rejected.
        ControllerMaintenance.Command maintenance = ControllerMaintenance.Read(args);
        // A malformed maintenance command ends the launch before any other parsing.
        if (maintenance == ControllerMaintenance.Command.Invalid) { return 64; }
        ClaudeCodeHook.Command hook = ClaudeCodeHook.Read(args);
        // A Claude Code hook combined with a maintenance command is ambiguous, so it is rejected
        // with 64.
        if (hook != ClaudeCodeHook.Command.None && maintenance != ControllerMaintenance.Command.None) { return 64; }
        // This hook command needs no product state.
        if (hook == ClaudeCodeHook.Command.Invalid) { return 0; }
        // The Codex notify payload comes back through the out parameter. A Codex command combined
        // with either other command also returns 64.
        CodexHook.Command codexHook = CodexHook.Read(args, out string codexPayload);
        if (codexHook != CodexHook.Command.None
            && (maintenance != ControllerMaintenance.Command.None || hook != ClaudeCodeHook.Command.None))
        { return 64; }
        // An invalid Codex command exits with zero and writes nothing, whereas CodexSilentExit
        // would write "{}" for a hook.
        if (codexHook == CodexHook.Command.Invalid) { return 0; }
        // Checked before the data root is resolved, so hooks can still be removed when the data
        // root is refused.
        if (args.Length == 1 && args[0] == AgentHooksRemoveArgument)
        {
            // Explicit app-local removal surface: remove only this install's entries.
            return RemoveAgentHooks(executable);
        }
        DesktopDataLocation location;
        try
        {
            // Only RefusedException is handled here. Any other failure propagates out of Run.
            location = DesktopDataLocation.Resolve();
        }
        catch (DesktopDataLocation.RefusedException error)
        {
            // Hooks fail silently; only an interactive launch reports the refusal.
            if (hook == ClaudeCodeHook.Command.Hook) { return 0; }
            // A Codex hook launch still emits its empty JSON answer even though the data root was
            // refused.
            if (codexHook != CodexHook.Command.None) { return CodexSilentExit(codexHook); }
            Console.Error.WriteLine(error.Message);
            return RefusedDataRootExitCode;
        }
        // The channel name comes from the controller root, so two launches share a resident only
        // when they resolve the same data root.
        string channel = InstanceChannel.Name(location.ControllerRoot);
        // File the hook as a hand-off to the already-running controller. Failure is silent and the exit code stays zero.
        if (hook == ClaudeCodeHook.Command.Hook) { return SendHook(channel, executable); }
        if (codexHook != CodexHook.Command.None)
        {
            // Hands the Codex signal to the resident. The exit code is always zero from here.
            return SendCodexHook(channel, executable, codexHook, codexPayload);
        }
        // An elevated interactive launch re-launches itself as the shell user and exits once that succeeds.
        if (maintenance == ControllerMaintenance.Command.None
            && InteractiveLaunch.ShouldDeElevate(InteractiveLaunch.Current()))
        {
            string failure;
            // When a process id comes back, the shell-user copy carries on with the same arguments
            // and this elevated process exits with zero.
            int? shellPid = InteractiveLaunch.StartAsShellUser(executable, args, out failure);
            if (shellPid.HasValue)
            {
                return 0;
            }
            // Shell user launch unavailable: this process continues as it is.
        }
        // Returns null when another process already owns the channel. A non-null server makes this
        // process the resident.
        InstanceServer instance = InstanceChannel.TryListen(channel, executable);
        if (maintenance == ControllerMaintenance.Command.Quit)
        {
            // Getting the listener during a quit means no resident was running, so the channel is
            // released at once and "not running" is reported.
            if (instance != null)
            {
                instance.Dispose();
                Console.Out.Write(ControllerMaintenance.StatusLine(notRunning: true));
                return 0;
            }
            // Best-effort. The status line below is printed whether or not the hand-off reached
            // the resident.
            Send(channel, ControllerMaintenance.Handoff(), executable);
            Console.Out.Write(ControllerMaintenance.StatusLine(notRunning: false));
            return 0;
        }
        if (instance == null)
        {
            // The resident front door: a second launch hands control to the one already running and exits.
            Send(channel, new JsonObject { ["operation"] = "second-instance" }, executable);
            return 0;
        }
        // Disposing the server after Main returns releases the channel for the next launch.
        using (instance)
        {
            // `--background-controller` is the Windows login item's start: warm and resident, but without opening
            // a visible surface.
            bool background = args.Contains("--background-controller", StringComparer.Ordinal);
            var resident = new ResidentProcess(executable, location);
            return resident.Main(instance, background);
        }
    }

    /// <summary>Best-effort hand-off to an already-running resident; not running means the launch has no effect.</summary>
    static void Send(string name, JsonObject message, string executable)
    {
        try
        {
            // Blocks for up to five seconds. Every failure, including having no listener, is
            // swallowed by the empty catch.
            InstanceChannel.SendAsync(name, message, executable, TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
        catch { }
    }

    /// <summary>Claude Code hook mode: best-effort hand-off of one accepted Notification to the running resident.
    /// Always exits zero with an empty body.</summary>
    static int SendHook(string name, string executable)
    {
        try
        {
            // Stdin is read with a limit of 1048576 bytes (1 MiB) and a 1500 limit. A null result
            // means the read failed, and no signal is produced.
            byte[] body = ClaudeCodeHook.ReadBounded(Console.OpenStandardInput(), 1048576, 1500);
            ClaudeCodeHook.Signal signal = body == null
                ? null
                : ClaudeCodeHook.Classify(ClaudeCodeHook.Scan(body));
            // A bad, unsupported or missing body produces no event.
            if (signal != null)
            {
                // The hand-off carries the current UTC time as Unix milliseconds in a double.
                Send(name, ClaudeCodeHook.Handoff(signal, Math.Floor((double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())), executable);
            }
        }
        catch { }
        return 0;
    }

    /// <summary>The explicit app-local remove surface: only this install's scoped entries.</summary>
    static int RemoveAgentHooks(string executable)
    {
        try
        {
            // Both installers are bound to this executable's path, so entries written by another
            // install are left alone. Any failure still exits with zero.
            AgentHookLocations locations = AgentHookLocations.ForCurrentUser();
            AgentReminderSetup.RemoveAll(
                new ClaudeCodeHookInstaller(locations.ClaudeConfigDirectory, executable),
                new CodexHookInstaller(locations.CodexHome, executable));
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Shared by the refused-data-root path and the end of SendCodexHook. A notify command writes
    /// nothing to stdout.
    /// </summary>
    static int CodexSilentExit(CodexHook.Command command)
    {
        // A hook command always answers with an empty JSON object; nothing else reaches stdout.
        if (command == CodexHook.Command.Hook)
        {
            // Write failures are ignored so the exit code stays zero.
            try { Console.Out.Write("{}"); Console.Out.Flush(); } catch { }
        }
        return 0;
    }

    /// <summary>Codex hook mode: hand one verified fact to the resident and leave. A missing or busy resident is
    /// indistinguishable from handoff success.</summary>
    static int SendCodexHook(string name, string executable, CodexHook.Command command, string payload)
    {
        try
        {
            CodexHook.Signal signal;
            // A hook command classifies stdin. A notify command classifies the payload captured
            // from the arguments.
            if (command == CodexHook.Command.Hook)
            {
                // A timed-out or oversized body is a failed read and produces no event.
                byte[] body = ClaudeCodeHook.ReadBounded(Console.OpenStandardInput(), 1048576, 1500);
                signal = body == null ? null : CodexHook.ClassifyHook(body);
            }
            else
            {
                signal = CodexHook.ClassifyNotify(payload);
            }
            if (signal != null)
            {
                Send(name, CodexHook.Handoff(signal, Math.Floor((double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())), executable);
            }
        }
        catch { }
        return CodexSilentExit(command);
    }

    /// <summary>
    /// Runs the resident until the tray exits. The steps are: compose on the loop, schedule the
    /// warmup trim, accept second-instance messages, block in the tray, then run Shutdown.
    /// </summary>
    int Main(InstanceServer instance, bool background)
    {
        log.Write($"resident pid {Environment.ProcessId}; {location.Flavor} data root {(location.Release ? "release" : location.ControllerRoot)}; background {background}");
        Directory.CreateDirectory(location.ControllerRoot);
        // Blocks until Compose finishes, so services exist before the instance server starts
        // taking messages.
        loop.Invoke(Compose).Wait();
        warmupTrim = loop.Schedule(ProcessMemory.TrimWorkingSet, WarmupTrimDelay.TotalMilliseconds);
        // Each incoming message is handled on the loop, and the JsonObject from SecondInstance is
        // sent back as the reply.
        instance.Start(async message =>
            await loop.Run(() => Task.FromResult(SecondInstance(message))));
        // Blocks this thread until ResidentTray.Exit runs. The tray's return value becomes the
        // process exit code.
        int exit = ResidentTray.Run(
            command => loop.Post(() => TrayCommand(command)),
            // Unless started in the background, show the window once the tray is up.
            () => { if (!background) { loop.Post(() => Show(false)); } });
        // Waits at most five seconds, so a stalled loop cannot hold up process exit indefinitely.
        loop.Invoke(() => { Shutdown(); return 0; }).Wait(TimeSpan.FromSeconds(5));
        log.Write("resident exit");
        return exit;
    }

    /// <summary>
    /// Runs on the loop. Services that need the runtime configuration or an identity stay null when
    /// either is missing, and composition carries on. The return value only satisfies Invoke.
    /// </summary>
    int Compose()
    {
        // The host data root is optional; failing to resolve it never blocks startup.
        string hostRoot = null;
        try
        {
            hostRoot = HostDataLocation.Resolve().Root;
        }
        catch (Exception error)
        {
            log.Write("controller.host-root.unavailable " + error.GetType().Name);
        }
        var settingsStore = new FileSettingsStore(location.ControllerRoot, hostDataRoot: hostRoot);
        // The display language is configured from the stored setting before any UI text is
        // produced.
        DisplayLanguage.ConfigureStored(settingsStore.ReadRendererValue("prirovia.display-language.v1"));
        try
        {
            // Reconcile the login item once at startup so it matches the stored setting.
            LoginItem.ForBuild(location, executable).Apply(settingsStore.ReadStartup().LaunchAtLogin);
        }
        catch (Exception error)
        {
            // Best-effort: a failure leaves the user's choice for the next launch to retry, and never blocks startup.
            log.Write("controller.login-item.unavailable " + error.GetType().Name);
        }
        (DesktopRuntimeConfiguration runtime, string runtimeDiagnostic) =
            DesktopRuntimeConfiguration.Load(location.Flavor, Path.GetDirectoryName(executable));
        log.Write("runtime configuration: " + (runtime == null ? "none" : runtime.Source)
                  + (runtimeDiagnostic == null ? "" : $" ({runtimeDiagnostic})"));
        // A development loopback helper, when configured, replaces the network transport.
        var localHelper = DevelopmentLoopbackHandler.Create(location);
        // With a loopback helper configured, it replaces the sockets transport completely.
        System.Net.Http.HttpMessageHandler transportHandler = localHelper;
        if (localHelper == null)
        {
            var socketsHandler = new SocketsHttpHandler { UseProxy = false };
            // Pooled connections are recycled after two minutes instead of living for the whole
            // resident lifetime.
            socketsHandler.PooledConnectionLifetime = TimeSpan.FromMinutes(2);
            transportHandler = socketsHandler;
        }
        // Wraps the transport so server time can be observed for the listed origins. Any of the
        // three origins may be null.
        var clockHandler = new ServerClockHandler(
            transportHandler,
            ServerClockHandler.Origins(runtime?.Account.AccountBaseUrl,
                                       runtime?.SignalOrigin,
                                       localHelper?.Origin.GetLeftPart(UriPartial.Authority)));
        // Clock-skew changes are logged and refresh the local host view on the resident loop.
        ServerClock.Shared.SkewChanged += () => loop.Post(() =>
        {
            // The offset is logged in whole seconds. For example, an OffsetMs of 2600 logs "3 s".
            log.Write($"clock skew {(ServerClock.Shared.SkewDetected ? "detected" : "cleared")} ({Math.Round(ServerClock.Shared.OffsetMs / 1000d)} s)");
            services?.RaiseLocalHost();
        });
        // disposeHandler is false because clockHandler is also handed to the session service and
        // the resident environment, and must outlive this client.
        var http = new HttpClient(clockHandler, disposeHandler: false);
        string version = typeof(ResidentProcess).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // One protector instance is shared by the identity store, the session vault and the
        // resident environment.
        var identityProtector = new SerializedSecretProtector(new ChromiumSafeStorageProtector(location.ControllerRoot));
        try
        {
            identity = new AccountControllerIdentityStore(
                ControllerIdentityStore.Create(location.ControllerRoot, identityProtector, Dns.GetHostName(), version),
                identityProtector, Dns.GetHostName(), version);
        }
        catch (Exception error)
        {
            // Without a controller identity the account and session services stay unavailable.
            log.Write("controller identity unavailable: " + error.GetType().Name);
        }
        // Computed once, on first use.
        var clientInstanceId = new Lazy<string>(() =>
            PriroviaLogin.LoadOrCreateClientInstanceId(Path.Combine(
                location.ControllerRoot, "account", "prirovia-client-instance-id")));
        DesktopAccountService account = null;
        AccountSessionLifecycleCoordinator lifecycle = null;
        DesktopDeviceClaim deviceClaim = null;
        // Account, lifecycle, device claim, standby and sessions exist only when both the runtime
        // configuration and the identity are present. Otherwise ResidentServices receives nulls.
        if (runtime != null && identity != null)
        {
            var vault = new AccountSessionVault(new EncryptedFileAccountSessionStorage(
                Path.Combine(location.ControllerRoot, "account", "session.encrypted.json"),
                new SessionProtector(identityProtector)));
            lifecycle = new AccountSessionLifecycleCoordinator(vault);
            account = new DesktopAccountService(new DesktopAccountServiceOptions
            {
                Config = runtime.Account,
                Lifecycle = lifecycle,
                Vault = vault,
                Http = http,
                AccountIdentities = identity,
                DeviceClaim = deviceClaim = new DesktopDeviceClaim(
                    () => identity.CurrentClaim().Identity(),
                    text => identity.CurrentClaim().SignSerializedProof(text)),
                DeviceClientInfo = () => new JsonObject
                {
                    ["formFactor"] = "desktop",
                    ["osVersion"] = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10",
                    ["model"] = null,
                },
                DeviceAccessFactory = AccountDeviceAccessTokenSource.Create,
                PriroviaClient = new PriroviaLoginClientInfo(
                    "windows",
                    HttpQrLoginClient.DeviceName(Environment.MachineName),
                    PriroviaLogin.ValidAppVersion(version) ? version : "0.0.0",
                    () => clientInstanceId.Value),
            });
            // A loopback helper's origin overrides the configured signal origin. The resident
            // environment below derives the same value.
            string signalOrigin = localHelper?.Origin.GetLeftPart(UriPartial.Authority) ?? runtime.SignalOrigin;
            // Packaged builds verify the bundled receiver; development builds use an explicitly configured one.
            Func<Task<NativeMediaExecutable>> resolveHelper = ResolveReceiver(version);
            // Idle helpers are prewarmed while memory allows and handed to sessions on demand.
            standby = new NativeMediaStandbyPool<NativeMediaProcess>(new NativeMediaStandbyPool<NativeMediaProcess>.Options
            {
                Resolve = resolveHelper,
                Prewarm = (path, formats, onClosed) => NativeMediaProcess.PrewarmAsync(path, formats, onClosed),
                Allowed = () => NativeMediaStandbyMemory.Allowed(() => shuttingDown),
            });
            // A non-null local copy, so the session callbacks never observe the outer variable.
            var createdAccount = account;
            sessions = new DesktopKernelSessionService(new DesktopKernelSessionService.Options
            {
                // Only a signed-in account yields an account id.
                SignedInAccountId = () =>
                {
                    DesktopAccountView view = createdAccount.View();
                    return view is { Status: "signed-in" } ? view.AccountId : null;
                },
                AccountService = () => createdAccount,
                Identity = () => identity?.Signer,
                ShuttingDown = () => shuttingDown,
                SignalOrigin = signalOrigin,
                AllowInsecureLoopbackForTests = localHelper != null,
                Fetch = clockHandler,
                CreateTransport = KernelWebSocketTransport.CreateFactory(signalOrigin, localHelper != null),
                ResolveExecutable = resolveHelper,
                Standby = standby,
                CreateNativeMedia = hub.CreateNativeMedia,
                MediaExperiment = true,
                BypassVpn = settingsStore.ReadBypassVpn,
                OnDiagnostic = row => log.Write("diag " + row),
            });
            // Surfaces reach the session service through the hub.
            hub.Broker = sessions;
        }
        // The packaged candidate id is read from the resources folder only in release builds.
        var about = new AboutIdentity(
            version,
            location.Release ? UiPresentation.PackagedCandidateId(Path.Combine(Path.GetDirectoryName(executable), "resources")) : null,
            "Windows");
        // Sessions are supplied through a lambda so the field's current value is read at each use.
        // A quit requested by the services is posted onto the loop.
        services = new ResidentServices(account, lifecycle, settingsStore, () => sessions, http, runtime?.Account.AccountBaseUrl, about,
                                        requestQuit: () => loop.Post(Quit))
        {
            Environment = new ResidentEnvironment
            {
                UserDataRoot = location.ControllerRoot,
                ExecutablePath = executable,
                Release = location.Release,
                Runtime = runtime,
                ControllerIdentity = identity == null ? null : (() => identity.Signer),
                InstallationId = () => clientInstanceId.Value,
                SignalOrigin = runtime == null
                    ? null
                    : (localHelper?.Origin.GetLeftPart(UriPartial.Authority) ?? runtime.SignalOrigin),
                Handler = clockHandler,
                Protector = identityProtector,
                HostDataRoot = hostRoot,
            },
        };
        // A newly admitted session rechecks that updates still allow new remote sessions.
        hub.AdmitNewSession = () => services?.Update?.RequireAllowsNewRemoteSessions();
        services.OnDiagnostic = log.Write;
        // identity != null is passed as the secure-storage readiness, because the identity store
        // was built on the secure-storage protector.
        StartBundledHost(identity != null, account, lifecycle, deviceClaim, http, clockHandler, runtime?.Account.AccountBaseUrl);
        // Not awaited, so Compose returns while the services finish starting.
        services.StartAsync();
        return 0;
    }

    /// <summary>Wires the bundled host's account enrollment, settings channel and supervisor, then starts it.</summary>
    void StartBundledHost(bool secureStorageReady, DesktopAccountService account, AccountSessionLifecycleCoordinator lifecycle,
                          DesktopDeviceClaim deviceClaim, HttpClient http, HttpMessageHandler handler, string accountBaseUrl)
    {
        // The host counts as packaged in release builds, or when PRIROVIA_NATIVE_DEV_HOST is
        // exactly "1".
        bool packagedHost = location.Release || Environment.GetEnvironmentVariable("PRIROVIA_NATIVE_DEV_HOST") == "1";
        var ownerService = account == null
            ? null
            : new BundledHostAccountService(new DesktopAccountOwnerAccount(account, () => accountBaseUrl, deviceClaim, http));
        hostEnrollment = new BundledHostAccountEnrollment(new BundledHostAccountEnrollmentOptions
        {
            Supported = packagedHost,
            Account = () => { DesktopAccountView view = account?.View(); return view is { Status: "signed-in" } ? view.AccountId : null; },
            Service = () => ownerService == null ? null : BundledHostAccountServicePort.From(ownerService),
            ProtectedService = () => packagedHost ? RetireProtectedHostService : null,
            RuntimeSupervisor = () => () => Task.FromResult(host?.Current == null ? "stopped" : "unconfirmed"),
            OnChange = view => { services?.RaiseLocalHost(); LocalHostAccountChanged(view); },
            OnDiagnostic = line => log.Write("bundled-host-account " + line),
        });
        hostServiceSettingsAccount = account == null
            ? null
            : new DesktopHostServiceSettingsAccount(account, () => accountBaseUrl, handler);
        remoteAfterRestart = new RemoteAfterRestartAutomation(new RemoteAfterRestartAutomationOptions
        {
            UserDataPath = location.ControllerRoot,
            Scope = () =>
            {
                // Returns a scope only for a packaged host whose enrollment is ready with a device
                // id and whose account is signed in. Otherwise it returns null.
                if (!packagedHost) { return null; }
                BundledHostAccountView view = hostEnrollment.View();
                if (view is not { Phase: "ready" } || view.HostDeviceId == null) { return null; }
                string signedInAccount = account?.View() is { Status: "signed-in" } signedIn ? signedIn.AccountId : null;
                return signedInAccount != null ? (signedInAccount, view.HostDeviceId) : null;
            },
            Perform = async operation =>
            {
                // Both fields are read once, so a reattach during the await cannot pair a client
                // with another child.
                HostServiceSettingsClient client = hostServiceSettings;
                BundledHostChild child = hostServiceSettingsChild;
                if (client == null || child == null) { return "unavailable"; }
                IHostServiceSettingsOwner owner = HostServiceSettingsOwnerFor(client, child);
                // Returns "unavailable" with no settings channel and "signed-out" with no valid
                // owner. Otherwise it returns the client's result.
                return owner == null ? "signed-out" : await client.Perform(operation, owner);
            },
            Certificate = (accountId, hostDeviceId) => HostServiceEnrollmentJournal.PeekCertificate(
                HostDataLocation.Resolve().Root, accountId, hostDeviceId),
            OnChange = view =>
            {
                log.Write("remote-after-restart " + view.Phase + (view.Action == null ? "" : " " + view.Action));
                services?.RaiseLocalHost();
            },
        });
        if (packagedHost)
        {
            // The 12-hour recheck is scheduled only for a packaged host.
            ScheduleRemoteAfterRestartCheck();
        }
        var link = new BundledHostAccountLink(hostEnrollment, line => log.Write(line));
        // The ??= keeps a delegate already set by tests. Otherwise the account channel is attached
        // to the link, and ChildEnded is returned as the detach callback.
        HostChannels.AttachAccount ??= (child, fromHost, toHost) =>
        {
            // The link takes the to-host stream first and the from-host stream second.
            link.AttachChild(toHost, fromHost);
            return link.ChildEnded;
        };
        // A newer attach closes the superseded client, and only the current child's exit clears the reference.
        HostChannels.AttachSettings ??= (child, fromHost, toHost) =>
        {
            hostServiceSettings?.Close();
            var client = new HostServiceSettingsClient(fromHost, toHost);
            hostServiceSettings = client;
            hostServiceSettingsChild = child;
            return () =>
            {
                client.Close();
                if (hostServiceSettings == client) { hostServiceSettings = null; hostServiceSettingsChild = null; }
            };
        };
        // Unless tests replaced it, the Windows service readiness is read with the packaged flag,
        // the resources path and a sanitized copy of the environment.
        HostChannels.ReadService ??= signal => WindowsHostServiceReadiness.Read(
            new WindowsHostServiceReadiness.Options
            {
                Packaged = location.Release,
                ResourcesPath = Path.Combine(Path.GetDirectoryName(executable), "resources"),
                Signal = signal,
                LocationReady = (root, helper) => BundledHostLauncher.Validate(new BundledHostLauncher.Location(
                    helper, root, helper, Array.Empty<string>()), BundledHostLauncher.RealFileSystem.Instance) == "ready",
                SanitizedEnvironment = () =>
                {
                    // Copies string-keyed variables, and a value that is not a string becomes
                    // null. The result is then passed through the launcher's sanitizer.
                    var variables = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                    {
                        if (entry.Key is string key) { variables[key] = entry.Value as string; }
                    }
                    return BundledHostLauncher.SanitizedEnvironment(variables);
                },
            });
        if (services != null)
        {
            // Keeps the account link synced with the signed-in account id, or with null when not
            // signed in.
            services.AccountObserved = view => link.SyncAccount(view.Status == "signed-in" ? view.AccountId : null);
            services.SessionAuthenticated = hostEnrollment.NewSessionAuthenticated;
            services.LocalHostRetry = hostEnrollment.Retry;
            // A restart is possible only for a packaged host once the supervisor exists. The
            // result is host.Restart().
            services.LocalHostRestart = () => packagedHost && host != null && host.Restart();
            // Remote-after-restart state is exposed only while the packaged host's enrollment is
            // ready. Otherwise the source returns null.
            services.RemoteAfterRestartSource = () => packagedHost && hostEnrollment.View().Phase == "ready"
                ? remoteAfterRestart?.View()
                : null;
            services.RemoteAfterRestartRefresh = async () =>
            {
                if (packagedHost && hostEnrollment.View().Phase == "ready" && remoteAfterRestart != null)
                {
                    await remoteAfterRestart.Reconcile();
                }
            };
            services.RemoteAfterRestartAuthorize = async () =>
            {
                // Authorization runs only when the automation has a pending action.
                if (packagedHost && hostEnrollment.View().Phase == "ready"
                    && remoteAfterRestart is { } automation && automation.View().Action != null)
                {
                    await automation.Authorize();
                }
            };
            services.LocalHostSource = () =>
            {
                // Uses the supervisor's projection of the enrollment view when it has one. Without
                // a device id from enrollment, the display identity stored in the host data root
                // is used.
                BundledHostAccountView view = host?.ProjectAccountView(hostEnrollment.View()) ?? hostEnrollment.View();
                return new LocalHostView(view.Phase, view.Code, view.DeviceName, view.Platform,
                    view.Retryable, view.HostDeviceId ?? LocalHostDisplayIdentity.Read(HostDataLocation.Resolve().Root),
                    ServerClock.Shared.SkewDetected);
            };
            // Host logout runs before the account signs out; the fence settles with the sign-out outcome.
            services.SignOutGate = async signOut =>
            {
                // The fence is begun before the host logout, so logout work is ordered ahead of
                // the account sign-out.
                BundledHostLogoutFence fence = hostEnrollment.BeginLogout();
                DesktopAccountView result = null;
                try
                {
                    string signedInAccount = account?.View() is { Status: "signed-in" } view ? view.AccountId : null;
                    // When the view is not signed in, the lifecycle's current account id is used
                    // for the host logout.
                    await hostEnrollment.Logout(signedInAccount ?? lifecycle?.Current()?.AccountId);
                    result = await signOut();
                    return result;
                }
                finally { fence.Settle(result?.Status == "signed-out"); remoteAfterRestart?.Reset(); }
            };
        }
        // Same condition as packagedHost.
        bool packaged = location.Release || Environment.GetEnvironmentVariable("PRIROVIA_NATIVE_DEV_HOST") == "1";
        Dictionary<string, string> development = null;
        if (!location.Release)
        {
            // Copy-list only: exactly the development helper-resolution variables, never the whole parent environment.
            development = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in new[]
            {
                "PRIROVIA_NATIVE_HOST_DATA_ROOT", "PRIROVIA_NATIVE_RUNTIME_CONFIGURATION",
                "PRIROVIA_NATIVE_DEV_LOOPBACK_ORIGIN", "PRIROVIA_NATIVE_HOST_LOG",
                "PRIROVIA_NATIVE_HOST_KERNEL_EXE", "AICODING_WINDOWS_HELPER_PATH", "DOTNET_ROOT",
            })
            {
                string value = Environment.GetEnvironmentVariable(name);
                // Unset or empty variables are left out of the copy.
                if (!string.IsNullOrEmpty(value)) { development[name] = value; }
            }
        }
        // Supervisor callbacks are posted onto the resident loop.
        host = new BundledHostSupervisor(new BundledHostSupervisor.Options
        {
            Post = action => loop.Post(action),
            Packaged = packaged,
            ResourcesPath = Path.Combine(Path.GetDirectoryName(executable), "resources"),
            ExecutablePath = executable,
            UserData = location.ControllerRoot,
            DevelopmentEnvironment = development,
            Environment = () =>
            {
                var variables = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                {
                    if (entry.Key is string key) { variables[key] = entry.Value as string; }
                }
                return variables;
            },
            // Without secure storage and a controller identity the host could never become ready, so it is not launched.
            CanLaunch = () => !shuttingDown && secureStorageReady && identity != null,
            AttachAccountChannel = HostChannels.AttachAccount,
            AttachSettingsChannel = HostChannels.AttachSettings,
            ReadService = HostChannels.ReadService,
            OnRecoveryStateChanged = () => services?.RaiseLocalHost(),
            OnHostedControl = view =>
            {
                log.Write("hosted-control " + (view == null ? "none" : view.Phase + (view.Controlling ? " controlling" : " view-only")));
                // The connected notice observes the hosted token and whether the phase is
                // "connected".
                connectedNotice.Observe(view?.Token, view?.Phase == "connected");
                // The tray's hosted indicator is on in the connected, stopping and failed phases.
                ResidentTray.SetHosted(view?.Phase is "connected" or "stopping" or "failed");
                services?.Notifications.RaiseHostedControl();
                // A notice that needs a surface starts one even when no window was requested.
                if (connectedNotice.NeedsSurface) { EnsureSurface(); }
            },
            Log = line => log.Write(line),
        });
        if (services != null)
        {
            // Maps the host's string phase onto the contract enum, with any unknown phase becoming
            // Unavailable. ConnectedAt is Unix milliseconds as a double, truncated to long before
            // conversion.
            services.Notifications.HostedControlSource = () =>
            {
                HostedControlView view = host?.HostedControl;
                return view == null ? null : new Prirovia.Desktop.Ui.Contracts.HostedControlView(
                    view.Token,
                    view.DeviceName,
                    view.Phase switch
                    {
                        "preparing" => HostedControlPhase.Preparing,
                        "connected" => HostedControlPhase.Connected,
                        "stopping" => HostedControlPhase.Stopping,
                        "failed" => HostedControlPhase.Failed,
                        _ => HostedControlPhase.Unavailable,
                    },
                    view.Controlling,
                    view.ConnectedAt is double connectedAt ? DateTimeOffset.FromUnixTimeMilliseconds((long)connectedAt) : null);
            };
            // Resolves to false when there is no supervisor.
            services.Notifications.HostedControlDisconnect = token => host?.DisconnectHosted(token) ?? Task.FromResult(false);
        }
        // Started only after every channel delegate and callback has been wired.
        host.Start();
    }

    /// <summary>An owner for the host service settings channel, valid only while the same signed-in account,
    /// controller identity and settings channel remain in place.</summary>
    IHostServiceSettingsOwner HostServiceSettingsOwnerFor(HostServiceSettingsClient client, BundledHostChild child,
                                                          string expectedAccountId = null, Func<bool> extraCurrent = null)
    {
        // Snapshots are taken so that the validity check compares against these exact instances.
        DesktopHostServiceSettingsAccount settingsAccount = hostServiceSettingsAccount;
        AccountControllerIdentityStore store = identity;
        DesktopAccountView view = settingsAccount?.View();
        string accountId = view is { Status: "signed-in" } ? view.AccountId : null;
        if (settingsAccount == null || store == null || accountId == null
            || (expectedAccountId != null && accountId != expectedAccountId))
        {
            return null;
        }
        return HostServiceSettingsOwner.Create(settingsAccount, accountId, store.Identity, () =>
        {
            if (shuttingDown || !ReferenceEquals(identity, store)) { return false; }
            DesktopAccountView current = settingsAccount.View();
            return current is { Status: "signed-in" } && current.AccountId == accountId
                && ReferenceEquals(hostServiceSettings, client) && ReferenceEquals(hostServiceSettingsChild, child)
                && (extraCurrent?.Invoke() ?? true);
        }, line => log.Write("host-service-settings " + line));
    }

    /// <summary>Best-effort disable of the protected host service before the account signs out.</summary>
    async Task<string> RetireProtectedHostService(string accountId, Func<bool> isCurrent)
    {
        HostServiceSettingsClient client = hostServiceSettings;
        BundledHostChild child = hostServiceSettingsChild;
        if (client == null || child == null) { return "incomplete"; }
        IHostServiceSettingsOwner owner = HostServiceSettingsOwnerFor(client, child, accountId, isCurrent);
        if (owner == null) { return "incomplete"; }
        string observed = await client.Perform("read", owner);
        if (observed is "disabled" or "unsupported") { return "not-needed"; }
        if ((observed is "enabled" or "recovery-required") && isCurrent())
        {
            // Anything other than "disabled" in answer to the disable request is treated as
            // incomplete.
            if (await client.Perform("disable", owner) != "disabled") { return "incomplete"; }
            string hostDeviceId = hostEnrollment?.View().HostDeviceId;
            if (hostDeviceId != null)
            {
                try
                {
                    // A failure to forget the marker is ignored, and the result is still
                    // "retired".
                    RemoteAfterRestartMarkers.ForgetEnabled(
                        location.ControllerRoot,
                        RemoteAfterRestartMarkers.Scope(accountId, hostDeviceId));
                }
                catch { }
            }
            log.Write("remote-after-restart retired by logout");
            return "retired";
        }
        return "incomplete";
    }

    /// <summary>
    /// Acts only on edges. A change to ready reconciles, and a change away from ready resets.
    /// Repeated views in the same phase do nothing.
    /// </summary>
    void LocalHostAccountChanged(BundledHostAccountView view)
    {
        bool ready = view.Phase == "ready";
        if (ready && !hostAccountWasReady) { remoteAfterRestart?.Reconcile(); }
        else if (!ready && hostAccountWasReady) { remoteAfterRestart?.Reset(); }
        hostAccountWasReady = ready;
    }

    void ScheduleRemoteAfterRestartCheck()
    {
        // The earlier timer is cancelled so only one check is pending. Each run reschedules
        // itself, and the chain stops once shutdown has begun.
        remoteAfterRestartTimer?.Cancel();
        remoteAfterRestartTimer = loop.Schedule(() =>
        {
            if (shuttingDown) { return; }
            if (hostAccountWasReady) { remoteAfterRestart?.Reconcile(); }
            ScheduleRemoteAfterRestartCheck();
        }, RemoteAfterRestartCheckInterval.TotalMilliseconds);
    }

    /// <summary>Release builds verify the packaged receiver; development builds accept only an explicitly configured,
    /// existing executable and fail otherwise.</summary>
    Func<Task<NativeMediaExecutable>> ResolveReceiver(string version)
    {
        // Release builds verify the bundled controller executable in resources against the app
        // version through NativeMediaExecutableCache.
        if (location.Release)
        {
            return new NativeMediaExecutableCache(() => NativeMediaPackage.VerifyAsync(
                Path.Combine(Path.GetDirectoryName(executable), "resources"), version, "prirovia_desktop_controller.exe")).ResolveAsync;
        }
        // The variable is read once, when the resolver is built. The file's existence is checked
        // each time the resolver runs.
        string path = Environment.GetEnvironmentVariable("PRIROVIA_NATIVE_CONTROLLER_EXE");
        return () => path != null && path.Length > 0 && File.Exists(path)
            ? Task.FromResult(new NativeMediaExecutable(Path.GetFullPath(path), "development"))
            : Task.FromException<NativeMediaExecutable>(new InvalidOperationException("program-source-untrusted"));
    }
    /// <summary>
    /// The tray's command codes are 1 for show, 2 for show settings, 3 for quit and 4 for
    /// disconnecting hosted control. Other codes are ignored.
    /// </summary>
    void TrayCommand(int command)
    {
        switch (command)
        {
        case 1:
            Show(false);
            break;
        case 2:
            Show(true);
            break;
        case 3:
            Quit();
            break;
        case 4:
            // The task is discarded. Its outcome is only logged inside DisconnectHostedFromTray.
            _ = DisconnectHostedFromTray();
            break;
        }
    }
    /// <summary>
    /// Acts only in the connected or failed phase, and logs whether the disconnect completed.
    /// </summary>
    async Task DisconnectHostedFromTray()
    {
        HostedControlView view = host?.HostedControl;
        if (view is not { Phase: "connected" or "failed" }) { return; }
        bool control = await host.DisconnectHosted(view.Token);
        log.Write("tray disconnect " + (control ? "done" : "incomplete"));
    }

    /// <summary>The close hides the window, so tell the user once where the controller went. Any storage failure
    /// skips the tip and leaves the close behavior untouched.</summary>
    void MainWindowClosed()
    {
        // Does nothing during shutdown or before services exist.
        if (shuttingDown || services is not { } owner)
        {
            return;
        }
        try
        {
            if (!string.IsNullOrEmpty(owner.Settings.ReadRendererValue(CloseTipKey)))
            {
                return;
            }
            // The tip is marked shown before it is displayed. If reading or writing the setting
            // throws, the tip is skipped.
            owner.Settings.WriteRendererValue(CloseTipKey, "shown");
        }
        catch (Exception error)
        {
            log.Write("close-to-tray tip unavailable " + error.GetType().Name);
            return;
        }
        ResidentTray.ShowBalloon(UiL10n.Text("tray.close_tip_title"), UiL10n.Text("tray.close_tip_body"));
        log.Write("close-to-tray tip shown");
    }

    /// <summary>
    /// Checks run in order: Claude Code hand-off, Codex hand-off, maintenance hand-off. Anything
    /// else counts as a plain second launch. Every branch replies with ok set to true.
    /// </summary>
    JsonObject SecondInstance(JsonObject message)
    {
        // A lifecycle hook's hand-off is filed away silently; it never shows the window.
        if (ClaudeCodeHook.IsHandoffShape(message))
        {
            log.Write("claude-code hook hand-off " + (services?.ReceiveClaudeCodeHook(message) ?? "inactive"));
            return new JsonObject { ["ok"] = true };
        }
        if (CodexHook.IsHandoffShape(message))
        {
            log.Write("codex hook hand-off " + (services?.ReceiveCodexHook(message) ?? "inactive"));
            return new JsonObject { ["ok"] = true };
        }
        // A maintenance hand-off answers with the quit gate's result without opening a surface.
        if (ControllerMaintenance.IsHandoff(message))
        {
            // Without a supervisor, the hosted channel counts as ready and no hosted session
            // counts as active.
            ControllerMaintenance.Status status = hub.MaintenanceStatus(
                host?.HostedChannelReady ?? true, host?.HostedControl != null, shuttingDown);
            string result = quitGate.Request(status, Quit);
            // A repeated quit request while the earlier quit is still unconfirmed runs Quit again.
            if (result == "already-requested" && quit is { Unconfirmed: true }) { Quit(); }
            log.Write($"maintenance state connections={status.ControllerSessions} data={status.PendingConnections} media={status.PendingCleanup} hostReady={status.HostedChannelReady} hosted={status.HostedSessionActive}");
            log.Write("maintenance quit " + result);
            return new JsonObject { ["ok"] = true, ["result"] = result };
        }
        // A plain second launch brings up the main window.
        Show(false);
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// Runs on the loop. ResidentQuit is built once, and every call requests the quit again. Finish
    /// runs FinishQuit.
    /// </summary>
    void Quit()
    {
        quit ??= new ResidentQuit(new ResidentQuit.Ports
        {
            HostStarted = () => host?.LastLaunchStatus == "started",
            RetireHost = () => host.Retire(),
            CloseHost = () => host?.Close(),
            MarkShuttingDown = () => shuttingDown = true,
            ShuttingDown = () => shuttingDown,
            Finish = FinishQuit,
            Log = log.Write,
        });
        quit.Request();
    }

    /// <summary>Tells the surface to quit, waits up to five seconds for it to close, then stops the services
    /// (at most three seconds) and ends the tray loop.</summary>
    void FinishQuit()
    {
        // Asks the surface to quit, then polls every 100 ms. For example, if the surface closes
        // 1.2 s in, the poll at about 1.3 s moves on to stopping services.
        surface?.Link.Notify("ui.quit", new JsonObject());
        double deadline = MonoClock.NowMs + 5000;

        void checkDeadline()
        {
            if (surface == null || MonoClock.NowMs > deadline)
            {
                // Task.WhenAny completes even when StopAsync faults, so the tray exit is posted
                // after at most three seconds of stopping.
                _ = Task.WhenAny(services?.StopAsync() ?? Task.CompletedTask, Task.Delay(3000)).ContinueWith(
                    _ => loop.Post(ResidentTray.Exit),
                    TaskScheduler.Default);
                return;
            }
            loop.Schedule(checkDeadline, 100);
        }
        checkDeadline();
    }

    /// <summary>
    /// Runs on the loop after the tray exits. Disposal failures are swallowed so that exit still
    /// proceeds.
    /// </summary>
    void Shutdown()
    {
        shuttingDown = true;
        remoteAfterRestartTimer?.Cancel();
        surface?.Link.Close();
        try { standby?.Dispose(); } catch { }
        try { sessions?.Dispose(); } catch { }
    }
    /// <summary>Shows the surface, spawning it if needed; the request is kept until the new surface is ready.</summary>
    void Show(bool settings)
    {
        // An open surface is notified directly. Otherwise the request is kept pending for the next
        // spawn.
        if (shuttingDown)
        {
            return;
        }
        if (surface is { Link.IsOpen: true } current)
        {
            current.Link.Notify("ui.show", new JsonObject { ["settings"] = settings });
            return;
        }
        pendingShow = true;
        pendingSettings |= settings;
        EnsureSurface();
    }
    void EnsureSurface()
    {
        // No spawn happens during shutdown or while a surface link is open.
        if (shuttingDown || surface?.Link.IsOpen == true)
        {
            return;
        }
        // A spawn already in flight will serve the pending request.
        if (spawning)
        {
            return;
        }
        spawning = true;
        // Not awaited. Completion or failure clears spawning inside SpawnSurface.
        SpawnSurface();
    }

    /// <summary>The spawned surface process together with its link, UI server and broker attachment.</summary>
    sealed class Surface
    {
        /// <summary>
        /// The process handle and job of the surface. SurfaceClosed disposes them after the process
        /// exits.
        /// </summary>
        public required DetachedChild Child;
        public required SurfaceLink Link;
        public required UiServiceServer Ui;
        public required SurfaceBrokerServer Broker;
    }

    /// <summary>
    /// Starts the surface with arguments for the pipe name and the parent pid, passes the secret
    /// over stdin, and waits for the authenticated connection. It then wires the link, UI server
    /// and broker attachment and delivers any pending show. Any failure clears the pending state
    /// and releases the pipe and child.
    /// </summary>
    async Task SpawnSurface()
    {
        string name = SurfacePipe.NewName();
        var secret = SurfacePipe.NewSecret();
        // A new surface supersedes any pending idle collection.
        idleCollect?.Cancel();
        idleCollect = null;
        DetachedChild child = null;
        SurfacePipeServer pipe = null;
        try
        {
            // The pipe is listening before the surface process exists, so its first connect cannot race the server.
            pipe = SurfacePipe.Listen(name);
            double spawnedAt = MonoClock.NowMs;
            // The child runs with DOTNET_gcConcurrent set to 1.
            child = DetachedChild.Start(executable,
                SurfaceArguments.Build("main", name, Environment.ProcessId),
                environment: new Dictionary<string, string> { ["DOTNET_gcConcurrent"] = "1" });
            // The surface's output is copied into the resident log; the secret is handed over on its stdin.
            var output = new StreamReader(new FileStream(child.TakeStdout(), FileAccess.Read), ChildLogEncoding.Utf8);
            // The log pump ends when the child's stdout closes, and its errors are swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await output.ReadLineAsync() is { } row)
                    {
                        log.Write("   surface| " + row);
                    }
                }
                catch { }
            });
            // Disposing the writer closes stdin after the single base64 secret line.
            using (StreamWriter input = new(new FileStream(child.TakeStdin(), FileAccess.Write)))
            {
                await input.WriteLineAsync(Convert.ToBase64String(secret));
            }

            // Admits only the spawned process id presenting this secret, within 30 seconds. A
            // timeout or mismatch throws into the catch below.
            SurfaceChannel channel = await pipe.AcceptAsync(child.ProcessId, secret, TimeSpan.FromSeconds(30));
            log.Write($"surface pid {child.ProcessId} admitted ({MonoClock.NowMs - spawnedAt:F0} ms after spawn)");
            var link = new SurfaceLink(channel, loop);
            var hubSurface = hub.Attach(link, child.Process);
            var ui = new UiServiceServer(link, services.Contracts(), loop, log.Write);
            // Each admitted surface captures its own generation, so notices and closes from an
            // older surface cannot affect a newer one.
            int generation = ++surfaceGeneration;
            ui.ConnectedNoticeSource = () => connectedNotice.ForSurface(generation, services.Notifications.HostedControl);
            ui.OnOther = (type, message) =>
            {
                if (type == "ui.quit")
                {
                    Quit();
                }
                else if (type == "ui.main-window-closed")
                {
                    MainWindowClosed();
                }
                else if (type == "ui.connected-notice-dismiss" && message["token"] is JsonValue dismissed
                         && dismissed.TryGetValue(out string token))
                {
                    connectedNotice.Dismiss(token, generation);
                }
                else if (type == "ui.connected-notice-shown" && message["token"] is JsonValue shownToken
                         && shownToken.TryGetValue(out string shown))
                {
                    connectedNotice.Shown(shown, generation);
                }
            };
            // Other requests and notifications from the broker attachment go to this surface's UI server.
            hubSurface.OnOtherRequest = (type, message) => ui.Request(type, message);
            hubSurface.OnOther = (type, message) => ui.Notify(type, message);
            // The surface is published before its link starts, and captured for the Closed
            // handler.
            Surface current = surface = new Surface
            {
                Child = child,
                Link = link,
                Ui = ui,
                Broker = hubSurface,
            };
            // The handler is attached before Start, so the link never runs without it.
            link.Closed += () => SurfaceClosed(current, generation);
            link.Start();
            // From here the surface record owns the child, so the catch block will not dispose it.
            child = null;
            spawning = false;
            // A pending show is delivered once and the accumulated settings flag is reset.
            if (pendingShow)
            {
                pendingShow = false;
                link.Notify("ui.show", new JsonObject { ["settings"] = pendingSettings });
                pendingSettings = false;
            }
        }
        catch (Exception error)
        {
            log.Write($"surface spawn failed: {error.GetType().Name} {error.Message}");
            spawning = false;
            // Dropping the pending request means a later Show starts a fresh spawn.
            pendingShow = false;
            pipe?.Dispose();
            child?.Dispose();
        }
        finally
        {
            // The secret is zeroed on every path, including failure.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Runs when a surface link closes. The UI server is disposed at once. A background task waits
    /// up to 30 s for the process to exit and disposes its job if it has not exited. Back on the
    /// loop, it logs the exit code, disposes the child, schedules idle collection and respawns if a
    /// notice still needs a surface.
    /// </summary>
    void SurfaceClosed(Surface closed, int generation)
    {
        // A newer surface may already have replaced this one. In that case the field is left
        // pointing at the newer surface.
        if (ReferenceEquals(surface, closed))
        {
            surface = null;
        }
        // A closed surface cannot still hold a notice to show on the next attach.
        connectedNotice.SurfaceClosed(generation);
        closed.Ui.Dispose();
        log.Write("surface link closed");
        _ = Task.Run(() =>
        {
            // Abandon the job if the child ignores its closed pipes.
            if (!ProcessHandles.WaitExit(closed.Child.Process, 30000))
            {
                closed.Child.Job.Dispose();
            }
            loop.Post(() =>
            {
                log.Write($"surface exited {ProcessHandles.ExitCode(closed.Child.Process)}");
                closed.Child.Dispose();
                ScheduleIdleCollect(generation);
                if (connectedNotice.NeedsSurface)
                {
                    EnsureSurface();
                }
            });
        });
    }

    /// <summary>
    /// After 30 s of quiet, runs a blocking, compacting full collection, waits for finalizers,
    /// trims the working set and logs the time taken and the committed MiB.
    /// </summary>
    void ScheduleIdleCollect(int generation)
    {
        // A later close replaces the pending collection.
        idleCollect?.Cancel();
        idleCollect = loop.Schedule(() =>
        {
            idleCollect = null;
            // Skipped when a surface exists, a spawn is in flight or a newer generation has been
            // admitted since this close.
            if (surface != null || spawning || generation != surfaceGeneration)
            {
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            ProcessMemory.TrimWorkingSet();
            log.Write($"resident: idle aggressive collection {stopwatch.Elapsed.TotalMilliseconds:F1} ms; committed {GC.GetGCMemoryInfo().TotalCommittedBytes / (1024.0 * 1024.0):F1} MiB");
        }, IdleCollectDelay.TotalMilliseconds);
    }
}

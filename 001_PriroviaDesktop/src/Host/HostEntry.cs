/*
 * Starts the native host process and returns its exit code. Run parses the flags and checks the
 * kernel component. It then resolves the data root and takes a per-root named mutex, so only one
 * host serves a root. Next it opens the log and builds the HostApplication options: the logger,
 * the HTTP handler chain, posting onto the MediaLoop, the transport factory and the ownership and
 * settings factories. It posts Start onto the loop and blocks until the Exit callback supplies a
 * code. The lock and loop are disposed as Run returns. GateOwnership, TrustAdapter and Closer
 * adapt objects to the interfaces those options expect.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.Host;

/// <summary>Native Host entry.</summary>
public static class HostEntry
{
    public const string BackgroundHostArgument = "--background-host";
    public const string EmbeddedControllerHostArgument = "--embedded-controller-host";
    /// <summary>
    /// Exit codes from Run: 69 when an enabled kernel component is unusable, 78 when the data root
    /// is refused; finding the root already locked returns 0 instead.
    /// </summary>
    public const int KernelUnavailableExitCode = 69;
    public const int RefusedDataRootExitCode = 78;

    public sealed record Arguments(
        bool Background,
        bool Embedded,
        bool AccountChannel = false,
        bool HostedControlChannel = false,
        bool HostServiceSettings = false,
        bool Lifecycle = false);

    /// <summary>
    /// Each flag is an ordinal, case-sensitive membership test, so argument order and duplicates do
    /// not matter and unknown arguments are ignored; for example, "--BACKGROUND-HOST" alone leaves
    /// Background false.
    /// </summary>
    public static Arguments Parse(IReadOnlyList<string> args) => new(
        args.Contains(BackgroundHostArgument, StringComparer.Ordinal),
        args.Contains(EmbeddedControllerHostArgument, StringComparer.Ordinal),
        args.Contains("--embedded-controller-host-account-channel", StringComparer.Ordinal),
        args.Contains("--embedded-controller-hosted-control-channel", StringComparer.Ordinal),
        args.Contains("--embedded-controller-host-service-settings", StringComparer.Ordinal),
        args.Contains("--embedded-controller-lifecycle", StringComparer.Ordinal));

    /// <summary>Optional hook that adjusts the host options before the application starts.</summary>
    public static Func<HostApplication.Options, HostApplication.Options>? Configure { get; set; }

    /// Packaged, one-executable host path. A data root is single-instance: a host that finds the
    /// root already held exits with 0.
    public static int Run(IReadOnlyList<string> args, string executable, string version)
    {
        var arguments = Parse(args);
        // Resources resolve against the executable's absolute location, so a relative executable
        // path still finds the sibling "resources" folder.
        var installDirectory = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        var resources = Path.Combine(installDirectory, "resources");
        var flavor = DesktopDataLocation.CompiledFlavor;
        // Only the Release flavor counts as packaged; this one value chooses the kernel source,
        // the helper path, whether the root is logged and whether ownership is always created.
        var packaged = flavor == DesktopDataLocation.BuildFlavor.Release;
        var kernel = packaged ? PackagedKernelComponent.Resolve(true, resources, version) : DevelopmentKernel();
        // A component whose Enabled is false passes; only an enabled but unusable one stops the
        // host.
        if (kernel.Enabled && !kernel.Usable)
        {
            // Without a usable kernel component the host must not start serving.
            Console.Error.WriteLine("session-kernel-native-host-authority-unavailable");
            return KernelUnavailableExitCode;
        }
        HostDataLocation hostLocation;
        // Resolve throws RefusedException for a relative explicit root or an unapproved live
        // profile; its message goes to stderr.
        try { hostLocation = HostDataLocation.Resolve(); }
        catch (DesktopDataLocation.RefusedException refused)
        {
            Console.Error.WriteLine(refused.Message);
            return RefusedDataRootExitCode;
        }
        // The lock is taken before the directory or log is touched, so a second host on the same
        // root exits with 0 and leaves no side effects.
        using var instanceLock = HostInstanceLock.TryAcquire(hostLocation.Root);
        if (instanceLock is null) return 0;
        Directory.CreateDirectory(hostLocation.Root);
        // The environment variable overrides the log path; an empty path makes HostLog a no-op.
        var appLog = HostLog.Create(Environment.GetEnvironmentVariable("PRIROVIA_NATIVE_HOST_LOG")
            ?? Path.Combine(hostLocation.Root, "logs", "native-host.log"));
        var (runtime, failure) = DesktopRuntimeConfiguration.Load(flavor, installDirectory);
        // Release writes "release" in place of the real root path.
        appLog($"host pid {Environment.ProcessId}; data root {(packaged ? "release" : hostLocation.Root)}; runtime configuration {(runtime is null ? "none" : runtime.Source)}{(failure is null ? "" : $" ({failure})")}");
        // When a loopback handler is created, it replaces the sockets handler, supplies the signal
        // origin and enables the loopback test transport.
        var procedural = DevelopmentLoopbackHandler.Create(new(flavor, hostLocation.Root), null);
        // Redirects, cookies and proxies are off, and pooled connections are replaced every two
        // minutes.
        HttpMessageHandler fetchBase = (HttpMessageHandler?)procedural ?? new SocketsHttpHandler
        {
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            AllowAutoRedirect = false,
            UseCookies = false,
        };
        // Signal origin priority: the loopback handler's scheme and authority, then the runtime
        // configuration, then the built-in fallback.
        var signalBase = procedural?.Origin.GetLeftPart(UriPartial.Authority)
            ?? runtime?.SignalOrigin ?? "https://signal.remote-service.example";
        var fetch = new ServerClockHandler(fetchBase,
            ServerClockHandler.Origins(signalBase, runtime?.Account.AccountBaseUrl));
        using var loop = new MediaLoop("prirovia-host");
        // Exit may be invoked more than once; TrySetResult keeps only the first code.
        var exit = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var application = (HostApplication?)null;
        var options = (HostApplication.Options?)null;
        // Post wraps each action as a MediaLoop callback, so application work runs on the loop's
        // thread.
        options = new HostApplication.Options
        {
            Post = action => loop.Post(_ => action(), null),
            Arguments = arguments,
            // Release never trusts a developer-controllable data-root variable.
            UserData = hostLocation.Root,
            ResourcesPath = resources,
            HelperPath = packaged
                ? Path.Combine(resources, "native", "aicoding-windows-helper.exe")
                : Environment.GetEnvironmentVariable("AICODING_WINDOWS_HELPER_PATH")
                    ?? Path.Combine(resources, "native", "aicoding-windows-helper.exe"),
            Version = version,
            Packaged = packaged,
            Kernel = kernel,
            SignalBaseUrl = signalBase,
            AccountBaseUrl = runtime?.Account.AccountBaseUrl,
            Fetch = fetch,
            AllowLoopbackTestTransport = procedural is not null,
            CreateTransport = KernelWebSocketTransport.CreateFactory(
                signalBase, procedural is not null),
            TakeDescriptor = (fd, read) => CrtInheritedHandles.TakePipe(fd, read),
            Log = appLog,
            Exit = code => exit.TrySetResult(code),
            CreateEnrollment = context =>
                new EmbeddedEnrollmentPort(context, () => application?.Runtime),
            CreateOwnership = packaged || Environment.GetEnvironmentVariable(
                "PRIROVIA_NATIVE_DEV_HOST_OWNERSHIP") == "1"
                ? onLost => new GateOwnership(HostNetworkOwnershipGate.ForHost(
                    packaged, resources, options!.HelperPath,
                    () => application?.ShuttingDown == true, onLost))
                : null,
            CreateSettingsServer = (context, input, output) =>
            {
                // A performer is built for each settings connection; its Trust delegate re-reads
                // the context's store on every call and yields null while no store exists.
                var performer = new HostServiceSettingsPerformer(new HostServiceSettingsPerformer.Options
                {
                    Packaged = packaged,
                    ShutdownStarted = context.ShuttingDown,
                    Trust = () =>
                    {
                        var store = context.Trust();
                        return store is null ? null : new TrustAdapter(store);
                    },
                    Epoch = context.AccountEpoch,
                    ServiceState = context.ServiceState,
                    RequireHostNetworkOwnership = context.RequireNetworkOwnership,
                    ResourcesPath = context.ResourcesPath,
                    UserData = context.UserData,
                    SignalOrigin = signalBase,
                });
                // The returned Closer closes the server when the application disposes it.
                var server = new HostServiceSettingsServer(input, output, performer.Perform);
                return new Closer(server.Close);
            },
        };
        // Configure may replace the options, and a null result keeps the originals;
        // CreateOwnership reads options!.HelperPath lazily, so it sees the final options.
        options = Configure?.Invoke(options) ?? options;
        application = new HostApplication(options);
        // The Task returned by Start is discarded; failures must reach the host through Exit.
        loop.Post(_ => _ = application.Start(), null);
        // Blocks the calling thread until Exit supplies a code; the mutex is then released on this
        // same thread.
        var code = exit.Task.GetAwaiter().GetResult();
        appLog($"host exit {code}");
        return code;
    }

    /// Development-only: an explicitly configured built kernel (the Release component comes from
    /// PackagedKernelComponent instead and needs no environment at all).
    private static PackagedKernelComponent DevelopmentKernel()
    {
        // An unset or empty variable, or a path naming no file, yields
        // PackagedKernelComponent.None; otherwise the component is the file's full path with the
        // lowercase hex SHA-256 of its contents.
        var path = Environment.GetEnvironmentVariable("PRIROVIA_NATIVE_HOST_KERNEL_EXE");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return PackagedKernelComponent.None;
        using var stream = File.OpenRead(path);
        return new PackagedKernelComponent(true, Path.GetFullPath(path),
            Convert.ToHexStringLower(SHA256.HashData(stream)));
    }
}

/// Release and development Host stores do not overlap. Packaged Release never honors an environment
/// variable, while development honors the automated-test root (`PRIROVIA_NATIVE_HOST_DATA_ROOT`) and
/// an explicit switch to the live profile.
public sealed record HostDataLocation(string Root)
{
    public const string ProductHostDirectory = "Prirovia Remote Host";
    public const string DataRootEnvironmentKey = "PRIROVIA_NATIVE_HOST_DATA_ROOT";

    /// <summary>
    /// Null arguments fall back to the compiled flavor, the process environment and the user's
    /// roaming application-data folder.
    /// </summary>
    public static HostDataLocation Resolve(
        DesktopDataLocation.BuildFlavor? flavor = null,
        IReadOnlyDictionary<string, string>? environment = null,
        string? appData = null)
    {
        string? variable(string key) => environment is null
            ? Environment.GetEnvironmentVariable(key)
            : environment.GetValueOrDefault(key);
        var resolvedFlavor = flavor ?? DesktopDataLocation.CompiledFlavor;
        // DoNotVerify returns the folder path even when it does not yet exist.
        var baseDirectory = Path.GetFullPath(appData ?? Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify));
        var live = Path.Combine(baseDirectory, ProductHostDirectory);
        // Release returns the live path and reads no environment variable at all.
        if (resolvedFlavor == DesktopDataLocation.BuildFlavor.Release)
            return new HostDataLocation(live);
        var devUseLive = variable("PRIROVIA_NATIVE_DEV_USE_LIVE_DATA") == "1";
        // The explicit data root is the automated test's override and keeps priority (only a relative
        // value is refused); it is checked separately from the live-profile switch because the switch's
        // meaning is exactly "point at the live profile".
        var explicitData = variable(DataRootEnvironmentKey);
        string root;
        if (!string.IsNullOrEmpty(explicitData))
        {
            if (!Path.IsPathFullyQualified(explicitData))
                throw new DesktopDataLocation.RefusedException("data-root-relative",
                    $"{DataRootEnvironmentKey} must be an absolute path");
            root = Path.GetFullPath(explicitData);
        }
        else
        {
            // Without an explicit root, development uses a separate folder unless the live switch
            // is "1".
            root = devUseLive
                ? live
                : Path.Combine(baseDirectory, "com.drarano.remote.native-development", ProductHostDirectory);
        }
        // This check also covers an explicit root: setting the data-root variable to the live path
        // throws unless PRIROVIA_NATIVE_DEV_USE_LIVE_DATA is also "1".
        if (DesktopDataLocation.IsLiveProfilePath(root, baseDirectory) && !devUseLive)
            throw new DesktopDataLocation.RefusedException("live-profile-refused",
                $"development Host refused the live profile {root}; set {"PRIROVIA_NATIVE_DEV_USE_LIVE_DATA"}=1 only for an owner-approved check");
        return new HostDataLocation(root);
    }
}

/// Per-data-root named mutex. A host already running on the same root is a peer, never a conflict.
public sealed class HostInstanceLock : IDisposable
{
    private readonly Mutex mutex;
    private HostInstanceLock(Mutex mutex) => this.mutex = mutex;

    /// <summary>
    /// The canonical root is lowercased before hashing, so "C:\Data" and "c:\data" map to one
    /// mutex; the name keeps the first 32 hex characters of the digest under the session-local
    /// namespace.
    /// </summary>
    public static string Name(string root)
    {
        var digest = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            DesktopDataLocation.Canonical(root).ToLowerInvariant()));
        return @"Local\PriroviaRemoteHost.Instance." +
               Convert.ToHexStringLower(digest)[..32];
    }

    public static HostInstanceLock? TryAcquire(string root)
    {
        var mutex = new Mutex(false, Name(root));
        // WaitOne(0) never blocks; an abandoned mutex, left by an owner that exited without
        // releasing it, counts as acquired.
        try { if (mutex.WaitOne(0)) return new HostInstanceLock(mutex); }
        catch (AbandonedMutexException) { return new HostInstanceLock(mutex); }
        // If another process holds the mutex, this handle is closed and null tells Run to exit as
        // a peer.
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // that is ignored, and the handle is closed either way.
        try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        mutex.Dispose();
    }
}

/// File log, rotated at 5 MiB; each line is capped at 4000 characters.
public static class HostLog
{
    public static Action<string> Create(string? path)
    {
        // A null or empty path returns a logger that discards every line.
        if (string.IsNullOrEmpty(path)) return _ => { };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // At startup, a file over 5 MiB becomes ".1", overwriting the previous ".1", so at most
        // two files exist.
        if (File.Exists(path) && new FileInfo(path).Length > 5L * 1024 * 1024)
            File.Move(path, path + ".1", overwrite: true);
        // Appending with ReadWrite sharing lets another writer keep the same file open; AutoFlush
        // keeps lines on disk if the process dies.
        var writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite)) { AutoFlush = true };
        var gate = new object();
        // Relative time too: several near-identical processes' lines then sort as jointly
        // reconstructible, not merely simultaneous.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        return line =>
        {
            lock (gate)
            {
                // The size check uses the stream position before each write; after rotation,
                // FileMode.Create starts an empty file.
                if (writer.BaseStream.Position > 5L * 1024 * 1024)
                {
                    writer.Dispose();
                    File.Move(path, path + ".1", overwrite: true);
                    writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write,
                        FileShare.ReadWrite)) { AutoFlush = true };
                }
                // The cap counts UTF-16 characters, not bytes.
                if (line.Length > 4000) line = line[..4000];
                // Each line carries the wall-clock time and the seconds elapsed since this logger
                // was created.
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff} +{clock.Elapsed.TotalSeconds,8:F2} s] {line}");
            }
        };
    }
}

/// Adapts the network ownership gate to the host's ownership port; while the gate holds no
/// ownership, the calls fall back to neutral results.
internal sealed class GateOwnership : IHostNetworkOwnership
{
    private HostNetworkOwnershipGate gate;

    public GateOwnership(HostNetworkOwnershipGate gate) => this.gate = gate;

    public Task Ensure() => gate.Require();

    /// <summary>
    /// False, and StartupFailure null, whenever the gate currently holds no ownership.
    /// </summary>
    public bool IsStartupServiceNotReady => gate.Ownership?.IsStartupServiceNotReady == true;

    public string? StartupFailure => gate.Ownership?.StartupFailure;

    public string GetServiceState() => this.gate.Ownership?.GetServiceState() ?? "unavailable";

    /// <summary>
    /// With no ownership, Release and WaitForFailedOwnerRetirement complete immediately.
    /// </summary>
    public Task Release() => this.gate.Ownership?.Release() ?? Task.CompletedTask;

    public Task WaitForFailedOwnerRetirement()
        => this.gate.Ownership?.WaitForFailedOwnerRetirement() ?? Task.CompletedTask;
}

/// <summary>
/// Exposes only the store's identity and its payload signing to the settings performer.
/// </summary>
internal sealed class TrustAdapter : IHostServiceTrust
{
    private readonly HostDeviceTrustStore store;
    public TrustAdapter(HostDeviceTrustStore store) => this.store = store;
    public System.Text.Json.Nodes.JsonObject Identity => this.store.Identity;
    public string SignDevicePayload(string payload) => this.store.SignDevicePayload(payload);
}

/// <summary>
/// Each Dispose invokes the action again; nothing prevents a second close.
/// </summary>
internal sealed class Closer : IDisposable
{
    private readonly Action close;
    public Closer(Action close) => this.close = close;
    public void Dispose() => this.close();
}

/*
 * Locates the bundled host executable in the parent of the resources directory, checks its on-disk
 * layout, and starts it as a detached child with a filtered environment. Launch drives the path:
 * Resolve builds a Location, Validate checks it through an IFileSystem, SanitizedEnvironment
 * filters the parent variables, and SpawnArguments appends the channel and lifecycle flags before
 * the process starts. Outcomes come back as status and code string pairs rather than exceptions.
 * The file system and the spawn function can be replaced through LaunchOptions; otherwise
 * RealFileSystem and CrtStdioProcess.Start are used.
 */
using System.Text.RegularExpressions;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.Host.Embedded;

public static class BundledHostLauncher
{
    public const string UnifiedHostRoleArgument = "--prirovia-role=host";
    public const string EmbeddedControllerHostArgument = "--embedded-controller-host";
    /// <summary>
    /// Composes to "--embedded-controller-host-account-channel".
    /// </summary>
    public const string AccountChannelArgument = EmbeddedControllerHostArgument + "-account-channel";
    public const string HostedControlChannelArgument = "--embedded-controller-hosted-control-channel";
    public const string HostServiceSettingsArgument = "--embedded-controller-host-service-settings";
    public const string LifecycleArgument = "--embedded-controller-lifecycle";
    public const string UnifiedWindowsExecutable = "Prirovia Remote.exe";
    /// <summary>
    /// Nine-entry slot layout passed unchanged to whichever spawn path Launch takes.
    /// </summary>
    public static readonly IReadOnlyList<CrtSlot> WindowsSlots = new FixedList<CrtSlot>(new CrtSlot[] {
        CrtSlot.ToChild, CrtSlot.Ignore, CrtSlot.Ignore,
        CrtSlot.ToChild, CrtSlot.FromChild,
        CrtSlot.ToChild, CrtSlot.FromChild,
        CrtSlot.ToChild, CrtSlot.FromChild
    });
    // Shared launch sanitizer.  Allowlisted variables (matched on their
    // upper-case spelling) and LC_* locale variables are copied with their
    // original keys.  Every other parent variable is dropped.
    private static readonly HashSet<string> EnvironmentAllowList =
        new(StringComparer.Ordinal)
        {
            "APPDATA", "HOME", "LANG", "LOCALAPPDATA", "PATH", "PATHEXT",
            "PROGRAMDATA", "SYSTEMDRIVE", "SYSTEMROOT", "TEMP", "TMP",
            "TMPDIR", "USERDOMAIN", "USERNAME", "USERPROFILE", "WINDIR"
        };

    // Exact native-kernel launch-control variables are evaluated explicitly
    // after filtering.  Missing or mismatched executable/digest data leaves
    // the kernel executable and digest unset.
    public static Dictionary<string, string> SanitizedEnvironment(
        IReadOnlyDictionary<string, string> source,
        string? nativeKernelExecutable = null)
    {
        // Keys keep their original case; only the allowlist lookup is upper-cased, so "Path" and
        // "PATH" both pass. Example: {"Path": "C:\\x", "FOO": "1"} yields {"Path": "C:\\x"}.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Null values are skipped, and the LC_ prefix test is case-sensitive, so "lc_all" is
        // dropped.
        foreach (var (key, value) in source)
            if (value is not null &&
                (EnvironmentAllowList.Contains(key.ToUpperInvariant()) ||
                 key.StartsWith("LC_", StringComparison.Ordinal)))
                result[key] = value;

        // Diagnostic and experiment switches pass through only when set to
        // "1".  Keep these explicit rather than broadening a prefix match.
        if (source.GetValueOrDefault("AICODING_HOST_CONNECTION_DIAGNOSTICS") == "1")
            result["AICODING_HOST_CONNECTION_DIAGNOSTICS"] = "1";
        if (source.GetValueOrDefault("PRIROVIA_FAST_CONNECT_EXPERIMENT") == "1")
            result["PRIROVIA_FAST_CONNECT_EXPERIMENT"] = "1";
        if (source.GetValueOrDefault(
                "PRIROVIA_PHYSICAL_SIGNALING_EXPERIMENT") == "1")
            result["PRIROVIA_PHYSICAL_SIGNALING_EXPERIMENT"] = "1";

        // The enable flag is copied even when the executable or digest below is rejected, so the
        // child can see the flag without a kernel path.
        if (source.GetValueOrDefault("PRIROVIA_SESSION_KERNEL_ENABLED") == "1")
        {
            result["PRIROVIA_SESSION_KERNEL_ENABLED"] = "1";
            var requested = source.GetValueOrDefault(
                "PRIROVIA_SESSION_KERNEL_EXECUTABLE");
            var digest = source.GetValueOrDefault(
                "PRIROVIA_SESSION_KERNEL_SHA256");
            // Without a bundled path nothing is set. The requested path must be absolute and equal
            // the bundled one after normalisation, ignoring case. The digest must be exactly 64
            // lowercase hex characters; \z rejects a trailing newline and uppercase hex fails.
            if (nativeKernelExecutable is not null &&
                // The requested executable must be fully qualified and
                // resolve to exactly the bundled kernel executable.
                requested is not null &&
                Path.IsPathFullyQualified(requested) &&
                string.Equals(Path.GetFullPath(requested),
                              Path.GetFullPath(nativeKernelExecutable),
                              StringComparison.OrdinalIgnoreCase) &&
                digest is not null &&
                Regex.IsMatch(digest, "^[a-f0-9]{64}\\z"))
            {
                // The bundled spelling is stored, not the caller's requested spelling.
                result["PRIROVIA_SESSION_KERNEL_EXECUTABLE"] =
                    nativeKernelExecutable;
                result["PRIROVIA_SESSION_KERNEL_SHA256"] = digest;
            }
        }
        return result;
    }

    /// <summary>
    /// Validate checks HostApplication's containment in TrustedRoot and separately checks
    /// Executable; Resolve sets both to the same path.
    /// </summary>
    public sealed record Location(
        string Executable,
        string TrustedRoot,
        string HostApplication,
        IReadOnlyList<string> Args);

    public static Location? Resolve(string resourcesPath,
        string? executablePath = null)
    {
        // Trimming the trailing backslash makes GetDirectoryName return the parent rather than the
        // resources folder itself: "C:\\App\\resources\\" gives root "C:\\App".
        var unifiedRoot = Path.GetDirectoryName(
            Path.GetFullPath(resourcesPath).TrimEnd('\\'))!;
        var unified = Path.Combine(unifiedRoot, UnifiedWindowsExecutable);
        // A null executablePath skips the comparison; a supplied one must match the unified
        // executable ignoring case, otherwise null, which Launch reports as bundled-host-invalid.
        return executablePath is not null &&
               !string.Equals(Path.GetFullPath(executablePath), unified,
                              StringComparison.OrdinalIgnoreCase)
            ? null
            : new Location(
                unified,
                unifiedRoot,
                unified,
                new FixedList<string>(new[] {UnifiedHostRoleArgument, "--background-host",
                 EmbeddedControllerHostArgument}));
    }

    /// <summary>
    /// Status is "not-packaged", "missing", "invalid" or "started"; Code names the specific reason.
    /// </summary>
    public sealed record LaunchResult(string Status, string Code);

    public static IReadOnlyList<string> SpawnArguments(Location location)
    {
        // Four fixed flags follow the Location args in this order; with Resolve's three args the
        // result has seven entries.
        var result = new string[location.Args.Count + 4];
        var index = 0;
        foreach (var argument in location.Args) result[index++] = argument;
        result[index++] = AccountChannelArgument;
        result[index++] = HostedControlChannelArgument;
        result[index++] = HostServiceSettingsArgument;
        result[index] = LifecycleArgument;
        return new FixedList<string>(result);
    }

    /// <summary>
    /// Validate treats a null Attributes result as "missing" and a null FinalPath as "invalid".
    /// </summary>
    public interface IFileSystem
    {
        FileAttributes? Attributes(string path);
        string? FinalPath(string path);
    }

    public sealed class RealFileSystem : IFileSystem
    {
        public static readonly RealFileSystem Instance = new();
        public FileAttributes? Attributes(string path)
        {
            try
            {
                var file = new FileInfo(path);
                // FileInfo.Exists is false for directories, so Directory.Exists keeps folders
                // visible; any exception reads as absent.
                return file.Exists || Directory.Exists(path) ? file.Attributes : null;
            }
            catch { return null; }
        }
        public string? FinalPath(string path)
        {
            return DesktopDataLocation.Canonical(path);
        }
    }

    // Pure packaged-prerequisite validation.  It is intentionally independent
    // of process privileges and production-only fallbacks:
    // callers decide when this check is authoritative.
    public static string Validate(Location location, IFileSystem fileSystem)
    {
        try
        {
            // Checks run outward-in: root is a plain directory, the host sits strictly below it,
            // no path component is a reparse point, host and executable are files, then canonical
            // paths must agree.
            var rootAttributes = fileSystem.Attributes(location.TrustedRoot);
            if (rootAttributes is not { } root)
                return "missing";
            if ((root & FileAttributes.Directory) == 0 || (root & FileAttributes.ReparsePoint) != 0)
                return "invalid";

            // Inside accepts equality, so a host path equal to the root is rejected separately.
            if (!Inside(location.HostApplication, location.TrustedRoot) ||
                string.Equals(Path.GetFullPath(location.HostApplication),
                              Path.GetFullPath(location.TrustedRoot),
                              StringComparison.OrdinalIgnoreCase))
                return "invalid";
            // Walks every component from the root. Example: root "C:\\App", host
            // "C:\\App\\bin\\h.exe" checks "C:\\App\\bin" then "C:\\App\\bin\\h.exe".
            var relative = Path.GetRelativePath(location.TrustedRoot, location.HostApplication);
            var current = location.TrustedRoot;
            foreach (var component in relative.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, component);
                if (fileSystem.Attributes(current) is not { } attributes)
                    return "missing";
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    return "invalid";
            }

            if (fileSystem.Attributes(location.HostApplication) is not { } host ||
                (host & FileAttributes.Directory) != 0)
                return "invalid";
            // Executable is checked on its own because Location may carry a different path here
            // than HostApplication.
            if (fileSystem.Attributes(location.Executable) is not { } executableAttributes)
                return "missing";
            if ((executableAttributes & FileAttributes.Directory) != 0 ||
                (executableAttributes & FileAttributes.ReparsePoint) != 0)
                return "invalid";
            // A null canonical path, or any difference between the executable's canonical and
            // plain full path, yields "invalid".
            var finalRoot = fileSystem.FinalPath(location.TrustedRoot);
            var finalExecutable = fileSystem.FinalPath(location.HostApplication);
            var resolved = fileSystem.FinalPath(location.Executable);
            return finalRoot is not null && finalExecutable is not null &&
                   Inside(finalExecutable, finalRoot) &&
                   string.Equals(resolved, Path.GetFullPath(location.Executable),
                                 StringComparison.OrdinalIgnoreCase)
                ? "ready" : "invalid";
        }
        catch { return "invalid"; }
    }

    private static bool Inside(string candidate, string root)
    {
        // Trailing backslashes are trimmed so "C:\\App\\" equals "C:\\App"; the appended separator
        // stops "C:\\AppX" matching root "C:\\App".
        var requested = Path.GetFullPath(candidate).TrimEnd('\\');
        var trusted = Path.GetFullPath(root).TrimEnd('\\');
        return string.Equals(requested, trusted, StringComparison.OrdinalIgnoreCase) ||
               requested.StartsWith(trusted + "\\", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class LaunchOptions
    {
        public required bool Packaged { get; init; }
        public required string ResourcesPath { get; init; }
        public string? ExecutablePath { get; init; }
        public required IReadOnlyDictionary<string, string> Environment { get; init; }
        public IReadOnlyDictionary<string, string>? DevelopmentEnvironment { get; init; }
        public IFileSystem? FileSystem { get; init; }
        /// <summary>
        /// Receives executable, arguments, slots and environment; when null, Launch starts the
        /// process detached.
        /// </summary>
        public Func<string, IReadOnlyList<string>, IReadOnlyList<CrtSlot>,
                    IReadOnlyDictionary<string, string>, CrtStdioProcess>? Spawn
        { get; init; }
        // Invoked with the spawned child before Launch returns.
        public Action<CrtStdioProcess>? OnSpawned { get; init; }
    }

    public static LaunchResult Launch(LaunchOptions options)
    {
        // Unpackaged runs return before any file system access.
        if (!options.Packaged)
            return new("not-packaged", "development-runtime");
        var location = Resolve(options.ResourcesPath, options.ExecutablePath);
        if (location is null)
            return new("invalid", "bundled-host-invalid");
        var filesystem = options.FileSystem ?? RealFileSystem.Instance;
        var validation = Validate(location, filesystem);
        // "missing" maps to bundled-host-missing; every other non-ready result maps to
        // bundled-host-invalid.
        if (validation != "ready")
            return new(validation == "missing" ? "missing" : "invalid",
                       validation == "missing" ? "bundled-host-missing" : "bundled-host-invalid");
        try
        {
            // The kernel path is under the resources folder, not the root of the host executable.
            var nativeKernelExecutable = Path.Combine(
                Path.GetFullPath(options.ResourcesPath),
                "native-session-kernel", "prirovia_session_host.exe");
            var environment = SanitizedEnvironment(
                options.Environment, nativeKernelExecutable);
            // Development entries are applied after sanitising, bypass the filter and overwrite
            // existing keys.
            if (options.DevelopmentEnvironment is not null)
                foreach (var (key, value) in options.DevelopmentEnvironment)
                    environment[key] = value;
            var arguments = SpawnArguments(location);
            var child = options.Spawn is not null
                ? options.Spawn(location.Executable, arguments,
                                WindowsSlots, environment)
                : CrtStdioProcess.Start(location.Executable, arguments, WindowsSlots,
                    new CrtStdioProcess.StartOptions { Detached = true, Environment = environment });
            // This call is inside the try, so an exception here returns bundled-host-spawn-failed
            // although the child was already started.
            options.OnSpawned?.Invoke(child);
            // Returned once the spawn call returns; the child's own startup is not awaited.
            return new("started", "bundled-host-start-requested");
        }
        catch { return new("invalid", "bundled-host-spawn-failed"); }
    }
}

using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Resident;

/// Release and development controller stores do not overlap, the twin of the host's
/// HostDataLocation. Packaged Release never honors an environment variable, while development
/// honors the automated-test root (`PRIROVIA_NATIVE_DATA_ROOT`) and an explicit switch to the live
/// profile.
public sealed record DesktopDataLocation(DesktopDataLocation.BuildFlavor Flavor, string ControllerRoot)
{
    public const string DataRootEnvironmentKey = "PRIROVIA_NATIVE_DATA_ROOT";
    public const string LiveDataEnvironmentKey = "PRIROVIA_NATIVE_DEV_USE_LIVE_DATA";
    public const string DevelopmentDirectory = "com.drarano.remote.native-development";

    public enum BuildFlavor
    {
        Development,
        Release,
    }

    /// <summary>A data root the build must not use; the code says which rule refused it.</summary>
    public sealed class RefusedException(string code, string message) : ContractException(code, message);

    /// <summary>A Release build of the library is the packaged product; any other build is development.</summary>
    public static BuildFlavor CompiledFlavor =>
#if DEBUG
        BuildFlavor.Development;
#else
        BuildFlavor.Release;
#endif

    public bool Release => Flavor == BuildFlavor.Release;

    public static DesktopDataLocation Resolve(
        BuildFlavor? flavor = null,
        IReadOnlyDictionary<string, string>? environment = null,
        string? appData = null)
    {
        string? variable(string key) => environment is null
            ? Environment.GetEnvironmentVariable(key)
            : environment.GetValueOrDefault(key);
        var resolvedFlavor = flavor ?? CompiledFlavor;
        var baseDirectory = Path.GetFullPath(appData ?? Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify));
        var live = Path.Combine(baseDirectory, ProductIdentity.ProductName);
        if (resolvedFlavor == BuildFlavor.Release)
            return new DesktopDataLocation(resolvedFlavor, live);
        // Only the exact value "1" enables the live profile.
        var devUseLive = variable(LiveDataEnvironmentKey) == "1";
        var explicitData = variable(DataRootEnvironmentKey);
        string root;
        if (!string.IsNullOrEmpty(explicitData))
        {
            if (!Path.IsPathFullyQualified(explicitData))
                throw new RefusedException("data-root-relative", $"{DataRootEnvironmentKey} must be an absolute path");
            root = Path.GetFullPath(explicitData);
        }
        else
        {
            root = devUseLive ? live : Path.Combine(baseDirectory, DevelopmentDirectory, ProductIdentity.ProductName);
        }
        if (IsLiveProfilePath(root, baseDirectory) && !devUseLive)
            throw new RefusedException("live-profile-refused",
                $"development controller refused the live profile {root}; set {LiveDataEnvironmentKey}=1 only for an owner-approved check");
        return new DesktopDataLocation(resolvedFlavor, root);
    }

    /// <summary>
    /// True when the path is, or lies inside, the live profile of the controller or of the host
    /// under the given application-data folder; links are followed on both sides.
    /// </summary>
    public static bool IsLiveProfilePath(string path, string appData)
    {
        var candidate = Canonical(path);
        return new[] { ProductIdentity.ProductName, ProductIdentity.HostProductName }
            .Select(name => Canonical(Path.Combine(appData, name)))
            .Any(live => string.Equals(candidate, live, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(live + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The full path with every existing junction or symbolic link along it replaced by its final
    /// target, without a trailing separator; the part that does not exist yet is kept as written.
    /// </summary>
    public static string Canonical(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var current = Path.GetPathRoot(full)!;
        foreach (var part in full[current.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (entry.LinkTarget is not null)
                current = Path.TrimEndingDirectorySeparator(entry.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? current);
        }
        return current;
    }
}

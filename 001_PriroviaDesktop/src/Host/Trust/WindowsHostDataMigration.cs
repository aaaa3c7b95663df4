/*
 * Moves selected legacy host data into a new target directory, or repairs the target's encryption
 * state file when both the target and the legacy data already exist. For a fresh migration,
 * Migrate checks that the target lies under appData and is an absent or empty plain directory. It
 * then checks the required source files, copies the listed items into a randomly named staging
 * directory, writes a marker, and moves the staging directory into place, so a partial copy is
 * discarded instead of being left in the target. A non-empty target is only ever repaired:
 * RepairEncryptionState replaces its Local State with the legacy copy, but only when no marker
 * exists and the required files match byte for byte. Links are rejected throughout through
 * reparse-point checks, and copy and repair failures are reported as result codes.
 */
using System.Security.Cryptography;
using System.Text;

namespace Prirovia.Desktop.Host.Trust;

public static class WindowsHostDataMigration
{
    public const string EncryptionStateFile = "Local State";
    public const string MigrationMarkerFile = "prirovia-legacy-host-migration-v1.json";
    /// <summary>
    /// Each item that exists in the legacy root is copied, whether it is a file or a whole
    /// directory tree; items that are absent are skipped.
    /// </summary>
    public static readonly string[] MigratedItems =
    [
        "account",
        "account-authorization",
        "device-trust",
        EncryptionStateFile,
        "workspace-access-v1.json"
    ];
    /// <summary>
    /// Migration requires both of these to be regular files that are not links. Repair requires
    /// them to be identical in the source and the target.
    /// </summary>
    public static readonly string[] RequiredSourceFiles =
    [
        Path.Combine("device-trust", "device-identity.json"),
        Path.Combine("device-trust", "secrets.json")
    ];
    const string TemporaryCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static WindowsHostDataMigrationResult Migrate(
        string platform,
        bool packaged,
        string appDataPath,
        string targetPath,
        bool disabled = false)
    {
        if (platform != "win32" || !packaged || disabled)
        {
            return new WindowsHostDataMigrationResult("not-required", "migration-not-required");
        }

        var appData = Path.GetFullPath(appDataPath);
        var legacyRoot = Path.Combine(appData, "@drarano", "host-shell");
        var target = Path.GetFullPath(targetPath);
        // A relation that starts with ".." or is rooted means the target lies outside appData; for
        // example, appData C:\A and target C:\B give "..\B".
        var targetRelation = Path.GetRelativePath(appData, target);
        if (targetRelation.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(targetRelation))
        {
            return new WindowsHostDataMigrationResult("failed", "migration-target-invalid");
        }

        // Null means the path is not a directory, is a link, or could not be read. An empty array
        // means the directory is missing or empty.
        var targetEntries = DirectoryEntries(target);
        if (targetEntries is null)
        {
            return new WindowsHostDataMigrationResult("failed", "migration-target-invalid");
        }
        var legacyEntries = DirectoryEntries(legacyRoot);
        // A non-empty target is never overwritten. Only an encryption-state repair is attempted,
        // and a null repair result becomes target-present.
        if (targetEntries.Length > 0)
        {
            return (legacyEntries is not null && legacyEntries.Length > 0
                    ? RepairEncryptionState(legacyRoot, target)
                    : null)
                ?? new WindowsHostDataMigrationResult("target-present", "migration-target-preserved");
        }
        if (legacyEntries is null || legacyEntries.Length == 0)
        {
            return new WindowsHostDataMigrationResult("source-missing", "migration-source-missing");
        }

        try
        {
            foreach (var relative in RequiredSourceFiles)
            {
                // A missing path yields null and a directory yields DirectoryInfo; both fail the
                // FileInfo test.
                var info = Lstat(Path.Combine(legacyRoot, relative));
                if (info is not FileInfo || IsLink(info))
                {
                    return new WindowsHostDataMigrationResult("source-missing", "migration-source-incomplete");
                }
            }

            // The staging directory sits in appData next to the target under a random suffix, and
            // is renamed into place only once it is complete.
            var staging = MakeTemporaryDirectory(Path.Combine(appData, ".prirovia-host-migration-"));
            try
            {
                foreach (var item in MigratedItems)
                {
                    var source = Path.Combine(legacyRoot, item);
                    // A link anywhere in an item's tree makes CopyRegularTree throw, which aborts
                    // the whole migration.
                    if (Exists(source)) CopyRegularTree(legacyRoot, source, Path.Combine(staging, item));
                }
                WriteMigrationMarker(staging);
                // The target may exist as an empty directory, and Directory.Move throws if the
                // destination exists, so that directory is removed first.
                if (targetEntries.Length == 0 && Exists(target)) Directory.Delete(target);
                Directory.Move(staging, target);
            }
            catch
            {
                // Cleanup is best effort. The rethrow reaches the outer catch, which reports
                // migration-copy-failed.
                try { Directory.Delete(staging, recursive: true); } catch { }
                throw;
            }
            return new WindowsHostDataMigrationResult("migrated", "legacy-host-data-migrated");
        }
        catch
        {
            return new WindowsHostDataMigrationResult("failed", "migration-copy-failed");
        }
    }

    /// <summary>
    /// Returns null when a repair does not apply, which leaves the caller to report target-present.
    /// </summary>
    private static WindowsHostDataMigrationResult? RepairEncryptionState(
        string sourceRoot,
        string targetRoot)
    {
        var markerPath = Path.Combine(targetRoot, MigrationMarkerFile);
        // A marker means a migration or an earlier repair already finished, so a successful repair
        // is not repeated.
        if (Exists(markerPath)) return null;
        foreach (var relative in RequiredSourceFiles)
        {
            if (!Exists(Path.Combine(sourceRoot, relative)) || !Exists(Path.Combine(targetRoot, relative)))
            {
                return null;
            }
        }

        var legacyState = Path.Combine(sourceRoot, EncryptionStateFile);
        if (!Exists(legacyState)) return null;
        try
        {
            if (!RequiredSourceFiles.All(relative => SameRegularFile(
                    Path.Combine(sourceRoot, relative),
                    Path.Combine(targetRoot, relative))))
            {
                return null;
            }
            var targetState = Path.Combine(targetRoot, EncryptionStateFile);
            var legacyInfo = Lstat(legacyState);
            if (legacyInfo is not FileInfo || IsLink(legacyInfo)) return null;
            // When the files already match, only the marker is recorded so later runs skip this
            // check.
            if (Exists(targetState) && SameRegularFile(legacyState, targetState))
            {
                WriteMigrationMarker(targetRoot);
                return new WindowsHostDataMigrationResult("repaired", "legacy-encryption-state-confirmed");
            }

            // The candidate name includes the process id. Leftovers from an earlier attempt,
            // either the candidate or the backup, stop the repair rather than being overwritten.
            var candidate = Path.Combine(targetRoot, $".prirovia-local-state-migration-{Environment.ProcessId}");
            var emergency = Path.Combine(targetRoot, "Local State.pre-prirovia-migration");
            if (Exists(candidate) || Exists(emergency)) return null;
            File.Copy(legacyState, candidate);
            var rotated = false;
            try
            {
                if (Exists(targetState))
                {
                    var targetInfo = Lstat(targetState);
                    if (targetInfo is not FileInfo || IsLink(targetInfo)) throw new IOException("target-encryption-state-invalid");
                    // The existing target state is kept as a backup before the legacy copy
                    // replaces it.
                    File.Move(targetState, emergency);
                    rotated = true;
                }
                File.Move(candidate, targetState, overwrite: true);
                WriteMigrationMarker(targetRoot);
                return new WindowsHostDataMigrationResult("repaired", "legacy-encryption-state-repaired");
            }
            catch
            {
                try { File.Delete(candidate); } catch { }
                // The backup is restored only if it was moved and the target state was never
                // replaced.
                if (rotated && !Exists(targetState) && Exists(emergency)) File.Move(emergency, targetState);
                throw;
            }
        }
        catch
        {
            return new WindowsHostDataMigrationResult("failed", "migration-encryption-state-repair-failed");
        }
    }

    /// <summary>
    /// Returns the entry names only, not full paths.
    /// </summary>
    private static string[]? DirectoryEntries(string directory)
    {
        try
        {
            var info = Lstat(directory);
            if (info is null)
            {
                return [];
            }
            if (info is not DirectoryInfo || IsLink(info))
            {
                return null;
            }
            return Directory.EnumerateFileSystemEntries(directory)
                .Select(Path.GetFileName)
                .OfType<string>()
                .ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recursively throws on a missing path or on any link. Only non-directory entries are checked
    /// for lying under root.
    /// </summary>
    private static void AssertRegularTree(string root, string current)
    {
        var info = Lstat(current);
        if (info is null)
        {
            throw new FileNotFoundException("ENOENT", current);
        }
        if (IsLink(info))
        {
            throw new IOException("legacy-host-data-link-rejected");
        }
        if (info is DirectoryInfo)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(current))
            {
                AssertRegularTree(root, entry);
            }
            return;
        }
        var relation = Path.GetRelativePath(root, current);
        if (relation.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relation))
        {
            throw new IOException("legacy-host-data-outside-root");
        }
    }

    /// <summary>
    /// The subtree is validated at each level before anything in it is copied. File.Copy without
    /// overwrite throws if the target file already exists.
    /// </summary>
    private static void CopyRegularTree(string sourceRoot, string source, string target)
    {
        AssertRegularTree(sourceRoot, source);
        if (Lstat(source) is DirectoryInfo)
        {
            Directory.CreateDirectory(target);
            foreach (var entry in Directory.EnumerateFileSystemEntries(source))
            {
                CopyRegularTree(sourceRoot, entry, Path.Combine(target, Path.GetFileName(entry)));
            }
            return;
        }
        // Creates the parent directory for a file copied directly as a top-level item.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target);
    }

    /// <summary>
    /// A missing path throws. A directory or a link on either side yields false, and lengths are
    /// compared before both files are read in full.
    /// </summary>
    private static bool SameRegularFile(string left, string right)
    {
        var leftInfo = Lstat(left) ?? throw new FileNotFoundException("ENOENT", left);
        var rightInfo = Lstat(right) ?? throw new FileNotFoundException("ENOENT", right);
        return leftInfo is FileInfo leftFile
            && !IsLink(leftInfo)
            && rightInfo is FileInfo rightFile
            && !IsLink(rightInfo)
            && leftFile.Length == rightFile.Length
            && File.ReadAllBytes(left).AsSpan().SequenceEqual(File.ReadAllBytes(right).AsSpan());
    }

    /// <summary>
    /// CreateNew throws if a marker already exists, so a second write fails instead of replacing
    /// the marker.
    /// </summary>
    private static void WriteMigrationMarker(string targetRoot)
    {
        using var stream = new FileStream(
            Path.Combine(targetRoot, MigrationMarkerFile),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        stream.Write(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"source\":\"legacy-windows-host\"}\n"));
    }

    /// <summary>
    /// Returns FileInfo or DirectoryInfo for an existing entry. It returns FileInfo for a reparse
    /// point that Exists reports as absent, and null when nothing is found, which attributes of -1
    /// indicate.
    /// </summary>
    private static FileSystemInfo? Lstat(string path)
    {
        var file = new FileInfo(path);
        if (file.Exists)
        {
            return file;
        }
        var directory = new DirectoryInfo(path);
        if (directory.Exists)
        {
            return directory;
        }
        if (file.Attributes == (FileAttributes)(-1) || !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return null;
        }
        return file;
    }

    private static bool IsLink(FileSystemInfo info)
        => info.Attributes.HasFlag(FileAttributes.ReparsePoint);

    private static bool Exists(string path)
        => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Tries up to 100 random six-character suffixes drawn from TemporaryCharacters, giving 62^6
    /// possible names, and throws IOException if every candidate already exists.
    /// </summary>
    private static string MakeTemporaryDirectory(string prefix)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var suffix = string.Create(
                6,
                0,
                (span, _) =>
                {
                    for (var index = 0; index < span.Length; index++)
                    {
                        span[index] = TemporaryCharacters[RandomNumberGenerator.GetInt32(TemporaryCharacters.Length)];
                    }
                });
            var path = prefix + suffix;
            if (!Exists(path))
            {
                Directory.CreateDirectory(path);
                return path;
            }
        }
        throw new IOException("mkdtemp-exhausted");
    }
}

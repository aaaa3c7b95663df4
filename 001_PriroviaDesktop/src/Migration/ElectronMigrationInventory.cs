using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Migration;

/// <summary>
/// Presence and schema inventory of the legacy `userData` root.
///
/// Reads current `prirovia` files through the same readers the app uses; `userDataRoot` is the
/// literal root of one installation (or of a copy) and is never written. This inventory
/// covers what the installation stores ON DISK; in-memory runtime state is unreachable from
/// disk and is not reported here.
///
/// The Chromium `os_crypt` key is unwrapped from `Local State` with DPAPI for the current user
/// and is only held for the duration of the inspection.
/// </summary>
public static class ElectronMigrationInventory
{
    /// <summary>
    /// Each entry gives the report label, a path relative to the root with forward slashes, the
    /// accepted schemaVersion values (null accepts any value or none), and an optional field whose
    /// element count is added to the detail; for example, paired Hosts accepts 1 or 2 and reports
    /// the items count.
    /// </summary>
    private static readonly PlainFile[] ControllerFiles =
    [
        new("paired Hosts", "device-trust/paired-hosts.json", [1, 2], "items"),
        new("network settings", "device-trust/controller-settings.json", [1]),
        new("login-device removal notice", "account/controller-device-removed-v1.json", [1]),
        new("startup preferences", "prirovia-preferences/startup.json", [1, 2]),
        new("robot hat preferences", "prirovia-preferences/robot-hat.json", [1]),
        new("desktop reminder preferences", "prirovia-preferences/desktop-reminders.json", [1]),
        new("remote media profiles", "prirovia-preferences/remote-media.json", [1], "profiles"),
        new("remote-after-restart attempts", "prirovia-preferences/remote-after-restart.json", [1], "attempts"),
        new("Claude Code hook connection", "prirovia-preferences/claude-code-hook-connection.json", [1]),
        new("window state", "controller-window-state.json", [1]),
        new("last trusted update", "release/last-trusted-update.json", null),
    ];

    /// <summary>
    /// Host-role table in the same shape; the legacy v0 entry accepts only schemaVersion 0, so a v0
    /// file without that field is reported Invalid.
    /// </summary>
    private static readonly PlainFile[] HostFiles =
    [
        new("Host settings", "device-trust/settings-v1.json", [1]),
        new("legacy Host settings v0", "device-trust/settings.json", [0]),
        new("paired devices", "device-trust/paired-devices.json", [1, 2], "items"),
        new("session grants", "device-trust/session-grants.json", [1], "items"),
        new("account Host authorizations", "account-authorization/account-host-authorizations-v1.json", [1], "relationships"),
        new("stable Host identifier", "stable-host-identifier/stable-host-identifier-v1.json", null),
        new("workspace access", "workspace-access-v1.json", null),
        new("pending Host session", "pending-host-session.json", null),
        new("legacy Host migration marker", "prirovia-legacy-host-migration-v1.json", null),
        new("last trusted update", "release/last-trusted-update.json", null),
    ];

    /// <summary>
    /// Marker files are checked for existence only; their content is never read.
    /// </summary>
    private static readonly string[] ControllerMarkers =
    [
        "controller-connection-diagnostics.enabled",
        "controller-connection-stats-overlay.enabled",
    ];

    private static readonly string[] HostMarkers = ["host-connection-diagnostics.enabled"];
    /// <summary>
    /// Used as file-name globs under prirovia-preferences; the trailing hyphen is trimmed for the
    /// label, giving "per-account program-notifications".
    /// </summary>
    private static readonly string[] PerAccountPrefixes = ["program-notifications-", "claude-code-notifications-"];

    /// <summary>
    /// Reports are appended in a fixed order: os_crypt key, encrypted items, plain files,
    /// per-account files, markers, then localStorage. Exceptions outside the filtered types
    /// propagate to the caller.
    /// </summary>
    public static IReadOnlyList<MigrationItemReport> Inspect(string userDataRoot, ElectronRole role)
    {
        bool controller = role == ElectronRole.Controller;
        List<MigrationItemReport> reports = new();
        // Backslashes become forward slashes so paths from Path.GetRelativePath match the
        // forward-slash form used in the tables.
        void AddReport(string item, string relative, MigrationItemStatus status, string detail) =>
            reports.Add(new(item, relative.Replace('\\', '/'), status, detail));

        // Stays null when Local State is missing or unwrapping fails; InspectItem relies on that
        // to report encrypted items as Invalid without calling their readers.
        ChromiumSafeStorage? safeStorage = null;

        // The reader returns null for an absent item or a detail string otherwise; absentCode lets
        // one specific MigrationDataException code, such as identity-absent, count as absence
        // instead of a fault.
        void InspectItem(string item, string relative, Func<string?> read, string? absentCode = null)
        {
            try
            {
                if (safeStorage is null)
                {
                    AddReport(item, relative, MigrationItemStatus.Invalid, "os_crypt key unavailable");
                    return;
                }

                string? detail = read();
                AddReport(item, relative, detail is null ? MigrationItemStatus.Absent : MigrationItemStatus.Verified,
                    detail ?? "not present");
            }
            catch (MigrationDataException exception) when (exception.Code == absentCode)
            {
                // This filter is tested before the general catch below, so a matching code yields
                // Absent rather than Invalid.
                AddReport(item, relative, MigrationItemStatus.Absent, "not present");
            }
            catch (Exception exception) when (exception is MigrationDataException or IOException or UnauthorizedAccessException or CryptographicException)
            {
                // CryptographicException is caught here because decrypting with the unwrapped key
                // can fail per item.
                AddReport(item, relative, MigrationItemStatus.Invalid, Code(exception));
            }
        }

        // The finally disposes the key even if a reader throws an exception that none of the
        // filters catch.
        try
        {
            try
            {
                // A missing Local State is reported as Absent, not Invalid; safeStorage stays
                // null, so every encrypted item below then reports "os_crypt key unavailable".
                if (!File.Exists(Path.Combine(userDataRoot, "Local State")))
                {
                    AddReport("os_crypt key", "Local State", MigrationItemStatus.Absent, "no Local State");
                }
                else
                {
                    safeStorage = ChromiumSafeStorage.OpenUserDataRoot(userDataRoot);
                    AddReport("os_crypt key", "Local State", MigrationItemStatus.Verified, "DPAPI (current user) unwrapped a 32-byte key");
                }
            }
            catch (Exception exception) when (exception is MigrationDataException or IOException or UnauthorizedAccessException)
            {
                AddReport("os_crypt key", "Local State", MigrationItemStatus.Invalid, Code(exception));
            }

            string identityPath = controller
                ? "device-trust/controller-identity.json + controller-secrets.json"
                : "device-trust/device-identity.json + secrets.json";
            // The path here is a label naming two files, not a single readable path; the identity
            // is disposed by using once its detail string is built.
            InspectItem("device identity", identityPath, () =>
            {
                using MigratedDeviceIdentity identity = ElectronUserData.ReadDeviceIdentity(userDataRoot, role, safeStorage);
                return $"deviceId={identity.DeviceId} fingerprint={identity.PublicKeyFingerprintSha256} private key matches";
            }, "identity-absent");
            InspectItem("account session", "account/session.encrypted.json", () =>
            {
                byte[]? session = ElectronUserData.ReadAccountSession(userDataRoot, safeStorage);
                if (session is null) return null;
                int length = session.Length;
                // The decrypted session is zeroed after its length is taken, so only the byte
                // count leaves this reader.
                CryptographicOperations.ZeroMemory(session);
                return $"decrypted {length} bytes";
            });
            if (controller)
            {
                // The path is a glob-style label; a null key means no matching file and is
                // reported as Absent.
                InspectItem("reminder X25519 key", "reminders/encryption/reminder-encryption-*.json", () =>
                {
                    using MigratedReminderKey? key = ElectronUserData.ReadReminderKey(userDataRoot, safeStorage);
                    return key is null ? null : $"deviceId={key.DeviceId} private key matches";
                });
            }
        }
        finally
        {
            safeStorage?.Dispose();
        }

        // Plain files run after the key is disposed because none of them needs decryption.
        foreach (PlainFile file in controller ? ControllerFiles : HostFiles)
        {
            InspectPlain(userDataRoot, file, AddReport);
        }

        if (controller)
        {
            // Per-account notification preferences are addressed by the hash of the account the
            // legacy app is signed in to, so every file carrying a known prefix is inspected.
            string root = Path.Combine(userDataRoot, "prirovia-preferences");
            foreach (string prefix in PerAccountPrefixes)
            {
                // Ordinal ordering keeps the report order stable whatever order the file system
                // enumerates in; a missing directory gives an empty array.
                string[] names = Directory.Exists(root)
                    ? Directory.EnumerateFiles(root, prefix + "*.json").Order(StringComparer.Ordinal).ToArray()
                    : [];
                // With no matching file, one Absent report is added under a placeholder path
                // instead of omitting the item.
                if (names.Length == 0)
                {
                    AddReport("per-account " + prefix.TrimEnd('-'), "prirovia-preferences/" + prefix + "<sha256(account)>.json",
                        MigrationItemStatus.Absent, "not present");
                }

                foreach (string file in names)
                {
                    // Each discovered file is checked like a table entry that accepts only
                    // schemaVersion 1 and has no count field.
                    InspectPlain(userDataRoot, new("per-account " + prefix.TrimEnd('-'), Path.GetRelativePath(userDataRoot, file), [1]), AddReport);
                }
            }
        }

        foreach (string marker in controller ? ControllerMarkers : HostMarkers)
        {
            // Markers report Present rather than Verified, since only their existence is checked.
            AddReport("opt-in marker", marker, File.Exists(Path.Combine(userDataRoot, marker))
                ? MigrationItemStatus.Present
                : MigrationItemStatus.Absent, "presence only");
        }

        try
        {
            IReadOnlyDictionary<string, string>? keys = ElectronLocalStorage.ReadUserDataRoot(userDataRoot, "file://");
            if (keys is null)
            {
                AddReport("localStorage", ElectronLocalStorage.RelativeDirectory, MigrationItemStatus.Absent, "no Local Storage/leveldb");
            }
            else
            {
                // Only the names of known keys found are listed, in the known-key list's order;
                // values are never reported.
                string[] prirovia = (controller ? PriroviaLocalStorageKeys.Controller : PriroviaLocalStorageKeys.Host)
                    .Where(keys.ContainsKey).ToArray();
                AddReport("localStorage", ElectronLocalStorage.RelativeDirectory, MigrationItemStatus.Verified,
                    $"{keys.Count} keys for file://; prirovia keys: {(prirovia.Length == 0 ? "none" : string.Join(", ", prirovia))}");
            }
        }
        catch (Exception exception) when (exception is MigrationDataException or IOException or UnauthorizedAccessException)
        {
            AddReport("localStorage", ElectronLocalStorage.RelativeDirectory, MigrationItemStatus.Invalid, Code(exception));
        }

        return reports;
    }

    /// <summary>
    /// Reports through the given callback, so the result joins the caller's list with the same path
    /// normalisation.
    /// </summary>
    private static void InspectPlain(string root, PlainFile file, Action<string, string, MigrationItemStatus, string> add)
    {
        try
        {
            // The table's forward slashes are converted to the platform separator, and the read is
            // capped at 4 × 1024 × 1024 = 4,194,304 bytes.
            JsonObject? json = ElectronUserData.ReadJsonFile(root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar), 4 * 1024 * 1024);
            if (json is null)
            {
                add(file.Item, file.RelativePath, MigrationItemStatus.Absent, "not present");
                return;
            }

            long? schema = Json.Integer(json, "schemaVersion");
            // With an accepted list, a missing field also fails; for example, startup preferences
            // with schemaVersion 3 gives "unexpected schemaVersion 3", and without the field
            // "unexpected schemaVersion missing".
            if (file.SchemaVersions is not null && (schema is null || !file.SchemaVersions.Contains(schema.Value)))
            {
                add(file.Item, file.RelativePath, MigrationItemStatus.Invalid,
                    "unexpected schemaVersion " + (schema?.ToString(CultureInfo.InvariantCulture) ?? "missing"));
                return;
            }

            // A file with schemaVersion 2 and five items ends up with the detail "schemaVersion 2,
            // items=5".
            string detail = schema is null ? "JSON object" : $"schemaVersion {schema}";
            if (file.CountField is not null)
            {
                // The counted field may be an array (elements) or an object (properties); any
                // other type, or a missing field, yields null and an Invalid report.
                int? count = json[file.CountField] switch
                {
                    JsonArray array => array.Count,
                    JsonObject map => map.Count,
                    _ => null,
                };
                if (count is null)
                {
                    add(file.Item, file.RelativePath, MigrationItemStatus.Invalid, file.CountField + " missing");
                    return;
                }

                detail += $", {file.CountField}={count}";
            }

            // Plain files are Present, not Verified, because only their structure is checked.
            add(file.Item, file.RelativePath, MigrationItemStatus.Present, detail);
        }
        catch (Exception exception) when (exception is MigrationDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            add(file.Item, file.RelativePath, MigrationItemStatus.Invalid, Code(exception));
        }
    }

    /// <summary>
    /// A MigrationDataException contributes its own code; any other exception contributes its type
    /// name, such as "IOException".
    /// </summary>
    private static string Code(Exception exception) => exception is MigrationDataException data ? data.Code : exception.GetType().Name;

    private sealed record PlainFile(string Item, string RelativePath, long[]? SchemaVersions, string? CountField = null);
}

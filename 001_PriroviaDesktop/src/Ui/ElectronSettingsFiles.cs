/*
 * Parses and serializes the small JSON preference files that the renderer reads, and builds their
 * paths. Each parser rejects text that is too long, text that cannot be parsed, a wrong
 * schemaVersion, or missing or extra keys, and returns that setting's fallback value instead of
 * throwing. Each serializer writes a schema version its parser accepts and ends with a newline.
 * The Parse, Number, Boolean and ExactKeys helpers at the bottom are shared by all codecs. The
 * diagnostic marker files hold no content, so only their modification time decides whether they
 * are active.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Migration;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui;

/// <summary>Validated codecs for renderer-readable control settings.</summary>
public static partial class ElectronSettingsFiles {
    public const string PreferencesDirectory = "prirovia-preferences";
    public const string WindowStateFile = "controller-window-state.json";
    public const string ConnectionDiagnosticsMarker = "controller-connection-diagnostics.enabled";
    public const string ConnectionStatsOverlayMarker = "controller-connection-stats-overlay.enabled";

    public static readonly string StartupFile =
        Path.Combine(PreferencesDirectory, "startup.json");
    public static readonly string RobotHatFile =
        Path.Combine(PreferencesDirectory, "robot-hat.json");
    public static readonly string DesktopAppearanceFile =
        Path.Combine(PreferencesDirectory, "desktop-appearance.json");
    public static readonly string DesktopRemindersFile =
        Path.Combine(PreferencesDirectory, "desktop-reminders.json");
    public static readonly string NetworkSettingsFile =
        Path.Combine("device-trust", "controller-settings.json");
    public static readonly string RendererStorageFile =
        Path.Combine(PreferencesDirectory, "native-renderer-storage.json");
    public static readonly TimeSpan DiagnosticMaxAge = TimeSpan.FromDays(7);

    private static readonly string[] ReminderBooleans = [
        "enabled", "notifyCompletionFailure", "notifyWaiting", "notifyGeneral",
        "allowMobileReply", "allowMobileApproval", "syncAppleWatch", "contentPreview", "launchAtLogin"
    ];

    public static StartupPreferences ParseStartup(string? text) {
        if (text is null || text.Length > 4096 || Parse(text) is not JsonObject onlyTwo) return StartupPreferences.Default;
        // Schema 1 had only automaticAccountRestore, and it is upgraded by turning launchAtLogin
        // on. For example, {"schemaVersion":1,"automaticAccountRestore":false} becomes (false,
        // true).
        if (Number(onlyTwo, "schemaVersion") == 1 &&
                ExactKeys(onlyTwo, "automaticAccountRestore", "schemaVersion") &&
                Boolean(onlyTwo, "automaticAccountRestore") is { } oldAutomatic)
            return new(oldAutomatic, true);
        // Schema 2 needs exactly these three keys, and both flags must be JSON booleans. Any other
        // shape falls back to StartupPreferences.Default.
        if (!ExactKeys(onlyTwo, "automaticAccountRestore", "launchAtLogin", "schemaVersion") ||
                Number(onlyTwo, "schemaVersion") != 2 ||
                Boolean(onlyTwo, "automaticAccountRestore") is not { } automatic ||
                Boolean(onlyTwo, "launchAtLogin") is not { } launchAtLogin) return StartupPreferences.Default;
        return new(automatic, launchAtLogin);
    }

    public static string SerializeStartup(StartupPreferences value) => Stringify(new JsonObject {
        ["schemaVersion"] = 2,
        ["automaticAccountRestore"] = value.AutomaticAccountRestore,
        ["launchAtLogin"] = value.LaunchAtLogin
    });

    public static bool ParseRobotIdleMotion(string? text) {
        // Idle motion falls back to true for a missing or malformed file. Robot enabled, just
        // below, falls back to false.
        if (text is null || text.Length > 1024 || Parse(text) is not JsonObject source) return true;
        return ExactKeys(source, "idleMotion", "schemaVersion") &&
            Number(source, "schemaVersion") == 1 && Boolean(source, "idleMotion") is { } value
            ? value
            : true;
    }

    public static string SerializeRobotIdleMotion(bool idleMotion) => Stringify(new JsonObject {
        ["schemaVersion"] = 1,
        ["idleMotion"] = idleMotion
    });

    public static bool ParseRobotEnabled(string? text) {
        if (text is null || text.Length > 1024 || Parse(text) is not JsonObject source) return false;
        return ExactKeys(source, "schemaVersion", "robotEnabled") && Number(source, "schemaVersion") == 1
            ? Boolean(source, "robotEnabled") ?? false
            : false;
    }

    public static string SerializeRobotEnabled(bool enabled) => Stringify(new JsonObject {
        ["schemaVersion"] = 1,
        ["robotEnabled"] = enabled
    });

    public static bool ParseDesktopReminders(string? text, bool fileExists) {
        // A missing file means reminders are enabled. A file that exists but is malformed means
        // they are disabled.
        if (!fileExists) return true;
        if (text is null || text.Length > 16384 || Parse(text) is not JsonObject root ||
            Number(root, "schemaVersion") != 1 ||
            !ExactKeys(root, ["schemaVersion", .. ReminderBooleans, "adapters"]) ||
            ReminderBooleans.Any(key => Boolean(root, key) is null) ||
            root["adapters"] is not JsonObject adapters ||
            !ExactKeys(adapters, "smartTask") ||
            Boolean(adapters, "smartTask") is null) return false;
        // The check above has already proven that "enabled" is a boolean, so the null-forgiving
        // operator holds here.
        return Boolean(root, "enabled")!.Value;
    }

    public static string SerializeDesktopReminders(bool enabled) {
        var source = new JsonObject { ["schemaVersion"] = 1 };
        // Every flag except "enabled" is written as false, and smartTask as false.
        // ParseDesktopReminders then reads back exactly the value passed in.
        foreach (var key in ReminderBooleans) source[key] = key == "enabled" && enabled;
        source["adapters"] = new JsonObject { ["smartTask"] = false };
        return Stringify(source);
    }

    /// <summary>
    /// The pattern needs the "account_" prefix followed by 8 to 80 letters, digits, underscores or
    /// hyphens. The \z anchor rejects a trailing newline, which $ would allow.
    /// </summary>
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,80}\\z")]
    private static partial Regex AccountIdPattern();

    /// <summary>Account-bound program notifications file; raw IDs are never filenames.</summary>
    public static string ProgramNotificationsFile(string accountId) {
        if (!AccountIdPattern().IsMatch(accountId))
            throw new ArgumentException("program-notification-account-invalid", nameof(accountId));
        // The file name part is the 64-character lowercase hex SHA-256 of the UTF-8 ID.
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)));
        return Path.Combine(PreferencesDirectory, "program-notifications-" + name + ".json");
    }

    public static bool ParseProgramNotifications(string? text, bool accountKnown, bool fileExists) {
        // An unknown account gives false. A known account with no file gives true. A malformed
        // file gives false.
        if (!accountKnown) return false;
        if (!fileExists) return true;
        if (text is null || text.Length > 2048 || Parse(text) is not JsonObject source) return false;
        return ExactKeys(source, "codex", "schemaVersion") && Number(source, "schemaVersion") == 1 &&
            Boolean(source, "codex") is { } value && value;
    }

    public static string SerializeProgramNotifications(bool codex) => Stringify(new JsonObject {
        ["schemaVersion"] = 1,
        ["codex"] = codex
    });

    /// <summary>A valid marker without the key, or with a malformed value, defaults to bypass.</summary>
    public static bool ParseBypassVpn(string? text) {
        // This parser has no length cap and no exact-key check, so extra fields are allowed as
        // long as schemaVersion is 1.
        if (text is null || Parse(text) is not JsonObject source ||
                Number(source, "schemaVersion") != 1) return true;
        if (!source.ContainsKey("bypassVpnForRemoteTraffic")) return true;
        return Boolean(source, "bypassVpnForRemoteTraffic") ?? true;
    }

    /// <summary>
    /// The text is built by hand as two-space-indented JSON that ParseBypassVpn accepts.
    /// </summary>
    public static string SerializeBypassVpn(bool enabled) => "{\n  \"schemaVersion\": 1,\n  \"bypassVpnForRemoteTraffic\": " +
        (enabled ? "true" : "false") + "\n}\n";

    public static WindowBounds? ParseWindowState(string? text) {
        if (string.IsNullOrEmpty(text) || text.Length > 1024 || Parse(text) is not JsonObject record ||
            !ExactKeys(record, "height", "schemaVersion", "width", "x", "y") ||
            Number(record, "schemaVersion") != 1) return null;
        // Only whole numbers from min to 1,000,000 pass, so the cast fits in an int. For example,
        // x = -20 passes, while width 0 and 12.5 are rejected.
        int? Coordinate(string key, int min) => Number(record, key) is { } value &&
            value == Math.Floor(value) && value >= min && value <= 1_000_000 ? (int?)value : null;
        if (Coordinate("x", -1_000_000) is not { } x) return null;
        if (Coordinate("y", -1_000_000) is not { } y) return null;
        if (Coordinate("width", 1) is not { } width) return null;
        if (Coordinate("height", 1) is not { } height) return null;
        return new WindowBounds(x, y, width, height);
    }

    public static string SerializeWindowState(WindowBounds bounds) => Stringify(new JsonObject {
        ["schemaVersion"] = 1, ["x"] = bounds.X, ["y"] = bounds.Y, ["width"] = bounds.Width, ["height"] = bounds.Height
    });

    public static DiagnosticOptIn MarkerState(DateTimeOffset? modified, DateTimeOffset now) {
        if (modified is not { } created) return DiagnosticOptIn.Disabled;
        var expiry = created + DiagnosticMaxAge;
        // The marker expires 7 days after its modification time. A time more than 7 days in the
        // future is also treated as disabled. For example, a marker modified 2 days ago gives
        // enabled with expiry 5 days from now.
        return now >= expiry || created > now + DiagnosticMaxAge ? DiagnosticOptIn.Disabled : new(true, expiry);
    }

    public static string MarkerFile(DiagnosticSwitch which) =>
        which == DiagnosticSwitch.ConnectionStatsOverlay ? ConnectionStatsOverlayMarker : ConnectionDiagnosticsMarker;

    public static Dictionary<string, string> ParseRendererStorage(string? text) {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // The text is capped at 2 MiB of characters. Any shape failure returns an empty dictionary
        // instead of null.
        if (text is null || text.Length > 2 * 1024 * 1024 || Parse(text) is not JsonObject root ||
            Number(root, "schemaVersion") != 1 || root["values"] is not JsonObject values) return result;
        foreach (var (key, node) in values)
            if (PriroviaLocalStorageKeys.ControllerStore.Contains(key) && node is JsonValue value && value.TryGetValue(out string? stored))
                result[key] = stored;
        return result;
    }

    public static string SerializeRendererStorage(IReadOnlyDictionary<string, string> values) {
        var mapped = new JsonObject();
        // The loop walks the allow list instead of the input, so keys outside ControllerStore are
        // never written.
        foreach (var key in PriroviaLocalStorageKeys.ControllerStore)
            if (values.TryGetValue(key, out var value)) mapped[key] = value;
        return Stringify(new JsonObject { ["schemaVersion"] = 1, ["values"] = mapped });
    }

    private static string Stringify(JsonObject value) => JsJson.Stringify(value) + "\n";
    private static JsonNode? Parse(string text) {
        // Only these three exception types turn into null. Any other exception reaches the caller.
        try { return JsJson.Parse(text); } catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or InvalidOperationException) { return null; }
    }
    private static double? Number(JsonObject record, string key) => record[key] is JsonValue value && value.TryGetValue(out double number) ? number : null;
    private static bool? Boolean(JsonObject record, string key) => record[key] is JsonValue value && value.TryGetValue(out bool flag) ? flag : null;
    /// <summary>
    /// Equal counts plus every key being present means nothing is missing and nothing is extra.
    /// This holds because property names in a JsonObject are unique.
    /// </summary>
    private static bool ExactKeys(JsonObject record, params string[] keys) => record.Count == keys.Length && keys.All(record.ContainsKey);
}

/*
 * Stores a per-account on/off flag for Claude Code notifications in a small JSON file named from a
 * SHA-256 of the account id. Read throws on any file that fails the checks or does not match the
 * expected shape. The two public readers map failures to different defaults: ReadClaudeCode to
 * false, ReadLegacyOptOut to true. PreferenceFiles supplies the size and reparse-point checks and
 * the atomic replace-on-write used here and by ClaudeCodeHookConfig.
 */
#pragma warning disable CA1031
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

public static partial class ClaudeCodeNotificationPreferences
{
    [System.Text.RegularExpressions.GeneratedRegex(@"^account_[A-Za-z0-9_-]{8,80}\z")]
    private static partial System.Text.RegularExpressions.Regex AccountId();
    static string FilePath(string root, string account)
    {
        // The account must be account_ followed by 8–80 letters, digits, _ or -. Otherwise this
        // throws, and the readers' catch blocks turn that into their defaults.
        if (!AccountId().IsMatch(account)) throw new ArgumentException("program-notification-account-invalid");
        byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(account));
        // The result is claude-code-notifications- followed by 64 lowercase hex characters and
        // .json.
        return Path.Combine(root, "prirovia-preferences", "claude-code-notifications-" +
            Convert.ToHexStringLower(hash) + ".json");
    }
    public static bool ReadLegacyOptOut(string root, string account)
    {
        if (account is null) return true;
        try
        {
            string path = FilePath(root, account);
            // A missing path gives false. A directory at the path counts as present, so Read
            // throws (Trusted rejects directories) and the catch returns true.
            return (File.Exists(path) || Directory.Exists(path)) && Read(path) == false;
        }
        catch (Exception) { return true; }
    }
    public static bool ReadClaudeCode(string root, string account)
    {
        if (account is null) return false;
        // Only an explicit true in a valid file gives true.
        try { return Read(FilePath(root, account)) == true; }
        catch (Exception) { return false; }
    }
    static bool? Read(string path)
    {
        if (!PreferenceFiles.Trusted(path, 2048)) throw new IOException("program-notification-preferences-untrusted");
        // Keys must be exactly claudeCode and schemaVersion, schemaVersion must be 1, and
        // claudeCode must be a boolean.
        if (JsJson.TryParse(File.ReadAllBytes(path), out JsonNode? value) && value is JsonObject record &&
            string.Join(",", record.Select(pair => pair.Key).Order(StringComparer.Ordinal)) == "claudeCode,schemaVersion" &&
            JsJson.Num(record["schemaVersion"]) == 1 && JsJson.Bool(record["claudeCode"]) is bool enabled) return enabled;
        throw new InvalidDataException("program-notification-preferences-invalid");
    }
    internal static void Write(string root, string account, bool claudeCode) =>
        PreferenceFiles.WriteAtomic(FilePath(root, account),
            JsJson.Stringify(new JsonObject { ["schemaVersion"] = 1, ["claudeCode"] = claudeCode }) + "\n");
}

internal static class PreferenceFiles
{
    /// <summary>
    /// Returns false for a missing file, a directory, a reparse point, a file larger than maxBytes,
    /// or any existing ancestor directory that is a reparse point, walking up to the root.
    /// </summary>
    public static bool Trusted(string path, long maxBytes)
    {
        FileInfo file = new(path);
        if (!file.Exists || (file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
            file.Length > maxBytes) return false;
        for (DirectoryInfo? directory = file.Directory; directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }
    public static void WriteAtomic(string path, string text)
    {
        string directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // Only the target directory and an existing target file are checked here.
        if ((new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint) != 0 ||
            (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
            throw new IOException("preferences-untrusted");
        // The random temp name sits beside the target, and CreateNew fails if it already exists.
        // Move with overwrite then replaces the target in one step, and UTF8Encoding(false) writes
        // no byte-order mark.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString();
        using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write))
            stream.Write(new UTF8Encoding(false).GetBytes(text));
        File.Move(temp, path, true);
    }
}

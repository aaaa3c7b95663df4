using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Microsoft.Win32;

namespace Prirovia.Desktop.Reminders;

public sealed record AgentHookLocations
{
    public required string ClaudeConfigDirectory { get; init; }
    public required string CodexHome { get; init; }

    /// REQ-CLAUDE-SCOPE-NO-ESCALATION: managed policy is machine configuration
    /// that the user cannot alter.
    public Func<IEnumerable<string>> ClaudeManagedSettings { get; init; } =
        () => [];

    public Func<IEnumerable<string>> CodexRequirements { get; init; } =
        () => [];

    public static AgentHookLocations ForCurrentUser()
    {
        var home = Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile);
        return new AgentHookLocations
        {
            ClaudeConfigDirectory = ReadEnvironmentPath("CLAUDE_CONFIG_DIR")
                ?? Path.Combine(home, ".claude"),
            CodexHome = ReadEnvironmentPath("CODEX_HOME") ?? Path.Combine(home, ".codex"),
            ClaudeManagedSettings = MachineClaudePolicies,
            CodexRequirements = MachineCodexRequirements,
        };
    }

    internal static string? ReadEnvironmentPath(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // Only a non-empty, fully qualified path overrides the default; a relative value would
        // resolve against the current directory, so it is ignored.
        return value is { Length: > 0 } && Path.IsPathFullyQualified(value)
            ? value
            : null;
    }

    private static IEnumerable<string> MachineClaudePolicies()
    {
        var texts = new List<string>();
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "ClaudeCode");
        // An unreadable policy folder yields no policies from disk; the registry is still
        // consulted.
        try
        {
            AddSettings(Path.Combine(folder, "managed-settings.json"), texts);
            var directory = Path.Combine(folder, "managed-settings.d");
            if (Directory.Exists(directory))
                foreach (var file in Directory.GetFiles(directory, "*.json")
                    .Order(StringComparer.Ordinal).Take(64))
                    AddSettings(file, texts);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\Policies\ClaudeCode");
                if (key?.GetValue("Settings") is string text)
                    texts.Add(text);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or
                SecurityException)
            {
            }
        }

        return texts;
    }

    private static IEnumerable<string> MachineCodexRequirements()
    {
        var text = AgentHookFiles.ReadText(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "OpenAI", "Codex", "requirements.toml"),
            1 << 20);
        return text is null ? [] : [text];
    }

    private static void AddSettings(string path, List<string> texts)
    {
        var text = AgentHookFiles.ReadText(path, 4 * 1024 * 1024);
        if (text is not null)
            texts.Add(text);
    }
}

/// Safe file primitives shared by both agent-hook installers.
///
/// Every install/remove writes through
/// <see cref="Replace(string,byte[],byte[])"/>: rename into place with
/// write-through, and the first time Prirovia touches a given file a byte-exact
/// copy is kept. Together they honour REQ-*-RESTORE-SETTINGS-BACKUP.
internal static class AgentHookFiles
{
    /// Byte-exact first copy a file is ever given, written once and then
    /// never overwritten. Shared by both agents so it is identical everywhere.
    public const string BackupSuffix = ".prirovia-backup";

    /// The file decoded as UTF-8, or null when it is absent, oversized, not
    /// readable, or not valid UTF-8. A directory at the settings path counts
    /// as unreadable rather than throwing.
    public static string? ReadText(string path, long maxBytes)
    {
        var bytes = ReadBytes(path, maxBytes);
        return bytes is null ? null : Decode(bytes);
    }

    public static string? Decode(byte[] bytes)
    {
        try
        {
            // Strict decoding turns invalid UTF-8 into null instead of silently substituting
            // replacement characters.
            return new UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    public static byte[]? ReadBytes(string path, long maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            // Links and directories are rejected as unreadable, and the size is checked before the
            // read so an oversized file is never loaded.
            if (!info.Exists
                || (info.Attributes
                    & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0
                || info.Length > maxBytes)
            {
                return null;
            }
            return File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// true when <paramref name="directory"/> exists as a real directory.
    public static bool HomeExists(string directory)
    {
        var info = new DirectoryInfo(directory);
        return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0;
    }

    /// Replace the file with <paramref name="after"/> bytes, keeping the
    /// first copy Prirovia ever found. Creates the byte-exact backup before the
    /// first write; writes through a temporary file and only swaps it in, so
    /// a crash cannot leave a half-written settings file behind.
    public static void Replace(string path, byte[]? before, byte[] after)
    {
        // Refuses to write when the parent folder is missing or is a link, so settings are never
        // written through a redirected folder.
        if (!HomeExists(Path.GetDirectoryName(path)!))
            throw new IOException("agent-hook-directory-untrusted");

        // A file that did not exist has nothing to back up, so only a first write over existing
        // content creates a backup.
        if (before is not null)
        {
            var backup = path + BackupSuffix;
            // CreateNew makes the backup write-once: later installs and removes never replace the
            // first copy, and a backup that appears concurrently makes this throw rather than be
            // overwritten.
            if (!File.Exists(backup))
            {
                using var stream = new FileStream(
                    backup, FileMode.CreateNew, FileAccess.Write);
                stream.Write(before);
            }
        }

        var temp = path + ".prirovia-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(after);
                // Flushed to disk before the swap, so the renamed file cannot be shorter than what
                // was written.
                stream.Flush(flushToDisk: true);
            }
            var observed = File.Exists(path)
                ? ReadBytes(path, long.MaxValue)
                : null;
            // The file must still hold exactly the bytes this change was computed from; a file
            // that appeared, vanished, changed content or became a reparse point since the read
            // means another writer got in first, so the write is refused instead of overwriting
            // it.
            if ((observed is null && before is not null)
                || (observed is not null && before is null)
                || (observed is not null && before is not null
                    && !System.Security.Cryptography.SHA256.HashData(
                        observed).AsSpan().SequenceEqual(
                        System.Security.Cryptography.SHA256.HashData(before)))
                || (File.Exists(path)
                    && (File.GetAttributes(path)
                        & FileAttributes.ReparsePoint) != 0))
            {
                throw new IOException("agent-hook-file-changed");
            }

            // The only step that touches the settings file: a rename over it, so readers see
            // either the old bytes or the whole new file, never a partial one.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Cleanup runs on every path, including the refused write; a failure to delete the
            // leftover temporary file is swallowed so it cannot mask the original exception.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}

/// In-place JSON mutation shared by both agent-hook installers.
///
/// Ownership is exact: removing another tool's hook in the same event, or a
/// user group that merely contains an owned handler beside extra commands, is
/// not permitted.
internal static class AgentHookMerge
{
    /// Add Prirovia's group to each desired event and strip the owned handler
    /// from every other group. The persisted legacy Codex event is removed
    /// too. A nested hooks value that is not an array is legacy/manual
    /// content whose contract Prirovia does not own — refused rather than
    /// erased. Returns whether the document changed.
    public static bool Apply(
        JsonObject root,
        IReadOnlyList<(string Name, JsonObject Group)> desired,
        Func<JsonNode, bool> owned)
    {
        var before = JsJson.Stringify(root);
        // A hooks value of another kind belongs to someone else's format; it is refused rather
        // than replaced.
        if (root.ContainsKey("hooks") && root["hooks"] is not JsonObject)
            throw new AgentHookConflictException("hooks-not-object");
        var hooks = root["hooks"] as JsonObject;
        if (hooks is null)
        {
            // Nothing to add and nothing to remove, so a missing hooks object is not created on
            // remove.
            if (desired.Count == 0)
                return false;
            hooks = [];
            root["hooks"] = hooks;
        }

        foreach (var (name, _) in desired)
        {
            // Checked for every desired event before any mutation, so a conflict leaves the
            // document untouched.
            if (hooks.ContainsKey(name) && hooks[name] is not JsonArray)
                throw new AgentHookConflictException("hooks-event-not-list");
        }

        var added = new HashSet<string>(StringComparer.Ordinal);
        var removed = false;
        foreach (var eventName in hooks.Select(pair => pair.Key).ToList())
        {
            if (hooks[eventName] is not JsonArray groups)
                continue;
            var desiredGroup = desired.FirstOrDefault(item => item.Name == eventName).Group;
            var eventRemoved = false;
            for (var index = 0; index < groups.Count; index++)
            {
                if (groups[index] is not JsonObject group
                    || group["hooks"] is not JsonArray members
                    || !members.Any(owned))
                    continue;

                // Idempotent repair preserves the user's matcher, order, and position.
                if (desiredGroup is not null
                    && !added.Contains(eventName)
                    && JsJson.DeepEquals(group, desiredGroup))
                {
                    added.Add(eventName);
                    continue;
                }

                // Walks backwards so RemoveAt does not shift members still to be visited; only
                // owned handlers go, and other commands in the same group stay.
                for (var member = members.Count - 1; member >= 0; member--)
                {
                    if (owned(members[member]!))
                        members.RemoveAt(member);
                }
                eventRemoved = true;
                // A group emptied by the removal is dropped, and the index steps back so the next
                // group is not skipped.
                if (members.Count == 0)
                {
                    groups.RemoveAt(index);
                    index--;
                }
            }

            // An event list is deleted only when this pass emptied it and Prirovia is not about to
            // add a group there, so lists that were already empty are left alone.
            if (eventRemoved && groups.Count == 0 && desiredGroup is null)
                hooks.Remove(eventName);
            removed |= eventRemoved;
        }

        foreach (var (name, group) in desired)
        {
            if (added.Contains(name))
                continue;
            if (hooks[name] is not JsonArray groups)
            {
                groups = [];
                hooks[name] = groups;
            }
            groups.Add(group.DeepClone());
        }
        // The hooks object itself is dropped only on remove and only when this pass removed
        // something, so an object that was empty beforehand stays.
        if (desired.Count == 0 && removed && hooks.Count == 0)
            root.Remove("hooks");
        // Change is judged by comparing serialised text, so a repair that leaves the document
        // identical reports no change and causes no write.
        return JsJson.Stringify(root) != before;
    }

    /// Prirovia's own responder: the exact marker argument, or a command naming
    /// the marker.
    public static bool HasMarker(JsonNode? handler, string marker)
    {
        if (handler is not JsonObject { } table)
            return false;
        // A handler counts as owned when its command contains the marker anywhere or one argument
        // equals it exactly.
        return (JsJson.Str(table["command"]) is { } command
                && command.Contains(marker, StringComparison.Ordinal))
            || (table["args"] is JsonArray args
                && args.Any(arg => JsJson.Str(arg) == marker));
    }
}

/// Installs Prirovia's responder into Claude Code's command-hook settings.
///
/// The handler carries --prirovia-claude-code-hook as its argument; that marker
/// identifies Prirovia's own entries.
public sealed class ClaudeCodeHookInstaller(
    string configDirectory,
    string executable,
    Func<IEnumerable<string>>? managedSettings = null) : IAgentHookInstaller
{
    public const long MaxBytes = 4 * 1024 * 1024;

    /// Ten seconds covers localhost delivery with a generous margin.
    public const int TimeoutSeconds = 10;
    /// <summary>
    /// Notification groups fire only for these two notification kinds through this matcher.
    /// </summary>
    public const string NotificationMatcher = "permission_prompt|idle_prompt";

    private readonly string configDirectory = configDirectory;
    private readonly string executable = executable;
    private readonly Func<IEnumerable<string>>? managedSettings = managedSettings;

    public string Program => "claude-code";
    public string SettingsPath => Path.Combine(configDirectory, "settings.json");
    public bool Detected() => AgentHookFiles.HomeExists(configDirectory);

    public static JsonObject Handler(string executable)
    {
        AgentHookExecutable.Validate(executable, cmd: false);
        return new JsonObject
        {
            ["type"] = "command",
            ["command"] = executable,
            ["args"] = new JsonArray("--prirovia-claude-code-hook"),
            ["timeout"] = TimeoutSeconds,
        };
    }

    /// REQ-CLAUDE-CODE-HOOK-BLOCK-PRIROVIA: Stop, StopFailure, Notification,
    /// PermissionRequest.
    public static IReadOnlyList<(string Name, JsonObject Group)> DesiredGroups(
        string executable) =>
        Events
            .Select(name =>
            {
                JsonObject group = [];
                if (name == "Notification")
                    group["matcher"] = NotificationMatcher;
                group["hooks"] = new JsonArray(Handler(executable));
                return (name, group);
            })
            .ToList();

    public static bool Owned(JsonNode? handler) =>
        AgentHookMerge.HasMarker(handler, "--prirovia-claude-code-hook");

    /// REQ-CLAUDE-SCOPE-NO-ESCALATION: machine policy that blocks Prirovia's
    /// responder or hooks in general. The user cannot change either, so the
    /// state says why instead of writing a setting that will not take effect.
    public static bool ManagedBlocks(IEnumerable<string> policies) =>
        policies.Any(text =>
        {
            // A leading BOM is stripped before parsing; text that does not parse as a JSON object
            // blocks nothing.
            if (JsJson.TryParse(Encoding.UTF8.GetBytes(
                    text.TrimStart('\uFEFF')), out var root)
                && root is JsonObject managed)
            {
                return JsJson.Bool(managed["allowManagedHooksOnly"]) == true
                    || JsJson.Bool(managed["disableAllHooks"]) == true;
            }
            return false;
        });

    public AgentHookState Install() => Change(install: true);
    public AgentHookState Remove() => Change(install: false);

    private AgentHookState Change(bool install)
    {
        try
        {
            if (!Detected())
                return new AgentHookState(
                    install ? "not-detected" : "not-installed", false);
            // Managed policy is consulted only on install; removing Prirovia's own entries stays
            // possible under any policy.
            if (install && ManagedBlocks(managedSettings?.Invoke() ?? []))
                return new AgentHookState("managed", false);

            var path = SettingsPath;
            // A directory at the settings path counts as existing, so it fails the read and
            // reports invalid settings instead of being replaced by a new file.
            var exists = File.Exists(path) || Directory.Exists(path);
            var before = exists ? AgentHookFiles.ReadBytes(path, MaxBytes) : null;
            if (exists && before is null)
                return new AgentHookState("invalid-settings", false);

            var (root, bom, lf) = AgentJsonDocument.Parse(before);
            if (root is null)
                return new AgentHookState("invalid-settings", false);
            // A user-level switch that turns off all hooks makes installing pointless, so the
            // state explains that instead.
            if (install && JsJson.Bool(root["disableAllHooks"]) == true)
                return new AgentHookState("hooks-disabled", false);

            bool changed;
            try
            {
                changed = AgentHookMerge.Apply(
                    root,
                    install ? DesiredGroups(executable) : [],
                    Owned);
            }
            catch (AgentHookConflictException)
            {
                return new AgentHookState("invalid-settings", false);
            }
            var state = install ? "installed" : "not-installed";
            if (!changed)
                return new AgentHookState(state, false);

            AgentHookFiles.Replace(
                path,
                before,
                AgentJsonDocument.Serialize(root, bom, lf || before is null));
            return new AgentHookState(state, true);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new AgentHookState("failed", false);
        }
    }

    /// The hook events Prirovia registers — REQ-CLAUDE-CODE-HOOK-BLOCK-PRIROVIA.
    public static readonly string[] Events =
    [
        "Stop", "StopFailure", "Notification", "PermissionRequest",
    ];
}

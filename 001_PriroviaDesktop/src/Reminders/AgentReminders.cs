/*
 * Installs and removes agent hooks that feed reminders, and stores the user's consent.
 * CodexHookInstaller.Change reads a hooks JSON file and a TOML config from the agent home and
 * returns a status without writing when settings are unreadable, blocked by requirements or
 * disabled. Otherwise PlanNotify plans a managed notify block, AgentHookMerge.Apply merges the
 * hook groups, and only files whose content changed are rewritten. AgentJsonDocument keeps the
 * byte order mark and trailing newline through a parse and rewrite. AgentReminderSetup reads
 * consent from disk on each access, drives both installers and keeps their last states for status
 * reporting.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.Reminders;

public sealed partial class CodexHookInstaller(string codexHome, string executable, Func<IEnumerable<string>>? requirements = null) : IAgentHookInstaller
{
    public const long MaxBytes = 1048576;
    public const int TimeoutSeconds = 10;
    public const string BlockBegin = "# Prirovia managed Codex completion events v1\n";
    public const string BlockEnd = "# End Prirovia managed completion events\n\n";
    private string Home { get; } = codexHome;
    private string Exec { get; } = executable;
    private Func<IEnumerable<string>>? Requirements { get; } = requirements;
    public string Program => "codex";
    public string HooksPath => Path.Combine(Home, "hooks.json");
    public string ConfigPath => Path.Combine(Home, "config.toml");
    public bool Detected() => AgentHookFiles.HomeExists(Home);

    /// <summary>
    /// The path is placed unquoted at the front of the hook command, so any value that is not a
    /// plain drive-letter path ending in cmd.exe is rejected.
    /// </summary>
    public static string CmdExecutable
    {
        get
        {
            var value = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            if (!SystemCmdPattern().IsMatch(value)) throw new ArgumentException("agent-hook-cmd-invalid");
            return value;
        }
    }
    [GeneratedRegex(@"^[A-Za-z]:\\[A-Za-z0-9_.\\-]+\\cmd\.exe\z", RegexOptions.IgnoreCase)]
    private static partial Regex SystemCmdPattern();

    /// <summary>
    /// The cmd flag also rejects cmd metacharacters in the path. For C:\Apps\p.exe, with a system
    /// directory of C:\Windows\System32, the command is C:\Windows\System32\cmd.exe /d /c
    /// "C:\Apps\p.exe" --prirovia-codex-hook, and that trailing argument is what Owned looks for.
    /// </summary>
    public static JsonObject Handler(string executable)
    {
        AgentHookExecutable.Validate(executable, true);
        return new()
        {
            ["type"] = "command",
            ["command"] = $"{CmdExecutable} /d /c \"{executable}\" {"--prirovia-codex-hook"}",
            ["timeout"] = TimeoutSeconds
        };
    }

    /// <summary>
    /// When the notify block carries the turn end, only PermissionRequest is hooked; otherwise a
    /// Stop hook is added. Each group holds one handler.
    /// </summary>
    public static IReadOnlyList<(string Name, JsonObject Group)> DesiredGroups(string executable, bool turnEndByNotify) =>
        (turnEndByNotify ? ["PermissionRequest"] : new[] { "Stop", "PermissionRequest" })
            .Select(name => (name, new JsonObject { ["hooks"] = new JsonArray(Handler(executable)) })).ToList();

    public static bool Owned(JsonNode handler) => AgentHookMerge.HasMarker(handler, "--prirovia-codex-hook");

    public static string NotifyBlock(string executable)
    {
        AgentHookExecutable.Validate(executable);
        // The text must match OwnedBlock exactly, so a later PlanNotify can recognise and replace
        // it.
        return BlockBegin + "notify = [" + TomlString(executable) + ", " + TomlString("--prirovia-codex-notify") + "]\n" + BlockEnd;
    }
    /// <summary>
    /// Backslashes are escaped before quotes; the reverse order would double the backslash added
    /// for each quote. C:\a becomes "C:\\a".
    /// </summary>
    private static string TomlString(string value) => "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Anchored with \A, so the block counts as owned only at the very start of the file, where
    /// NotifyBlock puts it.
    /// </summary>
    [GeneratedRegex(@"\A# Prirovia managed Codex completion events v1\nnotify = \[""(?:[^""\\\n]|\\.)*"", ""--prirovia-codex-notify""\]\n# End Prirovia managed completion events\n\n")]
    private static partial Regex OwnedBlock();
    /// <summary>
    /// Any whole word notify counts as an unowned notify setting, even one inside a comment or a
    /// longer key.
    /// </summary>
    [GeneratedRegex(@"\bnotify\b")]
    private static partial Regex NotifyWord();

    /// <summary>
    /// Returns the new config text, or null when it must be left alone: a leading BOM, an unowned
    /// notify key, or a stray "Prirovia managed" marker. Install over an existing own block
    /// replaces it, so a changed executable path is rewritten.
    /// </summary>
    public static string? PlanNotify(string text, string executable, bool remove)
    {
        text ??= "";
        if (text.StartsWith('\uFEFF')) return null;
        var block = NotifyBlock(executable);
        var owned = OwnedBlock().Match(text);
        if (owned.Success)
        {
            // rest is the config after the owned block, so removal simply drops the block.
            var rest = text[owned.Length..];
            if (remove) return rest;
            return NotifyWord().IsMatch(rest) || rest.Contains("Prirovia managed", StringComparison.Ordinal) ? null : block + rest;
        }
        // Without an owned block, removal leaves the text unchanged; a null result makes Change
        // leave the config alone.
        if (remove) return text.Contains("Prirovia managed", StringComparison.Ordinal) ? null : text;
        // For example, "model = x\n" gets the block prepended, while a config that already sets
        // notify yields null and Change falls back to the Stop hook.
        return NotifyWord().IsMatch(text) || text.Contains("Prirovia managed", StringComparison.Ordinal) ? null : block + text;
    }

    [GeneratedRegex(@"^(?<key>[A-Za-z_.]+)\s*=\s*false\s*(?:#.*)?\z")]
    private static partial Regex FeatureOff();
    [GeneratedRegex(@"^allow_managed_hooks_only\s*=\s*true\s*(?:#.*)?\z")]
    private static partial Regex ManagedOnly();
    /// <summary>
    /// The scan is line by line and tracks the current table header. "[features]" followed by
    /// "hooks = false" returns true, as does a top-level "features.codex_hooks = false".
    /// </summary>
    public static bool HooksFeatureOff(string? toml)
    {
        if (toml is null) return false;
        var section = "";
        foreach (var raw in toml.Split('\n'))
        {
            var line = raw.Trim();
            // Brackets are trimmed from the header, so "[features]" gives "features" and "[a.b]"
            // gives "a.b".
            if (line.StartsWith('[')) { section = line.Trim('[', ']', ' ').Trim(); continue; }
            var match = FeatureOff().Match(line);
            if (match.Success)
            {
                var key = match.Groups["key"].Value;
                if (section == "features" && (key == "hooks" || key == "codex_hooks") || section.Length == 0 && (key == "features.hooks" || key == "features.codex_hooks")) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Install is blocked when any requirements text turns hooks off or has a line setting
    /// allow_managed_hooks_only = true.
    /// </summary>
    public static bool ManagedBlocks(IEnumerable<string> requirements) => requirements.Any(text =>
        HooksFeatureOff(text) || text.Split('\n').Any(line => ManagedOnly().IsMatch(line.Trim())));

    public AgentHookState Install() => Change(true);
    public AgentHookState Remove() => Change(false);

    /// <summary>
    /// All checks return a status before either file is written, so an early exit leaves both files
    /// untouched. Requirements and the feature switch are consulted only on install, so removal
    /// proceeds despite them.
    /// </summary>
    private AgentHookState Change(bool install)
    {
        try
        {
            if (!Detected()) return new AgentHookState(install ? "not-detected" : "not-installed", false);
            // A directory at the path counts as present, so it goes through ReadBytes instead of
            // being treated as a missing file.
            var hadConfig = File.Exists(ConfigPath) || Directory.Exists(ConfigPath);
            var configBytes = hadConfig ? AgentHookFiles.ReadBytes(ConfigPath, MaxBytes) : null;
            var config = configBytes is null ? null : AgentHookFiles.Decode(configBytes);
            if (hadConfig && config is null) return new AgentHookState("invalid-settings", false);
            if (install && ManagedBlocks(Requirements?.Invoke() ?? [])) return new AgentHookState("managed", false);
            if (install && HooksFeatureOff(config)) return new AgentHookState("hooks-disabled", false);
            var hadHooks = File.Exists(HooksPath) || Directory.Exists(HooksPath);
            var hookBytes = hadHooks ? AgentHookFiles.ReadBytes(HooksPath, MaxBytes) : null;
            if (hadHooks && hookBytes is null) return new AgentHookState("invalid-settings", false);
            var (root, bom, newline) = AgentJsonDocument.Parse(hookBytes);
            if (root is null) return new AgentHookState("invalid-settings", false);
            var notify = PlanNotify(config, Exec, !install);
            // useNotify is true when the notify block will deliver turn ends, which is why
            // DesiredGroups then omits the Stop hook.
            var useNotify = install && notify is not null;
            bool changedHooks;
            try
            {
                // On removal the desired list is empty, and the Owned predicate tells Apply which
                // handlers belong to this installer.
                changedHooks = AgentHookMerge.Apply(root, install ? DesiredGroups(Exec, useNotify) : [], Owned);
            }
            catch (AgentHookConflictException)
            {
                return new AgentHookState("invalid-settings", false);
            }
            var changed = false;
            // The config is skipped when the plan matches what is there. It is also never created
            // just to hold empty text: removal with no config plans "", which equals config ?? "".
            if (notify is not null && notify != (config ?? "") && (hadConfig || notify.Length > 0))
            {
                AgentHookFiles.Replace(ConfigPath, configBytes, Encoding.UTF8.GetBytes(notify));
                changed = true;
            }
            if (changedHooks)
            {
                // A hooks file created from nothing is written with a trailing newline.
                AgentHookFiles.Replace(HooksPath, hookBytes, AgentJsonDocument.Serialize(root, bom, newline || hookBytes is null));
                changed = true;
            }
            return new AgentHookState(install ? "installed" : "not-installed", changed);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new AgentHookState("failed", false);
        }
    }
}

internal static partial class AgentHookExecutable
{
    /// <summary>
    /// The path must be absolute with a drive letter and free of control characters, quotes, %, $,
    /// backtick and !.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:\\[^\u0000-\u001f\u007f""%$`!]+\z")]
    private static partial Regex ExecutablePattern();
    [GeneratedRegex(@"[&|<>^()]")]
    private static partial Regex CmdSpecial();
    /// <summary>
    /// The cmd metacharacter check applies only when the path goes into a cmd command line; paths
    /// over 1024 characters are refused.
    /// </summary>
    public static void Validate(string executable, bool cmd = false)
    {
        if (executable is null || executable.Length > 1024 || !ExecutablePattern().IsMatch(executable) || cmd && CmdSpecial().IsMatch(executable)) throw new ArgumentException("agent-hook-executable-invalid");
    }
}

internal static class AgentJsonDocument
{
    /// <summary>
    /// A null Root means the file is unusable. A missing file gives an empty object with a newline;
    /// whitespace-only content gives an empty object, and a non-object root such as an array is
    /// rejected.
    /// </summary>
    public static (JsonObject? Root, bool Bom, bool Newline) Parse(byte[]? bytes)
    {
        if (bytes is null) return (new JsonObject(), false, true);
        var bom = bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf;
        var payload = bom ? bytes[3..] : bytes;
        var text = AgentHookFiles.Decode(payload);
        if (text is null) return (null, bom, false);
        if (text.Trim().Length == 0) return (new JsonObject(), bom, true);
        if (!JsJson.TryParse(payload, out JsonNode? value) || value is not JsonObject root) return (null, bom, false);
        return (root, bom, text.EndsWith('\n'));
    }
    /// <summary>
    /// The BOM is written back when the source had one, so a rewrite keeps the file's leading
    /// bytes.
    /// </summary>
    public static byte[] Serialize(JsonObject root, bool bom, bool newline)
    {
        var result = Encoding.UTF8.GetBytes(JsJson.StringifyIndented(root) + (newline ? "\n" : ""));
        if (!bom) return result;
        var prefixed = new List<byte> { 0xef, 0xbb, 0xbf };
        prefixed.AddRange(result);
        return prefixed.ToArray();
    }
}

public static class AgentReminderPreferences
{
    public const string FileName = "agent-reminders.json";
    private static string FilePath(string root) => Path.Combine(root, "prirovia-preferences", FileName);

    /// <summary>
    /// Unset is returned only when nothing exists at the path. A file that fails
    /// PreferenceFiles.Trusted, a file with the wrong keys or version, or any exception yields
    /// Declined, so only a well-formed "enabled" turns reminders on.
    /// </summary>
    public static AgentReminderConsent Read(string root)
    {
        try
        {
            var path = FilePath(root);
            if (!File.Exists(path) && !Directory.Exists(path)) return AgentReminderConsent.Unset;
            if (!PreferenceFiles.Trusted(path, 1024) || !JsJson.TryParse(File.ReadAllBytes(path), out JsonNode? value) ||
                value is not JsonObject object_ || !JsJson.HasExactKeys(object_, "schemaVersion", "consent") ||
                JsJson.Num(object_["schemaVersion"]) != 1) return AgentReminderConsent.Declined;
            return JsJson.Str(object_["consent"]) == "enabled" ? AgentReminderConsent.Enabled : AgentReminderConsent.Declined;
        }
        catch (Exception) { return AgentReminderConsent.Declined; }
    }

    /// <summary>
    /// Unset cannot be stored; it is represented by the absence of the file.
    /// </summary>
    public static void Write(string root, AgentReminderConsent consent)
    {
        if (consent == AgentReminderConsent.Unset) throw new ArgumentException("agent-reminder-consent-invalid", nameof(consent));
        PreferenceFiles.WriteAtomic(FilePath(root), JsJson.Stringify(new JsonObject
            { ["schemaVersion"] = 1, ["consent"] = consent == AgentReminderConsent.Enabled ? "enabled" : "declined" }) + "\n");
    }

    public static string Name(AgentReminderConsent consent) => consent switch
    {
        AgentReminderConsent.Enabled => "enabled",
        AgentReminderConsent.Declined => "declined",
        _ => "unset"
    };
}

/// <summary>
/// Consent is re-read from disk on each access, so the Installed flags and Problem reflect the file
/// at the time of the call.
/// </summary>
public sealed class AgentReminderSetup(string userDataRoot, bool supported, IAgentHookInstaller claude, IAgentHookInstaller codex)
{
    /// <summary>
    /// Statuses that Problem reports as needing the user's attention.
    /// </summary>
    private static readonly string[] Blocking = ["invalid-settings", "managed", "hooks-disabled", "failed"];
    private string Root { get; } = userDataRoot;
    private bool Enabled_ { get; } = supported;
    private IAgentHookInstaller Cl { get; } = claude;
    private IAgentHookInstaller Cx { get; } = codex;
    public AgentHookState? Claude { get; private set; }
    public AgentHookState? Codex { get; private set; }
    public bool Supported => Enabled_;
    public AgentReminderConsent Consent => AgentReminderPreferences.Read(Root);
    public bool ClaudeInstalled => Enabled_ && Consent == AgentReminderConsent.Enabled && Claude?.Installed == true;
    public bool CodexInstalled => Enabled_ && Consent == AgentReminderConsent.Enabled && Codex?.Installed == true;
    public bool ClaudeDetected => Enabled_ && Safe(Cl.Detected);
    public bool CodexDetected => Enabled_ && Safe(Cx.Detected);
    private static bool Safe(Func<bool> read) { try { return read(); } catch (Exception) { return false; } }
    /// <summary>
    /// The first installer is checked before the second, and the result has the form
    /// "program:status", for example "codex:managed"; without consent there is never a problem.
    /// </summary>
    public string? Problem => Consent != AgentReminderConsent.Enabled ? null :
        Claude?.Status is { } a && Blocking.Contains(a) ? $"{Cl.Program}:{a}" :
        Codex?.Status is { } b && Blocking.Contains(b) ? $"{Cx.Program}:{b}" : null;

    /// <summary>
    /// Without support or consent, the states are cleared but hooks are not removed; only
    /// Choose(false) or RemoveAll removes them.
    /// </summary>
    public void Reconcile()
    {
        if (!Enabled_ || Consent != AgentReminderConsent.Enabled) { Claude = null; Codex = null; return; }
        Claude = Cl.Install();
        Codex = Cx.Install();
    }

    public void Choose(bool enabled)
    {
        // The choice is saved before the support check, so it persists even where hooks cannot be
        // managed.
        AgentReminderPreferences.Write(Root, enabled ? AgentReminderConsent.Enabled : AgentReminderConsent.Declined);
        if (!Enabled_) { Claude = null; Codex = null; return; }
        if (enabled) { Claude = Cl.Install(); Codex = Cx.Install(); }
        else { Claude = Cl.Remove(); Codex = Cx.Remove(); }
    }

    /// <summary>
    /// The returned states are discarded, and the first installer's result does not stop the second
    /// from running.
    /// </summary>
    public static void RemoveAll(IAgentHookInstaller claude, IAgentHookInstaller codex) { claude.Remove(); codex.Remove(); }
}

/*
 * Builds, checks, saves and reads back a small JSON record for a hook command that runs the
 * executable with --prirovia-claude-code-hook. CommandLine quotes an executable path for the
 * platform: double quotes with forward slashes for win32, or a single-quoted POSIX form for
 * darwin. It then checks the result against the same pattern IsPriroviaCommand uses.
 * WriteConnection refuses any record ValidConnection rejects, then writes it atomically under
 * prirovia-preferences. ReadConnection returns true only when that file validates and its command
 * equals the expected string, and it turns every exception into false.
 */
#pragma warning disable CA1031
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

/// <summary>Claude Code hook registration. A Prirovia-owned connection artifact, not a reminder.</summary>
public static partial class ClaudeCodeHookConfig
{
    public const string ConnectionFileName = "claude-code-hook-connection.json";

    internal static void WriteConnection(string userDataRoot, JsonObject record)
    {
        // The command is discarded here, so only the record's shape is checked; an invalid record
        // throws before anything touches the disk.
        if (!ValidConnection(record, out _)) throw new ArgumentException("claude-hook-connection-invalid");
        PreferenceFiles.WriteAtomic(Path.Combine(userDataRoot, "prirovia-preferences", ConnectionFileName),
            JsJson.Stringify(record) + "\n");
    }

    public static bool ReadConnection(string userDataRoot, string expectedCommand)
    {
        try
        {
            string path = Path.Combine(userDataRoot, "prirovia-preferences", ConnectionFileName);
            // Files over 4096 bytes, and files that fail the PreferenceFiles.Trusted checks, give
            // false without being read.
            if (!PreferenceFiles.Trusted(path, 4096)) return false;
            if (!JsJson.TryParse(File.ReadAllBytes(path), out JsonNode? value)) return false;
            // The comparison is exact and ordinal, so the same path quoted or slashed differently
            // does not count as connected.
            return ValidConnection(value, out string? command) && command == expectedCommand;
        }
        catch (Exception) { return false; }
    }

    static bool ValidConnection(JsonNode? value, out string? command)
    {
        command = null;
        // Joining the ordinally sorted keys and comparing them to one string rejects both extra
        // and missing keys: {schemaVersion, events, command, connectedAt} sorts to exactly the
        // expected text.
        if (value is not JsonObject record || string.Join(",", record.Select(pair => pair.Key).Order(StringComparer.Ordinal)) !=
                "command,connectedAt,events,schemaVersion" || JsJson.Num(record["schemaVersion"]) != 1 ||
            !IsPriroviaCommand(JsJson.Str(record["command"])) || record["events"] is not JsonArray events ||
            events.Count < 2 || events.Count > 3) return false;
        var names = events.Select(JsJson.Str).ToList();
        // Each event must appear in Events, with no repeats, and both Stop and Notification must
        // be present; with the 2–3 count, the list is either those two or those two plus
        // StopFailure, in any order.
        if (names.Any(name => name is null || !Array.Exists(Events, value => value == name)) ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Count || !names.Contains("Stop") ||
            !names.Contains("Notification") || JsDate.FixedTime(JsJson.Str(record["connectedAt"])) is null) return false;
        command = JsJson.Str(record["command"]);
        return true;
    }

    /// <summary>
    /// Invalid input throws ArgumentException rather than returning null; only win32 and darwin are
    /// accepted.
    /// </summary>
    public static string CommandLine(string executable, string platform)
    {
        // Length 3 to 1024 keeps the quoted command under the 1200-character cap that
        // IsPriroviaCommand enforces.
        if (executable is null || executable.Length is < 3 or > 1024 || Controls().IsMatch(executable))
            throw new ArgumentException("claude-hook-executable-invalid");
        string command;
        if (platform == "win32")
        {
            // The executable must start with a drive letter and contain none of " % $ ` !, which
            // is the same set the quoted form in PriroviaCommand excludes.
            if (!DrivePath().IsMatch(executable) || ShellExpanding().IsMatch(executable))
                throw new ArgumentException("claude-hook-executable-invalid");
            // Backslashes become forward slashes so the result matches the drive-path form
            // PriroviaCommand expects.
            command = "\"" + executable.Replace('\\', '/') + "\" --prirovia-claude-code-hook";
        }
        else if (platform == "darwin")
        {
            if (!executable.StartsWith('/')) throw new ArgumentException("claude-hook-executable-invalid");
            // Each ' becomes '\'' inside single quotes, so /a'b yields '/a'\''b'
            // --prirovia-claude-code-hook; the second regex alternative accepts exactly this
            // escaping.
            command = "'" + executable.Replace("'", "'\\''", StringComparison.Ordinal) + "' --prirovia-claude-code-hook";
        }
        else throw new ArgumentException("claude-hook-platform-unsupported");
        // This final check also applies the 1200-character cap to the full quoted command.
        if (!IsPriroviaCommand(command)) throw new ArgumentException("claude-hook-executable-invalid");
        return command;
    }

    public static bool IsPriroviaCommand(string? command) =>
        command is not null && command.Length <= 1200 && PriroviaCommand().IsMatch(command);

    /// <summary>
    /// There are two alternatives, matching the win32 and darwin outputs of CommandLine, and \z
    /// rejects even a trailing newline.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(?:""[A-Za-z]:/[^""%$`!\u0000-\u001f\u007f]*""|'/(?:[^'\u0000-\u001f\u007f]|'\\'')*') --prirovia-claude-code-hook\z")]
    private static partial System.Text.RegularExpressions.Regex PriroviaCommand();
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z]:[\\/]")]
    private static partial System.Text.RegularExpressions.Regex DrivePath();
    [System.Text.RegularExpressions.GeneratedRegex(@"[\u0000-\u001f\u007f]")]
    private static partial System.Text.RegularExpressions.Regex Controls();
    [System.Text.RegularExpressions.GeneratedRegex(@"[""%$`!]")]
    private static partial System.Text.RegularExpressions.Regex ShellExpanding();
    /// <summary>
    /// These are the only event names ValidConnection accepts.
    /// </summary>
    static readonly string[] Events = ["Stop", "StopFailure", "Notification"];
}

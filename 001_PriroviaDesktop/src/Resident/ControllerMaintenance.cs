using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Resident;

/// <summary>
/// Builds the maintenance quit handoff. Any other maintenance command shape is classified as invalid, and a quit is
/// issued at most once.
/// </summary>
public static class ControllerMaintenance
{
    /// <summary>Command-line argument that requests a maintenance quit.</summary>
    public const string QuitArgument = "--prirovia-maintenance-quit";

    /// <summary>Deterministic command classification for callers that must forward only the sanctioned handoff.</summary>
    public static Command Read(IReadOnlyList<string> args)
    {
        // Any argument with the maintenance prefix counts, so the quit argument repeated twice, or
        // alongside another maintenance flag, is Invalid rather than Quit.
        var command = args.Where(static argument => argument.StartsWith("--prirovia-maintenance", StringComparison.Ordinal)).ToArray();
        return command.Length == 0 ? Command.None : command.Length == 1 && command[0] == QuitArgument ? Command.Quit : Command.Invalid;
    }

    public static JsonObject Handoff() => new() { ["version"] = 1, ["operation"] = "maintenance-quit" };

    /// <summary>Exactly two members: a one-valued integer and the only defined operation.</summary>
    public static bool IsHandoff(JsonNode? value) =>
        value is JsonObject payload && payload.Count == 2
        && JsJson.Num(payload["version"]) == 1
        && JsJson.Str(payload["operation"]) == "maintenance-quit";

    /// <summary>
    /// Built by hand with a trailing newline, so each status is exactly one line.
    /// </summary>
    public static string StatusLine(bool notRunning) =>
        $"{{\"type\":\"prirovia.maintenance-quit\",\"status\":\"{(notRunning ? "not-running" : "submitted")}\"}}\n";

    public sealed record Status(int ControllerSessions, int PendingConnections, int PendingCleanup, bool HostedChannelReady, bool HostedSessionActive, bool ShuttingDown);

    /// <summary>Idempotent quit gate: rejects unknown/impossible work counts and any owner while busy before issuing one quit.</summary>
    public sealed class QuitGate
    {
        private bool requested;

        public string Request(Status status, Action quit)
        {
            // Already-requested and shutting-down are checked before readiness and counts, so a
            // repeat request reports "already-requested" even if the agent later looks busy or
            // unavailable.
            if (requested || status.ShuttingDown) return "already-requested";
            var counts = new[] { status.ControllerSessions, status.PendingConnections, status.PendingCleanup };
            // Negative counts are treated like an unready channel; any count below zero yields
            // "unavailable" rather than "busy".
            if (!status.HostedChannelReady || counts.Any(count => count < 0)) return "unavailable";
            if (status.HostedSessionActive || counts.Any(count => count > 0)) return "busy";
            // The flag is set before quit runs, so a throwing quit still leaves the gate closed
            // and later calls return "already-requested".
            requested = true;
            quit();
            return "requested";
        }
    }

    public enum Command { None, Quit, Invalid }
}

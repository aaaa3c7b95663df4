using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Reminders;
using Prirovia.Desktop.Resident;
using Xunit;

namespace Prirovia.Desktop.Tests.Resident;

/// <summary>The Claude Code and Codex hook commands and the Claude Code hook installer.</summary>
public sealed class AgentHookTests
{
    /// <summary>
    /// Scans the raw bytes first, then classifies, as the hook command does.
    /// </summary>
    private static ClaudeCodeHook.Signal? Claude(string json) =>
        ClaudeCodeHook.Classify(ClaudeCodeHook.Scan(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void ClaudeCodePayloadsAreAcceptedOnlyForTheReportedEvents()
    {
        var stop = Claude("{\"hook_event_name\":\"Stop\",\"session_id\":\"s-1\",\"stop_hook_active\":true,\"transcript_path\":\"x\"}");
        // stop_hook_active carries through as the third field.
        Assert.Equal(new ClaudeCodeHook.Signal("turn-complete", "s-1", true), stop);
        Assert.True(ClaudeCodeHook.IsHandoff(ClaudeCodeHook.Handoff(stop!, 1_700_000_000_000)));
        Assert.Equal("awaiting-input", Claude("{\"hook_event_name\":\"Notification\",\"notification_type\":\"idle_prompt\",\"session_id\":\"s\"}")!.Kind);
        Assert.Null(Claude("{\"hook_event_name\":\"PreToolUse\",\"session_id\":\"s\"}"));
        Assert.Null(Claude("{\"hook_event_name\":\"Notification\",\"notification_type\":\"other\",\"session_id\":\"s\"}"));
        // A session id containing a space is refused.
        Assert.Null(Claude("{\"hook_event_name\":\"Stop\",\"session_id\":\"has space\"}"));
        // Input that is not a JSON object yields no signal.
        Assert.Null(Claude("[1]"));
    }

    [Fact]
    public void CodexPayloadsAreAcceptedOnlyForTheReportedEvents()
    {
        var stop = CodexHook.ClassifyHook(Encoding.UTF8.GetBytes("{\"hook_event_name\":\"Stop\",\"turn_id\":\"t-1\",\"session_id\":\"s\"}"));
        // This hook reports turn_id as the id, not session_id.
        Assert.Equal(new CodexHook.Signal("turn-complete", "t-1", false), stop);
        Assert.True(CodexHook.IsHandoff(CodexHook.Handoff(stop!, 1_700_000_000_000)));
        Assert.Null(CodexHook.ClassifyHook(Encoding.UTF8.GetBytes("{\"hook_event_name\":\"SessionStart\",\"session_id\":\"s\"}")));
        Assert.Equal("turn-complete", CodexHook.ClassifyNotify("{\"type\":\"agent-turn-complete\",\"thread-id\":\"th\"}")!.Kind);
        Assert.Null(CodexHook.ClassifyNotify("{\"type\":\"other\",\"thread-id\":\"th\"}"));
    }

    [Fact]
    public void OversizedHookInputIsRefused()
    {
        // One byte over the limit yields null. Input within the limit comes back whole.
        Assert.Null(ClaudeCodeHook.ReadBounded(new MemoryStream(new byte[ClaudeCodeHook.InputMaxBytes + 1])));
        Assert.Equal(16, ClaudeCodeHook.ReadBounded(new MemoryStream(new byte[16]))!.Length);
    }

    [Fact]
    public void TheClaudeCodeInstallerMergesIntoAnExistingSettingsFileAndRemovesOnlyItsOwnEntries()
    {
        var home = Directory.CreateTempSubdirectory("prirovia-claude-").FullName;
        try
        {
            var settings = Path.Combine(home, "settings.json");
            File.WriteAllText(settings, "{\"model\":\"x\",\"hooks\":{\"Stop\":[{\"hooks\":[{\"type\":\"command\",\"command\":\"mine\"}]}]}}");
            var installer = new ClaudeCodeHookInstaller(home, @"C:\Prirovia\Prirovia Remote.exe");
            Assert.Equal(new AgentHookState("installed", true), installer.Install());
            // A repeat install still reports installed, with false in the second field.
            Assert.Equal(new AgentHookState("installed", false), installer.Install());
            var merged = JsonNode.Parse(File.ReadAllText(settings))!;
            Assert.Equal("x", (string?)merged["model"]);
            // The user's existing Stop entry stays beside the added one, giving 2.
            Assert.Equal(2, merged["hooks"]!["Stop"]!.AsArray().Count);
            // Exactly one key per event in Events, so no other hook keys appear.
            Assert.Equal(ClaudeCodeHookInstaller.Events.Length, merged["hooks"]!.AsObject().Count);
            Assert.Equal(new AgentHookState("not-installed", true), installer.Remove());
            var removed = JsonNode.Parse(File.ReadAllText(settings))!;
            // Remove takes out only the installer's own entries; the user's command stays.
            Assert.Equal("mine", (string?)removed["hooks"]!["Stop"]![0]!["hooks"]![0]!["command"]);
            File.WriteAllText(settings, "{broken");
            // An unparsable settings file is reported as invalid-settings.
            Assert.Equal("invalid-settings", installer.Install().Status);
        }
        finally { Directory.Delete(home, true); }
    }
}

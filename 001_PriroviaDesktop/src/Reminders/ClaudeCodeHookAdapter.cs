/*
 * Binds the shared hook adapter to the claude-code source identity and the ClaudeCodeHook handoff
 * check.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.Reminders;

public sealed class ClaudeCodeHookAdapter(Func<bool> installed, Func<double> now)
    : AgentHookAdapter("prirovia.claude-code-hook", ClaudeCodeHook.IsHandoff, installed, now)
{
    public const string SourceIdentity = "prirovia.claude-code-hook";
}

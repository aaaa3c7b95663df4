/*
 * Binds the shared hook adapter to the codex source identity and the CodexHook handoff check.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.Reminders;

public sealed class CodexHookAdapter(Func<bool> installed, Func<double> now)
    : AgentHookAdapter("prirovia.codex-hook", CodexHook.IsHandoff, installed, now)
{
    public const string SourceIdentity = "prirovia.codex-hook";
}

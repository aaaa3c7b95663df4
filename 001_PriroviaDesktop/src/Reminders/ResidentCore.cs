/*
 * Defines a conflict exception whose message is just a code, and a hook state that is installed
 * only when Status is "installed".
 */
namespace Prirovia.Desktop.Reminders;

internal sealed class AgentHookConflictException : Exception
{
    public AgentHookConflictException(string code) : base(code) { }
}

public sealed record AgentHookState(string Status, bool Changed = false)
{
    public bool Installed => Status == "installed";
}

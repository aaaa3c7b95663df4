/*
 * Reminder state record; Unavailable gives consent "unset", not detected, no problem.
 */
namespace Prirovia.Desktop.Ui.Contracts;

public sealed record AgentRemindersView(string Consent, bool Detected, string? Problem)
{
    public static readonly AgentRemindersView Unavailable = new("unset", false, null);
}

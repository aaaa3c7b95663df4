/*
 * Init-only settings for the Claude Code notification feature: the storage root, the executable,
 * account and device identity, the signal endpoint, the HTTP client and optional collaborators.
 * Delegates such as CurrentAccount and DesktopRemindersEnabled are called each time a value is
 * needed, so they reflect changes made after construction.
 */
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Reminders;

public sealed record ClaudeCodeNotificationOptions
{
    public required string UserDataRoot { get; init; }
    public required string ExecutablePath { get; init; }
    public required bool HookSupported { get; init; }
    public required Func<string?> CurrentAccount { get; init; }
    public required string SourceDeviceId { get; init; }
    public required string SignalBaseUrl { get; init; }
    public Func<Task<PublicDeviceAccessGrant?>>? Grant { get; init; }
    public Action? ClearGrant { get; init; }
    public required HttpClient Http { get; init; }
    public required Func<bool> DesktopRemindersEnabled { get; init; }
    public ISecretProtector? Protector { get; init; }
    /// <summary>
    /// Defaults to the current Unix time in whole milliseconds, as a double.
    /// </summary>
    public Func<double> Now { get; init; } = () => Math.Floor((double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    public IReminderTimers? Timers { get; init; }
    public AgentReminderSetup? AgentSetup { get; init; }
    public Func<string, bool>? CodexAllowed { get; init; }
    public Action<string>? OnDiagnostic { get; init; }
}

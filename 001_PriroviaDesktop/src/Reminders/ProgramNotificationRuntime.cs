/*
 * Declares the contracts and settings for a runtime that relays program notifications. An adapter
 * starts a notification source with an event callback and a stop callback, and it reports the
 * source's install and access state. The options record supplies the client factory, the
 * current-account lookup, the device id, the adapter factory, a clock, timers and an optional
 * delivery callback.
 */
using System;
using System.Threading.Tasks;

namespace Prirovia.Desktop.Reminders;

public interface IProgramNotificationAdapter
{
    Task<ProgramNotificationSourceStatus> Start(
        Action<ProgramNotificationHeader, ProgramNotificationContent> onEvent,
        Action<ProgramNotificationSourceStatus> onStopped);
    void Enable(double since);
    void Stop();

    /// <summary>
    /// By default cleanup is never blocked, so an adapter overrides this only when it can block
    /// configuration cleanup.
    /// </summary>
    bool ConfigurationCleanupBlocked() => false;
}

public sealed record ProgramNotificationSourceStatus(
    bool Installed,
    string Access);

public sealed class ProgramNotificationSourceException(string code)
    : Exception(code);

public sealed record ProgramNotificationRuntimeStatus(
    string State,
    ProgramNotificationSourceStatus? Source = null);

public sealed record ProgramNotificationRuntimeOptions
{
    public required Func<string, Task<IProgramNotificationClient>> Client { get; init; }
    public required Func<string?> CurrentAccount { get; init; }
    public required string SourceDeviceId { get; init; }
    public required Func<IProgramNotificationAdapter> CreateAdapter { get; init; }
    public string? SourceIdentity { get; init; }
    public string? ProgramId { get; init; } = "codex";
    /// <summary>
    /// Default clock returns Unix epoch milliseconds as a double, and Floor keeps the value a whole
    /// number.
    /// </summary>
    public Func<double> Now { get; init; } = () => Math.Floor(
        (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    public IReminderTimers Timers { get; init; } = new ReminderTimers();
    public Action<string>? OnDeliveryOutcome { get; init; }
}

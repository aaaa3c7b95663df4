/*
 * A hook installer detects, installs and removes hooks for one program and returns its state.
 * Status strings name hook outcomes, and consent is unset, enabled or declined. Relay and
 * notification clients register keys, heartbeat, disconnect, read and update policies, fetch the
 * encryption directory and publish envelopes. A runtime starts and stops, and timers run an action
 * after a delay.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Reminders;

public static class AgentHookStatus
{
    public const string Installed = "installed";
    public const string NotInstalled = "not-installed";
    public const string NotDetected = "not-detected";
    public const string InvalidSettings = "invalid-settings";
    public const string Managed = "managed";
    public const string HooksDisabled = "hooks-disabled";
    public const string Failed = "failed";
}

public enum AgentReminderConsent
{
    Unset,
    Enabled,
    Declined
}

/// <summary>
/// Install and Remove both return the resulting hook state rather than a plain success flag.
/// </summary>
public interface IAgentHookInstaller
{
    string Program { get; }
    bool Detected();
    AgentHookState Install();
    AgentHookState Remove();
}

public interface IDesktopReminderRelayClient
{
    Task<JsonObject> RegisterReminderEncryptionKey(JsonObject registration);
    Task<string> HeartbeatDesktopReminder();
    Task DisconnectDesktopReminder();
}

public interface IProgramNotificationClient
{
    Task<IReadOnlyList<JsonObject>> ProgramNotificationPolicies();
    Task<JsonObject> UpdateProgramNotificationPolicy(JsonObject update);
    Task<JsonObject> ReminderEncryptionDirectory();
    Task<string> PublishReminder(JsonObject envelope);
}

public interface IReminderRelayRuntime
{
    Task StartAsync();
    Task StopAsync();
}

public interface IReminderTimers
{
    /// <summary>
    /// The returned IDisposable is the handle the caller keeps for the scheduled action.
    /// </summary>
    IDisposable After(double milliseconds, Action action);
}

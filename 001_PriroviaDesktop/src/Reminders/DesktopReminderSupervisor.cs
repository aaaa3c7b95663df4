/*
 * Holds the desired reminder state, which is the master switch and the signed-in account, and
 * drives a relay runtime toward it one reconcile at a time. Each public setter writes its field at
 * once and then queues a reconcile behind all earlier ones. Reconciles therefore finish in call
 * order, and each one reads the fields as they are when it runs, not as its own call left them. A
 * reconcile stops and starts the relay as needed and publishes a status snapshot, which its caller
 * receives and Status returns.
 */
using System;
using System.Threading.Tasks;

namespace Prirovia.Desktop.Reminders;

/// <summary>
/// Published after each reconcile; Relay ends as stopped, running or failed, and the shown code
/// always sets SmartTaskAdapter to stopped.
/// </summary>
public sealed record DesktopReminderRuntimeStatus(
    bool MasterEnabled,
    bool AccountAvailable,
    string Relay,
    string SmartTaskAdapter,
    string? ErrorCode);

// One owner serializes identity, preference, relay, and stop transitions
// so a late account result or stop cannot race start.
public sealed class DesktopReminderSupervisor(
    bool initialMasterEnabled,
    IReminderRelayRuntime relay)
{
    private readonly IReminderRelayRuntime relay = relay;
    private bool masterEnabled = initialMasterEnabled;
    private string? accountId;
    private string? runtimeAccountId;
    private bool relayRunning;
    private DesktopReminderRuntimeStatus status = new(
        initialMasterEnabled, false, "stopped", "stopped", null);
    /// <summary>
    /// Seed for the chain; its values are never published, because each queued run awaits the
    /// previous task only for ordering and ignores its result.
    /// </summary>
    private Task<DesktopReminderRuntimeStatus> reconcileTail =
        Task.FromResult(new DesktopReminderRuntimeStatus(
            false, false, "stopped", "stopped", null));

    public DesktopReminderRuntimeStatus Status() => status;

    public Task<DesktopReminderRuntimeStatus> SetAccountIdentity(string? account)
    {
        accountId = account;
        return Enqueue();
    }

    public Task<DesktopReminderRuntimeStatus> ApplyPreferences(bool enabled)
    {
        masterEnabled = enabled;
        return Enqueue();
    }

    public Task<DesktopReminderRuntimeStatus> Configure(bool enabled, string? account)
    {
        masterEnabled = enabled;
        accountId = account;
        return Enqueue();
    }

    public Task<DesktopReminderRuntimeStatus> StopAsync()
    {
        // Only the account is cleared; the master switch is kept, so a later SetAccountIdentity
        // starts the relay again if it is still enabled.
        accountId = null;
        return Enqueue();
    }

    private Task<DesktopReminderRuntimeStatus> Enqueue()
    {
        var previous = reconcileTail;
        reconcileTail = Run();
        return reconcileTail;

        async Task<DesktopReminderRuntimeStatus> Run()
        {
            // A fault in an earlier run is swallowed here so it does not keep later queued
            // reconciles from running.
            try { await previous; } catch (Exception) { }
            return await Reconcile();
        }
    }

    private async Task<DesktopReminderRuntimeStatus> Reconcile()
    {
        var accountAvailable = accountId is not null;
        var shouldRun = masterEnabled && accountAvailable;
        var relayState = relayRunning ? "running" : "stopped";
        string? errorCode = null;
        try
        {
            // A different account must stop before a replacement starts; both
            // can never share one global reminder destination at the same time.
            if ((!shouldRun || (runtimeAccountId is not null && runtimeAccountId != accountId))
                && relayRunning)
            {
                await relay.StopAsync();
                relayRunning = false;
                runtimeAccountId = null;
                relayState = "stopped";
            }
            if (shouldRun && !relayRunning)
            {
                relayState = "starting";
                await relay.StartAsync();
                relayRunning = true;
                runtimeAccountId = accountId;
                relayState = "running";
            }
        }
        catch (Exception)
        {
            errorCode = "desktop-reminder-runtime-unavailable";
            if (relayState == "starting") relayState = "failed";
            // When the relay should be off it is marked stopped even if StopAsync threw; when it
            // should run, a failed stop leaves it marked running for the old account, so the next
            // reconcile tries the stop again.
            if (!shouldRun)
            {
                relayRunning = false;
                runtimeAccountId = null;
            }
        }
        status = new DesktopReminderRuntimeStatus(
            masterEnabled, accountAvailable, relayState, "stopped", errorCode);
        return status;
    }
}

/*
 * Runs one remote restart or shutdown of a host device and turns the result into a status and a
 * localized message. RunAsync checks the platform, then probes availability over a short data
 * session that is closed straight away, then opens a second session bound to the action and drives
 * RemoteSessionPower through Prepare and then Commit. The session and target fields are shared
 * with the delegates built in the constructor, so requests always travel over whichever session is
 * open at that moment. Cancel closes that session, and StatusAsync later re-queries a result that
 * was left "unknown".
 */
namespace Prirovia.Desktop.Session;

using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;

public sealed class DevicePowerRun
{
    public const string SourceId = "screen:primary";
    public const long SourceEpoch = 1;
    private readonly IKernelDataSessions sessions;
    private readonly DevicePowerHost host;
    private readonly string action;
    private readonly Action<string> onProgress;
    /// <summary>
    /// The session currently open, or null; Start sets it before the session finishes starting, so
    /// Cancel can close a session that is still connecting.
    /// </summary>
    private IKernelDataSession? session;
    /// <summary>
    /// Set by Open; its Binding is what the accept predicate compares replies against.
    /// </summary>
    private PowerTarget? target;
    private readonly RemoteSessionPower power;

    public static string Busy => UiL10n.Text("power.result.busy");

    public static string Unsupported => UiL10n.Text("power.result.unsupported_device");

    /// <summary>
    /// Maps the two reason codes the host may report to messages; a different code makes the lookup
    /// throw, and the catch in Availability then reports not-connected.
    /// </summary>
    public static IReadOnlyDictionary<string, string> UnavailableCopy =>
        new Dictionary<string, string>
        {
            ["permission-required"] = UiL10n.Text("power.result.permission_required"),
            ["permission-denied"] = UiL10n.Text("power.result.permission_denied")
        };

    public static bool Platform(string platform) => platform is "windows" or "macos";

    /// <summary>
    /// Any action other than "restart" gets the shutdown wording; Open and RunAsync split on
    /// "restart" in the same way.
    /// </summary>
    public static (string dialog, string confirm, string success) Copy(string action, string name) =>
        action == "restart"
            ? (UiL10n.Format("power.result.restart_title", name), UiL10n.Text("power.result.restart_confirm"), UiL10n.Text("power.result.restart_done"))
            : (UiL10n.Format("power.result.shutdown_title", name), UiL10n.Text("power.result.shutdown_confirm"), UiL10n.Text("power.result.shutdown_done"));

    public DevicePowerRun(IKernelDataSessions sessions, DevicePowerHost host, string action, Action<string> onProgress)
    {
        this.sessions = sessions;
        this.host = host;
        this.action = action;
        this.onProgress = onProgress;
        this.power = new RemoteSessionPower(
            (payload, _) => this.session is { } current
                ? current.RequestAsync("power", payload, 1L, 15000)
                : Task.FromException<JsonObject>(new InvalidOperationException("kernel-data-unavailable")),
            (value, _) => this.session is { Open: true } && value.Binding == this.target?.Binding);
    }

    public string Phase => power.State.Phase;

    private async Task<IKernelDataSession> Start(string purpose)
    {
        IKernelDataSession opened = sessions.Create(new DataSessionOptions(host.DeviceId, purpose, false, (_, __) => { }));
        session = opened;
        try
        {
            // If starting fails, the half-open session is closed and the field cleared before the
            // error goes back to the caller.
            await opened.StartAsync(25000);
        }
        catch
        {
            CloseSession(opened);
            throw;
        }
        return opened;
    }

    private async Task<IKernelDataSession> Open()
    {
        IKernelDataSession opened = await Start(action == "restart" ? "power-restart" : "power-shutdown");
        SessionKernelBinding binding = opened.Binding;
        // The binding string combines session id and generation, e.g. "abc:3", which ties the
        // target to this exact session.
        target = new PowerTarget(host.DeviceId, host.DisplayName, host.DeviceId, $"{binding.SessionId}:{binding.Generation}", SourceId, SourceEpoch);
        return opened;
    }

    private void CloseSession(IKernelDataSession value)
    {
        value.Close(DataSessionCloseReason.Closed);
        // An older session is closed without clearing the field when a newer session has already
        // replaced it.
        if (ReferenceEquals(session, value))
        {
            session = null;
        }
    }

    private static DevicePowerOutcome NotConnected(Exception error)
    {
        KernelRefusal? refusal = KernelRefusal.From(error);
        if (refusal?.Kind == "host-busy")
        {
            return new DevicePowerOutcome("not-executed", AccountPlans.HostBusyMessage(refusal.Occupants));
        }
        // Without a structured host-busy refusal, any error text containing "busy" still gets the
        // busy message.
        return new DevicePowerOutcome("not-executed", error.Message.Contains("busy", StringComparison.Ordinal) ? Busy : UiL10n.Text("power.result.not_connected"));
    }

    private async Task<DevicePowerOutcome?> Availability()
    {
        IKernelDataSession current;
        try
        {
            current = await Start("power-availability");
        }
        catch (Exception exception)
        {
            return NotConnected(exception);
        }

        try
        {
            JsonObject? result = RemotePowerContract.ParseAvailabilityResult(await current.RequestAsync("power", new JsonObject
            {
                ["version"] = 1,
                ["type"] = "power.availability",
                ["sourceId"] = SourceId
            }, 1L, 15000));
            if (result is null)
            {
                return new DevicePowerOutcome("not-executed", UiL10n.Text("power.result.not_run"));
            }
            // A null return means the host lists this action, so RunAsync continues.
            if (result["actions"]!.AsArray().Any(item => JsJson.Str(item) == action))
            {
                return null;
            }
            return new DevicePowerOutcome("not-executed", JsJson.Str(result["unavailableReason"]) is string reason ? UnavailableCopy[reason] : Unsupported);
        }
        catch
        {
            return new DevicePowerOutcome("not-executed", UiL10n.Text("power.result.not_connected"));
        }
        finally
        {
            CloseSession(current);
        }
    }

    public async Task<DevicePowerOutcome> RunAsync()
    {
        if (!Platform(host.Platform))
        {
            return new DevicePowerOutcome("not-executed", Unsupported);
        }
        string capability = action == "restart" ? "system.restart" : "system.shutdown";
        onProgress(UiL10n.Text("power.result.connecting"));
        // The probe session is always closed before the power session opens, so the two never
        // overlap.
        DevicePowerOutcome? unavailable = await Availability();
        if (unavailable is not null)
        {
            return unavailable;
        }

        IKernelDataSession current;
        try
        {
            current = await Open();
        }
        catch (Exception exception)
        {
            return NotConnected(exception);
        }

        try
        {
            // Even when the host reported the action as available, the new session must also grant
            // the matching capability.
            if (!current.Capabilities.Contains(capability))
            {
                return new DevicePowerOutcome("not-executed", UiL10n.Text("power.result.not_allowed"));
            }
            onProgress(UiL10n.Text("power.result.requesting"));
            await power.Prepare(target!, action);
            // Any phase other than "confirm" after Prepare means the host did not agree to run, so
            // Commit is skipped.
            if (power.State.Phase != "confirm")
            {
                return new DevicePowerOutcome("not-executed", power.State.Message ?? UiL10n.Text("power.result.not_run"));
            }
            await power.Commit();
            return Outcome();
        }
        catch
        {
            // A failure during Prepare or Commit is reported from the current power state, so an
            // interrupted send comes back as "unknown" instead of not-executed.
            return Outcome();
        }
        finally
        {
            CloseSession(current);
        }
    }

    public async Task<DevicePowerOutcome> StatusAsync()
    {
        // Only an unresolved result is re-queried; any settled phase is reported as it stands.
        if (power.State.Phase != "unknown")
        {
            return Outcome();
        }
        onProgress(UiL10n.Text("power.result.checking"));
        IKernelDataSession current;
        try
        {
            current = await Open();
        }
        catch
        {
            return Outcome();
        }
        try
        {
            await power.Status(target!);
            return Outcome();
        }
        finally
        {
            CloseSession(current);
        }
    }

    public void Cancel()
    {
        IKernelDataSession? current = session;
        if (current is not null)
        {
            CloseSession(current);
        }
    }

    private DevicePowerOutcome Outcome()
    {
        PowerPresentation state = power.State;
        if (state.Phase == "done")
        {
            return new DevicePowerOutcome("accepted", Copy(action, host.DisplayName).success);
        }
        // Both phases mean the command may have reached the host, so the outcome is "unknown"
        // rather than failed.
        if (state.Phase is "unknown" or "sending")
        {
            return new DevicePowerOutcome("unknown", UiL10n.Text("power.result.pending_result"));
        }
        return new DevicePowerOutcome("not-executed", state.Message ?? UiL10n.Text("power.result.not_connected"));
    }
}

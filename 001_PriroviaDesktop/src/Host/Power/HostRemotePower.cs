/*
 * Builds the host's remote power features from one shared provider. Two journal-backed
 * coordinators use it: one for restart and shutdown, one for sleep. A wake sender draws on the
 * wake system's adapters. Each public request method combines the caller's permission delegates
 * with platform support and checks them both before and after awaiting, so a scope that lapses
 * mid-call yields an empty or rejected result. Sleep support is probed once and cached, and Extras
 * overwrites that cache with its latest read.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Power;

public sealed class HostRemotePower
{
    /// <summary>
    /// True only for "win32" or "darwin"; the default resolution below yields "win32" or "other",
    /// so "darwin" is supported only when passed in explicitly.
    /// </summary>
    readonly bool platformSupported;
    readonly IWakeSystem wakeSystem;
    /// <summary>
    /// Null means sleep support has not been probed yet; SleepStates and Extras both fill it.
    /// </summary>
    bool? sleepStates;
    public HostRemotePower(NativeHelperRun helper, string hostDataRoot,
        Action interruptComposition, string? platform = null,
        Func<Task<string?>>? queryBoot = null, Func<long>? now = null,
        IWakeSystem? wakeSystem = null, IWakeTransport? wakeTransport = null)
    {
        var currentPlatform = platform
            ?? (OperatingSystem.IsWindows() ? "win32" : "other");
        platformSupported = currentPlatform is "win32" or "darwin";
        Provider = new WindowsRemotePowerProvider(helper, currentPlatform,
            queryBoot);
        // The callback given to the coordinator throws "power-scope-retired" when the check it
        // receives fails, and otherwise interrupts composition; restart and shutdown journal under
        // "remote-power".
        Coordinator = new(new FileRemotePowerJournal(Path.Combine(
            hostDataRoot, "remote-power")), Provider, current =>
        {
            if (!current()) throw new InvalidOperationException(
                "power-scope-retired");
            interruptComposition();
            return Task.CompletedTask;
        }, now);
        // Sleep keeps its own "remote-power-sleep" journal, so its records stay apart from restart
        // and shutdown; its journal flag and extra 30000 argument differ from the coordinator
        // above.
        SleepCoordinator = new(new FileRemotePowerJournal(Path.Combine(
            hostDataRoot, "remote-power-sleep"), true), Provider, current =>
        {
            if (!current()) throw new InvalidOperationException(
                "power-scope-retired");
            interruptComposition();
            return Task.CompletedTask;
        }, now, 30000L);
        this.wakeSystem = wakeSystem ?? WindowsWakeSystem.Instance;
        // The lambda reads the wake system on every call, so adapters are listed when needed
        // rather than at construction.
        Wake = new(() => this.wakeSystem.Adapters(), wakeTransport
            ?? UdpWakeTransport.Instance);
    }
    public WindowsRemotePowerProvider Provider { get; }
    public RemotePowerCoordinator Coordinator { get; }
    public RemotePowerCoordinator SleepCoordinator { get; }
    public WakeSender Wake { get; }
    /// <summary>
    /// Sleep counts as supported only when sleep states are reported and modern standby is not; any
    /// exception caches false, so a failed probe is not retried.
    /// </summary>
    bool SleepStates()
    {
        if (sleepStates is { } known) return known;
        try
        {
            var facts = wakeSystem.PowerFacts();
            sleepStates = facts.SleepStates == true
                && facts.ModernStandby != true;
        } catch { sleepStates = false; }
        return sleepStates.Value;
    }
    public bool AdvertisesSleep(bool captureAvailable)
        => AdvertisesPowerCapabilities(captureAvailable) && SleepStates();

    public bool AdvertisesWake() => platformSupported && Wake.RelayAvailable();

    public bool AdvertisesPowerCapabilities(bool captureAvailable)
        => captureAvailable && platformSupported && Provider.Supported();
    /// <summary>
    /// The same combined check runs before Refresh, inside it and again after it. A lapse at any
    /// point returns an empty actions list, and a success lists only restart and shutdown, never
    /// sleep.
    /// </summary>
    public async Task<JsonObject> Availability(Func<bool> stillAllowed,
        Func<bool> hostContext) => stillAllowed() && hostContext()
        && platformSupported && await Provider.Refresh(() => stillAllowed()
            && hostContext() && platformSupported) && stillAllowed()
        && hostContext() && platformSupported
        ? new JsonObject { ["version"] = 1, ["type"]
            = "power.availability-result", ["actions"] =
            new JsonArray("restart", "shutdown") }
        : Unavailable();
    static JsonObject Unavailable() => new()
    {
        ["version"] = 1,
        ["type"] = "power.availability-result",
        ["actions"] = new JsonArray()
    };
    public async Task<JsonObject> Extras(Func<bool> stillAllowed,
        Func<bool> hostContext)
    {
        var ready = stillAllowed() && hostContext() && platformSupported
            && await Provider.Refresh(() => stillAllowed() && hostContext()
                && platformSupported);
        // Wake facts are read even when the provider is not ready, so the relay and sleep fields
        // are still reported.
        var wake = await WakeInfo.Read(wakeSystem);
        // Overwrites the cached probe, so later sleep commands follow this newer read.
        sleepStates = wake.SleepSupported;
        // Sleep is offered only when the provider is ready and the check still passes. The relay
        // flag is masked by the same check.
        return WakeInfo.ExtrasResult(ready && wake.SleepSupported
            && stillAllowed() && hostContext() && platformSupported, wake with
            {
                Relay = wake.Relay && stillAllowed() && hostContext()
                    && platformSupported
            });
    }
    public Task<JsonObject> WakeSend(JsonObject request,
        Func<bool> stillAllowed, Func<bool> hostContext)
        => Wake.Send(request, () => stillAllowed() && hostContext()
            && platformSupported);
    /// <summary>
    /// The action picks a coordinator: "restart" and "shutdown" use Coordinator, and "sleep" uses
    /// SleepCoordinator only when sleep is supported. For example, "sleep" on a modern-standby
    /// machine maps to null and gets rejected with "unsupported". The same rejection follows a
    /// missing source id, a missing boot id or a failed check.
    /// </summary>
    public Task<JsonObject> Power(JsonObject request, Func<bool> stillAllowed,
        KernelCommandBinding binding, long sourceEpoch, KernelPowerOwner owner,
        Func<bool> hostContext, string? selectedSourceId,
        string? hostIdentityFingerprint)
    {
        // One boot read per command prevents a wave from being cancelled and
        // later retried inside a different OS lifetime.
        var boot = Provider.BootId();
        return (JsJson.Str(request["action"]) switch
            {
                "restart" or "shutdown" => Coordinator,
                "sleep" => SleepStates() ? SleepCoordinator : null,
                _ => null
            }) is { } journal && selectedSourceId is not null && boot is not null
            && stillAllowed() && hostContext() && platformSupported
            ? journal.Receive(request, new RemotePowerScope(
                hostIdentityFingerprint, boot, binding.SessionId,
                binding.Generation, binding.Nonce, selectedSourceId,
                sourceEpoch, owner.AccountId, owner.ControllerFingerprint),
                () => stillAllowed() && hostContext() && platformSupported)
            : Task.FromResult<JsonObject>(new()
            {
                ["version"] = 1, ["type"] = "power.result",
                ["operationId"] = JsJson.Str(request["operationId"]),
                ["action"] = JsJson.Str(request["action"]),
                ["state"] = "rejected", ["reason"] = "unsupported"
            });
    }
}

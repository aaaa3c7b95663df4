/*
 * Supervises one bundled host process. Start launches it once through BundledHostLauncher, and
 * Attach connects the child's inherited pipes to the settings, hosted-control and account
 * channels. BundledHostRecovery then watches the child and relaunches it through Start. Recovery
 * events pass through RecordRecovery, which journals them and derives a block code;
 * ProjectAccountView shows that code in place of a "starting" phase. Retire and Close set
 * shuttingDown, which stops further launches. Retire waits on the shutdown helper for a result,
 * while Close only detaches the channels.
 */
namespace Prirovia.Desktop.Host.Embedded;

using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Processes;
using Prirovia.Desktop.Protocol;

/// <summary>
/// Owns exactly one bundled embedded host.
/// </summary>
public sealed class BundledHostSupervisor
{
    public sealed class Options
    {
        /// <summary>
        /// Passed to every BundledHostChild and to the hosted-control client, so their callbacks
        /// are delivered through it.
        /// </summary>
        public required Action<Action> Post { get; init; }
        public required bool Packaged { get; init; }
        public required string ResourcesPath { get; init; }
        public required string ExecutablePath { get; init; }
        public required string UserData { get; init; }
        /// <summary>
        /// Called again on every launch, so a relaunch picks up the current environment.
        /// </summary>
        public required Func<IReadOnlyDictionary<string, string>> Environment { get; init; }
        public IReadOnlyDictionary<string, string>? DevelopmentEnvironment { get; init; }
        /// <summary>
        /// Used only when Packaged is true, both for the readiness read before launch and by
        /// recovery.
        /// </summary>
        public Func<CancellationToken, Task<HostServiceReadiness>>? ReadService { get; init; }
        /// <summary>
        /// Checked before each launch, again after the service read, and on every recovery
        /// relaunch; false skips the launch without logging.
        /// </summary>
        public required Func<bool> CanLaunch { get; init; }
        /// <summary>
        /// The returned Action detaches the channel. It is called before a replacement is attached,
        /// when the current child closes, and in Close.
        /// </summary>
        public Func<BundledHostChild, Stream, Stream, Action>? AttachAccountChannel { get; init; }
        public Func<BundledHostChild, Stream, Stream, Action>? AttachSettingsChannel { get; init; }
        public Action<HostedControlView?>? OnHostedControl { get; init; }
        public Action? OnRecoveryStateChanged { get; init; }
        public Action<string>? Log { get; init; }

        /// <summary>
        /// Native CRT launch seam. The inherited stdio table reserves the
        /// hosted-control pair before recovery observation.
        /// </summary>
        public Func<string, IReadOnlyList<string>, IReadOnlyList<CrtSlot>, IReadOnlyDictionary<string, string>, CrtStdioProcess>? Spawn { get; init; }
        public Func<Action, int, object?>? Schedule { get; init; }
        public Action<object?>? Cancel { get; init; }
    }

    readonly BundledHostSupervisor.Options options;
    readonly BundledHostShutdown shutdown;
    readonly BundledHostLifecycleJournal journal;
    BundledHostRecovery? recovery;
    /// <summary>
    /// Makes Start a one-shot; Restart and the recovery relaunch clear it before calling Start
    /// again.
    /// </summary>
    bool launchAttempted;
    bool shuttingDown;
    /// <summary>
    /// True while Launch is awaited, so a Restart in that window does not start a second launch.
    /// </summary>
    bool launching;
    /// <summary>
    /// Keeps the latest "closed" event so that "retry-exhausted" can turn its reason into a block
    /// code.
    /// </summary>
    HostRecoveryEvent? lastClosed;
    BundledHostChild? process;
    HostedControlChannelClient? hostedControl;
    Action? closeSettings, detachAccount;
    string? recoveryBlockCode;

    public BundledHostSupervisor(BundledHostSupervisor.Options options)
    {
        this.options = options;
        this.journal = new BundledHostLifecycleJournal(options.UserData);
        this.shutdown = new BundledHostShutdown(record => options.Log?.Invoke("controller-runtime host-shutdown-" + record));
    }

    public BundledHostChild? Current => process;
    public HostedControlView? HostedControl => this.hostedControl?.Get();
    /// <summary>
    /// True when no child is running, so callers only wait for the hosted channel while a host
    /// exists.
    /// </summary>
    public bool HostedChannelReady => process is null || (this.hostedControl?.IsReady() ?? false);
    public Task<bool> DisconnectHosted(string token) => this.hostedControl?.Disconnect(token) ?? Task.FromResult(false);
    public string? LastLaunchStatus { get; private set; }

    /// <summary>
    /// Example: a "starting" view while the block code is "host-package-files" becomes phase
    /// "blocked", code "host-package-files", Retryable false; views in other phases pass through
    /// unchanged.
    /// </summary>
    public BundledHostAccountView ProjectAccountView(BundledHostAccountView view) =>
        view.Phase == "starting" && this.recoveryBlockCode is { } code
            ? view with { Phase = "blocked", Code = code, Retryable = false }
            : view;

    /// <summary>
    /// An "unconfirmed-exit" with exit code 69 counts as a blocked component, and any other code
    /// counts as unconfirmed retirement. A null event or an unlisted reason gives
    /// "host-startup-blocked".
    /// </summary>
    internal static string BlockCode(HostRecoveryEvent? closed) => closed?.Reason switch
    {
        "service-not-ready-retired" or "startup-timeout-retired" => "host-service-unresponsive",
        "startup-files-retired" => "host-package-files",
        "startup-permissions-retired" => "host-package-permissions",
        "startup-security-retired" => "host-package-security",
        "startup-component-retired" or "spawn-failed" => "host-component-blocked",
        "unconfirmed-exit" => closed?.ExitCode == 69 ? "host-component-blocked" : "host-retirement-unconfirmed",
        _ => "host-startup-blocked",
    };

    internal void RecordRecovery(HostRecoveryEvent recorded)
    {
        this.journal.Record(recorded);
        this.options.Log?.Invoke($"bundled-host {recorded.Event} {recorded.Reason} {recorded.ExitCode} {recorded.Attempt} {recorded.DelayMs}");
        // Only these four event kinds change the presentation; all others are journaled and logged
        // only.
        switch (recorded.Event)
        {
            case "closed":
                this.lastClosed = recorded;
                break;
            case "blocked":
                this.SetRecoveryBlock(recorded.Reason == "unconfirmed-exit"
                    ? "host-retirement-unconfirmed"
                    : "host-startup-blocked");
                break;
            case "retry-exhausted":
                // If no close has been recorded, lastClosed is null and the code becomes
                // "host-startup-blocked".
                this.SetRecoveryBlock(BlockCode(this.lastClosed));
                break;
            case "restart-requested":
                this.SetRecoveryBlock(null);
                break;
        }
    }

    internal void ResetRecoveryPresentation() => this.SetRecoveryBlock(null);

    void SetRecoveryBlock(string? code)
    {
        // Returning early when the code is unchanged means OnRecoveryStateChanged fires only on
        // real transitions.
        if (this.recoveryBlockCode == code) return;
        this.recoveryBlockCode = code;
        try { this.options.OnRecoveryStateChanged?.Invoke(); }
        catch { /* presentation must never enter host recovery state */ }
    }

    /// <summary>
    /// Foreground launch.
    /// </summary>
    public async Task Start()
    {
        // These checks come before launchAttempted is set, so a refused start does not use up the
        // one-shot.
        if (this.shuttingDown || !this.options.CanLaunch()) return;
        if (this.launchAttempted) return;
        this.launchAttempted = true;
        this.launching = true;
        try { await this.Launch(); }
        finally { this.launching = false; }
    }

    async Task Launch()
    {
        // Created on the first launch and reused afterwards. Its Launch callback clears
        // launchAttempted and calls Start, which comes back into this method.
        this.recovery ??= new BundledHostRecovery(new BundledHostRecovery.Options
        {
            Platform = "win32",
            Record = this.RecordRecovery,
            Schedule = this.options.Schedule,
            Cancel = this.options.Cancel,
            ReadService = this.options.Packaged ? this.options.ReadService : null,
            Launch = () =>
            {
                if (this.shuttingDown || !this.options.CanLaunch()) return;
                this.launchAttempted = false;
                _ = this.Start();
            },
        });
        // The readiness read before the spawn goes to recovery.Observe; a failed read counts as
        // Unavailable.
        HostServiceReadiness? serviceAtLaunch = null;
        if (this.options.Packaged && this.options.ReadService is { } serviceReader)
        {
            try { serviceAtLaunch = await serviceReader(CancellationToken.None); }
            catch { serviceAtLaunch = HostServiceReadiness.Unavailable; }
            // Rechecked after the await because Retire or Close may have run in the meantime.
            if (this.shuttingDown || !this.options.CanLaunch()) return;
        }
        var startup = BundledHostLauncher.Launch(new BundledHostLauncher.LaunchOptions
        {
            Packaged = this.options.Packaged,
            ResourcesPath = this.options.ResourcesPath,
            ExecutablePath = this.options.ExecutablePath,
            Environment = this.options.Environment(),
            DevelopmentEnvironment = this.options.DevelopmentEnvironment,
            Spawn = this.options.Spawn,
            OnSpawned = spawned => this.Attach(new BundledHostChild(spawned, this.options.Post), serviceAtLaunch),
        });
        this.LastLaunchStatus = startup.Status;
        this.options.Log?.Invoke($"controller.bundled-host.startup {startup.Status} {startup.Code}");
        // Only "missing" and "invalid" are reported to recovery as launch failures; a spawned
        // child is observed through Attach instead.
        if (startup.Status is "missing" or "invalid") this.recovery.LaunchFailed();
    }

    public bool Restart()
    {
        // Returns false only when launching is not allowed; every accepted request returns true,
        // even if it is only logged.
        if (this.shuttingDown || !this.options.CanLaunch()) return false;
        this.options.Log?.Invoke($"controller.bundled-host.restart-requested {(this.process is null ? "not-running" : "running")}");
        // A launch already in progress covers the request.
        if (this.launching)
            return true;
        // Recovery is null only before Launch first runs, so a fresh Start is used.
        if (this.recovery is null)
        {
            this.launchAttempted = false;
            _ = this.Start();
            return true;
        }
        // Recovery gets the request first, and the shutdown helper is the fallback; if both
        // refuse, the request is only logged.
        if (!this.recovery.Restart() && !this.shutdown.RequestRestart())
            this.options.Log?.Invoke("controller.bundled-host.restart-not-delivered");
        return true;
    }

    void Attach(BundledHostChild child, HostServiceReadiness? serviceAtLaunch)
    {
        this.process = child;
        // A newly attached child clears any block code left by earlier failures.
        this.ResetRecoveryPresentation();
        this.shutdown.Observe(child);
        var pipes = child.Process.Pipes;
        // Slots 7 (data) and 8 (control) carry settings; the previous channel is closed first,
        // even if the new child lacks these pipes.
        this.closeSettings?.Invoke(); this.closeSettings = null;
        if (this.options.AttachSettingsChannel is { } settings
            && pipes.TryGetValue(7, out var settingsData) && pipes.TryGetValue(8, out var settingsControl))
            this.closeSettings = settings(child, settingsControl, settingsData);
        // Slot 5 carries hosted requests and slot 6 responses; the client takes the response
        // stream first.
        if (pipes.TryGetValue(5, out var hostedRequest) && pipes.TryGetValue(6, out var hostedResponse))
        {
            this.hostedControl?.Close();
            this.hostedControl = new HostedControlChannelClient(
                hostedResponse,
                hostedRequest,
                this.options.Post,
                view =>
                {
                    // Drops views from an older child and views arriving during shutdown. A
                    // "connected" phase marks the child ready for recovery; any other phase, or a
                    // null view, marks it not ready.
                    if (!ReferenceEquals(this.process, child) || this.shuttingDown) return;
                    if (view?.Phase == "connected") this.recovery?.MarkReady(child);
                    else this.recovery?.MarkNotReady(child);
                    this.options.OnHostedControl?.Invoke(view);
                });
        }
        // Slots 3 (requests) and 4 (responses) carry the account channel. The channel needs both
        // pipes and the callback; otherwise the previous detach is kept and the gap is logged.
        if (pipes.TryGetValue(3, out var requests) && pipes.TryGetValue(4, out var responses)
            && this.options.AttachAccountChannel is not null)
        {
            this.detachAccount?.Invoke();
            this.detachAccount = this.options.AttachAccountChannel(child, responses, requests);
        }
        else
        {
            this.options.Log?.Invoke("controller.bundled-host-account-channel.unavailable inherited-pipe-missing");
        }
        // The close handler acts only if this child is still current, so a late exit of an old
        // child cannot tear down a newer child's channels.
        this.recovery.Observe(child, () =>
        {
            if (!ReferenceEquals(this.process, child)) return;
            this.closeSettings?.Invoke(); this.closeSettings = null;
            this.hostedControl?.Close(); this.hostedControl = null;
            this.detachAccount?.Invoke(); this.detachAccount = null;
            this.process = null;
        }, serviceAtLaunch);
    }

    public async Task<string> Retire()
    {
        // Setting shuttingDown before stopping recovery blocks any relaunch that recovery has
        // already scheduled.
        this.shuttingDown = true;
        this.recovery?.Stop();
        this.options.Log?.Invoke("controller-runtime quit-requested");
        if (this.process is null)
        {
            this.options.Log?.Invoke("controller-runtime host-not-running");
            return "retired";
        }
        // Waits up to 40000 ms for the shutdown helper's result.
        var result = await this.shutdown.Retire(40000);
        // If the child's close was observed during the wait, process is already null, and the exit
        // counts as retirement without a receipt.
        if (result != "retired" && this.process is null)
        {
            this.options.Log?.Invoke("controller-runtime host-ended-without-receipt");
            result = "retired";
        }
        this.options.Log?.Invoke("controller-runtime " + (result == "retired" ? "host-retired" : "host-retirement-unconfirmed"));
        return result;
    }

    /// <summary>
    /// Detaches everything at once without waiting for the process or signalling it.
    /// </summary>
    public void Close()
    {
        this.shuttingDown = true;
        this.recovery?.Stop();
        this.hostedControl?.Close(); this.hostedControl = null;
        this.closeSettings?.Invoke(); this.closeSettings = null;
        this.detachAccount?.Invoke(); this.detachAccount = null;
        this.process = null;
    }
}

/// <summary>Non-secret host-owned hosted-control status projection.</summary>
public sealed record HostedControlView(string Token, string DeviceName, bool Controlling, string Phase, double? ConnectedAt)
{
    static readonly string[] Phases = ["preparing", "connected", "stopping", "failed", "unavailable"];
    /// <summary>
    /// Exactly 36 lowercase hex digits or hyphens; \z anchors the very end, so a trailing newline
    /// fails.
    /// </summary>
    static readonly Regex TokenPattern = new("^[a-f0-9-]{36}\\z");
    /// <summary>
    /// Matches C0 controls, DEL and C1 controls.
    /// </summary>
    static readonly Regex Control = new("[\\u0000-\\u001f\\u007f-\\u009f]");
    /// <summary>
    /// connectedAt is written as JSON null when absent, so output always has the five keys Parse
    /// requires.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["token"] = Token,
        ["deviceName"] = DeviceName,
        ["controlling"] = Controlling,
        ["phase"] = Phase,
        ["connectedAt"] = ConnectedAt is { } value ? JsonValue.Create(value) : null,
    };

    /// <summary>
    /// Returns null for a null node and throws for anything malformed. The object must have exactly
    /// five keys, including connectedAt, and the name must be at most 80 characters with non-blank,
    /// control-free content.
    /// </summary>
    public static HostedControlView? Parse(JsonNode? value)
    {
        if (value is null) return null;
        if (value is not JsonObject item) throw new FormatException("hosted-control-view-invalid");
        var token = JsJson.Str(item["token"]);
        var name = JsJson.Str(item["deviceName"]);
        var controlling = JsJson.Bool(item["controlling"]);
        var phase = JsJson.Str(item["phase"]);
        var connectedNode = item["connectedAt"];
        // An explicit JSON null gives a null node here; ContainsKey below separates that from a
        // missing key.
        var connected = connectedNode is null ? null : JsJson.Num(connectedNode);
        if (item.Count != 5 || !item.ContainsKey("connectedAt")
            || token is null || !TokenPattern.IsMatch(token)
            || name is null || name.Trim().Length == 0 || name.Length > 80 || Control.IsMatch(name)
            || controlling is null || phase is null || !Phases.Contains(phase)
            || connectedNode is not null && (connected is null || !JsJson.IsSafeInteger(connected) || connected <= 0))
            throw new FormatException("hosted-control-view-invalid");
        return new HostedControlView(token, name, controlling.Value, phase, connected);
    }

    public sealed record Session(string SessionId, long Generation, string DeviceName, bool Controlling);
}

/*
 * Keeps the desktop app's release-update state: it checks for updates on a 24-hour schedule,
 * drives installs, and decides when to show an update prompt. Initialize builds the client and
 * installer once from the options. CheckAsync and InstallAsync then update the shared result and
 * install fields and fire Changed after each step. View combines those fields with the session
 * prompt flags and a dismissal record kept in storage under DismissKey. When Post is given, timer
 * and installer callbacks are passed through it instead of running inline.
 */
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Release;

/// <summary>
/// Settings for the service. Required members must be set, and the others fall back to the shown
/// defaults.
/// </summary>
public sealed record ReleaseUpdateServiceOptions
{
    public required HttpMessageHandler Http { get; init; }
    public required string UserDataRoot { get; init; }
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
    public ReleaseUpdateClientConfig? Config { get; init; }
    public required string CurrentVersion { get; init; }
    public int? CurrentBuild { get; init; }
    /// <summary>
    /// Defaults to the Windows x64 controller artifact, which matches the win32 Platform default.
    /// </summary>
    public string ArtifactId { get; init; } = ReleaseUpdateClient.DesktopArtifactId("controller", "win32", "x64");
    public string Platform { get; init; } = "win32";
    public ReleaseLocalProtocols LocalProtocols { get; init; } = ReleaseLocalProtocols.Current;
    public IClock Clock { get; init; } = SystemClock.Instance;
    /// <summary>
    /// Optional one-shot scheduler. When it is null, Schedule falls back to a
    /// System.Threading.Timer.
    /// </summary>
    public Func<TimeSpan, Action, IDisposable>? Schedule { get; init; }
    /// <summary>
    /// Optional dispatcher for callbacks. Run sends every timer and installer callback through it.
    /// </summary>
    public Action<Action>? Post { get; init; }
    public required InstallerLauncher Launch { get; init; }
    public InstallerSignatureVerifier? VerifySignature { get; init; }
    public Action? Quit { get; init; }
    public required Func<string, string?> ReadStorage { get; init; }
    public required Action<string, string> WriteStorage { get; init; }
    public TimeZoneInfo? TimeZone { get; init; }
    public Action<string>? OnDiagnostic { get; init; }
    /// <summary>
    /// Passed to ReleaseUpdateClient as its manifest timeout, in milliseconds.
    /// </summary>
    public int ManifestTimeoutMs { get; init; } = 8000;
}

public sealed class ReleaseUpdateService : IDisposable
{
    /// <summary>
    /// Storage key for a JSON object {version, at} that records the last dismissed optional prompt.
    /// </summary>
    public const string DismissKey = "prirovia.release-update.optional-dismissed.v1";
    public const string BlockedErrorCode = "critical-update-required";
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    public static readonly TimeSpan WindowsQuitDelay = TimeSpan.FromMilliseconds(1500);
    private readonly ReleaseUpdateServiceOptions options;
    private ReleaseUpdateClient? client;
    private ReleaseUpdateInstaller? installer;
    /// <summary>
    /// Latest check outcome. It is replaced by each finished check, or by the error result from
    /// Initialize.
    /// </summary>
    private ReleaseUpdateCheckResult result;
    /// <summary>
    /// The check in progress, if any, so concurrent CheckAsync callers await one task.
    /// </summary>
    private Task<ReleaseUpdateCheckResult>? running;
    private IDisposable? timer;
    private IDisposable? quitTimer;
    private bool initialized;
    private bool disposed;
    private bool checking;
    /// <summary>
    /// Key of the prompt already shown this session, so it is not offered again until restart.
    /// </summary>
    private string? promptedThisSession;
    /// <summary>
    /// Key of the prompt the UI currently has open. It changes how CurrentPrompt filters.
    /// </summary>
    private string? openPrompt;
    private ReleaseUpdateInstallState install = ReleaseUpdateInstallState.Idle;

    public ReleaseUpdateService(ReleaseUpdateServiceOptions options)
    {
        this.options = options;
        // Stays "not-configured" at epoch time until Initialize fails or a check completes.
        result = new ReleaseUpdateCheckResult("not-configured", JsDate.ToIsoString(0), "none", null, null, null, "update-provider-not-configured");
    }

    public event EventHandler? Changed;
    public event EventHandler<string>? Notice;

    public ReleaseUpdateCheckResult Status => result;
    public ReleaseUpdateInstallState InstallState => install;
    public bool Checking => checking;
    /// <summary>
    /// With no decision yet (never checked, or failed), new sessions are allowed.
    /// </summary>
    public bool AllowsNewRemoteSessions => result.Decision?.CanStartRemoteSession ?? true;

    public void RequireAllowsNewRemoteSessions()
    {
        if (!AllowsNewRemoteSessions) throw new ReleaseUpdateBlockedException();
    }

    private ReleaseUpdateViewModel Presented =>
        ReleaseUpdatePresentation.View(result, install, checking, options.Platform, options.TimeZone);

    public UpdateView View
    {
        get
        {
            ReleaseUpdateViewModel view = Presented;
            // After the installer has launched, the action button label is hidden.
            string? actionLabel = view.Action is null || install.Phase == "launched" ? null : view.ActionLabel;
            ReleaseUpdatePromptView? prompt = CurrentPrompt(view);
            return new UpdateView(
                view.StateLabel,
                view.Tone,
                view.Copy,
                view.CheckEnabled,
                actionLabel,
                prompt is null ? null : new UpdatePrompt(prompt.Kind, prompt.Version, prompt.Title, prompt.Body, prompt.Notes, prompt.ConfirmLabel, prompt.DismissLabel, true),
                false,
                true);
        }
    }

    public bool ActionEnabled => Presented.ActionEnabled;
    public bool PromptConfirmEnabled => !install.Busy && install.Phase != "launched";

    /// <summary>
    /// For example, kind "optional" and version "1.4.0" give "optional:1.4.0".
    /// </summary>
    private static string Key(ReleaseUpdatePromptView prompt) => prompt.Kind + ":" + prompt.Version;

    /// <summary>
    /// Once a prompt is open, it stays while the presentation still offers one. During a busy,
    /// failed or launched install, its body shows the status copy instead. A closed prompt is
    /// offered only if it is not this session's already-shown prompt, nothing has launched, and
    /// PromptDue accepts it given the stored dismissal and the current time.
    /// </summary>
    private ReleaseUpdatePromptView? CurrentPrompt(ReleaseUpdateViewModel view)
    {
        ReleaseUpdatePromptView? prompt = view.Prompt;
        if (openPrompt is not null)
        {
            if (prompt is null) return null;
            bool transactionBusy = install.Busy || install.Phase is "failed" or "launched";
            return transactionBusy ? prompt with { Body = view.Copy } : prompt;
        }
        if (prompt is null || promptedThisSession == Key(prompt) || install.Phase == "launched") return null;
        return ReleaseUpdatePresentation.PromptDue(prompt, ReadDismissed(), options.Clock.NowMs()) ? prompt : null;
    }

    /// <summary>
    /// The UI must call this after displaying a prompt. It marks the prompt open and seen for this
    /// session.
    /// </summary>
    public void PromptShown()
    {
        ReleaseUpdateViewModel view = Presented;
        ReleaseUpdatePromptView? prompt = CurrentPrompt(view);
        if (prompt is null) return;
        promptedThisSession = Key(prompt);
        openPrompt = Key(prompt);
    }

    public void DismissPrompt()
    {
        ReleaseUpdatePromptView? prompt = Presented.Prompt;
        // Critical prompts cannot be dismissed, so they stay open.
        if (prompt?.Kind == "critical") return;
        // The dismissal is persisted with a timestamp so that PromptDue can delay the next
        // showing.
        if (prompt is not null) WriteDismissed(prompt.Version);
        openPrompt = null;
        Raise();
    }

    public Task ConfirmPromptAsync()
    {
        // A critical prompt stays open so it can show install progress. Other prompts close on
        // confirm.
        if (Presented.Prompt?.Kind != "critical") openPrompt = null;
        return InstallAsync();
    }

    public void QuitForCriticalUpdate() => options.Quit?.Invoke();

    /// <summary>
    /// Returns null when nothing is stored: "null" parses to a non-object. It also returns null for
    /// malformed JSON, missing fields or any storage exception.
    /// </summary>
    private (string Version, double At)? ReadDismissed()
    {
        try
        {
            JsonObject? value = JsJson.Parse(options.ReadStorage(DismissKey) ?? "null") as JsonObject;
            if (value is { } && value.ContainsKey("version") && value.ContainsKey("at") &&
                JsJson.Str(value["version"]) is { } version && value["at"] is JsonValue at && JsJson.Num(at) is { } timestamp)
                return (version, timestamp);
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Storage errors are swallowed, so dismissing still closes the prompt.
    /// </summary>
    private void WriteDismissed(string version)
    {
        try
        {
            options.WriteStorage(DismissKey, JsJson.Stringify(new JsonObject
            {
                ["version"] = version,
                ["at"] = options.Clock.NowMs(),
            }));
        }
        catch (Exception) { }
    }

    private void Initialize()
    {
        if (initialized) return;
        // The flag is set before the try, so a failing configuration is not retried on later
        // calls.
        initialized = true;
        try
        {
            // Explicit Config wins over Environment. With neither, config is null, but a client is
            // still created.
            ReleaseUpdateClientConfig? config = options.Config ??
                (options.Environment is null ? null : ReleaseUpdateClient.ConfigFromEnvironment(options.Environment, options.ArtifactId));
            client = new ReleaseUpdateClient(
                config,
                options.CurrentVersion,
                Path.Combine(options.UserDataRoot, "release", "last-trusted-update.json"),
                options.Http,
                options.Clock,
                options.ManifestTimeoutMs,
                options.LocalProtocols,
                options.CurrentBuild);
            // The installer exists only when there is a config, because it needs the allowed
            // artifact origins.
            installer = config is null ? null : new ReleaseUpdateInstaller(new ReleaseUpdateInstallerOptions
            {
                DownloadDirectory = Path.Combine(options.UserDataRoot, "updates"),
                Platform = options.Platform,
                AllowedArtifactOrigins = config.AllowedArtifactOrigins,
                Http = options.Http,
                VerifySignature = options.VerifySignature,
                Launch = options.Launch,
                OnChange = state => Run(() => { install = state; Raise(); }),
            });
        }
        catch (Exception cause)
        {
            client = null;
            // Contract error codes are cut to 80 characters; any other exception becomes a generic
            // code.
            string code = cause is ReleaseUpdateContractException contract
                ? contract.Code.Length > 80 ? contract.Code[..80] : contract.Code
                : "update-configuration-invalid";
            result = new ReleaseUpdateCheckResult(
                "temporarily-unavailable",
                JsDate.ToIsoString(Math.Floor(options.Clock.NowMs())),
                "none",
                null,
                null,
                null,
                code);
            options.OnDiagnostic?.Invoke("release update configuration " + code);
        }
    }

    /// <summary>
    /// The first check is awaited before periodic checks start, and the timer guard avoids a second
    /// chain.
    /// </summary>
    public async Task StartAsync()
    {
        Initialize();
        await CheckAsync();
        if (!disposed && timer is null) ScheduleNext();
    }

    private void ScheduleNext()
    {
        // Each one-shot firing starts a check without awaiting it and then schedules the next one,
        // giving a 24-hour chain that stops after Dispose.
        timer = Schedule(CheckInterval, () => Run(() => { if (!disposed) { _ = CheckAsync(); ScheduleNext(); } }));
    }

    private IDisposable Schedule(TimeSpan delay, Action action)
    {
        // An infinite period makes the fallback Timer fire only once.
        return options.Schedule?.Invoke(delay, action) ?? new Timer(_ => action(), null, delay, Timeout.InfiniteTimeSpan);
    }

    private void Run(Action action)
    {
        if (options.Post is { } post) post(action);
        else action();
    }

    public async Task<ReleaseUpdateCheckResult> CheckAsync()
    {
        Initialize();
        // Without a client (a configuration error), the cached result is returned and no network
        // call is made.
        if (client is null) return result;
        // Callers that arrive while a check is running share its task instead of starting another.
        if (running is { } existing) return await existing;
        checking = true;
        Raise();
        Task<ReleaseUpdateCheckResult> task = client.CheckAsync();
        running = task;
        // If the check throws, result keeps its previous value and the exception propagates after
        // the finally block.
        try { result = await task; }
        finally
        {
            running = null;
            checking = false;
            // TrimEnd drops the trailing space left when there is no error code.
            options.OnDiagnostic?.Invoke($"release update check {result.Status} {result.Source} {result.Decision?.Kind ?? "none"} {result.ErrorCode ?? ""}".TrimEnd());
            Raise();
        }
        return result;
    }

    public async Task InstallAsync()
    {
        // Install only runs when the presentation offers an install action, and it is ignored
        // while the installer is busy.
        if (Presented.Action != "install") return;
        if (installer?.Busy == true) return;
        ReleaseUpdateDecision? decision = result.Decision;
        DesktopReleaseArtifact? artifact = result.Artifact;
        // Missing prerequisites end in a "failed" state with zero progress. The total is the
        // artifact size, or 0 if there is no artifact, and users are notified with the status
        // copy.
        if (installer is null || decision is null || decision.Kind == "up-to-date" || artifact is null)
        {
            install = new ReleaseUpdateInstallState("failed", decision?.LatestVersion, 0, artifact?.SizeBytes ?? 0, "update-download-failed");
            Raise();
            Notice?.Invoke(this, Presented.Copy);
            return;
        }
        // The state is set to "downloading" before awaiting, so the UI updates immediately.
        install = new ReleaseUpdateInstallState("downloading", decision.LatestVersion, 0, artifact.SizeBytes, null);
        Raise();
        ReleaseUpdateInstallState state = await installer.InstallAsync(artifact, decision.LatestVersion);
        install = state;
        Raise();
        if (state.Phase == "launched" && options.Platform == "win32")
        {
            // On Windows, a launched installer leads to a quit after WindowsQuitDelay (1.5 s), run
            // through Run.
            quitTimer = Schedule(WindowsQuitDelay, () => Run(() => options.Quit?.Invoke()));
        }
        if (state.Phase == "failed") Notice?.Invoke(this, Presented.Copy);
    }

    private void Raise()
    {
        // After Dispose, a check or install still in flight can finish, but it no longer fires
        // events.
        if (!disposed) Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Only the pending timers are cancelled.
        if (disposed) return;
        disposed = true;
        timer?.Dispose();
        quitTimer?.Dispose();
    }
}

/*
 * Drives the desktop main window. It tracks which page is shown and builds the rows, notices and
 * labels the view reads, computing each property afresh on every read. It turns user actions into
 * calls on the shared UiServices and IUiHost. Service events, child view-model events and its own
 * actions all end in Raise, which fires Changed so the view re-reads. Navigate alone switches
 * Page, and it tears down the login, QR-login, quick-reply and settings children once their page
 * is left. Every device refresh funnels through RefreshAsync, so at most one runs at a time.
 * Dispose detaches the handlers the constructor attaches.
 */
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.QrLogin;

namespace Prirovia.Desktop.Ui.ViewModels;

public sealed class MainShellViewModel : IDisposable
{
    private readonly UiServices services;
    private readonly IUiHost host;
    private SettingsViewModel? settings;
    private LoginViewModel? login;
    private QrLoginViewModel? qrLogin;
    /// <summary>
    /// Sign-in state seen at the previous service change, so OnServiceChanged can tell a sign-out
    /// transition from a steady signed-out state.
    /// </summary>
    private bool wasSignedIn;
    private QuickReplyManagerViewModel? quickReplies;
    /// <summary>
    /// Compared against each row's id in DeviceRows to set Selected; an id that no longer matches a
    /// row simply selects nothing.
    /// </summary>
    private string? selectedDeviceId;
    /// <summary>
    /// True only while RefreshCoreAsync runs; PresenceTick declines to start anything while it is
    /// set.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Clock time of the last device refresh that did not fail; ActivateDeviceAsync trusts an
    /// offline row only within PresenceFreshFor of this stamp.
    /// </summary>
    private DateTimeOffset? lastDirectoryRead;
    /// <summary>
    /// Device whose offline check is pending: its row shows Checking, and any other activation
    /// returns Ignored until it clears.
    /// </summary>
    private string? checkingDeviceId;
    public const string PhoneAppDownloadUrl = "https://app-download.example/download/?from=desktop-qr";
    public const string PhoneAppDownloadLabel = "app-download.example/download";
    /// <summary>
    /// Loaded once from renderer settings in the constructor, where any non-empty stored value
    /// counts as dismissed.
    /// </summary>
    private bool phoneAppCardDismissed;
    private bool remoteAfterRestartBusy;
    // Local only: reappears only after the transition clears.
    private string? remoteAfterRestartDismissed;
    /// <summary>
    /// The bar whose action is running. AttentionCandidates shows this copy, marked busy, in place
    /// of a freshly built notice until the action finishes.
    /// </summary>
    private AttentionBarView? attentionInFlight;
    /// <summary>
    /// Guards ChooseAgentRemindersAsync against overlapping calls and makes AttentionCandidates
    /// show the in-flight reminders bar.
    /// </summary>
    private bool agentRemindersBusy;
    /// <summary>
    /// Presence timing: the steady tick reads every 15 s, a foreground activation reads at most
    /// once per 10 s, an offline answer is trusted for 5 s, and an offline check waits at most 1 s
    /// for a refresh.
    /// </summary>
    public static readonly TimeSpan PresenceRefreshInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan PresenceActivationThrottle = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan PresenceFreshFor = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan OfflineCheckTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Null until the first successful alias read; Remember replaces the whole list, never single
    /// entries.
    /// </summary>
    private IReadOnlyList<DeviceAliasEntry>? aliases;
    /// <summary>
    /// Bumped once before and once after each save. Any read that overlaps a save therefore sees a
    /// different count and is dropped. Example: a read starts at 0, the save moves it to 1 then 2,
    /// and the read returns to find 2, so it is discarded.
    /// </summary>
    private int aliasSaves;
    /// <summary>
    /// Sequence number handed to each alias read; aliasReadApplied holds the highest number that
    /// reached Remember.
    /// </summary>
    private long aliasReads;
    private long aliasReadApplied;
    public SettingsSection Section { get; private set; } = SettingsSection.General;
    public LoginTab LoginTab { get; private set; } = LoginTab.Code;
    /// <summary>
    /// Replaceable time source used for Navigate's activation tick, the directory-read stamp and
    /// the offline freshness check.
    /// </summary>
    public Func<DateTimeOffset> PresenceClock { get; set; } = () => DateTimeOffset.UtcNow;
    private DateTimeOffset? lastPresenceRead;
    private DateTimeOffset? lastMembershipRead;
    /// <summary>
    /// Starts completed so the first RefreshAsync call starts a real refresh instead of returning
    /// this task.
    /// </summary>
    private Task refreshInFlight = Task.CompletedTask;
    /// <summary>
    /// Keeps PowerAsync to one confirmation sheet at a time.
    /// </summary>
    private bool powerSheetOpen;
    /// <summary>
    /// Handlers attached here are mirrored one for one in Dispose. Reminders are hooked only when
    /// that optional service exists.
    /// </summary>
    public MainShellViewModel(UiServices services, IUiHost host)
    {
        this.services = services;
        this.host = host;
        services.Account.Changed += OnServiceChanged;
        services.Devices.Changed += OnServiceChanged;
        services.Notifications.HostedControlChanged += OnServiceChanged;
        services.Notifications.ToastRequested += OnToastRequested;
        services.App.UpdateChanged += OnServiceChanged;
        if (services.AgentReminders is { } reminders) reminders.Changed += OnServiceChanged;
        // Baseline for sign-out detection, taken before any service event can arrive.
        wasSignedIn = SignedIn;
        // A stored non-empty value is the notice state dismissed in an earlier run; missing or
        // empty means nothing is dismissed.
        remoteAfterRestartDismissed = services.Settings.ReadRendererValue(RemoteAfterRestartDismissedKey) is { Length: > 0 } forgotten ? forgotten : null;
        phoneAppCardDismissed = services.Settings.ReadRendererValue(PhoneAppCardDismissedKey) is { Length: > 0 };
        // If the feature is already ready at launch, a stored dismissal is cleared at once.
        ForgetRemoteAfterRestartDismissalWhenReady();
    }
    public event EventHandler? Changed;
    public event EventHandler<OperationFeedback>? FeedbackRequested;
    public ShellPage Page { get; private set; } = ShellPage.Devices;
    public SettingsViewModel? Settings => settings;
    public LoginViewModel? Login => login;
    public QrLoginViewModel? QrLogin => qrLogin;
    /// <summary>
    /// A client that reports server availability decides by that flag; any other client counts as
    /// available just by being present.
    /// </summary>
    public bool QrLoginAvailable => services.QrLogin is IQrLoginAvailability availability
        ? availability.ServerAvailable : services.QrLogin is not null;
    /// <summary>Whether the login page offers the QR/SMS choice at all.
    /// When QR login is unavailable the page stays as it was before, without
    /// any tab row.</summary>
    public bool LoginTabs => qrLogin is not null && qrLogin.Phase != QrLoginPhase.Unavailable;
    public QuickReplyManagerViewModel? QuickReplies => quickReplies;
    public UiServices Services => services;
    public IUiHost Host => host;
    public AccountSnapshot Account => services.Account.Account;
    public bool SignedIn => Account.SignedIn;
    /// <summary>
    /// Settings titles follow Section, where General and any other section share the application
    /// title; Devices and anything unlisted fall to the devices title.
    /// </summary>
    public string PageTitle => Page switch
    {
        ShellPage.Local => UiL10n.Text("device.this_computer"),
        ShellPage.Settings => Section switch
        {
            SettingsSection.Account => UiL10n.Text("settings.account_security"),
            SettingsSection.About => UiL10n.Text("settings.help_about"),
            _ => UiL10n.Text("settings.application"),
        },
        ShellPage.Login => UiL10n.Text("login.title"),
        ShellPage.QuickReplies => UiL10n.Text("replies.manage"),
        _ => UiL10n.Text("navigation.devices"),
    };
    public IReadOnlyList<MenuItemView> ShellMenu => UiPresentation.ShellMenu(SignedIn);
    /// <summary>The signed-in main-window card, on the devices page only.</summary>
    public MembershipPromo Promo => Page == ShellPage.Devices
        ? UiPresentation.MainWindowMembership(Account) : MembershipPromo.Hidden;
    /// <summary>
    /// Recomputed from the account's local host, plan tier and purchase state on each read.
    /// </summary>
    public LocalHostPresentation LocalHost =>
        UiPresentation.LocalHost(services.Account.LocalHost, Account.PlanTier, Account.PurchaseOpen);
    public (string Tone, string Headline)? LocalClockNotice =>
        UiPresentation.ClockNotice(services.Account.LocalHost);
    /// <summary>
    /// Fallback chain: the directory nickname, then the registered machine name, then the generic
    /// «This computer» text.
    /// </summary>
    public string LocalHostName => OwnDirectoryName
        ?? services.Account.LocalHost?.DeviceName ?? UiL10n.Text("device.this_computer");
    /// <summary>
    /// False only when LocalHostName had to fall back to the generic placeholder.
    /// </summary>
    public bool LocalHostNamed => OwnDirectoryName != null || services.Account.LocalHost?.DeviceName != null;
    /// <summary>The computer's own directory entry while it is signed in. Null
    /// falls back to the registered machine name.</summary>
    private string? OwnDirectoryName
    {
        get
        {
            // Null when signed out or when the local host has no directory id to look up.
            if (!SignedIn || services.Account.LocalHost?.HostDeviceId is not { } own) return null;
            var device = services.Devices.Devices.FirstOrDefault(device => device.DeviceId == own && !device.Revoked);
            // An empty display name counts as none, so the registered machine name is used
            // instead.
            return device?.DisplayName is { Length: > 0 } name ? name : null;
        }
    }
    public string LocalHostPlatform => UiPresentation.PlatformLabel(services.Account.LocalHost?.Platform);
    /// <summary>"Platform · Synced" beside the host modes, the second part
    /// shown only when the host is ready.</summary>
    public string LocalPageMeta => string.Join(" · ", new[]
    {
        LocalHostPlatform,
        services.Account.LocalHost?.Phase == "ready" ? UiL10n.Text("account.synced") : "",
    }.Where(part => part.Length > 0));
    public bool DeviceRemoved => services.Account.DeviceRemoved;
    /// <summary>Phone-app promo: signed in, not removed, not dismissed, and
    /// no enrolled mobile device yet. Closing it is stored locally.</summary>
    public bool PhoneAppCardVisible => SignedIn && !DeviceRemoved
        && !phoneAppCardDismissed
        && !services.Devices.Devices.Any(device => !device.Revoked
            && UiPresentation.IsMobilePlatform(device.Platform));
    /// <summary>
    /// The in-memory flag is set first, so the card hides for this session even when persisting it
    /// fails, and that failure stays silent.
    /// </summary>
    public void DismissPhoneAppCard()
    {
        phoneAppCardDismissed = true;
        try { services.Settings.WriteRendererValue(PhoneAppCardDismissedKey, "1"); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
        Raise();
    }
    private const string PhoneAppCardDismissedKey = "prirovia.controller.phoneAppCardDismissed.v1";
    private const string RemoteAfterRestartDismissedKey = "prirovia.controller.remoteAfterRestartNoticeDismissed.v1";
    public RemoteAfterRestartPresentation RemoteAfterRestart =>
        UiPresentation.RemoteAfterRestart(services.Account.RemoteAfterRestart, remoteAfterRestartBusy);
    /// <summary>The local-info block under «This computer»: OS ·
    /// Architecture · Version · Account · Remote after restart · Support
    /// code, one label word per row.</summary>
    public IReadOnlyList<LocalInfoRow> LocalInfoRows
    {
        get
        {
            var rows = new List<LocalInfoRow>();
            var facts = services.ComputerFacts?.Invoke();
            if (facts is not null)
            {
                rows.Add(new LocalInfoRow(UiL10n.Text("device.info_system"), facts.System, Copy: false));
                rows.Add(new LocalInfoRow(UiL10n.Text("device.info_architecture"), facts.Architecture, Copy: false));
            }
            var about = services.App.About;
            rows.Add(new LocalInfoRow(UiL10n.Text("device.info_version"), UiPresentation.PriroviaVersion(about), Copy: false));
            if (SignedIn)
            {
                var account = Account.Title;
                // No row at all while the cached account has nobody to name.
                if (account is { Length: > 0 })
                    rows.Add(new LocalInfoRow(UiL10n.Text("device.info_account"), account, Copy: false));
            }
            // A null status from the presentation adds no row at all.
            if (UiPresentation.RemoteAfterRestartStatus(services.Account.RemoteAfterRestart, remoteAfterRestartBusy)
                is (var tone, var text))
                rows.Add(new LocalInfoRow(UiL10n.Text("connection.after_restart"), text, tone, Copy: false));
            if (UiPresentation.SupportCode(about.CandidateId) is { } code)
                rows.Add(new LocalInfoRow(UiL10n.Text("device.info_support_code"), code, Copy: true));
            return rows;
        }
    }
    /// <summary>
    /// The clipboard text and the toast both come from the same About data that the version row
    /// uses.
    /// </summary>
    public void CopyVersionInfo()
    {
        host.CopyText(UiPresentation.AboutClipboard(services.App.About));
        host.Toast(UiL10n.Text("about.version_copied"));
    }
    /// <summary>The devices-page attention bar, or null. One bar: the
    /// in-flight action's notice while its request runs, otherwise the
    /// first visible notice.</summary>
    public AttentionBarView? AttentionBar
    {
        get
        {
            if (Page != ShellPage.Devices || !SignedIn || DeviceRemoved || services.Account.LocalHost?.Phase != "ready") return null;
            return AttentionCandidates().FirstOrDefault();
        }
    }
    /// <summary>
    /// Remote-after-restart is yielded first and so outranks agent reminders. While either action
    /// runs, the stored in-flight bar is re-emitted with Busy set, so the view keeps showing the
    /// same bar even if the underlying state changes meanwhile.
    /// </summary>
    private IEnumerable<AttentionBarView> AttentionCandidates()
    {
        if (remoteAfterRestartBusy && attentionInFlight is { Source: "remote-after-restart" } working)
            yield return working with { Busy = true };
        else if (UiPresentation.RemoteAfterRestartNotice(services.Account.RemoteAfterRestart) is { } notice
            && notice.State != remoteAfterRestartDismissed)
            yield return notice;
        // A running reminders action ends the sequence, so the offer built from the latest view
        // cannot appear beside or instead of it.
        if (agentRemindersBusy && attentionInFlight is { Source: "agent-reminders" } reminders)
        {
            yield return reminders with { Busy = true };
            yield break;
        }
        if (UiPresentation.AgentRemindersNotice(services.AgentReminders?.View, Account) is { } offer)
            yield return offer;
    }
    /// <summary>
    /// Does nothing while a choice is running or when the reminders service is absent. Busy is
    /// raised before the await so the bar turns busy at once.
    /// </summary>
    public async Task ChooseAgentRemindersAsync(bool enabled)
    {
        if (agentRemindersBusy || services.AgentReminders is not { } reminders) return;
        agentRemindersBusy = true;
        Raise();
        try
        {
            var view = await reminders.ChooseAsync(enabled);
            // A problem is toasted only when enabling, so declining stays quiet.
            if (enabled && UiPresentation.AgentRemindersProblem(view.Problem) is { } message) host.Toast(message);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            host.Toast(UiL10n.Text("settings.save_failed"));
        }
        finally
        {
            // Cleared in finally so a failed choice never leaves the bar stuck busy.
            agentRemindersBusy = false;
            Raise();
        }
    }
    public bool AgentRemindersBusy => agentRemindersBusy;
    /// <summary>
    /// Re-reads the bar at the moment of the click and ignores a busy or missing one. A Source
    /// other than the two handled runs nothing but still clears and re-renders.
    /// </summary>
    public async Task AttentionBarActionAsync()
    {
        var bar = AttentionBar;
        if (bar is null || bar.Busy) return;
        // Stored before the await so AttentionCandidates keeps showing this bar as busy while its
        // request runs.
        attentionInFlight = bar;
        try
        {
            switch (bar.Source)
            {
                case "remote-after-restart":
                    await RemoteAfterRestartActionAsync();
                    break;
                case "agent-reminders":
                    await ChooseAgentRemindersAsync(true);
                    break;
            }
        }
        finally
        {
            attentionInFlight = null;
            Raise();
        }
    }
    /// <summary>
    /// Only a dismissible bar that is not busy can be closed.
    /// </summary>
    public void DismissAttentionBar()
    {
        var bar = AttentionBar;
        if (bar is null || !bar.Dismissible || bar.Busy) return;
        if (bar.Source == "remote-after-restart")
        {
            // Kept in memory even when persisting fails, so the notice stays hidden for this
            // session and a toast reports the failed save.
            remoteAfterRestartDismissed = bar.State;
            if (!SaveRemoteAfterRestartDismissal(bar.State))
                host.Toast(UiL10n.Text("settings.save_failed"));
        }
        else if (bar.Source == "agent-reminders")
        {
            // Declining runs asynchronously; the in-flight bar keeps showing busy until
            // DeclineAgentReminders clears it, and ChooseAgentRemindersAsync raises its own
            // renders, so this path returns without Raise.
            attentionInFlight = bar;
            _ = DeclineAgentReminders();
            return;
        }
        Raise();
    }
    /// <summary>
    /// Runs at construction and on every service change. Once the feature reaches ready, the stored
    /// dismissal is dropped, so a later problem state shows its notice again. The empty value
    /// written here reads back as no dismissal.
    /// </summary>
    private void ForgetRemoteAfterRestartDismissalWhenReady()
    {
        if (remoteAfterRestartDismissed == null
            || services.Account.RemoteAfterRestart?.Phase != "ready") return;
        remoteAfterRestartDismissed = null;
        SaveRemoteAfterRestartDismissal("");
    }
    private async Task DeclineAgentReminders()
    {
        try
        {
            await ChooseAgentRemindersAsync(false);
        }
        finally
        {
            attentionInFlight = null;
            Raise();
        }
    }
    /// <summary>
    /// Returns false on any write failure except out-of-memory, which still propagates.
    /// </summary>
    private bool SaveRemoteAfterRestartDismissal(string phase)
    {
        try
        {
            services.Settings.WriteRendererValue(RemoteAfterRestartDismissedKey, phase);
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }
    /// <summary>
    /// Lists only live host entries other than this computer. A terminal-only host is labelled with
    /// the terminal title and stays enabled. Any other host whose authorization is «waiting» shows
    /// the connecting label with Connect disabled. Every remaining host gets a plain Connect.
    /// </summary>
    public IReadOnlyList<DeviceRowView> DeviceRows
    {
        get
        {
            if (!SignedIn) return [];
            // Your own other computers: the directory is the list and nothing
            // else. This computer lives on «This computer».
            var own = services.Account.LocalHost?.HostDeviceId;
            return services.Devices.Devices
                .Where(device => !device.Revoked && device.IsHost
                    && device.DeviceId != own)
                .Select(device =>
                {
                    var online = UiPresentation.AccountHostOnline(device);
                    var terminalOnly = UiPresentation.IsTerminalOnlyHost(device.Platform);
                    var establishing = !terminalOnly
                        && device.AuthorizationState == "waiting";
                    var connectState = terminalOnly ? UiL10n.Text("terminal.title")
                        : establishing ? UiL10n.Text("connection.connecting_long")
                        : UiL10n.Text("connection.connect");
                    return new DeviceRowView(
                        device.DeviceId,
                        UiPresentation.ComputerName(device.DisplayName),
                        UiPresentation.DevicePlatformLabel(device.Platform),
                        Online: online,
                        Laptop: device.Platform == "macos",
                        ConnectLabel: connectState,
                        ConnectEnabled: !establishing,
                        Selected: device.DeviceId == selectedDeviceId,
                        Checking: device.DeviceId == checkingDeviceId);
                })
                .ToList();
        }
    }
    /// <summary>
    /// Builds the full row list again just to count it.
    /// </summary>
    public string DeviceCount => UiL10n.Format("devices.count", DeviceRows.Count);
    /// <summary>
    /// Signed out with an unsettled status shows the reading placeholder. Any other signed-out
    /// status offers sign-in, or the unavailable text when the account is not configured. Signed in
    /// has no link at all.
    /// </summary>
    public (string Title, string Note, string? Link) EmptyState
    {
        get
        {
            if (!SignedIn)
            {
                return Account.Status switch
                {
                    AccountStatus.Unsettled => (UiL10n.Text("devices.empty_others"), UiL10n.Text("devices.sync_other"), UiL10n.Text("common.reading")),
                    _ => (
                        UiL10n.Text("account.signed_out"),
                        UiL10n.Text("login.sync_hint"),
                        Account.Configured ? UiL10n.Text("login.title") : UiL10n.Text("common.unavailable")),
                };
            }
            return (UiL10n.Text("devices.empty_others"), UiL10n.Text("devices.sync_other"), null);
        }
    }
    /// <summary>The quiet status line beside the devices heading: the
    /// device-limit wording or a neutral refresh-failed line.</summary>
    public string? InlineStatus
    {
        get
        {
            // A device-limit answer outranks a generic refresh failure.
            if (services.Devices.RefreshLimit is (var kind, var limit))
                return AccountDeviceLimits.Message(kind, limit);
            return services.Devices.RefreshFailed ? UiL10n.Text("devices.refresh_failed") : null;
        }
    }
    public HostedControlView? HostedControl => services.Notifications.HostedControl;
    /// <summary>
    /// Shown only for a definite SignedOut status, not while the account is still unsettled.
    /// </summary>
    public bool Welcome => Page == ShellPage.Devices && Account.Status == AccountStatus.SignedOut && !DeviceRemoved;
    public (string Label, bool Enabled) WelcomeAction => Account.Configured
        ? (UiL10n.Text("login.register"), true) : (UiL10n.Text("common.unavailable"), false);
    /// <summary>The caption under the welcome side-card button: QR or SMS
    /// while QR login is reachable, otherwise SMS only.</summary>
    public string WelcomeCaption => QrLoginAvailable
        ? UiL10n.Text("login.qr_or_sms")
        : UiL10n.Text("login.sms_hint");
    public string VersionLine => UiL10n.Format("about.version", services.App.About.Version);
    /// <summary>
    /// Also the target when either login view model reports success. The alias read returns early
    /// when not signed in.
    /// </summary>
    public void ShowDevices()
    {
        Navigate(ShellPage.Devices);
        _ = ReadAliasesAsync();
    }
    /// <summary>
    /// Both reads are fire-and-forget, so the page renders first and updates when each one lands.
    /// </summary>
    public void ShowLocal()
    {
        Navigate(ShellPage.Local);
        _ = RefreshRemoteAfterRestartAsync();
        _ = ReadAliasesAsync();
    }
    /// <summary>This computer's own directory nickname. Null unless Account
    /// knows which directory entry is this computer.</summary>
    public DeviceAliasEntry? LocalAlias => services.Account.LocalHost?.HostDeviceId is { } own ? AliasOf(own) : null;
    public bool LocalRenameVisible => SignedIn && !DeviceRemoved && LocalAlias != null;
    /// <summary>The heading «This computer» shows: the nickname when one is
    /// set, otherwise the machine's own name.</summary>
    public string LocalComputerName => LocalAlias?.DisplayName ?? LocalHostName;
    /// <summary>The nickname row for a directory id — null until the map has
    /// been read, and null for any computer that is not in it.</summary>
    public DeviceAliasEntry? AliasOf(string deviceId) =>
        aliases?.FirstOrDefault(item => item.DeviceId == deviceId);
    /// <summary>Re-reads the nicknames so the heading and Local show what
    /// another device just did.</summary>
    private async Task ReadAliasesAsync()
    {
        if (!SignedIn) return;
        var saves = aliasSaves;
        // The freshest read is the one decided: a slower one issued before it
        // can never surface.
        var read = ++aliasReads;
        IReadOnlyList<DeviceAliasEntry>? entries;
        try { entries = await services.Devices.ReadAliasesAsync(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { entries = null; } // keeps the directory name
        // Any failure, overlapping save or newer applied read discards this one. Example: reads 1
        // and 2 are issued, 2 lands first and sets aliasReadApplied to 2, and then 1 lands with 1
        // < 2 and is dropped. A failed read leaves the previous aliases in place.
        if (entries is null || saves != aliasSaves || read < aliasReadApplied) return;
        aliasReadApplied = read;
        Remember(entries);
    }
    /// <summary>
    /// Element-wise equality uses the entry type's own Equals; a genuinely changed list replaces
    /// the old one and renders.
    /// </summary>
    private void Remember(IReadOnlyList<DeviceAliasEntry> entries)
    {
        // A repeat read, or the just-saved set coming back, adds nothing the
        // open page is not already showing.
        if (entries == null || aliases is not null && entries.SequenceEqual(aliases)) return;
        aliases = entries;
        Raise();
    }
    /// <summary>The dialog's counter wording: trimmed rune count over the
    /// limit, flipping danger past it.</summary>
    public static (string Text, bool Error) AliasCounter(string? value) =>
        ($"{DeviceAliasContract.Characters(value)}/{32}",
            DeviceAliasContract.Characters(value) > 32);
    /// <summary>Name this computer — the same shared modal as the devices
    /// list, aimed at this install's own entry.</summary>
    public Task RenameLocalAsync() =>
        LocalRenameVisible && services.Account.LocalHost?.HostDeviceId is { } own
            ? RenameDeviceAsync(own) : Task.CompletedTask;
    /// <summary>Name a computer on the signed-in account.</summary>
    public async Task RenameDeviceAsync(string deviceId)
    {
        if (!SignedIn || DeviceRemoved || AliasOf(deviceId) is not { } entry) return;
        await host.FormAsync(new FormOptions(
            Title: UiL10n.Text("device.rename"),
            Body: [],
            Fields:
            [
                new FormField("", entry.DisplayName, entry.HostName, 256),
            ],
            Confirm: UiL10n.Text("common.save"),
            Accepts: values => DeviceAliasContract.TryNormalize(values[0], out _),
            Counter: values => AliasCounter(values[0]),
            Submit: async values =>
            {
                // Checked again here because the submitted value may differ from the one Accepts
                // last saw.
                if (!DeviceAliasContract.TryNormalize(values[0], out var value))
                    return UiL10n.Text("device.rename_failed");
                // The first bump voids any read already in flight; the finally bump voids one
                // started while this save was pending.
                aliasSaves++;
                IReadOnlyList<DeviceAliasEntry>? entries;
                try { entries = await services.Devices.SetAliasAsync(deviceId, value); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { entries = null; }
                finally { aliasSaves++; }
                if (entries is null) return UiL10n.Text("device.rename_failed");
                // The set returned by the save is applied directly instead of waiting for a
                // re-read.
                Remember(entries);
                return null;
            }));
    }
    /// <summary>
    /// Used fire-and-forget; any exception is dropped here so the discarded task carries no fault.
    /// </summary>
    private async Task RefreshRemoteAfterRestartAsync()
    {
        try { await services.Account.RefreshRemoteAfterRestartAsync(); } catch { }
    }
    /// <summary>
    /// Runs only when the presentation currently offers a button and no request is running; busy is
    /// raised around the request so the badge and bar show it.
    /// </summary>
    public async Task RemoteAfterRestartActionAsync()
    {
        if (remoteAfterRestartBusy || RemoteAfterRestart?.Button is null) return;
        remoteAfterRestartBusy = true;
        Raise();
        try { await services.Account.AuthorizeRemoteAfterRestartAsync(); }
        catch { /* the badge/notice update when the paired refresh lands */ }
        finally
        {
            remoteAfterRestartBusy = false;
            Raise();
        }
    }
    /// <summary>
    /// Section is set before Navigate raises Changed, so PageTitle is already correct on that
    /// render. An existing settings model is reused only while it survives on Settings or
    /// QuickReplies.
    /// </summary>
    public void OpenSettings(SettingsSection section)
    {
        Section = section;
        settings ??= new SettingsViewModel(services, host, this);
        settings.Load(section);
        Navigate(ShellPage.Settings);
        // The same facts «This computer» shows — open fresh instead of showing
        // whatever an earlier visit left behind.
        if (section == SettingsSection.General) _ = RefreshRemoteAfterRestartAsync();
        // Plans are re-read only for the account section and only when signed in.
        if (section == SettingsSection.Account && SignedIn) _ = RefreshPlansAsync();
    }
    /// <summary>
    /// Ignored when signed in or when the account is not configured. Children are built once per
    /// login visit, since Navigate discards them on leaving. Each visit therefore opens on the QR
    /// tab when QR is available.
    /// </summary>
    public void OpenLogin()
    {
        if (SignedIn || !Account.Configured) return;
        if (login is null)
        {
            login = new LoginViewModel(services.Account, services.Clock);
            login.Changed += OnChildChanged;
            login.SignedIn += (_, _) => ShowDevices();
            LoginTab = LoginTab.Code;
            if (QrLoginAvailable && services.QrLogin is { } client)
            {
                qrLogin = new QrLoginViewModel(client, services.Clock);
                qrLogin.Changed += OnQrChanged;
                qrLogin.SignedIn += (_, _) => ShowDevices();
                LoginTab = LoginTab.Qr;
            }
        }
        Navigate(ShellPage.Login);
        // Started after Navigate so the QR flow runs only once the login page is current.
        if (LoginTab == LoginTab.Qr) qrLogin?.Start();
    }
    public void SelectLoginTab(LoginTab tab)
    {
        // Ignored off the login page, for a QR choice the page does not offer, and for the tab
        // already selected.
        if (Page != ShellPage.Login || tab == LoginTab.Qr && !LoginTabs || tab == LoginTab) return;
        LoginTab = tab;
        // Stopping on leave keeps the QR refresh timer off while nobody is
        // watching the code.
        if (tab == LoginTab.Qr) qrLogin!.Start(); else qrLogin?.Stop();
        Raise();
    }
    public void OpenQuickReplies()
    {
        if (quickReplies is null)
        {
            quickReplies = new QuickReplyManagerViewModel(services.Settings, host);
            quickReplies.Changed += OnChildChanged;
        }
        Navigate(ShellPage.QuickReplies);
    }
    /// <summary>
    /// Quick replies return to Settings. An open settings child closes without leaving the page.
    /// Everything else returns to Devices.
    /// </summary>
    public void Back()
    {
        if (Page == ShellPage.QuickReplies)
        {
            Navigate(ShellPage.Settings);
            return;
        }
        if (Page == ShellPage.Settings && settings?.Child is { } child && child != SettingsChild.None)
        {
            settings.CloseChild();
            Raise();
            return;
        }
        Navigate(ShellPage.Devices);
    }
    /// <summary>
    /// Everything the target page does not use is released on each call, including repeat
    /// navigation to the same page.
    /// </summary>
    private void Navigate(ShellPage page)
    {
        // True only when arriving on Devices from another page, which triggers a throttled
        // activation read.
        var wasDevices = page == ShellPage.Devices && Page != ShellPage.Devices;
        Page = page;
        // Leaving Settings drops its page so the next visit builds it fresh.
        if (page != ShellPage.Settings && page != ShellPage.QuickReplies) { settings?.Dispose(); settings = null; }
        if (page != ShellPage.Login && login is not null)
        {
            login.Changed -= OnChildChanged;
            login.Cancel();
            login = null;
        }
        if (page != ShellPage.Login && qrLogin is not null)
        {
            qrLogin.Changed -= OnQrChanged;
            qrLogin.Dispose();
            qrLogin = null;
        }
        if (page != ShellPage.QuickReplies && quickReplies is not null)
        {
            quickReplies.Changed -= OnChildChanged;
            quickReplies = null;
        }
        Raise();
        // Runs after Raise so the page switch renders before the refresh starts.
        if (wasDevices)
            PresenceTick(PresenceClock(), activated: true);
    }
    /// <summary>
    /// Unknown keys do nothing. check-update opens About first so the check's result appears on
    /// that page.
    /// </summary>
    public async Task RunShellMenuAsync(string key)
    {
        switch (key)
        {
            case "account": OpenSettings(SettingsSection.Account); break;
            case "sign-in": OpenLogin(); break;
            case "general": OpenSettings(SettingsSection.General); break;
            case "local": ShowLocal(); break;
            case "about":
                OpenSettings(SettingsSection.About);
                break;
            case "check-update":
                OpenSettings(SettingsSection.About);
                await services.App.CheckForUpdateAsync();
                break;
            case "sign-out": await ConfirmSignOutAsync(); break;
            case "quit": services.App.Quit(); break;
        }
    }
    /// <summary>
    /// Navigates only when the sign-out actually took effect; a cancelled confirm returns at once.
    /// </summary>
    public async Task ConfirmSignOutAsync()
    {
        if (!await host.ConfirmAsync(new ConfirmOptions(
            UiL10n.Text("account.sign_out_question"),
            [UiL10n.Text("account.sign_out_host"), UiL10n.Text("account.sign_in_restore")],
            UiL10n.Text("account.sign_out"), Danger: true))) return;
        await services.Account.SignOutAsync();
        if (!SignedIn) Navigate(ShellPage.Devices);
    }
    /// <summary>
    /// Ctrl+, opens general settings from any page. Escape goes Back from every page except
    /// Devices. F5 refreshes the device list unless the welcome view is shown. Returns whether the
    /// key was used.
    /// </summary>
    public bool HandleKey(string key, bool control)
    {
        if (control && key == ",")
        {
            OpenSettings(SettingsSection.General);
            return true;
        }
        if (key == "Escape" && Page is ShellPage.Local or ShellPage.Settings or ShellPage.Login or ShellPage.QuickReplies)
        {
            Back();
            return true;
        }
        if (key == "F5" && Page == ShellPage.Devices && !Welcome)
        {
            _ = RefreshAsync();
            return true;
        }
        return false;
    }
    /// <summary>
    /// A call during a running refresh gets that same task instead of starting a second one.
    /// </summary>
    public Task RefreshAsync()
    {
        if (!refreshInFlight.IsCompleted) return refreshInFlight;
        var refresh = RefreshCoreAsync();
        refreshInFlight = refresh;
        return refresh;
    }
    /// <summary>The steady refresh for the devices page: live while the device
    /// list is on screen and signed in, at most one refresh in flight. Returns
    /// whether one started.</summary>
    public bool PresenceTick(DateTimeOffset now, bool activated)
    {
        if (!SignedIn || Page != ShellPage.Devices || refreshing) return false;
        // Foreground opens read at most once per throttle window; the steady
        // interval remains the source of periodic «Online».
        var interval = activated ? PresenceActivationThrottle : PresenceRefreshInterval;
        // A clock earlier than the last read fails the now >= last test, so it reads instead of
        // waiting out a backwards jump.
        if (lastPresenceRead is { } last && now >= last && now - last < interval) return false;
        lastPresenceRead = now;
        _ = PresenceTickAsync();
        return true;
    }
    /// <summary>
    /// Any fault is caught here because nothing awaits the ticker's task.
    /// </summary>
    private async Task PresenceTickAsync()
    {
        try { await RefreshAsync(); }
        catch (Exception)
        {
            // The refresh itself has already reported the failure.
        }
    }
    /// <summary>
    /// The flag is cleared and Changed raised in finally, so a failed refresh still re-renders and
    /// releases PresenceTick.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        refreshing = true;
        try
        {
            await services.Devices.RefreshAsync();
            // Only a successful refresh counts as a fresh directory read.
            if (!services.Devices.RefreshFailed) lastDirectoryRead = PresenceClock();
        }
        finally
        {
            refreshing = false;
            Raise();
        }
    }
    public static string OfflineToast => UiL10n.Text("connection.offline_toast");
    public string? CheckingDeviceId => checkingDeviceId;
    /// <summary>
    /// Connects an online row directly. An offline row is first re-checked unless the directory was
    /// read within PresenceFreshFor. Returns Offline with one toast if the row is still offline
    /// afterwards, and Ignored for a busy check, a missing row or a disabled Connect.
    /// </summary>
    public async Task<DeviceActivation> ActivateDeviceAsync(string deviceId)
    {
        if (checkingDeviceId is not null) return DeviceActivation.Ignored;
        var row = DeviceRows.FirstOrDefault(item => item.DeviceId == deviceId);
        if (row is null) return DeviceActivation.Ignored;
        // A remembered offline answer expires: the machine may have come back.
        if (!row.Online)
        {
            var now = PresenceClock();
            // Example: a successful read at 12:00:00 and a click at 12:00:03 trust the offline
            // answer; a click at 12:00:06, or with no read yet, waits for a refresh first.
            if (lastDirectoryRead is not { } read || now < read || now - read >= PresenceFreshFor)
            {
                // Wait for current presence before choosing destination. Refresh
                // failure or a slow request falls through to the refreshed row's
                // current connect destination.
                checkingDeviceId = deviceId;
                Raise();
                try
                {
                    var refresh = RefreshAsync();
                    // Waits for the refresh or one second, whichever comes first; a slow refresh
                    // keeps running and updates the list when it lands.
                    await Task.WhenAny(refresh, Task.Delay(OfflineCheckTimeout));
                    // Reading the fault in this continuation marks it observed, since this task is
                    // otherwise abandoned after the timeout.
                    _ = refresh.ContinueWith(
                        task => task.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                finally
                {
                    checkingDeviceId = null;
                    Raise();
                }
                // Re-read because the refresh may have changed or removed the row.
                row = DeviceRows.FirstOrDefault(item => item.DeviceId == deviceId);
                if (row is null) return DeviceActivation.Ignored;
            }
            if (!row.Online)
            {
                // The offline row has no Connect button, so a row activation
                // changes nothing and says so once.
                host.Toast(OfflineToast);
                return DeviceActivation.Offline;
            }
        }
        if (!row.ConnectEnabled) return DeviceActivation.Ignored;
        Connect(deviceId);
        return DeviceActivation.Connected;
    }
    public void Select(string deviceId)
    {
        selectedDeviceId = deviceId;
        Raise();
    }
    /// <summary>
    /// Re-checks the current row, so a click on a stale, offline or still-establishing row does
    /// nothing. Terminal-only hosts open the terminal instead of a remote session.
    /// </summary>
    public void Connect(string deviceId)
    {
        var row = DeviceRows.FirstOrDefault(item => item.DeviceId == deviceId);
        if (row is null || !row.Online || !row.ConnectEnabled) return;
        if (IsTerminalOnly(deviceId)) { OpenTerminal(deviceId); return; }
        services.Launcher.OpenRemoteSession(deviceId);
        FeedbackRequested?.Invoke(this, new OperationFeedback(UiL10n.Text("connection.window_open"), UiL10n.Text("connection.result_in_window"), TimeSpan.FromMilliseconds(1800)));
    }
    /// <summary>An embedding host may subscribe to show the Terminal window
    /// in its own scene instead of the launcher opening it.</summary>
    public event EventHandler<string>? TerminalRequested;
    /// <summary>
    /// A subscriber takes over completely; only without one does the launcher open the terminal.
    /// </summary>
    public void OpenTerminal(string deviceId)
    {
        if (TerminalRequested is { } requested) requested(this, deviceId);
        else services.Launcher.OpenTerminal(deviceId);
    }
    /// <summary>
    /// An id not in the directory passes a null platform.
    /// </summary>
    private bool IsTerminalOnly(string deviceId) =>
        UiPresentation.IsTerminalOnlyHost(services.Devices.Devices.FirstOrDefault(item => item.DeviceId == deviceId)?.Platform);
    public event EventHandler<string>? PortMappingRequested;
    public event EventHandler<(string DeviceId, int Port)>? PortMappingPortRequested;
    /// <summary>The Port Mapping command's enabled state: both the window
    /// subscription and the data sessions must be present.</summary>
    public bool PortMappingAvailable => PortMappingPortRequested is not null
        && services.DataSessions is not null;
    /// <summary>Open Port Mapping already on one port. The id-only event remains
    /// the no-port path, so an embedding that subscribes to both keeps both.</summary>
    public void OpenPortMapping(string deviceId, int port)
    {
        if (PortMappingPortRequested is { } requested) requested(this, (deviceId, port));
    }
    /// <summary>
    /// An unknown id gets an empty menu. The first menu opened before aliases exist starts a read,
    /// so rename is offered only once that read has landed.
    /// </summary>
    public IReadOnlyList<MenuItemView> DeviceMenu(string deviceId)
    {
        if (services.Devices.Devices.FirstOrDefault(item => item.DeviceId == deviceId) is not { } device) return [];
        if (aliases == null) _ = ReadAliasesAsync();
        return UiPresentation.DeviceMenu(
            device,
            UiPresentation.AccountHostOnline(device),
            services.DataSessions is not null,
            SignedIn && !DeviceRemoved && AliasOf(deviceId) != null);
    }
    public async Task RunDeviceMenuAsync(string deviceId, string key)
    {
        if (services.Devices.Devices.FirstOrDefault(item => item.DeviceId == deviceId) is not { } device) return;
        // Terminal-only hosts accept only connect, restart and shutdown; every other key is
        // ignored for them.
        if (UiPresentation.IsTerminalOnlyHost(device.Platform) && key is not ("connect" or "restart" or "shutdown")) return;
        switch (key)
        {
            case "connect": Connect(deviceId); break;
            case "terminal": services.Launcher.OpenTerminal(deviceId); break;
            case "port-mapping": PortMappingRequested?.Invoke(this, deviceId); break;
            case "restart": await PowerAsync(device, false); break;
            case "shutdown": await PowerAsync(device, true); break;
            case "rename": await RenameDeviceAsync(deviceId); break;
            case "copy-name": host.CopyText(device.DisplayName); break;
            case "refresh": await RefreshAsync(); break;
            case "delete": await DeleteAsync(device); break;
        }
    }
    /// <summary>
    /// Only an offline host can be removed. The same check is handed over as eligible, so the
    /// removal flow re-tests the current entry rather than the snapshot passed in.
    /// </summary>
    public Task DeleteAsync(AccountDevice device)
    {
        bool offline() => services.Devices.Devices.FirstOrDefault(
            item => item.DeviceId == device.DeviceId) is { } current
            && !UiPresentation.AccountHostOnline(current);
        if (!offline()) return Task.CompletedTask;
        return LoginDeviceRemoval.RunAsync(
            services, host, device.DisplayName, "desktop",
            eligible: offline,
            remove: () => services.Devices.DeleteAsync(device.DeviceId));
    }
    /// <summary>
    /// Requires an account id, a supported platform and no sheet already open. The sheet step sends
    /// the command over a data session when one exists, or through the launcher otherwise. It
    /// returns null once accepted, or a step carrying the outcome text.
    /// </summary>
    public async Task PowerAsync(AccountDevice device, bool shutdown)
    {
        var accountId = Account.AccountId;
        if (accountId is null || !DevicePowerRun.Platform(device.Platform) || powerSheetOpen) return;
        var action = shutdown ? "shutdown" : "restart";
        var copy = DevicePowerRun.Copy(action, device.DisplayName);
        var confirm = new ConfirmOptions(
            copy.dialog,
            [UiL10n.Text("power.unsaved"), shutdown ? UiL10n.Text("power.shutdown_hint") : UiL10n.Text("power.disconnect_hint")],
            copy.confirm, Danger: true);
        // Cancelled when the account id changes mid-sheet, so the sheet never acts for a different
        // account.
        using var dismiss = new CancellationTokenSource();
        void accountChanged(object? sender, EventArgs e)
        {
            if (Account.AccountId != accountId) dismiss.Cancel();
        }
        services.Account.Changed += accountChanged;
        powerSheetOpen = true;
        DevicePowerRun? run = null;
        PowerResult? legacy = null;
        DevicePowerOutcome? accepted = null;
        try
        {
            await host.SheetAsync(confirm, async progress =>
            {
                // Re-checked at each step in case the account changed after the sheet opened.
                if (Account.AccountId != accountId) return null;
                progress(new SheetStep(UiL10n.Text("connection.connecting_computer")));
                // The data session carries the command when there is one; the
                // launcher is the fallback otherwise.
                if (services.DataSessions is { } sessions)
                {
                    // When the step runs again, the same run is reused. If its phase is unknown,
                    // it asks for status instead of sending the command a second time.
                    var recover = run?.Phase == "unknown";
                    run ??= new DevicePowerRun(
                        sessions,
                        new DevicePowerHost(device.DeviceId, device.DisplayName, device.Platform),
                        action,
                        message => progress(new SheetStep(message, null, false, UiL10n.Text("common.close"))));
                    var outcome = recover ? await run.StatusAsync() : await run.RunAsync();
                    if (outcome.Kind == "accepted") accepted = outcome;
                    return outcome.Kind == "accepted" ? null : new SheetStep(
                        outcome.Message,
                        outcome.Kind == "unknown" ? UiL10n.Text("power.check_result") : null,
                        outcome.Kind == "not-executed",
                        UiL10n.Text("common.close"));
                }
                // The launcher result is cached, so a repeated step reuses the first answer
                // instead of sending another power request.
                legacy ??= await services.Launcher.RequestPowerAsync(device.DeviceId, shutdown);
                var legacyOutcome = legacy.Outcome switch
                {
                    PowerOutcome.Done => new DevicePowerOutcome("accepted", copy.success),
                    PowerOutcome.Uncertain => new DevicePowerOutcome("unknown", UiL10n.Text("power.pending")),
                    _ => new DevicePowerOutcome("not-executed", legacy.Message ?? UiL10n.Text("power.not_executed")),
                };
                if (legacyOutcome.Kind == "accepted") accepted = legacyOutcome;
                return legacyOutcome.Kind == "accepted" ? null : new SheetStep(
                    legacyOutcome.Message,
                    legacyOutcome.Kind == "unknown" ? UiL10n.Text("power.check_result") : null,
                    legacyOutcome.Kind == "not-executed", UiL10n.Text("common.close"));
            }, dismiss.Token);
        }
        finally { services.Account.Changed -= accountChanged; powerSheetOpen = false; }
        // The accepted outcome is toasted only after the sheet and its account handler have been
        // released.
        if (accepted is null) return;
        host.Toast(accepted.Message);
        // The host drops off a moment later; render again once it has had
        // time to go down.
        await Task.Delay(1000);
        Raise();
    }
    /// <summary>
    /// A commerce refresh starts only when the signed-in account's commerce state is idle, failed
    /// or unset and nothing is loading.
    /// </summary>
    public void OpenPlans()
    {
        host.OpenPlans();
        var wasUnknown = Account is { SignedIn: true, CommerceLoading: false, CommercePhase: "idle" or "failed" or null };
        if (wasUnknown) _ = services.Account.RefreshCommerceAsync();
    }
    /// <summary>Re-read the plan while signed in, throttled the same way the
    /// devices page is: a burst of activations owes one read.</summary>
    public bool MembershipTick(DateTimeOffset now)
    {
        if (!SignedIn) return false;
        if (lastMembershipRead is { } last && now >= last && now - last < MembershipActivationThrottle)
            return false;
        lastMembershipRead = now;
        _ = RefreshPlansAsync();
        return true;
    }
    public static readonly TimeSpan MembershipActivationThrottle = TimeSpan.FromMinutes(2);
    /// <summary>A quiet plan re-read: failures other than cancellation are
    /// swallowed here.</summary>
    public async Task RefreshPlansAsync()
    {
        try { await services.Plans.RefreshAsync(); }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
    }
    public UpdatePrompt? UpdatePrompt => services.App.Update.Prompt;
    public void UpdatePromptShown() => services.App.UpdatePromptShown();
    public Task ConfirmUpdatePromptAsync() => services.App.ConfirmUpdatePromptAsync();
    /// <summary>
    /// Dismissing a critical prompt quits the application rather than hiding the prompt.
    /// </summary>
    public void DismissUpdatePrompt(UpdatePrompt prompt)
    {
        if (prompt.Kind == "critical") services.App.QuitForCriticalUpdate();
        else services.App.DismissUpdatePrompt();
    }
    /// <summary>
    /// Restart takes precedence over retry; with neither offered nothing runs.
    /// </summary>
    public async Task LocalHostActionAsync()
    {
        var presentation = LocalHost;
        if (presentation.RestartAction) await services.Account.RestartLocalHostAsync();
        else if (presentation.RetryAction) await services.Account.RetryLocalHostAsync();
    }
    /// <summary>
    /// Does nothing without a hosted control or when its presentation has the action disabled.
    /// </summary>
    public async Task DisconnectHostedControlAsync()
    {
        if (HostedControl is not { } hosted || !UiPresentation.HostedControl(hosted).Enabled) return;
        await services.Notifications.DisconnectHostedControlAsync(hosted.Token);
    }
    private void OnToastRequested(object? sender, string text) => host.Toast(text);
    // A sign-out while the account page is open navigates away instead of
    // raising a separate render first.
    private void OnServiceChanged(object? sender, EventArgs e)
    {
        var signedOut = wasSignedIn && !SignedIn;
        wasSignedIn = SignedIn;
        ForgetRemoteAfterRestartDismissalWhenReady();
        if (signedOut && Page == ShellPage.Settings && Section == SettingsSection.Account)
            Navigate(ShellPage.Devices);
        else Raise();
    }
    private void OnChildChanged(object? sender, EventArgs e) => Raise();
    /// <summary>
    /// The view model's own phase decides the fallback, so a QR flow going unavailable mid-visit
    /// moves the page to the code tab.
    /// </summary>
    private void OnQrChanged(object? sender, EventArgs e)
    {
        // When QR login becomes unavailable the page falls back to the code tab.
        if (qrLogin?.Phase == QrLoginPhase.Unavailable) LoginTab = LoginTab.Code;
        Raise();
    }
    /// <summary>
    /// Internal so child view models built with this shell can trigger a re-render.
    /// </summary>
    internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Children are released but not nulled, so the object should not be used after disposal.
    /// </summary>
    public void Dispose()
    {
        services.Account.Changed -= OnServiceChanged;
        services.Devices.Changed -= OnServiceChanged;
        services.Notifications.HostedControlChanged -= OnServiceChanged;
        services.Notifications.ToastRequested -= OnToastRequested;
        services.App.UpdateChanged -= OnServiceChanged;
        if (services.AgentReminders is { } reminders) reminders.Changed -= OnServiceChanged;
        settings?.Dispose();
        login?.Cancel();
        qrLogin?.Dispose();
    }
}

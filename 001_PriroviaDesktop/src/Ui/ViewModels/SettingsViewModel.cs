/*
 * SettingsViewModel keeps what the settings page shows and the state of its child subpages. Load
 * reads stored preferences through services.Settings, and Toggle writes them back one switch at a
 * time. Switch state lives in immutable SwitchView records that are replaced, never mutated, and
 * each visible change ends in shell.Raise so the shell re-renders. Until Load runs, the switches
 * show their field defaults. Child models (login devices, connection records, feedback, referral)
 * are created by Load or OpenChild and dropped by Load or CloseChild; Dispose removes the update
 * subscription made in the constructor.
 */
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Diagnostics;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.Session;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>Settings page display switch state.</summary>
public sealed record SwitchView(bool Checked, bool Busy = false, bool Enabled = true);

/// <summary>Settings display model: startup/bypass switch state, version/about copy, update-check
///  trigger, 退出登录/更多设置/入口 and the child subpages.</summary>
public sealed class SettingsViewModel : IDisposable
{
    private readonly UiServices services;
    private readonly IUiHost host;
    private readonly MainShellViewModel shell;

    /// <summary>
    /// An expression-bodied property, so UiL10n looks the text up again on each access instead of
    /// caching it once.
    /// </summary>
    private static string SaveFailed => UiL10n.Text("settings.save_failed");

    /// <summary>
    /// These defaults apply only until Load replaces them with stored values; after that, every
    /// change swaps in a new record.
    /// </summary>
    public SwitchView LaunchAtLogin { get; private set; } = new(true);
    public SwitchView AutomaticRestore { get; private set; } = new(true);
    public SwitchView BypassVpn { get; private set; } = new(true);
    /// <summary>Robot idle motion. Default ON.</summary>
    public SwitchView RobotIdleMotion { get; private set; } = new(true);
    /// <summary>The robot switch. Default OFF.</summary>
    public SwitchView RobotEnabled { get; private set; } = new(false);
    /// <summary>设置-会话 隐私屏, persisted as prirovia.controller.privacyScreen.v1. Default OFF;
    ///  Checked = 隐藏内容.</summary>
    public SwitchView PrivacyScreen { get; private set; } = new(false);
    /// <summary>Web preview — default ON.</summary>
    public SwitchView WebPreview { get; private set; } = new(true);
    /// <summary>
    /// Backing fields for the two notification switches. The public properties pass them through
    /// PlanGated, so the stored Checked value is kept while Enabled may be overridden.
    /// </summary>
    private SwitchView desktopReminders = new(true);
    private SwitchView programNotifications = new(false);
    /// <summary>
    /// Toggle replaces these with the value WriteDiagnostic returns, so the in-memory state,
    /// including the ExpiresAt that DiagnosticCopy reads, always matches what was stored.
    /// </summary>
    public DiagnosticOptIn ConnectionDiagnostics { get; private set; } = DiagnosticOptIn.Disabled;
    public DiagnosticOptIn StatsOverlay { get; private set; } = DiagnosticOptIn.Disabled;

    internal SettingsViewModel(UiServices services, IUiHost host, MainShellViewModel shell)
    {
        this.services = services;
        this.host = host;
        this.shell = shell;
        // Dispose removes this handler; until then every update change raises the shell through
        // OnUpdateChanged.
        services.App.UpdateChanged += OnUpdateChanged;
    }

    /// <summary>
    /// Only Load sets Section. Child names the open subpage, and is None while the section's main
    /// page shows.
    /// </summary>
    public SettingsSection Section { get; private set; }
    public SettingsChild Child { get; private set; }
    private LoginDevicesViewModel? loginDevices;
    private FeedbackViewModel? feedback;
    private ReferralViewModel? referral;
    private ConnectionRecordsViewModel? connectionRecords;
    /// <summary>
    /// Set only by OpenLoginDevicesFromRecords, so CloseChild returns from login devices to the
    /// records rather than to the main page.
    /// </summary>
    private bool loginDevicesFromRecords;
    public LoginDevicesViewModel? LoginDevices { get { return loginDevices; } }
    public FeedbackViewModel? Feedback { get { return feedback; } }
    public ReferralViewModel? Referral { get { return referral; } }
    public ConnectionRecordsViewModel? ConnectionRecords { get { return connectionRecords; } }
    /// <summary>Signed-in and the account security service is available.</summary>
    public bool SecurityRowsVisible { get { return Account.SignedIn && services.AccountSecurity != null; } }

    /// <summary>Shown only while the automatic-restore switch is OFF.</summary>
    public string? AutomaticRestoreCopy =>
        AutomaticRestore.Checked ? null : UiL10n.Text("settings.auto_sign_in_off");

    /// <summary>Session-only, never persisted.</summary>
    public bool AdvancedNetworkOpen { get; set; }

    /// <summary>
    /// Read from the current BypassVpn record, so it follows each replacement Toggle makes.
    /// </summary>
    public string BypassVpnStatus => UiPresentation.BypassVpnStatus(BypassVpn.Checked);

    /// <summary>Quick replies: a COUNT, never contents.</summary>
    public int QuickReplyCount { get; private set; }
    /// <summary>
    /// Built from the count taken in Load; it changes only when Load runs again.
    /// </summary>
    public string QuickReplyButton => QuickReplies.ManageButton(QuickReplyCount);

    /// <summary>For a signed-in account without task notifications the 打开/关闭 controls are
    ///  DISABLED while the stored value renders frozen; signed-out controls stay editable.</summary>
    public SwitchView DesktopReminders
    {
        // The getter applies the plan lock on every read, and the setter stores the raw value.
        get => PlanGated(desktopReminders);
        private set => desktopReminders = value;
    }
    public SwitchView ProgramNotifications
    {
        get => PlanGated(programNotifications);
        private set => programNotifications = value;
    }
    /// <summary>
    /// A null TaskNotifications counts as available, so only an explicit false locks: signed in
    /// with null gives false, with false gives true, and a signed-out account is never locked.
    /// </summary>
    public bool TaskNotificationsUnavailable =>
        Account.SignedIn && (Account.TaskNotifications ?? true) == false;

    /// <summary>意图通知 note: the frozen switches carry this line, the Pro wording while
    ///  purchase is open.</summary>
    public string? TaskNotificationsNote => TaskNotificationsUnavailable
        ? (Account.PurchaseOpen ? TaskNotificationsProNote : TaskNotificationsFreeNote)
        : null;
    public static string TaskNotificationsFreeNote => UiL10n.Text("plans.alerts_free");
    public static string TaskNotificationsProNote => UiL10n.Text("plans.pro_available");

    /// <summary>
    /// The record copy keeps Checked and Busy and clears only Enabled, so a locked switch still
    /// shows its stored position.
    /// </summary>
    private SwitchView PlanGated(SwitchView view) =>
        TaskNotificationsUnavailable ? view with { Enabled = false } : view;

    /// <summary>智能体提醒 switch: checked while the stored consent is enabled, busy while the
    ///  shell works on it, disabled without the service, and frozen under the plan lock exactly
    ///  like the sibling switches.</summary>
    public SwitchView AgentReminders
    {
        // Checked needs the consent to equal "enabled". Without the service both Checked and
        // Enabled are false, and Busy comes from the shell.
        get => PlanGated(new SwitchView(services.AgentReminders?.View.Consent == "enabled", shell.AgentRemindersBusy, services.AgentReminders != null));
    }
    /// <summary>
    /// The plan note wins; otherwise a problem line shows only while the switch is checked.
    /// </summary>
    public string? AgentRemindersNote => TaskNotificationsNote
        ?? (AgentReminders.Checked ? UiPresentation.AgentRemindersProblem(services.AgentReminders?.View.Problem) : null);

    public (string Label, string Value) AboutLines => UiPresentation.AboutLines(services.App.About);
    public UpdateView Update => services.App.Update;
    /// <summary>备案按钮 text.</summary>
    public static string IcpText { get => UiL10n.Text("legal.icp_pending"); }
    public static string FootNote { get => UiL10n.Text("security.boundary"); }

    /// <summary>
    /// Expression-bodied, so each access reads a fresh snapshot from the shared account state.
    /// </summary>
    public AccountSnapshot Account => services.Account.Account; // via the UiServices-held account state

    // Signed-in → the account title (the phone-unavailable wording when empty); else the generic title.
    public string AccountTitle => Account.SignedIn
        ? ((Account.Title == "" ? UiL10n.Text("account.phone_unavailable") : Account.Title) ?? UiL10n.Text("account.title"))
        : UiL10n.Text("account.title");

    /// <summary>The 计划 label: the plan status reminder when there is one, else the current plan
    ///  name or the compare wording.</summary>
    public string PlansSummary
    {
        get
        {
            // The reminder is recomputed from the plan and the current time. A null or empty
            // reminder falls back to the tier name found in AccountPlans.Names, and then to the
            // compare wording, which includes prices only while purchase is open.
            var reminder = PlansPages.Reminder(services.Plans.Plan, services.Now);
            return string.IsNullOrEmpty(reminder)
                ? (Account.PlanTier is { } tier && Prirovia.Desktop.Account.AccountPlans.Names.TryGetValue(tier, out var name)
                    ? UiL10n.Format("plans.current", name)
                    : (Account.PurchaseOpen ? UiL10n.Text("plans.compare_prices") : UiL10n.Text("plans.compare")))
                : reminder;
        }
    }

    /// <summary>Whether the 计划 label shows a status reminder vs 当前计划 value.</summary>
    public bool PlansReminder
    {
        // Makes the same call as PlansSummary, so this is true exactly when that summary shows the
        // reminder.
        get { var r = PlansPages.Reminder(services.Plans.Plan, services.Now); return !string.IsNullOrEmpty(r); }
    }

    public MembershipBadgeView MembershipBadge => UiPresentation.MembershipBadge(Account);

    /// <summary>The login-devices entry summary; no count while the list is empty.</summary>
    public string LoginDevicesSummary
    {
        get
        {
            // A count of zero is passed as null, so the summary shows no number.
            int count = services.LoginDevices.Devices.Count;
            return Prirovia.Desktop.Account.LoginDevicesPresentation.EntrySummary(count > 0 ? count : null);
        }
    }

    // 退出登录: the shell owns the confirm and the sign-out sequence.
    public Task SignOutAsync() => shell.ConfirmSignOutAsync();

    public void ManageQuickReplies() => shell.OpenQuickReplies();

    /// <summary>
    /// No catch here: a failed refresh faults the returned task for the caller.
    /// </summary>
    public Task RetryCommerceAsync() => services.Account.RefreshCommerceAsync();
    public void CopyVersion()
    {
        // Copies the about text first, then confirms the copy with a toast.
        host.CopyText(UiPresentation.AboutClipboard(services.App.About));
        host.Toast(UiL10n.Text("about.version_copied"));
    }
    public Task CheckUpdateAsync() => services.App.CheckForUpdateAsync();
    public Task InstallUpdateAsync() => services.App.InstallUpdateAsync();
    public void OpenLink(string document) => host.OpenLegal(document); // legal-doc router

    /// <summary>Opens the 《计划》 page.</summary>
    public void OpenPlans() => host.OpenPlans();
    /// <summary>
    /// Update reads services.App.Update on each access, so re-rendering the shell is enough to show
    /// the new state.
    /// </summary>
    private void OnUpdateChanged(object? sender, EventArgs e) => shell.Raise();

    public void Load(SettingsSection section)
    {
        // Load always lands on the section's main page and drops any open child model.
        Section = section;
        Child = SettingsChild.None;
        loginDevices = null;
        loginDevicesFromRecords = false;
        connectionRecords = null;
        // CloseAsync on the old composer is started but not awaited.
        CloseFeedback();
        // Created only for a signed-in account section. It gets shell.Raise as its change
        // callback, so its async results re-render the shell.
        referral = section == SettingsSection.Account && Account.SignedIn ? new ReferralViewModel(services.Account, shell.Raise) : null;
        // Not awaited: Load returns at once, and the referral calls shell.Raise when its read
        // finishes.
        referral?.LoadAsync(); // the account page's on-page referral read
        var startup = services.Settings.ReadStartup();
        LaunchAtLogin = new SwitchView(startup.LaunchAtLogin);
        AutomaticRestore = new SwitchView(startup.AutomaticAccountRestore);
        BypassVpn = new SwitchView(services.Settings.ReadBypassVpn());
        WebPreview = new SwitchView(services.Settings.ReadWebPreview());
        RobotIdleMotion = new SwitchView(services.Settings.ReadRobotIdleMotion());
        RobotEnabled = new SwitchView(services.Settings.ReadRobotEnabled());
        // The private setter writes the backing field; the getter then applies the plan lock.
        DesktopReminders = new SwitchView(services.Settings.ReadDesktopReminders());
        var accountId = Account.AccountId;
        // Stored per account. Without an account id the switch is disabled, and Toggle refuses it
        // for the same reason.
        ProgramNotifications = new SwitchView(services.Settings.ReadProgramNotifications(accountId), false, accountId != null);
        // The id generator is passed for the loader's use. Only the shortcut count is kept, and
        // the second tuple item is discarded.
        var (quickReplyShortcuts, _) = QuickReplies.Load(
            services.Settings.ReadRendererValue("prirovia.controller.quickReplies.v2"),
            services.Settings.ReadRendererValue("prirovia.controller.customQuickReplies.v1"),
            () => Guid.NewGuid().ToString());
        QuickReplyCount = quickReplyShortcuts.Count;
        // Reads the same renderer value that Toggle writes as "on" or "off".
        PrivacyScreen = new SwitchView(SessionPresentation.PrivacyScreenEnabled(
            services.Settings.ReadRendererValue("prirovia.controller.privacyScreen.v1")));
        ConnectionDiagnostics = services.Settings.ReadDiagnostic(DiagnosticSwitch.ConnectionDiagnostics);
        StatsOverlay = services.Settings.ReadDiagnostic(DiagnosticSwitch.ConnectionStatsOverlay);
    }

    // 设置-渠道 状态 words: connection-diagnostics / stats-overlay.
    public string DiagnosticCopy(DiagnosticSwitch which) =>
        UiPresentation.DiagnosticCopy(which, (which == DiagnosticSwitch.ConnectionDiagnostics
            ? ConnectionDiagnostics : StatsOverlay).ExpiresAt);

    /// <summary>Flip one switch and PERSIST it. A persist failure toasts the sanitized "保存失败".</summary>
    public void Toggle(string key)
    {
        // Every case writes first and then replaces the record. If the write throws an
        // IOException, UnauthorizedAccessException or ArgumentException, the displayed switch
        // stays as it was and a toast appears. Other exceptions propagate.
        try
        {
            switch (key)
            {
            case "launch-at-login":
            {
                // StartupPreferences carries automatic restore first and launch-at-login second.
                // Both are written together, so the switch that is not changing passes its current
                // value.
                services.Settings.WriteStartup(new StartupPreferences(AutomaticRestore.Checked, !LaunchAtLogin.Checked));
                LaunchAtLogin = new SwitchView(!LaunchAtLogin.Checked);
                break;
            }
            case "automatic-restore":
            {
                services.Settings.WriteStartup(new StartupPreferences(!AutomaticRestore.Checked, LaunchAtLogin.Checked));
                AutomaticRestore = new SwitchView(!AutomaticRestore.Checked);
                break;
            }
            case "bypass-vpn":
            {
                bool next = !BypassVpn.Checked;
                services.Settings.WriteBypassVpn(next);
                BypassVpn = new SwitchView(next);
                break;
            }
            case "web-preview":
            {
                bool next = !WebPreview.Checked;
                services.Settings.WriteWebPreview(next);
                WebPreview = new SwitchView(next);
                break;
            }
            case "robot-enabled":
            {
                bool next = !RobotEnabled.Checked;
                services.Settings.WriteRobotEnabled(next);
                RobotEnabled = new SwitchView(next);
                break;
            }
            case "privacy-screen":
            {
                var next = !PrivacyScreen.Checked;
                services.Settings.WriteRendererValue("prirovia.controller.privacyScreen.v1", next ? "on" : "off");
                PrivacyScreen = new SwitchView(next);
                break;
            }
            case "robot-idle":
            {
                bool next = !RobotIdleMotion.Checked;
                services.Settings.WriteRobotIdleMotion(next);
                RobotIdleMotion = new SwitchView(next);
                break;
            }
            case "desktop-reminders":
            {
                // Under the plan lock the toggle is ignored, and this return also skips
                // shell.Raise.
                if (TaskNotificationsUnavailable) { return; }
                bool next = !DesktopReminders.Checked;
                services.Settings.WriteDesktopReminders(next);
                DesktopReminders = new SwitchView(next);
                break;
            }
            case "agent-reminders":
            {
                // Also refused while the shell is already working on the consent or the service is
                // absent.
                if (TaskNotificationsUnavailable || services.AgentReminders == null || shell.AgentRemindersBusy) { return; }
                // Not awaited. The shell owns the busy state and the write, and this path returns
                // before the Raise below.
                shell.ChooseAgentRemindersAsync(!AgentReminders.Checked);
                return;
            }
            case "program-notifications":
            {
                var accountId = Account.AccountId;
                if (accountId == null || TaskNotificationsUnavailable) { return; }
                bool next = !ProgramNotifications.Checked;
                services.Settings.WriteProgramNotifications(accountId, next);
                // Copying the record keeps the Enabled value that Load derived from the account
                // id.
                ProgramNotifications = ProgramNotifications with { Checked = next };
                break;
            }
            case "connection-diagnostics":
                // WriteDiagnostic returns the new opt-in state, which replaces the old one
                // directly.
                ConnectionDiagnostics = services.Settings.WriteDiagnostic(
                    DiagnosticSwitch.ConnectionDiagnostics, !ConnectionDiagnostics.Enabled);
                break;
            case "stats-overlay":
                StatsOverlay = services.Settings.WriteDiagnostic(
                    DiagnosticSwitch.ConnectionStatsOverlay, !StatsOverlay.Enabled);
                break;
            default:
                // An unknown key changes nothing and does not raise.
                return;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // After the toast, control falls through to shell.Raise.
            host.Toast(SaveFailed);
        }
        // Runs after a successful write and after a caught failure, but not after the early
        // returns above.
        shell.Raise();
    }

    /// <summary>Child openers. The 连接记录 route opens only while the security rows are visible.</summary>
    public void OpenChild(SettingsChild child)
    {
        // Connection records need a signed-in account and the security service; otherwise the call
        // does nothing at all.
        if (child == SettingsChild.ConnectionRecords && !SecurityRowsVisible) { return; }
        Child = child;
        if (child == SettingsChild.ConnectionRecords)
        {
            // OpenLoginDevicesFromRecords is passed as the route into login devices. LoadAsync
            // below is not awaited.
            connectionRecords = new ConnectionRecordsViewModel(services, host, shell.Raise,
                OpenLoginDevicesFromRecords, null);
            connectionRecords.LoadAsync();
        }
        if (child == SettingsChild.LoginDevices)
        {
            // Each open builds a fresh model. The device list lives in services.LoginDevices, and
            // the refresh is not awaited.
            loginDevices = new LoginDevicesViewModel(services.LoginDevices, host, services.Clock) { Services = services };
            services.LoginDevices.RefreshAsync();
        }
        if (child == SettingsChild.Feedback)
        {
            // shell.OpenLogin is passed so the composer can send a signed-out user to login.
            feedback = new FeedbackViewModel(services.App,
                () => { shell.Raise(); },
                shell.OpenLogin);
            feedback.OpenAsync();
        }
        // Child changes before this Raise, so the new subpage renders even while its load is still
        // running.
        shell.Raise();
    }

    /// <summary>Leaving a child.</summary>
    public void CloseChild()
    {
        // 体验期-卡 entry state is DROPPED on leave.
        if (Child == SettingsChild.Referral) { referral?.Leave(); }
        // Login devices opened from the connection records return to the records.
        if (Child == SettingsChild.LoginDevices && loginDevicesFromRecords && connectionRecords != null)
        {
            // Keeps the existing connection records model, so the records return without being
            // loaded again.
            loginDevicesFromRecords = false;
            loginDevices = null;
            Child = SettingsChild.ConnectionRecords;
            return;
        }
        // Every other close returns to the main page and drops all child models.
        Child = SettingsChild.None;
        loginDevices = null;
        loginDevicesFromRecords = false;
        connectionRecords = null;
        CloseFeedback();
    }

    private void OpenLoginDevicesFromRecords()
    {
        // Works only while the records subpage is open. The flag is set after OpenChild, which
        // leaves it untouched, and it matters only on close.
        if (Child != SettingsChild.ConnectionRecords) { return; }
        OpenChild(SettingsChild.LoginDevices);
        loginDevicesFromRecords = true;
    }

    /// <summary>Closes the current feedback composer instance.</summary>
    private void CloseFeedback()
    {
        // The field is cleared before closing, so Feedback reads null right away. CloseAsync is
        // not awaited.
        var instance = feedback;
        if (instance == null) { return; }
        feedback = null;
        instance.CloseAsync();
    }

    // ---- 导出 reads and delegating wrappers ----
    public bool ExportBusy { get; private set; }
    public async Task ExportDiagnosticsAsync()
    {
        // Ignores a second export while one is running.
        if (ExportBusy) { return; }
        ExportBusy = true;
        shell.Raise();
        try
        {
            // Local time supplies the default file name, and an en-US display language picks the
            // English name.
            var now = services.Now.LocalDateTime;
            var documents = KnownFolders.Downloads();
            bool english = DisplayLanguage.Resolved == "en-US";
            var request = new SaveFileRequest(
                UiL10n.Text("diagnostics.export_package"),
                DiagnosticPackage.DefaultPath(documents, now, english),
                UiL10n.Text("diagnostics.filter"),
                new SingleItemList<string>("zip"),
                null);
            // A null path means the save dialog was dismissed. The return still runs the finally,
            // which clears the busy flag.
            var destination = await host.ChooseSavePathAsync(request);
            if (destination == null) { return; }
            // A false result shows no toast, neither success nor failure.
            if (await services.App.ExportDiagnosticsAsync(destination))
            {
                host.Toast(UiL10n.Text("diagnostics.exported"));
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is not caught, but the finally still clears ExportBusy.
            host.Toast(UiL10n.Text("diagnostics.export_failed"));
        }
        finally
        {
            ExportBusy = false;
            shell.Raise();
        }
    }
    // ---- account-deletion presentation (the documented idle-gated chain) ----
    public bool DeletionBusy { get; private set; }
    public string DeletionLabel => AccountDeletion.ButtonLabel(Account);
    /// <summary>
    /// Deletion needs a signed-in account with deletion support and no run in progress.
    /// </summary>
    public bool DeletionEnabled => !DeletionBusy && Account.SignedIn && Account.AccountDeletionSupported;
    /// <summary>
    /// A tooltip shows only when the account does not support deletion.
    /// </summary>
    public string? DeletionTooltip => Account.AccountDeletionSupported ? null : AccountDeletion.UnsupportedTitle;

    /// <summary>Runs the idle-gated deletion chain with the view-owned busy flag.</summary>
    public async Task RunAccountDeletionAsync()
    {
        // DeletionEnabled also covers the busy flag, so a second run cannot start while one is in
        // progress.
        if (!DeletionEnabled) { return; }
        DeletionBusy = true;
        shell.Raise();
        try
        {
            // Exceptions from the chain propagate after the finally resets the busy flag and
            // raises.
            await AccountDeletion.RunAsync(services, host);
        }
        finally
        {
            DeletionBusy = false;
            shell.Raise();
        }
    }

    // ---- Apple-store subscription management ----
    public bool ManageSubscriptionBusy { get; private set; }

    /// <summary>The 管理 button handler — the action owns the busy flag through its
    ///  [finally]; a failed open toasts.</summary>
    public void ManageSubscription()
    {
        // The open call is synchronous, so the flag is set and cleared within this one call.
        if (ManageSubscriptionBusy) { return; }
        ManageSubscriptionBusy = true;
        try
        {
            // Opens the store's subscription page through the host; a thrown error becomes the
            // toast below.
            host.OpenExternal("https://apps.apple.com/account/subscriptions/");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            host.Toast(UiL10n.Text("plans.apple_manage_failed"));
        }
        finally
        {
            ManageSubscriptionBusy = false;
        }
    }

    public void Dispose()
    {
        // Undoes the constructor's subscription and closes any open feedback composer without
        // awaiting it.
        services.App.UpdateChanged -= OnUpdateChanged;
        CloseFeedback();
    }
}

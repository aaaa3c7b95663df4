using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;

namespace Prirovia.Desktop.App.Ui;

// The window's frame and the pages the shell model navigates to: welcome, login and settings.
public sealed partial class MainWindow
{
    /// <param name="startupBrand">Show the product splash until the window has settled.</param>
    public MainWindow(MainShellViewModel model, bool startupBrand)
    {
        // The model is stored first because the timers, handlers and renders below all read it.
        this.model = model;
        Resources.MergedDictionaries.Add(Theme.Shared);
        Title = UiL10n.Text("product.name");
        Icon = UiKit.AppIcon();
        Width = ContentWidth;
        Height = ContentHeight;
        MinWidth = MinContentWidth;
        MinHeight = MinContentHeight;
        MaxWidth = MaxContentWidth;
        MaxHeight = MaxContentHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = UiKit.B("Page");
        Foreground = UiKit.B("Text");
        FontFamily = UiKit.F("UiFont");
        // Layout rounding snaps element sizes to whole pixels, which keeps the thin borders sharp.
        UseLayoutRounding = true;
        // The whole window is client area; the self-drawn title row drags it.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = TitlebarHeight, ResizeBorderThickness = new Thickness(5),
            GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false
        });

        productName = UiKit.Text(Title, 13, "Muted");
        productName.Margin = new Thickness(14, 0, 0, 0);
        menuButton = UiKit.IconButton(UiKit.Icon(UiKit.MenuPath, 18), UiL10n.Text("window.menu"), OpenShellMenu, 32, "Hover", "Muted");
        menuButton.HorizontalAlignment = HorizontalAlignment.Right;
        // The menu sits inside CaptionHeight, where WindowChrome treats clicks as caption drags.
        // Without this flag the button would never receive clicks.
        WindowChrome.SetIsHitTestVisibleInChrome(menuButton, true);
        titlebar = new Grid { Height = TitlebarHeight };
        titlebar.Children.Add(productName);
        titlebar.Children.Add(menuButton);

        promoHost = new Border();
        pageHost = new ContentControl { Focusable = false };
        attentionCard = new Border { Visibility = Visibility.Collapsed };
        hostedCard = new Border { Visibility = Visibility.Collapsed };
        bottomCards = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 12, 12) };
        bottomCards.Children.Add(attentionCard);
        bottomCards.Children.Add(hostedCard);
        // The inset follows the card stack's height only while cards are shown, and 0 is passed
        // otherwise.
        bottomCards.SizeChanged += (_, _) => SetBottomInset(BottomCardsShown ? bottomCards.ActualHeight : 0);
        workspace = new Grid();
        workspace.Children.Add(pageHost);
        // The page host and the card stack share one cell, so the bottom-aligned cards overlay the
        // page.
        workspace.Children.Add(bottomCards);

        prompts = new PromptLayer();
        deviceColumn = new Grid();
        // Row 0 is fixed to the title bar height, row 1 sizes to the promo, and row 2 takes the
        // rest for the workspace.
        deviceColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TitlebarHeight) });
        deviceColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        deviceColumn.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(promoHost, 1);
        Grid.SetRow(workspace, 2);
        // The prompt layer spans all three rows and is added last, so it covers the title bar,
        // promo and workspace.
        Grid.SetRowSpan(prompts, 3);
        deviceColumn.Children.Add(titlebar);
        deviceColumn.Children.Add(promoHost);
        deviceColumn.Children.Add(workspace);
        deviceColumn.Children.Add(prompts);

        // The caption group spans both columns, so it stays at the window's top right while the
        // terminal panel widens the window.
        captionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumnSpan(captionButtons, 2);
        terminalScrim = new Border { Background = UiKit.Hex("#99000000"), Visibility = Visibility.Collapsed };
        Grid.SetColumn(terminalScrim, 1);
        root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // The second column starts at zero width, so the terminal side and its scrim take no space
        // until something widens it.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        root.Children.Add(deviceColumn);
        root.Children.Add(terminalScrim);
        // Added last so the caption buttons draw above both columns and the scrim.
        root.Children.Add(captionButtons);
        Content = root;
        BuildCaptionButtons();

        // The one-second timer is only created here, not started.
        secondTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        secondTimer.Tick += (_, _) => RenderHostedControl();
        // Presence refresh runs on its own interval from construction onward.
        presenceTimer = new DispatcherTimer { Interval = MainShellViewModel.PresenceRefreshInterval };
        presenceTimer.Tick += (_, _) => PresenceTick(false);
        presenceTimer.Start();
        // Activating the window refreshes presence at once (passing true) and runs a membership
        // check with the current UTC time, instead of waiting for the next tick.
        Activated += (_, _) =>
        {
            PresenceTick(true);
            model.MembershipTick(DateTimeOffset.UtcNow);
        };
        TerminalWorkAreas = Monitors.WorkAreas;
        model.Changed += OnModelChanged;
        model.TerminalRequested += (_, deviceId) => OpenTerminal(deviceId);
        model.FeedbackRequested += (_, feedback) => Toast(feedback.Title);
        DisplayLanguage.Changed += OnLanguageChanged;
        PreviewKeyDown += OnKey;
        Closed += OnClosed;
        // Native frame work waits for SourceInitialized, the first point at which the window has a
        // native handle.
        SourceInitialized += (_, _) => ApplyNativeFrame();
        // The robot waits for a visible window; the first render after showing places it.
        ContentRendered += (_, _) => Render();
        // Placement is restored before the splash and the first render.
        RestorePlacement();
        if (startupBrand) ShowStartupBrand();
        // An initial render fills the window before it is shown, and ContentRendered renders again
        // once it is visible.
        Render();
    }

    /// <summary>The signed-out devices page: the robot, the product, the sign-in action and the legal links.</summary>
    UIElement BuildWelcomePage()
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(28, 0, 28, 24) };
        var robot = UiKit.LaunchRobot(120);
        robot.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(robot);
        stack.Children.Add(Centered(UiKit.Text(UiL10n.Text("product.name"), 22, "Text", 1.3, FontWeights.SemiBold), 18));
        // The model supplies both the button text and whether the button can be pressed.
        var (label, enabled) = model.WelcomeAction;
        var start = new Button { Content = label, Style = UiKit.S("SolidPrimaryButton"), IsEnabled = enabled, Margin = new Thickness(0, 24, 0, 0) };
        start.Click += (_, _) => model.OpenLogin();
        stack.Children.Add(start);
        stack.Children.Add(Centered(UiKit.Text(model.WelcomeCaption, 12.5, "Muted"), 10));
        var legal = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        legal.Children.Add(Link(UiL10n.Text("legal.terms"), OpenTerms, 12));
        legal.Children.Add(UiKit.Text(" · ", 12, "Subtle"));
        legal.Children.Add(Link(UiL10n.Text("legal.privacy"), OpenPrivacy, 12));
        stack.Children.Add(legal);
        var version = Centered(UiKit.Text(model.VersionLine, 11, "Subtle"), 0);
        version.VerticalAlignment = VerticalAlignment.Bottom;
        version.Margin = new Thickness(0, 0, 0, 14);
        // All three share one cell: the glow sits behind, the stack is centred, and the version
        // line is pinned to the bottom over them.
        var page = new Grid();
        page.Children.Add(UiKit.Glow(40));
        page.Children.Add(stack);
        page.Children.Add(version);
        return page;
    }

    /// <summary>The sign-in page: the SMS form, or a choice between it and the QR code when QR sign-in is offered.</summary>
    UIElement BuildLoginPage()
    {
        // Without a login model the devices page is shown instead.
        if (model.Login is not { } login) return BuildDevicesPage();
        var body = new StackPanel();
        if (model.LoginTabs)
        {
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
            tabs.Children.Add(LoginTabButton(UiL10n.Text("login.sms"), model.LoginTab == LoginTab.Code, SelectSmsTab));
            tabs.Children.Add(LoginTabButton(UiL10n.Text("login.qr"), model.LoginTab == LoginTab.Qr, SelectQrTab));
            body.Children.Add(tabs);
        }
        // The QR card needs tabs offered, the QR tab selected and a QR model. If any is missing
        // the SMS form is shown, so a selected QR tab with no QR model still falls back to SMS.
        body.Children.Add(model.LoginTabs && model.LoginTab == LoginTab.Qr && model.QrLogin is { } qr
            ? BuildQrCard(qr)
            : BuildCodeForm(login, model.LoginTabs));
        // Called on every login build. The timer is shared and its handler is replaced, so
        // repeated calls keep one subscription.
        StartLoginTimer();
        return Page(PageHead(model.PageTitle), Scroll(body));
    }

    static Button LoginTabButton(string label, bool selected, Action click)
    {
        var text = UiKit.Text(label, 14, selected ? "Text" : "Muted", null, selected ? FontWeights.SemiBold : FontWeights.Normal);
        // The 2px bottom border is transparent when not selected, so selected and unselected tabs
        // have the same height.
        var button = Plain(new Border
        {
            Child = text, Padding = new Thickness(14, 6, 14, 6), BorderThickness = new Thickness(0, 0, 0, 2),
            BorderBrush = selected ? UiKit.B("Accent") : Brushes.Transparent
        }, click, label);
        button.Cursor = Cursors.Hand;
        return button;
    }

    /// <summary>Enter in the phone or code box runs the form's current step.</summary>
    static void Submit(Key key, LoginViewModel login)
    {
        // Enter is ignored while busy, so repeated presses start no extra requests from here. It
        // never asks for a resend.
        if (key == Key.Enter && !login.Busy) _ = login.ContinueAsync();
    }

    /// <summary>The settings page, or the settings child page that is open.</summary>
    UIElement BuildSettingsPage()
    {
        if (model.Settings is not { } settings) return BuildDevicesPage();
        // Child builders may set childHead. Resetting it first keeps a previous child's header off
        // this page.
        childHead = null;
        var body = new StackPanel();
        ConnectionRecordsViewModel? records = null;
        switch (settings.Child)
        {
            // Each child case also requires its model. If that model is null, the switch falls to
            // the default section page.
            case SettingsChild.LoginDevices when settings.LoginDevices is not null:
                BuildLoginDevices(body, settings);
                break;
            case SettingsChild.Licenses:
                BuildLicenses(body);
                break;
            case SettingsChild.Feedback when settings.Feedback is { } feedback:
                BuildFeedback(body, feedback);
                break;
            case SettingsChild.Referral when settings.Referral is { } referral:
                BuildReferral(body, settings, referral);
                break;
            case SettingsChild.ConnectionRecords when settings.ConnectionRecords is { } page:
                // Kept so scroll paging can be attached once the scroll viewer exists below.
                records = page;
                BuildConnectionRecords(body, settings, page);
                break;
            default:
                if (settings.Section == SettingsSection.About) BuildAbout(body, settings);
                else if (settings.Section == SettingsSection.Account) BuildAccountSettings(body, settings);
                else BuildGeneralSettings(body, settings);
                break;
        }
        var scroll = Scroll(body, settings: true);
        // Only the connection records child gets scroll-driven paging.
        if (records is not null) PageRecordsOnScroll(scroll, records);
        return Page(childHead ?? PageHead(model.PageTitle), scroll);
    }

    void BuildAccountSettings(StackPanel body, SettingsViewModel settings)
    {
        var account = new StackPanel { Margin = new Thickness(14, 10, 12, 10) };
        account.Children.Add(UiKit.Text(settings.AccountTitle, 15, "Text", 1.35));
        if (settings.MembershipBadge.Visible) account.Children.Add(MembershipLine(settings.MembershipBadge, settings));
        body.Children.Add(List(account));
        body.Children.Add(List(
            NavRow(UiL10n.Text("plans.title"), settings.PlansSummary, settings.OpenPlans),
            settings.SecurityRowsVisible ? NavRow(UiL10n.Text("account.devices"), settings.LoginDevicesSummary, () => settings.OpenChild(SettingsChild.LoginDevices)) : null,
            settings.SecurityRowsVisible ? RecordsRow(settings) : null,
            settings.Referral is { RowVisible: true } referral ? ReferralRow(referral, settings) : null));
        if (settings.Account.SignedIn)
        {
            var signOut = UiKit.Button(UiL10n.Text("account.sign_out"), "MiniButton", () => _ = settings.SignOutAsync());
            signOut.Foreground = UiKit.B("Danger");
            body.Children.Add(List(Row(UiL10n.Text("account.sign_out"), null, signOut)));
        }
    }

    void BuildGeneralSettings(StackPanel body, SettingsViewModel settings)
    {
        body.Children.Add(SectionLabel(UiL10n.Text("settings.startup")));
        body.Children.Add(List(
            SwitchRow(UiL10n.Text("settings.launch_at_login"), null, settings.LaunchAtLogin, "launch-at-login"),
            SwitchRow(UiL10n.Text("settings.auto_sign_in"), settings.AutomaticRestoreCopy, settings.AutomaticRestore, "automatic-restore")));
        body.Children.Add(SectionLabel(UiL10n.Text("settings.connection")));
        body.Children.Add(List(
            SwitchRow(UiL10n.Text("settings.bypass_vpn"), settings.BypassVpnStatus, settings.BypassVpn, "bypass-vpn"),
            SwitchRow(UiL10n.Text("settings.web_preview"), null, settings.WebPreview, "web-preview"),
            SwitchRow(UiL10n.Text("remote.privacy_screen"), null, settings.PrivacyScreen, "privacy-screen"),
            Row(UiL10n.Text("replies.manage"), null, UiKit.Button(settings.QuickReplyButton, "MiniButton", settings.ManageQuickReplies))));
        body.Children.Add(SectionLabel(UiL10n.Text("settings.notifications")));
        body.Children.Add(List(
            SwitchRow(UiL10n.Text("settings.desktop_reminders"), settings.TaskNotificationsNote, settings.DesktopReminders, "desktop-reminders"),
            SwitchRow(UiL10n.Text("settings.program_notifications"), settings.TaskNotificationsNote, settings.ProgramNotifications, "program-notifications"),
            SwitchRow(UiL10n.Text("settings.agent_reminders"), settings.AgentRemindersNote, settings.AgentReminders, "agent-reminders")));
        body.Children.Add(SectionLabel(UiL10n.Text("settings.robot")));
        body.Children.Add(List(
            SwitchRow(UiL10n.Text("settings.robot_enabled"), null, settings.RobotEnabled, "robot-enabled"),
            SwitchRow(UiL10n.Text("settings.robot_idle"), null, settings.RobotIdleMotion, "robot-idle",
                () => SetRobotIdleMotion(settings.RobotIdleMotion.Checked))));
    }

    /// <summary>A settings row with a switch that flips and stores one setting through the settings model.</summary>
    Grid SwitchRow(string title, string? detail, SwitchView view, string key, Action? toggled = null)
    {
        // The settings model is read once at build time. With a null model the toggle does
        // nothing, but the callback still runs.
        var settings = model.Settings;
        // A busy setting shows its switch disabled, just like a setting that is not enabled.
        return Row(title, detail, UiKit.Switch(view.Checked, view.Enabled && !view.Busy, title, () =>
        {
            settings?.Toggle(key);
            // The callback runs after Toggle, so it reads whatever state Toggle has already set.
            toggled?.Invoke();
        }));
    }

    /// <summary>A diagnostics switch; its detail says until when it stays on.</summary>
    Grid Switch(string title, DiagnosticSwitch which, DiagnosticOptIn optIn, string key)
    {
        var settings = model.Settings;
        // Unlike SwitchRow, this switch is always enabled.
        return Row(title, settings?.DiagnosticCopy(which),
            UiKit.Switch(optIn.Enabled, true, title, () => settings?.Toggle(key)));
    }

    /// <summary>One "all computers" / "this computer" segment of the connection records filter.</summary>
    static Button RecordsScopeChip(ConnectionRecordsViewModel page, string label, bool selected, bool thisComputer)
    {
        var chip = new Button
        {
            Content = UiKit.Text(label, 12, selected ? "Text" : "Muted"),
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            Background = selected ? UiKit.B("Selected") : Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Template = ChipTemplate(),
            Cursor = Cursors.Hand
        };
        AutomationProperties.SetName(chip, label);
        // Clicking the already selected chip does nothing, so the same filter is never reloaded.
        chip.Click += (_, _) => { if (!selected) _ = page.SetFilterAsync(thisComputer); };
        return chip;
    }

    /// <summary>One signed-in device: name, where and when, and a remove action for the others.</summary>
    UIElement LoginRow(LoginDeviceRow row)
    {
        var dot = UiKit.Dot(7, UiKit.B(row.Online ? "Accent" : "Offline"));
        dot.Margin = new Thickness(0, 0, 8, 0);
        var text = UiKit.Stack(Orientation.Vertical, UiKit.Text(row.Name, 14, "Text", 1.4), UiKit.Text(row.Subtitle, 12, "Muted", 1.4));
        // The current device shows a label instead of remove. The remove click looks up the login
        // devices page at click time and does nothing once that page has closed.
        UIElement trailing = row.Current
            ? UiKit.Text(UiL10n.Text("device.current"), 12, "Subtle")
            : UiKit.Button(UiL10n.Text("common.remove"), "MiniButton", () => { if (model.Settings?.LoginDevices is { } page) _ = page.RemoveAsync(row.DeviceId); });
        var line = UiKit.Columns([UiKit.Auto, UiKit.Star, UiKit.Auto], dot, text, trailing);
        line.Margin = new Thickness(14, 8, 12, 8);
        return line;
    }

    /// <summary>One fact about this computer; a copyable value gets a copy action.</summary>
    UIElement InfoRow(LocalInfoRow row)
    {
        var value = UiKit.Text(row.Value, 13, "Muted", 1.4);
        if (row.Tone is { } tone) value.Foreground = ToneBrush(tone);
        if (!row.Copy) return Row(row.Label, null, value);
        var copy = UiKit.IconButton(UiKit.Icon(UiKit.CopyPath, 16), UiL10n.Text("common.copy"), () =>
        {
            CopyText(row.Value);
            Toast(UiL10n.Text("common.copied"));
        }, 28, "Hover", "Muted");
        return Row(row.Label, null, value, copy);
    }

    /// <summary>The wake self-check: its readiness, and the individual checks when expanded.</summary>
    UIElement WakeRows()
    {
        // The report is refreshed on every build. While it is still null the row reads as loading,
        // the details button is disabled and no checks are listed.
        RefreshWakeReport();
        var report = wakeReport;
        var rows = new List<UIElement>
        {
            Row(UiL10n.Text("wake.title"), report is null ? UiL10n.Text("common.reading") : UiL10n.Text("wake." + report.Readiness),
                MiniButton(UiL10n.Text(wakeExpanded ? "common.collapse" : "common.details"), ToggleWake, report is not null))
        };
        if (wakeExpanded && report is not null)
            rows.AddRange(report.Checks.Select(check => (UIElement)Row(check.Key, UiL10n.Text("wake.check." + check.Value))));
        return List([.. rows]);
    }

    /// <summary>A referral that is bound: who it binds to and what it adds.</summary>
    void BuildReferralBinding(StackPanel body, ReferralViewModel referral)
    {
        var rows = referral.BindingRows.Select(row =>
        {
            var value = UiKit.Text(row.Value, 13, row.Pro ? "Accent" : "Muted", 1.4);
            // Only pro rows get the check icon before the value.
            if (!row.Pro) return (UIElement)Row(row.Label, null, value);
            var check = UiKit.Icon(ReferralCheckPath, 14, "Accent", 2);
            return Row(row.Label, null, check, value);
        }).ToArray();
        body.Children.Add(List(rows));
        var added = UiKit.Text(ReferralViewModel.AddedLabel, 12, "Subtle");
        added.Margin = new Thickness(6, 0, 6, 0);
        body.Children.Add(added);
    }

    /// <summary>A referral still open to bind: the perk, the code box and its confirm, and the note or error.</summary>
    void BuildReferralEntry(StackPanel body, ReferralViewModel referral)
    {
        if (referral.PerkVisible)
        {
            var perk = UiKit.Columns([UiKit.Auto, UiKit.Star], UiKit.Icon(ReferralCheckPath, 16, "Accent", 2),
                UiKit.Text(referral.PerkLead + " " + referral.PerkDays, 13, "Text", 1.4));
            perk.Margin = new Thickness(6, 4, 6, 12);
            body.Children.Add(perk);
        }
        var code = new TextBox { Style = UiKit.S("Field"), Text = referral.Code, Padding = new Thickness(7), MaxLength = 32, IsEnabled = !referral.Submitting, FontSize = 14 };
        AutomationProperties.SetName(code, referral.PageTitle);
        var confirm = UiKit.Button(ReferralViewModel.ConfirmLabel, "MiniPrimaryButton", () => _ = referral.SubmitAsync());
        confirm.IsEnabled = referral.ConfirmEnabled;
        confirm.Margin = new Thickness(8, 0, 0, 0);
        body.Children.Add(UiKit.Columns([UiKit.Star, UiKit.Auto], code, confirm));
        var note = UiKit.Para(referral.NoteLine, 12, "Muted", 1.45);
        note.Margin = new Thickness(4, 10, 4, 0);
        body.Children.Add(note);
        // A typed code clears the error: the confirm and the note follow the field without a rebuild.
        void OnFieldChanged(object? _, EventArgs e)
        {
            confirm.IsEnabled = referral.ConfirmEnabled;
            note.Text = referral.NoteLine;
            note.Foreground = referral.Error is null ? UiKit.Hex(FootBrush) : UiKit.B("Danger");
        }
        // Run once so the confirm and the note match the model before any edit.
        OnFieldChanged(null, EventArgs.Empty);
        code.TextChanged += (_, _) => referral.SetCode(code.Text);
        referral.FieldChanged += OnFieldChanged;
        // Unsubscribing on unload keeps the model from updating controls of a page that has been
        // replaced.
        code.Unloaded += (_, _) => referral.FieldChanged -= OnFieldChanged;
    }

    /// <summary>Keeps the code step's in-field action current: the send step before a code was
    /// sent, the resend countdown after.</summary>
    static void RenderLoginAction(Button action, LoginViewModel login, bool codeStep)
    {
        action.Content = codeStep ? login.RetryLabel : login.ContinueLabel;
        // Before the code step the action is disabled while busy or while WaitSeconds is above 0.
        // In the code step RetryEnabled alone decides.
        action.IsEnabled = codeStep ? login.RetryEnabled : !login.Busy && login.WaitSeconds <= 0;
    }

    /// <summary>Puts the caret into the feedback box the form asked for, while that form is still the one shown.</summary>
    void FocusInput(TextBox box, FeedbackViewModel feedback)
    {
        // The request is dropped if another feedback form has replaced this one, or if the box is
        // hidden or disabled. Otherwise the caret goes to the end of the existing text.
        if (model.Settings?.Feedback != feedback || !box.IsVisible || !box.IsEnabled) return;
        box.Focus();
        box.CaretIndex = box.Text.Length;
    }

    /// <summary>A text-only link in the accent colour.</summary>
    static Button Link(string label, Action click, double size = 12)
    {
        var text = UiKit.Text(label, size, "Accent");
        var link = Plain(text, click, label);
        link.Cursor = Cursors.Hand;
        // The underline appears only on hover.
        link.MouseEnter += (_, _) => text.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => text.TextDecorations = null;
        return link;
    }

    static TextBlock Centered(TextBlock block, double top)
    {
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.TextAlignment = TextAlignment.Center;
        block.Margin = new Thickness(0, top, 0, 0);
        return block;
    }

    /// <summary>A button that draws nothing of its own around its content.</summary>
    static Button Plain(UIElement content, Action click, string name)
    {
        var button = new Button { Content = content, Template = PlainTemplate(), FocusVisualStyle = UiKit.S("MiniFocus"), Background = Brushes.Transparent };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    static ControlTemplate PlainTemplate()
    {
        // One template is built and cached in a static field. Sealing it makes it read-only, so
        // every plain button can share it.
        if (plainTemplate is not null) return plainTemplate;
        var border = new FrameworkElementFactory(typeof(Border));
        // Transparent rather than null, so the whole content box takes the click.
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        template.Seal();
        return plainTemplate = template;
    }
}

/// <summary>The feedback form's text fields, as the view model names them in its focus requests.</summary>
internal static class FeedbackField
{
    public const string Details = "details";
    public const string ReplyEmail = "replyEmail";
}

/*
 * Turns the state views, account snapshot and storefront product lists into what the native shells
 * render: tones, labels, hint text, menu item lists, promotion and badge records, and About lines.
 * All visible text comes from UiL10n keys. Every method is static and pure: callers pass the
 * current view and flags and render what comes back. Some methods build on others:
 * RemoteAfterRestartStatus reuses RemoteAfterRestart, Membership calls AnnualSaving and then
 * PromoText, and the About helpers check a candidate id through CandidateBuild before they hash it
 * or show it. Source-generated regexes sort error codes, CNY prices and product period names.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Globalization;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Ui.Contracts;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using JsonNode = System.Text.Json.Nodes.JsonNode;

namespace Prirovia.Desktop.Ui;

/// <summary>UI state mapping for the native shells; display text comes from the localization catalog.</summary>
public static partial class UiPresentation
{
    public const string ProductVisibleName = "Codow远程控制";
    /// <summary>
    /// Each of these two strings becomes the first field of every AttentionBarView built by the
    /// matching notice method below, which lets a shell tell the bars apart.
    /// </summary>
    public const string RemoteAfterRestartNoticeSource = "remote-after-restart";
    public const string AgentRemindersNoticeSource = "agent-reminders";
    public const string AppStoreSubscriptionManagementUrl = "https://apps.apple.com/account/subscriptions/";

    /// <summary>
    /// Returns null when there is nothing to show: no view, or the hidden phase. Busy overrides
    /// every visible phase with the preparing progress state, so a running operation never shows an
    /// attention label or an action button. The remaining phases all get a tone and label, and an
    /// unrecognised phase falls back to the generic unavailable label.
    /// </summary>
    public static RemoteAfterRestartPresentation? RemoteAfterRestart(RemoteAfterRestartView? view, bool busy)
    {
        if (view is null || view.Phase == "hidden")
            return null;
        if (busy || view.Phase == "preparing")
            return new RemoteAfterRestartPresentation(UiTone.Progress, UiL10n.Text("connection.preparing"), "", null);
        // An unrecognised action string maps to null, which means the presentation has no action
        // button. The ready phase drops the action even when one was supplied.
        var action = view.Action switch { "authorize" => UiL10n.Text("common.authorize"), "repair" => UiL10n.Text("common.repair"), "retry" => UiL10n.Text("common.retry"), _ => null };
        // Only the needs-admin and expiring phases attach this admin hint. Recovery and unknown
        // phases keep an empty detail.
        var detail = UiL10n.Text("connection.admin_hint");
        return view.Phase switch
        {
            "ready" => new RemoteAfterRestartPresentation(UiTone.Ready, UiL10n.Text("connection.ready"), "", null),
            "needs-admin" => new RemoteAfterRestartPresentation(UiTone.Attention, UiL10n.Text("connection.needs_permission"), detail, action),
            "expiring" => new RemoteAfterRestartPresentation(UiTone.Attention, UiL10n.Text("connection.expiring"), detail, action),
            "recovery" => new RemoteAfterRestartPresentation(UiTone.Attention, UiL10n.Text("connection.needs_repair"), "", action),
            _ => new RemoteAfterRestartPresentation(UiTone.Attention, UiL10n.Text("common.unavailable"), "", action)
        };
    }

    /// <summary>
    /// A bar appears only when the phase and the action agree. For example, needs-admin paired with
    /// "repair" falls through to null. Each bar that is built passes false and then true as its
    /// last two flags.
    /// </summary>
    public static AttentionBarView? RemoteAfterRestartNotice(RemoteAfterRestartView? view) => view switch
    {
        { Phase: "needs-admin", Action: "authorize" } => new AttentionBarView(
        RemoteAfterRestartNoticeSource, view.Phase, UiL10n.Text("notice.after_restart_optional"), UiL10n.Text("notice.after_restart_optional_detail"), UiL10n.Text("notice.after_restart_turn_on"), false, true),
        { Phase: "expiring", Action: "authorize" } => new AttentionBarView(
        RemoteAfterRestartNoticeSource, view.Phase, UiL10n.Text("notice.after_restart_expiring"), UiL10n.Text("notice.after_restart_expiring_detail"), UiL10n.Text("common.authorize"), false, true),
        { Phase: "recovery", Action: "repair" } => new AttentionBarView(
        RemoteAfterRestartNoticeSource, view.Phase, UiL10n.Text("notice.after_restart_repair"), UiL10n.Text("notice.after_restart_off_detail"), UiL10n.Text("common.repair"), false, true),
        _ => null
    };

    /// <summary>
    /// Shows the reminder bar only when consent is still "unset" and an agent was detected. It is
    /// suppressed only for a signed-in account whose task notifications are off, so signed-out
    /// accounts still get the bar.
    /// </summary>
    public static AttentionBarView? AgentRemindersNotice(AgentRemindersView? view, AccountSnapshot account) => view is { Consent: "unset", Detected: true }
        && account is not { SignedIn: true, TaskNotifications: false } ? new AttentionBarView(
        AgentRemindersNoticeSource, "unset", UiL10n.Text("notice.agent_reminders"), UiL10n.Text("notice.agent_reminders_detail"), UiL10n.Text("notice.agent_reminders_action"), false, true) : null;

    /// <summary>
    /// Expects "provider:reason" with exactly one colon. Input like "a" or "a:b:c" fails the list
    /// pattern and gives null, as does any reason outside the four listed.
    /// </summary>
    public static string? AgentRemindersProblem(string? problem)
    {
        // A null problem leaves pair null, and the list pattern then rejects it, so null input
        // needs no separate check.
        var pair = problem?.Split(':');
        if (pair is not [var provider, var reason]
        || reason is not ("invalid-settings" or "managed" or "hooks-disabled" or "failed"))
        {
            return null;
        }
        // Only the two recognised provider ids get a display name. Any other provider yields null
        // from the final return.
        var host = provider switch
        {
            "claude-code" => "Claude Code",
            "codex" => "Codex",
            _ => null
        };
        // The reason is built into the localization key, so it is limited to the allow-list above.
        // That keeps the key within a known set.
        return host is null ? null : UiL10n.Format("agent_reminders.problem." + reason, host);
    }

    /// <summary>
    /// Status-line variant of RemoteAfterRestart. The tone is the same, but a non-busy needs-admin
    /// phase swaps the needs_permission label for the shorter after_restart_off label.
    /// </summary>
    public static (UiTone Tone, string Label)? RemoteAfterRestartStatus(RemoteAfterRestartView? view, bool busy)
    {
        // A null presentation passes straight through, so a hidden or missing view produces no
        // status entry.
        var presentation = RemoteAfterRestart(view, busy);
        return presentation is null
            ? null
            : (presentation.Tone, !busy && view?.Phase == "needs-admin" ? UiL10n.Text("connection.after_restart_off") : presentation.State);
    }

    /// <summary>Local-host readiness for restored remote access: ready, starting, or blocked.</summary>
    public static LocalHostPresentation LocalHost(LocalHostView? view, string? planTier, bool purchaseOpen = false)
    {
        // A null view means host state has not been read yet, so it shows a neutral
        // reading-in-progress state rather than an error.
        if (view is null)
            return new LocalHostPresentation(UiTone.Progress, UiL10n.Text("connection.reading"), "", false, false, false);
        // Phases that are not listed fall into the Code switch at the end. There, network, session
        // and service-outdated win even when the clock is skewed, and a skewed clock then takes
        // priority over the generic fallbacks. In the blocked branch, the host-service and
        // host-package codes differ only in their hint key. account-full is the only case that
        // reads planTier and purchaseOpen.
        return view.Phase switch
        {
            "ready" => new LocalHostPresentation(UiTone.Ready, UiL10n.Text("connection.available"), "", false, false, false),
            "starting" or "preparing" => new LocalHostPresentation(UiTone.Progress, UiL10n.Text("connection.preparing"), "", false, false, false),
            "signed-out" when view.Code != "logout-unconfirmed" => new LocalHostPresentation(UiTone.Idle, UiL10n.Text("account.signed_out"), UiL10n.Text("account.host_sign_in"), false, false, false),
            "signed-out" => new LocalHostPresentation(UiTone.Attention, UiL10n.Text("account.signed_out"), UiL10n.Text("account.sign_out_unconfirmed"), false, false, false),
            "unsupported" => new LocalHostPresentation(UiTone.Idle, UiL10n.Text("connection.unsupported"), "", false, false, false),
            "blocked" => view.Code switch
            {
                "host-service-unresponsive" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("service.local_not_ready"), UiL10n.Text("service.host_service_unresponsive_hint"), false, false, true),
                "host-package-files" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("service.local_not_ready"), UiL10n.Text("service.host_package_files_hint"), false, false, true),
                "host-package-permissions" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("service.local_not_ready"), UiL10n.Text("service.host_package_permissions_hint"), false, false, true),
                "host-package-security" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("service.local_not_ready"), UiL10n.Text("service.host_package_security_hint"), false, false, true),
                "host-component-blocked" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("service.local_not_ready"), UiL10n.Text("service.host_component_blocked_hint"), false, false, true),
                "host-retirement-unconfirmed" or "host-startup-blocked" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("service.local_not_ready"), UiL10n.Text("service.host_startup_blocked_hint"), false, false, true),
                "other-account" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("account.mismatch"), UiL10n.Text("account.other_account"), false, false, false),
                "revoked" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("device.disabled"), UiL10n.Text("device.identity_invalid"), false, false, false),
                "account-full" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("device.limit_reached"), DeviceLimitWithPlanHint("", planTier, "account-host-limit-reached", purchaseOpen), true, purchaseOpen && AccountPlans.DeviceLimitUpgradeHint(planTier, "account-host-limit-reached", true).Length > 0, false),
                "identity-mismatch" => new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("device.identity_failed"), "", view.Retryable, false, false),
                _ => view.ClockSkewed ? ClockSkewedHost(view.Retryable) : new LocalHostPresentation(UiTone.Blocked, UiL10n.Text("common.unavailable"), "", view.Retryable, false, false)
            },
            _ => view.Code switch
            {
                "network" => new LocalHostPresentation(UiTone.Attention, UiL10n.Text("network.unavailable"), "", true, false, false),
                "session" => new LocalHostPresentation(UiTone.Attention, UiL10n.Text("account.sign_in_required"), "", false, false, false),
                "service-outdated" => new LocalHostPresentation(UiTone.Attention, UiL10n.Text("service.unavailable"), "", true, false, false),
                "host-unavailable" when !view.ClockSkewed => new LocalHostPresentation(UiTone.Attention, UiL10n.Text("service.local_not_ready"), "", false, false, true),
                _ when view.ClockSkewed => ClockSkewedHost(true),
                _ => new LocalHostPresentation(UiTone.Attention, UiL10n.Text("service.local_not_ready"), "", true, false, false)
            }
        };
    }

    /// <summary>
    /// Restart takes precedence over retry when both flags are set. When neither is set the result
    /// is null, and the shell shows no action button.
    /// </summary>
    public static string? LocalHostActionLabel(LocalHostPresentation presentation)
        => presentation.RestartAction ? UiL10n.Text("service.restart_local") : presentation.RetryAction ? UiL10n.Text("common.retry") : null;

    /// <summary>
    /// Both LocalHost fallbacks use this for a skewed clock, in the blocked branch and for unknown
    /// phases. Only the retry flag differs between them: the view's Retryable value in the blocked
    /// branch, and always true for unknown phases.
    /// </summary>
    private static LocalHostPresentation ClockSkewedHost(bool retry) => new(UiTone.Attention, UiL10n.Text("clock.skewed"), UiL10n.Text("clock.skewed_hint"), retry, false, false);

    /// <summary>Attention notice (title, detail) when the device clock drifts from the server.</summary>
    public static (string Title, string Detail)? ClockNotice(LocalHostView? view)
        => view is { ClockSkewed: true } ? (UiL10n.Text("clock.skewed"), UiL10n.Text("clock.skewed_hint")) : null;

    /// <summary>
    /// Appends the plan upgrade hint unless the message already ends with it, so running the result
    /// through again does not double the hint. With an empty message, as in LocalHost's
    /// account-full case, the result is just the hint. An empty hint returns the message unchanged.
    /// </summary>
    public static string DeviceLimitWithPlanHint(string message, string? tier, string code, bool purchaseOpen = false)
    {
        var hint = AccountPlans.DeviceLimitUpgradeHint(tier, code, purchaseOpen);
        return hint.Length > 0 && !message.EndsWith(hint, StringComparison.Ordinal) ? message + hint : message;
    }

    /// <summary>
    /// Known platform ids get their display spelling. Any other id passes through as-is.
    /// </summary>
    public static string PlatformLabel(string platform) => platform switch
    {
        "macos" => "macOS",
        "windows" => "Windows",
        "linux" => "Linux",
        null => "",
        _ => platform
    };

    /// <summary>
    /// Linux hosts are treated as terminal-only. DeviceMenu gives them a reduced menu with no
    /// connect or power items, and DevicePlatformLabel gives them a dedicated localized label.
    /// </summary>
    public static bool IsTerminalOnlyHost(string? platform) => platform == "linux";

    /// <summary>
    /// A null platform becomes "" before PlatformLabel, so a missing platform shows an empty label.
    /// </summary>
    public static string DevicePlatformLabel(string? platform) => IsTerminalOnlyHost(platform)
        ? UiL10n.Text("device.linux_terminal")
        : PlatformLabel(platform ?? "");

    /// <summary>
    /// Strips a trailing ".local" in any letter case, but only when something remains in front of
    /// it. "studio.local" becomes "studio", while ".local" alone (length 6) is returned unchanged.
    /// </summary>
    public static string ComputerName(string name)
        => name.Length > 6 && name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            ? name[..^6] : name;

    public static bool IsMobilePlatform(string? platform) => platform is "android" or "ios" or "harmonyos";

    /// <summary>
    /// A host counts as online when any one signal holds: presence reported online, an active
    /// session, an authorization that is waiting or authorized, or a fresh LAN announcement.
    /// </summary>
    public static bool AccountHostOnline(AccountDevice device)
        => (device.EffectivePresence == "online" || device.ActiveSession
            || device.AuthorizationState is "waiting" or "authorized") || device.LanAnnouncementFresh;

    /// <summary>
    /// Lowercases the code first because both regexes are case-sensitive. Network is tested before
    /// auth, so "session_timeout" gets the network copy. Null or unmatched codes get the generic
    /// not-removed text.
    /// </summary>
    public static string DeviceDeleteFailureCopy(string? errorCode)
    {
        var code = (errorCode ?? "").ToLowerInvariant();
        if (NetworkCode().IsMatch(code)) return UiL10n.Text("network.try_later");
        if (AuthCode().IsMatch(code)) return UiL10n.Text("account.expired");
        return UiL10n.Text("devices.not_removed");
    }

    /// <summary>
    /// Both patterns are unanchored substring searches, so "fetch_failed" or "read_timeout_error"
    /// count as network codes.
    /// </summary>
    [GeneratedRegex("network|timeout|unreachable|offline|fetch")] private static partial Regex NetworkCode();
    [GeneratedRegex("auth|session|token|login|unauthori[sz]ed|recovery")] private static partial Regex AuthCode();

    /// <summary>WAI-ARIA menu key navigation over the enabled item indices: the next or
    /// previous enabled item with wraparound, the terminal item on Home or End, or the
    /// current index for unhandled keys.</summary>
    public static int NextMenuItemIndex(IReadOnlyList<bool> enabled, int current, string key)
    {
        // Collects the positions of enabled items in order. For enabled [true, false, true, true]
        // the list is [0, 2, 3]. All navigation below moves within this list.
        var indexes = enabled.Select((value, index) => (value, index))
            .Where(pair => pair.value)
            .Select(pair => pair.index)
            .ToList();
        // With no enabled items the result is -1 whatever the key, so callers must handle a menu
        // with no focusable entry.
        if (indexes.Count == 0) return -1;
        if (key == "Home") return indexes[0];
        if (key == "End") return indexes[^1];
        // Only ArrowUp and ArrowDown move focus. Any other key, such as Enter, returns current
        // unchanged.
        var step = key == "ArrowUp" ? -1 : key == "ArrowDown" ? 1 : 0;
        if (step == 0) return current;
        // With [0, 2, 3], ArrowDown from 3 gives (2 + 1 + 3) % 3 = 0, wrapping to index 0. ArrowUp
        // from 0 gives (0 − 1 + 3) % 3 = 2, which is index 3. Count is added because C# % keeps
        // the dividend's sign. When current is not an enabled index, for example 1 or -1,
        // ArrowDown goes to the first enabled item and ArrowUp to the last.
        var position = indexes.IndexOf(current);
        return position < 0
            ? (step > 0 ? indexes[0] : indexes[^1])
            : indexes[(position + step + indexes.Count) % indexes.Count];
    }

    /// <summary>The top-left point that keeps a menu of width x height inside the viewport
    /// with a margin, rounded for pixel alignment.</summary>
    public static (double X, double Y) ClampMenuPosition(
        double x, double y, double width, double height,
        double viewportWidth, double viewportHeight, double margin = 8)
    {
        // Min is applied before Max, so a menu wider than the viewport minus both margins is
        // pinned at the margin. Example: x 950, width 100, viewport 1000 and margin 8 give
        // min(950, 892) = 892. Math.Round rounds exact halves to even by default.
        var clampedX = Math.Max(margin, Math.Min(x, viewportWidth - width - margin));
        var clampedY = Math.Max(margin, Math.Min(y, viewportHeight - height - margin));
        return (Math.Round(clampedX), Math.Round(clampedY));
    }

    /// <summary>
    /// The order is fixed. The first entry switches between account and sign-in, and sign-out
    /// appears just before quit only when signed in. The spread of an empty array keeps the
    /// collection expression single-valued in the signed-out case.
    /// </summary>
    public static IReadOnlyList<MenuItemView> ShellMenu(bool signedIn) =>
    [
        signedIn
            ? new MenuItemView("account", UiL10n.Text("menu.account"), true, "", false, "", false)
            : new MenuItemView("sign-in", UiL10n.Text("menu.sign_in"), true, "", false, "", false),
        new("general", UiL10n.Text("menu.application"), true, "Ctrl+,", false, "", false),
        new("local", UiL10n.Text("menu.this_computer"), true, "", false, "", false),
        new("about", UiL10n.Text("menu.about"), true, "", false, "", false),
        MenuItemView.Line("line-1"),
        new("check-update", UiL10n.Text("menu.updates"), true, "", false, "", false),
        MenuItemView.Line("line-2"),
        ..(signedIn ? [new MenuItemView("sign-out", UiL10n.Text("account.sign_out"), true, "", false, "", false)] : Array.Empty<MenuItemView>()),
        new("quit", UiL10n.Text("menu.quit"), true, "", false, "", false)
    ];

    /// <summary>
    /// The Linux menu has no connect or power items. Terminal and port mapping there need the host
    /// online and terminalAvailable. In both menus, delete is enabled only while the device is
    /// offline.
    /// </summary>
    public static IReadOnlyList<MenuItemView> DeviceMenu(AccountDevice device, bool online, bool terminalAvailable = true, bool renameAvailable = false)
    {
        if (IsTerminalOnlyHost(device.Platform))
            return
            [
                new("terminal", UiL10n.Text("terminal.title"), online && terminalAvailable, "", false, "", false),
                new("port-mapping", UiL10n.Text("port_mapping.title"), online && terminalAvailable, "", false, "", false),
                MenuItemView.Line("line-2"),
                ..(renameAvailable ? [new MenuItemView("rename", UiL10n.Text("device.rename_menu"), true, "", false, "", false)] : Array.Empty<MenuItemView>()),
                new("copy-name", UiL10n.Text("device.copy_name"), true, "", false, "", false),
                new("refresh", UiL10n.Text("devices.refresh_list"), true, "F5", false, "", false),
                MenuItemView.Line("line-3"),
                new("delete", UiL10n.Text("common.remove_menu"), !online, "Del", true, "", false)
            ];
        // Both flags currently hold the same condition but gate different items. Terminal and
        // port-mapping follow canControl, and restart and shutdown follow canPowerSwitch.
        var canControl = device.Platform is "windows" or "macos";
        var canPowerSwitch = device.Platform is "windows" or "macos";
        // Static fallbacks so the unavailable-platform menus keep localized reasons
        // without the shells translating gating text.
        var terminalUnsupported = UiL10n.Text("terminal.unsupported");
        var powerUnsupported = UiL10n.Text("power.unsupported");
        // A disabled terminal, restart or shutdown item carries a localized reason only when the
        // platform itself lacks support. Port mapping has the same gating but no reason. Rename is
        // inserted after line-2 only when renameAvailable.
        List<MenuItemView> items =
        [
            new("connect", UiL10n.Text("connection.connect"), online, "", false, "", false),
            new("terminal", UiL10n.Text("terminal.title"), online && terminalAvailable && canControl, "", false, canControl ? "" : terminalUnsupported, false),
            new("port-mapping", UiL10n.Text("port_mapping.title"), online && terminalAvailable && canControl, "", false, "", false),
            MenuItemView.Line("line-1"),
            new("restart", UiL10n.Text("power.restart_menu"), online && canPowerSwitch, "", false, canPowerSwitch ? "" : powerUnsupported, false),
            new("shutdown", UiL10n.Text("power.shutdown_menu"), online && canPowerSwitch, "", false, canPowerSwitch ? "" : powerUnsupported, false),
            MenuItemView.Line("line-2"),
            ..(renameAvailable ? [new MenuItemView("rename", UiL10n.Text("device.rename_menu"), true, "", false, "", false)] : Array.Empty<MenuItemView>())
        ];
        // The tail from copy-name to delete matches the Linux menu, so both menus end with the
        // same actions and shortcuts.
        items.Add(new MenuItemView("copy-name", UiL10n.Text("device.copy_name"), true, "", false, "", false));
        items.Add(new MenuItemView("refresh", UiL10n.Text("devices.refresh_list"), true, "F5", false, "", false));
        items.Add(MenuItemView.Line("line-3"));
        items.Add(new MenuItemView("delete", UiL10n.Text("common.remove_menu"), !online, "Del", true, "", false));
        return items;
    }

    /// <summary>
    /// The button stays enabled in every phase except Stopping and Unavailable. Failed keeps it
    /// enabled and relabels it as a retry of the disconnect.
    /// </summary>
    public static (string Title, string Button, bool Enabled) HostedControl(HostedControlView view)
    {
        var title = view.Phase switch
        {
            HostedControlPhase.Preparing => UiL10n.Text("host.connecting"),
            HostedControlPhase.Connected => view.Controlling ? UiL10n.Text("host.controlling") : UiL10n.Text("host.viewing"),
            HostedControlPhase.Stopping => UiL10n.Text("host.disconnecting"),
            HostedControlPhase.Failed => UiL10n.Text("host.disconnect_failed"),
            _ => UiL10n.Text("host.status_unavailable")
        };
        // Preparing, Connected and any other non-stopping, non-failed phase use the plain
        // disconnect label.
        var button = view.Phase == HostedControlPhase.Stopping
            ? UiL10n.Text("host.disconnecting_short")
            : view.Phase == HostedControlPhase.Failed ? UiL10n.Text("host.retry_disconnect") : UiL10n.Text("host.disconnect");
        return (title, button, view.Phase is not (HostedControlPhase.Stopping or HostedControlPhase.Unavailable));
    }

    public static string? HostedControlDuration(DateTimeOffset? connectedAt, DateTimeOffset now)
    {
        // With no connect time there is nothing to time, so the shell shows no duration.
        if (connectedAt is not { } connected) return null;
        // Floors the elapsed seconds and clamps them at zero, so a connect time slightly in the
        // future shows 00:00:00 rather than a negative value.
        var seconds = Math.Max(0L, (long)Math.Floor((now - connected).TotalSeconds));
        // 3725 seconds formats as 01:02:05. Hours do not wrap at a day: D2 is only a minimum
        // width, so 100 hours shows as 100:00:00.
        return $"{seconds / 3600:D2}:{seconds / 60 % 60:D2}:{seconds % 60:D2}";
    }

    /// <summary>Resolves the membership promotion headline and action from served copy and an
    /// optional annual saving, falling back to the default copy and its fallback headline.</summary>
    public static (string Headline, string Action, bool HeadlineHasPercent) PromoText(
        MembershipPromoCopy? served,
        (int Percent, string MonthPrice, string AnnualPrice, long AnnualMinor, long MonthlyTotalMinor, long SavingMinor)? saving,
        bool purchaseHere = false)
    {
        var language = DisplayLanguage.Resolved;
        // Served copy stands unless a measured saving shows it cannot fill.
        var resolvedCopy = served is { } candidate
            && (saving is not { } measured || candidate.FillsWithin(measured.Percent, measured.AnnualMinor))
                ? candidate : MembershipPromoCopy.Defaults;
        // Served copy and defaults are both resolved to the display language before their
        // headline, action and fallback are read.
        var copy = resolvedCopy.For(language);
        // The copy's own action text is used only when purchaseHere is set. Otherwise the button
        // reads as a plain view-plans link.
        var action = purchaseHere ? copy.Action : UiL10n.Text("plans.view");
        // Fill may return null when the headline cannot take the numbers. In that case it falls
        // through to the fallback headline, reported as having no percent.
        if (saving is { } current)
        {
            var filled = MembershipPromoCopy.Fill(copy.Headline, language, current.Percent, current.AnnualMinor);
            if (filled is not null) return (filled, action, resolvedCopy.HeadlineHasPercent(language));
        }
        // Without a saving, the fallback headline is always used, even for served copy.
        return (copy.FallbackHeadline, action, false);
    }

    public static MembershipPromo Membership(AccountSnapshot account, bool sessionWindow = false)
    {
        // Builds the base prompt without a saving first. The early returns below either hide it,
        // relabel it, or return it plain.
        var (headline, action, _) = PromoText(account.PromoCopy, null, account.PurchaseHere);
        var prompt = new MembershipPromo(true, headline, null, null, "", action);
        // Hidden in a session window or while purchasing is closed, whatever the sign-in state.
        if (sessionWindow || !account.PurchaseOpen) return MembershipPromo.Hidden;
        // A signed-out account still sees the prompt, with the about-pro action in place of the
        // served action.
        if (account.Status == AccountStatus.SignedOut) return prompt with { Action = UiL10n.Text("plans.about_pro") };
        if (account.Status != AccountStatus.SignedIn) return MembershipPromo.Hidden;
        // Accounts already on the pro or flagship tiers never see the promotion.
        if (account.PlanTier is "pro" or "flagship") return MembershipPromo.Hidden;
        // With commerce ready, a Vip, Pending or Attention membership hides the prompt and every
        // other kind continues. Phases that are idle, loading, unavailable or failed show the
        // plain prompt, and any unknown phase hides it.
        switch (account.CommercePhase)
        {
            case "ready" when account.Membership is MembershipKind.Vip or MembershipKind.Pending or MembershipKind.Attention:
                return MembershipPromo.Hidden;
            case "ready":
                break;
            case "idle" or "loading" or "unavailable" or "failed":
                return prompt;
            default:
                return MembershipPromo.Hidden;
        }
        // Only a Standard membership goes on to the saving copy. Other kinds, such as Failed, keep
        // the plain prompt.
        if (account.Membership is not MembershipKind.Standard) return prompt;
        // Null products are treated as an empty list, and AnnualSaving returns null for that,
        // which leaves the plain prompt.
        var saving = AnnualSaving(account.Products ?? []);
        if (saving is not { } measured) return prompt;
        // Second PromoText pass with the measured saving. When the headline already shows the
        // percent, the separate Saving line is left null so the percent does not appear twice.
        var (savingHeadline, savingAction, headlineHasPercent) = PromoText(account.PromoCopy, saving, account.PurchaseHere);
        return prompt with
        {
            Headline = savingHeadline,
            Action = savingAction,
            Saving = headlineHasPercent ? null : UiL10n.Format("plans.annual_saving", measured.Percent),
            Comparison = UiL10n.Format("plans.annual_comparison", measured.AnnualPrice, measured.MonthPrice)
        };
    }

    /// <summary>The promotion rendered inside the main window: none unless the account is signed in.</summary>
    public static MembershipPromo MainWindowMembership(AccountSnapshot account)
        => account.Status != AccountStatus.SignedIn ? MembershipPromo.Hidden : Membership(account);

    /// <summary>
    /// Allows an exact match on the subscription-management constant, or a mailto link that starts
    /// with the fixed support prefix. Both comparisons are ordinal and case-sensitive.
    /// </summary>
    public static bool ExternalUrlAllowed(string url)
        => url == AppStoreSubscriptionManagementUrl || url.StartsWith("mailto:support@remote.example", StringComparison.Ordinal);

    public static MembershipBadgeView MembershipBadge(AccountSnapshot account)
    {
        // A transient commerce outage must not downgrade an entitled account's shell badge
        // to "标准": show the server tier as a neutral badge.
        if (account.SignedIn && !account.CommerceLoading && account.CommercePhase == "unavailable"
            && account.PlanTier is { } unlockedTier && AccountPlans.Names.TryGetValue(unlockedTier, out var unlockedBadge))
            return new MembershipBadgeView(true, "standard", unlockedBadge, null, false, false);
        // Standard and any kind not listed fall back to the "standard" theme.
        var theme = account.Membership switch
        {
            MembershipKind.Vip => "vip",
            MembershipKind.Pending => "pending",
            MembershipKind.Attention => "attention",
            MembershipKind.Failed => "failed",
            MembershipKind.Unavailable => "unavailable",
            _ => "standard"
        };
        // Detail is suppressed while commerce is loading, and an empty detail string is also
        // reported as null.
        var detail = account.CommerceLoading ? null : account.MembershipDetail;
        return new MembershipBadgeView(
            account.SignedIn, theme, account.MembershipLabel ?? UiL10n.Text("plans.not_loaded"),
            detail is { Length: > 0 } ? detail : null,
            account.CommerceLoading,
            !account.CommerceLoading && account.CommercePhase is null or "idle" or "failed");
    }

    /// <summary>A display CNY price (¥N.DD with thousands groups): the yuan and fen groups.</summary>
    [GeneratedRegex(@"^[¥￥](0|[1-9]\d{0,2}(?:,\d{3}){0,2})\.(\d{2})\z")]
    private static partial Regex CnyDisplayPrice();
    /// <summary>A product name that plainly states a monthly period. Whole words count.</summary>
    [GeneratedRegex(@"包月|月付|按月|月度|每月|\bmonth(?:ly)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex MonthTokens();
    /// <summary>
    /// Yearly counterpart of MonthTokens. AnnualSaving rejects a name that matches both patterns or
    /// neither.
    /// </summary>
    [GeneratedRegex(@"包年|年付|按年|年度|每年|\b(?:year(?:ly)?|annual(?:ly)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex YearTokens();
    /// <summary>A number or abbreviation a product name can carry besides its basic
    /// period (introductory trial "1周/首月/试用", quantity "3个月", a mid-word
    /// quantity prefix "半年", "特惠/优惠/促销"): any such product cannot be read
    /// as the plain monthly/annual pair. Whole words keep Latin names containing,
    /// e.g., "bi" recognized. Chinese quantity numbers ("双月" = two months) are
    /// detected too.</summary>
    [GeneratedRegex(@"[0-9０-９]|[〇零一二两三四五六七八九十百千半双]|季|周|星期|天|日|个月|首|试用|体验|特惠|优惠|促销|限时|折|新人|\b(?:bi|semi|half|two|three|four|six|twelve|quarter(?:ly)?|week(?:ly)?|days?|daily|trial|intro(?:ductory)?|first|promo(?:tion(?:al)?)?|discount(?:ed)?|offer|sale)\b", RegexOptions.IgnoreCase)]
    private static partial Regex QualifiedPeriod();

    /// <summary>
    /// Converts a display CNY price to fen. "¥1,234.50" gives 1234 × 100 + 50 = 123450. The regex
    /// requires comma grouping, so "¥1234.50" fails, and it caps yuan at 999,999,999, so the long
    /// arithmetic cannot overflow. A price of ¥0.00 gives null; ¥0.50 gives 50.
    /// </summary>
    public static long? CnyMinor(string? displayPrice)
    {
        if (displayPrice is null) return null;
        var match = CnyDisplayPrice().Match(displayPrice);
        if (!match.Success) return null;
        var minor = long.Parse(match.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture) * 100
            + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        return minor > 0 ? minor : null;
    }

    /// <summary>Derives the show-only annual saving from the storefront's own displayed
    /// prices: exactly one CNY monthly-period price and exactly one annual-period price, no
    /// product period-qualified. Returns the whole percent (1% to 99%), the displayed
    /// prices, and the fen amounts.</summary>
    public static (int Percent, string MonthPrice, string AnnualPrice, long AnnualMinor, long MonthlyTotalMinor,
        long SavingMinor)? AnnualSaving(IReadOnlyList<CommerceProduct> products)
    {
        // An empty list, or more than 100 products, yields no saving.
        if (products.Count is 0 or > 100) return null;
        var priced = new List<(bool Month, long Minor, string Price)>();
        foreach (var product in products)
        {
            var name = product.DisplayName;
            // Only the plain pairing counts: any quantity, trial, promo or discount
            // keyword ("月团特惠" carries no English words) means no saving is derived.
            if (QualifiedPeriod().IsMatch(name)) return null;
            // A name with both period tokens or neither, such as a plain tier name, is ambiguous,
            // so the whole derivation gives up.
            var month = MonthTokens().IsMatch(name);
            if (month == YearTokens().IsMatch(name)) return null;
            // One unparseable or zero price on any product cancels the saving for all of them.
            if (CnyMinor(product.DisplayPrice) is not { } minor) return null;
            priced.Add((month, minor, product.DisplayPrice));
        }
        // Each period needs exactly one distinct fen amount. GroupBy collapses products at the
        // same price, so two monthly products both at ¥30.00 still count as one, while ¥30.00 and
        // ¥25.00 give null.
        if (Single(month: true) is not (_, var monthMinor, var monthPrice)
            || Single(month: false) is not (_, var annualMinor, var annualPrice))
            return null;
        // Example: monthly ¥30.00 = 3000 fen and annual ¥288.00 = 28800 fen. The twelve-month
        // total is 36000, and (36000 − 28800) × 100 / 36000 = 20, so the saving is 20%. Integer
        // division truncates, so 19.9 reports as 19.
        var totalMinor = monthMinor * 12;
        // The annual price must be more than one month's price and less than twelve months' worth.
        // Otherwise the pairing gives no real saving.
        if (annualMinor <= monthMinor || annualMinor >= totalMinor) return null;
        var percent = (int)((totalMinor - annualMinor) * 100 / totalMinor);
        // After truncation, a saving under 1% comes out as zero and is rejected rather than shown
        // as 0%.
        return percent is < 1 or > 99 ? null : (percent, monthPrice, annualPrice, annualMinor, totalMinor,
            totalMinor - annualMinor);

        (bool, long, string)? Single(bool month) =>
            priced.Where(item => item.Month == month).GroupBy(item => item.Minor).Select(group => group.First())
                .ToList() is [var only] ? only : null;
    }

    /// <summary>Dated build number (yyyyMMdd.n) at the end of a candidate id of the form
    /// `prirovia-<name>-<build>`.</summary>
    [GeneratedRegex(@"^prirovia-[a-z0-9-]{1,100}-([0-9]{8}\.[1-9][0-9]*)\z")]
    private static partial Regex CandidateId();

    /// <summary>
    /// Returns the build group only for a whole-string match. For example,
    /// "prirovia-desktop-12345678.3" gives "12345678.3". A ".0" suffix, uppercase letters, or a
    /// name longer than 100 characters fail.
    /// </summary>
    public static string? CandidateBuild(string? candidateId)
    {
        if (candidateId is null)
        {
            return null;
        }
        var match = CandidateId().Match(candidateId);
        return match is { Success: true } ? match.Groups[1].Value : null;
    }

    /// <summary>First eight hex characters of SHA-256 over the candidate id, or null for an
    /// invalid id.</summary>
    public static string? SupportCode(string? candidateId)
        => CandidateBuild(candidateId) is null
            ? null
            : Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(candidateId!)))[..8];

    /// <summary>The candidate id recorded in prirovia-build-info.json under the resources path, or null
    /// for a missing, empty, oversized or unreadable file, or any value that is not a valid id.</summary>
    public static string? PackagedCandidateId(string resourcesPath)
    {
        // Any exception from file access or JSON parsing, including a non-string candidateId, is
        // caught and reported as null.
        try
        {
            var info = new FileInfo(Path.Combine(resourcesPath, "prirovia-build-info.json"));
            // Only files between 1 byte and 64 KiB are read, which bounds the parse.
            if (!info.Exists || info.Length is <= 0 or > 65_536)
            {
                return null;
            }
            // A root that is not a JSON object, or a missing key, leaves the value null without
            // throwing.
            var value = (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(info.FullName)) as System.Text.Json.Nodes.JsonObject)?["candidateId"]?.GetValue<string>();
            // The raw id is returned only after it passes the same validation that CandidateBuild
            // applies.
            return CandidateBuild(value) is null ? null : value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The two build lines the About surface advertises for one install.</summary>
    public static (string Version, string Support) AboutLines(AboutIdentity identity)
    {
        // Build and support both derive from the same id, so they are null together. Either null
        // shows the build-missing line, and the version line is always present.
        var build = CandidateBuild(identity.CandidateId);
        var support = SupportCode(identity.CandidateId);
        return (UiL10n.Format("about.version", identity.Version),
            build is null || support is null ? UiL10n.Text("about.build_missing") : UiL10n.Format("about.build_support", build, support));
    }

    public static string AboutClipboard(AboutIdentity identity)
    {
        // Three lines: the product name with the platform, then the version line, then the build
        // or build-missing line.
        var (version, support) = AboutLines(identity);
        return $"{UiL10n.Text("product.name")} · {identity.Platform}\n{version}\n{support}";
    }

    /// <summary>Version cell: the release, plus the short build number when the running
    /// client is a packaged candidate.</summary>
    public static string PriroviaVersion(AboutIdentity identity)
    {
        // Only the counter after the last dot is shown. Build "12345678.3" appears as "3" beside
        // the release.
        var build = CandidateBuild(identity.CandidateId);
        if (build is null)
        {
            return identity.Version;
        }
        return UiL10n.Format("device.info_version_value", identity.Version, build[(build.LastIndexOf('.') + 1)..]);
    }

    /// <summary>Status copy for a diagnostic switch: the expiration once active, otherwise
    /// its off text.</summary>
    public static string DiagnosticCopy(DiagnosticSwitch which, DateTimeOffset? expiresAt)
    {
        var overlay = which == DiagnosticSwitch.ConnectionDiagnostics;
        if (expiresAt is not { } remaining)
        {
            return overlay ? UiL10n.Text("diagnostics.timing_off") : UiL10n.Text("diagnostics.overlay_off");
        }
        // The expiry is converted to local time before it is formatted, so the shown date follows
        // the user's time zone.
        var local = remaining.ToLocalTime();
        return UiL10n.Format("diagnostics.expiration", UiL10n.Format("diagnostics.date", local), UiL10n.Text(overlay ? "diagnostics.restart_app" : "diagnostics.reopen_session"));
    }

    /// <summary>User copy for the bypass-VPN setting.</summary>
    public static string BypassVpnStatus(bool enabled) => enabled ? UiL10n.Text("connection.direct_waiting") : UiL10n.Text("common.off");

    /// <summary>Phone sign-in copy state: (title, submit label, submit enabled,
    /// resend label, resend enabled). The agreement gate blocks code requests only;
    /// code entry and submission stay available.</summary>
    public static (string Title, string Submit, bool SubmitEnabled, string Resend, bool ResendEnabled)
        PhoneLoginForm(bool codeStep, bool busy, int waitSeconds, bool agreementChecked, string phone, string code)
        => (
            codeStep ? UiL10n.Text("login.enter_code") : UiL10n.Text("login.title"),
            busy ? UiL10n.Text("login.processing") : codeStep ? UiL10n.Text("login.sign_in") : waitSeconds > 0 ? UiL10n.Format("login.get_code_wait", waitSeconds) : UiL10n.Text("login.get_code"),
            !busy && (codeStep ? PhoneLogin.IsSixDigitCode(code) : agreementChecked && phone.Trim().Length > 0 && waitSeconds <= 0),
            waitSeconds > 0 ? UiL10n.Format("login.get_code_wait", waitSeconds) : UiL10n.Text("login.resend_code"),
            !busy && waitSeconds <= 0);

    /// <summary>Device-management title count (empty for none).</summary>
    public static string OtherDevicesCount(int count)
        => count > 0 ? UiL10n.Format("devices.count", count) : "";

    /// <summary>How long a feedback toast stays visible before it fades out.</summary>
    public static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(2);

    /// <summary>How long the startup brand is shown.</summary>
    public static readonly TimeSpan StartupBrandDuration = TimeSpan.FromMilliseconds(650);

    public static bool WakeSelfCheckRowVisible { get; } = false;
}

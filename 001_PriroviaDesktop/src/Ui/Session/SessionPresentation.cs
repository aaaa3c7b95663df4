using Prirovia.Desktop.Account;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.Session;

public static class SessionPresentation
{
  public const double MinWidth = 720, MinHeight = 480;
  public const double ToolbarIdleMs = 2800;
  public const string FullscreenShortcut = "Ctrl+Alt+Enter";
  public const string SoundStorageKey = "prirovia.controller.remoteSound.v1";
  public const string NetworkStatusStorageKey = "prirovia.controller.networkStatus.v1";
  public const string LagHintStorageKey = "prirovia.controller.lagHint.v1";
  public const string PrivacyScreenStorageKey = "prirovia.controller.privacyScreen.v1";
  public enum MenuAction { Performance, Displays, NetworkToggle, LagHintToggle, NetworkDetails, End, PrivacyScreenToggle }
  public const double ToastMs = 2000;
  public static string ProductName => UiL10n.Text("product.name");
  public static string BootstrapTitle => UiL10n.Text("remote.preparing");
  public static string BootstrapDetail => UiL10n.Text("remote.preparing_detail");

  public static string WindowTitle(string deviceName)
  {
    // A null or whitespace-only name falls back to the localized device word. A real name is
    // trimmed before it is capped.
    var raw = string.IsNullOrWhiteSpace(deviceName) ? UiL10n.Text("remote.device") : deviceName.Trim();
    // The cap counts UTF-16 characters. Example: a 100-character name keeps its first 80.
    var label = raw.Length > 80 ? raw[..80] : raw;
    return label + " · " + ProductName;
  }

  /// <summary>
  /// Each side is 85% of the work area, floored and clamped to [720, 1220] wide and [480, 780]
  /// high. Example: 1920 × 1080 gives 1632 × 918, clamped to 1220 × 780. 1000 × 600 gives 850 ×
  /// 510, which stays within range.
  /// </summary>
  public static (double Width, double Height) WindowSize(double workWidth, double workHeight) =>
    (Math.Min(1220, Math.Max(MinWidth, Math.Floor(workWidth * .85))), Math.Min(780, Math.Max(MinHeight, Math.Floor(workHeight * .85))));

  public static SessionBootstrapView Preparing => new(BootstrapTitle, BootstrapDetail, "progress", null, false, UiL10n.Text("common.cancel")) { RefreshCopy = () => Preparing };
  public static SessionBootstrapView Connecting => new(UiL10n.Text("remote.connecting_device"), "", "progress", null, false, UiL10n.Text("common.cancel")) { RefreshCopy = () => Connecting };

  public static SessionBootstrapView Failure(string? failureCode, bool retryable, (string, string)? fixedCopy = null, Func<(string, string)>? fixedCopyProvider = null)
  {
    // A provider wins over a fixed copy and is called again on every refresh, so its text follows
    // the current language. A fixed copy is captured once. Either one outranks the route-code
    // lookup.
    var copy = fixedCopyProvider?.Invoke() ?? fixedCopy;
    SessionBootstrapView view;
    if (copy is (var title, var detail))
      view = new SessionBootstrapView(title, detail, "error", null, retryable, UiL10n.Text("remote.close_window"));
    else if (PhysicalRouteFailure(failureCode) is (var routeTitle, var routeDetail, var failureCodeLabel))
      view = new SessionBootstrapView(routeTitle, routeDetail, "error", UiL10n.Text("remote.error_code_prefix") + failureCodeLabel, retryable, UiL10n.Text("remote.close_window"));
    else view = new SessionBootstrapView(UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.retry_later"), "error", null, retryable, UiL10n.Text("remote.close_window"));
    // Refresh rebuilds the view from the same arguments, so every localized string is read again
    // in the current language.
    return view with { RefreshCopy = () => Failure(failureCode, retryable, fixedCopy, fixedCopyProvider) };
  }
  public static (string Title, string Body) RemoteSessionLimit(IReadOnlyList<string> occupants) => (UiL10n.Text("remote.in_use"),
    AccountPlans.RemoteSessionLimitMessage(occupants));
  public static SessionBootstrapView RemoteHostBusy(string occupant) {
    var title = AccountPlans.RemoteHostBusyTitle;
    var detail = AccountPlans.RemoteHostBusyMessage(occupant);
    return new SessionBootstrapView(title, detail, "error", null, false, UiL10n.Text("remote.close_window")) {
      Prompt = new SessionPrompt(
        title,
        detail,
        UiL10n.Text("common.cancel"),
        AccountPlans.RemoteTakeoverAction,
        "takeover"),
      RefreshCopy = () => RemoteHostBusy(occupant)
    };
  }
  public static SessionBootstrapView RemoteAccountBusy(string occupant) {
    var title = AccountPlans.RemoteAccountBusyTitle;
    var detail = AccountPlans.RemoteAccountBusyMessage(occupant);
    return new SessionBootstrapView(title, detail, "error", null, false, UiL10n.Text("remote.close_window")) {
      Prompt = new SessionPrompt(
        title,
        detail,
        UiL10n.Text("common.cancel"),
        AccountPlans.RemoteTakeoverAction,
        "takeover"),
      RefreshCopy = () => RemoteAccountBusy(occupant)
    };
  }
  public static SessionBootstrapView TakingOver => new(
    AccountPlans.RemoteTakeoverProgress,
    "",
    "progress",
    null,
    false,
    UiL10n.Text("common.cancel")) {
    RefreshCopy = () => TakingOver
  };
  public static SessionBootstrapView TakenOver(string continuedOn) {
    var title = AccountPlans.RemoteTakenOverTitle;
    var detail = AccountPlans.RemoteTakenOverMessage(continuedOn);
    return new SessionBootstrapView(title, detail, "error", null, false,
      UiL10n.Text("remote.close_window"))
    {
      Prompt = new SessionPrompt(
        title,
        detail,
        UiL10n.Text("remote.close_window"),
        UiL10n.Text("remote.reconnect"),
        "reconnect"),
      RefreshCopy = () => TakenOver(continuedOn)
    };
  }
  public static (string, string) TakeoverRateLimited() => (UiL10n.Text("remote.connection_failed"),
    AccountPlans.RemoteTakeoverRateLimitedMessage);
  public static (string, string) RemoteAccountLimit() => (UiL10n.Text("remote.connection_failed"),
    AccountPlans.RemoteAccountLimitMessage);

  public static SessionBootstrapView AttemptFailed(string? failure, string? endedBy = null, string? continuedOn = null)
  {
    var refusal = KernelRefusal.From(failure);
    // Arm order matters here. The endedBy arm sits after the three takeover kinds but before the
    // limit kinds. So with endedBy "remote-taken-over", a missing refusal or a session-limit,
    // rate-limit or account-limit refusal all show TakenOver(continuedOn) instead. A null failure
    // gives a null Kind, which reaches only that arm or the generic failure.
    return refusal?.Kind switch {
      "remote-session-takeover" => RemoteHostBusy(refusal.Occupants.FirstOrDefault()),
      "remote-account-takeover" => RemoteAccountBusy(refusal.Occupants.FirstOrDefault()),
      "remote-taken-over" => TakenOver(refusal.Occupants.FirstOrDefault()),
      _ when endedBy == "remote-taken-over" => TakenOver(continuedOn),
      "remote-session-limit" => Failure(null, true, fixedCopyProvider: () => RemoteSessionLimit(refusal.Occupants)),
      // The control service refused a request too recent since the last
      // one. A product condition, not a transport fault, so it is said
      // plainly.
      "takeover-rate-limited" => Failure(null, true,
        fixedCopyProvider: TakeoverRateLimited),
      "remote-account-limit" => Failure(null, true,
        fixedCopyProvider: RemoteAccountLimit),
      _ => Failure(null, true)
    };
  }

  /// <summary>
  /// The table is rebuilt on every access, so titles and details are read in the current language
  /// each time.
  /// </summary>
  static (string[] Codes, string Title, string Detail)[] RouteGroups => new[] {
    (new[] { "dns-timeout", "dns-send-failed", "dns-receive-failed", "dns-socket-failed", "dns-invalid-response", "dns-no-address", "dns-address-rejected" }, UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.dns_error")),
    (new[] { "interface-unavailable", "interface-ambiguous", "interface-enumeration-failed", "interface-binding-failed", "interface-index-rejected" }, UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.interface_error")),
    (new[] { "interface-changed", "interface-monitor-failed", "interface-monitor-timeout" }, UiL10n.Text("remote.interrupted"), UiL10n.Text("remote.network_changed")),
    (new[] { "tcp-socket-failed", "tcp-connect-failed" }, UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.server_error")),
    (new[] { "physical-route-unavailable" }, UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.direct_error")),
    (new[] { "physical-tls-failed", "physical-tls-unverified" }, UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.tls_error")),
    (new[] { "physical-prepare-timeout", "physical-transport-failed" }, UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.timeout")),
    (new[] { "physical-helper-closed", "physical-spawn-failed", "physical-invalid-ready", "physical-helper-unavailable" }, UiL10n.Text("remote.connection_failed"), UiL10n.Text("remote.component_error"))
  };
  /// <summary>
  /// This lists every code across all groups, in table order.
  /// </summary>
  public static IEnumerable<string> PhysicalRouteFailureCodes => RouteGroups.SelectMany(group => group.Codes);
  public static (string Title, string Detail, string Code)? PhysicalRouteFailure(string? code)
  {
    if (code is null) return null;
    foreach (var group in RouteGroups)
      foreach (var routeCode in group.Codes)
        if (string.Equals(routeCode, code, StringComparison.Ordinal)) return (group.Title, group.Detail, routeCode);
    return null;
  }

  public static string MenuLabel => UiL10n.Text("window.menu");
  public static string SoundLabel => UiL10n.Text("remote.audio");
  public static string EnterFullscreen => UiL10n.Text("remote.fullscreen_enter");
  public static string ExitFullscreen => UiL10n.Text("remote.fullscreen_exit");
  // Rows in display order; a null entry is a separator.
  public static IReadOnlyList<(MenuAction Action, string Label, string? Value)?> Menu(
    bool networkStatus, bool? lagHint, bool? privacyScreen = null,
    IReadOnlyList<KernelDisplay>? displays = null) {
    var menu = new List<(MenuAction, string, string?)?> {
      (MenuAction.Performance, UiL10n.Text("remote.performance"), null), null,
      (MenuAction.NetworkToggle, UiL10n.Text("remote.show_network"), networkStatus ? UiL10n.Text("common.on") : UiL10n.Text("remote.common.off"))
    };
    if (displays is { Count: > 1 }) {
      // With no display marked current, the index is -1 and the row shows no value.
      var active = Enumerable.Range(0, displays.Count)
        .FirstOrDefault(i => displays[i].Current, -1);
      // Index 1 places the display row right after Performance, before the first separator. It
      // appears only with two or more displays.
      menu.Insert(1, (MenuAction.Displays, UiL10n.Text("remote.displays"), active < 0
        ? null : DisplayLabel(displays[active], active)));
    }
    if (lagHint.HasValue)
      menu.Add((MenuAction.LagHintToggle, UiL10n.Text("remote.lag_hints"), lagHint.Value ? UiL10n.Text("common.on") : UiL10n.Text("remote.common.off")));
    // A host without monitor power control has no shield to raise, so
    // the row is offered only where the host can actually answer it.
    if (privacyScreen.HasValue)
      menu.Add((MenuAction.PrivacyScreenToggle, UiL10n.Text("remote.privacy_screen"),
        privacyScreen.Value ? UiL10n.Text("common.on") : UiL10n.Text("remote.common.off")));

    // Resulting order: Performance, optional Displays, separator, network toggle, optional
    // lag-hint and privacy rows, details, separator, End.
    menu.Add((MenuAction.NetworkDetails, UiL10n.Text("remote.network_details"), null));
    menu.Add(null);
    menu.Add((MenuAction.End, UiL10n.Text("remote.end"), null));
    return menu;
  }
  public static string DisplayLabel(KernelDisplay display, int index) =>
    UiL10n.Format(display.Primary ? "remote.display_primary" : "remote.display_number", index + 1);
  public static string EndTitle => UiL10n.Text("remote.end_question");
  public static string EndBody => UiL10n.Text("remote.end_body");
  public static string EndConfirm => UiL10n.Text("common.end");
  public static string Cancel => UiL10n.Text("common.cancel");
  public static string EndedTitle => UiL10n.Text("remote.ended");
  public static string EndedClose => UiL10n.Text("remote.close_window");
  public static string EndedReconnect => UiL10n.Text("remote.reconnect");
  public static string NetworkDialogTitle => UiL10n.Text("remote.network");
  public static string PerformanceTitle => UiL10n.Text("remote.performance");
  public static string PerformanceApply => UiL10n.Text("common.apply");
  /// <summary>
  /// Sound defaults to on: null or any stored value other than "off" counts as enabled.
  /// </summary>
  public static bool SoundEnabled(string? stored) => stored != "off";

  // The remote session's one sound switch, shown and left in the
  // session. `state` is what the output is doing: 'connecting' while
  // the audio subprocess is finding the control service and has not
  // produced sound yet, 'unavailable' after it gave up (nothing is
  // playing and nothing is going to recover). The row says which of
  // the three it is, so an on switch with no sound is never the whole
  // story.
  public static SessionSoundPresentation Sound(bool enabled, string state) =>
    new(enabled, UiL10n.Format("remote.sound_state", SoundLabel,
        enabled ? UiL10n.Text("common.on") : UiL10n.Text("remote.common.off")),
      !enabled ? null
        : state == "connecting" ? UiL10n.Text("remote.audio_connecting")
        : state == "unavailable" ? UiL10n.Text("remote.audio_unavailable") : null) {
      // Refresh rebuilds the row from the same switch and state, so only the text follows the
      // current language.
      RefreshCopy = () => Sound(enabled, state)
    };
  /// <summary>
  /// The local cursor hides only when the session is live, the local cursor is not requested and
  /// the window is active.
  /// </summary>
  public static bool LocalCursorHidden(bool live, bool showLocal, bool active) =>
    live && !showLocal && active;
  /// <summary>
  /// Network status and privacy screen default to off: only a stored "on" enables them.
  /// </summary>
  public static bool NetworkStatusEnabled(string? stored) => stored == "on";
  /// <summary>
  /// Lag hints default to on, like sound.
  /// </summary>
  public static bool LagHintEnabled(string? stored) => stored != "off";
  public static bool PrivacyScreenEnabled(string? stored) => stored == "on";
  // A refusal from the host ('status' is the screen-session code's, or
  // "failed" when the row could not be read at all). An unsupported host
  // is final, so the text says why the switch stayed off instead of
  // merely failing.
  public static string PrivacyScreenRefused(string? status) => UiL10n.Text(
    status == "unsupported"
        ? "remote.privacy_screen_unsupported"
        : "remote.privacy_screen_failed");
  public static IReadOnlyList<int> FpsOptions(IReadOnlyList<int>? value)
  {
    var unique = new List<int>();
    foreach (var candidate in value ?? Array.Empty<int>())
    {
      if (candidate is 15 or 30 or 60 && !unique.Contains(candidate)) unique.Add(candidate);
    }
    // Rates other than 15, 30 and 60 are dropped and repeats kept once, in input order. The result
    // falls back to [15, 30] unless both 15 and 30 survive, which also drops any 60 given.
    // Examples: [60, 15, 30, 15] gives [60, 15, 30]; [60, 30] gives [15, 30]; null or empty gives
    // [15, 30].
    return !unique.Contains(15) || !unique.Contains(30) ? [15, 30] : unique;
  }
  public static string QualityRowLabel => UiL10n.Text("remote.quality");
  public static string FpsRowLabel => UiL10n.Text("remote.fps_limit");
  public static SessionPerformanceView Performance(int fps, string quality, string notice, bool available,
    KernelMediaPlan? plan, IReadOnlyList<int> fpsChoices, string? adaptiveLabel = null, string noticeFor = "4k",
    bool purchaseOpen = false, bool adaptiveEntry = true) {
    // No plan has arrived yet - the offer is made after sign-in - so
    // every choice stays open and the host draft decides alone. Once it
    // has, any frame rate above the headline tier is Pro, and so is 4K.
    bool Allowed(string q, int f) => !plan.HasValue || PlanAllowsMediaOption(plan.Value, q, f);
    // The choices stay listed all the same: a disabled one is what opens
    // the plan tab when tapped, instead of simply not being there.
    var locked = plan.HasValue && (!Allowed("2k", 30) || !Allowed("4k", 30) || fpsChoices.Any(choice => !Allowed("1080p", choice)));
    var fpsOptions = fpsChoices
      .Select(choice => {
        var label = $"{choice} FPS";
        var open = Allowed("1080p", choice);
        return new SessionChoice(choice.ToString(System.Globalization.CultureInfo.InvariantCulture),
          open ? label : label + UiL10n.Text("plan.pro_suffix"), open);
      }).ToList();
    // Above the legacy ceiling only through the shared unified catalog.
    fpsOptions.AddRange(ControllerMediaV2.LegacyHighFpsOptions()
      .Select(option => new SessionChoice(option.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture),
        $"{option.Fps} FPS", false)));
    var pictureChoices = new[] {
      ("1080p", RemoteMediaTier.Copy.FullHD),
      ("2k", RemoteMediaTier.Copy.TwoK),
      ("4k", RemoteMediaTier.Copy.FourK)
    }.Select(entry => {
      var open = Allowed(entry.Item1, 15);
      return new SessionChoice(entry.Item1,
        open ? entry.Item2 : entry.Item2 + UiL10n.Text("plan.pro_suffix"), open);
    }).ToList();
    // Adaptive is an offering for some hosts, put first where it appears.
    if (adaptiveEntry)
      pictureChoices.Insert(0, new SessionChoice("adaptive",
        adaptiveLabel ?? RemoteMediaTier.Copy.Adaptive, true));
    quality = RemoteMediaTier.EntryTier(quality, adaptiveEntry);
    // A saved rate not among the offered choices falls back to "15".
    var selectedFps = fpsChoices.Contains(fps) ? fps.ToString(System.Globalization.CultureInfo.InvariantCulture) : "15";
    // Any stored quality other than 1080p, 4k or adaptive is shown as 2k.
    var selectedQuality = quality is "1080p" or "4k" or "adaptive" ? quality : "2k";
    // First throws if the selected value has no row, so selectedQuality must be one of the listed
    // picture values. A plan-locked selection drops to 1080p.
    if (pictureChoices.First(option => option.Value == selectedQuality) is { Enabled: false })
      selectedQuality = "1080p";
    // A locked rate falls back to 30 where the plan allows it, else to
    // the 15 floor.
    if (fpsOptions.FirstOrDefault(option => option.Value == selectedFps) is { Enabled: false })
      selectedFps = Allowed("1080p", 30) ? "30" : "15";
    var hint = locked ? AccountPlans.MediaLimitHint(purchaseOpen) : "";
    // An empty hint is passed as null, and the purchase flag is set only when a hint is actually
    // shown.
    return new SessionPerformanceView(fpsOptions, pictureChoices, selectedFps, selectedQuality, hint.Length > 0 ? hint : null, notice, available, noticeFor,
      purchaseOpen && hint.Length > 0);
  }
  // The rate's unit is shared; only the surrounding word is translated.
  public static string FpsOptionLabel(int fps, MediaPolicyCopy copy) =>
    copy.FpsOption.Replace("{0}", fps.ToString(System.Globalization.CultureInfo.InvariantCulture));
  // A title and its reason - the jargon lives only in the reason.
  static string Badge(string label, string badge, MediaPolicyCopy copy) =>
    copy.WithReasons.Replace("{0}", label).Replace("{1}", badge);

  // The version 2 picture: screen detail and frame rate chosen
  // together, each limited by the account's plan and offered only
  // where the host can actually do it.
  public static SessionPerformanceView PerformanceV2(
    KernelMediaProfile saved, ControllerMediaRequest request, MediaState state,
    SessionMediaPolicy policy, KernelMediaPlan? plan, bool highFpsTrial,
    string? notice, bool available, string? adaptiveLabel = null, string noticeFor = "4k",
    bool purchaseOpen = false, MediaPolicyCopy? copy = null,
    Func<KernelMediaProfile, ControllerMediaRequest>? build = null, bool relayed = false)
  {
    bool Allowed(string q, int f) => !plan.HasValue || PlanAllowsMediaOption(plan.Value, q, f);
    copy ??= MediaPolicyCopy.Current;
    var invariant = System.Globalization.CultureInfo.InvariantCulture;
    var frameChoices = request.Options.Select(option => {
      var label = SessionPresentation.FpsOptionLabel(option.Fps, copy);
      // Only the "available" state is selectable. "plan" and every other state show as disabled
      // rows.
      var open = option.State == "available";
      if (option.State == "plan")
        // 120/144 are paid choices even when another account tier is also
        // paid, so the price word is the paid tier rather than a redundant
        // high-refresh suffix.
        label = option.Fps > 60
          ? (plan.HasValue && plan.Value.Tier == "free" ? SessionPresentation.Badge(label, copy.PremiumBadge, copy) : label)
          : label + UiL10n.Text("plan.pro_suffix");
      else if (open && option.Fps > 60 && highFpsTrial)
        // Labelled only where it is effective, so the row states
        // what the toggle actually did.
        label = SessionPresentation.Badge(label, copy.TrialBadge, copy);
      return new SessionChoice(option.Fps.ToString(invariant), label, open);
    }).ToList();
    var adaptive = ControllerMediaV2.AdaptiveAllowed(policy, state);
    var customOffered = state.Caps.BitrateModes.Contains("custom");
    var tiers = new List<(string Value, string Label, string Gate)>();
    if (state.Caps.RasterBox) tiers.Add(("720p", copy.Quality720p, "1080p"));
    tiers.AddRange(new (string, string, string)[] {
      ("1080p", RemoteMediaTier.Copy.FullHD, "1080p"),
      ("2k", RemoteMediaTier.Copy.TwoK, "2k"),
      ("4k", RemoteMediaTier.Copy.FourK, "4k")
    });
    // Each choice carries its own cap as of the given frame rate and fit.
    IReadOnlyList<SessionChoice> Rows(int fps, bool fit) {
      var rows = new List<SessionChoice>();
      if (adaptive) rows.Add(new SessionChoice("adaptive", adaptiveLabel ?? RemoteMediaTier.Copy.Adaptive, true));
      foreach (var (value, title, gate) in tiers) {
        var open = Allowed(gate, 15);
        rows.Add(new SessionChoice(value, open ? title : title + UiL10n.Text("plan.pro_suffix"), open) {
          Caption = MediaPolicy.PictureCapText(CapKbps(value, fps, fit, open), copy)
        });
      }
      if (customOffered) rows.Add(new SessionChoice("custom", copy.CustomOption, true));
      return rows;
    }
    // The cap a picture choice gets at a rate and fit, from the request
    // the saved profile would build with that choice.
    int CapKbps(string choice, int fps, bool fit, bool allowed) {
      var (quality, box) = MediaPolicy.PictureChoiceQuality(choice, "1080p");
      var profile = build?.Invoke(saved with {
        Quality = quality, Box720p = box, BitrateMode = null, MaxFps = fps, FitScreen = fit
      }).Profile;
      // The built profile's quality is used only for an allowed choice whose request produced a
      // profile. Otherwise the raw choice quality is used. Without a profile, the 720p box implies
      // 1280 × 720 and any other choice passes no size.
      return MediaPolicy.PictureChoiceCapKbps(allowed && profile != null ? profile.Quality : quality,
        profile?.MaxWidth ?? (box ? 1280 : (int?)null), profile?.MaxHeight ?? (box ? 720 : (int?)null),
        "standard", null, profile?.MaxFps ?? fps, relayed, plan?.RelayMaxBitrateKbps, policy);
    }
    var savedFps = saved.MaxFps.ToString(invariant);
    // A saved rate that is missing or disabled in the request falls back to the request's own
    // rate. savedFps is always one of these two values.
    if (!frameChoices.Any(option => option.Value == savedFps && option.Enabled))
      savedFps = request.Fps.Fps.ToString(invariant);
    // Fit counts as applied only when the host has RasterBox and the saved profile asked for fit.
    var applied = state.Caps.RasterBox && saved.FitScreen;
    // The rows are computed up front for every rate and fit, which lets
    // the rate picker switch between them without an exchange.
    var rows = new Dictionary<(int Fps, bool Fit), IReadOnlyList<SessionChoice>>();
    // Fit rows exist only where the host has RasterBox. Without it, each rate has a single
    // false-fit entry.
    foreach (int rateHigh in MediaPolicy.Fps)
      foreach (var fitOption in state.Caps.RasterBox ? new[] { false, true } : new[] { false })
        rows[(rateHigh, fitOption)] = Rows(rateHigh, fitOption);
    IReadOnlyList<SessionChoice> RowsForRate(int rate, bool fit) =>
      rows.TryGetValue((MediaPolicy.FloorMediaFps(rate), fit && state.Caps.RasterBox), out var at)
        ? at : rows[(MediaPolicy.FloorMediaFps(rate), false)];
    var qualityOptions = RowsForRate(int.Parse(savedFps, invariant), applied).ToList();
    var tier = RemoteMediaTier.MediaTier(saved.Quality);
    var initial = RemoteMediaTier.EntryTier(tier, adaptive);
    var selectedQuality = MediaPolicy.PictureChoiceFromStored(initial, saved.Box720p, customOffered ? saved.BitrateMode : null);
    // A stored choice that is not listed, or is locked at the saved rate and fit, falls back to
    // 1080p.
    if (qualityOptions.FirstOrDefault(option => option.Value == selectedQuality) is not { Enabled: true })
      selectedQuality = "1080p";
    var customKbps = ControllerMediaV2.CustomValue(saved.CustomBitrateKbps, policy);
    // Only the custom row's caption changes, to the saved custom bitrate. The other rows keep the
    // caps computed for their tier.
    if (selectedQuality == "custom")
      qualityOptions[qualityOptions.FindIndex(option => option.Value == "custom")] =
        qualityOptions[qualityOptions.FindIndex(option => option.Value == "custom")] with {
          Caption = MediaPolicy.PictureCapText(customKbps, copy)
        };
    // The resolution menu for a custom picture.
    var resolutions = new List<SessionChoice>();
    foreach (var widthValue in MediaPolicy.CustomResolutions)
    {
      // 720p is offered only on hosts with RasterBox, matching the 720p tier row above.
      if (widthValue == "720p" && !state.Caps.RasterBox) continue;
      var title = widthValue switch {
        "2k" => "2K",
        "4k" => "4K",
        _ => widthValue
      };
      // 720p is gated by the plan as 1080p.
      var open = Allowed(widthValue == "720p" ? "1080p" : widthValue, 15);
      resolutions.Add(new(
        widthValue,
        open ? title : title + UiL10n.Text("plan.pro_suffix"),
        open));
    }
    var selectedResolution = MediaPolicy.PictureCustomResolutionFromStored(tier, saved.Box720p);
    // A stored resolution that is locked or not listed falls back to 1080p.
    if (resolutions.FirstOrDefault(option => option.Value == selectedResolution) is not { Enabled: true })
      selectedResolution = "1080p";
    // Only rates of 60 and below count toward the plan hint. A locked 120 or 144 carries its own
    // badge and does not by itself raise the hint.
    var hint = plan.HasValue && (!Allowed("2k", 30) || !Allowed("4k", 30) || request.Options.Any(option => option.Fps <= 60 && option.State != "available"))
      ? AccountPlans.MediaLimitHint(purchaseOpen) : "";
    var customBitrates = ControllerMediaV2.CustomChoices(policy)
      .Select(kbps => new SessionChoice(kbps.ToString(invariant), MediaPolicy.PictureCapText(kbps, copy), true)).ToList();
    // The trial note shows only while the trial is on and the request lists at least one rate
    // above 60 that is not "unavailable".
    var trialNote = highFpsTrial && request.Options.Any(option => option.Fps > 60 && option.State != "unavailable")
      ? copy.TrialNote : null;
    return new SessionPerformanceView(frameChoices, qualityOptions, savedFps, selectedQuality,
      hint.Length > 0 ? hint : null, notice, available, noticeFor, purchaseOpen && hint.Length > 0) {
      Resolution = resolutions, SelectedResolution = selectedResolution,
      CustomBitrate = customBitrates, SelectedCustomBitrate = customKbps.ToString(invariant),
      // What is actually applied, not the fit intent.
      FitScreen = !state.Caps.RasterBox ? null : saved.FitScreen,
      FpsNote = trialNote, QualityAt = RowsForRate
    };
  }

  public static (string Quality, string BitrateMode, int? CustomKbps) PictureApply(
    string choice, string? resolution, int? customKbps) =>
    choice == "custom"
      ? (resolution ?? "1080p", MediaPolicy.PictureChoiceBitrateMode(choice), customKbps)
      : (choice, MediaPolicy.PictureChoiceBitrateMode(choice), null);

  // Whether the plan's capability matrix permits a picture choice. The
  // tier names are the catalog's option values; any other value is not
  // permitted.
  public static bool PlanAllowsMediaOption(KernelMediaPlan plan, string quality, int maxFps)
  {
    int? maxVideoHeight = quality switch { "1080p" => 1080, "2k" => 1440, "4k" => 2160, _ => null };
    // Only the three catalog tiers map to a height: 1080, 1440 and 2160. Any other value,
    // including "720p" and "adaptive", is refused outright. Example: a plan with MaxVideoHeight
    // 1080 and MaxFps 30 allows ("1080p", 30), refuses ("2k", 30) since 1440 > 1080, and refuses
    // ("1080p", 60) since 60 > 30.
    return maxVideoHeight is { } height && height <= plan.MaxVideoHeight && maxFps <= plan.MaxFps;
  }

  // The host's coded tier reasons, spoken once for both clients: a manual
  // picture above what the receiver's display or the host's capture can
  // support says so in the picker rather than leaving the host to quietly
  // coarsen the pixels. 'receiver' and 'host' are the coded reasons;
  // 'adaptive-host' is the client's own word for the same host case once
  // the adaptive labels have collapsed the distinction.
  public static string? TierNotice(string notice) => notice switch {
    "receiver" => RemoteMediaTier.Copy.Receiver, "host" => RemoteMediaTier.Copy.Host,
    "adaptive-host" => RemoteMediaTier.Copy.AdaptiveHost, _ => null };
  public static string ProfileSwitchFailed(string? changed) =>
    UiL10n.Format("remote.profile_failed", changed);
  // Not failed, but in force only for this session: saying 'failed' here
  // would deny a change that did take effect immediately.
  public static string ProfileNotSaved(string? changed) =>
    UiL10n.Format("remote.profile_unsaved", changed);
  public static string ProfileReadFailed => UiL10n.Text("remote.preference_read_failed");
  public static IReadOnlyList<string> Badge(ConnectionNetworkSnapshot? value, SessionKernelNetworkStatus? host,
    bool diagnostics, string? networkType = null, string? appliedCodec = null) => !diagnostics
      ? UserNetworkStatus.Badge(value, host, networkType, appliedCodec)
      : DiagnosticBadgeParts(value);
  static string[] DiagnosticBadgeParts(ConnectionNetworkSnapshot? value) {
    var (route, rtt, rates, media, offer, direct) = DiagnosticOverlay(value);
    // Route and round trip share the first part. The direct flag is not shown in the badge.
    return new[] { route + "  " + rtt, rates, media, offer };
  }
  // The diagnostic overlay: route, round trip, throughput, media line,
  // duration line, and whether the route is direct.
  public static (string Route, string Rtt, string Throughput, string Media, string Offer, bool Direct) DiagnosticOverlay(ConnectionNetworkSnapshot? value) {
    var route = ConnectionNetworkStatistics.RouteLabel(value);
    // The round trip is rounded to a whole millisecond. Example: 23.6 becomes "24 ms".
    var rtt = value?.Rtt is { } measuredMs ? JsNumber.ToString(JsNumber.Round(measuredMs)) + " ms" : UiL10n.Text("network.unmeasured");
    var throughput = "↓ " + ConnectionNetworkStatistics.Rate(value?.Download) + "  ↑ "
      + ConnectionNetworkStatistics.Rate(value?.Upload);
    var media = UiL10n.Format("network.media_line",
      value?.Fps is { } measuredFps ? UiL10n.Format("network.fps_value", JsNumber.ToString(JsNumber.Round(measuredFps))) : UiL10n.Text("network.fps_unmeasured"),
      value?.Loss is { } lossPercent ? JsNumber.ToFixed(lossPercent, 1) + "%" : UiL10n.Text("network.unmeasured"),
      value?.Codec ?? UiL10n.Text("network.codec_unmeasured"));
    // Without a first direct-connection time, a dash is shown.
    var first = value?.FirstP2PMs is { } firstMs
      ? ConnectionNetworkStatistics.CompactDuration(firstMs) : "—";
    var persistence = UiL10n.Format("network.duration_line",
      ConnectionNetworkStatistics.CompactDuration(value?.ElapsedMs), first);
    // Direct is true only for the exact route "direct"; a null snapshot gives false.
    return (route, rtt, throughput, media, persistence, value?.Route == "direct");
  }
  public static string NetworkWaiting => UiL10n.Text("network.waiting");
  public static string NetworkDiagnosticsTitle => UiL10n.Text("network.diagnostics");
  // The detail dialog: the user status rows are always shown, the
  // diagnostic rows only with diagnostics on.
  public static (IReadOnlyList<(string Label, string Value)> User, IReadOnlyList<(string Label, string Value)>? Diagnostic)
    NetworkDialog(ConnectionNetworkSnapshot? s, SessionKernelNetworkStatus? h, string? version, string? build, string? platform, bool diagnostics, string? networkType = null, SessionMediaPanel? media = null) => (
      UserNetworkStatus.Rows(s, h, networkType, media: media), diagnostics ? DetailRows(s, h, version, build, platform) : null);
  public static IReadOnlyList<(string Label, string Value)> DetailRows(ConnectionNetworkSnapshot? s, SessionKernelNetworkStatus? h, string? version, string? build, string? platform) {
    string Ms(double? v) => v is { } number ? JsNumber.ToString(JsNumber.Round(number)) + " ms" : UiL10n.Text("network.unmeasured");
    var rows = new List<(string Label, string Value)> {
      (UiL10n.Text("network.route"), ConnectionNetworkStatistics.RouteLabel(s)),
    };
    rows.AddRange(ConnectionNetworkStatistics.Rows(s));
    // The address label names a relay when the local side is relayed. The address itself is shown
    // either way.
    rows.Add((s?.LocalRelay == true ? UiL10n.Text("network.controller_relay_ip")
      : UiL10n.Text("network.controller_ip"),
      s?.LocalAddress ?? UiL10n.Text("network.unmeasured")));
    rows.Add((s?.RemoteRelay == true ? UiL10n.Text("network.host_relay_ip") : UiL10n.Text("network.host_ip"),
      s?.RemoteAddress ?? UiL10n.Text("network.unmeasured")));
    // The build is appended in parentheses only when it is non-empty. A missing version hides the
    // build too.
    rows.Add((UiL10n.Text("network.client_version"), version == null
      ? UiL10n.Text("network.unmeasured") : version + (string.IsNullOrEmpty(build) ? "" : " (" + build + ")")));
    // Only "darwin" and "win32" get display names. Any other platform string is shown as given.
    rows.Add((UiL10n.Text("network.client_system"), platform == "darwin" ? "macOS" : platform == "win32" ? "Windows" : platform ?? UiL10n.Text("network.unmeasured")));
    rows.Add((UiL10n.Text("network.decoder"), s?.Decoder ?? UiL10n.Text("network.unmeasured")));
    rows.Add((UiL10n.Text("network.hw_decode"), UiL10n.Text("network.unmeasured")));
    rows.Add((UiL10n.Text("network.encoder"), h?.Encoder == "mf-d3d11-h264"
      ? "Media Foundation / D3D11" : h?.Encoder == "videotoolbox"
      ? "VideoToolbox"
      : UiL10n.Text("network.unmeasured")));
    rows.Add((UiL10n.Text("network.hw_encode"), h?.EncoderHardware switch {
      true => UiL10n.Text("network.encoding_hardware"), false => UiL10n.Text("network.encoding_software"),
      null => UiL10n.Text("network.unmeasured")
    }));
    rows.Add((UiL10n.Text("network.capture"), h?.Capture switch {
      "dxgi" => "DXGI",
      "wgc" => "Windows Graphics Capture",
      "sck" => "ScreenCaptureKit",
      _ => UiL10n.Text("network.unmeasured")
    }));
    // The size is shown only when both dimensions are present and non-zero. Otherwise it reads as
    // unmeasured.
    rows.Add((UiL10n.Text("network.resolution_actual"), h?.Width is { } width and not 0 && h.Height is { } height and not 0
      ? JsNumber.ToString(width) + " × " + JsNumber.ToString(height) : UiL10n.Text("network.unmeasured")));
    rows.Add((UiL10n.Text("network.latency_capture_display"), UiL10n.Text("network.unmeasured")));
    rows.Add((UiL10n.Text("network.latency_receive_draw"), s?.ReceiveToDrawMedian ?? UiL10n.Text("network.unmeasured")));
    rows.Add((UiL10n.Text("network.encode_average"), Ms(h?.EncodeMs)));
    rows.Add((UiL10n.Text("network.queue_average"), Ms(h?.SendQueueMs)));
    rows.Add((UiL10n.Text("network.capture_age_average"), Ms(h?.CaptureAgeMs)));
    return rows;
  }
  public static string PointerFailed => UiL10n.Text("remote.pointer_failed");
  public static string TextFailed => UiL10n.Text("remote.text_failed");
  public static string TextUnavailable => UiL10n.Text("remote.text_unavailable");
  public static string ClickBack => UiL10n.Text("remote.click_back");
  public static string TextRetry => UiL10n.Text("remote.text_retry");
  public static string KeyboardInterrupted => UiL10n.Text("remote.keyboard_interrupted");
}

/*
 * Connects a UI surface reached over a SurfaceLink to the desktop's service objects. Change events
 * from the services are merged into a single "ui.state" notification that carries a full JSON
 * snapshot. That notification is posted to the given SynchronizationContext, and toasts are
 * forwarded the same way as "ui.toast". Incoming requests are dispatched by their type string,
 * their fields are read through SurfaceBrokerProtocol, and each is forwarded to the matching
 * service. The reply is a JSON object that often embeds a fresh snapshot. Settings arrive as
 * notifications whose "seq" value is echoed back in later snapshots, and closing the link disposes
 * the server, which removes its service subscriptions and stops further pushes.
 */
namespace Prirovia.Desktop.Ui.Remote {
  using System;
  using System.Text.Json.Nodes;
  using System.Threading;
  using System.Threading.Tasks;
  using Prirovia.Desktop.Processes;
  using Prirovia.Desktop.Ui.Contracts;
  using Prirovia.Desktop.Ui.QrLogin;
  using Prirovia.Desktop.Ui.ViewModels;
  /// <summary>
  /// Each instance is tied to one link: the constructor subscribes to the services and registers
  /// Dispose on link.Closed.
  /// </summary>
  public sealed class UiServiceServer: IDisposable {
    readonly SurfaceLink link;
    readonly UiServices services;
    /// <summary>
    /// Pushes and toasts are posted here, so link.Notify for them runs on this context rather than
    /// on whichever thread raised the service event.
    /// </summary>
    readonly SynchronizationContext loop;
    readonly Action<string> onDiagnostic;
    /// <summary>
    /// True from the moment SchedulePush posts a callback until that callback starts; change events
    /// in between add no further posts.
    /// </summary>
    bool pushScheduled;
    bool disposed;
    /// <summary>
    /// Highest "seq" accepted from a ui.settings notification. It only grows and is included in
    /// every snapshot.
    /// </summary>
    long settingsAck;
    public UiServiceServer(SurfaceLink link, UiServices services, SynchronizationContext loop, Action<string> onDiagnostic = null) {
      this.link = link; this.services = services; this.loop = loop; this.onDiagnostic = onDiagnostic;
      services.Account.Changed += OnChanged;
      services.Devices.Changed += OnChanged;
      services.Notifications.HostedControlChanged += OnChanged;
      services.Notifications.ToastRequested += OnToast;
      services.App.UpdateChanged += OnChanged;
      services.App.FeedbackChanged += OnChanged;
      services.LoginDevices.Changed += OnChanged;
      services.Plans.Changed += OnChanged;
      // AgentReminders is optional, so it is subscribed only when present; Dispose repeats the
      // same check to unsubscribe.
      if (services.AgentReminders is IAgentReminders agentReminders) agentReminders.Changed += OnChanged;
      // Disposing on closure stops pushes to a closed link and releases the handlers attached to
      // the services.
      link.Closed += Dispose;
    }
    /// <summary>
    /// Receives every "ui."-prefixed notification except ui.settings, which Notify handles itself.
    /// </summary>
    public Action<string, JsonObject> OnOther { get; set; }
    /// <summary>
    /// Invoked on each snapshot; when unset, connectedNotice is built from null.
    /// </summary>
    public Func<HostedControlView> ConnectedNoticeSource { get; set; }
    /// <summary>
    /// The whole state is rebuilt on every call with no caching, which is why request replies can
    /// embed it to show the result of an action. qrLogin is null without a client, true when the
    /// client does not implement IQrLoginAvailability, and otherwise its ServerAvailable value.
    /// </summary>
    public JsonObject Snapshot() => new() {
      ["account"] = UiServiceProtocol.Account(services.Account.Account),
      ["localHost"] = UiServiceProtocol.LocalHost(services.Account.LocalHost),
      ["remoteAfterRestart"] = UiServiceProtocol.RemoteAfterRestart(services.Account.RemoteAfterRestart),
      ["deviceRemoved"] = services.Account.DeviceRemoved,
      ["devices"] = UiServiceProtocol.Devices(services.Devices.Devices),
      ["devicesRefreshFailed"] = services.Devices.RefreshFailed,
      ["devicesRefreshLimit"] = UiServiceProtocol.RefreshLimit(services.Devices.RefreshLimit),
      ["hosted"] = UiServiceProtocol.Hosted(services.Notifications.HostedControl),
      ["about"] = UiServiceProtocol.About(services.App.About), ["update"] = UiServiceProtocol.Update(services.App.Update),
      ["settings"] = UiServiceProtocol.Settings(services.Settings, services.Account.Account.AccountId),
      ["loginDevices"] = UiServiceProtocol.LoginDevices(services.LoginDevices), ["plan"] = UiServiceProtocol.Plan(services.Plans.Plan),
      ["feedback"] = services.App.Feedback?.ToJson(), ["connectedNotice"] = UiServiceProtocol.Hosted(ConnectedNoticeSource?.Invoke()),
      ["agentReminders"] = services.AgentReminders is { } reminders ? UiServiceProtocol.AgentReminders(reminders.View) : null,
      ["qrLogin"] = services.QrLogin is { } qr ? qr is IQrLoginAvailability availability ? availability.ServerAvailable : true : null,
      ["settingsAck"] = settingsAck};
    /// <summary>
    /// Every service change event leads here, so any change republishes the whole snapshot rather
    /// than a delta.
    /// </summary>
    void OnChanged(object sender, EventArgs e) => SchedulePush();
    /// <summary>
    /// Toasts are not merged: each one is posted to the loop as its own ui.toast notification.
    /// </summary>
    void OnToast(object sender, string text) => loop.Post(_ => link.Notify("ui.toast", new() { ["text"] = text }), null);
    public void SchedulePush() {
      // Merges bursts of changes: three Changed events raised before the loop runs give one post
      // and one ui.state message.
      if (disposed || pushScheduled) return;
      pushScheduled = true;
      loop.Post(_ => {
        // Cleared before the snapshot is built, so a change raised during the send schedules a new
        // push instead of being absorbed by this one.
        pushScheduled = false;
        // Disposal or link closure can happen between posting and running, so both are checked
        // again here.
        if (disposed || !link.IsOpen) return;
        // A failed push is reported only by exception type name, and nothing is resent until the
        // next change schedules a push.
        try { link.Notify("ui.state", new() { ["state"] = Snapshot() }); } catch (Exception error) { onDiagnostic?.Invoke("ui-service: state push failed " + error.GetType().Name); }
      }, null);
    }
    /// <summary>
    /// Unknown types throw SurfaceBrokerException("surface-broker-unsupported"), and bad fields
    /// throw through SurfaceBrokerProtocol. Callers therefore see protocol errors as exceptions,
    /// while the QR types can also answer with a failure field.
    /// </summary>
    public async Task<JsonObject> Request(string type, JsonObject message) {
      switch (type) {
        case "ui.hello": return new() { ["state"] = Snapshot() };
        case "ui.phone-code": {
          PhoneLoginStepResult result = await services.Account.RequestPhoneCodeAsync(SurfaceBrokerProtocol.Text(message, "phone", 64));
          var step = new JsonObject { ["codeStep"] = result.CodeStep, ["maskedPhone"] = result.MaskedPhone };
          // ResendAt is sent as Unix milliseconds.
          step["resendAt"] = result.ResendAt.ToUnixTimeMilliseconds(); step["errorCode"] = result.ErrorCode;
          step["errorLimit"] = result.ErrorLimit; step["retryAfterSeconds"] = result.RetryAfterSeconds; return step;
        }
        case "ui.sign-in": {
          (string code, int? limit) = await services.Account.SignInAsync(SurfaceBrokerProtocol.RequiredText(message, "code", 16));
          return new() { ["errorCode"] = code, ["errorLimit"] = limit };
        }
        // All four QR types share QrRequest, which turns service exceptions other than
        // SurfaceBrokerException into a failure reply.
        case "ui.qr-poll": case "ui.qr-create": case "ui.qr-cancel": case "ui.qr-complete":
          return await QrRequest(type, message);
        case "ui.sign-out": await services.Account.SignOutAsync(); return new();
        case "ui.retry-local-host": await services.Account.RetryLocalHostAsync(); return new();
        case "ui.restart-local-host": await services.Account.RestartLocalHostAsync(); return new();
        // These replies carry a snapshot, so the surface sees the refreshed state without waiting
        // for the merged push.
        case "ui.remote-after-restart-refresh": await services.Account.RefreshRemoteAfterRestartAsync(); return new() { ["state"] = Snapshot() };
        case "ui.remote-after-restart-authorize": await services.Account.AuthorizeRemoteAfterRestartAsync(); return new() { ["state"] = Snapshot() };
        case "ui.devices-refresh": await services.Devices.RefreshAsync(); return new();
        case "ui.device-delete": {
          DeviceDeleteResult result = await services.Devices.DeleteAsync(SurfaceBrokerProtocol.RequiredText(message, "deviceId", 160));
          return new() { ["outcome"] = result.Outcome.ToString(), ["errorCode"] = result.ErrorCode, ["attemptsLeft"] = result.AttemptsLeft,
            ["retryAfterSeconds"] = result.RetryAfterSeconds, ["state"] = Snapshot() };
        }
        case "ui.device-aliases":
          return new() { ["devices"] = UiServiceProtocol.Aliases(await services.Devices.ReadAliasesAsync()) };
        case "ui.device-alias-set": {
          // A missing key or JSON null both give a null alias; any other value must pass
          // RequiredText.
          string alias = message["alias"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "alias", 256);
          return new() { ["devices"] = UiServiceProtocol.Aliases(await services.Devices.SetAliasAsync(SurfaceBrokerProtocol.RequiredText(message, "deviceId", 160), alias)), ["state"] = Snapshot() };
        }
        case "ui.commerce-refresh": await services.Account.RefreshCommerceAsync(); return new();
        case "ui.account-deletion": { string code = await services.Account.RequestAccountDeletionAsync(); return new() { ["errorCode"] = code, ["state"] = Snapshot() }; }
        case "ui.account-deletion-cancel": { string code = await services.Account.CancelAccountDeletionAsync(); return new() { ["errorCode"] = code, ["state"] = Snapshot() }; }
        case "ui.referral-read": return new() { ["referral"] = Account.Referral.ToJson(await services.Account.ReadReferralAsync()) };
        case "ui.referral-bind": {
          Account.ReferralBindResult result = await services.Account.BindReferralAsync(SurfaceBrokerProtocol.RequiredText(message, "code", 24)); return new() { ["binding"] = Account.Referral.ToJson(result.Binding), ["errorCode"] = result.ErrorCode }; }
        case "ui.plans-refresh": await services.Plans.RefreshAsync(); return new() { ["state"] = Snapshot() };
        case "ui.purchase": {
          // Enum.TryParse also accepts numeric strings, so "99" can parse without naming a member;
          // IsDefined rejects such values.
          if (!Enum.TryParse(SurfaceBrokerProtocol.RequiredText(message, "action", 20), out PurchaseAction action) ||
              !Enum.IsDefined(action)) throw SurfaceBrokerProtocol.Invalid();
          // A product id is required only for Start and StartTrial. A channel is read only for
          // Start and is optional even then.
          string product = action is PurchaseAction.Start or PurchaseAction.StartTrial
            ? SurfaceBrokerProtocol.RequiredText(message, "productId", 192) : null;
          string channel = action == PurchaseAction.Start && message["channel"] != null
            ? SurfaceBrokerProtocol.RequiredText(message, "channel", 32) : null;
          if (channel != null && !Account.DesktopPayment.IsChannel(channel)) throw SurfaceBrokerProtocol.Invalid();
          await services.Plans.PurchaseAsync(action, product, channel); return new() { ["state"] = Snapshot() };
        }
        case "ui.power": {
          PowerResult result = await services.Launcher.RequestPowerAsync(SurfaceBrokerProtocol.RequiredText(message, "deviceId", 160),
            SurfaceBrokerProtocol.Boolean(message["shutdown"]));
          return new() { ["outcome"] = result.Outcome.ToString(), ["message"] = result.Message };
        }
        case "ui.hosted-disconnect": return new() { ["ok"] = await services.Notifications.DisconnectHostedControlAsync(SurfaceBrokerProtocol.RequiredText(message, "token", 200)) };
        case "ui.update-check": await services.App.CheckForUpdateAsync(); return new();
        case "ui.update-install": await services.App.InstallUpdateAsync(); return new();
        case "ui.update-prompt":
          // Only the four listed ops are accepted. Of these, only "confirm" is awaited, and every
          // accepted op returns a snapshot.
          switch (SurfaceBrokerProtocol.RequiredText(message, "op", 20)) {
            case "shown": services.App.UpdatePromptShown(); break;
            case "dismiss": services.App.DismissUpdatePrompt(); break;
            case "confirm": await services.App.ConfirmUpdatePromptAsync(); break;
            case "quit": services.App.QuitForCriticalUpdate(); break;
            default: throw SurfaceBrokerProtocol.Invalid();
          }
          return new() { ["state"] = Snapshot() };
        case "ui.feedback": {
          string action = SurfaceBrokerProtocol.RequiredText(message, "action", 20);
          var request = message["request"];
          // "get" passes an empty scope and no draft. "update" and "submit" need a parsed draft
          // request, and the four scope actions need a parsed scope id. A parse returning null, or
          // any other action, throws Invalid, and the reply's view may be null.
          Feedback.ProductFeedbackDesktopView view = action switch {
            "get" => await services.App.FeedbackAsync(action, "", null),
            "update" or "submit" => Feedback.ProductFeedbackDesktop.ParseDraftRequest(request) is { } draftRequest
              ? await services.App.FeedbackAsync(action, draftRequest.Scope, draftRequest.Draft) : throw SurfaceBrokerProtocol.Invalid(),
            "new" or "retry" or "leave" or "refresh" => Feedback.ProductFeedbackDesktop.ParseScopeRequest(request) is { } scopeId
              ? await services.App.FeedbackAsync(action, scopeId, null) : throw SurfaceBrokerProtocol.Invalid(), _ => throw SurfaceBrokerProtocol.Invalid()
          }; return new() { ["view"] = view?.ToJson() };
        }
        case "ui.media-read": {
          var profile = services.Settings.ReadRemoteMediaProfile(
            SurfaceBrokerProtocol.RequiredText(message, "hostDeviceId", 160));
          // When no profile is stored for that host, the default for the current plan tier is
          // returned in the same entry form.
          return Session.ControllerMediaPreferences.Entry(profile ?? Session.ControllerMediaPreferences.DefaultFor(services.Plans.Plan.Tier));
        }
        case "ui.media-write":
          // The value returned by WriteRemoteMediaProfile is sent back, in the same shape that
          // ui.media-read produces.
          return Session.ControllerMediaPreferences.Entry(services.Settings.WriteRemoteMediaProfile(
            SurfaceBrokerProtocol.RequiredText(message, "hostDeviceId", 160),
            Session.ControllerMediaPreferences.FromMessage(message)));
        case "ui.feedback-mail": {
          var draft = Feedback.ProductFeedbackDesktop.ParseDraftRequest(message["request"]) ?? throw SurfaceBrokerProtocol.Invalid();
          return new() { ["result"] = (await services.App.FeedbackMailAsync(draft.Scope, draft.Draft)).ToJson() }; }
        case "ui.feedback-copy": {
          var copy = Feedback.ProductFeedbackDesktop.ParseCopyRequest(message["request"]) ?? throw SurfaceBrokerProtocol.Invalid();
          return new() { ["result"] = (await services.App.FeedbackCopyAsync(copy.Scope, copy.Target!, copy.Draft)).ToJson() }; }
        case "ui.diagnostics-export": {
          string path = SurfaceBrokerProtocol.RequiredText(message, "path", 1024);
          return new() { ["exported"] = await services.App.ExportDiagnosticsAsync(path) }; }
        case "ui.agent-reminders": {
          // Without a reminders service this returns the Unavailable view instead of throwing.
          AgentRemindersView view = services.AgentReminders is { } reminders
            ? await reminders.ChooseAsync(SurfaceBrokerProtocol.Boolean(message["enabled"])) : AgentRemindersView.Unavailable;
          return new() { ["view"] = UiServiceProtocol.AgentReminders(view), ["state"] = Snapshot() };
        }
        case "ui.login-devices-refresh":
          await services.LoginDevices.RefreshAsync(); return new() { ["state"] = Snapshot() };
        case "ui.account-security":
          return await AccountSecurityRequest(message);
        case "ui.login-device-send": {
          // A missing or null phoneNumber is passed to SendVerificationAsync as null.
          string phone = message["phoneNumber"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "phoneNumber", 32);
          LoginDeviceCallResult result = await services.LoginDevices.SendVerificationAsync(phone);
          return new() { ["result"] = UiServiceProtocol.Call(result), ["state"] = Snapshot() };
        }
        case "ui.login-device-confirm": {
          LoginDeviceCallResult result = await services.LoginDevices.ConfirmVerificationAsync(
            SurfaceBrokerProtocol.RequiredText(message, "code", 16));
          return new() { ["result"] = UiServiceProtocol.Call(result), ["state"] = Snapshot() };
        }
        case "ui.login-device-remove": {
          string origin = SurfaceBrokerProtocol.RequiredText(message, "origin", 20);
          // Only these two origin strings are accepted; anything else is invalid.
          if (origin is not ("login-devices" or "device-page")) throw SurfaceBrokerProtocol.Invalid();
          LoginDeviceCallResult result = await services.LoginDevices.RemoveAsync(
            SurfaceBrokerProtocol.RequiredText(message, "deviceId", 160), origin);
          return new() { ["result"] = UiServiceProtocol.Call(result), ["state"] = Snapshot() };
        }
        default: throw new SurfaceBrokerException("surface-broker-unsupported");
      }
    }
    /// <summary>
    /// A missing security service gives a "login-device-unavailable" failure result rather than an
    /// exception. "records" is the only op accepted, and "before" and "host" are each passed as
    /// null when absent.
    /// </summary>
    async Task<JsonObject> AccountSecurityRequest(JsonObject message) {
      if (services.AccountSecurity is not { } security) return new() { ["result"] = UiServiceProtocol.Security(AccountSecurityResult.Failure("login-device-unavailable")) };
      AccountSecurityResult result = SurfaceBrokerProtocol.RequiredText(message, "op", 32) switch {
        "records" => await security.ConnectionRecordsAsync(
          message["before"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "before", 128),
          message["host"] is null ? null : SurfaceBrokerProtocol.RequiredText(message, "host", 160)),
        _ => throw SurfaceBrokerProtocol.Invalid()
      };
      return new() { ["result"] = UiServiceProtocol.Security(result), ["state"] = Snapshot() };
    }
    // QR login is ephemeral: the ticket never enters the state snapshot.
    async Task<JsonObject> QrRequest(string type, JsonObject message) {
      // Without a QR client the reply carries only a failure, with no snapshot.
      if (services.QrLogin is not { } client) return new() { ["failure"] = "unavailable" };
      try {
        switch (type) {
          // These calls use CancellationToken.None, so closing the link does not cancel them.
          case "ui.qr-create": { QrLoginTicket ticket = await client.CreateAsync(CancellationToken.None); return new() { ["ticket"] = UiServiceProtocol.QrTicket(ticket) }; }
          case "ui.qr-poll": {
            QrLoginPoll poll = await client.PollAsync(UiServiceProtocol.QrTicket(message["ticket"]), CancellationToken.None);
            // expiresAt is null when the poll result has no expiry.
            return new() { ["status"] = poll.Status.ToString(), ["expiresAt"] = poll.ExpiresAt?.ToUnixTimeMilliseconds() };
          }
          case "ui.qr-complete": return new() { ["error"] = await client.CompleteAsync(UiServiceProtocol.QrTicket(message["ticket"]), CancellationToken.None), ["state"] = Snapshot() };
          // Only ui.qr-cancel reaches this branch, since the other three types are matched above.
          default: await client.CancelAsync(UiServiceProtocol.QrTicket(message["ticket"])); return new();
        }
      } catch (SurfaceBrokerException) { throw;
      } catch (Exception error) {
        onDiagnostic?.Invoke("ui-service: " + type + " " + UiServiceProtocol.QrFailure(error));
        return new() { ["failure"] = UiServiceProtocol.QrFailure(error), ["state"] = Snapshot() }; }
    }
    /// <summary>
    /// Returns false for types without the "ui." prefix, leaving them to other handlers; true means
    /// the notification was consumed.
    /// </summary>
    public bool Notify(string type, JsonObject message) {
      if (type == "ui.settings") {
        // A refused write is only logged; the seq acknowledgement and the push below still happen.
        try { UiServiceProtocol.ApplySettingsWrite(services.Settings, message); } catch (Exception error) { onDiagnostic?.Invoke("ui-service: settings write refused " + error.GetType().Name); }
        double? sequence = Prirovia.Desktop.Protocol.JsJson.Num(message["seq"]);
        // The acknowledgement only moves forward. With settingsAck at 7, a seq of 5 leaves it at
        // 7, and a value such as 3.5 or an unsafe integer is ignored.
        if (sequence is double number && Prirovia.Desktop.Protocol.JsJson.IsSafeInteger(number) && number > settingsAck) settingsAck = (long)number;
        // A push is scheduled even after a refused write, so the surface receives the settings as
        // they now stand.
        SchedulePush(); return true;
      }
      if (!type.StartsWith("ui.", StringComparison.Ordinal)) return false;
      OnOther?.Invoke(type, message); return true;
    }
    public void Dispose() {
      // A second call, such as from link.Closed after an explicit Dispose, does nothing.
      if (disposed) return;
      // Set before unsubscribing, so a push that is already posted sees it and skips the send.
      disposed = true;
      services.Account.Changed -= OnChanged;
      services.Devices.Changed -= OnChanged;
      services.Notifications.HostedControlChanged -= OnChanged;
      services.Notifications.ToastRequested -= OnToast;
      services.App.UpdateChanged -= OnChanged;
      services.App.FeedbackChanged -= OnChanged;
      services.LoginDevices.Changed -= OnChanged;
      services.Plans.Changed -= OnChanged;
      if (services.AgentReminders is IAgentReminders agentReminders) agentReminders.Changed -= OnChanged;
    }
  }
}

/*
 * Bridges the desktop main process to a separate ui-service over a broker link, so ViewModels can
 * read state and send commands through plain contract interfaces. Each request and notification
 * goes out through the MediaLoop onto the SurfaceLink. Replies and pushed snapshots that carry a
 * "state" object are deep-copied into one shared JsonObject on the UI synchronization context.
 * Each change to a top-level section of that state raises the matching proxy's change event. The
 * nested proxy classes read their section out of this snapshot. Settings writes are applied
 * locally at once and kept until a snapshot acknowledges their sequence number, so a stale
 * snapshot cannot roll them back.
 */
namespace Prirovia.Desktop.Ui.Remote;

using System.Net.Http;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Processes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.QrLogin;
using Prirovia.Desktop.Ui.Session;
using Prirovia.Desktop.Ui.ViewModels;
using System.Text.Json.Nodes;

/// <summary>
/// Main-process client for the ui-service. It multiplexes surface requests on
/// the control link, applies state snapshots on the UI thread, and exposes the
/// contract interfaces that the ViewModels consume.
/// </summary>
public sealed class UiServiceClient
{
    /// <summary>
    /// Broker link that carries every request and notification; calls on it are always made from
    /// inside a loop.Run or loop.Post delegate.
    /// </summary>
    private readonly SurfaceLink link;
    private readonly MediaLoop loop;
    /// <summary>
    /// UI synchronization context onto which snapshot application and all events triggered by
    /// incoming messages are posted.
    /// </summary>
    private readonly System.Threading.SynchronizationContext ui;
    /// <summary>
    /// Last sequence number handed to a settings write; incremented under settingsGate, so numbers
    /// are strictly increasing from 1.
    /// </summary>
    private long settingsSequence;
    /// <summary>
    /// Current snapshot, replaced as a whole by Apply; Section indexes into it, and an empty object
    /// means nothing has been received yet.
    /// </summary>
    private JsonObject state = [];
    /// <summary>
    /// Serialized JSON of each section from the previous Apply, kept only for string comparison so
    /// unchanged sections raise no events.
    /// </summary>
    private readonly Dictionary<string, string> sections = new();
    /// <summary>
    /// Managed thread id of the thread that last ran Apply; -1 until the first snapshot, so Request
    /// posts rather than applying inline until then.
    /// </summary>
    private int uiThread = -1;
    /// <summary>
    /// Settings writes sent but not yet acknowledged by a snapshot, in ascending sequence order,
    /// each with the delegate that replays it onto a settings object.
    /// </summary>
    private readonly List<(long Sequence, Action<JsonObject> Write)> unconfirmedSettings = [];
    /// <summary>
    /// Guards settingsSequence, unconfirmedSettings and the swap of state, so a write cannot slip
    /// between an acknowledgement check and the overlay.
    /// </summary>
    private readonly object settingsGate = new();

    /// <summary>
    /// The proxies are created once here and share this client; the two launcher callbacks are
    /// passed straight to LauncherProxy and never go through ui-service.
    /// </summary>
    public UiServiceClient(
        SurfaceLink link,
        MediaLoop loop,
        System.Threading.SynchronizationContext ui,
        Action<string> openRemoteSession,
        Action<string> openTerminal)
    {
        this.link = link;
        this.loop = loop;
        this.ui = ui;
        Account = new AccountProxy(this);
        Devices = new DeviceProxy(this);
        Launcher = new LauncherProxy(this, openRemoteSession, openTerminal);
        Notifications = new NotificationProxy(this);
        App = new AppProxy(this);
        Settings = new SettingsProxy(this);
        LoginDevices = new LoginDevicesProxy(this);
        Plans = new PlanProxy(this);
        AgentReminders = new AgentRemindersProxy(this);
        QrLogin = new QrLoginProxy(this);
        AccountSecurity = new AccountSecurityProxy(this);
    }

    public AccountProxy Account { get; }
    public DeviceProxy Devices { get; }
    public LauncherProxy Launcher { get; }
    public NotificationProxy Notifications { get; }
    public AppProxy App { get; }
    public SettingsProxy Settings { get; }
    public LoginDevicesProxy LoginDevices { get; }
    public PlanProxy Plans { get; }
    public AgentRemindersProxy AgentReminders { get; }
    public QrLoginProxy QrLogin { get; }
    public AccountSecurityProxy AccountSecurity { get; }
    /// <summary>
    /// A new MediaProxy is built on each access; it holds no state beyond the client, so separate
    /// instances behave the same.
    /// </summary>
    public IRemoteMediaPreferences MediaPreferences => new MediaProxy(this);

    public event Action<bool>? ShowRequested;
    public event Action? QuitRequested;
    public event Action? ConnectedNoticeChanged;
    /// <summary>
    /// Reads the "connectedNotice" section from the current snapshot on each access;
    /// ConnectedNoticeChanged signals when it differs.
    /// </summary>
    public HostedControlView ConnectedNotice => UiServiceProtocol.Hosted(Section("connectedNotice"));

    /// <summary>
    /// Fire-and-forget: the notification is queued on the loop and no reply or error reaches the
    /// caller.
    /// </summary>
    public void DismissConnectedNotice(string token)
        => loop.Post(() => link.Notify("ui.connected-notice-dismiss", new JsonObject { ["token"] = token }));

    public void ConnectedNoticeShown(string token)
        => loop.Post(() => link.Notify("ui.connected-notice-shown", new JsonObject { ["token"] = token }));

    public void MainWindowClosed()
        => loop.Post(() => link.Notify("ui.main-window-closed", new JsonObject()));

    /// <summary>
    /// Bundles the already-built proxies for the ViewModels; only the clock differs between calls.
    /// </summary>
    public UiServices Services(Func<DateTimeOffset>? clock = null)
        => new(Account, Devices, Launcher, Notifications, App, Settings, LoginDevices, Plans, clock,
               QrLogin: QrLogin, AgentReminders: AgentReminders, AccountSecurity: AccountSecurity);

    /// <summary>
    /// Must complete before the proxies return meaningful data, since until then every section
    /// lookup sees an empty state.
    /// </summary>
    public async Task StartAsync()
    {
        // The hello request runs on the media loop; its reply's "state" becomes the first
        // snapshot, or an empty one if it is missing.
        var reply = await loop.Run(() => link.Request("ui.hello", new JsonObject()));
        // Applied on whichever thread resumes after the await, and that thread becomes the one
        // Request treats as the UI thread.
        Apply(reply["state"] as JsonObject ?? [], true);
    }

    /// <summary>Handles the main-to-renderer events for this consumer.</summary>
    public bool Notify(string type, JsonObject message)
    {
        // Returns true when the message type belongs to this client and false otherwise, so the
        // caller can route the message elsewhere; handled work is always posted to the UI context.
        switch (type)
        {
            case "ui.state":
                var next = message["state"] as JsonObject;
                // A "ui.state" message whose "state" is not an object is consumed but ignored.
                if (next is not null) ui.Post(_ => Apply(next, true), null);
                return true;
            case "ui.toast":
                // Text is read through SurfaceBrokerProtocol.Text with a limit of 400; when that
                // yields null no toast is raised.
                var text = SurfaceBrokerProtocol.Text(message, "text", 400);
                if (text is not null) ui.Post(_ => Notifications.RaiseToast(text), null);
                return true;
            case "ui.show":
                // The settings flag is true only for a JSON boolean true; a missing field, a
                // string "true" or a number all give false.
                var settings = message["settings"] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
                ui.Post(_ => ShowRequested?.Invoke(settings), null);
                return true;
            case "ui.quit":
                ui.Post(_ => QuitRequested?.Invoke(), null);
                return true;
            // Unknown types are not consumed, so the caller can offer them to another handler.
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the live node inside the current snapshot, not a copy; callers are expected to only
    /// read it.
    /// </summary>
    internal JsonNode? Section(string name) => state[name];

    /// <summary>
    /// Replaces the snapshot, re-applies unconfirmed settings writes, and when raise is true raises
    /// change events only for sections whose JSON text changed.
    /// </summary>
    private void Apply(JsonObject next, bool raise)
    {
        // Records the calling thread so a later Request on the same thread can apply its
        // piggy-backed state inline instead of posting.
        uiThread = Environment.CurrentManagedThreadId;
        // Cloned so that later overlays of local writes and reads through Section never touch the
        // caller's object.
        var copy = (JsonObject)next.DeepClone();
        var changed = new HashSet<string>();
        lock (settingsGate)
        {
            // A snapshot without "settingsAck" counts as acknowledging everything, so every
            // pending write is dropped and none is overlaid.
            var acknowledged = JsJson.Num(copy["settingsAck"]) ?? double.PositiveInfinity;
            // Example: pending sequences 3, 4 and 5 with settingsAck 4 leave only 5, which is then
            // replayed onto the incoming settings.
            unconfirmedSettings.RemoveAll(write => write.Sequence <= acknowledged);
            // A snapshot may predate local writes. Overlay every write that has
            // not yet been confirmed, in sequence order, so it is not erased.
            if (copy["settings"] is JsonObject remote)
            {
                foreach (var write in unconfirmedSettings) write.Write(remote);
            }
            // The swap happens inside the lock so Write never mutates a settings object that is
            // about to be replaced without also recording the write.
            state = copy;
            foreach (var (name, value) in state)
            {
                // A JSON null section is stored as the text "null", so a section that turns null
                // counts as changed once and then stays quiet.
                var json = value?.ToJsonString() ?? "null";
                // A name seen for the first time always counts as changed, so the first snapshot
                // raises every event whose sections it contains.
                if (!sections.TryGetValue(name, out var previous) || previous != json)
                {
                    changed.Add(name);
                }
                sections[name] = json;
            }
        }
        // StartAsync and the other callers pass true; with false only the stored state and
        // comparison strings are updated.
        if (!raise) return;
        // Events are raised outside settingsGate so handlers can read sections or start writes
        // without deadlocking on the lock.
        if (changed.Overlaps(["account", "localHost", "remoteAfterRestart", "deviceRemoved", "qrLogin"]))
            Account.Raise();
        // Devices also refreshes on an "account" change, so one account change raises both Account
        // and Devices events.
        if (changed.Overlaps(["devices", "devicesRefreshFailed", "devicesRefreshLimit", "account"]))
            Devices.Raise();
        if (changed.Contains("hosted")) Notifications.RaiseHosted();
        if (changed.Contains("connectedNotice")) ConnectedNoticeChanged?.Invoke();
        if (changed.Contains("update")) App.Raise();
        if (changed.Contains("feedback")) App.RaiseFeedback();
        if (changed.Contains("loginDevices")) LoginDevices.Raise();
        if (changed.Contains("plan")) Plans.Raise();
        if (changed.Contains("agentReminders")) AgentReminders.Raise();
    }

    /// <summary>
    /// Sends a request through the loop and returns its reply with any "state" stripped out; that
    /// state is applied as a snapshot first or posted for application.
    /// </summary>
    internal async Task<JsonObject> Request(string type, JsonObject body)
    {
        JsonObject reply;
        // A broker failure surfaces to callers as
        // InvalidOperationException("ui-service-unavailable"), which several proxies catch to
        // degrade rather than fail.
        try { reply = await loop.Run(() => link.Request(type, body)); }
        catch (SurfaceBrokerException) { throw new InvalidOperationException("ui-service-unavailable"); }
        // Removing "state" keeps the snapshot out of the object handed back to the proxy.
        if (reply["state"] is JsonObject next)
        {
            reply.Remove("state");
            // On the recorded UI thread the snapshot is applied before the awaiting caller
            // resumes, so it sees the new state at once; elsewhere the update arrives later via
            // the UI context.
            if (Environment.CurrentManagedThreadId == uiThread) Apply(next, true);
            else ui.Post(_ => Apply(next, true), null);
        }
        return reply;
    }

    /// <summary>
    /// Applies a settings change locally at once and sends it to ui-service tagged with a sequence
    /// number that later snapshots acknowledge via "settingsAck".
    /// </summary>
    internal void Write(Action<JsonObject> local, JsonObject body)
    {
        // Settings writes have no direct response; they are queued on the
        // ordered broker link.
        lock (settingsGate)
        {
            // Numbering, the local mutation and the enqueue happen under one lock, so the sequence
            // order in unconfirmedSettings matches the order in which the mutations were applied.
            body["seq"] = ++settingsSequence;
            // If no settings section exists yet the mutation is not applied now, but it is still
            // queued and replayed onto the first snapshot that carries settings.
            if (state["settings"] is JsonObject current) local(current);
            unconfirmedSettings.Add((settingsSequence, local));
        }
        // Sent as a notification outside the lock; the broker link is ordered, so ui-service
        // receives writes from this loop in posting order.
        loop.Post(() => link.Notify("ui.settings", body));
    }

    public void SendQuit() => loop.Post(() => link.Notify("ui.quit", new JsonObject()));

    /// <summary>
    /// Routes remote media preferences through ui-service requests instead of the settings
    /// snapshot, which is why SettingsProxy refuses them.
    /// </summary>
    private sealed class MediaProxy(UiServiceClient client) : IRemoteMediaPreferences
    {
        public async Task<KernelMediaProfile> ReadAsync(string hostDeviceId)
            => Reply(await client.Request("ui.media-read", new JsonObject { ["hostDeviceId"] = hostDeviceId }));

        private static KernelMediaProfile Reply(JsonObject reply)
            => ControllerMediaPreferences.FromMessage(reply);

        public Task WriteAsync(string hostDeviceId, KernelMediaProfile profile)
            => client.Request("ui.media-write", Write(hostDeviceId, profile));

        private static JsonObject Write(string hostDeviceId, KernelMediaProfile profile)
        {
            var body = ControllerMediaPreferences.Entry(profile);
            body["hostDeviceId"] = hostDeviceId;
            return body;
        }
    }

    /// <summary>Main-process QR-login source.</summary>
    public sealed class QrLoginProxy(UiServiceClient client) : IQrLoginClient, IQrLoginAvailability
    {
        /// Whether the account server exposes QR login.
        public bool ServerAvailable => JsJson.Bool(client.Section("qrLogin")) == true;

        /// <summary>
        /// Common path for QR calls: maps unavailability to HttpRequestException and turns a
        /// "failure" field in the reply into the exception from UiServiceProtocol.QrException.
        /// </summary>
        private async Task<JsonObject> Call(string type, JsonObject body, CancellationToken cancel)
        {
            JsonObject reply;
            // WaitAsync only stops waiting when cancel fires; the request already posted to the
            // loop is not withdrawn.
            try { reply = await client.Request(type, body).WaitAsync(cancel); }
            catch (InvalidOperationException) { throw new HttpRequestException("qr-login: ui-service-unavailable"); }

            // Any non-null "failure" string aborts the call, so callers only ever see replies that
            // carry no failure.
            var failure = JsJson.Str(reply["failure"]);
            if (failure is not null) throw UiServiceProtocol.QrException(failure);
            return reply;
        }

        public async Task<QrLoginTicket> CreateAsync(CancellationToken cancel)
        {
            var reply = await Call("ui.qr-create", new JsonObject(), cancel);
            return UiServiceProtocol.QrTicket(reply["ticket"]);
        }

        public async Task<QrLoginPoll> PollAsync(QrLoginTicket ticket, CancellationToken cancel)
        {
            var reply = await Call("ui.qr-poll",
                new JsonObject { ["ticket"] = UiServiceProtocol.QrTicket(ticket) }, cancel);
            // Enum.TryParse also accepts numeric text, so IsDefined is needed to reject a value
            // such as "99" that parses but names no status.
            if (!Enum.TryParse<QrLoginPollStatus>(JsJson.Str(reply["status"]), out var status)
                || !Enum.IsDefined(status))
                throw new InvalidDataException("qr-login: status");

            // "expiresAt" is Unix milliseconds; a missing or non-numeric value gives a poll
            // without an expiry.
            return new(status, JsJson.Num(reply["expiresAt"]) is { } at
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)at) : null);
        }

        public async Task<string> CompleteAsync(QrLoginTicket ticket, CancellationToken cancel)
        {
            var reply = await Call("ui.qr-complete",
                new JsonObject { ["ticket"] = UiServiceProtocol.QrTicket(ticket) }, cancel);
            // Completion reports its outcome through the reply's "error" text.
            return JsJson.Str(reply["error"])!;
        }

        public Task CancelAsync(QrLoginTicket ticket)
            => Call("ui.qr-cancel",
                new JsonObject { ["ticket"] = UiServiceProtocol.QrTicket(ticket) }, CancellationToken.None);
    }

    /// <summary>Projection of the global reminder choice.</summary>
    public sealed class AgentRemindersProxy(UiServiceClient client) : IAgentReminders
    {
        public event EventHandler? Changed;

        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        public AgentRemindersView View
            => UiServiceProtocol.AgentReminders(client.Section("agentReminders"));

        public async Task<AgentRemindersView> ChooseAsync(bool enabled)
            => UiServiceProtocol.AgentReminders((await client.Request(
                "ui.agent-reminders", new JsonObject { ["enabled"] = enabled }))["view"]);
    }

    /// <summary>
    /// Account state comes from the "account", "localHost", "deviceRemoved" and
    /// "remoteAfterRestart" sections; Changed fires when Apply sees any of these or "qrLogin"
    /// change.
    /// </summary>
    public sealed class AccountProxy(UiServiceClient client) : IAccountState
    {
        public AccountSnapshot? Account => UiServiceProtocol.Account(client.Section("account"));
        public LocalHostView? LocalHost => UiServiceProtocol.LocalHost(client.Section("localHost"));
        public bool DeviceRemoved => JsJson.Bool(client.Section("deviceRemoved")) == true;
        public event EventHandler? Changed;

        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        public async Task<PhoneLoginStepResult> RequestPhoneCodeAsync(
            string phone, CancellationToken cancellation = default)
        {
            var reply = await client.Request("ui.phone-code", new JsonObject { ["phone"] = phone });
            var errorLimit = JsJson.Num(reply["errorLimit"]);
            var retryAfter = JsJson.Num(reply["retryAfterSeconds"]);
            // A missing "resendAt" gives the Unix epoch; errorLimit is truncated to int;
            // retryAfterSeconds is kept only when it is between 1 and 3600 and passes
            // JsJson.IsSafeInteger, so 30 stays 30 while 0 or 4000 become null.
            return new(JsJson.Bool(reply["codeStep"]) == true,
                JsJson.Str(reply["maskedPhone"]),
                DateTimeOffset.FromUnixTimeMilliseconds((long)(JsJson.Num(reply["resendAt"]) ?? 0)),
                JsJson.Str(reply["errorCode"]),
                errorLimit is { } limit ? (int)limit : null,
                retryAfter is >= 1 and <= 3600 && JsJson.IsSafeInteger(retryAfter) ? (int)retryAfter : null);
        }

        public async Task<(string? ErrorCode, int? ErrorLimit)> SignInAsync(
            string code, CancellationToken cancellation = default)
        {
            var reply = await client.Request("ui.sign-in", new JsonObject { ["code"] = code });
            var errorLimit = JsJson.Num(reply["errorLimit"]);
            // Errors are returned as data, not thrown; a null error code is treated by callers as
            // a successful sign-in.
            return (JsJson.Str(reply["errorCode"]), errorLimit is { } limit ? (int)limit : null);
        }

        public Task SignOutAsync() => client.Request("ui.sign-out", new JsonObject());
        public Task RetryLocalHostAsync() => client.Request("ui.retry-local-host", new JsonObject());
        public Task RestartLocalHostAsync() => client.Request("ui.restart-local-host", new JsonObject());
        public RemoteAfterRestartView RemoteAfterRestart
            => UiServiceProtocol.RemoteAfterRestart(client.Section("remoteAfterRestart"));
        public Task RefreshRemoteAfterRestartAsync()
            => client.Request("ui.remote-after-restart-refresh", new JsonObject());
        public Task AuthorizeRemoteAfterRestartAsync()
            => client.Request("ui.remote-after-restart-authorize", new JsonObject());
        public Task RefreshCommerceAsync() => client.Request("ui.commerce-refresh", new JsonObject());
        public async Task<string?> RequestAccountDeletionAsync()
            => JsJson.Str((await client.Request("ui.account-deletion", new JsonObject()))["errorCode"]);
        public async Task<string?> CancelAccountDeletionAsync()
            => JsJson.Str((await client.Request("ui.account-deletion-cancel", new JsonObject()))["errorCode"]);

        /// <summary>
        /// Every exception, including ui-service being unavailable and parse errors in
        /// Referral.FromJson, turns into ReferralStatus.Unavailable.
        /// </summary>
        public async Task<ReferralStatus> ReadReferralAsync()
        {
            try
            {
                var reply = await client.Request("ui.referral-read", new JsonObject());
                return Referral.FromJson(reply["referral"]);
            }
            catch (Exception)
            {
                return ReferralStatus.Unavailable;
            }
        }

        public async Task<ReferralBindResult> BindReferralAsync(string code)
        {
            try
            {
                var reply = await client.Request("ui.referral-bind", new JsonObject { ["code"] = code });
                var binding = Referral.ParseBinding(reply["binding"]);
                // A reply without a parsable binding and without an "errorCode" still yields a
                // failure, with the generic code "referral-bind-failed".
                return binding is not null
                    ? new ReferralBindResult(binding, null)
                    : new ReferralBindResult(null, JsJson.Str(reply["errorCode"]) ?? "referral-bind-failed");
            }
            catch (Exception)
            {
                return new ReferralBindResult(null, "referral-bind-failed");
            }
        }
    }

    /// <summary>
    /// Device list, refresh failure flag and refresh limit all come from snapshot sections; alias,
    /// refresh and delete calls go through requests.
    /// </summary>
    public sealed class DeviceProxy(UiServiceClient client) : IDeviceDirectory
    {
        public IReadOnlyList<AccountDevice> Devices => UiServiceProtocol.Devices(client.Section("devices"));
        public bool RefreshFailed => JsJson.Bool(client.Section("devicesRefreshFailed")) == true;

        public (string Code, int? Limit)? RefreshLimit
            => UiServiceProtocol.RefreshLimit(client.Section("devicesRefreshLimit"));

        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        public Task RefreshAsync() => client.Request("ui.devices-refresh", new JsonObject());

        public async Task<IReadOnlyList<DeviceAliasEntry>> ReadAliasesAsync()
            => UiServiceProtocol.Aliases((await client.Request("ui.device-aliases", new JsonObject()))["devices"]);

        public async Task<IReadOnlyList<DeviceAliasEntry>> SetAliasAsync(string deviceId, string alias)
            => UiServiceProtocol.Aliases((await client.Request(
                "ui.device-alias-set", new JsonObject { ["deviceId"] = deviceId, ["alias"] = alias }))["devices"]);

        public async Task<DeviceDeleteResult> DeleteAsync(string deviceId)
        {
            var reply = await client.Request(
                "ui.device-delete", new JsonObject { ["deviceId"] = deviceId });
            // A missing or unknown outcome string becomes Failed, so the caller never receives an
            // unparsed outcome.
            var outcome = Enum.TryParse<DeviceDeleteOutcome>(
                JsJson.Str(reply["outcome"]), out var parsed)
                ? parsed : DeviceDeleteOutcome.Failed;
            // The optional counts are cast from doubles, so fractional values are truncated and
            // missing ones stay null.
            return new(outcome, JsJson.Str(reply["errorCode"]),
                (int?)JsJson.Num(reply["attemptsLeft"]),
                (int?)JsJson.Num(reply["retryAfterSeconds"]));
        }
    }

    /// <summary>
    /// Opening a session or terminal runs the in-process callbacks given to the client; only power
    /// actions travel to ui-service.
    /// </summary>
    public sealed class LauncherProxy(
        UiServiceClient client, Action<string> localOpenRemoteSession, Action<string> localOpenTerminal)
        : ISessionLauncher
    {
        public void OpenRemoteSession(string hostDeviceId) => localOpenRemoteSession(hostDeviceId);
        public void OpenTerminal(string hostDeviceId) => localOpenTerminal(hostDeviceId);

        public async Task<PowerResult> RequestPowerAsync(string hostDeviceId, bool shutdown)
        {
            var reply = await client.Request("ui.power", new JsonObject
            {
                ["deviceId"] = hostDeviceId,
                ["shutdown"] = shutdown
            });
            // As with device deletion, an unrecognised outcome falls back to Failed while the
            // message is passed through unchanged.
            return new(Enum.TryParse<PowerOutcome>(JsJson.Str(reply["outcome"]), out var outcome)
                ? outcome : PowerOutcome.Failed, JsJson.Str(reply["message"]));
        }
    }

    /// <summary>
    /// Toasts arrive only via Notify's "ui.toast" path; the hosted-control view is read from the
    /// "hosted" section.
    /// </summary>
    public sealed class NotificationProxy(UiServiceClient client) : INotificationCenter
    {
        public HostedControlView HostedControl => UiServiceProtocol.Hosted(client.Section("hosted"));
        public event EventHandler? HostedControlChanged;
        public event EventHandler<string>? ToastRequested;
        internal void RaiseHosted() => HostedControlChanged?.Invoke(this, EventArgs.Empty);
        internal void RaiseToast(string text) => ToastRequested?.Invoke(this, text);
        /// <summary>
        /// True only when the reply's "ok" is a JSON boolean true.
        /// </summary>
        public async Task<bool> DisconnectHostedControlAsync(string token)
            => JsJson.Bool((await client.Request("ui.hosted-disconnect",
                new JsonObject { ["token"] = token }))["ok"]) == true;
    }

    /// <summary>
    /// Update state and feedback come from the "update" and "feedback" sections, raising
    /// UpdateChanged and FeedbackChanged respectively.
    /// </summary>
    public sealed class AppProxy(UiServiceClient client) : IAppServices
    {
        public AboutIdentity About => UiServiceProtocol.About(client.Section("about"));
        public UpdateView Update => UiServiceProtocol.Update(client.Section("update"));
        public event EventHandler? UpdateChanged;
        internal void Raise() => UpdateChanged?.Invoke(this, EventArgs.Empty);
        public Task CheckForUpdateAsync() => client.Request("ui.update-check", new JsonObject());
        public Task InstallUpdateAsync() => client.Request("ui.update-install", new JsonObject());

        /// <summary>
        /// The void prompt methods discard the task; because Prompt swallows unavailability, an
        /// offline ui-service produces no unobserved exception from that path.
        /// </summary>
        public void UpdatePromptShown() => _ = Prompt("ui.update-prompt", new JsonObject { ["op"] = "shown" });
        public void DismissUpdatePrompt() => _ = Prompt("ui.update-prompt", new JsonObject { ["op"] = "dismiss" });
        public Task ConfirmUpdatePromptAsync() => Prompt("ui.update-prompt", new JsonObject { ["op"] = "confirm" });
        public void QuitForCriticalUpdate() => _ = Prompt("ui.update-prompt", new JsonObject { ["op"] = "quit" });

        /// <summary>
        /// Only InvalidOperationException is caught, which is what Request throws when the broker
        /// link fails; other exceptions propagate.
        /// </summary>
        private async Task Prompt(string type, JsonObject body)
        {
            try { await client.Request(type, body); }
            catch (InvalidOperationException) { }
        }

        public Prirovia.Desktop.Feedback.ProductFeedbackDesktopView Feedback =>
            Prirovia.Desktop.Feedback.ProductFeedbackDesktopView.FromJson(client.Section("feedback"));

        public event EventHandler? FeedbackChanged;
        internal void RaiseFeedback() => FeedbackChanged?.Invoke(this, EventArgs.Empty);

        public async Task<Prirovia.Desktop.Feedback.ProductFeedbackDesktopView> FeedbackAsync(
            string action, string scope = "", Prirovia.Desktop.Feedback.ProductFeedbackDraft? draft = null)
        {
            // "get" sends a null request, "update" and "submit" carry the serialized draft, and
            // any other action sends only the scope.
            var request = action switch
            {
                "get" => null,
                "update" or "submit" => new JsonObject { ["scope"] = scope, ["draft"] = Prirovia.Desktop.Feedback.ProductFeedback.ToJson(draft) },
                _ => new JsonObject { ["scope"] = scope },
            };
            var reply = await client.Request("ui.feedback", new JsonObject { ["action"] = action, ["request"] = request });
            return Prirovia.Desktop.Feedback.ProductFeedbackDesktopView.FromJson(reply["view"]);
        }

        public async Task<Prirovia.Desktop.Feedback.ProductFeedbackMailResult> FeedbackMailAsync(
            string scope, Prirovia.Desktop.Feedback.ProductFeedbackDraft draft)
        {
            var reply = await client.Request("ui.feedback-mail", new JsonObject
            {
                ["request"] = new JsonObject { ["scope"] = scope, ["draft"] = Prirovia.Desktop.Feedback.ProductFeedback.ToJson(draft) },
            });
            return Prirovia.Desktop.Feedback.ProductFeedbackMailResult.FromJson(reply["result"]);
        }

        public async Task<Prirovia.Desktop.Feedback.ProductFeedbackCopyResult> FeedbackCopyAsync(
            string scope, string target, Prirovia.Desktop.Feedback.ProductFeedbackDraft draft)
        {
            var reply = await client.Request("ui.feedback-copy", new JsonObject
            {
                ["request"] = new JsonObject
                {
                    ["scope"] = scope,
                    ["target"] = target,
                    ["draft"] = Prirovia.Desktop.Feedback.ProductFeedback.ToJson(draft),
                },
            });
            return Prirovia.Desktop.Feedback.ProductFeedbackCopyResult.FromJson(reply["result"]);
        }

        /// <summary>
        /// True only when the reply's "exported" is a JSON boolean true; any other reply counts as
        /// not exported.
        /// </summary>
        public async Task<bool> ExportDiagnosticsAsync(string path) =>
            JsJson.Bool((await client.Request("ui.diagnostics-export", new JsonObject { ["path"] = path }))["exported"]) == true;
        public void Quit() => client.SendQuit();
    }

    /// <summary>
    /// Reads go straight to the "settings" section, which already contains unconfirmed local
    /// writes; every write goes through client.Write so it survives older snapshots.
    /// </summary>
    public sealed class SettingsProxy(UiServiceClient client) : ISettingsStore
    {
        /// <summary>
        /// An empty object stands in when no settings section exists, so every read falls back to
        /// its default.
        /// </summary>
        private JsonObject S => client.Section("settings") as JsonObject ?? [];
        /// <summary>
        /// A non-boolean or missing value yields the fallback, for example ReadRobotEnabled returns
        /// false until settings say otherwise.
        /// </summary>
        private bool Flag(string key, bool fallback) => JsJson.Bool(S[key]) ?? fallback;
        /// <summary>
        /// The local delegate sets one key, while body is the separate wire message; both must
        /// describe the same change or the overlay will disagree with ui-service.
        /// </summary>
        private void Write(string key, bool value, JsonObject body) =>
            client.Write(settings => settings[key] = value, body);

        public StartupPreferences ReadStartup() =>
            new(Flag("automaticAccountRestore", true), Flag("launchAtLogin", true));

        /// <summary>
        /// Both startup flags are written together in one sequence, so an acknowledgement confirms
        /// or keeps them as a pair.
        /// </summary>
        public void WriteStartup(StartupPreferences value)
            => client.Write(settings =>
            {
                settings["automaticAccountRestore"] = value.AutomaticAccountRestore;
                settings["launchAtLogin"] = value.LaunchAtLogin;
            }, new()
            {
                ["op"] = "startup",
                ["automaticAccountRestore"] = value.AutomaticAccountRestore,
                ["launchAtLogin"] = value.LaunchAtLogin,
            });
        public bool ReadRobotIdleMotion() => Flag("robotIdleMotion", true);
        public void WriteRobotIdleMotion(bool idleMotion) => Write("robotIdleMotion", idleMotion,
            new() { ["op"] = "robot", ["value"] = idleMotion });
        public bool ReadRobotEnabled() => Flag("robotEnabled", false);
        public void WriteRobotEnabled(bool enabled) => Write("robotEnabled", enabled,
            new() { ["op"] = "robot-enabled", ["value"] = enabled });
        public bool ReadDesktopReminders() => Flag("desktopReminders", true);
        public void WriteDesktopReminders(bool enabled) => Write("desktopReminders", enabled,
            new() { ["op"] = "reminders", ["value"] = enabled });
        /// <summary>
        /// Returns true only when the stored "notificationsAccount" equals the given account and
        /// the flag is true; a different account reads as false.
        /// </summary>
        public bool ReadProgramNotifications(string accountId)
            => accountId is not null && JsJson.Str(S["notificationsAccount"]) == accountId && Flag("programNotifications", false);
        public void WriteProgramNotifications(string accountId, bool codex)
            => client.Write(settings =>
            {
                // The local overlay changes the flag only for the account already recorded, while
                // the wire message is sent regardless, so ui-service decides what happens for
                // other accounts.
                if (JsJson.Str(settings["notificationsAccount"]) == accountId)
                    settings["programNotifications"] = codex;
            }, new() { ["op"] = "notifications", ["accountId"] = accountId, ["value"] = codex });
        public bool ReadBypassVpn() => Flag("bypassVpn", true);
        public void WriteBypassVpn(bool enabled) => Write("bypassVpn", enabled,
            new() { ["op"] = "bypassVpn", ["value"] = enabled });

        public bool ReadWebPreview() => Flag("webPreview", true);
        public void WriteWebPreview(bool enabled) => Write("webPreview", enabled,
            new() { ["op"] = "webPreview", ["value"] = enabled });
        /// <summary>
        /// Both switches share one shape: an "enabled" boolean and an optional "expiresAt" in Unix
        /// milliseconds.
        /// </summary>
        public DiagnosticOptIn ReadDiagnostic(DiagnosticSwitch which)
        {
            var section = S[which == DiagnosticSwitch.ConnectionStatsOverlay
                ? "statsOverlay" : "diagnostics"] as JsonObject;
            if (section is null || JsJson.Bool(section["enabled"]) != true) return DiagnosticOptIn.Disabled;
            var expires = JsJson.Num(section["expiresAt"]) is { } milliseconds
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)milliseconds) : (DateTimeOffset?)null;
            // An expiry at or before now reads as disabled, and an enabled section without expiry
            // reads as enabled with no end time.
            return expires is { } at && at <= DateTimeOffset.UtcNow
                ? DiagnosticOptIn.Disabled : new(true, expires);
        }
        public DiagnosticOptIn WriteDiagnostic(DiagnosticSwitch which, bool enabled)
        {
            // Enabling always sets a new expiry of now plus
            // ElectronSettingsFiles.DiagnosticMaxAge; disabling stores no expiry.
            var result = enabled
                ? new DiagnosticOptIn(true, DateTimeOffset.UtcNow + ElectronSettingsFiles.DiagnosticMaxAge)
                : DiagnosticOptIn.Disabled;
            // The settings section is named "statsOverlay" locally, while the wire message names
            // the same switch "stats".
            var section = which == DiagnosticSwitch.ConnectionStatsOverlay ? "statsOverlay" : "diagnostics";
            client.Write(settings => settings[section] = new JsonObject
            {
                ["enabled"] = result.Enabled,
                ["expiresAt"] = result.ExpiresAt?.ToUnixTimeMilliseconds()
            }, new()
            {
                ["op"] = "diagnostic",
                ["which"] = which == DiagnosticSwitch.ConnectionStatsOverlay ? "stats" : "diagnostics",
                ["value"] = enabled
            });
            return result;
        }

        /// <summary>
        /// Returns null when no window object is stored; any missing coordinate or size inside it
        /// becomes 0 and fractional values are truncated.
        /// </summary>
        public Prirovia.Desktop.Ui.Contracts.WindowBounds? ReadWindowState()
        {
            if (S["window"] is not JsonObject w) return null;
            return new((int)(JsJson.Num(w["x"]) ?? 0), (int)(JsJson.Num(w["y"]) ?? 0),
                (int)(JsJson.Num(w["width"]) ?? 0), (int)(JsJson.Num(w["height"]) ?? 0));
        }
        public void WriteWindowState(Prirovia.Desktop.Ui.Contracts.WindowBounds bounds)
            => client.Write(settings => settings["window"] = new JsonObject
            {
                ["x"] = bounds.X, ["y"] = bounds.Y, ["width"] = bounds.Width, ["height"] = bounds.Height
            }, new()
            {
                ["op"] = "window",
                ["x"] = bounds.X,
                ["y"] = bounds.Y,
                ["width"] = bounds.Width,
                ["height"] = bounds.Height
            });

        public string? ReadRendererValue(string key) =>
            JsJson.Str((S["renderer"] as JsonObject)?[key]);
        public void WriteRendererValue(string key, string value)
            => client.Write(settings =>
            {
                // Without an existing "renderer" object the local overlay does nothing, so the new
                // value is visible only after ui-service reflects it in a snapshot.
                if (settings["renderer"] is JsonObject current) current[key] = value;
            }, new() { ["op"] = "renderer", ["key"] = key, ["value"] = value });
        /// <summary>
        /// Remote media profiles are served by MediaPreferences, so both calls here always throw.
        /// </summary>
        public KernelMediaProfile? ReadRemoteMediaProfile(string hostDeviceId)
            => throw new NotSupportedException("controller-media-preferences-use-media-proxy");
        public KernelMediaProfile WriteRemoteMediaProfile(string hostDeviceId, KernelMediaProfile profile)
            => throw new NotSupportedException("controller-media-preferences-use-media-proxy");
    }

    /// <summary>
    /// Projects the trusted-login-device aggregate held by ui-service.
    /// </summary>
    public sealed class LoginDevicesProxy(UiServiceClient client) : ILoginDevices
    {
        /// <summary>
        /// Same fallback as the settings section: a missing "loginDevices" section reads as empty,
        /// no devices and no flags.
        /// </summary>
        private JsonObject S => client.Section("loginDevices") as JsonObject ?? [];
        /// <summary>
        /// Each device is deep-cloned so callers can hold or change the objects without altering
        /// the shared snapshot; entries that are not objects are skipped.
        /// </summary>
        public IReadOnlyList<JsonObject> Devices =>
            S["devices"] is JsonArray devices
                ? [.. devices.OfType<JsonObject>().Select(device => (JsonObject)device.DeepClone())]
                : [];
        public string? VerifiedUntil => JsJson.Str(S["verifiedUntil"]);
        public string? MaskedPhone => JsJson.Str(S["maskedPhone"]);
        public bool RefreshFailed => JsJson.Bool(S["refreshFailed"]) == true;
        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        public Task RefreshAsync() => client.Request("ui.login-devices-refresh", new JsonObject());
        public async Task<LoginDeviceCallResult> SendVerificationAsync()
        {
            var reply = await client.Request("ui.login-device-send", new JsonObject());
            return UiServiceProtocol.Call(reply["result"]);
        }

        public bool PhoneEntryRequired => JsJson.Bool(S["phoneEntry"]) == true;
        public string? PhoneEntryHint => JsJson.Str(S["phoneEntryHint"]);

        public async Task<LoginDeviceCallResult> SendVerificationAsync(string? phoneNumber)
        {
            // A null phone number sends an empty body, the same message as the parameterless
            // overload.
            var reply = await client.Request("ui.login-device-send",
                phoneNumber is null ? new() : new() { ["phoneNumber"] = phoneNumber });
            return UiServiceProtocol.Call(reply["result"]);
        }

        public async Task<LoginDeviceCallResult> ConfirmVerificationAsync(string code)
        {
            var reply = await client.Request("ui.login-device-confirm", new() { ["code"] = code });
            return UiServiceProtocol.Call(reply["result"]);
        }

        public async Task<LoginDeviceCallResult> RemoveAsync(string deviceId, string origin)
        {
            var reply = await client.Request("ui.login-device-remove",
                new() { ["deviceId"] = deviceId, ["origin"] = origin });
            return UiServiceProtocol.Call(reply["result"]);
        }
    }

    /// <summary>Connection records through ui-service.</summary>
    public sealed class AccountSecurityProxy(UiServiceClient client) : IAccountSecurity
    {
        /// <summary>
        /// Every operation goes out as "ui.account-security" with an "op" field; unavailability
        /// becomes the failure code "login-device-network-failed" instead of an exception.
        /// </summary>
        async Task<AccountSecurityResult> Call(JsonObject body)
        {
            try
            {
                var reply = await client.Request("ui.account-security", body);
                return UiServiceProtocol.Security(reply["result"]);
            }
            catch (InvalidOperationException)
            {
                return AccountSecurityResult.Failure("login-device-network-failed");
            }
        }

        /// <summary>
        /// Null paging cursor or host are sent as JSON nulls, not omitted.
        /// </summary>
        public Task<AccountSecurityResult> ConnectionRecordsAsync(string? before, string? hostDeviceId)
            => Call(new() { ["op"] = "records", ["before"] = before, ["host"] = hostDeviceId });
    }

    public sealed class PlanProxy(UiServiceClient client) : IPlanSource
    {
        public PlanFacts Plan => UiServiceProtocol.Plan(client.Section("plan"));
        public event EventHandler? Changed;
        internal void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        public Task RefreshAsync() => client.Request("ui.plans-refresh", new JsonObject());
        /// <summary>
        /// The purchase action is sent as its enum member name, and null product or channel become
        /// JSON nulls.
        /// </summary>
        public Task PurchaseAsync(PurchaseAction action, string? productId = null, string? channel = null)
            => client.Request("ui.purchase", new JsonObject
            {
                ["action"] = action.ToString(), ["productId"] = productId, ["channel"] = channel
            });
    }
}

/*
 * Drives a panel that shows terminals running on a remote device. It opens a kernel data session
 * for the chosen target, wraps it in a RemoteTerminalClient, applies incoming frames to Screen and
 * raises Changed with flags that tell the surface what to redraw. Every connect, stop or end
 * increments a generation counter, and each async callback compares the value it captured with the
 * current one, so callbacks from a replaced session change nothing. Session-close callbacks are
 * marshalled through Post to the synchronization context captured at construction. OpenAsync sets
 * the target and connects, CloseAsync tears down and hides the surface, and Dispose unsubscribes
 * from language changes.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Terminal;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

public sealed class TerminalPanelViewModel : IDisposable
{
    /// <summary>
    /// Delay before a failure is shown while the session is closed or no longer open, so the
    /// session-close callback can report a more specific reason (taken over, busy) first.
    /// </summary>
    internal const int ClosedReasonGraceMs = 1500;

    private readonly IKernelDataSessions? sessions;
    private readonly ISettingsStore store;
    private readonly IUiHost host;
    private readonly ITerminalPanelSurface surface;
    private readonly Func<string> localDeviceName;
    private readonly Func<string> planTier;
    private readonly Func<bool> purchaseOpen;
    private readonly Func<string>? randomUuid;
    private readonly Func<long>? now;
    /// <summary>
    /// Captured once in the constructor. When null, Post runs actions inline on whatever thread
    /// calls it.
    /// </summary>
    private readonly SynchronizationContext? context;
    private readonly TerminalCommandBook commands;

    private TerminalPanelHost? target;
    /// <summary>
    /// The current data session paired with the generation it was created under. Null while no
    /// connection is being made or held.
    /// </summary>
    private Slot? slot;
    private RemoteTerminalClient? client;
    private IReadOnlyList<TerminalTab> tabs = Array.Empty<TerminalTab>();
    private string? activeId;
    /// <summary>
    /// Incremented by StopSessionAsync, ConnectAsync and EndAsync. Callbacks compare their captured
    /// value with this to detect that they belong to a replaced session.
    /// </summary>
    private int generation;
    private bool open;
    private string? renaming;
    /// <summary>
    /// Follows the text typed on the current input line so that Enter can record it as a command.
    /// Input it cannot follow is reported through Unknown.
    /// </summary>
    private readonly TerminalLineTracker line = new();
    /// <summary>
    /// Per device id, the last tab that was active. It is passed as PreferId on reconnect so the
    /// same tab is shown again. Retry removes the entry for a fresh start.
    /// </summary>
    private readonly Dictionary<string, string> lastShown = new(StringComparer.Ordinal);

    public TerminalPanelViewModel(
        IKernelDataSessions? sessions,
        ISettingsStore store,
        IUiHost host,
        ITerminalPanelSurface surface,
        Func<string> localDeviceName,
        Func<string> planTier,
        Func<string>? randomUuid = null,
        Func<long>? now = null,
        Func<bool>? purchaseOpen = null,
        Action<string, int>? openLocalUrl = null)
    {
        this.sessions = sessions;
        this.store = store;
        this.host = host;
        this.surface = surface;
        this.localDeviceName = localDeviceName;
        this.planTier = planTier;
        // Without a callback, purchasing is treated as never open, which keeps limit messages and
        // StatusOpensPlans in their non-purchase form.
        this.purchaseOpen = purchaseOpen ?? (() => false);
        this.randomUuid = randomUuid;
        this.now = now;
        this.openLocalUrl = openLocalUrl;
        context = SynchronizationContext.Current;
        commands = new TerminalCommandBook(new SettingsCommandStorage(store));
        // Removed again in Dispose. Without that, the static event would keep this instance alive.
        DisplayLanguage.Changed += OnLanguageChanged;
    }

    public event EventHandler<TerminalPanelChange>? Changed;

    public string State { get; private set; } = "idle";
    /// <summary>
    /// Stored as a function rather than a string so Status re-reads the localized text after a
    /// language change.
    /// </summary>
    private Func<string> statusCopy = () => UiL10n.Text("connection.connecting_long");
    public string Status => statusCopy();
    public static string Title => UiL10n.Text("terminal.title");
    public static string MenuHint => UiL10n.Text("terminal.menu_hint");
    public static string CommandsTooltip => UiL10n.Text("terminal.commands_hint");
    public string DeviceName { get; private set; } = "";
    public TerminalScreenModel Screen { get; private set; } = new();
    public bool EndVisible { get; private set; }
    public bool RetryVisible { get; private set; }
    public string RetryLabel => UiL10n.Text("remote.reconnect");
    public string Size => $"{Screen.Cols}×{Screen.Rows}";
    public string? Mode { get; private set; }
    public bool IsOpen => open;
    public bool HasClient => client is not null;
    public bool MenuOpen { get; private set; }
    public TerminalCommandBook Commands => commands;
    public TerminalPanelHost? Target => target;
    public static string BusyCopy => UiL10n.Text("terminal.busy");
    public static string EndCopy => UiL10n.Text("terminal.end_body");
    public static string TakeoverBody => UiL10n.Text("terminal.takeover_body");
    private Task pendingEnd = Task.CompletedTask;
    public static string NameTooLong => UiL10n.Text("terminal.name_limit");
    public static string RenameLabel => UiL10n.Text("terminal.rename_hint");

    private readonly Action<string, int>? openLocalUrl;
    private int? localUrlPort;
    private readonly HashSet<string> localUrlDismissed = new(StringComparer.Ordinal);

    /// <summary>
    /// Identifies a device and tab pair, e.g. device "d1" with tab "t2" gives "d1|t2". Null until
    /// both are known.
    /// </summary>
    private string? LocalUrlKey =>
        target is not null && activeId is not null ? target.DeviceId + "|" + activeId : null;
    /// <summary>
    /// The port is offered only when a URL callback exists, the panel is open and ready, and the
    /// current device and tab pair has not been dismissed.
    /// </summary>
    public int? LocalUrlPort =>
        openLocalUrl is not null && open && State == "ready" && LocalUrlKey is not null &&
        !localUrlDismissed.Contains(LocalUrlKey) ? localUrlPort : null;
    public string? LocalUrlPrompt => LocalUrlPort is { } port
        ? UiL10n.Format("terminal.open_local", "localhost:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture))
        : null;
    public static string LocalUrlDismissLabel => UiL10n.Text("notice.dismiss");

    public void OpenLocalUrl()
    {
        if (LocalUrlPort is { } port && target is not null)
            openLocalUrl?.Invoke(target.DeviceId, port);
    }

    public void DismissLocalUrl()
    {
        var key = LocalUrlKey;
        // HashSet.Add returns false for a pair that was already dismissed, so no redundant change
        // is raised.
        if (key is null || !localUrlDismissed.Add(key)) return;
        Raise(TerminalPanelChange.Hint);
        FocusInput();
    }

    private void ScanLocalUrl()
    {
        // Scans the screen only when a callback exists. Changed is raised only when the detected
        // port differs from the last one.
        var port = openLocalUrl is null ? null : Prirovia.Desktop.Terminal.TerminalLocalUrl.LatestPort(Screen);
        if (port == localUrlPort) return;
        localUrlPort = port;
        Raise(TerminalPanelChange.Hint);
    }
    public string DotTone => State == "ready" ? "online" : State is "failed" or "ended" ? "offline" : "warning";
    public bool TabsVisible => tabs.Count > 0 || State == "ended";
    /// <summary>
    /// True only when the panel state is exited and the active tab itself has exited. Only then may
    /// a full tab list be reused by reopening.
    /// </summary>
    private bool ReplacesExited => State == "exited"
        && tabs.FirstOrDefault(tab => tab.Id == activeId) is { Exited: true };
    public IReadOnlyList<TerminalTabView> TabViews
    {
        get
        {
            var local = localDeviceName();
            return tabs.Select((tab, index) =>
            {
                var label = RemoteTerminalRules.TabLabel(tab, index);
                var creator = RemoteTerminalRules.CreatorLine(tab, local);
                return new TerminalTabView(tab.Id, label, creator, tab.Id == activeId, tab.Exited,
                    UiL10n.Format("terminal.tab_tooltip", label, tab.Exited ? UiL10n.Text("terminal.exited_suffix") : "", creator.Length > 0 ? " · " + creator : ""),
                    renaming == tab.Id, tab.Name ?? "", tab.Title.Length > 0 ? tab.Title : UiL10n.Format("terminal.number", index + 1));
            }).ToList();
        }
    }
    /// <summary>
    /// With a limit of 3 and 3 live tabs, the button is disabled and shows the plan limit message.
    /// If the active tab has exited, it stays enabled because NewTerminal reopens that tab instead
    /// of adding one.
    /// </summary>
    public (bool Enabled, string Tooltip) AddButton
    {
        get
        {
            var limit = client?.Limit;
            // A null limit means no cap, so the list is never full.
            var full = limit is { } cap && tabs.Count >= cap;
            if (State == "ended") return (target is not null, UiL10n.Text("terminal.new"));
            if (client is null) return (false, UiL10n.Text("terminal.new"));
            if (full && ReplacesExited) return (true, UiL10n.Text("terminal.new"));
            return (!full, full
                ? AccountPlans.TerminalLimitMessage(limit!.Value, CurrentTier(), purchaseOpen())
                : UiL10n.Text("terminal.new"));
        }
    }

    public void SelectTab(string id)
    {
        if (id != activeId) client?.SwitchTo(id);
        FocusInput();
    }

    public void BeginRename(string id)
    {
        renaming = id;
        Raise(TerminalPanelChange.Tabs);
    }

    public bool FinishRename(string id, string value, bool save)
    {
        // A finish for a tab that is not being renamed is ignored and reported as done.
        if (renaming != id) return true;
        // An invalid name keeps the rename open and returns false, so the caller can keep its
        // editor showing while the notice appears.
        if (save && !RemoteTerminalRules.NormalizeName(value, out _))
        {
            Notice(() => NameTooLong);
            return false;
        }
        renaming = null;
        if (save) client?.Rename(id, value);
        Raise(TerminalPanelChange.Tabs);
        FocusInput();
        return true;
    }

    public async Task CloseTabAsync(string id)
    {
        var name = LabelOf(id);
        if (!await host.ConfirmAsync(EndConfirm(UiL10n.Format("terminal.end_named", name)))) return;
        client?.CloseTab(id);
    }

    public void NewTerminal()
    {
        // In the ended state there is no client, so a new terminal means a full reconnect.
        if (State == "ended") Retry();
        else if (client is { } active)
        {
            var limit = active.Limit;
            // Limit is nullable. A null limit makes the comparison false, so a new terminal is
            // always requested.
            if (tabs.Count >= limit && ReplacesExited) active.Reopen();
            else active.NewTerminal();
        }
        FocusInput();
    }

    private static ConfirmOptions EndConfirm(string title) =>
        new(title, new[] { EndCopy }, UiL10n.Text("common.end"), null, true);

    public void ToggleMenu()
    {
        MenuOpen = !MenuOpen;
        Raise(TerminalPanelChange.Menu);
    }

    public void CloseMenu()
    {
        if (!MenuOpen) return;
        MenuOpen = false;
        Raise(TerminalPanelChange.Menu);
    }

    public void Pick(string command)
    {
        CloseMenu();
        // The command is typed without Enter, so the user can edit it before running it. The line
        // tracker appends it like typed text.
        if (client is null || State != "ready") return;
        client.Input(new TerminalInputItem("text", command));
        line.Text(command);
        FocusInput();
    }

    internal static TerminalMenuRow CreateMenuRow(string command, IReadOnlyList<TerminalMenuAction> actions) =>
        new(command, UiL10n.Format("terminal.insert_command", command), actions);

    private void MenuAction(Func<bool> run)
    {
        run();
        Raise(TerminalPanelChange.Menu);
    }

    public IReadOnlyList<TerminalMenuSection> MenuSections()
    {
        var sections = new List<TerminalMenuSection>();
        // Up to ten recent commands for the current device. With no target, the section is
        // skipped.
        var recent = target is null ? new() : commands.History(target.DeviceId).Take(10).ToList();
        if (recent.Count > 0 && target is { } h)
        {
            var hostId = h.DeviceId;
            sections.Add(new(UiL10n.Text("terminal.recent"),
                new(UiL10n.Text("terminal.clear"), UiL10n.Text("terminal.clear"), () => MenuAction(() => commands.ClearHistory(hostId))),
                recent.Select(command => CreateMenuRow(command,
                    !commands.Snippets.Contains(command)
                        ? new[] { new TerminalMenuAction("☆", UiL10n.Text("terminal.save_favorite"), () => MenuAction(() => commands.AddSnippet(command))) }
                        : Array.Empty<TerminalMenuAction>())).ToList()));
        }
        sections.Add(new(UiL10n.Text("terminal.favorites"), null, commands.Snippets.Select((command, index) =>
        {
            var actions = new List<TerminalMenuAction>();
            // The first favorite has no move-up action because it is already at the top.
            if (index > 0) actions.Add(new("↑", UiL10n.Text("common.move_up"), () => MenuAction(() => commands.MoveSnippet(command, -1))));
            actions.Add(new("×", UiL10n.Text("common.remove"), () => MenuAction(() => commands.RemoveSnippet(command))));
            return CreateMenuRow(command, actions);
        }).ToList()));
        var replies = QuickReplyTexts();
        if (replies.Count > 0) sections.Add(new(UiL10n.Text("settings.quick_replies"), null, replies.Select(reply => CreateMenuRow(reply, Array.Empty<TerminalMenuAction>())).ToList()));
        return sections;
    }

    private IReadOnlyList<string> QuickReplyTexts()
    {
        // Only the first item of the loaded tuple is used, and only the reply texts are shown as
        // menu rows.
        var load = QuickReplies.Load(store.ReadRendererValue("prirovia.controller.quickReplies.v2"), store.ReadRendererValue("prirovia.controller.customQuickReplies.v1"), () => Guid.NewGuid().ToString());
        return load.Item1.Select(reply => reply.Text).ToList();
    }

    public bool KeyDown(TerminalKeyEvent e)
    {
        if (client is null) return false;
        // Ctrl+V without Meta is not consumed, so the key is left to the caller.
        if (e.Ctrl && !e.Meta && e.Key.Equals("v", StringComparison.OrdinalIgnoreCase)) return false;
        var item = TerminalScreenRules.KeyInput(e);
        // Keys that map to nothing or to plain text are not sent here and return false. Only key
        // items go out through this method.
        if (item is null || item.Kind == "text") return false;
        if (item is { Kind: "key", Value: "enter" })
        {
            // Enter ends the tracked line. A non-empty line is recorded for the device together
            // with the text of the screen row under the cursor.
            var submitted = line.Enter();
            if (!string.IsNullOrEmpty(submitted) && target is { } host) commands.Record(host.DeviceId, submitted, CursorLine());
        }
        else if (item is { Kind: "key", Value: "backspace" }) line.Backspace();
        else line.Unknown();
        client.Input(item);
        return true;
    }

    public void TextInput(string text)
    {
        if (text.Length == 0 || client is null) return;
        // Line breaks are sent as carriage returns, e.g. "a\r\nb\n" becomes "a\rb\r".
        client.Input(new TerminalInputItem("text", text.Replace("\r\n", "\r").Replace('\n', '\r')));
        // Text with a line break makes the tracked line unknowable, so history is not recorded
        // from it.
        if (text.Contains('\r') || text.Contains('\n')) line.Unknown(); else line.Text(text);
    }

    public void Paste(string text)
    {
        if (text.Length == 0 || client is null) return;
        // Pasted text is sent unchanged under the paste kind. Unlike TextInput, no line-break
        // conversion is applied.
        client.Input(new TerminalInputItem("paste", text));
        if (text.Contains('\r') || text.Contains('\n')) line.Unknown(); else line.Text(text);
    }

    public void ViewportChanged()
    {
        if (open && client is not null) client.Resize(surface.Viewport());
    }

    private string LabelOf(string id)
    {
        // Falls back to the generic title when the id is not among the current tabs.
        for (var index = 0; index < tabs.Count; index++)
            if (tabs[index].Id == id) return RemoteTerminalRules.TabLabel(tabs[index], index);
        return UiL10n.Text("terminal.title");
    }

    /// <summary>
    /// The session's plan tier takes precedence, and the injected planTier is used only when the
    /// plan has none.
    /// </summary>
    private string CurrentTier() => JsJson.Str(slot?.Session.Plan?["tier"]) ?? planTier();

    private void Raise(TerminalPanelChange change) => Changed?.Invoke(this, change);

    private void Post(Action action)
    {
        // Runs immediately when there is no captured context or the caller is already on it.
        // Otherwise the action is queued on that context.
        if (context is null || SynchronizationContext.Current == context) action();
        else context.Post(_ => action(), null);
    }

    private void OnLanguageChanged(object? sender, EventArgs e) =>
        Post(() => Raise(TerminalPanelChange.State | TerminalPanelChange.Tabs | TerminalPanelChange.Menu | TerminalPanelChange.Head));

    /// <summary>
    /// Any state other than ready, exited or connecting clears the tab list. Connecting keeps the
    /// old tabs until the client reports new ones.
    /// </summary>
    private void SetState(string state, Func<string> detail)
    {
        State = state;
        statusCopy = detail;
        EndVisible = state is "ready" or "exited";
        RetryVisible = state is "failed" or "blocked";
        var change = TerminalPanelChange.State;
        if (state == "exited") change |= TerminalPanelChange.Tabs;
        if (state is not "ready" and not "exited")
        {
            if (state != "connecting") tabs = Array.Empty<TerminalTab>();
            change |= TerminalPanelChange.Tabs;
        }
        Raise(change);
    }

    private void Notice(Func<string> text)
    {
        statusCopy = text;
        Raise(TerminalPanelChange.State);
    }

    private void FocusInput()
    {
        if (open) surface.FocusInput();
    }

    /// <summary>
    /// True only when purchasing is open, the tier is "free" and the status text equals the
    /// free-tier limit message for some limit from 1 to 16.
    /// </summary>
    public bool StatusOpensPlans
    {
        get
        {
            if (!purchaseOpen() || CurrentTier() != "free") return false;
            var status = Status;
            for (var limit = 1; limit <= 16; limit++)
                if (status == AccountPlans.TerminalLimitMessage(limit, "free", true)) return true;
            return false;
        }
    }

    public void OpenPlans()
    {
        if (StatusOpensPlans) host.OpenPlans();
    }

    /// <summary>
    /// The Closed flag makes this idempotent, so a slot is closed at most once even when the close
    /// callback and teardown both reach it. Close errors other than out-of-memory are swallowed.
    /// </summary>
    private void LocalClose(Slot? closing, DataSessionCloseReason reason = DataSessionCloseReason.Closed)
    {
        if (closing is null || closing.Closed) return;
        closing.Closed = true;
        try { closing.Session.Close(reason); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    private void SessionClosed(Slot closed, DataSessionCloseReason reason, string? continuedOn)
    {
        // Closes from a replaced generation are ignored. Closes during StartAsync are ignored too,
        // because the start failure is handled where StartAsync is awaited.
        if (closed.Generation != generation || closed.Starting) return;
        client?.Stop();
        if (reason == DataSessionCloseReason.TakenOver) SetState("blocked", () => AccountPlans.TerminalTakenOverMessage(continuedOn));
        else SetState(reason == DataSessionCloseReason.Busy ? "blocked" : "failed",
            () => reason == DataSessionCloseReason.Busy ? BusyCopy : UiL10n.Text("terminal.interrupted"));
    }

    /// <summary>
    /// The generation is bumped before anything is torn down, so callbacks of the old client
    /// already see it as stale. With detach the client is detached; otherwise it is stopped. Either
    /// way the data session is closed.
    /// </summary>
    private async Task StopSessionAsync(bool detach)
    {
        generation++;
        var active = client;
        var currentSlot = slot;
        client = null;
        slot = null;
        if (active is not null && detach)
        {
            try { await active.DetachAsync(); }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        }
        else active?.Stop();
        LocalClose(currentSlot, DataSessionCloseReason.Closed);
    }

    /// <summary>
    /// Clears the screen, the tracked input line and any detected local port together, since all
    /// three belong to the shown tab.
    /// </summary>
    private void ResetScreen()
    {
        Screen = new TerminalScreenModel();
        line.Reset();
        localUrlPort = null;
        Raise(TerminalPanelChange.Screen | TerminalPanelChange.Hint);
    }

    private string CursorLine() => Screen.Text(Screen.Cursor.Y);

    /// <summary>
    /// Stops any previous session, resets the screen, creates and starts a new data session, checks
    /// its capabilities, then runs a terminal client on it until the client returns.
    /// </summary>
    private async Task ConnectAsync(bool takeover = false)
    {
        if (target is null) return;
        await StopSessionAsync(true);
        // StopSessionAsync has already incremented the generation, e.g. 4 becomes 5, and this
        // connection then claims 6.
        var mine = ++generation;
        var current = target;
        ResetScreen();
        SetState("connecting", () => UiL10n.Text("terminal.connecting"));
        if (sessions is null)
        {
            SetState("failed", () => UiL10n.Text("terminal.connect_failed"));
            return;
        }
        // Waits for a previous EndAsync teardown to finish before opening a new session. If
        // another connect or stop happened meanwhile, this one gives up.
        if (!pendingEnd.IsCompleted)
        {
            try { await pendingEnd; }
            catch (Exception error) when (error is not OutOfMemoryException) { }
            if (mine != generation) return;
        }
        Slot? created = null;
        IKernelDataSession? data = null;
        // The close callback marks the slot closed before reporting, so a later LocalClose does
        // nothing for it.
        data = sessions.Create(new DataSessionOptions(
            current.DeviceId, "terminal", takeover,
            (reason, continuedOn) => Post(() =>
            {
                if (created is null || created.Closed) return;
                created.Closed = true;
                SessionClosed(created, reason, continuedOn);
            })));
        // Starting stays true until StartAsync returns, so SessionClosed ignores closes that
        // arrive during startup.
        created = new Slot(data, mine) { Starting = true };
        slot = created;
        try { await data.StartAsync(45000); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            created.Starting = false;
            created.Closed = true;
            if (mine != generation) return;
            var refusal = KernelRefusal.From(error);
            // When the terminal is held elsewhere, the user is asked whether to take over.
            // Accepting starts a new connection with takeover set.
            if (refusal?.Kind == "terminal-in-use" && !takeover)
            {
                var occupant = refusal.Occupants.Count > 0 ? refusal.Occupants[0] : null;
                Func<string> occupiedBody = () => AccountPlans.TerminalInUsePrompt(occupant);
                SetState("blocked", occupiedBody);
                var chosen = await host.ConfirmAsync(new ConfirmOptions(occupiedBody(),
                    new[] { TakeoverBody }, UiL10n.Text("terminal.takeover"), null, false, null, null, null, true));
                // The dialog can stay open a long time. If the panel moved on or the target
                // changed, the answer is dropped.
                if (mine != generation || target != current) return;
                if (chosen) _ = ConnectAsync(true);
                else SetState("blocked", () => occupant is null ? UiL10n.Text("terminal.in_use_elsewhere") : UiL10n.Format("terminal.occupied_by", occupant));
                return;
            }
            var message = error.Message;
            // The failure kind is chosen by matching text in the exception message. "session-busy"
            // gives blocked; anything else gives failed with a more specific text when one
            // matches.
            var busy = message.Contains("session-busy", StringComparison.Ordinal);
            SetState(busy ? "blocked" : "failed", () => busy ? BusyCopy
                : message.Contains("power-target-unsupported", StringComparison.Ordinal) || message.Contains("platform", StringComparison.Ordinal)
                    ? UiL10n.Text("terminal.unsupported") : UiL10n.Text("terminal.connect_failed"));
            return;
        }
        created.Starting = false;
        // A connection replaced during startup is closed right away.
        if (mine != generation) { LocalClose(created, DataSessionCloseReason.Closed); return; }
        // Without the "input.control" capability the session cannot drive the terminal, so it is
        // closed and the panel is blocked.
        if (!data.Capabilities.Contains("input.control"))
        {
            LocalClose(created, DataSessionCloseReason.Closed);
            SetState("blocked", () => UiL10n.Text("terminal.not_authorized"));
            return;
        }
        var plan = data.Plan;
        var started = created;
        var terminal = new RemoteTerminalClient(new RemoteTerminalClientOptions(
            async payload => RemoteTerminalContract.ParseResult(await data.RequestAsync("terminal", payload, null, 10000)) ?? throw new InvalidOperationException("terminal-result-invalid"),
            frame =>
            {
                if (mine != generation) return;
                Screen.Apply(TerminalFrame.From(frame));
                Raise(TerminalPanelChange.Screen);
                ScanLocalUrl();
            },
            (state, detail) =>
            {
                if (mine != generation) return;
                // A failure while the session is closed or no longer open is deferred. If the
                // close callback arrives within the grace period, its reason wins.
                if (state == "failed" && (started.Closed || !data.Open))
                {
                    if (!started.Closed) _ = FailUnlessClosedAsync(started, mine, () => detail);
                    return;
                }
                SetState(state, () => detail);
            },
            surface.Viewport())
        {
            OnTabs = (next, active) =>
            {
                if (mine != generation) return;
                // A change of active tab clears the screen for the new tab's frames and remembers
                // the tab for the next reconnect.
                if (active != activeId)
                {
                    ResetScreen();
                    if (active is not null) lastShown[current.DeviceId] = active;
                }
                tabs = next;
                activeId = active;
                Raise(TerminalPanelChange.Tabs);
            },
            OnLocalizedState = (state, detail) =>
            {
                if (mine != generation) return;
                if (state == "failed" && (started.Closed || !data.Open))
                {
                    if (!started.Closed) _ = FailUnlessClosedAsync(started, mine, detail);
                    return;
                }
                SetState(state, detail);
            },
            OnLocalizedNotice = text =>
            {
                if (mine == generation) Notice(text);
            },
            RandomUuid = randomUuid,
            PreferId = lastShown.GetValueOrDefault(current.DeviceId),
            Limit = JsJson.Num(plan?["terminalsPerHost"]),
            LimitMessage = limit => AccountPlans.TerminalLimitMessage(limit, CurrentTier(), purchaseOpen()),
            Now = now
        });
        client = terminal;
        Raise(TerminalPanelChange.Tabs);
        // Runs until the client finishes. If this connection is still current, never reached ready
        // or exited, and the session is still open, the session is closed.
        await terminal.RunAsync();
        if (mine == generation && State is not ("ready" or "exited") && data.Open) LocalClose(created, DataSessionCloseReason.Closed);
    }

    /// <summary>
    /// Waits out the grace period, then reports failure only if the slot is still current and no
    /// close callback has marked it closed.
    /// </summary>
    private async Task FailUnlessClosedAsync(Slot closing, int mine, Func<string> detail)
    {
        await Task.Delay(ClosedReasonGraceMs);
        Post(() =>
        {
            if (mine == generation && !closing.Closed) SetState("failed", detail);
        });
    }

    public void Retry()
    {
        // When the tab has exited but the client is alive, the tab is reopened in place without
        // reconnecting.
        if (State == "exited" && client is not null)
        {
            client.Reopen();
            return;
        }
        // A full reconnect forgets the preferred tab, so the client chooses its own.
        if (target is not null) lastShown.Remove(target.DeviceId);
        _ = ConnectAsync();
    }

    public async Task EndAsync()
    {
        if (client is null) return;
        // With several tabs only the active tab is closed and the session stays. With one tab the
        // whole session is ended.
        var several = tabs.Count > 1;
        if (!await host.ConfirmAsync(EndConfirm(several
            ? UiL10n.Format("terminal.end_named", LabelOf(activeId!))
            : UiL10n.Text("terminal.end_question")))) return;
        // The client may have gone while the confirmation was open.
        if (client is null) return;
        if (several) { client.CloseAsync(); return; }
        var ending = client;
        var data = slot;
        // The bump makes callbacks of the ending client stale before the state becomes ended.
        generation++;
        client = null;
        slot = null;
        tabs = Array.Empty<TerminalTab>();
        activeId = null;
        Raise(TerminalPanelChange.Tabs);
        // Kept so that a following ConnectAsync waits for this close to finish first.
        pendingEnd = EndAndClose(ending, data);
        SetState("ended", () => UiL10n.Text("terminal.ended"));
    }

    private async Task EndAndClose(RemoteTerminalClient ending, Slot? data)
    {
        try { await ending.CloseAsync(); }
        finally { LocalClose(data, DataSessionCloseReason.Closed); }
    }

    public async Task OpenAsync(TerminalPanelHost next)
    {
        // Opening the device that is already shown only moves focus and keeps the session.
        if (open && target?.DeviceId == next.DeviceId) { FocusInput(); return; }
        target = next;
        tabs = Array.Empty<TerminalTab>();
        activeId = null;
        DeviceName = next.DisplayName;
        Raise(TerminalPanelChange.Tabs | TerminalPanelChange.Head);
        if (!open)
        {
            open = true;
            // The surface is shown only on the first open. Later target switches reuse it.
            Mode = await surface.ShowAsync();
            Raise(TerminalPanelChange.Head);
        }
        FocusInput();
        await ConnectAsync();
    }

    public async Task CloseAsync()
    {
        if (!open) return;
        open = false;
        CloseMenu();
        await StopSessionAsync(true);
        SetState("idle", () => "");
        await surface.HideAsync();
        Mode = null;
        target = null;
        Raise(TerminalPanelChange.Head);
    }

    public void Dispose()
    {
        DisplayLanguage.Changed -= OnLanguageChanged;
        open = false;
        // Teardown is started but not awaited, since Dispose is synchronous.
        _ = StopSessionAsync(true);
    }

    /// <summary>
    /// Ties a data session to the generation that created it and tracks whether it is still
    /// starting or already closed.
    /// </summary>
    private sealed class Slot
    {
        public Slot(IKernelDataSession session, int generation)
        {
            Session = session;
            Generation = generation;
        }
        public IKernelDataSession Session { get; }
        public int Generation { get; }
        public bool Closed { get; set; }
        public bool Starting { get; set; }
    }
}

using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Terminal;

/// <summary>
/// Owns the lifecycle of a remote terminal; rendering is done by the host
/// layer. Every message goes through one chain, so only one is in flight at
/// a time, and selection actions are queued and performed by the sync loop
/// between its rounds.
/// </summary>
public sealed class RemoteTerminalClient
{
    private readonly RemoteTerminalClientOptions options;
    private int? limit;
    private string? terminalId;
    private string ack = "";
    private List<TerminalInputItem> queue = [];
    private TerminalSize? pendingResize;
    private TerminalSize size;
    private bool stopped;
    private bool detaching;
    private readonly List<Step> actions = [];
    private Action? wake;
    private List<TerminalTab> tabs = [];
    private bool exited;

    // Which terminal this window last took back after another attach had
    // superseded it, and when, so that a takeover is not fought in a loop.
    private string? retakenId;
    private long retakenAt;
    private const long RetakeIntervalMs = 1000;

    /// <summary>Terminals allowed on the selection ribbon, 16 until the host says otherwise.</summary>
    public int Limit => limit ?? 16;
    private string LimitCopy() =>
        options.LimitMessage?.Invoke(limit ?? 8) ??
        RemoteTerminalRules.BlockedCopy("limit");

    public string? TerminalId => terminalId;
    public IReadOnlyList<TerminalTab> Tabs => tabs;

    public RemoteTerminalClient(RemoteTerminalClientOptions options)
    {
        this.options = options;
        size = options.Size;
        // A declared limit is only taken when it is a whole number from 1
        // to 16; anything else falls back to the default.
        limit = options.Limit is double declared && JsJson.IsSafeInteger(declared) &&
            declared >= 1 && declared <= 16
                ? (int)declared
                : null;
    }

    /// <summary>
    /// Each message waits on the one before it, so only one is ever in flight. Callers still get
    /// their own reply or fault through the returned task.
    /// </summary>
    private Task<JsonObject> Call(JsonObject payload)
    {
        var result = After(chain, payload);
        // The chain moves on to a copy that swallows faults. One failed message must not fail
        // every message queued after it.
        chain = Settle(result);
        return result;
    }

    /// <summary>
    /// The previous message only sets the order here. Its failure is already absorbed by Settle.
    /// </summary>
    private async Task<JsonObject> After(Task previous, JsonObject payload)
    {
        await previous;
        return await options.Send(payload);
    }

    private static async Task Settle(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
        }
    }

    private string Uuid() => options.RandomUuid?.Invoke() ?? Guid.NewGuid().ToString();
    private long Now() => options.Now?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private Task chain = Task.CompletedTask;

    public void Input(TerminalInputItem item)
    {
        // What was typed before the switch belongs to the tab it was typed
        // in, so it never joins the queue of the one that took its place —
        // nor does anything typed once the tab has ended.
        if (stopped || exited || queue.Count > 2048 ||
            actions.Any(action => action is not RenameAction))
        {
            return;
        }

        // Consecutive text keystrokes coalesce until the next sync flushes
        // them as one batch of pending input.
        if (item.Kind == "text" && queue.Count > 0 && queue[^1].Kind == "text")
        {
            // Keystrokes "a" then "b" become one text item "ab".
            queue[^1] = queue[^1] with { Value = queue[^1].Value + item.Value };
            return;
        }

        queue.Add(item);
    }

    public void Resize(TerminalSize next)
    {
        // An unchanged size sends nothing. Only the latest size is kept until the next sync sends
        // it.
        if (next == size)
        {
            return;
        }

        size = next;
        pendingResize = next;
    }

    // ---- Selection actions -------------------------------------------------
    // Switching, opening, renaming and closing are queued and performed by
    // the loop, one at a time, between its sync rounds.

    /// <summary>
    /// Queued for the loop rather than sent now, so that no action overlaps
    /// a sync round; at most 16 wait at once.
    /// </summary>
    private void Enqueue(Step action)
    {
        // Beyond 16 waiting actions, new ones are dropped without notice.
        if (stopped || actions.Count >= 16)
        {
            return;
        }

        actions.Add(action);
        // Wakes the loop if it is idling on an ended tab.
        wake?.Invoke();
    }

    public void SwitchTo(string id)
    {
        // Only a well-formed id is taken on, and only one that is not
        // already the tab shown.
        if (!RemoteTerminalRules.TerminalId().IsMatch(id) || id == terminalId)
        {
            return;
        }

        Enqueue(new SwitchAction(id));
    }

    public void NewTerminal()
    {
        // Already at the limit: say so here rather than spend a message on
        // a refusal.
        if (tabs.Count >= Limit)
        {
            ReportNotice(LimitCopy);
            return;
        }

        Enqueue(new NewAction());
    }

    public bool Rename(string id, string value)
    {
        // Only a valid name for a well-formed id is queued.
        if (!RemoteTerminalRules.NormalizeName(value, out var name) ||
            !RemoteTerminalRules.TerminalId().IsMatch(id) || stopped)
        {
            return false;
        }

        Enqueue(new RenameAction(id, name));
        return true;
    }

    /// <summary>Close a tab by its id.</summary>
    public void CloseTab(string id)
    {
        if (!RemoteTerminalRules.TerminalId().IsMatch(id))
        {
            return;
        }

        Enqueue(new CloseAction(id));
    }

    /// <summary>
    /// Close the shown tab and open a fresh session in its place.
    /// </summary>
    public void Reopen()
    {
        if (terminalId is { } id)
        {
            Enqueue(new ReplaceAction(id));
        }
    }

    private static bool IsTerminalId(JsonNode? node)
    {
        var value = JsJson.Str(node);
        return value is not null && RemoteTerminalRules.TerminalId().IsMatch(value);
    }

    /// <summary>
    /// Entries without a valid id are dropped and at most 16 are kept;
    /// names, titles and creators are cut to length.
    /// </summary>
    private static List<TerminalTab> ReadTabs(JsonObject listed) =>
        JsJson.Str(listed["type"]) != "terminal.list-result" ||
            listed["terminals"] is not JsonArray terminals
                ? throw new InvalidOperationException("terminal-list-invalid")
                : terminals.OfType<JsonObject>()
                    .Where(entry => IsTerminalId(entry["terminalId"]))
                    .Take(16)
                    .Select(entry => new TerminalTab(
                        JsJson.Str(entry["terminalId"])!,
                        JsJson.Str(entry["name"]) is { } tabName ? Truncate(tabName, 32) : null,
                        JsJson.Str(entry["title"]) is { } tabTitle ? Truncate(tabTitle, 48) : "",
                        JsJson.Str(entry["state"]) == "exited",
                        JsJson.Str(entry["creatorName"]) is { Length: > 0 } creator
                            ? Truncate(creator, 64)
                            : null,
                        JsJson.Bool(entry["attached"]) == true))
                    .ToList();

    // ---- Protocol rounds ---------------------------------------------------

    private async Task<List<TerminalTab>> List()
    {
        var listed = await Call(new JsonObject
        {
            ["version"] = 1,
            ["type"] = "terminal.list",
        });
        tabs = ReadTabs(listed);
        PublishTabs();
        return tabs;
    }

    private enum Shown { Ok, Gone, Blocked }

    /// <summary>
    /// Open a terminal — a fresh one, or the one the host still keeps for
    /// this window — and start from its current state.
    /// </summary>
    private async Task<Shown> Show(string? attach, bool quietLimit = false)
    {
        // A fresh request id ties the host's reply to this request.
        var requestId = Uuid();
        var payload = attach is null
            ? new JsonObject
            {
                ["version"] = 1,
                ["type"] = "terminal.open",
                ["requestId"] = requestId,
                ["cols"] = size.Cols,
                ["rows"] = size.Rows,
            }
            : new JsonObject
            {
                ["version"] = 1,
                ["type"] = "terminal.attach",
                ["requestId"] = requestId,
                ["terminalId"] = attach,
                ["cols"] = size.Cols,
                ["rows"] = size.Rows,
            };

        var opened = await Call(payload);
        // A blocked reply is handled before the opened check, so refusals never raise
        // terminal-open-invalid.
        if (JsJson.Str(opened["type"]) == "terminal.blocked")
        {
            var reason = JsJson.JsString(opened["reason"]);
            // Gone between listing and attaching: the tab simply disappears
            // (the attaching paths go on to try the next one).
            if (attach is not null && reason == "not-found")
            {
                return Shown.Gone;
            }

            // The host says what its limit currently is; it is adopted when
            // it is a whole number from 1 to 16.
            if (reason == "limit" &&
                JsJson.Num(opened["limit"]) is { } reported && JsJson.IsSafeInteger(reported) &&
                reported >= 1 && reported <= 16)
            {
                limit = (int)reported;
            }

            // Asked to stay quiet, a limit refusal only raises a notice and
            // the window keeps what it shows.
            if (quietLimit && reason == "limit")
            {
                ReportNotice(LimitCopy);
                return Shown.Blocked;
            }

            // Any refusal other than a quiet limit ends the window, reporting why.
            StopWith("blocked", () => reason == "limit"
                ? LimitCopy()
                : RemoteTerminalRules.BlockedCopy(reason));
            return Shown.Blocked;
        }

        // The reply must echo this request's id. An attach must also return the very id that was
        // asked for.
        if (JsJson.Str(opened["type"]) != "terminal.opened" ||
            JsJson.Str(opened["requestId"]) != requestId || !IsTerminalId(opened["terminalId"]) ||
            attach is not null && JsJson.Str(opened["terminalId"]) != attach)
        {
            throw new InvalidOperationException("terminal-open-invalid");
        }

        // Everything per tab is reset on a successful open. The ack, exit flag, unsent input and
        // pending resize belong to the previous session.
        var id = JsJson.Str(opened["terminalId"])!;
        terminalId = id;
        ack = "";
        exited = false;
        queue = [];
        pendingResize = null;
        if (!tabs.Any(tab => tab.Id == id))
        {
            // The new tab is added at once so the ribbon shows it before the next list round.
            tabs = [.. tabs, new TerminalTab(id, null, "", false, null, false)];
        }

        PublishTabs();
        ReportState("ready", () => attach is null ? UiL10n.Text("terminal.opened") : UiL10n.Text("terminal.attached"));
        return Shown.Ok;
    }

    /// <summary>
    /// Put the attachment down so that nothing is typed into the tab just
    /// being left.
    /// </summary>
    private async Task DetachShown()
    {
        var previous = terminalId;
        queue = [];
        if (previous is null)
        {
            return;
        }

        await Swallow(Call(new JsonObject
        {
            ["version"] = 1,
            ["type"] = "terminal.detach",
            ["terminalId"] = previous,
        }));
    }

    private static async Task Swallow(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Drop the ended tab and show the nearest neighbour that can still be
    /// attached; a refusal stops here, and with none left the window ends.
    /// </summary>
    private async Task<bool> ShowNext(string ended)
    {
        // The position is taken before removal so neighbours can be found around it. An id that is
        // not listed gives -1.
        var index = tabs.FindIndex(tab => tab.Id == ended);
        tabs = tabs.Where(tab => tab.Id != ended).ToList();
        terminalId = null;
        PublishTabs();
        foreach (var neighbour in RemoteTerminalRules.NeighbourOrder(tabs, index))
        {
            var shown = await Show(neighbour.Id);
            if (shown == Shown.Ok)
            {
                return true;
            }
            if (shown == Shown.Blocked)
            {
                return false;
            }
        }

        StopWith("ended", () => UiL10n.Text("terminal.ended"));
        return false;
    }

    /// <summary>
    /// One of the user's terminal selections. <c>False</c> when the window
    /// is here no more.
    /// </summary>
    private async Task<bool> Perform(Step action)
    {
        var current = terminalId;
        switch (action)
        {
            case SwitchAction(var id):
                // The shown tab may have changed since this action was queued, so it is checked
                // again here.
                if (id == current)
                {
                    return true;
                }

                // Detached before the new attach so that input never reaches the tab being left.
                await DetachShown();
                var switched = await Show(id);
                if (switched == Shown.Ok)
                {
                    return true;
                }
                if (switched == Shown.Blocked)
                {
                    return false;
                }

                // Gone already: the ribbon catches up with what is really
                // there, and the window keeps going — on whatever is left.
                await List();
                // Falls back to the previously shown tab first. When that also fails, neighbours
                // are tried from its former position. An empty id finds no position.
                return (current is not null && await Show(current) == Shown.Ok) || await ShowNext(current ?? "");

            case NewAction:
                if (await Show(null, true) == Shown.Ok)
                {
                    // The tab being left is detached, not closed.
                    if (current is not null)
                    {
                        // Here the old tab is detached only after the new one opened. A refused
                        // open leaves the old tab attached and still shown.
                        await Swallow(Call(new JsonObject
                        {
                            ["version"] = 1,
                            ["type"] = "terminal.detach",
                            ["terminalId"] = current,
                        }));
                    }

                    return true;
                }

                // A quiet limit refusal leaves the current tab shown. With nothing shown before, a
                // neighbour is tried. A refusal that stopped the window ends it.
                return !stopped && (current is not null || await ShowNext(""));

            case RenameAction(var id, var value):
                // Once confirmed, the name is applied here; otherwise the
                // host's list is read again.
                if (JsJson.Str((await Call(new JsonObject
                {
                    ["version"] = 1,
                    ["type"] = "terminal.rename",
                    ["terminalId"] = id,
                    ["name"] = value,
                }))["type"]) == "terminal.renamed")
                {
                    // Applied locally only on confirmation. The host's stored name may differ, so
                    // any other reply re-reads the list.
                    tabs = tabs.Select(tab => tab.Id == id ? tab with { Name = value } : tab).ToList();
                    PublishTabs();
                }
                else
                {
                    await List();
                }

                return true;

            case CloseAction(var id):
                if (JsJson.Str((await Call(new JsonObject
                {
                    ["version"] = 1,
                    ["type"] = "terminal.close",
                    ["terminalId"] = id,
                }))["type"]) != "terminal.closed")
                {
                    // An unexpected reply throws into RunAsync's handler, which ends the window as
                    // failed.
                    throw new InvalidOperationException("terminal-close-invalid");
                }

                // Closing another tab leaves the shown one in place.
                if (id != current)
                {
                    tabs = tabs.Where(tab => tab.Id != id).ToList();
                    PublishTabs();
                    return true;
                }

                return await ShowNext(id);

            case ReplaceAction(var id):
                // The tab is closed and a fresh session takes its place;
                // if none can be opened, a neighbour is shown instead.
                await Call(new JsonObject
                {
                    ["version"] = 1,
                    ["type"] = "terminal.close",
                    ["terminalId"] = id,
                });
                // Removed locally without checking the close reply, so the closed tab cannot be
                // offered again as a neighbour.
                tabs = tabs.Where(tab => tab.Id != id).ToList();
                terminalId = null;
                // Closing and opening a fresh session are separate messages. If the open fails,
                // the window falls to the neighbours of the closed tab.
                return await Show(null, true) == Shown.Ok || (!stopped && await ShowNext(id));
        }

        return true;
    }

    /// <summary>
    /// Drive attach + sync loop: show the preferred tab, else a running one,
    /// else a fresh one, then keep syncing input and frames until stopped.
    /// </summary>
    public async Task RunAsync()
    {
        ReportState("connecting", () => UiL10n.Text("terminal.connecting"));
        try
        {
            var list = await List();
            var preferred = list.FirstOrDefault(tab => tab.Id == options.PreferId) ??
                list.FirstOrDefault(tab => !tab.Exited) ??
                list.FirstOrDefault();
            // With no tabs listed, a fresh terminal is opened. A preferred tab that vanished falls
            // through to a fresh one too, but a refusal ends the run.
            var shown = preferred is null ? Shown.Gone : await Show(preferred.Id);
            if (shown == Shown.Gone)
            {
                shown = await Show(null);
            }
            if (shown != Shown.Ok)
            {
                return;
            }

            // Lists are re-read at most every 3000 ms, counted from the last list.
            var listedAt = Now();
            while (!stopped)
            {
                // A pending action is answered before traffic continues.
                if (actions.Count > 0)
                {
                    // Actions run first-in, first-out, one per pass, and always before the next
                    // sync.
                    var next = actions[0];
                    actions.RemoveAt(0);
                    if (!await Perform(next))
                    {
                        return;
                    }

                    continue;
                }

                // The host's own list keeps the bar, the creator and the
                // title current — local bookkeeping alone would go stale
                // the moment another window did anything.
                if (Now() - listedAt >= 3000)
                {
                    await List();
                    listedAt = Now();
                    if (stopped)
                    {
                        return;
                    }
                }

                // The tab has ended: wait until woken or a short while has
                // passed instead of syncing a session that is gone.
                if (exited)
                {
                    // Continuations run asynchronously so that whoever calls wake (Enqueue, Stop,
                    // DetachAsync) does not resume this loop inline on its own thread.
                    var woken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    using var timer = new CancellationTokenSource();
                    // Only set while waiting. Enqueue and Stop use it to cut the 400 ms wait
                    // short.
                    wake = () => woken.TrySetResult();
                    await Task.WhenAny(woken.Task, Task.Delay(400, timer.Token));
                    // Cancels the pending delay once woken, so no timer outlives the wait.
                    timer.Cancel();
                    wake = null;
                    continue;
                }

                var id = terminalId;
                // Send what has been typed, in one batch, with any pending
                // resize.
                var input = RemoteTerminalRules.TakeInputBatch(queue);
                var resize = pendingResize;
                pendingResize = null;
                var inputArray = new JsonArray();
                foreach (var item in input)
                {
                    inputArray.Add(item.ToJson());
                }

                var payload = new JsonObject
                {
                    ["version"] = 1,
                    ["type"] = "terminal.sync",
                    ["terminalId"] = id,
                    ["ack"] = ack,
                    ["input"] = inputArray,
                    ["resize"] = resize is null ? null : new JsonObject { ["cols"] = resize.Value.Cols, ["rows"] = resize.Value.Rows },
                };

                var frame = await Call(payload);
                // A selection landed while this message was on its way: the
                // reply belongs to a tab no longer shown, so go around.
                if (stopped)
                {
                    return;
                }
                // The sync was sent for one tab, but a selection changed the shown tab before the
                // reply came. The reply is dropped so it can't touch the new tab's ack, tabs or
                // exit state.
                if (id != terminalId)
                {
                    continue;
                }

                switch (JsJson.Str(frame["type"]))
                {
                    case "terminal.frame" when JsJson.Str(frame["terminalId"]) == id:
                        // The host's ack is echoed on the next sync. A missing ack resets to
                        // empty, as a freshly shown tab does.
                        ack = JsJson.Str(frame["ack"]) ?? "";
                        options.OnFrame(frame);
                        // A frame saying "exited" with `more` true still carries output. The tab
                        // is marked ended only on the frame after which nothing follows.
                        if (JsJson.Str(frame["state"]) == "exited" && JsJson.Bool(frame["more"]) != true)
                        {
                            exited = true;
                            // Input typed into a finished session is discarded, not carried into
                            // the next tab.
                            queue = [];
                            tabs = tabs.Select(tab => tab.Id == id ? tab with { Exited = true } : tab).ToList();
                            PublishTabs();
                            ReportState("exited", () => UiL10n.Text("terminal.process_exited"));
                            // Only once `more` is false has the last output
                            // arrived.
                        }

                        break;

                    case "terminal.closed":
                        // Superseded: another attach took this tab over. If
                        // it is still attached there, or this window already
                        // took it back a moment ago, this window gives way
                        // instead of fighting over it.
                        var reason = JsJson.JsString(frame["reason"]);
                        if (reason == "superseded")
                        {
                            // The list is read again so the check sees the host's current attached
                            // flag rather than local bookkeeping.
                            var entry = (await List()).FirstOrDefault(tab => tab.Id == id);
                            if (stopped)
                            {
                                return;
                            }

                            // The window gives way when the other device still holds the tab, or
                            // when this window retook it less than RetakeIntervalMs ago. For
                            // example, a retake at 5000 ms and a new supersede at 5600 ms means
                            // the window gives way. A supersede at 6200 ms is taken back again.
                            if (entry is not null && (entry.Attached ||
                                (retakenId == id && Now() - retakenAt < RetakeIntervalMs)))
                            {
                                StopWith("ended", () => UiL10n.Text("terminal.opened_elsewhere"));
                                return;
                            }

                            // Taken back once, remembering when.
                            if (entry is not null)
                            {
                                // Stamped before Show, so a supersede that arrives during the
                                // retake still counts as within the interval.
                                retakenId = id;
                                retakenAt = Now();
                                var retaken = await Show(id);
                                if (retaken == Shown.Ok)
                                {
                                    continue;
                                }
                                if (retaken == Shown.Blocked)
                                {
                                    return;
                                }
                            }
                        }

                        // Gone, exited, deleted, or held by another device:
                        // this window goes to the next tab that is running;
                        // none left means the terminal ends here.
                        if (await ShowNext(id))
                        {
                            continue;
                        }

                        return;

                    default:
                        throw new InvalidOperationException("terminal-sync-invalid");
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!stopped)
            {
                StopWith("failed", () => UiL10n.Text("terminal.interrupted"));
            }
        }
    }

    // ---- Lifecycle ---------------------------------------------------------

    /// <summary>
    /// Stop the loop and detach from the shown terminal, which keeps running
    /// on the host.
    /// </summary>
    public async Task DetachAsync()
    {
        var id = terminalId;
        // Set first, so that the stopping loop reports no state of its own.
        detaching = true;
        stopped = true;
        wake?.Invoke();

        if (id is not null)
        {
            // Goes through the same chain, so it follows any sync already in flight.
            await Swallow(Call(new JsonObject { ["version"] = 1, ["type"] = "terminal.detach", ["terminalId"] = id }));
        }
    }

    /// <summary>Closing the window shuts the tab; any others stay where they are.</summary>
    public async Task CloseAsync()
    {
        var id = terminalId;
        if (id is null)
        {
            return;
        }

        // With other tabs left, only the shown one is closed, through the
        // queue; closing the last one also ends the window.
        if (tabs.Any(tab => tab.Id != id))
        {
            CloseTab(id);
            return;
        }

        // Stopped before the close is sent, so the loop ends after its current round instead of
        // syncing a closed tab.
        stopped = true;
        wake?.Invoke();
        await Swallow(Call(new JsonObject
        {
            ["version"] = 1,
            ["type"] = "terminal.close",
            ["terminalId"] = id,
        }));
        // The ribbon is emptied whatever the host replied to the close.
        tabs = [];
        PublishTabs();
        ReportState("ended", () => UiL10n.Text("terminal.ended"));
    }

    public void Stop()
    {
        stopped = true;
        wake?.Invoke();
    }

    /// <summary>
    /// A queued selection, performed by the loop between its sync rounds.
    /// </summary>
    private abstract record Step;
    private sealed record SwitchAction(string Id) : Step;
    private sealed record NewAction : Step;
    private sealed record RenameAction(string Id, string Name) : Step;
    private sealed record CloseAction(string Id) : Step;
    private sealed record ReplaceAction(string Id) : Step;

    /// <summary>
    /// Listeners always receive the tabs together with the shown id, which may be null between
    /// tabs.
    /// </summary>
    private void PublishTabs() => options.OnTabs?.Invoke(tabs, terminalId);

    /// <summary>Stop the loop and report the state, unless detaching.</summary>
    private void StopWith(string state, Func<string> detail)
    {
        stopped = true;
        if (!detaching)
        {
            ReportState(state, detail);
        }
    }

    private void ReportState(string state, Func<string> detail)
    {
        if (options.OnLocalizedState is { } localized)
        {
            localized(state, detail);
            return;
        }

        // The detail text is built only on this path. The localized callback receives the function
        // instead.
        options.OnState(state, detail());
    }

    private void ReportNotice(Func<string> detail)
    {
        if (options.OnLocalizedNotice is { } localized)
        {
            localized(detail);
            return;
        }

        options.OnNotice?.Invoke(detail());
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the boundary can be split.
    /// </summary>
    internal static string Truncate(string text, int max) => text.Length <= max ? text : text[..max];
}

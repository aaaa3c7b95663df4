using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Terminal;

/// <summary>
/// The controller session a terminal request comes from. The session key names one bound kernel
/// session; the account, device and fingerprint name the controller.
/// </summary>
public sealed record RemoteTerminalOwner(
    string SessionKey,
    string AccountId,
    string ControllerDeviceId,
    string ControllerFingerprint,
    string ControllerName,
    int? TerminalLimit)
{
    public RemoteTerminalController Controller => new(AccountId, ControllerDeviceId, ControllerFingerprint);
}

/// <summary>
/// Decides who may use terminals: a controller with a controlling relationship, on a session that
/// still holds input authority.
/// </summary>
public sealed class RemoteTerminalAuthority
{
    private readonly Func<RemoteTerminalController, RemoteTerminalRelationshipStanding> relationship;
    private readonly Func<RemoteTerminalOwner, bool> sessionActive;

    public RemoteTerminalAuthority(
        Func<RemoteTerminalController, RemoteTerminalRelationshipStanding> relationship,
        Func<RemoteTerminalOwner, bool> sessionActive)
    {
        this.relationship = relationship;
        this.sessionActive = sessionActive;
    }

    /// <summary>
    /// A lookup that throws gives Unknown, which neither admits the controller nor retires its
    /// terminals.
    /// </summary>
    public RemoteTerminalStanding Standing(RemoteTerminalController controller)
    {
        try
        {
            return relationship(controller) == RemoteTerminalRelationshipStanding.Control
                ? RemoteTerminalStanding.Current
                : RemoteTerminalStanding.Revoked;
        }
        catch
        {
            return RemoteTerminalStanding.Unknown;
        }
    }

    public RemoteTerminalAuthorityDecision Decide(RemoteTerminalOwner owner)
    {
        if (Standing(owner.Controller) != RemoteTerminalStanding.Current) return RemoteTerminalAuthorityDecision.NotAuthorized;
        try { return sessionActive(owner) ? RemoteTerminalAuthorityDecision.Approved : RemoteTerminalAuthorityDecision.NotAuthorized; }
        catch { return RemoteTerminalAuthorityDecision.NotAuthorized; }
    }
}

public sealed class RemoteTerminalServiceOptions
{
    public required IRemoteTerminalPtyFactory Factory { get; init; }
    public required RemoteTerminalAuthority Authority { get; init; }
}

/// <summary>
/// Host side of remote terminals: each terminal is a pty mirrored into a <see cref="TerminalScreen"/>.
/// Terminals outlive their controller window: a detach leaves the shell running until it is
/// attached again, closed, or its lifetime ends. Frames are pulled by sync and carry only what
/// changed since the ack the controller echoes.
/// </summary>
public sealed class RemoteTerminalService
{
    private const int SweepMs = 5_000;
    private const int HoldMs = 1_000;
    private const int MaxEnded = 64;

    private sealed class Session
    {
        public required string Id;
        public required string RequestId;
        public required IRemoteTerminalPty Pty;
        public required TerminalScreen Screen;
        public required RemoteTerminalController Creator;
        public required string CreatorName;
        public required double StartedAt;
        public readonly RemoteTerminalTitleState Title = new();
        public readonly List<IDisposable> Subscriptions = [];
        public string? Name;
        public string? AttachedTo;
        /// <summary>
        /// Numbers each attach, so a frame acked under an earlier attach is never taken as a base.
        /// </summary>
        public long Attach;
        public long Frames;
        public double DetachedAt;
        public double SeenAt;
        public bool Exited;
        public double? ExitCode;
        public double ExitedAt;
        public TaskCompletionSource? Changed;
    }

    private readonly RemoteTerminalServiceOptions options;
    private readonly object gate = new();
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Why recently ended terminals ended, so a late sync learns "retired" rather than "closed".
    /// </summary>
    private readonly Dictionary<string, string> ended = new(StringComparer.Ordinal);
    private Timer? sweep;
    private long attaches;
    private bool stopped;

    public RemoteTerminalService(RemoteTerminalServiceOptions options) => this.options = options;

    private static double Now() => Environment.TickCount64;

    public async Task<JsonObject> Handle(JsonObject request, RemoteTerminalOwner owner, Func<bool> stillAllowed)
    {
        var parsed = RemoteTerminalContract.ParseRequest(request)
            ?? throw new InvalidOperationException("terminal-request-invalid");
        Sweep();
        if (stopped || !stillAllowed()) throw new InvalidOperationException("terminal-unavailable");
        if (options.Authority.Decide(owner) is var decision && decision != RemoteTerminalAuthorityDecision.Approved)
        {
            if (parsed.Type is "terminal.open" or "terminal.attach")
            {
                return Blocked(parsed.RequestId!, decision switch
                {
                    RemoteTerminalAuthorityDecision.Pending => "approval-pending",
                    RemoteTerminalAuthorityDecision.Denied => "approval-denied",
                    _ => "not-authorized",
                });
            }
            throw new InvalidOperationException("terminal-not-authorized");
        }
        if (parsed.Type == "terminal.open") return await Open(parsed, owner, stillAllowed);
        Task hold;
        lock (gate)
        {
            if (parsed.Type == "terminal.list") return List();
            var id = parsed.TerminalId!;
            sessions.TryGetValue(id, out var session);
            switch (parsed.Type)
            {
                case "terminal.attach":
                    if (session is null) return Blocked(parsed.RequestId!, "not-found");
                    // A second attach takes the terminal over; the window that held it learns so
                    // from its next sync.
                    session.AttachedTo = owner.SessionKey;
                    session.Attach = ++attaches;
                    session.SeenAt = Now();
                    Resize(session, new(parsed.Cols, parsed.Rows));
                    return Opened(parsed.RequestId!, session);
                case "terminal.detach":
                    if (session?.AttachedTo == owner.SessionKey) Detach(session);
                    return new JsonObject { ["version"] = 1, ["type"] = "terminal.detached", ["terminalId"] = id };
                case "terminal.close":
                    if (session is not null) KernelForget(End([session], "closed"));
                    return Closed(id, "closed");
                case "terminal.rename":
                    if (session is null) return Closed(id, ended.GetValueOrDefault(id, "closed"));
                    session.Name = parsed.Name;
                    return new JsonObject { ["version"] = 1, ["type"] = "terminal.renamed", ["terminalId"] = id, ["name"] = session.Name };
                default:
                    if (session is null) return Closed(id, ended.GetValueOrDefault(id, "closed"));
                    if (session.AttachedTo != owner.SessionKey) return Closed(id, "superseded");
                    session.SeenAt = Now();
                    if (parsed.Resize is { } size) Resize(session, size);
                    if (!session.Exited && parsed.Input is { Count: > 0 } input) Write(session, input);
                    if (session.Exited || !Unchanged(session, parsed.Ack!)) return Frame(session, parsed.Ack!);
                    session.Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    hold = session.Changed.Task;
                    break;
            }
        }
        // The controller syncs again as soon as a frame arrives, so a sync that finds nothing new
        // waits a while for output before it is answered.
        await Task.WhenAny(hold, Task.Delay(HoldMs));
        lock (gate)
        {
            var id = parsed.TerminalId!;
            if (!sessions.TryGetValue(id, out var session)) return Closed(id, ended.GetValueOrDefault(id, "closed"));
            return session.AttachedTo == owner.SessionKey ? Frame(session, parsed.Ack!) : Closed(id, "superseded");
        }
    }

    private async Task<JsonObject> Open(RemoteTerminalRequest request, RemoteTerminalOwner owner, Func<bool> stillAllowed)
    {
        var requestId = request.RequestId!;
        // The plan's terminal allowance applies per host, never above the contract's own bound.
        int limit = Math.Min(owner.TerminalLimit ?? RemoteTerminalContract.MaxPerHost, RemoteTerminalContract.MaxPerHost);
        JsonObject? Refused()
        {
            if (sessions.Values.Any(session => session.RequestId == requestId)) return Blocked(requestId, "exists");
            return sessions.Count >= limit ? Blocked(requestId, "limit", limit) : null;
        }
        lock (gate)
        {
            if (Refused() is { } refused) return refused;
        }
        string probe;
        try { probe = await options.Factory.Probe(); }
        catch { probe = "pty-unavailable"; }
        if (probe != "ready") return Blocked(requestId, RemoteTerminalContract.BlockedReasons.Contains(probe) ? probe : "pty-unavailable");
        lock (gate)
        {
            // The probe awaited, so the limits, the service and the caller's authority are read
            // again before a shell is started.
            if (stopped || !stillAllowed()) throw new InvalidOperationException("terminal-unavailable");
            if (Refused() is { } refused) return refused;
            var size = new RemoteTerminalSize(request.Cols, request.Rows);
            IRemoteTerminalPty pty;
            try { pty = options.Factory.Spawn(size); }
            catch { return Blocked(requestId, "pty-unavailable"); }
            var now = Now();
            Session? created = null;
            var screen = new TerminalScreen(size.Cols, size.Rows, reply => created?.Pty.Write(reply),
                RemoteTerminalContract.RetainedScrollbackLines);
            var creatorName = RemoteTerminalTitle.Sanitize(owner.ControllerName, RemoteTerminalContract.MaxCreatorNameLength);
            created = new Session
            {
                Id = "term_" + Guid.NewGuid().ToString("N"),
                RequestId = requestId,
                Pty = pty,
                Screen = screen,
                Creator = owner.Controller,
                CreatorName = creatorName.Length > 0
                    ? creatorName
                    : RemoteTerminalTitle.Sanitize(owner.ControllerDeviceId, RemoteTerminalContract.MaxCreatorNameLength),
                StartedAt = now,
                AttachedTo = owner.SessionKey,
                Attach = ++attaches,
                SeenAt = now,
            };
            var session = created;
            session.Subscriptions.Add(pty.OnData(data =>
            {
                lock (gate)
                {
                    if (session.Screen.Write(data)) session.Changed?.TrySetResult();
                }
            }));
            session.Subscriptions.Add(pty.OnExit(code =>
            {
                lock (gate)
                {
                    session.Exited = true;
                    session.ExitCode = code;
                    session.ExitedAt = Now();
                    session.Changed?.TrySetResult();
                }
            }));
            sessions[session.Id] = session;
            sweep ??= new Timer(_ => Sweep(), null, SweepMs, SweepMs);
            return Opened(requestId, session);
        }
    }

    private static JsonObject Blocked(string requestId, string reason, int? limit = null)
    {
        var reply = new JsonObject { ["version"] = 1, ["type"] = "terminal.blocked", ["requestId"] = requestId, ["reason"] = reason };
        if (limit is >= 1) reply["limit"] = limit;
        return reply;
    }

    private static JsonObject Opened(string requestId, Session session) => new()
    {
        ["version"] = 1,
        ["type"] = "terminal.opened",
        ["requestId"] = requestId,
        ["terminalId"] = session.Id,
        ["cols"] = session.Screen.Cols,
        ["rows"] = session.Screen.Rows,
    };

    private static JsonObject Closed(string terminalId, string reason) => new()
    {
        ["version"] = 1,
        ["type"] = "terminal.closed",
        ["terminalId"] = terminalId,
        ["reason"] = reason,
    };

    private JsonObject List()
    {
        var now = Now();
        var terminals = new JsonArray();
        foreach (var session in sessions.Values.OrderBy(session => session.StartedAt).Take(RemoteTerminalContract.MaxListEntries))
        {
            var screen = session.Screen;
            var title = RemoteTerminalTitle.Title(session.Title, screen.WindowTitle, screen.WindowTitleSeq, screen.TextAt(screen.CursorPosition.y));
            terminals.Add(new JsonObject
            {
                ["terminalId"] = session.Id,
                ["state"] = session.Exited ? "exited" : "running",
                ["exitCode"] = session.ExitCode,
                ["cols"] = screen.Cols,
                ["rows"] = screen.Rows,
                ["name"] = session.Name,
                ["title"] = title,
                ["attached"] = session.AttachedTo is not null,
                ["creatorName"] = session.CreatorName,
                ["startedSecondsAgo"] = (long)Math.Min(RemoteTerminalContract.MaxLifetimeSeconds + 3600, Math.Max(0, (now - session.StartedAt) / 1000)),
                ["expiresInSeconds"] = (long)Math.Min(RemoteTerminalContract.MaxLifetimeSeconds, Math.Max(0, (ExpiresAt(session) - now) / 1000)),
            });
        }
        return new JsonObject { ["version"] = 1, ["type"] = "terminal.list-result", ["terminals"] = terminals };
    }

    /// <summary>
    /// An exited terminal is kept for its retention time, a detached one for the detached
    /// lifetime, and no terminal past the maximum lifetime.
    /// </summary>
    private static double ExpiresAt(Session session)
    {
        var end = session.StartedAt + RemoteTerminalContract.MaxLifetimeSeconds * 1000.0;
        if (session.Exited) return Math.Min(end, session.ExitedAt + RemoteTerminalContract.ExitedRetentionSeconds * 1000.0);
        return session.AttachedTo is null ? Math.Min(end, session.DetachedAt + RemoteTerminalContract.DetachedLifetimeSeconds * 1000.0) : end;
    }

    private static void Detach(Session session)
    {
        session.AttachedTo = null;
        session.DetachedAt = Now();
    }

    private static void Resize(Session session, RemoteTerminalSize size)
    {
        if (!session.Screen.Resize(size.Cols, size.Rows) || session.Exited) return;
        try { session.Pty.Resize(size.Cols, size.Rows); } catch { }
    }

    private static void Write(Session session, IReadOnlyList<RemoteTerminalInputItem> input)
    {
        var screen = session.Screen;
        var text = new StringBuilder();
        foreach (var item in input)
        {
            // The line the user confirms names the title's directory and program.
            if (item is { Kind: "key", Value: "enter" })
                RemoteTerminalTitle.NoteCommand(session.Title, screen.TextAt(screen.CursorPosition.y), screen.WindowTitleSeq);
            text.Append(item.Kind switch
            {
                "text" => item.Value,
                "paste" => screen.BracketedPaste ? "\u001b[200~" + item.Value + "\u001b[201~" : item.Value,
                // Control keys are the key's low five bits: ctrl-a is 0x01, ctrl-[ is ESC and
                // ctrl-@ is NUL.
                "ctrl" => ((char)(item.Value[0] & 0x1f)).ToString(),
                _ => Key(item.Value, screen.ApplicationCursor),
            });
        }
        try { session.Pty.Write(text.ToString()); } catch { }
    }

    private static string Key(string key, bool application)
    {
        var cursor = application ? "\u001bO" : "\u001b[";
        return key switch
        {
            "enter" => "\r",
            "tab" => "\t",
            "backspace" => "\u007f",
            "escape" => "\u001b",
            "up" => cursor + "A",
            "down" => cursor + "B",
            "right" => cursor + "C",
            "left" => cursor + "D",
            "home" => cursor + "H",
            "end" => cursor + "F",
            "pageUp" => "\u001b[5~",
            "pageDown" => "\u001b[6~",
            "delete" => "\u001b[3~",
            _ => "\u001b[2~",
        };
    }

    /// <summary>
    /// True when the ack names the last frame sent and the screen and its history have not moved
    /// since.
    /// </summary>
    private static bool Unchanged(Session session, string ack)
    {
        var screen = session.Screen;
        return ack == string.Join('.', session.Attach, screen.Epoch, screen.Revision, screen.HistorySeq, screen.HistoryEpoch % 1000, session.Frames);
    }

    /// <summary>
    /// The ack is attach.epoch.revision.historySeq.historyEpoch.frame. A frame is sent as a change
    /// only when the ack names the last frame sent under the current attach; otherwise the screen
    /// is sent whole and the history again from its start.
    /// </summary>
    private static JsonObject Frame(Session session, string ack)
    {
        var screen = session.Screen;
        var parts = ack.Length == 0 ? Array.Empty<long>() : ack.Split('.').Select(part => long.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        bool known = parts.Length == 6 && parts[0] == session.Attach && parts[5] == session.Frames;
        bool full = !known || parts[1] != screen.Epoch;
        bool historyReset = !known || parts[4] != screen.HistoryEpoch % 1000;
        var lines = new JsonArray();
        for (var y = 0; y < screen.Rows; y++)
        {
            var runs = screen.RunsAt(y);
            // A whole screen starts blank on the controller, so empty rows are left out of it.
            if (full ? runs.Count > 0 : screen.RowRevisionAt(y) > parts[2])
                lines.Add(new JsonObject { ["y"] = y, ["runs"] = TerminalRun.ToJson(runs) });
        }
        var sent = historyReset ? screen.HistoryStart - 1 : Math.Max(parts[3], screen.HistoryStart - 1);
        var scrollback = new JsonArray();
        var bytes = Encoding.UTF8.GetByteCount(JsJson.Stringify(lines));
        while (sent < screen.HistorySeq && scrollback.Count < RemoteTerminalContract.MaxScrollbackLinesPerFrame)
        {
            var line = TerminalRun.ToJson(screen.HistoryLine(sent + 1) ?? []);
            bytes += Encoding.UTF8.GetByteCount(JsJson.Stringify(line)) + 1;
            // The first history line always goes, so an oversized line cannot stall the stream.
            if (scrollback.Count > 0 && bytes > RemoteTerminalContract.FrameBudgetBytes) break;
            scrollback.Add(line);
            sent++;
        }
        var cursor = screen.CursorPosition;
        session.Frames++;
        return new JsonObject
        {
            ["version"] = 1,
            ["type"] = "terminal.frame",
            ["terminalId"] = session.Id,
            ["state"] = session.Exited ? "exited" : "running",
            ["exitCode"] = session.ExitCode,
            ["cols"] = screen.Cols,
            ["rows"] = screen.Rows,
            ["cursor"] = new JsonObject { ["x"] = cursor.x, ["y"] = cursor.y, ["visible"] = cursor.visible },
            ["full"] = full,
            ["historyReset"] = historyReset,
            ["lines"] = lines,
            ["scrollback"] = scrollback,
            ["ack"] = string.Join('.', session.Attach, screen.Epoch, screen.Revision, sent, screen.HistoryEpoch % 1000, session.Frames),
            ["more"] = sent < screen.HistorySeq,
        };
    }

    /// <summary>
    /// Detaches every terminal the closed kernel session held; the shells keep running.
    /// </summary>
    public void DetachSession(string sessionKey)
    {
        lock (gate)
        {
            foreach (var session in sessions.Values)
                if (session.AttachedTo == sessionKey) Detach(session);
        }
    }

    /// <summary>
    /// Ends every terminal whose creator matches. True when every shell confirmed its exit.
    /// </summary>
    public Task<bool> RetireWhere(Func<RemoteTerminalController, bool> creator, string reason)
    {
        lock (gate) return End(sessions.Values.Where(session => creator(session.Creator)).ToList(), reason);
    }

    /// <summary>
    /// Ends every terminal and refuses new requests. True when every shell confirmed its exit.
    /// </summary>
    public Task<bool> Shutdown()
    {
        lock (gate)
        {
            stopped = true;
            sweep?.Dispose();
            sweep = null;
            return End(sessions.Values.ToList(), "retired");
        }
    }

    /// <summary>
    /// Sessions leave the table at once; the kills run after, each confirming its own exit.
    /// </summary>
    private Task<bool> End(List<Session> ending, string reason)
    {
        foreach (var session in ending)
        {
            sessions.Remove(session.Id);
            if (ended.Count >= MaxEnded) ended.Remove(ended.Keys.First());
            ended[session.Id] = reason;
        }
        return Kill(ending);

        static async Task<bool> Kill(List<Session> ending)
        {
            var confirmed = true;
            foreach (var session in ending)
            {
                try { confirmed &= session.Exited || await session.Pty.Kill(); }
                catch { confirmed = false; }
                foreach (var subscription in session.Subscriptions) subscription.Dispose();
            }
            return confirmed;
        }
    }

    private static void KernelForget(Task<bool> task) => _ = task.ContinueWith(static _ => { }, TaskScheduler.Default);

    /// <summary>
    /// Detaches windows that stopped syncing, and ends terminals past their lifetime or whose
    /// creator no longer controls this host.
    /// </summary>
    private void Sweep()
    {
        var now = Now();
        List<Session> expired, revoked;
        lock (gate)
        {
            foreach (var session in sessions.Values)
                if (session.AttachedTo is not null && now - session.SeenAt > RemoteTerminalContract.AttachedIdleSeconds * 1000.0)
                    Detach(session);
            expired = sessions.Values.Where(session => ExpiresAt(session) <= now).ToList();
            revoked = sessions.Values.Except(expired).ToList();
        }
        revoked = revoked.Where(session => options.Authority.Standing(session.Creator) == RemoteTerminalStanding.Revoked).ToList();
        lock (gate)
        {
            KernelForget(End(expired.Where(session => sessions.ContainsKey(session.Id)).ToList(), "retired"));
            KernelForget(End(revoked.Where(session => sessions.ContainsKey(session.Id)).ToList(), "retired"));
        }
    }
}

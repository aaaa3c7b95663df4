/*
 * Implements a newline-delimited JSON channel between two processes. LineFrames reads and writes
 * frames of at most 4096 bytes and hands each parsed frame to the posted callback one at a time.
 * It closes on malformed or oversized input. The server publishes one active remote-control
 * session view as state messages and ends that session on a disconnect command. The client mirrors
 * the latest view and sends disconnect requests, awaiting a matching result within 12 seconds.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Embedded;

public sealed class LineFrames
{
    private readonly Stream input;
    private readonly Stream output;
    private readonly Action<Action> post;
    private readonly Action<JsonNode> accept;
    private readonly Action ended;
    /// <summary>
    /// Keeps frames from interleaving on output; Close also takes it, so output is disposed only
    /// after an in-flight write.
    /// </summary>
    private readonly SemaphoreSlim writing = new(1, 1);
    /// <summary>
    /// Bytes queued but not yet flushed; Send checks this before adding, so the backlog can reach
    /// 16384 plus one 4096-byte frame.
    /// </summary>
    private long queued;
    public bool Closed { get; private set; }

    public LineFrames(Stream input, Stream output, Action<Action> post, Action<JsonNode> accept, Action ended)
    {
        this.input = input; this.output = output; this.post = post; this.accept = accept; this.ended = ended;
        _ = Task.Run(ReadLoop);
    }

    private async Task ReadLoop()
    {
        var buffer = new List<byte>();
        var chunk = new byte[4096];
        try
        {
            while (true)
            {
                var count = await input.ReadAsync(chunk);
                if (count == 0) break;
                buffer.AddRange(chunk.AsSpan(0, count).ToArray());
                // 10 is the newline byte; for example, a buffer holding "a\nb" yields frame "a"
                // and keeps "b" for the next read.
                while (buffer.IndexOf(10) is >= 0 and var newline)
                {
                    var frame = buffer.GetRange(0, newline).ToArray();
                    buffer.RemoveRange(0, newline + 1);
                    // The reader awaits the posted handler before taking the next line, so frames
                    // are accepted in order and none runs after a failure closed the channel.
                    var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    post(() =>
                    {
                        try
                        {
                            if (Closed) return;
                            // Empty or oversized lines, parse errors and exceptions thrown by
                            // accept all close the channel.
                            if (frame.Length == 0 || frame.Length > 4096) throw new FormatException("frame-limit");
                            accept(JsJson.Parse(System.Text.Encoding.UTF8.GetString(frame)));
                        }
                        catch { Close(); }
                        finally { done.TrySetResult(); }
                    });
                    await done.Task;
                    if (Closed) return;
                }
                // A partial line already over 4096 bytes can never become a valid frame, so the
                // channel closes without waiting for its newline.
                if (buffer.Count > 4096) { post(Close); return; }
            }
        }
        catch { }
        post(Close);
    }

    public bool Send(JsonNode value)
    {
        if (Closed) return false;

        var frame = System.Text.Encoding.UTF8.GetBytes(JsJson.Stringify(value) + "\n");
        if (frame.Length > 4096 || Interlocked.Read(ref queued) > 16384) { Close(); return false; }
        Interlocked.Add(ref queued, frame.Length);
        _ = Write(frame);
        // The write runs asynchronously, so true only means the frame was queued; a later write
        // failure closes the channel.
        return !Closed;
    }

    private async Task Write(byte[] frame)
    {
        await writing.WaitAsync();
        try { if (Closed) return; await output.WriteAsync(frame); await output.FlushAsync(); }
        catch { post(Close); }
        finally { Interlocked.Add(ref queued, -frame.Length); writing.Release(); }
    }

    public void Close()
    {
        // Input is disposed at once to stop ReadLoop, output only after pending writes, and ended
        // runs on the first call only.
        if (Closed) return;
        Closed = true;
        try { input.Dispose(); } catch { }
        _ = Task.Run(async () =>
        {
            await writing.WaitAsync();
            try { output.Dispose(); } catch { } finally { writing.Release(); }
        });
        ended();
    }
}

public sealed class HostedControlChannelServer
{
    /// <summary>
    /// Matches 36 lowercase hex-or-hyphen characters, the shape of the default "D" GUID tokens; \z
    /// rejects a trailing newline.
    /// </summary>
    private static readonly Regex TokenPattern = new("^[a-f0-9-]{36}\\z");
    private static readonly Regex Control = new("[\\u0000-\\u001f\\u007f-\\u009f]");
    private readonly LineFrames frames;
    private readonly Func<string, long, Task<bool>> endSession;
    private readonly Func<double> now;
    private readonly Func<string> newToken;
    private (HostedControlView.Session Session, HostedControlView View)? active;
    /// <summary>
    /// Tokens whose disconnect is in progress; Update ignores phase changes for them.
    /// </summary>
    private readonly HashSet<string> stopping = [];

    public HostedControlChannelServer(Stream input, Stream output, Action<Action> post, Func<string, long, Task<bool>> endSession, Func<double>? now = null, Func<string>? newToken = null)
    {
        this.endSession = endSession; this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); this.newToken = newToken ?? (() => Guid.NewGuid().ToString("D"));
        frames = new LineFrames(input, output, post, Accept, () => { });
        // Sends an initial state, with a null view when nothing is active, so the client becomes
        // ready.
        Publish();
    }

    public bool Closed => frames.Closed;
    public void Close() => frames.Close();

    public void Update(HostedControlView.Session session, string phase)
    {
        // A session counts as the same only when both SessionId and Generation match; a new
        // generation is treated as a new session.
        bool same = active is { } existing && existing.Session.SessionId == session.SessionId && existing.Session.Generation == session.Generation;
        if (phase == "closed") { if (same) { active = null; Publish(); } return; }

        if (!same)
        {
            // An unknown session becomes active only on "preparing", replacing any previous one
            // and getting a fresh token.
            if (phase != "preparing") return;
            var label = Control.Replace(session.DeviceName, string.Empty);
            label = (label.Length > 80 ? label[..80] : label).Trim();
            active = (session, new HostedControlView(newToken(), label.Length > 0 ? label : "远程设备", session.Controlling, phase, null));
        }
        var current = active!.Value;
        if (stopping.Contains(current.View.Token)) return;
        // ConnectedAt is stamped the first time the phase is "connected" and kept afterwards.
        active = (current.Session, current.View with { Phase = phase, ConnectedAt = current.View.ConnectedAt ?? (phase == "connected" ? now() : null) });
        Publish();
    }

    private void Publish() => frames.Send(new JsonObject { ["type"] = "state", ["view"] = active?.View.ToJson() });

    private void Accept(JsonNode raw)
    {
        // Only an object with exactly type "disconnect" and a well-formed token is accepted;
        // anything else throws, which closes the channel.
        if (raw is not JsonObject obj || obj.Count != 2 || (JsJson.Str(obj["type"]) != "disconnect")
            || JsJson.Str(obj["token"]) is not string token || !TokenPattern.IsMatch(token))
            throw new FormatException("invalid-command");
        // A token that is not the active view's gets an ok:false result and changes no state.
        if (active is null || active.Value.View.Token != token) { frames.Send(new JsonObject { ["type"] = "result", ["token"] = token, ["ok"] = false }); return; }
        // A repeated disconnect for a token already stopping is ignored and gets no second result.
        if (!stopping.Add(token)) return;
        var session = active.Value.Session;
        active = (session, active.Value.View with { Phase = "stopping" });
        Publish();
        var stoppingEntry = active;
        _ = RunStopAsync();

        async Task RunStopAsync()
        {
            bool ok;
            try { await Task.Yield(); ok = await endSession(session.SessionId, session.Generation); } catch { ok = false; }
            stopping.Remove(token);
            // The view is updated only if the same session and token are still active; a newer
            // session that replaced it is left alone.
            if (active is { } current && current.Session == stoppingEntry!.Value.Session && current.View.Token == token)
            {
                // Success clears the view; failure keeps it with phase "failed" so the client can
                // see the stop did not happen.
                active = ok ? null : (current.Session, current.View with { Phase = "failed" });
                Publish();
            }
            // The result is sent whether or not the view was updated.
            frames.Send(new JsonObject { ["type"] = "result", ["token"] = token, ["ok"] = ok });
        }
    }
}

public sealed class HostedControlChannelClient
{
    private readonly LineFrames frames;
    private readonly Action<HostedControlView> changed;
    private bool receivedState;
    private HostedControlView? view;
    private (string Token, TaskCompletionSource<bool> Done, Action Cancel)? pending;

    public HostedControlChannelClient(Stream input, Stream output, Action<Action> post, Action<HostedControlView> changed)
    {
        this.changed = changed;
        // When the channel ends, a pending disconnect fails, the view is marked "unavailable" and
        // listeners are notified.
        frames = new LineFrames(input, output, post, Accept, () => { Finish(false); if (view is not null) view = view with { Phase = "unavailable" }; changed(Get()); });
    }

    public HostedControlView? Get() => view;
    public bool IsReady() => receivedState && !frames.Closed;

    public Task<bool> Disconnect(string token)
    {
        // Refused when closed, when another disconnect is pending, when the token is not the
        // current view's, or when that view is already stopping.
        if (frames.Closed || pending is not null || view?.Token != token || view.Phase == "stopping") return Task.FromResult(false);
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // After 12000 ms without a result, the view is marked "unavailable" if its token is still
        // shown, and the request fails.
        var cancel = KernelLoop.Timeout(() => { if (view?.Token == token) { view = view with { Phase = "unavailable" }; changed(Get()); } Finish(false); }, 12_000);
        pending = (token, completed, cancel);
        // If Send fails, the request completes with false right away instead of waiting for the
        // timeout.
        if (!frames.Send(new JsonObject { ["type"] = "disconnect", ["token"] = token })) Finish(false);
        return completed.Task;
    }

    public void Close() => frames.Close();
    private void Finish(bool ok)
    {
        // Clearing pending first makes repeat calls no-ops, and cancelling the timer keeps it from
        // firing after a result.
        if (pending is not { } captured) return;
        pending = null;
        captured.Cancel();
        captured.Done.TrySetResult(ok);
    }

    private void Accept(JsonNode raw)
    {
        if (raw is not JsonObject obj) throw new FormatException("invalid-message");
        string? type = JsJson.Str(obj["type"]);
        // A state message must have exactly the keys type and view.
        if (type == "state" && obj.Count == 2 && obj.ContainsKey("view"))
        {
            view = HostedControlView.Parse(obj["view"]);
            receivedState = true;
            changed(Get());
            return;
        }
        if (type == "result" && obj.Count == 3 && JsJson.Str(obj["token"]) is string token && JsJson.Bool(obj["ok"]) is bool ok)
        {
            // A result for a token that is not pending is ignored.
            if (pending?.Token == token) Finish(ok);
            return;
        }
        // Any other message throws, which closes the channel.
        throw new FormatException("invalid-message");
    }
}

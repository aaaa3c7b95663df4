/*
 * Carries typed JSON messages over a surface channel. A read task posts each received message to
 * the surface loop for dispatch, and a write task drains an unbounded queue into the channel.
 * Requests get increasing ids and wait in a pending table until a "reply" whose "re" matches.
 * Broker messages that carry an id are answered through OnRequest; the others go to OnNotify.
 * Closing fails everything pending, completes the queue and disposes the channel at most once.
 * Launch arguments are parsed and built here too, as exact prefixed values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Processes;

/// <summary>
/// The message is the code itself, so Code can pass it on when it matches the code pattern.
/// </summary>
public sealed class SurfaceBrokerException : Exception
{
    public SurfaceBrokerException(string code) : base(code) { }
}

/// One framed, typed conversation with the main-surface broker. Every incoming broker message is
/// dispatched on the surface loop, and closing the link fails every pending request, so no awaited
/// consumer stays pending across a surface close.
public sealed partial class SurfaceLink(SurfaceChannel channel, SynchronizationContext loop) : IDisposable
{
    public const string ClosedCode = "surface-broker-closed";
    public Func<string, JsonObject, Task<JsonObject>>? OnRequest { get; set; }
    public Action<string, JsonObject>? OnNotify { get; set; }
    public event Action? Closed;
    /// <summary>
    /// Only the write loop reads from this queue. Because it is unbounded, TryWrite fails only
    /// after Close has completed the writer.
    /// </summary>
    private readonly Channel<byte[]> outbound = Channel.CreateUnbounded<byte[]>(new()
    {
        SingleReader = true
    });
    /// <summary>
    /// The pending table, the type counters, nextId and closed have no locking; Dispatch and every
    /// Close posted by the I/O tasks run on the loop.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource<JsonObject>> pending = [];
    private readonly Dictionary<string, int> sentTypes = [];
    private long nextId;
    /// <summary>
    /// These int flags are swapped with Interlocked because the I/O tasks and the delayed disposal
    /// reach them off the loop.
    /// </summary>
    private int started;
    private int closing;
    private bool closed;
    /// <summary>
    /// For example, "surface-broker-closed" passes, while a message containing spaces falls back.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9:._-]{1,2048}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();
    public bool IsOpen => !closed;
    public IReadOnlyDictionary<string, int> SentTypes => sentTypes;
    public int PeerProcessId => channel.PeerProcessId;
    /// <summary>Reduces any failure to a stable code: only messages that look like codes are passed
    /// on, anything else becomes the fallback.</summary>
    public static string Code(Exception error, string fallback = "desktop-kernel-session-unavailable") =>
        error.Message is { } message && CodePattern().IsMatch(message) ? message : fallback;
    public void Start()
    {
        // A second Start throws, so only one reader and one writer ever run.
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            throw new InvalidOperationException("surface-link-started");
        }
        _ = Task.Run(ReadAsync);
        _ = Task.Run(WriteAsync);
    }
    private async Task ReadAsync()
    {
        try
        {
            // The loop ends when the channel yields null or throws; either way Close is then
            // posted to the loop.
            while (await channel.ReceiveAsync().ConfigureAwait(false) is { } message)
            {
                // Posting each message in arrival order keeps dispatch sequential on the loop.
                loop.Post(_ => Dispatch(message), null);
            }
        }
        catch { }
        loop.Post(_ => Close(), null);
    }
    private async Task WriteAsync()
    {
        try
        {
            await foreach (var bytes in outbound.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // A send failure posts Close. Normal completion comes from Close completing the
                // writer, and the finally block then disposes the channel.
                await channel.SendAsync(bytes).ConfigureAwait(false);
            }
        }
        catch
        {
            loop.Post(_ => Close(), null);
        }
        finally
        {
            DisposeChannel();
        }
    }
    private void DisposeChannel()
    {
        // The flag makes disposal happen once, although the writer, Close and the delayed task can
        // all reach it.
        if (Interlocked.Exchange(ref closing, 1) == 0)
        {
            try { channel.Dispose(); }
            catch { }
        }
    }
    private void Enqueue(JsonObject message)
    {
        if (closed) throw new SurfaceBrokerException(ClosedCode);
        var bytes = channel.Encode(message);
        if (!outbound.Writer.TryWrite(bytes)) throw new SurfaceBrokerException(ClosedCode);
        var type = SurfaceChannel.Text(message, "type") ?? "";
        // A type is counted only after its bytes are queued; a message without a type is counted
        // under the empty key.
        sentTypes[type] = sentTypes.GetValueOrDefault(type) + 1;
    }
    public Task<JsonObject> Request(string type, JsonObject body)
    {
        if (closed) return Task.FromException<JsonObject>(new SurfaceBrokerException(ClosedCode));
        // Ids start at 1, matching Integer, which rejects values that are not positive. The
        // caller's body object gets "type" and "id" written into it.
        var id = ++nextId;
        body["type"] = type;
        body["id"] = id;
        // Continuations run asynchronously, so awaiting code does not run inline inside Dispatch
        // on the loop.
        var result = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = result;
        try { Enqueue(body); }
        catch (Exception error)
        {
            // A failed enqueue drops the pending entry. A non-broker error, such as an encoding
            // failure, becomes its code or "surface-broker-invalid".
            pending.Remove(id);
            return Task.FromException<JsonObject>(error is SurfaceBrokerException ? error : new SurfaceBrokerException(Code(error, "surface-broker-invalid")));
        }
        return result.Task;
    }
    public void Notify(string type, JsonObject body)
    {
        // A notification is dropped silently when the link is closed or the enqueue fails.
        if (closed) return;
        body["type"] = type;
        try { Enqueue(body); }
        catch { }
    }
    private void Dispatch(JsonObject message)
    {
        if (closed) return;
        // A message without a text type closes the whole link.
        if (SurfaceChannel.Text(message, "type") is not { } type) { Close(); return; }
        switch (type)
        {
            case "reply":
                // A reply with a missing or non-positive "re", or one that matches no pending
                // request, closes the link. Success requires a literal true "ok", and the error
                // text is kept only if it matches the code pattern.
                if (!Integer(message["re"], out var replyId) || !pending.Remove(replyId, out var completion)) Close();
                else if (message["ok"] is JsonValue ok && ok.TryGetValue<bool>(out var success) && success) completion.TrySetResult(message);
                else completion.TrySetException(new SurfaceBrokerException(SurfaceChannel.Text(message, "error") is { } failure && CodePattern().IsMatch(failure) ? failure : "surface-broker-failed"));
                return;
            default:
                if (message.ContainsKey("id"))
                {
                    // An "id" that is present but invalid closes the link instead of being treated
                    // as a notification.
                    if (!Integer(message["id"], out var id)) { Close(); return; }
                    _ = Answer(type, id, message);   // broker-initiated request awaiting a correlated reply
                    return;
                }
                try { OnNotify?.Invoke(type, message); }
                catch { }
                return;
        }
    }
    private async Task Answer(string type, long id, JsonObject message)
    {
        JsonObject reply;
        try
        {
            // When no handler is set, the reply is an error reply with
            // "surface-broker-unsupported". The handler's own returned object is stamped and sent.
            reply = await (OnRequest ?? throw new SurfaceBrokerException("surface-broker-unsupported"))(type, message);
            reply["ok"] = true;
        }
        catch (Exception error)
        {
            reply = new() { ["ok"] = false, ["error"] = Code(error) };
        }
        reply["type"] = "reply";
        reply["re"] = id;
        // If the link closed while the handler ran, the reply is dropped.
        if (closed) return;
        // A reply that cannot be enqueued for a live request degrades to a small bounded reply
        // rather than silently vanishing.
        try { Enqueue(reply); }
        catch
        {
            // If this small reply also fails, for example because the link has closed, it is
            // discarded.
            try { Enqueue(new() { ["type"] = "reply", ["re"] = id, ["ok"] = false, ["error"] = "surface-broker-reply-too-large" }); }
            catch { }
        }
    }
    private static bool Integer(JsonNode? node, out long value)
    {
        value = 0;
        // A "re" of 5 passes; 0, -3 or a non-integer value fail.
        return node is JsonValue raw && raw.TryGetValue(out value) && value > 0;
    }
    public void Close()
    {
        if (closed) return;
        closed = true;
        outbound.Writer.TryComplete();                  // ends the write loop and disposes the channel
        // Every pending request fails with the closed code, so no awaiting caller is left waiting.
        foreach (var request in pending.Values) request.TrySetException(new SurfaceBrokerException(ClosedCode));
        pending.Clear();
        if (started == 0) DisposeChannel();              // the write loop was never armed to do it
        else _ = Task.Delay(2000).ContinueWith(_ => DisposeChannel(), TaskScheduler.Default);
        // The event fires once per link, and handler exceptions are swallowed.
        try { Closed?.Invoke(); }
        catch { }
    }
    public void Dispose() => Close();
}
/// Surface launch arguments: --prirovia-surface=<main|session> --prirovia-surface-pipe=<name>
/// --prirovia-surface-parent=<pid>.
public static class SurfaceArguments
{
    public const string SurfacePrefix = "--prirovia-surface=", PipePrefix = "--prirovia-surface-pipe=",
        ParentPrefix = "--prirovia-surface-parent=";
    public sealed record Parsed(string Surface, string PipeName, int ParentProcessId);
    public static readonly IReadOnlyList<string> Surfaces = ["main", "session"];
    /// <summary>Exact-once, exact-argument parsing: a missing, repeated or invalid argument yields
    /// null, so an absent or ambiguous pipe never defaults to any name.</summary>
    public static Parsed? Parse(IReadOnlyList<string> args)
    {
        static string? Single(string prefix, IReadOnlyList<string> args)
        {
            // The trailing "=" keeps the prefixes distinct: a pipe argument never starts with the
            // surface prefix. Two pipe arguments yield null.
            var values = args.Where(value => value.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            return values.Length == 1 ? values[0][prefix.Length..] : null;
        }
        if (Single(SurfacePrefix, args) is not { } surface || Single(PipePrefix, args) is not { } pipe
            || Single(ParentPrefix, args) is not { } parent) return null;
        // NumberStyles.None rejects signs and whitespace, so "1234" gives 1234, while "+12" and "
        // 12" fail and "0" fails the positive check.
        if (!Surfaces.Contains(surface) || !SurfacePipe.ValidName(pipe)
            || !int.TryParse(parent, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var pid) || pid <= 0) return null;
        return new Parsed(surface, pipe, pid);
    }
    /// <summary>
    /// Produces the three arguments that Parse accepts, given a listed surface and a valid pipe
    /// name.
    /// </summary>
    public static string[] Build(string surface, string pipeName, int parentProcessId) =>
        [
            SurfacePrefix + surface, PipePrefix + pipeName,
            ParentPrefix + parentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)
        ];
}
public sealed class SurfacePipeException : Exception
{
    /// <summary>
    /// The code is also kept as a property, apart from the message.
    /// </summary>
    public SurfacePipeException(string code) : base(code) => Code = code;
    public string Code { get; }
}

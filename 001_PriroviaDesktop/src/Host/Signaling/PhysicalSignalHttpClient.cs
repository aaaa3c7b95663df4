/*
 * Sends HTTP/1.1 requests over raw connections from an injected open callback, writing the request
 * bytes by hand and parsing the response itself. Connections live in slots grouped into a
 * generation: a short lane whose first slots are kept warm, and a poll lane for long-wait GETs,
 * each with a bounded FIFO of waiters. Send acquires a slot, prepares or reuses its connection,
 * writes the request, reads the response, then releases the slot, closing the connection first
 * when the response is not persistent. A network change or identity mismatch retires the whole
 * generation: its slots are closed and its queued waiters and in-flight operations are failed. The
 * next call builds a fresh generation whose opens wait for those closes, and all mutable state is
 * guarded by one per-instance lock plus a static lock over retired closes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Prirovia.Desktop.Host.Signaling;

public sealed class PhysicalSignalHttpClient
{
  /// <summary>
  /// Acquire hands out the first non-busy slot in array order, so lower-indexed slots are reused
  /// first.
  /// </summary>
  public const int ShortSlots = 4;
  public const int PollSlots = 2;
  /// <summary>
  /// Once a lane already holds this many waiters, Acquire fails at once with http-queue-full
  /// instead of queuing.
  /// </summary>
  public const int MaxQueuedPerLane = 32;
  /// <summary>
  /// Short slots with an index below this get KeepWarm, so ArmIdle gives them no idle timer and
  /// Prewarm reconnects them.
  /// </summary>
  public const int WarmSlots = 2;
  /// <summary>
  /// Cap in bytes on a buffered request body; ReadRequestBody checks it before appending each
  /// chunk.
  /// </summary>
  public const int RequestLimit = 307_200;
  public const long ResponseLimit = 8_388_608;
  /// <summary>
  /// Used only for GET /v1/signals; every other request gets ResponseLimit, applied to a declared
  /// Content-Length and to chunked or read-to-end bodies.
  /// </summary>
  public const long SignalResponseLimit = 78_708_736;
  /// <summary>
  /// Set on Send's operation source, so it covers queue wait, connect, write and read together.
  /// </summary>
  public const int DeadlineMs = 40_000;
  public const int IdleMs = 30_000;
  public const int WarmIntervalMs = 10_000;
  public const int MaxHeaderBytes = 32_768;
  /// <summary>
  /// Compared after lowercasing; Send writes Host, Connection and Content-Length itself, and a
  /// request carrying any of these names is rejected rather than stripped.
  /// </summary>
  private static readonly string[] ForbiddenHeaders = { "host", "connection", "content-length", "transfer-encoding", "upgrade", "expect", "proxy-authorization", "proxy-connection", "cookie", "te", "trailer" };
  private static readonly string[] Methods = { "GET", "HEAD", "POST", "PUT", "PATCH", "DELETE" };
  /// <summary>
  /// Static across instances: retiredConnections folds in the draining task of each retired
  /// generation, so every new open waits for earlier retired sockets to finish closing.
  /// </summary>
  private static readonly Lock RetiredGate = new();
  private static Task retiredConnections = Task.CompletedTask;
  /// <summary>
  /// Every request on a connection reads through the one reader built here over its stream.
  /// </summary>
  private sealed class Conn(PhysicalSignalConnection physical)
  {
    public PhysicalSignalConnection Physical { get; } = physical;
    public ConnectionReader Reader { get; } = new(physical.Stream);
  }
  /// <summary>
  /// Connecting is shared so concurrent Prepare calls on one slot reuse a single open; Closing is
  /// the latest close task, awaited before the slot opens again.
  /// </summary>
  private sealed class Slot(bool keepWarm)
  {
    public bool Busy;
    public readonly bool KeepWarm = keepWarm;
    public Conn? Connection;
    public Task<Conn>? Connecting;
    public CancellationTokenSource? OpeningAbort;
    public Timer? Idle;
    public Task Closing = Task.CompletedTask;
  }
  /// <summary>
  /// A Closed generation is never reused; Retire detaches it and Current then builds a new one.
  /// </summary>
  private sealed class Generation
  {
    public bool Closed;
    /// <summary>
    /// Fixed by the first successful connection; later connections must produce the same string.
    /// </summary>
    public string? Identity;
    public readonly Slot[] Short = Enumerable.Range(0, ShortSlots).Select(index => new Slot(index < WarmSlots)).ToArray();
    public readonly Slot[] Poll = Enumerable.Range(0, PollSlots).Select(_ => new Slot(false)).ToArray();
    public readonly Queue<TaskCompletionSource<Slot>> ShortQueue = new();
    public readonly Queue<TaskCompletionSource<Slot>> PollQueue = new();
    /// <summary>
    /// Abort callbacks of in-flight Send calls; Retire invokes each with its error.
    /// </summary>
    public readonly HashSet<Action<Exception>> Operations = new();
    public Slot[] Pool(bool poll) => poll ? Poll : Short;
    public Queue<TaskCompletionSource<Slot>> Queue(bool poll) => poll ? PollQueue : ShortQueue;
  }
  private readonly Func<PhysicalSignalOpenOptions, Task<PhysicalSignalConnection>> open;
  private Generation? generation;
  private bool closed;
  private readonly Lock gate = new();
  /// <summary>
  /// Accumulated close tasks of this instance's retired generations; every new open awaits it.
  /// </summary>
  private Task draining = Task.CompletedTask;
  private Timer? warmTimer;

  public bool IsClosed { get { using (gate.EnterScope()) return closed; } }

  public PhysicalSignalHttpClient(Func<PhysicalSignalOpenOptions, Task<PhysicalSignalConnection>> open) => this.open = open;
  /// <summary>
  /// Creates the generation lazily, so the first call after a retirement starts a fresh one; after
  /// Close it throws http-closed.
  /// </summary>
  private Generation Current()
  {
    using var scope = gate.EnterScope();
    if (closed) throw new PhysicalSignalException("http-closed", true);
    return generation ??= new Generation();
  }

  /// <summary>
  /// Returns a live connection immediately, the shared in-progress open if one exists, or starts a
  /// new open; a dead connection is closed first and its close recorded so the new open waits for
  /// it.
  /// </summary>
  private Task<Conn> Prepare(Generation owner, Slot slot)
  {
    using var scope = gate.EnterScope();
    if (owner.Closed) return Task.FromException<Conn>(new PhysicalSignalException("http-generation-ended", true));
    if (slot.Connection is { } connection)
    {
      if (connection.Physical.Alive) return Task.FromResult(connection);
      connection.Physical.Close();
      slot.Closing = connection.Physical.Closed;
      slot.Connection = null;
    }
    if (slot.Connecting is { } reused) return reused;
    var abort = new CancellationTokenSource();
    slot.OpeningAbort = abort;
    // The open waits for this instance's draining, all retired connections across instances, and
    // this slot's previous close.
    var waits = Task.WhenAll(draining, RetiredSnapshot(), slot.Closing);
    var task = PrepareCore(owner, slot, abort, waits);
    slot.Connecting = task;
    // Clears the fields only if they still hold this attempt, so a newer open started meanwhile is
    // not wiped.
    _ = task.ContinueWith(_ => { using var locked = gate.EnterScope(); if (ReferenceEquals(slot.Connecting, task)) slot.Connecting = null; if (ReferenceEquals(slot.OpeningAbort, abort)) slot.OpeningAbort = null; }, TaskScheduler.Default);
    return task;
  }
  private static Task RetiredSnapshot() { using var scope = RetiredGate.EnterScope(); return retiredConnections; }
  private async Task<Conn> PrepareCore(Generation owner, Slot slot, CancellationTokenSource abort, Task waits)
  {
    // Defers the body until Prepare has stored the task in slot.Connecting and left the lock.
    await Task.Yield();
    await waits.ConfigureAwait(false);
    // Rechecked after the waits because the generation may have been retired or the slot closed
    // meanwhile.
    lock (gate) if (owner.Closed || abort.IsCancellationRequested) throw new PhysicalSignalException("http-generation-ended", true);
    // The callback retires the generation that made this connection, not whichever generation is
    // current later.
    var connection = await open(new PhysicalSignalOpenOptions { Signal = abort.Token, OnNetworkInvalidated = () => { Retire(owner, new PhysicalSignalException("http-network-changed", false)); } }).ConfigureAwait(false);
    // Interface index and source address joined by a slash; two connections match only when both
    // parts are equal.
    var identity = $"{connection.Ready.InterfaceIndex}/{connection.Ready.SourceAddress}";
    lock (gate)
    {
      // Retired during the open: the fresh connection is closed and its close recorded so the
      // slot's next open waits for it.
      if (owner.Closed || abort.IsCancellationRequested)
      {
        connection.Close();
        slot.Closing = connection.Closed;
        throw new PhysicalSignalException("http-generation-ended", true);
      }
      if (owner.Identity is null || owner.Identity == identity)
      {
        owner.Identity = identity;
        var conn = new Conn(connection);
        slot.Connection = conn;
        return conn;
      }
    }
    // A different identity means the route changed: the connection is closed, the generation
    // retired for all its users, and this caller gets http-network-changed.
    connection.Close();
    lock (gate) slot.Closing = connection.Closed;
    Retire(owner, new PhysicalSignalException("http-network-changed", false));
    throw new PhysicalSignalException("http-network-changed", true);
  }
  public async Task Prewarm()
  {
    var owner = Current();
    // The timer is created once; the OnlyOnFaulted continuation reads task.Exception so a failed
    // periodic prewarm is observed rather than left unhandled.
    lock (gate) warmTimer ??= new Timer(_ => Prewarm().ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted), null, WarmIntervalMs, WarmIntervalMs);
    await Task.WhenAll(owner.Short.Take(WarmSlots).Select(async slot => {
      // Skips slots a Send currently holds or whose connection is already alive.
      lock (gate) if (slot.Busy || (slot.Connection?.Physical.Alive ?? false)) return;
      await Prepare(owner, slot).ConfigureAwait(false);
      // Arms idle only if no Send took the slot during the connect; for KeepWarm slots ArmIdle
      // just clears any timer.
      lock (gate) if (!slot.Busy) ArmIdle(slot);
    })).ConfigureAwait(false);
  }
  /// <summary>
  /// Replaces any earlier timer; the one-shot timer closes the connection after IdleMs unless the
  /// slot has become busy by then.
  /// </summary>
  private void ArmIdle(Slot slot)
  {
    slot.Idle?.Dispose(); slot.Idle = null;
    if (slot.KeepWarm) return;
    slot.Idle = new Timer(_ => { lock (gate) { if (slot.Busy) return; slot.Idle?.Dispose(); slot.Idle = null; slot.Closing = CloseSlotLocked(slot); } }, null, IdleMs, -1);
  }
  /// <summary>
  /// A free slot is marked busy and its idle timer cancelled; otherwise the caller waits in the
  /// lane queue, and RunContinuationsAsynchronously keeps Release's TrySetResult from running the
  /// waiter's code inline.
  /// </summary>
  private Task<Slot> Acquire(Generation owner, bool poll, CancellationToken cancellation)
  {
    lock (gate)
    {
      if (owner.Closed) return Task.FromException<Slot>(new PhysicalSignalException("http-generation-ended", true));
      if (cancellation.IsCancellationRequested) return Task.FromCanceled<Slot>(cancellation);
      var available = owner.Pool(poll).FirstOrDefault(slot => !slot.Busy);
      if (available is not null) { available.Busy = true; available.Idle?.Dispose(); available.Idle = null; return Task.FromResult(available); }
      var queue = owner.Queue(poll);
      if (queue.Count >= MaxQueuedPerLane) return Task.FromException<Slot>(new PhysicalSignalException("http-queue-full", true));
      var waiter = new TaskCompletionSource<Slot>(TaskCreationOptions.RunContinuationsAsynchronously);
      queue.Enqueue(waiter);
      // Cancellation rebuilds the queue without this waiter; if Release already completed it,
      // TrySetCanceled fails and the caller keeps the slot.
      cancellation.Register(() => { lock (gate) { if (!waiter.Task.IsCompleted) { var retained = queue.Where(item => !ReferenceEquals(item, waiter)).ToList(); queue.Clear(); foreach (var item in retained) queue.Enqueue(item); } } waiter.TrySetCanceled(cancellation); });
      return waiter.Task;
    }
  }
  /// <summary>
  /// Hands the slot straight to the oldest still-pending waiter, keeping Busy true and skipping
  /// cancelled entries; with no waiter it arms the idle timer, and on a closed generation it only
  /// clears Busy.
  /// </summary>
  private void Release(Generation owner, bool poll, Slot slot)
  {
    TaskCompletionSource<Slot>? waiter = null;
    lock (gate)
    {
      slot.Busy = false;
      if (owner.Closed) return;
      var queue = owner.Queue(poll);
      while (queue.Count > 0)
      {
        var candidate = queue.Dequeue();
        if (!candidate.Task.IsCompleted) { waiter = candidate; slot.Busy = true; break; }
      }
      if (waiter is null) ArmIdle(slot);
    }
    // The waiter was cancelled between dequeue and TrySetResult, so the slot is released again to
    // the next waiter.
    if (waiter is not null && !waiter.TrySetResult(slot)) Release(owner, poll, slot);
  }
  /// <summary>
  /// Runs once per generation thanks to the Closed flag; later calls return at once.
  /// </summary>
  private void Retire(Generation owner, Exception error)
  {
    List<Action<Exception>> operations;
    List<TaskCompletionSource<Slot>> waiters;
    lock (gate)
    {
      if (owner.Closed) return;
      owner.Closed = true;
      if (ReferenceEquals(generation, owner)) generation = null;
      var closing = owner.Short.Concat(owner.Poll).Select(CloseSlotLocked).ToList();
      draining = Task.WhenAll(Enumerable.Append(closing, draining));
      lock (RetiredGate) retiredConnections = Task.WhenAll(retiredConnections, draining);
      operations = owner.Operations.ToList();
      waiters = owner.ShortQueue.Concat(owner.PollQueue).ToList();
      owner.ShortQueue.Clear(); owner.PollQueue.Clear();
      foreach (var slot in owner.Short.Concat(owner.Poll)) { slot.Idle?.Dispose(); slot.Idle = null; }
    }
    // Callbacks run outside the lock and their exceptions are swallowed so each one runs.
    foreach (var operation in operations) { try { operation(error); } catch { } }
    foreach (var waiter in waiters) waiter.TrySetException(new PhysicalSignalException(((PhysicalSignalException)error).Code, true));
  }
  /// <summary>
  /// Caller holds gate. The returned task finishes after the previous close, the current
  /// connection's close, and the close of any open still in flight, and it never faults.
  /// </summary>
  private Task CloseSlotLocked(Slot slot)
  {
    var opening = slot.Connecting;
    var connection = slot.Connection;
    try { slot.OpeningAbort?.Cancel(); } catch (ObjectDisposedException) { }
    connection?.Physical.Close();
    slot.Connection = null;
    var tasks = new List<Task> { slot.Closing }; if (connection is not null) tasks.Add(connection.Physical.Closed);
    // An open that still succeeds after the abort has its connection closed too.
    if (opening is not null) tasks.Add(opening.ContinueWith(async task => { if (task.IsCompletedSuccessfully) { task.Result.Physical.Close(); await task.Result.Physical.Closed.ConfigureAwait(false); } }, TaskScheduler.Default).Unwrap());
    return Task.WhenAll(tasks).ContinueWith(_ => { }, TaskScheduler.Default);
  }
  public void Invalidate() { Generation? owner; lock (gate) owner = generation; if (owner is not null) Retire(owner, new PhysicalSignalException("http-network-changed", false)); }
  /// <summary>
  /// Setting closed makes Current throw for later calls; the warm timer is stopped before the
  /// generation is retired.
  /// </summary>
  public void Close() { Generation? owner; lock (gate) { closed = true; warmTimer?.Dispose(); warmTimer = null; owner = generation; } if (owner is not null) Retire(owner, new PhysicalSignalException("http-closed", false)); }
  /// <summary>
  /// Example: GET /v1/signals?waitMs=25000 goes to the poll lane, while waitMs=0, a missing waitMs
  /// or a POST goes to the short lane.
  /// </summary>
  internal static bool PollLane(HttpRequestMessage request) { if (request.Method != HttpMethod.Get || request.RequestUri is not { } uri) return false; var path = uri.AbsolutePath; if (path != "/v1/signals" && !path.StartsWith("/v1/account/host-authorizations/", StringComparison.Ordinal)) return false; return double.TryParse(System.Web.HttpUtility.ParseQueryString(uri.Query)["waitMs"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var wait) && wait > 0; }

  public async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken cancellationToken)
  {
    if (request.RequestUri is not { } uri || !PhysicalSignalOrigin.IsRoutableRequest(uri)) throw new PhysicalSignalException("http-origin-rejected", true);
    var method = request.Method.Method;
    if (!Methods.Contains(method, StringComparer.Ordinal)) throw new PhysicalSignalException("http-unsupported-request", true);
    var headers = new List<(string, string)>();
    foreach (var header in request.Headers) headers.Add((header.Key, string.Join(", ", header.Value)));
    if (request.Content is not null) foreach (var header in request.Content.Headers) if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) headers.Add((header.Key, string.Join(", ", header.Value)));
    // Names must be printable ASCII without spaces or colons, and values free of CR, LF and NUL,
    // because headers are copied verbatim into the hand-built block.
    if (headers.Any(header => ForbiddenHeaders.Contains(header.Item1.ToLowerInvariant()) || header.Item2.Any(c => c is '\r' or '\n' or '\0') || header.Item1.Any(c => c <= ' ' || c >= 127 || c == ':'))) throw new PhysicalSignalException("http-header-rejected", true);
    headers.RemoveAll(header => string.Equals(header.Item1, "accept-encoding", StringComparison.OrdinalIgnoreCase));
    // Forced to identity since ReadResponse rejects any other content encoding.
    headers.Add(("accept-encoding", "identity"));
    var poll = PollLane(request);
    var limit = method == "GET" && uri.AbsolutePath == "/v1/signals" ? SignalResponseLimit : ResponseLimit;
    var owner = Current();
    using var operation = new CancellationTokenSource();
    // AbortWith records only the first cause before cancelling; the deadline registration turns a
    // still-generic cancellation into http-deadline when the caller's token did not fire.
    Exception cause = new OperationCanceledException(cancellationToken);
    var causeGate = new Lock();
    using var tokenRegistration = cancellationToken.Register(() => AbortWith(new OperationCanceledException(cancellationToken)));
    void AbortWith(Exception error) { lock (causeGate) if (!operation.IsCancellationRequested) cause = error; try { operation.Cancel(); } catch (ObjectDisposedException) { } }
    Action<Exception> operationAbort = error => AbortWith(new PhysicalSignalException(((PhysicalSignalException)error).Code, false));
    // Registered before any waiting so Retire can abort this request while it is queued,
    // connecting or reading.
    lock (gate) { if (owner.Closed) throw new PhysicalSignalException("http-generation-ended", true); owner.Operations.Add(operationAbort); }
    operation.CancelAfter(DeadlineMs);
    using var deadlineRegistration = operation.Token.Register(() => { lock (causeGate) { if (cause is OperationCanceledException && !cancellationToken.IsCancellationRequested) cause = new PhysicalSignalException("http-deadline", false); } });
    Slot? owned = null;
    // Stays true until a connection is in hand; after that a failure closes the slot's connection
    // before release, since the stream position is unknown.
    var invalidatePoisoned = true;
    try
    {
      owned = await Acquire(owner, poll, operation.Token).ConfigureAwait(false);
      var body = await ReadRequestBody(request, operation.Token).ConfigureAwait(false);
      Conn conn;
      try
      {
        conn = await Prepare(owner, owned).WaitAsync(operation.Token).ConfigureAwait(false);
      }
      catch (OperationCanceledException) { throw; }
      catch { throw new PhysicalSignalException("http-request-failed", true); }
      operation.Token.ThrowIfCancellationRequested();
      invalidatePoisoned = false;
      var builder = new StringBuilder();
      builder.Append(method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
      builder.Append("Host: ").Append("signal.relay.example").Append("\r\n");
      builder.Append("Connection: keep-alive\r\n");
      foreach (var (key, value) in headers) builder.Append(key).Append(": ").Append(value).Append("\r\n");
      // The length comes from the buffered body; POST, PUT and PATCH without content still send a
      // zero length.
      if (body is not null) builder.Append("Content-Length: ").Append(body.Length).Append("\r\n");
      else if (method is "POST" or "PUT" or "PATCH") builder.Append("Content-Length: 0\r\n");
      builder.Append("\r\n");
      var socket = conn.Physical.Stream;
      await socket.WriteAsync(Encoding.UTF8.GetBytes(builder.ToString()), operation.Token).ConfigureAwait(false);
      if (body is { Length: > 0 }) await socket.WriteAsync(body, operation.Token).ConfigureAwait(false);
      await socket.FlushAsync(operation.Token).ConfigureAwait(false);
      var (response, keepAlive) = await ReadResponse(conn.Reader, request, method, limit, operation.Token).ConfigureAwait(false);
      // Removed before release so a later Retire does not cancel a request that already finished.
      lock (gate) owner.Operations.Remove(operationAbort);
      // A non-persistent response releases the slot only after its connection has closed, so the
      // next user opens fresh.
      if (!keepAlive)
      {
        Task closing;
        lock (gate) closing = owned.Closing = CloseSlotLocked(owned);
        _ = closing.ContinueWith(_ => Release(owner, poll, owned), TaskScheduler.Default);
      }
      else Release(owner, poll, owned);
      return response;
    }
    catch (Exception error)
    {
      lock (gate) owner.Operations.Remove(operationAbort);
      if (owned is not null) { if (invalidatePoisoned) Release(owner, poll, owned); else { Task closing; lock (gate) closing = owned.Closing = CloseSlotLocked(owned); _ = closing.ContinueWith(_ => Release(owner, poll, owned), TaskScheduler.Default); } }
      // After cancellation the recorded cause wins over the exception actually thrown.
      Exception effective; lock (causeGate) effective = operation.IsCancellationRequested ? cause : error;
      // Caller cancellation surfaces as TaskCanceledException instead of a signal error.
      if (effective is OperationCanceledException && cancellationToken.IsCancellationRequested) throw new TaskCanceledException("physical-signaling-http-aborted", null, cancellationToken);
      throw new PhysicalSignalException(effective is PhysicalSignalException typed ? typed.Code : "http-request-failed", invalidatePoisoned && !cancellationToken.IsCancellationRequested);
    }
  }
  /// <summary>
  /// With RequestLimit at 307,200, a body of exactly 307,200 bytes passes and one more byte throws
  /// http-request-too-large.
  /// </summary>
  private static async Task<byte[]?> ReadRequestBody(HttpRequestMessage request, CancellationToken cancellation)
  {
    if (request.Content is null) return null;
    await using var source = await request.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
    var buffer = new MemoryStream(); var chunk = new byte[16_384]; int count;
    while ((count = await source.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0)
    {
      if (buffer.Length + count > RequestLimit) throw new PhysicalSignalException("http-request-too-large", true);
      buffer.Write(chunk, 0, count);
    }
    return buffer.ToArray();
  }
  private static async Task<(HttpResponseMessage Response, bool KeepAlive)> ReadResponse(ConnectionReader reader, HttpRequestMessage request, string method, long limit, CancellationToken cancellation)
  {
    // A null block means the stream ended before a complete header block.
    var headerBytes = await reader.ReadHeaderBlock(MaxHeaderBytes, cancellation).ConfigureAwait(false) ?? throw new PhysicalSignalException("http-response-interrupted", false);
    var head = PhysicalHttpHead.Parse(headerBytes);
    var status = head.Status;
    // Accepts 2xx, 4xx and 5xx; for example 302 or 101 is rejected while 404 is returned as a
    // response.
    if (status is < 200 or > 599 or >= 300 and < 400) throw new PhysicalSignalException("http-redirect-or-status-rejected", false);
    var encoding = head.Single("content-encoding");
    var contentLength = head.Single("content-length");
    // Content-Length must be 1 to 15 ASCII digits and not exceed the limit; the 15-digit cap keeps
    // long.Parse in range.
    if (encoding is not null and not "identity" || (contentLength is not null && (!contentLength.All(char.IsAsciiDigit) || contentLength.Length == 0 || contentLength.Length > 15 || long.Parse(contentLength, System.Globalization.CultureInfo.InvariantCulture) > limit))) throw new PhysicalSignalException("http-response-limit-or-encoding", false);
    var message = new HttpResponseMessage((HttpStatusCode)status) { ReasonPhrase = head.Reason, RequestMessage = request, Version = System.Net.HttpVersion.Version11 };
    var bodyBytes = new MemoryStream();
    // HEAD and status 204, 205 or 304 carry no body, so nothing is read for them.
    var headResponse = method == "HEAD" || status is 204 or 205 or 304;
    var version = Encoding.Latin1.GetString(headerBytes).StartsWith("HTTP/1.1 ", StringComparison.Ordinal);
    // Only HTTP/1.1 responses without a close token in Connection may be reused.
    var persistent = version && !(head.Single("connection") ?? "").Split(',').Any(token => string.Equals(token.Trim(), "close", StringComparison.OrdinalIgnoreCase));
    var transfer = head.Single("transfer-encoding");
    if (headResponse) { }
    else if (transfer is not null)
    { var codings = transfer.Split(','); if (!string.Equals(codings[^1].Trim(), "chunked", StringComparison.OrdinalIgnoreCase)) throw new PhysicalSignalException("http-response-limit-or-encoding", false); while (true) { var size = (await reader.ReadLine(1_024, cancellation).ConfigureAwait(false)).Split(';')[0].Trim(); if (size.Length > 15 || size.Length == 0 || !long.TryParse(size, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var chunk)) throw new PhysicalSignalException("http-invalid-response", false); if (chunk == 0) { while (await reader.ReadLine(MaxHeaderBytes, cancellation).ConfigureAwait(false) is { Length: > 0 }) { } break; } if (bodyBytes.Length + chunk > limit) throw new PhysicalSignalException("http-response-too-large", false); await reader.ReadExact(bodyBytes, chunk, cancellation).ConfigureAwait(false); if (await reader.ReadLine(16, cancellation).ConfigureAwait(false) is not { Length: 0 }) throw new PhysicalSignalException("http-invalid-response", false); } }
    else if (contentLength is not null) await reader.ReadExact(bodyBytes, long.Parse(contentLength, System.Globalization.CultureInfo.InvariantCulture), cancellation).ConfigureAwait(false);
    else if (!await reader.ReadToEnd(bodyBytes, limit, cancellation).ConfigureAwait(false)) throw new PhysicalSignalException("http-response-too-large", false);
    else persistent = false;
    message.Content = new ByteArrayContent(bodyBytes.ToArray());
    // Framing headers are dropped; names the response collection refuses are tried as content
    // headers.
    foreach (var (key, value) in head.Headers) if (!string.Equals(key, "content-length", StringComparison.OrdinalIgnoreCase) && !string.Equals(key, "transfer-encoding", StringComparison.OrdinalIgnoreCase) && !message.Headers.TryAddWithoutValidation(key, value)) message.Content.Headers.TryAddWithoutValidation(key, value);
    return (message, persistent);
  }
}

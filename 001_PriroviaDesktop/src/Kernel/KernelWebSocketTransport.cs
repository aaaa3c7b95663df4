/*
 * Checks the controller origin and builds the native WebSocket channel and a bounded HTTP handler.
 * CreateFactory validates the origin once and derives the single channel URL it accepts. Each
 * factory call then checks the options and token before creating a Socket. Socket connects with
 * bearer, protocol and optional feature headers, reassembles text messages up to MaxBytes, and
 * posts its callbacks to the SynchronizationContext captured at construction. Outgoing text is
 * queued and drained by one writer loop, with the buffered byte count bounding pending output. The
 * retired flag stops every further callback once Finish or Fail has run.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;

namespace Prirovia.Desktop.Kernel;

/// <summary>Controller URL/header/bounded-message contract shared by the native WebSocket adapter.</summary>
public static partial class KernelWebSocketTransport {
  public const int MaxBytes = 98304;
  public const string FeaturesHeader = "X-Prirovia-Kernel-Features";
  public const string ProtocolHeader = "X-Prirovia-Protocol";
  public const string ProtocolValue = "rc=5;ws=2;ab=5";
  public const int HandshakeTimeoutMs = 12_000;
  /// <summary>
  /// One to 64 characters: a lowercase letter or digit, then lowercase letters, digits or hyphens;
  /// \z also rejects a trailing newline.
  /// </summary>
  [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}\\z")] private static partial Regex FeatureToken();
  /// <summary>
  /// Spaces, control characters and DEL are refused in the token, keeping the Authorization header
  /// a single value.
  /// </summary>
  [GeneratedRegex("[\\u0000-\\u0020\\u007f]")] private static partial Regex TokenForbidden();
  private static DesktopKernelException Invalid() => new("desktop-kernel-transport-unavailable");

  /// <summary>Joins the validated feature tokens into the features header value.</summary>
  private static string? FeatureHeader(IReadOnlyList<string>? features) {
    if (features is null) return null;
    // A list with more than 8 entries, or any null or malformed entry, throws instead of being
    // filtered.
    if (features.Count > 8 || features.Any(item => item is null || !FeatureToken().IsMatch(item))) throw Invalid();
    var value = string.Join(",", features);
    // An empty list gives "" and so no header. A joined value over 256 characters is also dropped
    // silently; for example, 8 tokens of 40 characters join to 327 characters.
    return value.Length is > 0 and <= 256 ? value : null;
  }

  /// <summary>Builds the exact controller URL and header contract; rejects insecure origins unless explicitly allowed for loopback tests.</summary>
  public static Func<KernelChannelTransportOptions, IKernelChannelTransport> CreateFactory(
    string signalOrigin, bool allowInsecureLoopbackForTests = false) {
    var origin = JsUrl.Parse(signalOrigin);
    // The origin must be a bare scheme, host and optional port. Plain http passes only when the
    // test flag is set and the host is a loopback literal.
    if (origin is null || origin.Pathname != "/" || origin.Username != "" || origin.Password != ""
      || origin.Search != "" || origin.Hash != ""
      || (origin.Protocol != "https:" && (!allowInsecureLoopbackForTests || origin.Protocol != "http:"
        || origin.Hostname is not ("127.0.0.1" or "[::1]")))) throw Invalid();
    // The port appears in the channel URL only when the origin spelled one out.
    var suffix = origin.Port == "" ? "" : ":" + origin.Port;
    var expectedUrl = (origin.Protocol == "https:" ? "wss://" : "ws://") + origin.Hostname + suffix + "/api/session-kernel/v1/channel";
    return input => {
      // The URL must match exactly, the signal must not be cancelled yet, and the token must be 32
      // to 512 characters long.
      if (input.Url != expectedUrl || input.Signal.IsCancellationRequested ||
          input.AccessToken is not { Length: >= 32 and <= 512 } || TokenForbidden().IsMatch(input.AccessToken))
        throw Invalid();
      // Features are checked on each call, so a bad list throws before any socket exists.
      return new Socket(new Uri(expectedUrl), input, FeatureHeader(input.Features));
    };
  }

  /// <summary>Transport adapter owns frame/message bounds and callback continuation affinity.</summary>
  private sealed class Socket : IKernelChannelTransport {
    private readonly KernelChannelTransportOptions input;
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Captured on the constructing thread, and used to marshal every callback back to it.
    /// </summary>
    private readonly SynchronizationContext? loop = SynchronizationContext.Current;
    private readonly CancellationTokenSource stop = new();
    private readonly CancellationTokenRegistration abort;
    private readonly Lock gate = new();
    private readonly Queue<byte[]> outbox = new();
    /// <summary>
    /// Counts bytes queued or in flight. Send adds to it and Write subtracts from it, on different
    /// threads.
    /// </summary>
    private long buffered;
    /// <summary>
    /// True while a Write loop owns the outbox. It is guarded by gate.
    /// </summary>
    private bool writing;
    private bool open;
    /// <summary>
    /// Volatile because the receive and write threads read it while the loop thread sets it.
    /// </summary>
    private volatile bool retired;

    public Socket(Uri url, KernelChannelTransportOptions input, string? features) {
      this.input = input;
      socket.Options.SetRequestHeader("Authorization", "Bearer " + input.AccessToken);
      socket.Options.SetRequestHeader(ProtocolHeader, ProtocolValue);
      if (features is not null) socket.Options.SetRequestHeader(FeaturesHeader, features);
      // WebSocket ping traffic resets the kernel's inactivity deadline; it is not media/control liveness.
      socket.Options.KeepAliveInterval = TimeSpan.Zero;
      // No per-message compression is offered in the handshake.
      socket.Options.DangerousDeflateOptions = null;
      abort = input.Signal.Register(() => Post(Close));
      // When the signal is already cancelled, no connect is started.
      if (input.Signal.IsCancellationRequested) Close(); else _ = Run(url);
    }

    private void Post(Action action) {
      // Runs inline when there is no captured context or the caller is already on it; otherwise it
      // posts.
      if (loop is null || SynchronizationContext.Current == loop) action();
      else loop.Post(_ => action(), null);
    }

    private async Task Run(Uri url) {
      try {
        using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
          // Linked to stop, so Close also aborts a pending connect. The scope ends after the
          // connect, so the timeout never applies to receives.
          handshake.CancelAfter(HandshakeTimeoutMs);
          await socket.ConnectAsync(url, handshake.Token).ConfigureAwait(false);
        }
        Post(() => {
          // Close may run between the connect finishing and this delegate running, so the state is
          // checked again here.
          if (retired || input.Signal.IsCancellationRequested) { Close(); return; }
          open = true;
          try { input.OnOpen(); } catch { Fail(); }
        });
        var chunk = new byte[16 * 1024];
        var message = new MemoryStream();
        while (!stop.IsCancellationRequested) {
          var received = await socket.ReceiveAsync(chunk, stop.Token).ConfigureAwait(false);
          if (received.MessageType == WebSocketMessageType.Close) { Post(Finish); return; }
          // A binary frame, or growth past MaxBytes, fails the channel. For example, 90000 bytes
          // already held plus a 16384-byte chunk makes 106384, which is over 98304.
          if (received.MessageType == WebSocketMessageType.Binary || message.Length + received.Count > MaxBytes) {
            Post(Fail); return;
          }
          message.Write(chunk, 0, received.Count);
          if (!received.EndOfMessage) continue;  // one envelope may span frames
          string text;
          // The strict decoder throws on invalid UTF-8 instead of substituting characters.
          // GetBuffer avoids a copy and is bounded by Length.
          try { text = new UTF8Encoding(false, true).GetString(message.GetBuffer(), 0, (int)message.Length); }
          catch (DecoderFallbackException) { Post(Fail); return; }
          // The text is already its own string, so reusing the buffer cannot affect the posted
          // delegate.
          message.SetLength(0);
          Post(() => {
            if (retired || input.Signal.IsCancellationRequested) return;
            try { input.OnMessage(text, false); } catch { Fail(); }
          });
        }
      } catch { Post(Fail); }
    }

    private void Finish() {
      if (retired) return;
      retired = true;
      // Disposing the registration means a later cancellation of the signal no longer posts Close.
      abort.Dispose();
      try { input.OnClose(); } catch { }
    }
    /// <summary>
    /// OnError runs first, then Close runs Finish, so OnClose follows OnError.
    /// </summary>
    private void Fail() { if (retired) return; try { input.OnError(); } catch { } finally { Close(); } }
    /// <summary>
    /// Reports infinity after retirement, so no caller sees room to send.
    /// </summary>
    public double BufferedAmount => retired ? double.PositiveInfinity : Interlocked.Read(ref buffered);

    public void Send(string? text) {
      var bytes = text is null ? null : Encoding.UTF8.GetBytes(text);
      // Pending output is capped at 2 × MaxBytes = 196608. For example, with 150000 bytes
      // buffered, a 50000-byte message is refused.
      if (retired || input.Signal.IsCancellationRequested || !open || socket.State != WebSocketState.Open || bytes is null
        || bytes.Length > MaxBytes || Interlocked.Read(ref buffered) + bytes.Length > MaxBytes * 2L) throw Invalid();
      Interlocked.Add(ref buffered, bytes.Length);
      // Only the sender that finds writing false starts a loop; the others just enqueue.
      lock (gate) { outbox.Enqueue(bytes); if (writing) return; writing = true; }
      _ = Write();
    }
    private async Task Write() {
      while (true) {
        byte[] next;
        // The empty check and the reset of writing happen under the same lock. A concurrent Send
        // therefore either has its item drained by this loop or starts a new one.
        lock (gate) { if (outbox.Count == 0) { writing = false; return; } next = outbox.Dequeue(); }
        try { await socket.SendAsync(next, WebSocketMessageType.Text, true, stop.Token).ConfigureAwait(false); }
        catch { Post(Fail); lock (gate) { outbox.Clear(); writing = false; return; } }
        finally { Interlocked.Add(ref buffered, -next.Length); }
      }
    }
    public void Close() { try { Finish(); } finally { try { stop.Cancel(); } catch (ObjectDisposedException) { } try { socket.Abort(); } catch { } } }
  }
}

/// <summary>Runs one HTTP request within a cancellation scope and timeout, buffering a size-limited response body.</summary>
public sealed class ScopedFetchHandler : HttpMessageHandler {
  /// <summary>
  /// The false argument leaves the inner handler undisposed when the invoker is disposed.
  /// </summary>
  private readonly HttpMessageInvoker invoker;
  private CancellationToken scope;
  /// <summary>
  /// Invoked at each checkpoint before and after every await.
  /// </summary>
  private Action current;
  private int timeoutMs;
  public const int MaxBodyBytes = 98304;

  public ScopedFetchHandler(HttpMessageHandler inner, CancellationToken scope, Action current, int timeoutMs) {
    this.scope = scope;
    this.current = current;
    this.timeoutMs = timeoutMs;
    invoker = new HttpMessageInvoker(inner, false);
  }

  private static DesktopKernelException Cancelled() => new("desktop-kernel-request-cancelled");

  protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
    current(); scope.ThrowIfCancellationRequested(); cancellationToken.ThrowIfCancellationRequested();
    using var abort = CancellationTokenSource.CreateLinkedTokenSource(scope, cancellationToken);
    // The timeout covers the whole exchange, both the send and the body read.
    abort.CancelAfter(timeoutMs);
    try {
      current(); scope.ThrowIfCancellationRequested();
      var pending = invoker.SendAsync(request, abort.Token);
      // A response that arrives after abort is disposed here, since nothing else will consume it.
      _ = pending.ContinueWith(task => {
        if (task.IsCompletedSuccessfully && abort.IsCancellationRequested) task.Result.Dispose();
      }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      HttpResponseMessage response;
      // Scope, caller and timeout cancellation all surface as the same request-cancelled
      // exception.
      try { response = await pending.WaitAsync(abort.Token); } catch when (abort.IsCancellationRequested) { throw Cancelled(); }
      using (response) {
        current(); if (abort.IsCancellationRequested) throw Cancelled();
        var body = new MemoryStream();
        try { await using var stream = await response.Content.ReadAsStreamAsync(abort.Token).WaitAsync(abort.Token);
          var buffer = new byte[16 * 1024];
          while (true) {
            var read = await stream.ReadAsync(buffer, abort.Token).AsTask().WaitAsync(abort.Token);
            current(); if (abort.IsCancellationRequested) throw Cancelled();
            if (read == 0) break;
            // A body larger than MaxBodyBytes throws unavailable instead of being truncated.
            if (body.Length + read > MaxBodyBytes) throw DesktopKernelContract.Unavailable();
            body.Write(buffer, 0, read);
          }
        } catch (OperationCanceledException) when (abort.IsCancellationRequested) { throw Cancelled(); }
        current(); if (abort.IsCancellationRequested) throw Cancelled();
        // The copy carries the buffered body, so it stays readable after the original response is
        // disposed by the using block.
        var result = new HttpResponseMessage(response.StatusCode) { ReasonPhrase = response.ReasonPhrase, RequestMessage = request, Version = response.Version };
        foreach (var header in response.Headers) result.Headers.TryAddWithoutValidation(header.Key, header.Value);
        // A 204 response gets no content. Content-Length is skipped because ByteArrayContent
        // computes its own.
        if (response.StatusCode != System.Net.HttpStatusCode.NoContent) {
          result.Content = new ByteArrayContent(body.ToArray());
          foreach (var header in response.Content.Headers)
            if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
              result.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        return result;
      }
    } finally { try { abort.Cancel(); } catch (ObjectDisposedException) { } }
  }

  protected override void Dispose(bool disposing) { if (disposing) invoker.Dispose(); base.Dispose(disposing); }
}

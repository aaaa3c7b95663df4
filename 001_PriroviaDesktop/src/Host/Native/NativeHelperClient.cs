/*
 * Runs a Windows helper executable as one long-lived child process and sends it requests as single
 * tab-separated lines on stdin, matching newline-delimited JSON replies on stdout by request id.
 * Callers use Run, which waits out a child still being terminated, rejects calls superseded by
 * Stop or a failure, and sends the request through RunPersistent. Every failure path goes through
 * FailChild, which drops the child, rejects all pending requests and bumps the lifecycle counter,
 * so the next request starts a fresh child. Observational commands made without a permission
 * callback fall back to NativeHelperOneShot, which starts the helper once per call and parses its
 * whole stdout.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Native;

public sealed class NativeHelperClient : INativeHelper
{
  /// <summary>
  /// Default per-request timeout in milliseconds; a timeout fails the whole child, not just the one
  /// request.
  /// </summary>
  public const int RequestTimeoutMs = 10_000;
  /// <summary>
  /// Only these commands may fall back to a one-shot process, and only when Run got no permission
  /// callback and the error was not a stop.
  /// </summary>
  public static readonly IReadOnlySet<string> ObservationalCommands = new HashSet<string>(StringComparer.Ordinal)
  {
    "list", "foreground-input-method", "input-method", "secure-desktop-status"
  };
  /// <summary>
  /// Guards OwnedChildren, which is shared by every client in the process so
  /// WaitForNativeHelperRetirement sees children started by any instance.
  /// </summary>
  private static readonly object OwnedGate = new();
  private static readonly HashSet<PrivateChildRetirement> OwnedChildren = new();
  /// <summary>
  /// Characters JsTrim strips from both ends of helper output.
  /// </summary>
  private static readonly char[] JsWhitespace = [.. new[]
  {
    9, 10, 11, 12, 13, 32, 160, 5760, 8192, 8193, 8194, 8195, 8196, 8197, 8198, 8199, 8200, 8201, 8202, 8232, 8233,
    8239, 8287, 12288, 65279
  }.Select(code => (char)code)];

  /// <summary>
  /// State of one in-flight request; Settle sets Settled once and disposes both timers, and the
  /// timer callbacks check Settled so they do nothing after a reply or rejection.
  /// </summary>
  private sealed class PendingRequest
  {
    public PendingRequest(TaskCompletionSource<JsonObject> completion, Func<bool>? current)
    {
      Completion = completion;
      Current = current;
    }

    public TaskCompletionSource<JsonObject> Completion { get; }
    public Func<bool>? Current { get; }
    public Timer? Timeout { get; set; }
    public Timer? Guard { get; set; }
    public bool Settled { get; set; }
  }

  private readonly string helperPath;
  private readonly Func<string, INativeHelperChild> start;
  private readonly Func<string, IReadOnlyList<string>, Task<JsonObject>> oneShot;
  private readonly int timeoutMs;
  private readonly Action<INativeHelperChild> terminate;
  private readonly bool waitForExit;
  private readonly object gate = new();
  /// <summary>
  /// In-flight requests keyed by request id; read and changed only while holding gate.
  /// </summary>
  private readonly Dictionary<long, PendingRequest> pending = new();
  private INativeHelperChild? child;
  /// <summary>
  /// Incremented by every Stop and FailChild, so Run can tell that the child it was waiting for was
  /// replaced or stopped.
  /// </summary>
  private int lifecycle;
  /// <summary>
  /// Set only when waitForExit is on: the terminated child and a task that completes when it exits,
  /// which the next Run waits on.
  /// </summary>
  private (INativeHelperChild Process, Task Exited)? retirement;
  /// <summary>
  /// Ids start at 1 because OnLine rejects any reply id of zero or less.
  /// </summary>
  private long nextRequestId = 1;
  private string lastError = "";

  public NativeHelperClient(string helperPath, NativeHelperOptions? options = null)
  {
    this.helperPath = helperPath;
    start = options?.Start ?? (path => new ProcessHelperChild(path, new[] { "serve" }));
    oneShot = options?.OneShot ?? NativeHelperOneShot.Run;
    timeoutMs = options?.TimeoutMs ?? RequestTimeoutMs;
    terminate = options?.Terminate ?? (child => child.Kill());
    waitForExit = options?.WaitForExit ?? false;
  }

  /// <summary>
  /// Snapshots the tracked children under the lock, then completes when each one's Wait(3000) task
  /// completes.
  /// </summary>
  public static Task WaitForNativeHelperRetirement()
  {
    PrivateChildRetirement[] children;
    lock (OwnedGate)
    {
      children = OwnedChildren.ToArray();
    }

    return Task.WhenAll(children.Select(child => child.Wait(3000)));
  }

  public bool IsPersistentConnected()
  {
    lock (gate)
    {
      return child != null && child.ExitCode == null;
    }
  }

  public string GetLastError()
  {
    lock (gate)
    {
      return lastError;
    }
  }

  public async Task<JsonObject> Run(IReadOnlyList<string> arguments, Func<bool>? allowed = null)
  {
    // A permission callback that throws counts as a denial.
    Func<bool>? current = allowed == null ? null : () =>
    {
      try { return allowed(); }
      catch { return false; }
    };

    if (arguments.Count == 0) {
      throw new InvalidOperationException("Windows helper command is required.");
    }

    int startedLifecycle;
    lock (gate)
    {
      // Snapshot taken before any awaiting so a Stop during the wait below is noticed.
      startedLifecycle = lifecycle;
    }

    try
    {
      if (current != null && !current())
      {
        throw new NativeHelperStoppedException("Native helper permission retired.");
      }

      Task? previous;
      lock (gate)
      {
        previous = retirement?.Exited;
      }
      if (previous != null)
      {
        // Waits up to 2500 ms for a child from an earlier termination to exit before another is
        // started.
        var winner = await Task.WhenAny(previous, Task.Delay(2500)).ConfigureAwait(false);
        if (!ReferenceEquals(winner, previous))
        {
          throw new NativeHelperStoppedException("Native helper cleanup is pending.");
        }
      }

      bool superseded;
      lock (gate)
      {
        superseded = lifecycle != startedLifecycle;
      }
      if (superseded || (current != null && !current()))
      {
        throw new NativeHelperStoppedException("Native helper permission retired.");
      }

      return await RunPersistent(arguments, current).ConfigureAwait(false);
    }
    catch (Exception error)
    {
      lock (gate)
      {
        // Recorded even when the one-shot fallback below then succeeds.
        lastError = error.Message;
      }

      // For example, Run(["list"]) with no callback falls back after the persistent child crashes,
      // while the same call with a callback, or any call after Stop, rethrows.
      bool observational = current == null && error is not NativeHelperStoppedException &&
        ObservationalCommands.Contains(arguments[0]);
      if (!observational)
      {
        throw;
      }

      return await oneShot(helperPath, arguments).ConfigureAwait(false);
    }
  }

  public void Stop()
  {
    lock (gate)
    {
      // Bumping lifecycle makes any Run still waiting on a retirement throw instead of starting a
      // new child.
      lifecycle++;
      var stopped = child;
      child = null;
      RejectPending(new NativeHelperStoppedException("Native helper stopped."));
      if (stopped != null && stopped.ExitCode == null)
      {
        Terminate(stopped);
      }
    }
  }

  public void Dispose()
  {
    Stop();
  }

  private void FailChild(INativeHelperChild failed, Exception error, bool exited = false)
  {
    lock (gate)
    {
      // Events from a child that has already been replaced are ignored.
      if (!ReferenceEquals(child, failed))
      {
        return;
      }

      lastError = error.Message;
      lifecycle++;
      child = null;
      RejectPending(error);
      // Skips killing when the caller already knows the process exited.
      if (!exited && failed.ExitCode == null)
      {
        Terminate(failed);
      }
    }
  }

  private void Terminate(INativeHelperChild target)
  {
    // Registers Finish on both Exit and Close and records the retirement before killing, so the
    // next Run waits for the real exit; callers hold gate, and Monitor's reentrancy lets Finish
    // run synchronously here.
    if (waitForExit && target.ExitCode == null)
    {
      var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      void Finish(int? _)
      {
        target.Exit -= Finish;
        target.Close -= Finish;
        lock (gate)
        {
          // Clears the retirement only if it still refers to this process and not a newer one.
          if (retirement is { } current && ReferenceEquals(current.Process, target))
          {
            retirement = null;
          }
        }
        exited.TrySetResult();
      }

      target.Exit += Finish;
      target.Close += Finish;
      retirement = (target, exited.Task);
      // Covers a process that exited before the handlers were attached.
      if (target.HasExited)
      {
        Finish(null);
      }
    }

    terminate(target);
  }

  /// <summary>
  /// Called under gate from RunPersistent; reuses a running child, otherwise fails the exited one
  /// first so its pending requests are rejected before a new child is started.
  /// </summary>
  private INativeHelperChild EnsureStarted()
  {
    if (child is { ExitCode: null } existing)
    {
      return existing;
    }
    if (child is { } exitedChild)
    {
      FailChild(exitedChild, new NativeHelperException($"Native helper exited ({exitedChild.ExitCode})."), true);
    }

    var started = start(helperPath);
    child = started;
    var observed = PrivateChildRetirement.Track(started);
    lock (OwnedGate)
    {
      OwnedChildren.Add(observed);
    }
    // Removes the child from the process-wide set once its exit task completes.
    _ = observed.Exited.ContinueWith(_ =>
    {
      lock (OwnedGate)
      {
        OwnedChildren.Remove(observed);
      }
    }, TaskScheduler.Default);
    started.StdinError += error => FailChild(started, error);
    started.StderrData += chunk =>
    {
      lock (gate)
      {
        if (!ReferenceEquals(child, started))
        {
          return;
        }
        // Keeps only the tail of the latest stderr chunk; a 1500-character chunk leaves its last
        // 1000 characters.
        var trimmed = JsTrim(chunk);
        lastError = trimmed.Length > 1000 ? trimmed[^1000..] : trimmed;
      }
    };
    started.Error += error => FailChild(started, error);
    started.Exit += code => FailChild(
      started,
      new NativeHelperException($"Native helper exited{(code == null ? "" : $" ({code})")}."),
      true);
    started.StdoutLine += line => OnLine(started, line);
    // Started only after every handler is attached so no early output or exit is missed.
    started.Begin();
    return started;
  }

  /// <summary>
  /// Each stdout line must be a JSON envelope with a positive integer requestId and a message; a
  /// malformed line fails the whole child, while an unknown id is ignored.
  /// </summary>
  private void OnLine(INativeHelperChild source, string line)
  {
    lock (gate)
    {
      if (!ReferenceEquals(child, source))
      {
        return;
      }

      try
      {
        var envelope = ParseJson(line);
        if (envelope == null)
        {
          throw new NativeHelperException("Cannot read properties of null (reading 'requestId')");
        }

        var requestIdValue = envelope is JsonObject envelopeObject ? JsJson.Num(envelopeObject["requestId"]) : null;
        if (!JsJson.IsInteger(requestIdValue) || requestIdValue <= 0)
        {
          throw new NativeHelperException("Native helper response is missing a request id.");
        }

        // Ids past the long range, or for requests already settled, are dropped silently.
        if (requestIdValue > long.MaxValue || !pending.TryGetValue((long)requestIdValue!.Value, out var request))
        {
          return;
        }

        // A reply arriving after permission was withdrawn fails the child instead of being
        // delivered.
        if (request.Current != null && !request.Current())
        {
          FailChild(source, new NativeHelperStoppedException("Native helper permission retired."));
          return;
        }

        var requestId = (long)requestIdValue.Value;
        // Parsed before removal, so an invalid message throws into the catch and FailChild rejects
        // this request together with the others.
        var message = ParseMessage(envelope["message"]);
        pending.Remove(requestId);
        Settle(request);
        request.Completion.TrySetResult(message);
      }
      catch (Exception error)
      {
        FailChild(source, error);
      }
    }
  }

  /// <summary>
  /// Writes "id\tcommand\targ..." plus a newline, with the command sent as is and each argument
  /// hex-encoded; for id 7 and ["input-method", "ab"] the line is "7\tinput-method\t6162".
  /// </summary>
  private Task<JsonObject> RunPersistent(IReadOnlyList<string> arguments, Func<bool>? current)
  {
    lock (gate)
    {
      var target = EnsureStarted();
      var requestId = nextRequestId++;
      var command = arguments[0];
      var request = new StringBuilder().Append(requestId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t').Append(command);
      for (var index = 1; index < arguments.Count; index++)
      {
        request.Append('\t').Append(EncodeArgument(arguments[index]));
      }

      var completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
      var pendingRequest = new PendingRequest(completion, current);
      pending[requestId] = pendingRequest;
      pendingRequest.Timeout = new Timer(_ =>
      {
        lock (gate)
        {
          if (pendingRequest.Settled)
          {
            return;
          }
        }
        FailChild(target, new NativeHelperException($"Native helper request timed out: {command}"));
      }, null, timeoutMs, Timeout.Infinite);
      if (current != null)
      {
        // Polls the permission callback every 20 ms while the request is open.
        pendingRequest.Guard = new Timer(_ =>
        {
          lock (gate)
          {
            if (pendingRequest.Settled)
            {
              return;
            }
          }
          if (!current())
          {
            FailChild(target, new NativeHelperStoppedException("Native helper permission retired."));
          }
        }, null, 20, 20);
      }

      // Checked again after registration so that FailChild rejects this request too and the
      // returned task ends faulted.
      if (current != null && !current())
      {
        FailChild(target, new NativeHelperStoppedException("Native helper permission retired."));
        return completion.Task;
      }
      try
      {
        target.Write(request.Append('\n').ToString(), error =>
        {
          if (error == null) return;
          lock (gate)
          {
            // A write error is ignored once the child was replaced or this request has already
            // settled.
            if (!ReferenceEquals(child, target) || !pending.ContainsKey(requestId)) return;
          }
          FailChild(target, error);
        });
      }
      catch (Exception error)
      {
        FailChild(target, error);
      }

      return completion.Task;
    }
  }

  /// <summary>
  /// Callers hold gate; each request is settled before being faulted so its timers cannot fire
  /// afterwards.
  /// </summary>
  private void RejectPending(Exception error)
  {
    foreach (var request in pending.Values)
    {
      Settle(request);
      request.Completion.TrySetException(error);
    }
    pending.Clear();
  }

  private static void Settle(PendingRequest request)
  {
    request.Settled = true;
    request.Timeout?.Dispose();
    request.Guard?.Dispose();
  }

  public static string EncodeArgument(string value)
  {
    // Lowercase hex of the UTF-8 bytes, so tabs and newlines in arguments cannot break the line
    // framing; "é" becomes "c3a9".
    return Convert.ToHexStringLower(Encoding.UTF8.GetBytes(value));
  }

  /// <summary>
  /// Turns parser exceptions into NativeHelperException flagged as JSON errors.
  /// </summary>
  internal static JsonNode? ParseJson(string text)
  {
    try
    {
      return JsJson.Parse(text);
    }
    catch (Exception error) when (error is System.Text.Json.JsonException or DecoderFallbackException or
      ArgumentException or InvalidOperationException)
    {
      throw new NativeHelperException(error.Message, json: true);
    }
  }

  /// <summary>
  /// Accepts either an object or a string holding JSON, and requires protocolVersion 1, a string
  /// type and an object or array payload.
  /// </summary>
  public static JsonObject ParseMessage(JsonNode? value)
  {
    var parsed = value is JsonValue { } text && text.GetValueKind() == System.Text.Json.JsonValueKind.String
      ? ParseJson(JsTrim(text.GetValue<string>()))
      : value;
    if (parsed is not JsonObject payload || JsJson.Num(payload["protocolVersion"]) != 1
      || JsJson.Str(payload["type"]) == null || payload["payload"] is not (JsonObject or JsonArray))
    {
      throw new NativeHelperException("Native helper returned an invalid protocol message.");
    }

    return payload;
  }

  internal static string JsTrim(string value)
  {
    return value.Trim(JsWhitespace);
  }
}

/// <summary>
/// Starts the helper once per call as a separate process and parses its entire stdout as one
/// protocol message.
/// </summary>
public static class NativeHelperOneShot
{
  public static async Task<JsonObject> Run(string helperPath, IReadOnlyList<string> arguments)
  {
    // Ten second timeout and an 8 MiB stdout limit.
    var (stdout, error) = await Capture(helperPath, arguments, 10_000, 8 * 1024 * 1024).ConfigureAwait(false);
    if (error == null)
    {
      return NativeHelperClient.ParseMessage(JsonValue.Create(stdout));
    }
    // Even after a failure or timeout, non-blank stdout is parsed, and ParseMessage throws if it
    // is not a valid message.
    if (NativeHelperClient.JsTrim(stdout).Length > 0)
    {
      return NativeHelperClient.ParseMessage(JsonValue.Create(stdout));
    }
    throw error;
  }

  public static async Task<string> Text(string executable, IReadOnlyList<string> arguments, int timeoutMs, int maxBuffer, CancellationToken abort = default)
  {
    var (stdout, error) = await Capture(executable, arguments, timeoutMs, maxBuffer, abort).ConfigureAwait(false);
    if (error != null) throw error;
    return stdout;
  }

  /// <summary>
  /// Returns the stdout captured so far together with an error instead of throwing, so callers can
  /// decide whether partial output is usable.
  /// </summary>
  private static async Task<(string Stdout, NativeHelperException? Error)> Capture(string executable, IReadOnlyList<string> arguments, int timeoutMs, int maxBuffer, CancellationToken abort = default)
  {
    if (abort.IsCancellationRequested)
    {
      return ("", new NativeHelperException("The operation was aborted", code: "ABORT_ERR"));
    }
    var startInfo = new ProcessStartInfo(executable)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      StandardOutputEncoding = new UTF8Encoding(false),
      StandardErrorEncoding = new UTF8Encoding(false)
    };
    foreach (var argument in arguments)
    {
      startInfo.ArgumentList.Add(argument);
    }
    Process process;
    try
    {
      process = Process.Start(startInfo) ?? throw new NativeHelperException("spawn failed", code: "ENOENT");
    }
    catch (System.ComponentModel.Win32Exception error)
    {
      return ("", new NativeHelperException(error.Message, code: "ENOENT"));
    }

    using (process)
    {
      try
      {
        // Closing stdin gives the child end-of-input right away.
        process.StandardInput.Close();
      }
      catch (IOException)
      {
      }
      var buffer = new StringBuilder();
      var overflow = false;
      var read = Task.Run(async () =>
      {
        var chunk = new char[4096];
        long bytes = 0;
        int count;
        while ((count = await process.StandardOutput.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
          buffer.Append(chunk, 0, count);
          // The limit counts UTF-8 bytes of the decoded text, not characters.
          bytes += Encoding.UTF8.GetByteCount(chunk, 0, count);
          if (bytes > maxBuffer)
          {
            overflow = true;
            Kill(process);
            break;
          }
        }
      });
      var drainError = process.StandardError.ReadToEndAsync();
      // Ends on the first of: output read and process exited, the timeout elapsing, or the abort
      // token cancelling the delay.
      await Task.WhenAny(Task.WhenAll(read, process.WaitForExitAsync()), Task.Delay(timeoutMs, abort)).ConfigureAwait(false);
      if (overflow || !read.IsCompleted || !process.HasExited)
      {
        Kill(process);
        // Gives the reader up to one second to finish after the kill so the returned buffer is as
        // complete as possible.
        await Task.WhenAny(read, Task.Delay(1000)).ConfigureAwait(false);
        if (!overflow && abort.IsCancellationRequested)
        {
          return (buffer.ToString(), new NativeHelperException("The operation was aborted", code: "ABORT_ERR"));
        }
        var message = overflow ? "stdout maxBuffer length exceeded" : $"Command failed: {executable} (timed out)";
        return (buffer.ToString(), new NativeHelperException(message, code: overflow ? "ERR_CHILD_PROCESS_STDIO_MAXBUFFER" : "ETIMEDOUT"));
      }

      // Stderr is read only so the pipe is drained; its text is discarded.
      try
      {
        await drainError.ConfigureAwait(false);
      }
      catch (IOException)
      {
      }
      return process.ExitCode == 0
        ? (buffer.ToString(), null)
        : (buffer.ToString(), new NativeHelperException(
          $"Command failed: {executable} (exit {process.ExitCode})", process.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
  }

  private static void Kill(Process process)
  {
    try { process.Kill(); } catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
  }
}

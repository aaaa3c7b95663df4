/*
 * Speaks a length-prefixed JSON protocol with a supervisor over a pair of streams. A background
 * thread reads raw chunks and posts them to the synchronization context captured at construction,
 * where frames are reassembled, parsed and dispatched. Outgoing frames queue to a single writer
 * task. The first message must be a Bootstrap within ten seconds; after it, Reply messages
 * complete pending Calls by id, Event messages go to OnEvent, and Stop closes the pipe. Any
 * malformed frame or stream failure calls Close, which fails the bootstrap and every pending call.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed class HostServiceSupervisorPipe
{
	public static readonly string[] Operations =
	[ "sign-access", "sign-session", "media-start", "media-offer", "media-ice", "media-stop",
		"media-reply", "media-renew", "media-profile", "media-relay-credential",
		"input", "input-boundary", "input-context" ];
	/// <summary>
	/// Throws on invalid UTF-8 instead of substituting replacement characters, so a corrupted body
	/// is rejected.
	/// </summary>
	private static readonly UTF8Encoding Fatal = new(false, true);
	public const int MaxFrame = 96 * 1024;
	public const int BootstrapTimeoutMs = 10_000;
	public const int CallTimeoutMs = 5_000;
	public const int MaxPending = 32;
	/// <summary>
	/// Caps the bytes queued but not yet flushed; Send refuses once the backlog exceeds it.
	/// </summary>
	private const int MaxWritable = 256 * 1024;
	/// <summary>
	/// 2^53 − 1, the largest integer a double holds exactly; request ids stop before reaching it.
	/// </summary>
	internal const long MaxSafeInteger = 9_007_199_254_740_991;
	private readonly Stream input, output;
	private readonly List<byte> buffered = [];
	private readonly Dictionary<long, (Action<JsonNode?>, Action)> pending = [];
	private readonly CancellationTokenSource lifetime = new();
	private readonly TaskCompletionSource<JsonObject> bootstrap = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly Channel<byte[]> writes = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
	private readonly SynchronizationContext? loop;
	/// <summary>
	/// writable counts queued frame bytes and is updated with Interlocked because the writer task
	/// runs off the loop.
	/// </summary>
	private long nextId, writable;
	private bool bootstrapped;
	private Action? deadline;
	public Action<JsonObject>? OnEvent { get; set; }
	public CancellationToken Signal => lifetime.Token;
	public bool Aborted => lifetime.IsCancellationRequested;
	public Task<JsonObject> Bootstrap => bootstrap.Task;
	public HostServiceSupervisorPipe(Stream input, Stream output)
	{
		this.input = input;
		this.output = output;
		// Received data and closes run on this context. When there is none, Post runs actions
		// inline on the calling thread.
		loop = SynchronizationContext.Current;
		// Observes the fault so a failed bootstrap that nobody awaits does not surface as an
		// unobserved task exception.
		bootstrap.Task.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
		// The returned action cancels the timer. It is invoked and cleared when the bootstrap
		// arrives or on Close.
		deadline = KernelLoop.Timeout(Close, BootstrapTimeoutMs);
		new Thread(ReadLoop) { IsBackground = true, Name = "prirovia-host-service-stdin" }.Start();
		_ = Task.Run(WriteLoop);
	}
	private void Post(Action action)
	{
		if (loop is null) action(); else loop.Post(_ => action(), null);
	}
	private void ReadLoop()
	{
		var chunk = new byte[64 * 1024];
		try
		{
			for (;;)
			{
				var read = input.Read(chunk, 0, chunk.Length);
				if (read <= 0) break;
				// Copied because chunk is reused by the next Read before the posted Receive runs.
				var data = chunk.AsSpan(0, read).ToArray();
				Post(() => Receive(data));
			}
		}
		catch { }
		// End of stream and a read error both close the pipe.
		Post(Close);
	}
	private async Task WriteLoop()
	{
		try
		{
			await foreach (var frame in writes.Reader.ReadAllAsync())
			{
				if (Aborted) break;
				await output.WriteAsync(frame);
				await output.FlushAsync();
				// Bytes are subtracted only after the flush, so a stalled output keeps the backlog
				// counted.
				Interlocked.Add(ref writable, -frame.Length);
			}
		}
		catch
		{ Post(Close); }
	}
	private void Receive(byte[] data)
	{
		if (Aborted) return;
		try
		{
			// Caps one chunk at two frames and the reassembly buffer at three, i.e. 3 × 96 KiB =
			// 294,912 bytes.
			if (data.Length > MaxFrame * 2 || buffered.Count + data.Length > MaxFrame * 3) throw new InvalidDataException();
			buffered.AddRange(data);
			while (buffered.Count >= 4)
			{
				var span = CollectionsMarshal.AsSpan(buffered);
				// The prefix is read in the machine's native byte order through BitConverter,
				// matching how Send writes it.
				var length = BitConverter.ToUInt32(span[..4]);
				if (length == 0 || length > MaxFrame) throw new InvalidDataException();
				if (buffered.Count < 4 + length) break;
				var raw = Fatal.GetString(span.Slice(4, (int)length)); if (raw.Length > 0 && raw[0] == '\uFEFF') raw = raw[1..];
				var root = JsJson.Parse(raw);
				buffered.RemoveRange(0, 4 + (int)length);
				if (root is not JsonObject message || !HostJs.Is(message["version"], 1)) throw new InvalidDataException();
				var type = message["type"];
				if (!bootstrapped)
				{
					if (!JsJson.HasExactKeys(message, "version", "type", "baseUrl", "identity", "certificate") || !HostJs.Is(type, "Bootstrap") || JsJson.Str(message["baseUrl"]) is null) throw new InvalidDataException();
					bootstrapped = true;
					deadline?.Invoke();
					deadline = null;
					bootstrap.TrySetResult(message);
				}
				else if (HostJs.Is(type, "Reply"))
				{
					// The id must be a safe integer between 1 and the last id issued. A valid id
					// with no pending entry, because the call already timed out or was cancelled,
					// is skipped rather than treated as an error.
					if (!JsJson.HasExactKeys(message, "version", "type", "id", "ok", "value") || JsJson.Num(message["id"]) is not { } replyId || !JsJson.IsSafeInteger(replyId) || replyId < 1 || replyId > nextId || JsJson.Bool(message["ok"]) is not { } ok) throw new InvalidDataException();
					if (!pending.TryGetValue((long)replyId, out var call)) continue;
					if (ok) call.Item1(message["value"]); else call.Item2();
				}
				else if (HostJs.Is(type, "Event"))
				{
					if (!JsJson.HasExactKeys(message, "version", "type", "generation", "event", "value") || JsJson.Num(message["generation"]) is not { } generation || !JsJson.IsSafeInteger(generation) || generation < 1 || JsJson.Str(message["event"]) is null) throw new InvalidDataException();
					OnEvent?.Invoke(message);
				}
				else if (HostJs.Is(type, "Stop") && JsJson.HasExactKeys(message, "version", "type"))
				{
					Close();
					return;
				}
				else throw new InvalidDataException();
				// A reply callback or event handler may have closed the pipe, so the remaining
				// buffered frames are dropped.
				if (Aborted) return;
			}
		}
		catch
		{ Close(); }
	}
	public void Send(JsonObject value)
	{
		// The backlog is checked before this frame is added, so one frame may push the total past
		// MaxWritable; the next Send then fails.
		if (Aborted || Interlocked.Read(ref writable) > MaxWritable) throw new InvalidOperationException("host-service-supervisor-closed");
		var body = JsJson.StringifyUtf8(value);
		if (body.Length == 0 || body.Length > MaxFrame) throw new InvalidOperationException("host-service-supervisor-frame-invalid");
		var frame = new byte[body.Length + 4];
		BitConverter.TryWriteBytes(frame.AsSpan(0, 4), (uint)body.Length);
		body.CopyTo(frame, 4);
		Interlocked.Add(ref writable, frame.Length);
		if (!writes.Writer.TryWrite(frame)) throw new InvalidOperationException("host-service-supervisor-closed");
	}
	public Task<JsonNode?> Call(string operation, JsonNode? value, CancellationToken abort = default)
	{
		// Fails fast when closed, already cancelled, at 32 outstanding calls, or once ids are
		// exhausted.
		if (Aborted || abort.IsCancellationRequested || pending.Count >= MaxPending || nextId >= MaxSafeInteger)
			return Task.FromException<JsonNode?>(new InvalidOperationException("host-service-supervisor-unavailable"));
		var id = ++nextId;
		var result = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
		Action? timer = null;
		var registration = default(CancellationTokenRegistration);
		var finished = false;
		// Runs at most once. Timeout, reply, failure reply, cancellation and send failure all
		// funnel here to stop the timer, drop the registration and remove the pending entry. A
		// successful reply arriving after close or cancellation still fails the task.
		void Complete(bool ok, JsonNode? reply)
		{
			if (finished) return;
			finished = true;
			timer?.Invoke();
			registration.Dispose();
			pending.Remove(id);
			if (ok && !Aborted && !abort.IsCancellationRequested) result.TrySetResult(reply);
			else result.TrySetException(new InvalidOperationException("host-service-supervisor-operation-failed"));
		}
		timer = KernelLoop.Timeout(() => Complete(false, null), CallTimeoutMs);
		pending[id] = (reply => Complete(true, reply), () => Complete(false, null));
		// Cancellation is posted to the loop so the completion runs on the same context as
		// Receive.
		if (abort.CanBeCanceled) registration = abort.Register(() => Post(() => Complete(false, null)));
		// The value is deep-cloned because a JsonNode can belong to only one parent.
		try { Send(new JsonObject { ["version"] = 1, ["type"] = "Request", ["id"] = id, ["operation"] = operation, ["value"] = value?.DeepClone() }); }
		catch { Complete(false, null); }
		return result.Task;
	}
	public void Close()
	{
		if (Aborted) return;
		lifetime.Cancel();
		deadline?.Invoke();
		deadline = null;
		buffered.Clear();
		bootstrap.TrySetException(new InvalidOperationException("host-service-supervisor-unavailable"));
		// Copied first because each failure callback removes its own entry from pending while the
		// loop runs.
		foreach (var call in pending.Values.ToArray()) call.Item2();
		pending.Clear();
		writes.Writer.TryComplete();
		PrivateChildEvents.DisposeOffLoop(input);
		PrivateChildEvents.DisposeOffLoop(output);
	}
}

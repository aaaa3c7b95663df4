using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Prirovia.Desktop.Host.Lan;

// Minimal HTTP/1.1 server bound to one address. It speaks the subset our
// protocol uses — JSON bodies, keep-alive, long-lived SSE streams — and
// nothing else: no TLS, chunked responses, upgrades or compression. Bounded
// connection count mitigates Slowloris and resource exhaustion; every read has
// a deadline.
//
// Request bodies: handlers receive headers plus a LanHttpBody and read it
// with ReadAll (or decline to read it, in which case the server drains what
// remains before keeping the connection alive).
internal sealed class LanHttpServer
{
	private readonly Func<LanHttpRequest, Task<LanHttpResponse>> handler;
	private readonly Settings settings;
	private const int MaxHeaderBytes = 16 * 1024;

	// Immutable configuration. The server is single-use: Listen binds it and
	// Close terminates it for good; there is no restart path.
	public sealed record Settings(
		int? MaxConnections = null,
		int RequestTimeoutMs = 300_000,
		int HeadersTimeoutMs = 60_000,
		int KeepAliveTimeoutMs = 5_000);

	private readonly object gate = new();
	private readonly CancellationTokenSource closing = new();
	private readonly List<Connection> connections = [];
	private TcpListener? listener;
	private Task? acceptLoop;
	private volatile bool listening;

	public LanHttpServer(Func<LanHttpRequest, Task<LanHttpResponse>> handler, Settings settings)
	{
		this.handler = handler;
		this.settings = settings;
	}

	// The kernel-assigned port once listening; null before then or after
	// Close.
	public int? Port
	{
		get
		{
			if (!listening)
			{
				return null;
			}
			return listener?.LocalEndpoint is IPEndPoint endpoint ? endpoint.Port : null;
		}
	}

	public void Listen(string host, int port)
	{
		// Pin the address family to the parsed host: dual-stack Listen would
		// let a v4 bind also accept v6 connections, and downstream trust logic
		// must be able to trust the reported family.
		var bound = new TcpListener(IPAddress.Parse(host), port);
		// A backlog of 511 lets that many completed handshakes queue in the kernel while the
		// accept loop is busy; the connection cap is applied only after accept.
		bound.Start(backlog: 511);
		listener = bound;
		listening = true;
		acceptLoop = AcceptLoop(bound);
	}

	// Stop accepting, shut down every connection and wait for it to finish.
	public async Task Close()
	{
		Task[] active;
		lock (gate)
		{
			listening = false;
			if (!closing.IsCancellationRequested)
			{
				closing.Cancel();
			}
			listener?.Stop();
			// Snapshot under the lock: Serve removes finished connections from the list, so it
			// cannot be enumerated after the lock is released.
			active = connections.Select(connection => connection.Task).ToArray();
		}
		if (acceptLoop is not null)
		{
			try { await acceptLoop; } catch { /* already failed */ }
		}
		try { await Task.WhenAll(active); } catch { /* already failed */ }
	}

	private async Task AcceptLoop(TcpListener listening)
	{
		while (!closing.IsCancellationRequested)
		{
			TcpClient client;
			try
			{
				client = await listening.AcceptTcpClientAsync(closing.Token);
			}
			catch
			{
				break;
			}
			lock (gate)
			{
				// Close() can cancel between AcceptTcpClientAsync returning the
				// client and us reaching here; never start a connection once
				// shutdown has begun. Also enforce any configured cap.
				if (closing.IsCancellationRequested || settings.MaxConnections is { } cap && connections.Count >= cap)
				{
					// Over the cap the socket is accepted and closed at once, so the client sees a
					// reset or EOF rather than a queued connect.
					client.Dispose();
					continue;
				}
				var connection = new Connection(client);
				connections.Add(connection);
				// Assigned inside the lock so Close never snapshots a connection whose Task is
				// still the placeholder; Serve yields first and removes itself only after this
				// assignment.
				connection.Task = Serve(connection);
			}
		}
	}

	private sealed class Connection(TcpClient client)
	{
		public readonly TcpClient Client = client;
		public Task Task = Task.CompletedTask;
	}

	// Buffered CRLF line / byte reader with a deadline-aware idle wait.
	internal sealed class Reader(NetworkStream stream)
	{
		private readonly byte[] buffer = new byte[8192];
		private int start;
		private int end;

		public int Buffered
		{
			get => end - start;
		}

		// Wait until at least one byte is available (used to idle on keep-alive).
		// Returns false on EOF, error or cancellation.
		public async Task<bool> WaitForData(CancellationToken cancellation)
		{
			if (Buffered > 0)
			{
				return true;
			}
			try
			{
				return await Fill(cancellation);
			}
			catch
			{
				return false;
			}
		}

		private async Task<bool> Fill(CancellationToken cancellation)
		{
			if (start == end)
			{
				start = end = 0;
			}
			if (end == buffer.Length)
			{
				// Compact only when the tail is full; unread bytes move to the front so ReadAsync
				// always gets a non-empty slice. A full 8192-byte unread window would leave
				// nothing to read into, but ReadLine consumes bytes before each Fill.
				Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
				end -= start;
				start = 0;
			}
			int read = await stream.ReadAsync(buffer.AsMemory(end), cancellation);
			if (read == 0)
			{
				return false;
			}
			end += read;
			return true;
		}

		// CRLF-terminated line without the CRLF, or null on EOF, error, or
		// when budget bytes pass without a terminator. The response body below
		// is deliberately framed by Content-Length only: it is our own JSON
		// payload, so there is no reason to carry chunked framing here; the
		// request side goes through LanHttpBody, which does speak chunked.
		public async Task<string?> ReadLine(int budget, CancellationToken cancellation)
		{
			var line = new List<byte>();
			try
			{
				while (true)
				{
					if (Buffered == 0 && !await Fill(cancellation))
					{
						return null;
					}
					int lf = Array.IndexOf(buffer, (byte)'\n', start, end - start);
					int take = lf >= 0 ? lf - start : end - start;
					// Bytes already scanned are moved into the line and consumed, so a line longer
					// than the 8192-byte buffer still works and the budget check sees the full
					// length.
					line.AddRange(buffer.AsSpan(start, take).ToArray());
					if (line.Count > budget)
					{
						return null;
					}
					if (lf >= 0)
					{
						start = lf + 1;
						// The LF must be preceded by CR; a bare LF makes the whole line invalid
						// rather than being accepted as a terminator.
						if (line.Count == 0 || line[^1] != '\r')
						{
							return null;
						}
						line.RemoveAt(line.Count - 1);
						// Latin-1 maps each byte to one char, so line.Length equals the byte count
						// that ReadHead subtracts from its budget.
						return System.Text.Encoding.Latin1.GetString([.. line]);
					}
					start = end;
				}
			}
			catch
			{
				return null;
			}
		}

		// Next chunk of up to count bytes, or null on EOF/error. Empty array
		// only if count <= 0, never EOF.
		public async Task<byte[]?> ReadSome(int count, CancellationToken cancellation)
		{
			try
			{
				if (Buffered == 0 && !await Fill(cancellation))
				{
					return null;
				}
				int take = Math.Min(count, Buffered);
				byte[] data = buffer.AsSpan(start, take).ToArray();
				start += take;
				return data;
			}
			catch
			{
				return null;
			}
		}
	}

	private async Task Serve(Connection connection)
	{
		// Yield so Serve's synchronous start does not run while AcceptLoop holds the gate lock.
		await Task.Yield();
		try
		{
			using var client = connection.Client;
			client.NoDelay = true;
			var stream = client.GetStream();
			var reader = new Reader(stream);
			string remote = client.Client.RemoteEndPoint is IPEndPoint endpoint
				? endpoint.Address.IsIPv4MappedToIPv6 ? "::ffff:" + endpoint.Address.MapToIPv4() : endpoint.Address.ToString()
				: "unknown";
			bool first = true;
			while (true)
			{
				// Idle wait between requests (keep-alive). A client that never
				// sends its first byte is cut off at HeadersTimeoutMs; followers
				// get the shorter keep-alive idle limit.
				using (var idle = CancellationTokenSource.CreateLinkedTokenSource(closing.Token))
				{
					// Example with defaults: 60 s for the first byte of a new connection, then 5 s
					// idle between later requests; Close cancels either wait at once.
					idle.CancelAfter(first ? settings.HeadersTimeoutMs : settings.KeepAliveTimeoutMs);
					if (!await reader.WaitForData(idle.Token))
					{
						return;
					}
				}
				first = false;
				// RequestTimeoutMs bounds the entire request — headers, body
				// and the handler's response — as well as the header phase.
				using var requestDeadline = new CancellationTokenSource(settings.RequestTimeoutMs);
				// The header deadline is linked to the request deadline, so whichever is shorter
				// wins, e.g. 60 s for headers within a 300 s overall limit.
				using var headersDeadline = CancellationTokenSource.CreateLinkedTokenSource(requestDeadline.Token);
				headersDeadline.CancelAfter(settings.HeadersTimeoutMs);
				var head = await ReadHead(reader, headersDeadline.Token);
				if (head is null)
				{
					return;
				}
				var (method, url, version, headers) = head.Value;
				var body = LanHttpBody.Create(reader, headers, requestDeadline.Token);
				if (body is null)
				{
					return; // malformed body framing cannot keep alive
				}
				bool keepAlive = KeepAlive(version, headers);
				if (version == "1.1" && headers.Any(pair => pair.Key.Equals("expect", StringComparison.OrdinalIgnoreCase) && pair.Value.Equals("100-continue", StringComparison.OrdinalIgnoreCase)))
				{
					await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), requestDeadline.Token);
				}
				var request = new LanHttpRequest { Method = method, Url = url, Headers = headers, RemoteAddress = remote, Body = body };
				LanHttpResponse response;
				try
				{
					response = await handler(request);
				}
				catch
				{
					return; // treat handler failure as a dropped connection
				}
				// A response produced after the deadline is discarded and the connection dropped,
				// even if the handler finished successfully.
				if (requestDeadline.IsCancellationRequested)
				{
					return; // the whole-request deadline has passed either way
				}
				if (body.Failed)
				{
					return; // body failures during a handler are fatal, period
				}
				if (closing.IsCancellationRequested)
				{
					keepAlive = false; // finish self-terminating responses on a socket we are about to tear down
				}
				// The write uses no token, so a slow client is not bound by the request deadline
				// here.
				await stream.WriteAsync(Serialize(response, method == "HEAD", keepAlive), default);
				if (!keepAlive)
				{
					return;
				}
				// Drain runs only after the response is sent and only when keeping alive; leftover
				// body bytes would otherwise be parsed as the next request line.
				if (!await body.Drain())
				{
					return; // drain failed: unread bytes would break keep-alive framing
				}
			}
		}
		catch
		{
			// write failure, aborted read, or protocol violation: drop
		}
		finally
		{
			lock (gate)
			{
				connections.Remove(connection);
			}
		}
	}

	private static bool KeepAlive(string version, IReadOnlyList<KeyValuePair<string, string>> headers)
	{
		string[] tokens = headers
			.Where(pair => pair.Key.Equals("connection", StringComparison.OrdinalIgnoreCase))
			.SelectMany(pair => pair.Value.Split(','))
			.Select(token => token.Trim().ToLowerInvariant())
			.ToArray();
		// HTTP/1.1 defaults to persistent unless "close" is listed; HTTP/1.0 persists only when
		// "keep-alive" is listed explicitly.
		return version == "1.1" ? !tokens.Contains("close") : tokens.Contains("keep-alive");
	}

	private byte[] Serialize(LanHttpResponse response, bool head, bool keepAlive)
	{
		var builder = new System.Text.StringBuilder();
		builder.Append(CultureInfo.InvariantCulture, $"HTTP/1.1 {response.Status} {ReasonPhrase(response.Status)}\r\n");
		foreach (var (name, value) in response.Headers)
		{
			builder.Append(name).Append(": ").Append(value).Append("\r\n");
		}
		builder.Append("Date: ").Append(DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture)).Append("\r\n");
		if (keepAlive)
		{
			// Integer division: a 5000 ms limit advertises timeout=5, and anything under 1000 ms
			// advertises timeout=0.
			builder.Append("Connection: keep-alive\r\n").Append("Keep-Alive: timeout=").Append((settings.KeepAliveTimeoutMs / 1000).ToString(CultureInfo.InvariantCulture)).Append("\r\n");
		}
		else
		{
			builder.Append("Connection: close\r\n");
		}
		// A handler-set Content-Length is trusted as is; otherwise it is the body length, which is
		// sent even for HEAD, where the body is omitted.
		if (!response.Headers.Any(pair => pair.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)))
		{
			builder.Append("Content-Length: ").Append(response.Body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
		}
		builder.Append("\r\n");
		byte[] header = System.Text.Encoding.Latin1.GetBytes(builder.ToString());
		if (!head)
		{
			return [.. header, .. response.Body];
		}
		return header;
	}

	// Only these are valid HTTP/1.1 methods we accept; anything else is a
	// malformed request, not a counterfeit method.
	private static readonly HashSet<string> Methods = new(StringComparer.Ordinal)
	{
		"DELETE", "GET", "HEAD", "POST", "PUT", "CONNECT", "OPTIONS", "TRACE", "COPY",
		"LOCK", "MKCOL", "MOVE", "PROPFIND", "PROPPATCH", "SEARCH", "UNLOCK", "BIND",
		"REBIND", "UNBIND", "ACL", "REPORT", "MKACTIVITY", "CHECKOUT", "MERGE",
		"M-SEARCH", "NOTIFY", "SUBSCRIBE", "UNSUBSCRIBE", "PATCH", "PURGE", "MKCALENDAR",
		"LINK", "UNLINK", "SOURCE", "QUERY",
	};

	// A token per RFC 9110: printable ASCII except separators. Obs-text bytes
	// are not token characters, so a header name carrying one is malformed.
	private static bool IsToken(string text)
	{
		// Chars are compared as UTF-16 code units; since lines are decoded as Latin-1, bytes 0x80
		// and above fail the c < 127 test.
		return text.Length > 0 && text.All(c => c < 127 && c > ' ' && !"()<>@,;:\\\"/[]?={}".Contains(c));
	}

	// Request line plus headers (CRLF per line). Bare-LF line endings are
	// rejected: they are a classic request-smuggling vector and no client of
	// this protocol produces them.
	private static async Task<(string Method, string Url, string Version, List<KeyValuePair<string, string>> Headers)?> ReadHead(Reader reader, CancellationToken deadline)
	{
		int budget = MaxHeaderBytes;
		string? line = await reader.ReadLine(budget, deadline);
		if (line is null)
		{
			return null;
		}
		// Each line costs its length plus the two CRLF bytes, so request line and headers share
		// one 16 KiB total rather than 16 KiB per line.
		budget -= line.Length + 2;
		var parts = line.Split(' ');
		// Splitting on single spaces means a double space or tab in the request line yields the
		// wrong part count and is rejected.
		if (parts.Length != 3 || !Methods.Contains(parts[0]) || parts[1].Length == 0 || parts[2] is not ("HTTP/1.1" or "HTTP/1.0"))
		{
			return null;
		}
		var headers = new List<KeyValuePair<string, string>>();
		while (true)
		{
			line = await reader.ReadLine(budget, deadline);
			if (line is null)
			{
				return null;
			}
			budget -= line.Length + 2;
			if (line.Length == 0)
			{
				break;
			}
			int colon = line.IndexOf(':');
			if (colon <= 0 || !IsToken(line[..colon]))
			{
				return null;
			}
			string value = line[(colon + 1)..].Trim(' ', '\t');
			// Control characters other than tab, and DEL, are rejected in values; obs-text (0x80
			// to 0xFF) passes.
			if (value.Any(c => (c < ' ' && c != '\t') || c == 0x7F))
			{
				return null;
			}
			headers.Add(new KeyValuePair<string, string>(line[..colon], value));
		}
		// Slicing past "HTTP/" leaves "1.1" or "1.0", which KeepAlive and the Expect check compare
		// against.
		return (parts[0], parts[1], parts[2][5..], headers);
	}

	private static string ReasonPhrase(int status)
	{
		return status switch
		{
			200 => "OK",
			400 => "Bad Request",
			404 => "Not Found",
			408 => "Request Timeout",
			413 => "Payload Too Large",
			429 => "Too Many Requests",
			500 => "Internal Server Error",
			503 => "Service Unavailable",
			_ => "Unknown",
		};
	}
}

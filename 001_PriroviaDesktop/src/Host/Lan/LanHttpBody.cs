using System.Globalization;

namespace Prirovia.Desktop.Host.Lan;

// Incremental view of a request body. Handlers call ReadAll; the server
// drains whatever was not consumed before reusing the connection.
// Content-Length and Transfer-Encoding: chunked are accepted; anything else
// is rejected by Create.
internal sealed class LanHttpBody
{
	private readonly LanHttpServer.Reader reader;
	private readonly CancellationToken deadline;
	private readonly bool chunked;
	private long remaining; // content length, or unread bytes of the current chunk
	private bool finished;  // body completely read (trailers included)
	private bool failed;    // stream broke mid-body: connection is unusable

	public bool Failed
	{
		get
		{
			return failed;
		}
	}

	private LanHttpBody(LanHttpServer.Reader reader, CancellationToken deadline, bool chunked, long length)
	{
		this.reader = reader;
		this.deadline = deadline;
		this.chunked = chunked;
		remaining = length;
		finished = !chunked && length == 0;
	}

	// The framing-selection matrix, in order of precedence (this is why the
	// combinations below are accepted or rejected the way they are):
	//
	//   1. Transfer-Encoding present → rejected if any Content-Length is
	//      present too. The last encoding must be "chunked" (so
	//      "chunked, gzip" is rejected).
	//   2. No Transfer-Encoding, but more than one Content-Length header →
	//      rejected outright; comma-joining them would let "Content-Length:
	//      5, 9" through as a valid-looking length.
	//   3. No Transfer-Encoding, exactly one Content-Length → a plain digit
	//      string; leading/trailing whitespace is not stripped.
	//   4. Neither → zero-length body.
	public static LanHttpBody? Create(LanHttpServer.Reader reader, IReadOnlyList<KeyValuePair<string, string>> headers, CancellationToken deadline)
	{
		string[] lengths = [.. headers.Where(pair => pair.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Value)];
		string[] encodings = [.. headers.Where(pair => pair.Key.Equals("transfer-encoding", StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Value)];
		if (encodings.Length > 0)
		{
			if (lengths.Length > 0)
			{
				return null;
			}
			// Multiple Transfer-Encoding headers are joined, so "gzip" then "chunked" in separate
			// headers is accepted, while a lone "gzip" or an empty last token returns null.
			string last = string.Join(",", encodings).Split(',').Select(token => token.Trim()).LastOrDefault() ?? "";
			return "chunked".Equals(last, StringComparison.OrdinalIgnoreCase) ? new LanHttpBody(reader, deadline, true, 0) : null;
		}
		if (lengths.Length > 1)
		{
			return null;
		}
		if (lengths.Length == 0)
		{
			return new LanHttpBody(reader, deadline, false, 0);
		}
		// At most 15 digits keeps the value below 10^15, so long.Parse cannot overflow; a sign,
		// space or empty value is rejected.
		if (lengths[0].Length > 15 || lengths[0].Length == 0 || !lengths[0].All(char.IsAsciiDigit))
		{
			return null;
		}
		return new LanHttpBody(reader, deadline, false, long.Parse(lengths[0], CultureInfo.InvariantCulture));
	}

	// Next piece of the body: empty array at end of body, null on abort/
	// deadline. Memory is released as soon as a piece is consumed — nothing is
	// buffered for the whole body. Chunk framing, trailers and the final
	// zero-length chunk are consumed here, one Next call per data piece.
	private async Task<byte[]?> Next()
	{
		if (failed)
		{
			return null;
		}
		if (finished)
		{
			return Array.Empty<byte>();
		}
		if (!chunked)
		{
			// Each read is capped at 64 KiB, and the int cast is safe because the minimum never
			// exceeds that.
			var data = await reader.ReadSome((int)Math.Min(remaining, 64 * 1024), deadline);
			if (data is null)
			{
				failed = true;
				return null;
			}
			remaining -= data.Length;
			if (remaining == 0)
			{
				finished = true;
			}
			return data;
		}
		if (remaining == 0)
		{
			string? sizeLine = await reader.ReadLine(1024, deadline);
			string? hex = sizeLine?.Split(';')[0].Trim();
			// Chunk extensions after ';' are ignored. Fifteen hex digits stay below 2^60, so the
			// size fits a long without overflow.
			if (string.IsNullOrEmpty(hex) || hex.Length > 15 || !long.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long size))
			{
				failed = true;
				return null;
			}
			if (size == 0)
			{
				// Trailer block: zero or more header lines, then an empty line.
				string? trailer;
				do
				{
					// Each trailer line has its own 16 KiB budget and trailers are discarded;
					// there is no cap on how many lines arrive before the deadline.
					trailer = await reader.ReadLine(16 * 1024, deadline);
					if (trailer is null)
					{
						failed = true;
						return null;
					}
				} while (trailer.Length > 0);
				finished = true;
				return Array.Empty<byte>();
			}
			remaining = size;
		}
		byte[]? chunk = await reader.ReadSome((int)Math.Min(remaining, 64 * 1024), deadline);
		if (chunk is null)
		{
			failed = true;
			return null;
		}
		remaining -= chunk.Length;
		// With a budget of 1 only an empty line, meaning exactly the CRLF after the chunk data,
		// passes; any trailing data before it fails the body.
		if (remaining == 0 && await reader.ReadLine(1, deadline) != "")
		{
			failed = true;
			return null;
		}
		return chunk;
	}

	// The whole body, or null if it would exceed maxBytes (the server drains
	// the rest before keeping the connection alive). Throws IOException on
	// aborted reads or deadlines.
	public async Task<byte[]?> ReadAll(int maxBytes)
	{
		var collected = new List<byte>();
		while (true)
		{
			byte[]? chunk = await Next();
			if (chunk is null)
			{
				throw new IOException("request aborted");
			}
			if (chunk.Length == 0)
			{
				return [.. collected];
			}
			// On overflow the pieces already read are dropped but the stream position is kept, so
			// Drain continues from the same spot.
			if (collected.Count + chunk.Length > maxBytes)
			{
				return null;
			}
			collected.AddRange(chunk);
		}
	}

	// Consume whatever the handler left unread so the connection can be reused.
	// False means the stream broke and the connection must be dropped.
	public async Task<bool> Drain()
	{
		while (true)
		{
			byte[]? chunk = await Next();
			if (chunk is null)
			{
				return false;
			}
			if (chunk.Length == 0)
			{
				return true;
			}
		}
	}
}

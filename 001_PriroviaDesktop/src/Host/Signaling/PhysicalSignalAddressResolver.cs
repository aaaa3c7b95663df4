using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Prirovia.Desktop.Host.Signaling;

/// <summary>Public IPv4 for the signal host: system DNS (800 ms), then the DoH endpoints raced (1500 ms each); the first DoH success wins, and DoH answers are TTL-cached for 30–600 s.</summary>
public sealed record ResolvedSignalAddress(string Address, string Source, bool Cached);
public sealed class SignalDnsException(string code) : Exception(code) { public string Code { get; } = code; }
public static class SignalDns
{
    public const int MaxDnsBytes = 4096;
    public static byte[] EncodeQuery(int id, string host = PhysicalSignalOrigin.Host)
    {
        var query = new List<byte> { (byte)(id >> 8 & 255), (byte)(id & 255), 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in host.Split('.')) { query.Add((byte)label.Length); query.AddRange(System.Text.Encoding.ASCII.GetBytes(label)); }
        query.AddRange([0, 0, 1, 0, 1]);
        return [.. query];
    }
    /// <summary>
    /// Reads a big-endian 16-bit value and throws instead of reading past the end, so a truncated
    /// message surfaces as dns-invalid-response.
    /// </summary>
    private static int U16(byte[] message, int offset) => offset + 1 >= message.Length ? throw new SignalDnsException("dns-invalid-response") : message[offset] << 8 | message[offset + 1];
    /// <summary>
    /// Decodes a possibly compressed name to lower case. Once a pointer is followed, Next is the
    /// position just after that first pointer, not after the target name.
    /// </summary>
    private static (string Name, int Next) ReadName(byte[] message, int start)
    {
        var labels = new List<string>();
        int offset = start, resume = -1;
        // At most 16 labels or pointer jumps are followed, so pointer loops or overly long names
        // end in an exception rather than looping forever.
        for (int guard = 0; guard < 16; guard++)
        {
            if (offset >= message.Length) throw new SignalDnsException("dns-invalid-response");
            byte length = message[offset];
            if (length == 0) return (string.Join('.', labels).ToLowerInvariant(), resume == -1 ? offset + 1 : resume);
            // Both top bits set mark a compression pointer whose 14-bit target comes from the low
            // six bits and the next byte; e.g. 0xC0 0x0C jumps to offset 12, the question name.
            if ((length & 0xc0) == 0xc0)
            {
                if (offset + 1 >= message.Length) throw new SignalDnsException("dns-invalid-response");
                byte low = message[offset + 1];
                // Only the first pointer sets the resume point, so later jumps in a chain don't
                // change where the caller continues.
                if (resume == -1) resume = offset + 2;
                offset = (length & 0x3f) << 8 | low;
                continue;
            }
            // Length bytes with top bits 01 or 10 are rejected, as are labels that would run past
            // the message end.
            if ((length & 0xc0) != 0 || offset + 1 + length > message.Length) throw new SignalDnsException("dns-invalid-response");
            // Latin1 maps each byte to one character, so any label bytes decode without
            // replacement before comparison.
            labels.Add(System.Text.Encoding.Latin1.GetString(message, offset + 1, length));
            offset += 1 + length;
            if (labels.Count > 127) throw new SignalDnsException("dns-invalid-response");
        }
        throw new SignalDnsException("dns-invalid-response");
    }
    /// <summary>
    /// Checks a response against the query's id and host and returns its verified A addresses with
    /// the smallest TTL among them. A malformed or mismatched response throws dns-invalid-response,
    /// and one with no usable address throws dns-no-address.
    /// </summary>
    public static (string[] Addresses, long MinimumTtl) ParseAnswer(byte[] message, int id, string host = PhysicalSignalOrigin.Host)
    {
        if (message.Length < 12 || message.Length > MaxDnsBytes || U16(message, 0) != id) throw new SignalDnsException("dns-invalid-response");
        int flags = U16(message, 2);
        // Requires the QR (response) bit, RCODE 0 and a clear TC (truncation) bit.
        if ((flags & 0x8000) == 0 || (flags & 0x0f) != 0 || (flags & 0x0200) != 0) throw new SignalDnsException("dns-invalid-response");
        if (U16(message, 4) != 1) throw new SignalDnsException("dns-invalid-response");
        int answers = U16(message, 6), offset = 12;
        var question = ReadName(message, offset);
        offset = question.Next;
        // The echoed question must be the same host with type A and class IN; ReadName
        // lower-cases, so host must be lower-case to match.
        if (question.Name != host || offset + 4 > message.Length || U16(message, offset) != 1 || U16(message, offset + 2) != 1) throw new SignalDnsException("dns-invalid-response");
        offset += 4;
        // Trusted owner names start with the host. A CNAME adds its target only if its own owner
        // is already trusted when it is read, so a chain counts only when its records come in
        // order.
        var owners = new HashSet<string>(StringComparer.Ordinal) { host };
        var records = new List<(string Owner, string Address, long Ttl)>();
        for (int i = 0; i < answers; i++)
        {
            var name = ReadName(message, offset);
            offset = name.Next;
            if (offset + 10 > message.Length) throw new SignalDnsException("dns-invalid-response");
            // The TTL is built from two 16-bit halves; the uint cast where it is stored keeps a
            // value with the top bit set from turning negative.
            int type = U16(message, offset), @class = U16(message, offset + 2), ttl = U16(message, offset + 4) << 16 | U16(message, offset + 6), length = U16(message, offset + 8);
            int data = offset + 10;
            if (data + length > message.Length) throw new SignalDnsException("dns-invalid-response");
            // CNAME (type 5) data is read with ReadName, so targets may use pointers back into the
            // message.
            if (@class == 1 && type == 5 && owners.Contains(name.Name)) owners.Add(ReadName(message, data).Name);
            // Only class IN, type A records with exactly four data bytes become dotted-quad
            // strings; all other records are skipped by their length.
            if (@class == 1 && type == 1 && length == 4) records.Add((name.Name, $"{message[data]}.{message[data + 1]}.{message[data + 2]}.{message[data + 3]}", (uint)ttl));
            offset = data + length;
        }
        // A records whose owner never became trusted, or whose address fails IsGlobalUnicastIpv4,
        // are dropped here.
        var verified = records.Where(record => owners.Contains(record.Owner) && PhysicalSignalAddress.IsGlobalUnicastIpv4(record.Address)).ToList();
        if (verified.Count == 0) throw new SignalDnsException("dns-no-address");
        return (verified.Select(record => record.Address).ToArray(), verified.Min(record => record.Ttl));
    }
}
public sealed class PhysicalSignalAddressResolver : IPhysicalSignalAddressResolver
{
    public static readonly IReadOnlyList<string> DohEndpoints = ["https://223.5.5.5/dns-query", "https://1.12.12.12/dns-query"];
    /// <summary>
    /// One client, created on first use, bypasses proxies, redirects and cookies and recycles
    /// connections every two minutes. Its own timeout is off because each query cancels through a
    /// linked token.
    /// </summary>
    private static readonly Lazy<HttpClient> DohClient = new(() => new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false, PooledConnectionLifetime = TimeSpan.FromMinutes(2) }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan });
    /// <summary>
    /// Injection points for both lookups, the millisecond clock and the id source, so tests can
    /// replace network access and time.
    /// </summary>
    public sealed class Dependencies { public required Func<string, CancellationToken, Task<string[]>> SystemLookup { get; init; } public required Func<string, byte[], int, CancellationToken, Task<byte[]>> DohQuery { get; init; } public required Func<double> Now { get; init; } public required Func<int> RandomId { get; init; } }
    public static Dependencies DefaultDependencies() => new()
    {
        SystemLookup = async (host, cancellation) => (await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancellation).ConfigureAwait(false)).Select(address => address.ToString()).ToArray(),
        DohQuery = async (endpoint, query, timeoutMs, cancellation) =>
        {
            // The linked source fires on either the caller's token or timeoutMs, covering both the
            // header and body reads.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(timeoutMs);
            // The query goes in the dns parameter as unpadded base64url, as RFC 8484 GET requests
            // require.
            string uri = endpoint + "?dns=" + Convert.ToBase64String(query).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("accept", "application/dns-message");
            using var response = await DohClient.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            string? media = response.Content.Headers.ContentType?.MediaType?.Trim().ToLowerInvariant();
            // A non-200 status or another media type fails this attempt, leaving the other
            // endpoints in the race.
            if (response.StatusCode != HttpStatusCode.OK || media != "application/dns-message") throw new InvalidOperationException("signal-doh-status");
            var body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            await using (body)
            {
                using var buffer = new MemoryStream();
                byte[] chunk = new byte[1024];
                int count;
                while ((count = await body.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    // Fails as soon as the body would pass MaxDnsBytes, before buffering the chunk
                    // that crosses it.
                    if (buffer.Length + count > SignalDns.MaxDnsBytes) throw new InvalidOperationException("signal-doh-too-large");
                    buffer.Write(chunk, 0, count);
                }
                return buffer.ToArray();
            }
        },
        Now = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        RandomId = () => RandomNumberGenerator.GetInt32(0, 0x10000)
    };
    /// <summary>
    /// Each DoH attempt carries its own 1500 ms limit and is also wrapped by WithTimeout with 100
    /// ms more.
    /// </summary>
    public const int SystemTimeoutMs = 800, DohTimeoutMs = 1500;
    public const double SystemCacheMs = 60_000, MinCacheMs = 30_000, MaxCacheMs = 600_000;
    private readonly Dependencies dependencies;
    /// <summary>
    /// Last address with its absolute expiry on the Now() clock; guarded by gate.
    /// </summary>
    private (string Address, string Source, double ExpiresAt)? cache;
    /// <summary>
    /// The lookup shared by concurrent callers while it runs; Shared clears it when done.
    /// </summary>
    private Task<ResolvedSignalAddress>? inflight;
    private readonly Lock gate = new();
    public PhysicalSignalAddressResolver(Dependencies? dependencies = null) { this.dependencies = dependencies ?? DefaultDependencies(); }
    /// <summary>
    /// The next Resolve starts a new lookup, but a lookup already running still stores its result
    /// when it finishes.
    /// </summary>
    public void Invalidate() { using (gate.EnterScope()) cache = null; }
    /// <summary>
    /// Returns an unexpired cached result, otherwise joins or starts one shared lookup; e.g. two
    /// callers arriving during a lookup get the same task and a single network round.
    /// </summary>
    public Task<ResolvedSignalAddress> Resolve()
    {
        lock (gate)
        {
            if (cache is { } cached && cached.ExpiresAt > dependencies.Now()) return Task.FromResult(new ResolvedSignalAddress(cached.Address, cached.Source, true));
            if (inflight is not null) return inflight;
            var task = Shared();
            // Only a still-running task is recorded, so a finished one can't sit in inflight after
            // Shared's finally has already cleared it.
            if (!task.IsCompleted) inflight = task;
            return task;
        }
    }
    private async Task<ResolvedSignalAddress> Shared()
    {
        // The finally clears inflight on success or failure, so a failed lookup isn't reused and
        // the next Resolve retries.
        try { return await Lookup().ConfigureAwait(false); }
        finally { lock (gate) inflight = null; }
    }
    /// <summary>
    /// Races the task against a delay. On timeout it cancels the token and throws without waiting
    /// for the task; when the task wins, cancelling stops the delay.
    /// </summary>
    private static async Task<T> WithTimeout<T>(Func<CancellationToken, Task<T>> start, int timeoutMs)
    {
        using var cancellation = new CancellationTokenSource();
        var task = start(cancellation.Token);
        if (await Task.WhenAny(task, Task.Delay(timeoutMs, cancellation.Token)).ConfigureAwait(false) != task)
        {
            // Observes a later fault of the abandoned task so it doesn't become an unobserved
            // exception.
            _ = task.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            cancellation.Cancel();
            throw new TimeoutException("signal-resolver-timeout");
        }
        cancellation.Cancel();
        return await task.ConfigureAwait(false);
    }
    private async Task<ResolvedSignalAddress> Lookup()
    {
        // The yield returns the task to Resolve before any network work, so the lookup runs
        // outside the lock and the task can be recorded as inflight.
        await Task.Yield();
        try
        {
            // The first global unicast IPv4 from the platform resolver wins; if none qualifies,
            // the lookup falls through to DoH just as after a failure.
            string? address = (await WithTimeout(token => dependencies.SystemLookup(PhysicalSignalOrigin.Host, token), SystemTimeoutMs).ConfigureAwait(false)).FirstOrDefault(PhysicalSignalAddress.IsGlobalUnicastIpv4);
            if (address is not null) return Store(address, "system", SystemCacheMs);
        }
        catch
        {
            // A failing platform resolver falls back to DoH.
        }
        // ToList starts every endpoint's attempt at once; each attempt checks its answer against
        // its own random id.
        var attempts = DohEndpoints.Select(async endpoint =>
        {
            // Masked to 16 bits because the DNS id field is two bytes.
            int id = dependencies.RandomId() & 0xffff;
            return SignalDns.ParseAnswer(await WithTimeout(token => dependencies.DohQuery(endpoint, SignalDns.EncodeQuery(id), DohTimeoutMs, token), DohTimeoutMs + 100).ConfigureAwait(false), id);
        }).ToList();
        while (attempts.Count > 0)
        {
            // Attempts are taken in completion order, and a failed one is removed while the rest
            // keep racing.
            var first = await Task.WhenAny(attempts).ConfigureAwait(false);
            attempts.Remove(first);
            if (first.IsCompletedSuccessfully)
            {
                // Observe the remaining attempts' faults so they stay unobserved-exception free.
                foreach (var loser in attempts) loser.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
                var answer = first.Result;
                // Seconds become milliseconds clamped to 30–600 s: TTL 5 gives 30000, 300 gives
                // 300000, 86400 gives 600000.
                double ttl = Math.Min(MaxCacheMs, Math.Max(MinCacheMs, answer.MinimumTtl * 1000));
                return Store(answer.Addresses[0], "doh", ttl);
            }
            // The last attempt to finish rethrows its own failure, so callers see the cause.
            if (attempts.Count == 0) await first.ConfigureAwait(false);
            _ = first.Exception;
        }
        return null!;
    }
    /// <summary>
    /// Stores the address with expiry Now()+ttlMs and returns it with Cached false; later hits from
    /// the cache are returned with Cached true.
    /// </summary>
    private ResolvedSignalAddress Store(string address, string source, double ttlMs)
    {
        using (gate.EnterScope()) cache = (address, source, dependencies.Now() + ttlMs);
        return new(address, source, false);
    }
}
/// <summary>Buffered reader over a connection stream.</summary>
internal sealed class ConnectionReader(Stream stream)
{
    private Stream inner = stream;
    /// <summary>
    /// Unread bytes always lie in [start, end) of this 16 KiB buffer.
    /// </summary>
    private readonly byte[] buffer = new byte[16384];
    private int start;
    private int end;
    public Stream Stream => inner;
    public int Buffered => end - start;
    /// <summary>
    /// Resets an empty buffer to offset 0, or slides unread bytes to the front when end has reached
    /// capacity, then reads after end. It returns false at end of stream.
    /// </summary>
    private async Task<bool> Fill(CancellationToken cancellation)
    {
        if (start == end) start = end = 0;
        else if (end == buffer.Length) { Buffer.BlockCopy(buffer, start, buffer, 0, end - start); end -= start; start = 0; }
        int read = await inner.ReadAsync(buffer.AsMemory(end), cancellation).ConfigureAwait(false);
        if (read == 0) return false;
        end += read;
        return true;
    }
    /// <summary>
    /// Returns bytes up to and including the first CRLFCRLF, leaving anything after it buffered. It
    /// returns null if the stream ends before any byte and throws if it ends mid-block or passes
    /// limit.
    /// </summary>
    public async Task<byte[]?> ReadHeaderBlock(int limit, CancellationToken cancellation)
    {
        var collected = new MemoryStream();
        int matched = 0;
        while (true)
        {
            if (start == end && !await Fill(cancellation).ConfigureAwait(false))
            {
                if (collected.Length == 0) return null;
                throw new PhysicalSignalException("http-response-interrupted", false);
            }
            while (start < end)
            {
                byte value = buffer[start++];
                collected.WriteByte(value);
                if (collected.Length > limit) throw new PhysicalSignalException("http-response-limit-or-encoding", false);
                // matched tracks CR LF CR LF: states 0 and 2 expect CR, 1 and 3 expect LF, and a
                // stray CR restarts at 1. E.g. "\r\n\r\n" goes 1,2,3,4, while "\r\r" stays at 1.
                matched = value == (matched is 0 or 2 ? 13 : 10) ? matched + 1 : value == 13 ? 1 : 0;
                if (matched == 4) return collected.ToArray();
            }
        }
    }
    /// <summary>
    /// Returns one line decoded as ASCII, without its LF and one trailing CR; the limit counts
    /// bytes before the LF.
    /// </summary>
    public async Task<string> ReadLine(int limit, CancellationToken cancellation)
    {
        var collected = new MemoryStream();
        while (true)
        {
            if (start == end && !await Fill(cancellation).ConfigureAwait(false)) throw new PhysicalSignalException("http-response-interrupted", false);
            while (start < end)
            {
                byte value = buffer[start++];
                if (value == 10)
                {
                    byte[] line = collected.ToArray();
                    int length = line.Length != 0 && line[^1] == 13 ? line.Length - 1 : line.Length;
                    return System.Text.Encoding.ASCII.GetString(line, 0, length);
                }
                collected.WriteByte(value);
                if (collected.Length > limit) throw new PhysicalSignalException("http-response-limit-or-encoding", false);
            }
        }
    }
    /// <summary>
    /// Copies exactly count bytes, draining the buffer and refilling as needed; an early end of
    /// stream throws. Writes to destination are synchronous.
    /// </summary>
    public async Task ReadExact(Stream destination, long count, CancellationToken cancellation)
    {
        while (count > 0)
        {
            if (start == end && !await Fill(cancellation).ConfigureAwait(false)) throw new PhysicalSignalException("http-response-interrupted", false);
            // The chunk never exceeds the buffered bytes, so the int cast stays in range.
            int chunk = (int)Math.Min(count, end - start);
            destination.Write(buffer, start, chunk);
            start += chunk;
            count -= chunk;
        }
    }
    /// <summary>
    /// Copies to end of stream and returns true. It returns false without writing the read that
    /// would push destination.Length past limit, so destination must support Length.
    /// </summary>
    public async Task<bool> ReadToEnd(Stream destination, long limit, CancellationToken cancellation)
    {
        while (true)
        {
            if (start == end && !await Fill(cancellation).ConfigureAwait(false)) return true;
            if (destination.Length + (end - start) > limit) return false;
            destination.Write(buffer, start, end - start);
            start = end;
        }
    }
    /// <summary>
    /// Still-buffered bytes are copied out and served before the inner stream; with nothing
    /// buffered, the raw stream is returned.
    /// </summary>
    public Stream Remainder() => start == end ? inner : new PrefixedStream(buffer[start..end], inner);
}

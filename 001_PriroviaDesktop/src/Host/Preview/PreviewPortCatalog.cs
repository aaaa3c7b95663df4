/*
 * Finds loopback TCP listeners that behave like local web servers and reports each one's port,
 * process name and a framework hint. Classify reads the socket table once and resolves each owning
 * process. It then splits ports into those held by Prirovia processes and foreign ones bound to
 * loopback or wildcard addresses. List probes the foreign ports with an HTTP GET, at most eight at
 * a time. It keeps replies that start with "HTTP/1." and returns them sorted by port, capped at
 * twenty. The socket reader, process names and probe are injected, and CreateDefault supplies the
 * Windows implementations below.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Preview;

// The Prirovia preview catalog: every other loopback TCP listener that answers an
// HTTP/1.* request, plus the ports held by Prirovia's own processes.
public sealed partial class PreviewPortCatalog
{
    /// <summary>
    /// Applied after sorting, so the twenty lowest responding ports are kept.
    /// </summary>
    public const int MaxPorts = 20;
    public const int MaxConcurrentProbes = 8;
    /// <summary>
    /// Longest process name or hint kept after control characters are removed. It also caps how
    /// many ports OwnPorts returns.
    /// </summary>
    public const int MaxText = 64;

    private readonly IListeningSockets sockets;
    private readonly IProcessNames names;
    private readonly IHttpProbe probe;
    private readonly int ownProcessId;

    public PreviewPortCatalog(
        IListeningSockets sockets, IProcessNames names, IHttpProbe probe, int ownProcessId)
    {
        this.sockets = sockets;
        this.names = names;
        this.probe = probe;
        this.ownProcessId = ownProcessId;
    }

    public static PreviewPortCatalog CreateDefault()
    {
        return new PreviewPortCatalog(
            new WindowsListeningSockets(), new SystemProcessNames(), new LoopbackHttpProbe(),
            Environment.ProcessId);
    }

    /// <summary>
    /// The caller's own process always counts as Prirovia, whatever name it reports.
    /// </summary>
    public static bool IsPriroviaProcess(string name, int processId, int ownProcessId)
    {
        return processId == ownProcessId
            || name.StartsWith("prirovia", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("aicoding-windows-helper", StringComparison.OrdinalIgnoreCase);
    }

    public static bool Reachable(IPAddress address)
    {
        // Only loopback and wildcard bindings count as foreign candidates. The probe connects to
        // loopback addresses only, so a listener bound to a specific LAN address could not be
        // reached.
        return address.Equals(IPAddress.Loopback)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Loopback)
            || address.Equals(IPAddress.IPv6Any);
    }

    public IReadOnlyList<int> OwnPorts()
    {
        return Classify().Own;
    }

    /// <summary>
    /// stillAllowed is checked after each probe gets its slot. Once it returns false, the remaining
    /// ports are skipped, but replies already found are still returned.
    /// </summary>
    public async Task<IReadOnlyList<PreviewPort>> List(
        Func<bool> stillAllowed, CancellationToken cancellation = default)
    {
        var foreign = Classify().Foreign;
        // One slot per candidate, written by index, so concurrent probes never share a slot and
        // completion order does not matter.
        var results = new PreviewPort?[foreign.Count];
        var gate = new SemaphoreSlim(MaxConcurrentProbes);
        try
        {
            await Task.WhenAll(foreign.Select(async (candidate, index) =>
            {
                await gate.WaitAsync(cancellation);
                try
                {
                    if (!stillAllowed()) return;
                    string? reply;
                    try { reply = await probe.Probe(candidate.Port, cancellation); }
                    catch (Exception error) when (error is not OperationCanceledException || !cancellation.IsCancellationRequested) { reply = null; }
                    if (reply is null || !reply.StartsWith("HTTP/1.", StringComparison.Ordinal)) return;
                    results[index] = new PreviewPort(candidate.Port, candidate.Process, Hint(reply, candidate.Process));
                }
                finally { gate.Release(); }
            }));
            return results.OfType<PreviewPort>().OrderBy(port => port.Port).Take(MaxPorts).ToArray();
        }
        finally
        {
            gate.Dispose();
        }
    }

    private (IReadOnlyList<(int Port, string Process)> Foreign, IReadOnlyList<int> Own) Classify()
    {
        var read = sockets.Read();
        var nameOf = new Dictionary<int, string>();
        // Each process id is looked up once per call. A failing lookup caches an empty name, which
        // can only count as Prirovia through ownProcessId.
        string NameOf(int pid)
        {
            if (!nameOf.TryGetValue(pid, out var name))
            {
                try { name = Bounded(Strip(names.Name(pid))); }
                catch { name = ""; }
                nameOf[pid] = name;
            }
            return name;
        }

        var ownPorts = new SortedSet<int>();
        var foreign = new SortedDictionary<int, string>();
        foreach (var listener in read)
        {
            if (listener.Port is < 1 or > 65535) continue;
            var process = NameOf(listener.ProcessId);
            if (IsPriroviaProcess(process, listener.ProcessId, ownProcessId))
            {
                ownPorts.Add(listener.Port);
            }
            else if (Reachable(listener.Address) && !foreign.ContainsKey(listener.Port))
            {
                foreign[listener.Port] = process;
            }
        }

        // An own-owned port on any listener is Prirovia's own, unlistable.
        foreach (var port in ownPorts) foreign.Remove(port);
        // SortedDictionary iterates by key, so foreign entries come out in ascending port order.
        // Own ports are also ascending and cut to the first 64.
        return (foreign.Select(pair => (pair.Key, pair.Value)).ToArray(), ownPorts.Take(MaxText).ToArray());
    }

    private static string Strip(string name)
    {
        var text = name ?? "";
        return text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? text[..^4] : text;
    }

    private static string Bounded(string text)
    {
        // Control characters are removed, then whitespace is trimmed, and the 64-character cut
        // comes last. A 70-character name keeps its first 64.
        var stripped = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return stripped.Length <= MaxText ? stripped : stripped[..MaxText];
    }

    // Framework and bundler identity from a response this host read itself.
    // Vite, Next.js, Nuxt and webpack are checked ahead of Express, so the
    // more specific name wins.
    [GeneratedRegex("^(server|x-powered-by):\\s*(?<v>[^\\r\\n]*)\\r?$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex HeaderLine();

    [GeneratedRegex(@"<title[^>]*>(?<v>[^<]{1,200})</title>", RegexOptions.IgnoreCase)]
    private static partial Regex TitleTag();

    public static string? Hint(string reply, string process)
    {
        // The Multiline anchors match Server and X-Powered-By on any line, with an optional
        // trailing carriage return. The title is the first <title> text of 1 to 200 characters
        // containing no '<'.
        var headers = string.Join(" ", HeaderLine().Matches(reply).Select(match => match.Groups["v"].Value));
        var title = TitleTag().Match(reply);
        var titleText = title.Success ? title.Groups["v"].Value : "";
        var document = headers + " " + titleText + " " + reply;
        // The first matching test wins, in the order written. A reply with "X-Powered-By: Express"
        // whose body references "/_next/" yields "Next.js". "Server: Kestrel" alone yields
        // "ASP.NET". No header match with a process named "python3" yields "python".
        string? framework =
            ContainsIgnoreCase(document, "/@vite/client") || ContainsIgnoreCase(titleText, "Vite") ? "Vite"
            : ContainsIgnoreCase(headers, "Next.js") || ContainsIgnoreCase(reply, "/_next/") ? "Next.js"
            : ContainsIgnoreCase(reply, "/_nuxt/") || ContainsIgnoreCase(headers, "Nuxt") ? "Nuxt"
            : ContainsIgnoreCase(document, "webpack") ? "webpack"
            : ContainsIgnoreCase(reply, "ng-version") || ContainsIgnoreCase(titleText, "Angular") ? "Angular"
            : ContainsIgnoreCase(headers, "Werkzeug") || ContainsIgnoreCase(headers, "Python") || ContainsIgnoreCase(headers, "uvicorn")
              || ContainsIgnoreCase(headers, "gunicorn") || ContainsIgnoreCase(headers, "Hypercorn")
              || process.StartsWith("python", StringComparison.OrdinalIgnoreCase) ? "python"
            : ContainsIgnoreCase(headers, "Kestrel") || ContainsIgnoreCase(headers, "Microsoft-IIS") ? "ASP.NET"
            : ContainsIgnoreCase(headers, "Express") ? "Express"
            : ContainsIgnoreCase(headers, "PHP") || process.StartsWith("php", StringComparison.OrdinalIgnoreCase) ? "PHP"
            : null;
        return framework is null ? null : Bounded(framework);
    }

    internal static bool ContainsIgnoreCase(string text, string value)
        => text.Contains(value, StringComparison.OrdinalIgnoreCase);

    // The extended TCP table, copied into a bounded buffer. IPv4 row
    // offsets: local endpoint follows state (+4), PID is the last field.
    public sealed class WindowsListeningSockets : IListeningSockets
    {
        private const int AfInet = 2;
        private const int AfInet6 = 23;
        private const int TcpTableOwnerPidListener = 3;

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedTcpTable(
            nint table, ref int size, bool order, int family, int tableClass, uint reserved);

        public IReadOnlyList<ListeningSocket> Read()
        {
            var result = new List<ListeningSocket>();
            ReadFamily(AfInet, result);
            ReadFamily(AfInet6, result);
            return result;
        }

        private static void ReadFamily(int family, List<ListeningSocket> result)
        {
            var size = 0;
            // The table can grow between the size probe and the copy (NO_ERROR 0,
            // ERROR_INSUFFICIENT_BUFFER 122); four attempts bounds the loop.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                GetExtendedTcpTable(nint.Zero, ref size, false, family, TcpTableOwnerPidListener, 0);
                // The first call passes no buffer and only fills size. A zero size or one above 16
                // MiB adds nothing for this family.
                if (size <= 0 || size > 16 * 1024 * 1024) return;
                var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                try
                {
                    var status = GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidListener, 0);
                    if (status == 122) continue;
                    // Any other nonzero status ends the attempts with nothing added for this
                    // family.
                    if (status != 0) break;
                    var bytes = new byte[size];
                    System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, size);
                    Parse(bytes, family, result);
                    return;
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// IPv4 rows are 24 bytes: state, local address, local port, remote address, remote port,
        /// PID. IPv6 rows are 56 bytes: local address, scope id, local port, remote address, remote
        /// scope id, remote port, state, PID. The leading row count is not trusted: a row that
        /// would run past the buffer ends parsing. For example, count 3 with IPv4 rows needs 4 + 3
        /// × 24 = 76 bytes.
        /// </summary>
        internal static void Parse(byte[] bytes, int family, List<ListeningSocket> result)
        {
            if (bytes.Length < 4) return;
            var count = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            var stride = family == AfInet ? 24 : 56;
            for (long index = 0; index < count; index++)
            {
                var offset = 4 + (int)index * stride;
                if (offset + stride > bytes.Length) return;
                IPAddress address;
                int state;
                int port;
                int pid;
                if (family == AfInet)
                {
                    state = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
                    address = new IPAddress(bytes.AsSpan(offset + 4, 4));
                    // The port is in network byte order in the first two bytes of its field. Bytes
                    // 0x1F, 0x90 give 0x1F90 = 8080.
                    port = (bytes[offset + 8] << 8) | bytes[offset + 9];
                    pid = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 20));
                }
                else
                {
                    address = new IPAddress(bytes.AsSpan(offset, 16));
                    port = (bytes[offset + 20] << 8) | bytes[offset + 21];
                    state = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 48));
                    pid = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 52));
                }
                // 2 is the TCP LISTEN state; rows in any other state are dropped.
                if (state != 2) continue;
                result.Add(new ListeningSocket(address, port, pid));
            }
        }
    }

    public sealed class SystemProcessNames : IProcessNames
    {
        public string Name(int processId)
        {
            // Non-positive ids, and processes that have exited or cannot be opened, give an empty
            // name instead of an exception.
            if (processId <= 0) return "";
            try
            {
                using var process = Process.GetProcessById(processId);
                return process.ProcessName;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    // One GET per loopback family, each bounded by the timeout. The request
    // is always host-generated; only the port number comes from the caller.
    public sealed class LoopbackHttpProbe : IHttpProbe
    {
        public const int MaxReply = 8192;
        private readonly int timeoutMs;

        public LoopbackHttpProbe(int timeoutMs = 600)
        {
            this.timeoutMs = timeoutMs;
        }

        public async Task<string?> Probe(int port, CancellationToken cancellation)
        {
            // IPv4 loopback goes first, and IPv6 is tried only when the IPv4 connect fails. Once a
            // connection is made, its outcome is returned.
            foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                // Each address gets a fresh timeout linked to the caller's token. A slow IPv4
                // attempt does not shorten the IPv6 one, and caller cancellation still stops both.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(timeoutMs);
                using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true,
                };
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(address, port), timeout.Token);
                }
                catch (Exception) when (!cancellation.IsCancellationRequested)
                {
                    continue;  // refused here; the other loopback family may answer
                }

                try
                {
                    // Connection: close lets the end of the stream end the read loop without
                    // parsing a response length.
                    var request = Encoding.ASCII.GetBytes(
                        $"GET / HTTP/1.1\r\nHost: localhost:{port}\r\nConnection: close\r\n\r\n");
                    await socket.SendAsync(request, SocketFlags.None, timeout.Token);
                    var buffer = new byte[MaxReply];
                    var total = 0;
                    // A read error or timeout after some bytes have arrived keeps the partial
                    // reply. With nothing received, it falls to the outer catch and yields null.
                    try
                    {
                        // Reading stops at 8192 bytes, at end of stream, or as soon as the first
                        // eight bytes show the reply is not HTTP/1. A non-HTTP service therefore
                        // does not hold the probe until the timeout.
                        while (total < buffer.Length)
                        {
                            var received = await socket.ReceiveAsync(buffer.AsMemory(total), SocketFlags.None, timeout.Token);
                            if (received == 0) break;
                            total += received;
                            if (total >= 8 && !Encoding.ASCII.GetString(buffer, 0, 8)
                                .StartsWith("HTTP/1.", StringComparison.Ordinal)) break;
                        }
                    }
                    catch (Exception) when (!cancellation.IsCancellationRequested && total > 0)
                    {
                    }

                    // An empty reply is no answer; the caller decides whether
                    // the text is an HTTP/1 response.
                    return total == 0 ? null : Encoding.UTF8.GetString(buffer, 0, total);
                }
                catch (Exception) when (!cancellation.IsCancellationRequested)
                {
                    // Without caller cancellation, a send or receive failure means no answer.
                    // Caller cancellation propagates from every stage.
                    return null;
                }
            }
            // Reached only when neither loopback address accepted a connection.
            return null;
        }
    }
}

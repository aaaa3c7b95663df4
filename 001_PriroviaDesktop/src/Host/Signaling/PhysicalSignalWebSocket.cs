using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Prirovia.Desktop.Host.Kernel;

namespace Prirovia.Desktop.Host.Signaling;

/// <summary>An HTTP/1.1 response head: status line and header fields, read as Latin-1.</summary>
public sealed class PhysicalHttpHead
{
    public required int Status { get; init; }
    public required string Reason { get; init; }
    public required IReadOnlyList<(string Key, string Value)> Headers { get; init; }

    /// <summary>
    /// Parses a head that ends with an empty line. A malformed status line, a folded or nameless
    /// field, or a name outside the token characters is an invalid response.
    /// </summary>
    public static PhysicalHttpHead Parse(byte[] head)
    {
        var lines = Encoding.Latin1.GetString(head).Split("\r\n");
        var status = lines[0];
        if (!(status.StartsWith("HTTP/1.1 ", StringComparison.Ordinal) || status.StartsWith("HTTP/1.0 ", StringComparison.Ordinal))
            || status.Length < 12 || status.AsSpan(9, 3).ContainsAnyExceptInRange('0', '9') || status.Length > 12 && status[12] != ' ')
            throw new PhysicalSignalException("http-invalid-response", false);
        var headers = new List<(string, string)>();
        foreach (var line in lines.Skip(1))
        {
            if (line.Length == 0) break;
            var colon = line.IndexOf(':');
            if (colon <= 0 || line[..colon].Any(c => c <= ' ' || c >= 127 || "\"(),/:;<=>?@[\\]{}".Contains(c)))
                throw new PhysicalSignalException("http-invalid-response", false);
            headers.Add((line[..colon], line[(colon + 1)..].Trim(' ', '\t')));
        }
        return new PhysicalHttpHead
        {
            Status = int.Parse(status.AsSpan(9, 3), System.Globalization.CultureInfo.InvariantCulture),
            Reason = status.Length > 13 ? status[13..] : "",
            Headers = headers,
        };
    }

    /// <summary>
    /// The value of a field that may appear once; absent gives null and a repeated field is an
    /// invalid response, so two framing values can never disagree.
    /// </summary>
    public string? Single(string name)
    {
        string? found = null;
        foreach (var (key, value) in Headers)
        {
            if (!string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) continue;
            if (found is not null) throw new PhysicalSignalException("http-invalid-response", false);
            found = value;
        }
        return found;
    }
}

/// <summary>Reads the given prefix bytes first, then the inner stream; writes go to the inner stream.</summary>
internal sealed class PrefixedStream(byte[] prefix, Stream inner) : Stream
{
    private int offset;
    public override bool CanRead => true;
    public override bool CanWrite => inner.CanWrite;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> destination)
    {
        if (offset < prefix.Length) return Take(destination);
        return inner.Read(destination);
    }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default) =>
        offset < prefix.Length ? ValueTask.FromResult(Take(destination.Span)) : inner.ReadAsync(destination, cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        inner.WriteAsync(buffer, offset, count, cancellationToken);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default) =>
        inner.WriteAsync(source, cancellationToken);
    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }

    private int Take(Span<byte> destination)
    {
        var count = Math.Min(destination.Length, prefix.Length - offset);
        prefix.AsSpan(offset, count).CopyTo(destination);
        offset += count;
        return count;
    }
}

/// <summary>
/// The kernel channel's WebSocket opened over an already connected physical stream: the same
/// bearer token and feature header as the normal route, with the upgrade checked by RFC 6455.
/// </summary>
public static class PhysicalSignalWebSocket
{
    private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public static async Task<WebSocket> Upgrade(Stream stream, string accessToken, CancellationToken cancellation, string? features = null)
    {
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var request = new StringBuilder()
            .Append("GET ").Append(PhysicalSignalOrigin.ChannelPath).Append(" HTTP/1.1\r\n")
            .Append("Host: ").Append(PhysicalSignalOrigin.Host).Append("\r\n")
            .Append("Upgrade: websocket\r\nConnection: Upgrade\r\n")
            .Append("Sec-WebSocket-Key: ").Append(key).Append("\r\nSec-WebSocket-Version: 13\r\n")
            .Append("Authorization: Bearer ").Append(accessToken).Append("\r\n");
        if (features is not null) request.Append(HostKernelSocket.FeaturesHeader).Append(": ").Append(features).Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request.Append("\r\n").ToString()), cancellation).ConfigureAwait(false);
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
        var reader = new ConnectionReader(stream);
        var head = PhysicalHttpHead.Parse(await reader.ReadHeaderBlock(PhysicalSignalHttpClient.MaxHeaderBytes, cancellation).ConfigureAwait(false)
            ?? throw new PhysicalSignalException("http-response-interrupted", false));
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
        if (head.Status != 101 || !string.Equals(head.Single("upgrade"), "websocket", StringComparison.OrdinalIgnoreCase)
            || !(head.Single("connection") ?? "").Split(',').Any(token => string.Equals(token.Trim(), "upgrade", StringComparison.OrdinalIgnoreCase))
            || head.Single("sec-websocket-accept") != accept)
            throw new PhysicalSignalException("http-upgrade-rejected", false);
        // Bytes the server sent after its head are already WebSocket frames.
        return WebSocket.CreateFromStream(reader.Remainder(), new WebSocketCreationOptions { IsServer = false, KeepAliveInterval = TimeSpan.Zero });
    }
}

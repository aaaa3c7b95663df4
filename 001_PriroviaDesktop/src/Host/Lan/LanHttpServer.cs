/*
 * Request and response records passed between LanHttpServer and its handlers; the request body is
 * read only on demand, through ReadBody with a byte limit.
 */
using System.Net.Sockets;

namespace Prirovia.Desktop.Host.Lan;

internal sealed class LanHttpRequest
{
    public required string Method { get; init; }
    public required string Url { get; init; }
    public required IReadOnlyList<KeyValuePair<string, string>> Headers { get; init; }
    public required string RemoteAddress { get; init; }
    internal required LanHttpBody Body { get; init; }

    public Task<byte[]> ReadBody(int maxBytes) => Body.ReadAll(maxBytes);
}

internal sealed record LanHttpResponse(
    int Status,
    IReadOnlyList<KeyValuePair<string, string>> Headers,
    byte[] Body
);

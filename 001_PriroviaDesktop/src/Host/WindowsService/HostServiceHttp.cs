using System.Net.Http;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

/// <summary>
/// Bounded JSON POST for the host-service endpoints: no cookies, no redirects, and a response body
/// read only up to the caller's limit.
/// </summary>
public static class HostServiceHttp
{
    /// <summary>Body is null when the response is larger than the limit.</summary>
    public sealed record Result(int Status, byte[]? Body);

    /// <summary>
    /// A client over the given handler, which stays owned by its caller; without one, a handler
    /// with cookies and redirects off. Time limits come from each request's token.
    /// </summary>
    public static HttpClient Client(HttpMessageHandler? fetch) => fetch is null
        ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan }
        : new HttpClient(fetch, false) { Timeout = Timeout.InfiniteTimeSpan };

    public static async Task<Result> Post(HttpClient http, string url, Dictionary<string, string> headers,
        JsonNode body, int maxBytes, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(JsJson.StringifyUtf8(body))
        };
        request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        foreach (var (name, value) in headers)
            if (!request.Headers.TryAddWithoutValidation(name, value)) request.Content.Headers.TryAddWithoutValidation(name, value);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var collected = new MemoryStream();
        var chunk = new byte[16_384];
        int count;
        while ((count = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0)
        {
            // Reading stops at the first byte past the limit, so an oversized reply is never held.
            if (collected.Length + count > maxBytes) return new Result((int)response.StatusCode, null);
            collected.Write(chunk, 0, count);
        }
        return new Result((int)response.StatusCode, collected.ToArray());
    }
}

/// <summary>A host-service endpoint answered with a status other than the one expected.</summary>
public sealed class HostServiceHttpStatusException(int status) : Exception("host-service-http-status")
{
    public int Status { get; } = status;
}

/// <summary>What an enrollment run reaches outside itself: the machine service, the account and the journal.</summary>
public sealed class HostServiceEnrollmentPorts
{
    public required Func<bool> IsCurrent { get; init; }
    public required Func<string, string> SignOwnerPayload { get; init; }
    public required Func<JsonObject, Task> PersistRecovery { get; init; }
    public required Func<string, Task<JsonNode?>> Machine { get; init; }
    public required Func<JsonObject, Task<JsonObject>> Register { get; init; }
    public required Func<JsonObject, Task> Cancel { get; init; }
    public Func<double>? Clock { get; init; }
    public Func<int, Task>? Wait { get; init; }
}

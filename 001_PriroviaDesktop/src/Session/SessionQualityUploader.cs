namespace Prirovia.Desktop.Session;

using System.Net;
using System.Net.Http;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

/// <summary>
/// Reports browser/native metrics to the Worker. Best effort by design:
/// no throw, no queue, 10s timeout, one owner-paced retry after 5xx or a
/// thrown transport/timeout error. Any 4xx drops silently.
/// </summary>
public sealed class SessionQualityUploader
{
    /// <summary>
    /// Bounds each attempt separately, so one report can take up to 10 s, then a 30 s wait, then 10
    /// s more.
    /// </summary>
    public const int TimeoutMs = 10_000;
    /// <summary>
    /// One owner-paced retry after a transient failure, whether the
    /// server answered 5xx or no answer came at all.
    /// </summary>
    public const int RetryDelayMs = 30_000;

    public delegate Task<int> Sender(string url, string token, byte[] body, CancellationToken cancellation);

    private readonly string url;
    private readonly Sender send;
    private readonly Func<int, Task> delay;

    public SessionQualityUploader(
        string signalBaseUrl,
        HttpMessageHandler? handler = null,
        Sender? send = null,
        Func<int, Task>? delay = null)
    {
        url = PublicDeviceAccess.NormalizeBaseUrl(signalBaseUrl) + "/v1/telemetry/session-quality";
        this.send = send ?? HttpSender(handler);
        this.delay = delay ?? (ms => Task.Delay(ms));
    }

    public string Url => url;

    /// <summary>
    /// Fire and forget. Only the owner's own token is ever attached, and
    /// off or malformed config never touches the network.
    /// </summary>
    public Task Submit(SessionQualityReport report, SessionTelemetryTunables telemetry)
    {
        // Checked before serializing, so disabled telemetry or a malformed token does no work and
        // sends nothing.
        if (!telemetry.Enabled || !SessionTunables.IsToken(telemetry.Token))
            return Task.CompletedTask;

        var body = JsJson.StringifyUtf8(report.ToJson());
        // Oversized reports are dropped, never trimmed or split.
        if (body.Length > 4096) return Task.CompletedTask;
        var token = telemetry.Token!;
        // Runs off the caller's context; the catch below makes the returned task always complete
        // without a fault, including when the delay throws.
        return Task.Run(async () =>
        {
            try
            {
                if (await Attempt(token, body).ConfigureAwait(false)) return;
                await delay(RetryDelayMs).ConfigureAwait(false);
                // The second result is ignored; there is never a third attempt.
                await Attempt(token, body).ConfigureAwait(false);
            }
            catch
            {
                // Deliberately ignored: quality telemetry cannot fail the
                // session it observes.
            }
        });
    }

    /// <summary>
    /// True when no retry is needed (any answer below 500); false after a
    /// 5xx or a thrown transport/timeout error.
    /// </summary>
    private async Task<bool> Attempt(string token, byte[] body)
    {
        using var timeout = new CancellationTokenSource(TimeoutMs);
        int status;
        try
        {
            status = await send(url, token, body, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
        // Below 500, 4xx included, counts as done, so a rejected report is not retried.
        return status < 500;
    }

    private static Sender HttpSender(HttpMessageHandler? handler)
    {
        var client = new Lazy<HttpClient>(() =>
        {
            // A handler passed in is not disposed with the client, so the caller keeps owning it.
            var value = handler is null
                ? AccountFetch.CreateClient()
                : new HttpClient(handler, disposeHandler: false);
            // The per-attempt token source is the only deadline, so the client's own timeout must
            // not cut in first.
            value.Timeout = Timeout.InfiniteTimeSpan;
            return value;
        });
        return async (url, token, body, cancellation) =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Headers-read suffices since only the status code is used; disposing the response
            // releases the unread body.
            using var response = await client.Value
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation)
                .ConfigureAwait(false);
            return (int)response.StatusCode;
        };
    }
}

namespace Prirovia.Desktop.Protocol;

/// <summary>
/// Passes requests on unchanged and teaches <see cref="ServerClock.Shared"/> the server's time from
/// the Date header of every response that comes from one of the given origins; other servers never
/// move the clock.
/// </summary>
public sealed class ServerClockHandler(HttpMessageHandler inner, IReadOnlySet<string> origins)
    : DelegatingHandler(inner)
{
    /// <summary>The origins of the given URLs; a missing or malformed URL is left out.</summary>
    public static IReadOnlySet<string> Origins(params string?[] urls) =>
        urls.Select(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : null)
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sent = SystemClock.Instance.NowMs();
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The Date header drops the milliseconds, so the middle of its second is taken, against the
        // middle of the round trip.
        if (response.Headers.Date is { } date && request.RequestUri is { IsAbsoluteUri: true } uri
            && origins.Contains(uri.GetLeftPart(UriPartial.Authority)))
            ServerClock.Shared.Observe(date.ToUnixTimeMilliseconds() + 500, (sent + SystemClock.Instance.NowMs()) / 2);
        return response;
    }
}

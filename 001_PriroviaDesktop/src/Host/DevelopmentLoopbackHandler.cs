using System.Net.Http;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.Host;

/// <summary>
/// Development only: sends every request to one loopback origin named by
/// PRIROVIA_NATIVE_DEV_LOOPBACK_ORIGIN, keeping its path and query, so a local server stands in
/// for the signal and account services. Release builds never create it.
/// </summary>
public sealed class DevelopmentLoopbackHandler : DelegatingHandler
{
    public const string OriginEnvironmentKey = "PRIROVIA_NATIVE_DEV_LOOPBACK_ORIGIN";

    private DevelopmentLoopbackHandler(Uri origin)
        : base(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false }) => Origin = origin;

    public Uri Origin { get; }

    /// <summary>
    /// Null unless the build is development and the variable holds a bare http or https origin on
    /// 127.0.0.1, ::1 or localhost.
    /// </summary>
    public static DevelopmentLoopbackHandler? Create(DesktopDataLocation location, IReadOnlyDictionary<string, string>? environment = null)
    {
        if (location.Release) return null;
        var value = environment is null
            ? Environment.GetEnvironmentVariable(OriginEnvironmentKey)
            : environment.GetValueOrDefault(OriginEnvironmentKey);
        if (string.IsNullOrEmpty(value) || !Uri.TryCreate(value, UriKind.Absolute, out var origin)
            || origin.Scheme is not ("http" or "https") || !origin.IsLoopback || origin.UserInfo.Length > 0
            || origin.PathAndQuery != "/" || origin.Fragment.Length > 0)
            return null;
        return new DevelopmentLoopbackHandler(origin);
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { IsAbsoluteUri: true } uri)
            request.RequestUri = new Uri(Origin, uri.PathAndQuery);
        return base.SendAsync(request, cancellationToken);
    }
}

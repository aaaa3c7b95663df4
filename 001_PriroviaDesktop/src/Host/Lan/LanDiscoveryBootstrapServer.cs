/*
 * Serves LAN discovery over HTTP. Start replaces any running server with a new LanHttpServer built
 * from fixed limits and makes it listen. Each request goes to Handle, which answers only GET
 * /v1/discovery, checks a per-remote-address rate limiter, and returns the JSON built by the
 * supplied announcement callback. The status record keeps the listening flag, host, bound port and
 * last start error, and Close resets the limiter and marks the server as not listening.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Lan;

public sealed record LanDiscoveryBootstrapStatus(bool Listening, string Host, int? Port, string? Error);

public sealed class LanDiscoveryBootstrapServer
{
    public static readonly AddressRateLimit BootstrapRateLimit = new(5, 30, 10_000, 256);
    public const int BootstrapPort = 43126;
    public const int MaxConnections = 32;
    public const int RequestTimeoutMs = 5_000;
    public const int KeepAliveTimeoutMs = 1_000;

    private readonly Func<JsonObject> createAnnouncement;
    private readonly AddressRateLimiter answers;
    private LanHttpServer? server;
    private LanDiscoveryBootstrapStatus status = new(false, "0.0.0.0", null, null);

    public LanDiscoveryBootstrapServer(Func<JsonObject> createAnnouncement, AddressRateLimit? rateLimit = null)
    {
        this.createAnnouncement = createAnnouncement;
        answers = new(rateLimit ?? BootstrapRateLimit);
    }

    public LanDiscoveryBootstrapStatus GetStatus() => status;

    public async Task<LanDiscoveryBootstrapStatus> Start(
        string host = "0.0.0.0",
        int port = BootstrapPort)
    {
        // Closing first means a restart never leaves the earlier server listening, and it also
        // clears the rate limiter.
        await Close();
        var created = new LanHttpServer(
            Handle,
            new LanHttpServer.Settings(
                MaxConnections,
                RequestTimeoutMs,
                RequestTimeoutMs,
                KeepAliveTimeoutMs)
        );
        server = created;
        try
        {
            created.Listen(host, port);
        }
        catch (Exception exception)
        {
            // On a failed Listen, status keeps the error with no port, the half-made server is
            // closed with its own errors ignored, and the original exception is rethrown to the
            // caller.
            server = null;
            status = new(false, host, null, LanDiscovery.Slice(exception.Message, 300));
            try
            {
                await created.Close();
            }
            catch
            {
            }
            throw;
        }
        // Uses the port the server reports, falling back to the requested port when that is null.
        status = new(true, host, created.Port ?? port, null);
        return GetStatus();
    }

    public async Task Close()
    {
        // The field is cleared before awaiting, so calling Close again or with nothing started
        // finds null and closes nothing twice.
        var active = server;
        server = null;
        answers.Clear();
        if (active != null)
        {
            await active.Close();
        }
        // The with expression keeps Host and Error from the last Start, so a failed start's error
        // remains visible after Close.
        status = status with
        {
            Listening = false,
            Port = null,
        };
    }

    private Task<LanHttpResponse> Handle(LanHttpRequest request)
    {
        // Method and URL must match exactly, so a query string or trailing slash gets a 404.
        if (request.Method != "GET" || request.Url != "/v1/discovery")
            return Task.FromResult(Write(404, new JsonObject { ["error"] = "not-found" }));

        // Only requests that pass the route check reach the limiter.
        if (!answers.Allow(request.RemoteAddress))
            return Task.FromResult(
                Write(429, new JsonObject { ["error"] = "discovery-rate-limited" })
            );

        try
        {
            return Task.FromResult(Write(200, createAnnouncement()));
        }
        catch (Exception exception)
        {
            // An exception from the announcement callback becomes a 503 whose reason is the
            // message passed through LanDiscovery.Slice with a limit of 200.
            return Task.FromResult(
                Write(503, new JsonObject
                {
                    ["error"] = "discovery-unavailable",
                    ["reason"] = LanDiscovery.Slice(exception.Message, 200),
                })
            );
        }
    }

    private static LanHttpResponse Write(int statusCode, JsonNode body)
    {
        // Content-Length is the encoded byte count, not the string length, so non-ASCII text is
        // counted correctly.
        var bytes = Protocol.JsJson.StringifyUtf8(body);
        return new LanHttpResponse(
            statusCode,
            [
                new("Cache-Control", "no-store"),
                new("Content-Length", bytes.Length.ToString(
                    System.Globalization.CultureInfo.InvariantCulture
                )),
                new("Content-Type", "application/json; charset=utf-8"),
                new("X-Content-Type-Options", "nosniff"),
            ],
            bytes
        );
    }
}

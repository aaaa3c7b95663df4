using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// Device access for the host service. The service key signs the access challenge, and the
/// delegation certificate vouches for that key in place of the host's own device key. Grants are
/// cached and refreshed like the host's own.
/// </summary>
public sealed class HostServiceAccessClient : IHostDeviceAccess, IPublicDeviceAccessAuthenticator
{
    public sealed class Options
    {
        public required string BaseUrl { get; init; }
        public required JsonObject Certificate { get; init; }
        public required HostServiceDelegation.HostRoot TrustedHost { get; init; }
        public required Func<string, CancellationToken, Task<string>> SignChallenge { get; init; }
        public HttpMessageHandler? Fetch { get; init; }
        public bool AllowLoopbackTestTransport { get; init; }
    }

    private const int MaxBodyBytes = 8192;
    private readonly Options options;
    private readonly string origin;
    private readonly HttpClient http;
    private readonly PublicDeviceAccessTokenManager tokens;

    public HostServiceAccessClient(Options options)
    {
        var url = JsUrl.Parse(options.BaseUrl);
        // Plain http is accepted only for loopback while test transport is allowed.
        if (url is null || url.Username != "" || url.Password != "" || url.Search != "" || url.Hash != "" ||
            (url.Protocol != "https:" && !(options.AllowLoopbackTestTransport && url.Protocol == "http:" && url.Loopback)))
            throw new InvalidOperationException("host-service-access-origin-invalid");
        this.options = options;
        origin = url.Origin;
        http = HostServiceHttp.Client(options.Fetch);
        tokens = new PublicDeviceAccessTokenManager(this);
    }

    public Task<PublicDeviceAccessGrant> GetGrant() => tokens.GetGrant();

    public void Clear() => tokens.Clear();

    public async Task<PublicDeviceAccessGrant> Authenticate(double nowMs, CancellationToken cancellation = default)
    {
        var host = options.TrustedHost;
        var response = await Post("challenge", new JsonObject
        {
            ["schemaVersion"] = 1,
            ["deviceId"] = host.DeviceId,
            ["certificate"] = options.Certificate.DeepClone()
        }, cancellation);
        if (response is not JsonObject offered || !JsJson.HasExactKeys(offered, "schemaVersion", "challenge") ||
            JsJson.Num(offered["schemaVersion"]) != 1)
            throw new InvalidOperationException("host-service-access-response-invalid");
        var challenge = PublicDeviceAccess.ValidateChallengePayload(offered["challenge"], nowMs);
        // The service key signs only a challenge issued to this host and account.
        if (JsJson.Str(challenge["deviceId"]) != host.DeviceId || JsJson.Str(challenge["accountId"]) != host.AccountId)
            throw new InvalidOperationException("host-service-access-subject-mismatch");
        var transcript = HostServiceDelegation.SessionTranscript("access",
            PublicDeviceAccess.SerializeChallengePayload(challenge, nowMs));
        var signature = await options.SignChallenge(transcript, cancellation);
        var exchanged = await Post("exchange", new JsonObject
        {
            ["schemaVersion"] = 1,
            ["certificate"] = options.Certificate.DeepClone(),
            ["signedChallenge"] = new JsonObject
            {
                ["payload"] = challenge.DeepClone(),
                ["signatureAlgorithm"] = "ecdsa-p256-sha256",
                ["signatureBase64"] = signature
            }
        }, cancellation);
        if (exchanged is not JsonObject exchange || !JsJson.HasExactKeys(exchange, "schemaVersion", "grant") ||
            JsJson.Num(exchange["schemaVersion"]) != 1)
            throw new InvalidOperationException("host-service-access-response-invalid");
        var grant = PublicDeviceAccess.ValidateGrant(exchange["grant"], nowMs);
        if (grant.DeviceId != host.DeviceId || grant.AccountId != host.AccountId)
            throw new InvalidOperationException("host-service-access-subject-mismatch");
        return grant;
    }

    private async Task<JsonNode?> Post(string step, JsonObject body, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(10_000);
        var result = await HostServiceHttp.Post(http, origin + "/v1/host-service/access/" + step,
            new Dictionary<string, string> { ["Accept"] = "application/json" }, body, MaxBodyBytes, timeout.Token);
        // A refusal keeps its status as the inner cause, so the service reports why it waits.
        if (result.Status != 200)
            throw new InvalidOperationException("host-service-access-denied",
                new HostServiceHttpStatusException(result.Status));
        if (result.Body is null || result.Body.Length > MaxBodyBytes)
            throw new InvalidOperationException("host-service-access-response-invalid");
        return JsJson.Parse(result.Body);
    }
}

/*
 * Obtains and caches a short-lived device access token from the account service through a
 * challenge, signature and exchange flow. AccessToken returns the cached grant while it is more
 * than a minute from expiry, and otherwise starts or joins a single shared mint task under a lock.
 * Clear raises a generation counter, so mints started before it finish without storing their
 * grant. Mint requests a challenge, checks that it is bound to this device, has the injected
 * signer sign its serialized form, and exchanges the signature for a grant. Post sends JSON, caps
 * the response size and turns transport failures into contract exceptions.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public sealed partial class AccountDeviceAccessTokenSource(AccountDeviceAccessSourceOptions options)
    : IAccountDeviceAccessProvider
{
    /// <summary>
    /// Compared against the response text's character count in Post, not its encoded byte length.
    /// </summary>
    public const int MaxResponseBytes = 4 * 1024 * 1024;
    public const int DefaultTimeoutMs = 10_000;
    /// <summary>
    /// A grant expiring at 1,000,000 ms is reused only while now is below 940,000 ms.
    /// </summary>
    public const double TokenRefreshWindowMs = 60_000.0;
    /// <summary>
    /// Normalized once at construction, so an invalid or non-HTTPS base fails when the object is
    /// created rather than on the first request.
    /// </summary>
    private readonly string baseUrl = JsUrl.NormalizeAccountBase(
        options.BaseUrl,
        "invalid-account-provider-url",
        "账号服务地址无效。",
        "账号服务必须使用 HTTPS；仅本机开发允许 HTTP 回环地址。");
    /// <summary>
    /// Guards grant, pending and generation; every read and write of those three happens inside
    /// this lock.
    /// </summary>
    private readonly Lock gate = new();
    private PublicDeviceAccessGrant? grant;
    private Task<PublicDeviceAccessGrant?>? pending;
    /// <summary>
    /// Captured by each mint when it starts, and compared again when it finishes.
    /// </summary>
    private int generation;

    /// <summary>
    /// The \z anchor rejects a trailing newline, which $ would still accept.
    /// </summary>
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")]
    private static partial Regex DeviceIdPattern();

    public static IAccountDeviceAccessProvider Create(AccountDeviceAccessSourceOptions options)
        => new AccountDeviceAccessTokenSource(options);

    public async Task<string> DeviceId()
    {
        var deviceId = await options.DeviceId().ConfigureAwait(false);
        if (!DeviceIdPattern().IsMatch(deviceId))
            throw new AccountDeviceContractException("account-local-device-identity-unavailable", "当前设备身份不可用。");
        return deviceId;
    }

    public async Task<string?> AccessToken(bool force)
    {
        Task<PublicDeviceAccessGrant?> operation;
        lock (gate)
        {
            var now = options.Clock.NowMs();
            // A forced call skips the cache and drops the grant, but still joins a mint already in
            // flight rather than starting a second one.
            if (!force && grant is not null && JsDate.Parse(grant.ExpiresAt) - TokenRefreshWindowMs > now) return grant.AccessToken;
            if (force)
                grant = null;
            // Single-flight: concurrent callers share one pending task until it completes or Clear
            // detaches it.
            if (pending is null)
            {
                var requestGeneration = generation;
                var minting = Mint();
                Task<PublicDeviceAccessGrant?>? created = null;
                // created is assigned before CacheAsync can reach its finally block, which
                // compares pending to it by reference.
                created = CacheAsync();
                pending = created;

                async Task<PublicDeviceAccessGrant?> CacheAsync()
                {
                    // Yielding first makes CacheAsync return to the caller before its body runs,
                    // so pending is set to created before the finally block can clear it, even
                    // when minting has already finished.
                    await Task.Yield();
                    try
                    {
                        var value = await minting.ConfigureAwait(false);
                        lock (gate)
                        {
                            // A Clear since this mint began makes its result null for every waiter
                            // and leaves grant untouched.
                            if (requestGeneration != generation)
                                return null;
                            grant = value;
                        }
                        return value;
                    }
                    finally
                    {
                        lock (gate)
                        {
                            // After a Clear and a newer request, pending may already hold a newer
                            // task, which must not be dropped here.
                            if (ReferenceEquals(pending, created))
                                pending = null;
                        }
                    }
                }
            }
            operation = pending;
        }
        // A null grant yields a null token, and a mint exception reaches every caller awaiting the
        // shared task.
        return (await operation.ConfigureAwait(false))?.AccessToken;
    }

    public void Clear()
    {
        lock (gate)
        {
            // Bumping generation detaches any running mint, and nulling pending lets the next call
            // start a fresh one.
            generation += 1;
            grant = null;
            pending = null;
        }
    }

    private static AccountDeviceContractException Unavailable(string message = "设备访问授权暂时不可用。")
        => new("account-device-access-unavailable", message);

    private async Task<PublicDeviceAccessGrant?> Mint()
    {
        var deviceId = await DeviceId().ConfigureAwait(false);
        // At most two challenge and exchange rounds; only a 403 or 404 on the first exchange leads
        // to the second.
        for (var attempt = 0; attempt < 2; attempt += 1)
        {
            // The same instant is used to validate the challenge and to serialize it for signing.
            var now = options.Clock.NowMs();
            var (status, response) = await Post("/v1/device-access/challenge",
                new JsonObject { ["schemaVersion"] = 1, ["deviceId"] = deviceId }).ConfigureAwait(false);
            // A refused challenge means no grant is available; it is not an error and is not
            // retried.
            if (status is 403 or 404) return null;
            // The envelope must hold exactly these two keys with schemaVersion 1; anything else,
            // including an unparseable body, is reported as unavailable.
            if (status != 200 || response is not JsonObject challengeResponse
                || !JsJson.HasExactKeys(challengeResponse, ["schemaVersion", "challenge"])
                || JsJson.Num(challengeResponse["schemaVersion"]) != 1)
                throw Unavailable();
            var challenge = PublicDeviceAccess.ValidateChallengePayload(challengeResponse["challenge"], now);
            if (JsJson.Str(challenge["deviceId"]) != deviceId)
                throw Unavailable("设备访问挑战未绑定当前设备。");
            var signature = await options.SignSerializedPayload(PublicDeviceAccess.SerializeChallengePayload(challenge, now))
                .ConfigureAwait(false);
            (status, response) = await Post("/v1/device-access/exchange", new JsonObject
            {
                ["schemaVersion"] = 1,
                ["signedChallenge"] = new JsonObject
                {
                    ["payload"] = challenge.DeepClone(),
                    ["signatureAlgorithm"] = "ed25519",
                    ["signatureBase64"] = signature,
                },
            }).ConfigureAwait(false);
            if (status is 403 or 404)
            {
                // The first refusal retries with a fresh challenge; a second refusal gives up with
                // null.
                if (attempt == 0) continue;
                return null;
            }
            if (status != 200 || response is not JsonObject exchangeResponse
                || !JsJson.HasExactKeys(exchangeResponse, ["schemaVersion", "grant"])
                || JsJson.Num(exchangeResponse["schemaVersion"]) != 1)
                throw Unavailable();
            var accessGrant = PublicDeviceAccess.ValidateGrant(exchangeResponse["grant"], options.Clock.NowMs());
            // The grant must match both this device and the account named in the challenge it
            // answers.
            if (accessGrant.DeviceId != deviceId || accessGrant.AccountId != JsJson.Str(challenge["accountId"]))
                throw Unavailable("设备访问授权未绑定当前设备。");
            return accessGrant;
        }
        return null;
    }

    private async Task<(int Status, JsonNode? Body)> Post(string path, JsonObject body)
    {
        try
        {
            var response = await AccountFetch.SendJson(
                options.Http,
                HttpMethod.Post,
                baseUrl + path,
                new Dictionary<string, string> { ["Accept"] = "application/json" },
                body,
                DefaultTimeoutMs).ConfigureAwait(false);
            var text = response.Text();
            if (text.Length > MaxResponseBytes)
                throw Unavailable("设备访问授权响应过大。");
            JsonNode? value;
            try
            {
                // Parse failures become a null body, so a 403 or 404 is still decided by status
                // alone, while a null body fails the schema checks for a 200.
                value = JsJson.Parse(text);
            }
            catch (Exception)
            {
                value = null;
            }
            return (response.Status, value);
        }
        catch (AccountDeviceContractException)
        {
            // Rethrown unchanged so the oversize error keeps its own code instead of being turned
            // into a network failure below.
            throw;
        }
        catch (AccountFetch.TimeoutException)
        {
            throw new AccountDeviceContractException("login-device-timeout", "网络不可用，请稍后重试。");
        }
        catch (Exception)
        {
            throw new AccountDeviceContractException("login-device-network-failed", "网络不可用，请稍后重试。");
        }
    }
}

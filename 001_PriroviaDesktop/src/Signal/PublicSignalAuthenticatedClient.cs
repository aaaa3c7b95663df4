/*
 * Hands out one cached signalling service client whose tokens come from a device-access token
 * manager that this object owns. Client fetches a grant, checks that it was issued to this device
 * and to the account already bound, and only then creates or returns the cached service client
 * under the lock. A generation counter, raised by Clear, retires older clients: the token callback
 * inside each service client checks its captured generation before and after every refresh. The
 * callback also rejects any grant whose account or device differs from the ones the client was
 * built for.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public sealed record PublicSignalAuthenticatedStatus(
    bool Authenticated,
    string? AccountId,
    string? DeviceId,
    string? ExpiresAt);

/// <summary>
/// Hands out a public signalling client bound to one device and one account. A refreshed grant may change
/// neither the device nor the account the client was bound to.
/// </summary>
public sealed class PublicSignalAuthenticatedClient : IPublicSignalAuthenticatedClient, IAccountHostAuthenticatedClient
{
    private readonly string baseUrl;
    private readonly string deviceId;
    private readonly HttpClient? http;
    private readonly PublicDeviceAccessTokenManager tokens;
    private readonly Lock gate = new();
    private PublicSignalServiceClient? signalClient;
    private string? boundAccountId;
    private int generation;

    public PublicSignalAuthenticatedClient(
        string baseUrl,
        string deviceId,
        Func<string, string> signSerializedPayload,
        HttpClient? http,
        Func<double>? clock = null)
    {
        this.baseUrl = baseUrl;
        this.deviceId = deviceId;
        this.http = http;
        // The token manager is built over a device-access client that uses the same base URL,
        // device id, signer and HTTP client as this object.
        tokens = new PublicDeviceAccessTokenManager(new PublicDeviceAccessClient(baseUrl, deviceId, signSerializedPayload, http), clock, 60000d);
    }

    /// <summary>Returns the shared public device grant, obtaining it when none is held yet.</summary>
    public Task<PublicDeviceAccessGrant> Grant() => tokens.GetGrant();

    public async Task<IPublicSignalClient> Client()
    {
        // The generation is read before awaiting the grant, so a Clear that runs during the fetch
        // makes this call throw instead of binding the grant to a new context.
        var requestedGeneration = generation;
        var grant = await tokens.GetGrant().ConfigureAwait(false);
        if (requestedGeneration != generation)
            throw new ContractException("public-device-access-client-retired", "This public client belongs to an earlier account context.");
        // On a mismatch the held grant and binding are dropped, so the next call starts from a
        // fresh grant.
        if (grant.DeviceId != deviceId)
        {
            Clear();
            throw new ContractException("public-device-access-subject-mismatch", "Public device access was issued to another device.");
        }
        // The first successful call fixes the bound account, and every later grant must carry that
        // same account.
        if (boundAccountId is not null && grant.AccountId != boundAccountId)
        {
            Clear();
            throw new ContractException("public-device-access-account-rebound", "Public device access changed account without local recovery.");
        }
        using (gate.EnterScope())
        {
            // An existing client is returned as is, and the grant fetched above is not passed to
            // it, because that client pulls its own tokens through its callback.
            if (signalClient is not null) return signalClient;
            boundAccountId = grant.AccountId;
            var bound = grant.AccountId;
            // Each client keeps the generation it was created in, so the callback can detect that
            // a Clear has retired it.
            var clientGeneration = generation;
            signalClient = new PublicSignalServiceClient(baseUrl, bound, deviceId, async () =>
            {
                if (clientGeneration != generation)
                    throw new ContractException("public-device-access-client-retired", "This public client belongs to an earlier account context.");
                var next = await tokens.GetGrant().ConfigureAwait(false);
                if (clientGeneration != generation)
                    throw new ContractException("public-device-access-client-retired", "This public client belongs to an earlier account context.");
                // The check compares against the captured account, because the field is reset to
                // null by Clear.
                if (next.AccountId != bound || next.DeviceId != deviceId)
                {
                    Clear();
                    throw new ContractException("public-device-access-subject-mismatch", "Refreshed public access changed its bound subject.");
                }
                return next.AccessToken;
            }, http, 10000);
            return signalClient;
        }
    }

    public PublicSignalAuthenticatedStatus Status()
    {
        var local = tokens.Status();
        // Once an account is bound it takes precedence over the token manager's account.
        return new PublicSignalAuthenticatedStatus(local.Authenticated, boundAccountId ?? local.AccountId, deviceId, local.ExpiresAt);
    }

    /// <summary>
    /// The cast holds because Client only ever returns a PublicSignalServiceClient.
    /// </summary>
    async Task<IAccountHostAuthorizationClient> IAccountHostAuthenticatedClient.Client() =>
        (PublicSignalServiceClient)await Client();

    public void Clear()
    {
        using (gate.EnterScope())
        {
            // The generation is raised first, so any call or callback that captured the old value
            // throws from then on.
            generation++;
            tokens.Clear();
            signalClient = null;
            boundAccountId = null;
        }
    }
}

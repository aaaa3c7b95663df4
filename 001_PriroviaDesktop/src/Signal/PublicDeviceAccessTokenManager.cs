/*
 * Caches one short-lived device access grant and hands out its token, re-authenticating once the
 * grant's expiry falls within the refresh window. Concurrent callers without a fresh grant share
 * one pending task, so only one authentication runs at a time. Every field is accessed under the
 * gate lock. Clear bumps a generation counter so that an authentication already in flight cannot
 * store its grant afterwards.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public sealed class PublicDeviceAccessTokenManager
{
    private readonly IPublicDeviceAccessAuthenticator authenticator;
    private readonly Func<double> clock;
    private readonly double refreshWindowMs;
    private PublicDeviceAccessGrant? grant;
    private Task<PublicDeviceAccessGrant>? pending;
    /// <summary>
    /// Incremented by Clear. A completing refresh stores its grant only if the value it captured at
    /// start is still current.
    /// </summary>
    private int generation;
    private readonly Lock gate = new();

    public PublicDeviceAccessTokenManager(
        IPublicDeviceAccessAuthenticator authenticator,
        Func<double>? clock = null,
        double refreshWindowMs = 60000d)
    {
        this.authenticator = authenticator;
        this.clock = clock ?? ServerClock.NowMs;
        this.refreshWindowMs = refreshWindowMs;
        // Values are milliseconds in the range 0 to 300000, so the default 60000 refreshes a grant
        // one minute before it expires.
        if (!JsJson.IsSafeInteger(refreshWindowMs) || refreshWindowMs < 0d || refreshWindowMs > 300000d)
            throw new ArgumentOutOfRangeException(nameof(refreshWindowMs), "public device access refresh window is invalid");
    }

    public async Task<string> GetAccessToken()
        => (await GetGrant().ConfigureAwait(false)).AccessToken;

    public Task<PublicDeviceAccessGrant> GetGrant()
    {
        // The clock is read once, outside the lock, and that instant is used for the freshness
        // check, the authenticator call and grant validation.
        double now = clock();
        if (!double.IsFinite(now))
            throw new InvalidOperationException("public device access clock is invalid");
        lock (gate)
        {
            if (grant is not null && JsDate.Parse(grant.ExpiresAt) > now + refreshWindowMs)
                return Task.FromResult(grant);
            if (pending is null)
            {
                int requestGeneration = generation;
                Task<PublicDeviceAccessGrant> authentication = authenticator.Authenticate(now, default);
                Task<PublicDeviceAccessGrant>? created = null;
                created = CompleteAsync();
                pending = created;

                async Task<PublicDeviceAccessGrant> CompleteAsync()
                {
                    // Makes the body run only after created and pending are assigned, so the
                    // finally block compares pending against this task even when authentication
                    // completes synchronously.
                    await Task.Yield();
                    try
                    {
                        PublicDeviceAccessGrant authenticated = await authentication.ConfigureAwait(false);
                        // The authenticator's result is rebuilt as a schema-1 grant object and
                        // validated against the same now before it is stored.
                        PublicDeviceAccessGrant validated = PublicDeviceAccess.ValidateGrant(new JsonObject
                        {
                            ["schemaVersion"] = 1,
                            ["accountId"] = authenticated.AccountId,
                            ["deviceId"] = authenticated.DeviceId,
                            ["accessToken"] = authenticated.AccessToken,
                            ["expiresAt"] = authenticated.ExpiresAt
                        }, now);
                        // A grant already inside the window would be refreshed again on the next
                        // call. With now 1,000,000 and window 60000, an expiry of 1,050,000 fails
                        // because 1,050,000 <= 1,060,000.
                        if (JsDate.Parse(validated.ExpiresAt) <= now + refreshWindowMs)
                            throw new InvalidOperationException("public device access grant expires inside the refresh window");
                        lock (gate)
                        {
                            if (generation != requestGeneration)
                                throw new InvalidOperationException("public device access authentication was cleared");
                            grant = validated;
                        }
                        return validated;
                    }
                    finally
                    {
                        lock (gate)
                        {
                            // Clear may have replaced or nulled pending meanwhile. Only this
                            // task's own slot is released, so a newer refresh stays in place.
                            if (ReferenceEquals(pending, created))
                                pending = null;
                        }
                    }
                }
            }
            return pending;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            generation++;
            grant = null;
            pending = null;
        }
    }

    public PublicDeviceAccessTokenStatus Status()
    {
        lock (gate)
        {
            // Reports whatever grant is cached, without checking its expiry against the clock.
            return grant is null
                ? new PublicDeviceAccessTokenStatus(false, null, null, null)
                : new PublicDeviceAccessTokenStatus(true, grant.AccountId, grant.DeviceId, grant.ExpiresAt);
        }
    }
}

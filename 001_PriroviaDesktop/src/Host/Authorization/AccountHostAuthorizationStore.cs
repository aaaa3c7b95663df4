/*
 * Holds one host's account authorization state: validated requests awaiting a decision, the ids
 * already decided, short-lived session grants kept in memory, and controller relationships loaded
 * from and written back to a JSON file in the given directory. Create loads that file and Submit
 * records a request. Decide needs the request submitted first; it plans the outcome through the
 * protocol, builds the decision, grant and relationship, checks that its caller is still current,
 * writes the file when relationships changed, and only then commits memory.
 * RenewActiveSessionGrant extends a grant that Decide issued.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

public sealed class AccountHostAuthorizationStoreException(string code, string message)
    : Prirovia.Desktop.Protocol.ContractException(code, message);

public sealed record EffectiveAccountController(JsonObject Controller, string Source);

/// <summary>
/// The host's account authorization state under the host data root: pending account requests and
/// live session grants in memory, long-lived relationships in account-host-authorizations-v1.json.
/// </summary>
public sealed class AccountHostAuthorizationStore
{
    private const string FileName = "account-host-authorizations-v1.json";
    private readonly string file;
    private readonly string? hostDeviceId;
    private readonly Func<double> now;
    /// <summary>
    /// Validated requests keyed by id. Submitting a pending id again replaces the earlier copy.
    /// </summary>
    private readonly Dictionary<string, JsonObject> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Never cleared, so each request id can be decided at most once per store.
    /// </summary>
    private readonly HashSet<string> decided = new(StringComparer.Ordinal);
    /// <summary>
    /// Session grants issued by Decide, keyed by grant id and held only in memory.
    /// </summary>
    private readonly Dictionary<string, JsonObject> grants = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced as a whole by Decide and never edited in place, so a failed write or a superseded
    /// decision leaves the current list untouched.
    /// </summary>
    private List<JsonObject> relationships;

    private AccountHostAuthorizationStore(string file, string? hostDeviceId, List<JsonObject> relationships)
    {
        this.file = file; this.hostDeviceId = hostDeviceId; this.relationships = relationships; now = ServerClock.NowMs;
    }

    private static AccountHostAuthorizationStoreException Fail(string code, string message) => new(code, message);

    /// <summary>
    /// Loads the relationships file of the directory; a missing file is an empty store, and a file
    /// that does not parse or holds an invalid relationship throws.
    /// </summary>
    public static async Task<AccountHostAuthorizationStore> Create(string directory, string? hostDeviceId)
    {
        // Creates the directory when it is missing so that later writes have a place to go.
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, FileName);
        var relationships = new List<JsonObject>();
        if (File.Exists(file))
        {
            try
            {
                // Any read, parse or validation error, including a wrong schemaVersion or a
                // missing relationships array, becomes account-host-authorization-store-invalid
                // below.
                var document = JsJson.Parse(await File.ReadAllTextAsync(file)) as JsonObject;
                if (document is null || JsJson.Num(document["schemaVersion"]) != 1 || document["relationships"] is not JsonArray items)
                    throw new FormatException();
                relationships.AddRange(items.Select(AccountHostAuthorizationHostProtocol.ValidateRelationship));
            }
            catch (Exception)
            {
                throw Fail("account-host-authorization-store-invalid", "账号 Host 授权记录已损坏。");
            }
        }
        return new AccountHostAuthorizationStore(file, hostDeviceId, relationships);
    }

    public void Submit(JsonObject request)
    {
        // Validated against the store clock and the host device id, so an invalid request throws
        // before anything is recorded.
        var validated = AccountHostAuthorization.ValidateRequest(request, now(), null, hostDeviceId);
        var requestId = JsJson.Str(validated["requestId"])!;
        if (decided.Contains(requestId))
            throw Fail("account-host-request-already-decided", "Host 授权请求已处理。");
        pending[requestId] = validated;
    }

    /// <summary>
    /// Only an unrevoked relationship for the same account, controller device and key fingerprint
    /// counts; null when there is none.
    /// </summary>
    public JsonObject? FindEffectiveRelationship(string accountId, string controllerDeviceId, string fingerprint)
        => (JsonObject?)Effective(accountId, controllerDeviceId)
            .FirstOrDefault(item => JsJson.Str(item["controllerPublicKeyFingerprintSha256"]) == fingerprint)?.DeepClone();

    /// <summary>
    /// A relationship is effective while its revokedAt is null and both the account and the
    /// controller device match. The key fingerprint is not part of this filter.
    /// </summary>
    private IEnumerable<JsonObject> Effective(string? accountId, string? controllerDeviceId)
        => relationships.Where(item => JsJson.IsNullProperty(item, "revokedAt")
            && JsJson.Str(item["accountId"]) == accountId && JsJson.Str(item["controllerDeviceId"]) == controllerDeviceId);

    /// <summary>
    /// Decides a submitted request once. isCurrent is asked just before anything is stored; with
    /// renewRelationship an existing relationship of the controller keeps its id and creation time,
    /// otherwise it is revoked and a new one is created.
    /// </summary>
    public async Task<JsonObject> Decide(string requestId, string kind, double? decidedAtMs, Func<bool>? isCurrent, bool renewRelationship)
    {
        // Checked before the pending lookup because a decided id has already left pending.
        if (decided.Contains(requestId))
            throw Fail("account-host-request-already-decided", "Host 授权请求已处理。");
        if (!pending.TryGetValue(requestId, out var request))
            throw Fail("account-host-request-not-found", "Host 授权请求不存在。");
        // The plan sets the kind, the granted capabilities and the decision time. It also says
        // whether a grant expires and whether a relationship is stored, and in which mode.
        var plan = AccountHostAuthorizationHostProtocol.PlanDecision(request, kind, decidedAtMs ?? now());
        var controller = (JsonObject)request["controllerIdentity"]!;
        var accountId = JsJson.Str(request["account"]!["accountId"]);
        var capabilities = new JsonArray(plan.GrantedCapabilities.Select(capability => (JsonNode?)JsonValue.Create(capability)).ToArray());
        // 18 random bytes encode to 24 base64url characters with no padding; this is the suffix of
        // the decision, grant and relationship ids.
        string Id() => NodeBase64.EncodeUrl(RandomNumberGenerator.GetBytes(18));
        var decision = AccountHostAuthorization.ValidateDecision(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["decisionId"] = "authdecision_" + Id(),
            ["requestId"] = requestId,
            ["kind"] = plan.Kind,
            ["decidedAt"] = plan.DecidedAt,
            ["accountId"] = accountId,
            ["controllerDeviceId"] = controller["deviceId"]!.DeepClone(),
            ["capabilities"] = capabilities.DeepClone()
        });
        // A session grant is issued only when the plan gives it an expiry.
        var grant = plan.GrantExpiresAt is null ? null : AccountHostAuthorization.ValidateSessionGrant(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["grantId"] = "accountgrant_" + Id(),
            ["requestId"] = requestId,
            ["accountId"] = accountId,
            ["hostDeviceId"] = request["hostDeviceId"]!.DeepClone(),
            ["controllerDeviceId"] = controller["deviceId"]!.DeepClone(),
            ["controllerDisplayName"] = controller["displayName"]!.DeepClone(),
            ["controllerPlatform"] = controller["platform"]!.DeepClone(),
            ["controllerPublicKeySpkiBase64"] = controller["publicKeySpkiBase64"]!.DeepClone(),
            ["controllerPublicKeyFingerprintSha256"] = controller["publicKeyFingerprintSha256"]!.DeepClone(),
            ["capabilities"] = capabilities.DeepClone(),
            ["confirmation"] = "local-user",
            ["issuedAt"] = plan.DecidedAt,
            ["expiresAt"] = plan.GrantExpiresAt,
            ["revokedAt"] = null
        });
        JsonObject? relationship = null;
        var next = relationships;
        if (plan.PersistRelationship)
        {
            // The first effective relationship for this account and controller device, whatever
            // its key fingerprint.
            var existing = Effective(accountId, JsJson.Str(controller["deviceId"])).FirstOrDefault();
            // Example: starting from [A effective, B], renewRelationship false gives [revoked copy
            // of A, B, new], and true gives [B, new], where new keeps A's id and createdAt. With
            // no existing relationship, both give the old list plus new.
            next = relationships.Where(item => !renewRelationship || !ReferenceEquals(item, existing))
                .Select(item => ReferenceEquals(item, existing) ? Revoked(item, plan.DecidedAt) : item).ToList();
            relationship = AccountHostAuthorizationHostProtocol.ValidateRelationship(new JsonObject
            {
                ["schemaVersion"] = 1,
                ["authorizationId"] = renewRelationship && existing is not null ? existing["authorizationId"]!.DeepClone() : "authorization_" + Id(),
                ["accountId"] = accountId,
                ["accountDisplayName"] = request["account"]!["displayName"]!.DeepClone(),
                ["controllerDeviceId"] = controller["deviceId"]!.DeepClone(),
                ["controllerDisplayName"] = controller["displayName"]!.DeepClone(),
                ["controllerPlatform"] = controller["platform"]!.DeepClone(),
                ["controllerPublicKeySpkiBase64"] = controller["publicKeySpkiBase64"]!.DeepClone(),
                ["controllerPublicKeyFingerprintSha256"] = controller["publicKeyFingerprintSha256"]!.DeepClone(),
                ["mode"] = plan.RelationshipMode,
                ["capabilities"] = capabilities.DeepClone(),
                ["createdAt"] = renewRelationship && existing is not null ? existing["createdAt"]!.DeepClone() : plan.DecidedAt,
                ["updatedAt"] = plan.DecidedAt,
                ["revokedAt"] = null
            });
            next.Add(relationship);
        }
        // Asked after everything is built but before any write or state change, so a superseded
        // decision stores nothing. A null callback never blocks.
        if (isCurrent?.Invoke() == false)
            throw Fail("account-host-decision-superseded", "Host 授权决定已失效。");
        // The file is written only when a relationship was added. Decisions without one change
        // memory only.
        if (!ReferenceEquals(next, relationships))
            await Write(next);
        // Memory is committed only after the write succeeded; if Write throws, the request stays
        // pending and can be decided again.
        relationships = next;
        pending.Remove(requestId);
        decided.Add(requestId);
        if (grant is not null) grants[JsJson.Str(grant["grantId"])!] = grant;
        // The grant and relationship are returned as copies so callers cannot alter the stored
        // objects.
        return new JsonObject
        {
            ["decision"] = decision,
            ["sessionGrant"] = grant?.DeepClone(),
            ["relationship"] = relationship?.DeepClone()
        };
    }

    private static JsonObject Revoked(JsonObject relationship, string at)
    {
        // Works on a copy, so the object in the old list stays as it was.
        var revoked = (JsonObject)relationship.DeepClone();
        revoked["updatedAt"] = at;
        revoked["revokedAt"] = at;
        return revoked;
    }

    /// <summary>
    /// Extends a live grant of this store: the caller must name its current expiry, and the new one
    /// lies in the next 15 minutes; an earlier expiry keeps the grant as it is.
    /// </summary>
    public Task<JsonObject> RenewActiveSessionGrant(string grantId, string? previousExpiresAt, string expiresAt)
    {
        // Example with now = T: the current grant must expire after T, and the new expiry must
        // fall after T and no later than T + 900000 ms. An expiry at or before the current one
        // passes these checks and returns the grant unchanged.
        var at = now();
        var next = JsDate.Parse(expiresAt);
        // previousExpiresAt must equal the stored string exactly, so a renewal based on an
        // outdated expiry fails.
        if (!grants.TryGetValue(grantId, out var grant) || JsJson.Str(grant["expiresAt"]) != previousExpiresAt
            || JsDate.Parse(JsJson.Str(grant["expiresAt"])) <= at || !double.IsFinite(next) || next <= at || next > at + 900_000)
            return Task.FromException<JsonObject>(Fail("account-host-grant-renewal-unavailable", "账号 Host 短时授权无法续期。"));
        if (next > JsDate.Parse(JsJson.Str(grant["expiresAt"])))
        {
            // The copy is validated before it replaces the stored grant, so a validation error
            // leaves the old grant in place.
            var renewed = (JsonObject)grant.DeepClone();
            renewed["expiresAt"] = expiresAt;
            grants[grantId] = grant = AccountHostAuthorization.ValidateSessionGrant(renewed);
        }
        // Returns a copy so the caller cannot change the stored grant.
        return Task.FromResult((JsonObject)grant.DeepClone());
    }

    private async Task Write(List<JsonObject> items)
    {
        var document = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["relationships"] = new JsonArray(items.Select(item => (JsonNode?)item.DeepClone()).ToArray())
        };
        // Written beside the target and moved over it, so a reader sees the old or the new file.
        var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
        // The finally removes the temporary file when the write or the move failed. After a
        // successful move, that file no longer exists.
        try
        {
            // Indented JSON followed by a trailing newline.
            await File.WriteAllTextAsync(temporary, JsJsonIndented.Stringify(document) + "\n");
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

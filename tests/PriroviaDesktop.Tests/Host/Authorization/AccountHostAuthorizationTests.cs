using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Protocol;
using Xunit;
using static Prirovia.Desktop.Tests.Host.HostTestData;

namespace Prirovia.Desktop.Tests.Host.Authorization;

public sealed class AccountHostAuthorizationTests
{
    private const string RequestId = "authreq_request0001";
    /// <summary>
    /// The fingerprint is read from the controller identity, so the relationship lookups match the
    /// requests.
    /// </summary>
    private static readonly string Fingerprint = JsJson.Str(Identity(ControllerSeed, ControllerDeviceId, "controller")["publicKeyFingerprintSha256"])!;

    /// <summary>
    /// Each test gets a fresh folder name. The path is not created here, and Create is given it as
    /// it stands.
    /// </summary>
    private static string Directory() => Path.Combine(Path.GetTempPath(), "prirovia-authorization-" + Guid.NewGuid().ToString("N"));

    /// <summary>The account's signal queue: pending requests in, decisions echoed back.</summary>
    private sealed class Queue(params JsonObject[] pending) : IAccountHostAuthenticatedClient, IAccountHostAuthorizationClient
    {
        public readonly List<JsonObject> Decided = new();
        public Task<IAccountHostAuthorizationClient> Client() => Task.FromResult<IAccountHostAuthorizationClient>(this);
        /// <summary>
        /// Each poll returns fresh copies of the same requests. Every round sees them pending, and
        /// changes made by the coordinator do not carry over.
        /// </summary>
        public Task<JsonArray> PollPendingAccountHostAuthorizations()
            => Task.FromResult(new JsonArray(pending.Select(item => (JsonNode?)item.DeepClone()).ToArray()));
        /// <summary>
        /// Long waiting is not offered, and a call to it throws.
        /// </summary>
        public Task<AccountHostAuthorizationWaitResult> WaitPendingAccountHostAuthorizations(int waitMs, CancellationToken signal)
            => throw new NotSupportedException();
        /// <summary>
        /// The decision is recorded and a copy is echoed back, as the service would.
        /// </summary>
        public Task<JsonObject> DecideAccountHostAuthorization(string requestId, JsonObject resolution)
        {
            Decided.Add(resolution);
            return Task.FromResult((JsonObject)resolution.DeepClone());
        }
    }

    [Fact]
    public async Task CoordinatorDecidesASameAccountRequestOnceAndKeepsTheRelationship()
    {
        var directory = Directory();
        var store = await AccountHostAuthorizationStore.Create(directory, HostDeviceId);
        var queue = new Queue(AuthorizationRequest(RequestId, "visual.view", "input.control"));
        // The same-account callback grants authority. The timer never fires, so rounds run only
        // through Start and SyncOnce.
        var coordinator = new AccountHostAuthorizationCoordinator(queue, store, new AccountHostAuthorizationCoordinatorOptions
        {
            AuthorizeSameAccountRequest = _ => true,
            SetTimer = (_, _) => () => { },
        });

        await coordinator.Start();
        // The queue still lists the request on the next round; it is already decided here.
        await coordinator.SyncOnce();
        coordinator.Stop();

        // Two rounds see the request, yet only one decision is sent.
        var resolution = Assert.Single(queue.Decided);
        Assert.Equal("decided", JsJson.Str(resolution["state"]));
        Assert.Equal("always-allow", JsJson.Str(resolution["decision"]!["kind"]));
        Assert.Equal(HostDeviceId, JsJson.Str(resolution["sessionGrant"]!["hostDeviceId"]));
        Assert.Null(coordinator.Status().LastErrorCode);
        var reopened = await AccountHostAuthorizationStore.Create(directory, HostDeviceId);
        // A store reopened from disk still holds the relationship. Its mode is "control" because
        // input.control was granted.
        Assert.Equal("control", JsJson.Str(reopened.FindEffectiveRelationship(AccountId, ControllerDeviceId, Fingerprint)?["mode"]));
    }

    [Fact]
    public async Task CoordinatorLeavesARequestWithoutAuthorityUndecided()
    {
        var store = await AccountHostAuthorizationStore.Create(Directory(), HostDeviceId);
        // With no same-account callback nothing authorizes the request, so it stays pending.
        var queue = new Queue(AuthorizationRequest(RequestId, "visual.view"));
        var coordinator = new AccountHostAuthorizationCoordinator(queue, store, new AccountHostAuthorizationCoordinatorOptions
        {
            SetTimer = (_, _) => () => { },
        });

        await coordinator.Start();
        coordinator.Stop();

        Assert.Empty(queue.Decided);
        Assert.Null(store.FindEffectiveRelationship(AccountId, ControllerDeviceId, Fingerprint));
    }

    [Fact]
    public async Task StoreDecidesARequestOnceAndReplacesTheControllersRelationship()
    {
        var directory = Directory();
        var store = await AccountHostAuthorizationStore.Create(directory, HostDeviceId);
        store.Submit(AuthorizationRequest(RequestId, "visual.view", "input.control"));
        // "view-only" grants only visual.view, although input.control was asked for.
        var viewOnly = await store.Decide(RequestId, "view-only", null, null, false);
        Assert.Equal("[\"visual.view\"]", JsJson.Stringify(viewOnly["sessionGrant"]!["capabilities"]));

        // A request id that was already decided cannot be submitted again.
        var again = Assert.Throws<AccountHostAuthorizationStoreException>(() => store.Submit(AuthorizationRequest(RequestId, "visual.view")));
        Assert.Equal("account-host-request-already-decided", again.Code);

        store.Submit(AuthorizationRequest("authreq_request0002", "visual.view", "input.control"));
        var control = await store.Decide("authreq_request0002", "always-allow", null, null, false);
        var reopened = await AccountHostAuthorizationStore.Create(directory, HostDeviceId);
        // The later always-allow replaces the earlier view-only relationship for the same
        // controller.
        var relationship = reopened.FindEffectiveRelationship(AccountId, ControllerDeviceId, Fingerprint)!;
        Assert.Equal(JsJson.Str(control["relationship"]!["authorizationId"]), JsJson.Str(relationship["authorizationId"]));
        Assert.Equal("control", JsJson.Str(relationship["mode"]));
    }

    [Fact]
    public async Task StoreRefusesADamagedFile()
    {
        var directory = Directory();
        System.IO.Directory.CreateDirectory(directory);
        // A relationship with no fields is enough to refuse the whole file.
        await File.WriteAllTextAsync(Path.Combine(directory, "account-host-authorizations-v1.json"), "{\"schemaVersion\":1,\"relationships\":[{}]}");

        var error = await Assert.ThrowsAsync<AccountHostAuthorizationStoreException>(() => AccountHostAuthorizationStore.Create(directory, HostDeviceId));

        Assert.Equal("account-host-authorization-store-invalid", error.Code);
    }
}

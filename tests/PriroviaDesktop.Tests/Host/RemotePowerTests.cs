using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Power;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class RemotePowerTests
{
    /// <summary>
    /// Counts dispatches and always reports success with reason "none".
    /// </summary>
    sealed class Provider : IRemotePowerProvider
    {
        public int Dispatched;
        public bool Supported() => true;
        public Task<PowerDispatchOutcome> Dispatch(string action, Func<bool> stillAllowed)
        {
            Dispatched++;
            return Task.FromResult(new PowerDispatchOutcome(true, "none"));
        }
    }

    /// <summary>
    /// The tests vary Generation and AccountId from this scope with "with" expressions.
    /// </summary>
    static readonly RemotePowerScope Scope = new("host-1", "boot-1", "session-1", 1, "nonce", "screen:primary", 2, "account-1", "fingerprint");

    static JsonObject Request(string type, string operation, string? token = null) => new()
    {
        ["version"] = 1, ["type"] = type, ["operationId"] = operation, ["action"] = "restart", ["sourceId"] = "screen:primary", ["prepareToken"] = token
    };

    static string State(JsonObject result) => $"{result["state"]}/{result["reason"]}";

    [Fact]
    public async Task PrepareThenCommitDispatchesOnceAndTheJournalKeepsTheOutcome()
    {
        var root = Path.Combine(Path.GetTempPath(), "prirovia-power-" + Guid.NewGuid().ToString("N"));
        long now = 1_000;
        var provider = new Provider();
        // The clock reads the local now, so the test moves time by assigning to it.
        var coordinator = new RemotePowerCoordinator(new FileRemotePowerJournal(root), provider, _ => Task.CompletedTask, () => now);
        var operation = Guid.NewGuid().ToString();

        var prepared = await coordinator.Receive(Request("power.prepare", operation), Scope, () => true);
        Assert.Equal("prepared/none", State(prepared));
        var token = (string)prepared["prepareToken"]!;
        // While one operation is prepared, a prepare for a different operation is refused.
        Assert.Equal("rejected/operation-conflict", State(await coordinator.Receive(Request("power.prepare", Guid.NewGuid().ToString()), Scope, () => true)));
        Assert.Equal("rejected/prepare-mismatch", State(await coordinator.Receive(Request("power.commit", operation, "wrong"), Scope, () => true)));
        // The right token is still refused when the scope is no longer allowed.
        Assert.Equal("rejected/scope-retired", State(await coordinator.Receive(Request("power.commit", operation, token), Scope, () => false)));

        Assert.Equal("accepted/none", State(await coordinator.Receive(Request("power.commit", operation, token), Scope, () => true)));
        // A repeated commit returns the stored outcome and does not dispatch again, so Dispatched
        // stays 1.
        Assert.Equal("accepted/none", State(await coordinator.Receive(Request("power.commit", operation, token), Scope, () => true)));
        Assert.Equal(1, provider.Dispatched);

        // A later session of the same owner reads the stored outcome from the file.
        var reopened = new RemotePowerCoordinator(new FileRemotePowerJournal(root), provider, _ => Task.CompletedTask, () => now);
        // A new generation of the same account may read the outcome, but another account may not.
        Assert.Equal("accepted/none", State(await reopened.Receive(Request("power.status", operation), Scope with { Generation = 2 }, () => true)));
        Assert.Equal("rejected/operation-conflict", State(await reopened.Receive(Request("power.status", operation), Scope with { AccountId = "account-2" }, () => true)));
    }

    [Fact]
    public async Task ExpiredPreparesAndUnreadableJournalsNeverDispatch()
    {
        var root = Path.Combine(Path.GetTempPath(), "prirovia-power-" + Guid.NewGuid().ToString("N"));
        long now = 1_000;
        var provider = new Provider();
        var coordinator = new RemotePowerCoordinator(new FileRemotePowerJournal(root), provider, _ => Task.CompletedTask, () => now);
        var operation = Guid.NewGuid().ToString();
        var token = (string)(await coordinator.Receive(Request("power.prepare", operation), Scope, () => true))["prepareToken"]!;
        // 30 seconds after the prepare, the commit is refused as expired.
        now += 30_000;
        Assert.Equal("rejected/prepare-expired", State(await coordinator.Receive(Request("power.commit", operation, token), Scope, () => true)));
        // The expired prepare no longer blocks a new operation of the same boot.
        Assert.Equal("prepared/none", State(await coordinator.Receive(Request("power.prepare", Guid.NewGuid().ToString()), Scope, () => true)));

        // A journal with an unknown version is unavailable, and no dispatch happens.
        File.WriteAllText(Path.Combine(root, "journal.json"), "{\"version\":2,\"records\":[]}");
        Assert.Equal("rejected/journal-unavailable", State(await coordinator.Receive(Request("power.status", operation), Scope, () => true)));
        Assert.Equal(0, provider.Dispatched);
        // The journal root has to be an absolute path.
        Assert.Throws<InvalidOperationException>(() => new FileRemotePowerJournal("relative/power"));
    }
}

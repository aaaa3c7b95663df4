using Prirovia.Desktop.Host;
using Prirovia.Desktop.Host.Embedded;
using Prirovia.Desktop.Media;
using Xunit;
using static Prirovia.Desktop.Tests.Host.HostTestData;

namespace Prirovia.Desktop.Tests.Host.Embedded;

public sealed class EmbeddedHostTests
{
    [Fact]
    public void LauncherStartsTheHostRoleWithEveryControllerChannel()
    {
        var location = BundledHostLauncher.Resolve(Path.Combine(Path.GetTempPath(), "Prirovia", "resources"))!;

        var arguments = HostEntry.Parse(BundledHostLauncher.SpawnArguments(location));

        // Every controller channel flag parses as true, and the first spawn argument is always the
        // unified host role.
        Assert.Equal(new HostEntry.Arguments(true, true, true, true, true, true), arguments);
        Assert.Equal(BundledHostLauncher.UnifiedHostRoleArgument, BundledHostLauncher.SpawnArguments(location)[0]);
    }

    [Fact]
    public void RelaunchFailuresAfterALongReadySpellSpendTheRetryBudget()
    {
        // Fake clock and scheduler. A scheduled callback runs only when the test dequeues it, so
        // each retry is stepped by hand.
        double now = 0;
        var scheduled = new Queue<Action>();
        var events = new List<HostRecoveryEvent>();
        BundledHostRecovery? recovery = null;
        recovery = new BundledHostRecovery(new BundledHostRecovery.Options
        {
            Platform = "win32",
            Now = () => now,
            Schedule = (callback, _) => { scheduled.Enqueue(callback); return callback; },
            Cancel = _ => { },
            Record = events.Add,
            Launch = () => recovery!.LaunchFailed(),
        });
        var child = new ExitingChild();
        recovery.Observe(child, () => { });
        recovery.MarkReady(child);
        // The host has been ready for 120 000 ms when it exits.
        now = 120_000;

        child.Exit(1);
        // The exit schedules one retry and the five failed launches schedule five more. That gives
        // six delays, climbing 1000, 3000, 6000, 12000, 15000 and then SlowRetryMs.
        for (var launch = 0; launch < 5; launch++) scheduled.Dequeue()();

        Assert.Equal([1000, 3000, 6000, 12000, 15000, BundledHostRecovery.SlowRetryMs],
            events.Where(item => item.Event == "retry-scheduled").Select(item => item.DelayMs));
    }

    private sealed class ExitingChild : IObservedHostChild
    {
        private Action<int?>? closed;
        public int? Pid => 1;
        public void OnceError(Action callback) { }
        public void OnceClose(Action<int?> callback) => closed = callback;
        public void Exit(int code) => closed!(code);
    }

    [Fact]
    public async Task HostedControlShowsTheControllerAndDisconnectsIt()
    {
        using var loop = new MediaLoop("hosted-control-test");
        var (toHost, hostIn, toHelper, helperIn) = Pipes();
        var ended = new List<(string, long)>();
        var connected = new TaskCompletionSource();
        void Post(Action action) => loop.Post(_ => action(), null);
        // The name carries a control character; the view shows it as plain "Phone".
        var session = new HostedControlView.Session("session-1", 3, "Phone\u0007", true);
        var server = await loop.On(() => Task.FromResult(new HostedControlChannelServer(hostIn, toHelper, Post,
            (id, generation) => { ended.Add((id, generation)); return Task.FromResult(true); })));
        var client = await loop.On(() => Task.FromResult(new HostedControlChannelClient(helperIn, toHost, Post,
            view => { if (view?.Phase == "connected") connected.TrySetResult(); })));

        await loop.On(() => { server.Update(session, "preparing"); server.Update(session, "connected"); return Task.FromResult(0); });
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var shown = client.Get()!;
        Assert.Equal(("Phone", true), (shown.DeviceName, shown.Controlling));
        Assert.NotNull(shown.ConnectedAt);

        // A token that is not the one in the view is refused and ends nothing. Only the shown
        // token ends the session, once, with its id and generation.
        Assert.False(await loop.On(() => client.Disconnect(Guid.NewGuid().ToString("D"))));
        Assert.True(await loop.On(() => client.Disconnect(shown.Token)));
        Assert.Equal(("session-1", 3L), Assert.Single(ended));
        // After the disconnect the client's view is null.
        Assert.Null(await loop.On(() => Task.FromResult(client.Get())));
    }
}

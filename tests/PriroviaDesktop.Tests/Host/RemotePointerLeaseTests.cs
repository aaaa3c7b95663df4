using Prirovia.Desktop.Host.Input;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class RemotePointerLeaseTests
{
    /// <summary>
    /// Schedule only records the callback, so nothing fires until Lapse. Lapse copies and clears
    /// the queue under the lock before running it, so a callback that schedules again waits for the
    /// next Lapse.
    /// </summary>
    private sealed class Timers : IInputTimers
    {
        private readonly List<Action> pending = [];
        public object Schedule(Action callback, int delayMs) { lock (pending) pending.Add(callback); return callback; }
        public void Cancel(object handle) { lock (pending) pending.Remove((Action)handle); }
        public void Lapse()
        {
            Action[] due;
            lock (pending) { due = [.. pending]; pending.Clear(); }
            foreach (var callback in due) callback();
        }
    }

    [Fact]
    public async Task HeldButtonsBelongToOneOwnerUntilTheirReleaseSucceeds()
    {
        var timers = new Timers();
        var releases = new List<RemotePointerButton>();
        var releaseWorks = false;
        // The release callback's result follows releaseWorks, so the test chooses whether a lapse
        // manages to let go of a button.
        var lease = new RemotePointerLease(button => { releases.Add(button); return Task.FromResult(releaseWorks); }, 5000, timers);
        var presses = 0;
        Task<bool> Press() { presses++; return Task.FromResult(true); }
        const string Screen = "screen:primary";

        Assert.True(await lease.Button("a", Screen, RemotePointerButton.Left, "down", () => true, Press));
        // A second down for a button already held is accepted but does not press again, so presses
        // stays at 1.
        Assert.True(await lease.Button("a", Screen, RemotePointerButton.Left, "down", () => true, Press));
        Assert.Equal(1, presses);
        // While "a" holds a button, "b" cannot take the pointer.
        Assert.False(await lease.Move("b", Screen, () => true, () => Task.FromResult(true)));
        // An up for a button the owner does not hold does nothing and succeeds.
        Assert.True(await lease.Button("b", Screen, RemotePointerButton.Right, "up", () => true, Press));
        Assert.Empty(releases);

        // The lease lapses, but the release fails: the button stays held and blocks another owner.
        timers.Lapse();
        await lease.Heartbeat("a");
        Assert.Equal([RemotePointerButton.Left], releases);
        Assert.False(await lease.Button("b", Screen, RemotePointerButton.Left, "down", () => true, Press));

        releaseWorks = true;
        timers.Lapse();
        await lease.Heartbeat("a");
        Assert.True(await lease.Button("b", Screen, RemotePointerButton.Left, "down", () => true, Press));
        Assert.Equal(2, presses);

        // A press made while authority lapses lets go of every button the owner holds.
        Assert.False(await lease.Button("b", Screen, RemotePointerButton.Right, "down", () => presses < 3, Press));
        Assert.Equal([RemotePointerButton.Left, RemotePointerButton.Right], releases[^2..]);
    }
}

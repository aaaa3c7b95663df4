using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Terminal;
using Prirovia.Desktop.Tests.Terminal;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;
using Xunit;

namespace Prirovia.Desktop.Tests.Ui;

/// <summary>
/// The terminal panel over data sessions that carry its requests to an in-process terminal service,
/// on one thread of its own as the window's dispatcher gives it.
/// </summary>
public sealed class TerminalPanelViewModelTests : IDisposable
{
    private const string HostId = "device_host0001";
    private readonly string root = Directory.CreateTempSubdirectory("prirovia-terminal-").FullName;
    private readonly FakePtyFactory ptys = new();
    private readonly Loop loop = new();
    private readonly Host host;

    /// <summary>
    /// The host carries requests to an in-process terminal service whose shells are the fake ptys.
    /// </summary>
    public TerminalPanelViewModelTests() => host = new(RemoteTerminalServiceTests.Service(ptys));

    public void Dispose()
    {
        // Open installs the loop on this thread. It is cleared so later work on the thread never
        // posts into a loop nobody runs.
        SynchronizationContext.SetSynchronizationContext(null);
        Directory.Delete(root, true);
    }

    /// <summary>Runs what the panel posts, on the test's thread, until the condition holds.</summary>
    private sealed class Loop : SynchronizationContext
    {
        private readonly BlockingCollection<Action> work = new();
        /// <summary>
        /// Posted work is only queued. It runs inside Until, on the test's thread.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => work.Add(() => callback(state));

        public void Until(Func<bool> done)
        {
            // Each wait is capped at ten seconds, and each TryTake blocks for at most 10 ms.
            var deadline = Environment.TickCount64 + 10_000;
            while (!done())
            {
                Assert.True(Environment.TickCount64 < deadline, "timed out");
                if (work.TryTake(out var next, 10)) next();
            }
        }
    }

    /// <summary>Dials sessions (refused while <see cref="Refusal"/> is set, unless taking over) and plays the window.</summary>
    private sealed class Host(RemoteTerminalService service) : IKernelDataSessions, IUiHost, ITerminalPanelSurface
    {
        public readonly RemoteTerminalService Service = service;
        public readonly List<Session> Sessions = [];
        public string? Refusal;
        public string[] Capabilities = ["visual.view", "input.control"];
        public bool Confirm = true;
        public int Confirms;

        /// <summary>
        /// Sessions are indexed in dial order. The index names each session's owner, so every dial
        /// is a distinct owner.
        /// </summary>
        public IKernelDataSession Create(DataSessionOptions options) { Sessions.Add(new(this, options, Sessions.Count)); return Sessions[^1]; }
        public Task<bool> ConfirmAsync(ConfirmOptions options, Func<Action<string>, Task<string?>>? onConfirm = null) { Confirms++; return Task.FromResult(Confirm); }
        public Task<IReadOnlyList<string>?> FormAsync(FormOptions options) => throw new NotSupportedException();
        public void Toast(string text) { }
        public void CopyText(string text) { }
        public void OpenPlans() { }
        public void OpenLegal(string document) { }
        public Task<bool> VerifyPhoneAsync(PhoneVerificationViewModel sheet) => throw new NotSupportedException();
        public Task<string?> ChooseSavePathAsync(SaveFileRequest request) => throw new NotSupportedException();
        public void OpenExternal(string url) { }
        public Task<string> ShowAsync() => Task.FromResult("overlay");
        public Task HideAsync() => Task.CompletedTask;
        public TerminalSize Viewport() => new(40, 10);
        public void FocusInput() { }
    }

    private sealed class Session(Host host, DataSessionOptions options, int index) : IKernelDataSession
    {
        private readonly RemoteTerminalOwner owner = RemoteTerminalServiceTests.Owner($"s{index}:1:n", 2);
        /// <summary>
        /// Capabilities are copied at dial time, so changing host.Capabilities only affects later
        /// dials.
        /// </summary>
        private readonly string[] capabilities = host.Capabilities;
        public DataSessionOptions Options => options;
        public string RequestId => "request";
        public IReadOnlyList<string> Capabilities => capabilities;
        public SessionKernelBinding Binding => null!;
        /// <summary>
        /// The plan allows two terminals per host, which the tab-limit test relies on.
        /// </summary>
        public JsonObject? Plan => new() { ["tier"] = "free", ["terminalsPerHost"] = 2 };
        public bool Open => true;
        public Task StartAsync(int timeoutMs) => host.Refusal is { } refusal && !options.Takeover
            ? Task.FromException(new InvalidOperationException(refusal)) : Task.CompletedTask;
        public async Task<JsonObject?> RequestAsync(string lane, JsonObject payload, long? sourceEpoch, int timeoutMs)
            => await host.Service.Handle(payload, owner, () => true);
        public void Close(DataSessionCloseReason reason) { }
    }

    private TerminalPanelViewModel Open(FileSettingsStore? store = null)
    {
        SynchronizationContext.SetSynchronizationContext(loop);
        var model = new TerminalPanelViewModel(host, store ?? new FileSettingsStore(root), host, host, () => "Laptop", () => "free");
        // The open is not awaited. Each test runs the loop until the state it expects.
        _ = model.OpenAsync(new(HostId, "Office"));
        return model;
    }

    private void Echo(TerminalPanelViewModel model, FakePty pty, string text, string line)
    {
        pty.Data(text);
        // This waits until the cursor's line shows the echoed text.
        loop.Until(() => model.Screen.Text(model.Screen.Cursor.Y) == line);
    }

    [Fact]
    public void OnlyAFollowedAndEchoedLineIsRecordedAndClosingThePanelLeavesTheShellToAttachAgain()
    {
        using var model = Open();
        loop.Until(() => model.State == "ready");
        var pty = ptys.Spawned.Single();
        // "lsx" then Backspace reaches the pty as lsx followed by DEL. The echo shows "$ ls", so
        // "ls" is what gets recorded.
        model.TextInput("lsx");
        model.KeyDown(new("Backspace"));
        Echo(model, pty, "$ ls", "$ ls");
        model.KeyDown(new("Enter"));
        // A recalled line is not known here, and a line that was never echoed (a password) is not
        // kept; each Enter starts the next line afresh.
        Echo(model, pty, "\r\n$ make", "$ make");
        model.KeyDown(new("ArrowUp"));
        model.KeyDown(new("Enter"));
        model.TextInput("secret");
        model.KeyDown(new("Enter"));
        model.TextInput("pwd");
        Echo(model, pty, "\r\n$ pwd", "$ pwd");
        model.KeyDown(new("Enter"));
        // This waits until the last Enter has reached the shell.
        loop.Until(() => pty.Written.ToString().EndsWith("pwd\r", StringComparison.Ordinal));
        Assert.StartsWith("lsx\u007f\r", pty.Written.ToString());
        // History lists this host's lines newest first. Only the followed, echoed lines are in it.
        Assert.Equal(["pwd", "ls"], model.Commands.History(HostId));

        var closing = model.CloseAsync();
        loop.Until(() => closing.IsCompleted);
        Assert.Equal("idle", model.State);
        _ = model.OpenAsync(new(HostId, "Office"));
        loop.Until(() => model.State == "ready");
        // Reopening attaches to the same shell: nothing new is spawned and nothing is killed.
        Assert.Equal((1, false, UiL10n.Text("terminal.attached")), (ptys.Spawned.Count, pty.Killed, model.Status));
    }

    [Fact]
    public void ThePlanLimitStopsNewTabsUntilTheShownOneExitsAndEndingClosesTheShownTabThenTheLast()
    {
        using var model = Open();
        loop.Until(() => model.State == "ready");
        model.NewTerminal();
        loop.Until(() => model.TabViews.Count == 2 && model.TabViews[1].Active);
        var limit = AccountPlans.TerminalLimitMessage(2, "free");
        // With two tabs on a two-per-host plan, the add button is off and carries the limit
        // message.
        Assert.Equal((false, limit), model.AddButton);
        model.NewTerminal();
        // A further attempt only sets the status, and no third shell is spawned.
        Assert.Equal((limit, 2), (model.Status, ptys.Spawned.Count));

        // An exited tab gives its place to the new one.
        ptys.Spawned[1].Exit(0);
        loop.Until(() => model.State == "exited");
        Assert.True(model.AddButton.Enabled);
        model.NewTerminal();
        loop.Until(() => ptys.Spawned.Count == 3 && model.State == "ready");
        Assert.Equal(2, model.TabViews.Count);
        Assert.DoesNotContain(model.TabViews, tab => tab.Exited);

        // Each end asks for confirmation. The first kills the shown tab's shell (the third), not
        // the first shell.
        _ = model.EndAsync();
        loop.Until(() => ptys.Spawned[2].Killed && model.State == "ready" && model.TabViews.Count == 1);
        Assert.False(ptys.Spawned[0].Killed);
        _ = model.EndAsync();
        loop.Until(() => ptys.Spawned[0].Killed);
        // After the last tab ends, the add button is enabled again, and two confirmations were
        // asked, one per end.
        Assert.Equal(("ended", true, 2), (model.State, model.AddButton.Enabled, host.Confirms));
    }

    [Fact]
    public void ATerminalInUseOffersATakeoverAndASessionWithoutControlOrTakenOverBlocks()
    {
        host.Refusal = "desktop-kernel-terminal-in-use";
        using var model = Open();
        loop.Until(() => model.State == "ready");
        // The first dial is refused as in use. After the confirmed takeover, a second dial with
        // Takeover set succeeds.
        Assert.Equal([false, true], host.Sessions.Select(session => session.Options.Takeover));
        Assert.Equal(1, host.Confirms);

        host.Confirm = false;
        model.Retry();
        // With the takeover declined, the third dial stays refused and the panel blocks.
        loop.Until(() => host.Sessions.Count == 3);
        Assert.Equal(("blocked", UiL10n.Text("terminal.in_use_elsewhere"), 2), (model.State, model.Status, host.Confirms));

        host.Refusal = null;
        // Without input.control the session blocks as not authorized, and no second shell is
        // spawned.
        host.Capabilities = ["visual.view"];
        model.Retry();
        loop.Until(() => host.Sessions.Count == 4);
        Assert.Equal(("blocked", UiL10n.Text("terminal.not_authorized"), 1), (model.State, model.Status, ptys.Spawned.Count));

        host.Capabilities = ["visual.view", "input.control"];
        model.Retry();
        loop.Until(() => model.State == "ready");
        // A session taken over by another device blocks, and the status names that device.
        host.Sessions[^1].Options.OnClosed(DataSessionCloseReason.TakenOver, "Phone");
        Assert.Equal(("blocked", AccountPlans.TerminalTakenOverMessage("Phone")), (model.State, model.Status));
    }

    [Fact]
    public void TheCommandMenuListsThisHostsRecentCommandsNewestFirstAndKeepsFavouritesInTheStore()
    {
        var store = new FileSettingsStore(root);
        var book = new TerminalCommandBook(new SettingsCommandStorage(store));
        // "make" twice is listed once, newest first. The other host's command never shows here.
        foreach (var command in new[] { "make", "ls", "make" }) book.Record(HostId, command, "$ " + command);
        book.Record("device_other0001", "rm", "$ rm");
        using var model = Open(store);
        var recent = model.MenuSections()[0];
        Assert.Equal(["make", "ls"], recent.Rows.Select(row => row.Command));

        // Starring ls and then make gives the favourites ls, make, and the stars leave their
        // recent rows.
        recent.Rows[1].Actions.Single().Run();
        recent.Rows[0].Actions.Single().Run();
        var favourites = model.MenuSections()[1];
        // Starred commands lose their star, and the first favourite cannot move up.
        Assert.All(model.MenuSections()[0].Rows, row => Assert.Empty(row.Actions));
        Assert.Equal([1, 2], favourites.Rows.Select(row => row.Actions.Count));
        // Moving the second favourite up stores make before ls.
        favourites.Rows[1].Actions[0].Run();
        Assert.Equal(["make", "ls"], book.Snippets);
        // The recent section's link clears only this host's history.
        model.MenuSections()[0].Link.Run();
        Assert.Equal((0, 1), (book.History(HostId).Count, book.History("device_other0001").Count));

        loop.Until(() => model.State == "ready");
        model.Pick("ls");
        // Picking writes the command to the shown shell exactly, with no Enter.
        loop.Until(() => ptys.Spawned[0].Written.ToString() == "ls");
    }
}

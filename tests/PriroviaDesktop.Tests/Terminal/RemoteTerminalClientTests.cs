using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Terminal;
using Xunit;

namespace Prirovia.Desktop.Tests.Terminal;

public class RemoteTerminalClientTests
{
    /// <summary>
    /// Polls every 10 ms and fails the test after 5 s.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 10)
        {
            Assert.True(waited < 5000, "timed out");
            await Task.Delay(10);
        }
    }

    [Fact]
    public async Task ClientOpensATerminalAppliesItsFramesAndSeesItExit()
    {
        var factory = new FakePtyFactory();
        var service = RemoteTerminalServiceTests.Service(factory);
        var owner = RemoteTerminalServiceTests.Owner("s1:1:n");
        var model = new TerminalScreenModel();
        var states = new List<string>();
        // Payloads go straight into the service with a fixed owner, so no transport is involved.
        var client = new RemoteTerminalClient(new RemoteTerminalClientOptions(
            async payload => RemoteTerminalContract.ParseResult(await service.Handle(payload, owner, () => true))!,
            frame => { lock (model) model.Apply(TerminalFrame.From(frame)); },
            (_, _) => { },
            new TerminalSize(40, 10))
        {
            OnLocalizedState = (state, _) => { lock (states) states.Add(state); },
        });
        var run = client.RunAsync();
        await Until(() => factory.Spawned.Count == 1);
        var pty = factory.Spawned[0];

        pty.Data("hello\r\n\u001b[1mworld");
        await Until(() => { lock (model) return model.Text(1) == "world"; });
        // SGR 1 comes before "world", so the second row starts bold.
        lock (model) Assert.Equal(TerminalScreenRules.Bold, model.Screen[1][0].Attrs);

        client.Input(new TerminalInputItem("text", "l"));
        client.Input(new TerminalInputItem("text", "s"));
        client.Input(new TerminalInputItem("key", "enter"));
        // The three items arrive in order, and the enter key is written as a carriage return.
        await Until(() => pty.Written.ToString() == "ls\r");

        pty.Exit(0);
        await Until(() => { lock (states) return states.Contains("exited"); });
        client.Stop();
        await run;
        // States are reported in this order and only once each.
        lock (states) Assert.Equal(["connecting", "ready", "exited"], states);
        Assert.Equal(client.TerminalId, Assert.Single(client.Tabs).Id);
    }
}

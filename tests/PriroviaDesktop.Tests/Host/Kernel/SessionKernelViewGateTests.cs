using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Host.Kernel;

public class SessionKernelViewGateTests
{
    /// <summary>
    /// Every command must carry this session id, generation 1 and 40-character nonce.
    /// </summary>
    private static readonly SessionKernelInputBinding Binding = new("publicsession_test0001", 1, new string('n', 40));

    [Fact]
    public async Task CommandsMustMatchTheBindingAndMoveTheSequenceForward()
    {
        // Counts the calls that reached the host's source list.
        var listed = 0;
        var allowed = true;
        var gate = new SessionKernelViewGate(Binding, () => allowed, new()
        {
            List = _ => { listed++; return Task.FromResult(new JsonArray(SessionKernelView.PrimarySource())); }
        });
        var reply = (await gate.Receive(Command(1)))!;
        Assert.Equal(true, JsJson.Bool(reply["ok"]));
        Assert.Equal(1.0, JsJson.Num(reply["sequence"]));
        Assert.Equal("screen:primary", JsJson.Str(reply["result"]!["sources"]![0]!["id"]));
        // A wrong binding, a key the command does not take or an unknown command gets no reply.
        Assert.Null(await gate.Receive(Command(2, nonce: new string('x', 40))));
        Assert.Null(await gate.Receive(Command(2, extra: "sourceId")));
        Assert.Null(await gate.Receive(Command(2, command: "screenshot")));
        // A replayed sequence, and any command once authority is gone, is refused without reaching
        // the host.
        Assert.Equal(false, JsJson.Bool((await gate.Receive(Command(1)))!["ok"]));
        allowed = false;
        Assert.Equal(false, JsJson.Bool((await gate.Receive(Command(2)))!["ok"]));
        // Only the first command reached the host.
        Assert.Equal(1, listed);
    }

    /// <summary>
    /// The nonce override breaks the binding. `extra` adds a key that the sources command does not
    /// take, set to "screen:primary".
    /// </summary>
    private static string Command(double sequence, string command = "sources", string? nonce = null, string? extra = null)
    {
        var value = new JsonObject
        {
            ["version"] = 1, ["type"] = "ViewCommand", ["sessionId"] = Binding.SessionId, ["generation"] = Binding.Generation,
            ["nonce"] = nonce ?? Binding.Nonce, ["sequence"] = sequence, ["command"] = command
        };
        if (extra is not null) value[extra] = "screen:primary";
        return JsJson.Stringify(value);
    }
}

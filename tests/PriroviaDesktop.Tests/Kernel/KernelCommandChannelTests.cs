using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Kernel;

public class KernelCommandChannelTests
{
    sealed class Lane : IKernelCommandTransport
    {
        public readonly List<JsonObject> Sent = [];
        public string ReadyState => "open";
        public double BufferedAmount => 0;
        public void Send(string text) => Sent.Add((JsonObject)JsonNode.Parse(text)!);
    }

    [Fact]
    public async Task CommandsFollowTheGrammarAndRepliesBindBySequence()
    {
        var control = new Lane();
        var channel = new KernelCommandChannel(new()
        {
            Binding = new("session", 1, "nonce"), Control = control, IsAuthorized = (_, _) => true,
            Schedule = (_, _) => () => { },
        });
        var source = new KernelCommandSource("screen:primary", 3);
        async Task<string> Refused(JsonObject command) =>
            (await Assert.ThrowsAsync<KernelCommandException>(() => channel.RequestAsync(command, source))).Code;
        // These requests are refused before anything is sent: an unknown command, maxFps 45, a
        // privacy command for source epoch 2 when the source is at epoch 3, and text holding a
        // lone surrogate.
        Assert.Equal("invalid-command", await Refused(new() { ["type"] = "ViewCommand", ["command"] = "reboot" }));
        Assert.Equal("invalid-command", await Refused(new() { ["type"] = "ViewCommand", ["command"] = "media-profile", ["profile"] = new JsonObject { ["quality"] = "4k", ["maxFps"] = 45 } }));
        Assert.Equal("invalid-command", await Refused(new() { ["type"] = "ViewCommand", ["command"] = "privacy-screen", ["sourceId"] = "screen:primary", ["sourceEpoch"] = 2, ["enabled"] = true }));
        Assert.Equal("invalid-command", await Refused(new() { ["type"] = "Input", ["operation"] = new JsonObject { ["kind"] = "text", ["body"] = new JsonObject { ["text"] = "\ud800", ["sourceId"] = "screen:primary", ["sourceEpoch"] = 3 } } }));
        Assert.Empty(control.Sent);

        var codec = channel.RequestAsync(new JsonObject { ["type"] = "ViewCommand", ["command"] = "codec-h264" }, source);
        var profile = channel.RequestAsync(new JsonObject { ["type"] = "ViewCommand", ["command"] = "media-profile", ["profile"] = new JsonObject { ["quality"] = "4k", ["maxFps"] = 60 } }, source);
        // Sent requests are numbered from 1 in the order they were made.
        Assert.Equal([1.0, 2.0], control.Sent.Select(sent => JsJson.Num(sent["sequence"])!.Value));
        JsonObject Reply(double sequence, JsonObject result) => new()
        {
            ["version"] = 1, ["type"] = "ViewReply", ["sessionId"] = "session", ["generation"] = 1, ["nonce"] = "nonce",
            ["sequence"] = sequence, ["ok"] = true, ["result"] = result,
        };
        // A codec fallback that does not name H264 is no reply to it.
        Assert.False(channel.Receive("control", Reply(1, new JsonObject { ["codec"] = "H265" }).ToJsonString()));
        // Replies are matched by sequence, so reply 2 can complete the profile request while
        // request 1 is still open.
        Assert.True(channel.Receive("control", Reply(2, new JsonObject()).ToJsonString()));
        Assert.True((await profile).Ok);
        Assert.True(channel.Receive("control", Reply(1, new JsonObject { ["codec"] = "H264" }).ToJsonString()));
        Assert.Equal("H264", JsJson.Str((await codec).Result!["codec"]));
    }
}

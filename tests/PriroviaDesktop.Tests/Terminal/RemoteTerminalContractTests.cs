using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Terminal;

public class RemoteTerminalContractTests
{
    private const string Id = "term_0123456789abcdef0123456789abcdef";

    private static RemoteTerminalRequest? Parse(string json) => RemoteTerminalContract.ParseRequest(JsJson.Parse(json));

    [Fact]
    public void RequestsParseToTheirNormalForm()
    {
        var open = Parse("""{"version":1,"type":"terminal.open","requestId":"0F8FAD5B-D9CB-469F-A165-70867728950E","cols":500,"rows":3}""")!;
        // The request id is lowercased. Cols 500 is lowered to 160, and rows 3 is raised to 5.
        Assert.Equal(("0f8fad5b-d9cb-469f-a165-70867728950e", 160, 5), (open.RequestId, open.Cols, open.Rows));

        var sync = Parse($$$"""{"version":1,"type":"terminal.sync","terminalId":"{{{Id}}}","ack":"","input":[{"kind":"paste","text":"x"},{"kind":"key","key":"pageUp"},{"kind":"ctrl","key":"["}],"resize":{"cols":19,"rows":61}}""")!;
        Assert.Equal(["paste:x", "key:pageUp", "ctrl:["], sync.Input!.Select(item => item.Kind + ":" + item.Value));
        // Resize is bounded too: 19 cols rise to 20, and 61 rows fall to 60.
        Assert.Equal(new RemoteTerminalSize(20, 60), sync.Resize);

        // A null name is accepted.
        var rename = Parse($$$"""{"version":1,"type":"terminal.rename","terminalId":"{{{Id}}}","name":null}""")!;
        Assert.Null(rename.Name);
        // The request form written by the controller reads back the same.
        Assert.Equal(sync with { Input = null }, RemoteTerminalContract.ParseRequest(sync.ToJson()) with { Input = null });
    }

    /// <summary>
    /// Each case breaks exactly one rule. Zero cols is refused outright even though 500 is clamped,
    /// and "1.2" is not an accepted ack.
    /// </summary>
    [Theory]
    [InlineData("""{"version":2,"type":"terminal.list"}""")]
    [InlineData("""{"version":1,"type":"terminal.list","extra":1}""")]
    [InlineData("""{"version":1,"type":"terminal.open","requestId":"not-a-uuid","cols":80,"rows":24}""")]
    [InlineData("""{"version":1,"type":"terminal.open","requestId":"0f8fad5b-d9cb-469f-a165-70867728950e","cols":0,"rows":24}""")]
    [InlineData("""{"version":1,"type":"terminal.detach","terminalId":"term_XYZ"}""")]
    [InlineData("""{"version":1,"type":"terminal.rename","terminalId":"term_0123456789abcdef0123456789abcdef","name":" padded"}""")]
    [InlineData("""{"version":1,"type":"terminal.sync","terminalId":"term_0123456789abcdef0123456789abcdef","ack":"","input":[{"kind":"key","key":"f1"}],"resize":null}""")]
    [InlineData("""{"version":1,"type":"terminal.sync","terminalId":"term_0123456789abcdef0123456789abcdef","ack":"","input":[],"resize":{"cols":80}}""")]
    [InlineData("""{"version":1,"type":"terminal.sync","terminalId":"term_0123456789abcdef0123456789abcdef","ack":"1.2","input":[],"resize":null}""")]
    public void MalformedRequestsAreRefused(string json) => Assert.Null(Parse(json));

    [Fact]
    public void InputPastTheByteBudgetIsRefusedWhole()
    {
        JsonArray Text(int bytes) => [new JsonObject { ["kind"] = "text", ["text"] = new string('a', bytes) }];
        // Exactly MaxInputBytes is accepted. One byte more refuses the whole array, not just the
        // excess.
        Assert.NotNull(RemoteTerminalContract.ParseInput(Text(RemoteTerminalContract.MaxInputBytes)));
        Assert.Null(RemoteTerminalContract.ParseInput(Text(RemoteTerminalContract.MaxInputBytes + 1)));
        // 65 items are refused on their count, although each item is tiny.
        Assert.Null(RemoteTerminalContract.ParseInput(new JsonArray([.. Enumerable.Range(0, 65).Select(_ => (JsonNode)new JsonObject { ["kind"] = "key", ["key"] = "tab" })])));
    }
}

using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;
using Xunit;

namespace Prirovia.Desktop.Tests.Kernel;

public class KernelDataSessionTests
{
    /// <summary>
    /// The fake acts as both the data API and the peer. CreateOfferAsync opens lane 1 before it
    /// returns the offer.
    /// </summary>
    sealed class Host : IKernelDataApi, IKernelDataPeer
    {
        public KernelDataPeerEvents Events = null!;
        public readonly List<JsonObject> Sent = [];
        public static readonly SessionKernelBinding Binding = new("authreq_test0001", 1, "nonce", "session");

        public Task<KernelDataPrepared> PrepareDataSession(string hostDeviceId, string requestId, string purpose, bool takeover) =>
            Task.FromResult(new KernelDataPrepared(new DesktopKernelPrepared("handle", JsDate.ToIsoString(MonoClock.WallMs + 600_000),
                600_000, Binding, "tag", ["visual.view"], [], new JsonObject()), "helper.exe", "binding"));
        public Task SubmitDataOffer(string handle, string sdp) => Task.CompletedTask;
        public Task SubmitDataIce(string handle, JsonObject candidate) => Task.CompletedTask;
        public Task CloseDataSession(string requestId, string handle) => Task.CompletedTask;
        public Action OnDataSessionEvent(Action<DesktopKernelEvent> listener) => () => { };
        public Task<string> CreateOfferAsync()
        {
            Events.ChannelOpened(1);
            return Task.FromResult("v=0\r\nm=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n");
        }
        public Task SetAnswerAsync(string sdp) => Task.CompletedTask;
        public Task AddIceCandidateAsync(JsonObject candidate) => Task.CompletedTask;
        public bool ChannelOpen(int lane) => true;
        public long BufferedAmount(int lane) => 0;
        public void Send(int lane, string text) => Sent.Add((JsonObject)JsonNode.Parse(text)!);
        public void Close() { }

        /// <summary>
        /// The sequence is deep-cloned because a JsonNode can have only one parent.
        /// </summary>
        public void Reply(JsonObject request, string lane, bool ok) => Events.Message(1, new JsonObject
        {
            ["version"] = 1, ["type"] = "ServiceReply", ["sessionId"] = "session", ["generation"] = 1, ["nonce"] = "nonce",
            ["sequence"] = request["sequence"]!.DeepClone(), ["lane"] = lane, ["ok"] = ok, ["result"] = new JsonObject { ["n"] = 1 },
        }.ToJsonString());
    }

    [Fact]
    public async Task ServiceRequestsFollowTheLaneRules()
    {
        var host = new Host();
        // The peer factory keeps the events, so Reply can feed messages back into the session.
        var session = new KernelDataSession(new DataSessionOptions("device_host0001", "power", false, (_, _) => { }), host,
            (_, _, events) => { host.Events = events; return Task.FromResult<IKernelDataPeer>(host); });
        await session.StartAsync();
        // A power request made without a source epoch is refused.
        Assert.Equal("kernel-data-source-required", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => session.RequestAsync("power", new JsonObject()))).Message);
        // This power request carries source epoch 3.
        var power = session.RequestAsync("power", new JsonObject { ["type"] = "power.availability" }, 3);
        // One request at a time.
        Assert.Equal("kernel-data-busy", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => session.RequestAsync("terminal", new JsonObject()))).Message);
        var sent = host.Sent[^1];
        Assert.Equal(("power", 3.0, 1.0), (JsJson.Str(sent["lane"]), JsJson.Num(sent["sourceEpoch"]), JsJson.Num(sent["sequence"])));
        // A reply for another lane is not this request's answer.
        host.Reply(sent, "terminal", true);
        // The reply for the terminal lane leaves the power request pending.
        Assert.False(power.IsCompleted);
        host.Reply(sent, "power", true);
        Assert.Equal(1.0, JsJson.Num((await power)["n"]));
        var terminal = session.RequestAsync("terminal", new JsonObject());
        // A terminal request is sent without a sourceEpoch.
        Assert.False(host.Sent[^1].ContainsKey("sourceEpoch"));
        // A reply with ok false makes the request fail as refused.
        host.Reply(host.Sent[^1], "terminal", false);
        Assert.Equal("kernel-data-request-refused", (await Assert.ThrowsAsync<InvalidOperationException>(() => terminal)).Message);
    }
}

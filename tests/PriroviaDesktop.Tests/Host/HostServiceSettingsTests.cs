using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.WindowsService;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class HostServiceSettingsTests
{
    sealed class Owner : IHostServiceSettingsOwner
    {
        /// <summary>
        /// Volatile because the test writes this flag while it is read on another thread.
        /// </summary>
        public volatile bool Current = true;
        public string AccountId => "account_owner123";
        public bool IsCurrent() => Current;
        /// <summary>
        /// Members the test never expects to be used throw, so an unexpected call fails the test.
        /// </summary>
        public Task Authorize(JsonObject identity) => throw new NotSupportedException();
        public Task<JsonObject> Register(JsonObject identity, JsonObject certificate, CancellationToken signal) => throw new NotSupportedException();
        public Task Cancel(JsonObject identity, JsonObject certificate, CancellationToken signal) => throw new NotSupportedException();
    }

    /// <summary>Two one-way pipes: what A writes, B reads, and the other way round.</summary>
    static (Stream AIn, Stream AOut, Stream BIn, Stream BOut) Channel()
    {
        // Each anonymous pipe is one-way, so two are paired to make a duplex channel.
        var aToB = new AnonymousPipeServerStream(PipeDirection.Out);
        var bToA = new AnonymousPipeServerStream(PipeDirection.Out);
        return (new AnonymousPipeClientStream(PipeDirection.In, bToA.ClientSafePipeHandle), aToB,
            new AnonymousPipeClientStream(PipeDirection.In, aToB.ClientSafePipeHandle), bToA);
    }

    [Fact]
    public async Task TheControllerGetsTheServiceResultAndUnavailableOnceItsOwnerLeaves()
    {
        var (clientIn, clientOut, serverIn, serverOut) = Channel();
        var server = new HostServiceSettingsServer(serverIn, serverOut, async (operation, context) =>
        {
            if (operation == "read") return "disabled";
            if (operation == "enable") return "enabled";
            while (context.IsCurrent()) await Task.Delay(10);
            return "disabled";
        });
        var client = new HostServiceSettingsClient(clientIn, clientOut);
        var owner = new Owner();

        Assert.Equal("disabled", await client.Perform("read", owner).WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("enabled", await client.Perform("enable", owner).WaitAsync(TimeSpan.FromSeconds(5)));
        // With no owner the answer is signed-out.
        Assert.Equal("signed-out", await client.Perform("read", null));
        // An operation the server does not know comes back as unavailable.
        Assert.Equal("unavailable", await client.Perform("repair", owner));

        // The disable handler waits while its context is current. Once the owner stops being
        // current, the client answers unavailable rather than the handler's later result.
        var disabling = client.Perform("disable", owner);
        owner.Current = false;
        Assert.Equal("unavailable", await disabling.WaitAsync(TimeSpan.FromSeconds(5)));
        client.Close();
        server.Close();
    }

    [Fact]
    public async Task AResultForAnotherRequestClosesTheChannel()
    {
        var (clientIn, clientOut, serviceIn, serviceOut) = Channel();
        var client = new HostServiceSettingsClient(clientIn, clientOut);
        var reading = client.Perform("read", new Owner());
        var request = (JsonObject)JsJson.Parse(await new StreamReader(serviceIn).ReadLineAsync())!;
        // The request's keys must appear in exactly this order.
        Assert.Equal(["version", "type", "sequence", "id", "operation", "accountId"], request.Select(pair => pair.Key));
        // The reply echoes the sequence but carries a fresh id, so it belongs to another request.
        // The channel closes, and later calls also get unavailable.
        var reply = new JsonObject { ["version"] = 2, ["type"] = "result", ["sequence"] = request["sequence"]!.DeepClone(), ["id"] = Guid.NewGuid().ToString("D"), ["state"] = "enabled" };
        await serviceOut.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n"));
        await serviceOut.FlushAsync();
        Assert.Equal("unavailable", await reading.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("unavailable", await client.Perform("read", new Owner()));
    }
}

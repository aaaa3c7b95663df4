using System.IO.Pipes;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Processes;
using Xunit;

namespace Prirovia.Desktop.Tests.Processes;

public class SurfaceLinkTests
{
    [Fact]
    public void SurfaceArgumentsAndPipeNamesParseExactlyOnce()
    {
        var name = SurfacePipe.NewName();
        Assert.True(SurfacePipe.ValidName(name));
        // Names are case-sensitive, so the upper-cased form is refused.
        Assert.False(SurfacePipe.ValidName(name.ToUpperInvariant()));
        Assert.NotEqual(name, SurfacePipe.NewName());
        Assert.Equal(new SurfaceArguments.Parsed("main", name, 42), SurfaceArguments.Parse(SurfaceArguments.Build("main", name, 42)));
        // A repeated pipe argument fails the whole parse rather than picking one.
        Assert.Null(SurfaceArguments.Parse([.. SurfaceArguments.Build("main", name, 42), SurfaceArguments.PipePrefix + name]));
        Assert.Null(SurfaceArguments.Parse(SurfaceArguments.Build("main", "prirovia-surface", 42)));
        // A role other than the accepted ones, or a session with 0, is refused.
        Assert.Null(SurfaceArguments.Parse(SurfaceArguments.Build("tray", name, 42)));
        Assert.Null(SurfaceArguments.Parse(SurfaceArguments.Build("session", name, 0)));
    }

    static async Task<(Stream Resident, Stream Surface)> Streams()
    {
        var name = SurfacePipe.NewName();
        // A single-instance server. Both ends are asynchronous so accepting and connecting can be
        // awaited together.
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Each side waits for the other, so neither can be awaited alone.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        return (server, client);
    }

    [Fact]
    public async Task RequestsAreAnsweredByIdAndClosingFailsWhatIsPending()
    {
        var (residentStream, surfaceStream) = await Streams();
        // A plain SynchronizationContext posts callbacks to the thread pool, so no UI loop is
        // needed.
        var loop = new SynchronizationContext();
        var resident = new SurfaceLink(new SurfaceChannel(residentStream, 2), loop);
        var surface = new SurfaceLink(new SurfaceChannel(surfaceStream, 1), loop);
        // A thrown SurfaceBrokerException reaches the requester with its message as the code.
        resident.OnRequest = (type, message) => type == "prepare"
            ? Task.FromResult(new JsonObject { ["echo"] = SurfaceChannel.Text(message, "sessionKey") })
            : throw new SurfaceBrokerException("desktop-kernel-owner-changed");
        resident.Start();
        surface.Start();
        var reply = await surface.Request("prepare", new JsonObject { ["sessionKey"] = "k1" });
        // The link adds ok=true to a successful reply.
        Assert.Equal(("k1", true), (SurfaceChannel.Text(reply, "echo"), (bool)reply["ok"]!));
        var refused = await Assert.ThrowsAsync<SurfaceBrokerException>(() => surface.Request("start-native", new JsonObject()));
        Assert.Equal("desktop-kernel-owner-changed", refused.Message);
        // This handler never completes, so the request stays pending until Close fails it.
        resident.OnRequest = (_, _) => new TaskCompletionSource<JsonObject>().Task;
        var waiting = surface.Request("data-prepare", new JsonObject());
        resident.Close();
        Assert.Equal(SurfaceLink.ClosedCode, (await Assert.ThrowsAsync<SurfaceBrokerException>(() => waiting)).Message);
    }

    [Fact]
    public async Task AReplyToNoRequestClosesTheLink()
    {
        var (residentStream, surfaceStream) = await Streams();
        var raw = new SurfaceChannel(residentStream, 2);
        var link = new SurfaceLink(new SurfaceChannel(surfaceStream, 1), new SynchronizationContext());
        var closed = new TaskCompletionSource();
        link.Closed += () => closed.TrySetResult();
        link.Start();
        var waiting = link.Request("prepare", new JsonObject());
        var sent = (await raw.ReceiveAsync())!;
        // The first request on a link gets id 1.
        Assert.Equal(("prepare", 1L), (SurfaceChannel.Text(sent, "type"), (long)sent["id"]!));
        // The reply names id 99, which was never sent. The link closes and fails the pending
        // request 1.
        await raw.SendAsync(raw.Encode(new JsonObject { ["type"] = "reply", ["re"] = 99, ["ok"] = true }));
        await closed.Task;
        Assert.Equal(SurfaceLink.ClosedCode, (await Assert.ThrowsAsync<SurfaceBrokerException>(() => waiting)).Message);
    }
}

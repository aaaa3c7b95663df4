using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.PortMapping;
using Prirovia.Desktop.Ui.Contracts;
using Xunit;

namespace Prirovia.Desktop.Tests.PortMapping;

/// <summary>A local connection carried through the forwarder and the tunnel over a session the test answers.</summary>
public sealed class PreviewTunnelTests
{
    /// <summary>Opens its one preview channel before the open call returns, as the native peer may.</summary>
    private sealed class Session : IKernelDataSession, IKernelPreviewChannel
    {
        /// <summary>
        /// Kept from the open call so SendAsync can answer through it.
        /// </summary>
        private IKernelPreviewChannelEvents? events;
        public readonly List<string> Sent = [];

        public string RequestId => "request";
        public IReadOnlyList<string> Capabilities => [];
        public SessionKernelBinding Binding => null!;
        public JsonObject? Plan => null;
        public bool Open => true;
        public long Id => 1;
        public Task StartAsync(int timeoutMs) => Task.CompletedTask;
        public Task<JsonObject?> RequestAsync(string lane, JsonObject payload, long? sourceEpoch, int timeoutMs) => Task.FromResult<JsonObject?>(null);
        public void Close(DataSessionCloseReason reason) { }
        public void Close() { }

        /// <summary>
        /// Opened fires inside the open call, before the tunnel has the channel back. The test
        /// checks that the open frame is still sent in that order.
        /// </summary>
        public Task<IKernelPreviewChannel?> OpenPreviewChannelAsync(IKernelPreviewChannelEvents events)
        {
            (this.events = events).Opened();
            return Task.FromResult<IKernelPreviewChannel?>(this);
        }

        /// <summary>The host accepts the open and answers with its bytes.</summary>
        public Task<(bool, long)> SendAsync(byte[] bytes, bool binary)
        {
            Sent.Add(Encoding.UTF8.GetString(bytes));
            // The reply arrives during the send: first the text acknowledgment, then the host's
            // binary bytes.
            events!.Message("{\"v\":1,\"ok\":true}"u8.ToArray(), false);
            events.Message("hi"u8.ToArray(), true);
            return Task.FromResult((true, 0L));
        }
    }

    [Fact]
    public async Task AChannelThatOpensBeforeItIsAttachedStillSendsTheOpenAndCarriesTheHostsBytes()
    {
        var session = new Session();
        using var tunnel = new PortMappingTunnel((_, _, _) => { });
        tunnel.Attach(session);
        using var forwarder = LocalPortForwarder.Start(3000, 0, tunnel);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, forwarder.LocalPort);
        var buffer = new byte[2];
        // The five-second cap makes a lost open fail instead of hanging.
        await client.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        // Exactly one frame is sent, the open naming port 3000. The client receives only "hi", not
        // the acknowledgment.
        Assert.Equal(("hi", "{\"v\":1,\"port\":3000}"), (Encoding.UTF8.GetString(buffer), Assert.Single(session.Sent)));
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;
using Prirovia.Desktop.Host.Preview;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class PreviewProbeTests
{
    sealed class Sockets(params ListeningSocket[] listeners) : IListeningSockets
    {
        public IReadOnlyList<ListeningSocket> Read() => listeners;
    }

    sealed class Names(Dictionary<int, string> names) : IProcessNames
    {
        /// <summary>
        /// An unknown process id throws KeyNotFoundException, so every id in the socket list must
        /// be in the map.
        /// </summary>
        public string Name(int processId) => names[processId];
    }

    /// <summary>
    /// Answers every connection with the fixed reply after one read. The loop runs until the test
    /// process ends.
    /// </summary>
    static int Serve(string reply)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[1024]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public async Task OnlyForeignLoopbackHttpServersAreListedWithTheirFramework()
    {
        var web = Serve("HTTP/1.1 200 OK\r\nServer: Kestrel\r\nContent-Length: 0\r\n\r\n");
        var other = Serve("SSH-2.0-OpenSSH_9.6\r\n");
        var own = Serve("HTTP/1.1 200 OK\r\n\r\n");
        // The listener binds and then stops, leaving a port with nothing listening on it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var refused = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // Five sockets: an HTTP server, a non-HTTP service, process 12 on any address, a refused
        // port, and a non-loopback address.
        var catalog = new PreviewPortCatalog(
            new Sockets(new(IPAddress.Loopback, web, 10), new(IPAddress.Loopback, other, 11), new(IPAddress.Any, own, 12),
                new(IPAddress.Loopback, refused, 10), new(IPAddress.Parse("192.168.1.5"), web + 1, 10)),
            new Names(new() { [10] = "dotnet.exe", [11] = "sshd", [12] = "Prirovia Remote" }),
            new PreviewPortCatalog.LoopbackHttpProbe(), ownProcessId: 1);

        var ports = await catalog.List(() => true);
        // The ".exe" is dropped from the name. The Kestrel Server header maps to ASP.NET.
        Assert.Equal([new PreviewPort(web, "dotnet", "ASP.NET")], ports);
        // Process 12's port is reported as its own, not listed.
        Assert.Equal([own], catalog.OwnPorts());
        // When the check returns false, nothing is listed.
        Assert.Empty(await catalog.List(() => false));
    }
}

using System.Net;
using System.Net.Sockets;

namespace Prirovia.Desktop.PortMapping;

/// <summary>
/// A loopback listener on this computer whose every connection is carried to one port on the
/// host through the tunnel. It takes the preferred local port when that is free, otherwise any
/// free port the system gives.
/// </summary>
public sealed class LocalPortForwarder : IDisposable
{
    private readonly TcpListener listener;
    private readonly int remotePort;
    private readonly IPortMappingTunnel tunnel;
    private readonly CancellationTokenSource stop = new();

    private LocalPortForwarder(TcpListener listener, int remotePort, IPortMappingTunnel tunnel)
    {
        this.listener = listener;
        this.remotePort = remotePort;
        this.tunnel = tunnel;
    }

    public int LocalPort => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Throws <see cref="SocketException"/> when no loopback port can be had at all.</summary>
    public static LocalPortForwarder Start(int remotePort, int preferred, IPortMappingTunnel tunnel, Func<int, bool>? portBusy = null)
    {
        TcpListener? listener = null;
        if (portBusy?.Invoke(preferred) != true)
        {
            try { listener = Listen(preferred); }
            catch (SocketException error) when (error.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied) { }
        }
        var forwarder = new LocalPortForwarder(listener ?? Listen(0), remotePort, tunnel);
        _ = forwarder.AcceptAsync();
        return forwarder;
    }

    private static TcpListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        // Another program already on the port must make this one fail, not share it.
        listener.Server.ExclusiveAddressUse = true;
        listener.Start();
        return listener;
    }

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { return; }
            _ = CarryAsync(client);
        }
    }

    /// <summary>Pipes one local connection both ways until either side ends, then closes both.</summary>
    private async Task CarryAsync(TcpClient client)
    {
        using (client)
        {
            IPortMappingStream stream;
            try { stream = await tunnel.OpenAsync(remotePort, stop.Token); }
            catch (Exception error) when (error is not OutOfMemoryException) { return; }
            var local = client.GetStream();
            using var done = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            var up = Task.Run(async () =>
            {
                var buffer = new byte[Prirovia.Desktop.Kernel.KernelPreviewLimits.MaxChunk];
                int read;
                while ((read = await local.ReadAsync(buffer, done.Token)) > 0)
                    if (!await stream.WriteAsync(buffer.AsMemory(0, read))) return;
            });
            var down = Task.Run(async () =>
            {
                byte[] bytes;
                while ((bytes = await stream.ReadAsync(done.Token)).Length > 0) await local.WriteAsync(bytes, done.Token);
            });
            try { await Task.WhenAny(up, down); }
            finally
            {
                done.Cancel();
                stream.Close();
            }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}

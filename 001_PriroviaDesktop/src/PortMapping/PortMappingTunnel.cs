/*
 * A tunnel opens a stream to a remote port. The stream writes, reads byte chunks, exposes an end
 * code and closes with an optional code.
 */
namespace Prirovia.Desktop.PortMapping;

public interface IPortMappingStream
{
    Task<bool> WriteAsync(ReadOnlyMemory<byte> bytes);
    ValueTask<byte[]> ReadAsync(CancellationToken token = default);
    string EndCode { get; }
    void Close(string code = null);
}

public interface IPortMappingTunnel
{
    Task<IPortMappingStream> OpenAsync(int remotePort, CancellationToken token = default);
}

/*
 * Reads listening sockets, names a process by its id, and probes an HTTP port with cancellation.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Preview;

public interface IListeningSockets
{
    IReadOnlyList<ListeningSocket> Read();
}
public interface IProcessNames
{
    string Name(int processId);
}

public interface IHttpProbe
{
    Task<string> Probe(int port, CancellationToken cancellation);
}

/*
 * A trust source says whether LAN discovery is enabled, gives a JSON identity and signs serialized
 * payloads. The opener binds a socket to an interface address, and that socket sends packets to a
 * port and address and then closes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Lan;

// Discovery trust source for signed LAN presence.
public interface IHostLanDiscoveryTrust
{
    bool LanDiscoveryEnabled();
    JsonObject Identity();
    string SignLanDiscoveryPayload(string serializedPayload);
}

// Deliberately tiny wire boundary.
public delegate Task<ILanDiscoverySocket> LanDiscoverySocketOpener(
    string interfaceAddress);
public interface ILanDiscoverySocket
{
    Task Send(byte[] packet, int port, string address);
    Task Close();
}

/*
 * A random source gives bytes and X25519 key pairs. The authenticator turns the current time into
 * a public device-access grant. The authenticated client hands out a signal client, clears it and
 * reports status.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public interface IProtocolRandom
{
    byte[] Bytes(int count);
    Prirovia.Desktop.Crypto.X25519KeyPair X25519();
}

public interface IPublicDeviceAccessAuthenticator
{
    Task<PublicDeviceAccessGrant> Authenticate(double nowMs, CancellationToken cancellation = default);
}

public interface IPublicSignalAuthenticatedClient
{
    Task<IPublicSignalClient> Client();
    void Clear();
    PublicSignalAuthenticatedStatus Status();
}

/*
 * A delegate that provides paired-device owner context, and a synchronous protector that encrypts
 * strings and decrypts bytes.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Trust;

public delegate PairedDeviceOwnerContext PairedDeviceOwnerContextProvider();

public interface ISecretProtector
{
    bool IsAvailable();
    byte[] EncryptString(string value);
    string DecryptString(byte[] value);
}

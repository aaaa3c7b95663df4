/*
 * Gives a JSON identity and signs a device payload string.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.WindowsService;

// Narrow trust reader.
public interface IHostServiceTrust
{
    JsonObject Identity { get; }
    string SignDevicePayload(string payload);
}

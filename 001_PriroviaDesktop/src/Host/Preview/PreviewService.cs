using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;

using Prirovia.Desktop.Kernel;
namespace Prirovia.Desktop.Host.Preview;

/// <summary>One owned local TCP listener with its stable publishable process. </summary>
public sealed record ListeningSocket(IPAddress Address, int Port, int ProcessId);
/// <summary>Loopback service shown by the Preview surface. </summary>
public sealed record PreviewPort(int Port, string Process, string? Hint)
{
    /// <summary>Exact wire object for confirmed public fields. </summary>
    public JsonObject ToJson()
    {
        // Port and process are always present; the hint is omitted, not null, when unknown.
        var output = new JsonObject { ["port"] = Port, ["process"] = Process };
        if (Hint is not null) output["hint"] = Hint;
        return output;
    }
}

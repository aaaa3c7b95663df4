/*
 * Builds the versioned JSON message for a remote terminal command. The record holds every field
 * any command might need, and ToJson copies only the ones that the current Type uses.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Terminal;

public sealed record RemoteTerminalRequest(
    string Type,
    string? RequestId = null,
    string? TerminalId = null,
    int Cols = 0,
    int Rows = 0,
    string? Ack = null,
    IReadOnlyList<RemoteTerminalInputItem>? Input = null,
    RemoteTerminalSize? Resize = null,
    string? Name = null)
{
    /// <summary>
    /// Every message starts with version 1 and the type. An unrecognised Type matches no case, so
    /// the result holds only those two properties.
    /// </summary>
    public JsonObject ToJson()
    {
        var result = new JsonObject
        {
            ["version"] = 1,
            ["type"] = Type,
        };

        switch (Type)
        {
            case "terminal.open":
                result["requestId"] = RequestId;
                result["cols"] = Cols;
                result["rows"] = Rows;
                break;
            // This case matches terminal.open plus a terminalId.
            case "terminal.attach":
                result["requestId"] = RequestId;
                result["terminalId"] = TerminalId;
                result["cols"] = Cols;
                result["rows"] = Rows;
                break;
            case "terminal.sync":
                result["terminalId"] = TerminalId;
                result["ack"] = Ack;
                var input = new JsonArray();
                // A null Input still yields an empty input array, so the key is always present.
                foreach (var item in Input ?? [])
                    input.Add(item.ToJson());

                result["input"] = input;
                // Without a Resize the key is written as JSON null rather than omitted.
                result["resize"] = Resize is { } size
                    ? new JsonObject
                    {
                        ["cols"] = size.Cols,
                        ["rows"] = size.Rows,
                    }
                    : null;
                break;
            case "terminal.detach":
            // Detach and close share one body and send only the terminal id.
            case "terminal.close":
                result["terminalId"] = TerminalId;
                break;
            case "terminal.rename":
                result["terminalId"] = TerminalId;
                result["name"] = Name;
                break;
        }

        return result;
    }
}

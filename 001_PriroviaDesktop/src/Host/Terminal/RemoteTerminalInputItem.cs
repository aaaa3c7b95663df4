using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Terminal;

/// <summary>
/// A terminal viewport in character cells, columns before rows.
/// </summary>
public readonly record struct RemoteTerminalSize(int Cols, int Rows);

/// <summary>
/// One item of a sync's input: text or a paste carry their text, a named key or a control key
/// carry the key.
/// </summary>
public sealed record RemoteTerminalInputItem(string Kind, string Value)
{
    public JsonObject ToJson() => Kind is "text" or "paste"
        ? new JsonObject { ["kind"] = Kind, ["text"] = Value }
        : new JsonObject { ["kind"] = Kind, ["key"] = Value };
}

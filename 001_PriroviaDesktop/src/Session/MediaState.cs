/*
 * Builds a JSON object from a media-state snapshot, handing each nested part to its own ToJson and
 * adding the ceiling only when one is present.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Session;

public sealed record MediaState(
    int Revision,
    MediaStateRequested? Requested,
    MediaStateApplied Applied,
    IReadOnlyList<string> Limits,
    MediaStateCaps Caps,
    MediaStateCeiling? Ceiling = null)
{
    public JsonObject ToJson()
    {
        var value = new JsonObject
        {
            ["revision"] = Revision,
            ["requested"] = Requested?.ToJson(),
            ["applied"] = Applied.ToJson(),
            ["limits"] = new JsonArray([.. Limits.Select(value => JsonValue.Create(value))]),
            ["caps"] = Caps.ToJson()
        };
        // Unlike requested, which is written as a JSON null when absent, a missing ceiling leaves
        // its key out entirely.
        if (Ceiling is not null)
        {
            value["ceiling"] = Ceiling.ToJson();
        }
        return value;
    }
}

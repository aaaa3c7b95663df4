/*
 * An accept or reject outcome with an optional JSON reason; the string overload wraps the reason.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Power;

public readonly record struct PowerDispatchOutcome(bool Accepted,
    JsonNode? Reason)
{
    public PowerDispatchOutcome(bool accepted, string reason)
        : this(accepted, JsonValue.Create(reason)) { }
}

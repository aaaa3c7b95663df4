/*
 * Init-only request data: account and host as JSON objects, capability strings and a
 * caller-supplied predicate; omitted optional members default to null or false.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Kernel;

public sealed class DesktopKernelPrepareInput
{
    public required JsonObject Account { get; init; }

    public required JsonObject Host { get; init; }

    public required IReadOnlyList<string> Capabilities { get; init; }

    public required Func<bool> IsCurrent { get; init; }

    public string Purpose { get; init; }

    public bool Takeover { get; init; }

    public bool RemoteTakeover { get; init; }
}

/*
 * Optional delegate slots that the service lane calls. A null slot leaves that request kind
 * unhandled, and PowerScope builds the source scope check.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Host.Power;

public sealed class KernelPowerHandlers
{
    public Func<string, long, Func<bool>>? PowerScope { get; init; }
    public Func<Func<bool>, Task<JsonObject>>? PowerAvailable { get; init; }
    public Func<JsonObject, Func<bool>, KernelCommandBinding, long,
        KernelPowerOwner, Task<JsonObject>>? Power { get; init; }
    public Func<Func<bool>, Task<JsonObject>>? PowerExtras { get; init; }
    public Func<JsonObject, Func<bool>, Task<JsonObject>>? WakeSend { get; init; }
}

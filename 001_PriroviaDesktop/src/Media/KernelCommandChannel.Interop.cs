/*
 * Gathers what a kernel command channel needs: its binding, a required control transport, an
 * optional service transport, and an authorization check over a string and a command source. It
 * also holds optional round-trip and dispatch observers and clock and scheduling hooks.
 */
namespace Prirovia.Desktop.Media;

using System;

public sealed class KernelCommandChannelOptions
{
    public required KernelCommandBinding Binding { get; init; }
    public required IKernelCommandTransport Control { get; init; }
    public IKernelCommandTransport? Service { get; init; }
    public required Func<string, KernelCommandSource, bool> IsAuthorized { get; init; }
    public Action<KernelCommandRoundTrip>? ObserveRoundTrip { get; init; }
    public Action<KernelCommandDispatch>? ObserveDispatch { get; init; }
    public Func<double>? Now { get; init; }
    public Func<Action, double, Action>? Schedule { get; init; }
}

/*
 * Declares immutable records for power, terminal and clipboard ownership data, plus a class of
 * delegate slots that callers fill once through init-only properties. Records compare by value, so
 * two owners with equal fields count as equal.
 */
using System;
using System.Threading.Tasks;

namespace Prirovia.Desktop.Host.Kernel;
using System.Text.Json.Nodes;

public sealed record KernelPowerOwner(string AccountId, string ControllerFingerprint);

public sealed record KernelTerminalOwner(
    string SessionKey,
    string AccountId,
    string ControllerDeviceId,
    string ControllerFingerprint,
    string ControllerName,
    int? TerminalLimit);

public sealed record ClipboardSessionBinding(
    string SessionId,
    string ControlSourceId,
    string SelectedSourceId,
    bool ClipboardWriteGranted);

/// <summary>
/// Only Kind is required; Result, Binding and Png default to null, so readers must null-check them.
/// </summary>
public sealed record ClipboardOutcome(
    string Kind,
    JsonObject Result = null,
    JsonObject Binding = null,
    byte[] Png = null);

/// <summary>
/// Slots left unset at initialisation stay null and cannot be assigned later.
/// </summary>
public sealed class KernelServiceHandlers {
    /// <summary>
    /// Each scope slot returns a Func&lt;bool&gt;, the same type the handler slots take as an
    /// argument.
    /// </summary>
    public Func<string, double, Func<bool>> ClipboardScope { get; init; }
    public Func<byte[], Func<bool>, Task<bool>> Clipboard { get; init; }
    public Func<string, double, Func<bool>> CompositionScope { get; init; }
    public Func<JsonObject, Func<bool>, Task<JsonObject>> Composition { get; init; }
    public Action CloseComposition { get; init; }
    public Func<string, double, Func<bool>> PowerScope { get; init; }
    public Func<Func<bool>, Task<JsonObject>> PowerAvailable { get; init; }
    public Func<JsonObject, Func<bool>, SessionKernelInputBinding, double, KernelPowerOwner, Task<JsonObject>>
        Power { get; init; }
    public Func<Func<bool>, Task<JsonObject>> PowerExtras { get; init; }
    public Func<JsonObject, Func<bool>, Task<JsonObject>> WakeSend { get; init; }
    public Func<JsonObject, KernelTerminalOwner, Func<bool>, Task<JsonObject>> Terminal { get; init; }
    public Action<string> DetachTerminals { get; init; }
}

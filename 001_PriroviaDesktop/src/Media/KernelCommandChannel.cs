/*
 * Defines the pieces a kernel command channel passes around. A binding names the session,
 * generation and nonce. A transport adapter forwards ready state, buffered amount and Send to a
 * native data channel. A reply wraps the JSON object that was received. Records carry the
 * round-trip timings and dispatch details handed to observers.
 */
namespace Prirovia.Desktop.Media;

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

public sealed record KernelCommandBinding(string SessionId, long Generation, string Nonce);

public sealed class NativeCommandTransport : IKernelCommandTransport
{
    private readonly NativeDataChannel channel;

    public NativeCommandTransport(NativeDataChannel channel)
    {
        this.channel = channel;
    }

    public string ReadyState => channel.ReadyState;
    public double BufferedAmount => channel.BufferedAmount;

    public void Send(string text) => channel.Send(text);
}

public sealed record KernelCommandRequestOptions
{
    public CancellationToken Signal { get; init; }
    public double? TimeoutMs { get; init; }
}

/// <summary>
/// Each accessor reads from Value on every call, so edits to the wrapped object show up in later
/// reads.
/// </summary>
public sealed class KernelCommandReply
{
    public KernelCommandReply(JsonObject value)
    {
        Value = value;
    }

    public JsonObject Value { get; }
    public string Type => JsJson.Str(Value["type"]);
    public bool? Ok => JsJson.Bool(Value["ok"]);
    public bool? Applied => JsJson.Bool(Value["applied"]);
    /// <summary>
    /// Null when "result" is absent or is not a JSON object.
    /// </summary>
    public JsonObject? Result => Value["result"] as JsonObject;
    public string Lane => JsJson.Str(Value["lane"]);
    /// <summary>
    /// Read as a nullable double, while KernelCommandDispatch holds its sequence as a long.
    /// </summary>
    public double? Sequence => JsJson.Num(Value["sequence"]);
}

public sealed record KernelCommandRoundTrip(string Type, double RttMs);

public sealed record KernelCommandDispatch(string Type, string Lane, long Sequence, double SentAt, string Kind);

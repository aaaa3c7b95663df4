/*
 * Defines the error raised for invalid kernel negotiation and a negotiation event: a required Type
 * plus optional init-only payloads, each null unless set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Kernel;

public sealed class SessionKernelNegotiationException : Exception
{
    /// <summary>
    /// Takes no arguments, so the message is always this fixed code.
    /// </summary>
    public SessionKernelNegotiationException()
        : base("session-kernel-negotiation-invalid")
    {
    }
}

public sealed record KernelNegotiationEvent(string Type)
{
    public SessionKernelPermit? Permit { get; init; }
    public JsonObject? TurnCredential { get; init; }
    public JsonObject? Plan { get; init; }
    public SessionTunables? Tunables { get; init; }
    public PreviewAllowance? Preview { get; init; }
    public string? Sdp { get; init; }
    public JsonObject? Candidate { get; init; }
    public JsonObject? Message { get; init; }
    public string? ContinuedOn { get; init; }
}

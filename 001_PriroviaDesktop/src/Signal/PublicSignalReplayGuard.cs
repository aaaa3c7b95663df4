/*
 * Rejects public signals that are replayed or out of order, and lists the remote capability names.
 * Accept validates the payload and prunes expired signal ids. It then refuses a signalId still on
 * record, or a sequence that is not above the highest seen for the same account, session,
 * connection attempt and sender device. Both dictionaries are updated only after both checks pass.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public sealed class PublicSignalReplayGuard
{
    private readonly Dictionary<string, double> signalExpiry = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> highestSequence = new(StringComparer.Ordinal);

    public void Accept(JsonNode payloadValue, double nowMs)
    {
        // Wrapping the payload in envelope form lets ValidateEnvelope check its fields, and only
        // the validated payload is kept. The deep clone leaves payloadValue unchanged.
        var envelope = (JsonObject)PublicSignalTransport.ValidateEnvelope(new JsonObject
        {
            ["payload"] = payloadValue.DeepClone(),
            ["signatureAlgorithm"] = "ed25519",
            ["signatureBase64"] = Convert.ToBase64String(new byte[64])
        })["payload"]!;
        // An id can be accepted again once nowMs reaches its stored expiry.
        foreach (var key in signalExpiry.Where(pair => pair.Value <= nowMs).Select(pair => pair.Key).ToList()) signalExpiry.Remove(key);
        var signalId = JsJson.Str(envelope["signalId"])!;
        if (signalExpiry.ContainsKey(signalId))
            throw new ContractException("public-signal-replayed", "公网信令标识已使用。");
        var stream = string.Join(":",
            JsJson.Str(envelope["accountId"])!,
            JsJson.Str(envelope["sessionId"])!,
            JsJson.Str(envelope["connectionAttemptId"])!,
            JsJson.Str(envelope["fromDeviceId"])!);
        var sequence = JsJson.Num(envelope["sequence"])!.Value;
        // Sequences must rise strictly for each stream key, starting above 0. After 5 is accepted,
        // 5 or 3 throws and 6 passes.
        if (sequence <= highestSequence.GetValueOrDefault(stream, 0))
            throw new ContractException("public-signal-sequence-stale", "公网信令序号未单调递增。");
        highestSequence[stream] = sequence;
        // The id is kept until 30,000 past the signal's expiresAt, in the units JsDate.Parse
        // returns.
        signalExpiry[signalId] = JsDate.Parse(JsJson.Str(envelope["expiresAt"])!) + 30_000;
    }
}

/// <summary>
/// The nine active names (four default and five optional) and the nine retired names share no
/// entries. Together they make up the eighteen session grant names.
/// </summary>
public static class RemoteCapabilityPolicy
{
    public static readonly string[] SessionGrantCapabilities =
        ["visual.view", "input.control", "clipboard.read", "clipboard.write", "audio.microphone", "system.restart", "system.shutdown", "system.sleep", "system.wake", "window.close", "workspace.read", "workspace.write", "transfer.upload", "transfer.download", "agent.fixedActions", "terminal.pty", "runtime.stopOwned", "handoff.generate"];
    public static readonly string[] DefaultProductRemoteCapabilities = ["visual.view", "input.control", "clipboard.read", "clipboard.write"];
    public static readonly string[] OptionalProductRemoteCapabilities = ["audio.microphone", "system.restart", "system.shutdown", "system.sleep", "system.wake"];
    public static readonly string[] ActiveProductRemoteCapabilities = [.. DefaultProductRemoteCapabilities, .. OptionalProductRemoteCapabilities];
    public static readonly string[] RetiredProductRemoteCapabilities =
        ["transfer.upload", "transfer.download", "window.close", "workspace.read", "workspace.write", "agent.fixedActions", "terminal.pty", "runtime.stopOwned", "handoff.generate"];

    /// <summary>
    /// Retired names pass this check as well as active ones, and matching is exact and
    /// case-sensitive.
    /// </summary>
    public static bool IsSessionGrantCapability(JsonNode? value)
    {
        var text = JsJson.Str(value);
        return text is not null && SessionGrantCapabilities.Contains(text);
    }

    /// <summary>
    /// Only the nine active names pass, and null is rejected.
    /// </summary>
    public static bool IsActive(string? value) => value is not null && ActiveProductRemoteCapabilities.Contains(value);
    public static bool IsActive(JsonNode? value) => IsActive(JsJson.Str(value));
}

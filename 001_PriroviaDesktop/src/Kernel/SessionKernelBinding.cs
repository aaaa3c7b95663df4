using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Kernel;

// The bridge's addressed native signal:
// exactly {version:1, requestId, generation, nonce, sessionId}; a message matches only when
// all five fields agree.
public sealed record SessionKernelBinding(string RequestId, long Generation, string Nonce, string SessionId)
{
    /// <summary>
    /// Version is always written as 1, the only version Matches accepts.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["version"] = 1, ["requestId"] = RequestId, ["generation"] = Generation, ["nonce"] = Nonce,
        ["sessionId"] = SessionId,
    };

    /// <summary>
    /// Expects each field to be present and correctly typed; a missing generation throws here
    /// instead of producing a binding.
    /// </summary>
    public static SessionKernelBinding From(JsonObject message) => new(
        JsJson.Str(message["requestId"])!, (long)JsJson.Num(message["generation"])!.Value,
        JsJson.Str(message["nonce"])!, JsJson.Str(message["sessionId"])!);

    /// <summary>
    /// All five fields must agree, so a missing field or a version other than 1 never matches.
    /// </summary>
    public bool Matches(JsonObject message) =>
        JsJson.Num(message["version"]) == 1 && JsJson.Str(message["requestId"]) == RequestId &&
        JsJson.Num(message["generation"]) == Generation && JsJson.Str(message["nonce"]) == Nonce &&
        JsJson.Str(message["sessionId"]) == SessionId;
}

// A message the renderer posted that this kernel deems malformed.
public sealed class SessionKernelMessageException(string message = "session-kernel-invalid-message") : Exception(message);

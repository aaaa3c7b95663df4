/*
 * A clipboard image receiver holds an active binding with an optional deadline, accepts frames
 * against a session binding and finishes commits. Device access yields a public grant. The parser
 * turns JSON payloads into terminal, power, wake, transfer and clipboard requests and creates
 * receivers.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Kernel;

public interface IClipboardImageReceiver
{
    void Clear();
    /// <summary>
    /// The return is nullable, so callers have to handle a missing deadline.
    /// </summary>
    double? DeadlineAt();
    JsonObject ActiveBinding();
    JsonObject Expire();
    ClipboardOutcome Accept(JsonObject frame, ClipboardSessionBinding session);
    JsonObject FinishCommit(JsonObject binding, bool ok);
}

public interface IHostDeviceAccess
{
    Task<PublicDeviceAccessGrant> GetGrant();
    void Clear();
}

// Host-owned protocol parser.
public interface IKernelServiceProtocol
{
    JsonObject ParseTerminalRequest(JsonNode payload);
    JsonObject ParsePowerAvailabilityRequest(JsonNode payload);
    JsonObject ParsePowerRequest(JsonNode payload);
    /// <summary>
    /// Maps a power action string to a capability string.
    /// </summary>
    string PowerCapability(string action);
    JsonObject ParsePowerExtrasRequest(JsonNode payload);
    JsonObject ParseWakeSendRequest(JsonNode payload);
    JsonObject ValidateTransferRequest(JsonNode payload);
    JsonObject TransferFailure(JsonObject request, string errorCode);
    JsonObject ParseClipboardFrame(JsonNode payload);
    bool PngDimensionsAllowed(byte[] png);
    IClipboardImageReceiver CreateClipboardReceiver();
}

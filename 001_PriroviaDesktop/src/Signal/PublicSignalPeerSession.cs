/*
 * Runs one signed, end-to-end encrypted signalling session between a controller and a host. The
 * controller calls CreateKeyInit, the host answers with AcceptKeyInit or AcceptKeyInitAsync, and
 * the controller finishes with AcceptKeyAccept. Each side then derives the cipher context from the
 * binding, both handshake payloads, its role and its ephemeral private key. After that, Seal
 * encrypts and signs outgoing bodies, and Open verifies and decrypts incoming ones. All inbound
 * envelopes pass one replay guard and must keep the same service delegation throughout the
 * session.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

/// <summary>Protocol-only ordered peer session over the public encrypted mailbox.</summary>
public sealed class PublicSignalPeerSession : IDisposable
{
    private readonly PublicSignalReplayGuard replayGuard = new();
    private readonly string role;
    private readonly PublicSignalBinding binding;
    private readonly string peerPublicKeySpkiBase64;
    private readonly Func<string, string> signSerializedPayload;
    private readonly Func<double> clock;
    private readonly IProtocolRandom random;
    private PublicSignalEphemeralKey? localEphemeral;
    private JsonObject? initiatorPayload;
    private JsonObject? responderPayload;
    private PublicSignalCipherContext? cipherContext;
    private string? inboundServiceProof;
    /// <summary>
    /// The delegation is deep-cloned in the constructor, so later edits to the caller's object
    /// change neither what is signed nor what is attached.
    /// </summary>
    private readonly JsonObject? hostServiceDelegation;
    private readonly Func<string, Task<string>>? signSerializedPayloadAsync;
    /// <summary>
    /// The sequence starts at 1 and rises with every payload built, handshake payloads included.
    /// </summary>
    private int nextSequence = 1;

    public PublicSignalPeerSession(string role, PublicSignalBinding binding, string peerPublicKeySpkiBase64, Func<string, string> signSerializedPayload,
        Func<double>? clock = null, IProtocolRandom? random = null, JsonObject? hostServiceDelegation = null,
        Func<string, Task<string>>? signSerializedPayloadAsync = null)
    {
        this.role = role;
        this.binding = binding;
        this.peerPublicKeySpkiBase64 = peerPublicKeySpkiBase64;
        this.signSerializedPayload = signSerializedPayload;
        // The default clock returns Unix time in milliseconds.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        this.random = random ?? SystemProtocolRandom.Instance;
        this.hostServiceDelegation = hostServiceDelegation?.DeepClone().AsObject();
        this.signSerializedPayloadAsync = signSerializedPayloadAsync;
        // A delegation is only accepted for a host whose delegation payload names the binding's
        // account and the binding's ToDeviceId as its host device.
        if (hostServiceDelegation is not null && (role != "host" || JsJson.Str(hostServiceDelegation["payload"]?["accountId"]) != binding.AccountId ||
            JsJson.Str(hostServiceDelegation["payload"]?["hostDeviceId"]) != binding.ToDeviceId))
        {
            throw new ContractException("public-signal-service-host-required", "后台被控身份不能发起控制连接。");
        }
        if (binding.FromDeviceId == binding.ToDeviceId)
        {
            throw new ContractException("public-signal-peer-self-route", "公网信令对端不能是当前设备。");
        }
    }

    public JsonObject CreateKeyInit()
    {
        // Only a controller may start the handshake, and only once, because localEphemeral stays
        // set after the first call.
        if (role != "controller" || localEphemeral is not null)
        {
            throw new ContractException("public-signal-key-init-state", "只有 Controller 能发起一次公网密钥握手。");
        }
        // The initiator passes no key id, while the host passes the key id taken from the received
        // key-init.
        localEphemeral = PublicSignalTransport.CreateEphemeralKey(random, null);
        var envelope = Sign(Payload("key-init", localEphemeral.Exchange));
        // A clone is stored, so changes the caller makes to the returned envelope do not alter the
        // payload later used in key derivation.
        initiatorPayload = (JsonObject)envelope["payload"]!.DeepClone();
        return envelope;
    }

    public JsonObject AcceptKeyInit(JsonNode? value) => FinishKeyAccept(Sign(PrepareKeyAccept(value)));

    public async Task<JsonObject> AcceptKeyInitAsync(JsonNode? value) =>
        FinishKeyAccept(await SignAsync(PrepareKeyAccept(value)));

    private JsonObject PrepareKeyAccept(JsonNode? value)
    {
        // A host accepts at most one key-init, since both localEphemeral and cipherContext must
        // still be empty.
        if (role != "host" || localEphemeral is not null || cipherContext is not null)
        {
            throw new ContractException("public-signal-key-accept-state", "Host 当前不能接受新的公网密钥握手。");
        }
        var verified = VerifyInbound(value);
        var payload = (JsonObject)verified["payload"]!;
        // The handshake state is only written after verification succeeds and the message is
        // confirmed to be a key-init with a key exchange object.
        if (JsJson.Str(payload["kind"]) != "key-init" || payload["keyExchange"] is not JsonObject remoteKey)
        {
            throw new ContractException("public-signal-key-init-required", "Host 必须先收到已验证的 key-init。");
        }
        initiatorPayload = (JsonObject)payload.DeepClone();
        localEphemeral = PublicSignalTransport.CreateEphemeralKey(random, JsJson.Str(remoteKey["keyId"]));
        return Payload("key-accept", localEphemeral.Exchange);
    }

    private JsonObject FinishKeyAccept(JsonObject accepted)
    {
        // The responder payload is copied from the signed envelope, so key derivation uses exactly
        // what was signed.
        responderPayload = (JsonObject)accepted["payload"]!.DeepClone();
        DeriveCipherContext();
        return accepted;
    }

    public void AcceptKeyAccept(JsonNode? value)
    {
        // The controller must have sent its key-init and must not yet hold a key-accept or a
        // cipher context.
        if (role != "controller" || localEphemeral is null || initiatorPayload is null || responderPayload is not null || cipherContext is not null)
        {
            throw new ContractException("public-signal-key-accept-state", "Controller 当前没有可完成的公网密钥握手。");
        }
        var verified = VerifyInbound(value);
        if (JsJson.Str(verified["payload"]!["kind"]) != "key-accept")
        {
            throw new ContractException("public-signal-key-accept-required", "Controller 必须收到已验证的 key-accept。");
        }
        responderPayload = (JsonObject)verified["payload"]!.DeepClone();
        DeriveCipherContext();
    }

    public JsonObject Seal(JsonObject body)
    {
        var context = RequireCipherContext();
        // The payload kind is copied from the body, and a body without a kind gets an empty kind.
        return Sign(PublicSignalTransport.EncryptBody(PayloadCommon(JsJson.Str(body["kind"]) ?? ""), body, context, random));
    }

    public Task<JsonObject> SealAsync(JsonObject body)
    {
        var context = RequireCipherContext();
        return SignAsync(PublicSignalTransport.EncryptBody(PayloadCommon(JsJson.Str(body["kind"]) ?? ""), body, context, random));
    }

    public JsonObject Open(JsonNode? value)
    {
        var payload = (JsonObject)VerifyInbound(value)["payload"]!;
        // Once a session exists, handshake messages cannot be opened as bodies.
        if (JsJson.Str(payload["kind"]) is "key-init" or "key-accept")
        {
            throw new ContractException("public-signal-encrypted-body-required", "已建立会话只接受加密信令正文。");
        }
        return PublicSignalTransport.DecryptBody(payload, RequireCipherContext());
    }

    public string? EncryptionContextId() => cipherContext?.E2eeContextId;

    private void DeriveCipherContext()
    {
        if (localEphemeral is null || initiatorPayload is null || responderPayload is null)
        {
            throw new ContractException("public-signal-key-context-incomplete", "公网密钥握手上下文不完整。");
        }
        cipherContext = PublicSignalTransport.DeriveCipherContext(
            binding,
            initiatorPayload,
            responderPayload,
            role,
            localEphemeral.PrivateKey);
    }

    private PublicSignalCipherContext RequireCipherContext() =>
        cipherContext ?? throw new ContractException("public-signal-key-context-unavailable", "公网信令密钥握手尚未完成。");

    /// <summary>
    /// The binding runs from controller to host. The host therefore checks inbound envelopes
    /// against it unchanged, while the controller swaps the devices to match messages that the host
    /// sends.
    /// </summary>
    private PublicSignalBinding InboundBinding() => role == "host"
        ? binding
        : binding with { FromDeviceId = binding.ToDeviceId, ToDeviceId = binding.FromDeviceId };

    private JsonObject VerifyInbound(JsonNode? value)
    {
        var verified = PublicSignalTransport.VerifyEnvelope(
            value,
            InboundBinding(),
            peerPublicKeySpkiBase64,
            replayGuard,
            clock(),
            role == "controller");
        // The first inbound envelope fixes the proof: its serialized delegation, or serialized
        // null when there is none. For example, if the first envelope carried no delegation, a
        // later envelope that does carry one throws.
        var proof = JsJson.Stringify(verified.TryGetPropertyValue("hostServiceDelegation", out var delegation) ? delegation : null);
        if (inboundServiceProof is not null && inboundServiceProof != proof)
        {
            throw new ContractException("public-signal-service-identity-changed", "会话中的后台被控身份已变化。");
        }
        inboundServiceProof = proof;
        return verified;
    }

    private JsonObject Payload(string kind, JsonObject keyExchange)
    {
        var payload = PayloadCommon(kind);
        payload["keyExchange"] = keyExchange.DeepClone();
        // Handshake payloads carry an explicit null encrypted body.
        payload["encryptedBody"] = null;
        return payload;
    }

    private JsonObject PayloadCommon(string kind)
    {
        var now = clock();
        // A NaN or infinite clock reading is rejected before any timestamp is formatted.
        if (double.IsNaN(now) || double.IsInfinity(now))
        {
            throw new ContractException("public-signal-peer-clock-invalid", "公网信令时钟无效。");
        }
        // With From = A and To = B, the controller sends from A to B and the host sends from B to
        // A.
        var from = role == "controller" ? binding.FromDeviceId : binding.ToDeviceId;
        var to = role == "controller" ? binding.ToDeviceId : binding.FromDeviceId;
        // Eighteen random bytes encode to a 24-character signal id, and the payload expires 30000
        // ms after it is issued; for example, a clock reading of 1000 gives an expiry of 31000.
        return new JsonObject
        {
            ["schemaVersion"] = 2,
            ["service"] = "arc-public-session-signal",
            ["signalId"] = "signal_" + NodeBase64.EncodeUrl(random.Bytes(18)),
            ["accountId"] = binding.AccountId,
            ["sessionId"] = binding.SessionId,
            ["connectionAttemptId"] = binding.ConnectionAttemptId,
            ["sequence"] = nextSequence++,
            ["kind"] = kind,
            ["fromDeviceId"] = from,
            ["toDeviceId"] = to,
            ["issuedAt"] = JsDate.ToIsoString(now),
            ["expiresAt"] = JsDate.ToIsoString(now + 30000d),
        };
    }

    private JsonObject Sign(JsonObject payload)
    {
        var serialized = PublicSignalTransport.SerializePayload(payload);
        return SignedEnvelope(
            payload,
            signSerializedPayload(hostServiceDelegation is null ? serialized : HostServiceDelegation.SessionTranscript("signal", serialized)));
    }

    private async Task<JsonObject> SignAsync(JsonObject payload)
    {
        // Without an async signer, the synchronous signer is used.
        if (signSerializedPayloadAsync is null) return Sign(payload);
        var serialized = PublicSignalTransport.SerializePayload(payload);
        var signature = await signSerializedPayloadAsync(hostServiceDelegation is null ? serialized :
            HostServiceDelegation.SessionTranscript("signal", serialized));
        return SignedEnvelope(payload, signature);
    }

    private JsonObject SignedEnvelope(JsonObject payload, string signatureBase64)
    {
        var envelope = new JsonObject
        {
            ["payload"] = payload,
            ["signatureAlgorithm"] = hostServiceDelegation is null ? "ed25519" : "host-service-p256-sha256",
            ["signatureBase64"] = signatureBase64,
        };
        if (hostServiceDelegation is not null) envelope["hostServiceDelegation"] = hostServiceDelegation.DeepClone();
        // Every outgoing envelope is passed through envelope validation before it is returned.
        return PublicSignalTransport.ValidateEnvelope(envelope);
    }

    /// <summary>
    /// Only the ephemeral private key is disposed here.
    /// </summary>
    public void Dispose() => localEphemeral?.Dispose();
}

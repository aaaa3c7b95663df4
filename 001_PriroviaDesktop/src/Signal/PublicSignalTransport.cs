/*
 * Builds, checks, signs, verifies, encrypts and decrypts the signed public-session signal
 * envelopes, and also checks TURN relay credentials. ValidateEnvelope is the shared shape gate:
 * every other entry point sends its payload through it, bare payloads first being wrapped by
 * ValidationEnvelope. A handshake runs CreateEphemeralKey on each side, exchanges key-init and
 * key-accept payloads, and then calls DeriveCipherContext to get a shared AES key. Later kinds put
 * their body through EncryptBody, sign it with SignPayload, and on receipt go through
 * VerifyEnvelope and then DecryptBody. Nothing is shared between calls except the constant tables
 * and regexes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public static partial class PublicSignalTransport
{
    /// <summary>
    /// Only key-init and key-accept carry a keyExchange object in ValidateEnvelope; every other
    /// kind here must carry an encryptedBody instead.
    /// </summary>
    public static readonly string[] SignalKinds = { "key-init", "key-accept", "session-init", "session-accept", "ice-candidate", "ice-complete", "session-resume", "session-close" };
    /// <summary>
    /// Allowed reason values for any body that ValidateBody treats as a session close, which is
    /// every kind its earlier branches do not match.
    /// </summary>
    public static readonly string[] CloseReasons =
        { "user", "revoked", "expired", "replaced", "source-unavailable", "media-answer-failed", "media-timeout", "host-initialization-failed" };
    /// <summary>
    /// This table and the next two are allow-lists for the optional session-init body fields
    /// slotId, iceTransportPolicy and remoteTrafficRoute.
    /// </summary>
    public static readonly string[] MediaSlotIds = { "a", "b" };
    public static readonly string[] IceTransportPolicies = { "all", "relay" };
    public static readonly string[] RemoteTrafficRoutes = { "physical-bypass", "default" };
    /// <summary>
    /// Checked against the payload's schemaVersion in ValidateEnvelope; TransportSchemaVersion is
    /// checked against a TURN credential's schemaVersion instead.
    /// </summary>
    public const int EnvelopeSchemaVersion = 2;
    public const int TransportSchemaVersion = 1;
    public const double SignalTtlMs = 30000;
    /// <summary>
    /// Used twice: as the longest allowed gap between issuedAt and expiresAt, and in VerifyEnvelope
    /// as how far issuedAt may sit ahead of the local clock.
    /// </summary>
    public const double ClockSkewMs = 30000;
    /// <summary>
    /// 600000 ms is ten minutes, the longest allowed gap between a TURN credential's issuedAt and
    /// expiresAt.
    /// </summary>
    public const double RelayCredentialTtlMs = 600000;
    /// <summary>
    /// It is 64 bytes long so that the 64-byte signature length check in ValidateEnvelope passes on
    /// wrapped bare payloads.
    /// </summary>
    private static readonly string ZeroSignature = Convert.ToBase64String(new byte[64]);
    /// <summary>
    /// The exact key set a signal payload must have, with no extras and none missing. MetadataKeys
    /// is the same set without keyExchange and encryptedBody, and DecryptBody uses it to rebuild
    /// the associated data that EncryptBody bound to.
    /// </summary>
    private static readonly string[] PayloadKeys = { "schemaVersion", "service", "signalId", "accountId", "sessionId", "connectionAttemptId", "sequence", "kind", "fromDeviceId", "toDeviceId", "keyExchange", "encryptedBody", "issuedAt", "expiresAt" };
    private static readonly string[] MetadataKeys = { "schemaVersion", "service", "signalId", "accountId", "sessionId", "connectionAttemptId", "sequence", "kind", "fromDeviceId", "toDeviceId", "issuedAt", "expiresAt" };

    /// <summary>
    /// The URL-safe base64 alphabet. Every pattern below ends in \z rather than $, so a trailing
    /// newline makes the match fail.
    /// </summary>
    private const string IdUnit = "[A-Za-z0-9_-]";
    [GeneratedRegex(@"^signal_" + IdUnit + @"{12,96}\z")] private static partial Regex SignalId();
    [GeneratedRegex(@"^account_" + IdUnit + @"{8,80}\z")] internal static partial Regex AccountId();
    [GeneratedRegex(@"^device_" + IdUnit + @"{8,80}\z")] internal static partial Regex DeviceId();
    [GeneratedRegex(@"^publicsession_" + IdUnit + @"{8,96}\z")] internal static partial Regex SessionId();
    [GeneratedRegex(@"^attempt_" + IdUnit + @"{12,96}\z")] private static partial Regex AttemptId();
    [GeneratedRegex(@"^(?:grant|session)_" + IdUnit + @"{8,128}\z")] private static partial Regex GrantId();
    [GeneratedRegex(@"^sigkey_" + IdUnit + @"{8,96}\z")] private static partial Regex KeyId();
    /// <summary>
    /// CreateEphemeralKey draws 24 random bytes for the nonce, which is 32 characters in base64,
    /// inside this 24..128 range.
    /// </summary>
    [GeneratedRegex(@"^" + IdUnit + @"{24,128}\z")] private static partial Regex Nonce();
    [GeneratedRegex(@"^[a-z0-9-]{2,32}\z")] private static partial Regex Region();
    [GeneratedRegex(@"^turnauth_" + IdUnit + @"{8,96}\z")] private static partial Regex AuthorizationId();
    /// <summary>
    /// This checks only the character set and up to two '=' pad characters, not the length;
    /// DecodedBytes then bounds the decoded byte count.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9+/]+={0,2}\z")] private static partial Regex Base64Text();
    /// <summary>
    /// Only the prefix is checked, so both "turn:" and "turns:" URLs pass whatever follows.
    /// </summary>
    [GeneratedRegex(@"^turns?:")] private static partial Regex TurnUrl();

    private static ContractException Fail(string code, string message) => new(code, message);

    private static bool Matches(Regex pattern, JsonNode? value)
    {
        // A non-string or missing node gives null here, and Matches then returns false.
        string? text = JsJson.Str(value);
        return text is not null && pattern.IsMatch(text);
    }

    /// <summary>
    /// Checks decoded length, not text length. For example, a 64-byte signature must decode from
    /// valid base64 to exactly 64 bytes, and anything shorter or longer fails.
    /// </summary>
    private static bool DecodedBytes(JsonNode? value, int min, int max)
    {
        var base64 = JsJson.Str(value);
        if (base64 is null || !Base64Text().IsMatch(base64)) return false;
        var length = NodeBase64.Decode(base64).Length;
        return length >= min && length <= max;
    }

    /// <summary>
    /// Callers treat a null result as an invalid or missing timestamp and reject the whole object.
    /// </summary>
    private static double? FixedTime(JsonNode? value) => JsDate.FixedTime(JsJson.Str(value));

    private static bool ExactCapabilities(JsonNode? value)
    {
        // Rejects a missing or empty array, and any array longer than the list of active
        // capabilities.
        if (value is not JsonArray array || array.Count <= 0 || array.Count > RemoteCapabilityPolicy.ActiveProductRemoteCapabilities.Length)
            return false;
        if (!array.All(RemoteCapabilityPolicy.IsActive)) return false;
        // Duplicates are counted by ordinal string comparison, so ["x","x"] fails even when "x" is
        // active.
        return array.Select(node => JsJson.Str(node)).Distinct(StringComparer.Ordinal).Count() == array.Count;
    }

    /// <summary>
    /// The signer (SignPayload) and verifier (VerifyEnvelope) both sign and check these exact
    /// canonical bytes, so any change to the serialization breaks verification between peers.
    /// </summary>
    public static string SerializePayload(JsonNode payload) => JsJson.Canonical(payload);

    /// <summary>
    /// Wraps a bare payload in an envelope carrying the all-zero signature so that it can be run
    /// through ValidateEnvelope.
    /// </summary>
    private static JsonObject ValidationEnvelope(JsonNode? payload) => new()
    {
        ["payload"] = payload!.DeepClone(),
        ["signatureAlgorithm"] = "ed25519",
        ["signatureBase64"] = ZeroSignature,
    };

    /// <summary>Generates a fresh signed X25519 ephemeral key plus its private half for a handshake.</summary>
    public static PublicSignalEphemeralKey CreateEphemeralKey(IProtocolRandom random, string? peerKeyId = null)
    {
        // The initiator passes null. The responder passes the initiator's keyId, which
        // ValidateEnvelope later requires as the peerKeyId of a key-accept.
        if (peerKeyId is not null && !KeyId().IsMatch(peerKeyId))
            throw Fail("invalid-public-signal-key-exchange", "密钥交换对端 key id 无效。");
        // The private pair is returned to the caller, and DeriveCipherContext later checks that
        // its public half matches the published SPKI.
        var pair = random.X25519();
        var message = new JsonObject
        {
            ["algorithm"] = "x25519",
            ["keyId"] = "sigkey_" + NodeBase64.EncodeUrl(random.Bytes(18)),
            ["peerKeyId"] = peerKeyId,
            ["ephemeralPublicKeySpkiBase64"] = Convert.ToBase64String(pair.PublicKeySpki),
            ["nonce"] = NodeBase64.EncodeUrl(random.Bytes(24)),
        };
        // The message is the keyExchange object only; the caller places it in a key-init or
        // key-accept payload.
        return new PublicSignalEphemeralKey(message, pair);
    }

    /// <summary>Builds the canonical key-exchange transcript string ("initiator"/"responder").</summary>
    private static string KeyExchangeTranscript(PublicSignalBinding binding, JsonNode initiator, JsonNode responder) =>
        JsJson.Canonical(new JsonObject
        {
            ["schemaVersion"] = 2,
            ["service"] = "arc-public-session-key-agreement",
            ["accountId"] = binding.AccountId,
            ["sessionId"] = binding.SessionId,
            ["connectionAttemptId"] = binding.ConnectionAttemptId,
            ["controllerDeviceId"] = binding.FromDeviceId,
            ["hostDeviceId"] = binding.ToDeviceId,
            ["initiator"] = initiator.DeepClone(),
            ["responder"] = responder.DeepClone(),
        });

    /// <summary>Validates both key-exchange payloads, performs X25519 ECDH on the ephemeral keys and
    /// derives the shared cipher context with HKDF over the handshake transcript.</summary>
    public static PublicSignalCipherContext DeriveCipherContext(
        PublicSignalBinding binding, JsonNode initiatorPayloadValue, JsonNode responderPayloadValue,
        string localRole, X25519KeyPair localPrivateKey)
    {
        // Each payload is wrapped so that the full ValidateEnvelope checks run on it, including
        // the X25519 SPKI parse; what comes back is a validated clone.
        var initiator = (JsonObject)ValidateEnvelope(ValidationEnvelope(initiatorPayloadValue))["payload"]!;
        var responder = (JsonObject)ValidateEnvelope(ValidationEnvelope(responderPayloadValue))["payload"]!;
        // The initiator must travel From→To of the binding and the responder To→From, and both
        // must name the same account, session and attempt.
        if (ReadField(initiator, "kind") != "key-init" || ReadField(responder, "kind") != "key-accept"
            || ReadField(initiator, "accountId") != binding.AccountId || ReadField(responder, "accountId") != binding.AccountId
            || ReadField(initiator, "sessionId") != binding.SessionId || ReadField(responder, "sessionId") != binding.SessionId
            || ReadField(initiator, "connectionAttemptId") != binding.ConnectionAttemptId || ReadField(responder, "connectionAttemptId") != binding.ConnectionAttemptId
            || ReadField(initiator, "fromDeviceId") != binding.FromDeviceId || ReadField(initiator, "toDeviceId") != binding.ToDeviceId
            || ReadField(responder, "fromDeviceId") != binding.ToDeviceId || ReadField(responder, "toDeviceId") != binding.FromDeviceId)
            throw Fail("public-signal-key-binding-mismatch", "密钥交换未绑定同一账号、会话、连接尝试和设备方向。");
        var li = (JsonObject)initiator["keyExchange"]!;
        var ld = (JsonObject)responder["keyExchange"]!;
        // Ties the responder to this exact initiator key, and stops a peer from echoing the
        // initiator's own keyId back as its own.
        if (JsJson.Str(ld["peerKeyId"]) != JsJson.Str(li["keyId"]) || JsJson.Str(li["keyId"]) == JsJson.Str(ld["keyId"]))
            throw Fail("public-signal-key-binding-mismatch", "响应密钥没有绑定发起密钥。");

        // "controller" selects the initiator's key as local; any other role string selects the
        // responder's.
        var local = localRole == "controller" ? li : ld;
        var localRaw = Curve25519Ct.X25519RawFromSpki(NodeBase64.Decode(JsJson.Str(local["ephemeralPublicKeySpkiBase64"])!));
        // Makes sure the caller's private key belongs to the side it claims, compared in constant
        // time, before any shared secret is computed.
        if (localRaw is null || !CryptographicOperations.FixedTimeEquals(localRaw, localPrivateKey.PublicKey))
            throw Fail("public-signal-local-key-mismatch", "本地私钥不属于已验证的握手公钥。");
        var remote = localRole == "controller" ? ld : li;
        // Cannot be null here, because ValidateEnvelope already rejected any keyExchange whose
        // SPKI does not parse as X25519.
        var remoteRaw = Curve25519Ct.X25519RawFromSpki(NodeBase64.Decode(JsJson.Str(remote["ephemeralPublicKeySpkiBase64"])!));
        // Both sides build the same transcript from the same validated payloads and binding. Its
        // SHA-256 hash is the HKDF salt, so any difference in these fields gives different keys.
        var transcriptBytes = Encoding.UTF8.GetBytes(KeyExchangeTranscript(binding, li, ld));
        var transcript = SHA256.HashData(transcriptBytes);
        var shared = localPrivateKey.SharedSecret(remoteRaw);
        try
        {
            // A 32-byte output gives an AES-256 key, and the fixed info string separates this
            // derivation from any other use of the same secret.
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, transcript, "arc-public-signal-v2"u8.ToArray());
            // SHA-256(transcript || key) then base64url-encode → "sigkey_" + first 32 chars; "e2ee_" + SHA256(transcript)[:32].
            var material = new byte[transcriptBytes.Length + key.Length];
            transcriptBytes.CopyTo(material, 0);
            key.CopyTo(material, transcriptBytes.Length);
            var keyId = "sigkey_" + NodeBase64.EncodeUrl(SHA256.HashData(material)).Substring(0, 32);
            // Depends only on the transcript, not on the key, so both peers get the same value
            // without it revealing anything about the key.
            var correlationId = "e2ee_" + NodeBase64.EncodeUrl(transcript).Substring(0, 32);
            return new PublicSignalCipherContext(keyId, correlationId, key);
        }
        finally
        {
            // Only the raw ECDH secret is wiped here; the derived key lives on in the returned
            // context.
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// The associated data is the canonical metadata with keyExchange forced to null plus the
    /// algorithm names and keyId. Changing any routing or time field, or the keyId, makes
    /// decryption fail authentication.
    /// </summary>
    private static byte[] CipherAdditionalData(JsonObject metadata, string keyId)
    {
        // DecryptBody rebuilds this input from the MetadataKeys fields only. The two sides produce
        // the same bytes only when the metadata given to EncryptBody holds exactly those fields,
        // with keyExchange present or absent.
        var copy = (JsonObject)metadata.DeepClone();
        copy["keyExchange"] = null;
        copy["algorithm"] = "aes-256-gcm";
        copy["keyAgreement"] = "x25519-hkdf-sha256";
        copy["keyId"] = keyId;
        return JsJson.CanonicalUtf8(copy);
    }

    /// <summary>Encrypts a validated body with AES-GCM bound to all routing/time metadata.</summary>
    public static JsonObject EncryptBody(JsonObject metadata, JsonNode? bodyValue, PublicSignalCipherContext context, IProtocolRandom random)
    {
        // A missing kind becomes "", and ValidateBody then rejects it because the body's kind
        // cannot equal "".
        var kind = JsJson.Str(metadata["kind"]) ?? "";
        var body = ValidateBody(bodyValue, kind);
        // The body must match the outer kind, and the context must hold a 32-byte key and a
        // well-formed keyId.
        if (JsJson.Str(body["kind"]) != kind || context.Key.Length != 32 || !KeyId().IsMatch(context.KeyId))
            throw Fail("invalid-public-signal-cipher-context", "信令加密上下文无效。");
        // A new 12-byte IV for every message. ValidateEnvelope later demands exactly 12 IV bytes
        // and a 16-byte tag.
        var iv = random.Bytes(12);
        var plaintext = JsJson.CanonicalUtf8(body);
        // AES-GCM ciphertext is as long as the plaintext, so the 262144-byte ciphertext bound in
        // ValidateEnvelope also bounds the canonical body.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using (var aesGcm = new AesGcm(context.Key, 16))
            aesGcm.Encrypt(iv, plaintext, ciphertext, tag, CipherAdditionalData(metadata, context.KeyId));
        var copy = (JsonObject)metadata.DeepClone();
        copy["keyExchange"] = null;
        copy["encryptedBody"] = new JsonObject
        {
            ["algorithm"] = "aes-256-gcm",
            ["keyAgreement"] = "x25519-hkdf-sha256",
            ["keyId"] = context.KeyId,
            ["ivBase64"] = Convert.ToBase64String(iv),
            ["ciphertextBase64"] = Convert.ToBase64String(ciphertext),
            ["authTagBase64"] = Convert.ToBase64String(tag),
        };
        // Checks the finished payload, so bad metadata (ids, sequence, lifetime) throws here even
        // after encryption has run. The returned payload is still unsigned and goes to SignPayload
        // next.
        var envelope = ValidateEnvelope(ValidationEnvelope(copy));
        return (JsonObject)envelope["payload"]!.DeepClone();
    }

    /// <summary>Opens the AES-GCM ciphertext and returns the validated plaintext body.</summary>
    public static JsonObject DecryptBody(JsonNode payloadValue, PublicSignalCipherContext context)
    {
        var envelope = ValidateEnvelope(ValidationEnvelope(payloadValue));
        var payload = (JsonObject)envelope["payload"]!;
        var kind = JsJson.Str(payload["kind"]);
        // Key-exchange kinds carry no ciphertext and fall through to the mismatch error at the
        // end.
        if (kind is not ("key-init" or "key-accept"))
        {
            // The ciphertext must have been made under this context's keyId; a stale or foreign
            // handshake is rejected before any decryption.
            if (payload["encryptedBody"] is not JsonObject encrypted || JsJson.Str(encrypted["keyId"]) != context.KeyId || context.Key.Length != 32)
                throw Fail("public-signal-cipher-context-mismatch", "信令密文不属于当前握手上下文。");
            var meta = new JsonObject();
            // Missing fields are left null, giving the same associated data EncryptBody built when
            // its metadata held these keys.
            foreach (var key in MetadataKeys) meta[key] = payload[key]?.DeepClone();
            try
            {
                // The base64 fields were already size-checked by ValidateEnvelope, so decoding
                // sees 12-byte IVs and 16-byte tags.
                var ciphertext = NodeBase64.Decode(JsJson.Str(encrypted["ciphertextBase64"])!);
                var plain = new byte[ciphertext.Length];
                using (var aesGcm = new AesGcm(context.Key, 16))
                    aesGcm.Decrypt(NodeBase64.Decode(JsJson.Str(encrypted["ivBase64"])!), ciphertext, NodeBase64.Decode(JsJson.Str(encrypted["authTagBase64"])!), plain, CipherAdditionalData(meta, context.KeyId));
                // The plaintext is checked against the outer payload's kind, so a body encrypted
                // for another kind is rejected even when its tag verifies.
                return ValidateBody(JsJson.Parse(Utf8.Lenient.GetString(plain)), kind!);
            }
            catch (ContractException)
            {
                // Contract errors from ValidateBody keep their own code instead of being turned
                // into an authentication failure.
                throw;
            }
            catch (Exception)
            {
                // Tag mismatches, decode failures and JSON parse errors all end here under one
                // code.
                throw Fail("public-signal-authentication-failed", "信令密文认证或解码失败。");
            }
        }
        throw Fail("public-signal-cipher-context-mismatch", "信令密文不属于当前握手上下文。");
    }

    public static JsonObject ValidateEnvelope(JsonNode? value)
    {
        // A host-service envelope needs the extra hostServiceDelegation key; every other envelope
        // must say ed25519 and have exactly three keys.
        var strict = value is JsonObject o && JsJson.Str(o["signatureAlgorithm"]) == "host-service-p256-sha256";
        var keys = strict ? new[] { "payload", "signatureAlgorithm", "signatureBase64", "hostServiceDelegation" } : new[] { "payload", "signatureAlgorithm", "signatureBase64" };
        if (value is not JsonObject envelope || !JsJson.HasExactKeys(envelope, keys)
            || (!strict && JsJson.Str(envelope["signatureAlgorithm"]) != "ed25519")
            || !DecodedBytes(envelope["signatureBase64"], 64, 64)
            || envelope["payload"] is not JsonObject payload)
            throw Fail("invalid-public-signal-envelope", "公网信令信封结构无效。");
        if (strict)
        {
            // The delegation is itself an ed25519-style envelope with a 64-byte signature and a
            // payload that must carry an issuedAt string.
            if (envelope["hostServiceDelegation"] is not JsonObject del || !JsJson.HasExactKeys(del, new[] { "payload", "signatureAlgorithm", "signatureBase64" })
                || JsJson.Str(del["signatureAlgorithm"]) != "ed25519" || !DecodedBytes(del["signatureBase64"], 64, 64)
                || del["payload"] is not JsonObject dp || JsJson.Str(dp["issuedAt"]) is not { } dIssued)
                throw Fail("invalid-public-signal-envelope", "后台被控身份结构无效。");
            // The delegation payload is checked against its own issuedAt; checking its signature
            // is left to VerifyEnvelope.
            HostServiceDelegation.ValidatePayload(dp, JsDate.Parse(dIssued));
        }
        // The sequence must be a safe integer of at least 1, and a device may not signal itself.
        if (!JsJson.HasExactKeys(payload, PayloadKeys)
            || JsJson.Num(payload["schemaVersion"]) != EnvelopeSchemaVersion
            || JsJson.Str(payload["service"]) != "arc-public-session-signal"
            || !Matches(SignalId(), payload["signalId"])
            || !Matches(AccountId(), payload["accountId"])
            || !Matches(SessionId(), payload["sessionId"])
            || !Matches(AttemptId(), payload["connectionAttemptId"])
            || !JsJson.IsSafeInteger(JsJson.Num(payload["sequence"]))
            || JsJson.Num(payload["sequence"]) <= 0
            || !SignalKinds.Contains(JsJson.Str(payload["kind"]))
            || !Matches(DeviceId(), payload["fromDeviceId"])
            || !Matches(DeviceId(), payload["toDeviceId"])
            || JsJson.Str(payload["fromDeviceId"]) == JsJson.Str(payload["toDeviceId"]))
            throw Fail("invalid-public-signal-payload", "公网信令路由字段无效。");

        var kind = JsJson.Str(payload["kind"]);
        if (kind is "key-init" or "key-accept")
        {
            // encryptedBody must be present and null, so a key-exchange message cannot also carry
            // ciphertext.
            if (payload["keyExchange"] is not JsonObject keyExchange || !JsJson.IsNullProperty(payload, "encryptedBody"))
                throw Fail("invalid-public-signal-key-exchange", "密钥交换信令不得伪装为加密会话正文。");
            var isInitiator = kind == "key-init";
            if (!JsJson.HasExactKeys(keyExchange, new[] { "algorithm", "keyId", "peerKeyId", "ephemeralPublicKeySpkiBase64", "nonce" })
                || JsJson.Str(keyExchange["algorithm"]) != "x25519" || !Matches(KeyId(), keyExchange["keyId"])
                || (isInitiator ? !JsJson.IsNullProperty(keyExchange, "peerKeyId") : !Matches(KeyId(), keyExchange["peerKeyId"]))
                || !DecodedBytes(keyExchange["ephemeralPublicKeySpkiBase64"], 32, 512)
                || !Matches(Nonce(), keyExchange["nonce"]))
                throw Fail("invalid-public-signal-key-exchange", "签名 X25519 密钥交换结构无效。");
            if (Curve25519Ct.X25519RawFromSpki(NodeBase64.Decode(JsJson.Str(keyExchange["ephemeralPublicKeySpkiBase64"])!)) is null)
                throw Fail("invalid-public-signal-key-exchange", "签名密钥交换公钥必须是 X25519。");
        }
        else
        {
            // Every other kind must have keyExchange present and null and a ciphertext object.
            if (!JsJson.IsNullProperty(payload, "keyExchange") || payload["encryptedBody"] is not JsonObject encryptedBody)
                throw Fail("invalid-public-signal-ciphertext", "会话协商正文必须在密钥交换完成后端到端加密。");
            if (!JsJson.HasExactKeys(encryptedBody, new[] { "algorithm", "keyAgreement", "keyId", "ivBase64", "ciphertextBase64", "authTagBase64" })
                || JsJson.Str(encryptedBody["algorithm"]) != "aes-256-gcm" || JsJson.Str(encryptedBody["keyAgreement"]) != "x25519-hkdf-sha256"
                || !Matches(KeyId(), encryptedBody["keyId"])
                || !DecodedBytes(encryptedBody["ivBase64"], 12, 12) || !DecodedBytes(encryptedBody["authTagBase64"], 16, 16)
                || !DecodedBytes(encryptedBody["ciphertextBase64"], 1, 262144))
                throw Fail("invalid-public-signal-ciphertext", "公网信令必须使用握手后受身份绑定的端到端密文。");
        }

        var issued = FixedTime(payload["issuedAt"]);
        var expires = FixedTime(payload["expiresAt"]);
        // For example, an expiresAt 30000 ms after issuedAt passes, while 30001 ms, or expiresAt
        // at or before issuedAt, fails.
        if (issued is null || expires is null || expires <= issued || expires - issued > ClockSkewMs)
            throw Fail("invalid-public-signal-lifetime", "公网信令有效期无效。");
        // Returns a deep clone, so callers may change the result without touching the input.
        return (JsonObject)envelope.DeepClone();
    }

    public static JsonObject VerifyEnvelope(JsonNode? value, PublicSignalBinding expected, string senderPublicKeySpkiBase64, PublicSignalReplayGuard replayGuard, double nowMs, bool allowHostService = false)
    {
        // The steps run in this order: structure, binding, time window, signature, then replay, so
        // only signed and current signals reach the replay guard.
        var envelope = ValidateEnvelope(value);
        var payload = (JsonObject)envelope["payload"]!;
        if (JsJson.Str(payload["accountId"]) != expected.AccountId || JsJson.Str(payload["sessionId"]) != expected.SessionId
            || JsJson.Str(payload["connectionAttemptId"]) != expected.ConnectionAttemptId
            || JsJson.Str(payload["fromDeviceId"]) != expected.FromDeviceId || JsJson.Str(payload["toDeviceId"]) != expected.ToDeviceId)
            throw Fail("public-signal-binding-mismatch", "公网信令未绑定预期账号、会话、连接尝试或设备。");
        var issued = JsDate.Parse(JsJson.Str(payload["issuedAt"])!);
        var expires = JsDate.Parse(JsJson.Str(payload["expiresAt"])!);
        // Accepts when issuedAt ≤ now + 30000 and now < expiresAt; with now = 1000, an issuedAt of
        // 31000 passes and 31001 fails.
        if (nowMs + ClockSkewMs < issued || nowMs >= expires)
            throw Fail("public-signal-expired", "公网信令尚未生效或已经过期。");
        var signatureVerified = false;
        try
        {
            var signature = JsJson.Str(envelope["signatureBase64"])!;
            if (JsJson.Str(envelope["signatureAlgorithm"]) == "host-service-p256-sha256")
            {
                // The host-service path is taken only when the caller allows it, and never for
                // key-init, so the first handshake message always needs an ed25519 device
                // signature.
                if (!allowHostService || JsJson.Str(payload["kind"]) == "key-init"
                    || envelope["hostServiceDelegation"] is not JsonObject del)
                    throw new InvalidOperationException("host-only");
                // The delegation is rooted in the expected account, the sender device and the key
                // the caller supplies.
                HostServiceDelegation.VerifySessionSignature("signal", SerializePayload(payload), signature, del,
                    new HostServiceDelegation.HostRoot(expected.AccountId, expected.FromDeviceId, senderPublicKeySpkiBase64), nowMs);
                // A signal may not outlive the delegation that authorises its signer.
                if (expires > JsDate.Parse(JsJson.Str(del["payload"]!["expiresAt"])!))
                    throw new InvalidOperationException("expired-delegation");
                signatureVerified = true;
            }
            else
            {
                signatureVerified = Ed25519Spki.Verify(senderPublicKeySpkiBase64, Encoding.UTF8.GetBytes(SerializePayload(payload)), signature);
            }
        }
        catch (Exception)
        {
            // Any exception during verification counts as a bad signature, so every failure gives
            // the same error code.
            signatureVerified = false;
        }
        if (!signatureVerified) throw Fail("public-signal-signature-invalid", "公网信令设备签名无效。");
        // Reached only after a verified signature.
        replayGuard.Accept(payload, nowMs);
        return envelope;
    }

    public static JsonObject ValidateBody(JsonNode? value, string kind)
    {
        if (value is not JsonObject root || JsJson.Str(root["kind"]) != kind)
            throw Fail("invalid-public-signal-body", "解密后的信令类型不一致。");
        if (kind == "session-init")
        {
            // Optional keys are added to the allowed set only when present, so the exact-key check
            // passes with or without them.
            var allowed = new List<string> { "kind", "sourceId", "offerSdp", "requestedCapabilities", "controllerNonce" };
            foreach (var key in new[] { "slotId", "profile", "iceTransportPolicy", "remoteTrafficRoute", "requiredFrameBinding" })
                if (root.ContainsKey(key)) allowed.Add(key);
            // An absent profile passes; a present profile must hold exactly quality and maxFps
            // from the listed values.
            var profileOk = !root.ContainsKey("profile") || (root["profile"] is JsonObject p && JsJson.HasExactKeys(p, new[] { "quality", "maxFps" })
                && JsJson.Str(p["quality"]) is "auto" or "smooth" or "clear" or "2k" or "4k" or "1080p"
                && JsJson.Num(p["maxFps"]) is 15 or 30 or 60);
            if (JsJson.HasExactKeys(root, allowed.ToArray())
                && (!root.ContainsKey("slotId") || MediaSlotIds.Contains(JsJson.Str(root["slotId"])))
                && (!root.ContainsKey("iceTransportPolicy") || IceTransportPolicies.Contains(JsJson.Str(root["iceTransportPolicy"])))
                && (!root.ContainsKey("remoteTrafficRoute") || RemoteTrafficRoutes.Contains(JsJson.Str(root["remoteTrafficRoute"])))
                && (!root.ContainsKey("requiredFrameBinding") || FreshMidFrameBinding.IsBinding(root["requiredFrameBinding"]))
                && JsJson.Str(root["sourceId"]) is { Length: >= 1 and <= 512 } sourceId
                && JsJson.Str(root["offerSdp"]) is { Length: >= 1 and <= 262144 } offerSdp
                && ExactCapabilities(root["requestedCapabilities"])
                && Matches(Nonce(), root["controllerNonce"])
                && profileOk)
                return (JsonObject)root.DeepClone();
            throw Fail("invalid-public-signal-body", "公网会话发起正文无效。");
        }
        if (kind == "session-accept")
        {
            // The media fields come all or none; hasMediaBinding switches to the longer key list,
            // which then requires all three.
            var hasMediaBinding = root.ContainsKey("frameBinding") || root.ContainsKey("mediaMids") || root.ContainsKey("activeMediaMid");
            var bindingShapeOk = !hasMediaBinding || (root.ContainsKey("frameBinding") && root.ContainsKey("mediaMids") && root.ContainsKey("activeMediaMid"));
            var expected = hasMediaBinding ? new[] { "kind", "answerSdp", "grantId", "grantedCapabilities", "grantExpiresAt", "hostNonce", "frameBinding", "mediaMids", "activeMediaMid" } : new[] { "kind", "answerSdp", "grantId", "grantedCapabilities", "grantExpiresAt", "hostNonce" };
            if (JsJson.HasExactKeys(root, expected)
                && JsJson.Str(root["answerSdp"]) is { Length: >= 1 and <= 262144 } answerSdp
                && Matches(GrantId(), root["grantId"])
                && ExactCapabilities(root["grantedCapabilities"])
                && FixedTime(root["grantExpiresAt"]) is { } grantExpiresAt
                && Matches(Nonce(), root["hostNonce"])
                && bindingShapeOk)
            {
                if (hasMediaBinding)
                {
                    // Turns the binding validator's InvalidOperationException into a body contract
                    // error.
                    try { FreshMidFrameBinding.Validate(root["frameBinding"], root["mediaMids"], root["activeMediaMid"]); }
                    catch (InvalidOperationException) { throw Fail("invalid-public-signal-body", "公网会话 fresh-MID 绑定无效。"); }
                }
                return (JsonObject)root.DeepClone();
            }
            throw Fail("invalid-public-signal-body", "公网会话接受正文无效。");
        }
        if (kind == "ice-candidate")
        {
            // All four candidate keys must be present; sdpMid, sdpMLineIndex and usernameFragment
            // may be null, and if not null are length- or range-checked.
            if (JsJson.HasExactKeys(root, new[] { "kind", "candidate" }) && root["candidate"] is JsonObject candidate
                && JsJson.HasExactKeys(candidate, new[] { "candidate", "sdpMid", "sdpMLineIndex", "usernameFragment" })
                && JsJson.Str(candidate["candidate"]) is { Length: >= 1 and <= 4096 } c
                && (JsJson.IsNullProperty(candidate, "sdpMid") || (JsJson.Str(candidate["sdpMid"]) is { Length: <= 128 } mid))
                && (JsJson.IsNullProperty(candidate, "sdpMLineIndex") || (JsJson.IsInteger(JsJson.Num(candidate["sdpMLineIndex"])) && JsJson.Num(candidate["sdpMLineIndex"]) >= 0))
                && (JsJson.IsNullProperty(candidate, "usernameFragment") || (JsJson.Str(candidate["usernameFragment"]) is { Length: <= 256 } u)))
                return (JsonObject)root.DeepClone();
            throw Fail("invalid-public-signal-body", "加密 ICE 候选正文无效。");
        }
        if (kind == "ice-complete")
        {
            if (!JsJson.HasExactKeys(root, new[] { "kind" })) throw Fail("invalid-public-signal-body", "ICE 完成正文无效。");
            return (JsonObject)root.DeepClone();
        }
        if (kind == "session-resume")
        {
            // previousConnectionAttemptId must be in attempt-id form, and only two resume reasons
            // are accepted.
            if (!JsJson.HasExactKeys(root, new[] { "kind", "previousConnectionAttemptId", "reason" })
                || !Matches(AttemptId(), root["previousConnectionAttemptId"])
                || JsJson.Str(root["reason"]) is not ("network-change" or "transport-lost"))
                throw Fail("invalid-public-signal-body", "网络恢复正文无效。");
            return (JsonObject)root.DeepClone();
        }
        // Any kind not matched above is checked as a close body with a reason from CloseReasons.
        if (!JsJson.HasExactKeys(root, new[] { "kind", "reason" }) || !CloseReasons.Contains(JsJson.Str(root["reason"])))
            throw Fail("invalid-public-signal-body", "会话关闭正文无效。");
        return (JsonObject)root.DeepClone();
    }

    public static JsonObject ValidateTurnCredential(JsonNode? value)
    {
        // natProbeUrls is optional; its presence picks the longer exact key list.
        var hasProbe = value is JsonObject o && o.ContainsKey("natProbeUrls");
        var keys = hasProbe
            ? new[] { "schemaVersion", "authorizationId", "sessionId", "controllerDeviceId", "hostDeviceId", "relayRegion", "urls", "username", "credential", "issuedAt", "expiresAt", "natProbeUrls" }
            : new[] { "schemaVersion", "authorizationId", "sessionId", "controllerDeviceId", "hostDeviceId", "relayRegion", "urls", "username", "credential", "issuedAt", "expiresAt" };
        if (value is not JsonObject credential || !JsJson.HasExactKeys(credential, keys)
            || JsJson.Num(credential["schemaVersion"]) != TransportSchemaVersion
            || !Matches(AuthorizationId(), credential["authorizationId"])
            || !Matches(SessionId(), credential["sessionId"])
            || !Matches(DeviceId(), credential["controllerDeviceId"])
            || !Matches(DeviceId(), credential["hostDeviceId"])
            || JsJson.Str(credential["controllerDeviceId"]) == JsJson.Str(credential["hostDeviceId"])
            || !Matches(Region(), credential["relayRegion"])
            || credential["urls"] is not JsonArray urls || urls.Count is < 1 or > 4
            || urls.Any(url => !Matches(TurnUrl(), url))
            || (hasProbe && !NatProbeConfig.ValidUrls(credential["natProbeUrls"]))
            || JsJson.Str(credential["username"]) is not { Length: >= 8 and <= 256 }
            || JsJson.Str(credential["credential"]) is not { Length: >= 24 and <= 512 })
            throw Fail("invalid-turn-credential", "TURN 临时凭据结构无效。");
        var issued = FixedTime(credential["issuedAt"]);
        var expires = FixedTime(credential["expiresAt"]);
        // expiresAt must be after issuedAt and at most 600000 ms (ten minutes) later.
        if (issued is null || expires is null || expires <= issued || expires - issued > RelayCredentialTtlMs)
            throw Fail("invalid-turn-credential-lifetime", "TURN 临时凭据不得超过十分钟。");
        return (JsonObject)credential.DeepClone();
    }

    /// <summary>Re-validates the payload, then wraps it in an ed25519 envelope signed over its
    /// canonical serialization.</summary>
    public static JsonObject SignPayload(JsonNode payloadValue, ReadOnlySpan<byte> seed)
    {
        // Signs only what passes the full payload checks; the signature covers the canonical
        // serialization of the validated clone, the same bytes the ed25519 branch of
        // VerifyEnvelope checks.
        var valid = ValidateEnvelope(ValidationEnvelope(payloadValue));
        var payload = (JsonObject)valid["payload"]!.DeepClone();
        return new JsonObject
        {
            ["payload"] = payload,
            ["signatureAlgorithm"] = "ed25519",
            ["signatureBase64"] = Convert.ToBase64String(Curve25519Ct.Ed25519Sign(seed, Encoding.UTF8.GetBytes(SerializePayload(payload)))),
        };
    }

    /// <summary>
    /// Returns null for a missing or non-string field, and a null never equals a binding value in
    /// DeriveCipherContext's comparisons.
    /// </summary>
    internal static string? ReadField(JsonObject o, string k) => JsJson.Str(o[k]);
}

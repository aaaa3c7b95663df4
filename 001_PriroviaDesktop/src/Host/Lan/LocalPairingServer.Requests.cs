/*
 * Runs a short-lived LAN pairing endpoint through which a controller device asks to be trusted by
 * this host. Open starts an HTTP listener and a one-shot timer that calls Close when the pairing
 * window ends. A signed POST is validated by ParseRequest and becomes a PendingRecord answered
 * with a host-signed challenge. The local user then calls Approve or Reject, and the controller
 * polls the status URL for a signed decision. All shared state sits behind _gate, and each change
 * is reported through EmitStatus after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Host.Trust.TrustJs;

namespace Prirovia.Desktop.Host.Lan;

public sealed partial class LocalPairingServer
{
    /// <summary>
    /// Allow-list for requested capabilities; its length (7) is also the largest number of
    /// capabilities one request may name.
    /// </summary>
    public static readonly string[] HostActiveProductRemoteCapabilities = ["visual.view", "input.control", "clipboard.read", "clipboard.write", "audio.microphone", "system.restart", "system.shutdown"];
    public const int PairingProtocolVersion = 1;
    public const int PairingWindowMs = 120_000;
    public const int PairingRequestTtlMs = 60_000;
    public const int MaxBodyBytes = 48 * 1024;
    public const int MaxClockSkewMs = 5_000;
    /// <summary>
    /// Compared against every record in the list, including decided and expired ones, because
    /// records are only removed when Open clears the list.
    /// </summary>
    public const int MaxPendingRequests = 8;
    public const int MaxPendingRequestsPerAddress = 2;
    private readonly LocalPairingServerOptions _options;
    private readonly object _gate = new();
    /// <summary>
    /// Ordered requestId-to-record pairs; Find scans linearly and returns the first pair whose key
    /// matches, or null.
    /// </summary>
    private readonly List<KeyValuePair<string, PendingRecord>> _pending = [];
    private LanHttpServer? _server;
    private Timer? _closeTimer;
    private string? _expiresAt;
    private string? _error;

    /// <summary>
    /// Status moves from "pending" to exactly one of "approved", "rejected" or "expired". Approval
    /// is the copy shown to the local user, and Challenge is kept so a retry gets the identical
    /// signed response.
    /// </summary>
    private sealed class PendingRecord
    {
        public required string NetworkAddress;
        public required JsonObject Approval;
        public required JsonObject Request;
        public required JsonObject Challenge;
        public required string Status;
        public required JsonArray GrantedCapabilities;
        public string? DecidedAt;
    }

    public LocalPairingServer(LocalPairingServerOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, taken from the injected clock when one is supplied so
    /// expiry can be driven in tests.
    /// </summary>
    private double Now() => _options.Now?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private string NowIso() => JsDate.ToIsoString(Now());
    private PendingRecord? Find(string requestId) => _pending.FirstOrDefault((KeyValuePair<string, PendingRecord> pair) => pair.Key == requestId).Value;

    public static string SerializePayloadForSignature(JsonNode value) => JsJson.Canonical(value);

    public LocalPairingServerStatus GetStatus()
    {
        lock (_gate)
        {
            ExpirePending();
            return new LocalPairingServerStatus(
                _server != null,
                _server?.Port,
                _expiresAt,
                _pending
                    .Where((KeyValuePair<string, PendingRecord> pair) => pair.Value.Status == "pending")
                    .Select((KeyValuePair<string, PendingRecord> pair) => (JsonObject)pair.Value.Approval.DeepClone())
                    .ToArray(),
                _error);
        }
    }

    /// <summary>
    /// Any earlier session is closed first, and pending requests from it are dropped. Listening on
    /// port 0 lets the system choose the port, which GetStatus then reports.
    /// </summary>
    public async Task<LocalPairingServerStatus> Open()
    {
        await Close();
        LanHttpServer server;
        lock (_gate)
        {
            _pending.Clear();
            _error = null;
            server = new LanHttpServer(Handle, new LanHttpServer.Settings(null, 300_000, PairingRequestTtlMs, MaxClockSkewMs));
            _server = server;
        }
        server.Listen(_options.ListenHost, 0);
        lock (_gate)
        {
            _expiresAt = JsDate.ToIsoString(Now() + PairingWindowMs);
            // A one-shot timer that fires once PairingWindowMs has elapsed; its Close call is not
            // awaited.
            _closeTimer = new Timer(_ =>
            {
                _ = Close();
            }, null, PairingWindowMs, Timeout.Infinite);
        }
        EmitStatus();
        return GetStatus();
    }

    /// <summary>
    /// Runs in two locked phases around the awaited trust call, so _gate is never held across an
    /// await.
    /// </summary>
    public async Task<LocalPairingServerStatus> Approve(string requestId)
    {
        PendingRecord record;
        lock (_gate)
        {
            ExpirePending();
            var found = Find(requestId);
            if (found == null || found.Status != "pending") throw new InvalidOperationException("配对请求不存在或已结束。");
            record = found;
        }
        // If TrustController throws, the record stays pending. The status is checked again
        // afterwards because the request may have expired or been rejected while the call ran.
        await _options.TrustController((JsonObject)record.Request["controllerIdentity"]!, Capabilities(record.Request));
        lock (_gate)
        {
            ExpirePending();
            if (record.Status != "pending") throw new InvalidOperationException("配对请求不存在或已结束。");
            record.Status = "approved";
            // The grant is exactly the requested list, copied so later edits to the request cannot
            // change it.
            record.GrantedCapabilities = (JsonArray)record.Request["requestedCapabilities"]!.DeepClone();
            record.DecidedAt = NowIso();
        }
        EmitStatus();
        return GetStatus();
    }

    public LocalPairingServerStatus Reject(string requestId)
    {
        lock (_gate)
        {
            ExpirePending();
            var record = Find(requestId);
            if (record == null || record.Status != "pending") throw new InvalidOperationException("配对请求不存在或已结束。");
            record.Status = "rejected";
            record.DecidedAt = NowIso();
        }
        EmitStatus();
        return GetStatus();
    }

    /// <summary>
    /// Pending records are kept, so GetStatus still lists them after the listener stops.
    /// </summary>
    public async Task Close()
    {
        LanHttpServer? server;
        lock (_gate)
        {
            _closeTimer?.Dispose();
            _closeTimer = null;
            _expiresAt = null;
            server = _server;
            _server = null;
        }
        if (server != null)
        {
            // Errors while stopping the listener are swallowed so the status change is still
            // emitted.
            try { await server.Close(); } catch { }
        }
        EmitStatus();
    }

    private static string[] Capabilities(JsonObject payload)
    {
        return ((JsonArray)payload["requestedCapabilities"]!).Select((System.Text.Json.Nodes.JsonNode? item) => JsJson.Str(item)!).ToArray();
    }

    private static string NetworkAddressOf(LanHttpRequest request)
    {
        var address = request.RemoteAddress;
        return address.StartsWith("::ffff:", StringComparison.Ordinal) ? address["::ffff:".Length..] : address;
    }

    private async Task<LanHttpResponse> Handle(LanHttpRequest request)
    {
        // Only these two routes are served; any other method or path gets a 404 JSON body.
        if (request.Method == "POST" && request.Url == "/v1/pair/request")
        {
            JsonNode? body = null;
            var bodyOk = false;
            try
            {
                var raw = await request.ReadBody(MaxBodyBytes);
                if (raw != null) { body = JsJson.Parse(Utf8.Lenient.GetString(raw)); bodyOk = true; }
            }
            catch { }
            // A read failure, a null body or invalid JSON all fall back to the reason
            // "request-json"; otherwise ParseRequest supplies the first failing check.
            var (payload, reason) = bodyOk && body != null ? ParseRequest(body, Now()) : (null, "request-json");
            if (payload == null)
            {
                return Write(400, new JsonObject { ["error"] = "invalid-pairing-request", ["reason"] = reason });
            }
            return HandlePairingRequest(payload, NetworkAddressOf(request));
        }

        if (request.Method == "GET" && request.Url.StartsWith("/v1/pair/status?", StringComparison.Ordinal))
        {
            // A missing requestId becomes "", which matches no record and yields a 404.
            var requestId = QueryParameter(request.Url, "requestId") ?? "";
            JsonObject unsigned;
            lock (_gate)
            {
                ExpirePending();
                var found = Find(requestId);
                if (found == null) return Write(404, new JsonObject { ["error"] = "pairing-request-not-found" });
                unsigned = new JsonObject
                {
                    ["protocolVersion"] = 1,
                    ["service"] = "arc-local-pairing-decision",
                    ["requestId"] = requestId,
                    ["hostDeviceId"] = _options.HostIdentity["deviceId"]?.DeepClone(),
                    ["controllerDeviceId"] = found.Request["controllerIdentity"]!["deviceId"]?.DeepClone(),
                    ["status"] = found.Status,
                    ["grantedCapabilities"] = found.GrantedCapabilities.DeepClone(),
                    ["decidedAt"] = found.DecidedAt,
                    ["expiresAt"] = found.Approval["expiresAt"]?.DeepClone()
                };
            }

            // The decision is signed outside the lock over the same canonical serialization the
            // controller is expected to verify.
            return Write(200, new JsonObject
            {
                ["payload"] = unsigned,
                ["signatureAlgorithm"] = "ed25519",
                ["signatureBase64"] = _options.SignPayload(SerializePayloadForSignature(unsigned))
            });
        }

        return Write(404, new JsonObject { ["error"] = "not-found" });
    }

    private LanHttpResponse HandlePairingRequest(JsonObject pairingRequest, string networkAddress)
    {
        var payload = (JsonObject)pairingRequest["payload"]!;
        var controller = (JsonObject)payload["controllerIdentity"]!;
        var controllerDeviceId = JsJson.Str(controller["deviceId"])!;
        JsonObject challenge;
        lock (_gate)
        {
            ExpirePending();
            var existing = _pending
                .Select((KeyValuePair<string, PendingRecord> pair) => pair.Value)
                .FirstOrDefault((PendingRecord item) =>
                    JsJson.Str(item.Request["controllerIdentity"]!["deviceId"]) == controllerDeviceId &&
                    item.Status == "pending");
            // Checked before the limits, so a controller that retries while still pending gets its
            // original challenge back instead of a 429.
            if (existing != null) return Write(200, existing.Challenge);
            if (_pending.Count >= MaxPendingRequests) return Write(429, new JsonObject { ["error"] = "pairing-window-busy" });
            // At most two open requests per network address, so one machine cannot fill the whole
            // window.
            if (_pending.Count(pair => pair.Value.Status == "pending" && pair.Value.NetworkAddress == networkAddress) >= MaxPendingRequestsPerAddress)
            {
                return Write(429, new JsonObject { ["error"] = "pairing-address-busy" });
            }

            var now = Now();
            var challengePayload = new JsonObject
            {
                ["protocolVersion"] = 1,
                ["service"] = "arc-local-pairing-challenge",
                ["requestId"] = "pair_" + Guid.NewGuid().ToString("D"),
                ["hostIdentity"] = _options.HostIdentity.DeepClone(),
                ["controllerDeviceId"] = controllerDeviceId,
                ["controllerFingerprintSha256"] = controller["publicKeyFingerprintSha256"]?.DeepClone(),
                ["requestedCapabilities"] = payload["requestedCapabilities"]!.DeepClone(),
                ["controllerNonce"] = payload["controllerNonce"]?.DeepClone(),
                ["hostNonce"] = NodeBase64.RandomUrl(24),
                ["issuedAt"] = JsDate.ToIsoString(now),
                ["expiresAt"] = JsDate.ToIsoString(Math.Min(JsDate.Parse(JsJson.Str(payload["expiresAt"])), now + PairingRequestTtlMs))
            };
            challenge = new JsonObject
            {
                ["payload"] = challengePayload,
                ["signatureAlgorithm"] = "ed25519",
                ["signatureBase64"] = _options.SignPayload(SerializePayloadForSignature(challengePayload))
            };
            var requestId = JsJson.Str(challengePayload["requestId"])!;
            // This is the user-facing summary, including the six-digit code both sides should
            // display so the user can confirm they match.
            var approval = new JsonObject
            {
                ["requestId"] = requestId,
                ["controllerIdentity"] = controller.DeepClone(),
                ["requestedCapabilities"] = payload["requestedCapabilities"]!.DeepClone(),
                ["verificationCode"] = DeriveVerificationCode(challengePayload),
                ["requestedAt"] = JsDate.ToIsoString(now),
                ["expiresAt"] = challengePayload["expiresAt"]!.DeepClone()
            };
            _pending.Add(new KeyValuePair<string, PendingRecord>(requestId, new PendingRecord
            {
                NetworkAddress = networkAddress,
                Approval = approval,
                Request = (JsonObject)payload.DeepClone(),
                Challenge = challenge,
                Status = "pending",
                GrantedCapabilities = []
            }));
        }
        EmitStatus();
        return Write(200, challenge);
    }

    /// <summary>
    /// Both devices can derive the same code from the signed challenge. The four fields are joined
    /// with NUL separators, which keeps the field boundaries distinct, and then hashed with
    /// SHA-256.
    /// </summary>
    public static string DeriveVerificationCode(JsonObject challengePayload)
    {
        const string Sep = "\x00";
        var joined = string.Join(Sep, new[]
        {
            JsJson.JsString(challengePayload["hostIdentity"]?["publicKeyFingerprintSha256"]),
            JsJson.JsString(challengePayload["controllerFingerprintSha256"]),
            JsJson.JsString(challengePayload["controllerNonce"]),
            JsJson.JsString(challengePayload["hostNonce"])
        });
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined));
        // The first four hash bytes, read as a big-endian integer modulo 1,000,000, are
        // zero-padded to six digits; e.g. bytes 00 00 03 E8 give 1000, shown as "001000".
        return (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Records are marked, never removed; an expiry equal to the current time already counts as
    /// expired. Callers hold _gate.
    /// </summary>
    private void ExpirePending()
    {
        var now = Now();
        foreach (var (_, record) in _pending)
        {
            if (record.Status == "pending" && JsDate.Parse(JsJson.Str(record.Approval["expiresAt"])) <= now)
            {
                record.Status = "expired";
                record.DecidedAt = JsDate.ToIsoString(now);
            }
        }
    }

    /// <summary>
    /// Callers invoke this after releasing _gate, so the callback does not run inside the lock.
    /// </summary>
    private void EmitStatus()
    {
        _options.OnStatusChanged?.Invoke(GetStatus());
    }

    /// <summary>
    /// Every response is JSON, marked no-store and nosniff.
    /// </summary>
    private static LanHttpResponse Write(int status, JsonNode value)
    {
        return new LanHttpResponse(
            status,
            new[]
            {
                new KeyValuePair<string, string>("Content-Type", "application/json; charset=utf-8"),
                new KeyValuePair<string, string>("Cache-Control", "no-store"),
                new KeyValuePair<string, string>("X-Content-Type-Options", "nosniff")
            },
            JsJson.StringifyUtf8(value));
    }

    /// <summary>
    /// \z rather than $ so a trailing newline cannot slip past the match.
    /// </summary>
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceId();
    [GeneratedRegex("^[A-Za-z0-9_-]{22,64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ControllerNonce();

    private static readonly string[] Platforms = ["windows", "macos", "linux", "unknown", "android", "ios", "harmonyos"];

    /// <summary>
    /// The key must decode and re-encode to the exact same base64 text, its base64url SHA-256 must
    /// equal the claimed fingerprint, and the DER must contain an Ed25519 key.
    /// </summary>
    private static bool IdentityKeyIsValid(JsonObject identity)
    {
        var spki = JsJson.Str(identity["publicKeySpkiBase64"]);
        if (spki == null) return false;
        var der = NodeBase64.Decode(spki);
        if (Convert.ToBase64String(der) != spki) return false; // non-canonical base64
        if (NodeBase64.EncodeUrl(System.Security.Cryptography.SHA256.HashData(der)) != JsJson.Str(identity["publicKeyFingerprintSha256"])) return false;
        return Curve25519Ct.Ed25519RawFromSpki(der) != null;
    }

    /// <summary>
    /// Checks run in a fixed order and return the reason of the first failure. The signature is
    /// verified last, over the canonical form of the payload, using the key the payload itself
    /// carries; an empty reason means success.
    /// </summary>
    internal static (JsonObject? Request, string Reason) ParseRequest(JsonNode value, double now)
    {
        if (value is not JsonObject root) return (null, "request-shape");
        if (JsJson.Str(root["signatureAlgorithm"]) != "ed25519" || JsJson.Str(root["signatureBase64"]) == null) return (null, "request-signature-envelope");
        if (root["payload"] is not JsonObject request) return (null, "payload-shape");
        if (request["controllerIdentity"] is not JsonObject identity) return (null, "identity-shape");
        if (JsJson.Num(request["protocolVersion"]) != PairingProtocolVersion || JsJson.Str(request["service"]) != "arc-local-pairing-request") return (null, "payload-version");
        if (JsJson.Num(identity["schemaVersion"]) != 1 || JsJson.Str(identity["deviceId"]) is not { } deviceId || !DeviceId().IsMatch(deviceId)) return (null, "identity-id");
        if (JsJson.Str(identity["displayName"]) is not { } displayName || displayName.Length is < 1 or > 64) return (null, "identity-display-name");
        if (JsJson.Str(identity["platform"]) is not { } platform || !Platforms.Contains(platform)) return (null, "identity-platform");
        if (JsJson.Str(identity["publicKeyAlgorithm"]) != "ed25519" || identity["roles"] is not JsonArray roles || !roles.Any((System.Text.Json.Nodes.JsonNode? role) => JsJson.Str(role) == "controller")) return (null, "identity-role");
        if (!IdentityKeyIsValid(identity)) return (null, "identity-key");
        // Between 1 and 7 entries, each a string from the allow-list, with no duplicates.
        if (request["requestedCapabilities"] is not JsonArray capabilities || capabilities.Count < 1 || capabilities.Count > HostActiveProductRemoteCapabilities.Length || !capabilities.All((System.Text.Json.Nodes.JsonNode? item) => JsJson.Str(item) is { } capability && HostActiveProductRemoteCapabilities.Contains(capability)) || capabilities.Select((System.Text.Json.Nodes.JsonNode? item) => JsJson.Str(item)!).Distinct().Count() != capabilities.Count) return (null, "capabilities");
        if (JsJson.Str(request["controllerNonce"]) is not { } nonce || !ControllerNonce().IsMatch(nonce)) return (null, "controller-nonce");
        if (!IsIsoTimestamp(request["issuedAt"]) || !IsIsoTimestamp(request["expiresAt"])) return (null, "timestamps-format");
        var issuedAt = JsDate.Parse(JsJson.Str(request["issuedAt"]));
        var expiresAt = JsDate.Parse(JsJson.Str(request["expiresAt"]));
        // The request may be issued at most 5 s in the future, must not yet be expired, and may
        // live at most 60 s; e.g. issuedAt = now and expiresAt = now + 61 s is rejected.
        if (issuedAt > now + MaxClockSkewMs || expiresAt <= now || expiresAt <= issuedAt || expiresAt - issuedAt > PairingRequestTtlMs) return (null, "timestamps-window");
        if (!Ed25519Spki.Verify(JsJson.Str(identity["publicKeySpkiBase64"]), Encoding.UTF8.GetBytes(SerializePayloadForSignature(request)), JsJson.Str(root["signatureBase64"])!)) return (null, "signature-verification");
        return (root, "");
    }

    /// <summary>
    /// The fragment is ignored, empty pairs are skipped, and the first pair whose decoded key
    /// matches wins. A key with no '=' yields "", and an absent key yields null.
    /// </summary>
    internal static string? QueryParameter(string url, string name)
    {
        var questionIndex = url.IndexOf('?');
        if (questionIndex < 0) return null;
        var query = url[(questionIndex + 1)..];
        var hashIndex = query.IndexOf('#');
        if (hashIndex >= 0) query = query[..hashIndex];
        foreach (var item in query.Split('&'))
        {
            if (item.Length == 0) continue;
            var separator = item.IndexOf('=');
            var rawKey = separator >= 0 ? item[..separator] : item;
            if (FormDecode(rawKey) != name) continue;
            var rawValue = separator >= 0 ? item[(separator + 1)..] : "";
            return FormDecode(rawValue);
        }
        return null;
    }

    /// <summary>
    /// '+' becomes a space before percent-escapes are decoded. Decoding works on bytes, so escaped
    /// multi-byte UTF-8 sequences reassemble into one character, and the lenient decoder handles
    /// any invalid sequences.
    /// </summary>
    private static string FormDecode(string text)
    {
        var bytes = new List<byte>();
        var raw = Encoding.UTF8.GetBytes(text.Replace('+', ' '));
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] == '%' && i + 2 < raw.Length && Uri.IsHexDigit((char)raw[i + 1]) && Uri.IsHexDigit((char)raw[i + 2]))
            {
                bytes.Add(Convert.ToByte(Encoding.ASCII.GetString(raw, i + 1, 2), 16));
                i += 2;
            }
            else
            {
                bytes.Add(raw[i]);
            }
        }
        return Utf8.Lenient.GetString(bytes.ToArray());
    }
}

/*
 * Registers and cancels a host-service delegation certificate with an account server, and carries
 * settings traffic as line-delimited JSON over a pair of streams. HostServiceOwnerClient checks
 * the account origin and host identity once at construction, then for each operation verifies the
 * certificate locally, posts it with a bearer token under a deadline, and checks that any receipt
 * echoes the same certificate. Enroll and Cancel report a specific diagnostic and then rethrow a
 * generic owner exception. HostServiceSettingsContext routes three named operations through one
 * call delegate. HostServiceSettingsChannel validates and correlates frames, and Frames moves the
 * bytes on background workers, handing each parsed line to the captured synchronization context.
 */
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;
using static Prirovia.Desktop.Host.HostJs;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed class HostServiceOwnerClient {
    public sealed class Options {
        public required string AccountOrigin { get; init; }
        public required JsonObject Identity { get; init; }
        public required string AccountId { get; init; }
        public required Func<Task<string>> AccessToken { get; init; }
        /// <summary>
        /// Checked before and after each await; once it returns false, work in progress is
        /// abandoned with the owner-unavailable diagnostic.
        /// </summary>
        public required Func<bool> IsCurrent { get; init; }
        public HttpMessageHandler Fetch { get; init; } = null!;
        /// <summary>
        /// When left null, certificate checks fall back to ServerClock.NowMs.
        /// </summary>
        public Func<double> Clock { get; init; } = null!;
        public Action<string> OnDiagnostic { get; init; } = null!;
    }
    private readonly Options options;
    private readonly string baseOrigin;
    private readonly JsonObject identity;
    private readonly HttpClient http;
    private static HostServiceOwnerOperationException Fail(string diagnostic = "host-service-owner-unavailable")
        => new(diagnostic);
    /// <summary>
    /// Accepts only a bare https origin: no credentials, a root path, no query or fragment, and no
    /// port "0"; anything else, including an unparseable value, throws.
    /// </summary>
    private static string Origin(string value) {
        var u = JsUrl.Parse(value);
        if (u == null || u.Protocol != "https:" || u.Username != "" || u.Password != "" || u.Pathname != "/" ||
            u.Search != "" || u.Hash != "" || u.Port == "0") throw Fail();
        return u.Origin;
    }
    internal static string Canonical(JsonNode value) => JsJson.Canonical(value);
    /// <summary>
    /// The identity must be a Windows or macOS device holding the host role, and the certificate
    /// must verify for this account, device id and key at nowMs. The output copies the identity
    /// with its roles narrowed to just "host" and serializes canonically with schemaVersion 1.
    /// </summary>
    public static string SerializeMachineEnrollment(string signalOrigin, JsonNode identityValue,
        JsonNode certificateValue, string accountId, double nowMs) {
        var id = AccountDeviceContract.ValidateDeviceIdentityPublic(identityValue);
        string platform = JsJson.Str(id["platform"])!;
        if ((platform != "windows" && platform != "macos") ||
            !(id["roles"] as JsonArray)!.Any(role => JsJson.Str(role) == "host"))
            throw Fail();
        var cert = HostServiceDelegation.VerifyCertificate(certificateValue, new(accountId,
            JsJson.Str(id["deviceId"])!, JsJson.Str(id["publicKeySpkiBase64"])!), nowMs);
        // The copy keeps the roles overwrite below from changing the validated identity.
        var identity = (JsonObject)id.DeepClone();
        JsonNode role = "host";
        identity["roles"] = new JsonArray(role);
        return Canonical(new JsonObject {
            ["schemaVersion"] = 1, ["signalOrigin"] = Origin(signalOrigin), ["identity"] = identity,
            ["certificate"] = cert
        });
    }

    /// <summary>
    /// The identity is cloned before validation so the caller's object is left untouched. Unlike
    /// machine enrollment, any platform is accepted here as long as the host role is present.
    /// </summary>
    public HostServiceOwnerClient(Options options) {
        this.options = options;
        baseOrigin = Origin(options.AccountOrigin);
        identity = AccountDeviceContract.ValidateDeviceIdentityPublic(options.Identity.DeepClone());
        if (!(identity["roles"] as JsonArray)!.Any(role => JsJson.Str(role) == "host")) throw Fail();
        http = HostServiceHttp.Client(options.Fetch);
    }
    private void Current() { if (!options.IsCurrent()) throw Fail(); }
    /// <summary>
    /// Callback exceptions are swallowed so that reporting can never change an operation's outcome.
    /// </summary>
    private void Diagnostic(string diagnostic) {
        try { options.OnDiagnostic?.Invoke(diagnostic); } catch { }
    }
    /// <summary>
    /// Binds verification to the configured account and this host's device id and public key; any
    /// verification error collapses into the default owner-unavailable failure.
    /// </summary>
    private JsonObject Certificate(JsonNode value) {
        Current();
        try {
            return HostServiceDelegation.VerifyCertificate(value, new(options.AccountId,
                JsJson.Str(identity["deviceId"])!, JsJson.Str(identity["publicKeySpkiBase64"])!),
                options.Clock?.Invoke() ?? ServerClock.NowMs());
        } catch { throw Fail(); }
    }
    /// <summary>
    /// The server must answer 201 with exactly certificate and schemaVersion 1, and the returned
    /// certificate must both verify and equal the submitted one. Any mismatch reports
    /// receipt-invalid.
    /// </summary>
    public async Task<JsonObject> Enroll(JsonNode value, CancellationToken signal = default) {
        Diagnostic("host-service-register-started");
        try {
            var certificate = Certificate(value);
            var response = await Request("delegations", certificate, 201, signal);
            if (response is not JsonObject o || !JsJson.HasExactKeys(o, "certificate", "schemaVersion") ||
                !Is(o["schemaVersion"], 1)) {
                throw Fail("host-service-register-receipt-invalid");
            }
            JsonObject returned;
            try { returned = Certificate(o["certificate"]!); }
            catch { throw Fail("host-service-register-receipt-invalid"); }
            // Canonical form makes the comparison independent of key order in the server's JSON.
            if (Canonical(returned) != Canonical(certificate)) throw Fail("host-service-register-receipt-invalid");
            Diagnostic("host-service-register-succeeded");
            return returned;
        } catch (Exception error) {
            Diagnostic(error is HostServiceOwnerOperationException diagnostic
                ? diagnostic.Diagnostic : "host-service-owner-request-failed");
            throw Fail();
        }
    }
    /// <summary>
    /// Succeeds only on a 204 reply; no body is read.
    /// </summary>
    public async Task Cancel(JsonNode value, CancellationToken signal = default) {
        Diagnostic("host-service-cancel-started");
        try {
            await Request("cancel-enrollment", Certificate(value), 204, signal);
            Diagnostic("host-service-cancel-succeeded");
        } catch (Exception error) {
            Diagnostic(error is HostServiceOwnerOperationException diagnostic
                ? diagnostic.Diagnostic : "host-service-owner-request-failed");
            throw Fail();
        }
    }
    /// <summary>
    /// Both callers pass a certificate already verified through Certificate. The linked source ends
    /// the request after 12000 ms or when the caller cancels, whichever comes first.
    /// </summary>
    private async Task<JsonNode?> Request(string operation, JsonObject certificate, int expected,
        CancellationToken callerSignal) {
        Current();
        using var signal = CancellationTokenSource.CreateLinkedTokenSource(callerSignal);
        signal.CancelAfter(12000);
        try {
            signal.Token.ThrowIfCancellationRequested();
            var access = await options.AccessToken();
            // The token fetch can take time, so currency and cancellation are checked again before
            // the token is used.
            Current();
            signal.Token.ThrowIfCancellationRequested();
            // Tokens that are empty, longer than 32768 characters, or contain CR or LF are refused
            // before they reach the Authorization header.
            if (string.IsNullOrEmpty(access) || access.Length > 32768 || access.Contains('\r') || access.Contains('\n'))
                throw Fail();
            // The body wraps a copy of the certificate with schemaVersion 1; 16 * 1024 is 16384
            // bytes.
            var result = await HostServiceHttp.Post(http, baseOrigin + "/v1/account/host-service/" + operation,
                new Dictionary<string, string> { ["Authorization"] = "Bearer " + access, ["Accept"] = "application/json" },
                new JsonObject { ["schemaVersion"] = 1, ["certificate"] = certificate.DeepClone() },
                16 * 1024, signal.Token);
            // A reply that arrives after the client stopped being current or was cancelled is
            // discarded.
            Current();
            signal.Token.ThrowIfCancellationRequested();
            if (result.Status != expected) {
                // For example, a 503 on delegations maps to register-http-5xx, and a 302 maps to
                // register-http-other. Any unexpected status on cancel-enrollment maps to
                // cancel-http-rejected.
                throw Fail(operation == "delegations" ? result.Status switch {
                    429 => "host-service-register-http-429",
                    404 => "host-service-register-http-404",
                    403 => "host-service-register-http-403",
                    401 => "host-service-register-http-401",
                    >= 500 and <= 599 => "host-service-register-http-5xx",
                    _ => "host-service-register-http-other"
                } : "host-service-cancel-http-rejected");
            }
            if (expected == 204) return null;
            if (result.Body is null || result.Body.Length > 16 * 1024) throw Fail();
            // The decoder throws on invalid UTF-8, and that error, like a JSON parse error,
            // becomes request-failed in the catch below.
            return JsJson.Parse(new UTF8Encoding(false, true).GetString(result.Body));
        } catch (HostServiceOwnerOperationException) { throw; }
        catch { throw Fail("host-service-owner-request-failed"); }
    }

    /// <summary>
    /// Lists every diagnostic string this class passes to Diagnostic or Fail.
    /// </summary>
    public static readonly string[] DiagnosticEvents = [
        "host-service-register-started", "host-service-register-succeeded",
        "host-service-register-receipt-invalid", "host-service-register-http-401",
        "host-service-register-http-403", "host-service-register-http-404",
        "host-service-register-http-429", "host-service-register-http-5xx",
        "host-service-register-http-other", "host-service-cancel-started",
        "host-service-cancel-succeeded", "host-service-cancel-http-rejected",
        "host-service-owner-unavailable", "host-service-owner-request-failed"
    ];
}

/// <summary>
/// Each method forwards to call with its operation name ("authorize", "register" or "cancel"). The
/// register result is asserted non-null without a runtime check.
/// </summary>
public sealed class HostServiceSettingsContext(
    string accountId, Func<bool> isCurrent,
    Func<string, JsonNode?, JsonNode?, Task<JsonObject?>> call
) {
    public string AccountId { get; } = accountId;
    public bool IsCurrent() => isCurrent();
    public async Task Authorize(JsonNode? identity) =>
        await call("authorize", identity, null);
    public async Task<JsonObject> RegisterHostServiceDelegation(
        JsonNode? identity, JsonNode? certificate
    ) => (await call("register", identity, certificate))!;
    public async Task CancelHostServiceEnrollment(
        JsonNode? identity, JsonNode? certificate
    ) => await call("cancel", identity, certificate);
}

/// Each frame is one UTF-8 JSON object terminated by LF; a version 2 reply
/// carries the id and sequence of the request it answers.
public static partial class HostServiceSettingsChannel {
    public static readonly string[] States =
        ["unsupported", "signed-out", "disabled", "enabled", "unavailable", "recovery-required"];
    public static readonly string[] Operations = ["read", "enable", "disable"];

    /// <summary>
    /// \z rather than $ keeps a trailing newline from matching; ids are exactly 36 characters of
    /// lowercase hex and hyphens.
    /// </summary>
    [GeneratedRegex("^[a-f0-9-]{36}\\z")]
    internal static partial Regex RequestId();
    /// <summary>
    /// "account_" followed by 8 to 80 letters, digits, underscores or hyphens.
    /// </summary>
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,80}\\z")]
    internal static partial Regex AccountId();
    internal static InvalidOperationException FrameError(
        string code = "host-service-settings-frame"
    ) => new(code);
    /// <summary>
    /// Anything other than an object with exactly these keys is a frame error.
    /// </summary>
    internal static JsonObject Exact(JsonNode? value, params string[] keys) {
        if (value is not JsonObject o || !JsJson.HasExactKeys(o, keys)) throw FrameError();
        return o;
    }
    /// <summary>
    /// A reply matches only if it is version 2 and its string id and numeric sequence both equal
    /// the request's; a missing id or sequence fails.
    /// </summary>
    internal static void Correlated(JsonObject value, JsonObject request) {
        if (!(Is(value["version"], 2) && JsJson.Str(value["id"]) is { } id && id == JsJson.Str(request["id"]) &&
            JsJson.Num(value["sequence"]) is { } sequence && sequence == JsJson.Num(request["sequence"])))
            throw FrameError();
    }
    /// <summary>
    /// Stricter than the owner client: the platform must be Windows and roles must be exactly
    /// ["host"].
    /// </summary>
    internal static JsonObject Host(JsonNode? value) {
        var host = AccountDeviceContract.ValidateDeviceIdentityPublic(value);
        if (JsJson.Str(host["platform"]) != "windows" || host["roles"] is not JsonArray { Count: 1 } roles ||
            JsJson.Str(roles[0]) != "host") throw FrameError("host-service-settings-host");
        return host;
    }
    internal static bool SameHost(JsonObject a, JsonObject b) =>
        JsJson.Str(a["deviceId"]) == JsJson.Str(b["deviceId"]) &&
        JsJson.Str(a["publicKeySpkiBase64"]) == JsJson.Str(b["publicKeySpkiBase64"]) &&
        JsJson.Str(a["publicKeyFingerprintSha256"]) == JsJson.Str(b["publicKeyFingerprintSha256"]);
    /// <summary>
    /// Uses the server clock directly; there is no injectable clock on this path.
    /// </summary>
    internal static JsonObject Certificate(JsonNode? value, JsonObject identity, string accountId) =>
        HostServiceDelegation.VerifyCertificate(value, new(accountId,
            JsJson.Str(identity["deviceId"])!, JsJson.Str(identity["publicKeySpkiBase64"])!), ServerClock.NowMs());
    /// Each frame is limited to 8192 bytes; unconsumed input and queued
    /// output are each limited to 16384 bytes, beyond which the channel
    /// closes. Reading runs on a dedicated background thread, writing on a
    /// thread-pool task, so the blocking stream I/O never runs on the
    /// caller's message loop; received text is posted, in order, to the
    /// captured synchronization context. Close is idempotent.
    internal sealed class Frames {
        private readonly Stream input;
        private readonly Stream output;
        private readonly Action<JsonNode?> accept;
        private readonly Action ended;
        // Null when constructed without a synchronization context; received
        // text is then handled on the reading thread.
        private readonly SynchronizationContext? loop = SynchronizationContext.Current;
        /// <summary>
        /// The channel itself is unbounded; the byte budget lives in writable.
        /// </summary>
        private readonly Channel<byte[]> writes =
            Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        /// <summary>
        /// The decoder keeps state, so a multi-byte character split across two reads is completed
        /// on the next one. Invalid bytes become replacement characters rather than throwing.
        /// </summary>
        private readonly Decoder decoder = new UTF8Encoding(false, false).GetDecoder();
        private string buffer = "";
        /// <summary>
        /// Bytes queued but not yet flushed. Send and WriteLoop update it from different threads,
        /// hence Interlocked.
        /// </summary>
        private long writable;
        public bool Closed { get; private set; }
        /// <summary>
        /// Both loops start at once, so accept and ended can run as soon as the constructor
        /// returns.
        /// </summary>
        public Frames(Stream input, Stream output, Action<JsonNode?> accept, Action ended) {
            this.input = input;
            this.output = output;
            this.accept = accept;
            this.ended = ended;
            new Thread(ReadLoop) { IsBackground = true, Name = "prirovia-host-service-settings" }.Start();
            _ = Task.Run(WriteLoop);
        }

        private void Post(Action action) {
            if (loop is null) action(); else loop.Post(_ => action(), null);
        }
        private void ReadLoop() {
            var raw = new byte[8192];
            // Each input byte decodes to at most one char; the extra slack covers characters
            // completed from bytes held over from the previous read.
            var chars = new char[raw.Length + 4];
            try {
                while (true) {
                    int count = input.Read(raw, 0, raw.Length);
                    // End of stream leaves the loop, and Close is posted after any text already
                    // posted.
                    if (count <= 0) break;
                    int length = decoder.GetChars(raw, 0, count, chars, 0);
                    string text = new(chars, 0, length);
                    Post(() => Receive(text));
                }
            } catch { }
            Post(Close);
        }
        private async Task WriteLoop() {
            try {
                await foreach (var line in writes.Reader.ReadAllAsync()) {
                    // The budget is released only after the flush, so a slow pipe keeps counting
                    // against Send.
                    await output.WriteAsync(line);
                    await output.FlushAsync();
                    Interlocked.Add(ref writable, -line.Length);
                }
            } catch {
                // On a broken pipe or disposal, close via the captured loop.
                Post(Close);
                return;
            }
            // Output is disposed only after the queue is completed and drained without error.
            try { output.Dispose(); } catch { }
        }
        private void Receive(string chunk) {
            if (Closed) return;
            buffer += chunk;
            // The whole pending buffer is measured before lines are split: 10000 pending bytes
            // plus an 8192-byte chunk gives 18192, which closes the channel even if the chunk ends
            // lines.
            if (Encoding.UTF8.GetByteCount(buffer) > 16384) {
                Close();
                return;
            }
            // Closed is rechecked because accept may close the channel in the middle of a chunk.
            for (int index; !Closed && (index = buffer.IndexOf('\n')) >= 0; ) {
                string line = buffer[..index];
                buffer = buffer[(index + 1)..];
                try {
                    // An 8193-byte line, invalid JSON, or an exception from accept all close the
                    // channel.
                    if (Encoding.UTF8.GetByteCount(line) > 8192)
                        throw FrameError();
                    accept(JsJson.Parse(line));
                } catch {
                    Close();
                }
            }
        }
        public void Send(JsonNode value) {
            if (Closed) return;
            byte[] line = Encoding.UTF8.GetBytes(JsJson.Stringify(value) + "\n");
            // The budget is checked before this line is added. With 16000 bytes queued, an
            // 8192-byte frame is still accepted, bringing the total to 24192, and the next Send
            // closes.
            if (line.Length > 8192 || Interlocked.Read(ref writable) > 16384) {
                Close();
                return;
            }
            Interlocked.Add(ref writable, line.Length);
            writes.Writer.TryWrite(line);
        }
        /// <summary>
        /// Setting Closed first makes repeated or reentrant calls return at once, so ended runs
        /// only once. Completing the writer lets WriteLoop finish the frames already queued.
        /// </summary>
        public void Close() {
            if (Closed) return;
            Closed = true;
            buffer = "";
            PrivateChildEvents.DisposeOffLoop(input);
            writes.Writer.TryComplete();
            ended();
        }
    }
}

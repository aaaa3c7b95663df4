/*
 * Fetches a signed desktop release manifest over HTTPS and turns it into an update decision for
 * the running build. CheckAsync checks the manifest URL against allowed origins and fetches it
 * with a timeout and a size cap. VerifyAndEvaluate then verifies the Ed25519 signature and
 * payload, and a manifest older than the cached one is rejected. A manifest that passes is written
 * atomically to cachePath, and that cache is the fallback when the check fails. The fallback
 * returns a cached decision only when it is blocked or required-soon; otherwise it returns an
 * empty temporarily-unavailable result with an error code.
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Protocol.JsLang;

namespace Prirovia.Desktop.Release;

/// <summary>
/// Settings for one artifact: PublicKeys maps a key id to a base64 SPKI public key, and the two
/// origin lists bound the manifest URL and the artifact URL separately.
/// </summary>
public sealed record ReleaseUpdateClientConfig(
    string ManifestUrl,
    string ArtifactId,
    IReadOnlyDictionary<string, string> PublicKeys,
    IReadOnlyList<string> AllowedManifestOrigins,
    IReadOnlyList<string> AllowedArtifactOrigins);

public sealed class ReleaseUpdateClient
{
    /// <summary>
    /// Caps the fetched body, the decoded payload and the cache file at this size.
    /// </summary>
    public const int MaxSignedManifestBytes = 256 * 1024;
    public const int DefaultTimeoutMs = 8_000;
    public const string OfficialDesktopManifestUrl = "https://updates.example/downloads/desktop/update.json";
    public static readonly string[] OfficialUpdateOrigins = { "https://updates.example" };
    public static readonly string[] OfficialArtifactOrigins =
        { "https://updates.example", "https://www.updates.example", "https://download.updates.example" };

    /// <summary>
    /// Marks a fetch ended by the internal timer rather than by the caller, so ErrorCode can report
    /// update-check-timeout.
    /// </summary>
    private sealed class CheckTimeoutException : Exception
    {
        public CheckTimeoutException() : base("aborted") { }
    }

    /// <summary>
    /// Raised for non-200 responses, oversized bodies and bodies that are not JSON; ErrorCode
    /// reports it as update-check-failed.
    /// </summary>
    private sealed class CheckNetworkException : Exception
    {
        public CheckNetworkException() : base("fetch failed") { }
    }

    /// <summary>
    /// Null means no update source: CheckAsync then returns not-configured without touching the
    /// network or the cache.
    /// </summary>
    private readonly ReleaseUpdateClientConfig? config;
    private readonly string currentVersion;
    private readonly string cachePath;
    private readonly HttpMessageHandler handler;
    private readonly IClock clock;
    private readonly int timeoutMs;
    private readonly ReleaseLocalProtocols? localProtocols;
    /// <summary>
    /// Passed unchanged to ReleaseUpdateContract.Evaluate.
    /// </summary>
    private readonly int? currentBuild;

    public ReleaseUpdateClient(
        ReleaseUpdateClientConfig? config,
        string currentVersion,
        string cachePath,
        HttpMessageHandler handler,
        IClock? clock = null,
        int timeoutMs = DefaultTimeoutMs,
        ReleaseLocalProtocols? localProtocols = null,
        int? currentBuild = null)
    {
        this.config = config;
        this.currentVersion = currentVersion;
        this.cachePath = cachePath;
        this.handler = handler;
        this.clock = clock ?? SystemClock.Instance;
        this.timeoutMs = timeoutMs;
        this.localProtocols = localProtocols;
        this.currentBuild = currentBuild;
    }

    /// <summary>
    /// Returns null when no artifact exists for the combination. Example: host on linux arm64 gives
    /// linux-host-arm64, while a controller on linux gives null. Windows accepts only x64, and any
    /// role other than host maps to the controller id there.
    /// </summary>
    public static string? DesktopArtifactId(string role, string platform, string architecture)
    {
        if (platform == "win32" && architecture == "x64") return role == "host" ? "windows-host-x64" : "windows-controller-x64";
        if (platform == "darwin" && (architecture == "arm64" || architecture == "x64")) return "macos-" + role + "-" + architecture;
        if (role == "host" && platform == "linux" && (architecture == "x64" || architecture == "arm64")) return "linux-host-" + architecture;
        return null;
    }

    public static ReleaseUpdateClientConfig? ConfigFromEnvironment(IReadOnlyDictionary<string, string> environment, string? artifactId)
    {
        // A missing or null entry reads as an empty string, and values are trimmed.
        string Value(string key) => environment.TryGetValue(key, out var value) && value is not null ? value.Trim() : "";
        var url = Value("PRIROVIA_UPDATE_MANIFEST_URL");
        var keyId = Value("PRIROVIA_UPDATE_KEY_ID");
        var raw = Value("PRIROVIA_UPDATE_PUBLIC_KEY_SPKI_BASE64");
        string[] parts = { url, keyId, raw };
        // When all three variables are unset, updates are off and null is returned. A partial set,
        // or a null artifact id, throws instead.
        if (parts.All(value => value.Length == 0)) return null;
        if (artifactId is null || parts.Any(value => value.Length == 0)) throw new ReleaseUpdateContractException("incomplete-release-update-environment", "桌面更新配置不完整或当前平台没有正式发布物。");
        if (!ReleaseUpdateContract.KeyIdPattern().IsMatch(keyId)) throw new ReleaseUpdateContractException("invalid-release-update-key-id", "桌面更新签名密钥编号无效。");
        // This is only a length check (40–512 characters) and a base64 shape check; VerifySigned
        // checks that the key really is Ed25519.
        if (raw.Length is < 40 or > 512 || !ReleaseUpdateContract.Base64Pattern().IsMatch(raw)) throw new ReleaseUpdateContractException("invalid-release-update-public-key", "桌面更新签名公钥无效。");
        // Only validates the URL: the returned config always uses the official origin lists,
        // whatever the environment says.
        AllowedUrl(url, OfficialUpdateOrigins);
        return new ReleaseUpdateClientConfig(url, artifactId, new Dictionary<string, string> { [keyId] = raw }, OfficialUpdateOrigins, OfficialArtifactOrigins);
    }

    internal static Uri AllowedUrl(string value, IReadOnlyList<string> allowedOrigins)
    {
        var parsed = ReleaseUpdateContract.ParseUrl(value) ?? throw new ReleaseUpdateContractException("invalid-update-url", "更新地址无效。");
        // An origin that fails to parse adds null to the set, and null never matches a parsed
        // origin.
        var allowed = allowedOrigins.Select(origin => ReleaseUpdateContract.ParseUrl(origin)?.Origin)
            .ToHashSet(StringComparer.Ordinal);
        // The URL must use https, carry no credentials and no fragment, and its origin must match
        // exactly. A host that is not listed fails even when it shares a listed domain.
        if (parsed.Protocol != "https:" || parsed.HasCredentials || parsed.HasFragment || !allowed.Contains(parsed.Origin))
            throw new ReleaseUpdateContractException("untrusted-update-origin", "更新地址不属于允许的官方来源。");
        return new Uri(parsed.Href);
    }

    private static byte[] DecodePayload(string payloadBase64Url)
    {
        var bytes = NodeBase64.Decode(payloadBase64Url);
        // A decoded payload shorter than 2 bytes or larger than the cap is rejected before the
        // signature check.
        if (bytes.Length < 2 || bytes.Length > MaxSignedManifestBytes)
            throw new ReleaseUpdateContractException("invalid-release-payload-size", "更新清单正文大小无效。");
        return bytes;
    }

    public static (SignedReleaseUpdateManifest Envelope, ReleaseUpdateManifestPayload Payload) VerifySigned(JsonNode? value, IReadOnlyDictionary<string, string> publicKeys)
    {
        var envelope = ReleaseUpdateContract.ParseSignedManifest(value);
        // The key is chosen by the envelope's own key id; a configured but empty key counts as
        // unknown.
        if (!publicKeys.TryGetValue(envelope.KeyId, out var publicKeyBase64) || publicKeyBase64.Length == 0)
            throw new ReleaseUpdateContractException("unknown-release-signing-key", "更新清单使用了未知签名密钥。");
        var publicKey = NodeBase64.Decode(publicKeyBase64);
        // A key that fails the SPKI extraction is rejected. When the input is 44 bytes long, the
        // message asks for an Ed25519 key instead of the generic one.
        if (Curve25519Ct.Ed25519RawFromSpki(publicKey) is not { } spki)
            throw new ReleaseUpdateContractException("invalid-release-signing-key", publicKey.Length == 44 ? "更新清单必须使用 Ed25519 公钥。" : "更新清单公钥无效。");
        var payloadBytes = DecodePayload(envelope.PayloadBase64Url);
        var signature = NodeBase64.Decode(envelope.SignatureBase64);
        // The signature covers the decoded payload bytes and is checked before any parsing, so
        // unsigned content never reaches the JSON parser.
        if (signature.Length != 64 || !Curve25519Ct.Ed25519Verify(spki, payloadBytes, signature))
            throw new ReleaseUpdateContractException("invalid-release-signature", "更新清单签名验证失败。");
        JsonNode? payloadJson;
        try { payloadJson = JsJson.Parse(Utf8.Lenient.GetString(payloadBytes)); }
        catch (Exception) { throw new ReleaseUpdateContractException("invalid-release-payload-json", "更新清单正文不是有效 JSON。"); }
        var payload = ReleaseUpdateContract.ParsePayload(payloadJson);
        // The schema version in the envelope must equal the signed one in the payload.
        if (payload.SchemaVersion != envelope.SchemaVersion)
            throw new ReleaseUpdateContractException("release-manifest-schema-mismatch", "更新清单信封与正文的版本不一致。");
        return (envelope, payload);
    }

    private static string ErrorCode(Exception error) => error switch
    {
        ReleaseUpdateContractException contract => contract.Code,
        CheckTimeoutException => "update-check-timeout",
        _ => "update-check-failed",
    };

    private ReleaseUpdateCheckResult Empty(string status, string checkedAt, string? errorCode)
        => new(status, checkedAt, "none", null, null, null, errorCode);

    public async Task<ReleaseUpdateCheckResult> CheckAsync(CancellationToken cancellation = default)
    {
        // The clock value is floored to whole milliseconds before it is formatted as ISO text.
        var checkedAt = JsDate.ToIsoString(Math.Floor(clock.NowMs()));
        if (config is null) return Empty("not-configured", checkedAt, "update-provider-not-configured");
        try
        {
            var url = AllowedUrl(config.ManifestUrl, config.AllowedManifestOrigins);
            var bodyText = await FetchManifest(url, cancellation).ConfigureAwait(false);
            JsonNode? raw;
            // A body that is not JSON is treated as a network failure, not as a contract error.
            try { raw = JsJson.Parse(bodyText); }
            catch (Exception) { throw new CheckNetworkException(); }
            var verified = VerifyAndEvaluate(raw);
            // The cache holds the last accepted envelope. The new manifest must be neither
            // published earlier nor carry a lower version.
            var cachedRaw = ReadCache();
            if (cachedRaw is not null)
            {
                try
                {
                    var cached = VerifyAndEvaluate(cachedRaw);
                    // Example: a cached 1.4.0 with a fetched 1.3.9 is a rollback even if 1.3.9 was
                    // published later.
                    if (JsDate.Parse(verified.Payload.PublishedAt) < JsDate.Parse(cached.Payload.PublishedAt) ||
                        ReleaseUpdateContract.CompareVersions(verified.Payload.Release.Version, cached.Payload.Release.Version) < 0)
                        throw new ReleaseUpdateContractException("update-manifest-rollback", "更新清单版本发生回退。");
                }
                catch (ReleaseUpdateContractException error) when (error.Code == "update-manifest-rollback")
                {
                    throw;
                }
                catch (Exception) { }
            }
            // The cache is written only after the rollback check passes.
            WriteCache(verified.Envelope);
            return ResultFromVerified(verified.Payload, checkedAt, "network");
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellation.IsCancellationRequested)
        {
            // Reached for every failure except the caller's own cancellation, which propagates;
            // rollback errors land here too.
            var cachedRaw = ReadCache();
            if (cachedRaw is not null)
            {
                try
                {
                    var cached = VerifyAndEvaluate(cachedRaw);
                    var result = ResultFromVerified(cached.Payload, checkedAt, "cache");
                    // A cached decision is returned only when it blocks or urges an upgrade, and
                    // the status is overwritten to show it is not current. Other cached kinds are
                    // dropped.
                    if (result.Decision?.Kind is ("blocked" or "required-soon"))
                        return result with { Status = "temporarily-unavailable", ErrorCode = ErrorCode(error) };
                }
                catch (Exception) { }
            }
            return Empty("temporarily-unavailable", checkedAt, ErrorCode(error));
        }
    }

    private async Task<string> FetchManifest(Uri url, CancellationToken cancellation)
    {
        // The linked source fires on caller cancellation or after timeoutMs, whichever comes
        // first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(timeoutMs);
        // The handler is shared across calls, so this HttpClient must not dispose it.
        using var client = new HttpClient(handler, disposeHandler: false);
        using var request = new HttpRequestMessage(HttpMethod.Get, url.AbsoluteUri);
        request.Headers.TryAddWithoutValidation("User-Agent", "Prirovia-Desktop");
        try
        {
            using var response = await client.SendAsync(request, timeout.Token).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            // The whole body is read before the size check and is then rejected if it exceeds the
            // cap.
            if ((int)response.StatusCode != 200 || bytes.Length > MaxSignedManifestBytes) throw new CheckNetworkException();
            return Utf8.Lenient.GetString(bytes);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellation.IsCancellationRequested)
        {
            // Only cancellation by the internal timer becomes a timeout; caller cancellation
            // propagates as OperationCanceledException.
            throw new CheckTimeoutException();
        }
    }

    private (SignedReleaseUpdateManifest Envelope, ReleaseUpdateManifestPayload Payload) VerifyAndEvaluate(JsonNode? value)
    {
        var configured = config ?? throw new ReleaseUpdateContractException("update-provider-not-configured", "更新服务未配置。");
        var verified = VerifySigned(value, configured.PublicKeys);
        // The artifact URL is checked against the artifact origins only when the manifest lists
        // this artifact; a missing entry passes.
        if (verified.Payload.Release.Artifacts.TryGetValue(configured.ArtifactId, out var artifact))
            AllowedUrl(artifact.Url, configured.AllowedArtifactOrigins);
        return verified;
    }

    /// <summary>
    /// Source is network or cache; the artifact is null when the manifest has no entry for the
    /// configured id.
    /// </summary>
    private ReleaseUpdateCheckResult ResultFromVerified(ReleaseUpdateManifestPayload payload, string checkedAt, string source)
        => new("ok", checkedAt, source, Decide(payload),
            payload.Release.Artifacts.GetValueOrDefault(config!.ArtifactId), payload.Release.Notes, null);

    private ReleaseUpdateDecision Decide(ReleaseUpdateManifestPayload payload)
    {
        var decision = ReleaseUpdateContract.Evaluate(currentVersion, payload, clock.NowMs(), currentBuild, config!.ArtifactId);
        // A release judged available whose protocol ranges do not fit the local ones is escalated
        // to required-soon.
        if (localProtocols is not null && decision.Kind == "available" &&
            !ReleaseUpdateContract.ProtocolsCompatible(localProtocols, payload.Release.Protocols))
            return decision with { Kind = "required-soon" };
        return decision;
    }

    private void WriteCache(SignedReleaseUpdateManifest envelope)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // The process id keeps temporary names apart between processes, and the move replaces the
        // cache in one step.
        var temporary = $"{cachePath}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temporary, JsJson.Stringify(envelope.ToJson()) + "\n", new UTF8Encoding(false));
        File.Move(temporary, cachePath, overwrite: true);
    }

    private JsonNode? ReadCache()
    {
        try
        {
            var file = new FileInfo(cachePath);
            // These size bounds match the fetch limits, and any IO or parse error yields null.
            if (!file.Exists || file.Length < 2 || file.Length > MaxSignedManifestBytes) return null;
            return JsJson.Parse(Utf8.Lenient.GetString(File.ReadAllBytes(cachePath)));
        }
        catch (Exception) { return null; }
    }
}

/// <summary>
/// Carries a machine-readable Code beside the user-facing message, and ErrorCode copies it into
/// check results.
/// </summary>
public sealed class ReleaseUpdateContractException : Exception
{
    public ReleaseUpdateContractException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}

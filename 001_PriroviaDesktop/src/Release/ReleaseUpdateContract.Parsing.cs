/*
 * Validates release-update manifests decoded from JSON and turns them into typed release records,
 * then decides an update status from them. ParseSignedManifest checks only the signed envelope's
 * shape. ParsePayload checks the decoded payload: it reads publishedAt first and passes it to each
 * platform node so enforcement windows are measured against it. Schema 1 carries one desktop node;
 * schema 2 groups desktop, android and ios nodes. Every failed check throws
 * ReleaseUpdateContractException with a stable code. Evaluate and ProtocolsCompatible then work on
 * an already parsed payload.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Release;

public static partial class ReleaseUpdateContract
{
    /// <summary>
    /// Newest schema; both parsers accept the two entries of SupportedSchemaVersions, tested
    /// literally as 1 or 2.
    /// </summary>
    public const int SchemaVersion = 2;
    public static readonly int[] SupportedSchemaVersions = [1, 2];
    /// <summary>
    /// The only keys allowed in android storeDeepLinks; the parsed link dictionary is filled in
    /// this order.
    /// </summary>
    public static readonly string[] AndroidStoreIds = ["play", "tencent", "oppo", "xiaomi", "vivo", "huawei", "honor"];
    /// <summary>
    /// The only keys allowed under desktop artifacts; unknown keys fail and parsed artifacts are
    /// inserted in this order.
    /// </summary>
    public static readonly string[] DesktopArtifactIds =
    [
        "windows-host-x64", "windows-controller-x64", "macos-host-arm64", "macos-host-x64",
        "macos-controller-arm64", "macos-controller-x64", "linux-host-x64", "linux-host-arm64"
    ];

    /// <summary>
    /// ParseSeverityWindow applies a different enforcementAt rule to each of these levels.
    /// </summary>
    private static readonly string[] Severities = ["regular", "serious", "critical"];
    /// <summary>
    /// Cap in characters on payloadBase64Url, applied together with a 16-character floor.
    /// </summary>
    private const int MaxPayloadBase64UrlLength = 262_144;
    private const int MaxReleaseNotesLength = 4_000;
    private const int MaxPublisherLength = 160;
    /// <summary>
    /// Inclusive upper bound for sizeBytes, 2 GiB; the lower bound is 1 byte.
    /// </summary>
    private const long MaxArtifactBytes = 2_147_483_648L;
    /// <summary>
    /// 604,800,000 ms is seven days, so a serious update must be enforced within seven days after
    /// publishedAt.
    /// </summary>
    private const double SeriousUpdateGraceMs = 604_800_000.0;

    /// <summary>
    /// Three numeric parts without leading zeros and nothing after them, so "1.02.0" and
    /// "1.2.0-beta" fail; \z also rejects a trailing newline that $ would accept.
    /// </summary>
    [GeneratedRegex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\z")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digests are rejected.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}\\z")]
    private static partial Regex Sha256Pattern();

    /// <summary>
    /// One leading alphanumeric character plus up to 63 more, so 64 characters at most.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z")]
    internal static partial Regex KeyIdPattern();

    /// <summary>
    /// Padded standard base64: groups of four, with "=" or "==" allowed only in the final group.
    /// </summary>
    [GeneratedRegex("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?\\z")]
    internal static partial Regex Base64Pattern();

    /// <summary>
    /// Unpadded base64url alphabet; an empty string does not match.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]+\\z")]
    private static partial Regex Base64UrlPattern();

    /// <summary>
    /// Six to twelve digits with no leading zero.
    /// </summary>
    [GeneratedRegex("^[1-9][0-9]{5,11}\\z")]
    private static partial Regex AppStoreIdPattern();

    private static ReleaseUpdateContractException Fail(string code, string message) => new(code, message);

    /// <summary>
    /// True only when every required key is present and no key falls outside required plus
    /// optional. For example, required [a, b] against {a, b, c} is false. A key whose value is JSON
    /// null still counts as present, which is how enforcementAt and officialApk can be required yet
    /// null.
    /// </summary>
    private static bool HasKeys(JsonObject value, string[] required, string[]? optional = null)
    {
        var allowed = new HashSet<string>(required.Concat(optional ?? []), StringComparer.Ordinal);
        return required.All(value.ContainsKey) && value.All(pair => allowed.Contains(pair.Key));
    }

    /// <summary>
    /// Anything that is not a JSON object, including null, arrays and scalars, throws with the
    /// caller's code.
    /// </summary>
    private static JsonObject Record(JsonNode? value, string code, string message) => value as JsonObject ?? throw Fail(code, message);

    /// <summary>
    /// Trims only the characters LoginDevicesContract.IsJsSpace accepts, from both ends; an
    /// all-space string yields "".
    /// </summary>
    internal static string JsTrim(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && LoginDevicesContract.IsJsSpace(text[start])) start++;
        while (end > start && LoginDevicesContract.IsJsSpace(text[end - 1])) end--;
        return text.Substring(start, end - start);
    }

    /// <summary>
    /// The node must be a JSON value rather than an object or array, and its number must pass
    /// JsJson.IsSafeInteger.
    /// </summary>
    private static bool IsSafeInteger(JsonNode? node) =>
        node is JsonValue && JsJson.Num(node) is { } value && JsJson.IsSafeInteger(value);

    /// <summary>
    /// Accepts a string of 20 to 40 characters that JsDate.Parse does not turn into NaN; the
    /// original text is returned, not a normalized form.
    /// </summary>
    private static string ParseIsoTimestamp(JsonNode? value, string field)
    {
        var text = JsJson.Str(value) switch
        {
            { Length: >= 20 and <= 40 } timestamp when !double.IsNaN(JsDate.Parse(timestamp)) => timestamp,
            _ => throw Fail("invalid-release-timestamp", field + " 必须是有效的 ISO 时间。")
        };
        return text;
    }

    private static string ParseVersion(JsonNode? value, string field) => JsJson.Str(value) switch
    {
        { } version when VersionPattern().IsMatch(version) => version,
        _ => throw Fail("invalid-release-version", field + " 必须是 major.minor.patch 版本。")
    };

    /// <summary>
    /// The range needs exactly the keys minimum and maximum, both integers with 1 &lt;= minimum
    /// &lt;= maximum &lt;= 10000; {minimum: 3, maximum: 2} fails.
    /// </summary>
    private static ReleaseProtocolBounds ParseProtocolRange(JsonNode? value, string field)
    {
        var range = Record(value, "invalid-release-protocol-range", field + " 协议范围无效。");
        if (!HasKeys(range, ["minimum", "maximum"]) || !IsSafeInteger(range["minimum"]) || !IsSafeInteger(range["maximum"]) || JsJson.Num(range["minimum"]) < 1 || JsJson.Num(range["maximum"]) < JsJson.Num(range["minimum"]) || JsJson.Num(range["maximum"]) > 10_000) throw Fail("invalid-release-protocol-range", field + " 协议范围无效。");
        // The int casts cannot overflow because both values were bounded to 10000 above.
        return new((int)JsJson.Num(range["minimum"])!.Value, (int)JsJson.Num(range["maximum"])!.Value);
    }

    internal sealed record ParsedUrl(string Protocol, bool HasCredentials, bool HasFragment, string Origin, string Href);

    /// <summary>
    /// Strips leading and trailing C0 control characters and spaces, then parses. It returns null
    /// for null input, relative URIs, file URIs and UNC paths.
    /// </summary>
    internal static ParsedUrl? ParseUrl(string? value)
    {
        if (value is null) return null;
        var trimmed = value.Trim(new char[]
        {
            '\0', '\u0001', '\u0002', '\u0003', '\u0004', '\u0005', '\u0006', '\u0007', '\u0008', '\t', '\n', '\u000B',
            '\u000C', '\r', '\u000E', '\u000F', '\u0010', '\u0011', '\u0012', '\u0013', '\u0014', '\u0015', '\u0016',
            '\u0017', '\u0018', '\u0019', '\u001A', '\u001B', '\u001C', '\u001D', '\u001E', '\u001F', ' '
        });
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.IsFile || uri.IsUnc) return null;
        // A bare "#" is treated as having no fragment.
        var fragment = uri.Fragment is "" or "#" ? "" : uri.Fragment;
        // Origin is scheme, host and port for the listed schemes and the literal "null" otherwise.
        var origin = uri.Scheme is "http" or "https" or "ws" or "wss" or "ftp"
            ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) : "null";
        // Protocol keeps the trailing colon, so callers compare against "https:"; Href is the
        // normalized AbsoluteUri.
        return new(uri.Scheme + ":", uri.UserInfo.Length > 0, fragment.Length > 0, origin, uri.AbsoluteUri);
    }

    /// <summary>
    /// Validates url, sha256, sizeBytes and publisher, with build optional. The checks run in that
    /// order, so the first failing field decides the error code.
    /// </summary>
    private static DesktopReleaseArtifact ParseArtifact(JsonNode? value, string artifactId)
    {
        var artifact = Record(value, "invalid-release-artifact", artifactId + " 发布物无效。");
        if (!HasKeys(artifact, ["url", "sha256", "sizeBytes", "publisher"], ["build"])) throw Fail("invalid-release-artifact", artifactId + " 发布物字段无效。");
        var urlText = JsJson.JsString(artifact["url"]);
        var parsed = ParseUrl(urlText) ?? throw Fail("invalid-release-artifact-url", artifactId + " 下载地址无效。");
        // Only HTTPS without user info and without a fragment passes.
        if (parsed.Protocol != "https:" || parsed.HasCredentials || parsed.HasFragment) throw Fail("invalid-release-artifact-url", artifactId + " 下载地址必须是无凭据、无片段的 HTTPS 地址。");
        var sha256 = JsJson.Str(artifact["sha256"]);
        if (sha256 is null || !Sha256Pattern().IsMatch(sha256)) throw Fail("invalid-release-artifact-sha256", artifactId + " SHA-256 无效。");
        if (!IsSafeInteger(artifact["sizeBytes"]) || JsJson.Num(artifact["sizeBytes"]) < 1 || JsJson.Num(artifact["sizeBytes"]) > MaxArtifactBytes) throw Fail("invalid-release-artifact-size", artifactId + " 文件大小无效。");
        var publisher = JsJson.Str(artifact["publisher"]);
        // Publisher must have non-blank content, and its raw length is capped before trimming; the
        // trimmed text is what gets stored.
        if (publisher is null || JsTrim(publisher).Length < 1 || publisher.Length > MaxPublisherLength) throw Fail("invalid-release-artifact-publisher", artifactId + " 发布者无效。");
        int? build = artifact.ContainsKey("build") ? ParseBuildCode(artifact["build"], artifactId + ".build") : null;
        // The stored URL is the normalized Href, whereas ParseLink returns the caller's raw text.
        return new(parsed.Href, sha256, (long)JsJson.Num(artifact["sizeBytes"])!.Value, JsTrim(publisher), build);
    }

    /// <summary>
    /// Checks the envelope's keys, schema, key id, algorithm and string formats only; this method
    /// neither verifies the signature nor decodes the payload. Signatures must be 80 to 128 base64
    /// characters.
    /// </summary>
    public static SignedReleaseUpdateManifest ParseSignedManifest(JsonNode? value)
    {
        var manifest = Record(value, "invalid-signed-release-manifest", "签名更新清单无效。");
        if (!HasKeys(manifest, ["schemaVersion", "keyId", "signatureAlgorithm", "payloadBase64Url", "signatureBase64"])
            || manifest["schemaVersion"] is not JsonValue || JsJson.Num(manifest["schemaVersion"]) is not (1 or 2)
            || JsJson.Str(manifest["keyId"]) is not { } keyId || !KeyIdPattern().IsMatch(keyId)
            || JsJson.Str(manifest["signatureAlgorithm"]) != "ed25519"
            || JsJson.Str(manifest["payloadBase64Url"]) is not { } payload || payload.Length is < 16 or > MaxPayloadBase64UrlLength || !Base64UrlPattern().IsMatch(payload)
            || JsJson.Str(manifest["signatureBase64"]) is not { } signature || signature.Length is < 80 or > 128 || !Base64Pattern().IsMatch(signature))
            throw Fail("invalid-signed-release-manifest", "签名更新清单字段无效。");
        // keyId, payload and signature are the pattern variables bound inside the condition above;
        // they are assigned whenever it did not throw.
        return new((int)JsJson.Num(manifest["schemaVersion"])!.Value, keyId, payload, signature);
    }

    /// <summary>
    /// Severity must be a string listed in Severities. A JSON null enforcementValue means no
    /// enforcement time; any other value must be a valid timestamp.
    /// </summary>
    private static (string Severity, string? EnforcementAt) ParseSeverityWindow(JsonNode? severityValue, JsonNode? enforcementValue, string publishedAt, string field)
    {
        if (!Severities.Contains(JsJson.JsString(severityValue)) || JsJson.Str(severityValue) is not { } severity) throw Fail("invalid-release-manifest-payload", field + " 严重级别无效。");
        string? enforcementAt = enforcementValue is null ? null : ParseIsoTimestamp(enforcementValue, field + ".enforcementAt");
        var published = JsDate.Parse(publishedAt);
        var enforcementTime = enforcementAt is null ? double.NaN : JsDate.Parse(enforcementAt);
        // Regular must have no enforcementAt, and serious or critical must have one. Serious must
        // fall in [T, T + 7 days] for publishedAt T, so T + 3 days passes and T + 8 days fails.
        // Critical must be at or before T, so T + 1 minute fails.
        if ((severity == "regular" && enforcementAt is not null) || (severity != "regular" && enforcementAt is null)
            || (severity == "serious" && enforcementAt is not null && (enforcementTime < published || enforcementTime > published + SeriousUpdateGraceMs))
            || (severity == "critical" && enforcementAt is not null && enforcementTime > published))
            throw Fail("invalid-release-enforcement", "更新强制时间不符合严重级别策略。");
        return (severity, enforcementAt);
    }

    /// <summary>
    /// Needs non-blank text after trimming and at most 4000 raw characters.
    /// </summary>
    internal static bool IsValidNoteText(JsonNode? text) =>
        JsJson.Str(text) is { } note && JsTrim(note).Length >= 1 && note.Length <= MaxReleaseNotesLength;

    /// <summary>
    /// Schema 2 and mobile nodes need zhCN, zhHant and en. Otherwise only zhCN and en are allowed,
    /// so an extra zhHant key is rejected because no optional keys are passed.
    /// </summary>
    private static ReleaseNotes ParseNotes(JsonNode? value, bool requireTraditional)
    {
        var notes = Record(value, "invalid-release-notes", "更新说明无效。");
        var required = requireTraditional ? new[] { "zhCN", "zhHant", "en" } : ["zhCN", "en"];
        if (!HasKeys(notes, required) || !required.All(key => IsValidNoteText(notes[key]))) throw Fail("invalid-release-notes", requireTraditional ? "简体、繁体与英文更新说明必须同时提供。" : "中英文更新说明必须同时提供。");
        // ReleaseNotes takes zhCN, en and then zhHant, which is null for the two-language form.
        return requireTraditional
            ? new(JsTrim(JsJson.Str(notes["zhCN"])!), JsTrim(JsJson.Str(notes["en"])!), JsTrim(JsJson.Str(notes["zhHant"])!))
            : new(JsTrim(JsJson.Str(notes["zhCN"])!), JsTrim(JsJson.Str(notes["en"])!), null);
    }

    /// <summary>
    /// The minimum may equal the release version but not exceed it; version 2.0.0 with minimum
    /// 2.1.0 throws.
    /// </summary>
    private static string ParseMinimum(string version, JsonNode? minimumValue, string field)
    {
        var minimum = ParseVersion(minimumValue, field + ".minimumSupportedVersion");
        if (CompareVersions(minimum, version) > 0) throw Fail("invalid-minimum-supported-version", "最低支持版本不能高于最新版本。");
        return minimum;
    }

    /// <summary>
    /// Checks keys and severity membership first, then version, minimum, severity window, notes,
    /// protocols and artifacts, in that order. schemaVersion only decides whether traditional
    /// Chinese notes are required.
    /// </summary>
    private static DesktopReleaseNode ParseDesktopNode(JsonNode? value, string publishedAt, int schemaVersion)
    {
        var node = Record(value, "invalid-release-manifest-payload", "更新版本正文无效。");
        if (!HasKeys(node, ["version", "minimumSupportedVersion", "severity", "enforcementAt", "notes", "protocols", "artifacts"])
            || !Severities.Contains(JsJson.JsString(node["severity"])))
            throw Fail("invalid-release-manifest-payload", "更新版本字段无效。");
        var version = ParseVersion(node["version"], "release.version");
        var minimum = ParseMinimum(version, node["minimumSupportedVersion"], "release");
        var window = ParseSeverityWindow(node["severity"], node["enforcementAt"], publishedAt, "release");
        var notes = ParseNotes(node["notes"], schemaVersion == 2);
        var protocols = Record(node["protocols"], "invalid-release-protocols", "协议兼容范围无效。");
        if (!HasKeys(protocols, ["remoteControl", "workspace", "agentBridge"])) throw Fail("invalid-release-protocols", "协议兼容范围字段无效。");
        var artifacts = Record(node["artifacts"], "invalid-release-artifacts", "发布物列表无效。");
        // An empty artifacts object passes; any key outside DesktopArtifactIds fails.
        if (artifacts.Any(pair => !DesktopArtifactIds.Contains(pair.Key))) throw Fail("invalid-release-artifacts", "发布物列表包含未知平台。");
        var parsedArtifacts = new Dictionary<string, DesktopReleaseArtifact>(StringComparer.Ordinal);
        foreach (var artifactId in DesktopArtifactIds)
            if (artifacts.ContainsKey(artifactId)) parsedArtifacts[artifactId] = ParseArtifact(artifacts[artifactId], artifactId);

        return new(version, minimum, window.Severity, window.EnforcementAt, notes,
            new(ParseProtocolRange(protocols["remoteControl"], "remoteControl"),
                ParseProtocolRange(protocols["workspace"], "workspace"),
                ParseProtocolRange(protocols["agentBridge"], "agentBridge")), parsedArtifacts);
    }

    /// <summary>
    /// Rejects non-strings, text over 2048 characters, and URLs whose protocol is not allowed or
    /// that carry credentials or a fragment. On success it returns the original text.
    /// </summary>
    private static string ParseLink(JsonNode? value, string[] allowedProtocols, string code, string message)
    {
        var text = JsJson.Str(value);
        if (text is null || text.Length > 2048) throw Fail(code, message);
        var parsed = ParseUrl(text) ?? throw Fail(code, message);
        if (!allowedProtocols.Contains(parsed.Protocol) || parsed.HasCredentials || parsed.HasFragment) throw Fail(code, message);
        return text;
    }

    /// <summary>
    /// Build numbers run from 1 to 2,100,000,000, which fits in an int.
    /// </summary>
    private static int ParseBuildCode(JsonNode? value, string field)
    {
        if (!IsSafeInteger(value) || JsJson.Num(value) < 1 || JsJson.Num(value) > 2_100_000_000) throw Fail("invalid-release-build-number", field + " 构建号无效。");
        return (int)JsJson.Num(value)!.Value;
    }

    private static AndroidReleaseNode ParseAndroidNode(JsonNode? value, string publishedAt)
    {
        var node = Record(value, "invalid-android-release", "Android 发布信息无效。");
        if (!HasKeys(node, ["versionName", "versionCode", "minimumSupportedVersion", "severity", "enforcementAt", "notes", "storeDeepLinks", "officialApk", "officialPageUrl"]))
            throw Fail("invalid-android-release", "Android 发布信息字段无效。");
        var versionName = ParseVersion(node["versionName"], "android.versionName");
        var window = ParseSeverityWindow(node["severity"], node["enforcementAt"], publishedAt, "android");
        var links = Record(node["storeDeepLinks"], "invalid-android-store-links", "Android 商店链接无效。");
        if (links.Any(pair => !AndroidStoreIds.Contains(pair.Key))) throw Fail("invalid-android-store-links", "Android 商店链接包含未知商店。");
        var parsedLinks = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var store in AndroidStoreIds)
            if (links.ContainsKey(store)) parsedLinks[store] = ParseLink(links[store], ["market:", "https:"], "invalid-android-store-links", "Android " + store + " 商店链接无效。");
        AndroidOfficialApk? officialApk = null;
        // A JSON null officialApk is allowed and leaves officialApk null.
        if (node["officialApk"] is not null)
        {
            var apk = Record(node["officialApk"], "invalid-release-artifact", "官网 APK 无效。");
            // Only url, sha256 and sizeBytes are allowed here, so a build or publisher key in the
            // APK object is rejected.
            if (!HasKeys(apk, ["url", "sha256", "sizeBytes"])) throw Fail("invalid-release-artifact", "官网 APK 字段无效。");
            // Works on a deep clone so that adding the fixed publisher fills ParseArtifact's
            // required key without changing the caller's JSON tree; the publisher is not kept in
            // the result.
            var artifact = (JsonObject)apk.DeepClone();
            artifact["publisher"] = "Prirovia";
            var parsed = ParseArtifact(artifact, "android-apk");
            officialApk = new(parsed.Url, parsed.Sha256, parsed.SizeBytes);
        }
        // Android notes always require all three languages, and the official page must be HTTPS.
        return new(versionName, ParseBuildCode(node["versionCode"], "android.versionCode"),
            ParseMinimum(versionName, node["minimumSupportedVersion"], "android"),
            window.Severity, window.EnforcementAt, ParseNotes(node["notes"], true), parsedLinks, officialApk,
            ParseLink(node["officialPageUrl"], ["https:"], "invalid-android-official-page", "Android 官网下载页无效。"));
    }

    private static IosReleaseNode ParseIosNode(JsonNode? value, string publishedAt)
    {
        var node = Record(value, "invalid-ios-release", "iOS 发布信息无效。");
        // appStoreId may be JSON null; otherwise it must be a string of six to twelve digits.
        if (!HasKeys(node, ["version", "build", "minimumSupportedVersion", "severity", "enforcementAt", "notes", "appStoreId", "appStoreUrl"])
            || node["appStoreId"] is not null && (JsJson.Str(node["appStoreId"]) is not { } appStoreId || !AppStoreIdPattern().IsMatch(appStoreId)))
            throw Fail("invalid-ios-release", "iOS 发布信息字段无效。");
        var version = ParseVersion(node["version"], "ios.version");
        var build = ParseBuildCode(node["build"], "ios.build");
        var minimum = ParseMinimum(version, node["minimumSupportedVersion"], "ios");
        var window = ParseSeverityWindow(node["severity"], node["enforcementAt"], publishedAt, "ios");
        return new(version, build, minimum, window.Severity, window.EnforcementAt, ParseNotes(node["notes"], true),
            JsJson.Str(node["appStoreId"]), ParseLink(node["appStoreUrl"], ["https:"], "invalid-ios-app-store-url", "App Store 地址无效。"));
    }

    /// <summary>
    /// Product and channel must be the fixed strings shown, and schemaVersion must be 1 or 2 before
    /// anything else is read.
    /// </summary>
    public static ReleaseUpdateManifestPayload ParsePayload(JsonNode? value)
    {
        var payload = Record(value, "invalid-release-manifest-payload", "更新清单正文无效。");
        if (!HasKeys(payload, ["schemaVersion", "product", "channel", "publishedAt", "release"])
            || payload["schemaVersion"] is not JsonValue || JsJson.Num(payload["schemaVersion"]) is not (1 or 2)
            || JsJson.Str(payload["product"]) != "prirovia-remote" || JsJson.Str(payload["channel"]) != "stable")
            throw Fail("invalid-release-manifest-payload", "更新清单正文身份无效。");
        var schemaVersion = (int)JsJson.Num(payload["schemaVersion"])!.Value;
        var publishedAt = ParseIsoTimestamp(payload["publishedAt"], "publishedAt");
        // In schema 1, release is itself the desktop node with two-language notes, and the mobile
        // group is null.
        if (schemaVersion == 1) return new(1, publishedAt, ParseDesktopNode(payload["release"], publishedAt, 1), null);
        var release = Record(payload["release"], "invalid-release-manifest-payload", "更新版本正文无效。");
        // Schema 2 needs exactly the desktop, android and ios groups, parsed in that order.
        if (!HasKeys(release, ["desktop", "android", "ios"])) throw Fail("invalid-release-manifest-payload", "更新版本必须按 desktop/android/ios 分组。");
        var desktop = ParseDesktopNode(release["desktop"], publishedAt, 2);
        var android = ParseAndroidNode(release["android"], publishedAt);
        var ios = ParseIosNode(release["ios"], publishedAt);
        return new(2, publishedAt, desktop, new(android, ios));
    }

    /// <summary>
    /// Compares the three parts numerically from left to right, so 1.10.0 is greater than 1.9.0.
    /// Parts are parsed as double, so long digit runs do not overflow. Invalid input throws.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        var leftMatch = VersionPattern().Match(left);
        var rightMatch = VersionPattern().Match(right);
        if (!leftMatch.Success || !rightMatch.Success) throw Fail("invalid-release-version", "无法比较无效版本。");
        for (var index = 1; index <= 3; index++)
        {
            var leftPart = double.Parse(leftMatch.Groups[index].Value, CultureInfo.InvariantCulture);
            var rightPart = double.Parse(rightMatch.Groups[index].Value, CultureInfo.InvariantCulture);
            if (leftPart < rightPart) return -1;
            if (leftPart > rightPart) return 1;
        }
        return 0;
    }

    public static bool IsVersion(string? value) => value is not null && VersionPattern().IsMatch(value);

    /// <summary>
    /// Validates the inputs, then looks only at the desktop node to choose up-to-date, available,
    /// required-soon or blocked.
    /// </summary>
    public static ReleaseUpdateDecision Evaluate(string currentVersion, ReleaseUpdateManifestPayload payload, double nowMs, int? currentBuild = null, string? artifactId = null)
    {
        // Called only for its throw on an invalid version; the returned value is discarded.
        ParseVersion(currentVersion, nameof(currentVersion));
        if (currentBuild is not null && (currentBuild < 1 || currentBuild > 2_100_000_000))
            throw Fail("invalid-release-build-number", "currentBuild 构建号无效。");
        var desktop = payload.Release;
        // The target build comes from the named artifact's optional build; a missing artifactId,
        // an unknown artifactId or an absent build leaves it null.
        int? artifactBuild = artifactId is not null && desktop.Artifacts.TryGetValue(artifactId, out var artifact) ? artifact.Build : null;
        var versionOrder = CompareVersions(currentVersion, desktop.Version);
        // True when the installed version is lower, or when the versions are equal and both builds
        // are known with the installed build lower. For example, 1.4.0 build 10 against 1.4.0
        // build 12 is true.
        var sameDesktopBuild = versionOrder < 0
            || (versionOrder == 0 && artifactBuild is { } targetBuild && currentBuild is { } installedBuild && installedBuild < targetBuild);
        var belowDesktopMinimum = CompareVersions(currentVersion, desktop.MinimumSupportedVersion) < 0;
        // True once nowMs reaches enforcementAt; always false for regular releases, which carry no
        // enforcementAt.
        var changed = desktop.EnforcementAt is not null && nowMs >= JsDate.Parse(desktop.EnforcementAt);
        var status = "up-to-date";
        // Below the minimum with enforcement reached gives blocked; below the minimum with serious
        // or critical severity gives required-soon; any other newer release gives available.
        if (sameDesktopBuild)
            status = belowDesktopMinimum && changed ? "blocked"
                : belowDesktopMinimum && desktop.Severity != "regular" ? "required-soon"
                : "available";
        // The seventh argument is true for every status except blocked.
        return new(status, currentVersion, desktop.Version, desktop.MinimumSupportedVersion,
            desktop.Severity, desktop.EnforcementAt, status != "blocked", artifactBuild);
    }

    /// <summary>
    /// Each local protocol number must lie within its published range, inclusive at both ends.
    /// </summary>
    public static bool ProtocolsCompatible(ReleaseLocalProtocols local, ReleaseProtocolRange remote) =>
        local.RemoteControl >= remote.RemoteControl.Minimum && local.RemoteControl <= remote.RemoteControl.Maximum
        && local.Workspace >= remote.Workspace.Minimum && local.Workspace <= remote.Workspace.Maximum
        && local.AgentBridge >= remote.AgentBridge.Minimum && local.AgentBridge <= remote.AgentBridge.Maximum;
}

/*
 * Checks and shapes account-security data and sends authenticated account requests.
 * LoginDevicesHttpClient.ConnectionRecords joins ConnectionRecordsPath with the query from
 * RecordsQuery and sends it through Request. Request calls Send once more with a forced device
 * token only when the first failure code is account-device-auth-invalid. ParseRecords then checks
 * the page before the raw JSON is returned. Page-level schema problems throw, while Record turns a
 * single bad entry into null, which the page simply drops. Send reads the owner token, device id
 * and device token again on each attempt, so a retry picks up refreshed values.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// Contract for the 账号与安全 connection-records (连接记录) surface: the records path, paging
/// limits, record vocabularies and fail-closed parsing. Shared base values such as the device id
/// render from the existing <see cref="AccountRules"/> definitions.
/// </summary>
public static partial class AccountSecurityContract
{
    /// <summary>
    /// Page requests append the query built by RecordsQuery to this path.
    /// </summary>
    public const string ConnectionRecordsPath = "/v1/account/connection-records";

    /// <summary>
    /// Used when a caller passes no limit.
    /// </summary>
    public const int RecordsPageDefault = 50;
    /// <summary>
    /// RecordsQuery rejects limits outside 1..100, and ParseRecords rejects a response array longer
    /// than this.
    /// </summary>
    public const int RecordsPageMax = 100;

    public static readonly System.Collections.Generic.IReadOnlyList<string> RecordKinds = new FixedList<string>(new[]
    {
        "remote", "terminal", "power", "preview"
    });

    public static readonly System.Collections.Generic.IReadOnlyList<string> EndReasons = new FixedList<string>(new[]
    {
        "controller-ended", "host-ended", "network", "taken-over", "reconnected",
        "signed-out", "plan-changed", "server", "error", "host-rejected", "unknown"
    });

    /// <summary>Opaque page cursor, free of route-injection bytes.</summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{8,128}\\z")]
    public static partial Regex Cursor();

    /// <summary>
    /// Starts with a lowercase letter followed by up to 39 lowercase letters, digits or hyphens, so
    /// 1 to 40 characters: "taken-over" matches, "Remote" and "9x" do not.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9-]{0,39}\\z")]
    private static partial Regex Token();

    // -------------------------------------------------------------------------
    // Connection records (连接记录). Read-only projection; every field must stand alone.
    // -------------------------------------------------------------------------

    private static AccountDeviceContractException Fail(string code) =>
        new(code, "账号与安全响应无效。");

    /// <summary>The instant text, or null when the node is absent or not a valid ISO instant.</summary>
    private static string? Iso(JsonNode? node) => AccountRules.IsIso(node) ? JsJson.Str(node!) : null;

    /// <summary>
    /// The length limit and the control-character test run on the untrimmed text.
    /// </summary>
    private static string? Text(JsonNode? node, int maximum)
    {
        var raw = JsJson.Str(node);
        if (raw is null || raw.Length == 0 || raw.Length > maximum || AccountRules.Control().IsMatch(raw))
        {
            return null;
        }

        // Because trimming comes after the checks, whitespace-only input such as "   " yields ""
        // rather than null, so callers still test for empty.
        return raw.Trim();
    }

    /// <summary>
    /// Build the query string for a page request. <paramref name="before"/> is an opaque cursor
    /// returned by the previous page and must pass <see cref="Cursor"/>;
    /// <paramref name="hostDeviceId"/> scopes results to one controlled-device panel.
    /// </summary>
    public static string RecordsQuery(string? before, string? hostDeviceId, int limit = RecordsPageDefault)
    {
        // All three argument checks run before any text is built and share one error code, so a
        // bad argument never reaches the network.
        if (limit < 1 || limit > RecordsPageMax)
            throw new AccountDeviceContractException("invalid-connection-records-request", "连接记录请求无效。");
        if (before is not null && !Cursor().IsMatch(before))
            throw new AccountDeviceContractException("invalid-connection-records-request", "连接记录请求无效。");
        if (hostDeviceId is not null && !AccountRules.DeviceId().IsMatch(hostDeviceId))
            throw new AccountDeviceContractException("invalid-connection-records-request", "连接记录请求无效。");

        // Invariant culture keeps the digits ASCII in any locale; limit 50 with no other arguments
        // gives "?limit=50".
        var query = "?limit=" + limit.ToString(CultureInfo.InvariantCulture);
        if (before is not null)
            query += "&before=" + Uri.EscapeDataString(before);
        if (hostDeviceId is not null)
            query += "&host=" + Uri.EscapeDataString(hostDeviceId);
        return query;
    }

    /// <summary>
    /// Returns null unless the node is an object with a pattern-valid deviceId and a non-empty
    /// display name of at most 64 characters. Kind and platform never reject the party; they fall
    /// back to "" and "unknown". Removed is true only for a JSON true.
    /// </summary>
    private static ConnectionParty? Party(JsonNode? value)
    {
        if (value is not JsonObject node || !AccountRules.Test(AccountRules.DeviceId(), node["deviceId"]))
            return null;
        var name = Text(node["displayName"], 64);
        if (name is null || name.Length == 0)
            return null;

        var kindRaw = JsJson.Str(node["kind"]);
        var kind = kindRaw is "phone" or "tablet" or "desktop" ? kindRaw! : "";

        var platformRaw = JsJson.Str(node["platform"]);
        // Token already caps length at 40, so the 32 bound is the tighter limit: "windows" is
        // kept, "Windows" becomes "unknown".
        var platform = platformRaw != null && platformRaw.Length is > 0 and <= 32 && Token().IsMatch(platformRaw)
            ? platformRaw! : "unknown";

        return new ConnectionParty(
            JsJson.Str(node["deviceId"])!, name, kind, platform, JsJson.Bool(node["removed"]) is true);
    }

    /// <summary>
    /// Returns null for a non-object or for a missing or invalid recordId, startedAt, host or
    /// controller. Every other field degrades to a default instead of rejecting the record.
    /// </summary>
    public static ConnectionRecord? Record(JsonNode? value)
    {
        if (value is not JsonObject node)
            return null;
        var recordId = JsJson.Str(node["recordId"]);
        // Accepts ids of 1 to 80 characters; an empty string or an 81-character id drops the
        // record.
        if (recordId is not { Length: > 0 and <= 80 })
            return null;
        var startedAt = Iso(node["startedAt"]);
        if (startedAt is null)
            return null;
        // Both parties are parsed before either is checked, and if either is invalid the whole
        // record is dropped.
        var host = Party(node["host"]);
        var controller = Party(node["controller"]);
        if (host is null || controller is null)
            return null;

        var kindRaw = JsJson.Str(node["kind"]);
        // Kind is accepted by the Token pattern alone, not looked up in RecordKinds, and a failing
        // value becomes "".
        var kind = kindRaw != null && Token().IsMatch(kindRaw) ? kindRaw! : "";
        var endedAt = Iso(node["endedAt"]);
        // Kept only as a non-negative safe integer: 125.0 gives 125, while 12.5 or -1 give null.
        long? duration = JsJson.Num(node["durationSeconds"]) is double numeric
                         && JsJson.IsSafeInteger(numeric) && numeric >= 0
            ? (long)numeric
            : null;
        // A valid endedAt overrides the ongoing flag, so a record with ongoing true and an end
        // time counts as finished.
        var ongoing = JsJson.Bool(node["ongoing"]) is true && endedAt is null;
        var endReasonRaw = JsJson.Str(node["endReason"]);
        // Like kind, the end reason is checked only against Token, not against EndReasons.
        var endReason = endReasonRaw != null && Token().IsMatch(endReasonRaw) ? endReasonRaw : null;

        return new ConnectionRecord(
            RecordId: recordId,
            Kind: kind,
            Rejected: JsJson.Str(node["result"]) == "rejected",
            Host: host,
            Controller: controller,
            StartedAt: startedAt,
            EndedAt: endedAt,
            DurationSeconds: duration,
            Ongoing: ongoing,
            Relayed: JsJson.Bool(node["relayed"]),
            EndReason: ongoing ? null : endReason);
    }

    /// <summary>Fail closed on schema drift: bad schema, oversized page, malformed cursor, or an
    /// invalid <c>visibleDays</c> rejects the whole page rather than guessing a window.</summary>
    public static ConnectionRecordPage ParseRecords(JsonNode? value)
    {
        // Any page-level defect throws. visibleDays must be a whole number from 1 to 366: 30
        // passes, while 0, 367 or 30.5 throw.
        if (value is not JsonObject root || JsJson.Num(root["schemaVersion"]) != 1
            || root["records"] is not JsonArray recordsNode
            || recordsNode.Count > RecordsPageMax
            || JsJson.Num(root["visibleDays"]) is not double visibleDaysNumeric
            || !JsJson.IsSafeInteger(visibleDaysNumeric)
            || visibleDaysNumeric is < 1 or > 366)
            throw Fail("invalid-connection-records-response");
        // An absent nextCursor, or a JSON null one, means no further page; any other value must
        // match Cursor.
        if (root["nextCursor"] is not null && !AccountRules.Test(Cursor(), root["nextCursor"]))
            throw Fail("invalid-connection-records-response");

        // Invalid records are filtered out by OfType rather than failing the page, so a page can
        // hold fewer records than the response array. generatedAt and planTier are optional and
        // may be null.
        return new ConnectionRecordPage(
            GeneratedAt: Iso(root["generatedAt"]),
            PlanTier: JsJson.Str(root["planTier"]),
            VisibleDays: (int)visibleDaysNumeric,
            Records: recordsNode
                .Select(Record)
                .OfType<ConnectionRecord>()
                .ToList(),
            NextCursor: JsJson.Str(root["nextCursor"]));
    }
}

/// <summary>
/// Named backend operations for the login-device surface, separated from the generic HTTP
/// request plumbing.
/// </summary>
public sealed class LoginDevicesHttpClient
{
    /// <summary>
    /// Ten seconds; the constructor accepts 1000 to 60000 milliseconds.
    /// </summary>
    private const int DefaultTimeoutMs = 10_000;

    private readonly string baseUrl;
    private readonly Func<Task<string?>> accessToken;
    private readonly IAccountDeviceAccessProvider device;
    private readonly HttpClient http;
    private readonly int timeoutMs;

    public LoginDevicesHttpClient(
        string baseUrl,
        Func<Task<string?>> accessToken,
        IAccountDeviceAccessProvider device,
        HttpClient http,
        int timeoutMs = DefaultTimeoutMs)
    {
        // The base URL is normalized first, so an invalid address fails before the timeout is
        // checked.
        this.baseUrl = JsUrl.NormalizeAccountBase(
            baseUrl,
            "invalid-account-provider-url",
            "账号服务地址无效。",
            "账号服务必须使用 HTTPS；仅本机开发允许 HTTP 回环地址。");
        this.accessToken = accessToken;
        this.device = device;
        this.http = http;
        this.timeoutMs = timeoutMs;
        // For example, 500 throws while 60000 is accepted.
        if (timeoutMs is < 1000 or > 60_000)
        {
            throw new AccountDeviceContractException("invalid-account-provider-timeout", "账号服务超时设置无效。");
        }
    }

    /// <summary>One validated page of connection records, returned as an independent copy.</summary>
    public async Task<JsonObject> ConnectionRecords(string? before, string? hostDeviceId)
    {
        // RecordsQuery throws on bad arguments before any request is sent.
        var node = await Request(HttpMethod.Get,
            AccountSecurityContract.ConnectionRecordsPath + AccountSecurityContract.RecordsQuery(before, hostDeviceId))
            .ConfigureAwait(false);
        // The parsed page is discarded; the call only gates the response by throwing, and the raw
        // JSON is what gets returned.
        AccountSecurityContract.ParseRecords(node);
        return (JsonObject)node!.DeepClone();
    }

    /// <summary>List approved terminals against the current OpenAPI result vocabulary.</summary>
    public async Task<JsonObject> List()
    {
        var node = await Request(HttpMethod.Get, "/v1/account/login-devices").ConfigureAwait(false);
        return LoginDevicesContract.ValidateList(node!);
    }

    public async Task<JsonObject> SendVerification(string? phoneNumber = null)
    {
        // The phone number key is left out entirely when null.
        var body = new JsonObject { ["schemaVersion"] = 1 };
        if (phoneNumber != null)
        {
            body["phoneNumber"] = phoneNumber;
        }
        var node = await Request(HttpMethod.Post, "/v1/account/login-devices/verification/send", body).ConfigureAwait(false);
        return LoginDevicesContract.ValidateSendResult(node!);
    }

    public async Task<JsonObject> ConfirmVerification(string code)
    {
        var node = await Request(HttpMethod.Post, "/v1/account/login-devices/verification/confirm", LoginDevicesContract.ConfirmBody(code)).ConfigureAwait(false);
        return LoginDevicesContract.ValidateConfirmResult(node!);
    }

    /// <summary>Remove one login device from the account.</summary>
    public async Task<JsonObject> Remove(string deviceId)
    {
        var node = await Request(HttpMethod.Post, "/v1/account/login-devices/remove", LoginDevicesContract.RemoveBody(deviceId)).ConfigureAwait(false);
        return LoginDevicesContract.ValidateRemoveResult(node!);
    }

    public async Task<JsonObject> RequestAccountDeletion(string confirmation)
    {
        // Ordinal comparison: "delete" or "DELETE " throws before any request is made.
        if (!string.Equals(confirmation, "DELETE", StringComparison.Ordinal)) throw new AccountDeviceContractException("account-deletion-confirmation-required", "账号注销需要精确确认。");
        var body = new JsonObject { ["schemaVersion"] = 1, ["confirmation"] = confirmation };
        var node = await Request(HttpMethod.Post, "/v1/account/deletion-requests", body).ConfigureAwait(false);
        return AccountDataRights.ParseDeletionStatus(node!);
    }

    /// <summary>Clear the pending login-device verification.</summary>
    public async Task ClearVerification() =>
        await Request(HttpMethod.Delete, "/v1/account/login-devices/verification").ConfigureAwait(false);

    /// <summary>The account-scoped alias directory.</summary>
    public async Task<IReadOnlyList<DeviceAliasEntry>> DeviceAliases()
    {
        var node = await Request(HttpMethod.Get, "/v1/account/device-alias").ConfigureAwait(false);
        return DeviceAliasContract.ValidateResponse(node!);
    }

    /// <summary>Set, or pass an empty/absent value to clear, one terminal's local alias.</summary>
    public async Task<IReadOnlyList<DeviceAliasEntry>> SetDeviceAlias(string deviceId, string? alias)
    {
        // The device id is checked locally so a malformed id never reaches the server.
        if (!AccountRules.DeviceId().IsMatch(deviceId))
        {
            throw new AccountDeviceContractException("invalid-device-alias-request", "电脑改名请求无效。");
        }
        // The alias is normalized before the body is built, so an empty or absent value takes the
        // clearing path.
        var node = await Request(HttpMethod.Post, "/v1/account/device-alias",
            DeviceAliasContract.RequestBody(deviceId, DeviceAliasContract.Normalize(alias))).ConfigureAwait(false);
        return DeviceAliasContract.ValidateResponse(node!);
    }

    /// <summary>
    /// Account-visible terminals via the /devices <c>directory</c> model. The response must hold
    /// exactly <c>schemaVersion</c> 1 and <c>directory</c>.
    /// </summary>
    public async Task<JsonObject> DeviceDirectory()
    {
        var node = await Request(HttpMethod.Get, "/v1/account/devices").ConfigureAwait(false);
        // Exact key matching means one extra top-level key rejects the whole response.
        if (node is not JsonObject root || !JsJson.HasExactKeys(root, "schemaVersion", "directory")
                                        || JsJson.Num(root["schemaVersion"]) != 1)
        {
            throw new AccountDeviceContractException("invalid-account-provider-response", "账号设备目录响应结构无效。");
        }
        return AccountDeviceContract.ValidateDirectory(root["directory"]);
    }

    /// <summary>
    /// Returns the node, or null for a 204 reply. Any failure still present after at most two
    /// attempts becomes a LoginDeviceRequestException carrying that failure.
    /// </summary>
    private async Task<JsonNode?> Request(
        HttpMethod method,
        string path,
        JsonObject? body = null)
    {
        var first = await Send(method, path, body, forceToken: false).ConfigureAwait(false);
        if (first.Failure is null) return first.Node;
        // Only this code triggers the second attempt, which forces a fresh device token. Any
        // failure on the retry is thrown without a third attempt.
        if (first.Failure.Code == "account-device-auth-invalid")
        {
            var retry = await Send(method, path, body, forceToken: true).ConfigureAwait(false);
            if (retry.Failure is null) return retry.Node;
            throw new LoginDeviceRequestException(retry.Failure, "登录设备请求未完成。");
        }
        throw new LoginDeviceRequestException(first.Failure, "登录设备请求未完成。");
    }

    private async Task<(JsonNode? Node, LoginDeviceFailure? Failure)> Send(
        HttpMethod method,
        string path,
        JsonObject? body,
        bool forceToken)
    {
        // Missing owner credentials or device identity throw before any network call, on the retry
        // as well.
        var owner = await accessToken().ConfigureAwait(false);
        if (!AccountRules.OwnerToken(owner))
            throw new AccountDeviceContractException("account-auth-required", "账号登录已失效，请重新登录。");
        var deviceId = await device.DeviceId().ConfigureAwait(false);
        if (deviceId is null || !AccountRules.DeviceId().IsMatch(deviceId))
            throw new AccountDeviceContractException(
                "account-local-device-identity-unavailable", "当前设备身份不可用。");
        // With forceToken true the provider is asked for a fresh token; a null token just leaves
        // the device-access header off.
        var devToken = await device.AccessToken(forceToken).ConfigureAwait(false);
        var headers = new Dictionary<string, string>
        {
            ["Accept"] = "application/json",
            ["Authorization"] = "Bearer " + owner,
            ["X-Prirovia-Device-Id"] = deviceId
        };
        if (devToken is not null)
        {
            headers["X-Prirovia-Device-Access"] = devToken;
        }
        try
        {
            // No cancellation token is passed; only timeoutMs bounds the call.
            var response = await AccountFetch.SendJson(
                http,
                method,
                baseUrl + path,
                headers,
                body,
                timeoutMs,
                default).ConfigureAwait(false);
            // Fail closed on an oversized body before any node parsing.
            var text = response.Text();
            // The limit counts characters of the decoded text, 4,194,304 of them, and applies to
            // error bodies too.
            if (text.Length > 4 * 1024 * 1024)
                throw new AccountDeviceContractException(
                    "login-device-response-too-large", "账号服务响应超过安全上限。");
            if (!response.Ok)
            {
                var failure = LoginDevicesContract.ParseFailure(response.Status, text);
                // The local device identity is cleared before the failure is returned. Because the
                // code differs from the auth-invalid one, Request throws without retrying.
                if (failure.Code == "account-device-removed")
                {
                    device.Clear();
                }
                return (null, failure);
            }
            // An empty success returns neither a node nor a failure; this is the result
            // ClearVerification relies on.
            if (response.Status == 204)
            {
                return (null, null);
            }
            // The text is re-encoded to UTF-8 bytes because TryParse takes bytes.
            if (!Prirovia.Desktop.Protocol.JsJson.TryParse(System.Text.Encoding.UTF8.GetBytes(text), out var node))
                throw new AccountDeviceContractException("invalid-login-devices-response", "账号服务响应不是有效 JSON。");
            return (node, null);
        }
        catch (AccountDeviceContractException)
        {
            // Contract exceptions, including the size-limit one, pass through unchanged so the
            // catch-all below cannot relabel them as network failures.
            throw;
        }
        catch (AccountFetch.TimeoutException)
        {
            // A timeout is reported under its own code, though with the same message as a network
            // failure.
            throw new AccountDeviceContractException(
                "login-device-timeout", "网络不可用，请稍后重试。");
        }
        catch
        {
            // Every other exception from sending or reading becomes this single network-failed
            // code.
            throw new AccountDeviceContractException(
                "login-device-network-failed", "网络不可用，请稍后重试。");
        }
    }
}

/// <summary>One grouped bucket of connection records, already in display order.</summary>
public sealed record ConnectionRecordGroup(
    string Label,
    IReadOnlyList<ConnectionRecordRow> Rows);

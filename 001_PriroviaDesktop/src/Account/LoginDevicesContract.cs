/*
 * Validates what the account login-device routes send back and builds the request bodies sent to
 * them. Each Validate method checks a parsed JSON node against one fixed shape and either returns
 * a new JsonObject or throws the AccountDeviceContractException made by Fail, which carries a
 * contract code and a Chinese user-facing message. ValidateRemoveResult reuses ValidateList, which
 * runs ValidateVerificationState on the verification block and ValidateView on every row, so one
 * bad row rejects the whole response. ParseFailure handles raw error bodies instead: it starts
 * from a code derived from the HTTP status and replaces it only when the body holds a
 * schemaVersion-1 error. Route paths, header names and code limits are shared constants.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// HTTP contract of the account login-device routes: list, send the SMS code, confirm it,
/// remove, plus the error classification and the failure parse a controller needs.
/// </summary>
public static partial class LoginDevicesContract
{
    /// <summary>
    /// The service error codes a login-device request can fail with; IsErrorCode tests membership
    /// in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> ErrorCodes =
    [
        "account-device-auth-required",
        "account-device-auth-invalid",
        "account-device-removed",
        "account-device-mismatch",
        "account-phone-unavailable",
        "login-device-verification-required",
        "login-device-verification-rejected",
        "login-device-verification-expired",
        "login-device-verification-rate-limited",
        "login-device-verification-unavailable",
        "login-device-self-removal",
        "login-device-unavailable",
        "invalid-login-device-request",
        "login-device-phone-required",
        "login-device-phone-mismatch",
    ];

    /// <summary>
    /// Holds an HTTP status for each of the fifteen codes in ErrorCodes, so the two collections
    /// must be edited together.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> HttpStatus = new Dictionary<string, int>
    {
        ["account-device-auth-required"] = 401,
        ["account-device-auth-invalid"] = 401,
        ["account-device-removed"] = 403,
        ["account-device-mismatch"] = 403,
        ["account-phone-unavailable"] = 404,
        ["login-device-verification-required"] = 403,
        ["login-device-verification-rejected"] = 400,
        ["login-device-verification-expired"] = 410,
        ["login-device-verification-rate-limited"] = 429,
        ["login-device-verification-unavailable"] = 503,
        ["login-device-self-removal"] = 400,
        ["login-device-unavailable"] = 404,
        ["invalid-login-device-request"] = 400,
        ["login-device-phone-required"] = 400,
        ["login-device-phone-mismatch"] = 400,
    };

    /// <summary>
    /// Allowed values for a row's platform; Array.IndexOf compares exactly, so "Windows" with a
    /// capital letter is rejected.
    /// </summary>
    private static readonly string[] Platforms =
        ["windows", "macos", "linux", "unknown", "android", "ios", "harmonyos"];
    /// <summary>
    /// Unlike FormFactors below, a row's kind has no "unknown" value.
    /// </summary>
    private static readonly string[] Kinds = ["phone", "tablet", "desktop"];
    private static readonly string[] FormFactors = ["phone", "tablet", "desktop", "unknown"];

    /// <summary>
    /// Accepts a masked +86 number such as "+86138****0000". The \z anchor, unlike $, also rejects
    /// a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^\+86[0-9]{3}\*{4}[0-9]{4}\z")]
    private static partial Regex MaskedPhone();

    /// <summary>
    /// Exactly six ASCII digits, used by ConfirmBody; \z makes "123456\n" fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{6}\z")]
    private static partial Regex Code6();

    /// <summary>
    /// Builds the exception without throwing it, so every caller writes throw Fail(...).
    /// </summary>
    private static AccountDeviceContractException Fail(string code, string message) =>
        new(code, message);

    /// <summary>
    /// Null is false; otherwise an exact, case-sensitive lookup in ErrorCodes.
    /// </summary>
    public static bool IsErrorCode(string? value) =>
        value is not null && ErrorCodes.Contains(value);

    /// <summary>The contract's boundedText: a bounded string that is trimmed, control-free,
    /// and free of the line/paragraph separators.</summary>
    public static bool BoundedText(JsonNode? node, int maximum)
    {
        var text = JsJson.Str(node);
        // Empty text fails, and Length counts UTF-16 units, so a limit of 64 admits fewer than 64
        // characters outside the Basic Multilingual Plane. Example: " Mac" fails JsTrimmed because
        // of its leading space.
        return text is { Length: > 0 }
            && text.Length <= maximum
            && JsTrimmed(text)
            && !AccountRules.Control().IsMatch(text)
            && !text.Contains('\u2028')
            && !text.Contains('\u2029');
    }

    /// <summary>True when the text has no leading or trailing JS whitespace.</summary>
    public static bool JsTrimmed(string text) =>
        text.Length == 0
        || (!IsJsSpace(text[0]) && !IsJsSpace(text[^1]));

    /// <summary>
    /// Covers the whitespace JavaScript's trim removes: tab through carriage return, space,
    /// no-break space, ogham space mark, U+2000–U+200A, the line and paragraph separators, narrow
    /// no-break space, medium mathematical space, ideographic space and the byte order mark.
    /// </summary>
    public static bool IsJsSpace(char c) => c switch
    {
        '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or
        '\u00a0' or '\u1680' or '\u2028' or '\u2029' or
        '\u202f' or '\u205f' or '\u3000' or '\ufeff' => true,
        _ => c is >= '\u2000' and <= '\u200a',
    };

    public static JsonObject ValidateClientInfo(JsonNode? value)
    {
        // osVersion and model may be JSON null, while formFactor must be one of FormFactors.
        if (value is JsonObject obj && JsJson.HasExactKeys(obj, ["formFactor", "osVersion", "model"])
            && Array.IndexOf(FormFactors, JsJson.Str(obj["formFactor"])) >= 0
            && (obj["osVersion"] is null || BoundedText(obj["osVersion"], 32))
            && (obj["model"] is null || BoundedText(obj["model"], 64)))
        {
            // Rebuilt from Str values, so the result shares no nodes with the input.
            return new JsonObject
            {
                ["formFactor"] = JsJson.Str(obj["formFactor"]),
                ["osVersion"] = JsJson.Str(obj["osVersion"]),
                ["model"] = JsJson.Str(obj["model"]),
            };
        }
        // This code is not listed in ErrorCodes.
        throw Fail("invalid-account-device-client-info", "设备描述信息无效。");
    }

    public static JsonObject ValidateRemovalNotice(JsonNode? value)
    {
        // removedAt must pass IsIso and byDisplayName is bounded text of at most 64 units;
        // ParseFailure catches this exception and drops the notice.
        if (value is not JsonObject obj
            || !JsJson.HasExactKeys(obj, ["removedAt", "byDisplayName"])
            || !AccountRules.IsIso(obj["removedAt"])
            || !BoundedText(obj["byDisplayName"], 64))
            throw Fail("invalid-account-device-removal", "设备删除信息无效。");
        return new JsonObject
        {
            ["removedAt"] = JsJson.Str(obj["removedAt"]),
            ["byDisplayName"] = JsJson.Str(obj["byDisplayName"]),
        };
    }

    private static JsonObject ValidateVerificationState(JsonNode? value)
    {
        // verifiedUntil may be null; when present it must pass IsIso.
        if (value is not JsonObject obj
            || !JsJson.HasExactKeys(obj, ["verifiedUntil"])
            || (obj["verifiedUntil"] is not null && !AccountRules.IsIso(obj["verifiedUntil"])))
            throw Fail("invalid-login-devices-response", "登录设备验证状态无效。");
        return new JsonObject { ["verifiedUntil"] = JsJson.Str(obj["verifiedUntil"]) };
    }

    /// <summary>Validated copy of one device row.</summary>
    private static JsonObject ValidateView(JsonNode? value)
    {
        // The last test rejects a row with hostBound true and hostDeviceId null; online, current
        // and hostBound must each yield a boolean from Bool.
        if (value is JsonObject obj
            && JsJson.HasExactKeys(obj, [
                "deviceId", "displayName", "kind", "platform", "osVersion", "appVersion",
                "online", "lastActiveAt", "claimedAt", "current", "hostDeviceId", "hostBound"])
            && AccountRules.Test(AccountRules.DeviceId(), obj["deviceId"])
            && BoundedText(obj["displayName"], 64)
            && Array.IndexOf(Kinds, JsJson.Str(obj["kind"])) >= 0
            && Array.IndexOf(Platforms, JsJson.Str(obj["platform"])) >= 0
            && (obj["osVersion"] is null || BoundedText(obj["osVersion"], 32))
            && BoundedText(obj["appVersion"], 32)
            && JsJson.Bool(obj["online"]) is not null
            && (obj["lastActiveAt"] is null || AccountRules.IsIso(obj["lastActiveAt"]))
            && AccountRules.IsIso(obj["claimedAt"])
            && JsJson.Bool(obj["current"]) is not null
            && (obj["hostDeviceId"] is null || AccountRules.Test(AccountRules.DeviceId(), obj["hostDeviceId"]))
            && JsJson.Bool(obj["hostBound"]) is { } hostBound
            && !(obj["hostDeviceId"] is null && hostBound))
        {
            // A deep clone, so later edits to the returned row cannot reach the caller's document.
            return (JsonObject)obj.DeepClone();
        }
        throw Fail("invalid-login-devices-response", "登录设备记录无效。");
    }

    public static JsonObject ValidateList(JsonNode? value)
    {
        // At most 1000 rows, and schemaVersion must equal the number 1.
        if (value is not JsonObject obj
            || !JsJson.HasExactKeys(obj, ["schemaVersion", "accountId", "generatedAt", "currentDeviceId",
                "verification", "devices"])
            || JsJson.Num(obj["schemaVersion"]) != 1
            || !AccountRules.Test(AccountRules.AccountId(), obj["accountId"])
            || !AccountRules.IsIso(obj["generatedAt"])
            || !AccountRules.Test(AccountRules.DeviceId(), obj["currentDeviceId"])
            || obj["devices"] is not JsonArray devices
            || devices.Count > 1000)
            throw Fail("invalid-login-devices-response", "登录设备列表无效。");
        // The verification block is checked before any row, and a failure in it throws the same
        // list code.
        var verification = ValidateVerificationState(obj["verification"]);
        // ToList validates every row at once and throws at the first bad one.
        var validatedDevices = devices.Select(ValidateView).ToList();
        // One set holds device ids and host ids together. Example: row A {deviceId "d1",
        // hostDeviceId "h1"} then row B {deviceId "h1"} throws, since "h1" was already added; a
        // row whose hostDeviceId equals its own deviceId passes because of the != test.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var device in validatedDevices)
        {
            // The null-forgiving operator rests on ValidateView having matched deviceId against
            // the DeviceId pattern.
            var deviceId = JsJson.Str(device["deviceId"])!;
            var hostDeviceId = JsJson.Str(device["hostDeviceId"]);
            if (identifiers.Contains(deviceId)
                || (hostDeviceId is not null && hostDeviceId != deviceId && identifiers.Contains(hostDeviceId)))
                throw Fail("invalid-login-devices-response", "登录设备列表包含重复设备。");
            identifiers.Add(deviceId);
            if (hostDeviceId is not null) identifiers.Add(hostDeviceId);
        }
        // Exactly one row may be marked current, and its deviceId must equal the top-level
        // currentDeviceId.
        var currents = validatedDevices.Where(device => JsJson.Bool(device["current"]) is true).ToList();
        if (currents.Count != 1
            || JsJson.Str(currents[0]["deviceId"]) != JsJson.Str(obj["currentDeviceId"]))
            throw Fail("invalid-login-devices-response", "登录设备列表的当前设备无效。");
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["accountId"] = JsJson.Str(obj["accountId"]),
            ["generatedAt"] = JsJson.Str(obj["generatedAt"]),
            ["currentDeviceId"] = JsJson.Str(obj["currentDeviceId"]),
            ["verification"] = verification,
            ["devices"] = new JsonArray(validatedDevices.ToArray()),
        };
    }

    /// <summary>Validated copy of the schemaVersion-1 SMS-send response.</summary>
    public static JsonObject ValidateSendResult(JsonNode? value)
    {
        // resendAfterSeconds must be an integer from 1 to 3600 and codeTtlSeconds an integer from
        // 30 to 3600; the IsSafeInteger tests come first, so null numbers fail before the range
        // tests.
        if (value is not JsonObject obj
            || !JsJson.HasExactKeys(obj, ["schemaVersion", "maskedPhone", "resendAfterSeconds", "codeTtlSeconds"])
            || JsJson.Num(obj["schemaVersion"]) != 1
            || !AccountRules.Test(MaskedPhone(), obj["maskedPhone"])
            || !JsJson.IsSafeInteger(JsJson.Num(obj["resendAfterSeconds"]))
            || JsJson.Num(obj["resendAfterSeconds"]) is < 1d or > 3600d
            || !JsJson.IsSafeInteger(JsJson.Num(obj["codeTtlSeconds"]))
            || JsJson.Num(obj["codeTtlSeconds"]) is < 30d or > 3600d)
            throw Fail("invalid-login-device-verification-response", "验证码发送结果无效。");
        // Cloned whole, so the numbers keep the form the service sent.
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>Validated copy of the schemaVersion-1 confirmation response.</summary>
    public static JsonObject ValidateConfirmResult(JsonNode? value)
    {
        // verifiedUntil must pass IsIso; null is not allowed here, unlike in the list's
        // verification block.
        if (value is not JsonObject obj
            || !JsJson.HasExactKeys(obj, ["schemaVersion", "verifiedUntil"])
            || JsJson.Num(obj["schemaVersion"]) != 1
            || !AccountRules.IsIso(obj["verifiedUntil"]))
            throw Fail("invalid-login-device-verification-response", "手机号验证结果无效。");
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["verifiedUntil"] = JsJson.Str(obj["verifiedUntil"]),
        };
    }

    /// <summary>Validated copy of the schemaVersion-1 remove response: the removed device ids
    /// and the fresh login-device list.</summary>
    public static JsonObject ValidateRemoveResult(JsonNode? value)
    {
        // At most two removed ids, each matching DeviceId and all distinct. A bad nested list
        // throws ValidateList's own invalid-login-devices-response code rather than the
        // remove-response code.
        if (value is JsonObject obj
            && JsJson.HasExactKeys(obj, ["schemaVersion", "removedDeviceIds", "loginDevices"])
            && JsJson.Num(obj["schemaVersion"]) == 1
            && obj["removedDeviceIds"] is JsonArray removedDeviceIds
            && removedDeviceIds.Count <= 2
            && removedDeviceIds.All(id => AccountRules.Test(AccountRules.DeviceId(), id))
            && AccountRules.Distinct(removedDeviceIds))
        {
            return new JsonObject
            {
                ["schemaVersion"] = 1,
                ["removedDeviceIds"] = removedDeviceIds.DeepClone(),
                ["loginDevices"] = ValidateList(obj["loginDevices"]),
            };
        }
        throw Fail("invalid-login-device-remove-response", "删除设备结果无效。");
    }

    /// <summary>
    /// Checks the code before any request is sent: "12345" or "1234567" throws
    /// invalid-login-device-request.
    /// </summary>
    public static JsonObject ConfirmBody(string? code)
    {
        if (code is null || !Code6().IsMatch(code))
            throw Fail("invalid-login-device-request", "请输入 6 位短信验证码。");
        return new JsonObject { ["schemaVersion"] = 1, ["code"] = code };
    }

    public static JsonObject RemoveBody(string? deviceId)
    {
        // Uses the same DeviceId pattern that ValidateView applies to returned rows.
        if (deviceId is null || !AccountRules.DeviceId().IsMatch(deviceId))
            throw Fail("invalid-login-device-request", "要删除的设备无效。");
        return new JsonObject { ["schemaVersion"] = 1, ["deviceId"] = deviceId };
    }

    public const string DeviceAccessHeader = "X-Prirovia-Device-Access";
    public const string DeviceIdHeader = "X-Prirovia-Device-Id";
    public const string AccountDevicesPath = "/v1/account/devices";
    /// <summary>
    /// The verification and remove paths below are built on this one, for example RemovePath is
    /// "/v1/account/login-devices/remove".
    /// </summary>
    public const string ListPath = "/v1/account/login-devices";
    public const string SendVerificationPath = ListPath + "/verification/send";
    public const string ConfirmVerificationPath = ListPath + "/verification/confirm";
    public const string RemovePath = ListPath + "/remove";
    public const string VerificationPath = ListPath + "/verification";
    public const string RetiredAccountHostRemovePath = "/v1/account/hosts/remove";

    /// <summary>
    /// 600000 milliseconds is ten minutes.
    /// </summary>
    public const double VerificationWindowMs = 600000;

    public const int CodeTtlSeconds = 300;
    public const int ResendAfterSeconds = 60;
    /// <summary>
    /// The 0–5 range ParseFailure accepts for attemptsLeft matches this value.
    /// </summary>
    public const int MaxCodeAttempts = 5;
    public const int MaxSendsPerHour = 5;

    /// <summary>Typed failure of a login-device request: a status-derived fallback code, replaced
    /// by the body's service error code, removal notice, attempts left and retry delay when the
    /// body carries a valid schemaVersion-1 error.</summary>
    public static LoginDeviceFailure ParseFailure(int status, string raw)
    {
        // Example: 503 gives "login-device-service-unavailable" and 404 gives
        // "account-operation-http-404"; none of these fallback codes appear in ErrorCodes.
        var fallback = status switch
        {
            429 => "login-device-verification-rate-limited",
            401 => "account-auth-required",
            _ when status >= 500 => "login-device-service-unavailable",
            _ => $"account-operation-http-{status}",
        };
        var device = new LoginDeviceFailure(status, fallback, null, null, null);
        // A body that does not parse keeps the fallback code and null extras.
        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(raw), out var document))
            return device;
        // Requires a schemaVersion-1 envelope holding an "error" object.
        if (document is not JsonObject obj || JsJson.Num(obj["schemaVersion"]) != 1
            || obj["error"] is not JsonObject inner)
            return device;
        var code = JsJson.Str(inner["code"]);
        // A code that fails ServiceCode keeps the fallback even though the body parsed.
        if (code is null || !AccountRules.ServiceCode().IsMatch(code))
            return device;
        JsonObject? removal = null;
        // The notice is read only for account-device-removed; an invalid notice is dropped and the
        // failure is still returned.
        if (code == "account-device-removed" && inner.ContainsKey("removal") && inner["removal"] is not null)
        {
            try { removal = ValidateRemovalNotice(inner["removal"]); }
            catch (AccountDeviceContractException) { removal = null; }
        }
        // attemptsLeft must be a safe integer from 0 to 5 and retryAfterSeconds one from 1 to
        // 3600; anything else, such as 2.5 or 0 seconds, becomes null.
        var attempts = JsJson.Num(inner["attemptsLeft"]);
        var retry = JsJson.Num(inner["retryAfterSeconds"]);
        return new LoginDeviceFailure(
            status,
            code,
            removal,
            JsJson.IsSafeInteger(attempts) && attempts >= 0 && attempts <= 5 ? (int)attempts!.Value : null,
            JsJson.IsSafeInteger(retry) && retry >= 1 && retry <= 3600 ? (int)retry!.Value : null);
    }
}

/*
 * Plans and presents host-side authorization decisions for account-based remote access requests.
 * PlanDecision validates the request at the decision time, then maps one of four decision kinds to
 * the capabilities, flag, mode and expiry held in an AccountHostAuthorizationDecisionPlan.
 * ValidateRelationship checks a stored long-term authorization record, first its shape and then
 * its time and capability bounds. RequestViewModel turns a validated request into display fields,
 * mapping capability ids to Chinese labels and formatting the request time with ZhCnLocaleString.
 * Request validation itself is delegated to AccountHostAuthorization.ValidateRequest, and this
 * class's own failures throw AccountDeviceContractException.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Authorization;

public static partial class AccountHostAuthorizationHostProtocol {
    /// <summary>
    /// Accepted controllerPlatform values for relationships, matched by exact string equality.
    /// </summary>
    static readonly string[] Platforms = ["windows", "macos", "linux", "unknown", "android", "ios", "harmonyos"];
    /// <summary>
    /// Decision kinds accepted by PlanDecision, compared ordinally.
    /// </summary>
    static readonly string[] Kinds = ["allow-once", "always-allow", "view-only", "reject"];
    /// <summary>
    /// Display labels keyed by capability id. RequestViewModel shows any id missing from this map
    /// as its raw id.
    /// </summary>
    static readonly Dictionary<string, string> CapabilityLabels = new(StringComparer.Ordinal) {
        ["visual.view"] = "查看画面",
        ["input.control"] = "键盘与鼠标",
        ["clipboard.read"] = "读取剪贴板",
        ["clipboard.write"] = "写入剪贴板",
        ["audio.microphone"] = "麦克风输入",
        ["system.restart"] = "重启电脑",
        ["system.shutdown"] = "关闭电脑",
        ["system.sleep"] = "让电脑睡眠",
        ["system.wake"] = "代发开机信号",
        ["window.close"] = "关闭远程画面",
        ["workspace.read"] = "读取授权文件",
        ["workspace.write"] = "修改授权文件",
        ["transfer.upload"] = "发送文件",
        ["transfer.download"] = "接收文件",
        ["agent.fixedActions"] = "运行固定操作",
        ["terminal.pty"] = "使用受限终端",
        ["runtime.stopOwned"] = "停止本次运行",
        ["handoff.generate"] = "生成交接摘要"
    };

    /// <summary>
    /// Authorization ids are "authorization_" followed by 8 to 80 letters, digits, '_' or '-',
    /// anchored with \z.
    /// </summary>
    [GeneratedRegex("^authorization_[A-Za-z0-9_-]{8,80}\\z")]
    private static partial Regex AuthorizationId();

    static AccountDeviceContractException Fail(string code, string message) {
        return new AccountDeviceContractException(code, message);
    }

    /// <summary>
    /// Returns true only when the node is an array that holds a string equal to value. A null or
    /// non-array node yields false. HostBindingApprovalProtocol also uses this for role checks.
    /// </summary>
    internal static bool Includes(JsonNode? array, string value) {
        return array is JsonArray values && values.Any(item => JsJson.Str(item) == value);
    }

    /// <summary>
    /// Needs an array that is non-empty unless allowEmpty is set, holds distinct items and is no
    /// longer than the active capability list. Every item must also pass
    /// RemoteCapabilityPolicy.IsActive.
    /// </summary>
    static bool Capabilities(JsonNode? node, bool allowEmpty = false) {
        return node is JsonArray values && (allowEmpty || values.Count > 0) && values.Count <= RemoteCapabilityPolicy.ActiveProductRemoteCapabilities.Length && AccountRules.Distinct(values) && values.All(RemoteCapabilityPolicy.IsActive);
    }

    public static AccountHostAuthorizationDecisionPlan PlanDecision(JsonNode? requestValue, string kind, double decidedAtMs) {
        // The kind is checked before the request, so an unknown kind fails without validating the
        // request.
        if (!Kinds.Contains(kind, StringComparer.Ordinal)) {
            throw Fail("invalid-host-authorization-decision", "Host 授权决定无效。");
        }
        var request = AccountHostAuthorization.ValidateRequest(requestValue, decidedAtMs);
        // decidedAt is never earlier than requestedAt. If the clock reads two seconds before the
        // request's requestedAt, decidedAt is set to requestedAt.
        var decidedAt = JsDate.ToIsoString(Math.Max(decidedAtMs, JsDate.Parse(JsJson.Str(request["requestedAt"]))));
        if (kind == "reject") {
            // A rejection carries no capabilities, a false flag and null mode and expiry.
            return new AccountHostAuthorizationDecisionPlan(request, kind, decidedAt, [], false, null, null);
        }
        var viewOnly = kind == "view-only";
        // View-only narrows the grant to "visual.view" whatever was requested. Other kinds keep
        // the requested list in its order.
        var requestedCapabilities = viewOnly
            ? ["visual.view"]
            : ((JsonArray)request["requestedCapabilities"]!).Select(item => JsJson.Str(item)).ToList();
        // The flag is true for always-allow and view-only. The mode is "view-only", "control" for
        // always-allow, or null for allow-once. The expiry is the raw decidedAtMs plus 900000 ms
        // (15 minutes), not the clamped decidedAt.
        return new AccountHostAuthorizationDecisionPlan(
            request,
            kind,
            decidedAt,
            requestedCapabilities,
            kind == "always-allow" || viewOnly,
            viewOnly ? "view-only" : kind == "always-allow" ? "control" : null,
            JsDate.ToIsoString(decidedAtMs + 900000)
        );
    }

    /// <summary>
    /// Requires exactly the fourteen keys, SPKI base64 of 32 to 512 characters and mode "control"
    /// or "view-only". Capabilities must be valid and include "visual.view", and revokedAt must be
    /// an ISO time or JSON null.
    /// </summary>
    public static JsonObject ValidateRelationship(JsonNode? node) {
        if (node is not JsonObject value || !JsJson.HasExactKeys(value, ["schemaVersion", "authorizationId", "accountId", "accountDisplayName", "controllerDeviceId", "controllerDisplayName", "controllerPlatform", "controllerPublicKeySpkiBase64", "controllerPublicKeyFingerprintSha256", "mode", "capabilities", "createdAt", "updatedAt", "revokedAt"]) || JsJson.Num(value["schemaVersion"]) != 1 || !AccountRules.Test(AuthorizationId(), value["authorizationId"]) || !AccountRules.Test(AccountRules.AccountId(), value["accountId"]) || !AccountRules.BoundedText(value["accountDisplayName"], 64) || !AccountRules.Test(AccountRules.DeviceId(), value["controllerDeviceId"]) || !AccountRules.BoundedText(value["controllerDisplayName"], 64) || JsJson.Str(value["controllerPlatform"]) is not string platform || !Platforms.Contains(platform) || JsJson.Str(value["controllerPublicKeySpkiBase64"]) is not string spki || spki.Length is < 32 or > 512 || !AccountRules.Base64().IsMatch(spki) || !AccountRules.Test(AccountRules.Fingerprint(), value["controllerPublicKeyFingerprintSha256"]) || JsJson.Str(value["mode"]) is not ("control" or "view-only") || !Capabilities(value["capabilities"]) || !Includes(value["capabilities"], "visual.view") || !AccountRules.IsIso(value["createdAt"]) || !AccountRules.IsIso(value["updatedAt"]) || (!JsJson.IsNullProperty(value, "revokedAt") && !AccountRules.IsIso(value["revokedAt"]))) {
            throw Fail("invalid-host-authorization-relationship", "Host 长期授权关系无效。");
        }
        var createdAt = AccountRules.ParseTime(value["createdAt"]);
        var updatedAt = AccountRules.ParseTime(value["updatedAt"]);
        // A JSON null revokedAt reads as a C# null node, so revokedAt stays null.
        double? revokedAt = value["revokedAt"] is null ? null : AccountRules.ParseTime(value["revokedAt"]!);
        var capabilities = (JsonArray)value["capabilities"]!;
        // A comparison with a null double? is false, so an unrevoked record passes the revokedAt
        // check. View-only records must hold exactly ["visual.view"].
        if (updatedAt < createdAt || revokedAt < createdAt || (JsJson.Str(value["mode"]) == "view-only" && (capabilities.Count != 1 || JsJson.Str(capabilities[0]) != "visual.view"))) {
            throw Fail("invalid-host-authorization-relationship", "Host 长期授权关系的时间或能力边界无效。");
        }
        return (JsonObject)value.DeepClone();
    }

    public static JsonObject RequestViewModel(JsonNode? requestValue, double nowMs) {
        // The request is validated against nowMs; rendering does not proceed if validation throws.
        var request = AccountHostAuthorization.ValidateRequest(requestValue, nowMs);
        var controller = (JsonObject)request["controllerIdentity"]!;
        var labels = new JsonArray();
        foreach (JsonNode? capability in (JsonArray)request["requestedCapabilities"]!) {
            // Known capability ids get their label, and unknown ones appear as their raw id.
            labels.Add(CapabilityLabels.TryGetValue(JsJson.Str(capability)!, out var label) ? label : JsJson.Str(capability));
        }
        // The platform is upper-cased, so "macos" becomes "MACOS". The fingerprint label is its
        // first 10 characters.
        return new JsonObject {
            ["requestId"] = JsJson.Str(request["requestId"]),
            ["controllerName"] = JsJson.Str(controller["displayName"]),
            ["controllerPlatform"] = JsJson.Str(controller["platform"])!.ToUpperInvariant(),
            ["accountLabel"] = JsJson.Str(request["account"]!["displayName"]),
            ["fingerprintLabel"] = JsJson.Str(controller["publicKeyFingerprintSha256"])![..10],
            ["capabilityLabels"] = labels,
            ["requestedAtLabel"] = ZhCnLocaleString(AccountRules.ParseTime(request["requestedAt"])),
            ["originLabel"] = "账号请求"
        };
    }

    /// <summary>
    /// Floors to whole milliseconds and converts to the given zone, or the local zone when none is
    /// given. Month and day have no leading zero, while the 24-hour time is zero-padded.
    /// </summary>
    public static string ZhCnLocaleString(double timeMs, TimeZoneInfo? zone = null) {
        var date = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Floor(timeMs)), zone ?? TimeZoneInfo.Local);
        return date.ToString("yyyy/M/d HH:mm:ss", CultureInfo.InvariantCulture);
    }
}

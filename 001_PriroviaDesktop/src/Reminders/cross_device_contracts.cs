/*
 * Validates the JSON payloads that devices exchange for reminder encryption and program
 * notifications: key registrations, device directories, relay envelopes, policy updates, policies
 * and notification events. Each Validate method requires an exact key set, schema version 1 and
 * per-field shapes. On any failure it throws ReminderContractException with a fixed code;
 * otherwise it returns a detached deep clone. ValidateDirectory runs ValidateRegistration on every
 * row, and ValidatePolicy rebuilds the expected channel id through Channel. ReminderBinding.From
 * reads the string fields that ValidateRelayEnvelope requires.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

public static partial class ReminderContract
{
    public static readonly string[] Platforms =
        ["windows", "macos", "linux", "android", "ios", "harmonyos", "unknown"];

    /// <summary>
    /// One alphanumeric character plus 7 to 127 more gives 8 to 128 characters in total, matching
    /// the BoundedText bounds used with it. \z rejects a trailing newline, which $ would accept.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:-]{7,127}\z")]
    private static partial Regex DeviceIdPattern();
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]{7,127}\z")]
    private static partial Regex OpaqueIdPattern();
    /// <summary>
    /// Matches whole four-character groups with an optional padded final group; the pattern alone
    /// accepts an empty string, so ValidBase64 adds the minimum length.
    /// </summary>
    [GeneratedRegex(@"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?\z")]
    private static partial Regex Base64Pattern();
    /// <summary>
    /// 43 characters is the unpadded base64url length of a 32-byte value.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{43}\z")]
    private static partial Regex FingerprintPattern();
    /// <summary>
    /// "envelope_" is 9 characters, and ValidateRelayEnvelope also applies the 8 to 128 bounds, so
    /// the accepted suffix is 8 to 119 characters long.
    /// </summary>
    [GeneratedRegex(@"^envelope_[A-Za-z0-9_-]{8,120}\z")]
    private static partial Regex EnvelopeIdPattern();
    /// <summary>
    /// Covers C0 controls, DEL and C1 controls, so tab and newline are rejected too.
    /// </summary>
    [GeneratedRegex(@"[\u0000-\u001f\u007f-\u009f]")]
    private static partial Regex Controls();

    /// <summary>
    /// Succeeds only for a string whose UTF-16 length is within the inclusive range, which
    /// JsTrimmed accepts, and which has no control characters; for example " abcdefgh" passes the
    /// length check but fails the trim check.
    /// </summary>
    public static bool BoundedText(JsonNode? value, int minimum, int maximum)
    {
        var text = JsJson.Str(value);
        return text is not null && text.Length >= minimum && text.Length <= maximum &&
            JsTrimmed(text) && !Controls().IsMatch(text);
    }

    private static bool JsTrimmed(string text) => LoginDevicesContract.JsTrimmed(text);
    /// <summary>
    /// JsDate.Parse signals an unparseable date with NaN, and that is the only case rejected here.
    /// </summary>
    private static bool ValidIso(JsonNode? value) => JsJson.Str(value) is { } text &&
        !double.IsNaN(JsDate.Parse(text));

    /// <summary>
    /// Example: "QUJD" (length 4) passes, while "QUJ" fails the multiple-of-four check before the
    /// pattern runs.
    /// </summary>
    private static bool ValidBase64(JsonNode? value, int maximum) =>
        JsJson.Str(value) is { } text && text.Length >= 4 && text.Length <= maximum &&
        text.Length % 4 == 0 && Base64Pattern().IsMatch(text);

    public static JsonObject ValidateRegistration(JsonNode? value)
    {
        // BoundedText runs before the pattern, so the string is known to be non-null when the !
        // dereference happens.
        if (value is not JsonObject o || !JsJson.HasExactKeys(o,
                "schemaVersion", "deviceId", "platform", "publicKeyAlgorithm",
                "publicKeySpkiBase64", "publicKeyFingerprintSha256", "updatedAt") ||
            JsJson.Num(o["schemaVersion"]) != 1 || !BoundedText(o["deviceId"], 8, 128) ||
            !DeviceIdPattern().IsMatch(JsJson.Str(o["deviceId"])!) ||
            JsJson.Str(o["publicKeyAlgorithm"]) != "x25519" ||
            !Platforms.Contains(JsJson.JsString(o["platform"])) ||
            !ValidBase64(o["publicKeySpkiBase64"], 512) ||
            JsJson.Str(o["publicKeyFingerprintSha256"]) is not { } fingerprint ||
            !FingerprintPattern().IsMatch(fingerprint) || !ValidIso(o["updatedAt"]))
            throw new ReminderContractException("reminder-device-encryption-registration-invalid");
        return (JsonObject)o.DeepClone();
    }

    public static JsonObject ValidateDirectory(JsonNode? value)
    {
        if (value is not JsonObject o || !JsJson.HasExactKeys(o, "schemaVersion", "generatedAt", "devices") ||
            JsJson.Num(o["schemaVersion"]) != 1 || !ValidIso(o["generatedAt"]) ||
            o["devices"] is not JsonArray devices || devices.Count > 256)
            throw new ReminderContractException("reminder-device-encryption-directory-invalid");
        // A bad row throws the registration code, not the directory code.
        var rows = devices.Select(ValidateRegistration).ToList();
        // Ordinal comparison makes "Device01" and "device01" distinct ids, so only exact
        // duplicates are rejected.
        if (rows.Select(device => JsJson.Str(device["deviceId"])).Distinct(StringComparer.Ordinal).Count() != rows.Count)
            throw new ReminderContractException("reminder-device-encryption-directory-duplicate");
        // The result is rebuilt rather than cloned; the rows are already parentless clones, so
        // they can be placed in a new array.
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["generatedAt"] = JsJson.Str(o["generatedAt"]),
            ["devices"] = new JsonArray(rows.ToArray()),
        };
    }

    /// <summary>
    /// Expiry must be strictly after creation. At the 24-hour maximum, a lifetime of exactly
    /// 86,400,000 ms passes and one millisecond more fails.
    /// </summary>
    private static bool ValidEnvelopeTimes(string createdAt, string expiresAt, double maximumLifetimeMs)
    {
        var created = JsDate.Parse(createdAt);
        var expires = JsDate.Parse(expiresAt);
        return expires > created && expires - created <= maximumLifetimeMs;
    }

    public static JsonObject ValidateRelayEnvelope(JsonNode? value)
    {
        // Checks the keys and the envelope prefix first, so envelopeId is a bound string for the
        // checks that follow.
        if (value is not JsonObject o || !JsJson.HasExactKeys(o, "schemaVersion", "envelopeId",
                "sourceDeviceId", "targetDeviceId", "channelId", "ciphertextBase64",
                "ephemeralPublicKeySpkiBase64", "nonceBase64", "createdAt", "expiresAt",
                "idempotencyKey") || JsJson.Str(o["envelopeId"]) is not { } envelopeId ||
            !EnvelopeIdPattern().IsMatch(envelopeId))
            throw new ReminderContractException("reminder-relay-envelope-invalid");
        if (JsJson.Num(o["schemaVersion"]) != 1 || !BoundedText(o["envelopeId"], 8, 128) ||
            !OpaqueIdPattern().IsMatch(envelopeId) ||
            !BoundedText(o["sourceDeviceId"], 8, 128) ||
            !DeviceIdPattern().IsMatch(JsJson.Str(o["sourceDeviceId"])!) ||
            !BoundedText(o["targetDeviceId"], 8, 128) ||
            !DeviceIdPattern().IsMatch(JsJson.Str(o["targetDeviceId"])!) ||
            !BoundedText(o["channelId"], 8, 128) ||
            !OpaqueIdPattern().IsMatch(JsJson.Str(o["channelId"])!) ||
            !ValidBase64(o["ciphertextBase64"], 196_608) ||
            !ValidBase64(o["ephemeralPublicKeySpkiBase64"], 2048) ||
            !ValidBase64(o["nonceBase64"], 128) || !ValidIso(o["createdAt"]) ||
            !ValidIso(o["expiresAt"]) ||
            !ValidEnvelopeTimes(JsJson.Str(o["createdAt"])!, JsJson.Str(o["expiresAt"])!,
                86_400_000) ||
            !BoundedText(o["idempotencyKey"], 8, 128) ||
            !OpaqueIdPattern().IsMatch(JsJson.Str(o["idempotencyKey"])!))
            throw new ReminderContractException("reminder-relay-envelope-invalid");
        return (JsonObject)o.DeepClone();
    }
}

public static partial class ProgramNotificationContract
{
    /// <summary>
    /// IsProgramId and Channel compare against these two literals separately, so adding a program
    /// means changing all three places.
    /// </summary>
    public static readonly string[] ProgramIds = ["codex", "claude-code"];
    public const double PolicyLeaseMs = 45000;
    /// <summary>
    /// For claude-code events, ValidateEvent requires the title to equal one of these values
    /// exactly.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ClaudeCodeTitles =
        new Dictionary<string, string>
        {
            ["turn-complete"] = "已完成本轮",
            ["turn-failed"] = "本轮未正常结束",
            ["needs-approval"] = "需要你的确认",
            ["awaiting-input"] = "正在等待你的输入",
        };
    /// <summary>
    /// Returns the same dictionary instance, not a copy.
    /// </summary>
    public static IReadOnlyDictionary<string, string> AgentTitles => ClaudeCodeTitles;

    /// <summary>
    /// Accepts only lowercase version-4 UUIDs with variant 8, 9, a or b; uppercase input fails.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z")]
    public static partial Regex Uuid();
    [GeneratedRegex(@"^device_[A-Za-z0-9_-]{8,80}\z")]
    private static partial Regex Device();
    /// <summary>
    /// Requires exactly 32 lowercase hex digits after the prefix.
    /// </summary>
    [GeneratedRegex(@"^notification_[0-9a-f]{32}\z")]
    private static partial Regex EventId();
    /// <summary>
    /// Unlike Controls, this allows tab, newline and carriage return in notification text.
    /// </summary>
    [GeneratedRegex(@"[\u0000\u000b\u000c\u007f-\u009f]")]
    public static partial Regex ForbiddenContent();

    public static bool IsProgramId(JsonNode? value) =>
        JsJson.Str(value) is "codex" or "claude-code";

    private static bool Iso(JsonNode? value) => AccountRules.IsIso(value);

    /// <summary>
    /// Example: "codex" with revision "123e4567-e89b-42d3-a456-426614174000" yields
    /// "program_codex_123e4567e89b42d3a456426614174000".
    /// </summary>
    public static string Channel(string programId, string revision)
    {
        if (programId is not ("codex" or "claude-code") || !Uuid().IsMatch(revision))
            throw new ReminderContractException("program-policy-invalid");
        return "program_" + programId + "_" + revision.Replace("-", "", StringComparison.Ordinal);
    }

    public static JsonObject ValidatePolicyUpdate(JsonNode? value)
    {
        // expectedRevision may be JSON null; any other value must be a valid UUID string.
        if (value is not JsonObject o || !JsJson.HasExactKeys(o, "schemaVersion", "programId", "revision",
                "expectedRevision", "enabled") || JsJson.Num(o["schemaVersion"]) != 1 ||
            !IsProgramId(o["programId"]) || JsJson.Str(o["revision"]) is not { } revision ||
            !Uuid().IsMatch(revision) || JsJson.Bool(o["enabled"]) is null ||
            (o["expectedRevision"] is not null &&
             (JsJson.Str(o["expectedRevision"]) is not { } expected || !Uuid().IsMatch(expected))))
            throw new ReminderContractException("program-policy-update-invalid");
        return (JsonObject)o.DeepClone();
    }

    public static JsonObject ValidatePolicy(JsonNode? value)
    {
        // Channel is reached only after programId and revision have passed, so its own throw
        // cannot fire here; a mismatched channelId fails the equality instead.
        if (value is not JsonObject o || !JsJson.HasExactKeys(o, "schemaVersion", "sourceDeviceId",
                "programId", "revision", "enabled", "channelId", "expiresAt") ||
            JsJson.Num(o["schemaVersion"]) != 1 || !IsProgramId(o["programId"]) ||
            JsJson.Str(o["sourceDeviceId"]) is not { } source || !Device().IsMatch(source) ||
            JsJson.Str(o["revision"]) is not { } revision || !Uuid().IsMatch(revision) ||
            JsJson.Bool(o["enabled"]) is null || !Iso(o["expiresAt"]) ||
            JsJson.Str(o["channelId"]) != Channel(JsJson.Str(o["programId"])!, revision))
            throw new ReminderContractException("program-policy-invalid");
        return (JsonObject)o.DeepClone();
    }

    public static JsonObject ValidateEvent(JsonNode? value)
    {
        // A null body concatenates as empty in the forbidden-content check. Claude-code events
        // additionally need a null body and a title from ClaudeCodeTitles.
        if (value is not JsonObject o || !JsJson.HasExactKeys(o, "schemaVersion", "kind",
                "eventId", "programId", "policyRevision", "title", "body", "occurredAt") ||
            JsJson.Num(o["schemaVersion"]) != 1 || JsJson.Str(o["kind"]) != "program-notification" ||
            !IsProgramId(o["programId"]) || JsJson.Str(o["eventId"]) is not { } eventId ||
            !EventId().IsMatch(eventId) || JsJson.Str(o["policyRevision"]) is not { } revision ||
            !Uuid().IsMatch(revision) || !Iso(o["occurredAt"]) ||
            JsJson.Str(o["title"]) is not { } title || title.Length is < 1 or > 160 ||
            (o["body"] is not null && (JsJson.Str(o["body"]) is not { } body || body.Length > 4000)) ||
            ForbiddenContent().IsMatch(title + JsJson.Str(o["body"])) ||
            (JsJson.Str(o["programId"]) == "claude-code" &&
             (o["body"] is not null || !ClaudeCodeTitles.Values.Contains(title))))
            throw new ReminderContractException("program-event-invalid");
        return (JsonObject)o.DeepClone();
    }
}

public sealed record ReminderBinding(string EnvelopeId, string SourceDeviceId,
    string TargetDeviceId, string ChannelId, string CreatedAt, string ExpiresAt,
    string IdempotencyKey, string? AccountId = null, string? HostDeviceId = null,
    string? SessionEpoch = null)
{
    /// <summary>
    /// Fills only the envelope fields, leaving AccountId, HostDeviceId and SessionEpoch null. Pass
    /// an object already accepted by ValidateRelayEnvelope, or the ! operators may let nulls into
    /// non-nullable fields.
    /// </summary>
    public static ReminderBinding From(JsonObject value) =>
        new(JsJson.Str(value["envelopeId"])!, JsJson.Str(value["sourceDeviceId"])!,
            JsJson.Str(value["targetDeviceId"])!, JsJson.Str(value["channelId"])!,
            JsJson.Str(value["createdAt"])!, JsJson.Str(value["expiresAt"])!,
            JsJson.Str(value["idempotencyKey"])!);
}

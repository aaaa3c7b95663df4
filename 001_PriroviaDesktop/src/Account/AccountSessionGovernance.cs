/*
 * Validates a JSON envelope for a stored account session secret and builds an
 * AccountSessionSecretRecord from it, throwing AccountDeviceContractException at the first failing
 * stage. The stages run in order: exact key set, prirovia-only fields, per-field formats, then
 * time ordering. A schemaVersion of 2 selects the prirovia key set and adds its credential fields
 * to the result; otherwise version 1 is required. The record overload goes through ToJson, so
 * in-memory records face the same checks.
 */
using Prirovia.Desktop.Protocol;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Account;

using System.Text.Json.Nodes;

public static partial class AccountSessionGovernance
{
    /// <summary>
    /// The literal session_ prefix, then 8 to 128 letters, digits, underscores or hyphens; \z
    /// anchors the true end, so a trailing newline fails.
    /// </summary>
    [GeneratedRegex(@"^session_[A-Za-z0-9_-]{8,128}\z")]
    private static partial Regex SessionIdPattern();

    /// <summary>
    /// A lowercase letter followed by 1 to 63 lowercase letters, digits or hyphens, so 2 to 64
    /// characters in all.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9-]{1,63}\z")]
    internal static partial Regex ProviderIdPattern();

    public static AccountSessionSecretRecord Validate(JsonNode? value)
    {
        // A prirovia credential is marked by `"schemaVersion": 2` and carries the
        // extra credential keys; everything else about the schema is unchanged.
        var priroviaCredential = value is JsonObject marker &&
            JsJson.Num(marker["schemaVersion"]) == AccountSessionSecretRecord.PriroviaSchemaVersion;

        // The key set must match the chosen schema's list exactly, so an extra or missing key
        // fails before any value is inspected.
        if (value is not JsonObject o || !JsJson.HasExactKeys(o,
            priroviaCredential
                ? ["schemaVersion", "providerId", "accountId", "sessionId", "refreshCredential", "issuedAt", "refreshAfter", "expiresAt", "updatedAt",
                   "credentialKind", "issuedVia", "maskedPhone"]
                : ["schemaVersion", "providerId", "accountId", "sessionId", "refreshCredential", "issuedAt", "refreshAfter", "expiresAt", "updatedAt"]))
        {
            throw new AccountDeviceContractException("invalid-account-session-secret", "账号会话秘密结构无效。");
        }
        // A prirovia credential must carry the prirovia kind string and a recognised issuedVia.
        // maskedPhone may be null, but when present it must match the masked-phone pattern.
        if (priroviaCredential && (
            JsJson.Str(o["credentialKind"]) != AccountSessionSecretRecord.PriroviaKind ||
            !PriroviaLogin.IsIssuedVia(JsJson.Str(o["issuedVia"])) ||
            o["maskedPhone"] is not null && !AccountRules.Test(PriroviaLogin.MaskedPhone(), o["maskedPhone"])))
        {
            throw new AccountDeviceContractException("invalid-account-session-secret", "账号会话秘密字段无效。");
        }

        // Read once for the null, length (24 to 16384) and control-character checks below, and
        // reused for the record.
        var refreshCredential = JsJson.Str(o["refreshCredential"]);
        // For non-prirovia input the version must be exactly 1; any other number, a missing one,
        // or a non-number fails.
        if (!(((!priroviaCredential && JsJson.Num(o["schemaVersion"]) == AccountSessionSecretRecord.SchemaVersion) ||
                priroviaCredential) &&
            AccountRules.Test(ProviderIdPattern(), o["providerId"]) &&
            AccountRules.Test(AccountRules.AccountId(), o["accountId"]) &&
            AccountRules.Test(SessionIdPattern(), o["sessionId"]) &&
            refreshCredential is not null && refreshCredential.Length is >= 24 and <= 16384 &&
            !AccountRules.Control().IsMatch(refreshCredential) &&
            AccountRules.IsIso(o["issuedAt"]) &&
            AccountRules.IsIso(o["expiresAt"]) && AccountRules.IsIso(o["updatedAt"]) &&
            (o["refreshAfter"] is null || AccountRules.IsIso(o["refreshAfter"]))))
        {
            throw new AccountDeviceContractException("invalid-account-session-secret", "账号会话秘密字段无效。");
        }

        var issued = AccountRules.ParseTime(o["issuedAt"]);
        var expires = AccountRules.ParseTime(o["expiresAt"]);
        var updated = AccountRules.ParseTime(o["updatedAt"]);
        double? refreshAfter = o["refreshAfter"] is not null ? AccountRules.ParseTime(o["refreshAfter"]) : null;
        // Expiry must fall strictly after issue, and the update must lie within issued to expires
        // inclusive. refreshAfter, when given, must be at or after issue and strictly before
        // expiry. For issue at 10:00 and expiry at 11:00, a refreshAfter of 11:00 fails and 10:59
        // passes.
        if (expires <= issued || updated < issued || updated > expires ||
            refreshAfter is { } t && (t < issued || t >= expires))
        {
            throw new AccountDeviceContractException("invalid-account-session-lifetime", "账号会话秘密时间边界无效。");
        }
        // Built from the raw strings rather than the parsed times, so the stored text keeps its
        // exact form.
        var record = new AccountSessionSecretRecord(
            JsJson.Str(o["providerId"])!,
            JsJson.Str(o["accountId"])!,
            JsJson.Str(o["sessionId"])!,
            refreshCredential,
            JsJson.Str(o["issuedAt"])!,
            JsJson.Str(o["refreshAfter"])!,
            JsJson.Str(o["expiresAt"])!,
            JsJson.Str(o["updatedAt"])!);
        // The v2 fields are attached only for a prirovia credential, so a v1 record keeps the
        // default kind.
        return priroviaCredential
            ? record with {
                CredentialKind = AccountSessionSecretRecord.PriroviaKind,
                IssuedVia = JsJson.Str(o["issuedVia"]),
                MaskedPhone = JsJson.Str(o["maskedPhone"]) }
            : record;
    }

    /// This overload rebuilds the envelope first and validates it.
    public static AccountSessionSecretRecord Validate(AccountSessionSecretRecord record) =>
        Validate(record.ToJson());
}

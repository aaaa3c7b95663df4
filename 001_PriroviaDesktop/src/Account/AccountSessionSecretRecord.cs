using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Account;

/// <summary>
/// Stored sign-in session secret. Timestamps are kept as the ISO strings they were read as, and the
/// default credential kind is authing.
/// </summary>
public sealed record AccountSessionSecretRecord(
    string ProviderId,
    string AccountId,
    string SessionId,
    string RefreshCredential,
    string IssuedAt,
    string RefreshAfter,
    string ExpiresAt,
    string UpdatedAt)
{
    /// The v1 schema is the default; a prirovia credential is written with the v2
    /// schema. `AccountSessionGovernance.Validate` accepts both.
    public const int SchemaVersion = 1;
    public const int PriroviaSchemaVersion = 2;

    public const string AuthingKind = "authing";
    public const string PriroviaKind = "prirovia";

    public string CredentialKind { get; init; } = AuthingKind;
    public string? IssuedVia { get; init; }
    public string? MaskedPhone { get; init; }

    /// <summary>
    /// Only the exact prirovia kind string selects the v2 schema and the extra keys.
    /// </summary>
    public bool IsPrirovia => CredentialKind == PriroviaKind;

    /// The v1 envelope, or the v2 envelope (the optional keys together) for a
    /// prirovia credential.
    public JsonObject ToJson()
    {
        // Every v1 key is always written, so the envelope can pass the exact-key check in
        // Validate.
        var envelope = new JsonObject
        {
            ["schemaVersion"] = IsPrirovia ? PriroviaSchemaVersion : SchemaVersion,
            ["providerId"] = ProviderId,
            ["accountId"] = AccountId,
            ["sessionId"] = SessionId,
            ["refreshCredential"] = RefreshCredential,
            ["issuedAt"] = IssuedAt,
            ["refreshAfter"] = RefreshAfter,
            ["expiresAt"] = ExpiresAt,
            ["updatedAt"] = UpdatedAt
        };
        // All three optional keys are written even when null, because the v2 key set must match
        // exactly.
        if (IsPrirovia)
        {
            envelope["credentialKind"] = CredentialKind;
            envelope["issuedVia"] = IssuedVia;
            envelope["maskedPhone"] = MaskedPhone;
        }
        return envelope;
    }

    /// <summary>
    /// Shows only the account id, which keeps the refresh credential and session id out of logs.
    /// </summary>
    public override string ToString() => $"AccountSessionSecretRecord({AccountId})";
}

/*
 * Holds one OIDC provider's endpoints, client and request options for native sign-in, plus the
 * token set a sign-in yields. Required members must be set at creation; RedirectUri defaults to
 * empty, and the other optional members default to null or false.
 */
namespace Prirovia.Desktop.Account;

/// <summary>One provider's endpoints.</summary>
public sealed record NativeOidcConfig
{
    public required string ProviderId { get; init; }
    public required string Issuer { get; init; }
    public required string AuthorizationEndpoint { get; init; }
    public required string TokenEndpoint { get; init; }
    public required string RevocationEndpoint { get; init; }
    public required string ClientId { get; init; }
    public string RedirectUri { get; init; } = "";
    public required IReadOnlyList<string> Scopes { get; init; }
    public string? Resource { get; init; }
    public string? Prompt { get; init; }
    public int? MaxAgeSeconds { get; init; }
    public bool AllowInsecureLoopback { get; init; }
    public int? RequestTimeoutMs { get; init; }
}

/// <summary>
/// Expiry is kept as a string and granted scopes as a list; ToString shows only the expiry.
/// </summary>
public sealed record NativeOidcTokenSet(
    string AccessToken,
    string? RefreshToken,
    string AccessExpiresAt,
    IReadOnlyList<string> Scope)
{
    // A token never reaches a log line or a panel, even through a trace of the owner.
    public override string ToString() => $"NativeOidcTokenSet(expires {AccessExpiresAt})";
}

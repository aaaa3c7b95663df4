namespace Prirovia.Desktop.Account;

// ToString deliberately omits the State, Nonce and CodeVerifier values.
public sealed record NativeOidcAuthorizationTransaction(string ProviderId, string AuthorizationUrl, string RedirectUri, string State, string Nonce, string CodeVerifier, string CreatedAt, string ExpiresAt)
{
    /// <summary>
    /// Returns only the type name, so logging a transaction never prints any of its fields,
    /// including the secret ones.
    /// </summary>
    public override string ToString() => "NativeOidcAuthorizationTransaction";
}

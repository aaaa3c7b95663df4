/*
 * Loads and checks a desktop runtime configuration JSON document and turns it into a record
 * holding the account settings, the Signal origin, an optional Commerce URL and the raw value map.
 * Load picks the file, screens its size and attributes, parses it and hands it to Parse. Parse
 * accepts either a loose development-environment document, or a strict packaged document that must
 * list every known key and pass ValidateAccount and, for "ready", ValidateUpdate. Both routes end
 * in FromEnvironment. Check failures throw RuntimeConfigurationException, which Load turns into a
 * returned failure code.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Resident;

/// <summary>Public runtime desktop configuration loaded from the fixed resource or development environment.</summary>
public sealed partial record DesktopRuntimeConfiguration(
    string Source,
    NativeOidcDesktopAccountConfig Account,
    string SignalOrigin,
    string? CommerceBaseUrl,
    IReadOnlyDictionary<string, string?> Values)
{
    public const string PackagedFileName = "public-runtime-config.json";
    /// <summary>
    /// Names the variable that holds the development document's path. Load reads it only for
    /// non-Release flavors.
    /// </summary>
    public const string EnvironmentKey = "PRIROVIA_NATIVE_RUNTIME_CONFIGURATION";
    public const string DevelopmentConfiguration = "development-environment";
    /// <summary>
    /// Upper bound on the file size in bytes (64 KiB), checked before the file is read.
    /// </summary>
    private const int MaxBytes = 65_536;

    /// <summary>
    /// The complete set of recognised value keys. A packaged document must contain exactly these
    /// keys, and Parse builds its result map in this order.
    /// </summary>
    public static readonly string[] Keys =
    [
        "AICODING_ACCOUNT_BASE_URL",
        "AICODING_OIDC_PROVIDER_ID",
        "AICODING_OIDC_ISSUER",
        "AICODING_OIDC_AUTHORIZATION_ENDPOINT",
        "AICODING_OIDC_TOKEN_ENDPOINT",
        "AICODING_OIDC_REVOCATION_ENDPOINT",
        "AICODING_OIDC_CLIENT_ID",
        "AICODING_OIDC_RESOURCE",
        "AICODING_OIDC_LOOPBACK_PORT",
        "AICODING_OIDC_ALLOW_INSECURE_LOOPBACK",
        "AICODING_OIDC_PROMPT",
        "AICODING_OIDC_MAX_AGE_SECONDS",
        "AICODING_PUBLIC_SIGNAL_URL",
        "PRIROVIA_DESKTOP_COMMERCE_API_BASE_URL",
        "PRIROVIA_DESKTOP_SUBSCRIPTION_STATUS_ENABLED",
        "PRIROVIA_UPDATE_MANIFEST_URL",
        "PRIROVIA_UPDATE_KEY_ID",
        "PRIROVIA_UPDATE_PUBLIC_KEY_SPKI_BASE64"
    ];
    /// <summary>
    /// Keys that ValidateAccount requires to be non-null and non-empty in every packaged document
    /// that is not disabled.
    /// </summary>
    private static readonly string[] AccountRequired =
    [
        "AICODING_ACCOUNT_BASE_URL", "AICODING_OIDC_ISSUER", "AICODING_OIDC_AUTHORIZATION_ENDPOINT",
        "AICODING_OIDC_TOKEN_ENDPOINT", "AICODING_OIDC_CLIENT_ID", "AICODING_PUBLIC_SIGNAL_URL"
    ];
    /// <summary>
    /// Update trust keys: required by ValidateUpdate for "ready", and required to be null for
    /// "account-ready".
    /// </summary>
    private static readonly string[] UpdateRequired =
    [
        "PRIROVIA_UPDATE_MANIFEST_URL", "PRIROVIA_UPDATE_KEY_ID", "PRIROVIA_UPDATE_PUBLIC_KEY_SPKI_BASE64"
    ];

    /// <summary>Read the fixed packaged configuration for release, or the explicit file path in development.</summary>
    public static (DesktopRuntimeConfiguration? Configuration, string? FailureCode) Load(
        DesktopDataLocation.BuildFlavor flavor,
        string executableDirectory,
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        // Release always reads the fixed file under the executable's resources folder. Other
        // flavors read the path from the supplied dictionary if one is given, else from the
        // process environment, so tests can inject a path.
        var path = flavor == DesktopDataLocation.BuildFlavor.Release
            ? Path.Combine(executableDirectory, "resources", PackagedFileName)
            : environment is null
                ? Environment.GetEnvironmentVariable(EnvironmentKey)
                : environment.GetValueOrDefault(EnvironmentKey);
        // An unset variable, or an empty or relative development path, means "no configuration"
        // rather than an error, so it yields (null, null).
        if (path is null || (flavor != DesktopDataLocation.BuildFlavor.Release &&
            (path.Length == 0 || !Path.IsPathFullyQualified(path))))
            return (null, null);
        var info = new FileInfo(path);
        // A missing release file is silent, but a development path that was set yet points nowhere
        // is reported.
        if (!info.Exists)
            return (null, flavor == DesktopDataLocation.BuildFlavor.Release ? null : "runtime-configuration-missing");
        try
        {
            // Rejects reparse points (links) and lengths outside 2..65,536 bytes before any bytes
            // are read. Two bytes is the smallest possible JSON object, "{}".
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length is < 2 or > MaxBytes)
                throw Fail("invalid-packaged-public-runtime-file", "Packaged public runtime configuration file is invalid.");
            JsonNode value;
            // Any parser exception is replaced by one fixed code, so parser details never reach
            // the caller.
            try { value = JsJson.Parse(File.ReadAllBytes(path)); }
            catch (Exception) { throw Fail("invalid-packaged-public-runtime-json", "Packaged public runtime configuration cannot be decoded."); }
            // Only the Development flavor may load a development-environment document. Any other
            // non-Release flavor still gets the strict packaged rules.
            return (Parse(value, allowDevelopment: flavor == DesktopDataLocation.BuildFlavor.Development), null);
        }
        catch (RuntimeConfigurationException ex) { return (null, ex.Code); }
        catch (AccountDeviceContractException ex) { return (null, ex.Code); }
    }

    /// <summary>Validate the fixed packaged JSON or explicit development document and derive the native account contract.</summary>
    public static DesktopRuntimeConfiguration Parse(JsonNode value, bool allowDevelopment)
    {
        // Every document must have schemaVersion 1, the expected product string and a "values"
        // object, whichever configuration mode it uses.
        if (value is not JsonObject obj
            || JsJson.Num(obj["schemaVersion"]) is not 1
            || JsJson.Str(obj["product"]) != "prirovia-remote"
            || obj["values"] is not JsonObject values)
            throw Fail("invalid-packaged-public-runtime-configuration", "Packaged public runtime configuration is invalid.");
        var configuration = JsJson.Str(obj["configuration"]);
        if (configuration == DevelopmentConfiguration)
        {
            // A development document must have exactly these four top-level keys, so a
            // containsSecretValues flag makes it invalid here.
            if (!allowDevelopment || !JsJson.HasExactKeys(obj, "schemaVersion", "product", "configuration", "values"))
                throw Fail("invalid-packaged-public-runtime-configuration", "Packaged public runtime configuration is invalid.");
            var explicitValues = new Dictionary<string, string?>();
            foreach (var (key, node) in values)
            {
                // Development values may cover any subset of Keys. Each value must be a JSON
                // string or JSON null, and unknown keys are rejected. Keys left out stay absent,
                // which later GetValueOrDefault calls treat as null.
                if (!Keys.Contains(key) || (node is not null && JsJson.Str(node) is null)) throw Fail("invalid-packaged-public-runtime-values", "Packaged public runtime configuration keys are invalid.");
                explicitValues[key] = JsJson.Str(node!);
            }
            // Development documents skip ValidateAccount and ValidateUpdate. Only
            // FromEnvironment's checks apply.
            return FromEnvironment(DevelopmentConfiguration, explicitValues);
        }
        // A packaged document must declare containsSecretValues as literally false, and its
        // configuration must be one of the three packaged modes.
        if (!JsJson.HasExactKeys(obj, "schemaVersion", "product", "configuration", "values", "containsSecretValues") ||
            configuration is not ("disabled" or "account-ready" or "ready") ||
            JsJson.Bool(obj["containsSecretValues"]) is not false)
            throw Fail("invalid-packaged-public-runtime-configuration", "Packaged public runtime configuration is invalid.");
        if (configuration == "disabled")
        {
            if (values.Count != 0) throw Fail("invalid-disabled-public-runtime-configuration", "Disabled public runtime configuration must be empty.");
            // A disabled document returns null, so Load reports neither a configuration nor a
            // failure code.
            return null!;
        }
        var extracted = new Dictionary<string, JsonNode?>();
        foreach (var (key, node) in values) extracted[key] = node;
        // The subscription flag is the only key that may be left out. It defaults to the string
        // "false", so a document with the other 17 keys still reaches 18.
        if (!extracted.ContainsKey("PRIROVIA_DESKTOP_SUBSCRIPTION_STATUS_ENABLED")) extracted["PRIROVIA_DESKTOP_SUBSCRIPTION_STATUS_ENABLED"] = "false";
        // Demands exactly the known key set. Counting alone would accept a wrong key in place of a
        // missing one, and the ContainsKey check alone would miss extra keys.
        if (extracted.Count != Keys.Length || !Keys.All(extracted.ContainsKey))
            throw Fail("invalid-packaged-public-runtime-values", "Packaged public runtime configuration keys are invalid.");
        var result = new Dictionary<string, string?>();
        foreach (var key in Keys)
        {
            var node = extracted[key];
            var text = JsJson.Str(node);
            // JSON null is allowed and becomes a null value. Anything else must be a string of 1
            // to 2,048 characters with no C0 control characters or DEL.
            if (node is not null && (text is null || text.Length is 0 or > 2_048 || ControlCharacter().IsMatch(text)))
                throw Fail("invalid-packaged-public-runtime-value", $"Packaged public runtime value {key} is invalid.");
            result[key] = text;
        }
        // For "account-ready", the development Commerce origin is also allowed. For "ready", only
        // the production Commerce origin passes.
        ValidateAccount(result, configuration == "account-ready");
        if (configuration == "account-ready")
        {
            // Account-ready builds carry no update trust, so all three update keys must be JSON
            // null.
            if (UpdateRequired.Any(key => result[key] is not null))
                throw Fail("invalid-account-ready-public-runtime-configuration", "Account-ready public runtime configuration must not include update trust settings.");
        }
        else
        {
            ValidateUpdate(result);
        }
        return FromEnvironment(configuration, result);
    }

    /// <summary>
    /// Shared final step for both document kinds. It builds the account contract and derives the
    /// Signal origin.
    /// </summary>
    private static DesktopRuntimeConfiguration FromEnvironment(
        string source,
        IReadOnlyDictionary<string, string?> values)
    {
        // A null account config is treated as missing required settings.
        var account = NativeOidcDesktopAccountConfig.FromEnvironment(values)
            ?? throw Fail("incomplete-packaged-public-runtime-configuration", "Missing required public runtime setting.");
        // The Signal URL is trimmed and must be an absolute HTTPS URL. Only its scheme, host and
        // port are kept as SignalOrigin.
        if (values.GetValueOrDefault("AICODING_PUBLIC_SIGNAL_URL")?.Trim() is not { Length: > 0 } signalText ||
            !Uri.TryCreate(signalText, UriKind.Absolute, out var signalUri) ||
            signalUri.Scheme != Uri.UriSchemeHttps)
            throw Fail("invalid-packaged-public-url", "Public Signal URL must be a credential-free HTTPS URL.");
        var commerce = values.GetValueOrDefault("PRIROVIA_DESKTOP_COMMERCE_API_BASE_URL");
        // An empty Commerce string is stored as null, so callers only need to test for null.
        return new DesktopRuntimeConfiguration(source, account, signalUri.GetLeftPart(UriPartial.Authority), commerce?.Length is > 0 ? commerce : null, values);
    }

    private static Uri Https(string value, string label)
    {
        // Rejects non-HTTPS schemes, user info and fragments. Queries are allowed here and are
        // checked separately where they matter.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
            throw Fail("invalid-packaged-public-url", $"{label} must be a credential-free HTTPS URL.");
        return uri;
    }

    private static string Origin(Uri url) => url.GetLeftPart(UriPartial.Authority);

    private static void ValidateAccount(IReadOnlyDictionary<string, string?> values, bool allowDevelopmentCommerce)
    {
        foreach (var key in AccountRequired)
            if (string.IsNullOrEmpty(values[key])) throw Fail("incomplete-packaged-public-runtime-configuration", $"Missing required public runtime setting: {key}.");
        var account = Https(values["AICODING_ACCOUNT_BASE_URL"]!, "Account base URL");
        var signal = Https(values["AICODING_PUBLIC_SIGNAL_URL"]!, "Public Signal URL");
        // The account and Signal URLs must both be the fixed origin with root path "/", so any
        // extra path segment is rejected.
        if (Origin(account) != "https://signal.product.example" || Origin(signal) != "https://signal.product.example" ||
            account.AbsolutePath != "/" || signal.AbsolutePath != "/")
            throw Fail("untrusted-packaged-public-service-origin", "Packaged account and Signal services must use signal.product.example.");
        // A null flag counts as "false". Only exactly "true" or "false" passes.
        var subscriptionStatus = values["PRIROVIA_DESKTOP_SUBSCRIPTION_STATUS_ENABLED"] ?? "false";
        // Enabling subscription status without a Commerce URL is rejected. The reverse, a Commerce
        // URL with the flag "false", is allowed.
        if (subscriptionStatus is not ("true" or "false") ||
            (values["PRIROVIA_DESKTOP_SUBSCRIPTION_STATUS_ENABLED"] == "true" && values["PRIROVIA_DESKTOP_COMMERCE_API_BASE_URL"] is null))
            throw Fail("invalid-subscription-status-configuration", "Subscription status requires an approved Commerce origin and explicit boolean flag.");
        if (values["PRIROVIA_DESKTOP_COMMERCE_API_BASE_URL"] is { } commerce)
        {
            var commerceUri = Https(commerce, "Commerce base URL");
            // Commerce must sit at the production origin, or at the development origin when
            // allowed, with path "/" and no query.
            if ((Origin(commerceUri) != "https://commerce.product.example" &&
                    (!allowDevelopmentCommerce || Origin(commerceUri) != "https://commerce-dev.product.example")) ||
                commerceUri.AbsolutePath != "/" || commerceUri.Query.Length != 0)
                throw Fail("untrusted-packaged-commerce-origin", "Packaged Commerce must use a frozen Prirovia HTTPS origin.");
        }
        var issuer = Https(values["AICODING_OIDC_ISSUER"]!, "OIDC issuer");
        var authorization = Https(values["AICODING_OIDC_AUTHORIZATION_ENDPOINT"]!, "OIDC authorization endpoint");
        var token = Https(values["AICODING_OIDC_TOKEN_ENDPOINT"]!, "OIDC token endpoint");
        // The authorization and token endpoints must share the issuer's origin, so a token request
        // cannot go to a different host.
        if (Origin(authorization) != Origin(issuer) || Origin(token) != Origin(issuer))
            throw Fail("inconsistent-packaged-oidc-origin", "OIDC issuer, authorization endpoint, and token endpoint must share one origin.");
        // The revocation endpoint is optional, but when present it must also share the issuer's
        // origin.
        if (values["AICODING_OIDC_REVOCATION_ENDPOINT"] is { } revocation && Origin(Https(revocation, "OIDC revocation endpoint")) != Origin(issuer))
            throw Fail("inconsistent-packaged-oidc-origin", "OIDC revocation endpoint must share the issuer origin.");
        // An optional resource is only checked as a valid credential-free HTTPS URL. The returned
        // Uri is discarded.
        if (values["AICODING_OIDC_RESOURCE"] is { } resource) Https(resource, "OIDC resource");
        // The client and provider IDs must match their patterns, and a provider ID is required.
        // The loopback port, the insecure-loopback flag and the prompt must equal the fixed
        // strings, and a max-age must be absent.
        if (!ClientId().IsMatch(values["AICODING_OIDC_CLIENT_ID"]!) ||
            values["AICODING_OIDC_PROVIDER_ID"] is not { } provider || !ProviderId().IsMatch(provider) ||
            values["AICODING_OIDC_LOOPBACK_PORT"] != "43192" || values["AICODING_OIDC_ALLOW_INSECURE_LOOPBACK"] != "1" ||
            values["AICODING_OIDC_PROMPT"] != "login" || values["AICODING_OIDC_MAX_AGE_SECONDS"] is not null)
            throw Fail("invalid-packaged-oidc-settings", "Packaged OIDC client, provider, callback, or prompt settings are invalid.");
    }

    private static void ValidateUpdate(IReadOnlyDictionary<string, string?> values)
    {
        foreach (var key in UpdateRequired)
            if (string.IsNullOrEmpty(values[key])) throw Fail("incomplete-packaged-public-runtime-configuration", $"Missing required public runtime setting: {key}.");
        var manifest = Https(values["PRIROVIA_UPDATE_MANIFEST_URL"]!, "Update manifest URL");
        // The manifest must be one exact HTTPS URL: fixed origin, fixed path and no query.
        if (Origin(manifest) != "https://product.example" || manifest.AbsolutePath != "/downloads/desktop/update.json" || manifest.Query.Length != 0)
            throw Fail("untrusted-packaged-update-origin", "Packaged update manifest must use the frozen Prirovia stable URL.");
        if (!KeyId().IsMatch(values["PRIROVIA_UPDATE_KEY_ID"]!))
            throw Fail("invalid-packaged-update-key-id", "Packaged update key ID is invalid.");
        var spkiText = values["PRIROVIA_UPDATE_PUBLIC_KEY_SPKI_BASE64"]!;
        // A non-Base64 value leaves spki null instead of throwing.
        byte[]? spki = null; try { spki = Convert.FromBase64String(spkiText); } catch (FormatException) { }
        // The round trip enforces canonical Base64. For example, text with embedded whitespace
        // still decodes but re-encodes without it, so it fails. The bytes must then also parse as
        // an Ed25519 SubjectPublicKeyInfo.
        if (spki is null || Convert.ToBase64String(spki) != spkiText || Curve25519Ct.Ed25519RawFromSpki(spki) is null)
            throw Fail("invalid-packaged-update-public-key", "Packaged update public key must be canonical Ed25519 SPKI.");
    }

    /// <summary>
    /// Builds the exception, which the caller throws. Its code becomes Load's failure code.
    /// </summary>
    private static RuntimeConfigurationException Fail(string code, string message) => new(code, message);

    /// <summary>
    /// Matches any C0 control character or DEL anywhere in a value.
    /// </summary>
    [GeneratedRegex(@"[\x00-\x1F\x7F]")] private static partial Regex ControlCharacter();
    /// <summary>
    /// \z anchors at the true end of the string, so a trailing newline cannot slip past the way it
    /// could with $.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._:-]{3,256}\z")] private static partial Regex ClientId();
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,63}\z")] private static partial Regex ProviderId();
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z")] private static partial Regex KeyId();
}

using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Resident;
using Xunit;

namespace Prirovia.Desktop.Tests.Resident;

public class DesktopRuntimeConfigurationTests
{
    private static (DesktopRuntimeConfiguration? Configuration, string? FailureCode) LoadPackaged(Action<JsonObject> change)
    {
        var updateKey = Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(new byte[32]));
        var values = new JsonObject
        {
            ["AICODING_ACCOUNT_BASE_URL"] = "https://signal.product.example/",
            ["AICODING_OIDC_PROVIDER_ID"] = "prirovia",
            ["AICODING_OIDC_ISSUER"] = "https://login.product.example/oidc",
            ["AICODING_OIDC_AUTHORIZATION_ENDPOINT"] = "https://login.product.example/oidc/auth",
            ["AICODING_OIDC_TOKEN_ENDPOINT"] = "https://login.product.example/oidc/token",
            ["AICODING_OIDC_REVOCATION_ENDPOINT"] = null,
            ["AICODING_OIDC_CLIENT_ID"] = "prirovia-desktop",
            ["AICODING_OIDC_RESOURCE"] = null,
            ["AICODING_OIDC_LOOPBACK_PORT"] = "43192",
            ["AICODING_OIDC_ALLOW_INSECURE_LOOPBACK"] = "1",
            ["AICODING_OIDC_PROMPT"] = "login",
            ["AICODING_OIDC_MAX_AGE_SECONDS"] = null,
            ["AICODING_PUBLIC_SIGNAL_URL"] = "https://signal.product.example/",
            ["PRIROVIA_DESKTOP_COMMERCE_API_BASE_URL"] = null,
            ["PRIROVIA_UPDATE_MANIFEST_URL"] = "https://product.example/downloads/desktop/update.json",
            ["PRIROVIA_UPDATE_KEY_ID"] = "stable-1",
            ["PRIROVIA_UPDATE_PUBLIC_KEY_SPKI_BASE64"] = Convert.ToBase64String(updateKey),
        };
        // Applied before wrapping, so each test edits only the values.
        change(values);
        var document = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["product"] = "prirovia-remote",
            ["configuration"] = "ready",
            ["containsSecretValues"] = false,
            ["values"] = values,
        };
        var install = Directory.CreateTempSubdirectory("prirovia-runtime-").FullName;
        Directory.CreateDirectory(Path.Combine(install, "resources"));
        // The file goes under resources in a temporary install folder, where Load looks for the
        // release flavor.
        File.WriteAllText(Path.Combine(install, "resources", DesktopRuntimeConfiguration.PackagedFileName), document.ToJsonString());
        return DesktopRuntimeConfiguration.Load(DesktopDataLocation.BuildFlavor.Release, install);
    }

    [Fact]
    public void ReleaseLoadsThePackagedFileAndRefusesAKeyOutsideTheContract()
    {
        var (configuration, failure) = LoadPackaged(_ => { });
        Assert.Null(failure);
        Assert.Equal("ready", configuration!.Source);
        // The trailing slash is dropped from the signal origin.
        Assert.Equal("https://signal.product.example", configuration.SignalOrigin);
        Assert.Equal(43192, configuration.Account.CallbackPort);
        // This key is not in the input but loads as "false".
        Assert.Equal("false", configuration.Values["PRIROVIA_DESKTOP_SUBSCRIPTION_STATUS_ENABLED"]);

        // One key outside the contract refuses the whole file, leaving no configuration.
        var refused = LoadPackaged(values => values["AICODING_EXTRA_SETTING"] = "x");
        Assert.Equal((null, "invalid-packaged-public-runtime-values"), refused);
    }
}

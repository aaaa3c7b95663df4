/*
 * Drives an SMS passcode sign-in against an OIDC issuer's origin. The constructor checks the
 * issuer URL and client id once. SendCode then asks for a code, and VerifyCode trades the phone
 * and code for a token set. Both calls go through Post, which sends JSON to origin plus "/api/v3/"
 * plus a path, with the client id header, and turns every failure into a contract exception
 * carrying a phone-login code. VerifyCode accepts a response only after checking the tokens, token
 * type, expiry and scope. It then turns the lifetime into an absolute expiry using the injected
 * clock.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed class AuthingPhoneLoginClient
{
    private readonly string origin;
    private readonly string clientId;
    private readonly HttpClient http;
    private readonly IClock clock;

    public AuthingPhoneLoginClient(string issuer, string clientId, HttpClient http, IClock? clock = null)
    {
        // Only a bare https origin whose path is /oidc or /oidc/ passes. Credentials, query,
        // fragment and any non-empty port are all refused.
        var url = JsUrl.Parse(issuer);
        if (url is null
            || url.Protocol != "https:"
            || url.Username != ""
            || url.Password != ""
            || url.Search != ""
            || url.Hash != ""
            || url.Port != ""
            || !PhoneLogin.OidcPath().IsMatch(url.Pathname)
            || clientId.Any(char.IsWhiteSpace)
            || !PhoneLogin.ClientIdPattern().IsMatch(clientId))
        {
            throw PhoneLogin.Failure("phone-login-configuration");
        }

        // Only the origin is kept and the /oidc path is dropped, so Post builds its URLs straight
        // from origin.
        origin = url.Origin;
        this.clientId = clientId;
        this.http = http;
        this.clock = clock ?? SystemClock.Instance;
    }

    public async Task SendCode(string phone)
    {
        _ = await Post("send-sms", new JsonObject
        {
            ["channel"] = "CHANNEL_LOGIN",
            ["phoneNumber"] = PhoneLogin.NormalizePhone(phone),
            ["phoneCountryCode"] = "+86"
        }).ConfigureAwait(false);
    }

    public async Task<NativeOidcTokenSet> VerifyCode(string phone, string code)
    {
        if (!PhoneLogin.IsSixDigitCode(code))
        {
            throw PhoneLogin.Failure("phone-login-invalid-code");
        }
        var payload = await Post("signin", new JsonObject
        {
            ["connection"] = "PASSCODE",
            ["passCodePayload"] = new JsonObject
            {
                ["phone"] = PhoneLogin.NormalizePhone(phone),
                ["phoneCountryCode"] = "+86",
                ["passCode"] = code
            },
            ["options"] = new JsonObject { ["scope"] = PhoneLogin.Scope }
        }).ConfigureAwait(false);
        var data = payload["data"] as JsonObject;
        // Collects whichever of the two expiry keys are present. If both appear they must agree:
        // expires_in 3600 with expire_in 3600 passes, but 3600 with 7200 fails the All check
        // below.
        var rawExpiryValues = data is null
            ? []
            : new[] { "expires_in", "expire_in" }.Where(data.ContainsKey).Select(key => data[key]).ToList();
        var lifetime = rawExpiryValues.Count > 0 ? JsJson.Num(rawExpiryValues[0]) : null;
        var scope = data is null ? null : JsJson.Str(data["scope"]);
        // Every condition must hold or the response is rejected as invalid. Both tokens must be
        // plausible, the token type must be bearer in any letter case, and each expiry value must
        // be a safe integer equal to the first. The lifetime must be 60 to 86400 seconds, and
        // every requested scope must appear in the space-separated scope string.
        if (data is not null
            && IsPlausibleToken(data["access_token"]) && IsPlausibleToken(data["refresh_token"])
            && JsJson.Str(data["token_type"]) is { } tokenType && tokenType.ToLowerInvariant() == "bearer"
            && rawExpiryValues.Count >= 1
            && rawExpiryValues.All(value =>
                JsJson.Num(value) is { } number && JsJson.IsSafeInteger(number)
                && number == lifetime)
            && lifetime is >= 60 and <= 86400
            && scope is not null
            && PhoneLogin.Scope.Split(' ').All(item => scope.Split(' ').Contains(item)))
        {
            // The expiry is absolute: with NowMs at 1000000 and a lifetime of 3600, the stored
            // time is 1000000 + 3600000 milliseconds, written as an ISO string.
            return new NativeOidcTokenSet(
                JsJson.Str(data["access_token"])!,
                JsJson.Str(data["refresh_token"])!,
                JsDate.ToIsoString(clock.NowMs() + lifetime.Value * 1000),
                scope.Split(' '));
        }
        throw PhoneLogin.Failure("phone-login-invalid-response");
    }

    private async Task<JsonObject> Post(string path, JsonObject body)
    {
        try
        {
            var response = await AccountFetch.SendJson(
                http,
                HttpMethod.Post,
                origin + "/api/v3/" + path,
                new Dictionary<string, string>
                {
                    ["Accept"] = "application/json",
                    ["x-authing-app-id"] = clientId
                },
                body,
                10000).ConfigureAwait(false);
            // HTTP 429 is checked before the body is read, so rate limiting is still reported when
            // the body is empty or not JSON.
            if (response.Status == 429)
            {
                throw PhoneLogin.Failure("phone-login-rate-limited");
            }
            // Bodies over 65536 bytes are refused before they are decoded or parsed.
            if (response.Body.Length > 65536)
            {
                throw PhoneLogin.Failure("phone-login-invalid-response");
            }
            var text = response.Text();
            JsonNode? parsedNode;
            try
            {
                parsedNode = JsJson.Parse(text);
            }
            catch (Exception)
            {
                // A parse failure becomes a network exception, which the outer catch reports as
                // phone-login-network rather than invalid-response.
                throw new AccountFetch.NetworkException("json");
            }
            if (parsedNode is not JsonObject parsed)
            {
                throw PhoneLogin.Failure("phone-login-invalid-response");
            }
            // Success needs both an ok HTTP status and a statusCode of 200 in the JSON. An HTTP
            // 200 reply carrying statusCode 429 is still reported as rate limited.
            if (response.Ok && JsJson.Num(parsed["statusCode"]) == 200)
            {
                return parsed;
            }
            throw PhoneLogin.Failure(JsJson.Num(parsed["statusCode"]) == 429
                ? "phone-login-rate-limited"
                : (path == "signin" ? "phone-login-signin-rejected" : "phone-login-send-rejected"));
        }
        catch (AccountDeviceContractException)
        {
            throw;
        }
        catch (Exception)
        {
            throw PhoneLogin.Failure("phone-login-network");
        }
    }

    /// <summary>
    /// A token must be a string of 24 to 16384 characters with no whitespace or control characters.
    /// </summary>
    internal static bool IsPlausibleToken(JsonNode? value) =>
        JsJson.Str(value) is { } text
        && text.Length is >= 24 and <= 16384
        && !PhoneLogin.SecretForbidden().IsMatch(text);
}

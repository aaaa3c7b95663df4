/*
 * Talks to the account service over HTTP to send an SMS login code, verify it for tokens, exchange
 * an outside access token, and refresh or revoke a refresh token. Every request goes through Send,
 * and every response body passes through Bounded before status and error fields are mapped to
 * failure codes. Tokens validates each successful token response and turns its lifetime into an
 * absolute expiry using the injected clock. SendCode, VerifyCode and Exchange need client info and
 * fail with phone-login-configuration without it, while Refresh and Revoke do not.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>Client for the Prirovia account phone-login contract.</summary>
public sealed class PriroviaSessionClient {
  /// <summary>
  /// Already normalized, so every endpoint is built by appending a path to it.
  /// </summary>
  private readonly string baseUrl;
  private readonly HttpClient http;
  private readonly IClock clock;
  /// <summary>
  /// Optional: when null, CanSignIn is false and every call that needs client fields fails.
  /// </summary>
  private readonly PriroviaLoginClientInfo? client;

  public PriroviaSessionClient(
    string accountBaseUrl, HttpClient http, IClock? clock = null, PriroviaLoginClientInfo? client = null) {
    // Normalizing in the constructor makes a bad base address fail at creation rather than on the
    // first request; one code and two messages are passed to it.
    baseUrl = JsUrl.NormalizeAccountBase(
      accountBaseUrl, "invalid-account-provider-url", "账号服务地址无效。", "账号服务必须使用 HTTPS；仅本机开发允许 HTTP 回环地址。");
    this.http = http; this.clock = clock ?? SystemClock.Instance; this.client = client;
  }

  public bool CanSignIn => client != null;
  public string TokenEndpoint(string issuedVia) => baseUrl + "/v1/account/" + Family(issuedVia) + "/token";
  public string RevocationEndpoint(string issuedVia) => baseUrl + "/v1/account/" + Family(issuedVia) + "/revoke";
  /// <summary>
  /// Only "qr-login" maps to itself; any other value, for example "sms", uses the phone-login
  /// family.
  /// </summary>
  private static string Family(string issuedVia) => issuedVia == "qr-login" ? "qr-login" : "phone-login";
  private PriroviaLoginClientInfo Client() => client ?? throw PhoneLogin.Failure("phone-login-configuration");

  /// <summary>
  /// Re-checked against the pattern on each call, so a malformed instance id fails before any
  /// request is sent.
  /// </summary>
  private string InstanceId() {
    string value = Client().ClientInstanceId();
    if (!PriroviaLogin.ClientInstanceId().IsMatch(value)) throw PhoneLogin.Failure("phone-login-configuration");
    return value;
  }

  /// <summary>
  /// VerifyCode passes true to include client_instance_id; Exchange passes false.
  /// </summary>
  private List<(string Name, string Value)> ClientFields(bool instance) {
    PriroviaLoginClientInfo info = Client();
    List<(string, string)> fields = new();
    if (instance) fields.Add(("client_instance_id", InstanceId()));
    fields.Add(("client_platform", info.Platform));
    fields.Add(("client_device_name", info.DeviceName));
    fields.Add(("client_app_version", info.AppVersion));
    return fields;
  }

  public async Task<PriroviaPhoneCode> SendCode(string phone) {
    string normalized = PhoneLogin.NormalizePhone(phone);
    AccountFetch.Response response = await Send(
      HttpMethod.Post, baseUrl + "/v1/account/phone-login/code",
      JsJson.StringifyUtf8(new JsonObject {
        ["schemaVersion"] = 1,
        ["phoneNumber"] = normalized,
        ["clientInstanceId"] = InstanceId()
      }), "application/json").ConfigureAwait(false);
    JsonNode? body = Bounded(response);
    JsonObject? errorObject = body as JsonObject;
    errorObject = errorObject?["error"] as JsonObject;
    string? errorCode = errorObject == null ? null : JsJson.Str(errorObject["code"]);
    // Checked before the success path, so a 404 or the legacy code always leads to legacy
    // fallback, whatever else the body holds.
    if (response.Status == 404 || errorCode == "phone-login-use-legacy")
      throw new PriroviaLegacyFallbackException();
    // Accepted only when the status is 202, requestId matches its pattern, expiresAt parses, and
    // retryAfterSeconds is an integer from 0 to 3600. For example, 60 yields a code with 60; 3601
    // or 1.5 falls through.
    if (response.Status == 202 && body is JsonObject accepted) {
      string? requestId = JsJson.Str(accepted["requestId"]);
      if (requestId != null && PriroviaLogin.RequestId().IsMatch(requestId)) {
        double timestamp = JsDate.Parse(JsJson.Str(accepted["expiresAt"]));
        if (!double.IsNaN(timestamp)) {
          double? retry = JsJson.Num(accepted["retryAfterSeconds"]);
          if (retry is double value && JsJson.IsSafeInteger(value) && value >= 0 && value <= 3600)
            return new PriroviaPhoneCode(requestId, timestamp, (int)value);
        }
      }
    }
    // A successful status whose body failed those checks, such as a 200, counts as an invalid
    // response.
    if (response.Ok) throw PhoneLogin.Failure("phone-login-invalid-response");
    if (response.Status == 429) {
      JsonObject? error = (body as JsonObject)?["error"] as JsonObject;
      double? retry = error == null ? null : JsJson.Num(error["retryAfterSeconds"]);
      // Here the hint must be from 1 to 3600 seconds; anything else passes null instead of
      // failing.
      int? value = retry is double item && JsJson.IsSafeInteger(item) && item >= 1 && item <= 3600
        ? (int)item : null;
      throw new PhoneLoginRateLimitedException(value);
    }
    // Each arm needs both the status and the error code, so a 403 with any other code ends as
    // phone-login-send-rejected.
    string code = response.Status switch {
      403 when errorCode == "phone-login-challenge-required" => "phone-login-rate-limited",
      400 when errorCode == "phone-login-region-unsupported" => "phone-login-invalid-number",
      503 when errorCode == "phone-login-unavailable" => "phone-login-sms-unavailable",
      _ => "phone-login-send-rejected"
    };
    throw PhoneLogin.Failure(code);
  }

  public async Task<NativeOidcTokenSet> VerifyCode(string requestId, string phone, string code) {
    // The code format is checked locally, so a bad code never reaches the server.
    if (!PhoneLogin.IsSixDigitCode(code)) throw PhoneLogin.Failure("phone-login-invalid-code");
    List<(string, string)> fields = new() {
      ("grant_type", "urn:prirovia:params:oauth:grant-type:phone-otp"),
      ("request_id", requestId),
      ("code", code),
      ("phone_number", PhoneLogin.NormalizePhone(phone))
    };
    fields.AddRange(ClientFields(true));
    AccountFetch.Response response = await Send(
      HttpMethod.Post, TokenEndpoint("phone-login"), AccountFetch.Form(fields),
      "application/x-www-form-urlencoded").ConfigureAwait(false);
    JsonNode? body = Bounded(response);
    if (response.Ok) return Tokens(body, PhoneLogin.Failure("phone-login-invalid-response"));
    (string? oauth, string? domain) = OAuthError(body);
    // Arm order matters: conflict and deleting codes pass through unchanged before the generic
    // invalid_grant arm. Any status other than 400 or 429, 5xx included, becomes
    // phone-login-unavailable.
    string? failure = response.Status switch {
      400 when oauth == "invalid_grant"
        && (domain == "phone-login-account-conflict" || domain == "phone-login-account-deleting") => domain,
      400 when oauth == "invalid_grant" => "phone-login-code-rejected",
      400 => "phone-login-signin-rejected",
      429 => "phone-login-rate-limited",
      _ => "phone-login-unavailable"
    };
    // Every arm yields a non-null value, so the null-forgiving operator only quiets the nullable
    // type of domain.
    throw PhoneLogin.Failure(failure!);
  }

  public async Task<PriroviaExchangeResult> Exchange(string authingAccessToken) {
    List<(string, string)> fields = new() {
      ("grant_type", "urn:ietf:params:oauth:grant-type:token-exchange"),
      ("subject_token", authingAccessToken),
      ("subject_token_type", "urn:ietf:params:oauth:token-type:access_token")
    };
    fields.AddRange(ClientFields(false));
    AccountFetch.Response response; JsonNode? body;
    try {
      response = await Send(
        HttpMethod.Post, TokenEndpoint("phone-login"), AccountFetch.Form(fields),
        "application/x-www-form-urlencoded").ConfigureAwait(false);
      body = Bounded(response);
    } catch (AccountDeviceContractException error) {
      return new PriroviaExchangeResult(PriroviaExchangeOutcome.Transient, null, error.Code);
    }
    if (response.Ok) {
      try { return new PriroviaExchangeResult(
        PriroviaExchangeOutcome.Exchanged, Tokens(
          body, NativeOidcRules.Fail("invalid-prirovia-session-response", "Prirovia 会话响应无效。")), null); }
      catch (AccountDeviceContractException error) {
        return new PriroviaExchangeResult(PriroviaExchangeOutcome.Transient, null, error.Code); }
    } else {
      (string? oauth, string? domain) = OAuthError(body);
      // Checked before invalid_grant, so a 404 is always Unsupported.
      if (response.Status == 404 || oauth == "unsupported_grant_type")
        return new PriroviaExchangeResult(
          PriroviaExchangeOutcome.Unsupported, null, "prirovia-exchange-unsupported");
      if (response.Status == 400 && oauth == "invalid_grant")
        return new PriroviaExchangeResult(
          PriroviaExchangeOutcome.Invalid, null, domain ?? "authing-exchange-token-invalid");
      // Without a domain code, the status is embedded; for example, a 502 gives
      // "prirovia-exchange-http-502".
      return new PriroviaExchangeResult(
        PriroviaExchangeOutcome.Transient, null, domain ?? $"prirovia-exchange-http-{response.Status}");
    }
  }

  public async Task<NativeOidcTokenSet> Refresh(string refreshToken, string issuedVia) {
    // The token is validated before any request; issuedVia picks the endpoint family, as it must
    // match the family that issued the token.
    string token = NativeOidcRules.RequireSecret(refreshToken, "invalid-native-oidc-refresh-credential");
    AccountFetch.Response response; JsonNode? body;
    try {
      response = await Send(
      HttpMethod.Post, TokenEndpoint(issuedVia),
      AccountFetch.Form(new[] { ("grant_type", "refresh_token"), ("refresh_token", token) }),
      "application/x-www-form-urlencoded").ConfigureAwait(false);
      body = Bounded(response);
    } catch (AccountDeviceContractException) {
      throw NativeOidcRules.Fail("native-oidc-provider-unavailable", "Prirovia 会话服务当前不可用。");
    }
    if (response.Ok)
      return Tokens(body, NativeOidcRules.Fail("invalid-native-oidc-response", "Prirovia 会话响应无效。"));
    string? oauth = OAuthError(body).Item1;
    // A 404 or a 400 invalid_grant means the session is gone. A 429 or 5xx is treated as a
    // temporary outage, and anything else, such as a 401, is a rejection.
    if ((response.Status == 400 && oauth == "invalid_grant") || response.Status == 404)
      throw NativeOidcRules.Fail("native-oidc-credential-invalid", "Prirovia 会话已失效。");
    if (response.Status == 429 || response.Status >= 500)
      throw NativeOidcRules.Fail("native-oidc-provider-unavailable", "Prirovia 会话服务当前不可用。");
    throw NativeOidcRules.Fail("native-oidc-token-rejected", "Prirovia 会话续期被拒绝。");
  }

  /// <summary>
  /// Revoke never throws: every exception and every unsuccessful status becomes "failed".
  /// </summary>
  public async Task<string> Revoke(string refreshToken, string issuedVia) {
    try {
      return (await Send(
        HttpMethod.Post, RevocationEndpoint(issuedVia),
        AccountFetch.Form(new[] { ("token", refreshToken), ("token_type_hint", "refresh_token") }),
        "application/x-www-form-urlencoded").ConfigureAwait(false)).Ok ? "succeeded" : "failed";
    } catch (Exception) {
      return "failed";
    }
  }

  /// <summary>
  /// Only network and timeout exceptions are turned into phone-login-network; every other exception
  /// reaches the caller unchanged.
  /// </summary>
  private async Task<AccountFetch.Response> Send(
    HttpMethod method, string url, byte[] body, string contentType) {
    try {
      return await AccountFetch.Send(http, method, url,
        new Dictionary<string, string> { ["Accept"] = "application/json" },
        body, contentType, PriroviaLogin.Timeout).ConfigureAwait(false);
    } catch (Exception error) when (error is AccountFetch.NetworkException or AccountFetch.TimeoutException) {
      throw PhoneLogin.Failure("phone-login-network");
    }
  }

  private static JsonNode? Bounded(AccountFetch.Response response) {
    // Size is checked before parsing, so bodies over 65536 bytes fail without being parsed.
    if (response.Body.Length > 65536) throw PhoneLogin.Failure("phone-login-invalid-response");
    if (response.Body.Length == 0) return null;
    // Unparsable bodies, such as an HTML error page, become null, which OAuthError reads as no
    // error fields.
    try { return JsJson.Parse(response.Text()); } catch (Exception) { return null; }
  }

  private static (string? OAuthError, string? DomainCode) OAuthError(JsonNode? value) {
    // A null or non-object body gives (null, null), so status-only mapping still works.
    if (value is not JsonObject body) return (null, null);
    return (JsJson.Str(body["error"]), JsJson.Str(body["prirovia_error"]));
  }

  /// <summary>
  /// The caller-supplied exception is thrown for every validation failure, which lets each caller
  /// keep its own failure code.
  /// </summary>
  private NativeOidcTokenSet Tokens(JsonNode? value, AccountDeviceContractException invalid) {
    // Besides being an object, the body may hold at most 16 properties.
    if (value is not JsonObject body || body.Count > 16) throw invalid;
    string access;
    string refresh;
    try {
      access = NativeOidcRules.RequireSecret(body["access_token"], invalid.Code);
      refresh = NativeOidcRules.RequireSecret(body["refresh_token"], invalid.Code);
    } catch (AccountDeviceContractException) {
      // Secret-check failures are rethrown as the caller's exception, so its error surfaces in
      // place of the inner one.
      throw invalid;
    }
    double? expires = JsJson.Num(body["expires_in"]);
    string? type = JsJson.Str(body["token_type"]);
    // token_type is compared case-insensitively with "bearer", and expires_in must be a safe
    // integer from 1 to 86400.
    if (type is null || type.ToLowerInvariant() != "bearer"
        || !JsJson.IsSafeInteger(expires) || expires < 1 || expires > 86400) throw invalid;
    string? scopeValue = JsJson.Str(body["scope"]);
    // A missing scope defaults to openid; splitting drops empty entries, so "openid  profile"
    // yields two scopes.
    IReadOnlyList<string> scopes = scopeValue is null
      ? new[] { "openid" }
      : scopeValue.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Between 1 and 16 scopes, each matching the pattern; a scope of only spaces splits to zero
    // entries and fails.
    if (scopes.Count is < 1 or > 16 || scopes.Any(item => !NativeOidcRules.Scope().IsMatch(item)))
      throw invalid;
    // The expiry is absolute, so expires_in 3600 becomes the clock's current time plus 3,600,000
    // ms, formatted by FixedIso.
    return new NativeOidcTokenSet(
      access, refresh, NativeOidcRules.FixedIso(clock.NowMs() + expires!.Value * 1000), scopes);
  }
}

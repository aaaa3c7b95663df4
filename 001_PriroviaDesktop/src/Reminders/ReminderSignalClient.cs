/*
 * Client for the reminder endpoints of a public signalling service, scoped to one device. Every
 * public method calls Fetch, checks one exact success status, parses the body with ExactObject,
 * requires schemaVersion 1, and checks that the returned data is bound to this device or echoes
 * the request. Fetch gets a fresh access token per request, validates it, and sends the request
 * with a 10-second limit. It turns any transport failure into a single service-unavailable error,
 * while unexpected HTTP statuses become per-status errors through Status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Reminders;

public sealed class ReminderSignalClient(string baseUrl, string deviceId, Func<Task<string>> accessToken, HttpClient http) : IProgramNotificationClient, IDesktopReminderRelayClient {
  private const int RequestTimeoutMs = 10_000;
  /// <summary>
  /// The base URL is normalised once here. Fetch then appends request paths by plain string
  /// concatenation.
  /// </summary>
  private readonly string baseUrl = PublicDeviceAccess.NormalizeBaseUrl(baseUrl);

  public async Task<IReadOnlyList<JsonObject>> ProgramNotificationPolicies() {
    var (status, body) = await Fetch(HttpMethod.Get, "/v1/reminders/program-policies", null);
    if (status != 200) throw Status(status);
    var response = ExactObject(body, "schemaVersion", "policies");
    // At most 16 policies are accepted. A single policy whose sourceDeviceId is not this device
    // rejects the whole list.
    if (JsJson.Num(response["schemaVersion"]) is not 1 || response["policies"] is not JsonArray policies || policies.Count > 16) throw new ReminderContractException("program-policy-response-invalid");
    var result = policies.Select(ProgramNotificationContract.ValidatePolicy).ToList();
    if (result.Any(policy => JsJson.Str(policy["sourceDeviceId"]) != deviceId)) throw new ReminderContractException("program-policy-binding");
    return result;
  }

  public async Task<JsonObject> UpdateProgramNotificationPolicy(JsonObject input) {
    var update = ProgramNotificationContract.ValidatePolicyUpdate(input);
    var (status, body) = await Fetch(HttpMethod.Put, "/v1/reminders/program-policies", update);
    if (status != 200) throw Status(status);
    var response = ExactObject(body, "schemaVersion", "policy");
    var policy = ProgramNotificationContract.ValidatePolicy(response["policy"]);
    // The server's returned policy must belong to this device and must echo the programId,
    // revision and enabled values that were sent. Otherwise the update is treated as not applied.
    if (JsJson.Num(response["schemaVersion"]) is not 1 || JsJson.Str(policy["sourceDeviceId"]) != deviceId || JsJson.Str(policy["programId"]) != JsJson.Str(update["programId"]) || JsJson.Str(policy["revision"]) != JsJson.Str(update["revision"]) || JsJson.Bool(policy["enabled"]) != JsJson.Bool(update["enabled"])) throw new ReminderContractException("program-policy-binding");
    return policy;
  }

  public async Task<JsonObject> ReminderEncryptionDirectory() {
    var (status, body) = await Fetch(HttpMethod.Get, "/v1/reminders/encryption-keys", null);
    if (status != 200) throw Status(status);
    var response = ExactObject(body, "schemaVersion", "directory");
    if (JsJson.Num(response["schemaVersion"]) is not 1) throw new ContractException("invalid-public-signal-response", "提醒加密公钥目录响应无效。");
    return ReminderContract.ValidateDirectory(response["directory"]);
  }

  public async Task<string> PublishReminder(JsonObject value) {
    var envelope = ReminderContract.ValidateRelayEnvelope(value);
    // Envelopes from any other device are refused before any network call is made.
    if (JsJson.Str(envelope["sourceDeviceId"]) != deviceId) throw new ContractException("public-signal-client-reminder-binding-mismatch", "提醒发送设备与当前设备不一致。");
    var (status, body) = await Fetch(HttpMethod.Post, "/v1/reminders/notifications", new JsonObject { ["schemaVersion"] = 1, ["envelope"] = envelope });
    if (status != 202) throw Status(status);
    var response = ExactObject(body, "schemaVersion", "status");
    // The statuses "duplicate" and "disabled" are returned, not thrown, so callers must handle
    // them as non-error outcomes.
    if (JsJson.Num(response["schemaVersion"]) is not 1 || JsJson.Str(response["status"]) is not ("accepted" or "duplicate" or "disabled")) throw new ContractException("invalid-public-signal-response", "提醒投递响应无效。");
    return JsJson.Str(response["status"]);
  }

  public async Task<JsonObject> RegisterReminderEncryptionKey(JsonObject value) {
    var registration = ReminderContract.ValidateRegistration(value);
    if (JsJson.Str(registration["deviceId"]) != deviceId) throw new ContractException("public-signal-client-reminder-binding-mismatch", "提醒加密公钥与当前设备不一致。");
    var (status, body) = await Fetch(HttpMethod.Put, "/v1/reminders/encryption-key", new JsonObject { ["schemaVersion"] = 1, ["registration"] = registration });
    if (status != 200) throw Status(status);
    var response = ExactObject(body, "schemaVersion", "registration");
    if (JsJson.Num(response["schemaVersion"]) is not 1) throw new ContractException("invalid-public-signal-response", "提醒加密公钥响应无效。");
    var result = ReminderContract.ValidateRegistration(response["registration"]);
    // The stored registration must carry the same fingerprint that was submitted, which confirms
    // the server kept this exact key.
    if (JsJson.Str(result["deviceId"]) != deviceId || JsJson.Str(result["publicKeyFingerprintSha256"]) != JsJson.Str(registration["publicKeyFingerprintSha256"])) throw new ContractException("public-signal-client-reminder-binding-mismatch", "提醒加密公钥响应不匹配。");
    return result;
  }

  public async Task<string> HeartbeatDesktopReminder() {
    var (status, body) = await Fetch(HttpMethod.Post, "/v1/reminders/desktop/heartbeat", new JsonObject { ["schemaVersion"] = 1 });
    if (status != 200) throw Status(status);
    var response = ExactObject(body, "schemaVersion", "expiresAt");
    // expiresAt must be a string that JsDate.Parse turns into a number, not NaN.
    if (JsJson.Num(response["schemaVersion"]) is not 1 || JsJson.Str(response["expiresAt"]) is not { } expiresAt || double.IsNaN(JsDate.Parse(expiresAt))) throw new ContractException("invalid-public-signal-response", "提醒在线状态响应无效。");
    return expiresAt;
  }

  public async Task DisconnectDesktopReminder() {
    var (status, _) = await Fetch(HttpMethod.Delete, "/v1/reminders/desktop/presence", null);
    // Presence removal succeeds only on 204, and the body is ignored.
    if (status != 204) throw Status(status);
  }

  /// <summary>
  /// For example, a 401 response produces the code "public-signal-http-401".
  /// </summary>
  private static ContractException Status(int status) => new($"public-signal-http-{status}", "公网信令服务拒绝了请求。");

  /// <summary>
  /// Invalid JSON and a wrong shape give different messages. A missing key or any extra key counts
  /// as a wrong shape.
  /// </summary>
  private static JsonObject ExactObject(byte[] body, params string[] keys) {
    if (!JsJson.TryParseFetchJson(body, out var node)) throw new ContractException("invalid-public-signal-response", "公网信令服务响应不是有效 JSON。");
    if (node is not JsonObject value || !JsJson.HasExactKeys(value, keys)) throw new ContractException("invalid-public-signal-response", "公网信令服务响应结构无效。");
    return value;
  }

  private async Task<(int Status, byte[] Body)> Fetch(HttpMethod method, string path, JsonNode? json) {
    // The token is requested on every call, so a refreshed token is picked up. Its length must be
    // between 32 and 512 characters, so a 31-character token fails here, outside the try block.
    var token = await accessToken();
    if (token.Length is < 32 or > 512 || PublicDeviceAccess.TokenForbidden().IsMatch(token)) throw new ContractException("invalid-public-signal-device-token", "公网信令短时设备令牌无效。");
    // This one timeout covers both sending the request and reading the body.
    using var timeout = new CancellationTokenSource(RequestTimeoutMs);
    try {
      using var request = new HttpRequestMessage(method, baseUrl + path);
      if (json is not null) {
        request.Content = new ByteArrayContent(JsJson.StringifyUtf8(json));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
      }
      request.Headers.Accept.ParseAdd("application/json");
      FetchSemantics.NoStore(request);
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
      // Reading headers first lets the redirect check run before any body is downloaded.
      using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
      // A 3xx response with a Location header is turned into an exception, which the catch below
      // reports as service unavailable. Other statuses are returned for the caller to judge.
      if ((int)response.StatusCode is >= 300 and <= 399 && response.Headers.Location is not null) throw new HttpRequestException("redirect mode is set to error");
      var body = await response.Content.ReadAsByteArrayAsync(timeout.Token);
      return ((int)response.StatusCode, body);
    } catch (Exception exception) when (exception is not ContractException) {
      throw new ContractException("public-signal-service-unavailable", "公网信令服务暂时不可用。");
    }
  }
}

/*
 * Validates the desktop payment service's JSON replies and works out which catalog products a
 * signed-in account may buy on the desktop. ValidateCapabilities yields the channels the service
 * offers. Offered combines those channels with eligibility and the catalog, using Products and
 * Billing to filter and classify entries. For a chosen channel, PreparePath and ConfirmPath build
 * request paths, and ValidatePrepare and ValidateConfirmation check the replies, throwing
 * DesktopPaymentContractException on any shape they do not accept.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// Record equality is overridden so PayChannels is compared element by element rather than by list
/// reference; a null Channels and one holding only the WeChat Native channel therefore compare
/// equal.
/// </summary>
public sealed record DesktopPurchaseProduct(
  string ProviderProductId, string Billing, long AmountMinor, string DisplayName,
  IReadOnlyList<string>? Channels = null)
{
  // 商品可限定可用支付渠道；未标注时退回微信
  public IReadOnlyList<string> PayChannels =>
    Channels is { Count: > 0 } ? Channels : DesktopPayment.WeChatOnly;

  // 渠道列表按内容比较
  public bool Equals(DesktopPurchaseProduct? other) =>
    other is not null && ProviderProductId == other.ProviderProductId && Billing == other.Billing &&
    AmountMinor == other.AmountMinor && DisplayName == other.DisplayName &&
    PayChannels.SequenceEqual(other.PayChannels);

  /// <summary>
  /// Joining PayChannels into one string keeps the hash consistent with Equals, so the two equal
  /// cases above also hash alike.
  /// </summary>
  public override int GetHashCode() =>
    HashCode.Combine(ProviderProductId, Billing, AmountMinor, DisplayName, string.Join(",", PayChannels));
}

public static partial class DesktopPayment
{
  public const int SchemaVersion = 1;
  // 默认支付渠道（微信 Native）与支付宝页面支付；其余为商品目录中的支付提供方
  public const string NativeProvider = "wechat-native-pay";
  public const string AlipayPageProvider = "alipay-page-pay";
  public const string ProductProvider = "wechat-app-pay";
  public const string AlipayProductProvider = "alipay-app-pay";
  public const string CapabilitiesPath = "/v1/desktop-payments/capabilities/me";
  public const string CapabilitiesQuery = "?supports=alipay-page-pay";
  public const int MaxResponseBytes = 65536;
  public const int MaxCodeUrlLength = 200;
  /// <summary>
  /// This order sets the order Offered visits channels and thus the order of merged channel lists;
  /// its count also caps the providers array ValidateCapabilities accepts.
  /// </summary>
  public static readonly IReadOnlyList<string> Channels = [NativeProvider, AlipayPageProvider];
  // 支付宝付款地址（payUrl）：固定网关前缀的 HTTPS URL，
  // 长度上限远大于微信 codeUrl
  public const string AlipayPayUrlPrefix = "https://openapi.alipay.com/gateway.do?";
  public const int MaxPayUrlLength = 8192;
  internal static readonly IReadOnlyList<string> WeChatOnly = [NativeProvider];
  /// <summary>
  /// Order ids that ValidatePrepare accepts are 8 to 192 characters of letters, digits, dot,
  /// underscore, colon or hyphen.
  /// </summary>
  [GeneratedRegex(@"^[A-Za-z0-9._:-]{8,192}\z")] internal static partial Regex OrderId();
  [GeneratedRegex(@"^[A-Za-z0-9._:-]{3,192}\z")] internal static partial Regex ProductId();
  [GeneratedRegex(@"^[\x21-\x7e]{8,192}\z")]
  internal static partial Regex IdempotencyKey();
  /// <summary>
  /// The 9-character scheme plus at most 191 further characters gives 200, the value of
  /// MaxCodeUrlLength.
  /// </summary>
  [GeneratedRegex(@"^weixin://[\x21-\x7e]{1,191}\z")]
  private static partial Regex CodeUrl();
  /// <summary>
  /// Spaces and control characters fall outside this range, so a match means no whitespace
  /// anywhere.
  /// </summary>
  [GeneratedRegex(@"^[\x21-\x7e]+\z")] private static partial Regex PrintableAscii();
  /// <summary>
  /// A code must start with a lowercase letter and run 2 to 64 characters.
  /// </summary>
  [GeneratedRegex(@"^[a-z][a-z0-9-]{1,63}\z")]
  private static partial Regex ErrorCode();
  /// <summary>
  /// The English word must not touch other letters: "pro.monthly" matches, but "bimonthly" and
  /// "months" do not.
  /// </summary>
  [GeneratedRegex(@"包月|月付|按月|月度|每月|(^|[^a-z])month(ly)?([^a-z]|$)",
    RegexOptions.IgnoreCase)]
  private static partial Regex MonthTokens();
  /// <summary>
  /// Same boundary rule: "annually" matches, "yearbook" does not.
  /// </summary>
  [GeneratedRegex(@"包年|年付|按年|年度|每年|(^|[^a-z])(year(ly)?|annual(ly)?)([^a-z]|$)",
    RegexOptions.IgnoreCase)]
  private static partial Regex YearTokens();
  /// <summary>
  /// These match anywhere in a token, with no boundary check; Billing tests them first.
  /// </summary>
  [GeneratedRegex(@"单月|month-once|monthly-once|single-month", RegexOptions.IgnoreCase)]
  private static partial Regex OnceTokens();

  // 旗舰商品（ID 含 flagship 段）不在桌面端支付页展示
  [GeneratedRegex(@"(?:^|\.)flagship(?:\.|$)")]
  private static partial Regex FlagshipProduct();

  /// <summary>
  /// Only the code differs between failures; the user-facing message is always the same.
  /// </summary>
  private static DesktopPaymentContractException Fail(string code) =>
    new(code, "桌面支付响应结构无效。");

  public static bool IsChannel(string channel) =>
    channel == NativeProvider || channel == AlipayPageProvider;

  /// <summary>支付宝付款地址白名单：固定网关前缀，仅可打印 ASCII，无空白/控制符。</summary>
  public static bool IsAlipayPayUrl(string url) =>
    url is { Length: <= MaxPayUrlLength } && url.Length > AlipayPayUrlPrefix.Length &&
    url.StartsWith(AlipayPayUrlPrefix, StringComparison.Ordinal) && PrintableAscii().IsMatch(url);

  /// <summary>下单渠道 → 商品目录中的支付提供方（微信 APP / 支付宝 APP）。</summary>
  public static string ProductProviderOf(string channel) =>
    channel == AlipayPageProvider ? AlipayProductProvider : ProductProvider;

  public static string PreparePath(string channel) =>
    $"/v1/desktop-payments/{KnownChannel(channel)}/prepare";

  public static string ConfirmPath(string channel, string orderId) =>
    $"/v1/desktop-payments/{KnownChannel(channel)}/orders/{orderId}/confirm";

  private static string KnownChannel(string channel) => IsChannel(channel)
    ? channel
    : throw new DesktopPaymentContractException("payment-channel-unavailable", "支付渠道暂不可用。");

  /// <summary>
  /// Empty providers arrays are accepted and yield an empty list; a repeated entry such as two
  /// WeChat Native names fails the distinct-count check.
  /// </summary>
  public static IReadOnlyList<string> ValidateCapabilities(JsonNode? value)
  {
    if (value is JsonObject root && JsJson.HasExactKeys(root, "schemaVersion", "providers") &&
        JsJson.Num(root["schemaVersion"]) == 1 && root["providers"] is JsonArray providers &&
        providers.Count <= Channels.Count && providers.All(item => IsChannel(JsJson.Str(item))) &&
        providers.Select(item => JsJson.Str(item)).Distinct().Count() == providers.Count)
      return providers.Select(item => JsJson.Str(item)!).ToList();
    throw Fail("invalid-desktop-payment-capabilities-response");
  }

  public static DesktopNativeOrder ValidatePrepare(
    JsonNode? value, string providerProductId, string channel = NativeProvider)
  {
    var alipay = channel == AlipayPageProvider;
    // 各渠道的付款地址字段不同：支付宝页面支付是 payUrl（HTTPS 网关地址），
    // 微信 Native 是 codeUrl（weixin:// 链接）
    var payKey = alipay ? "payUrl" : "codeUrl";
    // Besides shape, the reply must echo the requested channel and product id, and amountMinor
    // must be a safe integer from 1 to 100000000; the returned order records the channel.
    if (IsChannel(channel) && value is JsonObject root && JsJson.HasExactKeys(root, "schemaVersion", "purchase") &&
        JsJson.Num(root["schemaVersion"]) == 1 &&
        root["purchase"] is JsonObject purchase &&
        JsJson.HasExactKeys(purchase, "provider", "orderId", "providerProductId", "amountMinor", "currency", payKey, "expiresAt") &&
        JsJson.Str(purchase["provider"]) == channel && AccountRules.Test(OrderId(), purchase["orderId"]) &&
        JsJson.Str(purchase["providerProductId"]) == providerProductId &&
        JsJson.Num(purchase["amountMinor"]) is { } amount && JsJson.IsSafeInteger(amount) &&
        amount >= 1 && amount <= 100000000 && JsJson.Str(purchase["currency"]) == "CNY" &&
        (alipay ? IsAlipayPayUrl(JsJson.Str(purchase[payKey])!) :
          AccountRules.Test(CodeUrl(), purchase[payKey])) &&
        AccountRules.IsIso(purchase["expiresAt"]))
      return new DesktopNativeOrder(
        JsJson.Str(purchase["orderId"])!, providerProductId, (long)amount, "CNY",
        JsJson.Str(purchase[payKey])!, JsJson.Str(purchase["expiresAt"])!, channel);
    throw Fail("invalid-desktop-payment-prepare-response");
  }

  public static string ValidateConfirmation(JsonNode? value)
  {
    if (value is not JsonObject root || !JsJson.HasExactKeys(root, "schemaVersion", "confirmation") ||
        JsJson.Num(root["schemaVersion"]) != 1) throw Fail("invalid-desktop-payment-confirmation-response");
    var confirmation = JsJson.Str(root["confirmation"]);
    // Only "active" and "pending" pass; any other value, or a non-string, throws.
    if (confirmation is not ("active" or "pending")) throw Fail("invalid-desktop-payment-confirmation-response");
    return JsJson.Str(root["confirmation"])!;
  }

  public static string? TrustedErrorCode(string body)
  {
    // Bodies over 4096 UTF-8 bytes are rejected before parsing, and unparsable ones yield null
    // instead of throwing.
    if (Encoding.UTF8.GetByteCount(body) > 4096 || !JsJson.TryParse(Encoding.UTF8.GetBytes(body), out var root))
      return null;
    // A code is returned only when the envelope has exactly these keys, the message is a string
    // and the code fits ErrorCode.
    return root is JsonObject rootObject &&
      JsJson.HasExactKeys(rootObject, "schemaVersion", "error") &&
      JsJson.Num(rootObject["schemaVersion"]) == 1 &&
      rootObject["error"] is JsonObject error &&
      JsJson.HasExactKeys(error, "code", "message") &&
      JsJson.Str(error["message"]) is not null &&
      AccountRules.Test(ErrorCode(), error["code"])
        ? JsJson.Str(error["code"])
        : null;
  }

  /// <summary>
  /// Precedence: a ".month" suffix or a once token gives "monthly-once" even when other tokens say
  /// yearly, so "pro.month" is single-month. Otherwise exactly one of year or month must appear:
  /// "pro.year" with display name 包年 gives "annual", while year and month tokens together, or
  /// neither, give null.
  /// </summary>
  public static string? Billing(string providerProductId, string planId = "", string displayName = "")
  {
    var tokens = new[] {planId, providerProductId, displayName};
    // 单月：'.month' 后缀或文案标记为单月
    if (providerProductId.EndsWith(".month", StringComparison.Ordinal) || tokens.Any(t => OnceTokens().IsMatch(t)))
      return "monthly-once";
    var year = tokens.Any(t => YearTokens().IsMatch(t));
    var month = tokens.Any(t => MonthTokens().IsMatch(t));
    return year && !month ? "annual" : month && !year ? "monthly-auto" : null;
  }

  /// <summary>
  /// What this account may buy here: nothing unless purchase is open, the account is signed in,
  /// a commerce base is set and the server's eligibility allows a purchase to start. Each
  /// catalog product of a channel the payment service offers lists that channel; a product sold
  /// through both channels lists both, in Channels order.
  /// </summary>
  public static IReadOnlyList<DesktopPurchaseProduct>? Offered(bool purchaseOpen, bool signedIn, string? baseUrl,
    IReadOnlyList<string> providers, JsonObject eligibility, JsonObject catalog)
  {
    // The result is null rather than empty when gated, and canStartPurchase must be exactly true.
    if (!purchaseOpen || !signedIn || string.IsNullOrEmpty(baseUrl)
        || JsJson.Bool(eligibility["eligibility"]?["canStartPurchase"]) != true) return null;
    var offered = new List<DesktopPurchaseProduct>();
    // Channels, not providers, drives the loop, so merged channel lists follow Channels order
    // whatever order the server listed them in.
    foreach (var channel in Channels.Where(providers.Contains))
      foreach (var product in Products(catalog, ProductProviderOf(channel)))
      {
        // Both sides have null Channels here, so matching compares only id, billing, amount and
        // display name; the same product under both providers merges only if all four agree.
        var known = offered.FindIndex(p => p with { Channels = null } == product);
        if (known < 0) offered.Add(product with { Channels = [channel] });
        else offered[known] = offered[known] with { Channels = [.. offered[known].PayChannels, channel] };
      }
    // OrderBy is stable, so catalog order is kept within each billing group.
    return offered.OrderBy(p => p.Billing == "annual" ? 0 : p.Billing == "monthly-auto" ? 1 : 2).ToList();
  }

  /// <summary>
  /// Flagship items are excluded by a planId prefix or by an id segment. A missing amountMinor
  /// fails the &gt;= 1 pattern, "monthly-once" entries are dropped after classification, and
  /// entries whose Billing is null stay and sort last.
  /// </summary>
  public static IReadOnlyList<DesktopPurchaseProduct> Products(
    JsonObject catalog, string provider = ProductProvider) =>
    (catalog["products"] is JsonArray products ? products.OfType<JsonObject>() : Enumerable.Empty<JsonObject>())
      .Where(p => JsJson.Str(p["provider"]) == provider && JsJson.Str(p["currency"]) == "CNY" &&
        JsJson.Num(p["amountMinor"]) is >= 1 && !(JsJson.Str(p["planId"]) ?? "").StartsWith("flagship", StringComparison.Ordinal) &&
        !FlagshipProduct().IsMatch(JsJson.Str(p["providerProductId"]) ?? "") &&
        ProductId().IsMatch(JsJson.Str(p["providerProductId"]) ?? ""))
      .Select(p => new DesktopPurchaseProduct(
        JsJson.Str(p["providerProductId"])!,
        Billing(JsJson.Str(p["providerProductId"])!, JsJson.Str(p["planId"]) ?? "", JsJson.Str(p["displayName"]) ?? "")!,
        (long)JsJson.Num(p["amountMinor"])!.Value, JsJson.Str(p["displayName"]) ?? ""))
      .Where(p => p.Billing != "monthly-once")
      .OrderBy(p => p.Billing == "annual" ? 0 : p.Billing == "monthly-auto" ? 1 : 2).ToList();
}

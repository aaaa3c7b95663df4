/*
 * Sends authenticated JSON requests to the desktop payment service and turns each answer into a
 * validated result, or each failure into a DesktopPaymentContractException with a stable code. The
 * constructor accepts only an HTTPS base address, or HTTP on loopback, with no credentials, query,
 * fragment or path, and it stores just the origin. PrepareAsync and ConfirmAsync check their
 * arguments against DesktopPayment patterns before any path or body is built. They and
 * Capabilities all send through Request, which fetches a fresh token, sends the request, maps
 * unexpected statuses to codes, then size-checks and parses the body. QueryRefused is the only
 * state that changes after construction.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;
using static System.Net.Http.HttpMethod;

namespace Prirovia.Desktop.Account;

/// <summary>桌面付款门面的官方 HTTP 客户端。访问凭据由调用方注入。</summary>
public sealed class DesktopPaymentHttpClient : IDesktopPaymentGateway
{
    /// <summary>
    /// Fifteen seconds; the constructor accepts any value from 1,000 to 60,000 ms inclusive.
    /// </summary>
    private const int DefaultTimeoutMs = 15_000;
    /// <summary>
    /// Measured on the UTF-8 encoding of the response text, and checked only after the status
    /// matched.
    /// </summary>
    private const int MaxResponseBytes = 65_536;

    private readonly string baseUrl;
    /// <summary>
    /// Called anew on every Request, so a refreshed token is used without rebuilding the client.
    /// </summary>
    private readonly Func<Task<string>> accessToken;
    private readonly HttpClient http;
    private readonly int timeoutMs;

    /// <summary>用已配置、可信的官方权益服务基地址和授权提供器构造。</summary>
    public DesktopPaymentHttpClient(
        string baseUrl,
        Func<Task<string>> accessToken,
        HttpClient http,
        int timeoutMs = DefaultTimeoutMs)
    {
        JsUrl parsed = JsUrl.Parse(baseUrl)
            ?? throw new DesktopPaymentContractException("invalid-commerce-url", "权益服务地址无效。");
        // Plain HTTP passes only when the parser reports the host as loopback.
        bool secureBase =
            parsed.Protocol == "https:"
            || (parsed.Protocol == "http:" && parsed.Loopback);
        // The path must be empty or "/". Only the origin is kept at the end, so a base with a path
        // prefix is rejected rather than silently losing that prefix.
        if (!secureBase
            || parsed.Username != ""
            || parsed.Password != ""
            || parsed.Search != ""
            || parsed.Hash != ""
            || (parsed.Pathname != ""
                && parsed.Pathname != "/")
        )
        {
            throw new DesktopPaymentContractException(
                "invalid-commerce-url",
                "权益服务必须使用HTTPS；仅本机开发允许HTTP回环地址。");
        }
        // Inclusive bounds: 1,000 and 60,000 pass, while 999 or 60,001 throw.
        if (timeoutMs is < 1_000 or > 60_000)
        {
            throw new DesktopPaymentContractException(
                "invalid-commerce-timeout",
                "权益服务超时设置无效。");
        }
        // Request paths all begin with "/" and are appended directly to this origin.
        this.baseUrl = parsed.Origin;
        this.accessToken = accessToken;
        this.http = http;
        this.timeoutMs = timeoutMs;
    }

    /// <summary>最近一次能力查询中，服务端是否不支持 supports 查询参数而改用了无参查询。
    /// 每次调用 <see cref="Capabilities"/> 时先复位。</summary>
    public bool QueryRefused { get; private set; }

    public async Task<IReadOnlyList<string>> Capabilities(
        bool askAlipay = true,
        CancellationToken cancel = default)
    {
        // Reset first so an earlier fallback is not reported again. It stays false when askAlipay
        // is false.
        QueryRefused = false;
        if (askAlipay)
        {
            try
            {
                // Request turns a 400 on a GET whose body code is query-not-supported into that
                // exception code, which the filter below catches.
                return DesktopPayment.ValidateCapabilities(await Request(
                    Get,
                    "/v1/desktop-payments/capabilities/me?supports=alipay-page-pay",
                    null,
                    null,
                    200,
                    cancel));
            }
            catch (DesktopPaymentContractException error)
                when (error.Code == "query-not-supported")
            {
                // 只在服务端明确不支持此参数时回落到无参查询；其他失败原样抛出。
                QueryRefused = true;
            }
        }
        // Reached when askAlipay is false or after the fallback. Any failure here propagates,
        // including a second query-not-supported.
        return DesktopPayment.ValidateCapabilities(await Request(
            Get,
            "/v1/desktop-payments/capabilities/me",
            null,
            null,
            200,
            cancel));
    }

    public async Task<DesktopNativeOrder> PrepareAsync(
        string channel,
        string providerProductId,
        string idempotencyKey,
        CancellationToken cancel = default)
    {
        // The checks run in this order: channel, product id, idempotency key. The first mismatch
        // throws before any token fetch or network call.
        if (!DesktopPayment.IsChannel(channel))
        {
            throw new DesktopPaymentContractException(
                "payment-channel-unavailable",
                "支付渠道暂不可用。");
        }
        if (!DesktopPayment.ProductId().IsMatch(providerProductId))
        {
            throw new DesktopPaymentContractException(
                "invalid-payment-product-id",
                "支付商品无效。");
        }
        if (!DesktopPayment.IdempotencyKey().IsMatch(idempotencyKey))
        {
            throw new DesktopPaymentContractException(
                "invalid-payment-idempotency-key",
                "支付幂等键无效。");
        }
        // The body carries only the product id; the idempotency key travels as a header in
        // Request.
        var body = new JsonObject
        {
            ["providerProductId"] = providerProductId,
        };
        // A successful prepare must answer 201. ValidatePrepare receives the requested product and
        // channel along with the response.
        return DesktopPayment.ValidatePrepare(
            await Request(
                Post,
                DesktopPayment.PreparePath(channel),
                body,
                idempotencyKey,
                201,
                cancel),
            providerProductId,
            channel);
    }

    public async Task<string> ConfirmAsync(
        string channel,
        string orderId,
        CancellationToken cancel = default)
    {
        // 渠道与订单 ID 先经校验，绝不把未校验的数据拼接到路径上。
        if (!DesktopPayment.IsChannel(channel))
        {
            throw new DesktopPaymentContractException(
                "payment-channel-unavailable",
                "支付渠道暂不可用。");
        }
        if (!DesktopPayment.OrderId().IsMatch(orderId))
        {
            throw new DesktopPaymentContractException(
                "invalid-payment-order-id",
                "支付订单无效。");
        }
        // Confirm posts an empty JSON object with no idempotency key and requires 200.
        JsonNode result = await Request(
            Post,
            DesktopPayment.ConfirmPath(channel, orderId),
            new JsonObject(),
            null,
            200,
            cancel);
        return DesktopPayment.ValidateConfirmation(result);
    }

    /// <summary>此客户端不提供试用，总是以 trial-unavailable 失败。</summary>
    public Task<string> StartTrialAsync(
        string providerProductId,
        CancellationToken cancel = default) =>
        Task.FromException<string>(new DesktopPaymentContractException(
            "trial-unavailable",
            "试用未开通。"));

    /// <summary>
    /// Shared send path. It returns parsed JSON only when the status equals expected; every other
    /// outcome throws a DesktopPaymentContractException, except caller cancellation, which is
    /// rethrown unchanged.
    /// </summary>
    private async Task<JsonNode> Request(
        HttpMethod method,
        string path,
        JsonObject body,
        string idempotencyKey,
        int expected,
        CancellationToken cancel)
    {
        AccountFetch.Response response;
        string? text;
        try
        {
            // Awaited inside the try, so an unexpected exception from the provider becomes
            // payment-network-failed.
            string? token = await accessToken().ConfigureAwait(false);
            // A null token or one that fails the pattern is rejected before it reaches the header.
            if (token is null || !CommerceRead.SafeToken().IsMatch(token))
            {
                throw new DesktopPaymentContractException(
                    "invalid-commerce-token",
                    "账号访问凭据无效。");
            }
            Dictionary<string, string> headers = new()
            {
                ["Accept"] = "application/json",
                ["Authorization"] = "Bearer " + token,
            };
            // Only PrepareAsync passes a key; the other calls pass null and send no such header.
            if (idempotencyKey is not null)
            {
                headers["Idempotency-Key"] = idempotencyKey;
            }
            response = await AccountFetch.SendJson(
                http,
                method,
                baseUrl + path,
                headers,
                body,
                timeoutMs,
                cancel).ConfigureAwait(false);
        }
        catch (DesktopPaymentContractException)
        {
            // Rethrown as is, so the token error keeps its code instead of being wrapped by the
            // generic catch below.
            throw;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Rethrown only if the caller's token was cancelled. Any other
            // OperationCanceledException falls to the generic catch.
            throw;
        }
        catch (AccountFetch.TimeoutException)
        {
            throw new DesktopPaymentContractException("payment-timeout", "支付服务请求超时。");
        }
        catch (Exception)
        {
            throw new DesktopPaymentContractException("payment-network-failed", "无法连接支付服务。");
        }
        text = response.Text();
        if (response.Status != expected)
        {
            // Checked before the status table, so a session-ending answer takes precedence over
            // every mapping below, 401 included.
            string? sessionEnding = HttpAccountDeviceProvider.SessionEndingAnswer(
                response.Status,
                text);
            if (sessionEnding is not null)
            {
                throw new DesktopPaymentContractException(
                    sessionEnding,
                    "登录已失效，请重新登录。");
            }
            // The body's code only refines the guards below; it is never passed through as the
            // thrown code.
            string? code = DesktopPayment.TrustedErrorCode(text);
            // Arms match top to bottom. A 409 with purchase-in-progress on POST gives
            // purchase-in-progress; the same on GET gives payment-conflict. A 400 or 403 without
            // its listed code falls to payment-http-failed.
            throw response.Status switch
            {
                400 when code == "query-not-supported"
                        && method == Get =>
                    new DesktopPaymentContractException(
                        "query-not-supported",
                        "支付服务不支持该查询。"),
                401 =>
                    new DesktopPaymentContractException(
                        "commerce-auth-required",
                        "账号登录已失效，请重新登录。"),
                403 when code == "purchase-not-open" =>
                    new DesktopPaymentContractException(
                        "purchase-not-open",
                        "此账号暂未开放购买。"),
                404 =>
                    new DesktopPaymentContractException(
                        "payment-channel-unavailable",
                        "支付渠道暂不可用。"),
                409 when code == "payment-order-closed"
                        && method == Post =>
                    new DesktopPaymentContractException(
                        "payment-order-closed",
                        "订单已关闭。"),
                409 when code == "purchase-in-progress"
                        && method == Post =>
                    new DesktopPaymentContractException(
                        "purchase-in-progress",
                        "还有一笔未完成的付款。"),
                409 =>
                    new DesktopPaymentContractException("payment-conflict", "支付请求冲突。"),
                429 =>
                    new DesktopPaymentContractException(
                        "commerce-rate-limited",
                        "请求过于频繁，请稍后重试。"),
                >= 500 =>
                    new DesktopPaymentContractException(
                        "payment-service-unavailable",
                        "支付服务暂不可用。"),
                _ => new DesktopPaymentContractException(
                    "payment-http-failed",
                    "支付服务请求失败。"),
            };
        }
        // The limit counts bytes, not characters. For example, 30,000 CJK characters encode to
        // 90,000 bytes and are rejected.
        if (Encoding.UTF8.GetByteCount(text!) > MaxResponseBytes)
        {
            throw new DesktopPaymentContractException(
                "payment-response-too-large",
                "支付服务响应超过安全上限。");
        }
        // The body must parse as JSON; otherwise invalid-payment-response is thrown.
        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text!), out JsonNode? result))
        {
            throw new DesktopPaymentContractException(
                "invalid-payment-response",
                "支付服务响应不是有效JSON。");
        }
        return result!;
    }
}

/*
 * Submits product feedback to the account service and looks up its result over HTTP, reporting
 * most failures as a ProductFeedbackClientOutcome instead of throwing. Both Submit overloads and
 * Result validate their input locally, then share Exchange, which fetches a bearer token, posts
 * JSON, and decodes and checks the reply. Exchange re-checks the isCurrent callback and the
 * cancellation token after each await, so a call that was overtaken or cancelled reports
 * "superseded" rather than a stale answer. Non-200 replies are mapped by ProductFeedbackContract,
 * and the optional sessionAnswer hook may turn one into a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Feedback
{
    public sealed record ProductFeedbackSubmission(
        string RequestId,
        string Kind,
        string Details,
        string ReplyEmail,
        ProductFeedbackIdentity Client
    );

    public sealed record ProductFeedbackReceipt(
        string RequestId,
        string Status,
        bool Retryable,
        string UpdatedAt
    );

    /// <summary>
    /// Receipt is null in outcomes built by Outcome below; only OutcomeForReceipt can carry a
    /// validated receipt.
    /// </summary>
    public sealed record ProductFeedbackClientOutcome(
        string RequestId,
        string Status,
        bool Retryable,
        string Code,
        ProductFeedbackReceipt Receipt
    );

    public sealed class ProductFeedbackContractException(string code, string message)
        : AccountDeviceContractException(code, message);

    public sealed class ProductFeedbackHttpClient
    {
        private readonly string baseUrl;
        /// <summary>
        /// Called once per Exchange; a throw is reported as signed-out, or as superseded if the
        /// call is no longer current.
        /// </summary>
        private readonly Func<Task<string?>> accessToken;
        private readonly Func<bool> isCurrent;
        private readonly HttpClient http;
        private readonly int timeoutMs;
        /// <summary>
        /// Receives the HTTP status, decoded body text and mapped outcome of a non-200 reply; a
        /// non-null return is thrown from Exchange instead of returning the outcome.
        /// </summary>
        private readonly Func<int, string, ProductFeedbackClientOutcome, Exception?>? sessionAnswer;

        public ProductFeedbackHttpClient(string accountBaseUrl, Func<Task<string?>> accessToken,
            Func<bool> isCurrent, HttpClient http, int timeoutMs = 25_000,
            Func<int, string, ProductFeedbackClientOutcome, Exception?>? sessionAnswer = null)
        {
            baseUrl = AccountBase(accountBaseUrl);
            this.accessToken = accessToken;
            this.isCurrent = isCurrent;
            this.http = http;
            this.timeoutMs = timeoutMs;
            this.sessionAnswer = sessionAnswer;
            // The allowed range is 1000 to 60000 ms inclusive, so the 25000 default passes.
            if (timeoutMs is < 1000 or > 60000)
                throw new ProductFeedbackContractException("product-feedback-configuration-invalid",
                    "反馈请求超时设置无效。");
        }

        public static string AccountBase(string? value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
                throw new ProductFeedbackContractException("product-feedback-configuration-invalid", "账号服务地址无效。");
            string host = uri.Host;
            bool localHttp = host is "127.0.0.1" or "localhost" or "[::1]";
            if ((uri.Scheme != "https" && !(uri.Scheme == "http" && localHttp))
                || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
                throw new ProductFeedbackContractException("product-feedback-configuration-invalid", "账号服务地址无效。");
            return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/');
        }

        /// <summary>
        /// The null-forgiving operators let RequestId, Code and Receipt be null even though the
        /// record declares them non-nullable.
        /// </summary>
        private static ProductFeedbackClientOutcome Outcome(string? requestId, string status,
            bool retryable, string? code)
            => new(requestId!, status, retryable, code!, null!);

        public Task<ProductFeedbackClientOutcome> Submit(JsonNode? value,
            CancellationToken cancellation = default)
        {
            ProductFeedbackSubmission submission;
            try { submission = ProductFeedbackContract.ValidateSubmission(value); }
            catch (ProductFeedbackContractException)
            {
                // The request id is recovered from the raw input when it is well formed, so the
                // caller can still match the invalid outcome to its request.
                string? requestId = value is JsonObject source ? ProductFeedbackContract.Text(source["requestId"]) : null;
                return Task.FromResult(Outcome(
                    ProductFeedbackContract.IsRequestId(requestId) ? requestId : null,
                    "invalid", false, "invalid-product-feedback-request"));
            }
            return Exchange("/v1/account/product-feedback",
                ProductFeedbackContract.ToJson(submission), submission.RequestId, false, cancellation);
        }

        /// <summary>
        /// The record is serialized and sent through the JSON overload, so it passes the same
        /// validation as raw input.
        /// </summary>
        public Task<ProductFeedbackClientOutcome> Submit(ProductFeedbackSubmission submission,
            CancellationToken cancellation = default)
            => Submit(ProductFeedbackContract.ToJson(submission), cancellation);

        public Task<ProductFeedbackClientOutcome> Result(string requestId,
            CancellationToken cancellation = default)
        {
            if (!ProductFeedbackContract.IsRequestId(requestId))
                return Task.FromResult(Outcome(null, "invalid", false,
                    "invalid-product-feedback-request"));
            var body = new JsonObject { ["schemaVersion"] = 1, ["requestId"] = requestId };
            // A lookup may legitimately find no feedback yet, so a null receipt is allowed here
            // but not for Submit.
            return Exchange("/v1/account/product-feedback/result", body, requestId, true, cancellation);
        }

        private bool Current(CancellationToken cancellation)
            => isCurrent() && !cancellation.IsCancellationRequested;

        private async Task<ProductFeedbackClientOutcome> Exchange(string path, JsonObject body,
            string requestId, bool nullableReceipt, CancellationToken cancellation)
        {
            if (!Current(cancellation))
                return Abort(requestId);
            string? token;
            try { token = await accessToken(); }
            catch (Exception) { return Current(cancellation) ? Outcome(requestId, "signed-out", false, "account-auth-required") : Abort(requestId); }
            if (!Current(cancellation))
                return Abort(requestId);
            // The token goes into a header, so it must be 1 to 32768 characters with no CR or LF;
            // a null or empty token means signed-out.
            if (token is not { Length: > 0 and <= 32768 } || token.Contains('\r') || token.Contains('\n'))
                return Outcome(requestId, "signed-out", false, "account-auth-required");

            AccountFetch.Response response;
            try
            {
                // Any exception from sending, including cancellation, goes to Network, which
                // reports superseded when the call is no longer current.
                response = await AccountFetch.SendJson(http, HttpMethod.Post, baseUrl + path,
                    new Dictionary<string, string>
                    {
                        ["Accept"] = "application/json", ["Authorization"] = "Bearer " + token,
                    },
                    body, timeoutMs, cancellation);
            }
            catch (Exception) { return Network(requestId, cancellation); }
            if (!Current(cancellation))
                return Abort(requestId);
            string text;
            try
            {
                // Bodies over 16384 bytes are rejected by reusing the decode-failure path, giving
                // a retryable "unknown" outcome.
                if (response.Body.Length > 16384) throw new DecoderFallbackException();
                text = Utf8.Strict.GetString(response.Body);
                // A leading byte-order mark is removed so the JSON parser sees the first brace.
                if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
            }
            catch (DecoderFallbackException)
            {
                return Outcome(requestId, "unknown", true, "product-feedback-response-invalid");
            }
            if (response.Status != 200)
            {
                ProductFeedbackClientOutcome outcome = ProductFeedbackContract.OutcomeForHttpError(
                    requestId, response.Status, text);
                Exception? sessionError = sessionAnswer?.Invoke(
                    response.Status, text, outcome);
                if (sessionError is not null)
                    throw sessionError;
                return outcome;
            }
            try
            {
                // A success reply must be a JSON object with exactly the keys schemaVersion and
                // receipt, and schemaVersion must be 1; anything else becomes a retryable
                // invalid-response outcome.
                if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out JsonNode? parsed)
                    || parsed is not JsonObject success
                    || !JsJson.HasExactKeys(success, "schemaVersion", "receipt")
                    || !ProductFeedbackContract.IsSchemaOne(success["schemaVersion"]))
                    throw new ProductFeedbackContractException("product-feedback-response-invalid", "");
                // A null receipt means "not found yet" (retryable) for Result, but an invalid
                // response for Submit.
                if (success["receipt"] is null)
                {
                    if (!nullableReceipt)
                        throw new ProductFeedbackContractException("product-feedback-response-invalid", "");
                    return Outcome(requestId, "not-found", true, null);
                }
                // ValidateReceipt is given the expected request id so a receipt for a different
                // request is rejected.
                return ProductFeedbackContract.OutcomeForReceipt(ProductFeedbackContract.ValidateReceipt(
                    success["receipt"], requestId));
            }
            catch (ProductFeedbackContractException)
            {
                return Outcome(requestId, "unknown", true, "product-feedback-response-invalid");
            }
        }

        /// <summary>
        /// Superseded outcomes are not retryable and carry no code, since the caller has moved on.
        /// </summary>
        private ProductFeedbackClientOutcome Abort(string requestId)
            => Outcome(requestId, "superseded", false, null);

        /// <summary>
        /// Re-checking currency here separates a cancelled or overtaken call from a real network
        /// failure, which is retryable.
        /// </summary>
        private ProductFeedbackClientOutcome Network(string requestId,
            CancellationToken cancellation)
        {
            if (!Current(cancellation))
                return Abort(requestId);
            return Outcome(requestId, "unknown", true, "product-feedback-network-failed");
        }
    }

    public sealed record ProductFeedbackAccountCall(
        string AccountId,
        Func<bool> IsCurrent,
        CancellationToken Signal
    );
}

using Prirovia.Desktop.Feedback;
using Xunit;

namespace Prirovia.Desktop.Tests.Feedback;

public class FeedbackTests
{
    const string RequestId = "123e4567-e89b-42d3-a456-426614174000";
    static readonly ProductFeedbackConfiguration Configuration = ProductFeedback.CreateConfiguration("win32", "1.2.3");

    [Fact]
    public void DraftTextRules()
    {
        // The text is trimmed, CRLF becomes LF, and control characters and U+2028 are dropped.
        Assert.Equal("line one\nline two", ProductFeedback.NormalizeDetails("  line one\r\nline\u0007 two\u2028 "));
        // Whitespace alone counts as empty.
        Assert.Equal("empty", ProductFeedback.ValidateDraft(new("problem", " \t\r\n", "")).Details);
        // 2001 characters is one over the 2000 limit.
        Assert.Equal("too-long", ProductFeedback.ValidateDraft(new("problem", new string('a', 2001), "")).Details);
        // 2000 emoji pass although each one is two UTF-16 units. Length counts code points, as the
        // test below shows.
        Assert.Null(ProductFeedback.ValidateDraft(new("problem", string.Concat(Enumerable.Repeat("😀", 2000)), "")).Details);
        Assert.Equal("too-long", ProductFeedback.ValidateDraft(new("problem", string.Concat(Enumerable.Repeat("😀", 2000)) + "a", "")).Details);
        Assert.Equal(2, ProductFeedback.DetailsLength("😀😀"));
        // Before a first submit only an over-long text shows an error.
        Assert.Equal(ProductFeedbackFieldErrors.None, ProductFeedback.VisibleErrors(new("problem", "", "x@"), false));
    }

    [Theory]
    [InlineData("me@example.com", true, true)]
    [InlineData("a!b@example.com", false, true)]
    [InlineData("me@example", false, false)]
    [InlineData("me@exa_mple.com", false, false)]
    [InlineData("me@@example.com", false, false)]
    public void ReplyAddressRules(string address, bool desktop, bool service)
    {
        Assert.Equal(desktop, ProductFeedback.ValidateDraft(new("problem", "x", address)).ReplyEmail is null);
        Assert.Equal(service, ProductFeedbackContract.IsValidReplyEmail(address));
    }

    [Theory]
    [InlineData("ABCDEFGHIJKLMNOP")]
    [InlineData("id 123e4567-e89b-12d3-a456-426614174000")]
    [InlineData("me@example.com")]
    public void SupportIdentityRefusesTokenLikeText(string support)
    {
        var error = Assert.Throws<ProductFeedbackConfigurationException>(() => ProductFeedback.CreateConfiguration("win32", "1.2.3", support));
        Assert.Equal("support-identity-invalid", error.Code);
    }

    [Theory]
    [InlineData(200, "accepted", false, null)]
    [InlineData(429, "limited", true, "account-operation-http-429")]
    [InlineData(401, "signed-out", false, "account-auth-required")]
    [InlineData(502, "unknown", true, "account-operation-http-502")]
    [InlineData(200, "unknown", true, "product-feedback-response-invalid")]
    public async Task SubmissionOutcomes(int status, string outcome, bool retryable, string? code)
    {
        // In the 200 row that expects a code, the receipt names another request id, so the answer
        // is refused as invalid.
        var receiptFor = code is null ? RequestId : "00000000-0000-4000-8000-000000000000";
        // Error statuses come with an empty body, so their outcome rests on the status alone.
        using var server = new Account.AccountLoopback((_, _, _) => (status, status != 200 ? "" :
            $$$"""{"schemaVersion":1,"receipt":{"schemaVersion":1,"requestId":"{{{receiptFor}}}","status":"accepted","retryable":false,"updatedAt":"2026-01-01T00:00:00.000Z"}}"""));
        var prepared = ProductFeedback.PrepareSubmission(new("problem", " It\r\nfails ", "me@example.com"), Configuration, "account_test0001", null, () => RequestId);
        var client = new ProductFeedbackHttpClient(server.Url, () => Task.FromResult<string?>("token"), () => true, new HttpClient());

        var result = await client.Submit(prepared.Submission);

        Assert.Equal((outcome, retryable, code), (result.Status, result.Retryable, result.Code));
        Assert.Equal(ProductFeedbackContract.SubmitPath, server.Requests[0].Path);
        // The details are normalized before sending: " It\r\nfails " goes out as "It\nfails".
        Assert.Contains("\"details\":\"It\\nfails\"", server.Requests[0].Body);
    }
}

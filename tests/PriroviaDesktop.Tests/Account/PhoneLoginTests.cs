using Prirovia.Desktop.Account;
using Xunit;

namespace Prirovia.Desktop.Tests.Account;

public class PhoneLoginTests
{
    /// <summary>
    /// The id is "plr_" plus 43 characters, 47 in all.
    /// </summary>
    static readonly string RequestId = "plr_" + new string('a', 43);

    /// <summary>
    /// Every test gets fresh in-memory storage. DeviceAccessFactory throws, so any device access
    /// during phone login fails the test.
    /// </summary>
    static DesktopAccountService Service(string baseUrl) => new(new DesktopAccountServiceOptions
    {
        Config = NativeOidcDesktopAccountConfig.FromEnvironment(new Dictionary<string, string>
        {
            ["AICODING_ACCOUNT_BASE_URL"] = baseUrl,
            ["AICODING_OIDC_ISSUER"] = baseUrl,
            ["AICODING_OIDC_AUTHORIZATION_ENDPOINT"] = baseUrl + "/authorize",
            ["AICODING_OIDC_TOKEN_ENDPOINT"] = baseUrl + "/token",
            ["AICODING_OIDC_CLIENT_ID"] = "prirovia-desktop",
        })!,
        Lifecycle = new AccountSessionLifecycleCoordinator(new AccountSessionVault(new MemoryAccountSessionStorage())),
        Vault = new AccountSessionVault(new MemoryAccountSessionStorage()),
        Http = new HttpClient(),
        DeviceAccessFactory = _ => throw new InvalidOperationException(),
        PriroviaClient = new PriroviaLoginClientInfo("windows", "Test PC", "1.2.3", () => "client_" + new string('b', 22)),
    });

    /// <summary>
    /// Gives a UTC timestamp with milliseconds and a trailing Z, offset from now by the given
    /// seconds.
    /// </summary>
    static string Iso(double secondsFromNow) =>
        DateTimeOffset.UtcNow.AddSeconds(secondsFromNow).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    [Fact]
    public async Task CodeRequestThenWrongOrMalformedCodeIsRefused()
    {
        // Only the code endpoint succeeds. Every other path, the token exchange included, answers
        // 400 invalid_grant.
        using var server = new AccountLoopback((_, path, _) => path switch
        {
            "/v1/account/phone-login/code" => (202, $$"""{"requestId":"{{RequestId}}","expiresAt":"{{Iso(300)}}","retryAfterSeconds":60}"""),
            _ => (400, """{"error":"invalid_grant"}"""),
        });
        var service = Service(server.Url);

        var view = await service.RequestPhoneCode("+86 138-1234-5678");
        // "+86 138-1234-5678" is sent as the 11 digits "13812345678". The view masks the middle
        // four digits and shows them grouped.
        Assert.Equal(("code", "138 **** 5678"), (view.Step, view.MaskedPhone));
        Assert.Contains("\"phoneNumber\":\"13812345678\"", server.Requests[0].Body);

        // A five-digit code is refused locally, and no token request is made.
        Assert.Equal("phone-login-invalid-code", (await service.SignInWithPhoneCode("12345")).ErrorCode);
        Assert.Single(server.Requests);
        // A six-digit code goes to the token endpoint. The 400 answer maps to code-rejected.
        Assert.Equal("phone-login-code-rejected", (await service.SignInWithPhoneCode("654321")).ErrorCode);
        Assert.Equal("/v1/account/phone-login/token", server.Requests[1].Path);
        Assert.Contains("request_id=" + RequestId, server.Requests[1].Body);
        Assert.NotEqual("signed-in", service.View().Status);
    }

    [Fact]
    public async Task RateLimitCarriesTheServiceWait()
    {
        // The wait of 90 s comes from the error body, not from a header.
        using var server = new AccountLoopback((_, _, _) => (429, """{"error":{"code":"phone-login-rate-limited","retryAfterSeconds":90}}"""));
        var error = await Assert.ThrowsAsync<PhoneLoginRateLimitedException>(() => Service(server.Url).RequestPhoneCode("13812345678"));
        Assert.Equal(("phone-login-rate-limited", 90), (error.Code, PhoneLogin.RetryAfterSeconds(error)));
    }

    [Fact]
    public async Task VerifiedCodeYieldsPriroviaTokens()
    {
        // The code endpoint answers /code and everything else gets the token set. The scope string
        // is space-separated.
        using var server = new AccountLoopback((_, path, _) => path.EndsWith("/code")
            ? (202, $$"""{"requestId":"{{RequestId}}","expiresAt":"{{Iso(300)}}","retryAfterSeconds":0}""")
            : (200, $$"""{"access_token":"{{new string('x', 32)}}","refresh_token":"{{new string('y', 32)}}","token_type":"Bearer","expires_in":3600,"scope":"openid phone"}"""));
        var flow = new NativePhoneLoginFlow(null, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            new PriroviaSessionClient(server.Url, new HttpClient(), null,
                new PriroviaLoginClientInfo("windows", "Test PC", "1.2.3", () => "client_" + new string('b', 22))));

        await flow.RequestCode("13812345678");
        var result = await flow.Verify("123456");
        // The masked phone here has no spaces, unlike the service view's "138 **** 5678".
        Assert.Equal((new string('y', 32), "138****5678"), (result.Tokens.RefreshToken, result.PriroviaMaskedPhone));
        Assert.Equal(new[] { "openid", "phone" }, result.Tokens.Scope);
    }

    [Fact]
    public async Task StaleQrSignInRevokesTheUnusedToken()
    {
        using var server = new AccountLoopback((_, _, _) => (200, "{}"));
        // The last argument throws OperationCanceledException, so the sign-in is dropped and the
        // unused refresh token has to be revoked.
        var view = await Service(server.Url).SignInWithQrTokens(new string('a', 32), new string('r', 32), 3600, "openid",
            () => throw new OperationCanceledException());
        Assert.Equal("qr-login-cancelled", view.ErrorCode);
        // The revoke runs in the background. The loop waits at most 50 × 100 ms = 5 s for it.
        for (var i = 0; i < 50 && server.Requests.Count == 0; i++) await Task.Delay(100);
        Assert.Equal(("/v1/account/qr-login/revoke", "token=" + new string('r', 32) + "&token_type_hint=refresh_token"),
            (server.Requests[0].Path, server.Requests[0].Body));
    }
}

using Prirovia.Desktop.Account;
using Xunit;

namespace Prirovia.Desktop.Tests.Account;

public class AccountContractTests
{
    static readonly string Token = new('t', 32);
    static string Answer(string body) => body == "oversized" ? new string(' ', 4 * 1024 * 1024 + 1) : body;

    [Theory]
    [InlineData(200, "not json", "invalid-account-provider-response")]
    [InlineData(200, """{"schemaVersion":1,"snapshot":{}}""", null)]
    [InlineData(200, "oversized", "account-provider-response-too-large")]
    [InlineData(401, """{"error":{"code":"oidc-account-auth-stale"}}""", "account-session-stale")]
    [InlineData(401, """{"error":{"code":"unauthorized"}}""", "account-provider-auth-required")]
    [InlineData(503, "{}", "account-provider-unavailable")]
    public async Task SessionAnswerRefusals(int status, string body, string? code)
    {
        using var server = new AccountLoopback((_, _, _) => (status, Answer(body)));
        var provider = new HttpAccountDeviceProvider(server.Url, () => Task.FromResult(Token), new HttpClient());
        var error = await Assert.ThrowsAnyAsync<AccountDeviceContractException>(provider.FetchSnapshot);
        if (code is not null) Assert.Equal(code, error.Code);
    }
}

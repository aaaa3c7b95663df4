using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Account;

public class AccountContractTests
{
    /// <summary>
    /// The token is 32 characters long.
    /// </summary>
    static readonly string Token = new('t', 32);
    /// <summary>
    /// "oversized" turns into 4,194,305 spaces. In UTF-8 that is 4,194,305 bytes, one byte past 4
    /// MiB.
    /// </summary>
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
        // A null code means the row checks only the exception type. The empty snapshot row must
        // still be refused, whatever its code.
        if (code is not null) Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task DeviceClaimRefusesAChallengeThatHasAlreadyExpired()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var identity = Host.HostTestData.Identity(Host.HostTestData.ControllerSeed, Host.HostTestData.ControllerDeviceId, "controller");
        // The challenge was issued 200 s ago and expired 100 s ago, so it is stale before the
        // claim begins.
        var challenge = new JsonObject
        {
            ["schemaVersion"] = 1, ["payload"] = new JsonObject
            {
                ["schemaVersion"] = 1, ["service"] = "arc-account-device-claim", ["accountId"] = Host.HostTestData.AccountId,
                ["deviceId"] = Host.HostTestData.ControllerDeviceId, ["challengeNonce"] = new string('n', 32),
                ["issuedAt"] = JsDate.ToIsoString(now - 200_000), ["expiresAt"] = JsDate.ToIsoString(now - 100_000)
            }
        };
        using var server = new AccountLoopback((_, _, _) => (200, JsJson.Stringify(challenge)));
        // The signer returns 64 zero bytes. The claim has to fail before any signature is checked.
        var client = new AccountDeviceClaimHttpClient(server.Url, () => Task.FromResult(Token), () => Task.FromResult(identity),
            _ => Task.FromResult(Convert.ToBase64String(new byte[64])), new HttpClient());

        var error = await Assert.ThrowsAsync<AccountDeviceContractException>(client.Claim);
        Assert.Equal("invalid-device-claim-payload", error.Code);
        // Only the challenge fetch reaches the server. An expired challenge stops the claim before
        // any claim is posted.
        Assert.Single(server.Requests);
    }
}

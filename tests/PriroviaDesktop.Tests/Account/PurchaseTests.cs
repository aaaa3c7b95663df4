using System.Globalization;
using Prirovia.Desktop.Account;
using Xunit;

namespace Prirovia.Desktop.Tests.Account;

public class PurchaseTests
{
    [Theory]
    [InlineData("pending", DesktopPurchasePhase.Expired)]
    [InlineData("active", DesktopPurchasePhase.Completed)]
    public async Task OrderIsPolledUntilTheServerSaysPaidOrItExpires(string confirmation, DesktopPurchasePhase end)
    {
        var now = DateTimeOffset.UtcNow;
        // The order expires 20 s after the start of the fake clock.
        var expiresAt = now.AddSeconds(20).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        var confirms = 0;
        // The first confirm answers 503. Later confirms answer with the row's confirmation, so
        // polling has to survive one failure.
        using var server = new AccountLoopback((_, path, _) => path.EndsWith("/prepare")
            ? (201, $$$"""{"schemaVersion":1,"purchase":{"provider":"wechat-native-pay","orderId":"order-0001","providerProductId":"pro.yearly","amountMinor":9900,"currency":"CNY","codeUrl":"weixin://wxpay/bizpayurl?pr=abc","expiresAt":"{{{expiresAt}}}"}}""")
            : Interlocked.Increment(ref confirms) == 1 ? (503, "{}") : (200, $$$"""{"schemaVersion":1,"confirmation":"{{{confirmation}}}"}"""));
        var gateway = new DesktopPaymentHttpClient(server.Url, () => Task.FromResult(new string('t', 32)), new HttpClient());
        // The delay moves the fake clock forward instead of waiting. A pending order therefore
        // runs past its 20 s expiry quickly.
        var session = new DesktopPurchaseSession(() => gateway, () => "account_test0001", () => now,
            (span, _) => { now += span; return Task.CompletedTask; }, () => "desktop-key-0001");
        var notices = new List<string?>();
        var completed = false;
        session.Changed += (_, _) => notices.Add(session.State.Notice);
        session.Completed += (_, _) => completed = true;

        session.Start("pro.yearly", 9900);
        await session.Running;

        Assert.Equal(end, session.State.Phase);
        Assert.Equal(end == DesktopPurchasePhase.Completed, completed);
        // The 503 surfaces as a "network" notice, not as an ended purchase.
        Assert.Contains("network", notices);
        Assert.Equal("/v1/desktop-payments/wechat-native-pay/orders/order-0001/confirm", server.Requests[^1].Path);
    }
}

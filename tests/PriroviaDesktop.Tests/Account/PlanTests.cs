using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Xunit;

namespace Prirovia.Desktop.Tests.Account;

public class PlanTests
{
    [Fact]
    public void MediaAndFrameRateAreClampedToThePlan()
    {
        // At a (1440, 60) limit, "4k" at 144 fps becomes "2k" at 60.
        Assert.Equal(("2k", 60.0), AccountPlans.ClampMediaProfile("4k", 144, (1440, 60)));
        // "2k" drops to "1080p" under a 1080 limit, and 30 fps stays because it is under the cap.
        Assert.Equal(("1080p", 30.0), AccountPlans.ClampMediaProfile("2k", 30, (1080, 60)));
        // A null limit leaves even a custom profile and 90 fps untouched.
        Assert.Equal(("custom", 90.0), AccountPlans.ClampMediaProfile("custom", 90, null));
        var pro = AccountPlans.Defaults["pro"];
        // The trial raises pro to 144 fps.
        var trial = AccountPlans.WithHighFpsPolicy(pro, true, 144);
        Assert.Equal((144, true), (trial.Effective.MaxFps, trial.HighFpsTrial));
        // Without the trial, a plan that claims 144 fps is still held to 60.
        var capped = AccountPlans.WithHighFpsPolicy(pro with { MaxFps = 144 }, false, 144);
        Assert.Equal((60, false), (capped.Effective.MaxFps, capped.HighFpsTrial));
        // The free plan never gets the trial, even when it is asked for.
        Assert.False(AccountPlans.WithHighFpsPolicy(AccountPlans.Defaults["free"], true, 144).HighFpsTrial);
    }

    [Fact]
    public async Task PlanAndCatalogAreReadFromTheAccountService()
    {
        // Catalog requests get the catalog and every other path gets the plan. The request path
        // decides which.
        using var server = new AccountLoopback((_, path, _) => path.StartsWith(AccountPlans.CatalogPath)
            ? (200, """{"schemaVersion":3,"currency":"CNY","plans":[{"tier":"pro","offers":[{"billing":"annual","priceMinor":9900,"trialDays":7,"recommended":true},{"billing":"monthly-once","priceMinor":1990,"trialDays":null,"recommended":false}]}]}""")
            : (200, """{"schemaVersion":3,"plan":{"tier":"pro","maxVideoHeight":2160,"maxFps":144,"relayMaxBitrateKbps":8000,"terminalsPerHost":8,"maxHosts":600,"maxConcurrentRemoteSessions":1,"taskNotifications":true},"purchaseOpen":true,"highFpsTrial":true}"""));
        var plan = await DesktopAccountPlan.FetchPlan(server.Url, new string('t', 32), new HttpClient());
        Assert.Equal(("pro", 144, true, true), (plan.Plan.Tier, plan.Plan.MaxFps, plan.PurchaseOpen, plan.HighFpsTrial));
        // The plan request carries schemaVersion=3 in its query.
        Assert.Equal("/v1/account/plan?schemaVersion=3", server.Requests[0].Path);
        var catalog = await DesktopAccountPlan.FetchCatalog(server.Url, new HttpClient());
        // The offer is picked by tier and billing. An unknown tier gives null rather than an
        // error.
        Assert.Equal(new AccountPlanOffer("annual", 9900, 7, true), AccountPlans.ChannelOffer(catalog, null, "pro", "annual"));
        Assert.Null(AccountPlans.ChannelOffer(catalog, null, "flagship", "annual"));
    }

    /// <summary>
    /// Rows: two offers both marked recommended, a monthly-once offer with trial days (the accepted
    /// catalog gives it null), and annual listed twice.
    /// </summary>
    [Theory]
    [InlineData("""{"billing":"annual","priceMinor":9900,"trialDays":7,"recommended":true},{"billing":"monthly-auto","priceMinor":1290,"trialDays":7,"recommended":true}""")]
    [InlineData("""{"billing":"monthly-once","priceMinor":1990,"trialDays":7,"recommended":false}""")]
    [InlineData("""{"billing":"annual","priceMinor":9900,"trialDays":null,"recommended":false},{"billing":"annual","priceMinor":9800,"trialDays":null,"recommended":false}""")]
    public void CatalogRefusesInconsistentOffers(string offers) =>
        Assert.Throws<AccountPlanContractException>(() => AccountPlans.ValidateCatalog(
            JsonNode.Parse($$"""{"schemaVersion":3,"currency":"CNY","plans":[{"tier":"pro","offers":[{{offers}}]}]}""")));

    [Theory]
    [InlineData(200, """{"schemaVersion":3,"plan":{"tier":"pro"},"purchaseOpen":true,"highFpsTrial":false}""", "contract")]
    [InlineData(200, "too-big", "desktop-account-plan-unavailable")]
    [InlineData(401, "{}", DesktopAccountPlan.AuthRefusedCode)]
    [InlineData(401, """{"error":{"code":"account-session-stale"}}""", "account-session-stale")]
    public async Task PlanAnswerRefusals(int status, string body, string code)
    {
        // The body is one byte over MaxBytes.
        using var server = new AccountLoopback((_, _, _) => (status, body == "too-big" ? new string(' ', DesktopAccountPlan.MaxBytes + 1) : body));
        var error = await Assert.ThrowsAnyAsync<Exception>(() => DesktopAccountPlan.FetchPlan(server.Url, new string('t', 32), new HttpClient()));
        // Contract failures map to "contract" and coded refusals to their code. The other refusals
        // are told apart by message.
        Assert.Equal(code, error switch
        {
            AccountPlanContractException => "contract",
            AccountDeviceContractException contract => contract.Code,
            _ => error.Message,
        });
    }
}

/*
 * Tests the pricing and billing rules: MarginPricing quotes and included credits, the plan
 * catalog, BusinessPricing, CreditProfit matching coins oldest first, and the order client against
 * a fake HTTP handler. The handler records the request and body it receives and answers with a
 * fixed status and JSON reply, so tests can check what was sent or that nothing was sent.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ElviTia.Commercial;

namespace ElviTia.Tests;

public class CommercialTests
{
    static readonly MarginPolicy Rupee = new() { NetInrPerCredit = 1m };

    [Fact]
    public void Quote_WorkedExample_RoundsCreditsUp_ZeroCostIsFree()
    {
        // A cost of 100 at one rupee per credit is buffered to 115 and priced at 290.12 credits.
        // Tax is asserted as 0.18 of net revenue, and a zero cost quotes zero credits and zero
        // margin.
        var q = MarginPricing.Quote(new OperationCost(100m), Rupee);
        Assert.Equal(115m, q.BufferedCostInr);
        Assert.Equal(290.12m, q.Credits);
        Assert.True(q.NetRevenueInr >= 115m / 0.3964m);
        Assert.Equal(q.NetRevenueInr * 0.18m, q.TaxInr);
        Assert.True(q.GrossMargin >= 0.5m);
        var zero = MarginPricing.Quote(new OperationCost(0m), new MarginPolicy());
        Assert.Equal((0m, 0m), (zero.Credits, zero.GrossMargin));
    }

    /// <summary>
    /// At one rupee per credit, 1000 less the 290.12 quoted for a fixed cost of 100 leaves 709.88,
    /// and 290 cannot cover that quote, so it gives 0. With no fixed cost, 1001 / 0.3 = 3336.666…,
    /// which rounds down to 3336.66.
    /// </summary>
    [Theory]
    [InlineData(290, 100, 1, 0)]
    [InlineData(1000, 100, 1, 709.88)]
    [InlineData(1001, 0, 0.3, 3336.66)]
    public void IncludedCredits_FundsFixedCostFirst_RoundsDown(double price, double fixedCost, double perCredit, double expected) =>
        Assert.Equal((decimal)expected, MarginPricing.IncludedCredits((decimal)price, (decimal)fixedCost,
            new MarginPolicy { NetInrPerCredit = (decimal)perCredit }));

    /// <summary>
    /// Each row breaks one rule: a missing provider cost, a negative provider or infrastructure
    /// cost, a minimum margin of 0.49, or a refund reserve of 0.5.
    /// </summary>
    [Theory]
    [InlineData(null, 0, 0.5, 0.08, "reconciled")]
    [InlineData(-1.0, 0, 0.5, 0.08, "negative")]
    [InlineData(10.0, -1, 0.5, 0.08, "negative")]
    [InlineData(10.0, 0, 0.49, 0.08, "50%")]
    [InlineData(10.0, 0, 0.5, 0.5, "no budget")]
    public void Quote_FailsClosed(double? provider, double infra, double margin, double reserve, string message)
    {
        var policy = new MarginPolicy { MinimumGrossMargin = (decimal)margin, RefundReserveFraction = (decimal)reserve };
        var ex = Assert.Throws<ArgumentException>(() => MarginPricing.Quote(new OperationCost((decimal?)provider, (decimal)infra), policy));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void PlanCatalog_RetiresStarter999_AndBudgetsPerCredit()
    {
        // Exactly these three plan ids are available. 0.2222 equals 9999 / 45000 to four places.
        Assert.Equal(["credits-10000", "credits-22000", "credits-45000"], PlanCatalog.AvailablePlans.Select(p => p.Id));
        Assert.Equal(0.2222m, PlanCatalog.FloorAdvertisedInrPerCredit);
        var policy = new MarginPolicy();
        Assert.Equal(9999m / 1.18m / 45000m, PlanCatalog.BudgetedNetInrPerCredit(policy, true));
        // The other path spreads 999, less the 290.12 quoted for a fixed cost of 100, over 3500
        // credits. A fixed cost of 400 or a negative one throws.
        Assert.Equal((999m - 290.12m) / 3500m, PlanCatalog.BudgetedNetInrPerCredit(policy, false, 100m));
        Assert.Throws<ArgumentException>(() => PlanCatalog.BudgetedNetInrPerCredit(policy, false, 400m));
        Assert.Throws<ArgumentException>(() => PlanCatalog.BudgetedNetInrPerCredit(policy, false, -1m));
    }

    [Fact]
    public void BusinessPricing_Rules()
    {
        var p = new BusinessPricing();
        // Work keys are case-sensitive. A fractional BlindsCoins fails validation while zero
        // passes, and a zero RenderCoins makes RenderCredits throw.
        Assert.Equal(200m, p.WorkCredits("pelmet-ac"));
        Assert.Throws<ArgumentException>(() => p.WorkCredits("Pelmet-AC"));
        Assert.Throws<ArgumentException>(() => (p with { BlindsCoins = 1.5m }).Validate());
        Assert.Throws<ArgumentException>(() => (p with { RenderCoins = 0m }).RenderCredits());
        (p with { BlindsCoins = 0m }).Validate();
        // A positive amount never gives fewer than one credit: 0.0001 gives 1, zero gives 0 and a
        // negative amount throws.
        Assert.Equal(451m, p.Credits(0.5m));
        Assert.Equal(1m, p.Credits(0.0001m));
        Assert.Equal(0m, p.Credits(0m));
        Assert.Throws<ArgumentException>(() => p.Credits(-1m));
        Assert.Equal(70m, new CreditHistoryReport("test", null, null, 0, 100, 0, 100, 30, []).Available);
    }

    /// <summary>
    /// Places an event the given number of hours after a fixed start. Passing a USD cost also sets
    /// the last field to 100; without one, that field is null.
    /// </summary>
    static ProfitEvent Ev(string id, int t, string kind, decimal coins, decimal? inr = null, decimal? usd = null) =>
        new(id, new DateTime(2026, 1, 1).AddHours(t), kind, coins, inr, usd, usd is null ? null : 100m);

    [Fact]
    public void CreditProfit_OldestCoinsFirst_SplitsLayers_FlagsMissingInputs()
    {
        // Sorted by time, use1 takes 3000 of pay's 4000 coins, so revenue is 3000 × 1000 / 4000 =
        // 750 against an expense of 100. use2 takes pay's last 1000 coins and 500 of pay2's, for
        // 250 + 250 = 500. use3 needs 600 coins, more than pay2's remaining 500, so it reaches the
        // grant and gets no revenue.
        var r = CreditProfit.Calculate([
            Ev("use2", 4, "use", -1500m, usd: 1m), Ev("pay", 1, "payment", 4000m, 1000m), Ev("pay2", 2, "payment", 1000m, 500m),
            Ev("use1", 3, "use", -3000m, usd: 1m), Ev("grant", 5, "grant", 1000m, 100m), Ev("use3", 6, "use", -600m, usd: 1m)], 0m);
        Assert.Equal(new ProfitLine(750m, 100m, 650m, "Estimated gross profit; excludes fees, tax and overhead"), r["use1"]);
        Assert.Equal(500m, r["use2"].RevenueInr);
        Assert.Equal((null, 100m, null), (r["use3"].RevenueInr, r["use3"].ExpenseInr, r["use3"].GrossProfitInr));
        Assert.StartsWith("Recharge value missing", r["use3"].Status);
        Assert.Null(r["pay"].RevenueInr);

        // At the same timestamp the payment still funds the use, giving revenue 50. Without a
        // rate, the profit is null.
        var tie = CreditProfit.Calculate([new("a", new DateTime(2026, 1, 1, 1, 0, 0), "use", -100m, null, 1m, null), Ev("B", 1, "payment", 100m, 50m)], 0m)["a"];
        Assert.Equal((50m, (decimal?)null), (tie.RevenueInr, tie.GrossProfitInr));
        Assert.StartsWith("Provider cost/rate missing", tie.Status);
        Assert.Null(CreditProfit.Calculate([Ev("p", 1, "payment", 100m, 50m), Ev("u", 2, "use", -100m, usd: 1m)], 100m)["u"].RevenueInr);
        var overdrawn = CreditProfit.Calculate([new("u", DateTime.MinValue, "use", -50m, null, null, 100m)], 0m)["u"];
        Assert.Equal(((decimal?)null, (decimal?)null), (overdrawn.RevenueInr, overdrawn.ExpenseInr));
    }

    sealed class FakeRazorpay(HttpStatusCode code, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request; public string? Body;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request; Body = await request.Content!.ReadAsStringAsync(ct);
            return new(code) { Content = new StringContent(body) };
        }
    }

    static string Reply(string id = "order_Ab1", int amount = 249900, string currency = "INR", string status = "created") =>
        JsonSerializer.Serialize(new { id, amount, currency, status });

    [Fact]
    public async Task Razorpay_GoodReply_GivesCheckoutOrder()
    {
        var fake = new FakeRazorpay(HttpStatusCode.OK, Reply());
        // The order carries the plan's 10000 credits. The request uses Basic authentication built
        // from the key and secret joined by a colon.
        var order = await new RazorpayTestOrders(new HttpClient(fake), "rzp_test_k", "s").Create("credits-10000");
        Assert.Equal(new CheckoutOrder("order_Ab1", "rzp_test_k", "credits-10000", 249900, "INR", 10000), order);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("rzp_test_k:s")), fake.Request!.Headers.Authorization!.ToString());
        using var sent = JsonDocument.Parse(fake.Body!);
        Assert.Equal((249900, "INR"), (sent.RootElement.GetProperty("amount").GetInt32(), sent.RootElement.GetProperty("currency").GetString()));
    }

    /// <summary>
    /// A live key without live mode and a test key in live mode give InvalidOperationException; the
    /// credits-3500 plan gives ArgumentException. In every case no request reaches the handler.
    /// </summary>
    [Theory]
    [InlineData("rzp_live_k", false, "credits-10000")]
    [InlineData("rzp_test_k", true, "credits-10000")]
    [InlineData("rzp_test_k", false, "credits-3500")]
    public async Task Razorpay_RefusesBeforeSending(string key, bool live, string plan)
    {
        var fake = new FakeRazorpay(HttpStatusCode.OK, Reply());
        var create = () => new RazorpayTestOrders(new HttpClient(fake), key, "s", live).Create(plan);
        if (plan == "credits-3500") await Assert.ThrowsAsync<ArgumentException>(create);
        else await Assert.ThrowsAsync<InvalidOperationException>(create);
        Assert.Null(fake.Request);
    }

    /// <summary>
    /// An error status gives InvalidOperationException. A 200 reply with a hyphenated id, an amount
    /// 100 lower, USD or status paid gives InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "order_Ab1", 249900, "INR", "created")]
    [InlineData(HttpStatusCode.OK, "order_Ab-1", 249900, "INR", "created")]
    [InlineData(HttpStatusCode.OK, "order_Ab1", 249800, "INR", "created")]
    [InlineData(HttpStatusCode.OK, "order_Ab1", 249900, "USD", "created")]
    [InlineData(HttpStatusCode.OK, "order_Ab1", 249900, "INR", "paid")]
    public async Task Razorpay_RejectsBadReply(HttpStatusCode code, string id, int amount, string currency, string status)
    {
        var create = () => new RazorpayTestOrders(new HttpClient(new FakeRazorpay(code, Reply(id, amount, currency, status))), "rzp_test_k", "s").Create("credits-10000");
        if (code == HttpStatusCode.OK) await Assert.ThrowsAsync<InvalidDataException>(create);
        else await Assert.ThrowsAsync<InvalidOperationException>(create);
    }
}

/*
 * Holds the fixed list of one-time credit packs with their display names and per-credit prices. It
 * also derives the lowest net INR each credit must cover after tax and fixed service cost. The
 * retired pack stays in Plans, so both floor calculations still include it, while AvailablePlans
 * hides it.
 */
namespace ElviTia.Commercial;
public sealed record CreditPlan(string Id, decimal PriceInr, int Credits)
{
    /// <summary>
    /// Two ids share the display name Starter. Ids not listed return themselves as the name.
    /// </summary>
    public string Name => Id switch { "credits-3500" => "Starter", "credits-10000" => "Starter", "credits-22000" => "Professional", "credits-45000" => "Studio", _ => Id };
    public string? HostedButtonId => Id switch { "credits-10000" => "pl_PLACEHOLDER_10000", "credits-22000" => "pl_PLACEHOLDER_22000", "credits-45000" => "pl_PLACEHOLDER_45000", _ => null };
    public string ApproxRooms => Id switch { "credits-10000" => "3–6", "credits-22000" => "7–14", "credits-45000" => "15–30", _ => "" };
    /// <summary>
    /// Throws on zero Credits; for example, 2,499 / 10,000 gives 0.2499.
    /// </summary>
    public decimal AdvertisedInrPerCredit => PriceInr / Credits;
}
public static class PlanCatalog
{
    public const string Version = "2026-10-26-named-packs-v5";
    public const string BillingPeriod = "One-time credit packs";
    public const string TaxTreatment = "Pending confirmation";
    public const string RetiredStarterMessage = "The Starter pack (INR 999) has been discontinued. Choose Starter: INR 2,499 for 10,000 credits. Your existing credits remain valid.";
    public static bool IsRetired(string id) => id == "credits-3500";
    public static IReadOnlyList<CreditPlan> Plans { get; } = Array.AsReadOnly(new[] {
        new CreditPlan("credits-3500", 999m, 3500),
        new CreditPlan("credits-10000", 2499m, 10000),
        new CreditPlan("credits-22000", 4999m, 22000),
        new CreditPlan("credits-45000", 9999m, 45000)});
    public static IReadOnlyList<CreditPlan> AvailablePlans { get; } = Array.AsReadOnly(Plans.Where(p => p.Id != "credits-3500").ToArray());
    /// <summary>
    /// With the current list, the minimum is the 45,000 pack at 9,999 / 45,000 ≈ 0.2222.
    /// </summary>
    public static decimal FloorAdvertisedInrPerCredit => Plans.Min(p => p.AdvertisedInrPerCredit);
    public static decimal BudgetedNetInrPerCredit(MarginPolicy costs, bool pricesIncludeTax,
        decimal fixedServiceCostInr = 0m)
    {
        costs.Validate();
        if (fixedServiceCostInr < 0) throw new ArgumentException("Fixed service cost cannot be negative.");
        // Quotes an operation whose only nonzero part is the fixed service cost, with the net rate
        // forced to 1. Its NetRevenueInr is the amount each pack must give up before credits are
        // priced.
        decimal fixedRevenue = MarginPricing.Quote(
            new OperationCost(0m, fixedServiceCostInr, 0m),
            costs with { NetInrPerCredit = 1m }).NetRevenueInr;
        // For each plan, this strips sales tax when prices include it, subtracts the fixed amount
        // and divides by credits. For example, a tax fraction of 0.18 with no fixed cost gives
        // 9,999 / 1.18 / 45,000 ≈ 0.1883 for the largest pack.
        decimal floor = Plans.Min(plan => (((pricesIncludeTax
            ? plan.PriceInr / (1m + costs.SalesTaxFraction) : plan.PriceInr) - fixedRevenue) / plan.Credits));
        // Rejects a zero or negative floor, which means some plan cannot cover the fixed amount.
        if (floor <= 0) throw new ArgumentException(
            "The lowest-price plan cannot cover the supplied fixed costs at 50% margin. Review costs or plan terms.");
        return floor;
    }
}

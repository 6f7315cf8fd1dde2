/*
 * Turns a known operation cost into a credit price that meets a minimum gross margin after gateway
 * fees, sales tax and refund reserve. MarginPolicy holds the fractions and validates them,
 * OperationCost sums a known INR cost, and MarginPricing.Quote uses both to produce a priced
 * breakdown. IncludedCredits reuses Quote to find how many credits a fixed-price plan can fund.
 * Every pricing call re-validates the policy, so bad inputs throw instead of yielding a price.
 */
namespace ElviTia.Commercial;

/// <summary>Global pricing constraints. Pricing refresh fails closed on invalid inputs.</summary>
public sealed record MarginPolicy
{
    public string Version { get; init; } = "approved-plans-staging-v1";
    public decimal MinimumGrossMargin { get; init; } = 0.50m;
    /// <summary>Net ₹ revenue per approved credit after taxes and fees.</summary>
    public decimal NetInrPerCredit { get; init; } = PlanCatalog.FloorAdvertisedInrPerCredit;
    public decimal GatewayFeeFraction { get; init; } = 0.02m;
    public decimal SalesTaxFraction { get; init; } = 0.18m;
    public decimal CostReserveFraction { get; init; } = 0.15m;
    public decimal RefundReserveFraction { get; init; } = 0.08m;
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Version) || Version.Length > 80) throw new ArgumentException("A pricing version is required.");
        if (MinimumGrossMargin < 0.50m || MinimumGrossMargin >= 1m) throw new ArgumentException("Gross margin must be at least 50% and below 100%.");
        if (NetInrPerCredit <= 0m || NetInrPerCredit > 10000m) throw new ArgumentException("Credit value must be positive.");
        if (GatewayFeeFraction is < 0m or >= 1m || SalesTaxFraction is < 0m or > 1m || CostReserveFraction is < 0m or > 1m || RefundReserveFraction is < 0m or >= 1m) throw new ArgumentException("Invalid cost or tax fraction.");
        // Keeps the divisor in Quote positive; with the defaults it is 1 − 0.50 − 0.02 × 1.18 −
        // 0.08 = 0.3964.
        if (1m - MinimumGrossMargin - GatewayFeeFraction * (1m + SalesTaxFraction) - RefundReserveFraction <= 0m) throw new ArgumentException("Fees and reserves leave no budget for the target margin.");
    }
}

public sealed record OperationCost(decimal? ProviderInr, decimal InfrastructureInr = 0m, decimal OtherInr = 0m)
{
    public decimal Total()
    {
        if (ProviderInr is null) throw new ArgumentException("Unknown provider usage must be reconciled; it is not free.");
        if (ProviderInr < 0m || InfrastructureInr < 0m || OtherInr < 0m) throw new ArgumentException("Costs cannot be negative.");
        return ProviderInr.Value + InfrastructureInr + OtherInr;
    }
    /// <summary>
    /// Negative infrastructure or other amounts are not rejected here; they throw later, when Total
    /// runs.
    /// </summary>
    public static OperationCost FromUsd(decimal? usd, decimal inrPerUsd, decimal infrastructure = 0m, decimal other = 0m)
    {
        if (usd is null or < 0m || inrPerUsd <= 0m) throw new ArgumentException("Known USD cost and a positive settled/budget exchange rate are required.");
        return new OperationCost(usd.Value * inrPerUsd, infrastructure, other);
    }
}

public sealed record CreditQuote(string PolicyVersion, decimal Credits, decimal NetRevenueInr, decimal TaxInr, decimal CustomerTotalInr,
    decimal DirectCostInr, decimal BufferedCostInr, decimal GatewayCostInr, decimal RefundReserveInr, decimal GrossMargin);

public static class MarginPricing
{
    public static CreditQuote Quote(OperationCost cost, MarginPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(cost); ArgumentNullException.ThrowIfNull(policy); policy.Validate();
        decimal direct = cost.Total();
        // The cost reserve pads direct cost, e.g. 100 × 1.15 = 115 with the default fraction.
        decimal buffered = direct * (1m + policy.CostReserveFraction);
        // Buffered cost, the target margin, the gateway fee on the tax-inclusive total and the
        // refund reserve all scale with net, so net must be at least buffered over the remaining
        // share, e.g. 115 / 0.3964 ≈ 290.11.
        decimal netNeeded = buffered / (1m - policy.MinimumGrossMargin - policy.GatewayFeeFraction * (1m + policy.SalesTaxFraction) - policy.RefundReserveFraction);
        // Rounding up to hundredths of a credit keeps net at or above netNeeded, so the margin
        // below never drops under the minimum.
        decimal credits = decimal.Ceiling(netNeeded / policy.NetInrPerCredit * 100m) / 100m;
        decimal net = credits * policy.NetInrPerCredit;
        decimal tax = net * policy.SalesTaxFraction;
        decimal gateway = (net + tax) * policy.GatewayFeeFraction;
        decimal reserve = net * policy.RefundReserveFraction;
        // Net is zero only when credits are zero, which happens when direct cost is zero.
        decimal margin = net == 0m ? 0m : 1m - (buffered + gateway + reserve) / net;
        return new CreditQuote(policy.Version, credits, net, tax, net + tax, direct, buffered, gateway, reserve, margin);
    }
    public static decimal IncludedCredits(decimal netPlanPrice, decimal fixedServiceCost, MarginPolicy policy)
    {
        policy.Validate();
        if (netPlanPrice <= 0m || fixedServiceCost < 0m) throw new ArgumentException("Set the plan price and fixed service cost before selling it.");
        // This is the net revenue that the fixed service cost alone needs at the target margin.
        decimal costNeeded = Quote(new OperationCost(0m, fixedServiceCost), policy).NetRevenueInr;
        if (costNeeded >= netPlanPrice) return 0m;
        // Rounding down to hundredths keeps included credits within what the leftover price funds.
        return Math.Floor((netPlanPrice - costNeeded) / policy.NetInrPerCredit * 100m) / 100m;
    }
}

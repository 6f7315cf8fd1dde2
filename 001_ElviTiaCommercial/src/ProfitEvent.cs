namespace ElviTia.Commercial;

/// <summary>
/// A business event that contributes to credit profit. Recharge amount is
/// nullable because a provider may grant balance directly without payment.
/// </summary>
public sealed record ProfitEvent(
    string Id,
    DateTime At,
    string Kind,
    decimal Coins,
    decimal? RechargeInr,
    decimal? CostUsd,
    decimal? InrPerUsd);

/// <summary>
/// Profit is intentionally partial until all revenue and cost inputs are known.
/// Negative profit is a real outcome for the included operation, not a floor.
/// </summary>
public sealed record ProfitLine(
    decimal? RevenueInr,
    decimal? ExpenseInr,
    decimal? GrossProfitInr,
    string Status);

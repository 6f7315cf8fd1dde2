/*
 * Works out per-event gross profit by treating added coins as a queue of layers, each with an
 * optional recharge value per coin, and draining the oldest layers first as coins are used. Events
 * are replayed in time order. Each result is keyed by event Id, so a repeated Id keeps only its
 * last line.
 */
namespace ElviTia.Commercial;

public static class CreditProfit
{
    /// <summary>
    /// Allocate recharge revenue to operations that consume coins, taking the
    /// oldest added coins first. Coins without a known recharge value leave the
    /// consuming operation's revenue unavailable.
    /// </summary>
    public static Dictionary<string, ProfitLine> Calculate(
        IReadOnlyList<ProfitEvent> events,
        decimal openingCoins)
    {
        // The front of the list is the oldest layer. Opening coins carry no known value, so
        // consuming them makes that operation's revenue unavailable.
        var layers = new LinkedList<(decimal Coins, decimal? RevenuePerCoin)>();
        if (openingCoins > 0) layers.AddLast((openingCoins, null));
        var result = new Dictionary<string, ProfitLine>();

        // The ordinal Id tie-break keeps the replay order stable when timestamps match.
        foreach (var e in events.OrderBy(x => x.At).ThenBy(x => x.Id, StringComparer.Ordinal))
        {
            if (e.Coins > 0)
            {
                layers.AddLast((e.Coins,
                    e.Kind == "payment" && e.RechargeInr.HasValue ? e.RechargeInr.Value / e.Coins : null));
                result[e.Id] = new ProfitLine(null, null, null,
                    "Coins added; income is allocated when used");
                continue;
            }

            // Zero-coin events also land here and get zero revenue, with revenueComplete still
            // true.
            decimal consumed = -e.Coins, revenue = 0;
            bool revenueComplete = true;
            while (consumed > 0 && layers.Count > 0)
            {
                var layer = layers.First!.Value;
                decimal used = Math.Min(consumed, layer.Coins);
                if (layer.RevenuePerCoin is decimal rate) revenue += used * rate;
                else revenueComplete = false;
                consumed -= used;
                layers.RemoveFirst();
                // A partly used layer goes back at the front so it is drained next; for example,
                // using 30 of 100 coins at 0.5 adds 15 INR and leaves 70.
                if (layer.Coins > used) layers.AddFirst((layer.Coins - used, layer.RevenuePerCoin));
            }
            if (consumed > 0) revenueComplete = false; // Negative balance must not be treated as revenue.

            decimal? expense = e.CostUsd.HasValue && e.InrPerUsd.HasValue ? e.CostUsd.Value * e.InrPerUsd.Value : null;
            decimal? revenueResult = revenueComplete ? revenue : null;
            // Lifted decimal subtraction gives a null profit when either revenue or expense is
            // null.
            result[e.Id] = new ProfitLine(revenueResult, expense,
                revenueResult - expense,
                !revenueComplete
                    ? "Recharge value missing; profit unavailable"
                    : !expense.HasValue
                        ? "Provider cost/rate missing; profit unavailable"
                        : "Estimated gross profit; excludes fees, tax and overhead");
        }
        return result;
    }
}

namespace ElviTia;

using static CustomerAccount;

/// <summary>
/// Balance reads from the backend. A caller that asks while a read through the same fetch is still
/// in flight shares that read, so the timer, window load and startup do not stack requests.
/// </summary>
public static class BalanceRefresh
{
    static Func<Task<BillingState>>? pendingFetch;
    static Task<BillingState>? pending;

    public static Task<BillingState> Fetch(Func<Task<BillingState>> fetch)
    {
        if (pending is { IsCompleted: false } && pendingFetch == fetch) return pending;
        pendingFetch = fetch;
        return pending = fetch();
    }
}

using System.Collections.Concurrent;

namespace ElviTia;

/// <summary>
/// A per-user marker that changes whenever this app commits a charge, so a balance read that
/// started before the charge can be recognised and dropped.
/// </summary>
public static class LocalBalance
{
    static readonly ConcurrentDictionary<string, long> stamps = new();
    public static long WorkStamp(string user) => stamps.GetValueOrDefault(user);
    internal static void Spend(string user) => stamps.AddOrUpdate(user, 1, (_, stamp) => stamp + 1);
}

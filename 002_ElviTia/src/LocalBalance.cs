using System.Collections.Concurrent;

namespace ElviTia;

/// <summary>
/// Per user, the last work this app committed a charge for. A balance read that started before a
/// newer local charge finds a different stamp afterwards and is dropped.
/// </summary>
public static class LocalBalance
{
    static readonly ConcurrentDictionary<string, string> stamps = new();
    public static string WorkStamp(string user) => stamps.GetValueOrDefault(user, "");
    internal static void Spend(string user, string work) => stamps[user] = work;
}

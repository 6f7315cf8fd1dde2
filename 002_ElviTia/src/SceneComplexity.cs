/*
 * Rejects oversized scenes: up to 1,500 objects always pass and over 6,000 always fail. In
 * between, local insert parts count once per kitchen bay key.
 */
using System.IO;
using System.Text.RegularExpressions;
namespace ElviTia;
public static class SceneComplexity {
    public static void Validate(IReadOnlyCollection<SceneObject> objects){
        if(objects.Count<=1500)return;
        if(objects.Count>6000)
            throw new InvalidDataException("This scene exceeds the 6,000-part local-detail limit. Reduce decorative detail or split the project.");
        // Example: 1,400 ordinary objects plus 900 insert parts spread over 50 bays count as
        // 1,450, so the scene passes.
        if(objects.Count(o=>!IsLocalInsertPart(o))+objects.Where(IsLocalInsertPart).Select(o=>o.KitchenBayKey).Distinct().Count()>1500)
            throw new InvalidDataException("This scene exceeds 1,500 model objects/cabinet groups. Reduce the model scope; local basket strips are counted as groups.");
    }
    /// <summary>
    /// A local insert part is a box with a bay front, a part stamp, a "Local insert - " label and a
    /// kitchen_local_ key ending in twelve lowercase hex digits.
    /// </summary>
    internal static bool IsLocalInsertPart(SceneObject o)=>o is{Kind:"box"}and{KitchenBayFront:not null,KitchenPartStamp.Length:>0,Label:var label}&&label.StartsWith("Local insert - ",StringComparison.Ordinal)&&Regex.IsMatch(o.KitchenBayKey,"^kitchen_local_[0-9a-f]{12}$");
}

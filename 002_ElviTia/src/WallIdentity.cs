/*
 * Codes already assigned are kept per trimmed, case-insensitive name, and the first code found
 * wins among duplicates. Each uncoded object with a non-blank name gets its name's code, or else
 * the next generated code not yet in use.
 */
namespace ElviTia;

/// <summary>Gives every named wall a stable code (Wall A, Wall B, …): segments sharing a wallName share its code.</summary>
public static class WallIdentity
{
    public static void Ensure(Scene scene)
    {
        var codes = scene.Objects.Where(o => o.WallCode.Length > 0 && o.WallName.Length > 0)
            .GroupBy(o => o.WallName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().WallCode, StringComparer.OrdinalIgnoreCase);
        var used = scene.Objects.Select(o => o.WallCode).Where(c => c.Length > 0).ToHashSet();
        int next = 0;
        foreach (var o in scene.Objects.Where(o => o.WallCode.Length == 0 && o.WallName.Trim().Length > 0))
        {
            if (!codes.TryGetValue(o.WallName.Trim(), out var code))
            {
                do code = "Wall " + Letters(next++); while (used.Contains(code));
                used.Add(code); codes[o.WallName.Trim()] = code;
            }
            o.WallCode = code;
        }
    }

    /// <summary>
    /// Bijective base 26: 0 is A, 25 is Z, 26 is AA, 27 is AB and 52 is BA.
    /// </summary>
    static string Letters(int n) => n < 26 ? ((char)('A' + n)).ToString() : Letters(n / 26 - 1) + (char)('A' + n % 26);
}

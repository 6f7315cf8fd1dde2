using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>Keeps revisions cheap: local numeric corrections, request size checks and the token budget.</summary>
public static class RevisionEconomy
{
    const string Dimension = @"(?<dim>width|depth|height)";
    const string Length = @"(?<value>\d+(?:\.\d+)?)\s*(?<unit>mm|cm|m|in|inch|inches|ft|feet)\b";

    /// <summary>A plain numeric correction: a dimension and a measured value, nothing added or replaced.</summary>
    public static bool Simple(string revision) =>
        Regex.IsMatch(revision, @"(?i)\b(width|depth|height|wide|deep|tall|high|size|dimension)\b") && Regex.IsMatch(revision, @"(?i)\d+(?:\.\d+)?\s*(mm|cm|m|in|inch|inches|ft|feet|'|"")")
        && !CompactPlanning.NeedsLibrary(revision);

    /// <summary>
    /// "Set &lt;id&gt; width to 900 mm" on an existing object is applied locally without the AI: width and
    /// depth keep the centre, height keeps the base.
    /// </summary>
    public static bool TryLocal(Project p, Scene? previous, string revision, out Scene? scene)
    {
        scene = null;
        if (previous == null || p.CurrentModeler != p.Modeler || p.ImportedMax || p.LiveMax) return false;
        var match = Regex.Match(revision.Trim(), @"^(?:set|change|make)\s+(?<id>[A-Za-z][A-Za-z0-9_]{0,63})\s+" + Dimension + @"\s+(?:to|=)\s*" + Length + @"\.?$", RegexOptions.IgnoreCase);
        if (!match.Success || previous.Object(match.Groups["id"].Value) is not { Size.Length: 3 } target) return false;
        double mm = double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture) * match.Groups["unit"].Value.ToLowerInvariant() switch
        {
            "mm" => 1, "cm" => 10, "m" => 1000, "ft" or "feet" => 304.8, _ => 25.4
        };
        if (mm is < 1 or > 200000) return false;
        scene = previous.Clone();
        var changed = scene.Object(target.Id)!;
        changed.Size[match.Groups["dim"].Value.ToLowerInvariant() switch { "width" => 0, "depth" => 1, _ => 2 }] = mm;
        scene.Summary = $"Changed {CustomerCopy.Clean(changed.Label.Length > 0 ? changed.Label : changed.Id)} {match.Groups["dim"].Value.ToLowerInvariant()} to {mm:0.#} mm locally.";
        scene.Assumptions = [];
        scene.Validate();
        return true;
    }

    /// <summary>The text of one revision content part, counted in the request size.</summary>
    public static string ContentText(object part) =>
        JsonSerializer.SerializeToElement(part).TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString()! : "";

    /// <summary>Refuses a request text larger than the economy (60,000 characters) or overall (400,000) limit.</summary>
    public static void CheckInput(Project p, bool patch, string text)
    {
        if (patch && p.EconomyRevisions && text.Length > 60_000)
            throw new InvalidDataException("This economy revision sends too much model context. Name one unit/room or turn Economy revisions off.");
        if (text.Length > 400_000)
            throw new InvalidDataException("The drawing and model context are too large to send. Reduce the drawing or room scope.");
    }

    /// <summary>Effort and output tokens: economy patches with at most 24 targets run at low effort with a smaller budget.</summary>
    public static (string Effort, int Tokens) Budget(Project p, bool patch, RevisionContext? context, string? revision)
    {
        if (!patch) return (p.PlanningEffort, 64_000);
        if (p.EconomyRevisions && context is { } c && c.Targets.Count <= 24)
            return ("low", revision != null && Simple(revision) ? 8_000 : 16_000);
        return (p.PlanningEffort, 32_000);
    }
}

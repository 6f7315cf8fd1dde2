/*
 * Holds a room's wall height and opening levels in one unit, reads typed heights, checks that the
 * levels fit together and writes them as prompt text. ParseHeight turns decimal or feet/inch input
 * into the selected unit. Validate requires finite, non-negative levels, with each sill below its
 * lintel and no lintel above the wall. Prompt runs Validate before building any text. The kitchen
 * sill and lintel are optional overrides, and the kitchen sill falls back to the general lintel
 * for its check.
 */
using System.Globalization;

namespace ElviTia;

public sealed class RoomSetup
{
    /// <summary>
    /// A project's starting setup is in feet, while a bare new RoomSetup defaults to millimeters
    /// with every level unset.
    /// </summary>
    public static RoomSetup Defaults() => new()
    { Units = "Feet", WallHeight = 10, LintelLevel = 7, SillLevel = 2, DoorPosition = "Closed" };

    /// <summary>Decimal values plus feet/inch-tick syntax.</summary>
    public static double? ParseHeight(string? text, string units, string label)
    {
        units = ProjectUnits.Normalize(units);
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A leading ASCII hyphen or Unicode minus is stripped and the rest parsed recursively,
        // then negated. Validate later refuses negative levels.
        if (text.TrimStart().StartsWith("−") || text.TrimStart().StartsWith("-"))
        {
            var magnitude = ParseHeight(text.TrimStart()[1..], units, label);
            return magnitude is null ? null : -magnitude;
        }
        // Typographic primes and curly quotes are mapped to plain ' and " so the pattern below
        // only needs those.
        string value = text.Trim().Replace('′','\'').Replace('’','\'').Replace('″','"').Replace('“','"').Replace('”','"');
        var match = System.Text.RegularExpressions.Regex.Match(value,
            "^(?:(?<feet>(?:[0-9]+(?:\\.[0-9]+)?|\\.[0-9]+))\\s*(?:'|ft|feet|foot)\\s*)?(?:(?<inch>(?:[0-9]+(?:\\.[0-9]+)?|\\.[0-9]+))\\s*(?:\"|in|inches|inch))?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        double Read(string name) => match.Groups[name].Success
            ? double.Parse(match.Groups[name].Value, CultureInfo.InvariantCulture) : 0;
        // An empty string matches the pattern with neither group set, so the group check is what
        // separates real feet/inch input from a plain number.
        if (match.Success && (match.Groups["feet"].Success || match.Groups["inch"].Success))
        {
            // Everything becomes inches first. 7' 6" is 7·12+6 = 90 inches, which is 7.5 in Feet,
            // 2286 in Millimeters or 228.6 in Centimeters.
            double inchesAbsolute = Read("feet") * 12 + Read("inch");
            return units switch
            {
                "Inches" => inchesAbsolute,
                "Feet" => inchesAbsolute / 12,
                "Millimeters" => inchesAbsolute * 25.4,
                "Centimeters" => inchesAbsolute * 2.54,
                "Meters" => inchesAbsolute * .0254,
                _ => throw new InvalidDataException("Choose valid height units.")
            };
        }
        // A number without a unit mark is taken as already in the selected units. Exponent and
        // thousands notation are not accepted, and the finiteness check refuses infinity and NaN.
        if (double.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out double decimalValue) && double.IsFinite(decimalValue))
            return decimalValue;
        throw new InvalidDataException(label + ": enter a number in selected units, or feet/inches such as 10', 7' 6\" or 24\".");
    }

    public void Validate()
    {
        // Units must be one of the five normalized names, so an unnormalized "Feet / Inches" is
        // refused here.
        if (!new[] { "Millimeters", "Centimeters", "Meters", "Inches", "Feet" }.Contains(Units)) throw new InvalidDataException("Choose valid height units.");
        foreach (var value in new[] { WallHeight, LintelLevel, SillLevel, KitchenSillLevel, KitchenLintelLevel })
            if (value is { } nonNegative && (!double.IsFinite(nonNegative) || nonNegative < 0))
                throw new InvalidDataException("Room levels must be finite, non-negative numbers.");
        // These relational patterns match only set values, so an unset wall height or lintel
        // passes. The later checks likewise skip any level left null.
        if (WallHeight is <= 0 || LintelLevel is <= 0)
            throw new InvalidDataException("Wall height and lintel level must be greater than zero.");
        if (LintelLevel is { } lintelMax && WallHeight is { } wallCeiling && lintelMax > wallCeiling)
            throw new InvalidDataException("Lintel level cannot exceed wall height.");
        if (SillLevel is { } sill)
        {
            if (LintelLevel is { } lintel && sill >= lintel)
                throw new InvalidDataException("Window sill must be below lintel level.");
            if (WallHeight is { } ceiling && sill >= ceiling)
                throw new InvalidDataException("Window sill must be below wall height.");
        }
        if (KitchenLintelLevel is { } kitchenLintel &&
            (kitchenLintel <= 0 || (WallHeight is { } wallH && kitchenLintel > wallH)))
            throw new InvalidDataException("Kitchen window lintel must be above zero and no higher than the wall.");
        if (KitchenSillLevel is { } kitchenSill)
        {
            // The kitchen sill is compared with the kitchen lintel when one is given, otherwise
            // with the general lintel. With a lintel of 7 and no kitchen lintel, a kitchen sill of
            // 7 is refused.
            var kitchenHead = KitchenLintelLevel ?? LintelLevel;
            if (kitchenHead.HasValue && kitchenSill >= kitchenHead.Value)
                throw new InvalidDataException("Kitchen window sill must be below kitchen lintel level.");
            if (WallHeight is { } wallHeight && kitchenSill >= wallHeight)
                throw new InvalidDataException("Kitchen window sill must be below wall height.");
        }
        if (!new[] { "From drawing", "Open", "Closed" }.Contains(DoorPosition))
            throw new InvalidDataException("Choose a valid door position.");
    }

    public string Prompt()
    {
        // Because validation runs first, an inconsistent setup throws here, and so does any text
        // built on this prompt, instead of producing contradictory instructions.
        Validate();
        var parts = new List<string>();
        // Values are written with the invariant culture, so decimals always use a point, followed
        // by the Units name as stored.
        if (WallHeight is { } wall) parts.Add($"Wall height: {wall.ToString(CultureInfo.InvariantCulture)} {Units}.");
        if (LintelLevel is { } lintel) parts.Add(
            $"Door and other-room window opening head (lintel level): {lintel.ToString(CultureInfo.InvariantCulture)} {Units} above finished floor.");
        // The sill label switches to other-room wording whenever a kitchen sill is set, which
        // keeps the two sills distinct in the text.
        if (SillLevel is { } sill) parts.Add(
            $"{(KitchenSillLevel.HasValue ? "Other-room window sill (living / dining / bedroom)" : "Window sill")}: {sill.ToString(CultureInfo.InvariantCulture)} {Units} above finished floor.");
        if (KitchenSillLevel is { } kitchenSill)
            parts.Add($"Kitchen windows only: sill {kitchenSill.ToString(CultureInfo.InvariantCulture)} {Units} above finished floor. Apply this only to windows serving the kitchen zone, including in an open-plan living/dining/kitchen; never apply it to living/dining/bedroom windows. This is the bottom level, not the window height. Use the separate kitchen lintel when supplied, otherwise the general lintel, as the opening head unless the drawing or explicit instructions give a specific head. Identify kitchen windows from the drawing; ask if their zone is unclear. Do not add windows or partitions merely to apply these levels.");
        if (KitchenLintelLevel is { } kitchenLintelPrompt)
            parts.Add($"Kitchen window opening head ONLY: {kitchenLintelPrompt.ToString(CultureInfo.InvariantCulture)} {Units} above finished floor, overriding the general lintel for kitchen windows. Window height equals kitchen lintel minus kitchen sill; do not apply this head to doors or other rooms.");
        parts.Add("Door leaves: CLOSED in their frames; preserve opening dimensions.");
        return parts.Count == 0 ? "" : "\nUser room settings (explicit dimensions; convert to scene units, not drawing/output unit overrides):\n" +
            string.Join("\n", parts) + "\nFor revisions preserve unrelated existing geometry; apply these settings only to relevant requested work. Do not invent missing dimensions.";
    }

    public string Units { get; set; } = "Millimeters";
    public double? WallHeight { get; set; }
    public double? LintelLevel { get; set; }
    public double? SillLevel { get; set; }
    public double? KitchenLintelLevel { get; set; }
    public double? KitchenSillLevel { get; set; }
    public bool KitchenSillConfigured { get; set; }
    public string DoorPosition { get; set; } = "Closed";
}

/*
 * Rewrites lengths in user-facing text into the project's display unit. Label gives the unit
 * suffix, Length formats a millimeter value, and Convert rescales the millimeter or inch figures
 * it finds through the shared Scale helper.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElviTia;

public static class ProjectUnitText
{
    public static string Label(string units) => units is "Feet / Inches" or "Inches" ? "″" : units == "Feet" ? "′" : units.ToLowerInvariant();
    public static string Length(double mm, string units) => (mm / OutputUnits.For(units).MillimetersPerUnit).ToString("0.##", CultureInfo.InvariantCulture) + " " + Label(units);
    public static string Convert(string message, string units)
    {
        double target = OutputUnits.For(units).MillimetersPerUnit;
        if (message.StartsWith("Cabinet dimensions:") && message.EndsWith(" mm."))
            return Scale(message[..^4], 1) + " " + Label(units) + ".";
        message = Regex.Replace(message, @"\s*\(up to 35\.43 inches\)", "");
        // A run of numbers joined by dashes, and, to or × counts as one value before its unit. In
        // "600–900 mm" both figures are divided by the target's millimeters per unit, and inch
        // figures are first multiplied by 25.4.
        return Regex.Replace(message, @"(?<v>\d+(?:,\d{3})*(?:\.\d+)?(?:\s*(?:–|—|−|-|and|to|×)\s*\d+(?:,\d{3})*(?:\.\d+)?)*)\s*(?<u>mm|inches|inch)\b", m => Scale(m.Groups["v"].Value, m.Groups["u"].Value == "mm" ? 1 : 25.4) + " " + Label(units));
        string Scale(string text, double source) => Regex.Replace(text, @"\d+(?:,\d{3})*(?:\.\d+)?", m => (double.Parse(m.Value, NumberStyles.Number, CultureInfo.InvariantCulture) * source / target).ToString("0.##", CultureInfo.InvariantCulture));
    }
}

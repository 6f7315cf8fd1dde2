using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>A scale answer names a known feature and its real size with a unit.</summary>
public static class MeasurementProtocol
{
    public static bool Valid(MeasurementInfo answer) =>
        !string.IsNullOrWhiteSpace(answer.Feature) && answer.Feature.Length <= 300 && answer.Size.Length <= 300
        && Regex.IsMatch(answer.Size, @"(?i)\d+(?:\.\d+)?\s*(mm|cm|m|in|inch|inches|ft|feet|foot|'|""|″|′)(?![\p{L}])");
}

using System.Globalization;
using System.Windows.Controls;

namespace ElviTia;

/// <summary>A dimension typed in display units, with a decimal point whatever the PC's culture.</summary>
public static class DimensionNumberBox
{
    /// <summary>Throws when the text is not a finite number; the sign is left to the caller.</summary>
    public static double Read(TextBox box)
        => double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value : throw new IOException("Enter a number using a decimal point.");

    /// <summary>Up to 8 decimals, so 600 mm in inches shows as 23.62204724 and reads back almost exactly.</summary>
    public static void Set(TextBox box, double value) => box.Text = value.ToString("0.########", CultureInfo.InvariantCulture);
}

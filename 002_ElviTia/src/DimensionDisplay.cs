using System.Globalization;

namespace ElviTia;

/// <summary>Dimension text for edit boxes: bare numbers in the display unit, which RoomSetup.ParseHeight reads back.</summary>
public static class DimensionDisplay
{
    public static string UnitLabel(string units) => ProjectUnitText.Label(units);
    public static string Format(double value, string units) => value.ToString("0.##", CultureInfo.InvariantCulture);
    public static string FromMillimeters(double mm, string units) => Format(mm / OutputUnits.For(units).MillimetersPerUnit, units);
}

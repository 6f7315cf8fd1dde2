using System.Text.Json.Serialization;

namespace ElviTia;

/// <summary>A length unit of model output: its name, size in millimeters, AutoCAD INSUNITS code and short suffix.</summary>
public sealed class OutputUnits
{
    public string Name { get; init; } = "Millimeters";
    public double MillimetersPerUnit { get; init; } = 1;
    [JsonIgnore] public int CadCode { get; init; } = 4;
    [JsonIgnore] public string Suffix { get; init; } = "mm";
    /// <summary>Number format for values in this unit: whole millimeters, two decimals otherwise.</summary>
    [JsonIgnore] public string Format => MillimetersPerUnit == 1 ? "0" : "0.##";

    public static readonly OutputUnits Millimeters = new();
    public static readonly OutputUnits Meters = new() { Name = "Meters", MillimetersPerUnit = 1000, CadCode = 6, Suffix = "m" };

    public static OutputUnits For(string name) => name switch
    {
        "Millimeters" => Millimeters,
        "Centimeters" => new() { Name = name, MillimetersPerUnit = 10, CadCode = 5, Suffix = "cm" },
        "Meters" => Meters,
        "Inches" or "Feet / Inches" => new() { Name = name, MillimetersPerUnit = 25.4, CadCode = 1, Suffix = "in" },
        "Feet" => new() { Name = name, MillimetersPerUnit = 304.8, CadCode = 2, Suffix = "ft" },
        _ => throw new InvalidDataException("Unsupported units: " + name)
    };

    /// <summary>Units a run's model was written in (output-units.json in the run folder); millimeters when the run has none.</summary>
    public static OutputUnits Read(string run)
    {
        var path = Path.Combine(run, "output-units.json");
        return File.Exists(path) ? For(Json.Read<OutputUnits>(path).Name) : Millimeters;
    }
}

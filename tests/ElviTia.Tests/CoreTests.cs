/*
 * Checks that a run folder with no units file reads as the shared Millimeters instance, that
 * saving units twice replaces the file instead of adding another, and that an unknown unit name
 * throws InvalidDataException.
 */
namespace ElviTia.Tests;

public class CoreTests
{
    [Fact]
    public void RunUnitsAreReadFromTheRunFolder()
    {
        var run = Directory.CreateTempSubdirectory().FullName;
        Assert.Same(OutputUnits.Millimeters, OutputUnits.Read(run));
        Json.Save(Path.Combine(run, "output-units.json"), OutputUnits.For("Feet / Inches"));
        Json.Save(Path.Combine(run, "output-units.json"), OutputUnits.For("Feet"));
        // Spaces and line breaks are stripped so the comparison does not depend on how the JSON
        // writer indents. The text shows that only the second save, "Feet", survived.
        Assert.Equal("""{"name":"Feet","millimetersPerUnit":304.8}""", File.ReadAllText(Path.Combine(run, "output-units.json")).Replace(" ", "").Replace("\n", "").Replace("\r", ""));
        var units = OutputUnits.Read(run);
        Assert.Equal((304.8, 2, "ft"), (units.MillimetersPerUnit, units.CadCode, units.Suffix));
        Assert.Single(Directory.GetFiles(run));
    }

    [Fact]
    public void UnknownUnitsAreRefused() =>
        Assert.Throws<InvalidDataException>(() => OutputUnits.For("From drawing"));
}

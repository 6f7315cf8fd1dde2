/*
 * Resolves and converts the unit a project works in. Normalize folds "Feet / Inches" into "Inches"
 * before any lookup, ForProject picks the effective unit, and Convert rescales a RoomSetup into
 * another unit.
 */
namespace ElviTia;

public static class ProjectUnits
{
    public static string Normalize(string units) => units == "Feet / Inches" ? "Inches" : units;
    /// <summary>The project's display unit.</summary>
    public static OutputUnits For(Project p) => OutputUnits.For(ForProject(p));
    public static string ForProject(Project p)
    {
        string selected = Normalize(p.Units);
        if (selected != "From drawing") return selected;
        // With "From drawing", the output unit recorded for the run applies once a current run
        // exists and has recorded one; before that, the room setup's own unit is used.
        return Normalize(p.CurrentRun.Length == 0 || p.OutputUnit.Length == 0 ? p.RoomSetup.Units : p.OutputUnit);
    }
    public static RoomSetup Convert(RoomSetup source, string target)
    {
        target = Normalize(target);
        var from = OutputUnits.For(Normalize(source.Units));
        var out_ = OutputUnits.For(target);
        // This is the ratio of unit sizes. If feet are 304.8 mm per unit and millimeters are 1,
        // converting feet to millimeters gives 304.8, so a 10 ft wall becomes 3048. Unset levels
        // stay null.
        double factor = from.MillimetersPerUnit / out_.MillimetersPerUnit;
        var result = new RoomSetup { Units = target };
        result.WallHeight = source.WallHeight * factor;
        result.LintelLevel = source.LintelLevel * factor;
        result.SillLevel = source.SillLevel * factor;
        result.KitchenSillLevel = source.KitchenSillLevel * factor;
        result.KitchenLintelLevel = source.KitchenLintelLevel * factor;
        result.KitchenSillConfigured = source.KitchenSillConfigured;
        result.DoorPosition = source.DoorPosition;
        return result;
    }
    public static string Prompt(string units) => units == "From drawing"
        ? "Source units follow drawing metadata."
        : $"Project units: {Normalize(units)}. This is the user's explicit source scale and display/output unit. Interpret raw drawing coordinates in this unit even if INSUNITS metadata disagrees. Do not ask again only because of conflicting metadata. Convert source coordinates exactly once to the scene schema's required millimeters; never rescale existing scene geometry. Written dimensions with explicit unit symbols retain their physical size.";
}

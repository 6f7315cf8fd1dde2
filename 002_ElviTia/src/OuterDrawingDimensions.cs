namespace ElviTia;

public static class OuterDrawingDimensions
{
    /// <summary>
    /// Outer dimension rows of an elevation or section: the assembly envelopes, or the parts
    /// themselves when only selected parts are dimensioned.
    /// </summary>
    public static void Add(DrawingSheet s, DimensionBounds[] parts, DrawingSettings settings, double f, DimensionBounds[] assemblies)
        => PlanDrawingDimensions.Add(s, settings.Dimensions == "Selected parts + overall" ? parts : assemblies, settings, f);
}

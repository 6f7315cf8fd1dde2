namespace ElviTia;

public static class Modelers
{
    /// <summary>The native file extension each modeler's model file is saved with.</summary>
    public static string Extension(string modeler) => modeler switch
    {
        "Blender" => ".blend",
        "3ds Max" => ".max",
        "SketchUp" => ".skp",
        "Rhino" => ".3dm",
        "AutoCAD 3D" or "AutoCAD 2D Layout" => ".dwg",
        _ => throw new InvalidDataException("Unsupported modeling software: " + modeler)
    };
}

using System.Text.RegularExpressions;

namespace ElviTia;

public static class ModelingPolicy
{
    static readonly string[] ShellContents = ["Walls", "Doors", "Windows", "Ventilation windows"];

    /// <summary>
    /// A walls/openings task: a first model whose contents are only walls, doors and windows, or a
    /// revision that names walls/openings and no furniture.
    /// </summary>
    public static bool SimpleShell(Project p, string? revision)
    {
        if (p.CurrentRun.Length == 0 || string.IsNullOrWhiteSpace(revision))
            return p.ModelContentsSelection.Length > 0 && p.ModelContentsSelection.All(ShellContents.Contains);
        var text = ObjectGroups.ActionText(revision);
        return Regex.IsMatch(text, @"(?i)\b(walls?|doors?|windows?|openings?|shell)\b|दीवार|वॉल")
            && !ObjectGroups.MentionsFurniture(Regex.Replace(text, @"(?i)\b(doors?|windows?)\b|डोर|दरवाजा|दरवाज़ा|खिड़की|विंडो", " "))
            && !ObjectGroups.SurfaceRequest(text);
    }

    /// <summary>Rules the model is told and that are kept locally: only walls carry face names; scenes carry no lights.</summary>
    public static void Apply(Scene scene)
    {
        foreach (var o in scene.Objects.Where(o => o.WallName.Length == 0 && o.WallCode.Length == 0))
        { o.WallFace1Name = ""; o.WallFace2Name = ""; }
        scene.Lights.Clear();
    }
}

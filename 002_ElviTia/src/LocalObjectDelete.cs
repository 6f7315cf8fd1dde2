/*
 * Builds a scene with the chosen objects removed, and checks a proposed deletion against that
 * result by comparing their JSON encodings.
 */
namespace ElviTia;

public static class LocalObjectDelete
{
    public static Scene Create(Scene original, string[] ids)
    {
        var selected = ids.ToHashSet(StringComparer.Ordinal);
        // An empty selection or any id absent from the scene fails, so ids must come from the
        // current scene.
        if (selected.Count == 0 || selected.Any(id => !original.Objects.Any(o => o.Id == id))) throw new IOException("Select the objects again in the updated preview.");
        // Deleting every object is refused, since the result must keep at least one.
        if (selected.Count == original.Objects.Count) throw new IOException("Keep at least one object in the project. Start a new project for an empty scene.");
        // Removal works on a copy, leaving the original scene unchanged.
        var s = OpeningGeometry.Copy(original);
        s.Objects.RemoveAll(o => selected.Contains(o.Id));
        s.Validate();
        return s;
    }
    /// <summary>
    /// Any difference between the proposed scene and the locally computed deletion, even in
    /// cameras, fails the check.
    /// </summary>
    public static void Validate(Scene original, Scene proposed, string[] ids) { if (Json.Encode(Create(original, ids)) != Json.Encode(proposed)) throw new IOException("Deletion must preserve all unselected objects and camera settings."); }
}

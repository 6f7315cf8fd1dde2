/*
 * Creates detached copies of selected objects and checks that a proposed scene only adds those
 * copies. Create expands the selection to whole groups, gives every copy a fresh ID, and gives
 * every source group one new shared assembly ID and name. Validate then strips the copy IDs from
 * the proposal and requires the rest to serialize exactly like the original scene.
 */
using System.Text.Json;

namespace ElviTia;

public static class PreviewObjectCopy
{
    public static List<SceneObject> Create(Scene scene, string[] selected)
    {
        var ids = selected.SelectMany(id => PreviewSelection.Group(scene, id)).Distinct().ToArray();
        // This finish check runs before the empty-selection check, so an empty selection still
        // reaches the "Select an object to copy" error.
        if (scene.Objects.Any(o => ids.Contains(o.Id) && o.FinishFaceKey.Length > 0)) throw new IOException("Apply the texture to the destination wall face instead of copying its attached finish.");
        if (ids.Length == 0) throw new IOException("Select an object to copy.");
        if (scene.Objects.Any(o => ids.Contains(o.Id) && o.WallCode.Length > 0) || OpeningGeometry.Groups(scene, ids).Count > 0) throw new IOException("Use Add Door / Add Window on the wall for a new opening. Structural walls and openings cannot be copied with C.");
        var assemblies = new Dictionary<string, string>();
        var names = new Dictionary<string, string>();
        var result = new List<SceneObject>();
        foreach (var id in ids)
        {
            var source = scene.Objects.Single(o => o.Id == id);
            var copy = JsonSerializer.Deserialize<SceneObject>(Json.Encode(source), Json.Options)!;
            // Every member of a group gets the same key (its sorted group IDs joined by "|"), so
            // all copies of one assembly share a single new assembly ID and name.
            var key = string.Join("|", PreviewSelection.Group(scene, id).Order());
            // Only the first 12 hex characters of a GUID are kept, so the IDs are shorter but less
            // unique.
            if (!assemblies.TryGetValue(key, out var assemblyId)) assemblies[key] = assemblyId = "copy_" + Guid.NewGuid().ToString("N")[..12];
            if (!names.ContainsKey(key)) names[key] = (source.AssemblyName.Length > 0 ? source.AssemblyName : source.Label) + " copy";
            copy.Id = "copy_" + Guid.NewGuid().ToString("N")[..12]; copy.AssemblyId = assemblyId; copy.AssemblyName = names[key]; copy.Label = source.Label + " copy";
            result.Add(copy);
        }
        return result;
    }

    public static void Validate(Scene original, Scene proposed, string[] ids)
    {
        // The copy IDs must be non-empty, free of duplicates, absent from the original and present
        // in the proposal.
        if (ids.Length == 0 || ids.Distinct().Count() != ids.Length || original.Objects.Any(o => ids.Contains(o.Id)) || ids.Any(id => !proposed.Objects.Any(o => o.Id == id))) throw new IOException("Invalid copied objects.");
        proposed.Validate();
        // Strips the copies from a separate copy, so the proposed scene itself is not modified.
        var withoutCopies = OpeningGeometry.Copy(proposed);
        withoutCopies.Objects.RemoveAll(o => ids.Contains(o.Id));
        if (Json.Encode(withoutCopies) != Json.Encode(original)) throw new IOException("Copy must preserve the existing scene.");
    }
}

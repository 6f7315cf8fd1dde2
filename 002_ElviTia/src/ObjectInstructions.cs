/*
 * Builds a queued remodel request for the selected objects from free-text user instructions. It
 * widens each selected ID to its whole selection group and rejects structural walls. It then
 * embeds the group names, the IDs and the trimmed instructions in a fixed prompt. The result
 * records the pre-edit objects as Before, so they can be compared with the scene when the job
 * runs.
 */
namespace ElviTia;

public static class ObjectInstructions
{
    public static PreviewQueuedEdit Prepare(Scene scene, string[] selected, string instructions)
    {
        instructions = instructions.Trim();
        // The length is checked after trimming, so input made only of whitespace counts as empty
        // and is rejected.
        if (instructions.Length is < 1 or > 4000) throw new IOException("Enter instructions up to 4,000 characters.");
        // Distinct removes repeats, for example when two clicked parts belong to the same
        // assembly.
        var ids = selected.SelectMany(id => PreviewSelection.Group(scene, id)).Distinct().ToArray();
        if (ids.Length == 0) throw new IOException("Select an object first.");
        var before = scene.Objects.Where(o => ids.Contains(o.Id)).ToList();
        // The check covers every expanded member, so one wall part pulled in by grouping rejects
        // the whole request.
        if (before.Any(o => o.WallCode.Length > 0)) throw new IOException("Use the wall editing options for structural walls.");
        var names = string.Join(", ", ObjectGroups.Build(new Scene { Objects = before }).Select(g => g.Name).Distinct());
        var text = $"Selected objects: {names}. The application has already selected and supplied their complete geometry; do not ask the user to select them again. When the request adds an item beside the selected object and keeps that object unchanged, use it as a placement anchor and add only the requested item.\nRemodel ONLY the selected complete object assemblies. Selected IDs: {string.Join(", ", ids)}. User instructions: {instructions}\nKeep each physical object in its own complete assembly with a unique assemblyId shared by all its parts. Keep location, orientation, overall dimensions and existing materials unless explicitly requested otherwise. Rebuild selected parts as needed, including drawer and shutter counts. Preserve every unrelated object, wall, opening, room and camera exactly. This is a 3D modeling change, not a render reference. Do not add unrequested items.";
        // Text and EffectiveText start out identical.
        return new() { ReferenceDesign = true, InstructionRemodel = true, TargetIds = ids, Before = before,
            Entry = new() { SentAt = DateTime.UtcNow, Text = text, EffectiveText = text, SelectedObjectIds = ids, Status = "Queued" } };
    }
}

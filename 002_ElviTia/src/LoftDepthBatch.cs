/*
 * Applies one new depth to several selected lofts at once. Each loft assembly is edited alone by
 * LoftDepthEdit.Create on a scene copy without the other selected lofts, and its edited parts are
 * written into one shared result. A second pass then checks the edited lofts against each other,
 * because the single-loft edits could not see one another.
 */
namespace ElviTia;

public static class LoftDepthBatch
{
    public static string[] Representatives(Scene scene, string[] ids)
    {
        if (ids.Length == 0) throw new IOException("Select one or more lofts.");
        // Keyed by assembly id, so selecting two parts of one loft keeps only the first id seen
        // for that assembly.
        var representatives = new Dictionary<string, string>();
        foreach (var id in ids.Distinct())
        {
            var parts = LoftDepthEdit.Parts(scene, id);
            representatives.TryAdd(parts[0].AssemblyId, id);
        }
        return representatives.Values.ToArray();
    }

    public static SceneObject[] Parts(Scene scene, string[] ids) =>
        Representatives(scene, ids).SelectMany(id => LoftDepthEdit.Parts(scene, id)).DistinctBy(o => o.Id).ToArray();

    public static Scene Create(Scene source, LocalKitchenRequest request)
    {
        var ids = Representatives(source, request.LoftIds);
        var selectedIds = Parts(source, ids).Select(o => o.Id).ToHashSet();
        var dest = OpeningGeometry.Copy(source);
        foreach (var id in ids)
        {
            var ownIds = LoftDepthEdit.Parts(source, id).Select(o => o.Id).ToHashSet();
            var otherSource = OpeningGeometry.Copy(source);
            // Hides the sibling lofts so the single-loft overlap checks do not fail on parts that
            // are moving too; those pairs are checked below.
            otherSource.Objects.RemoveAll(o => selectedIds.Contains(o.Id) && !ownIds.Contains(o.Id));
            var created = LoftDepthEdit.Create(otherSource, new LocalKitchenRequest { FrontId = id, Depth = request.Depth, LoftDepthOnly = true }).Objects;
            foreach (var item in created.Where(o => ownIds.Contains(o.Id)))
            {
                var index = dest.Objects.FindIndex(o => o.Id == item.Id);
                dest.Objects[index] = item;
            }
        }
        foreach (var id in ids)
        {
            // Measured on the unedited source, so Rear and Depth are the old back edge and old
            // depth.
            var geometry = LoftDepthEdit.Measure(source, id);
            var ownIds = geometry.Parts.Select(o => o.Id).ToHashSet();
            var own = dest.Objects.Where(o => ownIds.Contains(o.Id)).ToArray();
            var others = dest.Objects.Where(o => selectedIds.Contains(o.Id) && !ownIds.Contains(o.Id)).ToArray();
            foreach (var selected in own)
                foreach (var other in others)
                    if (BoundsOverlap(KitchenAdditions.Bounds([selected], geometry.Facing), KitchenAdditions.Bounds([other], geometry.Facing)))
                        throw new IOException($"Selected lofts would overlap: {other.Label}. Choose a smaller depth; no loft was changed.");
            if (request.Depth > geometry.Depth)
            {
                var added = KitchenAdditions.Bounds(own, geometry.Facing);
                // Moving the rear bound to the old front leaves only the newly added slab.
                added[2] = geometry.Rear + geometry.Depth;
                foreach (var other in others)
                    if (BoundsOverlap(added, KitchenAdditions.Bounds([other], geometry.Facing)))
                        throw new IOException("Extra depth would enclose another selected loft. No loft was changed.");
            }
        }
        dest.Validate();
        return dest;
    }

    /// <summary>
    /// True when the boxes overlap by more than 1 mm on all three axes; for [0,100] and [99,200]
    /// the overlap is exactly 1, so touching boxes pass.
    /// </summary>
    internal static bool BoundsOverlap(double[] a, double[] b) =>
        Enumerable.Range(0, 3).All(i => Math.Min(a[2 * i + 1], b[2 * i + 1]) - Math.Max(a[2 * i], b[2 * i]) > 1);
}

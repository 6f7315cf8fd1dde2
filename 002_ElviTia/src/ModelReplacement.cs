/*
 * Replaces each chosen group in a cloned scene with one asset object that fills the group's
 * combined bounding box. The new object takes the list position and rotation of the group's first
 * remaining part. Validate then accepts a proposed scene only if the replaced ids existed, every
 * other original object is unchanged, and everything new is an asset.
 */
using System.IO;

namespace ElviTia;

/// <summary>Replaces chosen object groups with one asset each, keeping the group's footprint.</summary>
public static class ModelReplacement
{
    public static Scene Prepare(Scene scene, ProjectAsset asset, IReadOnlyList<ObjectGroup> groups)
    {
        var result = scene.Clone();
        foreach (var group in groups)
        {
            var parts = result.Objects.Where(o => group.ObjectIds.Contains(o.Id) && o.Position.Length == 3 && o.Size.Length == 3).ToList();
            if (parts.Count == 0) throw new InvalidDataException("The selected object is no longer in the model.");
            // X and y positions are centers (±size/2), while z is a base that extends up by its
            // size. Parts at x 0 size 1000 and x 1000 size 500 give min −500 and max 1250, so the
            // center is 375 and the width 1750.
            double Min(int i) => parts.Min(o => o.Position[i] - (i == 2 ? 0 : o.Size[i] / 2));
            double Max(int i) => parts.Max(o => o.Position[i] + (i == 2 ? o.Size[i] : o.Size[i] / 2));
            // The index is taken before removal and clamped afterwards, in case removal shortened
            // the list below it.
            int index = result.Objects.IndexOf(parts[0]);
            result.Objects.RemoveAll(parts.Contains);
            result.Objects.Insert(Math.Min(index, result.Objects.Count), new SceneObject
            {
                Id = ModelPlacement.FreeId(result, "replacement"), Label = group.Name.Length > 140 ? group.Name[..140] : group.Name,
                Kind = "asset", Category = "furniture", AssetId = asset.Id,
                Position = [(Min(0) + Max(0)) / 2, (Min(1) + Max(1)) / 2, Min(2)],
                Size = [Math.Max(1, Max(0) - Min(0)), Math.Max(1, Max(1) - Min(1)), Math.Max(1, Max(2) - Min(2))],
                Rotation = parts[0].Rotation.ToArray()
            });
        }
        return result;
    }

    /// <summary>Only the replaced ids may go, only asset objects may arrive, and everything else stays unchanged.</summary>
    public static void Validate(Scene original, Scene proposed, string[] ids)
    {
        // An empty id list, or any id missing from the original, rejects the proposal before
        // anything else is checked.
        if (ids.Length == 0 || ids.Any(id => original.Object(id) == null)) throw new InvalidDataException("The objects to replace are no longer in the model.");
        ModelPlacement.Unchanged(original, proposed, ids);
        // An object that reuses a replaced id also counts as added, so it too must be an asset.
        var added = proposed.Objects.Where(o => original.Object(o.Id) == null || ids.Contains(o.Id)).ToList();
        if (added.Count == 0 || added.Any(o => o.Kind != "asset")) throw new InvalidDataException("A replacement must be the chosen model.");
    }
}

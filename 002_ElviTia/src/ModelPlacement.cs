using System.IO;

namespace ElviTia;

/// <summary>Places an imported model as one new asset object and checks that nothing else changed.</summary>
public static class ModelPlacement
{
    /// <summary>Edits need a built, settled model made with the project's current modeler.</summary>
    public static void CheckProject(Project p)
    {
        if (p.CurrentRun.Length == 0) throw new InvalidOperationException("Generate a model before placing or editing objects.");
        if (p.PendingRun.Length > 0) throw new InvalidOperationException("Finish the pending review before editing the model.");
        if (p.Modeler != p.CurrentModeler) throw new InvalidOperationException("This model was built with " + p.CurrentModeler + ". Generate it again with " + p.Modeler + " before editing.");
        if (!File.Exists(p.CurrentModel)) throw new FileNotFoundException("The current model's scene is missing.", p.CurrentModel);
    }

    /// <summary>Adds the asset on the floor at the centre of the existing objects, sized 1 m until reviewed.</summary>
    public static Scene Prepare(Scene scene, ProjectAsset asset)
    {
        var result = scene.Clone();
        var objects = scene.Objects.Where(o => o.Position.Length == 3).ToList();
        double x = objects.Count == 0 ? 0 : objects.Average(o => o.Position[0]), y = objects.Count == 0 ? 0 : objects.Average(o => o.Position[1]);
        result.Objects.Add(new SceneObject
        {
            Id = FreeId(result, "placed_model"), Label = asset.Name.Length > 140 ? asset.Name[..140] : asset.Name, Kind = "asset",
            Category = "furniture", AssetId = asset.Id, Position = [x, y, 0], Size = [1000, 1000, 1000], Rotation = [0, 0, 0]
        });
        return result;
    }

    /// <summary>The reviewed scene may only add asset objects; every existing object stays as it was.</summary>
    public static void ValidateAddition(Scene before, Scene after)
    {
        Unchanged(before, after, []);
        if (!after.Objects.Any(o => o.Kind == "asset" && before.Object(o.Id) == null))
            throw new InvalidDataException("The placement adds no model.");
        if (after.Objects.Any(o => before.Object(o.Id) == null && o.Kind != "asset"))
            throw new InvalidDataException("The placement may only add the chosen model.");
    }

    internal static void Unchanged(Scene before, Scene after, string[] except)
    {
        foreach (var o in before.Objects.Where(o => !except.Contains(o.Id)))
            if (after.Object(o.Id) is not { } kept || !ObjectChanges.IsUnchanged(o, kept))
                throw new InvalidDataException("The placement changed an existing object: " + o.Label);
    }

    internal static string FreeId(Scene scene, string stem)
    {
        int n = 1;
        while (scene.Object(stem + "_" + n) != null) n++;
        return stem + "_" + n;
    }
}

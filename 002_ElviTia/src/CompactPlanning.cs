using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>
/// The compact planning exchange with the AI: unindented JSON, the editable scope of a revision
/// (targets and read-only neighbours), the patch schema, and applying a returned patch.
/// </summary>
public static class CompactPlanning
{
    static readonly JsonSerializerOptions Compact = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static string Encode(object? value) => JsonSerializer.Serialize(value, Compact);

    /// <summary>Whether a revision may need new library models: it adds, places or replaces something.</summary>
    public static bool NeedsLibrary(string revision) =>
        Regex.IsMatch(ObjectGroups.ActionText(revision), @"(?i)\b(add|create|place|insert|replace|swap|new|furnish|redesign)\b|जोड़|लगाओ|\b(?:lagao|lagado|laga\s+do)\b");

    /// <summary>
    /// Explicit reference ids win; otherwise a window move, a unit move on the selected walls, the
    /// object groups the text names, or else the selected walls themselves. Neighbours are the
    /// boundary walls, the selected faces' parts and objects within 600 mm of a target.
    /// </summary>
    public static RevisionContext Context(Scene scene, string revision, string[]? referenceIds, IEnumerable<string> selectedFaceIds)
    {
        var faces = WallFaces.Resolve(scene, revision, selectedFaceIds);
        bool windowMove = false, unitEdit = false;
        List<SceneObject>? targets = null;
        if (referenceIds is { Length: > 0 }) targets = scene.Objects.Where(o => referenceIds.Contains(o.Id)).ToList();
        else if (WallWindowMove.Targets(scene, revision, faces) is { } moved) { targets = moved; windowMove = true; }
        else if (UnitRevisionScope.Targets(scene, revision, faces) is { } units) { targets = units; unitEdit = true; }
        targets ??= ObjectGroups.Targets(scene, revision, faces) ?? scene.Objects.Where(o => faces.Any(f => f.ObjectIds.Contains(o.Id))).ToList();
        var ids = targets.Select(o => o.Id).ToHashSet();
        var neighbors = scene.Objects.Where(o => !ids.Contains(o.Id) && (WallFaceSections.BoundaryWall(o)
            || faces.Any(f => f.ObjectIds.Contains(o.Id)) || targets.Any(t => t.Size.Length == 3 && o.Size.Length == 3 && WallRequest.Near(t, o)))).ToList();
        return new RevisionContext(targets, neighbors, scene.Rooms, scene.Objects.Count - targets.Count - neighbors.Count)
            { SelectedFaces = faces, UnitEdit = unitEdit, WindowMove = windowMove };
    }

    /// <summary>
    /// The project's library assets for the request. In a revision, models the request does not name
    /// and the targets do not use are left out.
    /// </summary>
    public static string Assets(Project p, string request, RevisionContext? context)
    {
        var words = Regex.Matches(request.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(m => m.Value).ToHashSet();
        var assets = p.Assets.Where(a => context == null || a.Kind == "texture" || context.Targets.Any(t => t.AssetId == a.Id)
            || Regex.Matches((a.Category + " " + a.Name).ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Any(m => words.Contains(m.Value)));
        return Encode(assets.Select(a => new { a.Id, a.Kind, a.Category, file = a.Name, preferred = a.Preferred ? true : (bool?)null, nativeObjects = a.Inspection.Length > 0 ? JsonNode.Parse(a.Inspection) : null }));
    }

    /// <summary>The full-scene schema without cameras and lights, or the patch schema built from its parts.</summary>
    public static JsonNode Schema(JsonNode scene, bool patch)
    {
        var properties = scene["properties"]!.AsObject();
        if (!patch)
        {
            foreach (var name in new[] { "cameras", "lights" })
            {
                properties.Remove(name);
                if (scene["required"] is JsonArray required && required.FirstOrDefault(n => n?.GetValue<string>() == name) is { } node) required.Remove(node);
            }
            return scene;
        }
        JsonObject Strings() => new() { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } };
        var parts = new JsonObject
        {
            ["summary"] = properties["summary"]!.DeepClone(), ["assumptions"] = properties["assumptions"]!.DeepClone(),
            ["clarification"] = properties["clarification"]!.DeepClone(), ["upsertObjects"] = properties["objects"]!.DeepClone(),
            ["removeIds"] = Strings(), ["upsertRooms"] = properties["rooms"]!.DeepClone(), ["removeRoomIds"] = Strings(),
            ["nativeEdits"] = properties["nativeEdits"]!.DeepClone()
        };
        var result = new JsonObject
        {
            ["type"] = "object", ["properties"] = parts,
            ["required"] = new JsonArray(parts.Select(p => (JsonNode)JsonValue.Create(p.Key)).ToArray()), ["additionalProperties"] = false
        };
        if (scene["$defs"] is { } defs) result["$defs"] = defs.DeepClone();
        return result;
    }

    /// <summary>Applies a revision patch to a copy of previous. Only targets may change or be removed.</summary>
    public static Scene Apply(Scene? previous, ScenePatch patch, RevisionContext context)
    {
        if (previous == null) throw new InvalidDataException("The previous model is missing. No changes were applied.");
        if (!string.IsNullOrWhiteSpace(patch.Clarification)) throw new InvalidDataException("Please clarify: " + patch.Clarification);
        ModelIdentifiers.NormalizeNewParts(previous, patch);
        var editable = context.Targets.Select(o => o.Id).ToHashSet();
        var existing = previous.Objects.Select(o => o.Id).ToHashSet();
        if (patch.UpsertObjects.Any(o => existing.Contains(o.Id) && !editable.Contains(o.Id)) || patch.RemoveIds.Any(id => !editable.Contains(id)))
            throw new InvalidDataException("The design response changed an object outside the requested scope. No changes were applied.");
        var scene = previous.Clone();
        scene.Objects.RemoveAll(o => patch.RemoveIds.Contains(o.Id));
        Upsert(scene.Objects, patch.UpsertObjects, o => o.Id);
        scene.Rooms.RemoveAll(r => patch.RemoveRoomIds.Contains(r.Id));
        Upsert(scene.Rooms, patch.UpsertRooms, r => r.Id);
        scene.NativeEdits = patch.NativeEdits;
        scene.Summary = patch.Summary; scene.Assumptions = patch.Assumptions; scene.Clarification = "";
        Finish(scene);
        scene.Validate();
        return scene;
    }

    /// <summary>Replaces each item with the same id in place, or adds it at the end.</summary>
    static void Upsert<T>(List<T> list, IEnumerable<T> items, Func<T, string> id)
    {
        foreach (var item in items)
        {
            int index = list.FindIndex(x => id(x) == id(item));
            if (index >= 0) list[index] = item; else list.Add(item);
        }
    }

    /// <summary>Local completion of a returned scene: wall codes and faces, and an overview camera when there is none.</summary>
    public static void Finish(Scene scene)
    {
        WallIdentity.Ensure(scene);
        WallFaces.Ensure(scene);
        var boxes = scene.Objects.Where(o => o.Position.Length == 3 && o.Size.Length == 3).ToList();
        if (scene.Cameras.Count > 0 || boxes.Count == 0) return;
        double minX = boxes.Min(o => o.Position[0] - o.Size[0] / 2), maxX = boxes.Max(o => o.Position[0] + o.Size[0] / 2);
        double minY = boxes.Min(o => o.Position[1] - o.Size[1] / 2), maxY = boxes.Max(o => o.Position[1] + o.Size[1] / 2);
        double top = boxes.Max(o => o.Position[2] + o.Size[2]), extent = Math.Max(Math.Max(maxX - minX, maxY - minY), 1000);
        double[] target = [(minX + maxX) / 2, (minY + maxY) / 2, top / 2];
        scene.Cameras.Add(new Camera { Name = "Overview", Perspective = "overview", Target = target, Fov = 60,
            Position = [target[0] + extent * .6, target[1] - extent, target[2] + extent * .8] });
    }
}

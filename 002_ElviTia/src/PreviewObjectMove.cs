/*
 * Accepts a proposed scene only if the selected objects changed nothing but their position. It
 * restores each selected object's original position on a copy of the proposal and compares the
 * serialized result with the original.
 */
using System.Text.Json;

namespace ElviTia;

public static class PreviewObjectMove
{
    public static void Validate(Scene original, Scene proposed, string[] ids)
    {
        proposed.Validate();
        var selected = ids.ToHashSet();
        if (selected.Count == 0 || selected.Any(id => !original.Objects.Any(o => o.Id == id))) throw new IOException("Move target no longer exists.");
        var allowed = JsonSerializer.Deserialize<Scene>(Json.Encode(proposed), Json.Options)!;
        // ToArray copies the array, so the copy does not share the original's position array.
        foreach (var obj in allowed.Objects.Where(o => selected.Contains(o.Id))) obj.Position = original.Objects.Single(o => o.Id == obj.Id).Position.ToArray();
        if (Json.Encode(allowed) != Json.Encode(original)) throw new IOException("Move must preserve all geometry, materials, cameras and unrelated objects.");
    }
}

/*
 * Accepts a proposed scene only if it differs from the original in the X and Y positions of
 * selected placed models. It restores those coordinates on a copy of the proposal, then requires
 * the serialized copy to match the original exactly.
 */
using System.Text.Json;

namespace ElviTia;

public static class LocalPlanMove
{
    public static void Validate(Scene original, Scene proposed, string[] ids)
    {
        proposed.Validate();
        var selected = ids.ToHashSet();
        if (selected.Count == 0 || selected.Any(id => !original.Objects.Any(o => o.Id == id && o.Kind == "asset"))) throw new IOException("Select an existing placed model to move.");
        var allowed = JsonSerializer.Deserialize<Scene>(Json.Encode(proposed), Json.Options)!;
        foreach (var obj in allowed.Objects.Where(o => selected.Contains(o.Id)))
        {
            var old = original.Objects.Single(o => o.Id == obj.Id);
            // Only indices 0 and 1 are restored, so any change to index 2 still fails the
            // comparison below.
            obj.Position[0] = old.Position[0]; obj.Position[1] = old.Position[1];
        }
        if (Json.Encode(allowed) != Json.Encode(original)) throw new IOException("Plan move can only change selected models' X/Y positions.");
    }
}

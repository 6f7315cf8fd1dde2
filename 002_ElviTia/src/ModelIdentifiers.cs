/*
 * Makes part identifiers from model output unique and well formed, rewriting parts in place.
 * NormalizeNewParts checks a patch against the previous scene. AssignInitial numbers invalid or
 * repeated identifiers in a fresh scene.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ElviTia;

public static class ModelIdentifiers
{
    public static void NormalizeNewParts(Scene previous, ScenePatch patch)
    {
        if (patch.UpsertObjects.Any(o => o == null))
        {
            throw new InvalidDataException("The design response contains an invalid part. No changes were applied.");
        }
        var occupied = previous.Objects.Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        var incoming = patch.UpsertObjects.Select(o => o.Id).ToArray();
        if (incoming.Distinct(StringComparer.Ordinal).Count() != incoming.Length)
        {
            throw new InvalidDataException("The design response repeats a part identifier. No changes were applied; retry the change.");
        }
        var allocated = occupied.Concat(incoming).ToHashSet(StringComparer.Ordinal);
        foreach (var part in patch.UpsertObjects)
        {
            // Identifiers already in the previous scene update existing parts, so they are kept as
            // given.
            if (occupied.Contains(part.Id ?? "")) continue;
            if (Regex.IsMatch(part.Id ?? "", "^[a-zA-Z][a-zA-Z0-9_]{0,63}$"))
            {
                continue;
            }
            // A malformed identifier that removals or native edits also name cannot be rewritten
            // without breaking those references.
            if (patch.RemoveIds.Contains(part.Id) || patch.NativeEdits.Any(e => e.NodeId == part.Id))
            {
                throw new InvalidDataException("The design response has an ambiguous part reference. No changes were applied.");
            }
            var safe = Regex.Replace(part.Id ?? "", "[^a-zA-Z0-9_]", "_");
            if (safe.Length == 0 || !char.IsAsciiLetter(safe[0])) safe = "part_" + safe;
            // Cutting to 54 characters leaves room for an underscore and numeric suffix within the
            // pattern's 64-character limit; "3d box" becomes "part_3d_box".
            if (safe.Length > 54) safe = safe[..54];
            var candidate = safe;
            var suffix = 0;
            while (!allocated.Add(candidate)) candidate = $"{safe}_{++suffix}";
            part.Id = candidate;
        }
    }

    public static void AssignInitial(Scene scene)
    {
        if (scene.Objects == null || scene.Objects.Any(o => o == null))
        {
            throw new InvalidDataException("The model response contains an invalid object list.");
        }
        var occupied = scene.Objects.Where(o => IsValidId(o.Id)).Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);
        var next = 0;
        foreach (var part in scene.Objects)
        {
            // Only the first part with a valid identifier keeps it. Identifiers "a", "a", null
            // become "a", "object_0001", "object_0002".
            if (IsValidId(part.Id) && used.Add(part.Id)) continue;
            string candidate;
            do
            {
                candidate = $"object_{++next:D4}";
            } while (occupied.Contains(candidate) || !used.Add(candidate));
            part.Id = candidate;
        }
    }

    internal static bool IsValidId(string? id) => id != null && Regex.IsMatch(id, "^[a-zA-Z][a-zA-Z0-9_]{0,63}$");
}

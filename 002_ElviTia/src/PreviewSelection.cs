/*
 * Decides which scene object IDs a click or selection covers and which mesh triangles stay
 * visible. Group applies a fixed order of rules, and the first matching rule wins. The order is
 * kitchen bay, pelmet, non-wall assembly, legacy fan, window/blinds/AC/door groups, chairs, single
 * assets, chair/table name keys, and finally the smallest generic group. Copy, link and
 * instruction code widen selections by calling Group on each ID.
 */
using System.Text.RegularExpressions;

namespace ElviTia;

public static class PreviewSelection
{
    /// <summary>
    /// Returns null when nothing is hidden, so callers can skip filtering entirely.
    /// </summary>
    public static Func<int, bool>? VisibilityFilter(IEnumerable<PreviewObjectRange> ranges, HashSet<string> hidden, int triangles)
    {
        if (hidden.Count == 0) return null;
        var excluded = new bool[triangles];
        foreach (var range in ranges.Where(r => hidden.Contains(r.Id)))
            for (int i = Math.Max(0, range.Start), end = (int)Math.Min(triangles, (long)range.Start + range.Count); i < end; i++) excluded[i] = true;
        return t => t >= 0 && t < excluded.Length && !excluded[t];
    }

    public static bool KeepOnContextClick(bool menu, string[] selected, string clicked) => menu && selected.Contains(clicked);
    public static string[] Extend(string[] current, string[] group) => current.Concat(group).Distinct().ToArray();

    public static bool IsIndividualKitchenFront(SceneObject obj) => obj.KitchenBayKey.Length == 0 && LocalKitchenLibrary.IsFront(obj) && Regex.IsMatch(obj.AssemblyName + " " + obj.Label, "kitchen|cabinet|pantry", RegexOptions.IgnoreCase);
    public static string[] ClickTargets(Scene scene, string id, string[] openGroup)
    {
        // Individual kitchen fronts and members of an opened group select alone; every other click
        // selects the whole group.
        bool activeSplit = IsIndividualKitchenFront(scene.Objects.Single(o => o.Id == id)) || openGroup.Contains(id);
        return activeSplit ? new[] { id } : Group(scene, id);
    }

    public static string[] Group(Scene scene, string id)
    {
        var obj = scene.Objects.Single(o => o.Id == id);
        // Kitchen bays match on both the bay key and the assembly ID.
        if (obj.KitchenBayKey.Length > 0) return scene.Objects.Where(o => o.KitchenBayKey == obj.KitchenBayKey && o.AssemblyId == obj.AssemblyId).Select(o => o.Id).ToArray();
        var pelmet = PelmetEditing.Selection(scene, id);
        if (pelmet != null) return pelmet;
        if (obj.AssemblyId.Length > 0 && obj.WallCode.Length == 0) return scene.Objects.Where(o => o.AssemblyId == obj.AssemblyId && o.WallCode.Length == 0).Select(o => o.Id).ToArray();
        var legacy = ObjectAssemblies.Legacy(scene, obj);
        // The legacy grouping is used here only for fans. Otherwise it is kept as the fallback on
        // the last line.
        if (legacy != null && Regex.IsMatch(obj.Id + " " + obj.Label, @"(?i)fan|पंखा")) return legacy;
        var assembly = ObjectGroups.Build(scene).FirstOrDefault(g => g.Name is "Window" or "Blinds" or "AC" or "Door" && g.ObjectIds.Contains(id));
        if (assembly != null) return assembly.ObjectIds;
        var chairGroup = ChairSelection.Select(scene, id);
        if (chairGroup != null) return chairGroup;
        if (obj.Kind == "asset") return new[] { id };
        if (Regex.IsMatch(obj.Label + " " + id, "(?i)chair|dining|dinning"))
        {
            var key = FurnitureBaseKey(id);
            if (key.Length > 0)
            {
                // Objects whose IDs share a base key form one set, for example "chair_1_seat" and
                // "chair_1_leg" both give "chair_1".
                var set = scene.Objects.Where(o => o.Kind != "asset" && FurnitureBaseKey(o.Id).Equals(key, StringComparison.OrdinalIgnoreCase)).Select(o => o.Id).ToArray();
                if (set.Length > 0) return set;
            }
            return new[] { id };
        }
        // The smallest matching group is preferred, with floor, ceiling and dining-set groups
        // excluded.
        var group = ObjectGroups.Build(scene).Where(g => g.ObjectIds.Contains(id) && g.Name is not ("Floor" or "Ceiling" or "Dining set")).OrderBy(g => g.ObjectIds.Length).FirstOrDefault();
        if (group?.ObjectIds is { Length: > 1 } ids) return ids;
        return legacy ?? group?.ObjectIds ?? new[] { obj.Id };
    }

    internal static string FurnitureBaseKey(string value)
    {
        // Returns the prefix up to "chair"/"table" plus an optional number, but only when a part
        // word follows. For example, "dining_table_top" gives "dining_table", while a plain
        // "chair_2" gives "".
        var match = Regex.Match(value, @"(?i)^(.*?(?:chair|table)(?:[_ -]?\d+)?)(?:[_ -](?:seat|back|leg|arm|top|base|frame|support|cushion)(?:[_ -]|$))");
        return match.Success ? match.Groups[1].Value : "";
    }
}

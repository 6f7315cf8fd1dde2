/*
 * Groups chair-like scene objects into instances keyed by room, name prefix, role and number.
 * Identity finds a chair pattern in the object's Id or Label, locates the smallest containing
 * room, and assigns a role from keywords. Instances groups objects by the full key. Select returns
 * a whole family for every role except boss, or a single instance for boss chairs. Replacements
 * uses the instances only when they exactly cover the selection, and otherwise returns a single
 * preview group.
 */
using System.Text.RegularExpressions;

namespace ElviTia;

public static class ChairSelection
{
    private static (string RoomId, string Family, bool Multiple)? Identity(Scene scene, SceneObject o)
    {
        if (o.WallCode.Length > 0 || o.Category == "architecture")
        {
            return null;
        }
        // Prefixes vary around the word chair, e.g. “A_chair”.
        var match = Regex.Match(o.Id, @"(?i)^(.*?)chair(?:[_ -]?(\d+))?(?:[_ -].*|$)");
        if (!match.Success)
        {
            match = Regex.Match(o.Label, @"(?i)^(.*?)chair(?:\s*(\d+))?(?:\b|$)");
        }
        if (!match.Success)
        {
            return null;
        }

        // Only rooms with a three-value center are tested; when rooms overlap, the smallest by
        // area wins, and no match gives an empty room id.
        var room = scene.Rooms.Where(r => r.Center.Length == 3).Where(r =>
        {
            // Rotates the offset by the negative room rotation into the room's own axes, then
            // compares it with the half width and half depth.
            var radians = -r.Rotation * Math.PI / 180;
            var dx = o.Position[0] - r.Center[0];
            var dy = o.Position[1] - r.Center[1];
            var x = dx * Math.Cos(radians) - dy * Math.Sin(radians);
            var y = dx * Math.Sin(radians) + dy * Math.Cos(radians);
            return Math.Abs(x) <= r.Width / 2 && Math.Abs(y) <= r.Depth / 2;
        }).OrderBy(r => r.Width * r.Depth).FirstOrDefault()?.Id ?? "";
        var prefix = match.Groups[1].Value.ToLowerInvariant().Trim('_', '-', ' ');
        var roleText = o.Id + " " + o.Label;
        string role;
        // Checks run in order, so a name matching both visitor and boss is treated as visitor.
        if (Regex.IsMatch(roleText, "(?i)visitor|guest|विजिटर"))
        {
            role = "visitor";
        }
        else if (Regex.IsMatch(roleText, "(?i)boss|executive|manager|बॉस"))
        {
            role = "boss";
        }
        else if (Regex.IsMatch(roleText, "(?i)dining|dinning|डाइनिंग"))
        {
            role = "dining";
        }
        else
        {
            role = "chair";
        }
        var family = room + "|" + prefix + "|" + role;
        // Item1 adds the number, or "single", to the family, giving for example "|a|chair|2";
        // Multiple is false only for boss chairs.
        return (family + "|" + (match.Groups[2].Success ? match.Groups[2].Value : "single"), family, role != "boss");
    }

    public static List<ObjectGroup> Instances(Scene scene) =>
        scene.Objects.Select(o => (Object: o, Identity: Identity(scene, o)))
            .Where(x => x.Identity is not null).GroupBy(x => x.Identity!.Value.Item1)
            .Select(g =>
            {
                // Parts whose Id contains a separated "seat" sort first, so the group's label
                // comes from the seat, with ties broken by Id.
                var chairs = g.OrderBy(x => Regex.IsMatch(x.Object.Id, @"(?i)(?:_|-)seat(?:$|_|-)") ? 0 : 1)
                    .ThenBy(x => x.Object.Id).ToArray();
                return new ObjectGroup(g.Key, chairs[0].Object.Label, chairs.Select(x => x.Object.Id).ToArray());
            })
            .ToList();

    public static string[]? Select(Scene scene, string id)
    {
        // Single throws when the id is missing or appears more than once.
        var selected = scene.Objects.Single(o => o.Id == id);
        var identity = Identity(scene, selected);
        return identity is null ? null
            : scene.Objects.Where(o => Identity(scene, o) is { } value
                && (identity.Value.Multiple ? value.Family == identity.Value.Family : value.Item1 == identity.Value.Item1)).Select(o => o.Id).ToArray();
    }

    public static List<ObjectGroup> Replacements(Scene scene, string[] ids)
    {
        var selected = ids.ToHashSet();
        var instances = Instances(scene).Where(g => g.ObjectIds.All(selected.Contains)).ToList();
        // Instances never share objects, so the sizes add up to the selection count only when the
        // instances cover every selected id; otherwise one "preview" group is returned, labelled
        // from the first id.
        return instances.Count > 0 && instances.Sum(g => g.ObjectIds.Length) == selected.Count
            ? instances
            : [new ObjectGroup("preview", scene.Objects.Single(o => o.Id == ids[0]).Label, ids)];
    }
}

/*
 * Finds the right and left directions of each object group named Bed, as seen from its foot. The
 * head direction runs from the largest-footprint non-headboard item to the volume-weighted centre
 * of the headboard parts, and its perpendiculars give the two sides.
 */
namespace ElviTia;

public static class BedSideDirections
{
    public sealed record Direction(string[] BedIds, double[] Center, double[] Right, double[] Left, string Viewpoint);

    public static List<Direction> Resolve(Scene scene)
    {
        var directions = new List<Direction>();
        foreach (var group in ObjectGroups.Build(scene).Where(g => g.Name == "Bed"))
        {
            var items = scene.Objects.Where(o => group.ObjectIds.Contains(o.Id)).ToArray();
            var heads = items.Where(o => System.Text.RegularExpressions.Regex.IsMatch(o.Label + " " + o.Id, "(?i)head[ _-]?(?:board|rest)|हेडबोर्ड")).ToArray();
            var mattress = items.Where(o => !heads.Contains(o)).OrderByDescending(o => o.Size[0] * o.Size[1]).FirstOrDefault();
            if (heads.Length == 0 || mattress is null) continue;
            static double BoundedVolume(SceneObject o) => Math.Max(1, o.Size[0] * o.Size[1] * o.Size[2]);
            // Volumes are floored at 1, so flat parts still count. Example: heads 1000 along +X
            // give right (0,-1,0) and left (0,1,0). Offsets under 100 are skipped.
            double v = heads.Sum(BoundedVolume), x = heads.Sum(o => o.Position[0] * BoundedVolume(o)) / v - mattress.Position[0], y = heads.Sum(o => o.Position[1] * BoundedVolume(o)) / v - mattress.Position[1], l = Math.Sqrt(x * x + y * y);
            if (l < 100) continue;
            directions.Add(new(group.ObjectIds, mattress.Position.ToArray(), [y / l, -x / l, 0], [-y / l, x / l, 0], "Standing at foot of bed facing headboard; explicit user viewpoint overrides"));
        }
        return directions;
    }
}
